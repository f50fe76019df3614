// The host program (stands in for the Unity player; not Unity's code): parses the settings, boots the
// game through EngineHost and runs one command a line from --script FILE or standard input.
using System;
using System.IO;
using System.Linq;
using UnityEngine;

static class Program
{
    static int Main(string[] args)
    {
        var settings = new HostSettings();
        string script = null;
        for (int i = 0; i < args.Length; i++)
        {
            string Next() => i + 1 < args.Length ? args[++i] : throw new ArgumentException("missing value for " + args[i]);
            switch (args[i])
            {
                case "--platform": settings.Platform = Next(); break;
                case "--data": settings.DataPath = Next(); break;
                case "--scene": settings.Scene = Next(); break;
                case "--script": script = Next(); break;
                case "--hosts":
                    settings.Hosts = Next().Split(',', StringSplitOptions.RemoveEmptyEntries).Select(p => p.Split('=', 2))
                        .ToDictionary(p => p[0].Trim(), p => p.Length > 1 ? p[1].Trim() : "");
                    break;
                case "--": settings.Args = args.Skip(i + 1).ToArray(); i = args.Length; break;
                default: Console.Error.WriteLine("unknown option " + args[i]); return 2;
            }
        }

        using (var input = script != null ? new StreamReader(script) : Console.In)
        {
            // The leading "add" lines are the scene: their objects are there when it loads.
            var scene = new System.Collections.Generic.List<string>();
            string line;
            while ((line = input.ReadLine()) != null && (line.Trim().Length == 0 || line.TrimStart().StartsWith("#") || line.TrimStart().StartsWith("add ")))
                scene.Add(line);
            settings.SceneContent = scene.ToArray();
            EngineHost.Boot(settings);
            for (; !EngineHost.QuitRequested && line != null; line = input.ReadLine())
            {
                try
                {
                    var output = EngineHost.Execute(line);
                    if (output != null) Console.WriteLine(output);
                }
                catch (Exception e) { Console.WriteLine("error: " + e.Message); }
            }
        }
        int exitCode = EngineHost.ExitCode;   // Shutdown resets the engine state, exit code included
        EngineHost.Shutdown();
        return exitCode;
    }
}
