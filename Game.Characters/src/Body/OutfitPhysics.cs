/*
 * Builds Magica Cloth 2 simulations once, in Start. The hoodie mesh becomes a mesh cloth whose
 * vertices are classed Move, Fixed or Invalid from their bone weights. Hair, ears, tail and hoodie
 * strings become bone cloths rooted at named transforms. Collision shapes are new GameObjects:
 * spheres and capsules on humanoid bones, capsule rows under the chair, world-space capsule rows
 * over each furniture surface, and a floor plane. NewCloth makes each cloth inactive, Start fills
 * in its settings and colliders, and Run then activates and builds it. Collider objects are kept
 * in made and destroyed in OnDestroy, and LateUpdate recomputes DeskOn and SeatOn each frame.
 */
using System.Collections.Generic;
using MagicaCloth2;
using Game.Contracts;
using Unity.Collections;
using UnityEngine;

namespace Game.Characters.Body
{
    /// <summary>
    /// 给卫衣（袖口、下摆）、头发、耳朵、尾巴、绳子加 Magica Cloth 2 布料模拟，
    /// 再用挂在骨头、椅子和家具表面上的碰撞体把它们挡住 / 托住。
    /// <para>
    /// 先改好布料设置再 BuildAndRun，这个顺序不能换。
    /// </para>
    /// </summary>
    public sealed class OutfitPhysics : MonoBehaviour
    {
        [Header("卫衣")]
        [Tooltip("卫衣网格的名字")]
        public string hoodieMesh = "parker";
        /// <summary>
        /// Compared against f in HoodieAttributes: f is the vertex's projection on the
        /// forearm-to-hand bind segment, 0 at the lower-arm bone and 1 at the hand bone; f at or
        /// above this value is Move.
        /// </summary>
        [Tooltip("袖子从手肘（0）到手腕（1）：超过这个比例的部分能动")]
        public float sleeveMoveFrom = 0.55f;
        /// <summary>
        /// Vertices with f from this value up to sleeveMoveFrom are Fixed, and below it they stay
        /// Invalid (not simulated); if this exceeds sleeveMoveFrom the Fixed band is empty.
        /// </summary>
        [Tooltip("袖子：这个比例到上面那个比例之间固定（和不动的部分接上）")]
        public float sleeveFixFrom = 0.35f;
        /// <summary>
        /// Measured in the mesh's bind-pose space as hips bind height minus vertex height; with the
        /// defaults a vertex 0.05 below the hips lands between 0.035 and 0.07 and is Fixed.
        /// </summary>
        [Tooltip("下摆：比臀部骨骼低这么多（米，模型自己的尺寸）的部分能动")]
        public float hemMoveBelow = 0.07f;
        [Tooltip("下摆：低这么多到上面那个值之间固定")]
        public float hemFixBelow = 0.035f;
        /// <summary>
        /// Multiplied by the character scale factor before it reaches the motion constraint.
        /// </summary>
        [Tooltip("卫衣布料离动画位置最多偏多远（米），保持衣服的形状")]
        public float hoodieMaxDistance = 0.04f;
        /// <summary>
        /// World height where Start places the floor plane; the tail is the only cloth given this
        /// plane.
        /// </summary>
        [Tooltip("地面高度（米）")]
        public float floorY;
        [Header("尾巴")]
        [Tooltip("尾巴的重力（越大越往下垂，躺着时会贴着床）")]
        public float tailGravity = 3.0f;
        /// <summary>
        /// Becomes the tail's angle-restoration stiffness; it is lower than the 0.2 used for hair,
        /// so the tail keeps less of its rest shape.
        /// </summary>
        [Tooltip("尾巴保持自己形状的硬度")]
        public float tailStiffness = 0.15f;

        [Header("椅子（椅背碰撞，挂在椅子上跟着滑动 / 转动）")]
        [Tooltip("椅子（会动的那个物体）的名字；找不到就不加椅背碰撞")]
        public string chairName = "Chair";
        [Tooltip("椅背碰撞在椅子自己坐标里的位置：x = 前后（中心）、y = 从多高到多高、z = 左右半宽")]
        public float backX = -0.36f, backYFrom = 0.55f, backYTo = 1.15f, backHalfWidth = 0.25f, backRadius = 0.06f;
        [Tooltip("座面碰撞（椅子自己坐标）：前后从 / 到、高度（顶面）、左右半宽")]
        public float seatXFrom = -0.40f, seatXTo = 0.05f, seatTop = 0.49f, seatHalfWidth = 0.30f, seatRadius = 0.04f;

