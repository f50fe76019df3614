/*
 * Keeps a credit balance funded by focus time. OnPomodoro turns finished focus seconds into whole
 * minutes and pays them through Earn, and TrySpend deducts only when the balance allows. Both go
 * through Log, which appends, trims, saves and publishes. Awake must load the state before either
 * one is called.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Supply
{
    /// <summary>补给额度：专注 1 分钟 = 1 点（番茄钟每次专注结束时入账），补给订单和航线花它。
    /// 余额、累计和最近的账单存在 SaveGame「credits」；每一笔发 CreditsChanged。</summary>
    public sealed class SupplyCredits : MonoBehaviour, ISupplyCredits
    {
        private const string Key = "credits";
        /// <summary>
        /// Once the history passes this size, the oldest entries are dropped first.
        /// </summary>
        private const int Keep = 50;   // 账单只留最近这么多笔

        [Serializable]
        class State
        {
            public int balance;
            public int earned;
            public float carry;        // 还不够 1 分钟的专注，攒到下一轮
            public List<CreditEntry> log = new List<CreditEntry>();
        }

        State s;

        public int Balance => s.balance;
        public int TotalEarned => s.earned;
        public IReadOnlyList<CreditEntry> Recent => s.log;

        void Awake()
        {
            s = SaveGame.Get<State>(Key);
            // A stored state whose log came back null would break Log, so an empty list takes its
            // place.
            s.log ??= new List<CreditEntry>();
        }

        void OnEnable()
        {
            Services.Register<ISupplyCredits>(this);
            Events.Subscribe<PomodoroChanged>(OnPomodoro);
        }

        void OnDisable()
        {
            Services.Unregister<ISupplyCredits>(this);
            Events.Unsubscribe<PomodoroChanged>(OnPomodoro);
        }

        // A focus that ends on the bell or a skip pays its whole minutes (only that Focus-to-break edge carries
        // focusedSeconds; Stop pays nothing); the part minute carries over.
        void OnPomodoro(PomodoroChanged e)
        {
            if (e.previous != PomodoroPhase.Focus || e.focusedSeconds <= 0f) return;
            s.carry += e.focusedSeconds / 60f;
            // The 1e-4 slack lets 29.99995 count as 30. For example, carry 0.5 plus 1500 s (25.0)
            // gives 25.5, so 25 is paid and 0.5 is kept.
            int minutes = Mathf.FloorToInt(s.carry + 1e-4f);
            // Max stops the carry going slightly negative after the slack rounded up.
            s.carry = Mathf.Max(0f, s.carry - minutes);
            if (minutes > 0) Earn(minutes, $"专注 {minutes} 分钟");
            else Store();
        }

        public void Earn(int amount, string reason)
        {
            // Zero or negative amounts change and log nothing.
            if (amount <= 0) return;
            s.balance += amount;
            s.earned += amount;
            Log(amount, reason);
        }

        /// <summary>余额不够就不扣，返回 false。</summary>
        public bool TrySpend(int amount, string reason)
        {
            if (amount > s.balance) return false;
            s.balance -= amount;
            Log(-amount, reason);
            return true;
        }

        void Log(int delta, string reason)
        {
            // The time is local, in round-trip ISO 8601 form. The balance is the value after this
            // change.
            s.log.Add(new CreditEntry { time = DateTime.Now.ToString("o", CultureInfo.InvariantCulture), amount = delta, balance = s.balance, reason = reason ?? "" });
            while (s.log.Count > Keep) s.log.RemoveAt(0);
            Store();
            // Published only after the state is saved.
            Events.Publish(new CreditsChanged { balance = s.balance, delta = delta, reason = reason ?? "" });
        }

        void Store()
        {
            SaveGame.Set(Key, s);
            SaveGame.Flush();
        }
    }
}
