/*
 * Holds one character's motion data (entries, gaits and the standing hip height) as a
 * ScriptableObject asset, and offers id lookups over it. MotionRules classifies clips by their
 * names alone, using prefixes and case-insensitive substrings, to decide whether a clip loops, is
 * a transition, is lying in place, and which MotionRole it gets.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Characters.Motion
{
    /// <summary>
    /// 角色的动作库：统一走法 + 所有动作条目。
    /// 放在 Assets/Game/Animation/Motion/Data/Library_{角色}.asset 下。
    /// </summary>
    [CreateAssetMenu(menuName = "Game/Motion Library", fileName = "MotionLibrary")]
    public sealed class MotionLibrary : ScriptableObject
    {
        /// <summary>统一剪辑：每个角色一份。</summary>
        public List<MotionEntry> entries = new List<MotionEntry>();

        /// <summary>走法（起步 / 循环 / 停步 的相位关系）</summary>
        [Tooltip("走法（起步 / 循环 / 停步 的相位关系）")]
        public List<Gait> gaits = new List<Gait>();

        /// <summary>站立时臀部离地高度（米，比例 1）</summary>
        [Tooltip("站立时臀部离地高度（米，比例 1）")]
        public float standHips = 0.714f;

        /// <summary>
        /// Lazy cache for Find, keyed by entry id; it is rebuilt whenever its count differs from
        /// entries.Count.
        /// </summary>
        private Dictionary<string, MotionEntry> index;

        public Gait FindGait(string id)
        {
            // Linear scan that skips null gaits; when ids repeat, the first match wins and a miss
            // returns null.
            foreach (var g in gaits) if (g != null && g.id == id) return g;
            return null;
        }

        public MotionEntry Find(string id)
        {
            // The first call, or any call after the entry count changes, rebuilds the cache, so
            // adding or removing entries is picked up. Renaming an id while the count stays the
            // same is not picked up.
            if (index == null || index.Count != entries.Count)
            {
                index = new Dictionary<string, MotionEntry>();
                foreach (var e in entries)
                {
                    // Null entries and entries with empty ids are left out, and with a duplicate
                    // id the later entry overwrites the earlier one.
                    if (e != null && !string.IsNullOrEmpty(e.id)) index[e.id] = e;
                }
            }
            // A null id returns null without touching the dictionary, because TryGetValue would
            // throw on a null key.
            return id != null && index.TryGetValue(id, out var m) ? m : null;
        }
    }

    /// <summary>从 clip 名推断动作元数据 ——剪辑失真，靠猜。</summary>
    public static class MotionRules
    {
        public static bool Has(string name, string part)
        {
            // Ordinal, case-insensitive substring test, so "KA_walk01" matches "Walk".
            return name.IndexOf(part, System.StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static bool IsTransitionLike(string n)
        {
            return Has(n, "_Start") || Has(n, "_Stop") || Has(n, "_End")
                || Has(n, "Trans") || Has(n, "Pivot")
                || Has(n, "TurnLeft") || Has(n, "TurnRight") || Has(n, "_TurnL") || Has(n, "_TurnR");
        }

        /// <summary>可循环：根运动闭合的原地循环 / 行走；含转向、迈步 / 移动一小步，排除一次性与原地演示。</summary>
        public static bool IsLoop(string n)
        {
            // MX_ clips are decided only by the prefix list, before the transition test, so an MX_
            // name containing "_Start" still loops if its prefix is listed.
            if (n.StartsWith("MX_"))
            {
                foreach (var p in MixamoLoops) if (n.StartsWith(p)) return true;
                return false;
            }
            // Any other transition-like name never loops, even when it also contains "_Loop".
            if (IsTransitionLike(n)) return false;

            if (n.StartsWith("KA_"))
            {
                if (Has(n, "_Loop")) return true;
                if (n == "KA_Walk01" || n == "KA_Walk02" || n == "KA_Walk_Bwd"
                    || n == "KA_Walk_Left" || n == "KA_Walk_Right") return true;
                if (n == "KA_Idle01_breathing" || n == "KA_Idle09_Waiting") return true;
                return false;
            }
            // Any other MC_ clip that got past the transition test loops, and clips with an
            // unknown prefix do not.
            return n.StartsWith("MC_");
        }

        /// <summary>原地躺着：站姿下播 = 贴着脊椎插一截骨盆。</summary>
        public static bool IsLyingInPlace(string n)
        {
            // For example, "KA_Sleep_Idle" returns true, while "KA_Sleep_Start" and "KA_Sleep_End"
            // return false.
            return n.StartsWith("KA_Sleep_") && n != "KA_Sleep_Start" && n != "KA_Sleep_End";
        }

        public static MotionRole Role(string n)
        {
            // The order of the checks decides the role: Walk is tested first, so "KA_Walk_Start"
            // becomes Locomotion rather than Enter.
            if (Has(n, "Walk") || Has(n, "TurnLeft") || Has(n, "TurnRight")) return MotionRole.Locomotion;
            if (Has(n, "Trans") || Has(n, "Sit_To") || Has(n, "To_Sit") || Has(n, "Getting_Up")
                || Has(n, "Lying_Down") || Has(n, "Laying_Down")
                || Has(n, "Standing_To_Sitting") || Has(n, "Sitting_To_Standing")) return MotionRole.Transition;
            // The Transition checks come earlier, so "X_Trans_Start" is a Transition and only
            // plain "_Start" names reach Enter.
            if (Has(n, "_Start")) return MotionRole.Enter;
            if (Has(n, "_Stop") || Has(n, "_End")) return MotionRole.Exit;
            // The fallback uses IsLoop. For example, "KA_Idle09_Waiting" gives Loop and "KA_Wave"
            // gives OneShot.
            return IsLoop(n) ? MotionRole.Loop : MotionRole.OneShot;
        }

        // 已验过的可循环段
        static readonly string[] MixamoLoops =
        {
            "MX_07", "MX_08", "MX_09", "MX_10", "MX_15", "MX_18", "MX_19", "MX_20", "MX_21", "MX_22",
            "MX_23", "MX_25", "MX_26", "MX_27", "MX_28", "MX_29", "MX_37", "MX_38", "MX_39", "MX_40",
        };
    }
}
