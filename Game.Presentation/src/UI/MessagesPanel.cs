/*
 * Shows her messages and diary in a two-tab panel; on the message tab it also shows a compose bar
 * with text and speech input, or a subscription paywall or app card when free chat is locked or
 * unavailable. Refresh first decides which parts are visible, then rebuilds the chosen list only
 * when a signature string changes: sig for chat, diarySig for the diary. Clearing either signature
 * forces a full redraw on the next Refresh. Photos and stickers load lazily into per-panel caches.
 * A photo whose file is not there yet sets retryAt, so a later Refresh rebuilds the list and tries
 * the file again.
 */
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    public sealed class MessagesPanel : Panel
    {
        private readonly GSegmented tabs;
        private readonly ScrollView chat, diary;
        private readonly Label empty;
        private readonly VisualElement viewer, viewerImage;
        private readonly VisualElement compose, mic, send;
        private readonly TextField input;
        private readonly Label status;
        private float speechNoteUntil;
        /// <summary>
        /// An empty signature never equals a computed one, since chat signatures contain a colon
        /// and diary signatures are digits, so setting either to "" guarantees a rebuild.
        /// speechNote is temporary status text that shows until speechNoteUntil passes.
        /// </summary>
        private string sig = "", diarySig = "", speechNote = "";
        /// <summary>
        /// A value of -1 means no retry is pending; both tabs share this field, and whichever list
        /// refreshes first after the deadline consumes it.
        /// </summary>
        private float retryAt = -1f;   // 上次见不到文件，到时再看一次
        /// <summary>
        /// Photos are keyed by file path; stickers are keyed by "lang/id", and a null result is
        /// cached too, so a missing sticker is not looked up again.
        /// </summary>
        private readonly Dictionary<string, Texture2D> photos = new Dictionary<string, Texture2D>();
        private readonly Dictionary<string, Texture2D> stickers = new Dictionary<string, Texture2D>();

        private const string PlayUrl = "https://play.google.com/store/apps/details?id=com.example.focusapp";
        private readonly VisualElement appCard;
        private readonly VisualElement paywall, buy;
        private readonly Label buyLabel, payNote;
        private readonly VisualElement subRow;
        private readonly AiReportSheet report;
        private readonly Label aiHint;
        /// <summary>
        /// Deadline on the unscaled clock until which the scheduled scroll-to-end keeps retrying.
        /// </summary>
        private float stickUntil;
        /// <summary>
        /// Static, so the flag is shared by every panel instance; it turns true the first time the
        /// mic starts and is never reset here.
        /// </summary>
        private static bool speechStarted;

        public MessagesPanel(System.Action close) : base("消息", "panel-messages", close)
        {
            tabs = new GSegmented(new[] { "消息", "日记" }, null, "tg-kinds");
            Root.Add(tabs);
            // A tab switch clears both signatures so the newly shown list is rebuilt at once
            // instead of waiting for a data change.
            tabs.Changed += _ => { sig = ""; diarySig = ""; Refresh(); };

            empty = Ui.Text(Root, "", "tg-sub", "msg-empty");

            chat = new ScrollView(ScrollViewMode.Vertical);
            chat.AddToClassList("msg-list");
            Root.Add(chat);

            diary = new ScrollView(ScrollViewMode.Vertical);
            diary.AddToClassList("msg-list");
            Root.Add(diary);

            aiHint = Ui.Text(Root, "她的回复是 AI 生成的 · 长按某条回复可以举报", "msg-ai-hint", "hidden");

            status = Ui.Text(Root, "", "msg-status");

            compose = Ui.Box(Root, "msg-compose");
            mic = Ui.Button(compose, ToggleMic, "round-sm", "msg-mic");
            Ui.Icon(mic, UiIcon.Kind.Mic, null, 1.7f); mic.tooltip = "说话输入";

            // TextField 的 hintValue 在这个 Unity 版本上不显示（跟别处一样，走 textEdition.placeholder）
            input = new TextField { maxLength = 300, multiline = false };
            input.AddToClassList("task-field"); input.AddToClassList("msg-input");
            input.textEdition.placeholder = "和她说点什么…";
            compose.Add(input);
            // Every edit, including text appended from speech, tells the chat service the user is
            // typing.
            input.RegisterValueChangedCallback(_ => Chat?.Typing());
            input.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true);
            input.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false);
            // TrickleDown registration lets Enter be caught on the way down before the field
            // handles it, and StopPropagation keeps the key from going further.
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n')
                { SendNow(); e.StopPropagation(); }
            }, TrickleDown.TrickleDown);

            send = Ui.Button(compose, SendNow, "round-sm", "msg-send");
            Ui.Icon(send, UiIcon.Kind.Send, null, 1.7f); send.tooltip = "发送";

            paywall = Ui.Box(Root, "msg-paywall", "glass", "hidden");
            Ui.Text(paywall, "和她自由聊天", "msg-pay-title", "medium");
            Ui.Text(paywall, "打字或者说话，她都会认真回你，记得你们聊过的事，还能帮你放歌、记备忘、设提醒。会员还解锁全部音乐、壁纸、番茄钟风格和手机装扮。", "msg-pay-text");
            buy = Ui.TextButton(paywall, "开通会员", () => Store?.Buy(),
                UiIcon.Kind.None, "primary-btn", "msg-pay-buy");
            buyLabel = buy.Q<Label>(null, "text-btn-label");
            payNote = Ui.Text(paywall, "", "msg-pay-note");
            var links = Ui.Box(paywall, "msg-pay-links");
            Ui.TextButton(links, "恢复购买", () => Store?.Restore(),
                UiIcon.Kind.None, "secondary-btn", "msg-pay-link");
            Ui.TextButton(links, "管理订阅", () => Store?.Manage(),
                UiIcon.Kind.None, "secondary-btn", "msg-pay-link");
            // The two legal links are added only on iOS builds.
            if (GameHudView.IsIOS)
            {
                Ui.TextButton(links, "隐私政策", () => Application.OpenURL("https://chat.example/privacy"),
                    UiIcon.Kind.None, "secondary-btn", "msg-pay-link");
                Ui.TextButton(links, "使用条款", () => Application.OpenURL("https://www.apple.com/legal/internet-services/itunes/dev/stdeula/"),
                    UiIcon.Kind.None, "secondary-btn", "msg-pay-link");
            }

            appCard = Ui.Box(Root, "msg-paywall", "glass", "hidden");
            Ui.Text(appCard, "和她自由聊天", "msg-pay-title", "medium");
            Ui.Text(appCard, "在 App 里可以打字或者说话和她聊天，她会认真回你，还会记得你们聊过的事。", "msg-pay-text");
            Ui.TextButton(appCard, "去 Google Play 下载", () => Application.OpenURL(PlayUrl),
                UiIcon.Kind.None, "primary-btn", "msg-pay-buy");
            Ui.Text(appCard, "网页版可以看她的消息、回贴纸。", "msg-pay-note");

            // 已订阅时放在面板底部：开通卡不显示了，管理订阅的入口放这里
            subRow = Ui.Box(Root, "msg-sub-row", "hidden");
            subRow.style.flexDirection = FlexDirection.Row;
            subRow.style.justifyContent = Justify.Center;
            subRow.style.alignItems = Align.Center;
            subRow.style.marginTop = 6f;
            subRow.style.opacity = 0.8f;
            Ui.Text(subRow, "会员", "foot-note");
            Ui.Text(subRow, "·", "foot-note").style.marginLeft = 6f;
            var manage = Ui.Button(subRow, () => Store?.Manage(), "link-btn");
            manage.style.marginLeft = 6f;
            Ui.Text(manage, "管理订阅", "link-label");

            // The debug row exists only in debug builds; each button passes its kind string
            // straight to DebugSend.
            if (Debug.isDebugBuild)
            {
                // Editor：窗口外按键收不到，用这一排测她能不能主动开口
                var dev = Ui.Box(Root, "st-dev");
                Ui.Text(dev, "开发测试", "st-dev-title");
                var r = Ui.Box(dev, "st-dev-row");
                foreach (var (label, kind) in new[] { ("早上", "morning"), ("睡前 + 日记", "night"),
                                                       ("卡住", "stuck"), ("照片", "photo") })
                    Ui.TextButton(r, label, () => M?.DebugSend(kind),
                        UiIcon.Kind.None, "secondary-btn", "st-dev-btn");
            }

            viewer = Ui.Box(Root, "msg-viewer", "hidden");
            viewerImage = Ui.Box(viewer, "msg-viewer-image");
            // A click anywhere on the full-size viewer closes it, and stopping propagation keeps
            // the click from reaching the elements underneath.
            viewer.RegisterCallback<ClickEvent>(e => { viewer.AddToClassList("hidden"); e.StopPropagation(); });

            report = new AiReportSheet(Root);
        }

        /// <summary>
        /// These accessors resolve the service on every access, so a service registered later is
        /// picked up, and each may be null.
        /// </summary>
        static IMessages M => Services.Get<IMessages>();
        static IAiChat Chat => Services.Get<IAiChat>();
        static ISubscriptionStore Store => Services.Get<ISubscriptionStore>();

        /// <summary>
        /// Reopening clears both signatures so both lists rebuild, and hides the photo viewer and
        /// the report sheet.
        /// </summary>
        public override void Opened() { sig = ""; diarySig = ""; viewer.AddToClassList("hidden"); report.Show(false); }

        public override void Refresh()
        {
            var m = M;
            bool chatTab = tabs.Index == 0;
            // Visibility is set before the null check, so the layout matches the tab even when the
            // messages service is missing.
            chat.EnableInClassList("hidden", !chatTab);
            diary.EnableInClassList("hidden", chatTab);
            RefreshCompose(chatTab);

            if (m == null) { empty.text = "（通讯还没接上）"; return; }

            if (chatTab)
            {
                // Each refresh of the chat tab marks everything read, not just the first one.
                m.MarkRead();
                RefreshChat(m);
            }
            else
            {
                aiHint.AddToClassList("hidden");
                sig = "";   // 下次回消息页要重画
                RefreshDiary(m);
            }
        }

        void RefreshChat(IMessages m)
        {
            int n = m.Count;
            int choiceSig = 0;   // 也盯着她的选项有没有回答了：答了才要重画
            // Only the last 60 messages count, the same window the list draws.
            for (int i = System.Math.Max(0, n - 60); i < n; i++)
            {
                // Each message adds replied + 1, plus 1000 if it has reply options. For example,
                // options with replied = -1 add 1000; answering option 1 makes it 1002, so the
                // signature changes even though the count stays the same.
                var v = m.Get(i); choiceSig += v.replied + 1 + (v.replies != null ? 1000 : 0);
            }
            string s = n + ":" + choiceSig;
            // 图片文件晚于日志：漏了一次刷新就这条用不上，要接着重试
            if (retryAt > 0 && Time.unscaledTime > retryAt) { retryAt = -1f; sig = ""; }
            empty.text = n == 0 ? "还没有消息。她起床以后会给你发第一条。" : "";
            empty.EnableInClassList("hidden", n > 0);
            if (s == sig) return;
            sig = s;

            chat.Clear();
            string lastDay = "";
            string prev = "";   // 上一条你自己的话，举报时一起带上
            bool anyReport = false;   // 有她的回复才亮那行「可以举报」
            for (int i = System.Math.Max(0, n - 60); i < n; i++)
            {
                var v = m.Get(i);
                // A date header is emitted whenever the day changes between consecutive messages
                // in the window.
                if (v.day != lastDay)
                {
                    lastDay = v.day;
                    Ui.Text(chat, DayLabel(v.day), "msg-day");
                }

                if (v.kind == "system")
                {
                    Ui.Text(chat, v.text, "msg-system");
                    continue;
                }

                // Sticker replies do not update prev, so a report carries the last text you typed
                // before her reply.
                if (v.fromYou && string.IsNullOrEmpty(v.sticker)) prev = v.text;

                var row = Ui.Box(chat, "msg-row", v.fromYou ? "msg-you" : "msg-her");
                var col = Ui.Box(row, "msg-col");

                if (!string.IsNullOrEmpty(v.sticker))
                {
                    var box = Ui.Box(col, "msg-sticker");
                    var tex = Sticker(v.sticker);
                    // The Unity object truth test also fails for a null texture, in which case the
                    // message text stands in for the image.
                    if (tex) box.style.backgroundImage = new StyleBackground(tex);
                    else Ui.Text(box, v.text, "msg-text");   // 图丢了也别空
                }
                else
                {
                    var bubble = Ui.Box(col, "msg-bubble", v.fromYou ? "msg-bubble-you" : "glass");
                    Ui.Text(bubble, v.text, "msg-text");
                    if (!v.fromYou && v.kind == "chat")
                    {
                        anyReport = true;
                        // Copies are taken so each long-press closure keeps this message's text
                        // and the preceding line, not the loop's final values.
                        string said = v.text, before = prev;
                        AiReportSheet.LongPress(bubble, () => report.Show(said, before, ""));
                    }
                    if (!string.IsNullOrEmpty(v.photo)) AddPhoto(bubble, v.photo);
                }
                Ui.Text(col, v.time, "msg-time");

                // 她问的那道题摆在问它的那条下面；没选之前底下什么也不放
                if (!v.fromYou && v.replies != null && v.replied < 0)
                {
                    var ch = Ui.Box(col, "st-chips", "msg-replies");
                    // idx and opt are per-iteration copies, so every chip reports its own message
                    // and option index.
                    int idx = i;
                    for (int c = 0; c < v.replies.Length; c++)
                    {
                        int opt = c;
                        Ui.TextButton(ch, v.replies[c], () =>
                        {
                            // The list is rebuilt only when Reply accepts the answer.
                            if (M != null && M.Reply(idx, opt)) { sig = ""; Refresh(); }
                        }, UiIcon.Kind.None, "secondary-btn", "st-chip");
                    }
                    // 问状态的题不摆贴纸
                    var tray = v.kind.StartsWith("ask.") ? null
                        : Ui.Box(col, "msg-sticker-tray");
                    if (tray != null)
                        foreach (string id in Stickers.Ids)
                        {
                            var tex = Sticker(id);
                            if (!tex) continue;   // 贴纸图丢了就不摆
                            var pk = Ui.Box(tray, "msg-sticker-pick");
                            pk.style.backgroundImage = new StyleBackground(tex);
                            pk.tooltip = Stickers.Label(id);
                            pk.RegisterCallback<ClickEvent>(e =>
                            {
                                if (M != null && M.ReplySticker(idx, id)) { sig = ""; Refresh(); }
                                e.StopPropagation();
                            });
                        }
                }
            }
            aiHint.EnableInClassList("hidden", !anyReport);
            // 底盘暂时高度是 0（reveal 的挤压动画里 / 布局没排版完），
            // 这一下的滚动会被浏览器钳到 0，再也不会重试 —— 得守到有高度为止
            stickUntil = Time.unscaledTime + 1.5f;
            // The first try comes after 30 ms, then one every 100 ms until 1.5 s have passed, so
            // about fifteen attempts.
            chat.schedule.Execute(ScrollToEnd).StartingIn(30).Every(100)
                .Until(() => Time.unscaledTime > stickUntil);
        }

        // 音频一加载完高度就变，scrollOffset 是相对当前高度的位置
        void ScrollToEnd()
        {
            // highValue is the scroller's maximum offset; NaN or zero means layout has not
            // produced a height yet, so the attempt is skipped and the next tick tries again.
            float max = chat.verticalScroller.highValue;
            if (float.IsNaN(max) || max <= 0) return;
            chat.scrollOffset = new Vector2(0, max);
        }

        void RefreshCompose(bool chatTab)
        {
            var chatService = Chat;
            // Three exclusive modes on the chat tab: lock_ means chat is available but paywalled,
            // open means available and unlocked, and apps means a web build with no usable chat
            // service; the diary tab sets all three false.
            bool lock_ = chatTab && chatService != null && chatService.Available && chatService.Paywall;
            bool open = chatTab && chatService != null && chatService.Available && !lock_;
            bool apps = chatTab && GameHudView.IsWeb
                && (chatService == null || !chatService.Available);
            compose.EnableInClassList("hidden", !open);
            status.EnableInClassList("hidden", !open);
            paywall.EnableInClassList("hidden", !lock_);
            appCard.EnableInClassList("hidden", !apps);
            // When open is false the || short-circuits, so chatService.Subscribed is only read
            // when open already guarantees chatService is non-null.
            subRow.EnableInClassList("hidden", !open || !chatService.Subscribed || Store == null);
            if (lock_) RefreshPaywall();
            if (!open) return;

            mic.EnableInClassList("hidden", !SpeechInput.Supported);
            var listener = SpeechListening ? SpeechInput.Instance : null;
            mic.EnableInClassList("listening", listener != null);

            // Status priority is live listening with partial text, then a recent speech note, then
            // the typing indicator, then the service notice.
            string note;
            if (listener != null)
                note = "正在听…" + (listener.Partial.Length > 0 ? "「" + listener.Partial + "」" : "（说完会自动停，再点一下也能停）");
            else if (Time.unscaledTime < speechNoteUntil) note = speechNote;
            else if (chatService.Waiting) note = "她正在输入…";
            else note = chatService.Notice;
            // The text is assigned only when it differs, to avoid needless relayout on every
            // refresh.
            if (status.text != note) status.text = note;
        }

        void RefreshPaywall()
        {
            var s = Store;
            // Label priority is no store, then busy, then a known monthly price, then the plain
            // label.
            string label = s == null ? Loc.T("开通会员")
                : s.Busy ? Loc.T("请稍候…")
                : !string.IsNullOrEmpty(s.Price) ? Loc.F("开通会员 · {0} / 月", s.Price)
                : Loc.T("开通会员");
            if (buyLabel != null && buyLabel.text != label) buyLabel.text = label;
            // Purchase is disabled while no store exists or a store operation is in progress.
            buy.SetEnabled(s != null && !s.Busy);
            // A store status message takes precedence over the platform-specific renewal note.
            string note = s == null ? "这个版本还不能订阅。"
                : !string.IsNullOrEmpty(s.Status) ? s.Status
                : GameHudView.IsWeb ? "按月自动续订，随时可以取消。"
                : GameHudView.IsIOS ? "按月自动续订，随时可以在 App Store 取消。"
                : "按月自动续订，随时可以在 Google Play 取消。";
            if (payNote.text != note) payNote.text = note;
        }

        /// <summary>
        /// Listening counts only after this panel has started speech at least once, so
        /// SpeechInput.Instance is not queried before then.
        /// </summary>
        static bool SpeechListening => SpeechInput.Supported && speechStarted && SpeechInput.Instance.Listening;

        void SendNow()
        {
            // Input that is empty or only whitespace is ignored; after sending, the cleared
            // signature makes the new message appear immediately.
            var c = Chat; if (c == null || !c.Available) return;
            string t = (input.value ?? "").Trim();
            if (t.Length == 0) return;
            c.Send(t); input.value = ""; sig = ""; Refresh();
            // Focus is restored after a 10 ms delay rather than immediately.
            input.schedule.Execute(() => input.Focus()).StartingIn(10);
        }

        void ToggleMic()
        {
            if (!SpeechInput.Supported) return;
            var s = SpeechInput.Instance;
            if (s.Listening) s.End();
            else
            {
                // Removing before adding keeps exactly one subscription per handler, however often
                // the mic is toggled.
                s.Final -= OnSpeech; s.Final += OnSpeech;
                s.Failed -= OnSpeechFailed; s.Failed += OnSpeechFailed;
                speechStarted = true;
                s.Begin();
            }
        }

        void OnSpeech(string text)
        {
            // An empty recognition result shows a retry hint for 4 seconds instead of touching the
            // input.
            if (string.IsNullOrEmpty(text))
                { speechNote = "没听清，再说一次？"; speechNoteUntil = Time.unscaledTime + 4f; return; }
            string t = input.value ?? "";
            // Recognized text is appended directly to existing input, with no separator.
            input.value = t.Length > 0 ? t + text : text;
            Chat?.Typing();
        }

        /// <summary>
        /// Failure reasons stay in the status line for 6 seconds.
        /// </summary>
        void OnSpeechFailed(string why) { speechNote = why; speechNoteUntil = Time.unscaledTime + 6f; }

        // 文件可能还没写完 —— 见不到的那一张记下来，过一会再试，别让这条一直空着
        void AddPhoto(VisualElement parent, string path)
        {
            // A missing or unreadable photo gets a waiting placeholder and schedules a list
            // rebuild 1.5 s later; a loaded one opens the full-size viewer on click.
            var tex = Load(path);
            var img = Ui.Box(parent, "msg-photo");
            if (tex)
            {
                img.style.backgroundImage = new StyleBackground(tex);
                img.RegisterCallback<ClickEvent>(e => { Show(tex); e.StopPropagation(); });
            }
            else { img.AddToClassList("msg-photo-wait"); retryAt = Time.unscaledTime + 1.5f; }
        }

        // 贴纸图跟着语言走，没有就退回中文版
        Texture2D Sticker(string id)
        {
            string lang = Loc.Lang;
            string key = lang + "/" + id;
            if (stickers.TryGetValue(key, out var t)) return t;
            // For zh-CN the localized lookup is skipped and only the base folder is tried; other
            // languages fall back to it when their own image is absent.
            if (lang != "zh-CN") t = Resources.Load<Texture2D>("Stickers/" + lang + "/" + id);
            if (!t) t = Resources.Load<Texture2D>("Stickers/" + id);
            stickers[key] = t;
            return t;
        }

        void Show(Texture2D tex) { viewerImage.style.backgroundImage = new StyleBackground(tex); viewer.RemoveFromClassList("hidden"); }

        Texture2D Load(string path)
        {
            // The truth test on cached means a destroyed texture is reloaded from disk instead of
            // returned.
            if (photos.TryGetValue(path, out var cached) && cached) return cached;
            try
            {
                if (!File.Exists(path)) return null;
                // The 2×2 size is only a starting value; LoadImage replaces it with the image's
                // real size.
                var tex = new Texture2D(2, 2, TextureFormat.RGB24, false) { name = Path.GetFileName(path) };
                // 图损坏 / LoadImage 失败就销毁，别字典里固定一张无效的
                if (!tex.LoadImage(File.ReadAllBytes(path))) { Object.Destroy(tex); return null; }
                photos[path] = tex;
                return tex;
            }
            catch { return null; }
        }

        void RefreshDiary(IMessages m)
        {
            int n = m.DiaryCount;
            empty.text = n == 0 ? "还没有日记。她每天睡前会写一篇。" : "";
            empty.EnableInClassList("hidden", n > 0);
            // The diary signature is only the entry count, so the diary is rebuilt when the count
            // changes, on a tab switch, on Opened, or on a photo retry.
            string s = n.ToString(CultureInfo.InvariantCulture);
            if (retryAt > 0 && Time.unscaledTime > retryAt) { retryAt = -1f; diarySig = ""; }
            if (s == diarySig) return;
            diarySig = s;
            diary.Clear();
            // Entries are drawn newest first, at most the latest 40.
            for (int i = n - 1; i >= System.Math.Max(0, n - 40); i--)
            {
                var v = m.GetDiary(i);
                var card = Ui.Box(diary, "msg-diary", "glass");
                Ui.Text(card, v.title, "msg-diary-title", "medium");
                Ui.Text(card, v.text, "msg-diary-text");
                if (!string.IsNullOrEmpty(v.photo)) AddPhoto(card, v.photo);
            }
        }

        static string DayLabel(string day)
        {
            // Day keys are yyyyMMdd; anything that does not parse is returned unchanged.
            if (!System.DateTime.TryParseExact(day ?? "", "yyyyMMdd", CultureInfo.InvariantCulture, DateTimeStyles.None, out var d)) return day;
            var cal = Services.Get<ICalendar>();
            // The difference is taken from the calendar service's Today, or the local date if none
            // is registered. 0 gives "今天" and 1 gives "昨天"; any other value, including a negative
            // one, gives month and day.
            int back = (int)((cal != null ? cal.Today : System.DateTime.Now.Date) - d).TotalDays;
            if (back == 0) return "今天";
            if (back == 1) return "昨天";
            return string.Format("{0} 月 {1} 日", d.Month, d.Day);
        }
    }
}
