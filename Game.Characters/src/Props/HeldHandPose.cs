/*
 * While a "Pen" is held in the right hand, this overrides the animated hand pose in LateUpdate. It
 * fades in curled right fingers, rolls the arm so the hand turns on its side and aims the thumb.
 * It then raises or lowers the wrist so the pen tip reaches the surface found by downward
 * raycasts, and places the pen between the fingers. A second fade weight curls the left fingers
 * onto the table when that hand is free and close enough. Finger curls are built on the Avatar's
 * rest pose, cached once by bone name, and bone positions are re-read after each step that moves
 * bones.
 */
using UnityEngine;

namespace Game.Characters.Props;

/// <summary>
/// 持笔写字时的手形：右手四指弯、拇指捏住笔管，手侧过来，手腕升降让笔尖碰到纸面；
/// 笔的方向在手的方向与 penTail 之间混合，最平不低于 minPenRise；笔身不穿过手指。
/// 左手离桌面够近时，手指弯着贴在桌面上。
/// 在动画之后（LateUpdate）叠加到骨骼上，按权重淡入淡出。
/// </summary>
[DefaultExecutionOrder(990)]
public sealed class HeldHandPose : MonoBehaviour
{
    /// <summary>
    /// Right finger and thumb bones, each treated as a segment from the bone to its first child,
    /// that Separate pushes the pen body out of.
    /// </summary>
    private static readonly HumanBodyBones[] PenFingers =
    {
        HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate,
        HumanBodyBones.RightIndexDistal, HumanBodyBones.RightMiddleProximal,
        HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal,
        HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate,
        HumanBodyBones.RightRingDistal, HumanBodyBones.RightLittleProximal,
        HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal,
        HumanBodyBones.RightThumbProximal, HumanBodyBones.RightThumbIntermediate,
        HumanBodyBones.RightThumbDistal,
    };
    /// <summary>
    /// Indexed [finger, segment]: finger 0 to 3 is index, middle, ring, little; segment 0 to 2 is
    /// root, middle, tip. PoseFinger reads penCurl at f * 3 + s in this same order.
    /// </summary>
    private static readonly HumanBodyBones[,] FingersR =
    {
        { HumanBodyBones.RightIndexProximal, HumanBodyBones.RightIndexIntermediate, HumanBodyBones.RightIndexDistal },
        { HumanBodyBones.RightMiddleProximal, HumanBodyBones.RightMiddleIntermediate, HumanBodyBones.RightMiddleDistal },
        { HumanBodyBones.RightRingProximal, HumanBodyBones.RightRingIntermediate, HumanBodyBones.RightRingDistal },
        { HumanBodyBones.RightLittleProximal, HumanBodyBones.RightLittleIntermediate, HumanBodyBones.RightLittleDistal },
    };
    /// <summary>
    /// Left-hand counterpart of FingersR with the same indexing, chosen wherever a helper is called
    /// with right set to false.
    /// </summary>
    private static readonly HumanBodyBones[,] FingersL =
    {
        { HumanBodyBones.LeftIndexProximal, HumanBodyBones.LeftIndexIntermediate, HumanBodyBones.LeftIndexDistal },
        { HumanBodyBones.LeftMiddleProximal, HumanBodyBones.LeftMiddleIntermediate, HumanBodyBones.LeftMiddleDistal },
        { HumanBodyBones.LeftRingProximal, HumanBodyBones.LeftRingIntermediate, HumanBodyBones.LeftRingDistal },
        { HumanBodyBones.LeftLittleProximal, HumanBodyBones.LeftLittleIntermediate, HumanBodyBones.LeftLittleDistal },
    };

    private PropSocket socket;
    private Animator anim;
    private float w, wl;            // 右握笔 / 左放桌上的淡入比例
    /// <summary>
    /// Looked up by name the first time PosePen needs it and cached; while the lookup fails it is
    /// retried every frame.
    /// </summary>
    private Transform penT;
    private Renderer nbR;           // 本子的面，落笔的「纸面」
    /// <summary>
    /// Rest-pose localRotation per bone transform, filled on the first RestLocal call and kept from
    /// then on.
    /// </summary>
    private System.Collections.Generic.Dictionary<Transform, Quaternion> rest;

