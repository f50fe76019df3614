/*
 * Holds the player's mode flags as static state. The busy, auto-busy and low flags are read from
 * Persistence once, on first use, and every change to them is written back and flushed; Mini lives
 * only in memory. Setters do nothing when the value is unchanged; otherwise they raise Changed.
 * Reset returns everything to defaults, drops subscribers and forces a fresh read.
 */
using System;

namespace Game.Core
{
    /// <summary>
    /// 玩家的模式开关（只有玩家可切）：
    /// 忙碌模式（手动）：开着就不接话。
    /// 忙碌模式（自动）：仅在专注（Focusing）时生效。
    /// 迷你模式：不持久化。
    /// 低数值模式。
    /// </summary>
    public static class Modes
    {
        public static bool BusyManual { get; private set; }
        public static bool BusyAuto { get; private set; }
        /// <summary>是否在看专注类章节（由外部同步）。</summary>
        public static bool Focusing { get; set; }
        /// <summary>手动忙碌，或「自动忙碌开了 + 正在专注」——这两种情况下不接话。</summary>
        public static bool Busy => BusyManual || (BusyAuto && Focusing);
        public static bool Mini { get; private set; }
        public static bool Low { get; private set; }

        static bool loaded;

        /// <summary>
        /// Only the setters raise this; assigning Focusing does not, so Busy can flip without a
        /// notification.
        /// </summary>
        public static event Action Changed;

        /// <summary>
        /// Stored values other than 1 read as false.
        /// </summary>
        public static void Load()
        {
            if (loaded) return;
            loaded = true;
            BusyManual = Persistence.GetInt("mode.busy", 0) == 1;
            BusyAuto = Persistence.GetInt("mode.busyauto", 0) == 1;
            Low = Persistence.GetInt("mode.low", 0) == 1;
        }

        public static void SetBusy(bool on)
        {
            // Loading before writing keeps a later first Load from overwriting the new value with
            // the stored one.
            Load();
            if (BusyManual == on) return;
            BusyManual = on;
            Persistence.SetInt("mode.busy", on ? 1 : 0);
            Persistence.Flush();
            Changed?.Invoke();
        }

        public static void SetBusyAuto(bool on)
        {
            Load();
            if (BusyAuto == on) return;
            BusyAuto = on;
            Persistence.SetInt("mode.busyauto", on ? 1 : 0);
            Persistence.Flush();
            Changed?.Invoke();
        }

        /// <summary>
        /// Mini is never persisted and skips Load.
        /// </summary>
        public static void SetMini(bool on)
        {
            if (Mini == on) return;
            Mini = on;
            Changed?.Invoke();
        }

        public static void SetLow(bool on)
        {
            Load();
            if (Low == on) return;
            Low = on;
            Persistence.SetInt("mode.low", on ? 1 : 0);
            Persistence.Flush();
            Changed?.Invoke();
        }

        /// <summary>
        /// Clears subscribers as well as flags; the next Load rereads storage.
        /// </summary>
        internal static void Reset()
        {
            loaded = false; Focusing = false;
            Low = Mini = BusyAuto = BusyManual = false;
            Changed = null;
        }
    }
}
