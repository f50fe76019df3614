// Stand-in for the Unity player (not Unity's code and not a Unity API), the parts the study scenes need:
//  - the render step of a frame (after LateUpdate, before end-of-frame coroutines): every enabled camera
//    renders (drawing nothing, running the pipeline callbacks), then OnGUI of every enabled script;
//  - "click TEXT" also presses an IMGUI button or toggle drawn last frame when no UI Toolkit element matches,
//    and "dump" adds what the last OnGUI pass drew (when it drew anything);
//  - the command line: HostSettings.Args become what Environment.GetCommandLineArgs() returns (after the
//    program's own path), as the player hands its arguments to the game.
using System;
using System.Linq;
using System.Reflection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace UnityEngine
{
    internal static class StudyPlayerLoop
    {
        static string[] processArgs;
        static Func<string[], string> uiClick, uiDump;

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.SubsystemRegistration)]
        static void Register()
        {
            RenderPipelineManager.Reset();
            Shader.globals.Clear();
            RenderSettings.sun = null; RenderSettings.skybox = null;
            LightmapSettings.lightmaps = null; LightmapSettings.lightProbes = null;
            RenderTexture.active = null;
            QualitySettings.vSyncCount = 1;
            GraphicsSettings.defaultRenderPipeline = ScriptableObject.CreateInstance<UniversalRenderPipelineAsset>();
            Imgui.Reset();
            if (!Resources.Readers.ContainsKey(".png")) Resources.Readers[".png"] = ImageConversion.ReadPng;
            Application.onBeforeRender += Render;
            HandOnArguments(EngineHost.Settings.Args);
        }

        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterAssembliesLoaded)]
        static void RegisterClick()
        {
            EngineHost.Commands.TryGetValue("click", out var current);
            if (current?.Method.Name != nameof(Click) || current.Method.DeclaringType != typeof(StudyPlayerLoop)) uiClick = current;
            EngineHost.Commands["click"] = Click;
            EngineHost.Commands.TryGetValue("dump", out current);
            if (current?.Method.Name != nameof(Dump) || current.Method.DeclaringType != typeof(StudyPlayerLoop)) uiDump = current;
            EngineHost.Commands["dump"] = Dump;
        }

        static string Dump(string[] args)
        {
            var ui = uiDump?.Invoke(args);
            var gui = Imgui.Dump();
            if (gui == null) return ui;
            return (string.IsNullOrEmpty(ui) ? "" : ui + "\n") + gui;
        }

        static string Click(string[] args)
        {
            string what = string.Join(" ", args.Skip(1));
            if (uiClick != null)
            {
                try { return uiClick(args); }
                catch (InvalidOperationException) when (Imgui.Find(what) != null) { }
            }
            string text = Imgui.Find(what) ?? throw new InvalidOperationException("click: no visible element matches \"" + what + "\"");
            Imgui.Press(text);
            EngineHost.Step();
            return "clicked IMGUI button \"" + text + "\"";
        }

        /// <summary>The render step: cameras, then OnGUI (scripts in execution order).</summary>
        static void Render()
        {
            foreach (var cam in Object.FindObjectsByType<Camera>(FindObjectsSortMode.None))
                if (cam && cam.isActiveAndEnabled)
                    try { cam.Render(); } catch (Exception e) { Debug.LogException(e); }
            var scripts = Object.FindObjectsByType<MonoBehaviour>(FindObjectsSortMode.None)
                .Where(s => s.isActiveAndEnabled && EngineHost.FindMethod(s.GetType(), "OnGUI") != null)
                .OrderBy(s => s.GetType().GetCustomAttribute<DefaultExecutionOrder>()?.order ?? 0).ThenBy(s => s.GetInstanceID()).ToList();
            Imgui.Pass(scripts);
        }

        /// <summary>Environment.GetCommandLineArgs() = [program, ...args]; with no args, the process's own again.</summary>
        static void HandOnArguments(string[] args)
        {
            processArgs ??= Environment.GetCommandLineArgs();
            // The runtime keeps the arguments it returns in this field (.NET 5 and later).
            var field = typeof(Environment).GetField("s_commandLineArgs", BindingFlags.Static | BindingFlags.NonPublic);
            if (field == null) { if (args.Length > 0) Debug.LogWarning("Stand-in: command-line arguments can't be handed on"); return; }
            field.SetValue(null, args.Length > 0 ? new[] { processArgs[0] }.Concat(args).ToArray() : processArgs);
        }
    }
}
