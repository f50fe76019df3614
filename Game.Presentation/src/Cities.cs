/*
 * An offline city search and localized country-name lookup, plus a once-a-day morning and evening
 * message, and a membership gate for member-only features. Cities loads two tab-separated resource
 * files into static tables the first time any public method is called. Search scores every city
 * against the query and turns the best ones into Place results, using Country for the country
 * names. DailyBrief polls the clock every few seconds and builds its messages from weather,
 * planner and deadline services. Member decides whether a member-only feature may run.
 */
using System.Collections.Generic;
using System.Globalization;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using static Game.Presentation.WeatherService;

namespace Game.Presentation
{
    /// <summary>
    /// Bundled gazetteer for typeahead: world cities/towns + country names
    /// in en/zh/ja, loaded from resources without a network round-trip.
    /// </summary>
    public static class Cities
    {
        private sealed class City
        {
            /// <summary>
            /// The lowercase copies are computed once at load so Search can compare with ordinal
            /// matching against a lowercased query without re-lowercasing 36,000 names per
            /// keystroke.
            /// </summary>
            public string name, ascii, nameLower, asciiLower, cc, admin1, tz;
            /// <summary>
            /// Alternative CJK names from the comma-separated third column; empty when that column
            /// is blank, so CJK queries never match that city.
            /// </summary>
            public string[] cjk;
            public float lat, lon;
            public int pop;
        }

        /// <summary>
        /// Null until Load runs; it doubles as the "already loaded" flag.
        /// </summary>
        private static List<City> all;
        private static Dictionary<string, string[]> countries;  // cc -> [en, zh-CN, zh-TW, ja]

        /// <summary>
        /// Idempotent and lazy: the null check makes repeat calls free. If a resource is missing,
        /// its table stays empty and searches return nothing rather than failing.
        /// </summary>
        private static void Load()
        {
            if (all != null)
            {
                return;
            }
            all = new List<City>(36000);
            countries = new Dictionary<string, string[]>();
            var d = Resources.Load<TextAsset>("Cities/cities");
            if (d != null)
            {
                foreach (string line in d.text.Split('\n'))
                {
                    string[] c = line.Split('\t');
                    // A city row needs nine columns (0–8); shorter rows, including a trailing
                    // empty line, are skipped.
                    if (c.Length < 9)
                    {
                        continue;
                    }
                    // A blank ASCII column falls back to the display name, so asciiLower is never
                    // empty for a named city. Coordinates are parsed with the invariant culture so
                    // a decimal comma in the user's locale cannot break them. Only the last column
                    // is trimmed, which removes a trailing carriage return from CRLF files.
                    var ci = new City
                    {
                        name = c[0],
                        ascii = c[1].Length > 0 ? c[1] : c[0],
                        cjk = c[2].Length > 0 ? c[2].Split(',') : System.Array.Empty<string>(),
                        lat = float.Parse(c[3], CultureInfo.InvariantCulture),
                        lon = float.Parse(c[4], CultureInfo.InvariantCulture),
                        cc = c[5],
                        admin1 = c[6],
                        tz = c[8].Trim(),
                    };
                    // A non-numeric population leaves pop at 0, so that city sorts last among
                    // equal ranks.
                    int.TryParse(c[7], out ci.pop);
                    ci.nameLower = ci.name.ToLowerInvariant();
                    ci.asciiLower = ci.ascii.ToLowerInvariant();
                    all.Add(ci);
                }
            }
            var cn = Resources.Load<TextAsset>("Cities/countries");
            if (cn != null)
            {
                foreach (string line in cn.text.Split('\n'))
                {
                    string[] c = line.TrimEnd('\r').Split('\t');
                    if (c.Length >= 4)
                    {
                        // The row is stored whole with the code as key, so index 0 is the code
                        // itself. Rows with fewer than four columns are dropped, which guarantees
                        // that indexes 1–3 exist for Country. A repeated code keeps the last row.
                        countries[c[0]] = c;
                    }
                }
            }
        }

