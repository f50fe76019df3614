/*
 * Forwards each PlayerPrefs-style getter and setter unchanged to SaveGame, so settings share one
 * save file with the game state.
 */
namespace Game.Core
{
    /// <summary>
    /// 设置类的键值（mode.* set.* audio.* cam.* wp.* ...）。语法同 PlayerPrefs，
    /// 存在 SaveGame 里：一个文件，复制文件夹就是备份。
    /// </summary>
    public static class Persistence
    {
        public static int GetInt(string key, int fallback = 0) => SaveGame.GetInt(key, fallback);
        public static float GetFloat(string key, float fallback = 0f) => SaveGame.GetFloat(key, fallback);
        public static string GetString(string key, string fallback = "") => SaveGame.GetString(key, fallback);

        /// <summary>
        /// Setters hand the value to SaveGame. Modules in this program that need data on disk at
        /// once follow their Set with Flush.
        /// </summary>
        public static void SetInt(string key, int value) => SaveGame.SetInt(key, value);
        public static void SetFloat(string key, float value) => SaveGame.SetFloat(key, value);
        public static void SetString(string key, string value) => SaveGame.SetString(key, value);

        /// <summary>马上写盘（网页版没有可靠的退出时机）。</summary>
        public static void Flush() => SaveGame.Flush();
    }
}
