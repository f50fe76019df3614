/*
 * Replaces the body SkinnedMeshRenderer's mesh in Awake with a refined copy. Triangles on the
 * legs, feet and toes, plus a band around the thigh, are split and smoothed with Loop rules. Build
 * copies positions, normals, tangents, UVs, bone weights and the last frame of every blend shape
 * into a Geo, tags each triangle with how many splits it still needs, and calls Level up to four
 * times. AddShapes then writes the copied shapes and the generated foot_reshape, toes_squeeze and
 * extra shapes. Build keeps geo, geoBones and geoAnim so RebuildFootShape can regenerate the
 * shapes later. Start measures how far to lower the armature, and LateUpdate scales that drop and
 * the foot_reshape weight down as the kisekae_Foot weight rises.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;
using UnityEngine.Rendering;

namespace Game.Characters.Body
{
    /// <summary>
    /// 细分身体网格的腿部：大腿 / 膝盖 / 小腿、脚、脚趾各按自己的级别细分，袜口那一圈再多细分几级；新顶点按 Loop 规则混合，旧顶点跟着平滑。
    /// 细分前的形态键（每个取最后一帧）随顶点一起插值，抄到新网格上。
    /// 另外生成两个形态键：foot_reshape（改脚型，穿鞋时 kisekae_Foot 收脚就跟着关掉）和 toes_squeeze（脚趾左右收拢），还可以加永久形态键。
    /// 光脚贴地：光脚 / 只穿丝袜时把骨架往下放，放低量可以直接设，也可以开局按鞋底量出来。
    /// </summary>
    [DefaultExecutionOrder(-400)]   // 比其他脚本先换网格
    public sealed class LegDensify : MonoBehaviour
    {
        /// <summary>脚型形态键的名字</summary>
        public const string ReshapeName = "foot_reshape (generated)";

        /// <summary>脚趾收拢形态键的名字</summary>
        public const string SqueezeName = "toes_squeeze (generated)";

        // —— 细分参数 ——
        [Tooltip("身体网格（SkinnedMeshRenderer）的名字")]
        public string meshName = "body_2";
        /// <summary>
        /// A vertex tag becomes the triangle's count of remaining splits. Build runs at most four
        /// Level passes, so a band tag of legLevels + detailBandLevels above four is only partly
        /// applied.
        /// </summary>
        [Tooltip("大腿、膝盖、小腿细分几级（每级边长减半）"), Range(0, 3)]
        public int legLevels = 2;
        [Tooltip("脚（不含脚趾）细分几级"), Range(0, 3)]
        public int footLevels = 1;
        [Tooltip("脚趾细分几级（本来就较密；特写时一级就看不出棱角）"), Range(0, 2)]
        public int toeLevels = 1;
        /// <summary>
        /// Added on top of legLevels for thigh vertices inside the band. When this is zero, no band
        /// entries are built at all.
        /// </summary>
        [Tooltip("袜口那一圈额外多细分几级（勒痕处更密）"), Range(0, 2)]
        public int detailBandLevels = 1;
        /// <summary>
        /// Given in world meters. Build converts it to mesh units by the ratio of the world
        /// lower-leg length to its bind-pose length.
        /// </summary>
        [Tooltip("袜口在膝盖上方多高（米，和 StockingMesh 的一致）")]
        public float detailBandAboveKnee = 0.15f;
        [Tooltip("额外细分的范围：袜口上下各多少米")]
        public float detailBandHalfWidth = 0.045f;
        /// <summary>
        /// Compared against the summed weight a vertex puts on the thigh, foot or toe bone group. A
        /// vertex that reaches it only with all three groups added together gets the smallest of
        /// the three levels.
        /// </summary>
        [Tooltip("顶点跟着腿 / 脚骨骼的权重 ≥ 这个值才算在区域里"), Range(0.1f, 1f)]
        public float regionWeight = 0.5f;

        // —— 脚型（作为运行时生成的形态键 foot_reshape）——
        [Header("脚型（光脚 / 穿丝袜时）")]
        [Tooltip("改脚型：作为一个运行时生成的形态键 foot_reshape，穿鞋时（kisekae_Foot 收脚）自动关掉")]
        public bool reshapeFoot = true;
        /// <summary>
        /// LateUpdate multiplies this by 100 and by the shoe factor to get the foot_reshape weight.
        /// MeasureDrop uses it alone.
        /// </summary>
        [Tooltip("改脚型的强度（0 = 原来的脚，1 = 完全按下面的参数）"), Range(0f, 1f)]
        public float footShape = 1f;
        /// <summary>
        /// Example: with 0.82 and the forefoot break at the foot's far end, every point past the
        /// break moves back by 18% of that length. The tip ends at 82% of its old distance.
        /// </summary>
        [Tooltip("脚踝到脚尖的距离缩到多少（只压前脚掌，脚趾整体往回挪）"), Range(0.7f, 1.1f)]
        public float forefoot = 0.82f;
        /// <summary>
        /// Only vertices behind the ankle move. Their distance behind it grows by (heel - 1), fully
        /// at the sole and fading to none at ankle height.
        /// </summary>
        [Tooltip("脚跟往后伸长多少倍（脚底那一块，往上到脚踝逐渐不变）"), Range(1f, 2f)]
        public float heel = 1.45f;
        [Tooltip("前脚掌左右加宽多少倍"), Range(0.9f, 1.2f)]
        public float widen = 1.06f;
        [Tooltip("足弓（内侧脚底中段）抬高多少（占脚长的比例）"), Range(0f, 0.06f)]
        public float arch = 0.03f;

        // —— 光脚时贴地 ——
        [Header("光脚时贴地")]
        [Tooltip("光脚 / 只穿丝袜时整个人放低多少（米）。< 0 = 游戏开始时自动量：光脚脚底比鞋底高多少")]
        public float barefootDrop = -1f;

        /// <summary>实际使用的放低量（运行时量出来的）</summary>
        public float BarefootDrop { get; private set; }

        /// <summary>细分之前的网格</summary>
        public Mesh Original { get; private set; }

        /// <summary>细分之后的网格（带抄过来的形态键和生成的脚型 / 脚趾收拢形态键）</summary>
        public Mesh Dense { get; private set; }

        /// <summary>身体网格的 Renderer</summary>
        public SkinnedMeshRenderer Renderer { get; private set; }

        /// <summary>
        /// Stays -1 when Dense was not built or reshapeFoot is off. LateUpdate then leaves the
        /// weight alone.
        /// </summary>
        int shapeIdx = -1;   // foot_reshape 的形态键序号

        // 永久形态键：名字 → 细分后网格上逐顶点的 deltas
        readonly Dictionary<string, Vector3[]> extraShapes = new Dictionary<string, Vector3[]>();

        /// <summary>穿丝袜时脚趾左右收拢到多少（1 = 不收）</summary>
        [Tooltip("穿丝袜时脚趾左右收拢到多少（1 = 不收）"), Range(0.6f, 1f)]
        public float toeSqueeze = 0.78f;

        /// <summary>加一个永久形态键（deltas 的长度要等于细分后网格的顶点数），随后重建形态键</summary>
        public void SetExtraShape(string name, Vector3[] deltas)
        {
            // Returns without a message when there is no dense mesh or the length does not match.
            // A shape already stored under the same name is replaced.
            if (!Dense || deltas == null || deltas.Length != Dense.vertexCount) return;
            extraShapes[name] = deltas;
            // Rebuilds every blend shape on Dense and restores the renderer weights by index.
            RebuildFootShape();
        }

        void Awake()
        {
            // Uses the Animator on this object, or else the first one found among the children.
            // The humanoid bone lookups below depend on it.
            Animator anim = GetComponent<Animator>() ? GetComponent<Animator>() : GetComponentInChildren<Animator>();
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == meshName) { Renderer = r; break; }
            // The mesh must be CPU-readable because Build reads vertices, weights and blend-shape
            // deltas directly.
            if (!anim || !Renderer || !Renderer.sharedMesh || !Renderer.sharedMesh.isReadable) return;
            // toeLevels alone does not trigger the swap. At least one of legLevels or footLevels
            // must be positive.
            if (legLevels <= 0 && footLevels <= 0) return;

            Original = Renderer.sharedMesh;
            float t0 = Time.realtimeSinceStartup;
            // Build returns null when the normal or UV count differs from the vertex count. In
            // that case the original mesh stays on the renderer.
            Dense = Build(Original, Renderer.bones, anim);
            if (!Dense) return;

            // 细分之前已有的形态键权重抄过去（序号不变，新加的形态键排在后面）
            var w = new float[Original.blendShapeCount];
            for (int i = 0; i < w.Length; i++) w[i] = Renderer.GetBlendShapeWeight(i);
            Renderer.sharedMesh = Dense;
            for (int i = 0; i < w.Length; i++) Renderer.SetBlendShapeWeight(i, w[i]);
            // Generated shapes come after the copied ones, so this index is looked up by name.
            shapeIdx = Dense.GetBlendShapeIndex(ReshapeName);

            Debug.Log($"[LegDensify] {Original.vertexCount} → {Dense.vertexCount} 顶点，{Original.triangles.Length / 3} → {Dense.triangles.Length / 3} 三角形，{(Time.realtimeSinceStartup - t0) * 1000:F0} ms");
        }

        void OnDestroy()
        {
            // Only Dense was created by this component. Original belongs to the asset and is left
            // alone.
            if (Dense) Destroy(Dense);
        }

        void Start()
        {
            if (!Renderer) return;
            // 量骨架放低多少（光脚贴地）
            var anim = GetComponent<Animator>() ? GetComponent<Animator>() : GetComponentInChildren<Animator>();
            // The armature is taken as the parent of Hips, unless that parent is the Animator's
            // own transform. Its rest position is captured once here, and LateUpdate always
            // offsets from it.
            Transform hip = anim ? anim.GetBoneTransform(HumanBodyBones.Hips) : null;
            if (hip && hip.parent && hip.parent != anim.transform)
            {
                armature = hip.parent;
                armatureRest = armature.localPosition;
            }
            // The measured drop, if any, is capped at 6 cm inside MeasureDrop.
            BarefootDrop = barefootDrop >= 0 ? barefootDrop : MeasureDrop();
            Debug.Log($"[LegDensify] 光脚时放低 {BarefootDrop * 100:F1} cm");
        }

        void LateUpdate()
        {
            if (!Renderer) return;
            // 穿鞋时脚已经被 kisekae_Foot 收起来，脚型就跟着关掉
            int footIdx = Renderer.sharedMesh ? Renderer.sharedMesh.GetBlendShapeIndex("kisekae_Foot") : -1;
            float kiss = footIdx >= 0 ? Renderer.GetBlendShapeWeight(footIdx) : 100f;
            // Example: a kisekae_Foot weight of 25 gives mul 0.75, a foot_reshape weight of 75
            // when footShape is 1, and 75% of BarefootDrop.
            float mul = Mathf.Clamp01(1f - kiss / 100f);   // 完全穿鞋 → 0
            // Skipped if something else has put a different mesh on the renderer since Awake.
            if (shapeIdx >= 0 && Renderer.sharedMesh == Dense)
                Renderer.SetBlendShapeWeight(shapeIdx, footShape * mul * 100f);
            // 光脚贴地：按同一比例放低骨架
            if (armature && armature.parent)
                armature.localPosition = armatureRest + armature.parent.InverseTransformVector(Vector3.down * (BarefootDrop * mul));
        }

        Transform armature;                 // 光脚贴地：放低 Armature
        Vector3 armatureRest;

        /// <summary>量光脚时要放低多少：光脚脚底最低点比鞋底最低点高多少（限制在 0 到 6 厘米）。</summary>
        float MeasureDrop()
        {
            // The shoe mesh is found only by the renderer name "sneakers". Without it, or if it is
            // not readable, the drop is zero.
            SkinnedMeshRenderer shoes = null;
            foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (r.name == "sneakers") { shoes = r; break; }
            if (!shoes || !shoes.sharedMesh || !shoes.sharedMesh.isReadable) return 0f;

            var footBones = FootBones();
            var body = Renderer.sharedMesh;
            // The foot is measured as if bare: kisekae_Foot is forced to 0 and foot_reshape is set
            // to footShape × 100. Every other shape keeps its current renderer weight.
            int footKiss = body.GetBlendShapeIndex("kisekae_Foot");
            // 有穿鞋时脚会被收进去：量脚底最低点时 kisekae_Foot 按 0 算、脚型按设定的强度算
            float lowestBody = LowestY(Renderer, i => i == footKiss ? 0f : (i == shapeIdx ? footShape * 100f : Renderer.GetBlendShapeWeight(i)), footBones);
            // The whole shoe mesh is measured, with no bone filter.
            float lowestShoes = LowestY(shoes, i => shoes.GetBlendShapeWeight(i), null);
            if (float.IsInfinity(lowestBody) || float.IsInfinity(lowestShoes)) return 0f;
            // Example: a lowest foot point at 0.085 m and a sole at 0.040 m give 0.045 m. A
            // negative result becomes 0, and anything above 0.06 becomes 0.06.
            return Mathf.Clamp(lowestBody - lowestShoes, 0f, 0.06f);
        }

        /// <summary>
        /// Collects the renderer bone indices of both foot bones and all their descendants, so the
        /// toes are included.
        /// </summary>
        HashSet<int> FootBones()
        {
            var set = new HashSet<int>();
            var anim = GetComponent<Animator>() ? GetComponent<Animator>() : GetComponentInChildren<Animator>();
            var bones = Renderer.bones;
            foreach (var b in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
            {
                Transform t = anim ? anim.GetBoneTransform(b) : null;
                if (!t) continue;
                for (int i = 0; i < bones.Length; i++)
                    if (bones[i] && (bones[i] == t || bones[i].IsChildOf(t))) set.Add(i);
            }
            return set;
        }

        /// <summary>
        /// Skins the mesh on the CPU to find its lowest world-space Y. Each weighted shape's last
        /// frame is added linearly, then each vertex is blended through bone world matrix ×
        /// bindpose. Returns +Infinity when no vertex passes the bone filter.
        /// </summary>
        static float LowestY(SkinnedMeshRenderer r, System.Func<int, float> shapeWeight, HashSet<int> onlyBones)
        {
            var msh = r.sharedMesh;
            var p = msh.vertices;
            int n = p.Length;
            var dP = new Vector3[n];
            for (int m = 0; m < msh.blendShapeCount; m++)
            {
                float wgt = shapeWeight(m) / 100f;   // r.GetBlendShapeWeight 是百分比
                // Weights below 0.1% are skipped, since their deltas would not affect the lowest
                // point.
                if (wgt <= 0.001f) continue;
                int last = msh.GetBlendShapeFrameCount(m) - 1;
                msh.GetBlendShapeFrameVertices(m, last, dP, null, null);
                for (int vi = 0; vi < n; vi++) p[vi] += dP[vi] * wgt;
            }
            var tr = r.bones;
            var bp = msh.bindposes;
            var M = new Matrix4x4[tr.Length];
            for (int i = 0; i < tr.Length; i++)
                M[i] = tr[i] ? tr[i].localToWorldMatrix * bp[i] : Matrix4x4.zero;

            var bpv = msh.GetBonesPerVertex();
            var bw = msh.GetAllBoneWeights();
            float lowest = float.PositiveInfinity;
            int k = 0;
            // k is the running offset into the flat weight array. It advances in the loop header,
            // so a vertex skipped with continue still moves k past its weights.
            for (int vi = 0; vi < n; k += bpv[vi], vi++)
            {
                // Only the first weight listed for the vertex decides whether it belongs to a
                // foot.
                if (onlyBones != null && !onlyBones.Contains(bw[k].boneIndex)) continue;   // 只量脚
                var skinned = Vector3.zero;
                for (int q = 0; q < bpv[vi]; q++)
                {
                    var bwq = bw[k + q];
                    skinned += bwq.weight * M[bwq.boneIndex].MultiplyPoint3x4(p[vi]);
                }
                if (skinned.y < lowest) lowest = skinned.y;
            }
            return lowest;
        }

        // ================================================================形态键
        // 新网格的形态键 = 细分前的每个形态键（取最后一帧，随顶点插值），外加运行时生成的 foot_reshape、toes_squeeze 和永久形态键。

        // 生成形态键要用的几何数据（Build 里赋值，AddShapes 里读）
        Geo geo;
        /// <summary>
        /// Set in Build and read by AddShapes. RebuildFootShape relies on them to regenerate shapes
        /// after Awake.
        /// </summary>
        Transform[] geoBones;
        Animator geoAnim;

        /// <summary>改脚型：按脚骨权重把脚上各顶点的位移加到 d 里（前脚掌缩短、脚跟加长、前脚掌加宽、内侧足弓抬高）</summary>
        void FootReshape(Geo g, Transform[] bones, Matrix4x4[] bp, Animator anim, bool right, Vector3[] d)
        {
            // The inverse bindpose maps the bone origin into mesh space, giving the bone's bind
            // position.
            Vector3 BonePos(int i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);

            Transform footT = anim.GetBoneTransform(right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot);
            Transform toeT  = anim.GetBoneTransform(right ? HumanBodyBones.RightToes : HumanBodyBones.LeftToes);
            Transform lowT  = anim.GetBoneTransform(right ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
            int footIdx  = System.Array.IndexOf(bones, footT);
            int lowerIdx = System.Array.IndexOf(bones, lowT);
            int toeIdx   = toeT ? System.Array.IndexOf(bones, toeT) : -1;
            // If this side's foot or lower leg is not among the renderer bones, this side adds
            // nothing to d.
            if (footIdx < 0 || lowerIdx < 0) return;

            Vector3 ankle = BonePos(footIdx);
            Vector3 upDir = (BonePos(lowerIdx) - ankle).normalized;   // 脚踝 → 膝盖（沿小腿向上）

            // 脚尖朝哪边：趾骨的位置；没有趾骨就用脚上各顶点的平均位置
            var footSet = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && (bones[i] == footT || bones[i].IsChildOf(footT))) footSet.Add(i);
            Vector3 toe;
            // Without a toe bone, the direction is the average offset of vertices weighted more
            // than half to the foot.
            if (toeIdx >= 0) toe = BonePos(toeIdx) - ankle;
            else
            {
                toe = Vector3.zero;
                int cnt = 0;
                for (int i = 0; i < g.p.Count; i++)
                    if (FootW(g, i, footSet) > 0.5f) { toe += g.p[i] - ankle; cnt++; }
                toe /= Mathf.Max(1, cnt);
            }
            // Removing the shin component leaves the toe direction in the plane across the shin.
            // If almost nothing is left, the side is skipped.
            toe -= upDir * Vector3.Dot(toe, upDir);   // 去掉沿小腿的分量
            if (toe.sqrMagnitude < 1e-10f) return;
            toe.Normalize();

            Vector3 sideDir = Vector3.Cross(upDir, toe).normalized;        // 脚的左右方向
            // Points from the ankle toward the mesh-space origin, keeping only the part along
            // sideDir. Its sign sets which side counts as inner for the arch.
            Vector3 bod = -ankle;                                          // 脚踝到身体中线（只留左右分量）
            bod -= upDir * Vector3.Dot(bod, upDir);
            bod -= toe * Vector3.Dot(bod, toe);
            float sideSign = Vector3.Dot(sideDir, bod) >= 0f ? 1f : -1f;   // +1：sideDir 指向身体中线，反之亦然

            // 脚的范围（脚骨权重过半的顶点）
            float minT = 0f, maxT = 0f, minUp = 0f, maxSide = 0f;
            for (int i = 0; i < g.p.Count; i++)
            {
                if (FootW(g, i, footSet) < 0.5f) continue;
                Vector3 q = g.p[i] - ankle;
                minT = Mathf.Min(minT, Vector3.Dot(q, toe));          maxT = Mathf.Max(maxT, Vector3.Dot(q, toe));
                minUp = Mathf.Min(minUp, Vector3.Dot(q, upDir));      maxSide = Mathf.Max(maxSide, Mathf.Abs(Vector3.Dot(q, sideDir)));
            }
            // The foot needs a real length and a sole below the ankle, or the side is skipped.
            float footLen = maxT - minT;             // 脚跟到脚尖
            float reach = -minUp;                    // 脚踝到脚底
            if (footLen <= 1e-5f || reach <= 1e-5f) return;

            // 前脚掌的分界：趾骨在脚尖方向上的位置（没有趾骨就按 0.7）
            float breakPos = toeIdx >= 0
                ? Mathf.Clamp(Vector3.Dot(BonePos(toeIdx) - ankle, toe), 0.3f * maxT, maxT)
                : 0.7f * maxT;
            // Example: with forefoot 0.82, maxT 0.20 and breakPos 0.14, k is about 0.257. Any
            // point past the break moves back 0.036, which is 18% of maxT, and points closer in
            // scale linearly.
            float k = (1f - forefoot) * maxT / breakPos;   // 前脚掌缩向脚踝

            // foot_reshape 只写改脚型（脚趾收拢另成一个 toes_squeeze 形态键）
            for (int i = 0; i < g.p.Count; i++)
            {
                float wF = FootW(g, i, footSet);
                if (wF <= 0f) continue;
                Vector3 q = g.p[i] - ankle;
                float o = Vector3.Dot(q, toe);          // 脚踝 → 脚尖
                float t = Vector3.Dot(q, upDir);        // 脚踝 → 膝盖
                float sd = Vector3.Dot(q, sideDir);     // 左右
                Vector3 dv = Vector3.zero;

                // 脚长方向：前脚掌往脚踝缩；脚跟往后伸，越往上到脚踝伸得越少
                if (o > 0f) dv -= toe * (Mathf.Min(o, breakPos) * k);
                else { float base_ = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - minUp) / reach)); dv += toe * (o * (heel - 1f) * base_); }

                // 加宽：从脚踝往前逐渐加上
                float brW = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(o / (0.35f * footLen)));
                dv += sideDir * (sd * (widen - 1f) * brW);

                // 足弓：靠近脚底、在脚长 30% 处最高、偏身体中线那一侧
                float inner     = 1f - Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - minUp) / (0.4f * reach)));
                float archPeak  = Mathf.Max(0f, 1f - Mathf.Abs(o - 0.3f * footLen) / (0.25f * footLen));
                // The +0.3 offset gives the midline of the foot a factor of about 0.22. The factor
                // reaches 1 at 42% of maxSide toward the inner side and 0 at 18% of maxSide toward
                // the outer side.
                float sideShape = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(sd * sideSign / Mathf.Max(1e-5f, 0.6f * maxSide) + 0.3f));
                dv += upDir * (arch * footLen * inner * archPeak * sideShape);

                // The offset is scaled by the foot weight, so vertices shared with the shin move
                // only partly. Both sides add into the same array.
                d[i] += dv * wF;
            }
        }

        /// <summary>一个顶点蒙到「某些骨头」上的权重</summary>
        static float FootW(Geo g, int i, HashSet<int> footSet)
        {
            float wF = 0f;
            foreach (var bwq in g.w[i])
                if (footSet.Contains(bwq.boneIndex)) wF += bwq.weight;
            return wF;
        }

        /// <summary>把每个细分前的形态键抄到新网格 + 生成 foot_reshape + toes_squeeze + 永久形态键</summary>
        void AddShapes(Mesh m, Mesh src)
        {
            // Every source shape is written as a single frame, using the last frame's weight and
            // the deltas that Level interpolated. Any earlier frames are not kept.
            Geo g = geo;
            int shapes = src.blendShapeCount;
            for (int s = 0; s < shapes; s++)
            {
                int frames = src.GetBlendShapeFrameCount(s);
                // 只写一帧：最后一帧的 frameWeight 和插值过的 deltas
                m.AddBlendShapeFrame(src.GetBlendShapeName(s), src.GetBlendShapeFrameWeight(s, frames - 1),
                    g.dP[s].ToArray(), g.dN[s].ToArray(), g.dT[s].ToArray());
            }
            if (reshapeFoot)
            {
                // foot_reshape is one frame at weight 100 with position deltas only, so normals
                // are not adjusted.
                var d = new Vector3[g.p.Count];
                foreach (var right in new[] { false, true })
                    FootReshape(g, geoBones, src.bindposes, geoAnim, right, d);
                m.AddBlendShapeFrame(ReshapeName, 100f, d, null, null);
            }
            // 脚趾收拢，然后是永久形态键
            var td = new Vector3[g.p.Count];
            foreach (var right in new[] { false, true })
                ToeSqueeze(g, geoBones, src.bindposes, geoAnim, right, td);
            m.AddBlendShapeFrame(SqueezeName, 100f, td, null, null);
            // Extra shapes come last. Any whose length no longer matches the vertex count is
            // skipped.
            foreach (var kv in extraShapes)
                if (kv.Value != null && kv.Value.Length == g.p.Count)
                    m.AddBlendShapeFrame(kv.Key, 100f, kv.Value, null, null);
        }

        /// <summary>脚趾左右往趾部中线收拢（从趾根前后逐渐过渡到全收）。</summary>
        void ToeSqueeze(Geo g, Transform[] bones, Matrix4x4[] bp, Animator anim, bool right, Vector3[] d)
        {
            Vector3 BonePos(int i) => bp[i].inverse.MultiplyPoint3x4(Vector3.zero);

            Transform footT = anim.GetBoneTransform(right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot);
            Transform toeT  = anim.GetBoneTransform(right ? HumanBodyBones.RightToes : HumanBodyBones.LeftToes);
            Transform lowT  = anim.GetBoneTransform(right ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
            int footIdx  = System.Array.IndexOf(bones, footT);
            int lowerIdx = System.Array.IndexOf(bones, lowT);
            int toeIdx   = toeT ? System.Array.IndexOf(bones, toeT) : -1;
            // Unlike FootReshape, this needs a toe bone. Without one, the side gets no squeeze.
            if (footIdx < 0 || lowerIdx < 0 || toeIdx < 0) return;

            Vector3 ankle = BonePos(footIdx);
            Vector3 upDir = (BonePos(lowerIdx) - ankle).normalized;
            Vector3 toe = BonePos(toeIdx) - ankle;
            toe -= upDir * Vector3.Dot(toe, upDir);
            if (toe.sqrMagnitude < 1e-10f) return;
            toe.Normalize();
            Vector3 sideDir = Vector3.Cross(upDir, toe).normalized;

            var footSet = new HashSet<int>();
            for (int i = 0; i < bones.Length; i++)
                if (bones[i] && (bones[i] == footT || bones[i].IsChildOf(footT))) footSet.Add(i);

            // Vertices farther along than this count as toes. Their average sideways offset
            // becomes the line they are pulled toward.
            float pos = Vector3.Dot(BonePos(toeIdx) - ankle, toe);   // 趾骨的位置（≈ 趾根）
            float endPos = 0f, midSide = 0f; int n = 0;
            for (int i = 0; i < g.p.Count; i++)
            {
                if (FootW(g, i, footSet) < 0.5f) continue;
                Vector3 q = g.p[i] - ankle;
                float t = Vector3.Dot(q, toe);
                endPos = Mathf.Max(endPos, t);
                if (t > pos) { midSide += Vector3.Dot(q, sideDir); n++; }   // 趾部（趾根 → 脚尖）的左右中线
            }
            // There must be vertices past the toe bone and a foot end beyond it.
            if (n == 0 || endPos <= pos) return;
            midSide /= n;
            // 过渡范围：趾根往后 25% 趾长 → 趾根往前 35% 趾长
            float start = pos - 0.25f * (endPos - pos);
            float end   = pos + 0.35f * (endPos - pos);
            for (int i = 0; i < g.p.Count; i++)
            {
                float wF = FootW(g, i, footSet);
                if (wF <= 0f) continue;
                Vector3 q = g.p[i] - ankle;
                float t = Vector3.Dot(q, toe);
                float s = Vector3.Dot(q, sideDir);
                float m = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t - start) / (end - start)));
                // Each vertex moves toward midSide by (1 − toeSqueeze) of its sideways distance.
                // With 0.78, a fully blended toe vertex closes 22% of the gap, scaled again by its
                // foot weight.
                d[i] += sideDir * ((midSide - s) * (1f - toeSqueeze) * m * wF);
            }
        }

        /// <summary>参数或永久形态键改了之后调：重建细分网格上的全部形态键，已有的权重按序号还原</summary>
        public void RebuildFootShape()
        {
            // Does nothing until Build has succeeded, since Geo and the bone data come from there.
            if (!Dense || geo == null || !Original) return;
            var saved = new float[Dense.blendShapeCount];
            // Weights are saved by index and restored for as many shapes as both lists share. This
            // holds as long as shapes keep their order.
            for (int i = 0; i < saved.Length; i++) saved[i] = Renderer.GetBlendShapeWeight(i);
            Dense.ClearBlendShapes();
            AddShapes(Dense, Original);
            shapeIdx = Dense.GetBlendShapeIndex(ReshapeName);
            for (int i = 0; i < Mathf.Min(saved.Length, Dense.blendShapeCount); i++) Renderer.SetBlendShapeWeight(i, saved[i]);
        }

        /// <summary>
        /// Adds only the index of that exact bone, not its children. Build walks the toe hierarchy
        /// itself.
        /// </summary>
        static void Add(HashSet<int> set, Transform[] bones, Transform b)
        {
            if (!b) return;
            for (int i = 0; i < bones.Length; i++) if (bones[i] == b) set.Add(i);
        }

        // ================================================================细分
        sealed class Geo
        {
            /// <summary>
            /// Parallel per-vertex lists that always grow together. tri holds index triples, and
            /// tag holds one remaining-split count per triangle.
            /// </summary>
            public List<Vector3> p = new List<Vector3>();
            public List<Vector3> n = new List<Vector3>();
            public List<Vector4> t = new List<Vector4>();
            public List<Vector2> uv = new List<Vector2>();
            public List<BoneWeight1[]> w = new List<BoneWeight1[]>();
            public List<Vector3>[] dP, dN, dT;   // 每个形态键最后一帧的位置 / 法线 / 切线差，随顶点一起插值
            public List<int> tri = new List<int>(), tag = new List<int>();   // 三角形 + 还要细分几级
        }

        /// <summary>返回新网格；新顶点的骨骼权重由两端顶点的权重混合，形态键差值随位置一起插值</summary>
        Mesh Build(Mesh src, Transform[] bones, Animator anim)
        {
            var g = new Geo();
            var v0 = src.vertices; int n0 = v0.Length;
            // The UV and normal count check comes after these copies. A mismatch simply discards
            // the Geo.
            g.p.AddRange(v0); g.n.AddRange(src.normals); g.uv.AddRange(src.uv);
            var tg = src.tangents;
            if (tg.Length == n0) g.t.AddRange(tg);
            else for (int i = 0; i < n0; i++) g.t.Add(new Vector4(1, 0, 0, 1));   // 没有切线就用个默认的
            // 各顶点绑了几个骨头、权重
            if (g.n.Count != n0 || g.uv.Count != n0) return null;
            // Splits the flat weight array into one array per vertex, using each vertex's bone
            // count.
            var cnt = src.GetBonesPerVertex(); var allBW = src.GetAllBoneWeights();
            int pos = 0;
            for (int i = 0; i < n0; i++)
            {
                var bw = new BoneWeight1[cnt[i]];
                for (int q = 0; q < bw.Length; q++) bw[q] = allBW[pos + q];
                pos += bw.Length;
                g.w.Add(bw);
            }

            // 形态键：每个取最后一帧的逐顶点差值
            int shapes = src.blendShapeCount;
            // The three buffers are reused for every shape, and each List constructor copies them.
            g.dP = new List<Vector3>[shapes]; g.dN = new List<Vector3>[shapes]; g.dT = new List<Vector3>[shapes];
            var dP = new Vector3[n0]; var dN = new Vector3[n0]; var dT = new Vector3[n0];
            for (int s = 0; s < shapes; s++)
            {
                // 取最后一帧——和 AddShapes 里写回的那一帧相匹配
                src.GetBlendShapeFrameVertices(s, src.GetBlendShapeFrameCount(s) - 1, dP, dN, dT);
                g.dP[s] = new List<Vector3>(dP); g.dN[s] = new List<Vector3>(dN); g.dT[s] = new List<Vector3>(dT);
            }

            // 区域（骨架是 humanoid 类型 → 左右都能按标准骨骼名查）
            var thighSet = new HashSet<int>(); var footSet = new HashSet<int>();
            // The thigh group holds the upper and lower leg bones, so the knee and calf count as
            // leg. The foot group holds only the exact foot bones.
            foreach (var b in new[] { HumanBodyBones.LeftUpperLeg, HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightUpperLeg, HumanBodyBones.RightLowerLeg })
                Add(thighSet, bones, anim.GetBoneTransform(b));
            foreach (var b in new[] { HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot })
                Add(footSet, bones, anim.GetBoneTransform(b));
            var toeSet = new HashSet<int>();
            foreach (var b in new[] { HumanBodyBones.LeftToes, HumanBodyBones.RightToes })
            {
                Transform t = anim.GetBoneTransform(b);
                if (!t) continue;
                foreach (var x in t.GetComponentsInChildren<Transform>(true)) Add(toeSet, bones, x);
            }

            // 袜口那一圈：膝盖上方 detailBandAboveKnee 处、上下各 detailBandHalfWidth，只在大腿上
            var bindposes = src.bindposes;
            // Each entry holds the upper-leg bone index, the knee's bind position, the unit
            // direction from knee to hip, and the band centre and half-width in mesh units.
            var band = new List<(int bone, Vector3 knee, Vector3 thighDir, float aboveKnee, float half)>();
            foreach (var right in new[] { false, true })
            {
                var up = anim.GetBoneTransform(right ? HumanBodyBones.RightUpperLeg : HumanBodyBones.LeftUpperLeg);
                var lo = anim.GetBoneTransform(right ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
                var fo = anim.GetBoneTransform(right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot);
                int ui = System.Array.IndexOf(bones, up);
                int li = System.Array.IndexOf(bones, lo);
                int fi = System.Array.IndexOf(bones, fo);
                if (ui < 0 || li < 0 || fi < 0 || detailBandLevels <= 0) continue;
                Vector3 pU = bindposes[ui].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 pL = bindposes[li].inverse.MultiplyPoint3x4(Vector3.zero);
                Vector3 pF = bindposes[fi].inverse.MultiplyPoint3x4(Vector3.zero);
                float bl = (pL - pF).magnitude, wl = (lo.position - fo.position).magnitude;
                // Example: a bind-pose lower leg of 0.40 against a world length of 0.44 gives ll
                // 1.1. The 0.15 m band height then becomes about 0.136 mesh units.
                float ll = bl > 1e-6f ? wl / bl : 1f;   // 骨架可能带缩放——按小腿长度把米换成网格空间的长度
                float aboveKnee = detailBandAboveKnee / ll, halfWidth = detailBandHalfWidth / ll;
                band.Add((ui, pL, (pU - pL).normalized, aboveKnee, halfWidth));
            }

            var tag = new int[n0];
            for (int i = 0; i < n0; i++)
            {
                float th = 0f, ft = 0f, tt = 0f;
                foreach (var bwq in g.w[i])
                {
                    if (thighSet.Contains(bwq.boneIndex)) th += bwq.weight;
                    else if (footSet.Contains(bwq.boneIndex)) ft += bwq.weight;
                    else if (toeSet.Contains(bwq.boneIndex)) tt += bwq.weight;
                }
                // Checks run in order: leg, then foot, then toe. A vertex reaching regionWeight
                // only with all groups combined gets the smallest of the three levels. Anything
                // else gets 0.
                tag[i] = th >= regionWeight ? legLevels : ft >= regionWeight ? footLevels : tt >= regionWeight ? toeLevels : (th + ft + tt >= regionWeight ? Mathf.Min(legLevels, Mathf.Min(footLevels, toeLevels)) : 0);
                if (th >= regionWeight)   // 额外细分在大腿上（小腿不管）
                    foreach (var bnd in band)
                    {
                        float bbw = 0f;
                        foreach (var bwq in g.w[i]) if (bwq.boneIndex == bnd.bone) bbw += bwq.weight;
                        // The band applies only to vertices weighted at least 0.3 to that side's
                        // upper-leg bone, which keeps the other leg out.
                        if (bbw < 0.3f) continue;
                        // knee holds the knee's bind position and thighDir the unit direction from
                        // knee to hip. The dot product is the height above the knee along the
                        // thigh, compared against the band centre and half-width.
                        if (Mathf.Abs(Vector3.Dot(g.p[i] - bnd.knee, bnd.thighDir) - bnd.aboveKnee) < bnd.half)
                        { tag[i] = legLevels + detailBandLevels; break; }
                    }
            }
            var tris = src.triangles;
            for (int ti = 0; ti < tris.Length; ti += 3)
            {
                g.tri.Add(tris[ti]); g.tri.Add(tris[ti + 1]); g.tri.Add(tris[ti + 2]);
                // Example: corner tags 2, 2 and 0 give the triangle 0. It is not split itself, but
                // Level still cuts any of its edges that a split neighbour shares.
                g.tag.Add(Mathf.Min(tag[tris[ti]], Mathf.Min(tag[tris[ti + 1]], tag[tris[ti + 2]])));   // 取三个角里最低的级别
            }

            // Each pass lowers the tag of every split triangle by one. The loop stops once no
            // triangle has a positive tag.
            for (int pass = 0; pass < 4; pass++)
            {
                bool any = false;
                foreach (var gg in g.tag) if (gg > 0) { any = true; break; }
                if (!any) break;
                Level(g, shapes);
            }

            // 写网格
            var md = new Mesh { name = src.name + " (dense legs)" };
            // More than 65535 vertices will not fit 16-bit indices.
            if (g.p.Count > 65535) md.indexFormat = IndexFormat.UInt32;
            md.SetVertices(g.p); md.SetNormals(g.n); md.SetTangents(g.t); md.SetUVs(0, g.uv);
            md.SetTriangles(g.tri, 0);
            md.bindposes = src.bindposes;
            // The byte counts must match each vertex's weight array, in vertex order. MixWeights
            // keeps new vertices at four or fewer, while original vertices keep their own count.
            var nb = new NativeArray<byte>(g.p.Count, Allocator.Temp, NativeArrayOptions.UninitializedMemory);
            var bwAll = new List<BoneWeight1>(g.p.Count * 4);
            for (int i = 0; i < g.p.Count; i++) { nb[i] = (byte)g.w[i].Length; bwAll.AddRange(g.w[i]); }
            var bwNa = new NativeArray<BoneWeight1>(bwAll.ToArray(), Allocator.Temp);
            md.SetBoneWeights(nb, bwNa);
            nb.Dispose(); bwNa.Dispose();

            // 形态键 = 细分前的形态键（各取最后一帧）+ 运行时生成的 foot_reshape / toes_squeeze / 永久形态键
            geo = g; geoBones = bones; geoAnim = anim;
            AddShapes(md, src);
            // The bounds are copied from the source, not recomputed from the new vertices.
            md.bounds = src.bounds;   // 不挪位置 → 边界原样用
            return md;
        }

        /// <summary>一级 Loop 细分 + 平滑，支持每个三角形各自的级别。原有顶点的编号不变，新顶点接在后面。</summary>
        void Level(Geo g, int ns)
        {
            int n = g.p.Count, nt = g.tag.Count;

            // 焊接：按位置量化（接缝处被劈开的顶点算作同一个）
            var weld = new int[n];
            var rep = new List<int>();
            var map = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < n; i++)
            {
                Vector3 v = g.p[i] * 100000f;   // 1e-5 m（0.01 mm）
                var key = new Vector3Int(Mathf.RoundToInt(v.x), Mathf.RoundToInt(v.y), Mathf.RoundToInt(v.z));
                if (!map.TryGetValue(key, out int w)) { w = rep.Count; map[key] = w; rep.Add(i); }
                weld[i] = w;
            }
            int NV = rep.Count;

            // 邻接（焊接后）
            var edgeTris = new Dictionary<long, List<int>>();
            // The key ignores edge direction: the smaller welded index goes in the high 32 bits.
            long WK(int a, int b) { a = weld[a]; b = weld[b]; if (a > b) (a, b) = (b, a); return ((long)a << 32) | (uint)b; }
            for (int t = 0; t < nt; t++)
                for (int q = 0; q < 3; q++)
                {
                    long k = WK(g.tri[t * 3 + q], g.tri[t * 3 + (q + 1) % 3]);
                    if (!edgeTris.TryGetValue(k, out var lst)) edgeTris[k] = lst = new List<int>(2);
                    lst.Add(t);
                }
            // 要细分的三角形的所有边（会被切开的边）
            var boundary = new HashSet<long>();
            for (int t = 0; t < nt; t++) if (g.tag[t] > 0)
                for (int q = 0; q < 3; q++)
                    boundary.Add(WK(g.tri[t * 3 + q], g.tri[t * 3 + (q + 1) % 3]));
            // 一环 + 开口
            var onIT = new bool[NV];
            for (int i = 0; i < NV; i++) onIT[i] = true;
            var ring = new HashSet<int>[NV];
            for (int t = 0; t < nt; t++)
                for (int q = 0; q < 3; q++)
                {
                    int a = weld[g.tri[t * 3 + q]], b = weld[g.tri[t * 3 + (q + 1) % 3]];
                    if (g.tag[t] <= 0) onIT[a] = false;
                    (ring[a] ??= new HashSet<int>()).Add(b);
                    (ring[b] ??= new HashSet<int>()).Add(a);
                }
            foreach (var kv in edgeTris) if (kv.Value.Count != 2) { onIT[(int)(kv.Key >> 32)] = false; onIT[(int)(kv.Key & 0xffffffff)] = false; }

            // 混合要用旧顶点的位置 / 法线 / 形态键差值 → 先快照
            var P = g.p.ToArray(); var N = g.n.ToArray();
            var DP = new Vector3[ns][]; var DN = new Vector3[ns][]; var DT = new Vector3[ns][];
            for (int s = 0; s < ns; s++) { DP[s] = g.dP[s].ToArray(); DN[s] = g.dN[s].ToArray(); DT[s] = g.dT[s].ToArray(); }

            // Keyed by the unwelded index pair. Split seam copies get separate midpoints with
            // their own UVs, but Mix puts them at the same position.
            var mids = new Dictionary<long, int>();
            var newTri = new List<int>(g.tri.Count * 3);
            var newTag = new List<int>(nt * 3);
            for (int t = 0; t < nt; t++)
            {
                int a = g.tri[t * 3], b = g.tri[t * 3 + 1], c = g.tri[t * 3 + 2];
                if (g.tag[t] > 0)
                {
                    int mab = Mid(a, b), mbc = Mid(b, c), mca = Mid(c, a);
                    int lvl = g.tag[t] - 1;
                    // The three corner triangles plus the centre one inherit one less level.
                    T(a, mab, mca, lvl); T(mab, b, mbc, lvl); T(mca, mbc, c, lvl); T(mab, mbc, mca, lvl);
                    continue;
                }
                // For an unsplit triangle, these flags mark which edges a split neighbour will
                // cut.
                bool eab = boundary.Contains(WK(a, b)), ebc = boundary.Contains(WK(b, c)), eca = boundary.Contains(WK(c, a));
                int splitEdges = (eab ? 1 : 0) + (ebc ? 1 : 0) + (eca ? 1 : 0);
                if (splitEdges == 0) { T(a, b, c, 0); continue; }
                if (splitEdges == 3)
                {
                    // 三条边都被邻居切开：切成 4 个三角形，免得留下裂缝
                    int m0 = Mid(a, b), m1 = Mid(b, c), m2 = Mid(c, a);
                    T(a, m0, m2, 0); T(m0, b, m1, 0); T(m2, m1, c, 0); T(m0, m1, m2, 0);
                    continue;
                }
                // With one cut edge, the corners rotate until that edge is a–b. The triangle is
                // then halved through its midpoint.
                if (splitEdges == 1) { while (!boundary.Contains(WK(a, b))) { int r = a; a = b; b = c; c = r; } int sm = Mid(a, b); T(a, sm, c, 0); T(sm, b, c, 0); continue; }
                // With two cut edges, the corners rotate until c–a is the uncut edge. Edges a–b
                // and b–c are then split into three triangles.
                while (boundary.Contains(WK(c, a))) { int r = a; a = b; b = c; c = r; }
                int sab = Mid(a, b), sbc = Mid(b, c);
                T(sab, b, sbc, 0); T(a, sab, sbc, 0); T(a, sbc, c, 0);
            }
            g.tri = newTri; g.tag = newTag;

            // 平滑旧顶点（只动四周全被细分、又不在开口上的那些）
            for (int i = 0; i < n; i++)
            {
                int wi = weld[i];
                if (!onIT[wi] || ring[wi] == null) continue;   // 开口 / 级别交界上的顶点不动
                var nb = ring[wi];
                int val = nb.Count;
                if (val < 3) continue;
                // Loop's vertex rule. Example: valence 6 gives beta 1/16 and keeps 10/16 of the
                // old position.
                float beta = val == 3 ? 3f / 16f : 3f / (8f * val);
                float self = 1f - val * beta;
                // All seam copies of a welded vertex get the same smoothed position, normal and
                // shape deltas. Each keeps its own UV and tangent.
                int R = rep[wi];
                Vector3 SP(Vector3[] arr)
                {
                    var s = arr[R] * self;
                    foreach (int j in nb) s += arr[rep[j]] * beta;
                    return s;
                }
                g.p[i] = SP(P);
                Vector3 nn = SP(N); if (nn.sqrMagnitude > 1e-12f) g.n[i] = nn.normalized;
                // Tangent deltas are not smoothed.
                for (int s2 = 0; s2 < ns; s2++) { g.dP[s2][i] = SP(DP[s2]); g.dN[s2][i] = SP(DN[s2]); }
            }

            // ——helpers
            int Mid(int a, int b)
            {
                long k = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (mids.TryGetValue(k, out int m)) return m;
                // 边的两端（焊接后的代表顶点）
                int A = rep[weld[a]], B = rep[weld[b]];
                int C = -1, D = -1;   // 两侧三角形的对顶（只有两侧都在细分时才用）
                // Loop's edge rule: 3/8 of each endpoint plus 1/8 of each opposite corner. It is
                // used only when both triangles on the edge are being split.
                Vector3 Mix(Vector3[] arr) => C >= 0
                    ? (arr[A] + arr[B]) * (3f / 8f) + (arr[C] + arr[D]) * (1f / 8f)
                    : (arr[A] + arr[B]) * 0.5f;   // 开口或级别交界上的边 → 取正中点
                var onb = edgeTris[WK(a, b)];
                // The edge is looked up by its welded key, so triangles across a seam count as
                // neighbours.
                if (onb.Count == 2 && g.tag[onb[0]] > 0 && g.tag[onb[1]] > 0)
                {
                    C = rep[Opp(g, onb[0], weld, weld[a], weld[b])];
                    D = rep[Opp(g, onb[1], weld, weld[a], weld[b])];
                }

                int vid = g.p.Count;
                g.p.Add(Mix(P));
                {
                    Vector3 nm = Mix(N);
                    // If the averaged normal cancels out, endpoint a's normal is used.
                    g.n.Add(nm.sqrMagnitude > 1e-12f ? nm.normalized : N[a]);
                }
                {
                    var ta = g.t[a]; var tb = g.t[b];
                    Vector3 ta3 = ta, tb3 = tb;
                    Vector3 tsum = ta3 + tb3;
                    if (tsum.sqrMagnitude > 1e-12f) tsum.Normalize(); else tsum = ta3;
                    // Only the direction is averaged. The handedness is copied from a, not
                    // blended.
                    g.t.Add(new Vector4(tsum.x, tsum.y, tsum.z, ta.w));   // 切线 w = ±1（镜像 UV）——沿用 a 端的那份
                }
                // UVs come from the unwelded endpoints, so each side of a UV seam keeps its own
                // coordinates.
                g.uv.Add((g.uv[a] + g.uv[b]) * 0.5f);
                g.w.Add(MixWeights(g.w[a], g.w[b]));
                for (int s = 0; s < ns; s++)
                {
                    g.dP[s].Add(Mix(DP[s]));
                    g.dN[s].Add(Mix(DN[s]));
                    // Tangent deltas use a plain average, even where positions use the Loop
                    // weights.
                    g.dT[s].Add((DT[s][a] + DT[s][b]) * 0.5f);
                }
                mids[k] = vid;
                return vid;
            }
            void T(int a, int b, int c, int lvl) { newTri.Add(a); newTri.Add(b); newTri.Add(c); newTag.Add(lvl); }
        }

        /// <summary>
        /// Returns the welded index of the corner that is on neither end of the edge. A degenerate
        /// triangle falls back to wa.
        /// </summary>
        static int Opp(Geo g, int t, int[] weld, int wa, int wb)
        {
            for (int k = 0; k < 3; k++)
            {
                int v = g.tri[t * 3 + k]; int wv = weld[v];
                if (wv != wa && wv != wb) return wv;
            }
            return wa;
        }

        /// <summary>新顶点的权重：两个旧顶点之和 × 0.5，留最大的 4 个再归一化</summary>
        static BoneWeight1[] MixWeights(BoneWeight1[] a, BoneWeight1[] b)
        {
            var dict = new Dictionary<int, float>();
            // Example: a = {0: 1.0} and b = {0: 0.5, 1: 0.5} give bone 0 a weight of 0.75 and bone
            // 1 a weight of 0.25.
            foreach (var b1 in a) dict[b1.boneIndex] = (dict.TryGetValue(b1.boneIndex, out var o) ? o : 0f) + b1.weight * 0.5f;
            foreach (var b1 in b) dict[b1.boneIndex] = (dict.TryGetValue(b1.boneIndex, out var o) ? o : 0f) + b1.weight * 0.5f;
            var list = new List<BoneWeight1>();
            foreach (var kv in dict) list.Add(new BoneWeight1 { boneIndex = kv.Key, weight = kv.Value });
            list.Sort((p, q) => q.weight.CompareTo(p.weight));
            // At most four bones are kept, the heaviest ones. The remaining weights are then
            // scaled back to sum to 1.
            if (list.Count > 4) list.RemoveRange(4, list.Count - 4);
            float sum = 0; foreach (var b1 in list) sum += b1.weight;
            var arr = list.ToArray();
            for (int i = 0; i < arr.Length; i++) arr[i].weight /= sum;
            return arr;
        }
    }
}