    [Tooltip("握笔时每节手指弯多少度：食指、中指、无名指、小指，各 3 节（根、中、尖）")]
    public float[] penCurl = { 22f, 30f, 12f, 35f, 55f, 25f, 55f, 75f, 45f, 60f, 75f, 45f };
    [Tooltip("握笔时每根手指往旁边张开多少度（正 = 往拇指那边）：食指、中指、无名指、小指")]
    public float[] penSpread = { 4f, 0f, -4f, -8f };
    [Tooltip("握笔时拇指尖弯多少度")]
    public float penThumbBend = 15f;
    [Tooltip("写字时掌心朝哪（她自己的坐标：x = 右、y = 上、z = 前）：朝下偏身体里面，手侧着")]
    public Vector3 writePalm = new Vector3(-0.7f, -0.7f, 0f);
    [Tooltip("手侧过来的程度（0 = 动作原样，1 = 完全按 writePalm）")]
    [Range(0f, 1f)]
    public float rollFollow = 0.85f;
    [Tooltip("最多侧过来多少度")]
    public float maxRoll = 70f;
    [Tooltip("侧过来的角度有多少用整条胳膊转（其余用小臂转）")]
    [Range(0f, 1f)]
    public float swivelShare = 0.5f;
    [Tooltip("手放在桌上时每节手指弯多少度（根、中、尖）")]
    public Vector3 restCurl = new Vector3(12f, 14f, 6f);
    [Tooltip("笔尖伸出三指捏的地方多远（米）；写字时会在 min～max 之间自动调，让笔尖碰到纸")]
    public float tipOut = 0.02f;
    public float tipOutMin = 0.012f;
    public float tipOutMax = 0.075f;
    [Tooltip("笔身靠在虎口往手背那边多少（米）")]
    public float webLift = 0.012f;
    [Tooltip("手指往掌心弯的方向（Rusk 是 -1）")]
    public float curlSign = -1f;
    [Tooltip("笔尾朝哪（她自己的坐标：x = 右、y = 上、z = 前）；手会转过去让笔朝这个方向")]
    public Vector3 penTail = new Vector3(0.3f, 0.8f, -0.5f);
    [Tooltip("笔的方向多大程度按 penTail（1）还是跟着手（0）")]
    [Range(0f, 1f)]
    public float penWorld = 0.35f;
    [Tooltip("笔最平到多少（笔方向的竖直分量，0.64 ≈ 和纸面 40°）")]
    [Range(0f, 1f)]
    public float minPenRise = 0.64f;
    [Tooltip("手指半径、笔半径、笔长（米，Rusk 比例）：笔不穿过手指")]
    public float fingerRadius = 0.0075f;
    [Tooltip("手指半径、笔半径、笔长（米，Rusk 比例）：笔不穿过手指")]
    public float penRadius = 0.0045f;
    [Tooltip("手指半径、笔半径、笔长（米，Rusk 比例）：笔不穿过手指")]
    public float penLength = 0.14f;
    [Tooltip("写字时手腕最多抬高 / 放低多少（米，转小臂）")]
    public float maxWristDrop = 0.06f;
    [Tooltip("手指离纸面至少留多少（米），不穿进本子 / 桌面")]
    public float fingerClear = 0.005f;
    [Tooltip("手离桌面多近（米）才算放在桌上")]
    public float restReach = 0.06f;

    /// <summary>笔尖离纸面的高度（米）；下面没有纸面时为 NaN。</summary>
    public float PenGap { get; private set; } = float.NaN;

    /// <summary>
    /// Both components are read from this same GameObject; if either is missing, LateUpdate returns
    /// at once every frame.
    /// </summary>
    void Awake()
    {
        socket = GetComponent<PropSocket>();
        anim = GetComponent<Animator>();
    }

    void LateUpdate()
    {
        if (!socket || !anim) return;
        // The pen itself is moved only while this is true, but the finger curl keeps fading out
        // after it turns false.
        bool isWriting = socket.Holds("Pen") && socket.InRight("Pen");
        // Moves by deltaTime / 0.25 per frame, so the weight goes from 0 to 1 in 0.25 s, about 15
        // frames at 60 fps.
        w = Mathf.MoveTowards(w, isWriting ? 1f : 0f, Time.deltaTime / 0.25f);
        // The left hand rests only while writing, when HandBusy(false) reports it free, and when
        // it is within restReach of a surface.
        bool restLeft =
            isWriting && !socket.HandBusy(false) && LeftOnSurface(out _);
        wl = Mathf.MoveTowards(wl, restLeft ? 1f : 0f, Time.deltaTime / 0.30f);
        if (w > 0.001f)
        {
            // SmoothStep eases the linear weight so the pose starts and ends without a jolt; for
            // example, w 0.25 gives k of about 0.156.
            float k = Mathf.SmoothStep(0f, 1f, w);
            // The fingers are curled before PosePen because PosePen measures the curled finger
            // positions to place the thumb and the pen.
            for (int f = 0; f < 4; f++)
                PoseFinger(right: true, f, penCurl,
                    penSpread[Mathf.Min(f, penSpread.Length - 1)], k);
            if (isWriting) PosePen(k);
        }
        // RestLeft checks the surface again itself, so it does nothing once the hand leaves the
        // table, even while wl is still above zero.
        if (wl > 0.001f) RestLeft(Mathf.SmoothStep(0f, 1f, wl));
    }

    /// <summary>
    /// Returns null for bones the Avatar does not map; callers test each result before using it.
    /// </summary>
    private Transform B(HumanBodyBones b) => anim.GetBoneTransform(b);

    /// <summary>手指尖端：有子节点就用子节点的位置，否则用骨骼自己的位置。</summary>
    private static Vector3 Tip(Transform t) =>
        t.childCount > 0 ? t.GetChild(0).position : t.position;

