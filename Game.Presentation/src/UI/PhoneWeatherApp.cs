/*
 * Builds a UI Toolkit weather screen inside the phone screen and redraws it from the shared
 * `WeatherService`. The constructor lays out a header, a search overlay and a scrolling main area.
 * `DoSearch` fills the overlay with result buttons that set the service's place. `Show` opens or
 * closes the app and lifts the phone status bar above it while open. `Refresh` can be called
 * repeatedly: it redraws only when the service's `Version` differs from the cached `ver`, and
 * setting `ver` to -1 forces the next call to redraw.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// Phone weather app: search a city, then show current conditions, the next hours
    /// and the coming days from the server forecast.
    /// Source data: Norwegian Meteorological Institute MET Norway (api.met.no), CC BY 4.0.
    /// </summary>
    public sealed class PhoneWeatherApp
    {
        readonly VisualElement root, statusBar, searchBox, results, main, hours, days;
        readonly TextField search;
        readonly Label place, region, temp, desc, hilo, extra, status, unitLabel;
        readonly WeatherGlyph glyph;
        /// <summary>
        /// Holds the status bar's original sibling index while the app is open, and -1 while it has
        /// not been moved, so `Show(false)` can put it back in the same place.
        /// </summary>
        int statusIndex = -1;

        public bool Open { get; private set; }
        static WeatherService W => WeatherService.Instance;

        public PhoneWeatherApp(VisualElement screen, VisualElement statusBar)
        {
            this.statusBar = statusBar;
            root = Ui.Box(screen, "wx-root", "hidden");
            // Stops clicks inside the app from bubbling up to the elements that contain the
            // screen.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation());

            // head: three small elements, no drawer, no tab row
            var head = Ui.Box(root, "wx-head");
            Ui.Button(head, () => Show(false), "wx-iconbtn").Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = Color.white });
            var placeCol = Ui.Box(head, "wx-placecol");
            // Lets clicks on the place name fall through to the header rather than being caught by
            // the column.
            placeCol.pickingMode = PickingMode.Ignore;
            place = Ui.Text(placeCol, "", "wx-place", "no-loc");
            region = Ui.Text(placeCol, "", "wx-region", "no-loc");
            // Passes true when the overlay currently carries "hidden", so the globe button opens a
            // closed search and closes an open one.
            Ui.Button(head, () => ShowSearch(searchBox.ClassListContains("hidden")), "wx-iconbtn").Add(new UiIcon(UiIcon.Kind.Globe, 2.2f) { Tint = Color.white });

            // search is an overlay, hidden by default
            searchBox = Ui.Box(root, "wx-search", "hidden");
            var row = Ui.Box(searchBox, "wx-search-row");
            search = new TextField { maxLength = 40 }; search.AddToClassList("wx-search-field");
            row.Add(search);
            search.textEdition.placeholder = Core.Loc.T("搜城市，例如 悉尼 / 上海 / Tokyo");
            // The game input flag stays set only while the field has focus, and is cleared again
            // on focus out.
            search.RegisterCallback<FocusInEvent>(_ => Core.GameInput.TextInputActive = true);
            search.RegisterCallback<FocusOutEvent>(_ => Core.GameInput.TextInputActive = false);
            search.RegisterCallback<KeyDownEvent>(e => { if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter) DoSearch(); });
            Ui.Text(Ui.Button(row, DoSearch, "wx-search-go"), "搜索", "wx-search-go-text");
            results = Ui.Box(searchBox, "wx-results");
            status = Ui.Text(searchBox, "", "wx-status");

            var scroll = new ScrollView(ScrollViewMode.Vertical);
            scroll.AddToClassList("wx-scroll");
            root.Add(scroll);
            main = scroll.contentContainer;

            var hero = Ui.Box(main, "wx-hero");
            glyph = new WeatherGlyph(); glyph.AddToClassList("wx-hero-glyph"); hero.Add(glyph);
            temp = Ui.Text(hero, "--", "wx-temp", "no-loc");
            desc = Ui.Text(hero, "", "wx-desc");
            hilo = Ui.Text(hero, "", "wx-hilo", "no-loc");
            extra = Ui.Text(hero, "", "wx-extra");

            Ui.Text(main, "接下来几个小时", "wx-section");
            var hs = new ScrollView(ScrollViewMode.Horizontal);
            hs.AddToClassList("wx-hours-scroll");
            main.Add(hs);
            hours = hs.contentContainer;
            hours.AddToClassList("wx-hours");

            Ui.Text(main, "这几天", "wx-section");
            days = Ui.Box(main, "wx-days");

            var foot = Ui.Box(main, "wx-foot");
            var unitChip = Ui.Button(foot, () =>
            {
                if (W != null) W.Fahrenheit = !W.Fahrenheit;
            }, "wx-chip");
            unitLabel = Ui.Text(unitChip, "℃", "wx-chip-text", "no-loc");
            Ui.Text(Ui.Button(foot, () => W?.Refresh(), "wx-chip"), "刷新", "wx-chip-text");

            // Data attribution and privacy note.
            Ui.Text(main,
                "天气数据：挪威气象局 MET Norway（api.met.no），按 CC BY 4.0 许可使用（creativecommons.org/licenses/by/4.0），经我们的服务器转发，并换算成当地时间、汇总成每日预报。" +
                "城市数据：GeoNames（geonames.org，CC BY 4.0），已精简。你选的城市只存在这台设备上，查天气时只发送城市的经纬度。",
                "wx-note");
        }

        void ShowSearch(bool on)
        {
            searchBox.EnableInClassList("hidden", !on);
            // Clears any old status text and requests focus 50 ms later, after this call has
            // removed the hidden class.
            if (on) { status.text = ""; search.schedule.Execute(() => search.Focus()).StartingIn(50); }
        }

        void DoSearch()
        {
            // With no service the search does nothing, and the status text is left as it was.
            var w = W; if (w == null) return;
            status.text = Core.Loc.T("正在找……");
            results.Clear();
            w.Search(search.value, (list, err) =>
            {
                // Results are cleared again when the answer arrives, so only the latest list is
                // shown; any error text replaces the "searching" status.
                results.Clear();
                status.text = err;
                foreach (var pl in list)
                {
                    var row = Ui.Button(results, () =>
                    {
                        w.SetPlace(pl);
                        ShowSearch(false);
                        search.SetValueWithoutNotify("");
                        // Forces the next `Refresh` to redraw even if the service version has not
                        // moved.
                        ver = -1;
                    }, "wx-result");
                    Ui.Text(row, pl.name, "wx-result-name", "no-loc");
                    // Trimming spaces and dots removes the separator when one part is empty or
                    // null; for example an empty admin1 with country "AU" gives " · AU", which
                    // trims to "AU".
                    var sub = string.Join(" · ", pl.admin1, pl.country).Trim(' ', '·');
                    Ui.Text(row, sub, "wx-result-sub", "no-loc");
                }
            });
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            // The status bar is raised only the first time the app opens, while `statusIndex` is
            // -1, so repeated `Show(true)` calls keep the first saved index.
            if (statusBar != null && statusBar.parent != null)
            {
                if (on && statusIndex < 0)
                {
                    statusIndex = statusBar.parent.IndexOf(statusBar);
                    statusBar.BringToFront();
                }
                else if (!on && statusIndex >= 0)
                {
                    statusBar.parent.Insert(statusIndex, statusBar);
                    statusIndex = -1;
                }
                statusBar.EnableInClassList("wx-status-light", on);
            }
            // Resets `ver` on both open and close, so reopening always redraws.
            ver = -1;
            if (on)
            {
                var w = W;
                // No place chosen yet: open the search.
                if (w != null && !w.HasPlace) ShowSearch(true);
                // Fetches when a place is set and there is no data yet, or the data is over 10
                // minutes old; for example, data updated at 10:00 and reopened at 10:11 is 11
                // minutes old and triggers a fetch.
                if (w != null && w.HasPlace && (!w.HasData || (DateTime.Now - w.Updated).TotalMinutes > 10)) w.Refresh();
                // Draws the current state at once, which shows the loading text if the fetch has
                // not finished.
                Refresh();
            }
            else ShowSearch(false);
        }

        int ver = -1;
        public void Refresh()
        {
            if (!Open) return;
            var w = W; if (w == null) return;
            // Skips all rebuilding while the service version matches the last one drawn.
            if (w.Version == ver) return;
            ver = w.Version;

            place.text = w.HasPlace ? w.PlaceName : Core.Loc.T("选一个城市");
            region.text = w.Region;
            unitLabel.text = w.Fahrenheit ? "℉" : "℃";
            // The forecast area stays hidden until a place is chosen.
            main.EnableInClassList("hidden", !w.HasPlace);

            // Background class follows the current weather.
            int g0 = WeatherService.Glyph(w.Code);
            // Night takes priority; by day, glyph 4 or above picks "rain", 2–3 picks "cloud" and
            // lower picks "clear", so glyph 3 by day gives "cloud".
            string mood = !w.IsDay ? "night" : g0 >= 4 ? "rain" : g0 >= 2 ? "cloud" : "clear";
            // Exactly one of the four mood classes is on at a time, which clears the previous
            // mood.
            foreach (var m in new[] { "night", "rain", "cloud", "clear" })
                root.EnableInClassList("wx-" + m, m == mood);
            // Without data the hero shows placeholders and glyph 2, and both strips are emptied,
            // but the mood class above is still set from `w.Code`.
            if (!w.HasData)
            {
                temp.text = "--"; desc.text = w.Loading ? Core.Loc.T("正在更新……") : w.Error;
                hilo.text = ""; extra.text = "";
                hours.Clear(); days.Clear();
                glyph.Set(2, true);
                return;
            }
            glyph.Set(g0, w.IsDay);
            temp.text = w.Deg(w.Temp);
            // A service error is appended in parentheses even when older data is shown.
            desc.text = Core.Loc.T(WeatherService.Label(w.Code)) + (w.Error.Length > 0 ? "（" + w.Error + "）" : "");
            hilo.text = w.Today(out var t) ? Core.Loc.F("最高 {0}  最低 {1}", w.Deg(t.hi), w.Deg(t.lo)) : "";
            extra.text = Core.Loc.F("体感 {0} · 湿度 {1}% · 风 {2} km/h", w.Deg(w.Feels), Mathf.RoundToInt(w.Humidity), Mathf.RoundToInt(w.Wind))
                + "\n" + Core.Loc.F("更新于 {0}", w.Updated.ToString("HH:mm"));

            // hourly strip
            hours.Clear();
            var now = w.LocalNow;
            foreach (var h in w.NextHours(13))
            {
                var col = Ui.Box(hours, "wx-hour");
                // Only the column matching the location's current hour and date is labelled "now";
                // every other column shows its hour.
                Ui.Text(col, h.time.Hour == now.Hour && h.time.Date == now.Date ? Core.Loc.T("现在") : h.time.ToString("HH:00"), "wx-hour-time", "no-loc");
                var gl = new WeatherGlyph(); gl.AddToClassList("wx-hour-glyph"); gl.Set(WeatherService.Glyph(h.code), h.day); col.Add(gl);
                Ui.Text(col, w.Deg(h.temp), "wx-hour-temp", "no-loc");
                var rain = WeatherService.Mm(h.rain);
                // Hours without rain get a single space instead of empty text, so every column
                // still has a rain label with content.
                Ui.Text(col, rain.Length > 0 ? rain : " ", "wx-hour-rain", "no-loc");
            }

            // daily with shared range bar
            days.Clear();
            var week = w.Days();
            // Every day bar is scaled to one range taken over the whole week, so the bars can be
            // compared.
            float lo = float.MaxValue, hi = float.MinValue;
            foreach (var d in week) { lo = Mathf.Min(lo, d.lo); hi = Mathf.Max(hi, d.hi); }
            // Indexed by `DayOfWeek`, where Sunday is 0.
            var wdn = new[] { "周日", "周一", "周二", "周三", "周四", "周五", "周六" };
            foreach (var d in week)
            {
                var row = Ui.Box(days, "wx-day");
                Ui.Text(row, d.date == now.Date ? Core.Loc.T("今天") : d.date == now.Date.AddDays(1) ? Core.Loc.T("明天") : Core.Loc.T(wdn[(int)d.date.DayOfWeek]), "wx-day-name");
                var gl = new WeatherGlyph(); gl.AddToClassList("wx-day-glyph"); gl.Set(WeatherService.Glyph(d.code), true); row.Add(gl);
                // Daily rain below 0.5 is left blank.
                Ui.Text(row, d.rain >= 0.5f ? WeatherService.Mm(d.rain) : "", "wx-day-rain", "no-loc");
                Ui.Text(row, w.Deg(d.lo), "wx-day-lo", "no-loc");
                var fill = Ui.Box(Ui.Box(row, "wx-day-bar"), "wx-day-fill");
                // At least 1, so equal highs and lows never divide by zero; with a week range of
                // 10–20, a day from 12 to 18 gets 20% left and 20% right insets.
                float span = Mathf.Max(1, hi - lo);
                fill.style.left = UnityEngine.UIElements.Length.Percent((d.lo - lo) / span * 100f);
                fill.style.right = UnityEngine.UIElements.Length.Percent((hi - d.hi) / span * 100f);
                Ui.Text(row, w.Deg(d.hi), "wx-day-hi", "no-loc");
            }
        }
    }
}
