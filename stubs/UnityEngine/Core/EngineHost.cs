// Stand-in for the Unity player's runtime (not Unity's code and not a Unity API): boots the game
// assemblies, steps frames of game time and runs the host's commands.
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Reflection.Metadata;
using System.Reflection.PortableExecutable;
using UnityEngine.InputSystem;
using UnityEngine.Networking;
using UnityEngine.SceneManagement;

namespace UnityEngine
{
    public sealed class HostSettings
    {
        public string Platform = "WindowsPlayer";   // RuntimePlatform name; "WindowsEditor" sets isEditor
        public string DataPath;                      // persistentDataPath; default <cwd>/.data
        public Dictionary<string, string> Hosts;     // "companion-chat.example" -> "http://127.0.0.1:5100"
        public string Scene = "Main";                // active scene name; a value with '/' or ".unity" is the scene path
        public string[] Args = new string[0];        // handed on as Environment.GetCommandLineArgs() equivalents
        public string AppFolder;                     // where Resources/ and StreamingAssets/ are; default AppContext.BaseDirectory
        public string[] SceneContent = new string[0]; // "add ..." lines: what the loaded scene holds (woken as the scene loads)
    }

    public static partial class EngineHost
    {
        static HostSettings settings;
        public static HostSettings Settings { get { if (settings == null) settings = Normalize(new HostSettings()); return settings; } }
        public static readonly Dictionary<string, Func<string[], string>> Commands = new Dictionary<string, Func<string[], string>>(StringComparer.OrdinalIgnoreCase);
        public static bool QuitRequested { get; private set; }
        public static int ExitCode { get; private set; }

        // ---- engine state (all reset by Boot) -------------------------------------------------
        internal static int nextInstanceId;
        internal static int loadingAssets;
        internal static bool inEndOfFrame;
        internal static readonly List<GameObject> gameObjects = new List<GameObject>();
        internal static readonly List<GameObject> roots = new List<GameObject>();
        internal static readonly List<Component> components = new List<Component>();
        internal static readonly List<ScriptableObject> scriptableObjects = new List<ScriptableObject>();
        internal static readonly List<Component> pendingStart = new List<Component>();
        internal static readonly List<(Object obj, double at)> destroyQueue = new List<(Object, double)>();
        internal static readonly List<Coroutine> coroutines = new List<Coroutine>();
        internal static readonly List<Invocation> invokes = new List<Invocation>();
        static readonly List<Key> keysDown = new List<Key>(), keysQueued = new List<Key>();
        static bool mouseClickQueued, mouseClicked, touchQueued, touched;
        static Vector2? mouseQueued;
        static bool booted;

        internal sealed class Invocation { public MonoBehaviour owner; public string method; public double at; public float repeat; }

        static HostSettings Normalize(HostSettings s)
        {
            s.Platform = string.IsNullOrEmpty(s.Platform) ? "WindowsPlayer" : s.Platform;
            s.DataPath = Path.GetFullPath(string.IsNullOrEmpty(s.DataPath) ? Path.Combine(Directory.GetCurrentDirectory(), ".data") : s.DataPath);
            s.AppFolder = Path.GetFullPath(string.IsNullOrEmpty(s.AppFolder) ? AppContext.BaseDirectory : s.AppFolder);
            s.Hosts = s.Hosts ?? new Dictionary<string, string>();
            s.Args = s.Args ?? new string[0];
            s.SceneContent = s.SceneContent ?? new string[0];
            s.Scene = string.IsNullOrEmpty(s.Scene) ? "Main" : s.Scene;
            return s;
        }

        // ---- Boot / Shutdown ------------------------------------------------------------------

        public static void Boot(HostSettings hostSettings)
        {
            if (booted) Shutdown();
            settings = Normalize(hostSettings ?? new HostSettings());
            Directory.CreateDirectory(settings.DataPath);
            ResetState();
            booted = true;
            var methods = InitMethods(LoadGameAssemblies());
            foreach (var phase in new[] { RuntimeInitializeLoadType.SubsystemRegistration, RuntimeInitializeLoadType.AfterAssembliesLoaded,
                                          RuntimeInitializeLoadType.BeforeSplashScreen, RuntimeInitializeLoadType.BeforeSceneLoad })
                RunInit(methods, phase);
            foreach (var line in settings.SceneContent) Execute(line);
            RunInit(methods, RuntimeInitializeLoadType.AfterSceneLoad);
        }