    /// <summary>
    /// Scales the metre settings with the character's world height: lossyScale.y divided by 1.26,
    /// floored at 0.1. A lossyScale.y of 1.26 gives 1, and 2.52 gives 2.
    /// </summary>
    private float Scale => Mathf.Max(0.1f, anim.transform.lossyScale.y / 1.26f);

    /// <summary>写字：手侧过来、拇指捏笔、手腕升降让笔尖落到纸面，再把笔放到三指之间。</summary>
    private void PosePen(float k)
    {
        // Without an object named "Prop_Pen", nothing below runs, so the fingers stay curled but
        // the hand is neither rolled nor lowered.
        if (!penT)
        {
            var go = GameObject.Find("Prop_Pen");
            penT = go ? go.transform : null;
        }
        if (!penT) return;
        var hand = B(HumanBodyBones.RightHand);
        var ixP = B(HumanBodyBones.RightIndexProximal);
        var ixD = B(HumanBodyBones.RightIndexDistal);
        var mdP = B(HumanBodyBones.RightMiddleProximal);
        var mdD = B(HumanBodyBones.RightMiddleDistal);
        var ltP = B(HumanBodyBones.RightLittleProximal);
        var thP = B(HumanBodyBones.RightThumbProximal);
        var thI = B(HumanBodyBones.RightThumbIntermediate);
        var thD = B(HumanBodyBones.RightThumbDistal);
        // A single missing bone cancels the whole pen pose for this frame.
        if (!hand || !ixP || !ixD || !mdP || !mdD || !ltP || !thP || !thI || !thD) return;

        // 第一步：手侧过来，拇指对着食指尖捏笔
        RollHand(hand, mdP, mdD, k);
        // lat runs across the knuckles from little to index finger; it and palm are read after
        // RollHand because the roll changes both.
        Vector3 lat = (ixP.position - ltP.position).normalized;
        Vector3 palm = PalmOut(right: true);
        // gap is the distance between a finger axis and the pen axis when the two just touch.
        float gap = (fingerRadius + penRadius) * Scale;
        // The thumb aims at a point 45% along the index tip segment, pushed out by gap toward the
        // palm and toward the index side, so thumb and index pinch the pen from two sides.
        Vector3 thumbTarget = Vector3.Lerp(ixD.position, Tip(ixD), 0.45f) + palm * gap + lat * gap;
        AimThumb(thP, thD, thumbTarget, k);
        BendThumb(thI, thD, palm, penThumbBend * k);
        Points(out var low, out var high, ixP, ixD, mdD, thI, thD, lat, palm);

        // 第二步：下面有纸面就转小臂升降手腕，让笔尖够到纸、手指不穿进去
        float surface = Surface(low);
        // A surface more than 0.15 m below low counts as absent, so the wrist is not pulled toward
        // a distant table.
        if (!float.IsNaN(surface) && low.y - surface > 0.15f) surface = float.NaN;
        if (!float.IsNaN(surface))
        {
            Vector3 dir = PenAxis(low, high);
            // drop is the vertical move of low that makes a pen reaching tipOut along the axis end
            // on the surface. With Scale 1, surface 0.75, low.y 0.80 and dir.y 0.64, it is 0.75 +
            // 0.0128 − 0.80 = −0.037, lowering the wrist by 3.7 cm.
            float drop = surface + tipOut * Scale * dir.y - low.y;
            // clear is how far the lowest finger or hand point must rise to stay fingerClear above
            // the surface. Taking the larger value lets clearance win over reaching the paper, and
            // the clamp then limits the move to maxWristDrop.
            float clear = surface + fingerClear - Mathf.Min(LowestFinger(true), LowestHand());
            drop = Mathf.Clamp(Mathf.Max(drop, clear), -maxWristDrop * Scale, maxWristDrop * Scale);
            var forearm = B(HumanBodyBones.RightLowerArm);
            if (forearm && Mathf.Abs(drop) > 0.001f)
            {
                Quaternion before = hand.rotation;
                Vector3 to = hand.position - forearm.position;
                // This rotation carries the elbow-to-wrist vector onto the same vector raised by
                // drop. Pre-multiplying applies it in world space about the elbow, and Slerp from
                // identity scales it by k.
                Quaternion q = Quaternion.FromToRotation(to, to + Vector3.up * drop);
                forearm.rotation = Quaternion.Slerp(Quaternion.identity, q, k) * forearm.rotation;
                // Restoring the hand's world rotation keeps the roll and thumb aim from step one,
                // so only the wrist position changes.
                hand.rotation = before;
                // The bones have moved, so the grip points, lat and palm are recomputed before the
                // pen is placed.
                Refresh(hand, ixP, ixD, mdP, mdD, ltP, thI, thD,
                    out low, out high, out lat, out palm);
            }
        }

        // 第三步：笔尖伸出的长度随纸面调，笔身推离手指
        Vector3 axis = PenAxis(low, high);
        float tipLen = tipOut * Scale;
        // The tip is placed 2 mm above the surface. For example, low.y 0.78, surface 0.75 and
        // axis.y 0.8 give 0.028 / 0.8 = 0.035, inside the 0.012 to 0.075 range at Scale 1. Axes
        // flatter than 0.1 keep the default length so the division never uses a near-zero value.
        if (!float.IsNaN(surface) && axis.y > 0.1f)
            tipLen = Mathf.Clamp((low.y - surface - 0.002f) / axis.y, tipOutMin * Scale, tipOutMax * Scale);
        // The axis points from tip toward tail, so the tip lies below low.
        Vector3 tip = low - axis * tipLen;
        // Each call returns one averaged push; three passes let overlaps with several fingers
        // settle further than a single step would.
        for (int i = 0; i < 3; i++)
            tip += Separate(tip, axis);
        // The gap is measured after separation, so a push off the fingers can leave the tip above
        // or below the paper.
        PenGap = float.IsNaN(surface) ? float.NaN : tip.y - surface;

        // up is perpendicular to both the pen and the knuckle line; if the two are parallel, world
        // up sets the pen's roll instead.
        Vector3 up = Vector3.Cross(axis, lat);
        Quaternion rot = Quaternion.LookRotation(axis, up.sqrMagnitude > 0.0001f ? up : Vector3.up);
        // The pen transform's position goes to the tip and its forward to the axis, both blended
        // from its current pose by k.
        penT.SetPositionAndRotation(Vector3.Lerp(penT.position, tip, k), Quaternion.Slerp(penT.rotation, rot, k));
    }

