/*
 * Builds a thigh-high stocking as a second skinned mesh cut from the body mesh, and adds a
 * band-squeeze blend shape to the body. Build finds the leg bones through the Animator's humanoid
 * mapping and asks Generate to cut, reshape, offset, unwrap and skin the lower-leg surface. It
 * hands BandShape's per-vertex offsets to LegDensify. The new renderer shares the body's bones, so
 * the same animation drives it. Each frame, LateUpdate switches the body shapes with wear, copies
 * body blend-shape weights to the stocking by index, and sends knee and ankle bend values to the
 * material.
 */
using System.Collections.Generic;
using Unity.Collections;
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 丝袜网格（大腿根的带子、长筒、薄款袜尖）。
    /// 从顶点富集后的身体网格切出袜口以下的腿，身体的骨骼和蒙皮权重都照搬，
    /// 运行时跟着同一份动画一起动；同时在身体上生成袜口勒肉的形态键。
    /// </summary>
    [DefaultExecutionOrder(-300)]
    public sealed class StockingMesh : MonoBehaviour
    {
        /// <summary>
        /// Used as world metres and divided by the live/bind shin-length ratio to get mesh units.
        /// For example, with a bind shin of 40 units and a live shin of 0.4 m, the scale is 0.01,
        /// so 0.15 m becomes 15 mesh units above the knee.
        /// </summary>
        [Tooltip("袜口在膝盖上方多高（米，世界尺寸）")]  public float bandAboveKnee = 0.15f;
        /// <summary>
        /// Generate pushes every vertex out along its normal by a blend of this and toeOffset,
        /// weighted by the toe flattening weight, then divides by the scale.
        /// </summary>
        [Tooltip("袜子离皮肤多远（米）")]               public float offset = 0.0006f;
        [Tooltip("脚尖加厚部分离皮肤多远（米）")]       public float toeOffset = 0.0016f;
        /// <summary>
        /// Number of neighbour-averaging passes over vertices with a nonzero toe weight, run before
        /// the convex-hull reshaping.
        /// </summary>
        [Tooltip("脚趾那一段平滑几次（越多越像一整块）")]
        [Range(0, 80)] public int toeSmooth = 20;
        /// <summary>
        /// Final blend between the smoothed envelope and the reshaped surface. At 1 the envelope
        /// step is skipped entirely.
        /// </summary>
        [Tooltip("脚趾明显程度：0 = 完全平的袜尖，1 = 每根脚趾的起伏都留着")]
        [Range(0f, 1f)] public float toeDefinition = 0.25f;
        /// <summary>
        /// The ramp starts at tip - toeRamp * (maxH - tip). With the toe root 0.10 ahead of the
        /// ankle and the farthest point 0.20 ahead, the weight rises from 0 at 0.065 to 1 at 0.10.
        /// </summary>
        [Tooltip("袜尖区域从脚趾根往后多长开始过渡（占脚趾长度的比例）")]
        public float toeRamp = 0.35f;
        [Tooltip("袜尖法线平滑几次（去掉绷平处的折痕）")]
        [Range(0, 60)] public int toeNormalSmooth = 20;
        /// <summary>
        /// Becomes keep = toeShave / scale. The envelope is lifted whenever it sits more than this
        /// far below the reshaped surface along the normal.
        /// </summary>
        [Tooltip("袜尖绷平时，脚趾顶最多被压下去多少（米，要小于 toeOffset，不然脚趾会戳出来）")]
        public float toeShave;

        [Header("袜口勒肉")]
        [Tooltip("袜口勒肉（身体上的形态键，穿着时打开）")]
        public bool bandSqueeze = true;
        /// <summary>
        /// LateUpdate sets the body band shape to 100 * bandAmount, so the top of the range drives
        /// it to 150.
        /// </summary>
        [Tooltip("勒肉强度（0～1，调形态键权重）")]
        [Range(0f, 1.5f)] public float bandAmount = 1f;
        /// <summary>
        /// BandShape scales the inward push by a smooth cinch profile that covers the welt width
        /// below the band top.
        /// </summary>
        [Tooltip("袜口（防滑硅胶那一圈）把肉压进去多深（米）")]
        public float bandIndent = 0.0022f;
        /// <summary>
        /// Peak outward push of the curl profile, which rises over 6 mm above the band top and
        /// fades out at bulgeHeight.
        /// </summary>
        [Tooltip("袜口上面的肉鼓出来多高（米）")]
        public float bandBulge = 0.0016f;
        [Tooltip("鼓出来的范围（袜口往上多少米逐渐消失）")]
        public float bulgeHeight = 0.03f;
        /// <summary>
        /// Sets how far below the band top the cinch starts ramping in.
        /// </summary>
        [Tooltip("袜口加厚 / 压肉那一圈的宽度（米，和材质的「袜口加厚宽度」一致）")]
        public float weltWidth = 0.032f;
        /// <summary>
        /// Raises the cut line above bandAboveKnee by this much, and is subtracted from the UV v
        /// coordinate so that v = 0 falls at the band height itself.
        /// </summary>
        [Tooltip("袜口上面的接触阴影宽度（米）：鼓出来的肉压在袜口上沿那一道暗线")]
        public float contactStrip = 0.004f;
        /// <summary>
        /// The dorsi and plant values in UpdateBend stay at 0 while the foot angle is between
        /// footNeutral - 8 and footNeutral + 12.
        /// </summary>
        [Tooltip("站直时脚踝的角度（小腿和脚背之间，度）：比它小 = 脚背往上勾，比它大 = 脚尖往下绷")]
        public float footNeutral = 105f;
        /// <summary>
        /// Name of the body blend shape that Build registers through LegDensify and that LateUpdate
        /// drives.
        /// </summary>
        public const string BandName = "stocking_band (generated)";

        /// <summary>
        /// Update builds lazily the first frame this is true, and afterwards only toggles the
        /// renderer.
        /// </summary>
        [Tooltip("穿不穿（测试用；之后接到衣柜）")] public bool wear;
        [Tooltip("用临时的不透明材质（看形状用）")] public bool useTempMaterial;
        [Tooltip("临时材质颜色（确认形状用）")]    public Color tempColor = new Color(0.06f, 0.06f, 0.07f, 1f);

        /// <summary>
        /// The body renderer chosen in Build. LateUpdate reads its blend-shape weights and sets its
        /// squeeze and band shapes.
        /// </summary>
        SkinnedMeshRenderer body;
        /// <summary>
        /// Returns tempMat, which holds either the Game/Stocking material or the fallback Lit
        /// material.
        /// </summary>
        public Material Material => tempMat;
        public SkinnedMeshRenderer Renderer { get; private set; }
        public Mesh Mesh { get; private set; }
        /// <summary>
        /// Holds one UV per base vertex, before the seam duplicates are appended to the mesh.
        /// </summary>
        public Vector2[] UV { get; private set; }

        Material tempMat;
        /// <summary>
        /// Set only after Generate returns a mesh. UpdateBend does nothing while it is null.
        /// </summary>
        List<Leg> legsCache;

        /// <summary>
        /// If Build fails, Renderer stays null, so Build runs again (and warns again) every frame
        /// while wear is set.
        /// </summary>
        void Update()
        {
            if (wear && !Renderer) Build();
            if (Renderer) Renderer.enabled = wear;
        }

        void LateUpdate()
        {
            // 身体上的袜尖收紧和袜口勒肉形态键跟着穿脱走，必须在下面的 return 之前设
            if (body && body.sharedMesh)
            {
                // Both body shapes drop to 0 whenever wear is off or no stocking exists, so the
                // body returns to its bare shape.
                int ti = body.sharedMesh.GetBlendShapeIndex(LegDensify.SqueezeName);
                if (ti >= 0) body.SetBlendShapeWeight(ti, wear && Renderer ? 100f : 0f);
                int bi = body.sharedMesh.GetBlendShapeIndex(BandName);
                if (bi >= 0) body.SetBlendShapeWeight(bi, wear && Renderer ? 100f * bandAmount : 0f);
            }

            if (!Renderer || !wear || !body || !body.sharedMesh) return;

            // 顺序和身体网格必须一样，索引才对得上
            int n = Mathf.Min(Mesh.blendShapeCount, body.sharedMesh.blendShapeCount);
            for (int i = 0; i < n; i++) Renderer.SetBlendShapeWeight(i, body.GetBlendShapeWeight(i));

            // 弯曲量 → 材质
            UpdateBend();
        }

        // 把弯曲量送给材质：x = 膝盖，y = 脚踝后仰（脚背往上勾），z = 脚尖下绷
        public Vector4 BendLeft { get; private set; }
        public Vector4 BendRight { get; private set; }
        /// <summary>
        /// Property IDs are hashed once, so the per-frame SetVector calls avoid string lookups.
        /// </summary>
        static readonly int BendL = Shader.PropertyToID("_BendL");
        static readonly int BendR = Shader.PropertyToID("_BendR");

        /// <summary>
        /// Knee angle 180 (straight) gives (180-180-8)/92 &lt; 0, so bend is 0. An angle of 90
        /// gives 82/92 ≈ 0.89, and bend reaches 1 at 80 degrees.
        /// </summary>
        void UpdateBend()
        {
            if (legsCache == null) return;
            // 每帧都要设
            if (mpb == null) mpb = new MaterialPropertyBlock();
            // Reading the current block first keeps any other per-renderer properties, and both
            // legs are written into it before the single SetPropertyBlock.
            Renderer.GetPropertyBlock(mpb);
            foreach (var l in legsCache)
            {
                var up = l.upper.position; var lo = l.lower.position; var fo = l.foot.position;
                float knee = Vector3.Angle(up - lo, fo - lo);
                float bend = Mathf.Clamp01((180f - knee - 8f) / 92f);

                Transform toe = null;
                // Picks a toe transform whose parent is outside the toe set, that is, a root of
                // the toe hierarchy that MakeLeg collected.
                foreach (var t in l.toes) if (!l.toes.Contains(t.parent)) toe = t;
                float dorsi = 0f, plant = 0f;
                if (toe)
                {
                    // This is the angle at the ankle between the shin and the toe. With
                    // footNeutral 105, an angle of 90 gives dorsi = 7/30 ≈ 0.23, and an angle of
                    // 130 gives plant = 13/35 ≈ 0.37.
                    float foot = Vector3.Angle(lo - fo, toe.position - fo);   // 和站姿对比
                    dorsi = Mathf.Clamp01((footNeutral - 8f - foot) / 30f);
                    plant = Mathf.Clamp01((foot - footNeutral - 12f) / 35f);
                }
                var drape = new Vector4(bend, dorsi, plant, 0f);
                // 左右腿各记一份
                if (l.right) BendRight = drape; else BendLeft = drape;
                mpb.SetVector(l.right ? BendR : BendL, drape);
            }
            Renderer.SetPropertyBlock(mpb);
        }
        MaterialPropertyBlock mpb;

        /// <summary>
        /// Releases everything Build created: the generated mesh, the material instance and the
        /// stocking GameObject.
        /// </summary>
        void OnDestroy()
        {
            if (Mesh) Destroy(Mesh);
            if (tempMat) Destroy(tempMat);
            if (Renderer) Destroy(Renderer.gameObject);
        }

        // ------------------------------------------------------------------

        public void Build()
        {
            // Tearing down the previous output first means repeated Build calls replace the
            // stocking rather than stacking copies.
            if (Renderer) { Destroy(Renderer.gameObject); Renderer = null; }
            if (Mesh) { Destroy(Mesh); Mesh = null; }
            if (tempMat) { Destroy(tempMat); tempMat = null; }

            // The extra "&& selfAnim" uses Unity's object truth test, so a destroyed Animator on
            // this object falls through to a child search.
            var animator = GetComponent<Animator>() is { } selfAnim && selfAnim ? selfAnim : GetComponentInChildren<Animator>();

            // 用顶点富集后的身体
            var density = GetComponent<LegDensify>();
            // Prefers the densified body from LegDensify. Only without it does the code fall back
            // to the renderer named body_2.
            body = density && density.Renderer ? density.Renderer : null;
            if (!body)
            {
                // 回退：按名字找身体网格
                foreach (var s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (s.name == "body_2") { body = s; break; }
            }
            // The mesh must be CPU-readable because Generate and BandShape read vertices, normals,
            // weights and blend-shape frames.
            if (!animator || !body || !body.sharedMesh || !body.sharedMesh.isReadable)
            {
                Debug.LogWarning("[StockingMesh] 没找到可读的身体网格");
                return;
            }

            float t0 = Time.realtimeSinceStartup;

            var legs = new List<Leg>();
            // Legs missing an upper, lower or foot bone are skipped, so the list index need not
            // match the side. Leg.right keeps the side.
            foreach (bool right in new[] { false, true })
            {
                var l = MakeLeg(animator, right);
                if (l != null) legs.Add(l);
            }

            // The band shape needs LegDensify to store it. Without that component, no squeeze is
            // generated.
            if (density && bandSqueeze)
                density.SetExtraShape(BandName, BandShape(body.sharedMesh, body.bones, legs));

            // Generate returns null when no triangle lies below the reference line. Then no
            // renderer is made and legsCache stays null.
            Mesh = Generate(body.sharedMesh, body.bones, legs);
            if (!Mesh) return;
            legsCache = legs;

            var go = new GameObject("Stockings_ThighHigh");
            // Uses the same parent and local transform as the body, so the copied bind poses and
            // bounds line up.
            go.transform.SetParent(body.transform.parent, false);
            go.transform.localPosition = body.transform.localPosition;
            go.transform.localRotation = body.transform.localRotation;
            go.transform.localScale = body.transform.localScale;

            Renderer = go.AddComponent<SkinnedMeshRenderer>();
            // Sharing the body's bone array and root bone lets the body's animation deform the
            // stocking directly.
            Renderer.bones = body.bones;
            Renderer.rootBone = body.rootBone;
            Renderer.sharedMesh = Mesh;
            // Body bounds are reused. Combined with updateWhenOffscreen, the stocking keeps
            // skinning when its own bounds would be off-screen.
            Renderer.localBounds = body.localBounds;
            // 画面外也更新
            Renderer.updateWhenOffscreen = true;

            // 有正式着色器就用，否则用临时材质
            var shader = Shader.Find("Game/Stocking");
            if (shader && !useTempMaterial)
                tempMat = new Material(shader) { name = "Stocking" };
            else
            {
                tempMat = new Material(Shader.Find("Universal Render Pipeline/Lit")) { name = "Stocking (temp)" };
                tempMat.SetColor("_BaseColor", tempColor);
                tempMat.SetFloat("_Smoothness", 0.35f);
                tempMat.SetFloat("_Metallic", 0f);
            }
            Renderer.sharedMaterial = tempMat;

            Debug.Log($"[StockingMesh] {Mesh.vertexCount} 顶点，{Mesh.triangles.Length / 3} 三角形，{(Time.realtimeSinceStartup - t0) * 1000f:F0} ms");
        }

        class Leg
        {
            public bool right;
            public Transform upper, lower, foot;
            /// <summary>
            /// Holds the thigh, the shin, and the foot with every descendant under it.
            /// </summary>
            public HashSet<Transform> bones = new HashSet<Transform>(); // 大腿、小腿、脚及其子骨骼
            public HashSet<Transform> toes = new HashSet<Transform>();  // 脚趾骨及其子骨骼
        }

        /// <summary>
        /// Returns null if the upper, lower or foot bone is unmapped. The toe bone is optional and
        /// leaves the toe set empty.
        /// </summary>
        static Leg MakeLeg(Animator anim, bool right)
        {
            var l = new Leg { right = right };
            l.upper = anim.GetBoneTransform(right ? HumanBodyBones.RightUpperLeg : HumanBodyBones.LeftUpperLeg);
            l.lower = anim.GetBoneTransform(right ? HumanBodyBones.RightLowerLeg : HumanBodyBones.LeftLowerLeg);
            l.foot = anim.GetBoneTransform(right ? HumanBodyBones.RightFoot : HumanBodyBones.LeftFoot);
            var toes = anim.GetBoneTransform(right ? HumanBodyBones.RightToes : HumanBodyBones.LeftToes);
            if (!l.upper || !l.lower || !l.foot) return null;
            l.bones.Add(l.upper);
            l.bones.Add(l.lower);
            foreach (var t in l.foot.GetComponentsInChildren<Transform>(true)) l.bones.Add(t);
            if (toes) foreach (var t in toes.GetComponentsInChildren<Transform>(true)) l.toes.Add(t);
            return l;
        }

        /// <summary>
        /// Turns the body mesh into the stocking mesh, working in bind-pose mesh space. Returns
        /// null when nothing lies below the cut line.
        /// </summary>
        Mesh Generate(Mesh src, Transform[] bones, List<Leg> legs)
        {
            int n0 = src.vertexCount;
            var vertices = src.vertices;
            var normals = src.normals;

            // 身体上的袜尖收紧形态键：先把它的最后一帧烘进顶点
            int squeezeIndex = src.GetBlendShapeIndex(LegDensify.SqueezeName);
            if (squeezeIndex >= 0)
            {
                var offsets = new Vector3[n0];
                src.GetBlendShapeFrameVertices(squeezeIndex, src.GetBlendShapeFrameCount(squeezeIndex) - 1, offsets, null, null);
                for (int i = 0; i < n0; i++) vertices[i] += offsets[i];
            }
            var bonesPerVertex = src.GetBonesPerVertex();
            var allBw = src.GetAllBoneWeights();
            var start = new int[n0];
            { int a = 0; for (int i = 0; i < n0; i++) { start[i] = a; a += bonesPerVertex[i]; } }
            var bindposes = src.bindposes;

            // ---- 按位置焊接（UV 接缝是双顶点）----
            var weldOf = new int[n0];
            var reps = new List<int>();
            var repOf = new Dictionary<Vector3Int, int>();
            for (int i = 0; i < n0; i++)
            {
                // Positions are quantised to 1e-5 mesh units, so seam duplicates land on one key.
                // reps keeps the first source vertex for each key.
                var p = vertices[i] * 100000f;
                var key = new Vector3Int(Mathf.RoundToInt(p.x), Mathf.RoundToInt(p.y), Mathf.RoundToInt(p.z));
                if (!repOf.TryGetValue(key, out int id)) { id = reps.Count; repOf[key] = id; reps.Add(i); }
                weldOf[i] = id;
            }
            int u0 = reps.Count;
            var uNormal = new Vector3[u0];
            // Normals of all duplicates are summed and renormalised. A near-zero sum falls back to
            // up.
            for (int i = 0; i < n0; i++) uNormal[weldOf[i]] += normals[i];
            for (int i = 0; i < u0; i++) uNormal[i] = uNormal[i].sqrMagnitude > 1e-12f ? uNormal[i].normalized : Vector3.up;

            // ---- 主导腿（每个焊接顶点）+ 脚趾权重----
            int[] side = new int[u0];              // -1：不属于任何一条腿
            var isToe = new bool[u0];
            var boneLeg = new Dictionary<int, int>();   var boneToes = new HashSet<int>();
            for (int bi = 0; bi < bones.Length; bi++)
                for (int li = 0; li < legs.Count; li++)
                {
                    if (bones[bi] && legs[li].bones.Contains(bones[bi])) boneLeg[bi] = li;
                    if (bones[bi] && legs[li].toes.Contains(bones[bi])) boneToes.Add(bi);
                }
            for (int wi = 0; wi < u0; wi++)
            {
                int v = reps[wi];
                side[wi] = -1;
                var tw = new float[legs.Count];
                float toeW = 0f;
                for (int i = 0; i < bonesPerVertex[v]; i++)
                {
                    var bw = allBw[start[v] + i];
                    if (boneLeg.TryGetValue(bw.boneIndex, out int li)) tw[li] += bw.weight;
                    if (boneToes.Contains(bw.boneIndex)) toeW += bw.weight;
                }
                // A leg claims the vertex when its summed bone weight is at least 0.5. If two legs
                // both qualify, the later one wins.
                for (int li = 0; li < legs.Count; li++) if (tw[li] >= 0.5f) side[wi] = li;
                isToe[wi] = toeW >= 0.5f;
            }

            // ---- 每条腿的参考坐标 ----
            float scale = 1f;
            var bandS = new float[u0];

            // Recovers a bone's bind-pose position in mesh space by applying its inverse bind pose
            // to the origin. Returns zero for bones not in the array.
            Vector3 BonePos(Transform bt)
            {
                int i = System.Array.IndexOf(bones, bt);
                return i < 0 ? Vector3.zero : bindposes[i].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            var frames = new List<(Vector3 hip, Vector3 knee, Vector3 ankle, Vector3 up, float band, Vector3[] path, Vector3 across, (Vector3 shin, Vector3 fwd) dir)>();
            for (int li = 0; li < legs.Count; li++)
            {
                var l = legs[li];
                Vector3 hip = BonePos(l.upper), knee = BonePos(l.lower), ankle = BonePos(l.foot);
                float rest = (knee - ankle).magnitude;
                // World shin length over bind-pose shin length converts mesh units to metres. It
                // stays at 1 if the bind shin is degenerate.
                float live = (l.lower.position - l.foot.position).magnitude;
                if (rest > 1e-6f) scale = live / rest;

                Vector3 up = (hip - knee).normalized;
                float band = (bandAboveKnee + contactStrip) / scale; // 参考线比袜口再高一条接触阴影
                Vector3 shin = (knee - ankle).normalized;

                // 脚的朝向：优先用脚趾骨；没有就取 +Z 垂直于小腿的分量
                Vector3 fwd = Vector3.zero; float fMax = 0f; Vector3 far = ankle;
                // Uses the direction from the ankle to whichever toe bone the set enumerates
                // first.
                foreach (var t in l.toes) { fwd = BonePos(t) - ankle; break; }
                if (fwd == Vector3.zero)
                    fwd = Vector3.Cross(Vector3.Cross(shin, Vector3.forward), shin);
                fwd -= shin * Vector3.Dot(fwd, shin);
                fwd.Normalize();
                // 这条腿沿脚的方向最远的顶点
                for (int wi = 0; wi < u0; wi++)
                {
                    if (side[wi] != li) continue;
                    float f = Vector3.Dot(vertices[reps[wi]] - ankle, fwd);
                    if (f > fMax) { fMax = f; far = vertices[reps[wi]]; }
                }
                // This simplifies to ankle + 0.6 * (far - ankle), a point 60% of the way from the
                // ankle to the toe tip.
                var toeMid = ankle + fwd * fMax * 0.6f + (far - ankle - fwd * fMax) * 0.6f;
                var across = Vector3.Cross(shin, fwd).normalized;

                // The path is the centreline used for UVs: reference point above the knee, knee,
                // ankle, mid-foot, toe tip.
                frames.Add((hip, knee, ankle, up, band, new[] { knee + up * band, knee, ankle, toeMid, far }, across, (shin, fwd)));
            }

            for (int wi = 0; wi < u0; wi++)
            {
                if (side[wi] < 0) { bandS[wi] = -1f; continue; }
                var fr = frames[side[wi]];
                // For example, with band = 18 units and a vertex 10 units above the knee along the
                // thigh axis, bandS = 8, so the vertex is kept.
                bandS[wi] = fr.band - Vector3.Dot(vertices[reps[wi]] - fr.knee, fr.up); // >= 0：在参考线以下
            }

            // ================================================================
            // 1) 切出参考线以下的部分：跨过参考线的三角形在线上切开
            // ================================================================
            var srcs = new List<Src>();
            var vSide = new List<int>();
            var idOfWeld = new Dictionary<int, int>();
            var idOfCut = new Dictionary<long, int>();
            // The key is the unordered edge, so both triangles sharing an edge reuse one cut
            // vertex. With sa = 2 and sb = -6, lam = 0.25, where bandS interpolates to zero.
            int Cut(int a, int b)
            {
                long key = a < b ? ((long)a << 32) | (uint)b : ((long)b << 32) | (uint)a;
                if (idOfCut.TryGetValue(key, out int id)) return id;
                float sa = bandS[a], sb = bandS[b];
                float lam = sa / (sa - sb);
                id = srcs.Count;
                srcs.Add(new Src { a = a, b = b, lam = Mathf.Clamp01(lam) });
                vSide.Add(side[a]);
                idOfCut[key] = id;
                return id;
            }
            int V(int w)
            {
                if (!idOfWeld.TryGetValue(w, out int id))
                {
                    id = srcs.Count;
                    srcs.Add(new Src { a = w, b = w, lam = 0f });
                    vSide.Add(side[w]);
                    idOfWeld[w] = id;
                }
                return id;
            }

            var srcTri = src.triangles;
            var tris = new List<int>();
            var seen = new HashSet<(int, int, int)>();
            for (int t = 0; t < srcTri.Length; t += 3)
            {
                int a = weldOf[srcTri[t]], b = weldOf[srcTri[t + 1]], c = weldOf[srcTri[t + 2]];
                // Skips triangles that collapse once their corners are welded.
                if (a == b || b == c || c == a) continue;
                // Keeps only triangles whose three corners belong to the same leg. Anything
                // spanning legs or reaching the torso is dropped.
                if (side[a] < 0 || side[a] != side[b] || side[a] != side[c]) continue;
                var key = Sort3(a, b, c);
                // After welding, the duplicate triangles on either side of a UV seam would share a
                // sorted key, so only the first is kept.
                if (!seen.Add(key)) continue;

                bool ba = bandS[a] >= 0, bb = bandS[b] >= 0, bc = bandS[c] >= 0;
                int cnt = (ba ? 1 : 0) + (bb ? 1 : 0) + (bc ? 1 : 0);
                if (cnt == 0) continue;
                if (cnt == 3) { tris.Add(V(a)); tris.Add(V(b)); tris.Add(V(c)); continue; }

                // 旋转顺序让"孤立的一侧"在前
                for (int rot = 0; rot < 3; rot++)
                {
                    bool aIn = bandS[a] >= 0;
                    if (cnt == 1 && aIn || cnt == 2 && !aIn) break;
                    int tmp = a; a = b; b = c; c = tmp;
                }

                int p = Cut(a, b), q = Cut(a, c);
                // With one corner inside, the small triangle a, p, q remains. With two inside, the
                // quad p, b, c, q is split into two triangles.
                if (cnt == 1) { tris.Add(V(a)); tris.Add(p); tris.Add(q); }
                else { tris.Add(p); tris.Add(V(b)); tris.Add(V(c)); tris.Add(p); tris.Add(V(c)); tris.Add(q); }
            }

            int n = srcs.Count;
            if (n == 0) return null;

            var pos = new Vector3[n];
            var nrm = new Vector3[n];
            var isToeN = new bool[n];
            for (int u = 0; u < n; u++)
            {
                var s = srcs[u];
                pos[u] = Vector3.Lerp(vertices[reps[s.a]], vertices[reps[s.b]], s.lam);
                nrm[u] = Vector3.Lerp(uNormal[s.a], uNormal[s.b], s.lam).normalized;
                isToeN[u] = isToe[s.a] && isToe[s.b];
            }

            // 邻居表
            var adj = new List<int>[n];
            for (int u = 0; u < n; u++) adj[u] = new List<int>(6);
            for (int t = 0; t < tris.Count; t += 3)
                for (int k = 0; k < 3; k++)
                {
                    int a = tris[t + k], b = tris[t + (k + 1) % 3];
                    if (!adj[a].Contains(b)) adj[a].Add(b);
                    if (!adj[b].Contains(a)) adj[b].Add(a);
                }

            // ================================================================
            // 2) 袜尖贴平权重（0 = 不动，1 = 袜尖完全贴平）
            // ================================================================
            var oz = new float[n];
            for (int li = 0; li < frames.Count; li++)
            {
                var fr = frames[li];

                Transform toeBone = null;
                // The toe root's distance ahead of the ankle marks where the flattening reaches
                // full weight.
                foreach (var t in legs[li].toes) if (!legs[li].toes.Contains(t.parent)) toeBone = t;
                float tip = toeBone ? Vector3.Dot(BonePos(toeBone) - fr.ankle, fr.dir.fwd) : 0f;

                float maxH = 0f;
                for (int v = 0; v < n; v++) if (vSide[v] == li) maxH = Mathf.Max(maxH, Vector3.Dot(pos[v] - fr.ankle, fr.dir.fwd));
                if (!toeBone) tip = 0.7f * maxH; // 没有脚趾骨时，取脚长的 70% 当脚趾根
                float t0 = tip - toeRamp * (maxH - tip);

                float t1 = tip;
                for (int v = 0; v < n; v++)
                    if (vSide[v] == li)
                    {
                        var d = pos[v] - fr.ankle;
                        // Only vertices in the lower half of the shin height receive a toe weight.
                        // Others stay at 0.
                        if (Vector3.Dot(d, fr.dir.shin) > 0.5f * Vector3.Dot(fr.knee - fr.ankle, fr.dir.shin)) continue; // 小腿上半截不算
                        // Smoothstep of the forward distance between t0 and t1. Vertices past the
                        // toe root get 1.
                        oz[v] = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((Vector3.Dot(d, fr.dir.fwd) - t0) / Mathf.Max(1e-6f, t1 - t0)));
                    }
            }

            // 袜尖区域按邻居平均
            var px = (Vector3[])pos.Clone();
            var sm = new Vector3[n];
            for (int step = 0; step < toeSmooth; step++)
            {
                for (int v = 0; v < n; v++)
                {
                    // Zero-weight vertices stay pinned, which anchors the smoothed toe to the
                    // untouched leg.
                    if (oz[v] <= 0f || adj[v].Count == 0) { sm[v] = pos[v]; continue; }
                    Vector3 a = Vector3.zero;
                    foreach (var q in adj[v]) a += pos[q];
                    a /= adj[v].Count;
                    var c = Vector3.Lerp(pos[v], a, 0.5f * oz[v]);
                    // 不低于平滑前的表面
                    float m = Vector3.Dot(c - px[v], nrm[v]);
                    if (m < 0f) c -= nrm[v] * m;
                    sm[v] = c;
                }
                (pos, sm) = (sm, pos);
            }

            // ================================================================
            // 3) 袜尖整形：沿脚的方向分层，每层的截面取凸包，凹进去的点推到凸包上
            // ================================================================
            float layer = 0.004f / scale; // 4 毫米一层

            for (int li = 0; li < frames.Count; li++)
            {
                var fr = frames[li];

                // 完全贴平的袜尖顶点
                var ring = new List<int>();
                for (int v = 0; v < n; v++)
                    if (vSide[v] == li && oz[v] >= 1f) ring.Add(v);
                if (ring.Count < 3) continue;

                var h2 = new float[ring.Count];
                var uvp = new Vector2[ring.Count];
                for (int k = 0; k < ring.Count; k++)
                {
                    var d = pos[ring[k]] - fr.ankle;
                    h2[k] = Vector3.Dot(d, fr.dir.fwd);
                    // Coordinates in the plane across the foot, perpendicular to the forward axis.
                    uvp[k] = new Vector2(Vector3.Dot(d, fr.across), Vector3.Dot(d, fr.dir.shin));
                }

                var npos = new Vector3[ring.Count];
                var polyList = new List<Vector2>();
                for (int k = 0; k < ring.Count; k++)
                {
                    polyList.Clear();
                    // Each vertex gets its own slice: every ring vertex within one layer of its
                    // forward height.
                    for (int q = 0; q < ring.Count; q++)
                        if (Mathf.Abs(h2[q] - h2[k]) < layer) polyList.Add(uvp[q]);

                    var hull = Hull(polyList);
                    npos[k] = pos[ring[k]];
                    // Inside rejects points on or near the hull, so hull vertices stay put and
                    // only points in dips move to the nearest hull edge.
                    if (hull.Count >= 3 && Inside(hull, uvp[k]))
                    {
                        var target = ClosestOnHull(hull, uvp[k]);
                        npos[k] += fr.across * (target.x - uvp[k].x) + fr.dir.shin * (target.y - uvp[k].y); // 只在截面内移动
                    }
                }
                // Results are written after all slices are computed, so no slice sees positions
                // already moved in this step.
                for (int k = 0; k < ring.Count; k++) pos[ring[k]] = npos[k];
            }

            // 整形结果再平滑一次（去掉折线边）
            px = (Vector3[])pos.Clone();
            for (int step = 0; step < 6; step++)
            {
                for (int v = 0; v < n; v++)
                {
                    if (oz[v] <= 0f || adj[v].Count == 0) { sm[v] = pos[v]; continue; }
                    Vector3 a = Vector3.zero;
                    foreach (var q in adj[v]) a += pos[q];
                    a /= adj[v].Count;
                    var c = Vector3.Lerp(pos[v], a, 0.4f * oz[v]);
                    float m = Vector3.Dot(c - px[v], nrm[v]);
                    if (m < 0f) c -= nrm[v] * m;
                    sm[v] = c;
                }
                (pos, sm) = (sm, pos);
            }

            // 袜尖绷平：反复平滑出一层包络（不比脚趾顶低太多），再按 toeDefinition 混回原来的起伏
            if (toeDefinition < 1f)
            {
                var uneven = (Vector3[])pos.Clone();         // 脚尖原先的起伏
                var target = (Vector3[])pos.Clone();
                float keep = toeShave / scale;               // 脚趾顶最多被压下去多少
                // Twelve rounds of four relaxation passes each. After every round the envelope is
                // lifted back toward the toe tops.
                for (int iter = 0; iter < 12; iter++)
                {
                    for (int pass = 0; pass < 4; pass++)
                    {
                        for (int v = 0; v < n; v++)
                        {
                            if (oz[v] <= 0f || adj[v].Count == 0) { sm[v] = target[v]; continue; }
                            Vector3 a = Vector3.zero;
                            foreach (var q in adj[v]) a += target[q];
                            a /= adj[v].Count;
                            sm[v] = Vector3.Lerp(target[v], a, 0.6f * oz[v]);
                        }
                        (target, sm) = (sm, target);
                    }
                    for (int v = 0; v < n; v++)
                    {
                        // For example, with keep = 0.001 and the original surface 0.003 above the
                        // envelope, the envelope is raised by 0.002.
                        float high = Vector3.Dot(uneven[v] - target[v], nrm[v]) - keep;
                        if (high > 0f) target[v] += nrm[v] * high; // 包络低于脚趾顶太多时往上抬
                    }
                }
                for (int v = 0; v < n; v++)
                    if (oz[v] > 0f)
                        pos[v] = Vector3.Lerp(target[v], uneven[v], Mathf.Lerp(1f, toeDefinition, oz[v]));
            }

            // With oz = 0.5, the offset is 0.0011 m, divided by scale to convert to mesh units.
            for (int v = 0; v < n; v++) pos[v] += nrm[v] * Mathf.Lerp(offset, toeOffset, oz[v]) / scale;

            // ================================================================
            // 4) UV + 展开数据
            // ================================================================
            var uv = new Vector2[n];
            var tang = new Vector4[n];   // 沿中心线的方向
            var radius = new float[n];   // 离中心线多远（世界尺寸）

            // Projects each vertex onto the closest point of its leg's centreline polyline and
            // records the arc length up to that point.
            for (int u = 0; u < n; u++)
            {
                var fr = frames[vSide[u]];
                var path = fr.path;       // 中心线：参考线 → 膝盖 → 脚踝 → 脚尖
                float arc = 0f;
                float best = float.MaxValue;
                float bestArc = 0f;
                var bestDir = Vector3.down;
                var bestP = pos[u];
                for (int i = 0; i < path.Length - 1; i++)
                {
                    var e = path[i + 1] - path[i];
                    float len = e.magnitude;
                    if (len < 1e-6f) continue;
                    var dir = e / len;
                    float s = Mathf.Clamp(Vector3.Dot(pos[u] - path[i], dir), 0f, len);
                    var p = path[i] + dir * s;
                    float dist = (pos[u] - p).sqrMagnitude;
                    if (dist < best) { best = dist; bestArc = arc + s; bestDir = dir; bestP = p; }
                    arc += len;
                }

                // On the knee-to-ankle segment this axis equals the foot-forward direction, so u =
                // 0.5 faces the front and the u = 0/1 seam runs down the back.
                var up = -Vector3.Cross(fr.across, bestDir).normalized;
                var surf = pos[u] - bestP;
                surf -= bestDir * Vector3.Dot(surf, bestDir);
                float ang = Mathf.Atan2(Vector3.Dot(surf, fr.across), Vector3.Dot(surf, up));

                // v is the distance along the centreline in metres, minus contactStrip, so it
                // grows toward the toe.
                uv[u] = new Vector2(ang / (2f * Mathf.PI) + 0.5f, bestArc * scale - contactStrip);
                radius[u] = surf.magnitude * scale;
                // Tangent follows the centreline, with its normal component removed. It falls back
                // to the raw direction when they are parallel.
                var tn = bestDir - nrm[u] * Vector3.Dot(bestDir, nrm[u]);
                tn = tn.sqrMagnitude > 1e-10f ? tn.normalized : bestDir;
                tang[u] = new Vector4(tn.x, tn.y, tn.z, 1f);
            }
            UV = uv;

            // ---- 每条腿的参考长度 + 相对粗细 ----
            var spread = new Vector4[n];
            var chain = new Vector4[n];
            for (int li = 0; li < frames.Count; li++)
            {
                var path = frames[li].path;
                float toKnee = (path[0] - path[1]).magnitude;
                // The v coordinates at the knee and ankle, packed per vertex for the shader.
                float ankleV = (toKnee + (path[1] - path[2]).magnitude) * scale - contactStrip;
                float kneeV = toKnee * scale - contactStrip;

                for (int u = 0; u < n; u++)
                    if (vSide[u] == li) chain[u] = new Vector4(legs[li].right ? 1f : 0f, kneeV, ankleV, 0f);

                // 脚踝上方和袜口下方的粗细（中位数）
                var w = new List<float>(); var gLen = new List<float>(); float maxV = 0f;
                for (int u = 0; u < n; u++)
                {
                    if (vSide[u] != li) continue;
                    maxV = Mathf.Max(maxV, uv[u].y);
                    // Samples radii in v between 3 and 5 cm above the ankle. The median stands for
                    // ankle thickness.
                    if (Mathf.Abs(uv[u].y - (ankleV - 0.04f)) < 0.01f) w.Add(radius[u]);
                    // Samples radii 1 to 3 cm below the band top. The median stands for thigh
                    // thickness.
                    if (uv[u].y > 0.01f && uv[u].y < 0.03f) gLen.Add(radius[u]);
                }
                w.Sort(); gLen.Sort();
                // Defaults of 0.03 and 0.06 m are used when a sample band has no vertices.
                float wMed = w.Count > 0 ? w[w.Count / 2] : 0.03f;
                float gMed = gLen.Count > 0 ? gLen[gLen.Count / 2] : 0.06f;

                for (int u = 0; u < n; u++)
                {
                    if (vSide[u] != li) continue;
                    // For example, with ankle 0.035, thigh 0.075 and radius 0.055, t = 0.5. The
                    // foot past the ankle is forced to 0.
                    float t = Mathf.Clamp01((radius[u] - wMed) / Mathf.Max(1e-4f, gMed - wMed));
                    if (uv[u].y > ankleV) t = 0f;
                    // Packed as relative thickness, toe weight, radius in metres, and the leg's
                    // maximum v.
                    spread[u] = new Vector4(t, oz[u], radius[u], maxV);
                }
            }

            // ================================================================
            // 5) UV 接缝：跨 u = 0/1 的三角形把 u 小的那侧顶点复制一份
            // ================================================================
            var dup = new Dictionary<int, int>();
            var extra = new List<int>();
            // Each base vertex gets at most one duplicate, appended after index n.
            int Dup(int v)
            {
                if (!dup.TryGetValue(v, out int id)) { id = n + extra.Count; extra.Add(v); dup[v] = id; }
                return id;
            }
            int Base(int u) => u >= n ? extra[u - n] : u;

            for (int t = 0; t < tris.Count; t += 3)
            {
                float mn = Mathf.Min(uv[tris[t]].x, Mathf.Min(uv[tris[t + 1]].x, uv[tris[t + 2]].x));
                float mx = Mathf.Max(uv[tris[t]].x, Mathf.Max(uv[tris[t + 1]].x, uv[tris[t + 2]].x));
                // A spread over 0.5 means the triangle wraps around the seam. For example, corners
                // at 0.97, 0.98 and 0.02 get the third replaced by a duplicate with u = 1.02.
                if (mx - mn <= 0.5f) continue;
                for (int k = 0; k < 3; k++)
                    if (uv[tris[t + k]].x < 0.5f) tris[t + k] = Dup(tris[t + k]);
            }

            // ---- 组装 ----
            int extraN = extra.Count;
            var mesh = new Mesh { name = "Stockings_ThighHigh (generated)" };
            // Beyond 65535 vertices, 16-bit indices cannot address the mesh.
            if (n + extraN > 65535) mesh.indexFormat = UnityEngine.Rendering.IndexFormat.UInt32;
            var vs = new Vector3[n + extraN];
            var ns = new Vector3[n + extraN];
            var uvm = new Vector2[n + extraN];
            var tg = new Vector4[n + extraN];
            for (int u = 0; u < n + extraN; u++)
            {
                int v = Base(u);
                vs[u] = pos[v]; ns[u] = nrm[v]; uvm[u] = uv[v]; tg[u] = tang[v];
                if (u >= n) uvm[u].x += 1f; // 复制出的接缝顶点 u 加 1，三角形就不会横跨整张贴图
            }
            mesh.vertices = vs;
            mesh.uv = uvm;
            var extra2 = new Vector4[n + extraN];
            for (int u = 0; u < n + extraN; u++) extra2[u] = spread[Base(u)];
            mesh.SetUVs(1, extra2);
            var ch2 = new Vector4[n + extraN];
            for (int u = 0; u < n + extraN; u++) ch2[u] = chain[Base(u)];
            mesh.SetUVs(2, ch2);
            mesh.SetTriangles(tris, 0);
            mesh.RecalculateNormals();
            var finalNormals = mesh.normals;
            for (int u = n; u < n + extraN; u++)
            {
                // RecalculateNormals sees each seam pair as separate vertices, so their normals
                // are averaged to avoid a shading line.
                var sum = finalNormals[u] + finalNormals[Base(u)];
                finalNormals[Base(u)] = finalNormals[u] = sum.normalized;
            }

            // 袜尖法线平滑（去掉绷平处的折痕）
            var smN = new Vector3[n];
            // Iterates over base vertices only, using the pre-seam adjacency. The duplicates then
            // copy their base normals.
            for (int step = 0; step < toeNormalSmooth; step++)
            {
                for (int u = 0; u < n; u++)
                {
                    if (oz[u] <= 0f || adj[u].Count == 0) { smN[u] = finalNormals[u]; continue; }
                    var ns0 = finalNormals[u];
                    foreach (var q in adj[u]) ns0 += finalNormals[q];
                    smN[u] = Vector3.Slerp(finalNormals[u], ns0.normalized, oz[u]);
                }
                for (int u = 0; u < n; u++) finalNormals[u] = smN[u];
            }
            for (int u = n; u < n + extraN; u++) finalNormals[u] = finalNormals[Base(u)];
            mesh.normals = finalNormals;

            mesh.tangents = tg;

            // Bind poses match the body's, which lets the renderer reuse the body's bone array.
            mesh.bindposes = bindposes;
            var bonesPerVertexNat = new NativeArray<byte>(n + extraN, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var bws = new List<BoneWeight1>((n + extraN) * 4);
            // Weights are blended like positions. For lam = 0.25, a = {thigh 1} and b = {thigh
            // 0.6, shin 0.4}, the result is thigh 0.9 and shin 0.1.
            for (int u = 0; u < n + extraN; u++)
            {
                var s = srcs[Base(u)];
                var d = new Dictionary<int, float>();
                void Acc(int v, float w)
                {
                    for (int i = 0; i < bonesPerVertex[v]; i++)
                    {
                        var bw = allBw[start[v] + i];
                        d[bw.boneIndex] = d.TryGetValue(bw.boneIndex, out float old) ? old + bw.weight * w : bw.weight * w;
                    }
                }
                Acc(reps[s.a], 1f - s.lam);
                if (s.lam > 0f) Acc(reps[s.b], s.lam);

                var bonesV = new List<BoneWeight1>();
                foreach (var kv in d) if (kv.Value > 1e-4f) bonesV.Add(new BoneWeight1 { boneIndex = kv.Key, weight = kv.Value });
                // Heaviest first, the top four are kept and renormalised to sum to 1.
                bonesV.Sort((p, q) => q.weight.CompareTo(p.weight));
                if (bonesV.Count > 4) bonesV.RemoveRange(4, bonesV.Count - 4);
                float sum = 0f; foreach (var bw in bonesV) sum += bw.weight;
                for (int i = 0; i < bonesV.Count; i++) { var bw = bonesV[i]; bw.weight /= sum; bonesV[i] = bw; }
                bonesPerVertexNat[u] = (byte)bonesV.Count;
                bws.AddRange(bonesV);
            }
            var bwNative = new NativeArray<BoneWeight1>(bws.ToArray(), Allocator.Temp);
            mesh.SetBoneWeights(bonesPerVertexNat, bwNative);
            bonesPerVertexNat.Dispose();
            bwNative.Dispose();

            // 形态键：沿用来源最后一帧的位移
            var v0 = new Vector3[n0];
            var dv = new Vector3[n + extraN];
            for (int bi = 0; bi < src.blendShapeCount; bi++)
            {
                int last = src.GetBlendShapeFrameCount(bi) - 1;
                src.GetBlendShapeFrameVertices(bi, last, v0, null, null);
                if (bi == squeezeIndex) System.Array.Clear(v0, 0, v0.Length); // 已经烘进去了，再放就重复了
                for (int u = 0; u < n + extraN; u++)
                {
                    var s = srcs[Base(u)];
                    dv[u] = Vector3.Lerp(v0[reps[s.a]], v0[reps[s.b]], s.lam);
                }
                mesh.AddBlendShapeFrame(src.GetBlendShapeName(bi), src.GetBlendShapeFrameWeight(bi, last), dv, null, null);
            }

            mesh.bounds = src.bounds;
            return mesh;
        }

        struct Src { public int a, b; public float lam; }

        /// <summary>
        /// Monotone-chain hull. The &lt;= 0 test drops collinear points, leaving a
        /// counter-clockwise loop with no repeated endpoint. Fewer than three points come back
        /// sorted.
        /// </summary>
        static List<Vector2> Hull(List<Vector2> p)
        {
            var pts = new List<Vector2>(p);
            pts.Sort((x, y) => x.x != y.x ? x.x.CompareTo(y.x) : x.y.CompareTo(y.y));
            float Cross(Vector2 o, Vector2 u, Vector2 v) => (u.x - o.x) * (v.y - o.y) - (u.y - o.y) * (v.x - o.x);
            if (pts.Count < 3) return pts;
            var h = new List<Vector2>();
            foreach (var q in pts)
            {
                while (h.Count >= 2 && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0f) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            int lo = h.Count + 1;
            for (int i = pts.Count - 2; i >= 0; i--)
            {
                var q = pts[i];
                while (h.Count >= lo && Cross(h[h.Count - 2], h[h.Count - 1], q) <= 0f) h.RemoveAt(h.Count - 1);
                h.Add(q);
            }
            h.RemoveAt(h.Count - 1);
            return h;
        }

        /// <summary>
        /// Requires the point to be strictly left of every edge of the counter-clockwise hull.
        /// </summary>
        static bool Inside(List<Vector2> h, Vector2 q)
        {
            for (int e = 0; e < h.Count; e++)
            {
                var a = h[e];
                var d = h[(e + 1) % h.Count];
                if ((d.x - a.x) * (q.y - a.y) - (d.y - a.y) * (q.x - a.x) < 1e-9f) return false;
            }
            return true;
        }

        /// <summary>
        /// Clamps the projection onto each edge segment and keeps the nearest result.
        /// </summary>
        static Vector2 ClosestOnHull(List<Vector2> h, Vector2 q)
        {
            float best = float.MaxValue;
            Vector2 bestP = q;
            for (int e = 0; e < h.Count; e++)
            {
                var a = h[e];
                var d = h[(e + 1) % h.Count] - a;
                float t = d.sqrMagnitude > 1e-12f ? Mathf.Clamp01(Vector2.Dot(q - a, d) / d.sqrMagnitude) : 0f;
                var p = a + d * t;
                float dist = (p - q).sqrMagnitude;
                if (dist < best) { best = dist; bestP = p; }
            }
            return bestP;
        }

        // ------------------------------------------------------------------

        // 袜口勒肉：身体上的形态键——袜口那一圈往里压，上沿的肉往外鼓。
        Vector3[] BandShape(Mesh src, Transform[] bones, List<Leg> legs)
        {
            int n0 = src.vertexCount;
            var verts = src.vertices;
            var normals = src.normals;
            var bindposes = src.bindposes;

            Vector3 BonePos(Transform bt)
            {
                int i = System.Array.IndexOf(bones, bt);
                return i < 0 ? Vector3.zero : bindposes[i].inverse.MultiplyPoint3x4(Vector3.zero);
            }

            var bonesPerVertex = src.GetBonesPerVertex();
            var allBw = src.GetAllBoneWeights();
            var result = new Vector3[n0];

            foreach (var l in legs)
            {
                int ui = System.Array.IndexOf(bones, l.upper), li = System.Array.IndexOf(bones, l.lower);
                Vector3 hip = BonePos(l.upper), knee = BonePos(l.lower), ankle = BonePos(l.foot);
                // 缩放 = 当前小腿长 / 静止小腿长
                float rest = (knee - ankle).magnitude;
                float live = (l.lower.position - l.foot.position).magnitude;
                float k = rest > 1e-6f ? live / rest : 1f;
                var up = (hip - knee).normalized;                     // 大腿方向（往上）

                float a = bandAboveKnee / k;                          // 袜口上沿离膝盖的高度
                float wt = weltWidth / k;                             // 袜口加厚那一圈的宽度
                float indent = bandIndent / k;
                float bulge = bandBulge / k;
                float bh = bulgeHeight / k;
                float eps = 0.001f / k;                                // 1 毫米的过渡单位

                // Running offset into the flat weight list. It is advanced before the continue, so
                // skipped vertices still move it.
                int start = 0;
                for (int v = 0; v < n0; v++)
                {
                    // 只看大腿/小腿骨权重够大的顶点
                    float w = 0f;
                    for (int i = 0; i < bonesPerVertex[v]; i++)
                    {
                        var bw = allBw[start + i];
                        if (bw.boneIndex == ui || bw.boneIndex == li) w += bw.weight;
                    }
                    start += bonesPerVertex[v];
                    if (w < 0.5f) continue;

                    float t = Vector3.Dot(verts[v] - knee, up) - a; // 离袜口上沿的高度（往上为正）
                    if (t < -wt - 2 * eps || t > bh) continue;

                    // 袜口那一圈往里压，上沿往外鼓
                    float cinch = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((t + wt) / (8f * eps)))
                                 * (1f - Mathf.SmoothStep(0f, 1f,   Mathf.Clamp01((t + eps) / (4f * eps))));
                    // With scale 1 and bulgeHeight 0.03, the curl rises from 0 to 0.006 and then
                    // fades out by 0.03.
                    float curl  = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01(t / (6f * eps)))
                                 * (1f - Mathf.SmoothStep(0f, 1f,   Mathf.Clamp01((t - 6f * eps) / (bh - 6f * eps))));
                    float amount = -indent * cinch + bulge * curl;

                    // Fades the effect near the edge of the leg weighting. It is full at weight ≥
                    // 0.75, and a weight of 0.6 gives 0.4.
                    result[v] = normals[v].normalized * (amount * Mathf.Clamp01((w - 0.5f) * 4f));
                }
            }
            return result;
        }

        /// <summary>
        /// Three compare-swaps sort ascending, producing an order-independent key for a triangle's
        /// corners.
        /// </summary>
        static (int, int, int) Sort3(int a, int b, int c)
        {
            if (a > b) { int t = a; a = b; b = t; }
            if (b > c) { int t = b; b = c; c = t; }
            if (a > b) { int t = a; a = b; b = t; }
            return (a, b, c);
        }
    }
}
