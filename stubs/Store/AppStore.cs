// Stand-in for the platform's app store (not any store's code): the ISubscriptionStore the game calls.
// Billing stays in force: nothing is ever paid for here. Buy and Restore never grant and Status says
// so; only a test's own call (Paid) changes what the store answers.
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Store
{
    public sealed class AppStore : ISubscriptionStore
    {
        /// <summary>Set only by a test: the store then answers as if the payment went through.</summary>
        public bool Paid;

        public bool Ready => true;
        public string Price => "¥18";
        public bool Busy => false;
        public string Status { get; private set; } = "";

        public void Buy() => Status = Paid ? "已付款" : "付款没有完成，会员没有开通。";
        public void Restore() => Status = Paid ? "已恢复购买" : "没有找到可以恢复的购买。";
        public void Manage() => Status = Paid ? "订阅有效" : "还没有订阅。";

        /// <summary>The host's part, as on a phone: the store is there before the game's first scene.</summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void Register() => Services.Register<ISubscriptionStore>(new AppStore());
    }
}