    /// <summary>笔的方向：手的方向与 penTail 混合；落笔时竖直分量不低于 minPenRise。</summary>
    private Vector3 PenAxis(Vector3 low, Vector3 high)
    {
        Transform tr = anim.transform;
        // x and z follow the character's right and forward, but y is world up, so leaning the body
        // does not tilt the tail.
        Vector3 tail = (tr.right * penTail.x + Vector3.up * penTail.y + tr.forward * penTail.z).normalized;
        Vector3 handDir = (high - low).normalized;
        float facing = Vector3.Dot(handDir, tr.forward);
        // The blend toward the tail is penWorld when the hand line points backward (facing at or
        // below −0.2) and rises with facing. Facing 0.3 gives 0.35 + 0.5 × 0.8 = 0.75, and facing
        // 0.8 or more reaches 1.
        float t = Mathf.Clamp01(penWorld + Mathf.Clamp01(facing + 0.2f) * 0.8f);
        Vector3 axis = Vector3.Slerp(handDir, tail, t).normalized;
        // A too-flat axis keeps its heading but is rebuilt with a vertical part of exactly
        // minPenRise and a horizontal part of sqrt(1 − minPenRise²), which is 0.768 for 0.64.
        if (axis.y < minPenRise)
        {
            Vector3 flat = new Vector3(axis.x, 0f, axis.z);
            // An axis pointing straight down has no heading, so the tail is leaned toward the
            // character's back.
            if (flat.sqrMagnitude < 1e-6f) flat = -tr.forward;
            axis = (flat.normalized * Mathf.Sqrt(1f - minPenRise * minPenRise) + Vector3.up * minPenRise).normalized;
        }
        return axis;
    }

    /// <summary>笔身离手指太近时，往外推开的平均位移（垂直于笔轴）。</summary>
    private Vector3 Separate(Vector3 tip, Vector3 axis)
    {
        // This is the contact distance between a finger axis and the pen axis; the pen segment
        // runs from the tip along the axis for penLength.
        float minDist = (fingerRadius + penRadius) * Scale;
        Vector3 end = tip + axis * penLength;
        Vector3 push = Vector3.zero;
        int count = 0;
        foreach (var bone in PenFingers)
        {
            var t = B(bone);
            if (!t || t.childCount == 0) continue;
            Closest(tip, end, t.position, t.GetChild(0).position, out var onPen, out var onFinger);
            Vector3 offset = onPen - onFinger;
            float dist = offset.magnitude;
            // The negated test also skips a NaN distance.
            if (!(dist < minDist)) continue;
            // When the two axes meet, the offset has no direction, so the push goes perpendicular
            // to both pen and finger.
            Vector3 dir = dist > 1e-5f
                ? offset / dist
                : Vector3.Cross(axis, t.GetChild(0).position - t.position).normalized;
            // Pushes stay perpendicular to the pen, so they shift it sideways without sliding it
            // along its length.
            dir = Vector3.ProjectOnPlane(dir, axis);
            if (dir.sqrMagnitude < 1e-8f) continue;
            // Each overlap adds its depth; a 0.012 contact distance at dist 0.009 adds 0.003 along
            // dir. Dividing by count lets pushes from opposite fingers cancel, which holds the pen
            // between them.
            push += dir.normalized * (minDist - dist);
            count++;
        }
        return count > 0 ? push / count : Vector3.zero;
    }