        /// <summary>
        /// Surfaces are world coordinates read only once in Start, so edits at runtime or moving
        /// the furniture do not move the collider rows.
        /// </summary>
        [Header("家具表面（有边界的碰撞面）")]
        [Tooltip("布料、头发、尾巴会被这些表面托住；超出边界就自然垂下去"
               + "（原来用无限大的平面，伸出桌边 / 床边还会被托在半空）")]
        public Surface[] surfaces = new Surface[]
        {
            // 书桌桌面
            new Surface { name = "Desk",       x = new Vector2(0.80f, 1.40f),  z = new Vector2(0.0f, 1.6f),    top = 0.766f, radius = 0.03f },
            // 床垫表面
            new Surface { name = "Mattress",   x = new Vector2(-1.40f, -0.48f),z = new Vector2(0.5f, 2.2f),    top = 0.460f, radius = 0.05f },
            // 枕头
            new Surface { name = "Pillow",     x = new Vector2(-1.22f, -0.88f),z = new Vector2(1.93f, 2.06f),  top = 0.640f, radius = 0.05f },
            // 靠背枕头
            new Surface { name = "BackPillow", x = new Vector2(-1.34f, -0.79f),z = new Vector2(2.06f, 2.28f),  top = 0.700f, radius = 0.06f },
        };

        /// <summary>
        /// An axis-aligned rectangle in world XZ plus a top height; each from/to pair may be given
        /// in either order because SurfaceRow uses Abs and Min.
        /// </summary>
        [System.Serializable] public class Surface
        {
            public string name;
            [Tooltip("顶面的范围（世界坐标）：x 从 / 到、z 从 / 到")] public Vector2 x, z;
            [Tooltip("顶面高度（米）")] public float top;
            /// <summary>
            /// SurfaceRow clamps this to at least 0.01.
            /// </summary>
            [Tooltip("胶囊半径（米）")] public float radius = 0.04f;
        }

        [Header("书桌 / 座面")]
        public string deskPoint = "Desk_Sit";
        [Tooltip("桌面离地多高（米）")]
        public float deskTop = 0.76f;
        /// <summary>
        /// Added with deskTop to the interaction point's height: a point at y 0 gives a plane at
        /// 0.766.
        /// </summary>
        [Tooltip("碰撞面比桌面高多少（米）：本子 / 鼠标垫的厚度")]
        public float deskLift = 0.006f;
        /// <summary>
        /// Counts entries of cloths that are not destroyed and report IsValid(); recomputed on
        /// every read.
        /// </summary>
        public int Running { get { int n = 0; foreach (MagicaCloth2.MagicaCloth c in cloths) if (c && c.IsValid()) n++; return n; } }
        public bool DeskOn { get; private set; }
        public bool SeatOn { get; private set; }

        private CharacterActor actor;
        private Animator anim;
        /// <summary>
        /// Every component made by NewCloth, including ones whose build failed; only Running reads
        /// it.
        /// </summary>
        private readonly List<MagicaCloth2.MagicaCloth> cloths = new List<MagicaCloth2.MagicaCloth>();
        /// <summary>
        /// Collider and plane objects created here; some are parented to the chair or left in world
        /// space, so they would not go away with this character unless OnDestroy destroys them.
        /// </summary>
        private readonly List<GameObject> made = new List<GameObject>();
        /// <summary>
        /// LateUpdate repositions these only when they are non-null.
        /// </summary>
        private Transform deskPlane, seatPlane;

        /// <summary>
        /// Start and LateUpdate both return early when this is missing.
        /// </summary>
        private void Awake() { actor = GetComponent<CharacterActor>(); }

