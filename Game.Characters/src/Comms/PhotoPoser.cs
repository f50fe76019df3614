/*
 * Puts the character into a still pose for a photo, aims a virtual camera at her, and reports that
 * camera's position, rotation and field of view through a PhotoShoot event. A pose is taken from
 * one of two static tables. Overlay entries freeze an upper-body clip or only add a hand gesture
 * and expression. Full entries freeze a clip on the main motion track. Begin and ChooseCam set the
 * shared state (cur, handNow, camKind, side, camPos/camRot/camFov); Update and LateUpdate then
 * read it every frame to keep the hand IK targets on the head, tilt the neck and curl the fingers
 * until End clears it. Entry points are Pose for photo mode, the Shoot coroutine for message
 * selfies, the IPoseStudio members for a manual posing page, and the Dev members; swivel poses
 * first turn the desk chair, which Update later turns back. At most every 30 seconds, Schedule may
 * ask the life director for a selfie activity, within a daily limit kept in saved state.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Playables;

namespace Game.Characters.Comms
{
    /// <summary>
    /// 拍照姿势 —— Photo Mode 打开时摆一个动作 + 一条姿态链，Shoot 出来的照片才是 ta 自己动过的。
    /// 摆好后 Shoot 只发快门、ta 不动，低头看照片能继续拍另一张。
    /// </summary>
    [DefaultExecutionOrder(960)]
    public sealed class PhotoPoser : MonoBehaviour, IPhotoPoser, IPoseStudio
    {
        /// <summary>
        /// Gesture for the right hand, and for both hands with ChinRest; it selects the IK target
        /// layout in UpdateHandTargets and the finger shape in Fingers, while None leaves the hands
        /// to the animation.
        /// </summary>
        public enum Hand { None, Peace, Selfie, FingerLips, BlowKiss, HairTuck, ChinRest, Fist }

        /// <summary>
        /// One pose entry: post is a bit mask of Stand/Sit/Lie that is tested against Posture(),
        /// cams lists camera kinds that Aim understands, and an empty clip on an overlay entry
        /// means gesture and face only.
        /// </summary>
        sealed class P
        {
            /// <summary>
            /// id is what Pose, PickFull, Hold and DevHold match on; label appears in LastPose and
            /// the PhotoShoot event, and the studio list uses it to drop duplicates.
            /// </summary>
            public string id, label, clip;
            /// <summary>
            /// face is passed to CharacterFace.Show; ChooseCam shuffles the cams kinds before
            /// trying them, so their order in the string sets no priority.
            /// </summary>
            public string face = "smile", cams = "portrait";      // 允许的机位，用 | 分开
            /// <summary>
            /// at is clamped to 0..1 and multiplied by clip length, so at 0.5 on a 2 s clip freezes
            /// the clip at 1 s; tilt is mirrored when the camera ends up on the left side.
            /// </summary>
            public float at = 0.5f, tilt;                          // 在 clip 的多少处停住、头歪几度
            public Hand hand;
            /// <summary>
            /// The default Any lets an entry with no post value match every posture, because
            /// Posture() returns a single bit and the filters AND it with this mask.
            /// </summary>
            public int post = Any;                                 // 允许的态势
            public bool flirty;                                    // 撩一点 —— 手机上不挑
            /// <summary>
            /// Has an effect only when actor.Place is Desk_Sit; Shoot and StudioHold check that
            /// before calling Swivel(true).
            /// </summary>
            public bool swivel;                                     // 站上椅子：先把办公椅转过来
            /// <summary>
            /// PlaceOk treats an empty place as allowed anywhere.
            /// </summary>
            public string place = "";                               // 只在这个地方摆
        }
        /// <summary>
        /// Separate bits, so a pose can accept several postures at once while Posture() returns
        /// exactly one of them.
        /// </summary>
        const int Stand = 1, Sit = 2, Lie = 4, Any = Stand | Sit | Lie;

        /// <summary>
        /// Filled in Start from the actor; Ready() needs actor, player, ik and anim (plus tR)
        /// before any posing path runs.
        /// </summary>
        CharacterActor actor; MotionPlayer player; BodyIK ik; CharacterFace face;
        Animator anim;
        Life.LifeDirector life;                            // 睡着时不摆姿势
        /// <summary>
        /// Either of these two may stay null when the component is missing; every use checks for
        /// null first.
        /// </summary>
        Life.ActivityRunner runner;                         // 手上有事就等它做完

        // ——— 运行时 ———
        [Tooltip("晚上（20 点以后）挑撩一点的姿势的概率")]
        [Range(0f, 1f)] public float flirtyNight = 0.6f;
        /// <summary>
        /// Flirty() uses flirtyNight from 20:00 up to 03:00 and this value the rest of the day; on
        /// mobile, or with ForceMobileSafe, neither is used and flirty is always off.
        /// </summary>
        [Tooltip("白天挑撩一点的姿势的概率")]
        [Range(0f, 1f)] public float flirtyDay = 0.25f;
        /// <summary>
        /// The three ranges make an axis-aligned box with exclusive bounds: roomX gives x min/max,
        /// roomZ gives z min/max, roomY gives height min/max; Clamp pulls camera spots toward the
        /// box and ClearView rejects spots still outside it.
        /// </summary>
        [Tooltip("房间范围（机位不出去）：x、z 最小 / 最大，y 高度")]
        public Vector2 roomX = new Vector2(-1.25f, 1.25f);
        [Tooltip("房间范围（机位不出去）：x、z 最小 / 最大，y 高度")]
        public Vector2 roomZ = new Vector2(-2.2f, 2.1f);
        [Tooltip("房间范围（机位不出去）：x、z 最小 / 最大，y 高度")]
        public Vector2 roomY = new Vector2(0.3f, 2.05f);
        /// <summary>
        /// SaveGame key under which the daily selfie State is loaded in Awake and written by Store.
        /// </summary>
        const string Key = "photoposer";
        /// <summary>
        /// Holds the ids of at most the last six poses, oldest first; Choose avoids them while any
        /// other candidate remains.
        /// </summary>
        readonly List<string> recent = new List<string>();
        /// <summary>
        /// s comes from the save in Awake; the one rng serves pose picks, camera shuffles, side
        /// choice and the selfie schedule.
        /// </summary>
        State s; readonly System.Random rng = new System.Random();
        /// <summary>
        /// Written by ChooseCam and read by Aim; side is +1 or -1 and mirrors every sideways camera
        /// offset.
        /// </summary>
        string camKind = "portrait"; float side = 1f;          // 本次摆的角度 + 左右

        // ——— 运行中 ———
        Transform tR, tL;                                      // 右手 / 左手的目标点（跟着头动）
        /// <summary>
        /// Each vector is expressed in its hand bone's rotation frame; HandRot uses them to turn
        /// the model's own finger and palm axes toward the wanted directions.
        /// </summary>
        Vector3 lFingerR, lThumbR, lFingerL, lThumbL;          // 手指 / 拇指方向（本地坐标，摆好后量一次）
        /// <summary>
        /// Set after the first measurement so MeasureHands runs once, on the first Begin.
        /// </summary>
        bool handFrames;
        /// <summary>
        /// cur is non-null from Begin until End; tiltWeight eases toward tiltTarget (0 or 1) in
        /// LateUpdate, and tiltNow holds the signed degrees.
        /// </summary>
        P cur; Hand handNow; float tiltNow, tiltWeight, tiltTarget;
        /// <summary>
        /// The camera that Aim last computed (or the main camera in studio mode); it is published
        /// by Shoot and drives the look-at, the hand targets and the neck tilt axis.
        /// </summary>
        Vector3 camPos; Quaternion camRot; float camFov;
        /// <summary>
        /// While this is true, Pose re-shoots the current pose instead of starting a new one, and
        /// Update does not turn the chair back.
        /// </summary>
        bool holding;                                          // 再点一次拍照才直起来
        /// <summary>
        /// Eased between 0 and 1 over 0.35 s in LateUpdate, rising while a gesture is set and
        /// falling after it clears.
        /// </summary>
        float curlWeight;                                      // 手指弯曲的权重

        // ——— 办公椅转身的姿势 ———
        [Tooltip("办公椅转过来的角度（度，负 = 从上往下看逆时针，转向床那边）")]
        public float swivelAngle = -160f;
        [Tooltip("转之前先往后滑多少（米）")]
        public float swivelBack = 0.12f;
        bool swiveled;                                         // 椅子现在是转过来的
        /// <summary>
        /// Stops a second Swivel from starting while one is still rolling or turning the chair.
        /// </summary>
        bool swivelBusy;
        float swivelDone;                                      // 这一次实际转了多少度 —— 收回去要转回同样的角度
        float chairAmount0;                                    // 她来的时候那把椅子滑到哪儿了

        /// <summary>
        /// Pos vectors are offsets in the head frame that faces the camera (x right, y up, z toward
        /// the lens), scaled by S; Dir and Thumb vectors are directions for the finger axis and the
        /// palm-width axis in that same frame.
        /// </summary>
        [HeaderAttribute("手的姿势（运行时可以调）")]
        public Vector3 peacePos = new Vector3(0.20f, 0.010f, 0.10f);
        public Vector3 peaceDir = new Vector3(0.25f, 1.0f, 0f);
        public Vector3 peaceThumb = new Vector3(-1f, 0f, 0f);
        public Vector3 lipsPos = new Vector3(0.010f, -0.030f, 0.060f);
        public Vector3 lipsDir = new Vector3(0f, 1f, 0f);
        public Vector3 lipsThumb = new Vector3(0f, 0f, -1f);
        public Vector3 kissPos = new Vector3(0.030f, -0.040f, 0.140f);
        public Vector3 kissDir = new Vector3(0f, 0.6f, 0.4f);
        public Vector3 kissThumb = new Vector3(-1f, 0f, 0f);
        public Vector3 hairPos = new Vector3(0.130f, 0f, -0.040f);
        public Vector3 hairDir = new Vector3(0f, 0.5f, -0.5f);
        public Vector3 hairThumb = new Vector3(0f, 0f, 1f);
        public Vector3 chinPos = new Vector3(0.05f, -0.05f, 0f);
        public Vector3 chinDir = new Vector3(-0.3f, 0.8f, 0f);
        public Vector3 chinThumb = new Vector3(0f, 0f, 1f);
        public Vector3 fistPos = new Vector3(0.130f, 0.200f, -0.030f);
        public Vector3 fistDir = new Vector3(-0.6f, 0.4f, 0f);
        public Vector3 fistThumb = new Vector3(0f, 0f, 1f);
        /// <summary>
        /// The lips and kiss offsets are measured from mouthAt and the chin offset from chinAt;
        /// both anchors are themselves offsets from the head.
        /// </summary>
        public Vector3 mouthAt = new Vector3(0f, 0f, 0.09f);
        public Vector3 chinAt = new Vector3(0f, -0.03f, 0.07f);
        /// <summary>
        /// Unlike the other offsets, this one is measured from camPos, with z pointing from the
        /// lens toward her head, and is also scaled by S.
        /// </summary>
        [Tooltip("自拍：手相对镜头的位置（x = 她的右边、y = 上、z = 往她那边）。袖子很大，手要在镜头旁边偏下，胳膊才从画面角落进来、不挡脸")]
        public Vector3 selfieHand = new Vector3(0.22f, -0.24f, -0.02f);
        /// <summary>
        /// Affects only Curl; Thumb does not read it.
        /// </summary>
        [Tooltip("手指往掌心弯的方向（模型不同可能要反过来）")]
        public float curlSign = 1f;

        // ——— 入口 ———

        void Awake() => s = SaveGame.Get<State>(Key);
        /// <summary>
        /// Registers under both interfaces so photo mode and the posing page can reach this
        /// instance through Services while it is enabled.
        /// </summary>
        void OnEnable() { Services.Register<IPhotoPoser>(this); Services.Register<IPoseStudio>(this); }
        void OnDisable() { Services.Unregister<IPhotoPoser>(this); Services.Unregister<IPoseStudio>(this); }

        /// <summary>
        /// Wiring happens in Start, so Ready() stays false until these lookups and the two target
        /// objects exist.
        /// </summary>
        void Start()
        {
            actor = GetComponentInChildren<CharacterActor>();
            if (!actor) actor = GetComponentInParent<CharacterActor>();
            life = GetComponent<Life.LifeDirector>();
            runner = GetComponent<Life.ActivityRunner>();
            if (actor) { player = actor.Motion; ik = actor.IK; anim = actor.Animator; }
            face = GetComponentInChildren<CharacterFace>();
            // Falls back to a scene-wide search when no face sits under this object.
            if (!face) face = FindFirstObjectByType<CharacterFace>();                  // 她可能还没开场就拍了
            // The hand IK targets are hidden objects, neither saved nor shown; Update moves them
            // every frame and OnDestroy removes them.
            tR = new GameObject("[PhotoHandR]") { hideFlags = HideFlags.HideAndDontSave }.transform;
            tL = new GameObject("[PhotoHandL]") { hideFlags = HideFlags.HideAndDontSave }.transform;
        }

        void OnDestroy()
        {
            if (tR) Destroy(tR.gameObject);
            if (tL) Destroy(tL.gameObject);
        }

        /// <summary>拍照模式的拍摄回调。单张挨次拍可以回去背景层继续摆姿势。</summary>
        public bool Pose(string path)
        {
            // Photo mode callback: returns false when nothing is shot, and true when a held shot
            // is repeated or an overlay pose has started.
            if (!Ready()) return false;
            // The same pose is kept and only the shutter event goes out, so several pictures can
            // share one pose.
            if (holding && cur != null) { Shoot(path, cur.label); return true; }   // 再拍一次 —— 保持同一个姿势
            // posing blocks a second OverlayRoutine, and CanPose refuses while she sleeps, walks,
            // turns, is hidden or is busy with certain activities.
            if (posing || !CanPose()) return false;
            int post = Posture();
            P p = PickOverlay(post);
            if (p == null) return false;
            // Returns at once; the PhotoShoot event is published about 1.15 s later from inside
            // the routine.
            StartCoroutine(OverlayRoutine(p, path));
            return true;
        }

        /// <summary>「发消息 · 自拍」借拍照姿势用 —— 摆好、按下快门、拍完下来。send = 顺便把照片发给玩家。</summary>
        public IEnumerator Shoot(string poseId, bool send)
        {
            // Even when nothing can happen, the coroutine still waits 1 s, so a caller that waits
            // on it always gets a pause.
            if (!Ready()) { yield return new WaitForSeconds(1f); yield break; }
            // chair_return is a command rather than a pose: it turns the chair back if it was
            // turned and plays idle.
            if (poseId == "chair_return")
            {
                if (swiveled) yield return Swivel(false);
                actor.PlayIdle(0.4f);
                yield return new WaitForSeconds(0.4f);
                yield break;
            }
            int post = Posture();
            // Resolves poseId either as an exact Full id or as one of the keywords cute, flirty
            // and pick.
            P p = PickFull(poseId, post, send);
            if (p == null) { yield return new WaitForSeconds(1f); yield break; }
            // The chair turns before anything else so that the camera chosen later in Begin
            // follows her new facing.
            if (p.swivel && actor.Place == "Desk_Sit" && !swiveled) yield return Swivel(true);   // 先转过来、机位才按新方向定
            // Set right after the swivel so that Update does not start turning the chair back
            // while the clip and pose are being applied.
            holding = true;
            MotionEntry clip = player.Find(p.clip);
            if (clip != null)
            {
                // Starting at the at fraction and then setting speed 0 freezes the full-body clip
                // on that frame.
                MotionPlayer.Track track = player.Play(clip, 0.45f, false, startTime: Mathf.Clamp01(p.at) * clip.length);
                if (track != null && track.playable.IsValid()) track.playable.SetSpeed(0);
            }
            yield return new WaitForSeconds(0.35f);
            // The 0.35 s wait lets the blend toward the frozen clip get under way before Begin
            // reads bone positions for the camera and hand targets.
            Begin(p);
            holding = true;
            yield return new WaitForSeconds(1.2f);             // 让弯曲 / 转身的权重先铺开
            // Recomputes the camera from the bones once the tilt and finger weights have reached
            // full.
            Aim();
            // Passes the pose's flirty flag along; nothing is sent when no IMessages service is
            // registered.
            if (send) Services.Get<IMessages>()?.SendSelfie(p.flirty);
            yield return new WaitForSeconds(send ? 1.4f : 1f);   // 发送那条要等她说完那句话，别匆匆收下来
            holding = false;
            // false because this path played the clip on the main track, not on the upper-body
            // layer.
            End(false);
            yield return new WaitForSeconds(0.45f);            // 收下来的过渡
        }

        /// <summary>
        /// True for the whole of OverlayRoutine; Pose, Update and DevPose check it.
        /// </summary>
        bool posing;
        IEnumerator OverlayRoutine(P p, string path)
        {
            posing = true;
            // A gesture-only overlay has no clip, so the current body motion keeps playing under
            // the hand and face.
            if (!string.IsNullOrEmpty(p.clip))
            {
                MotionPlayer.Track upper = player.PlayUpper(p.clip, 0.35f, false);
                if (upper != null && upper.playable.IsValid())
                {
                    // Seeks the upper-body clip to the at fraction and holds it, so the arms are
                    // in place before Begin measures and aims.
                    upper.playable.SetTime(Mathf.Clamp01(p.at) * upper.clip.length);   // 手先摆好
                    upper.playable.SetSpeed(0);
                }
            }
            Begin(p);
            yield return new WaitForSeconds(1.15f);            // 脸先转过来 / 手先弯起来
            // The hand IK has had 1.15 s to pull the arm over, so the camera is placed again from
            // the new bone positions.
            Aim();                                              // 后摆的手按镜头重定一下方向
            Shoot(path, p.label);
            yield return new WaitForSeconds(0.5f);
            // The upper layer is stopped only when this routine started one.
            End(!string.IsNullOrEmpty(p.clip));
            posing = false;
        }

        /// <summary>
        /// Calls Aim again, then publishes the path, label and camera; it does not change the pose.
        /// </summary>
        void Shoot(string path, string label)
        {
            Aim();                                              // 摆脸的时候机位会调 —— 快门时按实际机位定
            Events.Publish(new PhotoShoot
            {
                path = path, position = camPos, rotation = camRot, fov = camFov, label = label,
            });
        }

        // ——— 摆好 / 放下 ———

        void Begin(P p)
        {
            // Begin sets every piece of per-pose state; End undoes it.
            cur = p;
            LastPose = p.label + "（" + p.id + "）";
            // Moves the id to the newest end of recent; with six ids stored, adding a seventh
            // drops the oldest.
            recent.Remove(p.id); recent.Add(p.id);
            while (recent.Count > 6) recent.RemoveAt(0);
            // The camera must be chosen first, because LookAt, the hand targets and the tilt axis
            // all read camPos.
            ChooseCam(p);
            ik.LookAt(camPos);
            // The expression is held for 4.5 and the eyes are kept open for 3.2, which covers a
            // shot taken about 1.2 s later.
            if (face) { face.Show(p.face, 4.5f); face.HoldOpen(3.2f); }   // 拍照时不眨眼
            handNow = p.hand;
            // Measured from whatever pose the hands are in at the first Begin, then reused for
            // every later gesture.
            if (!handFrames) MeasureHands();
            // Every gesture drives the right hand; only ChinRest also drives the left.
            if (handNow != Hand.None) { UpdateHandTargets(); ik.Reach(AvatarIKGoal.RightHand, tR, 1f, 0.45f); }
            if (handNow == Hand.ChinRest) ik.Reach(AvatarIKGoal.LeftHand, tL, 1f, 0.45f);
            // The tilt is mirrored with the camera side: tilt 10 with side -1 gives -10.
            tiltNow = p.tilt * (side < 0f ? -1f : 1f);
            // LateUpdate ramps tiltWeight from its current value to 1 over 0.35 s.
            tiltTarget = 1f;
        }

        /// <summary>
        /// upper says whether an upper-body clip was started for this pose and must be stopped.
        /// </summary>
        void End(bool upper)
        {
            if (upper) player.StopUpper(0.45f);
            if (handNow != Hand.None) ik.Release(AvatarIKGoal.RightHand, 0.45f);
            if (handNow == Hand.ChinRest) ik.Release(AvatarIKGoal.LeftHand, 0.45f);
            // With handNow cleared, LateUpdate fades curlWeight to zero, and Fingers keeps the
            // last gesture through lastHand while it fades.
            handNow = Hand.None;
            ik.LookOff();
            tiltTarget = 0f;
            if (face) face.Show(face.Current, 0.3f);
            // Clearing cur ends held re-shots and empties the studio Holding value.
            cur = null;
        }

        // ——— 条件 ———

        bool Ready()
        {
            // tR is included because the target objects are only created in Start.
            return actor && player && ik && anim && tR;
        }

        /// <summary>
        /// Only gates starting a new overlay pose from Pose; Shoot and the studio do not call it.
        /// </summary>
        bool CanPose()
        {
            if (life != null && life.Asleep) return false;
            if (!actor.Visible) return false;
            // An empty name means no clip is playing, which passes the substring checks below.
            string clipName = player.Current != null && player.Current.clip ? player.Current.clip.name : "";
            // Plain substring tests, so any clip whose name contains Walk, Turn or Sleep counts.
            if (clipName.Contains("Walk") || clipName.Contains("Turn") || clipName.Contains("Sleep")) return false;
            // Busy alone does not block; only the listed activities and the going/leaving/away
            // steps do.
            if (runner != null && runner.Busy)
            {
                string a = runner.Current;                // 手上在做事 / 正醒着 / 正走过去 —— 等它做完
                if (a == "Sleep" || a == "WakeUp" || a == "DeskNap" || a == "Shopping" || a == "ChangeClothes" || a == "Unbox") return false;
                if (runner.StepText != null && (runner.StepText.StartsWith("goto") || runner.StepText.StartsWith("leave") || runner.StepText.StartsWith("away"))) return false;
            }
            return true;
        }

        int Posture()
        {
            // Lie only when she is seated at Bed_Lie; seated anywhere else, including the bed
            // edge, counts as Sit.
            if (actor.Seated && actor.Place == "Bed_Lie") return Lie;
            if (actor.Seated) return Sit;
            return Stand;
        }

        /// <summary>
        /// ForceMobileSafe lets the mobile rules be tried on desktop.
        /// </summary>
        static bool MobileSafe => Application.isMobilePlatform || ForceMobileSafe;

        /// <summary>测试用 —— 在电脑上验证手机上的行为。</summary>
        public static bool ForceMobileSafe;

        /// <summary>
        /// On mobile, flirty entries are filtered out everywhere this is used.
        /// </summary>
        static bool Allowed(P p) => !MobileSafe || !p.flirty;

        bool Flirty()
        {
            if (MobileSafe) return false;                      // 手机上不要太调情
            IDayClock d = Services.Get<IDayClock>();
            // Uses the game clock when a service exists, otherwise the system clock in hours.
            float hour = d != null ? d.Hour : (float)DateTime.Now.TimeOfDay.TotalHours;
            // The night window wraps past midnight: 22.0 and 2.5 count as night, 3.0 and 19.9 do
            // not.
            bool night = hour >= 20f || hour < 3f;
            return rng.NextDouble() < (night ? flirtyNight : flirtyDay);
        }

        // ——— 挑姿势 ———

        bool HandsFree(Hand h)
        {
            // With no gesture there is nothing to check, and without a prop socket both hands
            // count as free.
            if (h == Hand.None) return true;
            Props.PropSocket ps = actor.Props;
            if (ps == null) return true;
            // Every gesture needs the right hand, so an item held there rules out all gestures.
            if (ps.HandBusy(true)) return false;               // 右手上有东西
            if (h == Hand.ChinRest && ps.HandBusy(false)) return false;
            return true;
        }

        /// <summary>
        /// One flirty roll decides the first pass, and only entries with that flirty value are
        /// kept.
        /// </summary>
        P PickOverlay(int post)
        {
            bool fl = Flirty();
            List<P> pool = new List<P>();
            // Overlays that play a clip also need both hands empty, not just the hand the gesture
            // uses.
            foreach (P p in Overlay)
                if ((p.post & post) != 0 && p.flirty == fl && HandsFree(p.hand) && PlaceOk(p))
                    if (string.IsNullOrEmpty(p.clip) || actor.Props == null || (!actor.Props.HandBusy(true) && !actor.Props.HandBusy(false))) pool.Add(p);
            // The fallback ignores the flirty roll but keeps only clip-less entries that the
            // platform allows.
            if (pool.Count == 0)                                // 这会姿势都不配 → 换会能摆的
                foreach (P p in Overlay)
                    if ((p.post & post) != 0 && HandsFree(p.hand) && string.IsNullOrEmpty(p.clip) && Allowed(p)) pool.Add(p);
            return Choose(pool);
        }

        /// <summary>
        /// An exact id match wins before any posture, place or hand check.
        /// </summary>
        P PickFull(string id, int post, bool send)
        {
            foreach (P p in Full) if (p.id == id && Allowed(p)) return p;      // AI 挑的姿势
            // Keywords: cute means non-flirty, flirty means flirty unless on mobile, pick rolls
            // Flirty(), and any other text leaves flirty null, which means no filter.
            bool? flirty = id == "cute" ? false : id == "flirty" ? !MobileSafe : id == "pick" ? (bool?)Flirty() : null;
            List<P> pool = new List<P>();
            foreach (P p in Full) if ((p.post & post) != 0 && PlaceOk(p) && Allowed(p)) if (flirty == null || p.flirty == flirty.Value) pool.Add(p);
            // When the flirty filter empties the pool, it is dropped and posture, place and
            // platform are checked alone.
            if (pool.Count == 0)
                foreach (P p in Full) if ((p.post & post) != 0 && PlaceOk(p) && Allowed(p)) pool.Add(p);
            return Choose(pool);
        }

        bool PlaceOk(P p) => string.IsNullOrEmpty(p.place) || p.place == actor.Place;

        /// <summary>
        /// Returns null for an empty list; otherwise draws uniformly, first among entries not in
        /// recent and then among all.
        /// </summary>
        P Choose(List<P> list)
        {
            if (list.Count == 0) return null;
            // Example: four candidates, three of them in recent, leaves one fresh entry, which is
            // then returned.
            List<P> fresh = list.FindAll(p => !recent.Contains(p.id));
            List<P> pick = fresh.Count > 0 ? fresh : list;
            return pick[rng.Next(pick.Count)];
        }

        /// <summary>相机摆在「她的头前面偏一侧」—— 照片里是她在镜头前自己拍。</summary>
        void Aim()
        {
            // Builds a camera for the current camKind and side from the live bone positions; the
            // hand targets and the ClearView tests read its result.
            Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
            Transform hips = anim.GetBoneTransform(HumanBodyBones.Hips);
            // Falls back from UpperChest to Chest to hips, so chestPos always has a bone.
            Transform chest = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest) ?? hips;
            // The aim point sits 4 cm above the head bone at scale 1.
            Vector3 at = head.position + Vector3.up * (0.04f * S);
            Vector3 hipsPos = hips.position, chestPos = chest.position;
            Vector3 rootPos = anim.transform.position;
            // Forward is flattened to the floor, so a leaning body does not tilt the camera
            // offsets.
            Vector3 fwd = anim.transform.forward; fwd.y = 0f; fwd.Normalize();
            // Cross(up, forward) is her right; multiplying by side moves the camera to the other
            // side when side is -1.
            Vector3 right = Vector3.Cross(Vector3.up, fwd) * side;
            float s = S;

            Vector3 pos, look; float fov;
            // Offsets are metres at S = 1: with the default branch and S 1.25, the camera is 1.19
            // m in front, 6 cm up and 25 cm to the side of the aim point. portrait has no case of
            // its own and falls to the default branch.
            switch (camKind)
            {
                // The minus sign puts this camera slightly to the opposite side of the other kinds
                // for the same side value.
                case "selfie":                                  // 她伸直了胳膊在镜头旁拍 —— 机位在她面前、从侧面一点点看
                    pos = at + fwd * (0.52f * s) + Vector3.up * (0.16f * s) - right * (0.06f * s);
                    look = at - Vector3.up * (0.03f * s);
                    fov = 56f;
                    break;
                case "half":                                    // 半身 —— 镜头离她 1 步多、偏一侧
                    pos = chestPos + fwd * (1.05f * s) + Vector3.up * (0.14f * s) + right * (0.22f * s);
                    look = chestPos + Vector3.up * (0.06f * s);
                    fov = 46f;
                    break;
                case "full":                                    // 全身 —— 从脚下往前拉远，侧一侧
                    pos = rootPos + fwd * (1.25f * s) + Vector3.up * (0.55f * s) + right * (0.25f * s);
                    look = hipsPos + Vector3.up * (0.06f * s);
                    fov = 54f;
                    break;
                case "high":                                    // 俯角自拍
                    pos = at + fwd * (0.55f * s) + Vector3.up * (0.36f * s) + right * (0.10f * s);
                    look = at - Vector3.up * (0.10f * s);
                    fov = 50f;
                    break;
                case "side":                                    // 斜一侧 —— 照出侧脸 / 回头
                    // Uses the unmirrored right vector, so side does not change this kind; the
                    // horizontal direction is normalised and then set to 0.9 m.
                    pos = at + (fwd * 0.75f + Vector3.Cross(Vector3.up, fwd) * 0.65f).normalized * (0.9f * s)
                          + Vector3.up * (0.03f * s);
                    look = at - Vector3.up * (0.06f * s);
                    fov = 40f;
                    break;
                case "leanhigh":                                // 往前凑着
                    pos = at + fwd * (0.8f * s) + Vector3.up * (0.4f * s) + right * (0.10f * s);
                    look = at - Vector3.up * (0.2f * s);
                    fov = 50f;
                    break;
                case "back":                                    // 站在她后面，从后侧方拍过去
                    pos = at - fwd * (0.9f * s) + right * (0.4f * s) + Vector3.up * (0.08f * s);
                    look = at - Vector3.up * (0.25f * s);
                    fov = 48f;
                    break;
                case "chairside":                               // 坐在写字椅上（从侧边拍）
                {
                    // rt is the opposite of right, so both chair kinds sit on the side other kinds
                    // would not use.
                    Vector3 rt = -Vector3.Cross(Vector3.up, fwd) * side;
                    pos = chestPos + rt * 1.0f * s + fwd * 0.3f * s + Vector3.up * 0.22f * s;
                    look = chestPos + Vector3.up * 0.02f * s + fwd * 0.15f * s;
                    fov = 52f;
                    break;
                }
                case "chairback":
                {
                    Vector3 rt = -Vector3.Cross(Vector3.up, fwd) * side;
                    pos = at - fwd * 0.55f * s + rt * 0.6f * s + Vector3.up * 0.12f * s;
                    look = at - Vector3.up * 0.2f * s;
                    fov = 50f;
                    break;
                }
                case "sitnear":                                 // 坐下 —— 从前上方拍
                    pos = hipsPos + fwd * 0.85f * s + Vector3.up * 0.55f * s + right * 0.2f * s;
                    look = hipsPos + Vector3.up * 0.2f * s;
                    fov = 60f;
                    break;
                case "sitlow":                                  // 坐下 —— 离远一点、低一点
                    pos = hipsPos + fwd * 1.4f * s + Vector3.up * 0.35f * s + right * 0.3f * s;
                    look = hipsPos + Vector3.up * 0.28f * s;
                    fov = 50f;
                    break;
                // Both lying kinds place the camera toward the room centre and set their own roll,
                // so they return early instead of reaching the shared ending.
                case "lietop":                                  // 侧身躺 / 平躺，从上方或侧上方、朝房间中间那边拍
                case "lieside":
                {
                    InteractionPoint center = InteractionPoint.Find("Center_Idle");
                    // The centre point is found by name; without it the world origin is used, and
                    // when that lies under her head her facing is used instead.
                    Vector3 toRoom = (center ? center.Position : Vector3.zero) - at; toRoom.y = 0;
                    toRoom = toRoom.sqrMagnitude > 1e-4f ? toRoom.normalized : fwd;
                    // Head minus hips, projected on the floor, gives the horizontal body axis
                    // pointing toward the head; pulling the camera against it keeps it just below
                    // the crown.
                    Vector3 awayHead = at - hips.position; awayHead = Vector3.ProjectOnPlane(awayHead, Vector3.up);
                    if (awayHead.sqrMagnitude < 1e-4f) awayHead = fwd;
                    awayHead.Normalize();
                    if (camKind == "lietop") { pos = at + Vector3.up * 0.62f * s + toRoom * 0.22f * s - awayHead * 0.08f * s; fov = 48f; }
                    else { pos = at + toRoom * 0.75f * s + Vector3.up * 0.3f * s - awayHead * 0.15f * s; fov = 46f; }
                    look = at - awayHead * 0.05f * s;
                    // Clamped before the rotation is built, so the orientation matches the final
                    // position.
                    pos = Clamp(pos, look);
                    camPos = pos; camFov = fov;
                    Vector3 outward = (look - pos).normalized;
                    // lieside keeps world up, which gives a level horizon; lietop rolls the frame
                    // so her body axis points up in the picture.
                    Vector3 roll = camKind == "lieside" ? Vector3.up : awayHead;   // 侧拍时水平地平线、斜拍才跟身子走
                    Vector3 up = Vector3.ProjectOnPlane(roll, outward);
                    // When the roll vector is almost parallel to the view direction, world up is
                    // used instead.
                    camRot = Quaternion.LookRotation(outward, up.sqrMagnitude > 1e-4f ? up.normalized : Vector3.up);
                    return;
                }
                default:                                        // 正常自拍：侧前方一小步，手在她自己面前
                    pos = at + fwd * (0.95f * s) + Vector3.up * (0.05f * s) + right * (0.20f * s);
                    look = at - Vector3.up * (0.08f * s);
                    fov = 40f;
                    break;
            }
            // The shared ending: pull the spot into the room, then look straight at the target
            // with world up.
            camPos = Clamp(pos, look);
            camFov = fov;
            camRot = Quaternion.LookRotation(look - camPos, Vector3.up);
        }

        /// <summary>按这个姿势想要的机位依次试（躺着要从上或侧上方拍），有一个拍得到、没遮挡就用它；都不行用最靠前的那个。</summary>
        void ChooseCam(P p)
        {
            // Tries each candidate camera on both sides and keeps the first one that is inside the
            // room with clear lines to head and chest.
            List<string> order = new List<string>(p.cams.Split('|'));
            // Fisher-Yates shuffle, so every order of the listed kinds is equally likely.
            for (int i = order.Count - 1; i > 0; i--) { int j = rng.Next(i + 1); string t = order[i]; order[i] = order[j]; order[j] = t; }
            // Extra kinds are appended for the posture or place, skipping duplicates: cams
            // portrait|half while standing away from the desk gives four kinds and eight tries.
            foreach (string extra in Posture() == Lie ? new[] { "lietop", "lieside" }
                : (actor.Place == "Desk_Sit" ? new[] { "chairside", "high" } : new[] { "high", "selfie", "portrait" }))
                if (!order.Contains(extra)) order.Add(extra);
            // The occluder list is rebuilt on the first ClearView of this pose, because props and
            // furniture may have moved since the last pose.
            occluders = null;                                  // 这次摆姿势重新找一遍挡路的东西
            // Both sides are tried for every kind, beginning with a random one.
            float first = rng.NextDouble() < 0.5 ? 1f : -1f;
            foreach (string k in order)
                foreach (float sd in new[] { first, -first })
                {
                    camKind = k; side = sd; Aim();
                    if (ClearView()) return;
                }
            // When every try is blocked, the first kind in the shuffled list is used on the
            // starting side.
            camKind = order[0]; side = first; Aim();
        }

        /// <summary>
        /// Filled lazily by ClearView and reused for every try within one ChooseCam.
        /// </summary>
        List<Renderer> occluders;

        /// <summary>头到机位、胸到机位两条线有没有被场景里的东西挡住。</summary>
        bool ClearView()
        {
            // Requires the camera to be inside the room box and both the head and chest lines to
            // be unblocked; a missing chest bone skips the second line.
            Vector3 head = anim.GetBoneTransform(HumanBodyBones.Head).position;
            Transform chest = anim.GetBoneTransform(HumanBodyBones.UpperChest) ?? anim.GetBoneTransform(HumanBodyBones.Chest);
            if (!Inside(camPos)) return false;
            if (occluders == null)
            {
                occluders = new List<Renderer>();
                // Her own renderers are excluded so that her body and clothes never count as
                // blocking.
                HashSet<Renderer> her = new HashSet<Renderer>(anim.GetComponentsInChildren<Renderer>());
                foreach (Renderer r in FindObjectsByType<Renderer>(FindObjectsSortMode.None))
                {
                    if (r == null || !r.enabled || her.Contains(r) || r is ParticleSystemRenderer) continue;
                    Bounds b = r.bounds;
                    // The size checks use the bounds diagonal: objects over 6 m or under 8 cm
                    // across are skipped.
                    if (b.size.magnitude > 6f) continue;             // 整个屋子 / 天光这种大物体
                    if (b.size.magnitude < 0.08f) continue;            // 线 / 光柱 / 窗户反光
                    // Boxes that contain her head or hips are skipped, so the bed or chair she is
                    // in does not block her own shot.
                    if (b.Contains(head) || b.Contains(anim.GetBoneTransform(HumanBodyBones.Hips).position)) continue;
                    // 9 is the squared distance, so only objects within 3 m of the head are kept.
                    if ((b.center - head).sqrMagnitude > 9f) continue;   // 太远的不用查（3 米外）
                    Material m = r.sharedMaterial;
                    // Objects whose material name begins with either of these two prefixes are
                    // skipped.
                    if (m != null && (m.name.StartsWith("Room_Volumetric") || m.name.StartsWith("Room_Dust"))) continue;
                    occluders.Add(r);
                }
            }
            return Clear(camPos, head) && (chest == null || Clear(camPos, chest.position));
        }

        /// <summary>
        /// Tests the segment against axis-aligned bounds, not real geometry, so a box only partly
        /// filled still counts.
        /// </summary>
        bool Clear(Vector3 from, Vector3 to)
        {
            Vector3 d = to - from; float len = d.magnitude;
            if (len < 1e-3f) return true;
            Ray ray = new Ray(from, d / len);
            foreach (Renderer r in occluders)
            {
                Bounds b = r.bounds;
                // A box that contains the target point is ignored, since it would block every
                // line.
                if (b.Contains(to)) continue;                        // 本来就在盒子里（墙 / 地板）
                // Hits within the last 12 cm before the target are ignored: with len 1.0, a hit at
                // 0.9 blocks and a hit at 0.95 does not.
                if (b.IntersectRay(ray, out float t) && t < len - 0.12f) return false;
            }
            return true;
        }

        // ——— 办公椅转身 ———

        /// <summary>办公椅转过来 / 转回去。转了几度记到 swivelDone，收回去时正好转回来 —— 不会越转越多。</summary>
        IEnumerator Swivel(bool outward)
        {
            // A call made during another swivel returns at once and does nothing.
            if (swivelBusy) yield break;
            IFixture fx = Fixtures.Find("Chair");
            Component fxc = fx as Component;
            // Without a chair, swiveled is cleared so that Update stops asking for a turn back.
            if (fx == null || !fxc) { swiveled = false; yield break; }
            swivelBusy = true;
            Transform pivot = fxc.transform, art = pivot.Find("Art_Chair");
            if (outward)
            {
                // Where the chair was before the swivel, so the turn back returns it there.
                chairAmount0 = fx.Amount;                        // 记下她刚来时椅子停在哪儿 —— 结束时归位
                // Rolls back by swivelBack but not past Range.x: Amount 0.3, Range.x 0.25 and back
                // 0.12 give 0.25.
                yield return Roll(fx, pivot, fx.Amount, Mathf.Max(fx.Range.x, fx.Amount - swivelBack), 0.45f);
                yield return Turn(pivot, art, swivelAngle, 1.1f);
                // The angle actually applied is stored so the turn back reverses exactly that
                // angle.
                swivelDone = swivelAngle; swiveled = true;
            }
            else
            {
                // Turning back happens in the reverse order: first the turn, then the roll.
                yield return Turn(pivot, art, -swivelDone, 1f); swivelDone = 0f; swiveled = false;
                yield return Roll(fx, pivot, fx.Amount, chairAmount0, 0.45f);
            }
            // Both the roll and the turn teleport her, so the IK is told to plant the feet again.
            ik.Replant();
            swivelBusy = false;
        }

        /// <summary>
        /// Each frame, drives the chair along a smoothstep curve and moves her by the same amount
        /// the pivot moved.
        /// </summary>
        IEnumerator Roll(IFixture fx, Transform pivot, float a0, float a1, float dur)
        {
            for (float t = 0f; t < dur; t += Time.deltaTime)
            {
                Vector3 before = pivot.position;                 // 滑到哪儿了
                fx.Drive(Mathf.Lerp(a0, a1, Mathf.SmoothStep(0, 1, t / dur)));
                MoveHer(pivot.position - before, 0f, Vector3.zero);
                yield return null;
            }
            // A final Drive to a1 lands exactly on the end value, since the loop stops short of t
            // = dur.
            Vector3 end = pivot.position;
            fx.Drive(a1);
            MoveHer(pivot.position - end, 0f, Vector3.zero);
        }

        /// <summary>逐帧把椅子转过角度，她跟着转（水平）。</summary>
        IEnumerator Turn(Transform pivot, Transform art, float deg, float dur)
        {
            // Rotates by the difference from the last frame's total, so uneven frame times still
            // add up to deg.
            float done = 0f;
            for (float t = 0f; t <= dur; t += Time.deltaTime)
            {
                float total = deg * Mathf.SmoothStep(0, 1, Mathf.Clamp01(t / dur));
                float dt = total - done;
                done = total;
                Vector3 center = art ? art.position : pivot.position;    // 绕 Art_Chair 转，没有就绕椅子本身
                // The chair turns around its art child when there is one, and she turns around the
                // same centre by the same amount.
                pivot.RotateAround(center, Vector3.up, dt);
                MoveHer(Vector3.zero, dt, center);
                yield return null;
            }
            // Applies whatever is left after the last frame, so the total equals deg to within
            // 0.001°.
            if (Mathf.Abs(deg - done) > 1e-3f)
            {
                Vector3 c = art ? art.position : pivot.position;
                pivot.RotateAround(c, Vector3.up, deg - done);
                MoveHer(Vector3.zero, deg - done, c);
            }
        }

        /// <summary>她不跟着椅子走 —— 椅子动了、她原地不动就会脱开，所以把她一起挪过去。</summary>
        void MoveHer(Vector3 delta, float dyaw, Vector3 axis)
        {
            // Moves and turns her together with the chair, with the turn taken around a vertical
            // axis through axis.
            Transform t = anim.transform;
            Vector3 p = t.position + delta;
            float yaw = t.eulerAngles.y;
            if (Mathf.Abs(dyaw) > 1e-5f)
            {
                Quaternion relr = Quaternion.Euler(0f, dyaw, 0f);
                // Rotates her offset from the centre in the floor plane, keeping her height, then
                // adds the same yaw to her facing.
                Vector3 toAxis = p - axis; toAxis.y = 0f;
                Vector3 moved = axis + relr * toAxis;
                p = new Vector3(moved.x, p.y, moved.z);
                yaw += dyaw;
            }
            // The teleport uses the player's floor height rather than the computed y.
            player.Teleport(new Vector3(p.x, player.FloorY, p.z), yaw);           // 地面高用 player.FloorY
        }

        /// <summary>
        /// Moves the point 12% of the way toward look, at most 12 times; after all 12 steps about
        /// 22% of the original offset remains, and the point may still be outside.
        /// </summary>
        Vector3 Clamp(Vector3 pos, Vector3 look)
        {
            for (int i = 0; i < 12 && !Inside(pos); i++) pos = Vector3.Lerp(pos, look, 0.12f);
            return pos;
        }

        bool Inside(Vector3 p) => p.x > roomX.x && p.x < roomX.y && p.z > roomZ.x && p.z < roomZ.y && p.y > roomY.x && p.y < roomY.y;

        /// <summary>
        /// Scales all camera and hand offsets to the model: head-to-hips distance / 0.36, clamped
        /// to 0.5..2, so 0.45 m gives 1.25; with either bone missing it returns 1.
        /// </summary>
        float S
        {
            get
            {
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head), hips = anim.GetBoneTransform(HumanBodyBones.Hips);
                if (head == null || hips == null) return 1f;
                return Mathf.Clamp(Vector3.Distance(head.position, hips.position) / 0.36f, 0.5f, 2f);
            }
        }

        // ——— 手（目标点跟着头走）———

        /// <summary>摆第一个姿势时记下两只手的手指 / 掌宽方向（本地坐标）。</summary>
        void MeasureHands()
        {
            Measure(true, out lFingerR, out lThumbR);
            Measure(false, out lFingerL, out lThumbL);
            handFrames = true;
        }

        /// <summary>
        /// lf points from the wrist to the middle-finger root, and lt points across the palm from
        /// the little-finger root to the index root, both in the hand's rotation frame; the
        /// fallbacks are forward and right.
        /// </summary>
        void Measure(bool right, out Vector3 lf, out Vector3 lt)
        {
            Transform hand = anim.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            Transform mid = anim.GetBoneTransform(right ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            Transform index = anim.GetBoneTransform(right ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform little = anim.GetBoneTransform(right ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            Quaternion inv = Quaternion.Inverse(hand.rotation);
            lf = mid ? (inv * (mid.position - hand.position)).normalized : Vector3.forward;
            lt = index && little ? (inv * (index.position - little.position)).normalized : Vector3.right;
        }

        /// <summary>
        /// Rotates the measured frame (lf, lf×lt) onto the target frame (d, d×t), so the fingers
        /// point along d and the palm width lines up with t.
        /// </summary>
        static Quaternion HandRot(Vector3 d, Vector3 t, Vector3 lf, Vector3 lt)
            => Quaternion.LookRotation(d, Vector3.Cross(d, t)) * Quaternion.Inverse(Quaternion.LookRotation(lf, Vector3.Cross(lf, lt)));

        /// <summary>
        /// Rebuilt every frame while a gesture is set, so the targets follow the head as it turns.
        /// </summary>
        void UpdateHandTargets()
        {
            float s = S;
            Vector3 head = anim.GetBoneTransform(HumanBodyBones.Head).position;
            // hf points from the head toward the camera and falls back to the head's own forward;
            // hu is the head's up with its part along hf removed, and hr completes a right-handed
            // frame.
            Vector3 hf = camPos - head; if (hf.sqrMagnitude < 1e-4f) hf = anim.GetBoneTransform(HumanBodyBones.Head).forward;
            hf.Normalize();
            Vector3 hu = Vector3.ProjectOnPlane(anim.GetBoneTransform(HumanBodyBones.Head).up, hf);
            if (hu.sqrMagnitude < 1e-4f) hu = Vector3.up;
            hu.Normalize();
            Vector3 hr = Vector3.Cross(hu, hf);
            Vector3 mouth = HeadPoint(mouthAt, head), chin = HeadPoint(chinAt, head);
            switch (handNow)
            {
                case Hand.Peace:
                    tR.position = HeadPoint(peacePos, head);
                    tR.rotation = HandRot(HeadDir(peaceDir), HeadDir(peaceThumb), lFingerR, lThumbR);
                    break;
                case Hand.Selfie:
                {
                    // The selfie hand is placed relative to the lens rather than the head, so the
                    // arm appears to hold the camera.
                    Vector3 toCam = (head - camPos).normalized;     // 从镜头指向她
                    tR.position = camPos + (hr * selfieHand.x + hu * selfieHand.y + toCam * selfieHand.z) * s;
                    tR.rotation = HandRot(hu, toCam, lFingerR, lThumbR);
                    break;
                }
                case Hand.FingerLips:
                    tR.position = HeadPoint(lipsPos, mouth);
                    tR.rotation = HandRot(HeadDir(lipsDir), HeadDir(lipsThumb), lFingerR, lThumbR);
                    break;
                case Hand.BlowKiss:
                    tR.position = HeadPoint(kissPos, mouth);
                    tR.rotation = HandRot(HeadDir(kissDir), HeadDir(kissThumb), lFingerR, lThumbR);
                    break;
                case Hand.HairTuck:
                    tR.position = HeadPoint(hairPos, head);
                    tR.rotation = HandRot(HeadDir(hairDir), HeadDir(hairThumb), lFingerR, lThumbR);
                    break;
                case Hand.ChinRest:
                {
                    tR.position = HeadPoint(chinPos, chin);
                    tR.rotation = HandRot(HeadDir(chinDir), HeadDir(chinThumb), lFingerR, lThumbR);
                    // Mirroring x gives the left hand the same offsets on the other side of the
                    // chin, and it uses the left-hand measurements.
                    Vector3 flip = new Vector3(-1f, 1f, 1f);        // 另一支手是右手的镜像
                    tL.position = HeadPoint(Vector3.Scale(chinPos, flip), chin);
                    tL.rotation = HandRot(HeadDir(Vector3.Scale(chinDir, flip)), HeadDir(Vector3.Scale(chinThumb, flip)), lFingerL, lThumbL);
                    break;
                }
                case Hand.Fist:
                    tR.position = HeadPoint(fistPos, head);
                    tR.rotation = HandRot(HeadDir(fistDir), HeadDir(fistThumb), lFingerR, lThumbR);
                    break;
            }

            // 以头为原点、朝镜头的轴：x 右、y 上、z 朝镜头 —— 头一转目标跟着转
            Vector3 HeadPoint(Vector3 o, Vector3 at) => at + (hr * o.x + hu * o.y + hf * o.z) * s;
            // HeadPoint places a point in the camera-facing head frame, scaled by S; HeadDir turns a direction
            // into that frame without scaling. For example, peacePos at scale 1.25 sits 0.25 m
            // right, 1.25 cm up and 12.5 cm toward the lens from the head.
            Vector3 HeadDir(Vector3 v) => (hr * v.x + hu * v.y + hf * v.z).normalized;
        }

        // ——— 按键（开发模式 —— 在游戏里直接看每个姿势长什么样）———
        internal void DevHold(string id)
        {
            // Full is searched after Overlay, so an id found in both tables resolves to the Full
            // entry.
            P p = null;
            foreach (P q in Overlay) if (q.id == id) p = q;
            foreach (P q in Full) if (q.id == id) p = q;
            if (p == null) return;
            // 只有上半身的姿势在这里放片段
            if (!string.IsNullOrEmpty(p.clip) && System.Array.IndexOf(Overlay, p) >= 0)
            {
                MotionPlayer.Track upper = player.PlayUpper(p.clip, 0.35f, false);
                if (upper != null && upper.playable.IsValid()) { upper.playable.SetTime(Mathf.Clamp01(p.at) * upper.clip.length); upper.playable.SetSpeed(0); }
            }
            Begin(p);
            // Holds the expression for 600 so it stays while the pose is being inspected.
            if (face) face.Show(p.face, 600f);                // 开发时 —— 表情定住、动作定住
        }

        /// <summary>
        /// Always stops the upper layer, whichever table the pose came from.
        /// </summary>
        internal void DevRelease() { End(true); }

        internal Vector3 DevCamPos => camPos;
        internal Quaternion DevCamRot => camRot;
        internal float DevCamFov => camFov;

        // ——— 每帧 ———

        void Update()
        {
            // Runs nothing before Start has completed the wiring.
            if (!Ready()) return;
            // Keeps the IK targets on the moving head.
            if (handNow != Hand.None) UpdateHandTargets();      // 头动了，手的目标点跟着动
            if (swiveled && !swivelBusy && !holding && !posing)
            {
                // 自拍正坐在椅子上 —— 别先拧回去
                // Turns the chair back once nothing holds it: no pose running, no held shot, and
                // no SelfieChair activity still seated on it.
                if (runner == null || !runner.Busy || runner.Current != "SelfieChair") StartCoroutine(Swivel(false));
            }
            // Called every frame; Schedule limits itself to one real check every 30 seconds.
            Schedule();
        }

        /// <summary>
        /// Runs after the animation has been applied, so these neck and finger edits sit on top of
        /// the pose for this frame.
        /// </summary>
        void LateUpdate()
        {
            if (!Ready()) return;
            // Both weights take 0.35 s to go fully from 0 to 1 or back.
            tiltWeight = Mathf.MoveTowards(tiltWeight, tiltTarget, Time.deltaTime / 0.35f);
            curlWeight = Mathf.MoveTowards(curlWeight, handNow != Hand.None ? 1f : 0f, Time.deltaTime / 0.35f);
            if (tiltWeight > 0.001f && Mathf.Abs(tiltNow) > 0.01f)
            {
                // 脖子歪：绕着朝镜头的轴转头
                Transform head = anim.GetBoneTransform(HumanBodyBones.Head);
                Vector3 axis = (camPos - head.position).normalized;
                // SmoothStep softens the ramp; the negative angle about the axis toward the camera
                // sets which way a positive tilt leans.
                head.rotation = Quaternion.AngleAxis(-tiltNow * Mathf.SmoothStep(0f, 1f, tiltWeight), axis) * head.rotation;
            }
            // Once the weight falls to 0.001 or below, the bones are left to the animation.
            if (curlWeight > 0.001f) Fingers(curlWeight);
        }

        /// <summary>
        /// Remembers the gesture after End clears handNow, so the fingers fade out of the same
        /// shape.
        /// </summary>
        Hand lastHand;

        /// <summary>按手势把手指弯曲 / 竖起来 —— 手摆舒展的模型不会自己弯。</summary>
        void Fingers(float w)
        {
            Hand h = handNow != Hand.None ? handNow : lastHand;
            lastHand = h;
            switch (h)
            {
                // Finger indices follow the FingersR rows: 0 index, 1 middle, 2 ring, 3 little.
                case Hand.Peace:                                     // 比耶 —— 食指、中指竖直，无名指、小指弯进掌心，拇指压住
                    Curl(true, 0, 0f, w); Curl(true, 1, 0f, w);
                    Curl(true, 2, 75f, w); Curl(true, 3, 80f, w);
                    Thumb(true, 45f, w);
                    break;
                case Hand.FingerLips:                                // 指在嘴边 —— 食指竖直对着嘴，其余三指握住
                    Curl(true, 0, 0f, w);
                    Curl(true, 1, 80f, w); Curl(true, 2, 85f, w); Curl(true, 3, 85f, w);
                    Thumb(true, 40f, w);
                    break;
                case Hand.Fist:                                      // 握拳 —— 四指都攥起来
                    for (int i = 0; i < 4; i++) Curl(true, i, 85f, w);
                    Thumb(true, 50f, w);
                    break;
                case Hand.Selfie:                                    // 举着手机 —— 四指弯一半
                    for (int i = 0; i < 4; i++) Curl(true, i, 45f, w);
                    break;
                case Hand.BlowKiss:                                  // 飞吻 —— 四指稍微收一点
                    for (int i = 0; i < 4; i++) Curl(true, i, 8f, w);
                    break;
                case Hand.HairTuck:                                  // 撩头发 —— 四指稍弯
                    for (int i = 0; i < 4; i++) Curl(true, i, 20f, w);
                    break;
                case Hand.ChinRest:                                  // 双手托腮 —— 四指都稍微弯（指尖顶在下巴）
                    for (int i = 0; i < 4; i++) { Curl(true, i, 25f, w); Curl(false, i, 25f, w); }
                    break;
                default: return;
            }
        }

        /// <summary>
        /// Rows are index, middle, ring and little; columns are the proximal, intermediate and
        /// distal joints.
        /// </summary>
        static readonly HumanBodyBones[,] FingersR = new HumanBodyBones[,] {     // 四指 × 三节（近 / 中 / 远）
            { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
            { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
            { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
            { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
        };
        static readonly HumanBodyBones[,] FingersL = new HumanBodyBones[,] {
            { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
            { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
            { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
            { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
        };

        /// <summary>
        /// For each joint, measures its current bend around the palm-width axis, then rotates it by
        /// (deg - current) * w; current 20, deg 80 and w 0.5 add 30°.
        /// </summary>
        void Curl(bool right, int finger, float deg, float w)
        {
            var map = right ? FingersR : FingersL;
            Transform proximal = anim.GetBoneTransform(map[0, 0]);                 // 食指根节
            Transform palm = anim.GetBoneTransform(map[3, 0]);                     // 小指根节
            Transform wrist = anim.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            if (proximal == null || palm == null || wrist == null) return;
            Vector3 curl = (proximal.position - palm.position).normalized;          // 弯的轴 = 小指根 → 食指根
            // The left hand is mirrored, and curlSign flips both hands for models with a reversed
            // axis.
            float sign = (right ? -1f : 1f) * curlSign;
            for (int seg = 0; seg < 3; seg++)
            {
                Transform bone = anim.GetBoneTransform(map[finger, seg]);
                // Bones without a child are skipped, since a bone's direction is read from its
                // first child.
                if (bone == null || bone.childCount == 0) continue;
                Transform kid = bone.GetChild(0);
                // 这一节相对上一节（根节相对手腕 → 中指根）已经弯了多少度，补到 deg
                Vector3 from = seg == 0 ? (anim.GetBoneTransform(map[1, 0]).position - wrist.position).normalized
                                        : (bone.position - bone.parent.position).normalized;
                Vector3 to = (kid.position - bone.position).normalized;
                float current = Vector3.SignedAngle(from, to, curl) * sign;
                float add = (deg - current) * w;
                bone.rotation = Quaternion.AngleAxis(add * sign, curl) * bone.rotation;
            }
        }

        /// <summary>拇指中节往食指根那边收，最多 deg 度。</summary>
        void Thumb(bool right, float deg, float w)
        {
            // Rotates the thumb's middle joint toward the index root by at most deg and never past
            // it: with 30° between them and deg 45, w 1 turns it 30°.
            Transform root = anim.GetBoneTransform(right ? HumanBodyBones.RightThumbIntermediate : HumanBodyBones.LeftThumbIntermediate);
            Transform index = anim.GetBoneTransform(right ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform wrist = anim.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            if (root == null || index == null || wrist == null) return;
            // 拇指现在指的方向
            Vector3 inner = root.childCount > 0 ? (root.GetChild(0).position - root.position).normalized : Vector3.zero;
            // With no child the thumb direction cannot be read, so nothing happens.
            if (inner == Vector3.zero) return;
            Vector3 toIndex = (index.position - root.position).normalized;
            Vector3 curl = Vector3.Cross(inner, toIndex);
            // When the thumb already points at the index root, the cross product has no length and
            // there is no axis to turn about.
            if (curl.sqrMagnitude < 1e-6f) return;
            float angle = Mathf.Min(deg, Vector3.Angle(inner, toIndex));
            root.rotation = Quaternion.AngleAxis(angle * w, curl.normalized) * root.rotation;
        }

        // ——— 不在发消息时随手来一张 ———

        float nextCheck;

        /// <summary>
        /// At most once per 30 unscaled seconds, may ask the life director for a selfie activity.
        /// </summary>
        void Schedule()
        {
            if (Time.unscaledTime < nextCheck) return;
            nextCheck = Time.unscaledTime + 30f;
            // Skips while she is asleep, in focus mode or in the posing page; with no life
            // director nothing can be requested.
            if (life == null || life.Asleep || Modes.Focusing || studio) return;
            if (runner != null && runner.Busy)                  // 学习 / 打游戏的那会儿别自拍 —— 她在干正事
            {
                string a = runner.Current;
                // Study and computer activities, and any selfie activity already running, block a
                // new request.
                if (a == "Study" || a == "Computer" || a == "StudyStuck" || a == "ComputerStuck" || a.StartsWith("Selfie")) return;
            }
            IDayClock d = Services.Get<IDayClock>(); ICalendar cal = Services.Get<ICalendar>();
            float h = d != null ? d.Hour : (float)DateTime.Now.TimeOfDay.TotalHours;
            // The day key is the date as yyyyMMdd, so the counters reset once per calendar day.
            string day = (cal != null ? cal.Today : DateTime.Now.Date).ToString("yyyyMMdd");
            // On a new day the count is reset and lastHour is set to -9, so the first selfie of
            // the day is never held back by the gap rule.
            if (s.day != day) { s.day = day; s.selfies = 0; s.lastHour = -9f; Store(); }
            // At most two per day and at least 4 hours apart: lastHour 14.5 allows the next from
            // 18.5.
            if (s.selfies >= 2 || h - s.lastHour < 4f) return;
            // Chance per check: 7% from 19:00 to 23:30, 2% from 10:00 to 19:00, none at other
            // hours.
            float p = h >= 19f && h < 23.5f ? 0.07f : (h >= 10f && h < 19f ? 0.02f : 0f);
            if (rng.NextDouble() >= p) return;
            double r = rng.NextDouble();
            // One roll picks the activity: at 22:00, r 0.3 gives SelfieLie; at 15:00, r 0.3 gives
            // SelfieBed, 0.7 SelfieChair and 0.9 SelfieStand.
            string pose = h >= 21f && r < 0.4 ? "SelfieLie" : (r < 0.6 ? "SelfieBed" : (r < 0.8 ? "SelfieChair" : "SelfieStand"));
            // The count and hour are saved before the request is made.
            s.selfies++; s.lastHour = h; Store();
            life.Request(pose, "自拍时间");
        }

        void Store() => SaveGame.Set(Key, s);

        // ——— 我想看见 ta 摆 / 挥手的时候 ———

        internal bool DevPose(string id, string path)
        {
            // Like Pose without CanPose or the posing guard: an unknown id falls back to a random
            // overlay pick.
            if (!Ready()) return false;
            P hit = null;
            foreach (P p in Overlay) if (p.id == id) hit = p;
            if (hit == null) hit = PickOverlay(Posture());
            if (hit == null) return false;
            StartCoroutine(OverlayRoutine(hit, path));
            return true;
        }

        // ——— 摆姿势页面 ———

        static readonly string[] StudioPlaces = { "Center_Idle", "Window_Look", "Bed_SitEdge", "Bed_Lie", "Desk_Sit" };
        /// <summary>
        /// Parallel to StudioPlaces; index i in one array matches index i in the other.
        /// </summary>
        static readonly string[] StudioPlaceLabels = { "站着", "窗边", "床边", "床上", "书桌" };

        public int PlaceCount => StudioPlaces.Length;
        public string PlaceId(int i) => StudioPlaces[i];
        public string PlaceLabel(int i) => StudioPlaceLabels[i];
        /// <summary>
        /// Reports an empty place while she is walking, so the page shows no place during the move.
        /// </summary>
        public string CurrentPlace => actor && !studioMoving ? (actor.Place ?? "") : "";
        public bool Moving => studioMoving;
        public bool Active => studio;
        /// <summary>
        /// Empty unless the studio is active and a pose is held.
        /// </summary>
        public string Holding => studio && holding && cur != null ? cur.id : "";
        public string Status => studioStatus;
        /// <summary>
        /// These members refresh the list first, so their indexes match the current place and
        /// posture.
        /// </summary>
        public int PoseCount { get { StudioList(); return studioPoses.Count; } }
        public string PoseId(int i) { StudioList(); return studioPoses[i].id; }
        public string PoseLabel(int i) { StudioList(); return studioPoses[i].label; }
        public bool PoseFlirty(int i) { StudioList(); return studioPoses[i].flirty; }

        /// <summary>当前地方、姿态能摆的姿势列表。每帧会问，只有地方 / 坐下站起 / 走动变了才重算。</summary>
        void StudioList()
        {
            // The key covers place, seated state and moving, so the list is rebuilt only when one
            // of them changes.
            if (!Ready()) { studioPoses.Clear(); studioKey = ""; return; }
            string key = actor.Place + "|" + actor.Seated + "|" + studioMoving;
            if (key == studioKey) return;
            studioKey = key;
            studioPoses.Clear();
            // The list stays empty while she walks.
            if (studioMoving) return;
            int post = Posture();
            HashSet<string> seen = new HashSet<string>();
            // Full entries come first; a clip-less overlay whose label a Full entry already uses
            // is dropped.
            foreach (P p in Full) if ((p.post & post) != 0 && PlaceOk(p) && Allowed(p) && seen.Add(p.label)) studioPoses.Add(p);
            foreach (P p in Overlay) if ((p.post & post) != 0 && string.IsNullOrEmpty(p.clip) && PlaceOk(p) && Allowed(p) && seen.Add(p.label)) studioPoses.Add(p);
            // Non-flirty poses are moved ahead of flirty ones.
            studioPoses.Sort((a, b) => a.flirty == b.flirty ? 0 : (a.flirty ? 1 : -1));
        }

        bool studio;                                       // 正在摆姿势
        bool studioMoving;                                  // 正走过去
        bool studioFull;                                    // 当前摆的是全身
        string studioStatus = "";
        readonly List<P> studioPoses = new List<P>();
        string studioKey = "";
        Coroutine studioCo;

        /// <summary>
        /// Each refusal also sets studioStatus, so the page can show the reason.
        /// </summary>
        bool StudioBlocked()
        {
            if (!Ready()) { studioStatus = "她还没准备好"; return true; }
            if (life != null && life.Asleep) { studioStatus = "她睡着了，等她醒了再摆吧"; return true; }
            if (!actor.Visible) { studioStatus = "她不在房间里"; return true; }
            if (studioMoving) { studioStatus = "她正走过去，等一下"; return true; }
            return false;
        }

        /// <summary>
        /// Only poses in the current studio list can be held; a pose already being applied is
        /// cancelled first.
        /// </summary>
        public bool Hold(string id)
        {
            if (StudioBlocked()) return false;
            StudioList();
            // An id is accepted only if it appears in the list built for the current place and
            // posture.
            P p = studioPoses.Find(x => x.id == id);
            if (p == null) { studioStatus = "这个地方摆不了这个姿势"; return false; }
            if (studioCo != null) StopCoroutine(studioCo);
            studioCo = StartCoroutine(StudioHold(p));
            return true;
        }

        /// <summary>
        /// Cancels any pose or move still running, then walks to the place.
        /// </summary>
        public void GoTo(string placeId)
        {
            if (StudioBlocked()) return;
            if (studioCo != null) StopCoroutine(studioCo);
            studioCo = StartCoroutine(StudioGo(placeId));
        }

        /// <summary>
        /// Ends the studio session: stops the coroutine, drops the pose to idle, turns the chair
        /// back and gives control back to the life director.
        /// </summary>
        public void Release()
        {
            if (studioCo != null) { StopCoroutine(studioCo); studioCo = null; }
            StudioDrop(true);
            if (swiveled) StartCoroutine(Swivel(false));
            studioMoving = false;
            studioStatus = "";
            studioKey = "";
            if (studio)
            {
                studio = false;
                if (life != null) life.SetAuto(true);
            }
        }

        /// <summary>第一次按进来 —— 关掉自动行为，等她把手上的事做完（最多 10 秒），再把手里拿的东西放回去。</summary>
        IEnumerator StudioEnter()
        {
            // The first entry turns off the life director's automatic behaviour; Release turns it
            // on again.
            if (!studio)
            {
                studio = true;
                if (life != null) life.SetAuto(false);
            }
            float t0 = Time.unscaledTime;
            // Waits on unscaled time for a busy activity to finish, giving up after 10 s.
            while (runner != null && runner.Busy && Time.unscaledTime - t0 < 10f)
            {
                studioStatus = "等她把手上的事放下……";
                yield return null;
            }
            // Iterates a copy of HeldKeys, so the loop is unaffected if Return changes that
            // collection.
            if (actor.Props != null) foreach (string obj in new List<string>(actor.Props.HeldKeys)) actor.Props.Return(obj);
            studioStatus = "";
        }

        /// <summary>
        /// idle false keeps studioFull and skips the idle clip, for when a new full clip is about
        /// to replace the old one.
        /// </summary>
        void StudioDrop(bool idle)
        {
            // The upper layer is stopped only when the previous pose was an overlay.
            if (cur != null) End(!studioFull);
            holding = false;
            if (studioFull && idle) actor.PlayIdle(0.4f);        // 全身姿势放下 → 回到自己的待机
            if (idle) studioFull = false;
        }

        /// <summary>
        /// The camera comes from the main camera rather than ChooseCam, so the pose faces whatever
        /// view the player has.
        /// </summary>
        IEnumerator StudioHold(P p)
        {
            yield return StudioEnter();
            bool full = System.Array.IndexOf(Full, p) >= 0;
            // Switching to a full pose skips the idle blend, because its own clip follows straight
            // away.
            StudioDrop(!full);
            // A turned chair is put back before a non-swivel pose, and a swivel pose turns it at
            // the desk.
            if (swiveled && !p.swivel) yield return StartCoroutine(Swivel(false));
            if (p.swivel && actor.Place == "Desk_Sit" && !swiveled) yield return StartCoroutine(Swivel(true));
            // Set before the clip and the wait, so that Update does not turn the chair back in
            // between.
            holding = true;
            // Overlay entries reach the studio only without a clip, so only full poses play one
            // here.
            if (full)
            {
                MotionEntry clip = player.Find(p.clip);
                if (clip != null)
                {
                    MotionPlayer.Track track = player.Play(clip, 0.45f, false, startTime: Mathf.Clamp01(p.at) * clip.length);
                    if (track != null && track.playable.IsValid()) track.playable.SetSpeed(0);
                }
            }
            studioFull = full;
            yield return new WaitForSeconds(0.35f);
            Begin(p);
            // Overrides the camera Begin chose; she looks at the live camera transform and keeps
            // following it as it moves.
            Camera cam = Camera.main;
            if (cam)
            {
                camPos = cam.transform.position;
                camRot = cam.transform.rotation;
                camFov = cam.fieldOfView;
                ik.LookAt(cam.transform);
            }
            // Holds the expression for 3600 so it lasts for the whole session.
            if (face) face.Show(p.face, 3600f);
            holding = true;                                     // 保持住 —— 她自己不会动
            studioStatus = "";
            // Clearing the handle marks that nothing is left running.
            studioCo = null;
        }

        IEnumerator StudioGo(string placeId)
        {
            // Drops any pose and turns the chair back before walking.
            yield return StudioEnter();
            StudioDrop(true);
            if (swiveled) yield return StartCoroutine(Swivel(false));
            // Already at the place means no walk, only the reset.
            if (actor.Place != placeId)
            {
                studioMoving = true;
                studioStatus = "走过去……";
                yield return actor.GoTo(placeId);
                studioMoving = false;
            }
            studioStatus = "";
            // Clearing the key forces StudioList to rebuild for the new place.
            studioKey = "";
            studioCo = null;
        }

        // ——— 数据 ———

        [Serializable] class State { public int selfies; public string day = ""; public float lastHour = -9f; }

        /// <summary>
        /// Each access builds a new array of ids in table order.
        /// </summary>
        internal static string[] OverlayIds { get { var l = new List<string>(); foreach (P p in Overlay) l.Add(p.id); return l.ToArray(); } }
        internal static string[] FullIds { get { var l = new List<string>(); foreach (P p in Full) l.Add(p.id); return l.ToArray(); } }

        /// <summary>
        /// Set by Begin as the label followed by the id in brackets; it is static, so every
        /// instance shares it.
        /// </summary>
        public static string LastPose { get; private set; } = "";

        // ——— 姿势表 —— 新姿势在这里加一个 P 条目 ———
        //
        // at = 摆姿势时在 clip 的多少处「冻住」
        // 字段：hand 拿什么手势（骨头招式）、face 做什么表情、tilt 头往一边微歪、
        //       flirty 挑撩的那种、swivel 先把办公椅转过来。
        static readonly P[] Overlay = new P[]
        {
            new P { id = "cheek", label = "托着脸", clip = "KA_Idle39_CuteArmUp",      at = .50f, face = "smile",   tilt = 6f,  cams = "portrait|half|high", post = Stand },
            new P { id = "shy",   label = "捂嘴害羞", clip = "KA_Idle41_CuteShyPose",  at = .30f, face = "shy",     tilt = 4f,  cams = "portrait|half",      post = Stand },
            new P { id = "hip",   label = "叉腰",     clip = "KA_Idle43_HandOnHip",    at = .50f, face = "tease",   tilt = 7f,  cams = "half|full",          post = Stand },
            new P { id = "wave",  label = "挥手",     clip = "KA_Idle45_WaveHandSlightly", at = .40f, face = "happy", cams = "portrait|half",          post = Stand },
            new P { id = "peace", label = "比耶",     hand = Hand.Peace,              face = "happy", tilt = 10f, cams = "portrait|selfie|high", post = Stand | Sit | Lie },
            new P { id = "winkpeace", label = "眨眼比耶", hand = Hand.Peace,           face = "wink",  tilt = 12f, cams = "portrait|selfie",    post = Any   },
            new P { id = "selfie", label = "自拍",     hand = Hand.Selfie,             face = "smile", tilt = 8f,  cams = "selfie",             post = Stand | Sit },
            new P { id = "beam",   label = "大笑自拍",  hand = Hand.Selfie,             face = "beam",  tilt = 5f,  cams = "selfie",             post = Stand | Sit },
            new P { id = "pout",   label = "鼓脸",     hand = Hand.Selfie,             face = "pout",  tilt = -6f, cams = "selfie",             post = Stand | Sit },
            new P { id = "tehe",   label = "吐舌头",   hand = Hand.Fist,               face = "tehe",  tilt = 12f, cams = "portrait|selfie",    post = Stand | Sit },
            new P { id = "chin",   label = "双手托腮", hand = Hand.ChinRest,           face = "smile", tilt = 10f, cams = "portrait|high",      post = Sit },
            new P { id = "lie_smile", label = "躺着笑",      face = "smile",          tilt = 0f,  cams = "lieside", post = Lie },
            new P { id = "lie_peace", label = "躺着比耶",    hand = Hand.Peace,       face = "wink", cams = "lieside|lietop",  post = Lie },

            new P { id = "kiss",    label = "自拍嘟嘴",  hand = Hand.Selfie,       face = "kiss",    tilt = -8f, cams = "selfie",   post = Stand | Sit, flirty = true },
            new P { id = "shh",     label = "嘘",      hand = Hand.FingerLips,    face = "tease",   tilt = 8f,  cams = "portrait", post = Any,  flirty = true },
            new P { id = "blowkiss", label = "飞吻",    hand = Hand.BlowKiss,     face = "kissclosed", tilt = 6f, cams = "portrait|half", post = Stand | Sit, flirty = true },
            new P { id = "hair",    label = "撩头发",   hand = Hand.HairTuck,      face = "sultry",  tilt = 10f, cams = "portrait|side", post = Any,  flirty = true },
            new P { id = "heart",   label = "心形眼",   hand = Hand.Selfie,        face = "heart",   tilt = 8f,  cams = "selfie",   post = Stand | Sit, flirty = true },
            new P { id = "gaze",    label = "抬眼看你",  face = "sultry",          tilt = 6f,  cams = "high", post = Stand | Sit, flirty = true },
            new P { id = "lie_sultry", label = "躺着看你",    face = "sultry",      tilt = 0f,  cams = "lieside",
                    post = Lie, flirty = true },
            new P { id = "lie_kiss",    label = "躺着嘟嘴",    hand = Hand.BlowKiss, face = "kiss", cams = "lieside|lietop", post = Lie, flirty = true },
        };

        /// <summary>
        /// Full-body poses used by Shoot, PickFull and the studio; each freezes its clip on the
        /// main track at its at fraction.
        /// </summary>
        static readonly P[] Full = new P[]
        {
            new P { id = "stand_cheek", label = "托着脸",     clip = "KA_Idle39_CuteArmUp",      at = .50f, face = "smile",  tilt = 6f,  cams = "half",  post = Stand },
            new P { id = "stand_shy",   label = "捂嘴害羞",   clip = "KA_Idle41_CuteShyPose",   at = .30f, face = "shy",    tilt = 4f,  cams = "half",  post = Stand },
            new P { id = "stand_peace", label = "比耶",       clip = "MC_Stand_Idle_01",        at = .20f, hand = Hand.Peace,    face = "wink", tilt = 10f, cams = "half|selfie", post = Stand },
            new P { id = "stand_selfie", label = "自拍",      clip = "MC_Stand_Idle_01",        at = .20f, hand = Hand.Selfie,   face = "beam", tilt = 8f,  cams = "selfie",       post = Stand },
            new P { id = "stand_hip",   label = "叉腰",       clip = "KA_Idle43_HandOnHip",     at = .50f, face = "tease",  tilt = 6f,  cams = "full",  post = Stand,  flirty = true },
            new P { id = "stand_cross", label = "交叉腿撩头发",   clip = "KA_Idle40_CrossLegs",     at = .50f, hand = Hand.HairTuck, face = "sultry", tilt = 8f, cams = "full|half", post = Stand, flirty = true },
            new P { id = "stand_lean",  label = "往前凑",     clip = "KA_Idle12_LeaningForward", at = .50f, face = "wink",  tilt = 8f,  cams = "leanhigh", post = Stand, flirty = true },
            new P { id = "stand_back",  label = "回眸",       clip = "KA_Idle11_LookingBack",   at = .55f, face = "sultry", tilt = 4f,  cams = "back",  post = Stand,  flirty = true },
            new P { id = "stand_kiss",  label = "飞吻",       clip = "MC_Stand_Idle_01",        at = .20f, hand = Hand.BlowKiss, face = "kissclosed", tilt = 6f, cams = "half", post = Stand, flirty = true },
            new P { id = "sit_peace",   label = "坐着比耶",    clip = "MC_SitChair_Idle_01",     at = .20f, hand = Hand.Peace,    face = "happy", tilt = 10f, cams = "portrait|high", post = Sit },
            new P { id = "sit_chin",    label = "托腮",       clip = "MC_SitChair_Idle_01",     at = .20f, hand = Hand.ChinRest, face = "smile", tilt = 10f, cams = "high|portrait", post = Sit },
            new P { id = "sit_cross_peace", label = "跷腿比耶", clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, hand = Hand.Peace, face = "happy", tilt = 10f, cams = "sitnear|high", post = Sit },
            new P { id = "sit_cross", label = "跷腿",         clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, face = "tease", tilt = 6f, cams = "sitnear|high", post = Sit, flirty = true },
            new P { id = "sit_cross_shh", label = "跷腿嘘",   clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, hand = Hand.FingerLips, face = "tease", tilt = 8f, cams = "sitnear|high", post = Sit, flirty = true },
            new P { id = "sit_cross_hair", label = "跷腿撩头发", clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, hand = Hand.HairTuck, face = "sultry", tilt = 8f, cams = "sitnear|side", post = Sit, flirty = true },
            // 坐在书桌前
            new P { id = "chair_peace", label = "椅子上比耶", clip = "MC_SitChairTable_Idle_01", at = .20f, hand = Hand.Peace, face = "wink", tilt = 10f, cams = "chairside", post = Sit, place = "Desk_Sit" },
            new P { id = "chair_selfie", label = "椅子上自拍", clip = "MC_SitChairTable_Idle_01", at = .20f, hand = Hand.Selfie, face = "beam", tilt = 8f, cams = "selfie|chairside", post = Sit, place = "Desk_Sit" },
            new P { id = "chair_turn", label = "椅子上回头", clip = "MC_SitChairTable_Idle_01", at = .20f, hand = Hand.HairTuck, face = "sultry", tilt = 8f, cams = "chairside", post = Sit, place = "Desk_Sit", flirty = true },
            new P { id = "chair_lean", label = "趴在桌上看你", clip = "MC_SitChairTable_Idle_11_Lean_01", at = .4f, face = "sultry", tilt = 6f, cams = "chairside", post = Sit, place = "Desk_Sit", flirty = true },
            new P { id = "chair_feetup", label = "脚翘到桌上", clip = "MC_SitChairTableFeetUp_03_Relax_01", at = .4f, face = "tease", tilt = 6f, cams = "chairside", post = Sit, place = "Desk_Sit", flirty = true },
            new P { id = "chair_feetup_kiss", label = "脚翘桌上飞吻", clip = "MC_SitChairTableFeetUp_03_Relax_01", at = .4f, hand = Hand.BlowKiss, face = "kissclosed", tilt = 6f, cams = "chairside", post = Sit, place = "Desk_Sit", flirty = true },
            new P { id = "chair_s_peace", label = "转过椅子比耶", clip = "MC_SitChair_Idle_01", at = .20f, hand = Hand.Peace, face = "happy", tilt = 10f, cams = "portrait|sitnear", post = Sit, place = "Desk_Sit", swivel = true },
            new P { id = "chair_s_cross", label = "转过椅子跷腿", clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, face = "tease", tilt = 6f, cams = "sitnear|portrait", post = Sit, place = "Desk_Sit", swivel = true, flirty = true },
            new P { id = "chair_s_cross_hair", label = "跷腿撩头发", clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, hand = Hand.HairTuck, face = "sultry", tilt = 8f, cams = "sitnear|side", post = Sit, place = "Desk_Sit", swivel = true, flirty = true },
            new P { id = "chair_s_lean", label = "往前凑", clip = "MC_SitChairLeanFwd_Idle_01", at = .30f, face = "wink", tilt = 8f, cams = "sitnear|high", post = Sit, place = "Desk_Sit", swivel = true, flirty = true },
            new P { id = "chair_s_arms", label = "抱臂坏笑", clip = "MC_SitChairArmsCross_Idle_01", at = .30f, face = "tease", tilt = 6f, cams = "sitnear|portrait", post = Sit, place = "Desk_Sit", swivel = true, flirty = true },
            new P { id = "chair_s_kiss", label = "转过椅子飞吻", clip = "MC_SitChair_Idle_01", at = .20f, hand = Hand.BlowKiss, face = "kissclosed", tilt = 6f, cams = "portrait|sitnear", post = Sit, place = "Desk_Sit", swivel = true, flirty = true },
            // 躺在床上 / 坐在床沿
            new P { id = "lie_knee_shh", label = "躺着嘘",  clip = "KA_Sleep_BendOneKnee_Loop", at = .40f, hand = Hand.FingerLips, face = "tease", tilt = 6f, cams = "lietop", post = Lie, place = "Bed_Lie", flirty = true },
            new P { id = "lie_knee_peace", label = "屈膝比耶",  clip = "KA_Sleep_BendOneKnee_Loop", at = .40f, hand = Hand.Peace,      face = "wink",  tilt = 6f, cams = "lietop", post = Lie, place = "Bed_Lie" },
            new P { id = "bed_lean", label = "床边往前凑",  clip = "MC_SitChairLeanFwd_Idle_01", at = .30f, face = "tease", tilt = 8f, cams = "sitnear|high", post = Sit, place = "Bed_SitEdge", flirty = true },
            new P { id = "bed_arms", label = "床边抱臂坏笑", clip = "MC_SitChairArmsCross_Idle_01", at = .30f, face = "tease", tilt = 6f, cams = "sitnear|high", post = Sit, place = "Bed_SitEdge", flirty = true },
            new P { id = "bed_cross_kiss", label = "床边跷腿飞吻", clip = "MC_SitChairLegsCrossA_Idle_01", at = .30f, hand = Hand.BlowKiss, face = "kiss", tilt = 6f, cams = "sitnear|portrait", post = Sit, place = "Bed_SitEdge", flirty = true },
            // 躺着 —— 在床上又有动作
            new P { id = "lie_back",     label = "躺着比耶",  clip = "KA_Sleep_BendOneKnee_Loop", at = .40f, hand = Hand.Peace, face = "wink", cams = "lietop", post = Lie },
            new P { id = "lie_back_kiss", label = "躺着飞吻",  clip = "KA_Sleep_BendOneKnee_Loop", at = .40f, hand = Hand.BlowKiss, face = "kiss", tilt = 6f, cams = "lietop", post = Lie, flirty = true },
            new P { id = "lie_back_hair", label = "躺着撩头发",  clip = "KA_Sleep_BendOneKnee_Loop", at = .40f, hand = Hand.HairTuck, face = "sultry", tilt = 6f, cams = "lietop", post = Lie, flirty = true },
        };
    }
}