    /// <summary>两条线段 p1-q1、p2-q2 上最近的两点。</summary>
    private static void Closest(Vector3 p1, Vector3 q1, Vector3 p2, Vector3 q2, out Vector3 c1, out Vector3 c2)
    {
        // s is the parameter along p1–q1 and t along p2–q2, both kept in 0 to 1; a and e are the
        // squared segment lengths.
        Vector3 d1 = q1 - p1;
        Vector3 d2 = q2 - p2;
        Vector3 r = p1 - p2;
        float a = Vector3.Dot(d1, d1);
        float e = Vector3.Dot(d2, d2);
        float f = Vector3.Dot(d2, r);
        // Both segments have collapsed to points.
        if (a <= 1e-8f && e <= 1e-8f)
        {
            c1 = p1;
            c2 = p2;
            return;
        }
        float s, t;
        // When the first segment is a point, t is p1 projected onto the second segment, clamped.
        if (a <= 1e-8f)
        {
            s = 0f;
            t = Mathf.Clamp01(f / e);
        }
        else
        {
            float c = Vector3.Dot(d1, r);
            // When the second segment is a point, s is p2 projected onto the first segment,
            // clamped.
            if (e <= 1e-8f)
            {
                t = 0f;
                s = Mathf.Clamp01(-c / a);
            }
            else
            {
                float b = Vector3.Dot(d1, d2);
                float denom = a * e - b * b;
                // Parallel segments (denom 0) take s = 0 and let the t clamp below choose the
                // nearest end.
                s = denom != 0f ? Mathf.Clamp01((b * f - c * e) / denom) : 0f;
                // t follows from s. If it leaves 0 to 1, it is clamped and s is recomputed for
                // that end; with t = 1, (b − c) / a projects q2 onto the first segment.
                t = (b * s + f) / e;
                if (t < 0f)
                {
                    t = 0f;
                    s = Mathf.Clamp01(-c / a);
                }
                else if (t > 1f)
                {
                    t = 1f;
                    s = Mathf.Clamp01((b - c) / a);
                }
            }
        }
        c1 = p1 + d1 * s;
        c2 = p2 + d2 * t;
    }

    /// <summary>
    /// Re-reads lat, palm and the two grip points with the same formulas used at the start of
    /// PosePen.
    /// </summary>
    private void Refresh(Transform hand, Transform ixP, Transform ixD, Transform mdP, Transform mdD,
        Transform ltP, Transform thI, Transform thD,
        out Vector3 low, out Vector3 high, out Vector3 lat, out Vector3 palm)
    {
        lat = (ixP.position - ltP.position).normalized;
        palm = PalmOut(right: true);
        Points(out low, out high, ixP, ixD, mdD, thI, thD, lat, palm);
    }

    /// <summary>把掌心转向 writePalm：一部分转大臂，其余转小臂。</summary>
    private void RollHand(Transform hand, Transform mdP, Transform mdD, float k)
    {
        var upper = B(HumanBodyBones.RightUpperArm);
        var lower = B(HumanBodyBones.RightLowerArm);
        // Nothing turns when an arm bone is missing or rollFollow is zero or below.
        if (!upper || !lower || rollFollow <= 0f) return;
        Transform tr = anim.transform;
        Vector3 want = (tr.right * writePalm.x + Vector3.up * writePalm.y + tr.forward * writePalm.z).normalized;
        Vector3 forearmDir = (hand.position - lower.position).normalized;
        // Current and wanted palm directions are both projected onto the plane across the forearm,
        // so the angle between them is pure twist about the forearm.
        Vector3 cur = Vector3.ProjectOnPlane(PalmOut(right: true), forearmDir);
        Vector3 goal = Vector3.ProjectOnPlane(want, forearmDir);
        if (cur.sqrMagnitude < 1e-6f || goal.sqrMagnitude < 1e-6f) return;
        // A 60° difference with rollFollow 0.85 and k 1 gives 51°; differences beyond maxRoll are
        // clamped before scaling.
        float angle = Mathf.Clamp(Vector3.SignedAngle(cur, goal, forearmDir), -maxRoll, maxRoll) * rollFollow * k;
        if (Mathf.Abs(angle) < 0.5f) return;
        // Turning the upper arm about the shoulder-to-hand line swings the elbow but leaves the
        // hand position in place.
        Vector3 armDir = (hand.position - upper.position).normalized;
        upper.rotation = Quaternion.AngleAxis(angle * swivelShare, armDir) * upper.rotation;
        // The forearm direction is re-read because the upper-arm turn moved it; twisting the
        // forearm about its own axis also keeps the hand where it is.
        forearmDir = (hand.position - lower.position).normalized;
        lower.rotation = Quaternion.AngleAxis(angle * (1f - swivelShare), forearmDir) * lower.rotation;
    }

