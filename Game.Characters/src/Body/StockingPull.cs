using System;
using System.Collections.Generic;
using Game.Contracts;
using Unity.Collections;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UIElements;
using Game.Core;

namespace Game.Characters.Body
{
    /// <summary>
    /// Pull a sock — or a stocking — off the leg and let it go.
    ///
    /// The pulled surface is its own mesh with its own copy of the leg's weights:
    /// verts near the hit lose part of their old bones' weight to a new bone — the
    /// pull — weighted by distance and by how much they face the grab. The bone's
    /// own motion is the deformation, so no vertex stream is rewritten per frame.
    ///
    /// <para>The bone is grounded at the point on the fabric under the pointer and
    /// gets its bind pose at the moment of the grab. On release a spring along the
    /// surface normal brings it back; once it has come to rest the original weights
    /// are restored.</para>
    /// </summary>
    public sealed class StockingPull : MonoBehaviour
    {
        // ---- tune in the inspector ----
        [Tooltip("短袜网格（SkinnedMeshRenderer）的名字")]
        public string  meshName = "knee-socks";
        [Tooltip("拉起来的范围（半径，米，Rusk 的尺寸）")]
        public float   radius = 0.06f;
        [Tooltip("拉长筒丝袜时的范围（半径，米）——大腿粗，范围大一点")]
        public float   stockingRadius = 0.07f;
        [Tooltip("最多拉开多远（米）")]
        public float   maxStretch = 0.045f;
        [Tooltip("长筒丝袜最多拉开多远（米）——丝袜弹性大，比短袜能拉得远")]
        public float   stockingMaxStretch = 0.065f;
        [Tooltip("拖到这么远（米）手会滑脱，布料弹回去")]
        public float   slipDistance = 0.16f;
        [Tooltip("弹回去的弹簧：硬度、阻尼（越小晃得越久）")]
        public float   spring = 380f, damping = 9f;
        [Tooltip("顺着腿面拖动时，有多少变成「提起来」")]
        public float   liftFromSlide = 0.8f;
        [Tooltip("顺着腿面拖动时，布跟着滑多少（0～1）")]
        public float   slideShare = 0.30f;
        [Tooltip("腿缩一下的角度（度）")]
        public float   flinchAngle = 7f;
        [Tooltip("回弹撞到皮肤后弹起来多少（0 = 贴住不动，1 = 原速弹回）")]
        public float   restitution = 0.30f;
        [Tooltip("横着滑开 1 米，至少要提起来多少米（防布边扫进腿里）")]
        public float   clearance = 1.2f;
        [Tooltip("多久没再拉就消气（秒）")]
        public float   calmAfter = 25f;

        // ---- wiring ----
        [NonSerialized] public bool SimulatePointer;
        [NonSerialized] public bool SimPressed;
        [NonSerialized] public Vector2 SimPosition;

        public bool  Grabbing   => grabbing;
        /// <summary>
        /// This is zero at rest and only moves while gripped or springing back.
        /// </summary>
        public float Stretch    => offset.magnitude;   // how far it's been pulled off the bone
        public string TargetName => smr ? smr.name : "";

        static readonly int PullAmountId = Shader.PropertyToID("_PullAmount");

        CharacterActor         actor;
        StockingMesh           stockings;
        SkinnedMeshRenderer    smr, socks;
        Mesh                   mesh, origMesh;
        Transform[]            origBones, bones = null!;
        bool                   isStocking;
        Vector4[]              origUv2, workUv2; // UV2.w = pull weight for the stocking shader
        MaterialPropertyBlock? mpb;
        Matrix4x4[]            bindposes = null!;
        Matrix4x4[]            mats;
        Vector3[]              skinPos, skinNrm;      // reused skinning arrays
        Vector3[]              srcVerts, srcNormals;  // bind-pose mesh data (read-only)
        Vector3[]              basePos;               // srcVerts displaced by the body's own shape keys
        Vector3[]              dPos, dNrm;            // delta-frame readout buffers (reused)
        Transform              pull;
        NativeArray<byte>      perVertex;
        NativeArray<BoneWeight1> origWeights;
        int[]                  srcTris;
        int                    pullIdx = -1;

