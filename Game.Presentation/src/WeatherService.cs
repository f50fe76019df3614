/*
 * Keeps the weather for one chosen place, fetches it from a server and turns it into display
 * strings, hour and day lists and a summary sentence for the AI. The place and the last response
 * body are stored in SaveGame under "wx." keys. Awake restores the cached response, Update calls
 * Refresh when there is no data or it is older than 30 minutes, and Refresh starts the Fetch
 * coroutine. Fetch replaces JSON nulls before JsonUtility parses the body, then caches it and
 * bumps Version so views know to repaint. SetPlace and ClearPlace drop the current data, and
 * placeGen lets a fetch that is out of date discard its result.
 */
using System.Collections;
using System.Collections.Generic;
using System.Text.RegularExpressions;
using System;
using System.Globalization;
using UnityEngine;
using UnityEngine.Networking;
using Game.Core;

namespace Game.Presentation
{
    /// <summary>
    /// Weather card: what it's like outside right now, the next hours, and the coming days, for a place the
    /// player picked. The weather comes from our own server, which forwards and caches.
    /// </summary>
    public sealed class WeatherService : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake, so the component that woke last is the one every caller reaches.
        /// </summary>
        public static WeatherService Instance { get; private set; }

        // Our server: free, no key.
        private const string Server = "https://weather-proxy.example";

        // ---------------------------------------------------------------------------------- state

        public bool HasPlace => !string.IsNullOrEmpty(PlaceName);
        /// <summary>
        /// An empty string means no place is chosen, and HasPlace depends on that.
        /// </summary>
        public string PlaceName => SaveGame.GetString("wx.place", "");

        /// <summary>The admin region and the country, joined by " · ".</summary>
        public string Region => SaveGame.GetString("wx.region", "");

        public bool Fahrenheit
        {
            get => SaveGame.GetBool("wx.f", false);
            // Flushes at once and bumps Version, because every Deg result changes with this
            // setting.
            set { SaveGame.SetBool("wx.f", value); SaveGame.Flush(); Version++; }
        }

        /// <summary>
        /// JsonUtility maps by field name, so these names must match the response keys exactly;
        /// is_day is 1 for day.
        /// </summary>
        [Serializable] private class Cur { public string time; public float temperature_2m; public float apparent_temperature; public float relative_humidity_2m; public float wind_speed_10m; public float precipitation; public int weather_code; public int is_day; }
        [Serializable] private class Hourly { public string[] time; public float[] temperature_2m; public int[] weather_code; public float[] precipitation; public int[] is_day; }
        [Serializable] private class Daily
        {
            public string[] time; public int[] weather_code;
            public float[] temperature_2m_max; public float[] temperature_2m_min;
            public float[] precipitation_sum;
        }
        [Serializable] private class Resp
        {
            public Cur current; public Hourly hourly; public Daily daily;
            /// <summary>
            /// When offset_ok is false, LocalNow ignores utc_offset_seconds and falls back to the
            /// device clock.
            /// </summary>
            public string timezone; public int utc_offset_seconds; public bool offset_ok;
        }

        [Serializable] public sealed class Place
        {
            public string name; public string country; public string admin1; public string timezone;
            public float latitude; public float longitude;
        }

        /// <summary>
        /// Null means nothing to show, and every reader goes through HasData, which also needs
        /// current.
        /// </summary>
        private Resp data;
        public bool HasData => data != null && data.current != null;
        /// <summary>
        /// Device local time from DateTime.Now, and Update and ForAi compare it with DateTime.Now.
        /// </summary>
        public DateTime Updated { get; private set; }
        public bool Loading { get; private set; }
        public string Error { get; private set; } = "";

        /// <summary>Bumped whenever something worth repainting changed.</summary>
        public int Version { get; private set; }

        /// <summary>
        /// NaN when there is no data, so Deg prints "--" instead of a number.
        /// </summary>
        public float Temp => HasData ? data.current.temperature_2m : float.NaN;
        public float Feels => HasData ? data.current.apparent_temperature : float.NaN;
        public float Humidity => HasData ? data.current.relative_humidity_2m : float.NaN;
        public float Wind => HasData ? data.current.wind_speed_10m : float.NaN;
        public int Code => HasData ? data.current.weather_code : -1;
        /// <summary>
        /// Reports day when there is no data.
        /// </summary>
        public bool IsDay => !HasData || data.current.is_day == 1;