        /// <summary>ISO country code → current-UI-language name ("SG"→"新加坡"/"シンガポール").</summary>
        public static string Country(string cc)
        {
            Load();
            // Unknown or empty codes come back unchanged (null becomes ""), so the caller still
            // shows something.
            if (string.IsNullOrEmpty(cc) || !countries.TryGetValue(cc, out string[] n))
            {
                return cc ?? "";
            }
            string lang = Loc.Lang;
            // Both Chinese settings read index 2 and Japanese reads index 3. A blank localized
            // cell, or any other language, falls back to index 1.
            if ((lang == "zh-CN" || lang == "zh-TW") && n[2].Length > 0)
            {
                return n[2];
            }
            if (lang == "ja" && n[3].Length > 0)
            {
                return n[3];
            }
            return n[1];
        }

        private static bool IsCjk(string s)
        {
            foreach (char c in s)
            {
                // Tests for kana, the CJK ideograph blocks and Hangul syllables. One such
                // character anywhere switches the whole query to matching against the cjk aliases.
                if (c >= 0x3040 && c <= 0x30FF || c >= 0x3400 && c <= 0x9FFF || c >= 0xAC00 && c <= 0xD7AF)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Prefix search, population-sorted. Exact > prefix > contains; ties → larger city.</summary>
        public static List<Place> Search(string query, int max)
        {
            Load();
            var hits = new List<Place>();
            // An empty or whitespace query returns an empty list without scanning. So does max ≤
            // 0, since the output loop adds nothing.
            query = (query ?? "").Trim();
            if (query.Length == 0)
            {
                return hits;
            }
            string ql = query.ToLowerInvariant();
            bool cjkQ = IsCjk(query);
            var scored = new List<(int rank, int pop, City c, string disp)>();
            foreach (City c in all)
            {
                int rank = 0;
                string disp = c.name;
                // CJK queries are matched case-sensitively against each alias. The best-ranked
                // alias becomes the displayed name, so typing a Chinese name shows that form
                // instead of the primary name.
                if (cjkQ)
                {
                    foreach (string cj in c.cjk)
                    {
                        int r = cj == query ? 3 : cj.StartsWith(query, System.StringComparison.Ordinal) ? 2
                            : query.Length >= 2 && cj.Contains(query) ? 1 : 0;
                        if (r > rank)
                        {
                            rank = r;
                            disp = cj;
                        }
                    }
                }
                else if (c.nameLower == ql || c.asciiLower == ql)
                {
                    rank = 3;
                }
                else if (c.nameLower.StartsWith(ql, System.StringComparison.Ordinal) || c.asciiLower.StartsWith(ql, System.StringComparison.Ordinal))
                {
                    rank = 2;
                }
                else if (ql.Length >= 3 && (c.nameLower.Contains(ql) || c.asciiLower.Contains(ql)))
                {
                    rank = 1;
                }
                if (rank > 0)
                {
                    scored.Add((rank, c.pop, c, disp));
                }
            }
            // Orders by rank descending, then population descending. List.Sort is not stable, so
            // cities tied on both may come out in any order.
            scored.Sort((a, b) => a.rank != b.rank ? b.rank.CompareTo(a.rank) : b.pop.CompareTo(a.pop));
            for (int i = 0; i < scored.Count && hits.Count < max; i++)
            {
                City c = scored[i].c;
                hits.Add(new Place
                {
                    name = scored[i].disp,
                    country = Country(c.cc),
                    admin1 = c.admin1,
                    timezone = c.tz,
                    latitude = c.lat,
                    longitude = c.lon,
                });
            }
            return hits;
        }
    }

    /// <summary>
    /// Checks in once each morning (5–12, not while asleep) with today's weather, your schedule
    /// and any deadline countdown; once each evening (from 21:00) with tomorrow's.
    /// </summary>
    public sealed class DailyBrief : MonoBehaviour
    {
        /// <summary>
        /// Serves both as the save-game slot name and as the sender tag passed to IMessages.Tell.
        /// </summary>
        private const string Key = "brief";

        [System.Serializable]
        private sealed class State
        {
            /// <summary>
            /// Compared against today's local date string; a mismatch means that slot has not fired
            /// today.
            /// </summary>
            public string morning = "", evening = "";  // yyyy-MM-dd of last delivery
        }

        private State st;
        private float startAt, nextCheck;

        private void Awake()
        {
            st = SaveGame.Get<State>(Key);
            startAt = Time.unscaledTime;
        }

        private void Update()
        {
            if (Time.unscaledTime < nextCheck)
            {
                return;
            }
            // Polls every 5 s of unscaled time, so pausing or time scaling does not delay the
            // brief.
            nextCheck = Time.unscaledTime + 5f;
            // Nothing fires in the first 12 s after Awake. After that the brief waits while the
            // weather is loading, but only until 60 s after start, so a slow fetch cannot block
            // the brief.
            if (Time.unscaledTime - startAt < 12f)
            {
                return;
            }
            // Give the weather fetch a chance to land first so the morning message has it.
            var w = WeatherService.Instance;
            if (w != null && w.Loading && Time.unscaledTime - startAt < 60f)
            {
                return;
            }
            var now = System.DateTime.Now;
            string day = now.ToString("yyyy-MM-dd");
            var ls = Services.Get<ILifeStatus>();
            bool asleep = ls != null && ls.Asleep;
            var msg = Services.Get<IMessages>();
            if (msg == null)
            {
                return;
            }
            // The morning slot covers hours 5–11. If the player is asleep, it is retried on each 5
            // s poll until noon, then skipped for the day. The evening slot (21–23) ignores sleep.
            if (now.Hour >= 5 && now.Hour < 12 && st.morning != day && !asleep)
            {
                // The day is recorded and flushed before the text is built. An empty message still
                // uses up that day's slot, and a restart cannot deliver it twice.
                st.morning = day;
                Store();
                string text = Morning(now);
                if (text.Length > 0)
                {
                    msg.Tell(Key, text);
                }
            }
            else if (now.Hour >= 21 && st.evening != day)
            {
                st.evening = day;
                Store();
                string text = Evening(now);
                if (text.Length > 0)
                {
                    msg.Tell(Key, text);
                }
            }
        }

        private void Store()
        {
            SaveGame.Set(Key, st);
            SaveGame.Flush(false);
        }

        /// <summary>What the next message will say.</summary>
        public static string Preview(bool morning) => morning ? Morning(System.DateTime.Now) : Evening(System.DateTime.Now);

        private static string Morning(System.DateTime now)
        {
            var parts = new List<string>();
            var w = WeatherService.Instance;
            // The morning always includes the weather line when data exists and adds a tip only if
            // one applies.
            if (w != null && w.HasData && w.Today(out DayF d))
            {
                string line = Loc.F("今天{0} {1}～{2}，{3}",
                    w.PlaceName, w.Deg(d.lo), w.Deg(d.hi), Loc.T(WeatherService.Label(d.code)));
                string tip = Tip(d);
                parts.Add(tip.Length > 0 ? line + Loc.T("，") + tip : line);
            }
            var pl = Planner.Instance;
            if (pl != null)
            {
                var open = new List<string>();
                foreach (Planner.Note n in pl.On(now.Date))
                {
                    if (!n.done)
                    {
                        open.Add(string.IsNullOrEmpty(n.time) ? n.text : n.time + " " + n.text);
                    }
                }
                if (open.Count == 1)
                {
                    parts.Add(Loc.F("今天要做的：{0}", open[0]));
                }
                else if (open.Count > 1)
                {
                    parts.Add(Loc.F("你今天有 {0} 件事：{1}", open.Count, Join(open, 3)));
                }
            }
            var tg = Services.Get<ITogether>();
            // A goal deadline is counted down only 0–30 days out; day 0 gets its own wording.
            if (tg != null && tg.HasGoal && tg.Deadline.HasValue && tg.DaysLeft >= 0 && tg.DaysLeft <= 30)
            {
                parts.Add(tg.DaysLeft == 0
                    ? Loc.F("今天就是「{0}」的截止日，加油！", tg.YourGoal)
                    : Loc.F("离「{0}」截止还有 {1} 天", tg.YourGoal, tg.DaysLeft));
            }
            if (parts.Count == 0)
            {
                return "";
            }
            // Returns "" when no section had content, which Update treats as "send nothing".
            return Loc.T("早安～") + string.Join(Loc.T("。"), parts) + Loc.T("。");
        }

        private static string Evening(System.DateTime now)
        {
            var parts = new List<string>();
            System.DateTime tmrw = now.Date.AddDays(1);
            var w = WeatherService.Instance;
            // The evening includes tomorrow's weather only when Tip finds something worth warning
            // about.
            if (w != null && w.HasData && w.On(tmrw, out DayF d))
            {
                string tip = Tip(d);
                if (tip.Length > 0)
                {
                    parts.Add(Loc.F("明天{0} {1}～{2}，{3}",
                        w.PlaceName, w.Deg(d.lo), w.Deg(d.hi),
                        Loc.T(WeatherService.Label(d.code))) + Loc.T("，") + tip);
                }
            }
            var pl = Planner.Instance;
            if (pl != null)
            {
                var open = new List<string>();
                foreach (Planner.Note n in pl.On(tmrw))
                {
                    if (!n.done)
                    {
                        open.Add(string.IsNullOrEmpty(n.time) ? n.text : n.time + " " + n.text);
                    }
                }
                if (open.Count == 1)
                {
                    parts.Add(Loc.F("明天要做的：{0}", open[0]));
                }
                else if (open.Count > 1)
                {
                    parts.Add(Loc.F("明天有 {0} 件事：{1}", open.Count, Join(open, 3)));
                }
            }
            if (parts.Count == 0)
            {
                return "";
            }
            return Loc.T("先帮你看了一下明天：") + string.Join(Loc.T("。"), parts) + Loc.T("。早点休息哦。");
        }

        /// <summary>
        /// Tips are checked in order and the first match wins: glyph 6, glyph 5, rain of at least 1
        /// or glyph 4, then a low ≤ 5 or a high ≥ 32. The thresholds are compared with the raw
        /// forecast values, not with Deg's output. NaN temperatures skip their checks.
        /// </summary>
        private static string Tip(DayF d)
        {
            int g = WeatherService.Glyph(d.code);
            if (g == 6)
            {
                return Loc.T("可能有雷雨，出门小心");
            }
            if (g == 5)
            {
                return Loc.T("会下雪，穿暖和点");
            }
            if (d.rain >= 1f || g == 4)
            {
                return Loc.T("记得带伞");
            }
            if (!float.IsNaN(d.lo) && d.lo <= 5f)
            {
                return Loc.T("挺冷的，多穿点");
            }
            if (!float.IsNaN(d.hi) && d.hi >= 32f)
            {
                return Loc.T("很热，记得多喝水");
            }
            return "";
        }

        /// <summary>
        /// Lists at most max items, then an ellipsis. With five open notes and max 3 you get
        /// "a、b、c……". English uses ", " as the separator and other languages use "、".
        /// </summary>
        private static string Join(List<string> items, int max)
        {
            var sb = new System.Text.StringBuilder();
            for (int i = 0; i < items.Count && i < max; i++)
            {
                if (i > 0)
                {
                    sb.Append(Loc.Lang == "en" ? ", " : "、");
                }
                sb.Append(items[i]);
            }
            if (items.Count > max)
            {
                sb.Append(Loc.T("……"));
            }
            return sb.ToString();
        }
    }
    /// <summary>
    /// "Is the player an active subscriber?" — true on a storeless build (members-only
    /// features just work), otherwise asks IAiChat.
    /// </summary>
    public static class Member
    {
        /// <summary>
        /// When set, Check calls this handler instead of showing the toast; the argument is the
        /// feature name, or "".
        /// </summary>
        public static System.Action<string> Paywall;

        /// <summary>Dev override: -1 = real, 0 = lock, 1 = unlock.</summary>
        public static int DevOverride = -1;

        /// <summary>True when a shop is actually wired (real build); false → no money at risk.</summary>
        public static bool CanBuy => Services.Get<ISubscriptionStore>() != null;

        /// <summary>
        /// Checked in order: the dev override first, then "no store means free", then the AI chat
        /// service's subscription flag. A missing chat service counts as not subscribed.
        /// </summary>
        public static bool Active
        {
            get
            {
                if (DevOverride >= 0)
                {
                    return DevOverride == 1;
                }
                // No shop → everything is free (core), members-only features included.
                if (!CanBuy)
                {
                    return true;
                }
                var ai = Services.Get<IAiChat>();
                return ai != null && ai.Subscribed;
            }
        }

        /// <summary>True when this member-only feature must NOT be used.</summary>
        public static bool Locked(bool memberOnly) => memberOnly && !Active;

        /// <summary>Gate an action behind membership: if locked, prompts the paywall and
        /// returns false (caller should return early); returns true when usable.</summary>
        public static bool Check(bool memberOnly, string what = null)
        {
            if (!Locked(memberOnly))
            {
                return true;
            }
            if (Paywall != null)
            {
                Paywall(what ?? "");
            }
            else
            {
                Hud.Toast(Loc.T("开通会员就能用"), 2.5f);
            }
            return false;
        }
    }
}