        private void Start()
        {
            // Without an Animator no colliders or cloths are created, but LateUpdate still updates
            // DeskOn and SeatOn.
            if (!actor || !actor.Animator) return;
            // B() returns null until anim is set, so this must come before any bone lookup below.
            anim = actor.Animator;
            // 碰撞体和布料尺寸按 1.26 米的身高标定，按角色缩放换算
            float sc = transform.lossyScale.y / 1.26f;

            // ---- 布料碰撞体共用的球和胶囊（挂在骨头上）----
            MagicaSphereCollider head = Sphere(Find("PBCollider_Head") ?? B(HumanBodyBones.Head), 0.085f * sc, "Head");
            // Each radius is scaled by sc: at lossyScale.y 0.63, sc is 0.5 and this sphere gets
            // 0.0425. A transform named PBCollider_* is preferred over the humanoid bone when
            // present.
            MagicaSphereCollider chest = Sphere(Find("PBCollider_Chest") ?? B(HumanBodyBones.Chest), 0.085f * sc, "Chest");
            MagicaSphereCollider spine = Sphere(Find("PBCollider_Spine") ?? B(HumanBodyBones.Spine), 0.080f * sc, "Spine");
            MagicaSphereCollider hips = Sphere(Find("PBCollider_Hips") ?? B(HumanBodyBones.Hips), 0.090f * sc, "Hips");
            // The capsule spans the two thigh roots and is first created under the left upper leg.
            MagicaCapsuleCollider pelvis = Capsule(B(HumanBodyBones.LeftUpperLeg), B(HumanBodyBones.RightUpperLeg), 0.070f * sc, "Pelvis");
            // Moved under the hips while keeping its world pose, so it follows the hips instead of
            // rotating with the left thigh.
            if (pelvis && B(HumanBodyBones.Hips))
                pelvis.transform.SetParent(B(HumanBodyBones.Hips), true);
            MagicaCapsuleCollider thighL = Capsule(B(HumanBodyBones.LeftUpperLeg), B(HumanBodyBones.LeftLowerLeg), 0.060f * sc, "ThighL");
            MagicaCapsuleCollider thighR = Capsule(B(HumanBodyBones.RightUpperLeg), B(HumanBodyBones.RightLowerLeg), 0.060f * sc, "ThighR");
            // 前臂 + 掌心球：挡住袖口
            MagicaCapsuleCollider armL = Capsule(B(HumanBodyBones.LeftLowerArm), B(HumanBodyBones.LeftHand), 0.032f * sc, "ForearmL");
            MagicaCapsuleCollider armR = Capsule(B(HumanBodyBones.RightLowerArm), B(HumanBodyBones.RightHand), 0.032f * sc, "ForearmR");
            // Null when the hand or middle-proximal bone is missing; Colliders skips nulls.
            ColliderComponent palmL = HandSphere(false, 0.028f * sc);
            ColliderComponent palmR = HandSphere(true, 0.028f * sc);
            // 小腿（挡尾巴）
            MagicaCapsuleCollider shinL = Capsule(B(HumanBodyBones.LeftLowerLeg), B(HumanBodyBones.LeftFoot), 0.045f * sc, "ShinL");
            MagicaCapsuleCollider shinR = Capsule(B(HumanBodyBones.RightLowerLeg), B(HumanBodyBones.RightFoot), 0.045f * sc, "ShinR");
            // 地面
            ColliderComponent floor = Plane("Floor");
            if (floor) floor.transform.position = new Vector3(0f, floorY, 0f);
            // 椅背和座面碰撞（挂在椅子上跟着动）
            List<ColliderComponent> chairCols = ChairBack();
            chairCols.AddRange(ChairSeat());
            // 尾巴根部的胶囊（挡卫衣）
            MagicaCapsuleCollider tailA = Capsule(Find("Tail"), Find("Tail_001"), 0.022f * sc, "TailA");
            MagicaCapsuleCollider tailB = Capsule(Find("Tail_001"), Find("Tail_002"), 0.020f * sc, "TailB");

            // 肩头（上臂根部）的球：挡头发
            MagicaSphereCollider shL = Sphere(B(HumanBodyBones.LeftUpperArm), 0.05f * sc, "ShoulderL");
            MagicaSphereCollider shR = Sphere(B(HumanBodyBones.RightUpperArm), 0.05f * sc, "ShoulderR");

            // 家具表面（桌 / 床 / 枕头）
            List<ColliderComponent> surfCols = new List<ColliderComponent>();
            // Each surface becomes its own row of capsules; the same list is then handed to every
            // cloth.
            foreach (Surface sf in surfaces) surfCols.AddRange(SurfaceRow(sf));
            surfCols.AddRange(chairCols);   // 椅背 / 座面也进所有布料的碰撞表

            // ---- 卫衣：不动的部分（腰、袖根、领子）绑在骨头上跟着动，能动的部分（袖口、下摆）交给布料去摆 ----
            MagicaCloth2.VertexAttribute[] hoodieVA = HoodieAttributes(out SkinnedMeshRenderer hsmr);
            if (hoodieVA != null)
            {
                MagicaCloth2.MagicaCloth hood = NewCloth("Cloth_Hoodie", MagicaCloth2.ClothProcess.ClothType.MeshCloth);
                MagicaCloth2.ClothSerializeData sd = hood.SerializeData;
                // The attribute array below has one entry per vertex of this renderer's
                // sharedMesh, so the renderer and the array must come from the same mesh.
                sd.sourceRenderers.Add(hsmr);
                hood.GetSerializeData2().vertexAttributeList.Add(hoodieVA);
                sd.gravity = 3f;
                sd.damping.value = 0.1f;
                sd.radius.value = 0.01f * sc;
                sd.angleRestorationConstraint.useAngleRestoration = true;
                sd.angleRestorationConstraint.stiffness.value = 0.2f;
                sd.motionConstraint.useMaxDistance = true;
                sd.motionConstraint.maxDistance.value = hoodieMaxDistance * sc; // 离动画位置最多远这么多，保持衣服的形状
                // The hoodie is blocked by arms, palms, thighs, hips, pelvis and tail root, but
                // not by the chest or head spheres.
                Colliders(sd, new ColliderComponent[] { palmL, palmR, armL, armR, thighL, thighR, hips, pelvis, tailA, tailB });
                Colliders(sd, surfCols.ToArray());
                Run(hood);
            }

            // ---- 头发 ----
            List<Transform> hair = Bones("Hair_front", "Hair_side_L", "Hair_side_R", "Hair_back_root");
            if (hair.Count > 0)
            {
                MagicaCloth2.MagicaCloth h = NewCloth("Cloth_Hair", MagicaCloth2.ClothProcess.ClothType.BoneCloth);
                MagicaCloth2.ClothSerializeData sd = h.SerializeData;
                sd.rootBones.AddRange(hair);
                sd.gravity = 2f;
                sd.damping.value = 0.1f;
                sd.radius.value = 0.015f * sc;
                sd.angleRestorationConstraint.useAngleRestoration = true;
                sd.angleRestorationConstraint.stiffness.value = 0.2f;
                sd.angleLimitConstraint.useAngleLimit = true;           // 限初始方向 50°
                sd.angleLimitConstraint.limitAngle.value = 50f;
                // Hair collides with head, chest and shoulders, so it rests on the shoulders
                // instead of passing through them.
                Colliders(sd, new ColliderComponent[] { head, chest, shL, shR });
                Colliders(sd, surfCols.ToArray());
                Run(h);
            }

            // ---- 耳朵（两侧 + 呆毛）----
            List<Transform> ears = Bones("Ahoge", "Ear_L", "Ear_R");
            if (ears.Count > 0)
            {
                MagicaCloth2.MagicaCloth e = NewCloth("Cloth_Ears", MagicaCloth2.ClothProcess.ClothType.BoneCloth);
                MagicaCloth2.ClothSerializeData sd = e.SerializeData;
                sd.rootBones.AddRange(ears);
                sd.gravity = 0.5f;
                sd.damping.value = 0.25f;
                sd.radius.value = 0.012f * sc;
                sd.angleRestorationConstraint.useAngleRestoration = true;
                sd.angleRestorationConstraint.stiffness.value = 0.55f;
                sd.angleLimitConstraint.useAngleLimit = true;
                sd.angleLimitConstraint.limitAngle.value = 35f;
                Colliders(sd, surfCols.ToArray());
                Run(e);
            }

            // ---- 尾巴 ----
            List<Transform> tail = Bones("Tail");
            if (tail.Count > 0)
            {
                MagicaCloth2.MagicaCloth t = NewCloth("Cloth_Tail", MagicaCloth2.ClothProcess.ClothType.BoneCloth);
                MagicaCloth2.ClothSerializeData sd = t.SerializeData;
                sd.rootBones.AddRange(tail);
                sd.gravity = tailGravity;       // 越大越往下垂（躺着时贴着床）
                sd.damping.value = 0.08f;
                sd.radius.value = 0.020f * sc;
                sd.angleRestorationConstraint.useAngleRestoration = true;
                sd.angleRestorationConstraint.stiffness.value = tailStiffness;
                // Overrides the Point mode that NewCloth sets, so the tail collides along its
                // edges rather than only at its particles.
                sd.colliderCollisionConstraint.mode = MagicaCloth2.ColliderCollisionConstraint.Mode.Edge;
                // Only the tail gets the floor plane and the shin capsules.
                Colliders(sd, new ColliderComponent[] { hips, thighL, thighR, shinL, shinR, floor });
                Colliders(sd, surfCols.ToArray());
                Run(t);
            }

            // ---- 卫衣绳子 ----
            List<Transform> strings = Bones("String_L", "String_R");
            if (strings.Count > 0)
            {
                MagicaCloth2.MagicaCloth s = NewCloth("Cloth_Strings", MagicaCloth2.ClothProcess.ClothType.BoneCloth);
                MagicaCloth2.ClothSerializeData sd = s.SerializeData;
                sd.rootBones.AddRange(strings);
                sd.gravity = 5f;        // 绳子垂得住
                sd.damping.value = 0.1f;
                sd.radius.value = 0.01f * sc;
                sd.angleRestorationConstraint.useAngleRestoration = true;
                sd.angleRestorationConstraint.stiffness.value = 0.05f;
                Colliders(sd, new ColliderComponent[] { chest, spine, hips, thighL, thighR });
                Colliders(sd, surfCols.ToArray());
                Run(s);
            }
        }