        /// <summary>The time where the place is.</summary>
        public DateTime LocalNow => HasData && data.offset_ok
            ? DateTime.UtcNow.AddSeconds(data.utc_offset_seconds) : DateTime.Now;

        /// <summary>
        /// In unscaled seconds, so pausing or changing the time scale does not delay the retry.
        /// </summary>
        private float nextFetch;
        /// <summary>
        /// SetPlace increments this, and Fetch captures it at its start so it can recognise when
        /// the place has changed.
        /// </summary>
        private int placeGen;

        private void Awake()
        {
            Instance = this;
            var s = SaveGame.GetString("wx.cache", "");
            if (s.Length > 0)
            {
                // If wx.at is missing or unparsable, at stays DateTime.MinValue, so the restored
                // data counts as stale and is fetched again as soon as a place is set.
                try { data = JsonUtility.FromJson<Resp>(s); DateTime.TryParse(SaveGame.GetString("wx.at", ""), CultureInfo.InvariantCulture, DateTimeStyles.RoundtripKind, out var at); Updated = at; }
                catch { data = null; }
            }
        }

        private void Update()
        {
            if (!HasPlace || Loading) return;
            // Example: Updated at 10:00 and now 10:31 gives 31 > 30, so a fetch starts once
            // nextFetch has passed. A failed fetch leaves Updated unchanged, so retries follow
            // every 60 seconds.
            if ((!HasData || (DateTime.Now - Updated).TotalMinutes > 30) && Time.unscaledTime >= nextFetch) Refresh();
        }

        public void Refresh()
        {
            if (!HasPlace || Loading) return;
            // Only Update waits on nextFetch; Refresh does not check it, so direct calls are not
            // throttled by it.
            nextFetch = Time.unscaledTime + 60;      // never hammers the services
            StartCoroutine(Fetch());
        }

        public void SetPlace(Place p)
        {
            if (p == null) return;
            SaveGame.SetString("wx.place", p.name ?? "");
            // string.Join treats a null admin1 or country as empty, and Trim then strips the
            // dangling separator, e.g. a null admin1 with country "X" gives "X".
            SaveGame.SetString("wx.region", string.Join(" · ", new[] { p.admin1, p.country }).Trim(' ', '·'));
            SaveGame.SetFloat("wx.lat", p.latitude); SaveGame.SetFloat("wx.lon", p.longitude);
            SaveGame.SetString("wx.tz", p.timezone ?? "");
            SaveGame.Remove("wx.cache");
            SaveGame.Flush();
            data = null; Version++;
            // Clearing Loading lets Refresh start a new fetch while an older one is still in
            // flight. The older one sees placeGen change and stops without touching any state.
            placeGen++; Loading = false;
            Refresh();
        }

        public void ClearPlace()
        {
            foreach (var k in new[] { "wx.place", "wx.region", "wx.lat", "wx.lon", "wx.tz", "wx.cache", "wx.at" }) SaveGame.Remove(k);
            SaveGame.Flush();
            // Without wx.place, HasPlace is false, so Update and Refresh stop fetching.
            data = null; Version++;
        }

        private IEnumerator Fetch()
        {
            Loading = true; Version++;
            int g = placeGen;
            float lat = SaveGame.GetFloat("wx.lat", 0), lon = SaveGame.GetFloat("wx.lon", 0);
            string tz = SaveGame.GetString("wx.tz", "");
            // A blank timezone is sent as "UTC", and F writes the coordinates with a dot and up to
            // four decimals.
            var url = Server + $"/weather?lat={F(lat)}&lon={F(lon)}&tz={UnityWebRequest.EscapeURL(tz.Length > 0 ? tz : "UTC")}";
            using (var req = UnityWebRequest.Get(url))
            {
                req.timeout = 15;
                yield return req.SendWebRequest();
                // A result for an earlier place exits before touching Loading, Error or data.
                if (g != placeGen) yield break;
                Loading = false;
                if (req.result != UnityWebRequest.Result.Success)
                {
                    // On failure the previous data and Updated stay as they were, and only Error
                    // changes.
                    Error = Loc.T("天气更新不了，过一会儿再试"); Version++;
                    yield break;
                }
                // Nulls are replaced before parsing because JsonUtility cannot hold null in float
                // or int fields and arrays.
                var body = NoNulls(req.downloadHandler.text);
                Resp r = null;
                try { r = JsonUtility.FromJson<Resp>(body); } catch { r = null; }
                // A body without current counts as unreadable, because HasData requires it.
                if (r == null || r.current == null) { Error = Loc.T("天气数据看不懂"); Version++; yield break; }
                data = r; Error = ""; Updated = DateTime.Now;
                // The body with its nulls already replaced is cached, so Awake can restore it
                // without patching it again.
                SaveGame.SetString("wx.cache", body);
                SaveGame.SetString("wx.at", Updated.ToString("o", CultureInfo.InvariantCulture));
                SaveGame.Flush();
                Version++;
            }
        }

