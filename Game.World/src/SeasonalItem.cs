/*
 * Decides whether one decoration is visible by checking, in order, a holiday rule, then an MM-dd
 * date window, then a season mask. The first rule that is configured decides on its own.
 */
using System;
using System.Linq;
using Game.Contracts;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 节日 / 季节小物：挂在 SeasonDecor 下面，跟着日期和季节自己显示 / 隐藏。
    /// </summary>
    public sealed class SeasonalItem : MonoBehaviour
    {
        [Flags]
        public enum Seasons
        {
            None = 0,
            Spring = 1 << 0,
            Summer = 1 << 1,
            Autumn = 1 << 2,
            Winter = 1 << 3,
        }

        public Seasons seasons;
        [Tooltip("MM-dd，和 to 一起用：这段日子里摆出来（可以跨年）")]
        public string from = "";
        [Tooltip("MM-dd，和 to 一起用：这段日子里摆出来（可以跨年）")]
        public string to = "";
        [Tooltip("spring = 春节前 7 天到元宵")]
        public string holiday = "";

        public bool ShouldShow(ICalendar cal, DateTime today, Season season)
        {
            // The spring rule tries the festival dates for this year and next year, shown from 7
            // days before to 14 days after. A null date means the calendar has none for that year.
            if (holiday == "spring")
            {
                foreach (int year in new[] { today.Year, today.Year + 1 })
                {
                    var cny = cal.SpringFestival(year);
                    if (cny != null && today >= cny.Value.AddDays(-7) && today <= cny.Value.AddDays(14)) return true;
                }
                return false;
            }
            if (!string.IsNullOrEmpty(from) && !string.IsNullOrEmpty(to))
            {
                // Dates become month * 100 + day, so 12-20 is 1220 and 01-05 is 105.
                int a = MonthDay(from), b = MonthDay(to), md = today.Month * 100 + today.Day;
                // A from or to value that cannot be parsed hides the item.
                if (a < 0 || b < 0) return false;
                // A window whose start is after its end wraps over the new year. From 12-20 to
                // 01-05 shows on 1225 and 103 but not on 600.
                return a <= b ? (md >= a && md <= b) : (md >= a || md <= b);
            }
            // The season's numeric value n selects flag bit 1 << n, so value 0 tests Spring and
            // value 3 tests Winter.
            return (seasons & (Seasons)(1 << (int)season)) != 0;
        }

        static int MonthDay(string s)
        {
            var p = s.Split('-');
            // Returns -1 unless the text splits on '-' into exactly two integers.
            return p.Length == 2 && int.TryParse(p[0], out int m) && int.TryParse(p[1], out int d) ? m * 100 + d : -1;
        }
    }
}
