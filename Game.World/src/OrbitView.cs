/*
 * Feeds the earth-orbit scenery's shaders every frame, in edit mode as well as play mode: the sun
 * direction (with its visibility in w), the sun colour and the planet position, all as globals.
 * The elevation comes from the room lights service while playing, otherwise from editorElevation,
 * and otherwise from the scene's sun. Two cloud layers sweep across their range half a period
 * apart, so one is fully visible while the other fades at the end of its sweep.
 */
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 窗外的地球轨道景色：把太阳方向、太阳颜色和星球位置写进着色器的全局参数；
    /// 天幕球跟着相机；两层云绕一根轴来回摆动，转到两端时淡出。
    /// </summary>
    [ExecuteAlways]
    public sealed class OrbitView : MonoBehaviour
    {
        static readonly int SunDirId = Shader.PropertyToID("_GameSunDir");
        static readonly int SunColorId = Shader.PropertyToID("_GameSunColor");
        static readonly int PlanetId = Shader.PropertyToID("_GamePlanet");
        static readonly int FadeId = Shader.PropertyToID("_Fade");

        public Transform planet;                                 // 星球的 Transform
        public Renderer stars;                                   // 天幕球：跟着相机

        [Tooltip("云层绕这个轴（星球本地）来回漂移")] public Vector3 cloudAxis = new Vector3(0.6f, 0f, 0.8f);
        [Tooltip("云漂移的速度（度 / 秒，按游戏时间流速加快，最多 20 倍）")]
        public float cloudDegPerSec = 0.012f;                     // 微妙但可测
        [Tooltip("每层云最多转过的角度（纹理边上留了余量）")] public float cloudSwing = 9f;
        public Transform cloudsA, cloudsB;                       // 两层云
        MaterialPropertyBlock mpb;
        float clock;

        [Header("太阳")]
        [Tooltip("太阳落山后，给窗外地球用的高度角放大多少倍（转到地球背后）")]
        public float nightDrop = 4f;
        public Color sunHigh = new Color(1f, 0.97f, 0.93f);
        public Color sunLow = new Color(1f, 0.66f, 0.5f);
        [Tooltip("编辑模式下用的太阳高度（没有昼夜系统时）；NaN = 跟着场景里的太阳")]
        public float editorElevation = float.NaN;                 // 编辑模式下用的（没有昼夜系统）
        public Vector3 SunDirection { get; private set; }         // 供其他脚本读

        void Update()
        {
            // 太阳方向：默认取场景里的太阳，有昼夜系统时用它的高度角
            Light sun = RenderSettings.sun;
            // These defaults are used when the scene has no sun light.
            float elev = 30f; float yaw = 180f;
            if (sun)
            {
                Vector3 e = sun.transform.eulerAngles;
                // Maps Euler x from 0..360 to ±180; for example, 350 becomes -10.
                elev = e.x > 180f ? e.x - 360f : e.x;
                yaw = e.y;
            }
            // Services are queried only in play mode.
            IRoomLights rl = Application.isPlaying ? Services.Get<IRoomLights>() : null;
            if (rl != null) elev = rl.SunElevation;
            else if (!float.IsNaN(editorElevation)) elev = editorElevation;
            // 太阳落山后高度角放大，转到地球背后
            Vector3 dir = -(Quaternion.Euler(elev >= 0f ? elev : elev * nightDrop, yaw, 0) * Vector3.forward);
            SunDirection = dir;
            // 太阳可见度与地表亮度
            float visible = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(-3f, 1f, elev));   // -3..1度 渐入/渐出
            // The colour blends from sunLow at 0° elevation to sunHigh at 20°.
            float day = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0f, 20f, elev));      // 地表亮度的
            Shader.SetGlobalVector(SunDirId, new Vector4(dir.x, dir.y, dir.z, visible));
            Shader.SetGlobalColor(SunColorId, Color.Lerp(sunLow, sunHigh, day));
            if (planet) Shader.SetGlobalVector(PlanetId, new Vector4(planet.position.x, planet.position.y, planet.position.z, 0f));   // 星球位置

            // 云层：按游戏时间流速累计时钟
            if (Application.isPlaying)
            {
                IDayClock dc = Services.Get<IDayClock>();
                // With no day clock, the clouds drift at real-time speed.
                float sc = dc != null ? Mathf.Clamp(dc.Scale, 0f, 20f) : 1f;
                clock += Time.deltaTime * sc;      // 累计世界时间
            }
            // In edit mode the clock does not advance, so the clouds hold their pose.
            PoseClouds(clock);
        }

        void LateUpdate()
        {
            Camera cam = Camera.main;
            // This runs in LateUpdate, after the camera has moved for the frame.
            if (stars && cam) stars.transform.position = cam.transform.position;   // 天幕球跟着相机
        }

        void PoseClouds(float t)
        {
            if (!cloudsA || !cloudsB) return;
            // One period sweeps a layer from -cloudSwing to +cloudSwing; with the defaults that is
            // 2 × 9 / 0.012 = 1500 s of world time.
            float period = 2f * cloudSwing / Mathf.Max(0.00001f, cloudDegPerSec);
            // The offset of 0.5 places layer A at the neutral position when the clock is 0.
            float phase = Mathf.Repeat(t / period + 0.5f, 1f);
            SetLayer(cloudsA, phase);
            SetLayer(cloudsB, Mathf.Repeat(phase + 0.5f, 1f));
        }

        // 云层来回往复（绕圈会跳变），转到两端时淡出。
        // phase 在 0..1：0.5 = 中立位；两层相位相差 0.5 → 一层到端点时另一层正在中立位。
        void SetLayer(Transform layer, float phase)
        {
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // For example, phase 0.25 with a swing of 9 gives -4.5°.
            float angle = (phase - 0.5f) * 2f * cloudSwing;
            layer.localRotation = Quaternion.AngleAxis(angle, cloudAxis.normalized);
            // Weight is 0 at phase 0 and 1, where the angle jumps back at the wrap, so the jump is
            // never seen. Phase 0.25 gives w = 0.5, and smoothstep leaves that at 0.5.
            float w = 1f - Mathf.Abs(2f * phase - 1f);                  // 1 在中立位，0 在极端
            w = w * w * (3f - 2f * w);                                   // 平滑淡出
            foreach (var r in layer.GetComponentsInChildren<Renderer>(true))
            {
                r.enabled = w > 0.002f;                                  // 极端位干脆关掉绘制
                r.GetPropertyBlock(mpb);
                mpb.SetFloat(FadeId, w);
                r.SetPropertyBlock(mpb);
            }
        }
    }
}