        private static string NoNulls(string s) => Nulls.Replace(s ?? "", "0");
        /// <summary>
        /// Matches a null value that follows "[", "," or ":" and comes before "]", "," or "}", so
        /// "[1.5,null,2]" becomes "[1.5,0,2]".
        /// </summary>
        private static readonly Regex Nulls = new Regex(@"(?<=[\[,:])\s*null(?=\s*[\],}])");

        /// <summary>Type any place; it is looked up in the local list.</summary>
        public void Search(string name, System.Action<List<Place>, string> done)
        {
            // The lookup is synchronous, returns at most 8 places, and done runs before Search
            // returns.
            var local = Cities.Search(name, 8);
            // A not-found message is given only for a non-blank name with no hits; a blank name
            // yields no places and "".
            done(local, (name ?? "").Trim().Length > 0 && local.Count == 0 ? Loc.T("没找到这个地方") : "");
        }

        /// <summary>
        /// Example: 31.23456 becomes "31.2346", and 2.5 stays "2.5".
        /// </summary>
        private static string F(float v) => v.ToString("0.####", CultureInfo.InvariantCulture);

        // ------------------------------------------------------------------- formatting

        public string Deg(float c) => float.IsNaN(c) ? "--"
            : Mathf.RoundToInt(Fahrenheit ? c * 9f / 5f + 32f : c) + "°";

