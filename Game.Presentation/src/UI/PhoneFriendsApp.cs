/*
 * Builds and runs the phone's friends screen with UI Toolkit: a list view (own friend code,
 * add-by-code, friend requests, AI and human friends, outgoing requests) and a chat view (message
 * bubbles, a per-friend menu, a compose field). All data is read from the ISocial and IAccount
 * services each time it is used. Refresh rebuilds the visible view only when the social Version or
 * a signature of account and notice state changes. Show opens or closes the app. OpenChat switches
 * between list and chat and tells the social service which conversation is active. Adding a code,
 * accepting a request and messaging a human friend go through WithTerms, which shows a one-time
 * rules sheet and runs the postponed action after the user agrees.
 */
using System;
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    /// <summary>
    /// 手机里的好友和聊天：用好友码加好友、处理好友申请，和真人或 AI 好友发消息。
    /// </summary>
    public sealed class PhoneFriendsApp
    {
        private readonly VisualElement root;
        private readonly VisualElement listView;
        private readonly VisualElement chatView;
        private readonly VisualElement sections;
        private readonly VisualElement onlineCard;
        private readonly VisualElement offlineCard;
        private readonly VisualElement menu;
        private readonly VisualElement chatAvatar;
        private readonly VisualElement compose;
        private readonly ScrollView listScroll;
        private readonly ScrollView chatScroll;
        private readonly VisualElement bubbles;
        private readonly Label notice;
        private readonly Label myCode;
        private readonly Label chatName;
        private readonly Label chatSub;
        private readonly Label chatAvatarText;
        private readonly Label typing;
        private readonly Label accountLabel;
        private readonly TextField codeField;
        private readonly TextField input;
        private readonly VisualElement status;
        private readonly Action openAccount;
        private readonly AiReportSheet report;
        private readonly VisualElement terms;
        /// <summary>
        /// Action waiting for the user to agree to the terms. Only one can be pending. It is
        /// cleared when it runs, when the sheet is cancelled, and on every OpenChat.
        /// </summary>
        private Action afterTerms;
        private const string TermsKey = "friends.terms";

        /// <summary>
        /// Any stored value of 1 or more counts as agreed; the agree button writes 1.
        /// </summary>
        private static bool TermsAccepted { get { return Persistence.GetInt(TermsKey, 0) >= 1; } }

        public bool Open { get; private set; }

        /// <summary>
        /// Change-detection keys for Refresh. Setting them to -1 and "" makes the next Refresh
        /// rebuild even if nothing changed; Show and OpenChat do this.
        /// </summary>
        private int seenVersion = -1;
        private string seenSig = "";
        /// <summary>
        /// Child index of the status bar in its parent while the app has moved it to the front; -1
        /// means it is in its own place.
        /// </summary>
        private int statusIndex = -1;
        /// <summary>
        /// Id of the friend whose chat is showing; null means the list view is showing.
        /// </summary>
        private string openId;

        /// <summary>
        /// Looked up on every access, so either service may be null; callers check before use.
        /// </summary>
        private static ISocial S { get { return Services.Get<ISocial>(); } }
        private static IAccount Acc { get { return Services.Get<IAccount>(); } }

        public PhoneFriendsApp(VisualElement screen, VisualElement statusBar, Action openAccount)
        {
            this.openAccount = openAccount;
            status = statusBar;
            root = Ui.Box(screen, new[] { "pf-root", "hidden" });
            // Stops clicks inside the app from bubbling up to elements outside the phone screen.
            root.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);

            listView = Ui.Box(root, new[] { "pf-view" });
            VisualElement head = Ui.Box(listView, new[] { "pf-head" });
            // The list's back button closes the whole app, while the chat's back button only
            // returns to the list.
            Ui.Button(head, () => Show(false), new[] { "pf-iconbtn" }).Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = Ink });
            Ui.Text(head, "好友", new[] { "pf-title" });
            VisualElement accountBtn = Ui.Button(head, () => openAccount?.Invoke(), new[] { "pf-account" });
            accountLabel = Ui.Text(accountBtn, "登录", new[] { "pf-account-text", "no-loc" });
            notice = Ui.Text(listView, "", new[] { "pf-notice", "hidden" });

            listScroll = new ScrollView(ScrollViewMode.Vertical);
            listScroll.AddToClassList("pf-scroll");
            listView.Add(listScroll);
            VisualElement content = listScroll.contentContainer;

            onlineCard = Ui.Box(content, new[] { "pf-card" });
            VisualElement codeRow = Ui.Box(onlineCard, new[] { "pf-row" });
            Ui.Text(codeRow, "我的好友码", new[] { "pf-card-label" });
            myCode = Ui.Text(codeRow, "", new[] { "pf-code", "no-loc" });
            Ui.Text(Ui.Button(codeRow, () =>
            {
                // Copies and shows a toast only when there is an account with a non-empty code;
                // otherwise the tap does nothing.
                string code = Acc != null ? Acc.FriendCode : "";
                if (code.Length > 0) { GUIUtility.systemCopyBuffer = code; Hud.Toast("已复制好友码", 2.5f); }
            }, new[] { "pf-chip" }), "复制", new[] { "pf-chip-text" });

            VisualElement addRow = Ui.Box(onlineCard, new[] { "pf-row" });
            codeField = Field(addRow, "输入朋友的好友码", 9);
            codeField.AddToClassList("pf-grow");
            // Registered in the trickle-down phase so Enter is seen before the field handles it.
            // StopPropagation keeps the key from going further.
            codeField.RegisterCallback<KeyDownEvent>(e =>
            {
                if (IsEnter(e)) { AddCode(); e.StopPropagation(); }
            }, TrickleDown.TrickleDown);
            Ui.Text(Ui.Button(addRow, AddCode, new[] { "pf-chip", "pf-chip-main" }), "添加", new[] { "pf-chip-text" });

            offlineCard = Ui.Box(content, new[] { "pf-card", "hidden" });
            Ui.Text(offlineCard, "登录以后可以用好友码加其他玩家，互相发消息。AI 好友不用登录也能聊。", new[] { "pf-card-text" });
            Ui.Text(Ui.Button(offlineCard, () => openAccount?.Invoke(), new[] { "pf-chip", "pf-chip-main", "pf-chip-wide" }), "登录 / 注册", new[] { "pf-chip-text" });

            sections = Ui.Box(content, new[] { "pf-sections" });

            // 聊天页
            chatView = Ui.Box(root, new[] { "pf-view", "hidden" });
            VisualElement chatHead = Ui.Box(chatView, new[] { "pf-head" });
            Ui.Button(chatHead, () => OpenChat(null), new[] { "pf-iconbtn" }).Add(new UiIcon(UiIcon.Kind.ChevronLeft, 2.6f) { Tint = Ink });
            chatAvatar = Ui.Box(chatHead, new[] { "pf-avatar", "pf-avatar-sm" });
            chatAvatarText = Ui.Text(chatAvatar, "", new[] { "pf-avatar-text", "no-loc" });
            VisualElement chatCol = Ui.Box(chatHead, new[] { "pf-head-col" });
            chatName = Ui.Text(chatCol, "", new[] { "pf-chat-name", "no-loc" });
            chatSub = Ui.Text(chatCol, "", new[] { "pf-chat-sub" });
            // The lambda reads menu when clicked, so it is fine that menu is assigned on the next
            // line.
            Ui.Button(chatHead, () => menu.ToggleInClassList("hidden"), new[] { "pf-iconbtn" }).Add(new UiIcon(UiIcon.Kind.More, 2.4f) { Tint = Ink });
            menu = Ui.Box(chatView, new[] { "pf-menu", "hidden" });

            chatScroll = new ScrollView(ScrollViewMode.Vertical);
            chatScroll.AddToClassList("pf-chat");
            chatView.Add(chatScroll);
            bubbles = chatScroll.contentContainer;

            typing = Ui.Text(chatView, "正在输入…", new[] { "pf-typing", "hidden" });
            compose = Ui.Box(chatView, new[] { "pf-compose" });
            input = Field(compose, "说点什么…", 300);
            input.AddToClassList("pf-grow");
            input.RegisterCallback<KeyDownEvent>(e =>
            {
                if (IsEnter(e)) { SendNow(); e.StopPropagation(); }
            }, TrickleDown.TrickleDown);
            VisualElement sendBtn = Ui.Button(compose, SendNow, new[] { "pf-send" });
            sendBtn.Add(new UiIcon(UiIcon.Kind.Send, 2.2f) { Tint = Color.white });

            // The report sheet sits inside root, and OpenChat hides it whenever the view changes.
            report = new AiReportSheet(root);

            // 第一次和真人聊天前先读一次守则，同意过就不再弹。AI 聊天不用。
            terms = Ui.Box(root, new[] { "rp-root", "hidden" });
            // The terms overlay also swallows clicks so nothing under it reacts while it is open.
            terms.RegisterCallback<ClickEvent>(e => e.StopPropagation(), TrickleDown.NoTrickleDown);
            VisualElement tCard = Ui.Box(terms, new[] { "rp-card" });
            Ui.Text(tCard, "好友守则", new[] { "rp-title" });
            Ui.Text(tCard, "和真人好友聊天前，请先读一下：", new[] { "rp-sub" });
            foreach (string rule in TermsLines)
            {
                VisualElement r = Ui.Box(tCard, new[] { "mb-item" });
                Ui.Box(r, new[] { "mb-dot" });
                Ui.Text(r, rule, new[] { "mb-item-text" });
            }
            Ui.Text(tCard, "联系我们：contact@studio.example", new[] { "rp-note", "no-loc" });
            Ui.Text(Ui.Button(tCard, () =>
            {
                // Saves and flushes before continuing so the agreement survives a restart.
                Persistence.SetInt(TermsKey, 1);
                Persistence.Flush();
                terms.AddToClassList("hidden");
                // The pending action is taken out and the field cleared before invoking. If the
                // action calls WithTerms or OpenChat, it cannot run again or be lost.
                Action a = afterTerms; afterTerms = null;
                a?.Invoke();
            }, new[] { "mb-buy" }), "同意，继续", new[] { "mb-buy-text" });
            // Cancelling drops the pending action without running it; the request simply does not
            // happen.
            Ui.Text(Ui.Button(tCard, () => { afterTerms = null; terms.AddToClassList("hidden"); }, new[] { "rp-cancel" }), "先不了", new[] { "rp-cancel-text" });
        }

        /// <summary>
        /// Runs the action at once if the terms were accepted before. Otherwise it stores the
        /// action, replacing any earlier pending one, and brings the sheet above the other layers.
        /// </summary>
        private void WithTerms(Action action)
        {
            if (TermsAccepted) { action(); return; }
            afterTerms = action;
            terms.RemoveFromClassList("hidden");
            terms.BringToFront();
        }

        private static bool IsEnter(KeyDownEvent e)
        {
            // Accepts the main Enter key, keypad Enter, or a newline character event.
            return e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n';
        }

        private static TextField Field(VisualElement parent, string placeholder, int max)
        {
            // Single-line field with a hard length cap; AddCode allows 9 characters and messages
            // allow 300.
            TextField f = new TextField { maxLength = max, multiline = false };
            f.AddToClassList("pf-field");
            f.textEdition.placeholder = placeholder;
            // 手机里这几个框都自己抢了键盘。脱离编辑就放手，角色才能重新能动
            f.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true, TrickleDown.NoTrickleDown);
            f.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false, TrickleDown.NoTrickleDown);
            parent.Add(f);
            return f;
        }

        /// <summary>
        /// Whitespace-only input is ignored. The action reads codeField.value when it runs, which
        /// may be after the terms sheet. It passes the field text untrimmed and clears it
        /// afterwards.
        /// </summary>
        private void AddCode()
        {
            ISocial s = S;
            if (s == null || codeField.value.Trim().Length == 0) return;
            // 加真人好友前也要先读一次守则
            WithTerms(() =>
            {
                s.Add(codeField.value);
                codeField.value = "";
            });
        }

        private void SendNow()
        {
            ISocial s = S;
            string text = input.value.Trim();
            // Needs a service, an open chat and non-blank text. The trimmed text is what gets
            // sent.
            if (s == null || openId == null || text.Length == 0) return;
            bool ai = false;
            foreach (Friend f in s.Friends)
                if (f.id == openId) { ai = f.ai; if (f.ai && !Member.Check(true, "AI 好友")) return; }
            // Target and text are captured now, so a send postponed by the terms sheet still goes
            // to this chat with this text. Switching chats cancels it, because OpenChat clears
            // afterTerms.
            string to = openId;
            Action send = () =>
            {
                s.Send(to, text);
                input.value = "";
                // Focus is restored through the scheduler, after the current event finishes, so
                // the user can keep typing.
                input.schedule.Execute(() => input.Focus());
            };
            // AI chats skip the terms sheet; human chats go through it.
            if (ai) { send(); return; }
            WithTerms(send);
        }

        /// <summary>
        /// Opens or closes the app and resyncs everything that depends on that state.
        /// </summary>
        public void Show(bool on)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            // 打开时把状态栏提到最前并换底色，关上时放回原位
            if (status != null && status.parent != null)
            {
                // The index is saved only once per open, so repeated Show(true) calls keep the
                // first position. Example: a bar at index 2 of 4 children moves to the end, and
                // closing reinserts it at 2.
                if (on && statusIndex < 0)
                {
                    statusIndex = status.parent.IndexOf(status);
                    status.BringToFront();
                }
                else if (!on && statusIndex >= 0)
                {
                    status.parent.Insert(statusIndex, status);
                    statusIndex = -1;
                }
                status.EnableInClassList("pf-status", on);
            }
            // Closing forgets the open chat and releases the text-input flag so game controls work
            // again.
            if (!on) { openId = null; GameInput.TextInputActive = false; }
            // Tells the social service whether the app is visible and which chat, if any, is open.
            S?.SetActive(on, openId);
            seenVersion = -1; seenSig = "";
            // Opening resets to the list (openId is null after a close) and forces a full rebuild,
            // since the cache was just reset.
            if (on) { OpenChat(openId); Refresh(); }
        }

        /// <summary>
        /// Switches between list (id null) and chat (id set). It also hides the menu, report sheet
        /// and terms sheet, and drops any pending terms action.
        /// </summary>
        private void OpenChat(string id)
        {
            openId = id;
            listView.EnableInClassList("hidden", id != null);
            chatView.EnableInClassList("hidden", id == null);
            menu.AddToClassList("hidden");
            report.Show(false);
            terms.AddToClassList("hidden");
            afterTerms = null;
            // The active chat is reported only while the app is open; Show reports it itself when
            // opening.
            if (Open) S?.SetActive(true, id);
            // Resetting only the version is enough to make the next Refresh rebuild.
            seenVersion = -1;
            if (id != null) input.value = "";
        }

        /// <summary>
        /// Public, and returns quickly when nothing changed, so it can be called often.
        /// </summary>
        public void Refresh()
        {
            if (!Open) return;
            ISocial s = S;
            if (s == null) return;
            IAccount acc = Acc;
            // Signature of state not covered by Version. Example: signed in as nick "Mo" with code
            // "ABCD1234", no notice, not waiting gives "True|MoABCD1234||False".
            string sig = (acc != null && acc.SignedIn).ToString() + "|" + (acc != null ? acc.Nick + acc.FriendCode : "")
                + "|" + s.Notice + "|" + (openId != null && s.Waiting(openId));
            if (s.Version == seenVersion && sig == seenSig) return;
            seenVersion = s.Version;
            seenSig = sig;

            bool online = s.Online;
            notice.text = s.Notice;
            notice.EnableInClassList("hidden", notice.text.Length == 0);
            // Uses s.Online for the online state but needs an account for the nick. The badge
            // shows the nick's first character or the localized login text.
            accountLabel.text = online && acc != null ? First(acc.Nick) : Loc.T("登录");
            accountLabel.parent.EnableInClassList("pf-account-on", online);
            if (online && acc != null)
            {
                // 按账号定一个头像颜色
                accountLabel.parent.style.backgroundColor = AvatarColor(acc.UserId, 0);
            }
            else
            {
                // StyleKeyword.Null removes the inline color so the stylesheet color applies
                // again.
                accountLabel.parent.style.backgroundColor = StyleKeyword.Null;
            }
            onlineCard.EnableInClassList("hidden", !online);
            offlineCard.EnableInClassList("hidden", online);
            string code = acc != null ? acc.FriendCode : "";
            // An 8-character code is shown as two groups of four ("ABCD1234" becomes "ABCD 1234").
            // Any other length, including empty, shows the placeholder.
            myCode.text = code.Length == 8 ? code.Substring(0, 4) + " " + code.Substring(4) : "……";

            if (openId != null)
            {
                Friend cur = null;
                // If several entries share the id, the last one wins.
                foreach (Friend f in s.Friends) if (f.id == openId) cur = f;
                // If the open friend is no longer in the list, for example after block or remove,
                // the app falls back to the list view.
                if (cur == null) { OpenChat(null); BuildList(s); return; }
                BuildChat(s, cur);
            }
            else
            {
                BuildList(s);
            }
        }

        /// <summary>
        /// Rebuilds every section from scratch. AI friends are always listed. Requests, human
        /// friends and outgoing requests appear only while online.
        /// </summary>
        private void BuildList(ISocial s)
        {
            sections.Clear();
            Section("AI 好友");
            foreach (Friend f in s.Friends)
                if (f.ai) Row(sections, f, () => OpenChat(f.id));

            if (!s.Online) return;

            if (s.Incoming.Count > 0)
            {
                Section("好友申请");
                foreach (Friend f in s.Incoming)
                {
                    VisualElement row = Row(sections, f, null);
                    VisualElement acts = Ui.Box(row, new[] { "pf-acts" });
                    string id = f.id;
                    // Accepting a request goes through the terms sheet; rejecting does not.
                    Ui.Text(Ui.Button(acts, () => WithTerms(() => S?.Respond(id, true)), new[] { "pf-chip", "pf-chip-main" }), "通过", new[] { "pf-chip-text" });
                    Ui.Text(Ui.Button(acts, () => S?.Respond(id, false), new[] { "pf-chip" }), "拒绝", new[] { "pf-chip-text" });
                }
            }

            Section("好友");
            // Counts human friends so the empty-state hint shows only when there are none.
            int n = 0;
            foreach (Friend f in s.Friends)
                if (!f.ai) { Row(sections, f, () => OpenChat(f.id)); n++; }
            if (n == 0) Ui.Text(sections, "还没有好友。把你的好友码发给朋友，或者输入朋友的好友码。", new[] { "pf-empty" });

            if (s.Outgoing.Count > 0)
            {
                Section("等待对方通过");
                foreach (Friend f in s.Outgoing)
                    Row(sections, f, null).AddToClassList("pf-row-dim");
            }
        }

        private void Section(string t)
        {
            Ui.Text(sections, t, new[] { "pf-section" });
        }

        /// <summary>
        /// Builds one friend row. With a click action the row is a button; without one it is a
        /// plain box. Child elements ignore picking so the whole row takes the click.
        /// </summary>
        private VisualElement Row(VisualElement parent, Friend f, Action click)
        {
            VisualElement row = click != null ? Ui.Button(parent, click, new[] { "pf-friend" }) : Ui.Box(parent, new[] { "pf-friend" });
            VisualElement av = Ui.Box(row, new[] { "pf-avatar" });
            // 头像和文字都不拦点击，点击交给整行
            av.pickingMode = PickingMode.Ignore;
            av.style.backgroundColor = AvatarColor(f.id, f.avatar);
            Ui.Text(av, First(f.nick), new[] { "pf-avatar-text", "no-loc" });
            VisualElement col = Ui.Box(row, new[] { "pf-friend-col" });
            col.pickingMode = PickingMode.Ignore;
            VisualElement nameRow = Ui.Box(col, new[] { "pf-name-row" });
            nameRow.pickingMode = PickingMode.Ignore;
            // 真人的昵称保留原文，不做翻译
            Ui.Text(nameRow, f.nick, new[] { "pf-name", f.ai ? "pf-ai-name" : "no-loc" });
            if (f.ai) Ui.Text(nameRow, "AI", new[] { "pf-ai-tag" });
            // Shows the last message, prefixed with the localized "me" label when it was the
            // user's and with newlines turned into spaces. With no message yet, AI friends show
            // their tagline and humans show their friend code.
            string sub = !string.IsNullOrEmpty(f.last)
                ? (f.lastMine ? Loc.T("我：") : "") + f.last.Replace("\n", " ")
                : (f.ai ? f.tagline : Loc.T("好友码") + " " + f.code);
            // The tag style applies only to an AI tagline. Message text and friend codes are
            // marked no-loc so they are not translated.
            Ui.Text(col, sub, new[] { "pf-last", f.ai && string.IsNullOrEmpty(f.last) ? "pf-last-tag" : "no-loc" });
            VisualElement right = Ui.Box(row, new[] { "pf-right" });
            right.pickingMode = PickingMode.Ignore;
            // The time is shown only when there is a last-message timestamp.
            if (f.lastTs > 0) Ui.Text(right, When(f.lastTs), new[] { "pf-time", "no-loc" });
            if (f.unread > 0)
            {
                VisualElement dot = Ui.Box(right, new[] { "pf-unread" });
                // Counts above 99 are capped, for example 150 shows as "99+".
                Ui.Text(dot, f.unread > 99 ? "99+" : f.unread.ToString(), new[] { "pf-unread-text", "no-loc" });
            }
            return row;
        }

        /// <summary>
        /// Rebuilds the header, menu and every bubble each time Refresh decides the chat changed.
        /// </summary>
        private void BuildChat(ISocial s, Friend f)
        {
            chatName.text = f.nick;
            chatSub.text = f.ai ? f.tagline : Loc.T("好友码") + " " + f.code;
            chatSub.EnableInClassList("no-loc", !f.ai);
            chatAvatar.style.backgroundColor = AvatarColor(f.id, f.avatar);
            chatAvatarText.text = First(f.nick);

            menu.Clear();
            string id = f.id;
            // AI 好友的 id 是“ai_角色名”，取出角色名给举报用
            string persona = f.ai && id.StartsWith("ai_") ? id.Substring(3) : "";
            // 记住最近一句 AI 的回复和用户的问话，举报菜单用得着
            string lastAi = "", lastAiPrompt = "";
            string lastUser = "";
            if (f.ai)
            {
                // The lambda reads lastAi and lastAiPrompt when clicked, after the loop below has
                // set them, so it reports the newest AI reply. With no AI reply yet it only closes
                // the menu.
                MenuItem("举报 AI 回复", () =>
                {
                    menu.AddToClassList("hidden");
                    if (lastAi.Length > 0) report.Show(lastAi, lastAiPrompt, persona);
                });
                MenuItem("清空聊天记录", () => { S?.ClearAi(id); menu.AddToClassList("hidden"); });
            }
            else
            {
                MenuItem("举报", () => { S?.Report(id, "user_report"); menu.AddToClassList("hidden"); });
                // Blocking or removing leaves the chat at once, while reporting keeps the chat
                // open.
                MenuItem("拉黑", () => { S?.Block(id); OpenChat(null); });
                MenuItem("删除好友", () => { S?.Remove(id); OpenChat(null); });
            }

            bubbles.Clear();
            // Starting at -1 forces a day header before the first message. A new header appears
            // whenever the local date changes, so lines at 23:50 and 00:10 the next day get
            // separate headers.
            long dayStamp = -1;
            foreach (ChatLine ln in s.Lines(f.id))
            {
                // Timestamps are Unix milliseconds, converted to the device's local time.
                DateTime d = DateTimeOffset.FromUnixTimeMilliseconds(ln.ts).LocalDateTime;
                if (d.Date.Ticks != dayStamp)
                {
                    dayStamp = d.Date.Ticks;
                    // Today's messages get the localized "today" label; other days show month/day,
                    // such as "3/7".
                    Ui.Text(bubbles, d.Date == DateTime.Now.Date ? Loc.T("今天") : string.Format("{0}/{1}", d.Month, d.Day), new[] { "pf-day", "no-loc" });
                }
                VisualElement row = Ui.Box(bubbles, new[] { "pf-brow", ln.mine ? "pf-mine" : "pf-theirs" });
                VisualElement bubble = Ui.Box(row, new[] { "pf-bubble" });
                Label t = Ui.Text(bubble, ln.text, new[] { "pf-btext", "no-loc" });
                // Bubble text can be selected so the user can copy it.
                t.selection.isSelectable = true;
                if (ln.mine) lastUser = ln.text;
                else if (f.ai)
                {
                    // AI 的回复可以长按举报
                    string said = ln.text, before = lastUser;
                    lastAi = said; lastAiPrompt = before;
                    AiReportSheet.LongPress(bubble, () => report.Show(said, before, persona));
                    // 文字本身也能长按举报
                    AiReportSheet.LongPress(t, () => report.Show(said, before, persona));
                }
                // 自己发的、还没有 id 的消息标成正在发送
                if (ln.mine && ln.id == 0 && !f.ai) bubble.AddToClassList("pf-sending");
            }
            // 只有 AI 好友在等回复时显示正在输入
            bool wait = f.ai && s.Waiting(f.id);
            typing.EnableInClassList("hidden", !wait);
            // Scrolls to the bottom after a 30 ms delay so the new bubbles have a measured layout.
            // The offset aims past the content height to land at the end.
            chatScroll.schedule.Execute(() => chatScroll.scrollOffset = new Vector2(0, chatScroll.contentContainer.layout.height + 1000f)).ExecuteLater(30);
        }

        private void MenuItem(string text, Action a)
        {
            Ui.Text(Ui.Button(menu, a, new[] { "pf-menu-item" }), text, new[] { "pf-menu-text" });
        }

        /// <summary>
        /// First visible character for an avatar: a leading surrogate pair is kept whole (two
        /// chars). Null or empty gives "?".
        /// </summary>
        private static string First(string s)
        {
            if (string.IsNullOrEmpty(s)) return "?";
            return char.IsSurrogate(s[0]) && s.Length > 1 ? s.Substring(0, 2) : s.Substring(0, 1);
        }

        /// <summary>
        /// Today shows 24-hour time such as "09:05"; other days show month/day in local time.
        /// </summary>
        private static string When(long ts)
        {
            DateTime d = DateTimeOffset.FromUnixTimeMilliseconds(ts).LocalDateTime;
            return d.Date == DateTime.Now.Date ? d.ToString("HH:mm") : string.Format("{0}/{1}", d.Month, d.Day);
        }

        /// <summary>
        /// Each rule is drawn as one bullet in the terms sheet, in this order.
        /// </summary>
        private static readonly string[] TermsLines =
        {
            "友善相处：不骚扰、不辱骂、不威胁别人，不发仇恨或歧视的内容。",
            "不发色情、暴力血腥、违法或危险的内容，不发任何涉及未成年人的不当内容。",
            "不刷屏、不发广告和诈骗，不冒充别人。",
            "保护隐私：不公开别人的个人信息，也别轻易把自己的住址、电话发给不认识的人。",
            "遇到让你不舒服的人，可以在聊天右上角拉黑或举报。举报会由我们查看，违反守则的账号会被限制或删除。",
        };

        /// <summary>
        /// Tint used for the header icon buttons.
        /// </summary>
        private static readonly Color Ink = new Color(0.13f, 0.11f, 0.13f);
        private static readonly Color[] Palette =
        {
            new Color(0.95f, 0.55f, 0.66f), new Color(0.98f, 0.66f, 0.42f), new Color(0.40f, 0.62f, 0.93f),
            new Color(0.62f, 0.50f, 0.90f), new Color(0.36f, 0.74f, 0.62f), new Color(0.93f, 0.48f, 0.45f),
            new Color(0.45f, 0.70f, 0.85f), new Color(0.85f, 0.62f, 0.30f),
        };

        /// <summary>
        /// An avatar value from 1 to Palette.Length-1 picks that color directly. Zero, negative or
        /// too-large values fall back to a hash of the id, so the same id always gets the same
        /// color.
        /// </summary>
        public static Color AvatarColor(string id, int avatar)
        {
            if (avatar > 0 && avatar < Palette.Length) return Palette[avatar];
            int h = 0;
            string s = id ?? "";
            // Hash is h*31 plus each char code, and it wraps on overflow in the default unchecked
            // context. Example: "ab" gives 97, then 97*31+98 = 3105, and 3105 % 8 = 1, so
            // Palette[1].
            for (int i = 0; i < s.Length; i++) h = h * 31 + s[i];
            // Masking the sign bit keeps the index non-negative after overflow.
            return Palette[(h & 0x7fffffff) % Palette.Length];
        }
    }
}
