/*
 * Drives the MusicPlayer and AmbienceMixer passed in by the caller. The constructor builds the
 * controls and wires each slider, dropdown and toggle event straight to the player, the mixer or
 * the settings. Refresh pulls their state back on every call to update text, the play icon and the
 * progress bar. The seeking flag, shared between the progress slider's events and Refresh, keeps
 * Refresh from moving the bar while the user drags it.
 */
using System;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>「声音与氛围」：音乐播放（当前歌曲、上/下一首、进度、音量），
    /// 以及六路氛围音（海浪/风扇/雨滴/键盘/翻书/咖啡）各自带百分比数值，并可保存为「我的混音」。</summary>
    public sealed class SoundPanel : Panel
    {
        private readonly MusicPlayer music;
        private readonly AmbienceMixer mixer;
        private readonly Label title, artist, timeText, volText;
        private readonly UiIcon playIcon;
        private readonly GSlider progress, vol;
        private readonly GDropdown preset;
        private readonly GToggle bg;
        /// <summary>
        /// Set on any progress drag change and cleared on release after Seek; while it is set,
        /// Refresh leaves the progress value alone.
        /// </summary>
        private bool seeking;
        /// <summary>
        /// Sized to six; the constructor loop indexes these arrays and the six-entry icon array by
        /// AmbienceMixer.Ids, so it relies on there being at most six ids.
        /// </summary>
        private readonly GSlider[] sliders = new GSlider[6];
        private readonly Label[] pct = new Label[6];

        public SoundPanel(Action close, MusicPlayer m, AmbienceMixer a, GameSettings settings) : base("声音与氛围", "panel-sound", close)
        {
            music = m; mixer = a;
            var card = Ui.Box(Root, "sound-card");

            Ui.Text(card, "音乐", "section-title", "medium");
            var top = Ui.Box(card, "music-top");
            var cover = Ui.Box(top, "cover-wrap"); cover.Add(new CoverArt());
            var text = Ui.Box(top, "music-text");
            title = Ui.Text(text, "", "music-name", "medium");
            artist = Ui.Text(text, "", "music-artist");
            var ctrls = Ui.Box(top, "music-ctrls");
            Ui.Button(ctrls, () => music.Step(-1), "round-sm", "glass").Add(new UiIcon(UiIcon.Kind.Prev));
            // With no tracks, the button shows a toast explaining where to put audio files instead
            // of toggling playback.
            var playBtn = Ui.Button(ctrls, () => { if (music.HasTracks) music.Toggle(); else Hud.Toast("还没有音乐：把音频文件放进 Assets/Game/Presentation/UI/Resources/Music", 2.5f); }, "round-md", "glass");
            playIcon = new UiIcon(UiIcon.Kind.Play); playBtn.Add(playIcon);
            Ui.Button(ctrls, () => music.Step(+1), "round-sm", "glass").Add(new UiIcon(UiIcon.Kind.Next));

            var prog = Ui.Box(card, "progress-row");
            progress = new GSlider(0); progress.AddToClassList("progress"); prog.Add(progress);
            timeText = Ui.Text(prog, "", "progress-time");
            // Dragging only flags seeking; the actual seek waits for release.
            progress.Changed += _ => seeking = true;
            // v is on the same 0..1 fraction scale that Refresh writes as Time / Length.
            progress.Released += v => { music.Seek(v); seeking = false; };

            var volRow = Ui.Row(card, "音乐音量", "row-tight");
            Ui.Icon(volRow, UiIcon.Kind.Sound, "row-icon");
            vol = new GSlider(music.Volume); vol.AddToClassList("row-slider"); volRow.Add(vol);
            volText = Ui.Text(volRow, "", "row-pct");
            vol.Changed += v => music.Volume = v;

            Ui.Box(card, "divider");

            Ui.Text(card, "环境混音", "section-title", "medium");
            UiIcon.Kind[] icons = { UiIcon.Kind.Wave, UiIcon.Kind.Fan, UiIcon.Kind.Rain, UiIcon.Kind.Keyboard, UiIcon.Kind.Book, UiIcon.Kind.Coffee };
            for (int i = 0; i < AmbienceMixer.Ids.Length; i++)
            {
                // Copies the loop index so each slider's handler sets its own channel.
                int idx = i;
                var row = Ui.Box(card, "mix-row");
                Ui.Icon(row, icons[i], "mix-icon");
                Ui.Text(row, AmbienceMixer.Labels[i], "mix-label");
                sliders[i] = new GSlider(mixer.Get(i)); sliders[i].AddToClassList("row-slider"); row.Add(sliders[i]);
                pct[i] = Ui.Text(row, "", "row-pct");
                // Only the mixer is updated here; the percentage label catches up on the next
                // Refresh.
                sliders[i].Changed += v => mixer.Set(idx, v);
            }
            var bottom = Ui.Box(card, "mix-bottom");
            preset = new GDropdown(AmbienceMixer.PresetNames, mixer.Preset, UiIcon.Kind.Broadcast);
            preset.AddToClassList("mix-preset"); bottom.Add(preset);
            preset.Changed += i =>
            {
                mixer.UsePreset(i);
                // 预设会覆盖六路（而不只是换个名字）——把滑块跟着挪过去，否则看起来还是旧的
                for (int k = 0; k < sliders.Length; k++) sliders[k].Value = mixer.Get(k);
            };
            // After saving, the dropdown is moved to whatever preset the mixer now reports.
            Ui.TextButton(bottom, "保存混音", () => { mixer.SaveMine(); preset.Index = mixer.Preset; Hud.Toast("已保存为「我的混音」", 2.5f); }, UiIcon.Kind.None, "outline-btn");

            Ui.Box(card, "divider");
            var bgRow = Ui.Row(card, "失去焦点时继续播放", "row-tight");
            bg = new GToggle(settings.playInBackground);
            bgRow.Add(bg);
            // The setting is saved on every change.
            bg.Changed += v => { settings.playInBackground = v; settings.Save(); };
        }

        public override void Refresh()
        {
            bool has = music.HasTracks;
            title.text = has ? music.Title : "还没有音乐";
            artist.text = has ? $"第 {music.Index + 1} / {music.Count} 首" : "把音乐放进 Music 文件夹";
            playIcon.Icon = music.Playing ? UiIcon.Kind.Pause : UiIcon.Kind.Play;
            // The Length > 0 guard avoids division by zero; for example, Time 30 with Length 120
            // gives 0.25.
            if (!seeking) progress.Value = has && music.Length > 0 ? music.Time / music.Length : 0;
            timeText.text = has ? Mmss(music.Time) + " / " + Mmss(music.Length) : "--:-- / --:--";
            // Volume 0.73 shows as "73%".
            volText.text = $"{Mathf.RoundToInt(music.Volume * 100)}%";
            for (int i = 0; i < pct.Length; i++) pct[i].text = $"{Mathf.RoundToInt(mixer.Get(i) * 100)}%";
        }

        /// <summary>
        /// Seconds are floored, then split; 125.7 gives 125, shown as "02:05".
        /// </summary>
        private static string Mmss(float s) { int t = Mathf.FloorToInt(s); return $"{t / 60:00}:{t % 60:00}"; }
    }
}