        bool    grabbing, weighted;
        Transform grabBone;
        Vector3   grabPoint, grabNormal, grabNormalLocal;  // grabbed surface point and its normal (world; normal also in bone space)
        Vector3   offset, velocity;                    // offset: pull bone relative to the grabbed bone
        float     camDepth;
        int       pulls;
        float     lastPull = -999f;

        float flinch, flinchVel;
        Transform flinchBone;
        bool  simWas;

        float MaxStretch => isStocking ? stockingMaxStretch : maxStretch;
        /// <summary>
        /// Scale is 1 at a y scale of 1.26, grows with it, and is never below 0.1. Every metre
        /// setting is multiplied by it.
        /// </summary>
        float Scale      => Mathf.Max(0.1f, transform.lossyScale.y / 1.26f);

        // ---------------- body table ----------------------------------------

        void Awake()
        {
            actor     = GetComponent<CharacterActor>();
            stockings = GetComponent<StockingMesh>();
        }

        /// <summary>Whichever the character is actually wearing: the stockings if
        /// they are worn and shown, otherwise the socks mesh found by name, if it
        /// is enabled and active.</summary>
        SkinnedMeshRenderer? PickTarget()
        {
            if (!stockings) stockings = GetComponent<StockingMesh>();
            if (stockings && stockings.wear && stockings.Renderer
                && stockings.Renderer.enabled
                && stockings.Renderer.gameObject.activeInHierarchy)
                return stockings.Renderer;

            if (!socks)
                foreach (var r in GetComponentsInChildren<SkinnedMeshRenderer>(true))
                    if (r.name == meshName) { socks = r; break; }
            return socks && socks.enabled && socks.gameObject.activeInHierarchy
                 ? socks : null;
        }

        void Retarget()
        {
            // The bound renderer was destroyed under us: drop the pull mesh.
            if (smr == null && mesh != null) Unbind();

            // The bound mesh carries modified weights and the pull bone, and swapping it now would
            // lose the pull. A change of clothes waits until the weights are restored.
            if (grabbing || weighted) return;   // a pull in progress; wait for it to settle
            var r = PickTarget();
            if (r == smr) return;
            Unbind();
            if (r) Bind(r);
        }

        void Bind(SkinnedMeshRenderer r)
        {
            // Nothing is assigned on this path, so Retarget tries the same renderer again every
            // frame.
            if (!r.sharedMesh || !r.sharedMesh.isReadable) return;   // imported with read/write off

            smr         = r;
            // Decided once, against the stockings' renderer.
            isStocking = stockings && r == stockings.Renderer;
            origMesh   = r.sharedMesh;
            origBones  = r.bones;

            // This is a private copy: weights and bind poses are rewritten on it, never on the
            // shared asset.
            mesh = Instantiate(origMesh);
            mesh.name = origMesh.name + " (pull)";

            // The pull transform is created once and kept across rebinding; only OnDestroy removes
            // it.
            if (!pull)
            {
                pull = new GameObject("SockPull").transform;
                pull.SetParent(transform, false);
            }

            var b = origBones;
            bones = new Transform[b.Length + 1];
            b.CopyTo(bones, 0);
            // The pull bone goes at the end, so every index in the original weights stays valid in
            // the new bone array.
            pullIdx    = b.Length;
            bones[pullIdx] = pull;

            var bp = mesh.bindposes;
            bindposes = new Matrix4x4[bp.Length + 1];
            bp.CopyTo(bindposes, 0);
            // This is a placeholder until TryGrab places the pull and computes its real bind pose.
            bindposes[pullIdx] = Matrix4x4.identity;   // known once we know where it is
            mesh.bindposes     = bindposes;

            // These are persistent copies of the untouched weights. They drive the CPU skinning,
            // the dominant-bone lookup and the restore, and Unbind disposes them.
            perVertex = new NativeArray<byte>(mesh.GetBonesPerVertex(), Allocator.Persistent);
            origWeights = new NativeArray<BoneWeight1>(mesh.GetAllBoneWeights(), Allocator.Persistent);

            smr.bones      = bones;
            smr.sharedMesh = mesh;

            srcVerts   = mesh.vertices;
            srcNormals = mesh.normals;
            srcTris    = mesh.triangles;

            // Pull-weight stream for the stocking shader, only if the mesh carries UV2.
            origUv2 = null;
            if (isStocking)
            {
                var uvs = new List<Vector4>();
                mesh.GetUVs(2, uvs);
                // The stream is used only when it has one entry per vertex; otherwise the shader
                // value is never driven.
                if (uvs.Count == srcVerts.Length) { origUv2 = uvs.ToArray(); workUv2 = new Vector4[origUv2.Length]; }
            }
            SetPullAmount(0);
        }