        static void ResetState()
        {
            gameObjects.Clear(); roots.Clear(); components.Clear(); scriptableObjects.Clear(); pendingStart.Clear();
            destroyQueue.Clear(); coroutines.Clear(); invokes.Clear(); keysDown.Clear(); keysQueued.Clear();
            mouseClickQueued = mouseClicked = touchQueued = touched = false; mouseQueued = null;
            lock (UnityWebRequest.running) UnityWebRequest.running.Clear();
            nextInstanceId = 0; loadingAssets = 0; inEndOfFrame = false;
            QuitRequested = false; ExitCode = 0;
            Time.Reset(); Application.Reset(); Screen.Reset(); PlayerPrefs.Reset(); Resources.cache.Clear();
            Keyboard.current.ResetState(); Mouse.ResetState(); Touchscreen.ResetState();
            SceneManager.Reset(settings.Scene);
        }

        public static void Shutdown()
        {
            if (!booted) return;
            foreach (var c in components.ToList()) if (c.awoken && !c.destroyed) Send(c, "OnApplicationQuit");
            Guard(Application.RaiseQuitting);
            foreach (var g in roots.ToList()) DestroyNow(g);
            foreach (var so in scriptableObjects.ToList()) DestroyNow(so);
            Guard(PlayerPrefs.Save);
            booted = false;
            ResetState();
        }

        internal static void RequestQuit(int code) { QuitRequested = true; ExitCode = code; }

        /// <summary>Every *.dll in AppFolder that references UnityEngine (plus the stand-in itself), referenced ones first.</summary>
        static List<Assembly> LoadGameAssemblies()
        {
            var engine = typeof(Object).Assembly;
            var found = new List<Assembly> { engine };
            foreach (var file in Directory.GetFiles(Settings.AppFolder, "*.dll").OrderBy(f => f, StringComparer.Ordinal))
            {
                try
                {
                    using (var pe = new PEReader(File.OpenRead(file)))
                    {
                        if (!pe.HasMetadata) continue;
                        var md = pe.GetMetadataReader();
                        if (!md.IsAssembly || !md.AssemblyReferences.Any(h => md.GetString(md.GetAssemblyReference(h).Name) == "UnityEngine")) continue;
                    }
                    var name = AssemblyName.GetAssemblyName(file);
                    Assembly asm;
                    try { asm = Assembly.Load(name); } catch { asm = Assembly.LoadFrom(file); }
                    if (!found.Contains(asm)) found.Add(asm);
                }
                catch (Exception e) { Console.Out.WriteLine("Warning: can't load " + Path.GetFileName(file) + ": " + e.Message); }
            }
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (!found.Contains(a) && !a.IsDynamic && a.GetReferencedAssemblies().Any(r => r.Name == "UnityEngine")) found.Add(a);
            // referenced assemblies first, then by name
            var ordered = new List<Assembly>();
            var seen = new HashSet<Assembly>();
            void Visit(Assembly a)
            {
                if (!seen.Add(a)) return;
                foreach (var r in a.GetReferencedAssemblies())
                {
                    var dep = found.FirstOrDefault(f => f.GetName().Name == r.Name);
                    if (dep != null) Visit(dep);
                }
                ordered.Add(a);
            }
            foreach (var a in found.OrderBy(a => a.GetName().Name, StringComparer.Ordinal)) Visit(a);
            assemblies = ordered;
            typeCache.Clear();
            return ordered;
        }

        static List<Assembly> assemblies = new List<Assembly> { typeof(Object).Assembly };
        static readonly Dictionary<string, Type> typeCache = new Dictionary<string, Type>();

        static IEnumerable<Type> TypesOf(Assembly a)
        {
            try { return a.GetTypes(); } catch (ReflectionTypeLoadException e) { return e.Types.Where(t => t != null); }
        }

