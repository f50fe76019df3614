/*
 * Draws occasional meteors outside the window from a fixed pool of six line renderers. Update asks
 * Every for the mean number of seconds between meteors. That value is -1 when the room lights are
 * not dark, during a warp, or away from the earth stop; otherwise it depends on whether the
 * calendar reports a shower peak or a night near one. Spawn fills a free slot with a start point,
 * velocity and lifetime, and Update then moves each active head, grows its trail and fades it out.
 */
using Game.Contracts;
using Game.Core;
using UnityEngine;

namespace Game.World
{
    /// <summary>
    /// 流星：夜里偶见一条光迹（流星雨极大那晚更频繁）。流星在离窗 120–260 米的天幕里
    /// 出现，每条只亮不到一秒就散掉；只在地球这一站、不在跃迁时出现。
    /// </summary>
    public sealed class MeteorShowers : MonoBehaviour
    {
        [Tooltip("流星雨极大那晚，平均几秒一颗")] public float peakEvery = 9f;
        [Tooltip("前后一天，平均几秒一颗")] public float nearEvery = 25f;
        [Tooltip("平常的夜里，平均几秒一颗")] public float sporadicEvery = 240f;
        [Tooltip("窗户中心（房间坐标）")] public Vector3 window = new Vector3(0f, 1.33f, 2.6f);
        [Tooltip("离窗多远（场景里地球缩小了 1000 倍：100 km 高的流星层在窗下约 300 m）")]
        public Vector2 distance = new Vector2(120f, 260f);

        /// <summary>
        /// At most six meteors show at once; if every slot is busy, Spawn does nothing.
        /// </summary>
        const int Pool = 6;
        LineRenderer[] lines;
        float[] born, life;
        Vector3[] from, vel;
        /// <summary>
        /// Starting at -1 means the first Update only schedules the first meteor and does not spawn
        /// one.
        /// </summary>
        float nextAt = -1f;
        Material mat;

        void Start()
        {
            // 流星用顶点色的不受光材质
            mat = new Material(Shader.Find("Sprites/Default")) { name = "Meteor" };
            lines = new LineRenderer[Pool];
            born = new float[Pool]; life = new float[Pool];
            from = new Vector3[Pool]; vel = new Vector3[Pool];
            for (int i = 0; i < Pool; i++)
            {
                var go = new GameObject("Meteor" + i);
                go.transform.SetParent(transform, false);
                var lr = go.AddComponent<LineRenderer>();
                lr.sharedMaterial = mat;
                lr.positionCount = 2; lr.useWorldSpace = true;
                lr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
                lr.receiveShadows = false;
                // The line is 0 wide at the tail and full width at 80% of its length.
                lr.widthCurve = new AnimationCurve(new Keyframe(0f, 0f), new Keyframe(0.8f, 1f), new Keyframe(1f, 0.6f));
                lr.enabled = false;
                lines[i] = lr;
                // A negative life marks a free slot.
                life[i] = -1f;
            }
        }
        void OnDestroy() { if (mat) Destroy(mat); }

        // 平均几秒一颗；白天、跃迁中或不在地球这一站时返回 -1（不出流星）
        float Every()
        {
            ICalendar cal = Services.Get<ICalendar>();
            IRoomLights lights = Services.Get<IRoomLights>();
            IDestinations dest = Services.Get<IDestinations>();
            // A missing lights service counts as daytime.
            if (lights == null || !lights.IsDark) return -1f;
            // With no destinations service, the meteors are still allowed.
            if (dest != null && (dest.Warping || (dest.Count > 0 && dest.Id(dest.Current) != "earth"))) return -1f;
            // Without a calendar, every night uses the sporadic rate.
            if (cal == null) return sporadicEvery;
            string sh = cal.MeteorShower(out bool peak);
            return !string.IsNullOrEmpty(sh) ? (peak ? peakEvery : nearEvery) : sporadicEvery;
        }

        void Update()
        {
            float now = Time.time;
            if (now >= nextAt)
            {
                float every = Every();
                if (every > 0f && nextAt >= 0f) Spawn();
                // The wait follows an exponential distribution, -ln(U) × every, with a mean of
                // every seconds. For example, every = 9 and U = 0.5 gives about 6.2 s. With no
                // meteors allowed, the check runs again in 20 s.
                nextAt = now + (every > 0f ? -Mathf.Log(Mathf.Max(0.001f, Random.value)) * every : 20f);   // 泊松过程：等待分布
            }
            for (int i = 0; i < Pool; i++)
            {
                if (life[i] < 0f) continue;
                // k runs from 0 at birth to 1 at the end of the meteor's life.
                float k = (now - born[i]) / life[i];
                if (k >= 1f) { life[i] = -1f; lines[i].enabled = false; continue; }
                Vector3 head = from[i] + vel[i] * (now - born[i]);
                // By k = 1/3 the trail has grown to half the distance covered in a second, and it
                // stays that long afterwards.
                float tail = Mathf.Min(1f, k * 3f) * vel[i].magnitude * 0.5f;
                Vector3 tip = head - vel[i].normalized * tail;
                lines[i].SetPosition(0, tip);       // 线起点 = 尾部亮度 0，终点 = 头部
                lines[i].SetPosition(1, head);
                // The fade is 0 at both ends of the life and 1 at k = 0.5.
                float fade = Mathf.Sin(Mathf.PI * Mathf.Clamp01(k));        // 出现 → 最亮 → 熄灭
                Color c = lines[i].startColor; c.a = 0f; lines[i].startColor = c;
                c = lines[i].endColor; c.a = fade; lines[i].endColor = c;
            }
        }

        void Spawn()
        {
            // This takes the first free slot.
            int slot = System.Array.FindIndex(life, x => x < 0f);
            if (slot < 0) return;
            // 方向：仰角 12–40°，方位 ±35°
            float az = Random.Range(-35f, 35f);
            // The start direction is the forward axis tilted 12–40° about X and turned ±35° about
            // Y, measured from the window centre.
            Vector3 dir = Quaternion.Euler(Random.Range(12f, 40f), az, 0f) * Vector3.forward;
            float d = Random.Range(distance.x, distance.y);
            from[slot] = window + dir * d;
            // 运动方向：水平随机，略向下
            float a = Random.Range(0f, 360f);
            Vector3 axis = new Vector3(Mathf.Cos(a * Mathf.Deg2Rad), -0.15f, Mathf.Sin(a * Mathf.Deg2Rad)).normalized;
            // Speed is proportional to distance, so the angular speed stays at about 0.12–0.25
            // rad/s whether the meteor is near or far.
            float speed = d * Random.Range(0.12f, 0.25f);       // 角速度相近（~7–14°/s）
            vel[slot] = axis * speed;
            born[slot] = Time.time;
            life[slot] = Random.Range(0.4f, 1f);
            var lr = lines[slot];
            // Width also grows with distance, so the apparent thickness stays about the same.
            lr.widthMultiplier = d * 0.0045f * Random.Range(0.7f, 1.3f);       // 视角大致固定
            Color warm = Random.value < 0.25f ? new Color(0.75f, 1f, 0.8f) : new Color(1f, 0.97f, 0.9f);   // 少数绿
            lr.startColor = new Color(warm.r, warm.g, warm.b, 0f);
            lr.endColor = new Color(warm.r, warm.g, warm.b, 1f);
            lr.SetPosition(0, from[slot]); lr.SetPosition(1, from[slot]);
            lr.enabled = true;
        }

        // 运行时自检
        public void DebugSpawn() { if (lines != null) Spawn(); }
    }
}
