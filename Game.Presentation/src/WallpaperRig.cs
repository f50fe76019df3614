/*
 * Renders wallpapers with a second camera that stays disabled between captures. Create makes it
 * persistent; Frame picks a pose and vertical field of view around the first registered
 * ICharacter, and Place applies them. Begin sizes the target texture and copies the main camera's
 * render settings while keeping the placed pose and fov; End disables the camera again. Frame
 * scores fixed director shots and rings of positions around her by facing and distance, and by
 * raycasts against box proxies. EnsureProxies builds those boxes once from scene mesh renderers on
 * a layer with physics collisions switched off.
 */
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Rendering.Universal;

namespace Game.Presentation
{
    /// <summary>
    /// 第二只相机：专门拍壁纸。
    /// 它把两件事分开 —— 「对准谁」和「拍多清楚」。
    /// 渲染设置从关卡主相机拷一份，位置和视场角由 Frame / Place 决定。
    /// 遮挡判断用代理碰撞体加 RaycastAll：只有真正被挡住才算挡住。
    /// </summary>
    public sealed class WallpaperRig : MonoBehaviour
    {
        /// <summary>
        /// EnsureProxies turns off this layer's collisions against all 32 layers, but raycasts with
        /// mask -1 still hit it.
        /// </summary>
        const int ProxyLayer = 30;              // 代理碰撞体专用层
        /// <summary>
        /// Ring candidates outside this XZ rectangle are discarded; fixed director shots are not
        /// checked against it.
        /// </summary>
        static readonly Vector2 RoomX = new Vector2(-1.25f, 1.25f);
        static readonly Vector2 RoomZ = new Vector2(-2.2f, 2.1f);
        /// <summary>
        /// Bones used as framing reference points. If fewer than three are found, Frame falls back
        /// to head and body.
        /// </summary>
        static readonly HumanBodyBones[] Key =
        {
            HumanBodyBones.Head, HumanBodyBones.Hips,
            HumanBodyBones.LeftFoot, HumanBodyBones.RightFoot,
            HumanBodyBones.LeftHand, HumanBodyBones.RightHand,
            HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
            HumanBodyBones.LeftUpperArm, HumanBodyBones.RightUpperArm,
        };

        /// <summary>壁纸是 9:19.5 竖的</summary>
        public const float Aspect = 9f / 19.5f;

        Camera cam;
        RenderTexture rt;
        /// <summary>
        /// Label of the last chosen candidate, with "(挡n)" appended when n check points were
        /// blocked.
        /// </summary>
        public string Shot { get; private set; } = "";

        /// <summary>宽高比（w/h）</summary>
        public float aspect = Aspect;

        public Camera Camera => cam;
        public RenderTexture Texture => rt;
        public bool Rendering => cam && cam.enabled;

        /// <summary>
        /// cam is set only here, so the rig must come from Create; DontDestroyOnLoad keeps it
        /// across scene loads.
        /// </summary>
        public static WallpaperRig Create()
        {
            var go = new GameObject("[WallpaperRig]");
            DontDestroyOnLoad(go);
            var r = go.AddComponent<WallpaperRig>();
            r.cam = go.AddComponent<Camera>();
            r.cam.enabled = false;          // 平时不渲染
            return r;
        }

        /// <summary>
        /// Releases the texture's GPU memory and removes the whole proxy hierarchy with its root.
        /// </summary>
        void OnDestroy()
        {
            if (rt) rt.Release();
            if (proxies) Destroy(proxies);
        }