        static List<(MethodInfo m, RuntimeInitializeLoadType phase)> InitMethods(List<Assembly> list)
        {
            var result = new List<(MethodInfo, RuntimeInitializeLoadType)>();
            foreach (var a in list)
                foreach (var t in TypesOf(a).Where(t => !t.ContainsGenericParameters).OrderBy(t => t.MetadataToken))
                    foreach (var m in t.GetMethods(BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly).OrderBy(m => m.MetadataToken))
                    {
                        var attr = m.GetCustomAttribute<RuntimeInitializeOnLoadMethodAttribute>();
                        if (attr != null && m.GetParameters().Length == 0) result.Add((m, attr.loadType));
                    }
            return result;
        }

        static void RunInit(List<(MethodInfo m, RuntimeInitializeLoadType phase)> methods, RuntimeInitializeLoadType phase)
        {
            // Within one phase the methods run in a fixed order: assemblies with their references
            // first, then types and methods in metadata order. Unity promises no order between
            // such methods, so code that leans on this one can behave differently in a real
            // player.
            foreach (var (m, p) in methods)
                if (p == phase) Guard(() => m.Invoke(null, null));
        }

        /// <summary>A type by full name, or by short name, in the game assemblies and the stand-in.</summary>
        public static Type FindType(string name)
        {
            if (string.IsNullOrEmpty(name)) return null;
            if (typeCache.TryGetValue(name, out var hit)) return hit;
            Type found = null;
            foreach (var a in assemblies) { found = a.GetType(name); if (found != null) break; }
            if (found == null)
                found = assemblies.SelectMany(TypesOf).FirstOrDefault(t => t.Name == name || t.FullName == name || t.FullName?.Replace('+', '.') == name);
            return typeCache[name] = found;
        }

        internal static Object FindByInstanceId(int id)
            => gameObjects.FirstOrDefault(g => g.GetInstanceID() == id) ?? (Object)components.FirstOrDefault(c => c.GetInstanceID() == id)
               ?? scriptableObjects.FirstOrDefault(s => s.GetInstanceID() == id);

        // ---- frames ---------------------------------------------------------------------------

        /// <summary>One frame of 1/60 s game time.</summary>
        public static void Step()
        {
            // A frame sends Update and LateUpdate by message but never FixedUpdate, which Unity's
            // player loop calls on its own fixed timestep. No physics or rendering pass runs here
            // either.
            UnityWebRequest.FinishPending();
            Time.Advance();
            Input();
            RunStarts();
            CallAll("Update");
            RunInvokes();
            foreach (var co in coroutines.ToArray()) if (co.Ready()) co.Advance();
            CallAll("LateUpdate");
            Guard(Application.RaiseBeforeRender);
            inEndOfFrame = true;
            foreach (var co in coroutines.ToArray()) if (co.ReadyAtEndOfFrame()) co.Advance();
            inEndOfFrame = false;
            coroutines.RemoveAll(c => c.done);
            foreach (var d in destroyQueue.ToArray())
                if (d.at <= Time.timeAsDouble + 1e-9) { destroyQueue.Remove(d); DestroyNow(d.obj); }
        }

        /// <summary>Step() until that much game time has passed (stops early on Application.Quit).</summary>
        public static void Run(float seconds)
        {
            double end = Time.unscaledTimeAsDouble + seconds - 1e-6;
            while (Time.unscaledTimeAsDouble < end && !QuitRequested) Step();
        }

        static void Input()
        {
            var kb = Keyboard.current;
            foreach (var k in keysDown) kb[k].Set(false);
            keysDown.Clear();
            foreach (var k in keysQueued) { kb[k].Set(true); keysDown.Add(k); }
            keysQueued.Clear();
            var m = Mouse.current;
            if (mouseClicked) { m.leftButton.Set(false); mouseClicked = false; }
            if (mouseClickQueued) { m.leftButton.Set(true); mouseClicked = true; mouseClickQueued = false; }
            m.delta.value = mouseQueued.HasValue ? mouseQueued.Value - m.position.value : Vector2.zero;
            if (mouseQueued.HasValue) m.position.value = mouseQueued.Value;
            mouseQueued = null;
            // On a phone the pointer's press is a touch, where the pointer is.
            var touch = Touchscreen.current?.primaryTouch;
            if (touch == null) return;
            if (touched) { touch.press.Set(false); touched = false; }
            if (touchQueued) { touch.press.Set(true); touched = true; touchQueued = false; }
            touch.position.value = m.position.value;
        }

