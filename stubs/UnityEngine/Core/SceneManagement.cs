// Stand-in for UnityEngine.SceneManagement (not Unity's code): only what the project calls.
// One active scene named by the host (--scene); it is never unloaded.
using System.IO;

namespace UnityEngine.SceneManagement
{
    public partial struct Scene
    {
        internal string sceneName, scenePath;

        public string name => sceneName ?? "";
        public string path => scenePath ?? "";
    }

    public static partial class SceneManager
    {
        static Scene active;

        public static Scene GetActiveScene() => active;

        internal static Scene Make(string nameOrPath)
        {
            nameOrPath = string.IsNullOrEmpty(nameOrPath) ? "Main" : nameOrPath;
            bool isPath = nameOrPath.Contains("/") || nameOrPath.EndsWith(".unity");
            var n = isPath ? Path.GetFileNameWithoutExtension(nameOrPath) : nameOrPath;
            var p = isPath ? (nameOrPath.EndsWith(".unity") ? nameOrPath : nameOrPath + ".unity") : "Assets/Scenes/" + nameOrPath + ".unity";
            return new Scene { sceneName = n, scenePath = p };
        }

        internal static void Reset(string scene) => active = Make(scene);
    }
}