    /// <summary>笔身上的两点：low 在食指尖附近，high 在虎口。</summary>
    private void Points(out Vector3 low, out Vector3 high, Transform ixP, Transform ixD, Transform mdD,
        Transform thI, Transform thD, Vector3 lat, Vector3 palm)
    {
        // low sits 45% along the index tip segment, offset toward the palm by the finger-plus-pen
        // radius, so the pen lies against the finger pad.
        low = Vector3.Lerp(ixD.position, Tip(ixD), 0.45f) + palm * (fingerRadius + penRadius) * Scale;
        // high is midway between the index root and the thumb middle joint, moved webLift away
        // from the palm toward the back of the hand.
        high = Vector3.Lerp(ixP.position, thI.position, 0.5f) - palm * webLift * Scale;
    }

    /// <summary>掌心朝向（世界坐标），由静止姿势下中指的弯曲方向推出。</summary>
    private Vector3 PalmOut(bool right)
    {
        var fingers = right ? FingersR : FingersL;
        var hand = B(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var indexP = B(fingers[0, 0]);
        var littleP = B(fingers[3, 0]);
        var middleP = B(fingers[1, 0]);
        var middleI = B(fingers[1, 1]);
        // Vector3.down is the fallback when bones are missing, and below when the construction
        // degenerates.
        if (!hand || !indexP || !littleP || !middleP || !middleI) return Vector3.down;
        // The middle finger's direction in the hand frame is built from rest rotations, so an
        // animated curl does not change it.
        Vector3 along = (RestToHand(middleP, hand) * middleI.localPosition).normalized;
        Vector3 side = hand.InverseTransformDirection(indexP.position - littleP.position);
        side = Vector3.ProjectOnPlane(side.normalized, along).normalized;
        float sign = (right ? 1f : -1f) * curlSign;
        // Rotating along by 30° about the knuckle line and subtracting along gives the direction a
        // curling fingertip moves, which is the palm normal. The sign flips for the left hand, and
        // curlSign sets which way counts as curling.
        Vector3 curl = Vector3.ProjectOnPlane(Quaternion.AngleAxis(30f * sign, side) * along - along, along);
        if (!(curl.sqrMagnitude > 1e-8f)) return Vector3.down;
        return hand.TransformDirection(curl.normalized);
    }

    /// <summary>
    /// Returns the part of the span from middle root to middle tip that is perpendicular to
    /// fingerDir. fingerDir must be unit length for the subtraction to remove it fully, and a span
    /// along fingerDir falls back to down.
    /// </summary>
    private static Vector3 PalmNormal(Transform mdP, Transform mdD, Vector3 fingerDir)
    {
        Vector3 span = Tip(mdD) - mdP.position;
        Vector3 n = span - Vector3.Dot(span, fingerDir) * fingerDir;
        if (!(n.sqrMagnitude > 1e-8f)) return Vector3.down;
        return n.normalized;
    }

    /// <summary>转拇指根，让拇指尖指向 target（最多 85°）。</summary>
    private void AimThumb(Transform thP, Transform thD, Vector3 target, float k)
    {
        Vector3 from = Tip(thD) - thP.position;
        Vector3 to = target - thP.position;
        if (from.sqrMagnitude < 1e-8f || to.sqrMagnitude < 1e-8f) return;
        Quaternion q = Quaternion.FromToRotation(from, to);
        q.ToAngleAxis(out float angle, out Vector3 axis);
        // ToAngleAxis returns 0 to 360°, so angles above 180 are wrapped to negative before the
        // ±85° clamp; k then scales the turn applied to the thumb root.
        if (angle > 180f) angle -= 360f;
        angle = Mathf.Clamp(angle, -85f, 85f);
        thP.rotation = Quaternion.AngleAxis(angle * k, axis) * thP.rotation;
    }

    /// <summary>
    /// Returns true when a surface lies under the left hand and the hand is less than restReach ×
    /// Scale above it; a hand below the found surface also counts.
    /// </summary>
    private bool LeftOnSurface(out float surface)
    {
        surface = float.NaN;
        var hand = B(HumanBodyBones.LeftHand);
        if (!hand) return false;
        surface = Surface(hand.position);
        return !float.IsNaN(surface) && hand.position.y - surface < restReach * Scale;
    }

    /// <summary>左手放在桌上：手指弯成 restCurl，再转指根让指尖贴近桌面。</summary>
    private void RestLeft(float k)
    {
        if (!LeftOnSurface(out float surface)) return;
        for (int f = 0; f < 4; f++)
        {
            // Curling comes first because the tilt below measures the curled fingertip height.
            for (int s = 0; s < 3; s++)
                CurlSeg(false, f, s, restCurl[s], k);
            var root = B(FingersL[f, 0]);
            var distal = B(FingersL[f, 2]);
            if (!root || !distal) continue;
            float tipY = Tip(distal).y;
            // The goal is 60% of fingerClear above the surface, and tips within 2 mm of it are
            // left alone.
            float goalY = surface + fingerClear * 0.6f;
            float diff = tipY - goalY;
            if (Mathf.Abs(diff) < 0.002f) continue;
            float len = Mathf.Max(0.01f, Vector3.Distance(root.position, Tip(distal)));
            // The tilt comes from the height error over the root-to-tip length, with the ratio
            // capped at 0.42 (about 25°). A 0.01 m error over 0.08 m gives asin(0.125) ≈ 7.2°,
            // times k.
            float angle = Mathf.Asin(Mathf.Clamp(Mathf.Abs(diff) / len, 0f, 0.42f)) * Mathf.Rad2Deg * k;
            Vector3 axis = (B(FingersL[0, 0]).position - B(FingersL[3, 0]).position).normalized;
            Quaternion before = root.rotation;
            // The right direction is not known ahead, so the positive turn is tried and replaced
            // from the saved rotation by the negative one if it moved the tip farther from the
            // goal.
            root.rotation = Quaternion.AngleAxis(angle, axis) * before;
            if (Mathf.Abs(Tip(distal).y - goalY) > Mathf.Abs(diff))
                root.rotation = Quaternion.AngleAxis(-angle, axis) * before;
        }
    }

    /// <summary>骨骼在 Avatar 静止姿势里的 localRotation；找不到就用当前值。</summary>
    private Quaternion RestLocal(Transform t)
    {
        if (rest == null)
        {
            rest = new System.Collections.Generic.Dictionary<Transform, Quaternion>();
            var byName = new System.Collections.Generic.Dictionary<string, Transform>();
            // Transforms, including inactive ones, are indexed by name with the first match
            // winning, because the Avatar's skeleton entries are matched by name.
            foreach (var tr in anim.GetComponentsInChildren<Transform>(true))
                if (!byName.ContainsKey(tr.name)) byName[tr.name] = tr;
            if (anim.avatar)
            {
                foreach (var bone in anim.avatar.humanDescription.skeleton)
                    if (byName.TryGetValue(bone.name, out var tr))
                        rest[tr] = bone.rotation;
            }
        }
        // Bones without a skeleton entry, or any bone when there is no avatar, fall back to their
        // current localRotation.
        return rest.TryGetValue(t, out var q) ? q : t.localRotation;
    }

    private Quaternion RestToHand(Transform t, Transform hand)
    {
        Quaternion q = Quaternion.identity;
        // Chains rest rotations from t itself up to, but not including, hand, so a vector in t's
        // local space maps into hand space; if hand is not an ancestor, the chain runs to the
        // root.
        for (var b = t; b && b != hand; b = b.parent)
            q = RestLocal(b) * q;
        return q;
    }

    /// <summary>按静止姿势弯一根手指的三节，根节再往旁边张开 spread 度。</summary>
    private void PoseFinger(bool right, int f, float[] curl, float spread, float k)
    {
        var fingers = right ? FingersR : FingersL;
        var hand = B(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var indexP = B(fingers[0, 0]);
        var littleP = B(fingers[3, 0]);
        var root = B(fingers[f, 0]);
        var mid = B(fingers[f, 1]);
        if (!hand || !indexP || !littleP || !root || !mid) return;
        Vector3 along = (RestToHand(root, hand) * mid.localPosition).normalized;
        // Local positions give the knuckle line directly when both roots are children of the hand;
        // otherwise world positions are converted into hand space.
        Vector3 side = (indexP.localPosition - littleP.localPosition).normalized;
        if (indexP.parent != hand || littleP.parent != hand)
            side = hand.InverseTransformDirection(indexP.position - littleP.position).normalized;
        Vector3 bendAxis = Vector3.ProjectOnPlane(side, along).normalized;
        // spreadAxis is perpendicular to both the finger and the bend axis, so turning about it
        // fans the finger sideways.
        Vector3 spreadAxis = Vector3.Cross(along, bendAxis).normalized;
        float sign = (right ? 1f : -1f) * curlSign;
        for (int s = 0; s < 3; s++)
        {
            var seg = B(fingers[f, s]);
            if (!seg) continue;
            // toLocal carries hand-frame axes into this segment's rest frame, so one bend axis
            // serves all three segments.
            Quaternion toLocal = Quaternion.Inverse(RestToHand(seg, hand));
            // The angle index is clamped to the array's last entry; the middle fingertip (f 1, s
            // 2) reads penCurl[5], which is 25°.
            Quaternion q = Quaternion.AngleAxis(curl[Mathf.Min(f * 3 + s, curl.Length - 1)] * sign, toLocal * bendAxis);
            if (s == 0 && Mathf.Abs(spread) > 0.01f)
                q *= Quaternion.AngleAxis(spread * (right ? 1f : -1f), toLocal * spreadAxis);
            // The target is built on the rest rotation rather than the animated one, so the curl
            // is the same whatever the clip does, and k blends to it from the animated pose.
            seg.localRotation = Quaternion.Slerp(seg.localRotation, RestLocal(seg) * q, k);
        }
    }

    /// <summary>
    /// Turns each thumb segment by deg in world space about the axis perpendicular to that segment
    /// and the palm normal; thD's axis is read after thI has turned.
    /// </summary>
    private void BendThumb(Transform thI, Transform thD, Vector3 palm, float deg)
    {
        if (Mathf.Abs(deg) < 0.01f) return;
        foreach (var t in new[] { thI, thD })
        {
            if (!t || t.childCount == 0) continue;
            Vector3 axis = Vector3.Cross((t.GetChild(0).position - t.position).normalized, palm);
            if (axis.sqrMagnitude < 1e-6f) continue;
            t.rotation = Quaternion.AngleAxis(deg, axis.normalized) * t.rotation;
        }
    }

    /// <summary>at 正下方的桌面 / 本子面高度；没有时为 NaN。</summary>
    private float Surface(Vector3 at)
    {
        float top = float.NegativeInfinity;
        // The ray starts 5 cm above at and runs 0.35 m down against all layers, ignoring triggers,
        // so it finds surfaces from 5 cm above at to 30 cm below it.
        foreach (var hit in Physics.RaycastAll(at + Vector3.up * 0.05f, Vector3.down, 0.35f, -1,
                     QueryTriggerInteraction.Ignore))
        {
            var t = hit.collider.transform;
            // Hits on the character's own colliders and on objects whose names start with "Prop_"
            // are skipped, and the highest remaining hit wins.
            if (t.IsChildOf(anim.transform) || t.name.StartsWith("Prop_")) continue;
            top = Mathf.Max(top, hit.point.y);
        }
        if (float.IsInfinity(top)) return float.NaN;
        if (!nbR)
        {
            var go = GameObject.Find("Prop_Notebook");
            nbR = go ? go.GetComponentInChildren<Renderer>() : null;
        }
        if (nbR && nbR.enabled)
        {
            Bounds b = nbR.bounds;
            // The notebook top replaces the hit height only when at is inside its horizontal
            // bounds and the top is less than 5 cm above the hit, so a notebook lying on the table
            // raises the surface to its page.
            if (at.x > b.min.x && at.x < b.max.x && at.z > b.min.z && at.z < b.max.z
                && b.max.y > top && b.max.y < top + 0.05f)
                top = b.max.y;
        }
        return top;
    }

    /// <summary>
    /// Returns the lowest world height over the middle and tip segments of the four fingers (joint
    /// and child) plus the thumb tip, or positive infinity when none is found. If LowestHand also
    /// finds none, clear in PosePen becomes negative infinity and drop is kept.
    /// </summary>
    private float LowestFinger(bool right)
    {
        var fingers = right ? FingersR : FingersL;
        float lowest = float.PositiveInfinity;
        for (int f = 0; f < 4; f++)
        {
            for (int s = 1; s < 3; s++)
            {
                var t = B(fingers[f, s]);
                if (t) lowest = Mathf.Min(lowest, Mathf.Min(t.position.y, Tip(t).y));
            }
        }
        var thumb = B(right ? HumanBodyBones.RightThumbDistal : HumanBodyBones.LeftThumbDistal);
        if (thumb) lowest = Mathf.Min(lowest, Tip(thumb).y);
        return lowest;
    }

    /// <summary>
    /// Reads the right wrist and the index and little roots, each lowered by 0.012 × Scale as a
    /// margin below the joint.
    /// </summary>
    private float LowestHand()
    {
        float lowest = float.PositiveInfinity;
        foreach (var bone in new[] { HumanBodyBones.RightHand, HumanBodyBones.RightIndexProximal, HumanBodyBones.RightLittleProximal })
        {
            var t = B(bone);
            if (t) lowest = Mathf.Min(lowest, t.position.y - 0.012f * Scale);
        }
        return lowest;
    }

    /// <summary>把一节手指弯到相对上一节 deg 度。</summary>
    private void CurlSeg(bool right, int finger, int s, float deg, float k)
    {
        var fingers = right ? FingersR : FingersL;
        var indexP = B(fingers[0, 0]);
        var littleP = B(fingers[3, 0]);
        var middleP = B(fingers[1, 0]);
        var hand = B(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
        var seg = B(fingers[finger, s]);
        if (!indexP || !littleP || !hand || !middleP || !seg || seg.childCount == 0) return;
        // The curl axis is the world knuckle line. The current angle is measured against the
        // previous segment, or against the wrist-to-middle-root line for the root segment.
        Vector3 axis = (indexP.position - littleP.position).normalized;
        // The sign is negative for the right hand here, the reverse of PoseFinger and PalmOut.
        float sign = (right ? -1f : 1f) * curlSign;
        Vector3 parentDir = s == 0
            ? (middleP.position - hand.position).normalized
            : (seg.position - seg.parent.position).normalized;
        Vector3 segDir = (seg.GetChild(0).position - seg.position).normalized;
        float cur = Vector3.SignedAngle(parentDir, segDir, axis) * sign;
        // Turns by the remaining difference times k: deg 12, cur 4 and k 0.5 turn the segment by
        // 4° on top of the animated pose.
        seg.rotation = Quaternion.AngleAxis((deg - cur) * k * sign, axis) * seg.rotation;
    }
}