        void Unbind()
        {
            // Hand the real mesh back before destroying the copy.
            if (smr && origMesh) { smr.sharedMesh = origMesh; smr.bones = origBones; }
            // This must run before isStocking is cleared below, since SetPullAmount returns early
            // for anything but stockings.
            if (smr && isStocking) SetPullAmount(0);

            if (perVertex.IsCreated)  perVertex.Dispose();
            if (origWeights.IsCreated) origWeights.Dispose();
            if (mesh) Destroy(mesh);
            mesh = null; smr = null; origMesh = null; origBones = null; isStocking = false; origUv2 = null;

            grabbing = weighted = false;
            offset = velocity = Vector3.zero;
            grabBone = null;
        }

        void OnDestroy()
        {
            Unbind();
            if (pull) Destroy(pull.gameObject);   // it's ours, not the actor's
        }

        // ---------------- per frame -----------------------------------------

        void SetPullAmount(float a)
        {
            if (!isStocking || !smr) return;     // the socks have no crease line
            mpb ??= new MaterialPropertyBlock();
            smr.GetPropertyBlock(mpb);
            mpb.SetFloat(PullAmountId, a);
            smr.SetPropertyBlock(mpb);
        }

        void Update()
        {
            if (Application.isMobilePlatform) return;

            Retarget();
            if (!smr || mesh == null) return;

            var m   = Mouse.current;
            var cam = Camera.main;
            var t   = (Application.isMobilePlatform && !SimulatePointer) ? Touchscreen.current : null;
            if (!cam || (m == null && t == null && !SimulatePointer)) return;

            // A real touch beats the mouse when both exist; the simulated pointer
            // serves automation.
            bool pressed, press;
            Vector2 sp;
            // The simulated pointer has no per-frame edge, so the press is detected against the
            // previous frame's state.
            if (SimulatePointer) { sp = SimPosition; pressed = SimPressed; press = pressed && !simWas; simWas = pressed; }
            else if (t != null)  { var tc = t.primaryTouch; sp = tc.position.ReadValue(); pressed = tc.press.isPressed; press = tc.press.wasPressedThisFrame; }
            else                 { sp = m.position.ReadValue(); pressed = m.leftButton.isPressed; press = m.leftButton.wasPressedThisFrame; }

            // PointerCaptured: a window has claimed the pointer. OverUi covers UI
            // drawn over the character.
            if (!grabbing && press && !GameInput.PointerCaptured && smr.isVisible && !OverUi(sp))
                TryGrab(cam, sp);

            if (grabbing)
            {
                if (!pressed || GameInput.PointerCaptured || !smr.isVisible)
                {
                    // Let go, claimed by a window, or taken off screen: drop the grip.
                    Release(false);
                }
                else
                {
                    // Where the fingers are, projected at the fixed camera depth of the grab.
                    var ray = cam.ScreenPointToRay(sp);
                    // The pointer ray is read at the grab's distance along it, so the drag stays
                    // at the depth where the fabric was grabbed.
                    var target = ray.GetPoint(camDepth);

                    var drag = target - grabPoint;
                    float s  = Scale;

                    // Dragged too far: the fabric slips out of the fingers.
                    if (drag.magnitude > slipDistance * s) Release(true);
                    else
                    {
                        // Along the normal it lifts; sliding across the surface mostly
                        // lifts too, and only a share of it moves the fabric sideways.
                        float along = Vector3.Dot(drag, grabNormal);
                        var across  = drag - grabNormal * along;
                        // Pushing into the leg never gives negative lift. For example, 0.02 m
                        // sideways with nothing along the normal lifts 0.016 m and shifts the
                        // fabric 0.006 m sideways.
                        float lift  = Mathf.Max(0, along) + across.magnitude * liftFromSlide;
                        drag        = grabNormal * lift + across * slideShare;

                        // ...and it saturates smoothly at MaxStretch.
                        float mag = drag.magnitude, cap = MaxStretch * s;
                        // This is a soft cap: the pulled length approaches cap and never exceeds
                        // it. With cap 0.045 m, a 0.045 m drag gives about 0.028 m and a 0.09 m
                        // drag about 0.039 m, while small drags pass almost one to one.
                        if (mag > 1e-5f) drag *= (cap * (1 - Mathf.Exp(-mag / cap))) / mag;

                        // This eases toward the target at the same speed whatever the frame rate;
                        // at 60 fps each frame closes about 34% of the gap.
                        offset   = Vector3.Lerp(offset, drag, 1 - Mathf.Exp(-Time.deltaTime * 25f));
                        // Velocity is held at zero while gripped; Release sets the starting
                        // velocity.
                        velocity = Vector3.zero;
                    }
                }
            }
            else if (weighted)
            {
                // Spring back along the surface, in four sub-steps per frame.
                float dt = Mathf.Min(Time.deltaTime, 0.033f);
                var n    = NormalNow();

                const int segs = 4;
                float hdt  = dt / segs;
                // This is critical damping for the spring stiffness, about 39 for 380. The normal
                // damping of 9 is well below it, so the fabric bobs. The sideways part is stiffer
                // (760) and damped at about 58, just over critical for it, so it settles without
                // swinging.
                float critical = 2f * Mathf.Sqrt(spring);

                for (int s = 0; s < segs; s++)
                {
                    // Split into the height above the surface and the sideways part.
                    float h = Vector3.Dot(offset, n), p = Vector3.Dot(velocity, n);
                    Vector3 tan = offset - n * h, tv = velocity - n * p;
                    p += (-spring * h - damping * p) * hdt;
                    tv += (-2f * spring * tan - 1.5f * critical * tv) * hdt;
                    h += p * hdt; tan += tv * hdt;

                    // Never through the skin: the sideways part needs some lift, and a
                    // hit bounces back by the restitution.
                    float clear = tan.magnitude * clearance;
                    // For example, 0.01 m of sideways offset needs at least 0.012 m of height.
                    // Hitting that floor clamps the height and reverses only downward velocity,
                    // scaled by the restitution.
                    if (h < clear) { h = clear; if (p < 0) p = -p * restitution; }

                    offset   = n * h + tan;
                    velocity = n * p + tv;
                }
                // Only once it has truly come to rest are the original weights restored.
                if (offset.sqrMagnitude < 1e-8f && velocity.sqrMagnitude < 1e-6f)
                { offset = Vector3.zero; RestoreWeights(); }
            }

            // Forget the annoyance after a while.
            if (pulls > 0 && !grabbing && Time.time - lastPull > calmAfter) pulls = 0;
        }