        /// <summary>The next frame presses the touch screen (the Player's click on a phone).</summary>
        internal static void QueueTouch() => touchQueued = true;

        static void RunStarts()
        {
            for (int i = 0; i < pendingStart.Count; i++)
            {
                var c = pendingStart[i];
                if (c.destroyed || c.started) { pendingStart.RemoveAt(i--); continue; }
                if (!c.enableCalled) continue;
                pendingStart.RemoveAt(i--);
                c.started = true;
                if (Send(c, "Start") is IEnumerator routine && c is MonoBehaviour mb) mb.StartCoroutine(routine);
            }
        }

        static void CallAll(string message)
        {
            var list = components.Where(c => c.started && FindMethod(c.GetType(), message) != null).ToList();
            // Components with the same DefaultExecutionOrder value run in instance-id order here.
            // That order is fixed, while Unity leaves the order within one execution-order value
            // unspecified.
            foreach (var c in list.OrderBy(c => Order(c.GetType())).ThenBy(c => c.GetInstanceID()))
                if (!c.destroyed && c.enableCalled) Send(c, message);
        }

        static readonly Dictionary<Type, int> orderCache = new Dictionary<Type, int>();
        static int Order(Type t)
        {
            if (!orderCache.TryGetValue(t, out var o))
                orderCache[t] = o = t.GetCustomAttribute<DefaultExecutionOrder>(false)?.order ?? 0;
            return o;
        }

        static void RunInvokes()
        {
            foreach (var inv in invokes.OrderBy(i => i.at).ToArray())
            {
                if (!invokes.Contains(inv) || inv.at > Time.timeAsDouble + 1e-9) continue;
                if (!inv.owner) { invokes.Remove(inv); continue; }
                if (inv.repeat > 0) inv.at += inv.repeat; else invokes.Remove(inv);
                var m = FindMethod(inv.owner.GetType(), inv.method);
                if (m == null) Debug.LogWarning("Trying to Invoke method: " + inv.owner.GetType().Name + "." + inv.method + " couldn't be called.");
                else Guard(() => m.Invoke(inv.owner, null));
            }
        }

        // ---- lifecycle ------------------------------------------------------------------------

        static readonly Dictionary<(Type, string, int), MethodInfo> methodCache = new Dictionary<(Type, string, int), MethodInfo>();

        /// <summary>A message method (any access, declared on the type or a base script class) taking at most maxParams arguments.</summary>
        internal static MethodInfo FindMethod(Type type, string name, int maxParams = 0)
        {
            if (methodCache.TryGetValue((type, name, maxParams), out var m)) return m;
            for (var t = type; t != null && t != typeof(MonoBehaviour) && t != typeof(Behaviour) && t != typeof(Component)
                 && t != typeof(ScriptableObject) && t != typeof(Object); t = t.BaseType)
            {
                m = t.GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly)
                    .FirstOrDefault(x => x.Name == name && x.GetParameters().Length <= maxParams && !x.ContainsGenericParameters);
                if (m != null) break;
            }
            return methodCache[(type, name, maxParams)] = m;
        }

        /// <summary>Calls a message on the object if it has it; exceptions are logged, as Unity does.</summary>
        internal static object Send(Object target, string message, object arg = null)
        {
            var m = FindMethod(target.GetType(), message, arg == null ? 0 : 1);
            if (m == null) return null;
            try { return m.Invoke(target, m.GetParameters().Length == 1 ? new[] { arg } : null); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
            return null;
        }

        static void Guard(Action a)
        {
            try { a(); }
            catch (TargetInvocationException e) { Debug.LogException(e.InnerException ?? e); }
            catch (Exception e) { Debug.LogException(e); }
        }

