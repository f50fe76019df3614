using System;
using System.IO;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Game.Tests
{
    /// <summary>
    /// Boots the game through the stand-in runtime the way the Player does, in a data folder of its
    /// own, and shuts it down on Dispose. Commands are the Player's (wait, key, add, click, type, dump).
    /// </summary>
    public sealed class GameRun : IDisposable
    {
        public readonly string Data;

        public GameRun(string data = null, string platform = "WindowsPlayer", string scene = "Main", string hosts = null, string[] content = null, params string[] args)
        {
            Data = data ?? NewFolder();
            var settings = new HostSettings { DataPath = Data, Platform = platform, Scene = scene, Args = args, SceneContent = content };
            if (hosts != null)
                foreach (var pair in hosts.Split(',', StringSplitOptions.RemoveEmptyEntries))
                {
                    var kv = pair.Split('=', 2);
                    (settings.Hosts ??= new System.Collections.Generic.Dictionary<string, string>())[kv[0]] = kv[1];
                }
            EngineHost.Boot(settings);
        }

        public static string NewFolder()
        {
            var dir = Path.Combine(Path.GetTempPath(), "game-tests", Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>Runs the Player's commands, one a line; returns what they printed.</summary>
        public string Do(params string[] lines)
        {
            var output = "";
            foreach (var line in lines) output += EngineHost.Execute(line) ?? "";
            return output;
        }

        public void Wait(float seconds) => EngineHost.Run(seconds);

        public void Dispose() => EngineHost.Shutdown();
    }
}