        /// <summary>
        /// Reuses the texture when the size matches. Otherwise it detaches the old one from the
        /// camera before releasing and destroying it.
        /// </summary>
        public RenderTexture Begin(int w, int h)
        {
            if (!rt || rt.width != w || rt.height != h)
            {
                if (rt) { cam.targetTexture = null; rt.Release(); Object.Destroy(rt); }
                // sRGB 要打开，否则颜色会被重复校正；
                // 24 位深度缓冲保证 3D 物体之间的遮挡正确
                rt = new RenderTexture(w, h, 24, RenderTextureFormat.ARGB32,
                                       RenderTextureReadWrite.sRGB)
                {
                    name = "Wallpaper",
                    antiAliasing = 1,           // 不用 MSAA
                };
                rt.Create();
            }
            var src = Camera.main;
            if (src && src != cam)
            {
                // Pose and fov are saved because CopyFrom overwrites them, so whatever Place set
                // survives Begin.
                var p = transform.position;
                var r = transform.rotation;
                var fv = cam.fieldOfView;
                cam.CopyFrom(src);                  // <- 把关卡相机的设置带过来
                transform.SetPositionAndRotation(p, r);  // CopyFrom 会把位置也拷过来
                cam.fieldOfView = fv;

                // URP 的后处理等选项在附加相机数据里，CopyFrom 不会带过来，要单独拷。
                // 拿不到 URP 数据就安静跳过。
                var sa = src.GetUniversalAdditionalCameraData();
                var da = cam.GetUniversalAdditionalCameraData();
                if (sa != null && da != null)
                {
                    da.renderPostProcessing = sa.renderPostProcessing;
                    da.antialiasing = sa.antialiasing;
                    da.antialiasingQuality = sa.antialiasingQuality;
                    da.volumeLayerMask = sa.volumeLayerMask;
                    // Falls back to the main camera's transform, so local volumes blend as they do
                    // for the main view rather than at this camera's position.
                    da.volumeTrigger = sa.volumeTrigger ? sa.volumeTrigger : src.transform;
                    da.renderShadows = sa.renderShadows;
                    da.dithering = sa.dithering;
                    da.stopNaN = sa.stopNaN;
                    da.requiresColorOption = sa.requiresColorOption;
                    da.requiresDepthOption = sa.requiresDepthOption;
                }
            }
            cam.targetTexture = rt;
            // Aspect comes from the requested pixel size, not from the aspect field.
            cam.aspect = (float)w / h;
            cam.enabled = true;         // 手动渲染的前提
            return rt;
        }

        /// <summary>壁纸已经画完 —— 别再平白渲染一整帧</summary>
        public void End()
        {
            if (cam) { cam.enabled = false; cam.targetTexture = null; }
        }

        /// <summary>
        /// Begin preserves this pose and fov, so Place may be called before or after Begin.
        /// </summary>
        public void Place(Vector3 pos, Quaternion rot, float fov)
        {
            transform.SetPositionAndRotation(pos, rot);
            cam.fieldOfView = fov;
        }

        // 仅用于选景的代理碰撞体：把墙和家具上的 Renderer 包成盒子。
        // 代理层不和任何层发生物理碰撞
        GameObject proxies;
        /// <summary>
        /// Runs only once. Later calls return immediately, so renderers moved or spawned
        /// afterwards, or a different root passed later, change nothing.
        /// </summary>
        void EnsureProxies(Transform her)
        {
            if (proxies) return;
            for (int i = 0; i < 32; i++)
                Physics.IgnoreLayerCollision(ProxyLayer, i, true);
            proxies = new GameObject("[WallpaperOcclusion]");
            proxies.layer = ProxyLayer;
            int n = 0;
            foreach (var mr in Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None))
            {
                if (!mr.enabled || !mr.gameObject.activeInHierarchy) continue;
                if (mr.transform.IsChildOf(her)) continue;     // 她自己不是挡视线的
                // World-space bounds, so every proxy box is axis-aligned and unrotated.
                var b = mr.bounds;
                // 房子外的东西不算
                if (b.center.y > 3f || Mathf.Abs(b.center.x) > 2f ||
                    b.center.z < -3f || b.center.z > 2.6f) continue;
                var s = b.size;
                // 三个方向都很小的物体不算
                if (s.x < 0.08f && s.y < 0.08f && s.z < 0.08f) continue;
                // 两个以上方向都超过 1.3m 的大物体（墙、地板）不算
                int big = (s.x > 1.3f ? 1 : 0) + (s.y > 1.3f ? 1 : 0) + (s.z > 1.3f ? 1 : 0);
                // A 2.0×2.5×0.1 m wall gives big = 2 and is skipped; a 1.6×0.8×0.7 m bed gives big
                // = 1 and is kept.
                if (big >= 2) continue;
                var go = new GameObject("occ") { layer = ProxyLayer };
                go.transform.SetParent(proxies.transform, false);
                go.transform.position = b.center;
                go.AddComponent<BoxCollider>().size = s * 0.9f;    // 比真物体小一点，避免贴边也被算成挡住
                n++;
            }
            Debug.Log($"[Wallpaper] occlusion boxes: {n}");
        }

