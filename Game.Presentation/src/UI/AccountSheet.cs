/*
 * Builds the account sheet: a backdrop with one card that holds a signed-out view (Google, email
 * login or register) and a signed-in view (nickname, friend code, sign out, delete). Every action
 * is sent to the IAccount service, looked up again on each use, so it may be null. Show(true)
 * clears the render signature and calls Refresh. Refresh builds a signature string from the
 * account state and redraws only when it changes, so it can be called often. Clicks on the
 * backdrop close the sheet; the card stops clicks so they never reach it.
 */
using System;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.UIElements;

namespace Game.Presentation.UI
{
    // アカウントの シート(ログイン・登録・好友码・删除)
    // Root に置いて phoneLayer の外にある ので、携帯を 閉じても 残ります。
    // 表示するか どうかは Root に "hidden" を付けるか 外すかで決める。
    public sealed class AccountSheet
    {
        public readonly VisualElement Root;
        /// <summary>
        /// The signed-out and signed-in views sit in the same card, and Refresh hides exactly one
        /// of them.
        /// </summary>
        readonly VisualElement card, outView, inView;
        readonly VisualElement googleBtn, cancelBtn, submit, tabLogin, tabReg;
        readonly VisualElement avatar;
        readonly TextField email, password, nick;
        readonly Label title, status, submitLabel, avatarText, codeText, emailText, delLabel;
        /// <summary>
        /// Chosen tab: true means Submit registers a new account; false means it signs in.
        /// </summary>
        bool register;
        float delUntil;                            // ここを 過ぎるまでは「もう一回押したら 消す」

        public bool Open { get; private set; }
        static IAccount Acc => Services.Get<IAccount>();

