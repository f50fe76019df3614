/*
 * Shows a sheet that quotes one AI reply and offers six reasons for reporting it. Show(reply,
 * prompt, persona) stores the three texts, resets the note and reason buttons, then opens the
 * sheet. A reason tap goes to Send, which passes everything to IAiChat.Report. The callback either
 * hides the reasons and closes after 1.8 s, or re-enables them. LongPress is a separate static
 * helper that attaches a long-press or right-click action to any element.
 */
using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // AI チャットで 原因を 選んで 報告するシート。
    public sealed class AiReportSheet
    {
        // 送るもの: 何の理由か / その返事の本文 / その返事を 頼んだ 文と AIの設定。

        public bool Open { get; private set; }
        readonly VisualElement root;
        readonly VisualElement card;
        readonly VisualElement reasons;
        readonly Label quote, note;
        /// <summary>
        /// Stored by Show and sent as-is with the chosen reason; null inputs become empty strings.
        /// </summary>
        string reply, prompt, persona;
        /// <summary>
        /// True while a report is in flight; Send ignores taps until the callback clears it.
        /// </summary>
        bool busy;

        // ReasonText と 同じ 並び
        static readonly string[] Reasons = { "sexual", "hateful", "violent", "dangerous", "wrong", "other" };
        static readonly string[] ReasonText = { "色情或性暗示", "仇恨或歧视", "暴力或血腥", "危险或违法", "说错了、胡说", "其他" };

        public AiReportSheet(VisualElement parent)
        {
            root = Ui.Box(parent, "rp-root", "hidden");
            // Only a click whose target is the backdrop itself closes the sheet; clicks inside the
            // card are not closed by it.
            root.RegisterCallback<ClickEvent>(e => { if (e.target == root) Show(false); e.StopPropagation(); });
            // Pointer downs are stopped here so they do not reach anything behind the sheet.
            root.RegisterCallback<PointerDownEvent>(e => e.StopPropagation());

            card = Ui.Box(root, "rp-card");
            Ui.Text(card, "举报这条 AI 回复", "rp-title");
            Ui.Text(card, "她和 AI 好友的话是 AI 生成的。觉得这条不合适，选一个原因告诉我们。", "rp-sub");
            quote = Ui.Text(card, "", "rp-quote", "no-loc");

            reasons = Ui.Box(card, "rp-reasons");
            for (int i = 0; i < Reasons.Length; i++)
            {
                // Copied into a fresh local each pass; capturing i instead would leave every
                // button reading 6 after the loop and index past the array.
                string id = Reasons[i];
                Ui.Text(Ui.Button(reasons, () => Send(id), "rp-reason"), ReasonText[i], "rp-reason-text");
            }

            note = Ui.Text(card, "", "rp-note");
            Ui.Text(Ui.Button(card, () => Show(false), "rp-cancel"), "关闭", "rp-cancel-text");
        }

        public void Show(string reply, string prompt, string persona)
        {
            this.reply = reply ?? "";
            this.prompt = prompt ?? "";
            this.persona = persona ?? "";
            // A 200-character reply is shown as its first 160 characters plus an ellipsis; the
            // full text is still what gets sent.
            quote.text = this.reply.Length > 160 ? this.reply.Substring(0, 160) + "…" : this.reply;   // 長い ときは 短くして 出す
            note.text = "";
            busy = false;
            reasons.SetEnabled(true);
            reasons.RemoveFromClassList("hidden");
            Show(true);
        }

        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            if (on) root.BringToFront();   // 他の 欄より 後に 置いて 隠さない。
        }

        void Send(string reason)
        {
            if (busy) return;
            var chat = Services.Get<IAiChat>();
            // Without the chat service nothing is sent and busy stays false, so the user can try
            // again.
            if (chat is null) { note.text = Loc.T("现在发不出去，过一会儿再试吧。"); return; }
            busy = true;
            reasons.SetEnabled(false);
            note.text = Loc.T("正在发送…");
            chat.Report(reply, prompt, reason, persona, ok =>
            {
                busy = false;
                if (ok)
                {
                    reasons.AddToClassList("hidden");     // 二度 押せないように 隠す
                    note.text = Loc.T("已经举报，谢谢你。我们会检查这条回复，用来改进过滤。");
                    // Closes 1800 ms later, but only if the sheet is still open at that moment.
                    root.schedule.Execute(() => { if (Open) Show(false); }).ExecuteLater(1800);
                }
                else
                {
                    reasons.SetEnabled(true);
                    note.text = Loc.T("信号不好，没发出去。过一会儿再试吧。");
                }
            });
        }

        // 指を 置いて 少し 待ったら 開く やり方。右クリックでは すぐ 開く。
        public static void LongPress(VisualElement el, Action action)
        {
            // Delay is in milliseconds for ExecuteLater. Slop is compared as a square: a 13 px
            // move gives 169 > 144 and cancels the press.
            const float Slop = 12f, Delay = 500f;          // 12px まで 動いたら 長押し扱いにしない
            Vector2 start = default;
            IVisualElementScheduledItem job = null;
            bool down = false;
            el.RegisterCallback<PointerDownEvent>(e =>
            {
                if (e.button == 1) { action(); e.StopPropagation(); return; }   // Windows は 右クリック
                if (e.button != 0) return;
                down = true;
                start = e.position;
                // Stops any earlier timer so a new press starts a fresh 500 ms wait.
                job?.Pause();
                // The job checks down again before acting and clears it, so the action runs once
                // and only if the finger stayed down and still.
                job = el.schedule.Execute(() => { if (down) { down = false; action(); } });
                job.ExecuteLater((long)Delay);
            });
            el.RegisterCallback<PointerMoveEvent>(e => { if (down && ((Vector2)e.position - start).sqrMagnitude > Slop * Slop) { down = false; job?.Pause(); } });
            // Lifting, leaving or a cancelled pointer all end the press before the timer fires.
            el.RegisterCallback<PointerUpEvent>(_ => { down = false; job?.Pause(); });
            el.RegisterCallback<PointerLeaveEvent>(_ => { down = false; job?.Pause(); });
            el.RegisterCallback<PointerCancelEvent>(_ => { down = false; job?.Pause(); });
        }
    }
}