        /// <summary>Runs after the animator has written the body: applies the leg's
        /// flinch and places the pull bone at its offset from the grabbed bone.</summary>
        void LateUpdate()
        {
            if (flinchBone && (Mathf.Abs(flinch) > .01f || Mathf.Abs(flinchVel) > .01f))
            {
                float dt = Mathf.Min(Time.deltaTime, 0.033f);
                // The flinch spring has stiffness 120 and damping 9; it stops once both angle and
                // speed are under 0.01.
                flinchVel += (-120f * flinch - 9f * flinchVel) * dt;
                flinch    += flinchVel * dt;
                var axis = Vector3.Cross(Vector3.up, transform.forward).normalized;
                // The rotation is applied on top of the pose written this frame.
                flinchBone.rotation = Quaternion.AngleAxis(flinch, axis) * flinchBone.rotation;
            }

            if (weighted && pull && grabBone)
            {
                pull.SetPositionAndRotation(grabBone.position + offset, grabBone.rotation);
                pull.localScale = Vector3.one;
            }
            // This is the share of the maximum stretch, from 0 to 1. For example, 0.03 m on a
            // stocking at scale 1 gives about 0.46.
            if (isStocking && smr) SetPullAmount(weighted ? Mathf.Clamp01(offset.magnitude / (MaxStretch * Scale)) : 0);
        }