        public AccountSheet(VisualElement parent)
        {
            Root = Ui.Box(parent, "acc-root", "hidden");
            // Runs only for clicks on the backdrop, because the card below stops its own clicks
            // before they bubble up to Root.
            Root.RegisterCallback<ClickEvent>(e => { Show(false); e.StopPropagation(); });

            card = Ui.Box(Root, "acc-card");
            card.RegisterCallback<ClickEvent>(e => e.StopPropagation());
            var head = Ui.Box(card, "acc-head");
            title = Ui.Text(head, "", "acc-title");
            Ui.Button(head, () => Show(false), "acc-close")
              .Add(new UiIcon(UiIcon.Kind.Close, 2.6f) { Tint = new Color(0.13f, 0.11f, 0.13f) });

            // —— signed out ——
            outView = Ui.Box(card, "acc-view");
            Ui.Text(outView, "登录以后，换手机也能保留订阅，还能用好友码加其他玩家。", "acc-sub");

            googleBtn = Ui.Button(outView, () => Acc?.SignInWithGoogle(), "acc-google");
            var gBadge = Ui.Box(googleBtn, "acc-g");
            // Ignored by picking, so a tap on the badge lands on the Google button itself.
            gBadge.pickingMode = PickingMode.Ignore;
            Ui.Text(gBadge, "G", "acc-g-text");
            Ui.Text(googleBtn, "使用 Google 登录", "acc-btn-label");

            cancelBtn = Ui.Button(outView, () => Acc?.Cancel(), "acc-secondary", "hidden");
            Ui.Text(cancelBtn, "取消", "acc-btn-label");

            var or = Ui.Box(outView, "acc-or");
            Ui.Box(or, "acc-or-line");
            Ui.Text(or, "或者用邮箱", "acc-or-text");
            Ui.Box(or, "acc-or-line");
            if (GameHudView.IsIOS)
            {
                // ios は Sign in with Google を 出さないので、分れ目の線も 隠す(左右に 切れて 残るとき ダサいので)。
                or.AddToClassList("hidden");
            }

            // メール+パスワード。
            var tabs = Ui.Box(outView, "acc-tabs");
            // Clearing sig forces the next Refresh to redraw, so the tab highlight and submit
            // label follow the new mode even if nothing else changed.
            tabLogin = Ui.Button(tabs, () => { register = false; sig = ""; }, "acc-tab");
            Ui.Text(tabLogin, "登录", "acc-tab-text");
            tabReg = Ui.Button(tabs, () => { register = true; sig = ""; }, "acc-tab");
            Ui.Text(tabReg, "注册", "acc-tab-text");
            email = Field(outView, "邮箱", false);
            password = Field(outView, "密码（至少 8 位）", true);
            password.RegisterCallback<KeyDownEvent>(e =>
            {
                // Registered in the TrickleDown phase, so Enter is seen before the field handles
                // the key; stopping the event keeps it from going further.
                if (e.keyCode == KeyCode.Return || e.keyCode == KeyCode.KeypadEnter || e.character == '\n')
                { Submit(); e.StopPropagation(); }
            }, TrickleDown.TrickleDown);
            submit = Ui.Button(outView, Submit, "acc-primary");
            submitLabel = Ui.Text(submit, "登录", "acc-btn-label");
            Ui.Text(outView, "注册不需要验证邮件。请记住你的密码（暂时还不能找回）。", "acc-note");

            // —— signed in ——
            inView = Ui.Box(card, "acc-view", "hidden");
            var me = Ui.Box(inView, "acc-me");
            avatar = Ui.Box(me, "acc-avatar");
            avatarText = Ui.Text(avatar, "", "acc-avatar-text", "no-loc");
            var col = Ui.Box(me, "acc-me-col");
            Ui.Text(col, "昵称（好友看到的名字）", "acc-label");
            var nickRow = Ui.Box(col, "acc-row");
            nick = Field(nickRow, "1～16 个字", false);
            nick.maxLength = 16;
            nick.AddToClassList("acc-grow");
            Ui.Text(Ui.Button(nickRow, () => Acc?.SetNick(nick.value), "acc-small"), "保存", "acc-btn-label");

            Ui.Text(inView, "我的好友码", "acc-label");
            var codeRow = Ui.Box(inView, "acc-row");
            codeText = Ui.Text(codeRow, "", "acc-code", "no-loc");
            Ui.Text(Ui.Button(codeRow, () =>
            {
                // With no service or an empty code nothing is copied and no toast is shown.
                var c = Acc?.FriendCode ?? "";
                if (c.Length > 0)
                {
                    GUIUtility.systemCopyBuffer = c;
                    Hud.Toast("已复制好友码", 2.5f);
                }
            }, "acc-small"), "复制", "acc-btn-label");
            emailText = Ui.Text(inView, "", "acc-email", "no-loc");

            var actions = Ui.Box(inView, "acc-row", "acc-actions");
            // Also drops a pending delete confirmation, so signing back in does not start with the
            // button armed.
            Ui.Text(Ui.Button(actions, () => { Acc?.SignOut(); delUntil = 0; }, "acc-secondary", "acc-grow"), "退出登录", "acc-btn-label");
            var del = Ui.Button(actions, () =>
            {
                var acc = Acc;
                if (acc is null || !acc.SignedIn) return;
                // Two taps within 5 seconds delete the account. A tap at t=10 arms it until 15; a
                // second tap at 13 deletes; a tap at 16 arms it again until 21.
                if (Time.unscaledTime < delUntil) { delUntil = 0; acc.DeleteAccount(); }
                else { delUntil = Time.unscaledTime + 5f; }
                // Forces Refresh to redraw so the button label shows the armed or normal text at
                // once.
                sig = "";
            }, "acc-danger", "acc-grow");
            delLabel = Ui.Text(del, "删除账号", "acc-btn-label");
            Ui.Text(inView, GameHudView.IsIOS
                ? "删除账号会删掉服务器上的账号资料、好友和私信。订阅过的话，要在 App Store 里自己取消订阅。"
                : "删除账号会删掉服务器上的账号资料、好友和私信。订阅过的话，要在 Google Play 里自己取消订阅。", "acc-note");

            status = Ui.Text(card, "", "acc-status");
        }

        static TextField Field(VisualElement parent, string placeholder, bool pw)
        {
            // Every field is single line and capped at 128 characters; only the password field
            // masks its input.
            var f = new TextField { maxLength = 128, multiline = false, isPasswordField = pw };
            f.AddToClassList("acc-field");
            f.textEdition.placeholder = placeholder;
            // The flag is raised while any field has focus and lowered when focus leaves.
            f.RegisterCallback<FocusInEvent>(_ => GameInput.TextInputActive = true);
            f.RegisterCallback<FocusOutEvent>(_ => GameInput.TextInputActive = false);
            parent.Add(f);
            return f;
        }

