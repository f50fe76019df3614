/*
 * Runs the room's 24-hour lighting from the clock hour. Evaluate turns the hour into a sun state,
 * and Apply pushes that state each frame onto the scene sun, a generated moon and ceiling lamp,
 * the "Fill_" lights, the LED_ emissive copies, the sky exposure, the reflection intensity, the
 * earth glow, the night volume and the volumetric/dust blocks. Start saves the original values and
 * swaps shared materials for runtime copies, and OnDisable puts them back. The lamp fades toward a
 * target chosen first by the player's toggle, then by the override, then by darkness. SeasonalSun
 * reshapes the day from the calendar, and BlendBakedGI crossfades baked lighting scenarios by
 * hour.
 */
using System.Collections.Generic;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.World
{
    /// <summary>
    /// 24 小时光照：太阳照进落地窗，早上和傍晚从不同的水平方向照进来；
    /// 天黑（也可以手动）亮灯：顶上那盏灯、补光灯、窗外的月光；
    /// 窗外的地球、灯带（LED_*）关灯时像小夜灯一样再暗一点。
    /// 昼夜时刻从 IDayClock 取，季节从 ICalendar 取。
    /// 也实现 Game.Contracts.IRoomLights —— 「房间灯」开关（L）。
    /// 还有夜里调色、房间反射探针跟着光走、烘焙的间接光在几套光照场景之间过渡。
    /// </summary>
    public sealed class DayLighting : MonoBehaviour, IRoomLights
    {
        // RenderSettings.sun（场景里那盏「Sun」）；下面造的月光是第二盏方向光。
        Light sun;
        /// <summary>
        /// Directional light created in Start and parented to this object; Apply drives its
        /// intensity from the inverse of the day factor, so it is zero in full daylight.
        /// </summary>
        Light moon;
        /// <summary>
        /// Point light created in Start at lampPosition; its intensity is lampIntensity times the
        /// faded lampLevel.
        /// </summary>
        Light lamp;
        /// <summary>
        /// Every Light whose name starts with "Fill_" when Start runs; fillBase holds their
        /// starting intensities, which Apply treats as the 1.0 level for all later scaling.
        /// </summary>
        Light[] fills;
        float[] fillBase;
        /// <summary>
        /// Flat cylinder drawn just above the lamp; its unlit material is recoloured each frame so
        /// the fixture reads as lit or dark.
        /// </summary>
        Renderer shade;
        Material shadeMat;
        Material sky;          // 「昼夜」专用的天空盒副本
        /// <summary>
        /// The scene's own skybox, put back into RenderSettings in OnDisable so the runtime copy
        /// never outlives this component.
        /// </summary>
        Material skyOriginal;
        Renderer earth;
        Material earthMat;
        Material earthOriginal;
        /// <summary>
        /// Earth emission captured in Start; Apply multiplies it by a day-dependent factor instead
        /// of compounding changes frame to frame.
        /// </summary>
        Color earthGlow0;
        Color[] fillColor0;    // 补光灯的原始颜色（关灯后换成氛围色）
        Volume nightVolume;    // 夜里调色（Night Volume，weight 平时 0）
        Renderer volumetric;   // 体积光（Volumetric）
        Renderer dust;         // 浮尘（Dust）
        /// <summary>
        /// One block shared by the volumetric and dust renderers; each use first reads that
        /// renderer's own block, so values from one never leak into the other.
        /// </summary>
        MaterialPropertyBlock fxBlock;
        Quaternion sunRot0;    // Sun 的原始姿态 / 强度 / 颜色 / 阴影 —— 退出时还原
        float sunInt0;
        Color sunCol0;
        LightShadows sunShadows0;
        /// <summary>
        /// Optional probe found by name; RefreshReflection re-renders it only after large enough
        /// light changes.
        /// </summary>
        ReflectionProbe roomProbe;
        /// <summary>
        /// Calendar-free base values captured on the first seasonal pass; seasonal offsets are
        /// always applied to these, so they never accumulate over repeated passes.
        /// </summary>
        float baseSet;
        float baseElev;
        Color baseNoon;
        Color baseLow;

        /// <summary>
        /// Result of Evaluate: elevation and yaw in degrees, a 0..1 day factor, the sun's intensity
        /// and colour, and the rotation to put on the sun.
        /// </summary>
        public struct SunState
        {
            public float elevation;
            public float yaw;
            public float intensity;
            /// <summary>
            /// Blend weight that rises smoothly from 0 at -4° elevation to 1 at 10°; most night/day
            /// crossfades in Apply use it.
            /// </summary>
            public float day;
            public Color color;
            public Quaternion rotation;
        }

        /// <summary>
        /// Baked lighting scenario names this component works with; "NightOff" is the night baked
        /// with the room lights off.
        /// </summary>
        public static readonly string[] Scenarios = { "Morning", "Noon", "Evening", "Night", "NightOff" };

        [Header("太阳")]
        public float sunrise = 6.2f;
        public float sunset = 18.7f;
        [Tooltip("正午最高的高度角（度）")]
        public float maxElevation = 42f;
        [Tooltip("早上 / 傍晚太阳光的水平方向（度，光照过去的方向；房间 +Z 是窗户）")]
        public float yawMorning = 150f;
        [Tooltip("早上 / 傍晚太阳光的水平方向（度，光照过去的方向；房间 +Z 是窗户）")]
        public float yawEvening = 235f;
        public float sunIntensity = 2.6f;
        public Color sunNoon = new Color(1f, 0.93f, 0.84f);
        public Color sunLow = new Color(1f, 0.72f, 0.64f);

        [Header("月亮")]
        [Tooltip("月光（其实是窗外地球 / 星空的冷光）：夜里的主光，体积光和浮尘也跟着它（冷蓝的窗光 + 暖色小灯）")]
        public float moonIntensity = 0.5f;
        public Color moonColor = new Color(0.42f, 0.62f, 1f);
        /// <summary>
        /// Applied once in Start; the moon's direction does not follow the clock.
        /// </summary>
        public Vector3 moonEuler = new Vector3(32f, 200f, 0f);

        [Header("天空")]
        [Tooltip("夜里天空曝光是白天的多少")]
        public float nightSkyExposure = 0.12f;
        [Tooltip("夜里环境反射是白天的多少（不然玻璃、灶台这些光滑表面夜里还映着白天的天空）")]
        public float nightReflection = 0.12f;
        [Tooltip("窗外地球（自发光）夜里亮度是白天的多少")]
        public float nightEarthGlow = 0.2f;

        [Header("顶灯")]
        public Vector3 lampPosition = new Vector3(0f, 2.3f, 0.1f);
        [Tooltip("顶灯亮度：夜里主要靠暖色灯带营造气氛，顶灯只补一点（1.6 太亮）")]
        public float lampIntensity = 0.4f;
        public float lampRange = 5.5f;
        public Color lampColor = new Color(1f, 0.82f, 0.68f);
        [Tooltip("太阳低于这个角度就算天黑、自动开灯")]
        public float darkBelowElevation = 3f;
        [Tooltip("灯条（LED_* 自发光）关灯时剩多少亮度（像小夜灯）")]
        public float ledOffGlow = 0.06f;
        [Tooltip("夜里灯带 / 补光灯调到多少（白天 1）：夜里房间应该比白天暗、更温馨（烘焙的夜间接光也按这个值烘）")]
        public float nightFillLevel = 0.4f;
        [Tooltip("夜里天花板的洗墙灯（Fill_Cove_Ceiling*）再乘多少：夜里光主要留在柜子下、床头这些低处")]
        public float nightCeilingCove = 0.35f;

        [Header("关灯后的氛围灯")]
        [Tooltip("关灯后，床头壁龛、床底、厨房吊柜下这些暖色灯带留多少（相对开灯时）；天花板洗墙灯全灭")]
        public float ambientWhenOff = 1f;

        [Header("夜里的氛围（参考：冷蓝的窗光 + 暖色台灯 + 彩色霓虹灯条）")]
        [Tooltip("夜里调色（Night Volume）的权重")]
        [Range(0f, 1f)]
        public float nightGrade = 1f;
        [Tooltip("夜里体积光 / 浮尘放大多少（月光比太阳弱很多，不放大就看不见窗口的光柱）")]
        public float nightVolumetric = 1.2f;
        public Color neonCyan = new Color(0.2f, 0.78f, 1f);
        public Color neonViolet = new Color(0.72f, 0.32f, 1f);
        public Color practicalWarm = new Color(1f, 0.52f, 0.22f);

        /// <summary>
        /// The LED renderers that got a runtime copy; ledOrig maps each back to its source material
        /// for OnDisable.
        /// </summary>
        readonly List<Renderer> leds = new List<Renderer>();
        /// <summary>
        /// Keyed by source material id, off level and off colour, so renderers that share a
        /// material and also share off settings share one copy.
        /// </summary>
        readonly Dictionary<string, Material> ledCopies = new Dictionary<string, Material>();
        readonly Dictionary<Renderer, Material> ledOrig = new Dictionary<Renderer, Material>();
        readonly Dictionary<Material, float> ledOff = new Dictionary<Material, float>();
        /// <summary>
        /// Per-copy parameters read by Apply: original emission, off level and off colour;
        /// iterating ledGlow0 visits each copy once however many renderers use it.
        /// </summary>
        readonly Dictionary<Material, Color> ledGlow0 = new Dictionary<Material, Color>();
        readonly Dictionary<Material, Color> ledOffCol = new Dictionary<Material, Color>();
        /// <summary>
        /// Kept only if the sky material lacks _Exposure; otherwise Start replaces it with the
        /// material's real value.
        /// </summary>
        float skyExposure0 = 1.3f;
        float reflection0 = 1f;
        /// <summary>
        /// Sentinel values that make the first comparison in Apply pass the elevation and time
        /// thresholds.
        /// </summary>
        float giAt = -99f;
        float giElevation = 999f;

        [Tooltip("季节让昼长变化多少小时（夏至比平时长这么多的两倍的一半）")]
        public float seasonDayLength = 2.2f;
        [Tooltip("季节让正午高度变化多少度")]
        public float seasonElevation = 12f;
        /// <summary>
        /// NaN marks that the base values have not been captured yet; seasonCheck is the next
        /// unscaled time a seasonal pass may run.
        /// </summary>
        float baseRise = float.NaN;
        float seasonCheck = -1f;

        /// <summary>
        /// Fill-light level when the room lights are off, relative to its base intensity. The first
        /// substring match wins, so "BedNiche_Top" must be tested before "BedNiche", which it also
        /// contains; for example "Fill_BedNiche_Top" gives 0.6 × ambientWhenOff. A name with no
        /// match returns 0 and goes fully dark.
        /// </summary>
        public float OffAmbient(string lightName)
        {
            float mult = 0f;
            if (lightName.Contains("Lamp") || lightName.Contains("Monitor"))
                mult = 1f;
            else if (lightName.Contains("UnderBed"))
                mult = 1.2f;
            else if (lightName.Contains("BedNiche_Top"))
                mult = 0.6f;
            else if (lightName.Contains("BedNiche"))
                mult = 0.45f;
            else if (lightName.Contains("Ceiling"))
                mult = 0.3f;
            else if (lightName.Contains("Kitchen"))
                mult = 0.25f;
            else if (lightName.Contains("Desk"))
                mult = 0.1f;
            return mult * ambientWhenOff;
        }

        public Color OffColor(string lightName, Color baseColor)
        {
            // Checked first so a monitor keeps its own colour even if its name also contains
            // another keyword.
            if (lightName.Contains("Monitor"))
                return baseColor;
            if (lightName.Contains("Ceiling"))
                return neonCyan;
            if (lightName.Contains("UnderBed"))
                return neonViolet;
            if (lightName.Contains("Lamp") || lightName.Contains("Kitchen"))
                return practicalWarm;
            return baseColor;
        }

        /// <summary>
        /// Daytime multiplier on a fill light's base intensity: a name with "Lamp" is dark at full
        /// day, a monitor at half, everything else at full.
        /// </summary>
        public float DayFactor(string lightName)
        {
            if (lightName.Contains("Lamp"))
                return 0f;
            if (lightName.Contains("Monitor"))
                return 0.5f;
            return 1f;
        }

        /// <summary>
        /// Emission level left on an LED copy when the lights are off, never below ledOffGlow. With
        /// ambientWhenOff 1 and ledOffGlow 0.06, names with "Bed" keep 0.6, "Ceiling" 0.45,
        /// "Kitchen" 0.25 and the rest 0.06.
        /// </summary>
        public float LedOffLevel(string rendererName)
        {
            if (rendererName.Contains("Bed"))
                return Mathf.Max(ledOffGlow, 0.6f * ambientWhenOff);
            if (rendererName.Contains("Ceiling"))
                return Mathf.Max(ledOffGlow, 0.45f * ambientWhenOff);
            if (rendererName.Contains("Kitchen"))
                return Mathf.Max(ledOffGlow, 0.25f * ambientWhenOff);
            return ledOffGlow;
        }

        public Color LedOffColor(string rendererName, Color baseColor)
        {
            // Scaling the neon hue by the brightest channel keeps the original HDR strength: an
            // emission of (2, 1, 0.5) becomes neonCyan × 2.
            float baseMax = Mathf.Max(baseColor.r, baseColor.g, baseColor.b);
            if (rendererName.Contains("Ceiling"))
                return neonCyan * baseMax;
            if (rendererName.Contains("Bed"))
                return neonViolet * baseMax;
            return baseColor;
        }

        /// <summary>
        /// Night multiplier for a fill light when the lights are on. With nightFillLevel 0.4,
        /// "Fill_Cove_Ceiling_A" gets 0.4 × 0.35 = 0.14 and a name with "Lamp" gets 0.6; monitors
        /// stay at 1.
        /// </summary>
        public float NightFactor(string lightName)
        {
            if (lightName.Contains("Monitor"))
                return 1f;
            float night = nightFillLevel;
            if (lightName.StartsWith("Fill_Cove_Ceiling"))
                night *= nightCeilingCove;
            if (lightName.Contains("Lamp"))
                night *= 1.5f;
            return night;
        }

        /// <summary>太阳高度角（度，-90..90；正午约 = maxElevation）。</summary>
        public float SunElevation { get; private set; }

        /// <summary>现在是不是夜里。</summary>
        public bool IsDark => SunElevation < darkBelowElevation;

        /// <summary>顶灯现在亮着吗。</summary>
        public bool LampOn => lampLevel > 0.5f;

        /// <summary>强制开 / 关 / 自动。</summary>
        public void SetLamp(bool? on)
        {
            // playerLamp outranks lampOverride in Apply, so forcing a state also drops the manual
            // toggle; passing null returns to automatic and leaves the toggle alone.
            lampOverride = on;
            if (on != null) playerLamp = null;
        }

        /// <summary>手动切换（手动一直保持，直到白天 / 夜里跨过去）。</summary>
        public void ToggleByPlayer() => playerLamp = lampLevel <= 0.5f;

        /// <summary>
        /// Lamp target precedence in Apply: playerLamp, then lampOverride, then IsDark.
        /// </summary>
        bool? lampOverride;
        float lampLevel; // 0 灭 .. 1 亮（0.35 秒渐变）
        bool? playerLamp;
        /// <summary>
        /// Last darkness state seen by Apply, used to detect day/night crossings.
        /// </summary>
        bool wasDark;

        /// <summary>
        /// Maps a clock hour to sun geometry, with hours measured from sunrise and wrapped to 24.
        /// With defaults 6.2 and 18.7 the day spans 12.5 h; hour 12.45 gives t = 6.25 and day =
        /// 0.5, so elevation = 42 × sin(π/2) = 42. Hour 0.45 gives t = 18.25, so night = 5.75 /
        /// 11.5 = 0.5, day = 1.5 and elevation = -21.
        /// </summary>
        public SunState Evaluate(float hour)
        {
            var span = Mathf.Repeat(sunset - sunrise, 24f);
            var t = Mathf.Repeat(hour - sunrise, 24f);
            float elev;
            float day;
            if (t <= span)
            {
                // 白天：日出 → 正午 → 日落
                day = t / span;
                elev = maxElevation * Mathf.Sin(Mathf.PI * day);
            }
            else
            {
                // 夜里：日落 → 第二天日出（负得少一点）+1..+2
                var night = (t - span) / (24f - span);
                day = 1f + night;
                elev = -0.5f * maxElevation * Mathf.Sin(Mathf.PI * night);
            }

            var s = new SunState { elevation = elev, yaw = Mathf.LerpUnclamped(yawMorning, yawEvening, day) };
            // Example: at 3° elevation InverseLerp gives 0.5 and SmoothStep keeps it at 0.5, so
            // the room is halfway between night and day.
            s.day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-4f, 10f, elev));

            // 太阳越低，颜色越偏向 sunLow。
            var noonBlend = 1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(4f, 25f, elev));

            // Pitch is clamped at -20° so the deepest night dip (half of maxElevation below the
            // horizon) cannot swing the light much further under the floor.
            s.rotation = Quaternion.Euler(Mathf.Max(elev, -20f), s.yaw, 0f);
            // Zero at -1° or lower and full sunIntensity from 8°, so the sun fades out just after
            // the horizon.
            s.intensity = sunIntensity * Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-1f, 8f, elev));
            s.color = Color.Lerp(sunNoon, sunLow, noonBlend);
            return s;
        }

        /// <summary>情境名对应的钟点（烘焙的间接光场景）。</summary>
        public float ScenarioHour(string name)
        {
            // With the defaults: Morning 7.8, Noon 12.45, Evening 17.7, Night 19.9. Any other
            // name, including "NightOff", gets the Night hour.
            switch (name)
            {
                case "Morning": return sunrise + 1.6f;
                case "Noon": return 0.5f * (sunrise + sunset);
                case "Evening": return sunset - 1f;
                default: return Mathf.Repeat(sunset + 1.2f, 24f); // Night
            }
        }

        // 太阳高度或顶灯变化够大时才重新渲染一次探针：
        // 玻璃 / 顶灯的反射跟着亮暗走，夜里不会再反射白天的天空。
        float probeElev = 999f;
        /// <summary>
        /// Sentinels chosen so the first RefreshReflection call always renders.
        /// </summary>
        float probeLamp = -1f;
        void RefreshReflection(float elev)
        {
            if (!roomProbe) return;
            // Re-renders only after at least a 2° elevation change or a 0.3 lamp-level change
            // since the last render.
            if (Mathf.Abs(elev - probeElev) < 2f && Mathf.Abs(lampLevel - probeLamp) < 0.3f) return;
            probeElev = elev;
            probeLamp = lampLevel;
            roomProbe.RenderProbe();
        }

        // 烘焙的间接光：APV 每套光照场景可以填不同的房间光，
        // 按时间在相邻的两套之间平滑过渡。
        [Header("烘焙的间接光（APV 光照场景）")]
        [Tooltip("按时间在烘焙好的 Morning / Noon / Evening / Night 几套间接光之间平滑过渡")]
        public bool blendBakedGI = true;
        /// <summary>
        /// Scenario pair and factor last sent to the probe volume, used to skip redundant calls.
        /// </summary>
        string giA, giB;
        float giF = -1f;
        /// <summary>
        /// Found lazily by Apply; while present its current destination can replace the daytime
        /// scenarios.
        /// </summary>
        Destinations dest;
        /// <summary>
        /// Picks two baked scenarios and a blend factor for the hour. Times are measured from
        /// dawnStart so the segments ascend. With defaults they are 5.6, 7.8, 12.45, 17.7 and 19.9;
        /// hour 10 gives p = 4.4 inside Morning→Noon (2.2..6.85), so f = SmoothStep of 0.47, about
        /// 0.46. From 19.9 until the next dawn no segment matches, which leaves Night→Night with f
        /// 0.
        /// </summary>
        void BlendBakedGI(float hour)
        {
            if (!blendBakedGI) return;
            var apv = UnityEngine.Rendering.ProbeReferenceVolume.instance;
            var set = apv.isInitialized ? apv.currentBakingSet : null;
            if (set == null) return;

            float dawnStart = sunrise - 0.6f;
            var times = new[] { dawnStart, ScenarioHour("Morning"), ScenarioHour("Noon"), ScenarioHour("Evening"), sunset + 1.2f };
            var names = new[] { "Night", "Morning", "Noon", "Evening", "Night" };
            float p = Mathf.Repeat(hour - dawnStart, 24f);

            var from = "Night"; var to = "Night"; float f = 0;
            for (int i = 0; i < times.Length - 1; i++)
            {
                float a = times[i] - dawnStart, b = times[i + 1] - dawnStart;
                if (p >= a && p < b)
                {
                    from = names[i]; to = names[i + 1];
                    f = Mathf.SmoothStep(0f, 1f, (p - a) / (b - a));
                    break;
                }
            }
            // A nearly finished blend snaps to its target so the pair settles on one scenario.
            if (f > 0.999f) { from = to; f = 0; }

            // 有 NightOff（关灯的夜）时：整段都是夜里就按顶灯亮度在 Night / NightOff 之间混合，
            // 跨黎明 / 黄昏的那段则按灯开没开选其中一套。
            if (System.Linq.Enumerable.Contains(set.lightingScenarios, "NightOff"))
            {
                // Deep night blends by lamp level: lamp fully on gives f 0 (pure Night), fully off
                // gives f 1 (pure NightOff).
                if (from == "Night" && to == "Night")
                {
                    to = "NightOff";
                    f = 1f - lampLevel;
                }
                else
                {
                    var night = lampLevel > 0.5f ? "Night" : "NightOff";
                    if (from == "Night") from = night;
                    if (to == "Night") to = night;
                }
            }

            // 有目的地时：白天的几套换成目的地那一套（如果烘过）。
            if (dest && dest.Current > 0)
            {
                var destScenario = "Dest_" + dest.Id(dest.Current);
                if (System.Linq.Enumerable.Contains(set.lightingScenarios, destScenario))
                {
                    if (from == "Morning" || from == "Noon" || from == "Evening") from = destScenario;
                    if (to == "Morning" || to == "Noon" || to == "Evening") to = destScenario;
                    if (from == to) f = 0;
                }
            }

            // A missing scenario leaves the probe volume on whatever it was already showing.
            if (!System.Linq.Enumerable.Contains(set.lightingScenarios, from) ||
                !System.Linq.Enumerable.Contains(set.lightingScenarios, to)) return;

            // 选中的两套情境没变、差值也几乎没变：什么都不动。
            if (from == giA && to == giB && Mathf.Abs(f - giF) < 0.004f) return;

            // The base scenario is reassigned only when it changes; the blend target and factor
            // are sent every time past the skip check.
            if (apv.lightingScenario != from)
                apv.lightingScenario = from;
            apv.BlendLightingScenario(to, f);
            giA = from; giB = to; giF = f;
        }

        /// <summary>
        /// Runs on every enable, so the service registration and HUD help return after a
        /// disable/enable cycle.
        /// </summary>
        void OnEnable()
        {
            Services.Register<IRoomLights>(this);
            Hud.SetHelp("12 灯", "L：房间灯 开 / 关");
        }

        /// <summary>
        /// Order matters: originals are saved before anything is changed, the lights and materials
        /// are built, and the forced Apply at the end needs all of them to exist.
        /// </summary>
        void Start()
        {
            sun = RenderSettings.sun;
            if (!sun)
            {
                var go = GameObject.Find("Sun");
                if (go) sun = go.GetComponent<Light>();
            }
            if (sun)
            {
                // Saved before Apply first moves the sun; OnDisable restores exactly these four
                // values.
                sunRot0 = sun.transform.rotation; sunInt0 = sun.intensity; sunCol0 = sun.color; sunShadows0 = sun.shadows;
            }

            // 月光：方向光，沿窗户方向射进来
            moon = new GameObject("Moon").AddComponent<Light>();
            moon.transform.SetParent(transform, false);
            moon.type = LightType.Directional;
            moon.color = moonColor;
            moon.intensity = 0;
            moon.shadows = LightShadows.Soft;
            moon.transform.rotation = Quaternion.Euler(moonEuler);

            // 顶上那盏灯
            lamp = new GameObject("CeilingLamp").AddComponent<Light>();
            lamp.transform.SetParent(transform, false);
            lamp.transform.position = lampPosition;
            lamp.type = LightType.Point;
            lamp.color = lampColor;
            lamp.range = lampRange;
            lamp.intensity = 0;
            lamp.shadows = LightShadows.Soft;
            var shadeGo = GameObject.CreatePrimitive(PrimitiveType.Cylinder);
            // The collider is removed so the decorative shade cannot block anything physically.
            Destroy(shadeGo.GetComponent<Collider>());
            shadeGo.name = "CeilingLamp_Shade";
            shadeGo.transform.SetParent(transform, false);
            shadeGo.transform.position = lampPosition + Vector3.up * 0.15f;
            shadeGo.transform.localScale = new Vector3(0.42f, 0.025f, 0.42f);
            shade = shadeGo.GetComponent<Renderer>();
            shade.shadowCastingMode = ShadowCastingMode.Off;
            var sh = Shader.Find("Universal Render Pipeline/Unlit");
            // Falls back to another unlit shader if the render pipeline's unlit shader is not
            // found.
            shadeMat = new Material(sh ? sh : Shader.Find("Unlit/Color")) { name = "CeilingLampShade" };
            shade.sharedMaterial = shadeMat;

            // 补光灯
            var fillList = new List<Light>();
            // Fill lights are captured only once; lights named "Fill_" that appear later are never
            // driven.
            foreach (var l in Object.FindObjectsByType<Light>(FindObjectsSortMode.None))
                if (l.name.StartsWith("Fill_")) fillList.Add(l);
            fills = fillList.ToArray();
            fillBase = new float[fills.Length];
            for (int i = 0; i < fills.Length; i++) fillBase[i] = fills[i].intensity;
            fillColor0 = new Color[fills.Length];
            for (int i = 0; i < fills.Length; i++) fillColor0[i] = fills[i].color;

            // 夜里调色 / 体积光 / 浮尘（场景里建好了；没有就忽略）
            var nv = GameObject.Find("Night Volume"); if (nv) nightVolume = nv.GetComponent<Volume>();
            var vo = GameObject.Find("Volumetric"); if (vo) volumetric = vo.GetComponent<Renderer>();
            var du = GameObject.Find("Dust"); if (du) dust = du.GetComponent<Renderer>();
            fxBlock = new MaterialPropertyBlock();

            // 反射探针：跟着光更新（RefreshReflection 里按高度变化重新渲染）
            var rp = GameObject.Find("RoomReflection"); if (rp) roomProbe = rp.GetComponent<ReflectionProbe>();
            // Read here and restored in OnDisable, since Apply rewrites the global reflection
            // intensity every frame.
            reflection0 = RenderSettings.reflectionIntensity;

            // 天空盒 + 窗外的地
            skyOriginal = RenderSettings.skybox;
            // The skybox is copied before its exposure is changed, so the shared asset is never
            // edited.
            if (skyOriginal) { sky = new Material(skyOriginal) { name = skyOriginal.name + " (昼夜)" }; if (sky.HasProperty("_Exposure")) skyExposure0 = sky.GetFloat("_Exposure"); RenderSettings.skybox = sky; }
            var earthGo = GameObject.Find("Outside");
            var earthT = earthGo ? earthGo.transform.Find("Earth_Placeholder") : null;
            // The earth is only driven if it is active at Start and its material has an emission
            // colour.
            earth = earthT && earthT.gameObject.activeInHierarchy ? earthT.GetComponent<Renderer>() : null;
            if (earth && earth.sharedMaterial && earth.sharedMaterial.HasProperty("_EmissionColor"))
            {
                earthOriginal = earth.sharedMaterial;
                earthMat = new Material(earthOriginal) { name = earthOriginal.name + " (昼夜)" };
                earthGlow0 = earthOriginal.GetColor("_EmissionColor");
                earth.sharedMaterial = earthMat;
            }

            // 灯条：夜里暗一点
            foreach (var r in Object.FindObjectsByType<Renderer>(FindObjectsSortMode.None))
            {
                if (!r.name.StartsWith("LED_") || !r.sharedMaterial || !r.sharedMaterial.HasProperty("_EmissionColor")) continue;
                var mat = r.sharedMaterial;
                float level = LedOffLevel(r.name);
                Color off = LedOffColor(r.name, mat.GetColor("_EmissionColor"));
                // Part of the LED copy key; two renderers on the same material but with different
                // off levels or colours get separate copies.
                var key = mat.GetInstanceID() + "/" + level.ToString("0.000") + "/" + off.ToString();
                if (!ledCopies.TryGetValue(key, out var copy))
                {
                    copy = new Material(mat) { name = mat.name + " (昼夜)" };
                    ledCopies[key] = copy;
                    ledGlow0[copy] = mat.GetColor("_EmissionColor");
                    ledOff[copy] = level;
                    ledOffCol[copy] = off;
                }
                leds.Add(r);
                ledOrig[r] = mat;
                r.sharedMaterial = copy;
            }

            // force makes sure the environment lighting is refreshed once regardless of the GI
            // throttle.
            Apply(true);
        }

        void OnDisable()
        {
            // Seasonal values are reset first so the component's fields return to their inspector
            // values.
            RestoreSeasonalSun();
            Services.Unregister<IRoomLights>(this);
            if (sun) { sun.transform.rotation = sunRot0; sun.intensity = sunInt0; sun.color = sunCol0; sun.shadows = sunShadows0; }
            if (skyOriginal) RenderSettings.skybox = skyOriginal;
            RenderSettings.reflectionIntensity = reflection0;
            if (earth && earthOriginal) earth.sharedMaterial = earthOriginal;
            // Destroyed renderers are skipped; the rest get their source materials back.
            foreach (var kv in ledOrig) if (kv.Key) kv.Key.sharedMaterial = kv.Value;
            if (fills != null) for (int i = 0; i < fills.Length; i++) if (fills[i]) { fills[i].intensity = fillBase[i]; if (fillColor0 != null) fills[i].color = fillColor0[i]; }
            // Apply may have handed RenderSettings.sun to the moon, so the real sun is put back.
            if (sun) RenderSettings.sun = sun;
            if (nightVolume) nightVolume.weight = 0;
        }

        /// <summary>
        /// Next unscaled time at which Apply may search again for the destinations object.
        /// </summary>
        float destLookup = -1f;
        void Update() => Apply(false);

        // 季节：按日历改昼长、正午高度和太阳颜色（每 5 秒查一次）。
        void SeasonalSun()
        {
            if (!Application.isPlaying || Time.unscaledTime < seasonCheck) return;
            seasonCheck = Time.unscaledTime + 5f;
            var calendar = Services.Get<ICalendar>();
            if (calendar == null) return;

            if (float.IsNaN(baseRise))
            {
                // Captured only once after a reset, so later passes never treat a seasonal value
                // as a base.
                baseRise = sunrise;
                baseSet = sunset;
                baseElev = maxElevation;
                baseNoon = sunNoon;
                baseLow = sunLow;
            }

            float year = calendar.SunYear;
            float noon = (baseRise + baseSet) * 0.5f;
            float length = baseSet - baseRise + seasonDayLength * year;
            sunrise = noon - length * 0.5f;
            sunset = noon + length * 0.5f;
            maxElevation = baseElev + seasonElevation * year;

            Color tint;
            // The tint multiplies both base colours; any season not listed uses the default.
            switch (calendar.Season)
            {
                case Season.Autumn: tint = new Color(1f, 0.95f, 0.87f); break;
                case Season.Winter: tint = new Color(0.95f, 0.97f, 1f); break;
                case Season.Summer: tint = new Color(1f, 1f, 0.97f); break;
                default: tint = new Color(1f, 0.97f, 0.97f); break;
            }
            sunNoon = baseNoon * tint;
            sunLow = baseLow * tint;
        }

        void RestoreSeasonalSun()
        {
            // NaN means nothing was captured, so there is nothing to restore; resetting it to NaN
            // again lets the next seasonal pass recapture fresh bases.
            if (float.IsNaN(baseRise)) return;
            sunrise = baseRise;
            sunset = baseSet;
            maxElevation = baseElev;
            sunNoon = baseNoon;
            sunLow = baseLow;
            baseRise = float.NaN;
        }

        /// <summary>
        /// Pushes the current hour onto every driven light and material; with no clock service it
        /// holds noon.
        /// </summary>
        void Apply(bool force)
        {
            SeasonalSun();
            var clock = Services.Get<IDayClock>();
            float hour = clock != null ? clock.Hour : 12f;
            var s = Evaluate(hour);
            float elev = s.elevation;
            float day = s.day;
            SunElevation = elev;

            // While no destinations object exists, the search repeats at most every 2 s.
            if (!dest && Time.unscaledTime > destLookup)
            {
                destLookup = Time.unscaledTime + 2f;
                dest = Object.FindFirstObjectByType<Destinations>();
            }
            // The room light's RGB tints the sun and moon; its alpha scales the sun fully but the
            // moon only halfway, so alpha 0.4 leaves the moon at 0.7.
            var room = dest ? dest.RoomLight : Color.white;
            var tint = new Color(room.r, room.g, room.b, 1f);

            if (sun)
            {
                sun.transform.rotation = s.rotation;
                sun.intensity = s.intensity * room.a;
                sun.color = s.color * tint;
                sun.shadows = sun.intensity > 0.01f ? sunShadows0 : LightShadows.None;
            }
            BlendBakedGI(hour);

            // Moon strength follows the inverse day factor, and it is switched off below 0.005 to
            // skip the cost of an invisible light.
            moon.intensity = moonIntensity * (1f - day) * Mathf.Lerp(1f, room.a, 0.5f);
            moon.color = moonColor * Color.Lerp(Color.white, tint, 0.6f);
            moon.enabled = moon.intensity > 0.005f;
            // The stronger of the sun and moon becomes RenderSettings.sun, so effects tied to the
            // main light follow the moon at night.
            if (sun) RenderSettings.sun = sun.intensity >= moon.intensity ? sun : moon;

            if (nightVolume) nightVolume.weight = (1f - day) * nightGrade;
            // nightVolumetric at full night down to 1 at full day; the dust brightness uses 1.5
            // times this value.
            float fx = Mathf.Lerp(nightVolumetric, 1f, day);
            if (volumetric)
            {
                volumetric.GetPropertyBlock(fxBlock);
                fxBlock.SetFloat("_Intensity", fx);
                volumetric.SetPropertyBlock(fxBlock);
            }
            if (dust)
            {
                dust.GetPropertyBlock(fxBlock);
                fxBlock.SetFloat("_Brightness", 1.5f * fx);
                dust.SetPropertyBlock(fxBlock);
            }
            if (sky && sky.HasProperty("_Exposure"))
                sky.SetFloat("_Exposure", Mathf.Lerp(skyExposure0 * nightSkyExposure, skyExposure0, day));
            RenderSettings.reflectionIntensity = reflection0 * Mathf.Lerp(nightReflection, 1f, day);
            if (earthMat) earthMat.SetColor("_EmissionColor", earthGlow0 * Mathf.Lerp(nightEarthGlow, 1f, day));

            // 白天 / 夜里跨过去时，手动开关作废
            if (IsDark != wasDark)
            {
                wasDark = IsDark;
                playerLamp = null;
            }
            if (GameInput.Pressed("lights.toggle")) ToggleByPlayer();

            bool want = playerLamp ?? lampOverride ?? IsDark;
            // Moves at most one full step per 0.35 s of unscaled time, so the fade still runs when
            // game time is paused or scaled.
            lampLevel = Mathf.MoveTowards(lampLevel, want ? 1f : 0f, Time.unscaledDeltaTime / 0.35f);
            lamp.intensity = lampIntensity * lampLevel;
            lamp.enabled = lampLevel > 0.001f;
            // Off: near-black, lifted by up to 0.3 in daylight. On: warm white, with Lerp blending
            // between them during the fade.
            var shadeColor = Color.Lerp(new Color(0.06f, 0.06f, 0.065f) + Color.white * 0.3f * day, new Color(1f, 0.88f, 0.72f) * 1.1f, lampLevel);
            if (shadeMat.HasProperty("_BaseColor")) shadeMat.SetColor("_BaseColor", shadeColor);
            else shadeMat.color = shadeColor;

            // In daylight the room counts as lit whatever the lamp does, so the off-state looks
            // only appear at night with the lamp off.
            float lit = Mathf.Max(day, lampLevel);
            for (int i = 0; i < fills.Length; i++)
            {
                if (!fills[i]) continue;
                var name = fills[i].name;
                float on = Mathf.Lerp(NightFactor(name), DayFactor(name), day);
                float off = OffAmbient(name) * (1f - day);
                // Full night with the lamp off gives base × OffAmbient; with the lamp on, base ×
                // NightFactor; full day gives base × DayFactor. For example "Fill_UnderBed" at
                // night with the lamp off runs at 1.2 × base in violet.
                fills[i].intensity = fillBase[i] * Mathf.Lerp(off, on, lit);
                float offBlend = (1f - lit) * (1f - day);
                fills[i].color = Color.Lerp(fillColor0[i], OffColor(name, fillColor0[i]), offBlend);
            }

            foreach (var kv in ledGlow0)
            {
                float offBlend = (1f - lit) * (1f - day);
                var c = Color.Lerp(kv.Value, ledOffCol[kv.Key], offBlend);
                // At full night with the lamp off, a "Bed" LED shows its violet off colour at 0.6
                // × nightFillLevel (0.24 with defaults) of its original emission.
                kv.Key.SetColor("_EmissionColor", c * Mathf.Lerp(ledOff[kv.Key], 1f, lit) * Mathf.Lerp(nightFillLevel, 1f, day));
            }

            RefreshReflection(elev);
            // Environment lighting is refreshed only on force, or after more than a 0.4° change
            // once at least 1 s has passed since the last refresh.
            if (force || (Mathf.Abs(elev - giElevation) > 0.4f && Time.unscaledTime - giAt > 1f))
            {
                giElevation = elev;
                giAt = Time.unscaledTime;
                DynamicGI.UpdateEnvironment();
            }

            // The HUD shows the rounded elevation, whether the lamp is past the halfway point, and
            // a marker when the player's toggle is in effect.
            Hud.SetLine("11 光", string.Format("太阳 {0:0}°  {1}{2}", elev, lampLevel > 0.5f ? "开着灯" : "没开灯", playerLamp.HasValue ? "（手动）" : ""));
        }
    }
}
