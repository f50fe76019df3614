using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 游戏世界的时钟：默认跟着本地时间走；不同步时从某个钟点开始，按倍率往前走。
    /// 倍率存进存档，下次开 App 时恢复。
    /// Scale 1 = real time: 60 is one game minute per real second (LifeDirector's RealToGame).
    /// </summary>
    public sealed class DayClock : MonoBehaviour, IDayClock
    {
        // Saved scale; -1 = none saved (the installer's settings hold).
        const string ScaleKey = "clock.scale";

        bool synced = true;
        float hour;
        float scale = 1f;
        int day;

        public float Hour => synced ? (float)DateTime.Now.TimeOfDay.TotalHours : hour;
        /// <summary>
        /// Days since the first launch: the local date while synced, plus one for each midnight
        /// the running clock passes.
        /// </summary>
        public int Day => synced ? (DateTime.Now.Date - SaveGame.FirstLaunch.Date).Days : day;
        public float Scale => synced ? 1f : scale;
        public bool SyncedToRealTime => synced;

        void OnEnable() => Services.Register<IDayClock>(this);
        void OnDisable() => Services.Unregister<IDayClock>(this);

        /// <summary>WorldInstaller 每次安装都调：跟现实同步，或从 startHour 按 scale 走；存过倍率就用存的。</summary>
        public void Configure(bool syncRealTime, float startHour, float scale)
        {
            synced = syncRealTime;
            hour = Mathf.Repeat(startHour, 24f);
            this.scale = scale;
            day = (DateTime.Now.Date - SaveGame.FirstLaunch.Date).Days;
            float saved = Persistence.GetFloat(ScaleKey, -1f);
            if (saved < 0f) return;
            // A saved rate means the player left the real clock: it runs on from now (or startHour).
            if (synced) hour = (float)DateTime.Now.TimeOfDay.TotalHours;
            synced = false;
            this.scale = saved;
        }

        public void SetScale(float scale)
        {
            Leave();
            this.scale = Mathf.Max(0f, scale);
            Persistence.SetFloat(ScaleKey, this.scale);
            Persistence.Flush();
        }

        public void JumpTo(float hour)
        {
            Leave();
            this.hour = Mathf.Repeat(hour, 24f);
        }

        public void SyncToRealTime()
        {
            synced = true;
            scale = 1f;
            Persistence.SetFloat(ScaleKey, -1f);
            Persistence.Flush();
        }

        // Off the real clock, continuing from the hour and day shown right now.
        void Leave()
        {
            if (!synced) return;
            hour = Hour;
            day = Day;
            synced = false;
        }

        void Update()
        {
            if (synced) return;
            hour += Time.deltaTime * scale / 3600f;
            while (hour >= 24f) { hour -= 24f; day++; }
        }
    }
}