        void Submit()
        {
            var acc = Acc;
            // Nothing is sent while a request is in flight, so repeated Enter presses or taps send
            // only one request.
            if (acc is null || acc.Busy) return;
            if (register) acc.Register(email.value, password.value);
            else acc.SignInWithEmail(email.value, password.value);
        }

        public void Show(bool on)
        {
            Open = on;
            Root.EnableInClassList("hidden", !on);
            if (on)
            {
                Root.BringToFront();     // phoneLayer より 上に 表示
                sig = "";
                var acc = Acc;
                // Loads the stored nickname each time the sheet opens, which drops any edit left
                // unsaved last time.
                if (acc is { SignedIn: true }) nick.value = acc.Nick;
                Refresh();
            }
            else
            {
                // Closing wipes the typed password, clears the text-input flag directly and drops
                // any armed delete.
                password.value = "";
                GameInput.TextInputActive = false;
                delUntil = 0;
            }
        }

        /// <summary>
        /// Last drawn state. Empty means nothing has been drawn yet, so the next Refresh redraws in
        /// full.
        /// </summary>
        string sig = "";
        public void Refresh()
        {
            if (!Open) return;
            var acc = Acc;
            bool signedIn = acc is { SignedIn: true };
            bool busy = acc is { Busy: true };
            bool delArm = Time.unscaledTime < delUntil;
            // Example: signed in, idle, login tab, not armed gives "True|False|False|False|"
            // followed by status, nickname, code and email. delArm is part of it, so once the 5
            // seconds pass the next Refresh puts the delete label back.
            string next = $"{signedIn}|{busy}|{register}|{delArm}|{(acc != null ? acc.Status + acc.Nick + acc.FriendCode + acc.Email : "")}";
            if (next == sig) return;
            // bool prints as "True", so this reads the signed-in flag of the previous draw; after
            // sig is cleared it is false, and the nickname field is filled again.
            bool wasSignedIn = sig.StartsWith("True");   // 前回の 描画も ログイン中 だったか
            sig = next;

            title.text = signedIn ? "我的账号" : "登录 / 注册";
            outView.EnableInClassList("hidden", signedIn);
            inView.EnableInClassList("hidden", !signedIn);
            status.text = acc?.Status ?? "";
            status.EnableInClassList("hidden", status.text.Length == 0);

            if (!signedIn)
            {
                // A busy state whose status has this text counts as waiting on the Google browser
                // sign-in, and Cancel takes the Google button's place.
                bool handoff = busy && acc != null && acc.Status.Contains("浏览器");  // Google で 待ち中
                // The Google button is hidden when the service is missing or unavailable, during
                // the handoff, and always on iOS.
                googleBtn.EnableInClassList("hidden", acc is not { Available: true } || handoff || GameHudView.IsIOS);
                cancelBtn.EnableInClassList("hidden", !handoff);
                tabLogin.EnableInClassList("on", !register);
                tabReg.EnableInClassList("on", register);
                submitLabel.text = register ? "注册" : "登录";
                submit.EnableInClassList("off", busy);
            }
            else
            {
                // 入力中の 昵称を 書き直して 邪魔しない(ログイン表示に 切り替わった ときだけ 入れる)。
                if (!wasSignedIn) { nick.value = acc.Nick; password.value = ""; }
                // The first character of the nickname goes in the avatar, or "?" when the nickname
                // is empty.
                avatarText.text = acc.Nick.Length > 0 ? acc.Nick.Substring(0, 1) : "?";
                avatar.style.backgroundColor = PhoneFriendsApp.AvatarColor(acc.UserId, 0);
                var c = acc.FriendCode;
                // An 8-character code "ABCD1234" is shown as "ABCD 1234"; any other length shows a
                // placeholder.
                codeText.text = c.Length == 8 ? c.Substring(0, 4) + " " + c.Substring(4) : "……";
                emailText.text = acc.Email;
                delLabel.text = delArm ? "确定删除？再点一次" : "删除账号";
            }
        }
    }
}
