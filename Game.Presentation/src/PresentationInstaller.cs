/*
 * A module installer asset that, in the late phase, finds or creates the [Presentation] object. It
 * then attaches the HUD views and the pomodoro, focus log, terminal, calendar, photo and modes
 * components. Each component is added only when missing, so running Install again doesn't
 * duplicate them.
 */
using Game.Core;
using UnityEngine;

namespace Game.Presentation
{
    /// <summary>最小化界面模块。正式界面换上来以后可以把这个模块从装配清单里拿掉。</summary>
    [CreateAssetMenu(menuName = "Game/Modules/Presentation", fileName = "Presentation")]
    public sealed class PresentationInstaller : ModuleInstaller
    {
        [Tooltip("一直显示调试状态行（关掉 = 只在 F1 时显示）")]
        public bool showDebugLines;
        [Tooltip("用正式界面（关掉 = 回到灰盒阶段的调试界面）")]
        public bool gameHud = true;
        [Tooltip("进游戏先显示开始画面")] public bool startScreen = true;
        [Tooltip("（已不用：开始画面固定显示品牌名 SeldeDex Space）")]
        public string gameTitle = "SeldeDex Space";
        public string gameSubtitle = "太空站里的小日子";

        void OnEnable()
        {
            // 界面在所有同场景模块上手之后上手——它最后叠在最上面
            phase = Phase.Late;
        }

        public override void Install()
        {
            var go = GameObject.Find("[Presentation]") ?? new GameObject("[Presentation]");
            if (!go.TryGetComponent<HudView>(out var view))
                view = go.AddComponent<HudView>();
            // With the game HUD off, the debug lines always show and the legacy widgets return.
            // With it on, the lines show only when requested.
            view.showLines = showDebugLines || !gameHud;
            view.legacyWidgets = !gameHud;
            if (gameHud)
            {
                if (!go.TryGetComponent<GameHudView>(out var game))
                    game = go.AddComponent<GameHudView>();
                game.Configure(startScreen, gameTitle, gameSubtitle);
            }
            if (!go.GetComponent<Pomodoro>())
                go.AddComponent<Pomodoro>();
            if (!go.GetComponent<FocusLog>())
                go.AddComponent<FocusLog>();
            if (!go.GetComponent<CommTerminal>())
                go.AddComponent<CommTerminal>();
            if (!go.GetComponent<WallCalendar>())
                go.AddComponent<WallCalendar>();
            if (!go.GetComponent<PhotoTaker>())
                go.AddComponent<PhotoTaker>();
            if (!go.GetComponent<ModesController>())
                go.AddComponent<ModesController>();
            // Registers the help line for F1 and H, which HudView shows under this key while help
            // is open.
            Hud.SetHelp("00 帮助", "F1：帮助（再按一次收起）   H：隐藏 / 显示界面");
        }
    }
}
