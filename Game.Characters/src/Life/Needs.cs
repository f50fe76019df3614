/*
 * Keeps a 0-100 value for each need declared by a DayPlan. Values are loaded from and saved to
 * SaveGame floats under "life.need.<id>". Init must run first. Tick then lowers each value by its
 * hourly decay, scaled while sleeping, and raises needs that the current activity satisfies. Save
 * writes the values back and flushes.
 */
using System.Collections.Generic;
using System.Text;
using Game.Core;
using UnityEngine;

namespace Game.Characters.Life
{
    /// <summary>
    /// 数值需求 = 粗调节器（不是真模拟）：
    ///  · decayPerHour    每游戏小时下降（少睡就会真的变低）
    ///  · sleepFactor     sleep 活动里衰减会乘上这个再扣
    ///  · gainPerMinute   activity gain=需求id → 该活动每游戏分钟回这么多
    /// </summary>
    public sealed class Needs
    {
        /// <summary>
        /// Null until Init; Tick and Describe do nothing without a plan.
        /// </summary>
        DayPlan plan;
        readonly Dictionary<string, float> values = new Dictionary<string, float>();
        const string Prefix = "life.need.";

        public void Init(DayPlan p) // 读档（跨重生）：每项 life.need.<id>，没有就用 start
        {
            plan = p; values.Clear();
            // Without a plan the table stays empty, so Get reports 100 for every id.
            if (!p) return;
            foreach (var n in p.needs)
                if (n != null)
                    values[n.id] = Mathf.Clamp(SaveGame.GetFloat(Prefix + n.id, n.start), 0f, 100f);
        }

        /// <summary>
        /// An id that Init did not load reads as full (100).
        /// </summary>
        public float Get(string id) { return values.TryGetValue(id, out var v) ? v : 100f; }
        /// <summary>
        /// Ids that Init did not load are ignored, so Set can never add a need.
        /// </summary>
        public void Set(string id, float v) { if (values.ContainsKey(id)) values[id] = Mathf.Clamp(v, 0f, 100f); }
        public IEnumerable<string> Ids { get { return values.Keys; } }

        public void Tick(float gameMinutes, bool sleeping, string[] satisfied)
        {
            if (!plan || gameMinutes <= 0f) return;
            var hours = gameMinutes / 60f;
            foreach (var n in plan.needs)
            {
                if (n == null || !values.ContainsKey(n.id)) continue;
                // With decayPerHour 6 and 30 game minutes, hours is 0.5 and the drop is 3;
                // sleeping with sleepFactor 0.5 makes it 1.5.
                var v = values[n.id] - n.decayPerHour * hours * (sleeping ? n.sleepFactor : 1f);
                // The "energy" id is matched literally; only that need gains the plan's sleep
                // refill.
                if (sleeping && n.id == "energy") v += plan.sleepEnergyPerHour * hours;   // 睡觉时回精力
                if (satisfied != null)
                    foreach (var id in satisfied)
                        if (id == n.id) { v += plan.gainPerMinute * gameMinutes; break; } // 只有当前活动满足它才回（不依赖速度倍率）
                // Clamping after all adjustments means a gain can cancel a decay within the same
                // tick.
                values[n.id] = Mathf.Clamp(v, 0f, 100f);
            }
        }

        public void Save()
        {
            // Only needs loaded by Init are written.
            foreach (var kv in values) SaveGame.SetFloat(Prefix + kv.Key, kv.Value);
            SaveGame.Flush(false);
        }

        public string Describe() // 调试/HUD："精力72 心情55 肚子68"
        {
            if (!plan) return "";
            // Each need appears as its short label followed by its rounded value; a need that was
            // never loaded shows 100.
            var sb = new StringBuilder("需求");
            foreach (var n in plan.needs)
                if (n != null) sb.Append(' ').Append(n.shortLabel).Append(Mathf.RoundToInt(Get(n.id)));
            return sb.ToString();
        }
    }
}
