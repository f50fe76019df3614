/*
 * Builds a stripped copy of the character on request and animates it on its own PlayableGraph,
 * cycling through a fixed dance list or a single idle. Awake records every descendant's local pose
 * by path. Spawn clones the GameObject, removes its logic components with Strip, restores those
 * poses, places the copy at the stand point on the given layer, zeroes face blend shapes and
 * starts the graph. Next and Update crossfade between two mixer slots, and Despawn, also called
 * from OnDisable, destroys the graph and the clone.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;
using UnityEngine.Rendering;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Contracts;
using Game.Core;

namespace Game.Characters
{
    /// <summary>
    /// 替身舞者：镜头转场时用。克隆角色、剥掉游戏逻辑，站到场所点上播待机或跳舞。
    /// 只克隆模型（骨骼 + 蒙皮 + Animator），别把角色的逻辑组件带过去，
    /// 否则替身会去动真人。
    /// </summary>
    public sealed class CoverDancer : MonoBehaviour, ICoverDancer
    {
        [Tooltip("替身站的场所点（房间中间：光照和她平时差不多）")]
        public string standPoint = "Center_Idle";

        private const string Idle = "KA_Idle01_breathing";
        private const float Fade = 0.45f;
        /// <summary>
        /// Entries repeat; step walks the list in order and wraps back to the first after the
        /// tenth.
        /// </summary>
        private static readonly string[] Dance =
        {
            "KA_Idle13_Dance01", "KA_Idle39_CuteArmUp", "KA_Idle13_Dance01",
            "KA_Idle81_Sing_NoMicrophone_Loop1", "KA_Idle13_Dance01",
            "KA_Idle16_WaveHands", "KA_Idle41_CuteShyPose", "KA_Idle13_Dance01",
            "KA_Idle65_ThumbsUp", "KA_Idle43_HandOnHip",
        };

        /// <summary>
        /// dbl is the clone; holder is its parent, kept inactive while the clone is being set up.
        /// </summary>
        private GameObject dbl, holder;
        private Animator anim;
        private CharacterFace face;
        private PlayableGraph graph;
        private AnimationMixerPlayable mixer;
        /// <summary>
        /// Two mixer inputs: active marks the one playing, and each new clip goes into the other.
        /// </summary>
        private readonly AnimationClipPlayable[] slot = new AnimationClipPlayable[2];
        /// <summary>
        /// step starts at -1, so the first dance played is index 0.
        /// </summary>
        private int active, step = -1;
        private float fade = 1f, nextAt;
        private bool dancing;
        private MotionPlayer player;

        public Transform Root => dbl ? dbl.transform : null;
        public Transform Head { get; private set; }

        /// <summary>跳舞中 / 只站着待机；切换时立刻换下一段动作。</summary>
        public bool Dancing
        {
            get => dancing;
            // The switch happens immediately only when a clone exists; otherwise the flag just
            // waits for the next Spawn.
            set { if (dancing == value) return; dancing = value; if (dbl) Next(); }
        }

        /// <summary>
        /// Keyed by path such as "/Hips/Spine"; the first pose seen for a path wins, so siblings
        /// with the same name all get that first pose back.
        /// </summary>
        private readonly Dictionary<string, (Vector3 p, Quaternion r, Vector3 s)> rest
            = new Dictionary<string, (Vector3, Quaternion, Vector3)>();

        /// <summary>
        /// Taken once, when the component wakes, so the clone returns to the pose the bones had
        /// then rather than the current animated pose.
        /// </summary>
        private void Awake() => Snap(transform, "");

        /// <summary>
        /// 骨骼快照：路径 → 相对父级位姿。克隆剥掉组件后用它把骨骼复原。
        /// </summary>
        private void Snap(Transform t, string path)
        {
            foreach (Transform c in t)
            {
                string p = path + "/" + c.name;
                if (!rest.ContainsKey(p)) rest[p] = (c.localPosition, c.localRotation, c.localScale);
                Snap(c, p);
            }
        }

        private void Restore(Transform t, string path)
        {
            foreach (Transform c in t)
            {
                string p = path + "/" + c.name;
                if (rest.TryGetValue(p, out var r))
                {
                    c.localPosition = r.p; c.localRotation = r.r; c.localScale = r.s;
                }
                Restore(c, p);
            }
        }

        private void OnEnable() => Services.Register<ICoverDancer>(this);
        private void OnDisable() { Services.Unregister<ICoverDancer>(this); Despawn(); }

        /// <summary>生成替身，放到指定渲染层；返回根节点。</summary>
        public Transform Spawn(int layer)
        {
            // Despawn first, so only one clone exists at a time.
            Despawn();
            player = GetComponent<MotionPlayer>();
            // 手上的道具先关掉，免得被一起克隆；克隆完马上恢复。
            var held = new List<GameObject>();
            var socket = GetComponent<Game.Characters.Props.PropSocket>();
            if (socket) foreach (var t in socket.HeldTransforms)
                    if (t && t.gameObject.activeSelf) { t.gameObject.SetActive(false); held.Add(t.gameObject); }
            holder = new GameObject("[CoverDancer]");
            // Instantiating under an inactive parent keeps the clone's components from waking
            // before Strip removes them.
            holder.SetActive(false);
            dbl = Instantiate(gameObject, holder.transform); // 克隆含骨骼层级 + 蒙皮 + Animator
            foreach (var t in held) t.SetActive(true);
            dbl.name = "CoverDancer";
            Strip(dbl);
            // Runs after Strip, so no leftover component touches the bones afterwards.
            Restore(dbl.transform, ""); // 骨骼回到快照位姿
            var src = transform;
            // holder is a fresh unscaled object, so the clone's local scale equals the character's
            // world scale.
            dbl.transform.localScale = src.lossyScale;
            InteractionPoint at = InteractionPoint.Find(standPoint);
            Vector3 pos = at ? new Vector3(at.Position.x, src.position.y, at.Position.z) : src.position;
            float yaw = at ? at.Yaw : src.eulerAngles.y;
            dbl.transform.SetPositionAndRotation(pos, Quaternion.Euler(0, yaw, 0)); // 高度与本人一致
            foreach (var t in dbl.GetComponentsInChildren<Transform>(true)) t.gameObject.layer = layer;
            foreach (var r in dbl.GetComponentsInChildren<Renderer>(true))
            {
                // Renderers start with forced rendering off while still casting shadows.
                r.forceRenderingOff = true; r.shadowCastingMode = ShadowCastingMode.On;
            }
            anim = dbl.GetComponent<Animator>();
            // No root motion, so the clone stays on its stand spot.
            anim.applyRootMotion = false;
            // Animates even while its renderers are forced off.
            anim.cullingMode = AnimatorCullingMode.AlwaysAnimate;
            Head = anim.isHuman ? anim.GetBoneTransform(HumanBodyBones.Head) : null;
            // The clone is activated only after stripping, posing and layering are done.
            holder.SetActive(true);
            face = dbl.AddComponent<CharacterFace>();
            if (face.face)
            {
                // 清掉克隆脸上的眨眼 / 视线 / 口型和各表情的混合形状权重。
                HashSet<string> names = new HashSet<string>
                {
                    "blink", "LookLeft", "LookRight", "LookUp", "LookDown", "kuchi_A", "kuchi_O", "kuchi_I",
                };
                foreach (var ex in face.expressions)
                    foreach (var sh in ex.shapes) names.Add(sh.name);
                var sm = face.face.sharedMesh;
                // Merges the fixed eye and mouth names with every expression's shapes; names
                // missing from the mesh return -1 and are skipped.
                foreach (string n in names)
                {
                    int i = sm.GetBlendShapeIndex(n);
                    if (i >= 0) face.face.SetBlendShapeWeight(i, 0);
                }
            }
            graph = PlayableGraph.Create("CoverDancer");
            // Runs on scaled game time, the same clock Update uses for fading.
            graph.SetTimeUpdateMode(DirectorUpdateMode.GameTime);
            mixer = AnimationMixerPlayable.Create(graph, 2);
            AnimationPlayableOutput.Create(graph, "out", anim).SetSourcePlayable(mixer);
            graph.Play();
            // With active 0, Next(true) puts the first clip into slot 1 at full weight.
            step = -1; active = 0; fade = 1f;
            Next(true);
            return dbl.transform;
        }

        public void Despawn()
        {
            if (graph.IsValid()) graph.Destroy();
            // Reset after the graph is destroyed so IsValid reports false for both slots.
            slot[0] = slot[1] = default;
            if (holder) Destroy(holder);
            holder = null; dbl = null; anim = null; face = null; Head = null;
        }

        /// <summary>
        /// 剥掉克隆上的游戏逻辑：只留 Transform / Animator / Renderer / MeshFilter，
        /// 以及被别的组件用 [RequireComponent] 强求的组件。
        /// </summary>
        private static void Strip(GameObject root)
        {
            // 先删道具节点（名字以 Prop_ 开头）
            foreach (Transform t in root.GetComponentsInChildren<Transform>(true))
                if (t && t != root.transform && t.name.StartsWith("Prop_")) DestroyImmediate(t.gameObject);
            // Strip works in passes, at most 8, removing every component no other component
            // requires and stopping once a pass removes nothing; if A requires B, B survives the
            // first pass, A goes, and B goes in the next pass.
            var all = new List<Component>(root.GetComponentsInChildren<Component>(true));
            for (int guard = 0; guard < 8 && all.Count > 0; ++guard)
            {
                bool any = false;
                for (int i = all.Count - 1; i >= 0; --i)
                {
                    Component c = all[i];
                    // A false test also drops components already destroyed with a removed Prop_
                    // node.
                    if (!c || c is Transform || c is Animator || c is Renderer || c is MeshFilter)
                    { all.RemoveAt(i); continue; }
                    // Skipped for this pass and tried again in the next.
                    if (Required(c)) continue; // 被别的构件强求着：最后才能拆
                    DestroyImmediate(c);
                    all.RemoveAt(i);
                    any = true;
                }
                if (!any) break;
            }
        }

        /// <summary>有没有活着的构件用 [RequireComponent] 强求它。</summary>
        private static bool Required(Component c)
        {
            var type = c.GetType();
            // Checks only components on the same GameObject, where RequireComponent takes effect.
            foreach (var o in c.GetComponents<Component>())
            {
                if (!o || ReferenceEquals(o, c) || o is Transform) continue;
                foreach (RequireComponent r in o.GetType()
                    .GetCustomAttributes(typeof(RequireComponent), inherit: true))
                    if (Is(r.m_Type0, type) || Is(r.m_Type1, type) || Is(r.m_Type2, type)) return true;
            }
            return false;
        }

        private static bool Is(System.Type req, System.Type t)
            => req != null && req.IsAssignableFrom(t);

        private void Update()
        {
            // Does nothing until Spawn has built the clone and graph.
            if (!dbl || !graph.IsValid()) return;
            if (fade < 1f)
            {
                // fade rises from 0 to 1 over 0.45 s and is eased by SmoothStep; after 0.225 s
                // both inputs weigh 0.5.
                fade = Mathf.Min(1f, fade + Time.deltaTime / Fade);
                float w = Mathf.SmoothStep(0f, 1f, fade);
                mixer.SetInputWeight(active, w);
                mixer.SetInputWeight(1 - active, 1f - w);
            }
            // Time.time drives both the clip schedule and the face switch below.
            if (Time.time >= nextAt) Next();
            // 跳舞时每 9 秒里有 2.5 秒换成 happy，其余 smile
            if (face) face.Show(dancing && Time.time % 9f > 6.5f ? "happy" : "smile", 0.1f);
        }

        private void Next(bool instant = false)
        {
            string clip;
            // Outside dancing the same idle clip restarts each time.
            if (dancing) { step = (step + 1) % Dance.Length; clip = Dance[step]; }
            else clip = Idle;
            MotionEntry e = player ? player.Find(clip) : null;
            // The current clip keeps playing; the lookup is retried in 5 s.
            if (e == null || !e.clip) { nextAt = Time.time + 5f; return; } // 没这条动作：5 秒后再试
            int n = 1 - active;
            // The inactive slot is reused, so its old playable is disconnected and destroyed
            // first.
            if (slot[n].IsValid()) { graph.Disconnect(mixer, n); slot[n].Destroy(); }
            var c = AnimationClipPlayable.Create(graph, e.clip);
            c.SetApplyFootIK(true);
            slot[n] = c;
            graph.Connect(c, 0, mixer, n);
            active = n; fade = instant ? 1f : 0f;
            // Instant gives the new clip full weight; otherwise it starts at 0 and Update fades it
            // in.
            mixer.SetInputWeight(n, instant ? 1f : 0f);
            mixer.SetInputWeight(1 - n, instant ? 0f : 1f);
            // The next change starts Fade before the clip ends: a 4 s clip switches after 3.55 s,
            // and never sooner than 1 s.
            nextAt = Time.time + Mathf.Max(1f, e.clip.length - Fade);
        }
    }
}