        static bool Enabled(Component c) => !(c is Behaviour b) || b.enabledValue;

        internal static void ComponentAdded(Component c)
        {
            if (c.go.isAsset || !c.go.activeInHierarchy) return;
            Awake(c);
            if (Enabled(c)) Enable(c);
        }

        static void Awake(Component c)
        {
            if (c.awoken || c.destroyed) return;
            c.awoken = true;
            Send(c, "Awake");
        }

        internal static void Enable(Component c)
        {
            if (c.enableCalled || c.destroyed || !c.awoken || !c.go.activeInHierarchy || c.go.isAsset) return;
            c.enableCalled = true;
            Send(c, "OnEnable");
            if (!c.started && !pendingStart.Contains(c)) pendingStart.Add(c);
        }

        internal static void Disable(Component c)
        {
            if (!c.enableCalled) return;
            c.enableCalled = false;
            Send(c, "OnDisable");
        }

        /// <summary>The object's activeInHierarchy flipped: Awake/OnEnable or OnDisable down the hierarchy.</summary>
        internal static void ActivationChanged(GameObject go, bool active)
        {
            if (go.isAsset) return;
            foreach (var c in go.components.ToArray())
            {
                if (active) { Awake(c); if (Enabled(c) && go.activeInHierarchy) Enable(c); }
                else
                {
                    Disable(c);
                    if (c is MonoBehaviour mb) mb.StopAllCoroutines();
                }
            }
            foreach (var child in go.transform.children.ToArray())
                if (child.gameObject.activeSelf) ActivationChanged(child.gameObject, active);
        }

        /// <summary>Destroys now: OnDisable, then OnDestroy (for what was awake), children first.</summary>
        internal static void DestroyNow(Object obj)
        {
            // A Transform passed on its own is left untouched and nothing is logged, whereas Unity
            // logs an error for destroying a Transform. A GameObject's Transform is marked
            // destroyed along with its object below.
            if (obj is null || obj.destroyed) return;
            if (obj is GameObject go)
            {
                foreach (var child in go.transform.children.ToArray()) DestroyNow(child.gameObject);
                foreach (var c in go.components.ToArray()) if (!(c is Transform)) DestroyComponent(c);
                go.transform.parent?.children.Remove(go.transform);
                go.destroyed = true;
                go.transform.destroyed = true;
                gameObjects.Remove(go); roots.Remove(go); components.Remove(go.transform);
            }
            else if (obj is Transform) { }
            else if (obj is Component comp) DestroyComponent(comp);
            else if (obj is ScriptableObject so)
            {
                Send(so, "OnDisable"); Send(so, "OnDestroy");
                so.destroyed = true;
                scriptableObjects.Remove(so);
            }
            else obj.destroyed = true;
        }

        static void DestroyComponent(Component c)
        {
            if (c.destroyed) return;
            Disable(c);
            if (c.awoken) Send(c, "OnDestroy");
            c.destroyed = true;
            c.go.components.Remove(c);
            components.Remove(c);
            pendingStart.Remove(c);
            coroutines.ForEach(co => { if (co.owner == c) co.Stop(); });
            invokes.RemoveAll(i => i.owner == c);
        }

        // ---- commands -------------------------------------------------------------------------

