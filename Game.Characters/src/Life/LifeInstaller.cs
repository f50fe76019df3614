/*
 * Module asset that, when installed, builds the shared prop rack and the supply-credits object
 * once. It then fits each registered CharacterActor with an ActivityRunner for the shared activity
 * book. When a DayPlan is set, it also adds LifeDirector and the other daily-life components. If
 * no actor exists yet, it waits for GameBooted, tries once more and unsubscribes.
 */
using Game.Characters.Body;
using Game.Characters.Comms;
using Game.Characters.Props;
using Game.Characters.Supply;
using Game.Characters.Together;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Life
{
    /// <summary>
    /// 陪伴 / 日常生活：
    ///  · 把活动书（共享）+ 当前角色 绑到 CharacterActor 上；
    ///  · Install 里建道具（书架、游戏机等）；
    ///  · 当前没有角色（纯 AI 桌宠）时，Registry 里找不到 → 等 GameBooted 再绑。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Modules/Life", fileName = "Life")]
    public sealed class LifeInstaller : ModuleInstaller
    {
        public PropBook props;
        public ActivityBook activities;

        [Tooltip("一天的安排（空 = 不自己安排，只能手动让她做事）")]
        public DayPlan plan;

        /// <summary>
        /// OnEnable runs when the asset loads, so the inherited phase is set before Install is
        /// called.
        /// </summary>
        void OnEnable() { phase = Phase.Presentation; } // 让角色先就位（位置/meter）

        public override void Install()
        {
            new GameObject("[Props]").AddComponent<PropRack>().Build(props); // 道具共享，只做一份
            new GameObject("[Credits]").AddComponent<SupplyCredits>();        // 补给额度：小站、航线都用
            // Attach returns false only when no CharacterActor was found.
            if (!Attach()) Events.Subscribe<GameBooted>(OnBooted);
        }

        void OnBooted(GameBooted e)
        {
            // Unsubscribing first makes the retry run once, even if Attach again finds no actor.
            Events.Unsubscribe<GameBooted>(OnBooted);
            Attach();
        }

        /// <summary>
        /// Existing components are reused through TryGetComponent and GetComponent checks, so a
        /// repeat call adds no duplicates, though book and plan are reassigned. Characters that are
        /// not CharacterActor are skipped, and the result is true if at least one actor was set up.
        /// </summary>
        bool Attach()
        {
            var ok = false;
            foreach (var ch in Registry<ICharacter>.All)
                if (ch is CharacterActor actor)
                {
                    if (!actor.TryGetComponent<ActivityRunner>(out var runner))
                        runner = actor.gameObject.AddComponent<ActivityRunner>();
                    runner.book = activities;

                    if (plan)
                    {
                        if (!actor.TryGetComponent<LifeDirector>(out var dir))
                            dir = actor.gameObject.AddComponent<LifeDirector>();
                        dir.plan = plan;
                        if (!actor.GetComponent<TogetherDirector>()) actor.gameObject.AddComponent<TogetherDirector>();
                        if (!actor.GetComponent<SupplyDirector>()) actor.gameObject.AddComponent<SupplyDirector>();
                        if (!actor.GetComponent<MessageDirector>()) actor.gameObject.AddComponent<MessageDirector>();
                        if (!actor.GetComponent<MealTogether>()) actor.gameObject.AddComponent<MealTogether>();
                        if (!actor.GetComponent<Wardrobe>()) actor.gameObject.AddComponent<Wardrobe>();
                    }

                    ok = true;
                }
            return ok;
        }
    }
}
