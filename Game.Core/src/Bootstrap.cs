using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace Game.Core
{
    /// <summary>
    /// 游戏的起点：场景加载前读配置、开存档；场景加载后按 phase 装模块，最后广播 GameBooted。
    /// Scene components that read SaveGame in Awake (Destinations) come after Begin; installers
    /// find the scene's objects (spawn points, floor) because they run once those are awake.
    /// </summary>
    public static class Bootstrap
    {
        static bool booted;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void Begin()
        {
            if (booted) return;
            // Current is set before anything touches SaveGame, which reads testMode once.
            GameConfig.Current = Resources.Load<GameConfig>("GameConfig");
            SaveGame.BeginSession();
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
        static void Boot()
        {
            if (booted) return;
            booted = true;

            var config = GameConfig.Current;
            // OrderBy is stable: installers of one phase keep the config's order.
            if (config != null)
                foreach (var installer in config.installers.Where(i => i != null).OrderBy(i => i.phase))
                    installer.Install();

            Events.Publish(new GameBooted { scene = SceneManager.GetActiveScene().name });
        }

        internal static void ResetState()
        {
            booted = false;
            GameConfig.Current = null;
        }
    }
}