        /// <summary>The fabric's outward normal as it is now, off the grabbed bone.</summary>
        Vector3 NormalNow() => grabBone
            ? grabBone.TransformDirection(grabNormalLocal).normalized
            : grabNormal;

        // ---------------- grab ----------------------------------------------

        /// <summary>Ground the pull at the <b>surface</b> under the pointer: raycasts
        /// the pointer ray against the currently skinned triangles, takes the nearest
        /// hit in front of the camera, then the dominant bone of the triangle's
        /// nearest vertex. Needs <c>isReadable</c>.</summary>
        void TryGrab(Camera cam, Vector2 sp)
        {
            // This skins with the original weights, so a grab during spring-back sees the leg
            // without the pull's displacement. The weights are then rebuilt from the originals and
            // never stacked.
            Skin(out var worldPos, out var skinNrm);
            var ray = cam.ScreenPointToRay(sp);
            int[] tris = srcTris;

            // Hits beyond 20 m along the ray are ignored.
            float best = 20f;   // max ray travel
            int bestTri = -1;
            for (int t = 0; t < tris.Length; t += 3)
            {
                var a = worldPos[tris[t]];
                Vector3 e1 = worldPos[tris[t+1]] - a, e2 = worldPos[tris[t+2]] - a;
                var h = Vector3.Cross(ray.direction, e2); float det = Vector3.Dot(e1, h);
                // This skips a ray parallel to the triangle's plane. Both signs of det are kept,
                // so back faces can be hit too.
                if (det > -1e-12f && det < 1e-12f) continue;
                float inv = 1f / det;
                var s = ray.origin - a;
                float u = Vector3.Dot(s, h) * inv; if (u < 0 || u > 1) continue;
                var q = Vector3.Cross(s, e1);
                float v = Vector3.Dot(ray.direction, q) * inv; if (v < 0 || u + v > 1) continue;
                float d = Vector3.Dot(e2, q) * inv;
                if (d > 0 && d < best) { best = d; bestTri = t; }
            }
            if (bestTri < 0) return;

            var hitPoint = ray.GetPoint(best);

            // Something else's collider in front of the fabric covers it: no grab.
            if (Physics.Raycast(ray, out var cover, best - 0.02f, ~0, QueryTriggerInteraction.Ignore)
                && !cover.collider.transform.IsChildOf(transform)) return;

            // Nearest vertex of the hit triangle.
            int bestV = tris[bestTri];
            float bestD = float.MaxValue;
            for (int c = 0; c < 3; c++)
            {
                int v = tris[bestTri + c];
                float d2 = (worldPos[v] - hitPoint).sqrMagnitude;
                if (d2 < bestD) { bestD = d2; bestV = v; }
            }

            int bone = DominantBone(bestV);
            // A vertex whose strongest bone is missing cannot be grabbed.
            if (bone < 0 || !bones[bone]) return;

            // Outward normal from the winding, flipped to the normal's own side.
            var normal = Vector3.Cross(worldPos[tris[bestTri + 1]] - worldPos[tris[bestTri]],
                                       worldPos[tris[bestTri + 2]] - worldPos[tris[bestTri]]).normalized;
            if (Vector3.Dot(normal, skinNrm[bestV]) < 0) normal = -normal;

            // ... and toward the camera, so the pull runs away from the body even
            // where the winding is reversed.
            if (Vector3.Dot(normal, ray.direction) > 0) normal = -normal;

            grabBone       = bones[bone];
            grabPoint      = hitPoint;
            grabNormal     = normal;
            grabNormalLocal = grabBone.InverseTransformDirection(normal);
            // This is the distance along the view direction, reused every frame while dragging.
            camDepth       = Vector3.Dot(hitPoint - ray.origin, ray.direction.normalized);
            pull.SetPositionAndRotation(grabBone.position, grabBone.rotation);
            pull.localScale = Vector3.one;

            // Bind it like the bone it rides; fixed from here
            bindposes[pullIdx] = pull.worldToLocalMatrix * grabBone.localToWorldMatrix
                               * bindposes[bone];
            mesh.bindposes = bindposes;

            offset   = Vector3.zero;
            velocity = Vector3.zero;

            // The weights are built from the positions skinned before the change.
            ApplyWeights(worldPos, skinNrm, grabPoint, normal);
            grabbing = true;
            flinchBone = grabBone;
            React(Phase.Grab);
        }

