using System;
using UnityEngine;

namespace Game.Core
{
    /// <summary>
    /// 静态的生命周期。关掉 domain reload（快速进入 Play 模式）时，
    /// 静态成员、静态事件的结果都会跨 Play 会话残留，所以每次进 Play 时
    /// 在 SubsystemRegistration 阶段清一遍。各静态类通过
    /// <c>Lifetime.OnReset += ...</c> 订阅自己的清理。
    /// </summary>
    public static class Lifetime
    {
        /// <summary>每个静态类在此订阅自己的清理。</summary>
        public static event Action OnReset;

        /// <summary>
        /// SubsystemRegistration runs before the first scene loads, so the clearing happens before
        /// any Awake or OnEnable registers again.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Reset()
        {
            Services.Clear();
            Hud.Reset();
            GameInput.Reset();
            Bootstrap.ResetState();
            SaveGame.ResetState();
            Modes.Reset();
            // This runs after the named resets. The event itself is never cleared, so subscribers
            // added by static constructors stay.
            OnReset?.Invoke();
        }
    }

    public struct GameBooted
    {
        public string scene;   // 进的哪一幕
    }
}
