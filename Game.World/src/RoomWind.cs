/*
 * Drives room-wide wind. Each frame it publishes strength, gust, direction, time and an optional
 * fan position, both as static fields that Swing reads and as global shader vectors. Every three
 * seconds it scans the scene and replaces URP Lit materials on plant-named or WindSway-marked mesh
 * renderers with copies that use the FoliageWind shader, with sway settings derived from each
 * renderer's bounds. The done set makes each renderer be visited once. originals stores the
 * replaced arrays so OnDisable can restore them and destroy the copies kept in made. Scan does
 * nothing until Start has loaded the shader.
 */
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 房间里的轻风。给叶子类材质换上 FoliageWind 着色器，在顶点着色器里摆动。
    /// </summary>
    public sealed class RoomWind : MonoBehaviour
    {
        /// <summary>
        /// Static so other components, such as Swing, can read the current wind without a reference
        /// to this instance.
        /// </summary>
        public static float Strength = 1f;
        public static float Gust;
        public static float Clock;
        public static Vector3 Direction = Vector3.right;
        public static Vector3 FanPos;
        public static float FanRadius;

        [Tooltip("平时的强度")] public float strength = 1f;
        [Tooltip("阵风多久来一次（越小越频繁）")] public float gustScale = 0.06f;
        [Tooltip("叶子抖动的频率")] public float flutterFreq = 3.2f;
        [Tooltip("电扇的影响半径（米）")] public float fanRadius = 1.8f;
        public string fanName = "Season_Fan";

        public string[] plantWords = { "plant", "monstera", "bamboo", "palm", "leaf", "leaves", "flower", "branch", "blossom", "maple", "foliage", "fern", "ivy" };
        public string[] skipWords = { "glass", "water", "vase", "pot", "shadow", "soil", "props_desk", "gb_" };

        static readonly int WindId = Shader.PropertyToID("_RoomWind");
        static readonly int DirId = Shader.PropertyToID("_RoomWindDir");
        static readonly int FanId = Shader.PropertyToID("_RoomFan");
        Shader windShader;
        /// <summary>
        /// Renderers already handled, non-plants included, so later scans skip them.
        /// </summary>
        readonly HashSet<Renderer> done = new HashSet<Renderer>();
        readonly List<Material> made = new List<Material>();
        /// <summary>
        /// Shared material arrays from before the swap, keyed by renderer. Count reports how many
        /// renderers were changed.
        /// </summary>
        readonly Dictionary<Renderer, Material[]> originals = new Dictionary<Renderer, Material[]>();

        public int Count => originals.Count;

        void Start()
        {
            windShader = Resources.Load<Shader>("FoliageWind");
            if (!windShader) Debug.LogWarning("[Wind] 没找到 FoliageWind 着色器");
        }

        void OnDisable()
        {
            foreach (var kv in originals)
                if (kv.Key) kv.Key.sharedMaterials = kv.Value;
            // Clearing done lets a re-enabled component scan every renderer again.
            originals.Clear(); done.Clear();

            foreach (var m in made) if (m) Destroy(m);
            made.Clear();
            Shader.SetGlobalVector(WindId, Vector4.zero);
        }

        float nextScan;

        void Update()
        {
            float t = Time.time;
            Clock = t;
            float g = Mathf.PerlinNoise(t * gustScale, 0.37f);
            // Gust stays 0 until the noise passes 0.55, reaches 1 above 0.85 and eases in between.
            // For g = 0.7, InverseLerp gives 0.5 and SmoothStep gives 0.5.
            Gust = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.55f, 0.85f, g));   // 少数时候才来一阵
            var cal = Services.Get<ICalendar>();
            // Summer raises the base by 15 percent and winter lowers it by 20 percent. Other
            // seasons, or no calendar service, use 1.
            float season = cal != null && cal.Season == Season.Summer ? 1.15f : cal != null && cal.Season == Season.Winter ? 0.8f : 1f;
            // With strength 1, summer and a full gust, this gives 1 * 1.15 * 1.35 = 1.5525. With
            // no gust it is 0.75 times the seasonal base.
            Strength = strength * season * (0.75f + 0.6f * Gust);
            // The direction drifts slowly between -40 and 40 degrees. At 0 it points along -z.
            float dirRad = Mathf.Lerp(-40f, 40f, Mathf.PerlinNoise(t * 0.02f, 3.1f)) * Mathf.Deg2Rad;
            Direction = new Vector3(Mathf.Sin(dirRad), 0f, -Mathf.Cos(dirRad));
            // Packed for the shader as strength, gust, time and flutter frequency.
            Shader.SetGlobalVector(WindId, new Vector4(Strength, Gust, t, flutterFreq));
            Shader.SetGlobalVector(DirId, new Vector4(Direction.x, 0f, Direction.z, 0f));

            // 电扇：按名字找
            if (t > fanFind)
            {
                // Throttles the name lookup to once every three seconds, because GameObject.Find
                // walks the scene.
                fanFind = t + 3f;
                fan = FindActive(fanName);
            }
            // Radius 0 means no fan to Swing. An inactive fan keeps its position but has no
            // radius.
            FanRadius = fan && fan.activeInHierarchy ? fanRadius : 0f;
            // Raised 0.15 m above the fan's pivot.
            FanPos = fan ? fan.transform.position + Vector3.up * 0.15f : Vector3.zero;
            Shader.SetGlobalVector(FanId, new Vector4(FanPos.x, FanPos.y, FanPos.z, FanRadius));

            if (t > nextScan)
            {
                nextScan = t + 3f;
                Scan();
            }
        }

        static GameObject FindActive(string name)
        {
            return GameObject.Find(name);
        }

        float fanFind;
        GameObject fan;

        void Scan()
        {
            if (!windShader) return;

            // WindSway objects go first, with their own settings and all = true, so every URP Lit
            // material under them is converted, not only plant-named ones.
            foreach (var ws in FindObjectsByType<WindSway>(FindObjectsSortMode.None))
                foreach (var r in ws.GetComponentsInChildren<MeshRenderer>())
                    if (!done.Contains(r)) Apply(r, ws.baseFraction, ws.strength, ws.flutter, ws.hanging, true);

            foreach (var r in FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                // Skips renderers that are already handled, disabled, or under a WindSway, which
                // the loop above owns. Disabled ones are not marked done, so they are checked
                // again on later scans.
                if (done.Contains(r) || !r.enabled || r.GetComponentInParent<WindSway>()) continue;
                if (!AnyPlantMaterial(r)) { done.Add(r); continue; }   // 不是叶子（水瓶、杯子…）：以后不动它
                float h = r.bounds.size.y;
                // Plants under 0.45 m sway less. A height of 0.3 gives 0.008 + 0.006 = 0.014,
                // while a height of 1.0 gives 0.02 + 0.012 = 0.032.
                float s = h < 0.45f ? 0.008f + 0.02f * h : 0.02f + 0.012f * h;
                Apply(r, 0.12f, s, h < 0.45f ? 0.0012f : 0.0025f, false, false);
            }
        }

        bool IsPlant(Material m)
        {
            if (!m) return false;
            // Case-insensitive substring match. The one explicit name is checked before the skip
            // words, so it counts as a plant even though it contains "glass".
            string n = m.name.ToLowerInvariant();
            if (n.Contains("plant_glass_bowl")) return true;   // 白名单优先
            // Skip words override plant words, so a name such as "leaf_pot" is rejected.
            foreach (var bad in skipWords) if (n.Contains(bad)) return false;
            foreach (var w in plantWords) if (n.Contains(w)) return true;
            return false;
        }

        bool AnyPlantMaterial(Renderer r)
        {
            foreach (var m in r.sharedMaterials) if (IsPlant(m)) return true;
            return false;
        }

        void Apply(MeshRenderer r, float baseFraction, float sway, float flutter, bool hanging, bool all)
        {
            // The renderer is marked done even when no material is replaced, so each renderer is
            // tried only once.
            done.Add(r);
            var b = r.bounds;
            var mats = r.sharedMaterials;
            var changed = new Material[mats.Length];
            bool any = false;

            for (int i = 0; i < mats.Length; i++)
            {
                var orig = mats[i];
                // Only URP Lit materials are converted. Other materials, and non-plant materials
                // unless all is set, stay in the same slot of the new array.
                if (!orig || (!all && !IsPlant(orig)) || orig.shader.name != "Universal Render Pipeline/Lit") { changed[i] = orig; continue; }

                var m = new Material(orig) { name = orig.name + " (wind)" };
                m.shader = windShader;
                m.CopyPropertiesFromMaterial(orig);
                m.shaderKeywords = orig.shaderKeywords;

                // The base height is a fraction up from the bottom, or down from the top for
                // hanging items. For bounds from y 1.0 to 2.0 and a fraction of 0.4, that is 1.4
                // when standing and 1.6 when hanging.
                float baseY = hanging ? b.max.y - baseFraction * b.size.y : b.min.y + baseFraction * b.size.y;
                m.SetFloat("_WindBaseY", baseY);
                // The swinging height above the base, with a floor of 0.05 m.
                m.SetFloat("_WindHeight", Mathf.Max(0.05f, b.size.y * (1f - baseFraction)));
                m.SetFloat("_WindStrength", sway);
                m.SetFloat("_WindFlutter", flutter);
                m.SetFloat("_WindHanging", hanging ? 1f : 0f);
                // The phase comes from world position and is wrapped by 6.283, so neighbouring
                // plants do not move in step.
                m.SetFloat("_WindPhase", (b.center.x * 3.7f + b.center.z * 5.3f) % 6.283f);
                changed[i] = m;
                made.Add(m);
                any = true;
            }

            // A renderer with nothing converted keeps its array and is not recorded in originals.
            if (!any) return;
            originals[r] = mats;
            r.sharedMaterials = changed;
        }
    }
}
