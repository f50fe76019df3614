/*
 * Runs scripted character activities. A script from the ActivityBook is parsed into lines, each a
 * verb with positional arguments and key=value options; lines are filtered by flag conditions and
 * then run one by one as coroutine steps inside Run, which logs a step that throws and moves on.
 * The prop steps (pick, put, use, slide) build a ReachJob. Every frame the IK callback BeforeIK
 * reads that job to steer the reaching hand, while DoReach fires the contact and release callbacks
 * by clip time. BeforeIK also places chest-relative hand holds and a table mode that lifts low
 * hands over a desk, and it records per-hand weights that LateUpdate uses to flatten the hand. A
 * seconds budget passed to Run rescales loop and away durations so the run roughly fits it.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using Game.Characters.Body;
using Game.Characters.Motion;
using Game.Characters.Props;
using Game.Contracts;
using Game.Core;
using UnityEngine;
using UnityEngine.Playables;

namespace Game.Characters.Life
{
    /// <summary>
    /// 活动执行器：按活动书（ActivityBook）里的脚本逐行往下演，每条指令做完再走下一条。
    /// 脚本示例：
    ///   goto Desk_Sit → play Sit_GameLean|... n=2 → use Mouse KA_Anim_Lean_Game_MouseClick_Loop → ...
    ///   → pick Phone → ... → put Phone Bed1 → stow Phone → goto Bed_Lie → ...
    /// n=次数 at=接触那一刻的动画时间 band=手高度的过渡幅度。
    /// 行首 ?a|b 表示只有带其中任一标记时才执行；行首 ~ 表示停止时可跳过。
    /// </summary>
    [RequireComponent(typeof(CharacterActor))]
    public sealed class ActivityRunner : MonoBehaviour
    {
        /// <summary>
        /// Source of activities; when it is null, Run and CanStart treat every id as missing.
        /// </summary>
        public ActivityBook book;

        /// <summary>
        /// Multiplies loop and away durations on top of the per-run scale, so 0.5 halves them.
        /// </summary>
        [Tooltip("循环段时长再乘这个数（测试时调小）")] public float loopScale = 1f;
        /// <summary>
        /// GoOut walks here to leave; its z also gives the visibility wall when no door point
        /// exists.
        /// </summary>
        [Tooltip("门外的点（出门时走到这里再消失）")] public Vector3 outside = new(0.1f, 0f, -2.9f);
        [Tooltip("出门 / 进门经过的场所点")] public string doorPoint = "Door";
        [Tooltip("房门的可动家具 id")] public string roomDoor = "RoomDoor";

        [Tooltip("书桌的场所点、桌面高度（米）、桌子前沿离场所点多远（米，沿她坐下时的朝向）")]
        public string deskPoint = "Desk_Sit";
        /// <summary>
        /// Table top height the implicit desk table uses when she sits at deskPoint.
        /// </summary>
        public float deskTop = 0.76f;
        /// <summary>
        /// OverDesk compares distance along the desk's facing against this minus 0.02.
        /// </summary>
        public float deskEdge = 0.15f;
        [Tooltip("手腕骨骼离桌面至少多高（米，Rusk 比例）；0.025 约是手掌平放在桌上时手腕骨骼的高度")]
        public float tableClear = 0.025f;

        /// <summary>
        /// Per-run multiplier for loop and away durations, derived in Run from the seconds budget;
        /// 1 when no budget is given.
        /// </summary>
        private float scale = 1f;
        private readonly System.Random rng = new();
        /// <summary>
        /// Contact-time override taken from an at= option; -1 means none. Step resets it on every
        /// line, and ReachFor reads it.
        /// </summary>
        private float atOverride = -1f;
        /// <summary>
        /// Flatten weights, index 0 for the left hand and 1 for the right; cleared and filled in
        /// BeforeIK, consumed in LateUpdate.
        /// </summary>
        private readonly float[] flatW = new float[2];

        /// <summary>正在演的活动 id，空 = 空闲。</summary>
        public string Current { get; private set; } = "";
        /// <summary>
        /// Display name, falling back to the id when the activity has no label.
        /// </summary>
        public string CurrentLabel { get; private set; } = "";
        /// <summary>现在在做这活动里的哪一条指令。</summary>
        public string StepText { get; private set; } = "";
        /// <summary>脚本行前缀 ?a|b 的条件：有其中任一标记时该行才执行。</summary>
        public readonly HashSet<string> Flags = new();

        /// <summary>
        /// Raised after Current is set and before conditional lines are filtered out.
        /// </summary>
        public event Action<string> Started;
        /// <summary>
        /// Raised last, after all state is cleared, with the id that just finished.
        /// </summary>
        public event Action<string> Ended;
        public bool Busy => Current.Length > 0;
        /// <summary>走出去了（房门关着、看不见）。</summary>
        public bool Away { get; private set; }

        private CharacterActor actor;
        private MotionPlayer player;
        private BodyIK ik;
        private PropSocket socket;
        /// <summary>
        /// Shared current rack; it may be absent, so every prop step checks it first.
        /// </summary>
        private PropRack Rack => Game.Characters.Props.PropRack.Current;
        /// <summary>
        /// Set by Stop and cleared at the start of Run; it skips optional lines, ends loops and
        /// away waits early, and stops use repeats after the first.
        /// </summary>
        private bool stopping;

        /// <summary>
        /// Active reach, written by DoReach and Slide and read every frame by DriveReach; a newer
        /// reach replaces an older one.
        /// </summary>
        private ReachJob job;
        private HandHold handHold;
        /// <summary>
        /// Table set by the table step; while non-null it overrides the implicit desk table.
        /// </summary>
        private Table table;
        /// <summary>
        /// Cached implicit desk table, kept while seated so its since time (and thus its fade-in)
        /// is not restarted every frame.
        /// </summary>
        private Table deskTable;
        /// <summary>
        /// True once the desk default was active, so both hands are released a single time when it
        /// stops applying.
        /// </summary>
        private bool deskWasOn;
        /// <summary>
        /// Pitch in degrees for hand flattening, copied from the active table's flat option.
        /// </summary>
        private float flatPitch;
        /// <summary>
        /// Animator seen in the last BeforeIK; LateUpdate needs it to reach the hand bones.
        /// </summary>
        private Animator flatAnim;

        private void Awake()
        {
            actor = GetComponent<CharacterActor>();
            player = GetComponent<MotionPlayer>();
            ik = GetComponent<BodyIK>();
            socket = GetComponent<PropSocket>();
        }

        private void OnEnable()
        {
            // The IK callback is the only path by which reaches, hand holds and table poses reach
            // the body, so it is hooked here.
            if (!ik) ik = GetComponent<BodyIK>();
            ik.BeforeIK += BeforeIK;
        }

        private void OnDisable()
        {
            // Also clears this runner's HUD line so no stale step text stays shown.
            if (ik) ik.BeforeIK -= BeforeIK;
            Hud.SetLine("21 activity", null);
        }

        /// <summary>
        /// Turns script text into lines. Example: "?night|rain ~play Sit n=2 # note" loses the
        /// comment, gets when "night|rain" and optional true, and yields args [play, Sit] and opt
        /// {n: 2}. A token counts as an option only when '=' is past its first character, and a
        /// repeated key keeps its last value.
        /// </summary>
        private static List<Line> Parse(string script)
        {
            var result = new List<Line>();
            if (string.IsNullOrEmpty(script)) return result;
            // Removing carriage returns lets CRLF scripts split cleanly on newlines.
            foreach (string raw in script.Replace("\r", "").Split('\n'))
            {
                string text = raw.Trim();
                int hash = text.IndexOf('#');
                if (hash >= 0) text = text.Substring(0, hash).Trim();
                if (text.Length == 0) continue;

                string when = null;
                if (text.StartsWith("?"))
                {
                    int space = text.IndexOfAny(new[] { ' ', '\t' });
                    // A condition prefix with nothing after it drops the whole line.
                    if (space < 0) continue;
                    when = text.Substring(1, space - 1);
                    text = text.Substring(space + 1).Trim();
                }
                bool optional = text.StartsWith("~");
                if (optional) text = text.Substring(1).Trim();

                string[] tokens = text.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                var args = new List<string>();
                var opt = new Dictionary<string, string>();
                foreach (string token in tokens)
                {
                    int eq = token.IndexOf('=');
                    if (eq > 0) opt[token.Substring(0, eq)] = token.Substring(eq + 1);
                    else args.Add(token);
                }
                // Lines with only options are dropped, which guarantees args[0] exists for every
                // later verb lookup.
                if (args.Count != 0)
                    result.Add(new Line { text = text, args = args.ToArray(), opt = opt, optional = optional, @when = when });
            }
            return result;
        }

        /// <summary>
        /// Coroutine that plays one activity start to finish. An unknown id only logs. Otherwise it
        /// sets Current, runs every line whose condition holds, and then clears the table, hand
        /// hold, HUD and state before raising Ended.
        /// </summary>
        public IEnumerator Run(string id, float seconds = -1f)
        {
            ActivityBook.Activity activity = book ? book.Find(id) : null;
            if (activity == null)
            {
                Debug.LogWarning("[Activity] no activity " + id);
                yield break;
            }
            List<Line> lines = Parse(activity.script);
            Current = id;
            CurrentLabel = string.IsNullOrEmpty(activity.label) ? id : activity.label;
            stopping = false;
            Started?.Invoke(id);
            // Flags are checked once here, so changing them mid-run does not affect this activity.
            lines.RemoveAll(x => !When(x));

            scale = 1f;
            // Budget example: seconds 120, loop total 30 and fixed total 60 give (120-60)/30 = 2,
            // so each loop runs twice its scripted length. When fixed time exceeds the budget the
            // result clamps to 0.05.
            if (seconds > 0f)
            {
                float loops = 0f;
                float fixedTime = 0f;
                foreach (Line line in lines) Estimate(line, ref loops, ref fixedTime);
                scale = loops > 0f ? Mathf.Clamp((seconds - fixedTime) / loops, 0.05f, 100f) : 1f;
            }

            for (int li = 0; li < lines.Count; li++)
            {
                Line l = lines[li];
                // After Stop, lines marked ~ are skipped while the others still run.
                if (stopping && l.optional) continue;
                // Tells the actor whether another goto follows soon, judged by GotoSoon's
                // lookahead.
                actor.MoreMovesAfter = GotoSoon(lines, li);
                StepText = l.text;
                Hud.SetLine("21 activity", "活动：" + CurrentLabel + "  ·  " + StepText);
                IEnumerator it = Step(l);
                // A yield return may not appear inside a try with a catch, so the step is advanced
                // by hand inside the try and its value is yielded outside. Only exceptions thrown
                // while advancing Step itself are caught; the failing line is logged and the next
                // line starts.
                while (true)
                {
                    object current;
                    try
                    {
                        if (!it.MoveNext()) break;
                        current = it.Current;
                    }
                    catch (Exception e)
                    {
                        Debug.LogWarning("[Activity] " + id + ": '" + l.text + "' 出错：" + e.Message);
                        break;
                    }
                    yield return current;
                }
            }

            // Teardown runs only when the loop ends normally; the table and hand hold are dropped
            // so no IK keeps pulling the hands.
            actor.MoreMovesAfter = false;
            TableOff();
            HandHoldOff();
            Hud.SetLine("21 activity", null);
            string ended = Current;
            Current = "";
            CurrentLabel = "";
            StepText = "";
            Ended?.Invoke(ended);
        }

        /// <summary>
        /// Looks at most four lines ahead for a goto. It gives false as soon as it meets a verb
        /// that holds her in place or takes her out. Example: at [goto A, play X, goto B], index 0
        /// checks play, then finds goto and returns true.
        /// </summary>
        private static bool GotoSoon(List<Line> ls, int i)
        {
            for (int k = i + 1; k < ls.Count && k <= i + 4; k++)
            {
                string verb = ls[k].args[0];
                if (verb == "goto") return true;
                if (verb == "loop" || verb == "away" || verb == "wait" || verb == "photo" || verb == "leave") return false;
            }
            return false;
        }

        /// <summary>
        /// An empty condition always passes; otherwise any one of the '|'-separated flags being set
        /// passes.
        /// </summary>
        private bool When(Line l)
        {
            if (string.IsNullOrEmpty(l.@when)) return true;
            foreach (string flag in l.@when.Split('|'))
                if (Flags.Contains(flag)) return true;
            return false;
        }

        /// <summary>
        /// Checks the activity's requires tokens, separated by spaces or commas. "lying" needs her
        /// seated at Bed_Lie, "standing" needs the opposite, and "Phone@Bed1" needs the rack to
        /// report that prop at that spot. Without a rack the @ checks are skipped, and unknown
        /// tokens are ignored.
        /// </summary>
        public bool CanStart(string id, out string why)
        {
            why = "";
            ActivityBook.Activity activity = book ? book.Find(id) : null;
            if (activity == null)
            {
                why = "没有这个活动";
                return false;
            }
            if (string.IsNullOrEmpty(activity.requires)) return true;
            foreach (string req in activity.requires.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                bool lying = actor.Seated && actor.Place == "Bed_Lie";
                if (req == "lying" && !lying)
                {
                    why = "她不在床上";
                    return false;
                }
                if (req == "standing" && lying)
                {
                    why = "她在床上";
                    return false;
                }
                int at = req.IndexOf('@');
                if (at > 0 && Rack && Rack.SpotOf(req.Substring(0, at)) != req.Substring(at + 1))
                {
                    why = req.Substring(0, at) + " 不在 " + req.Substring(at + 1);
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Only raises the flag; Run keeps going through its remaining non-optional lines.
        /// </summary>
        public void Stop()
        {
            stopping = true;
        }

        /// <summary>
        /// Splits a line's expected time into scalable loop seconds and fixed seconds. Example:
        /// play on a 2 s clip with n=3 adds 6 fixed seconds, while an unknown clip adds a flat 4.
        /// Verbs not listed add nothing.
        /// </summary>
        private void Estimate(Line l, ref float loops, ref float fixedTime)
        {
            string verb = l.args[0];
            switch (verb)
            {
                case "loop":
                    loops += F(l.args, 2, 10f);
                    break;
                case "away":
                    loops += F(l.args, 1, 60f);
                    fixedTime += 12f;
                    break;
                case "goto":
                    fixedTime += 7f;
                    break;
                case "leave":
                    fixedTime += 4f;
                    break;
                case "wait":
                    fixedTime += F(l.args, 1, 1f);
                    break;
                case "play":
                case "pick":
                case "put":
                case "slide":
                case "use":
                {
                    // The clip sits at argument 1 for play, 2 for pick and use, and 3 for put and
                    // slide; the first '|' alternative is used for timing.
                    string clip = verb == "play" ? Arg(l.args, 1)
                        : verb == "pick" || verb == "use" ? Arg(l.args, 2)
                        : Arg(l.args, 3);
                    MotionEntry entry = string.IsNullOrEmpty(clip) ? null : player.Find(clip.Split('|')[0]);
                    fixedTime += entry != null ? entry.length * (l.opt.ContainsKey("n") ? F(l.opt["n"]) : 1f) : 4f;
                    break;
                }
                case "do":
                    fixedTime += 5f;
                    break;
                case "photo":
                    fixedTime += 3.5f;
                    break;
            }
        }

        /// <summary>
        /// Runs one line by dispatching on its verb. atOverride is reset first so an at= from an
        /// earlier line never leaks into this one.
        /// </summary>
        private IEnumerator Step(Line l)
        {
            string[] args = l.args;
            atOverride = -1f;
            switch (args[0])
            {
                case "goto":
                    yield return actor.GoTo(args[1]);
                    yield break;
                case "leave":
                    yield return actor.Leave();
                    yield break;
                case "do":
                    yield return actor.Do(args[1]);
                    yield break;
                case "play":
                {
                    // n is floored and kept at least 1; fade defaults to 0.35 s.
                    int n = l.opt.ContainsKey("n") ? Mathf.Max(1, (int)F(l.opt["n"])) : 1;
                    float fade = l.opt.ContainsKey("fade") ? F(l.opt["fade"]) : 0.35f;
                    // Each repeat picks a fresh alternative and starts once 0.3 s remain, so
                    // successive clips overlap during the fade.
                    for (int i = 0; i < n; i++)
                    {
                        MotionPlayer.Track t = player.Play(Choose(args[1]), fade, false, 1f, 0f);
                        if (t == null)
                        {
                            Debug.LogWarning("[Activity] no clip " + args[1]);
                            yield break;
                        }
                        while (t.playable.IsValid() && t.Remaining > 0.3f) yield return null;
                    }
                    yield break;
                }
                case "loop":
                {
                    // Example: arg 10, scale 2 and loopScale 0.5 give a 10 s loop; without arg 2
                    // the base is 10.
                    float duration = F(args, 2, 10f) * scale * loopScale;
                    float end = Time.time + duration;
                    string options = args[1];
                    MotionPlayer.Track t = player.Play(Choose(options), 0.45f, true, 1f, 0f);
                    if (t == null)
                    {
                        Debug.LogWarning("[Activity] no clip " + args[1]);
                        yield break;
                    }
                    float prev = 0f;
                    while (Time.time < end && !stopping)
                    {
                        yield return null;
                        // With alternatives, a drop in clip phase marks a wrap, and a new random
                        // alternative then starts unless under 1.5 s remain. Example: on a 4 s
                        // clip ClipTime 3.98 to 4.01 gives phase 3.98 then 0.01.
                        if (options.IndexOf('|') >= 0 && t.playable.IsValid())
                        {
                            float phase = t.ClipTime % t.clip.length;
                            if (phase < prev && end - Time.time > 1.5f)
                            {
                                MotionPlayer.Track next = player.Play(Choose(options), 0.45f, true, 1f, 0f);
                                if (next != null) t = next;
                                // Phase is re-read from the new track so the next wrap is measured
                                // against it.
                                phase = t.ClipTime % t.clip.length;
                            }
                            prev = phase;
                        }
                    }
                    yield break;
                }
                case "pick":
                    // A missing at= yields -1, leaving the reach table's contact time in force.
                    atOverride = OptF(l, "at");
                    yield return Pick(args[1], ChooseOrNull(Arg(args, 2)), Opt(l, "grip"));
                    yield break;
                case "put":
                    atOverride = OptF(l, "at");
                    yield return Put(args[1], args[2], ChooseOrNull(Arg(args, 3)));
                    yield break;
                case "slide":
                    atOverride = OptF(l, "at");
                    yield return Slide(args[1], args[2], args[3]);
                    yield break;
                case "use":
                {
                    // Repeats the reach n times on the same prop, picking a new clip alternative
                    // each time.
                    int n = l.opt.ContainsKey("n") ? Mathf.Max(1, (int)F(l.opt["n"])) : 1;
                    atOverride = OptF(l, "at");
                    for (int i = 0; i < n; i++)
                    {
                        if (stopping && i > 0) yield break;
                        yield return Use(args[1], Choose(args[2]));
                    }
                    yield break;
                }
                // Attaches a prop at once with no reach animation: "both" uses the two-hand
                // offset, "L" the left hand, and anything else the right.
                case "hold":
                {
                    Transform prop = Rack ? Rack.Get(args[1]) : null;
                    PropBook.Prop def = Rack ? Rack.Def(args[1]) : null;
                    if (!prop || def == null)
                    {
                        Debug.LogWarning("[Activity] no prop " + args[1]);
                        yield break;
                    }
                    if (Arg(args, 2) == "both")
                    {
                        socket.HoldBoth(args[1], prop, def.bothOffset, def.upright);
                        Rack.Taken(args[1]);
                        yield return null;
                        yield break;
                    }
                    bool right = Arg(args, 2) != "L";
                    HoldNow(args[1], right, Opt(l, "grip"));
                    yield return null;
                    yield break;
                }
                // Detaches if held, then parks the prop at the optional spot in argument 2.
                case "stow":
                    if (socket.Holds(args[1])) socket.Release(args[1]);
                    if (Rack) Rack.PutAt(args[1], Arg(args, 2));
                    yield return null;
                    yield break;
                // Loops a clip on the upper-body layer only, leaving the legs to the base motion.
                case "upper":
                    if (player.PlayUpper(Choose(args[1]), 0.4f, true, 1f) == null)
                        Debug.LogWarning("[Activity] no clip " + args[1]);
                    yield return null;
                    yield break;
                case "upperstop":
                    player.StopUpper(0.4f);
                    yield return new WaitForSeconds(0.3f);
                    yield break;
                // "off" clears the gaze. A prop id looks at the prop; otherwise an interaction
                // point is used, raised 1.2 m for Stand points and 0.8 m for others.
                case "look":
                {
                    if (args[1] == "off")
                    {
                        ik.LookOff();
                        yield return null;
                        yield break;
                    }
                    Transform target = Rack ? Rack.Get(args[1]) : null;
                    if (target)
                    {
                        ik.LookAt(target);
                    }
                    else
                    {
                        InteractionPoint point = InteractionPoint.Find(args[1]);
                        if (point)
                            ik.LookAt(point.Position + Vector3.up * (point.kind == PointKind.Stand ? 1.2f : 0.8f));
                    }
                    yield return null;
                    yield break;
                }
                // Arguments are lift and forward offsets; options are rest, band, top and flat.
                // since starts the 0.5 s fade-in in BeforeIK.
                case "table":
                    if (args.Length < 2 || args[1] == "off")
                    {
                        TableOff();
                    }
                    else
                    {
                        table = new Table
                        {
                            lift = F(args[1]),
                            fwd = F(args, 2, 0f),
                            rest = l.opt.ContainsKey("rest") ? F(l.opt["rest"]) : 0.65f,
                            band = l.opt.ContainsKey("band") ? F(l.opt["band"]) : 0.18f,
                            top = l.opt.ContainsKey("top") ? F(l.opt["top"]) : 0f,
                            flatOn = l.opt.ContainsKey("flat"),
                            flat = l.opt.ContainsKey("flat") ? F(l.opt["flat"]) : 0f,
                            since = Time.time,
                        };
                    }
                    yield return null;
                    yield break;
                // Any word other than "open" closes the door.
                case "door":
                    Door(args[1] == "open");
                    yield return new WaitForSeconds(0.3f);
                    yield break;
                // Away time scales like a loop; the bring option names a prop to come back
                // holding.
                case "away":
                    yield return GoOut(F(args, 1, 60f) * scale * loopScale, Opt(l, "bring"));
                    yield break;
                case "wait":
                    yield return new WaitForSeconds(F(args, 1, 1f));
                    yield break;
                // Holds a hand at chest-relative offsets x, y, z (z defaults to 0.25 m). Only "R"
                // picks the right hand, and "off" releases the hold.
                case "hand":
                {
                    bool right = Arg(args, 1) == "R";
                    if (Arg(args, 2) == "off")
                    {
                        HandHoldOff();
                        yield return new WaitForSeconds(0.3f);
                        yield break;
                    }
                    handHold = new HandHold
                    {
                        right = right,
                        local = new Vector3(F(args, 2, 0f), F(args, 3, 0f), F(args, 4, 0.25f)),
                    };
                    yield return null;
                    yield break;
                }
                // Without a photo service it just waits 1 s; send=1 asks the poser to send the
                // shot.
                case "photo":
                {
                    IPhotoPoser poser = Services.Get<IPhotoPoser>();
                    if (poser == null)
                    {
                        yield return new WaitForSeconds(1f);
                        yield break;
                    }
                    yield return poser.Shoot(Choose(args[1]), Opt(l, "send") == "1");
                    yield break;
                }
                default:
                    Debug.LogWarning("[Activity] 不认识的命令：" + l.text);
                    yield break;
            }
        }

        /// <summary>
        /// Attaches a prop to one hand at once, using that hand's grip from the prop book, and
        /// marks it taken on the rack.
        /// </summary>
        private void HoldNow(string propId, bool right, string gripName)
        {
            Transform prop = Rack.Get(propId);
            PropBook.Prop def = Rack.Def(propId);
            PropBook.Grip grip = def.GripFor(right, gripName);
            socket.Hold(propId, prop, right, grip.pos, grip.euler, def.grasp, def.upright || grip.upright);
            Rack.Taken(propId);
        }

        /// <summary>
        /// Reaches for a prop and attaches it at contact. She walks to the spot's point first
        /// unless the spot is hidden and a clip was given, and the clip defaults to the spot's
        /// reach. Hidden spots skip IK and snap the prop into the hand at contact.
        /// </summary>
        private IEnumerator Pick(string propId, string clip, string gripName)
        {
            if (!Rack) yield break;
            Transform prop = Rack.Get(propId);
            PropBook.Prop def = Rack.Def(propId);
            if (!prop || def == null)
            {
                Debug.LogWarning("[Activity] no prop " + propId);
                yield break;
            }
            // Picking a prop already in hand does nothing.
            if (socket.Holds(propId)) yield break;

            PropBook.Spot spot = Rack.Spot(Rack.SpotOf(propId));
            if (spot != null && !string.IsNullOrEmpty(spot.point) && actor.Place != spot.point)
            {
                if (!spot.hidden || string.IsNullOrEmpty(clip))
                    yield return actor.GoTo(spot.point);
            }
            if (string.IsNullOrEmpty(clip)) clip = spot != null ? spot.reach : null;

            PropBook.Reach r = ReachFor(clip);
            // A grip named in the script overrides the reach table's grip.
            PropBook.Grip grip = def.GripFor(r.Right, gripName ?? r.grip);
            // The grasp point is taken once before the clip plays, so the hand aims at where the
            // prop was at the start.
            Vector3 graspPoint = Rack.GraspPoint(propId);
            bool noIK = r.noIK || spot != null && spot.hidden;
            yield return DoReach(clip, r, () => graspPoint, grip, noIK, () =>
            {
                if (spot != null && spot.hidden && socket.GripPoint(r.Right, grip.pos, out Vector3 handPoint))
                    prop.position = handPoint;
                socket.Hold(propId, prop, r.Right, grip.pos, grip.euler, def.grasp, def.upright || grip.upright);
                Rack.Taken(propId);
            }, null);
        }

        /// <summary>
        /// Reaches to set a held prop on a spot. A prop not in hand is just moved there, and a spot
        /// with no clip releases it at once. Otherwise the reach uses whichever hand really holds
        /// it.
        /// </summary>
        private IEnumerator Put(string propId, string spotId, string clip)
        {
            if (!Rack) yield break;
            Transform prop = Rack.Get(propId);
            PropBook.Prop def = Rack.Def(propId);
            PropBook.Spot spot = Rack.Spot(spotId);
            if (!prop || def == null || spot == null)
            {
                Debug.LogWarning("[Activity] put " + propId + " → " + spotId + "：找不到");
                yield break;
            }
            if (!socket.Holds(propId))
            {
                Rack.PutAt(propId, spotId);
                yield break;
            }
            if (!string.IsNullOrEmpty(spot.point) && actor.Place != spot.point)
                yield return actor.GoTo(spot.point);
            if (string.IsNullOrEmpty(clip)) clip = spot.reach;
            if (string.IsNullOrEmpty(clip))
            {
                socket.Release(propId);
                Rack.PutAt(propId, spotId);
                yield break;
            }

            PropBook.Reach r = ReachFor(clip);
            // Swaps the reach to the holding hand when the table names the other one.
            bool right = HeldRight(propId, r.Right);
            PropBook.Grip grip = def.GripFor(right, r.grip);
            // Target is where the grasp point will sit once the prop rests on the spot.
            Vector3 graspAtSpot = Rack.GraspAt(propId, spotId);
            yield return DoReach(clip, Hand(r, right), () => graspAtSpot, grip, r.noIK || spot.hidden, () =>
            {
                socket.Release(propId);
                Rack.PutAt(propId, spotId);
            }, null);
        }

        /// <summary>
        /// Picks the prop up at contact and puts it back at release, on the spot it occupied before
        /// the clip began.
        /// </summary>
        private IEnumerator Use(string propId, string clip)
        {
            if (!Rack) yield break;
            Transform prop = Rack.Get(propId);
            PropBook.Prop def = Rack.Def(propId);
            if (!prop || def == null)
            {
                Debug.LogWarning("[Activity] no prop " + propId);
                yield break;
            }
            string spotId = Rack.SpotOf(propId);
            PropBook.Reach r = ReachFor(clip);
            PropBook.Grip grip = def.GripFor(r.Right, r.grip);
            Vector3 graspPoint = Rack.GraspPoint(propId);
            yield return DoReach(clip, r, () => graspPoint, grip, r.noIK, () =>
            {
                socket.Hold(propId, prop, r.Right, grip.pos, grip.euler, def.grasp, def.upright || grip.upright);
                Rack.Taken(propId);
            }, () =>
            {
                socket.Release(propId);
                Rack.PutAt(propId, spotId);
            });
        }

        /// <summary>
        /// Drags a prop from its current pose to a spot while the clip plays, moving the prop
        /// itself each IK frame and keeping the hand on its grasp offset.
        /// </summary>
        private IEnumerator Slide(string propId, string spotId, string clip)
        {
            if (!Rack) yield break;
            Transform prop = Rack.Get(propId);
            PropBook.Prop def = Rack.Def(propId);
            PropBook.Spot spot = Rack.Spot(spotId);
            if (!prop || def == null || spot == null)
            {
                Debug.LogWarning("[Activity] slide " + propId + " → " + spotId + "：找不到");
                yield break;
            }
            PropBook.Reach r = ReachFor(clip);
            PropBook.Grip grip = def.GripFor(r.Right, r.grip);
            Vector3 from = prop.position;
            Vector3 to = spot.position;
            Quaternion fromRot = prop.rotation;
            Quaternion toRot = Quaternion.Euler(0f, spot.yaw, 0f);
            Vector3 lift = prop.rotation * def.grasp;
            // Example: contact 1.0 and release 2.5 give a 1.5 s drag; when release is not after
            // contact, after is used. The drag always lasts at least 0.2 s.
            float dur = Mathf.Max(0.2f, r.release > r.contact ? r.release - r.contact : r.after);

            // With no clip the prop simply lands on the spot.
            MotionPlayer.Track t = player.Play(clip, 0.35f, false, 1f, 0f);
            if (t == null)
            {
                Rack.PutAt(propId, spotId);
                yield break;
            }
            job = new ReachJob
            {
                track = t,
                right = r.Right,
                contact = r.contact,
                lead = Mathf.Max(0.1f, r.lead),
                after = 0.4f,
                target = () => from + lift,
                grip = grip,
            };
            // dragTarget eases the prop between the poses by clip time and returns where the hand
            // should be.
            job.dragUntil = r.contact + dur;
            job.dragTarget = ct =>
            {
                float k = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(r.contact, r.contact + dur, ct));
                Vector3 pos = Vector3.Lerp(from, to, k);
                prop.SetPositionAndRotation(pos, Quaternion.Slerp(fromRot, toRot, k));
                return pos + lift;
            };
            while (t.playable.IsValid() && t.Remaining > 0.3f) yield return null;
            // The final PutAt snaps the prop to its exact spot pose before the IK is released.
            Rack.PutAt(propId, spotId);
            EndJob();
        }

        /// <summary>
        /// Returns the same reach when the hand matches; otherwise it returns a copy with only the
        /// hand switched.
        /// </summary>
        private static PropBook.Reach Hand(PropBook.Reach r, bool right)
        {
            if (r.Right == right) return r;
            return new PropBook.Reach
            {
                clip = r.clip,
                hand = right ? "R" : "L",
                contact = r.contact,
                release = r.release,
                lead = r.lead,
                after = r.after,
                grip = r.grip,
                noIK = r.noIK,
            };
        }

        /// <summary>
        /// Decides the holding hand from which hand bone the prop sits under, falling back when
        /// neither does.
        /// </summary>
        private bool HeldRight(string propId, bool fallback)
        {
            Transform prop = Rack.Get(propId);
            if (!prop) return fallback;
            Transform rightHand = socket.Bone(HumanBodyBones.RightHand);
            Transform leftHand = socket.Bone(HumanBodyBones.LeftHand);
            if (rightHand && prop.IsChildOf(rightHand)) return true;
            if (leftHand && prop.IsChildOf(leftHand)) return false;
            return fallback;
        }

        /// <summary>
        /// Looks the clip up in the reach book. When absent, it assumes the right hand with contact
        /// at 40% of the clip (a 2.5 s clip gives 1.0 s), or 1 s for unknown clips. An at= override
        /// replaces contact and zeroes release.
        /// </summary>
        private PropBook.Reach ReachFor(string clip)
        {
            PropBook.Reach r = Rack && Rack.Book ? Rack.Book.FindReach(clip) : null;
            if (r == null)
            {
                MotionEntry entry = string.IsNullOrEmpty(clip) ? null : player.Find(clip);
                r = new PropBook.Reach { clip = clip, hand = "R", contact = entry != null ? entry.length * 0.4f : 1f };
            }
            if (atOverride >= 0f)
            {
                r = new PropBook.Reach
                {
                    clip = r.clip,
                    hand = r.hand,
                    contact = atOverride,
                    release = 0f,
                    lead = r.lead,
                    after = r.after,
                    grip = r.grip,
                    noIK = r.noIK,
                };
            }
            return r;
        }

        /// <summary>
        /// Plays the reach clip and fires the callbacks when clip time passes contact and then
        /// release. Any callback not yet fired runs once the clip ends, so the prop always ends
        /// attached or placed. With no clip, both callbacks run at once.
        /// </summary>
        private IEnumerator DoReach(string clip, PropBook.Reach r, Func<Vector3> target, PropBook.Grip grip, bool noIK,
            Action onContact, Action onRelease)
        {
            MotionPlayer.Track t = string.IsNullOrEmpty(clip) ? null : player.Play(clip, 0.35f, false, 1f, 0f);
            if (t == null)
            {
                onContact?.Invoke();
                onRelease?.Invoke();
                yield break;
            }
            job = new ReachJob
            {
                track = t,
                right = r.Right,
                contact = r.contact,
                release = onRelease != null ? r.release : 0f,
                lead = Mathf.Max(0.1f, r.lead),
                after = Mathf.Max(0.1f, r.after),
                target = target,
                grip = grip,
                noIK = noIK,
                onContact = onContact,
                onRelease = onRelease,
            };
            // Kept locally so a newer reach that replaces job is neither driven nor ended by this
            // coroutine.
            ReachJob j = job;
            while (t.playable.IsValid() && t.Remaining > 0.3f)
            {
                if (!j.contacted && t.ClipTime >= j.contact)
                {
                    j.contacted = true;
                    j.onContact?.Invoke();
                }
                // Release only fires after contact and only when the reach has a positive release
                // time.
                if (j.onRelease != null && j.contacted && !j.released && j.release > 0f && t.ClipTime >= j.release)
                {
                    j.released = true;
                    j.onRelease();
                }
                yield return null;
            }
            if (!j.contacted)
            {
                j.contacted = true;
                j.onContact?.Invoke();
            }
            if (j.onRelease != null && !j.released)
            {
                j.released = true;
                j.onRelease();
            }
            // Ends IK only when this reach is still the current one.
            if (job == j) EndJob();
        }

        /// <summary>
        /// Fades the reaching hand's IK out over 0.3 s, unless the job never used IK.
        /// </summary>
        private void EndJob()
        {
            if (job != null && !job.noIK)
                ik.Release(job.right ? AvatarIKGoal.RightHand : AvatarIKGoal.LeftHand, 0.3f);
            job = null;
        }

        /// <summary>
        /// Fades out the chest-relative hand hold over 0.4 s.
        /// </summary>
        private void HandHoldOff()
        {
            if (handHold == null) return;
            ik.Release(handHold.right ? AvatarIKGoal.RightHand : AvatarIKGoal.LeftHand, 0.4f);
            handHold = null;
        }

        /// <summary>
        /// Drops the table and fades out IK on each hand not owned by the current reach job.
        /// </summary>
        private void TableOff()
        {
            if (table == null) return;
            table = null;
            if (job == null || !job.right) ik.Release(AvatarIKGoal.RightHand, 0.4f);
            if (job == null || job.right) ik.Release(AvatarIKGoal.LeftHand, 0.4f);
        }

        /// <summary>
        /// Per-frame IK in priority order: the reach first, then the hand hold, then the table for
        /// any hand still free. flatW is cleared first so flattening only happens on frames when a
        /// table set it.
        /// </summary>
        private void BeforeIK(Animator anim)
        {
            bool rightBusy = false;
            bool leftBusy = false;
            flatW[0] = flatW[1] = 0f;
            flatAnim = anim;

            // True only when the reach set an IK target this frame, which claims that hand.
            if (job != null && DriveReach())
            {
                if (job.right) rightBusy = true;
                else leftBusy = true;
            }

            if (handHold != null)
            {
                Transform chest = anim.GetBoneTransform(HumanBodyBones.Chest);
                if (chest)
                {
                    // Offsets are in her horizontal frame at the chest: x sideways, y up and z
                    // forward, so (0, 0, 0.25) is 25 cm in front of the chest.
                    Vector3 fwd = Vector3.ProjectOnPlane(transform.forward, Vector3.up).normalized;
                    Vector3 side = Vector3.Cross(Vector3.up, fwd);
                    Vector3 point = chest.position + side * handHold.local.x + Vector3.up * handHold.local.y + fwd * handHold.local.z;
                    ik.ReachPoint(handHold.right ? AvatarIKGoal.RightHand : AvatarIKGoal.LeftHand, point, 1f, 0.4f);
                    if (handHold.right) rightBusy = true;
                    else leftBusy = true;
                }
            }

            // An explicit table wins over the implicit desk table.
            Table active = table ?? DeskDefault();
            if (active != null)
            {
                // TableHand reads the table field, so the active one is swapped in and the saved
                // one is restored afterwards.
                Table saved = table;
                table = active;
                float fadeIn = Mathf.Clamp01((Time.time - active.since) / 0.5f);
                // A hand is skipped when something else claimed it or when ik reports it already
                // on a target.
                if (!rightBusy && !ik.HandOnTarget(AvatarIKGoal.RightHand)) TableHand(anim, AvatarIKGoal.RightHand, fadeIn);
                if (!leftBusy && !ik.HandOnTarget(AvatarIKGoal.LeftHand)) TableHand(anim, AvatarIKGoal.LeftHand, fadeIn);
                table = saved;
                return;
            }
            // The desk default has just stopped applying, so both hands are let go once.
            if (deskWasOn)
            {
                deskWasOn = false;
                ik.Release(AvatarIKGoal.RightHand, 0.3f);
                ik.Release(AvatarIKGoal.LeftHand, 0.3f);
            }
        }

        /// <summary>
        /// Gives the implicit desk table only while she is seated at deskPoint and faces within 35
        /// degrees of the desk's yaw.
        /// </summary>
        private Table DeskDefault()
        {
            if (!actor || !actor.Seated || actor.Place != deskPoint)
            {
                if (deskTable != null) deskTable = null;
                return null;
            }
            InteractionPoint desk = InteractionPoint.Find(deskPoint);
            if (!desk || Mathf.Abs(Mathf.DeltaAngle(transform.eulerAngles.y, desk.Yaw)) > 35f)
            {
                deskTable = null;
                return null;
            }
            if (deskTable == null)
                deskTable = new Table { lift = 0f, fwd = 0f, rest = 0.65f, band = 0.18f, top = deskTop, since = Time.time };
            deskWasOn = true;
            return deskTable;
        }

        /// <summary>
        /// Weight is 1 at or below rest and 0 at rest plus band, smoothed between. Example: rest
        /// 0.65, band 0.18 and hand height 0.74 give InverseLerp 0.5, then SmoothStep 0.5 and w =
        /// 0.5 times fadeIn. The target is then raised by lift·w and pushed forward by fwd·w.
        /// </summary>
        private void TableHand(Animator anim, AvatarIKGoal goal, float fadeIn)
        {
            Vector3 ikPos = anim.GetIKPosition(goal);
            float height = ikPos.y - transform.position.y;
            float w = (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(table.rest, table.rest + table.band, height))) * fadeIn;
            Vector3 target = ikPos + Vector3.up * table.lift * w + transform.forward * table.fwd * w;
            float lift = 0f;
            // The surface clamp only applies once the target is past the desk's front edge.
            if (table.top > 0f && OverDesk(target))
            {
                InteractionPoint desk = InteractionPoint.Find(deskPoint);
                // Surface height is the desk point's height plus top, plus tableClear scaled with
                // her vertical scale.
                float surface = (desk ? desk.Position.y : transform.position.y) + table.top + tableClear * transform.lossyScale.y / 1.26f;
                float above = target.y - surface;
                // Within 0.1 m above the surface, the hand is raised toward it, fully at 0.04 m or
                // less. Example: above 0.07 gives InverseLerp 0.5, so lift is 0.5 and y moves
                // halfway up. It never lowers the hand.
                if (above < 0.1f)
                {
                    lift = fadeIn * (1f - Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.04f, 0.1f, above)));
                    target.y = Mathf.Max(target.y, Mathf.Lerp(target.y, surface, lift));
                }
            }
            float weight = Mathf.Max(w, lift);
            // Records the weight for LateUpdate to flatten this hand.
            if (table.flatOn)
            {
                flatW[goal == AvatarIKGoal.RightHand ? 1 : 0] = weight;
                flatPitch = table.flat;
            }
            // Near-zero weight hands the pose back to the animation.
            if (weight <= 0.001f)
            {
                ik.ReachPoint(goal, ikPos, 0f, 0.0001f);
                return;
            }
            ik.ReachPoint(goal, target, 1f, 0.0001f);
        }

        /// <summary>
        /// Runs after animation, so flattening turns the posed bones directly; it uses the animator
        /// and weights from the last BeforeIK.
        /// </summary>
        private void LateUpdate()
        {
            if (!flatAnim) return;
            if (flatW[0] > 0.001f) FlattenHand(flatAnim, false, flatW[0]);
            if (flatW[1] > 0.001f) FlattenHand(flatAnim, true, flatW[1]);
        }

        /// <summary>
        /// Turns the hand so the fingers point level along their horizontal heading, pitched by
        /// flatPitch, blended by w. The twist about the forearm is split so the forearm takes half
        /// of it.
        /// </summary>
        private void FlattenHand(Animator anim, bool right, float w)
        {
            Transform hand = anim.GetBoneTransform(right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand);
            Transform forearm = anim.GetBoneTransform(right ? HumanBodyBones.RightLowerArm : HumanBodyBones.LeftLowerArm);
            Transform middle = anim.GetBoneTransform(right ? HumanBodyBones.RightMiddleProximal : HumanBodyBones.LeftMiddleProximal);
            Transform index = anim.GetBoneTransform(right ? HumanBodyBones.RightIndexProximal : HumanBodyBones.LeftIndexProximal);
            Transform little = anim.GetBoneTransform(right ? HumanBodyBones.RightLittleProximal : HumanBodyBones.LeftLittleProximal);
            if (!hand || !forearm || !middle || !index || !little) return;

            Vector3 fingers = middle.position - hand.position;
            Vector3 palm = Vector3.Cross(index.position - hand.position, little.position - hand.position);
            // Mirrored for the right hand so both palm normals point the same way relative to the
            // hand.
            if (right) palm = -palm;
            // Skips degenerate bone layouts where a direction cannot be formed.
            if (fingers.sqrMagnitude < 1e-08f || palm.sqrMagnitude < 1e-08f) return;

            Vector3 flatFwd = Vector3.ProjectOnPlane(fingers, Vector3.up);
            // Fingers pointing straight up or down have no heading, so her forward is used.
            if (flatFwd.sqrMagnitude < 1e-06f) flatFwd = transform.forward;
            flatFwd.Normalize();

            // Target frame times the inverse of the current frame, built from fingers and palm,
            // gives the world rotation to apply.
            Quaternion delta = Quaternion.LookRotation(Quaternion.AngleAxis(flatPitch, Vector3.Cross(Vector3.up, flatFwd)) * flatFwd, Vector3.up)
                               * Quaternion.Inverse(Quaternion.LookRotation(fingers, -palm));
            delta = Quaternion.Slerp(Quaternion.identity, delta, Mathf.Clamp01(w));

            // Swing-twist split: the part of delta's axis along the forearm forms the twist.
            Vector3 axis = (hand.position - forearm.position).normalized;
            Vector3 twistAxis = Vector3.Project(new Vector3(delta.x, delta.y, delta.z), axis);
            Quaternion twist = new Quaternion(twistAxis.x, twistAxis.y, twistAxis.z, delta.w);
            float len = Mathf.Sqrt(twist.x * twist.x + twist.y * twist.y + twist.z * twist.z + twist.w * twist.w);
            if (len > 1e-05f)
            {
                twist = new Quaternion(twist.x / len, twist.y / len, twist.z / len, twist.w / len);
                Quaternion half = Quaternion.Slerp(Quaternion.identity, twist, 0.5f);
                // The forearm takes half the twist and the hand takes delta less that half, so the
                // hand still ends rotated by delta.
                forearm.rotation = half * forearm.rotation;
                hand.rotation = delta * Quaternion.Inverse(half) * hand.rotation;
                return;
            }
            // When there is no twist about the forearm, the whole delta goes to the hand.
            hand.rotation = delta * hand.rotation;
        }

        /// <summary>
        /// True when a point lies past the desk's front edge along the desk's facing. Example:
        /// deskEdge 0.15 means beyond 0.13 m. With no desk point, it is always true.
        /// </summary>
        private bool OverDesk(Vector3 w)
        {
            InteractionPoint desk = InteractionPoint.Find(deskPoint);
            if (!desk) return true;
            Vector3 fwd = Quaternion.Euler(0f, desk.Yaw, 0f) * Vector3.forward;
            return Vector3.Dot(w - desk.Position, fwd) > deskEdge - 0.02f;
        }

        /// <summary>
        /// Drives the reaching hand. An invalid track ends the job, and noIK leaves the hand to the
        /// animation. During a drag, weight holds at 1 until dragUntil, then fades linearly over
        /// after. Otherwise it peaks at contact and release, and for drag jobs it is zero after
        /// contact outside the drag window.
        /// </summary>
        private bool DriveReach()
        {
            ReachJob j = job;
            if (!j.track.playable.IsValid())
            {
                EndJob();
                return false;
            }
            if (j.noIK) return false;

            float time = j.track.ClipTime;
            float weight;
            Vector3 target;
            if (j.dragTarget != null && time >= j.contact && time <= j.dragUntil + j.after)
            {
                target = j.dragTarget(Mathf.Min(time, j.dragUntil));
                weight = time <= j.dragUntil ? 1f : 1f - (time - j.dragUntil) / j.after;
            }
            else
            {
                target = j.target();
                weight = Bump(time, j.contact, j.lead, j.after);
                if (j.release > 0f) weight = Mathf.Max(weight, Bump(time, j.release, j.lead, j.after));
                if (j.dragTarget != null && time > j.contact) weight = 0f;
            }
            weight = Mathf.Clamp01(weight);

            AvatarIKGoal goal = j.right ? AvatarIKGoal.RightHand : AvatarIKGoal.LeftHand;
            if (weight <= 0f)
            {
                ik.ReachPoint(goal, Vector3.zero, 0f, 0.0001f);
                return false;
            }
            if (!socket.HandFrame(j.right, out Vector3 framePos, out Quaternion frameRot)) return false;
            Vector3 wrist = socket.Bone(j.right ? HumanBodyBones.RightHand : HumanBodyBones.LeftHand).position;
            // Shifts the target by the grip offset in the hand frame, then by the frame-to-wrist
            // gap, so the grip point rather than the wrist lands on the target.
            Vector3 gripTarget = target - frameRot * j.grip.pos;
            ik.ReachPoint(goal, gripTarget - (framePos - wrist), Mathf.SmoothStep(0f, 1f, weight), 0.0001f);
            return true;
        }

        /// <summary>
        /// Ramp that rises from at−lead to 1 at at, then falls to 0 at at+after. Example: at 2,
        /// lead 0.5, after 1 gives 0.5 at t = 1.75, 0.5 at 2.5, and 0 at 3.1.
        /// </summary>
        private static float Bump(float t, float at, float lead, float after)
        {
            if (t < at - lead || t > at + after) return 0f;
            if (t >= at) return 1f - (t - at) / after;
            return (t - (at - lead)) / lead;
        }

        /// <summary>
        /// Open moves the fixture to the top of its range, closed to its rest value; a missing
        /// fixture is ignored.
        /// </summary>
        private void Door(bool open)
        {
            IFixture door = Fixtures.Find(roomDoor);
            if (door != null) door.MoveTo(open ? door.Range.y : door.Rest);
        }

        /// <summary>
        /// She walks to the door, opens it and walks outside, turning invisible on crossing a z
        /// wall. She waits the given time, at least 0.5 s, or until Stop. Then she reappears
        /// outside in idle, optionally holding a hidden brought prop, and walks back in, becoming
        /// visible on recrossing the wall.
        /// </summary>
        private IEnumerator GoOut(float seconds, string bring)
        {
            InteractionPoint dp = InteractionPoint.Find(doorPoint);
            if (dp && actor.Place != doorPoint)
                yield return actor.GoTo(doorPoint);
            Door(true);
            yield return new WaitForSeconds(0.8f);

            IEnumerator walk = actor.Walk.WalkTo(outside, 180f, false);
            // Example: a door point at z −2.0 puts the wall at −2.3; without a door point it sits
            // 0.5 m in from outside.
            float wallZ = dp ? dp.Position.z - 0.3f : outside.z + 0.5f;
            while (walk.MoveNext())
            {
                if (!Away && transform.position.z < wallZ)
                {
                    actor.SetVisible(false);
                    Away = true;
                }
                yield return walk.Current;
            }
            // Forces the hidden state even when the walk ended without crossing the wall.
            actor.SetVisible(false);
            Away = true;
            // Clearing Place means her next goto starts from nowhere known.
            actor.Place = "";
            Door(false);

            float back0 = Time.time + Mathf.Max(0.5f, seconds);
            while (Time.time < back0 && !stopping) yield return null;

            actor.PlaceAt(outside, 0f, "");
            // Uses the places' default idle clip, or a fixed one when she has no places.
            player.Play(actor.Places ? actor.Places.defaultIdle : "KA_Idle01_breathing", 0f, null, 1f, 0f);

            string bringProp = null;
            if (!string.IsNullOrEmpty(bring) && Rack)
            {
                // bring reads "Prop" for the right hand or "Prop:L" for the left; the prop stays
                // hidden until she is visible again.
                string[] parts = bring.Split(':');
                bringProp = parts[0];
                if (Rack.Get(bringProp))
                {
                    HoldNow(bringProp, parts.Length < 2 || parts[1] != "L", null);
                    Rack.Show(bringProp, false);
                }
                else
                {
                    bringProp = null;
                }
            }
            yield return new WaitForSeconds(0.2f);
            Door(true);
            yield return new WaitForSeconds(0.8f);

            // She walks to 0.45 m past the door point along z, or to the world origin when there
            // is no door point.
            Vector3 inside = dp ? new Vector3(dp.Position.x, 0f, dp.Position.z + 0.45f) : Vector3.zero;
            IEnumerator back = actor.Walk.WalkTo(inside, 0f, true);
            while (back.MoveNext())
            {
                if (Away && transform.position.z > wallZ) Show(bringProp);
                yield return back.Current;
            }
            Show(bringProp);
            Door(false);
            actor.PlayIdle(0.4f);
        }

        /// <summary>
        /// Makes her and any brought prop visible; the Away check stops this from repeating every
        /// frame.
        /// </summary>
        private void Show(string bringProp)
        {
            if (!Away) return;
            actor.SetVisible(true);
            Away = false;
            if (bringProp != null && Rack) Rack.Show(bringProp, true);
        }

        /// <summary>
        /// Null or empty passes through unchanged, so callers can tell "no clip" apart.
        /// </summary>
        private string ChooseOrNull(string options)
        {
            return string.IsNullOrEmpty(options) ? options : Choose(options);
        }

        /// <summary>
        /// Picks one '|' alternative uniformly at random; text without '|' is returned as is.
        /// </summary>
        private string Choose(string options)
        {
            if (options.IndexOf('|') < 0) return options;
            string[] parts = options.Split('|');
            return parts[rng.Next(parts.Length)];
        }

        /// <summary>
        /// Null when the index is out of range.
        /// </summary>
        private static string Arg(string[] a, int i)
        {
            return a.Length <= i ? null : a[i];
        }

        private static string Opt(Line l, string k)
        {
            return l.opt.TryGetValue(k, out string v) ? v : null;
        }

        /// <summary>
        /// -1 when absent, matching the atOverride sentinel.
        /// </summary>
        private static float OptF(Line l, string k)
        {
            return l.opt.TryGetValue(k, out string v) ? F(v) : -1f;
        }

        /// <summary>
        /// Invariant culture parses "0.5" the same under any locale; bad text throws.
        /// </summary>
        private static float F(string s)
        {
            return float.Parse(s, CultureInfo.InvariantCulture);
        }

        private static float F(string[] a, int i, float def)
        {
            return a.Length <= i ? def : F(a[i]);
        }

        /// <summary>
        /// One parsed script line: the trimmed text, positional args (args[0] is the verb),
        /// options, the ~ flag and the raw condition.
        /// </summary>
        private sealed class Line
        {
            public string text;
            public string[] args;
            public Dictionary<string, string> opt;
            public bool optional;
            public string @when;
        }

        /// <summary>
        /// A reach in progress; contact, release, lead, after and dragUntil are in clip seconds.
        /// </summary>
        private sealed class ReachJob
        {
            public MotionPlayer.Track track;
            public bool right;
            public float contact;
            public float release;
            public float lead;
            public float after;
            public Func<Vector3> target;
            public PropBook.Grip grip;
            public Action onContact;
            public Action onRelease;
            public bool contacted;
            public bool released;
            public bool noIK;
            public Func<float, Vector3> dragTarget;
            public float dragUntil;
        }

        /// <summary>
        /// Chest-relative hand target used by the hand step.
        /// </summary>
        private sealed class HandHold
        {
            public bool right;
            public Vector3 local;
        }

        /// <summary>
        /// Table pose parameters: lift and forward offsets, the rest height and band for weighting,
        /// the desk top height, and optional flattening.
        /// </summary>
        private sealed class Table
        {
            public float lift;
            public float fwd;
            public float rest;
            public float band;
            public float since;
            public float top;
            public bool flatOn;
            public float flat;
        }
    }
}
