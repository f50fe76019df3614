/*
 * Declares the hemisphere choice and the calendar contract that date-dependent code reads: today's
 * in-game date, the season it falls in (which can be locked), how strong the sun is over the year,
 * and lookups for holidays, the birthday and meteor showers.
 */
using System;

namespace Game.Contracts
{
    public enum Hemisphere { North, South }

    // 日期与季节（Calendar system 实现；默认模拟游戏内日期 = 本地日期）。
    // 季节只决定「当下身处哪一处目的地」——世界不明显换装。
    public interface ICalendar
    {
        DateTime Today { get; }
        Hemisphere Hemisphere { get; }
        bool HemisphereAuto { get; }    // SetHemisphere(null)：按时区推断，可在系统里改
        void SetHemisphere(Hemisphere? hemisphere);
        Season Season { get; }
        Season RealSeason { get; }      // 现实日期算出的季节（不受锁定影响）
        float SeasonProgress { get; }
        Season? LockedSeason { get; }   // 锁定季节（春/秋写回游戏内日期；夏/冬时间不停）
        void LockSeason(Season? season);
        int DaysUntil(DateTime date);
        string SeasonName(Season season);
        void OverrideToday(DateTime? date);

        float SunYear { get; }          // 一年里的日照：本地夏至 +1（昼长、日高），冬至 -1；南半球相反
        string Holiday { get; }         // 今日节日 id；"" = 无
        string HolidayName(string id);  // 节日名（UI 用）
        /// <summary>
        /// Both return a nullable date, so callers must check HasValue before using the result.
        /// </summary>
        DateTime? SpringFestival(int year);  // 今天所在游戏年的春节 / 中秋（算法，非硬编码）
        DateTime? MidAutumn(int year);
        /// <summary>
        /// Nullable, so readers must handle the case where no birthday is available.
        /// </summary>
        DateTime? Birthday { get; }
        void SetBirthday(int month, int day);  // 玩家随时可改；关于窗口可见
        string MeteorShower(out bool peak);    // 今日所处的流星雨名；"" = 无
    }
}