        /// <summary>Next <paramref name="n"/> hours, from this hour, for where it is now.</summary>
        public List<Hour> NextHours(int n)
        {
            var list = new List<Hour>();
            if (!HasData || data.hourly == null || data.hourly.time == null) return list;
            // Example: at 14:35 this gives 13:36, so the 14:00 slot is kept and the 13:00 slot is
            // dropped. Times are parsed with no offset, as the place's local clock.
            var now = LocalNow.AddMinutes(-59);          // include the current hour if we're past its zero minute
            var h = data.hourly;
            for (int i = 0; i < h.time.Length && list.Count < n; i++)
            {
                if (!DateTime.TryParse(h.time[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) continue;
                if (t < now) continue;
                // When is_day is missing or too short, day is taken as 6:00 up to 19:00.
                bool day = h.is_day != null && i < h.is_day.Length ? h.is_day[i] == 1 : t.Hour >= 6 && t.Hour < 19;
                list.Add(new Hour { time = t, temp = At(h.temperature_2m, i), code = At(h.weather_code, i),
                                    rain = At(h.precipitation, i), day = day });
            }
            return list;
        }

        /// <summary>The forecast days, in order.</summary>
        public List<DayF> Days()
        {
            var list = new List<DayF>();
            if (!HasData || data.daily == null || data.daily.time == null) return list;
            var d = data.daily;
            // Entries with unparsable dates are skipped, and missing values come back as NaN or -1
            // through At.
            for (int i = 0; i < d.time.Length; i++)
            {
                if (!DateTime.TryParse(d.time[i], CultureInfo.InvariantCulture, DateTimeStyles.None, out var t)) continue;
                list.Add(new DayF { date = t.Date, hi = At(d.temperature_2m_max, i), lo = At(d.temperature_2m_min, i),
                                    code = At(d.weather_code, i), rain = At(d.precipitation_sum, i) });
            }
            return list;
        }

        /// <summary>Today's forecast, where the place is.</summary>
        public bool Today(out DayF today)
        {
            // Today matches against the place's own date from LocalNow, while On uses the caller's
            // date as given.
            var date = LocalNow.Date;
            foreach (var d in Days())
            {
                if (d.date == date) { today = d; return true; }
            }
            today = default(DayF);
            return false;
        }

        /// <summary>The forecast for the given day.</summary>
        public bool On(DateTime date, out DayF day)
        {
            foreach (var d in Days())
            {
                if (d.date == date.Date) { day = d; return true; }
            }
            day = default(DayF);
            return false;
        }

        /// <summary>"1.2mm", or "" when it's dry.</summary>
        public static string Mm(float mm)
            => float.IsNaN(mm) || mm < 0.1f ? "" : (mm < 10 ? mm.ToString("0.#", CultureInfo.InvariantCulture) : Mathf.RoundToInt(mm).ToString()) + "mm";

        /// <summary>"22° 晴"</summary>
        public string Short => HasData ? $"{Deg(Temp)} {Loc.T(Label(Code))}" : "";

        /// <summary>For the AI: the weather where the player's friend is, in plain words, now, later today
        /// and tomorrow.</summary>
        public string ForAi
        {
            get
            {
                if (!HasPlace || !HasData) return "";
                // Always in Celsius, whatever Fahrenheit is set to.
                var r = $"对方在{PlaceName}，现在 {Mathf.RoundToInt(Temp)}°C {Label(Code)}，体感 {Mathf.RoundToInt(Feels)}°C";
                foreach (var d in Days())
                {
                    if (d.date == LocalNow.Date) r += $"；今天接下来 {Mathf.RoundToInt(d.lo)}～{Mathf.RoundToInt(d.hi)}°C，{Label(d.code)}，{RainWords(d.rain)}";
                    else if (d.date == LocalNow.Date.AddDays(1)) r += $"；明天 {Mathf.RoundToInt(d.lo)}～{Mathf.RoundToInt(d.hi)}°C，{Label(d.code)}，{RainWords(d.rain)}";
                }
                // A note that the data is hours old is appended when Updated is more than 3 hours
                // ago.
                if ((DateTime.Now - Updated).TotalHours > 3) r += "（是几个小时前的数据）";
                return r + "。";
            }
        }

        /// <summary>
        /// Below 0.2 mm counts as dry, and below 2 mm counts as light rain.
        /// </summary>
        private static string RainWords(float mm)
            => float.IsNaN(mm) || mm < 0.2f ? "基本不下雨"
             : mm < 2f ? $"零星小雨（约 {mm:0.#} 毫米）"
             : $"有雨（约 {mm:0.#} 毫米）";

        // Glyph columns: 0 clear, 1 partly cloudy, 2 overcast, 3 fog, 4 rain, 5 snow, 6 storm.
        public static int Glyph(int code)
        {
            if (code == 0) return 0;
            if (code == 1 || code == 2) return 1;
            if (code == 3) return 2;
            if (code == 45 || code == 48) return 3;
            if ((code >= 51 && code <= 67) || (code >= 80 && code <= 82)) return 4;
            if ((code >= 71 && code <= 77) || code == 85 || code == 86) return 5;
            if (code >= 95) return 6;
            // Codes that no branch matches, including -1, land in the overcast column.
            return 2;
        }

        public static string Label(int code)
        {
            switch (code)
            {
                case 0:  return "晴";
                case 1:  return "晴间多云";
                case 2:  return "多云";
                case 3:  return "阴";
                case 45: case 48: return "雾";
                case 51: case 53: case 55: return "毛毛雨";
                case 56: case 57: return "冻毛毛雨";
                case 61: return "小雨";
                case 63: return "中雨";
                case 65: return "大雨";
                case 66: case 67: return "冻雨";
                case 71: return "小雪";
                case 73: return "中雪";
                case 75: return "大雪";
                case 77: return "米雪";
                case 80: return "阵雨";
                case 81: return "强阵雨";
                case 82: return "暴雨";
                case 85: case 86: return "阵雪";
                case 95: return "雷阵雨";
                case 96: case 99: return "雷阵雨伴冰雹";
                // A negative code, such as the -1 from missing data, gives an empty label, while
                // an unknown non-negative code reads as cloudy.
                default: return code >= 0 ? "多云" : "";
            }
        }

        /// <summary>
        /// Returns NaN or -1 when an array is missing or shorter than the time list, so a gap in
        /// the data does not throw.
        /// </summary>
        private static float At(float[] a, int i) => a == null || i >= a.Length ? float.NaN : a[i];
        private static int At(int[] a, int i) => a == null || i >= a.Length ? -1 : a[i];

        /// <summary>
        /// time is in the place's local clock, as parsed from the hourly data.
        /// </summary>
        public struct Hour { public DateTime time; public float temp; public float rain; public int code; public bool day; }
        public struct DayF  { public DateTime date; public float hi, lo, rain; public int code; }
    }
}
