using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 日历：游戏内日期（默认 = 本地日期）、半球、季节、节日、生日、流星雨。
    /// 日期一变发 DateChanged，季节一变发 SeasonChanged。
    /// 春节 / 中秋按农历规则现算：朔日和中气用天文近似（Meeus），按北京时间（UTC+8）取日期。
    /// </summary>
    public sealed class Calendar : MonoBehaviour, ICalendar
    {
        const string HemiKey = "cal.hemi", LockKey = "cal.lock", BirthdayKey = "cal.bday";

        DateTime? overrideToday;
        DateTime lastDate;
        Season lastSeason;

        public DateTime Today => overrideToday ?? DateTime.Now.Date;

        // ------------------------------------------------------------ 半球

        /// <summary>
        /// Time zones south of the equator, IANA ids and Windows names. Anything else counts as
        /// north.
        /// </summary>
        static readonly string[] SouthZones =
        {
            "Australia", "Antarctica", "Pacific/Auckland", "Pacific/Chatham", "Pacific/Fiji", "Pacific/Tongatapu",
            "America/Argentina", "America/Buenos_Aires", "America/Santiago", "America/Sao_Paulo", "America/Montevideo",
            "America/Asuncion", "America/La_Paz", "America/Lima", "Africa/Johannesburg", "Africa/Maputo", "Africa/Harare",
            "Africa/Windhoek", "Africa/Lusaka", "Indian/Mauritius", "Indian/Reunion", "Indian/Antananarivo", "Asia/Jakarta",
            "AUS ", "Tasmania", "New Zealand", "South Africa", "Argentina", "E. South America", "Pacific SA",
            "Montevideo", "Paraguay", "Fiji", "Tonga", "Namibia",
        };

        public Hemisphere Hemisphere
        {
            get
            {
                int h = Persistence.GetInt(HemiKey, -1);
                if (h >= 0) return (Hemisphere)h;
                string zone = TimeZoneInfo.Local.Id ?? "";
                foreach (var z in SouthZones) if (zone.Contains(z)) return Hemisphere.South;
                return Hemisphere.North;
            }
        }

        public bool HemisphereAuto => Persistence.GetInt(HemiKey, -1) < 0;

        public void SetHemisphere(Hemisphere? hemisphere)
        {
            Persistence.SetInt(HemiKey, hemisphere.HasValue ? (int)hemisphere.Value : -1);
            Persistence.Flush();
            Check();
        }

        // ------------------------------------------------------------ 季节

        /// <summary>
        /// Months by the weather: March to May is spring in the north. The south is two seasons
        /// on.
        /// </summary>
        static Season SeasonOf(DateTime d, Hemisphere h)
        {
            int s = (d.Month % 12) / 3;           // Dec–Feb 0 .. Sep–Nov 3, counted from winter
            s = (s + 3) % 4;                      // → Spring 0 .. Winter 3
            return h == Hemisphere.South ? (Season)((s + 2) % 4) : (Season)s;
        }

        public Season RealSeason => SeasonOf(Today, Hemisphere);
        public Season Season => LockedSeason ?? RealSeason;

        public Season? LockedSeason
        {
            get { int v = Persistence.GetInt(LockKey, -1); return v >= 0 ? (Season)v : (Season?)null; }
        }

        public void LockSeason(Season? season)
        {
            Persistence.SetInt(LockKey, season.HasValue ? (int)season.Value : -1);
            Persistence.Flush();
            Check();
        }

        /// <summary>0 on the first day of the season, towards 1 on its last.</summary>
        public float SeasonProgress
        {
            get
            {
                var t = Today;
                // The season began on the 1st of the month that is (Month % 3) months back
                // (March, June, September, December).
                var start = new DateTime(t.Year, t.Month, 1).AddMonths(-(t.Month % 3));
                return (float)((t - start).TotalDays / (start.AddMonths(3) - start).TotalDays);
            }
        }

        /// <summary>
        /// +1 at the summer solstice of the player's hemisphere, -1 at the winter one: DayLighting
        /// turns it into a longer day and a higher noon sun.
        /// </summary>
        public float SunYear
        {
            get
            {
                float y = Mathf.Cos(2f * Mathf.PI * (Today.DayOfYear - 172) / 365.25f);
                return Hemisphere == Hemisphere.South ? -y : y;
            }
        }

        public int DaysUntil(DateTime date) => (date.Date - Today).Days;

        public string SeasonName(Season season)
        {
            switch (season)
            {
                case Season.Spring: return "春";
                case Season.Summer: return "夏";
                case Season.Autumn: return "秋";
                default: return "冬";
            }
        }

        // ------------------------------------------------------------ 日期

        /// <summary>测试 / 调试：把游戏内日期定在某天；null 回到本地日期。</summary>
        public void OverrideToday(DateTime? date)
        {
            overrideToday = date?.Date;
            Check();
        }

        void OnEnable()
        {
            Services.Register<ICalendar>(this);
            lastDate = Today;
            lastSeason = Season;
        }

        void OnDisable() => Services.Unregister<ICalendar>(this);

        void Update() => Check();

        // Publishes what moved since the last look: the date (midnight, an override) and the
        // season (the date, the hemisphere, a lock).
        void Check()
        {
            var today = Today;
            if (today != lastDate)
            {
                var previous = lastDate;
                lastDate = today;
                Events.Publish(new DateChanged { date = today, previous = previous });
            }
            var season = Season;
            if (season != lastSeason)
            {
                var previous = lastSeason;
                lastSeason = season;
                Events.Publish(new SeasonChanged { season = season, previous = previous });
            }
        }

        // ------------------------------------------------------------ 节日

        public string Holiday
        {
            get
            {
                var t = Today;
                if (Birthday is DateTime b && b.Month == t.Month && b.Day == t.Day) return "birthday";
                if (t.Month == 1 && t.Day == 1) return "newyear";
                if (t.Month == 12 && t.Day == 24) return "christmaseve";
                if (t.Month == 12 && t.Day == 25) return "christmas";
                if (SpringFestival(t.Year) is DateTime s)
                {
                    if (t == s) return "spring";
                    if (t == s.AddDays(-1)) return "springeve";
                    if (t == s.AddDays(14)) return "lantern";
                }
                if (MidAutumn(t.Year) is DateTime m && t == m) return "midautumn";
                return "";
            }
        }

        public string HolidayName(string id)
        {
            switch (id)
            {
                case "newyear": return "元旦";
                case "springeve": return "除夕";
                case "spring": return "春节";
                case "lantern": return "元宵";
                case "midautumn": return "中秋";
                case "christmaseve": return "平安夜";
                case "christmas": return "圣诞";
                case "birthday": return "你的生日";
                default: return "";
            }
        }

        /// <summary>
        /// The year is 2000, a leap year, so a 29 February birthday keeps its day.
        /// </summary>
        public DateTime? Birthday
        {
            get
            {
                int v = Persistence.GetInt(BirthdayKey, 0);
                if (v <= 0) return null;
                return new DateTime(2000, v / 100, Mathf.Min(v % 100, DateTime.DaysInMonth(2000, v / 100)));
            }
        }

        /// <summary>month 0 = 不告诉她（清掉）。</summary>
        public void SetBirthday(int month, int day)
        {
            Persistence.SetInt(BirthdayKey, month >= 1 && month <= 12 ? month * 100 + Mathf.Clamp(day, 1, 31) : 0);
            Persistence.Flush();
        }

        // ------------------------------------------------------------ 流星雨

        struct Shower { public string name; public int month, day; }

        /// <summary>The yearly showers and their usual peak nights.</summary>
        static readonly Shower[] Showers =
        {
            new Shower { name = "象限仪座流星雨", month = 1, day = 3 },
            new Shower { name = "天琴座流星雨", month = 4, day = 22 },
            new Shower { name = "宝瓶座η流星雨", month = 5, day = 6 },
            new Shower { name = "南宝瓶座δ流星雨", month = 7, day = 30 },
            new Shower { name = "英仙座流星雨", month = 8, day = 12 },
            new Shower { name = "天龙座流星雨", month = 10, day = 8 },
            new Shower { name = "猎户座流星雨", month = 10, day = 21 },
            new Shower { name = "狮子座流星雨", month = 11, day = 17 },
            new Shower { name = "双子座流星雨", month = 12, day = 14 },
            new Shower { name = "小熊座流星雨", month = 12, day = 22 },
        };

        /// <summary>
        /// A shower counts from the day before its peak to the day after (MeteorShowers'
        /// "前后一天"); peak is true on the peak day itself.
        /// </summary>
        public string MeteorShower(out bool peak)
        {
            var t = Today;
            foreach (var s in Showers)
            {
                int d = (t - new DateTime(t.Year, s.month, s.day)).Days;
                if (Math.Abs(d) > 1) continue;
                peak = d == 0;
                return s.name;
            }
            peak = false;
            return "";
        }

        // ------------------------------------------------------------ 农历

        static readonly Dictionary<int, DateTime[]> lunarCache = new Dictionary<int, DateTime[]>();

        /// <summary>正月初一。</summary>
        public DateTime? SpringFestival(int year) => LunarMonth(year, 1);

        /// <summary>八月十五。</summary>
        public DateTime? MidAutumn(int year) => LunarMonth(year, 8)?.AddDays(14);

        /// <summary>
        /// First day of lunar month `month` of the lunar year that begins in `year`. The
        /// approximation holds for 1900–2100; other years give null.
        /// </summary>
        static DateTime? LunarMonth(int year, int month)
        {
            if (year < 1900 || year > 2100) return null;
            if (!lunarCache.TryGetValue(year, out var starts)) lunarCache[year] = starts = MonthStarts(year);
            return starts[month];
        }

        /// <summary>
        /// The months from the 11th month before `year` (the one holding the winter solstice) to the
        /// next 11th. A year of 13 months takes as its leap month the first month holding no
        /// principal solar term (中气, a multiple of 30° of the sun's longitude). Index 1..10 of the
        /// result is the start of month 1..10 of the lunar year that begins in `year`.
        /// </summary>
        static DateTime[] MonthStarts(int year)
        {
            int ka = NewMoonOnOrBefore(ChinaDate(SunLongitudeJd(year - 1, 270.0)));
            int kb = NewMoonOnOrBefore(ChinaDate(SunLongitudeJd(year, 270.0)));
            int n = kb - ka;
            int leap = -1;
            if (n == 13)
                for (int i = 1; i < 13 && leap < 0; i++)
                {
                    double a = SunLongitude(Midnight(ChinaDate(NewMoon(ka + i))));
                    double b = SunLongitude(Midnight(ChinaDate(NewMoon(ka + i + 1))));
                    // No multiple of 30° between the two midnights: no principal term that month.
                    if (Math.Floor(a / 30.0) == Math.Floor((a + Mod360(b - a)) / 30.0)) leap = i;
                }
            var starts = new DateTime[13];
            int number = 11;
            for (int i = 1; i < n; i++)
            {
                if (i == leap) continue;
                number = number % 12 + 1;
                starts[number] = ChinaDate(NewMoon(ka + i));
            }
            return starts;
        }

        // Julian day numbers: JD 2440587.5 is 1970-01-01 00:00 UTC.
        static readonly DateTime Epoch = new DateTime(1970, 1, 1);

        /// <summary>The calendar date in China (UTC+8) at Julian day jd (UT).</summary>
        static DateTime ChinaDate(double jd) => Epoch.AddDays(jd - 2440587.5 + 8.0 / 24.0).Date;

        /// <summary>Julian day (UT) of 00:00 China time on date d.</summary>
        static double Midnight(DateTime d) => (d - Epoch).TotalDays + 2440587.5 - 8.0 / 24.0;

        static double Mod360(double x) => ((x % 360.0) + 360.0) % 360.0;
        static double Sin(double deg) => Math.Sin(deg * Math.PI / 180.0);

        /// <summary>TT − UT in days (a fit good for 2005–2050, within a minute over the range).</summary>
        static double DeltaT(double jd)
        {
            double t = (jd - 2451545.0) / 365.25;
            return (62.92 + 0.32217 * t + 0.005589 * t * t) / 86400.0;
        }

        /// <summary>The sun's apparent longitude in degrees at jd (UT); Meeus ch. 25, ~0.01°.</summary>
        static double SunLongitude(double jd)
        {
            double T = (jd + DeltaT(jd) - 2451545.0) / 36525.0;
            double L0 = 280.46646 + 36000.76983 * T + 0.0003032 * T * T;
            double M = 357.52911 + 35999.05029 * T - 0.0001537 * T * T;
            double C = (1.914602 - 0.004817 * T - 0.000014 * T * T) * Sin(M)
                     + (0.019993 - 0.000101 * T) * Sin(2 * M) + 0.000289 * Sin(3 * M);
            double omega = 125.04 - 1934.136 * T;
            return Mod360(L0 + C - 0.00569 - 0.00478 * Sin(omega));
        }

        /// <summary>Julian day (UT) when the sun reaches `longitude` in the Gregorian `year`.</summary>
        static double SunLongitudeJd(int year, double longitude)
        {
            // Start near the date (0° ≈ 20 March) and step by the sun's mean rate.
            double jd = Midnight(new DateTime(year, 3, 20)) + longitude / 360.0 * 365.2422;
            for (int i = 0; i < 8; i++)
            {
                double d = Mod360(longitude - SunLongitude(jd) + 180.0) - 180.0;
                jd += d * 365.2422 / 360.0;
            }
            return jd;
        }

        static int NewMoonOnOrBefore(DateTime date)
        {
            int k = (int)Math.Floor((Midnight(date) - 2451550.1) / 29.530588861);
            while (ChinaDate(NewMoon(k + 1)) <= date) k++;
            while (ChinaDate(NewMoon(k)) > date) k--;
            return k;
        }

        // Meeus ch. 49: periodic terms of the new moon. Each row: coefficient, power of E,
        // multiples of M, M', F, Ω.
        static readonly double[,] NewMoonTerms =
        {
            { -0.40720, 0, 0, 1, 0, 0 }, { 0.17241, 1, 1, 0, 0, 0 }, { 0.01608, 0, 0, 2, 0, 0 },
            { 0.01039, 0, 0, 0, 2, 0 }, { 0.00739, 1, -1, 1, 0, 0 }, { -0.00514, 1, 1, 1, 0, 0 },
            { 0.00208, 2, 2, 0, 0, 0 }, { -0.00111, 0, 0, 1, -2, 0 }, { -0.00057, 0, 0, 1, 2, 0 },
            { 0.00056, 1, 1, 2, 0, 0 }, { -0.00042, 0, 0, 3, 0, 0 }, { 0.00042, 1, 1, 0, 2, 0 },
            { 0.00038, 1, 1, 0, -2, 0 }, { -0.00024, 1, -1, 2, 0, 0 }, { -0.00017, 0, 0, 0, 0, 1 },
            { -0.00007, 0, 2, 1, 0, 0 }, { 0.00004, 0, 0, 2, -2, 0 }, { 0.00004, 0, 3, 0, 0, 0 },
            { 0.00003, 0, 1, 1, -2, 0 }, { 0.00003, 0, 0, 2, 2, 0 }, { -0.00003, 0, 1, 1, 2, 0 },
            { 0.00003, 0, -1, 1, 2, 0 }, { -0.00002, 0, -1, 1, -2, 0 }, { -0.00002, 0, 1, 3, 0, 0 },
            { 0.00002, 0, 0, 4, 0, 0 },
        };

        // The planetary arguments A1..A14: base, rate per lunation, coefficient.
        static readonly double[,] PlanetTerms =
        {
            { 299.77, 0.107408, 0.000325 }, { 251.88, 0.016321, 0.000165 }, { 251.83, 26.651886, 0.000164 },
            { 349.42, 36.412478, 0.000126 }, { 84.66, 18.206239, 0.000110 }, { 141.74, 53.303771, 0.000062 },
            { 207.14, 2.453732, 0.000060 }, { 154.84, 7.306860, 0.000056 }, { 34.52, 27.261239, 0.000047 },
            { 207.19, 0.121824, 0.000042 }, { 291.34, 1.844379, 0.000040 }, { 161.72, 24.198154, 0.000037 },
            { 239.56, 25.513099, 0.000035 }, { 331.55, 3.592518, 0.000023 },
        };

        /// <summary>Julian day (UT) of new moon number k (k = 0 is 6 January 2000).</summary>
        static double NewMoon(int k)
        {
            double T = k / 1236.85, T2 = T * T, T3 = T2 * T, T4 = T3 * T;
            double jde = 2451550.09766 + 29.530588861 * k + 0.00015437 * T2 - 0.000000150 * T3 + 0.00000000073 * T4;
            double E = 1 - 0.002516 * T - 0.0000074 * T2;
            double M = 2.5534 + 29.10535670 * k - 0.0000014 * T2 - 0.00000011 * T3;
            double Mp = 201.5643 + 385.81693528 * k + 0.0107582 * T2 + 0.00001238 * T3 - 0.000000058 * T4;
            double F = 160.7108 + 390.67050284 * k - 0.0016118 * T2 - 0.00000227 * T3 + 0.000000011 * T4;
            double O = 124.7746 - 1.56375588 * k + 0.0020672 * T2 + 0.00000215 * T3;
            for (int i = 0; i < NewMoonTerms.GetLength(0); i++)
                jde += NewMoonTerms[i, 0] * Math.Pow(E, NewMoonTerms[i, 1])
                     * Sin(NewMoonTerms[i, 2] * M + NewMoonTerms[i, 3] * Mp + NewMoonTerms[i, 4] * F + NewMoonTerms[i, 5] * O);
            for (int i = 0; i < PlanetTerms.GetLength(0); i++)
                jde += PlanetTerms[i, 2] * Sin(PlanetTerms[i, 0] + PlanetTerms[i, 1] * k - (i == 0 ? 0.009173 * T2 : 0));
            return jde - DeltaT(jde);
        }
    }
}