        void Skin(out Vector3[] pos, out Vector3[] nrm)
        {
            int n = bones.Length;
            if (mats == null || mats.Length != n) mats = new Matrix4x4[n];
            for (int i = 0; i < n; i++)
                mats[i] = bones[i] ? bones[i].localToWorldMatrix * bindposes[i] : Matrix4x4.zero;

            int vc = srcVerts.Length;
            if (skinPos == null || skinPos.Length != vc)
            {
                skinPos = new Vector3[vc];
                skinNrm = new Vector3[vc];
                basePos = new Vector3[vc];
                dPos = new Vector3[vc];
                dNrm = new Vector3[vc];
            }

            // Apply the renderer's current blend-shape weights (last frame of each shape).
            Array.Copy(srcVerts, basePos, vc);
            int shapes = mesh.blendShapeCount;
            for (int s = 0; s < shapes; s++)
            {
                float wgt = smr.GetBlendShapeWeight(s) / 100f;
                if (wgt <= .001f) continue;
                int df = mesh.GetBlendShapeFrameCount(s) - 1;
                if (df < 0) continue;
                mesh.GetBlendShapeFrameVertices(s, df, dPos, dNrm, null);
                for (int v = 0; v < vc; v++) basePos[v] += dPos[v] * wgt;
            }

            // Linear blend skinning with the original weights.
            {
                int bi = 0;
                for (int v = 0; v < vc; v++)
                {
                    var p = Vector3.zero; var nn = Vector3.zero;
                    // perVertex holds each vertex's weight count, and bi walks the flattened
                    // weight list alongside it.
                    for (int k = 0; k < perVertex[v]; k++)
                    {
                        var bw = origWeights[bi + k];
                        var m  = mats[bw.boneIndex];
                        p  += bw.weight * m.MultiplyPoint3x4(basePos[v]);
                        nn += bw.weight * m.MultiplyVector(srcNormals[v]);
                    }
                    bi += perVertex[v];
                    skinPos[v] = p; skinNrm[v] = nn.normalized;
                }
            }
            pos = skinPos; nrm = skinNrm;
        }

        // ---------------- the pull ------------------------------------------

        void Release(bool slipped)
        {
            grabbing = false;
            // For example, an offset of 0.04 m leaves at 0.4 m/s back toward the leg, or 0.72 m/s
            // when it slipped.
            velocity  = -offset * (slipped ? 18f : 10f);
            // This kicks the flinch spring: with flinchAngle 7 that is 84 degrees per second on
            // release and about 134 on a slip.
            flinchVel += (slipped ? 1.6f : 1f) * flinchAngle * 12f;
            React(slipped ? Phase.Slip : Phase.Release);
        }

        int DominantBone(int vi)
        {
            // The weights are flattened, so a vertex's start index is the sum of the counts before
            // it, and this costs time linear in the vertex index.
            int bi = 0; for (int i = 0; i < vi; i++) bi += perVertex[i];
            int arg = -1; float best = -1f;
            for (int k = 0; k < perVertex[vi]; k++)
            {
                var bw = origWeights[bi + k];
                if (bw.weight > best && bw.boneIndex != pullIdx) { best = bw.weight; arg = bw.boneIndex; }
            }
            return arg;
        }

