// Stand-in for the Unity player (not Unity's code and not a Unity API), the parts the study scenes need:
//  - the render step of a frame (after LateUpdate, before end-of-frame coroutines): every enabled camera
//    renders (drawing nothing, running the pipeline callbacks), then OnGUI of every enabled script;
//  - "click TEXT" also presses an IMGUI button or toggle drawn last frame when no UI Toolkit element matches,
//    and "dump" adds what the last OnGUI pass drew (when it drew anything);
//  - the command line: HostSettings.Args become what Environment.GetCommandLineArgs() returns (after the
//    program's own path), as the player hands its arguments to the game;
//  - scene content: a scene that loads holds what Resources/Scenes/<scene name>.json (if there is one) lists.
//    That file is {"roots":[ GameObjects in the prefab form of Resources.cs ]}; a root may also be the
//    Resources path of another such file, whose roots are added. A field may point at an object of the same
//    scene with "#Root/Child/Object" (the component of the field's type on that object).
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    internal static class StudyPlayerLoop
    {
        static string[] processArgs;
        static Func<string[], string> uiClick, uiDump;
        static List<(GameObject root, bool active)> sceneRoots;   // the first scene: built, not yet awake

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
            sceneRoots = null;
            SceneManager.sceneLoaded += (scene, mode) => { Wake(sceneRoots ?? BuildScene(scene)); sceneRoots = null; };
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

        // ---- scene content ----------------------------------------------------------------------

        /// <summary>
        /// The first scene's objects are in memory before the BeforeSceneLoad methods run (the engine's
        /// own run first) and wake when it has loaded, as in Unity.
        /// </summary>
        [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.BeforeSceneLoad)]
        static void LoadFirstScene() => sceneRoots = BuildScene(SceneManager.GetActiveScene());

        static void Wake(List<(GameObject root, bool active)> roots) { foreach (var (go, active) in roots) go.SetActive(active); }

        /// <summary>The scene's objects with their fields set, inactive (no Awake yet).</summary>
        static List<(GameObject root, bool active)> BuildScene(Scene scene)
        {
            var roots = new List<JObject>();
            Collect("Scenes/" + scene.name, roots, new HashSet<string>());
            var made = new List<(GameObject go, bool active, List<(Component, JObject)> fields)>();
            var top = roots.Select(r => Create(r, null, made)).ToList();
            Serial.AssetResolver resolve = (path, type) => path.StartsWith("#") ? Find(top, path.Substring(1), type) : Resources.Load(path, type);
            foreach (var (c, data) in made.SelectMany(m => m.fields))
            {
                Serial.Populate(c, data, 0, resolve);
                Serial.FillNulls(c, 0);
            }
            foreach (var (go, active, _) in made.Where(m => m.go.transform.parent != null)) go.activeSelfValue = active;
            return made.Where(m => m.go.transform.parent == null).Select(m => (m.go, m.active)).ToList();
        }

        static void Collect(string path, List<JObject> roots, HashSet<string> seen)
        {
            var file = Path.Combine(EngineHost.Settings.AppFolder, "Resources", path + ".json");
            if (!seen.Add(path) || !File.Exists(file)) return;
            foreach (var r in JsonUtility.Parse(File.ReadAllText(file))["roots"] ?? new JArray())
                if (r.Type == JTokenType.String) Collect((string)r, roots, seen); else roots.Add((JObject)r);
        }

        /// <summary>The object and its components (fields come later, once every object exists), built inactive.</summary>
        static GameObject Create(JObject data, Transform parent, List<(GameObject, bool, List<(Component, JObject)>)> made)
        {
            var go = new GameObject((string)data["name"] ?? "GameObject");
            go.activeSelfValue = false;
            var t = go.transform;
            if (parent != null) t.SetParent(parent, false);
            t.localPosition = Vec(data["position"], Vector3.zero);
            t.localRotation = Quaternion.Euler(Vec(data["rotation"], Vector3.zero));
            t.localScale = Vec(data["scale"], Vector3.one);
            var fields = new List<(Component, JObject)>();
            made.Add((go, data["active"] == null || (bool)data["active"], fields));
            if (data["components"] is JArray comps)
                foreach (JObject c in comps)
                {
                    var type = EngineHost.FindType((string)c["$type"]) ?? throw new ArgumentException("unknown component type " + c["$type"]);
                    // One a [RequireComponent] already added is taken rather than doubled.
                    var comp = go.GetComponents(type).FirstOrDefault(x => !fields.Any(f => f.Item1 == x)) ?? go.AddComponent(type);
                    if (c["enabled"] != null && comp is Behaviour b) b.enabledValue = (bool)c["enabled"];
                    fields.Add((comp, c));
                }
            if (data["children"] is JArray kids)
                foreach (JObject k in kids) Create(k, t, made);
            return go;
        }

        static Vector3 Vec(JToken t, Vector3 fallback) => t is JArray a && a.Count >= 3 ? new Vector3((float)a[0], (float)a[1], (float)a[2]) : fallback;

        static Object Find(List<GameObject> roots, string path, Type type)
        {
            var parts = path.Split('/');
            var t = roots.FirstOrDefault(r => r.name == parts[0])?.transform;
            for (int i = 1; i < parts.Length && t != null; i++) t = t.Cast<Transform>().FirstOrDefault(c => c.name == parts[i]);
            if (t == null) { Debug.LogError("Scene reference not found: #" + path); return null; }
            if (type == typeof(GameObject)) return t.gameObject;
            return t.GetComponent(type);
        }
    }
}
