/*
 * Shows and hides SeasonalItem objects under a scene root found by name, following the ICalendar
 * date and season. Refresh runs on season or date events and also every ten seconds of real time.
 * It only rescans when the date-plus-season signature differs from the last one; the events clear
 * that signature to force a rescan. The names of the items shown are written to a HUD line.
 */
using System;
using System.Text;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 节日 / 季节小物的总管：挂在 [World] 下，找到 "SeasonDecor" 根节点，让底下的 SeasonalItem 跟着日期和季节自己显示 / 隐藏。
    /// </summary>
    public sealed class SeasonDecor : MonoBehaviour
    {
        public string rootName = "SeasonDecor";

        Transform root;
        float nextCheck;
        string lastSig = "";

        void OnEnable()
        {
            Events.Subscribe<SeasonChanged>(OnSeason);
            Events.Subscribe<DateChanged>(OnDate);
        }

        void OnDisable()
        {
            Events.Unsubscribe<SeasonChanged>(OnSeason);
            Events.Unsubscribe<DateChanged>(OnDate);
        }

        /// <summary>
        /// Clearing the signature makes Refresh scan even if the date and season match.
        /// </summary>
        void OnSeason(SeasonChanged e) { lastSig = ""; Refresh(); }
        void OnDate(DateChanged e) { lastSig = ""; Refresh(); }

        void Update()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 10f;   // 事件漏了也会自己补（比如刚进门的时候）
            Refresh();
        }

        void Refresh()
        {
            var cal = Services.Get<ICalendar>();
            // Without a calendar or a root nothing happens, and lastSig is left unchanged so the
            // next call tries again.
            if (cal == null) return;
            if (!root)
            {
                var hit = GameObject.Find(rootName);
                if (hit) root = hit.transform;
            }
            if (!root) return;

            var today = cal.Today;
            var season = cal.Season;
            // The date as yyyyMMdd followed by the season's numeric value.
            string sig = today.ToString("yyyyMMdd") + (int)season;
            if (sig == lastSig) return;     // 日期没变别一遍遍地扫场景
            lastSig = sig;

            var on = new StringBuilder();
            // Passing true includes inactive children, so hidden items can be turned back on.
            foreach (var item in root.GetComponentsInChildren<SeasonalItem>(true))
            {
                bool want = item.ShouldShow(cal, today, season);
                // SetActive is called only when the state differs.
                if (item.gameObject.activeSelf != want) item.gameObject.SetActive(want);
                if (want) on.Append(item.name).Append(' ');
            }
            Hud.SetLine("13 季节", $"季节小物：{on}");
        }
    }
}