        /// Move weight off the bones near here and onto the pull bone, falling off with
        /// distance: the near part of the fabric comes with it. The bind pose is untouched,
        /// so <see cref="RestoreWeights"/> can hand the original weights back.
        void ApplyWeights(Vector3[] worldPos, Vector3[] worldNrm, Vector3 center, Vector3 normal)
        {
            float r  = (isStocking ? stockingRadius : radius) * Scale;

            if (origUv2 != null) Array.Copy(origUv2, workUv2!, origUv2.Length);

            // One pass: rebuild the per-vertex weight list, pull bone first where it applies.
            var counts = new NativeArray<byte>(perVertex.Length, Allocator.Temp, NativeArrayOptions.ClearMemory);
            var list = new List<BoneWeight1>(origWeights.Length + 256);
            int bi = 0;
            for (int v = 0; v < perVertex.Length; v++)
            {
                int n = perVertex[v];
                float d = (worldPos[v] - center).magnitude;
                float w = 0;
                if (d < r)
                {
                    // Only verts facing the grab go to the pull bone; stockings wrap
                    // a closed thigh and use a stricter facing test with a softer falloff.
                    float face = isStocking
                        ? Mathf.Clamp01((Vector3.Dot(worldNrm[v], normal) - 0.25f) / 0.45f)
                        : Mathf.Clamp01((Vector3.Dot(worldNrm[v], normal) +  0.1f) / 0.6f);
                    // Halfway to the radius, the stocking weight is about 0.31 and the sock weight
                    // 0.5.
                    w = (isStocking ? Mathf.Pow(1f - d / r, 1.7f)   // long soft wrap
                                    : 1f - Mathf.SmoothStep(0, 1, d / r)) * face;
                }

                // Below 0.01 the vertex keeps its original weights untouched.
                if (w > 0.01f)
                {
                    // This peaks inside the falloff rather than at the centre: w 0.1 gives about
                    // 0.39, w 0.5 gives 1 after clamping, and a fully pulled vertex gives 0.25.
                    if (origUv2 != null) workUv2![v].w = Mathf.Clamp01(4f * w * (1f - w) + 0.25f * w);

                    // pull bone takes w; the leg's own weights split the remainder
                    var bs = new List<BoneWeight1>(n + 1);
                    // If the originals sum to 1, w plus the scaled remainder still sums to 1.
                    bs.Add(new BoneWeight1 { boneIndex = pullIdx, weight = w });
                    for (int k = 0; k < n; k++)
                    {
                        var bw = origWeights[bi + k];
                        bw.weight *= 1f - w; bs.Add(bw);
                    }
                    // Each vertex's weights are passed in descending order, as SetBoneWeights
                    // expects.
                    bs.Sort((a, b) => b.weight.CompareTo(a.weight));

                    // A pulled vertex gains one influence, so its count is one more than before.
                    list.AddRange(bs); counts[v] = (byte)bs.Count;
                }
                else
                {
                    for (int k = 0; k < n; k++) list.Add(origWeights[bi + k]);
                    counts[v] = (byte)n;
                }
                bi += n;
            }
            var newWeights = new NativeArray<BoneWeight1>(list.ToArray(), Allocator.Temp);
            mesh.SetBoneWeights(counts, newWeights);
            newWeights.Dispose(); counts.Dispose();

            if (origUv2 != null) mesh.SetUVs(2, workUv2!);

            weighted = true;
        }

        void RestoreWeights()
        {
            if (!weighted) return;
            // The persistent copies go straight back; the bind poses are left as they are.
            mesh.SetBoneWeights(perVertex, origWeights);
            if (origUv2 != null) mesh.SetUVs(2, origUv2);
            weighted = false;
            SetPullAmount(0);
        }

        // ---------------- reaction ------------------------------------------

        // Reused list; the documents are found afresh on every query.
        static readonly List<UIDocument> docs = new List<UIDocument>();