        private void LateUpdate()
        {
            if (!actor) return;
            // 坐在书桌前时把桌面碰撞面移到桌面高度
            bool on = false;
            float y = 0f;
            // The desk check applies only when the actor is seated at exactly deskPoint.
            if (actor.Seated && actor.Place == deskPoint)
            {
                // A yaw of 350° against a point yaw of 10° gives a DeltaAngle of 20°, under 35°,
                // so it counts as facing the desk.
                InteractionPoint p = InteractionPoint.Find(deskPoint);
                // 面向书桌（方向偏差小于 35°）才算
                if (p && Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, p.Yaw)) < 35f)
                { on = true; y = p.Position.y + deskTop + deskLift; }
            }
            DeskOn = on;
            // When off, the plane is parked 100 m below the origin rather than disabled.
            if (deskPlane) deskPlane.position = on ? new Vector3(transform.position.x, y, transform.position.z) : Vector3.down * 100f;
            // 其它座位
            bool seatOn = false;
            float seatY = 0f;
            if (actor.Seated && !string.IsNullOrEmpty(actor.Place))
            {
                InteractionPoint p = InteractionPoint.Find(actor.Place);
                // Any other seated point with a positive seatHeight raises the seat plane to the
                // point's height plus that value.
                if (p && p.seatHeight > 0f && actor.Place != deskPoint) { seatOn = true; seatY = p.Position.y + p.seatHeight; }
            }
            SeatOn = seatOn;
            if (seatPlane) seatPlane.position = seatOn ? new Vector3(transform.position.x, seatY, transform.position.z) : Vector3.down * 100f;
        }

        /// <summary>
        /// Destroys only recorded collider and plane objects; cloth objects are children of this
        /// transform and are not in made.
        /// </summary>
        private void OnDestroy() { foreach (GameObject g in made) if (g) Destroy(g); }

        // ---- 卫衣按骨骼权重把顶点分成不动 / 能动 / 不参与模拟 ----

        private VertexAttribute[] HoodieAttributes(out SkinnedMeshRenderer smr)
        {
            smr = null;
            // Includes inactive children and takes the first renderer whose name matches.
            foreach (SkinnedMeshRenderer s in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                if (s.name == hoodieMesh) { smr = s; break; }
            // Reading vertices and bone weights requires a readable mesh, so an unreadable import
            // returns null here.
            if (!smr || !smr.sharedMesh || !smr.sharedMesh.isReadable)
            { Debug.LogWarning("[OutfitPhysics] 找不到可读的卫衣网格 " + hoodieMesh); return null; }
            Mesh mesh = smr.sharedMesh;
            Transform[] bones = smr.bones;
            // bindposes is indexed like smr.bones, so a bone index from Idx selects its matching
            // bind matrix.
            Matrix4x4[] bind = mesh.bindposes;

            // Returns -1 when the bone is absent or does not skin this mesh.
            int Idx(HumanBodyBones hb)
            { Transform t = B(hb); return t ? System.Array.IndexOf(bones, t) : -1; }
            // Column 3 of the inverse bind pose is the bone's position in mesh space at bind time;
            // -1 yields the origin.
            Vector3 BindPos(int bi) => bi >= 0 ? (Vector3)bind[bi].inverse.GetColumn(3) : Vector3.zero;
            int hips = Idx(HumanBodyBones.Hips), legL = Idx(HumanBodyBones.LeftUpperLeg), legR = Idx(HumanBodyBones.RightUpperLeg);
            int armL = Idx(HumanBodyBones.LeftLowerArm), handL = Idx(HumanBodyBones.LeftHand);
            int armR = Idx(HumanBodyBones.RightLowerArm), handR = Idx(HumanBodyBones.RightHand);
            // Leg bones are optional: at -1 they never match a real boneIndex, so their weight
            // stays 0.
            if (hips < 0 || armL < 0 || armR < 0 || handL < 0 || handR < 0)
            { Debug.LogWarning("[OutfitPhysics] 卫衣没有绑在需要的骨骼上"); return null; }
            // Marks bones whose names start with "String".
            bool[] strings = new bool[bones.Length];          // 绳子骨：挂在上面的顶点不参与
            for (int i = 0; i < bones.Length; i++)
                strings[i] = bones[i] && bones[i].name.StartsWith("String");

            // 下摆按臀部骨骼的高度、袖子按手肘到手腕之间的比例来分
            float hemY = BindPos(hips).y;
            Vector3 lStart = BindPos(armL), lEnd = BindPos(handL), rStart = BindPos(armR), rEnd = BindPos(handR);
            Vector3[] verts = mesh.vertices;
            NativeArray<byte> perVert = mesh.GetBonesPerVertex();
            NativeArray<BoneWeight1> weights = mesh.GetAllBoneWeights();
            // Entries stay at the default value until each vertex is assigned in the loop.
            VertexAttribute[] attrs = new VertexAttribute[verts.Length];
            int weightStart = 0, movers = 0;
            for (int v = 0; v < verts.Length; v++)
            {
                float wLeft = 0f, wRight = 0f, wLeg = 0f, wHips = 0f, wStr = 0f;
                for (int k = 0; k < perVert[v]; k++)
                {
                    // GetAllBoneWeights is one flat array. weightStart is the offset of this
                    // vertex's first weight, and it must advance by perVert[v] after every vertex
                    // or all later weights shift.
                    BoneWeight1 w = weights[weightStart + k];
                    int b = w.boneIndex;
                    // The else-if chain puts each weight into at most one bucket; arms are tested
                    // first.
                    if (b == armL || b == handL) wLeft += w.weight;
                    else if (b == armR || b == handR) wRight += w.weight;
                    else if (b == legL || b == legR) wLeg += w.weight;
                    else if (b == hips) wHips += w.weight;
                    else if (b >= 0 && b < strings.Length && strings[b]) wStr += w.weight;
                }
                weightStart += perVert[v];
                // Vertices matching no rule below stay Invalid and are not simulated.
                VertexAttribute a = VertexAttribute.Invalid;
                // The string test comes first, so a vertex with 0.3 string weight is excluded even
                // if it is mostly on an arm.
                if (wStr >= 0.3f) a = VertexAttribute.Invalid;   // 绳子上的顶点不参与
                else if (wLeft >= 0.5f || wRight >= 0.5f)
                {
                    // On a tie, the left arm's segment is used.
                    bool left = wLeft >= wRight;
                    Vector3 e0 = left ? lStart : rStart, e1 = left ? lEnd : rEnd;
                    // With elbow at (0,0,0), hand at (0,-0.2,0) and a vertex at (0,-0.12,0), the
                    // dot product is 0.024 and the squared length is 0.04, so f is 0.6 and the
                    // vertex is Move. The Max guards against an elbow and hand at the same
                    // position.
                    float f = Vector3.Dot(verts[v] - e0, e1 - e0) / Mathf.Max(1e-6f, (e1 - e0).sqrMagnitude);
                    // Negative f and f below sleeveFixFrom leave the vertex Invalid.
                    if (f >= sleeveMoveFrom) a = VertexAttribute.Move;      // 袖口
                    else if (f >= sleeveFixFrom) a = VertexAttribute.Fixed; // 袖口和袖根的接缝
                }
                else if (wLeg + wHips >= 0.5f)
                {
                    // Uses raw mesh-space vertex height, the same space as hemY: with hemY 0.7, a
                    // vertex at 0.62 gives low 0.08, which is Move.
                    float low = hemY - verts[v].y;
                    if (low >= hemMoveBelow) a = VertexAttribute.Move;      // 下摆
                    else if (low >= hemFixBelow) a = VertexAttribute.Fixed; // 下摆和腰的接缝
                }
                attrs[v] = a;
                if (a.IsMove()) movers++;
            }
            // With no Move vertex there is nothing to simulate, so null tells Start to skip the
            // hoodie.
            if (movers <= 0) return null;
            return attrs;
        }

        /// <summary>
        /// Null before Start has read the Animator.
        /// </summary>
        private Transform B(HumanBodyBones hb) { return anim ? anim.GetBoneTransform(hb) : null; }

        /// <summary>
        /// Scans the whole hierarchy, including this transform and inactive children, on every
        /// call, and returns the first name match.
        /// </summary>
        private Transform Find(string name)
        {
            foreach (Transform t in GetComponentsInChildren<Transform>(true))
                if (t.name == name) return t;
            return null;
        }

        /// <summary>
        /// Missing names are skipped silently, and order follows the arguments.
        /// </summary>
        private List<Transform> Bones(params string[] names)
        {
            List<Transform> r = new List<Transform>();
            foreach (string n in names) { Transform t = Find(n); if (t) r.Add(t); }
            return r;
        }

        /// <summary>
        /// Created inactive and parented to this transform. Settings and colliders are filled in
        /// before Run activates it.
        /// </summary>
        private MagicaCloth2.MagicaCloth NewCloth(string name, MagicaCloth2.ClothProcess.ClothType type)
        {
            GameObject o = new GameObject(name);
            o.SetActive(false);
            o.transform.SetParent(transform, false);
            MagicaCloth2.MagicaCloth c = o.AddComponent<MagicaCloth2.MagicaCloth>();
            c.SerializeData.clothType = type;
            // Reset teleport mode and Point collision are the defaults here; the tail later
            // replaces Point with Edge.
            c.SerializeData.inertiaConstraint.teleportMode = MagicaCloth2.InertiaConstraint.TeleportMode.Reset;
            c.SerializeData.colliderCollisionConstraint.mode = MagicaCloth2.ColliderCollisionConstraint.Mode.Point;
            cloths.Add(c);
            return c;
        }

        /// <summary>
        /// Activates, turns off automatic building, then builds with the settings already in place;
        /// a failed build is only logged.
        /// </summary>
        private void Run(MagicaCloth2.MagicaCloth c)
        {
            c.gameObject.SetActive(true);
            c.DisableAutoBuild();
            if (!c.BuildAndRun()) Debug.LogWarning("[OutfitPhysics] Magica Cloth 构建失败：" + c.name);
        }

        /// <summary>
        /// Null entries are skipped, so colliders that could not be created drop out; duplicates
        /// are not filtered.
        /// </summary>
        private static void Colliders(MagicaCloth2.ClothSerializeData sd, params ColliderComponent[] cols)
        {
            foreach (ColliderComponent c in cols)
                if (c) sd.colliderCollisionConstraint.colliderList.Add(c);
        }

        /// <summary>
        /// The size is divided by the parent's lossyScale.x so the world radius matches; a bone at
        /// scale 0.5 gets a local radius of 0.17 for 0.085. The 0.01 floor avoids dividing by zero.
        /// </summary>
        private MagicaCloth2.MagicaSphereCollider Sphere(Transform t, float radius, string name)
        {
            if (!t) return null;
            GameObject o = new GameObject("OutfitCol_" + name);
            o.transform.SetParent(t, false);
            MagicaCloth2.MagicaSphereCollider c = o.AddComponent<MagicaCloth2.MagicaSphereCollider>();
            c.SetSize(radius / Mathf.Max(0.01f, t.lossyScale.x));
            made.Add(o);
            return c;
        }

        // 掌心球：放在手腕和中指根之间
        private ColliderComponent HandSphere(bool right, float radius)
        {
            Transform hand = B(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            Transform mid = B(right ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            if (!hand || !mid) return null;
            ColliderComponent r = Sphere(hand, radius, right ? "HandR" : "HandL");
            r.transform.position = Vector3.Lerp(hand.position, mid.position, 0.5f);  // 掌心（骨头中点）
            return r;
        }

        /// <summary>
        /// Parented to a and centred between a and b, with its Y axis turned onto a→b; its length
        /// is the bone distance at Start, so it follows only a and does not bend at joints.
        /// </summary>
        private MagicaCloth2.MagicaCapsuleCollider Capsule(Transform a, Transform b, float radius, string name)
        {
            if (!a || !b) return null;
            GameObject o = new GameObject("OutfitCol_" + name);
            o.transform.SetParent(a, false);
            Vector3 axis = b.position - a.position;     // 胶囊轴沿这两根骨头
            o.transform.position = Vector3.Lerp(a.position, b.position, 0.5f);
            o.transform.rotation = Quaternion.FromToRotation(Vector3.up, axis.normalized);
            MagicaCloth2.MagicaCapsuleCollider c = o.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
            c.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
            c.alignedOnCenter = true;
            // Sizes are divided by a's scale: bones 0.4 apart at scale 1 give length 0.4.
            float s = Mathf.Max(0.01f, a.lossyScale.x);
            c.SetSize(radius / s, radius / s, axis.magnitude / s);
            made.Add(o);
            return c;
        }

        // 家具上表面：每根胶囊顺着长边，沿短边排成一行，胶囊顶端和上表面齐平
        // （MagicaPlaneCollider 是无限大的平面，没法给出有边界的面）
        private List<ColliderComponent> SurfaceRow(Surface sf)
        {
            List<ColliderComponent> r = new List<ColliderComponent>();
            float sx = Mathf.Abs(sf.x.y - sf.x.x), sz = Mathf.Abs(sf.z.y - sf.z.x);
            bool along = sz >= sx;
            float len = along ? sx : sz, longSide = along ? sz : sx;
            float radius = Mathf.Max(0.01f, sf.radius);
            // Desk example: sx 0.6 and sz 1.6 make along true, with len 0.6 and radius 0.03, so n
            // = ceil(0.54 / 0.048) + 1 = 13.
            int n = Mathf.Max(1, Mathf.CeilToInt(Mathf.Max(0f, len - 2f * radius) / (radius * 1.6f)) + 1);   // 相邻两根胶囊的间距不超过 1.6 个半径
            // Continuing the desk example: start is 0.83 and step is 0.54 / 12 = 0.045, so the
            // last centre is 1.37, one radius inside 1.40.
            float start = (along ? Mathf.Min(sf.x.x, sf.x.y) : Mathf.Min(sf.z.x, sf.z.y)) + radius, step = n > 1 ? (len - 2f * radius) / (n - 1) : 0f;
            float mid = along ? (sf.z.x + sf.z.y) * 0.5f : (sf.x.x + sf.x.y) * 0.5f;   // 表面中心（另一个方向）
            for (int i = 0; i < n; i++)
            {
                // With a single capsule it sits at the centre of the short side.
                float p = n > 1 ? start + step * i : ((along ? sf.x.x + sf.x.y : sf.z.x + sf.z.y) * 0.5f);
                GameObject o = new GameObject("OutfitCol_" + sf.name);
                o.transform.position = along
                    ? new Vector3(p, sf.top - radius, mid)
                    : new Vector3(mid, sf.top - radius, p);
                // The capsule's Y axis is turned to world +Z (along) or +X so it lies along the
                // long side; the desk capsules are 1.54 long, centred at y 0.736.
                o.transform.rotation = Quaternion.FromToRotation(Vector3.up, along ? Vector3.forward : Vector3.right);
                MagicaCloth2.MagicaCapsuleCollider c = o.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
                c.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
                c.alignedOnCenter = true;
                c.SetSize(radius, radius, Mathf.Max(0.01f, longSide - 2f * radius));   // 两端各留一个半径
                made.Add(o);
                r.Add(c);
            }
            return r;
        }

        // 椅背：挂在椅子上的一排横向短胶囊，从下往上排到椅背的高度
        private List<ColliderComponent> ChairBack()
        {
            List<ColliderComponent> r = new List<ColliderComponent>();
            GameObject chair = GameObject.Find(chairName);
            if (!chair) return r;
            // The 0.001 tolerance keeps a final row that lands on backYTo after float rounding.
            for (float y = backYFrom; y <= backYTo + 0.001f; y += backRadius * 1.6f)
            {
                GameObject o = new GameObject("OutfitCol_ChairBack");
                o.transform.SetParent(chair.transform, false);
                o.transform.localPosition = new Vector3(backX, y, 0f);
                // Turns the capsule's Y axis onto the chair's local Z, so each row runs left to
                // right across the back.
                o.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                MagicaCloth2.MagicaCapsuleCollider c = o.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
                c.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
                c.alignedOnCenter = true;
                // Divides by the row's own lossyScale, which comes from the chair, so sizes stay
                // in metres on a scaled chair.
                float s = Mathf.Max(0.01f, o.transform.lossyScale.x);
                c.SetSize(backRadius / s, backRadius / s, backHalfWidth * 2f / s);
                made.Add(o);
                r.Add(c);
            }
            return r;
        }

        // 座面：挂在椅子上、沿前后方向排开的一排横向短胶囊，顶端在座面高度
        private List<ColliderComponent> ChairSeat()
        {
            // A second GameObject.Find for the same name; an empty list means no seat rows.
            List<ColliderComponent> r = new List<ColliderComponent>();
            GameObject chair = GameObject.Find(chairName);
            if (!chair) return r;
            for (float x = seatXFrom; x <= seatXTo + 0.001f; x += seatRadius * 1.6f)
            {
                GameObject o = new GameObject("OutfitCol_ChairSeat");
                o.transform.SetParent(chair.transform, false);
                // The centre sits one radius below seatTop so the capsule's top surface is flush
                // with the seat.
                o.transform.localPosition = new Vector3(x, seatTop - seatRadius, 0f);
                o.transform.localRotation = Quaternion.FromToRotation(Vector3.up, Vector3.forward);
                MagicaCloth2.MagicaCapsuleCollider c = o.AddComponent<MagicaCloth2.MagicaCapsuleCollider>();
                c.direction = MagicaCloth2.MagicaCapsuleCollider.Direction.Y;
                c.alignedOnCenter = true;
                float s = Mathf.Max(0.01f, o.transform.lossyScale.x);
                c.SetSize(seatRadius / s, seatRadius / s, seatHalfWidth * 2f / s);
                made.Add(o);
                r.Add(c);
            }
            return r;
        }

        /// <summary>
        /// The plane starts 100 m below the origin and is recorded in made; the caller sets its
        /// real position.
        /// </summary>
        private MagicaCloth2.ColliderComponent Plane(string name)
        {
            GameObject o = new GameObject("OutfitPlane_" + name);
            o.transform.position = Vector3.down * 100f;     // 先放到远处
            made.Add(o);
            return o.AddComponent<MagicaCloth2.MagicaPlaneCollider>();
        }
    }
}
