/*
 * An asset-based module that, when installed, finds or creates the [World] object and adds each
 * world component it lacks: a configured DayClock, Calendar, RoomNav (built at once, with the
 * result logged), optional DayLighting, SeasonDecor, MeteorShowers and RoomWind. Existing
 * components are reused, so installing again adds no duplicates. The clock is still reconfigured
 * and navigation rebuilt each time.
 */
using Game.Core;
using Game.World.Nav;
using UnityEngine;

namespace Game.World
{
    /// <summary>世界模块：一台会走的游戏世界时钟。</summary>
    [CreateAssetMenu(menuName = "Game/Modules/World", fileName = "World")]
    public sealed class WorldInstaller : ModuleInstaller
    {
        [Tooltip("默认跟现实时间同步")] public bool syncRealTime = true;
        [Tooltip("不同步时，从几点开始")] public float startHour = 7.5f;
        [Tooltip("时间流速（1 = 真实时间）")] public float scale = 1f;
        [Tooltip("房间光照跟着时间变（太阳、月亮、天空、天黑自动开顶灯）")] public bool dayLighting = true;

        void OnEnable()
        {
            phase = Phase.World;
        }

        public override void Install()
        {
            // Find returns a true null when nothing matches, so ?? creates the object only in that
            // case.
            var go = GameObject.Find("[World]") ?? new GameObject("[World]");
            if (!go.TryGetComponent(out DayClock clock))
                clock = go.AddComponent<DayClock>();

            clock.Configure(syncRealTime, startHour, scale);

            if (!go.GetComponent<Calendar>())
                go.AddComponent<Calendar>();

            if (!go.TryGetComponent(out RoomNav nav))
                nav = go.AddComponent<RoomNav>();
            // Build runs on every install, and its return value is logged.
            Debug.Log("[World] " + nav.Build());

            // DayLighting is only added while enabled. Turning dayLighting off does not remove one
            // that is already there.
            if (dayLighting && !go.GetComponent<DayLighting>())
                go.AddComponent<DayLighting>();

            if (!go.GetComponent<SeasonDecor>())
                go.AddComponent<SeasonDecor>();

            if (!go.GetComponent<MeteorShowers>())
                go.AddComponent<MeteorShowers>();

            if (!go.GetComponent<RoomWind>())
                go.AddComponent<RoomWind>();
        }
    }
}
