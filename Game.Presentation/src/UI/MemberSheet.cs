/*
 * Builds a subscription purchase sheet as a full-screen overlay inside the given screen element
 * and keeps it in step with membership state. The constructor creates the card once. Show toggles
 * the "hidden" class and writes the subtitle. Refresh then redraws title, buttons, price label and
 * note from Member.Active and whichever ISubscriptionStore Services returns at that moment. With
 * no store registered, the buy button stays disabled and the store buttons do nothing.
 */
using System;
using UnityEngine;
using UnityEngine.UIElements;
using Game.Contracts;
using Game.Core;

namespace Game.Presentation.UI
{
    /// 会员购买页。
    /// 页面只表达订阅状态；所有购买能力通过当前构建实际注册的订阅服务完成。
    public sealed class MemberSheet
    {
        public bool Open { get; private set; }

        /// <summary>
        /// Looked up on every access instead of cached, so a store registered after construction is
        /// picked up; may be null.
        /// </summary>
        private static ISubscriptionStore Store => Services.Get<ISubscriptionStore>();

        /// <summary>
        /// Fixed benefit lines; the constructor builds one dotted row per entry.
        /// </summary>
        public static readonly string[] Benefits =
        {
            "和她自由聊天：打字、说话都行，她记得你们聊过的事，还能帮你放歌、记备忘、设提醒",
            "AI 好友也能聊",
            "全部 20 首音乐",
            "全部番茄钟表盘、颜色、背景和装饰插画",
            "全部手机壁纸、手机壳、边框、风格和挂件",
        };

        private readonly VisualElement root, card;
        private readonly VisualElement buyBtn, restoreBtn, manageBtn;   
        private readonly Label         title, sub, buyLabel, note;

        public const string PrivacyUrl = "https://app.example/privacy";
        public const string EulaUrl    = "https://www.apple.com/legal/internet-services/itunes/dev/stdeula/";

        public MemberSheet(VisualElement screen)
        {
            // 遮罩需要铺满整个屏幕（含安全区外）
            root = Ui.Box(screen, "mb-root", "hidden");
            // 点外面就关
            root.RegisterCallback<ClickEvent>(e =>
            {
                // Only a click on the overlay itself closes the sheet, since clicks inside the
                // card carry a different target; stopping propagation keeps any click from
                // reaching handlers further up.
                if (e.target == root) Show(false);
                e.StopPropagation();
            });

            card = Ui.Box(root, "mb-card");

            // ── 头 ──
            var head = Ui.Box(card, "mb-head");
            Ui.Box(head, "mb-badge").Add(new UiIcon(UiIcon.Kind.Sparkle, 2.4f) { Tint = Color.white });
            var titleBox = Ui.Box(head, "mb-head-col");
            title = Ui.Text(titleBox, "会员（每月）", "mb-title");
            sub   = Ui.Text(titleBox, "", "mb-sub");
            Ui.Button(head, () => Show(false), "pf-iconbtn")
              .Add(new UiIcon(UiIcon.Kind.Close, 2.4f) { Tint = new Color(0.13f, 0.11f, 0.13f) });

            // ── 权益 ──
            var list = Ui.Box(card, "mb-list");
            foreach (var item in Benefits)
            {
                var row = Ui.Box(list, "mb-item");
                Ui.Box(row, "mb-dot");
                Ui.Text(row, item, "mb-item-text");
            }

            // The null-conditional makes a tap a no-op when no store is registered.
            buyBtn = Ui.Button(card, () => Store?.Buy(), "mb-buy");
            buyLabel = Ui.Text(buyBtn, "开通会员", "mb-buy-text");

            var links = Ui.Box(card, "mb-links");
            restoreBtn = Ui.Button(links, () => Store?.Restore(), "mb-link");
            Ui.Text(restoreBtn, "恢复购买", "mb-link-text");
            manageBtn = Ui.Button(links, () => Store?.Manage(), "mb-link");
            Ui.Text(manageBtn, "管理订阅", "mb-link-text");
            // Privacy and terms links are added on iOS only.
            if (GameHudView.IsIOS)
            {
                Ui.Text(Ui.Button(links, () => Application.OpenURL(PrivacyUrl), "mb-link"),
                        "隐私政策", "mb-link-text");
                Ui.Text(Ui.Button(links, () => Application.OpenURL(EulaUrl), "mb-link"),
                        "使用条款", "mb-link-text");
            }
            note = Ui.Text(card, "", "mb-note");
        }

        /// <summary>
        /// what names the locked item; it is translated and quoted in the subtitle, while null or
        /// empty shows the generic line. BringToFront puts the overlay above siblings added later.
        /// </summary>
        public void Show(bool on, string what = null)
        {
            Open = on;
            root.EnableInClassList("hidden", !on);
            if (on)
            {
                root.BringToFront();
                sub.text = string.IsNullOrEmpty(what) ? Loc.T("一个订阅，全部解锁")
                                                      : Loc.F("「{0}」是会员内容", Loc.T(what));
                Refresh();
            }
        }

        /// 购买/恢复 回来以后调一次，把最新状态画上去。
        public void Refresh()
        {
            // A closed sheet is skipped; Show calls this again on opening, so nothing is lost.
            if (!Open) return;

            var     store  = Store;
            bool    member = Member.Active;

            title.text = Loc.T(member ? "你已经是会员" : "会员（每月）");
            // Members see only the manage link; non-members see buy and restore.
            buyBtn.EnableInClassList("hidden", member);
            restoreBtn.EnableInClassList("hidden", member);
            manageBtn.EnableInClassList("hidden", !member);

            // Checked in order: missing store, busy, known price, fallback. With Price "¥12" the
            // label reads "开通会员 · ¥12 / 月" via Loc.F.
            buyLabel.text = store == null    ? Loc.T("开通会员")
                          : store.Busy       ? Loc.T("请稍候…")
                          : !string.IsNullOrEmpty(store.Price) ? Loc.F("开通会员 · {0} / 月", store.Price)
                          :                                         Loc.T("开通会员");
            // Disabled until the store reports Ready, and again while a request is in flight.
            buyBtn.SetEnabled(store != null && store.Ready && !store.Busy);

            // A non-empty store Status is shown untranslated, ahead of the platform renewal text.
            note.text = store == null ? Loc.T("这个版本还不能开通会员。")
                      : !string.IsNullOrEmpty(store.Status) ? store.Status
                      : Loc.T(GameHudView.IsWeb ? "按月自动续订，随时可以取消。"
                            : GameHudView.IsIOS ? "按月自动续订，随时可以在 App Store 取消。"
                            :                     "按月自动续订，随时可以在 Google Play 取消。");

            // The ✓ check lets the member subtitle replace Show's text only once across repeated
            // Refresh calls.
            if (member && Open && sub.text.Length > 0 && !sub.text.Contains("✓"))
                sub.text = Loc.T("全部内容都可以用了") + " ✓";
        }
    }
}