        /// <summary>
        /// 找一个「挡视线最少」的取景，写进 pos / rot / fov。
        /// 候选位置是场景里的固定机位和绕她一圈的若干位置；
        /// 按正面程度、距离和遮挡打分，再按参考点算出能框住她的视场角。
        /// </summary>
        /// <param name="prefer">只用这个 id 的机位；"back" 表示从背后绕圈找</param>
        public bool Frame(out Vector3 pos, out Quaternion rot, out float fov,
                          string prefer = null)
        {
            // These defaults remain when Frame returns false: no character, no body or head, no
            // CameraDirector, or no surviving candidate.
            pos = default; rot = Quaternion.identity; fov = 50;
            var her = Registry<ICharacter>.First;
            var director = Object.FindFirstObjectByType<CameraDirector>();
            if (her == null || !her.Body || !her.Head || director == null) return false;

            // ── 参考点：人形骨骼的关节点
            var an = her.Animator;
            var keys = new System.Collections.Generic.List<Vector3>();
            if (an && an.isHuman)
                foreach (var b in Key)
                {
                    var t = an.GetBoneTransform(b);
                    if (t) keys.Add(t.position);
                }
            // Also taken when the animator is not humanoid.
            if (keys.Count < 3)
            {
                // 没有人形骨骼 —— 退回头和身体
                keys.Clear();
                keys.Add(her.Head.position);
                keys.Add(her.Body.position);
            }
            Vector3 head = her.Head.position;
            // A point 20 cm above the head reserves headroom; min.y is lowered 6 cm below the
            // lowest point.
            keys.Add(head + Vector3.up * 0.20f);

            var min = new Vector3(1e9f, 1e9f, 1e9f); var max = -min;
            foreach (var p in keys) { min = Vector3.Min(min, p); max = Vector3.Max(max, p); }
            min.y -= 0.06f;
            // 画面中心取参考点包围盒的中心
            var center = (min + max) * 0.5f;
            float bodyH = max.y - min.y;

            // 她面朝的水平方向
            var facing = her.Body.forward; facing.y = 0; facing.Normalize();
            bool cutaway = prefer == "back";    // "back"：从背后绕圈找机位
            if (cutaway) prefer = null;

            // ── 候选位置：场景里的固定机位（跳过 cutaway 机位）
            var cands = new System.Collections.Generic.List<(Vector3 p, string label)>();
            foreach (var s in director.shots)
            {
                if (s.cutaway) continue;
                if (!string.IsNullOrEmpty(prefer) && s.id != prefer) continue;
                cands.Add((s.position, s.id));
            }
            // With a prefer id only that director shot is tried, and Frame returns false if no
            // shot matches.
            if (string.IsNullOrEmpty(prefer))
            {
                // 五个角度：正面和两侧；back 时绕到背后。每个角度三种距离
                float[] rings = cutaway
                    ? new float[] { 150, 180, 210, 165, 195 }
                    : new float[] { 0, -30, 30, -55, 55 };
                float[] dist = new[] { 1.5f, 2.0f, 2.6f };
                foreach (float ring in rings)
                    foreach (float d in dist)
                    {
                        // 把她面朝的方向绕竖轴转 ring，相机放在这个方向上 d 米处
                        var dir2 = Quaternion.Euler(0, ring, 0) * facing;
                        var cp = new Vector3(center.x, 0, center.z) + dir2 * d;
                        // Camera height tracks the head. A head at 1.6 m puts the camera at 1.55
                        // m, always clamped to 0.5–1.9 m.
                        cp.y = Mathf.Clamp(head.y - 0.05f, 0.5f, 1.9f);
                        if (cp.x < RoomX.x || cp.x > RoomX.y || cp.z < RoomZ.x || cp.z > RoomZ.y) continue;
                        cands.Add((cp, "ring" + ring));
                    }
            }

            // ── 遮挡检查点：头、身体上方，以及胸、腰、小腿和双手
            var checkPoints = new System.Collections.Generic.List<Vector3> { head, her.Body.position + Vector3.up * 0.25f };
            if (an && an.isHuman)
                foreach (var b in new[] { HumanBodyBones.Chest, HumanBodyBones.Hips,
                                          HumanBodyBones.LeftLowerLeg, HumanBodyBones.RightLowerLeg,
                                          HumanBodyBones.LeftHand, HumanBodyBones.RightHand })
                {
                    var t = an.GetBoneTransform(b);
                    if (t) checkPoints.Add(t.position);
                }

            // The body's root excludes her both from proxy building and from ray hits.
            var root = her.Body.root;
            EnsureProxies(root);

            float best = float.NegativeInfinity;
            foreach (var (cp, label) in cands)
            {
                // Skips positions inside any collider, proxy boxes included.
                if (Physics.CheckSphere(cp, 0.08f, -1, QueryTriggerInteraction.Ignore)) continue;

                var toHer = center - cp;
                float toHerD = toHer.magnitude;
                if (toHerD < 0.9f || toHerD > 3.8f) continue;

                // 「正面」判据：从她指向镜头的方向越接近她面朝的方向越好
                var toGlass = new Vector3(-toHer.x, 0, -toHer.z).normalized;
                // face ranges from -1 (behind) to 1 (in front). Facing her at 2.6 m scores 1.2 −
                // 0.6×0.35 = 0.99; at 1.5 m it scores 1.025.
                float face = Vector3.Dot(facing, toGlass);
                // cutaway：反面判据
                if (cutaway) face = -face;
                // 距离越接近 2 米越好
                float score = face * 1.2f - Mathf.Abs(toHerD - 2.0f) * 0.35f;

                // 挡视线：从镜头到每个检查点射一条线，擦过她以外的碰撞体就算挡到
                int blocked = 0;
                // blocked counts check points, not hits: the first hit outside her ends that ray,
                // and each blocked point costs 2.
                foreach (var tp in checkPoints)
                {
                    var d2 = tp - cp; float d2m = d2.magnitude;
                    // The ray stops 5 cm short of the point, so a collider touching the target
                    // itself is not counted.
                    foreach (var hit in Physics.RaycastAll(cp, d2 / d2m, d2m - 0.05f, -1, QueryTriggerInteraction.Ignore))
                    {
                        if (hit.transform.IsChildOf(root)) continue;   // 她自己不是挡视线的
                        blocked++; break;
                    }
                }
                score -= blocked * 2.0f;
                if (toHer.normalized.z > 0.35f) score += 0.3f;   // 略偏好朝 +z 方向看的机位
                if (label == "wide") score -= 0.4f;              // wide 机位稍降权

                // Strictly greater, so on a tie the earlier candidate wins, and director shots are
                // listed before rings.
                if (score > best) { best = score; pos = cp; Shot = label + (blocked > 0 ? $"(挡{blocked})" : ""); }
            }
            if (float.IsNegativeInfinity(best)) return false;

            // 对准中心，竖直方向略往上偏，给头顶留一点空
            var aimPt = center + Vector3.up * (bodyH * 0.10f);
            rot = Quaternion.LookRotation(aimPt - pos);
            var inv = Quaternion.Inverse(rot);
            // Floor for the half-angle tangent; points less than 0.2 m in front of the camera are
            // ignored.
            float tanHalf = 0.10f;
            foreach (var tp in keys)
            {
                var c = inv * (tp - pos);
                if (c.z < 0.2f) continue;
                // Each ratio is a vertical half-angle tangent; dividing the horizontal one by
                // aspect converts it to vertical. For c = (0.3, 0.5, 2.0) at aspect 0.4615:
                // vertical 0.25, horizontal 0.325, so tanHalf = 0.325.
                tanHalf = Mathf.Max(tanHalf, Mathf.Abs(c.y) / c.z, Mathf.Abs(c.x) / c.z / aspect);
            }
            // 包围盒底部也要在画面内
            {
                // The lowered box bottom under the center must also fit vertically.
                var f = inv * (new Vector3(center.x, min.y, center.z) - pos);
                if (f.z > 0.2f) tanHalf = Mathf.Max(tanHalf, Mathf.Abs(f.y) / f.z);
            }
            // A 22% margin around the farthest reference point.
            tanHalf *= 1.22f;
            // tanHalf = 0.325 × 1.22 = 0.3965 gives 2·atan ≈ 43.3°. The result is always clamped to
            // 24–82°.
            fov = Mathf.Clamp(2 * Mathf.Atan(tanHalf) * Mathf.Rad2Deg, 24f, 82f);
            return true;
        }
    }
}
