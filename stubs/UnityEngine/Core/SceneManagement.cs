// Stand-in for UnityEngine.SceneManagement (not Unity's code): only what the project calls.
// One active scene named by the host (--scene), plus the DontDestroyOnLoad scene.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine.Events;

namespace UnityEngine.SceneManagement
{
    public enum LoadSceneMode { Single, Additive }

    public partial struct Scene : IEquatable<Scene>
    {
        internal int handle;
        internal string sceneName, scenePath;

        public string name => sceneName ?? "";
        public string path => scenePath ?? "";
        public int buildIndex => handle > 0 ? 0 : -1;
        public bool isLoaded => handle != 0;
        public bool IsValid() => handle != 0;
        public int rootCount => GetRootGameObjects().Length;

        public GameObject[] GetRootGameObjects()
        {
            var self = this;
            return EngineHost.roots.Where(g => !g.destroyed && g.scene == self).ToArray();
        }
        public void GetRootGameObjects(List<GameObject> rootGameObjects) { rootGameObjects.Clear(); rootGameObjects.AddRange(GetRootGameObjects()); }

        public bool Equals(Scene other) => handle == other.handle;
        public override bool Equals(object obj) => obj is Scene s && Equals(s);
        public override int GetHashCode() => handle;
        public static bool operator ==(Scene a, Scene b) => a.handle == b.handle;
        public static bool operator !=(Scene a, Scene b) => a.handle != b.handle;
    }

    public static partial class SceneManager
    {
        static Scene active;
        internal static readonly Scene dontDestroyScene = new Scene { handle = -1, sceneName = "DontDestroyOnLoad", scenePath = "" };
        internal static string pendingLoad;

        public static event UnityAction<Scene, LoadSceneMode> sceneLoaded;
        public static event UnityAction<Scene> sceneUnloaded;
        public static event UnityAction<Scene, Scene> activeSceneChanged;

        public static int sceneCount => 1;
        public static int sceneCountInBuildSettings => 1;
        public static Scene GetActiveScene() => active;
        public static Scene GetSceneAt(int index) => active;

        /// <summary>Loads at the end of the frame: destroys what isn't DontDestroyOnLoad, then fires the events.</summary>
        public static void LoadScene(string sceneName) => LoadScene(sceneName, LoadSceneMode.Single);
        public static void LoadScene(string sceneName, LoadSceneMode mode) => pendingLoad = sceneName;
        public static void LoadScene(int sceneBuildIndex) => pendingLoad = active.name;

        internal static Scene Make(string nameOrPath, int handle)
        {
            nameOrPath = string.IsNullOrEmpty(nameOrPath) ? "Main" : nameOrPath;
            bool isPath = nameOrPath.Contains("/") || nameOrPath.EndsWith(".unity");
            var n = isPath ? Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
            var p = isPath ? (nameOrPath.EndsWith(".unity") ? nameOrPath : nameOrPath + ".unity") : "Assets/Scenes/" + nameOrPath + ".unity";
            return new Scene { handle = handle, sceneName = n, scenePath = p };
        }

        internal static void Reset(string scene)
        {
            sceneLoaded = null; sceneUnloaded = null; activeSceneChanged = null; pendingLoad = null;
            active = Make(scene, 1);
        }

        internal static void FireLoaded() => sceneLoaded?.Invoke(active, LoadSceneMode.Single);

        internal static void DoPendingLoad()
        {
            var target = pendingLoad;
            pendingLoad = null;
            var old = active;
            foreach (var g in EngineHost.roots.Where(g => !g.dontDestroy).ToList()) EngineHost.DestroyNow(g);
            active = Make(target, old.handle + 1);
            Time.levelLoadTime = Time.timeAsDouble;
            sceneUnloaded?.Invoke(old);
            activeSceneChanged?.Invoke(old, active);
            FireLoaded();
        }
    }
}