        /// <summary>Is there visible UI under this screen point?
        ///
        /// Picks in each document's panel and walks up from the picked element: an
        /// element claims the point if it is a button or text, or draws a background
        /// colour or image, and is displayed and not transparent.</summary>
        static bool OverUi(Vector2 screen)
        {
            docs.Clear(); docs.AddRange(UnityEngine.Object.FindObjectsByType<UIDocument>(FindObjectsSortMode.None));
            foreach (var doc in docs)
            {
                var vt     = doc ? doc.rootVisualElement : null;
                var panel  = vt?.panel;
                if (panel == null) continue;
                var local  = RuntimePanelUtils.ScreenToPanel(panel,
                    new Vector2(screen.x, Screen.height - screen.y));

                // The root element itself is never tested.
                for (var el = panel.Pick(local); el != null && el != vt; el = el.parent)
                {
                    var st = el.resolvedStyle;
                    bool solid = el is Button || el is TextElement
                              || st.backgroundColor.a > 0.02f
                              || st.backgroundImage.texture != null
                              || st.backgroundImage.sprite != null;
                    if (!solid) continue;

                    // Display and opacity are checked on the claiming element only, not on its
                    // ancestors.
                    if (st.display != DisplayStyle.None && st.opacity > 0.05f) return true;
                }
            }
            return false;
        }

        enum Phase { Grab, Release, Slip }

        /// <summary>She reacts to the pull: on the grab she looks at the camera and
        /// shows surprise, shyness or a pout depending on how often it has happened;
        /// on release or slip she sulks, speaks, and looks away again shortly after.
        /// Asleep in bed she only murmurs when let go.</summary>
        void React(Phase phase)
        {
            var face = GetComponent<CharacterFace>();
            // Asleep means a sleeping face, seated, at a place whose name starts with "Bed"; a
            // null place never matches.
            bool sleeping = face && (face.Current == "asleep" || face.Current == "sleepy")
                         && actor && actor.Seated && (actor.Place ?? "").StartsWith("Bed");
            var cam = Camera.main;
            if (sleeping) { if (phase != Phase.Grab) Say("唔……", 2f); return; }

            // Escalates with repeated pulls.
            int esc = Mathf.Clamp(pulls, 0, 2);

            switch (phase)
            {
                case Phase.Grab:
                    if (actor && actor.IK && cam)
                    {
                        actor.IK.LookAt(cam.transform);   // look at the camera — whoever's watching
                        CancelInvoke(nameof(LookOff));
                    }
                    if (face) face.Show(esc == 0 ? "surprised" : esc == 1 ? "shy" : "pout", 3.5f);
                    Say(Pick(GrabLines[esc]), 2.2f);
                    break;
                case Phase.Release:
                    pulls++; lastPull = Time.time;
                    if (face) face.Show(esc == 0 ? "shy" : "pout", 3f);
                    Say(Pick(ReleaseLines[esc]), 2.8f);
                    // Looking away is delayed. A new grab cancels it, and LookOff does nothing
                    // while a grip is held.
                    Invoke(nameof(LookOff), 2.5f);
                    break;
                case Phase.Slip:
                    pulls++; lastPull = Time.time;
                    if (face) face.Show("pout", 3.5f);
                    Say(Pick(SlipLines), 2.8f);
                    Invoke(nameof(LookOff), 2.5f);
                    break;
                default: break;
            }
        }

        void LookOff()
        {
            if (!grabbing && actor && actor.IK) actor.IK.LookOff();
        }

        static void Say(string text, float seconds) => Game.Core.Events.Publish(new CharacterSaid { text = text, seconds = seconds });

        /// <summary>
        /// The integer Range excludes its upper bound, so every index can come up.
        /// </summary>
        static string Pick(string[] a) => a[UnityEngine.Random.Range(0, a.Length)];

        // ---- lines ----
        static readonly string[][] GrabLines =
        {
            new[] { "诶？！", "咦？" },
            new[] { "干、干嘛啦……", "你在拽什么啊" },
            new[] { "又来！", "不许拉了！" },
        };
        static readonly string[][] ReleaseLines =
        {
            new[] { "……袜子会松掉的啦", "吓我一跳" },
            new[] { "真是的……", "再拉就变形了哦" },
            new[] { "哼。", "我要生气了！" },
        };
        static readonly string[] SlipLines = { "啪——好痛！", "呜，弹到了……" };
    }
}