        /// <summary>Runs one host command line; returns what it prints, or null.</summary>
        public static string Execute(string line)
        {
            var args = Tokenize(line);
            if (args.Length == 0 || args[0].StartsWith("#")) return null;
            var word = args[0].ToLowerInvariant();
            switch (word)
            {
                case "wait":
                    Run(args.Length > 1 ? float.Parse(args[1], CultureInfo.InvariantCulture) : 0f);
                    return null;
                case "key":
                    if (args.Length < 2) throw new ArgumentException("usage: key NAME");
                    foreach (var part in args[1].Split('+'))
                        keysQueued.Add(KeyName(part));
                    Step();
                    return null;
                case "mouse":
                    if (args.Length < 3) throw new ArgumentException("usage: mouse X Y [click]");
                    mouseQueued = new Vector2(float.Parse(args[1], CultureInfo.InvariantCulture), float.Parse(args[2], CultureInfo.InvariantCulture));
                    mouseClickQueued = args.Length > 3 && args[3] == "click";
                    touchQueued |= mouseClickQueued;
                    Step();
                    return null;
                case "add":
                    if (args.Length < 3) throw new ArgumentException("usage: add NAME TYPE|PRIMITIVE [x y z [sx sy sz]]");
                    // A primitive (Plane, Cube, ...) is a floor or a piece of furniture; any other TYPE a component.
                    bool primitive = Enum.TryParse(args[2], out PrimitiveType shape);
                    var type = primitive ? null : FindType(args[2]);
                    if (!primitive && (type == null || !typeof(Component).IsAssignableFrom(type))) throw new ArgumentException("unknown component type " + args[2]);
                    var go = primitive ? GameObject.CreatePrimitive(shape) : new GameObject(args[1]);
                    go.name = args[1];
                    // A scene's "Main Camera" carries the MainCamera tag, which Camera.main looks for.
                    if (args[1] == "Main Camera") go.tag = "MainCamera";
                    if (args.Length >= 6)
                        go.transform.position = new Vector3(float.Parse(args[3], CultureInfo.InvariantCulture),
                            float.Parse(args[4], CultureInfo.InvariantCulture), float.Parse(args[5], CultureInfo.InvariantCulture));
                    if (args.Length >= 9)
                        go.transform.localScale = new Vector3(float.Parse(args[6], CultureInfo.InvariantCulture),
                            float.Parse(args[7], CultureInfo.InvariantCulture), float.Parse(args[8], CultureInfo.InvariantCulture));
                    if (primitive) return null;
                    var added = go.AddComponent(type);
                    // What a scene would hold: a marker with an empty "id" (InteractionPoint, Fixture) takes the object's name.
                    var idField = type.GetField("id", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                    if (idField?.FieldType == typeof(string) && string.IsNullOrEmpty((string)idField.GetValue(added))) idField.SetValue(added, args[1]);
                    return null;
                case "quit":
                    QuitRequested = true;
                    return null;
                // what the operating system tells the player: focus on|off, pause on|off, deeplink URL
                case "focus":
                case "pause":
                    bool on = args.Length < 2 || args[1] != "off";
                    if (word == "focus") Application.RaiseFocus(on);
                    foreach (var c in components.ToList())
                        if (c.awoken && !c.destroyed) Send(c, word == "focus" ? "OnApplicationFocus" : "OnApplicationPause", on);
                    return null;
                case "deeplink":
                    if (args.Length < 2) throw new ArgumentException("usage: deeplink URL");
                    Application.RaiseDeepLink(args[1]);
                    return null;
            }
            if (Commands.TryGetValue(args[0], out var command)) return command(args);
            throw new ArgumentException("unknown command: " + args[0]);
        }

        static Key KeyName(string name)
        {
            switch (name.ToLowerInvariant())
            {
                case "shift": return Key.LeftShift;
                case "ctrl": case "control": return Key.LeftCtrl;
                case "alt": return Key.LeftAlt;
                case "esc": return Key.Escape;
                case "return": return Key.Enter;
            }
            if (name.Length == 1 && char.IsDigit(name[0])) return name[0] == '0' ? Key.Digit0 : Key.Digit1 + (name[0] - '1');
            if (Enum.TryParse(name, true, out Key key)) return key;
            throw new ArgumentException("unknown key " + name);
        }

        /// <summary>Splits on blanks; "double quoted" text is one argument.</summary>
        static string[] Tokenize(string line)
        {
            var list = new List<string>();
            var cur = new System.Text.StringBuilder();
            bool quoted = false, any = false;
            foreach (var ch in (line ?? "").Trim())
            {
                if (ch == '"') { quoted = !quoted; any = true; continue; }
                if (!quoted && char.IsWhiteSpace(ch)) { if (any) list.Add(cur.ToString()); cur.Clear(); any = false; continue; }
                cur.Append(ch); any = true;
            }
            if (any) list.Add(cur.ToString());
            return list.ToArray();
        }
    }
}
