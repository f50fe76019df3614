/*
 * ScriptableObject that Bootstrap loads from Resources into Current before the scene loads. It
 * holds the test flag and the installers, whose null entries are skipped while the rest install
 * sorted by phase.
 */
using System.Collections.Generic;
using UnityEngine;

namespace Game.Core
{
    /// <summary>游戏配置：装哪些模块、是不是测试模式。放在 Resources/GameConfig。</summary>
    [CreateAssetMenu(menuName = "Game/Config", fileName = "GameConfig")]
    public sealed class GameConfig : ScriptableObject
    {
        /// <summary>Bootstrap 设好；启动前为 null。</summary>
        public static GameConfig Current { get; internal set; }

        [Tooltip("测试模式：存档写到 save_test.json，不碰角色进度")]
        public bool testMode;

        [Tooltip("要装的模块（按 phase 排序后安装）")]
        public List<ModuleInstaller> installers = new List<ModuleInstaller>();
    }
}
