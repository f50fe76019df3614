using System.Text;
using System.IO;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.InputSystem;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;

/// Visual-only foot grounding for the Rusk model.
///
/// The planted foot is anchored where it was planted - in world coordinates,
/// with its heading too - and the body moves over it: a pelvis drop is added
/// and each leg is solved so the planted foot returns to its anchor.  Because it
/// is an IK solve rather than a rotation, the planted foot does not rotate.  When
/// a foot drifts or turns too far from its anchor it steps, while the other foot
/// stays planted.
[DefaultExecutionOrder(190)]
public sealed class StudyFootGrounding : MonoBehaviour {
  StudySpaceMotion motion;
  Animator rig;
  float drop;

  public bool active = true;
  [Header("Stepping")]
  public float stepDistance = 0.06f;
  public float earlyDistance = 0.02f;
  public float earlySpeed = 0.1f;
  public float settleDistance = 0.045f;
  public float settleTime = 0.8f;
  public float stepYaw = 15f;
  public float catchUp = 0.07f;
  public float maxStepSpeed = 1.1f;
  [Header("Legs")]
  public float reach = 0.995f;

  float weight = 1f;
  string state = "waiting";

  readonly Foot[] feet = {
    new Foot { upper = HumanBodyBones.LeftUpperLeg, lower = HumanBodyBones.LeftLowerLeg, foot = HumanBodyBones.LeftFoot, toe = HumanBodyBones.LeftToes },
    new Foot { upper = HumanBodyBones.RightUpperLeg, lower = HumanBodyBones.RightLowerLeg, foot = HumanBodyBones.RightFoot, toe = HumanBodyBones.RightToes },
  };

  sealed class Foot {
    public HumanBodyBones upper, lower, foot, toe;
    public Transform U, L, F, T;
    public float lengthU, lengthL;
    public Phase phase;
    public Vector3 lockPos;
    public float lockYaw;
    public Vector3 stepFrom;
    public float stepTime;
    public float rest;
    public float planted;
    public Vector3 prevAnimRel;
    public Vector3 prevAnim;
    public bool valid;
  }

  enum Phase { Planted, Stepping }

  public int Steps { get; private set; }
  public float MaxDrop { get; private set; }
  public float MaxResidual { get; private set; }

  [RuntimeInitializeOnLoadMethod(RuntimeInitializeLoadType.AfterSceneLoad)]
  static void Attach() {
    var s = SceneManager.GetActiveScene().path;
    if (!s.EndsWith("Room_Day_Cycle.unity") && !s.EndsWith("Room_Day_Lens.unity") && !s.EndsWith("Room_Day_SceneStudy.unity")) return;
    StudySpaceMotion m = FindFirstObjectByType<StudySpaceMotion>();
    if (m && !m.GetComponent<StudyFootGrounding>()) m.gameObject.AddComponent<StudyFootGrounding>();
  }
  void OnEnable() {
    motion = GetComponent<StudySpaceMotion>();
    // Apply runs each time motion raises Posed. OnDisable unsubscribes, so re-enabling never adds
    // a second handler.
    if(motion) motion.Posed += Apply;
    weight = active ? 1 : 0;
  }
  void OnDisable() {
    if(motion) motion.Posed -= Apply;
  }
  void Update() {
    var k = Keyboard.current;
    if(k != null && k.kKey.wasPressedThisFrame) SetActive(!active);
  }
  /// The header readout.  Called from OnGUI, which runs several times per frame,
  /// so it must not reallocate while the grounding is idle.
  public string Status {
    get {
      if (state != null) return state;
      return string.Format("{0}  L:{1} R:{2}  steps={3}  drop={4:F1}cm", active ? "ON" : "OFF", feet[0].phase, feet[1].phase, Steps, drop * 100);
    }
  }
  /// Grounding ON/OFF. OFF restores the captured pose exactly.
  public void SetActive(bool on, bool instant = false) {
    active = on;
    // Without instant, Apply fades the weight over 0.25 s.
    if (instant) weight = on ? 1 : 0;
  }
  public void ResetStats() {
    Steps = 0; MaxDrop = MaxResidual = 0;
  }

  /// Bone handles.  Runs every frame; the per-bone null check is stored on the
  /// foot (computed once), not in a second place.
  bool Bind() {
    // Rebinding happens only when the animator changes or the last bind failed.
    if (rig == motion.animator && feet[0].valid && feet[1].valid) return true;
    rig = motion.animator;
    feet[0].valid = feet[1].valid = false;
    if (!rig || !rig.isHuman || !rig.name.Contains("Rusk")) return false;
    foreach (var j in feet) {
      j.U = rig.GetBoneTransform(j.upper);
      j.L = rig.GetBoneTransform(j.lower);
      j.F = rig.GetBoneTransform(j.foot);
      j.T = rig.GetBoneTransform(j.toe);
      j.valid = j.U && j.L && j.F;
      if (!j.valid) return false;
      // Bone lengths straight from the rig.
      j.lengthU = Vector3.Distance(j.U.position, j.L.position);
      j.lengthL = Vector3.Distance(j.L.position, j.F.position);
    }
    Reset();
    return true;
  }
  /// The horizontal part of a vector, as the floor plane sees it.
  static Vector3 Flat(Vector3 v) {
    return new Vector3(v.x, 0, v.z);
  }

  /// A foot's heading on the floor, taken from the toe (the ankle's own rotation
  /// is not a reliable direction; the toe, where there is one, points the way).
  float Yaw(Foot f) {
    var d = Flat(f.T ? f.T.position - f.F.position : f.F.rotation * Vector3.up);
    // This converts radians to degrees. A yaw of 0 points along +z.
    return Mathf.Atan2(d.x, d.z) * 57.29578f;
  }

  void Reset() {
    foreach (var j in feet) {
      j.phase = Phase.Planted;
      j.lockPos = j.prevAnim = j.F.position;
      j.lockYaw = Yaw(j);
      j.rest = 0; j.planted = 1;
    }
    drop = 0;
    // Which foot is about to be overtaken, before the first step.
    feet[0].prevAnimRel = feet[0].F.position - feet[1].F.position;
    feet[1].prevAnimRel = -feet[0].prevAnimRel;
  }

  void Apply(float dt) {
    if (!enabled || !motion || !Bind()) { state = "Rusk only"; return; }
    state = null;
    // A reset delivers dt == 0: take a clean snapshot.
    if (dt <= 0) {
      Reset();
      // At zero weight a reset frame leaves the pose untouched.
      if (weight <= 0) return;
    }
    // The weight moves fully on or off in 0.25 s, about 7.5 frames at 30 fps.
    weight = Mathf.MoveTowards(weight, active ? 1 : 0, dt / 0.25f);
    // While off, the locks follow the current pose, so turning grounding on starts from where the
    // feet are.
    if (weight <= 0) { Reset(); state = "OFF"; return; }

    // -- This frame's animation --------------------------------------------
    var anim = new Vector3[2]; var arot = new Quaternion[2]; var ayaw = new float[2];
    for (var i = 0; i < 2; i++) { anim[i] = feet[i].F.position; arot[i] = feet[i].F.rotation; ayaw[i] = Yaw(feet[i]); }

    for (var i = 0; i < 2; i++) {
      var self = feet[i]; var other = feet[1 - i];
      // Which foot is about to be overtaken?  Decided in the floor plane, so the
      // weight shift's up-down bob can't make either foot look ahead.
      var rel = anim[i] - anim[1 - i];
      var closing = dt > 0 ? Flat(rel - self.prevAnimRel).magnitude / dt : 0f;
      self.prevAnimRel = rel;

      var overtaken = Flat(anim[i] - self.lockPos).magnitude;   // model metres
      var heading = Mathf.Abs(Mathf.DeltaAngle(ayaw[i], self.lockYaw));

      if (self.phase == Phase.Planted) {
        self.planted += dt;
        var gliding = dt > 0 ? Flat(anim[i] - self.prevAnim).magnitude / dt : 0f;
        // Rest time builds only while the animated foot glides slower than 2 cm/s. It drives the
        // settle step after 0.8 s at more than 4.5 cm.
        self.rest = gliding < 0.02f ? self.rest + dt : 0;
        var step = overtaken > stepDistance || heading > stepYaw
                                             || (overtaken > earlyDistance && closing > earlySpeed)
                     || (overtaken > settleDistance && self.rest > settleTime);
        // A foot may only start a step while the other has been planted for 0.15 s, so the two
        // feet are never stepping at once.
        var otherFixed = other.phase == Phase.Planted && other.planted > 0.15f;
        if (step && otherFixed) {
          // Hold off while the other foot has drifted even further past its
          // lock and beyond a step.
          var predicted = Flat(anim[1 - i] - other.lockPos).magnitude;
          // If the other foot has drifted further and past a step, this foot waits, so the other
          // foot steps first.
          if (!(predicted > overtaken && predicted > stepDistance)) {
            self.phase = Phase.Stepping;
            self.stepFrom = self.lockPos; self.stepTime = 0;
            Steps++;
          }
        }
      }
      if (self.phase == Phase.Stepping) {
        self.stepTime += dt;
        // The lock chases the floor point under the foot; its height follows
        // the animation.
        var cur = new Vector3(anim[i].x, 0, anim[i].z);
        var want = new Vector3(self.lockPos.x, 0, self.lockPos.z);
        // The lock closes a fixed fraction of its gap to the animated floor point each frame,
        // independent of frame rate. At dt = 1/30 and catchUp = 0.07, exp(-0.476) ≈ 0.62, so it
        // covers about 38% of the gap per frame.
        var chased = cur + (want - cur) * Mathf.Exp(-dt / catchUp);
        // This caps how far the lock moves from its previous spot in one frame. At 1.1 m/s and dt
        // = 1/30 it moves at most about 3.7 cm.
        chased = Vector3.MoveTowards(want, chased, maxStepSpeed * dt);
        self.lockPos = new Vector3(chased.x, anim[i].y, chased.z);
        self.lockYaw = Mathf.LerpAngle(self.lockYaw, ayaw[i], 1 - Mathf.Exp(-dt / catchUp));
        var settled = Flat(anim[i] - self.lockPos).magnitude < 0.003f && closing < 0.05f;
        // A step ends once the foot has caught up and stopped closing, after at least 0.15 s.
        // After 1.5 s it is forced to plant.
        if ((settled && self.stepTime > 0.15f) || self.stepTime > 1.5f) { self.phase = Phase.Planted; self.planted = 0; self.rest = 0; }
      }
    }

    // This is recorded after both feet are processed. Next frame's glide speed is measured against
    // it.
    for (var i = 0; i < 2; i++) feet[i].prevAnim = anim[i];

    // -- Feet to reach -------------------------------------------------------
    // A stepping foot lifts along a half-sine over its travel.
    var target = new Vector3[2]; var frot = new Quaternion[2];
    for (var i = 0; i < 2; i++) {
      var f = feet[i]; var k = 0f;
      if (f.phase == Phase.Stepping) {
        var travel = Flat(anim[i] - f.stepFrom).magnitude;
        var elapsed = Flat(f.lockPos - f.stepFrom).magnitude;
        var u = travel > 0.0001f ? Mathf.Clamp01(elapsed / travel) : 1f;
        // Peak lift is 30% of the travel, held between 1.2 and 4.5 cm. A 10 cm step lifts 3 cm at
        // its midpoint.
        k = Mathf.Clamp(travel * 0.3f, 0.012f, 0.045f) * Mathf.Sin(Mathf.PI * u);
        // Full lift only once off the ground.
        k *= Mathf.Clamp01(f.stepTime / 0.06f);
      }
      // Target: the locked floor point, raised while stepping.
      var t = new Vector3(f.lockPos.x, anim[i].y + k, f.lockPos.z);
      target[i] = Vector3.Lerp(anim[i], t, weight);
      // The foot turns about world up by the yaw difference only, so its animated pitch and roll
      // are kept.
      frot[i]   = Quaternion.Slerp(arot[i], Quaternion.AngleAxis(Mathf.DeltaAngle(ayaw[i], f.lockYaw), Vector3.up) * arot[i], weight);
    }

    // -- Pelvis drop (whole-body pivot) --------------------------------------
    // Lower the root just enough that each leg can reach its foot.
    var wanted = 0f;
    for (var i = 0; i < 2; i++) {
      var f = feet[i];
      var reachLimit = (f.lengthU + f.lengthL) * reach;
      var hipPos = f.U.position;
      var alongWanted = Flat(target[i] - hipPos).magnitude;
      var hDrop = hipPos.y - target[i].y;
      // Keeping the horizontal reach just below the leg limit keeps the square root below real. At
      // the limit, the leg can only be horizontal.
      if (alongWanted >= reachLimit) alongWanted = reachLimit * 0.999f;

      // How much the pelvis would have to drop for the foot to reach.
      wanted = Mathf.Max(wanted, hDrop - Mathf.Sqrt(reachLimit * reachLimit - alongWanted * alongWanted));
    }
    // Each leg gives the smallest hip drop that puts its foot within reach. For legs 0.45 + 0.45
    // at reach 0.995 (0.8955 m), 0.3 m horizontal gives about 0.844 m vertical, so a 0.86 m hip
    // height needs about 1.6 cm. The larger of the two legs wins, and it is never negative.
    wanted = Mathf.Max(0, wanted);
    // Dropping is immediate so the legs can always reach. Rising eases back with a 0.12 s time
    // constant, about 24% of the gap per frame at 30 fps.
    drop = wanted >= drop
         ? wanted                            // dropping follows at once
         : Mathf.Lerp(drop, wanted, 1 - Mathf.Exp(-dt / 0.12f));  // and rising back is slower
    MaxDrop = Mathf.Max(MaxDrop, drop);
    // This must come before Solve, which reads the lowered hip positions.
    if (drop > 0) rig.GetBoneTransform(HumanBodyBones.Hips).position -= Vector3.up * drop;

    // -- Solve the legs ------------------------------------------------------
    for (var i = 0; i < 2; i++) {
      var f = feet[i];
      Solve(f, target[i]);
      f.F.rotation = frot[i];
      MaxResidual = Mathf.Max(MaxResidual, Vector3.Distance(f.F.position, target[i]));
    }
  }

  /// Two-bone IK, root anchored: the hip stays where it was put, and only the
  /// knee is re-solved so the foot reaches the target.
  void Solve(Foot f, Vector3 t) {
    var a = f.U.position;          // hip
    var b0 = f.L.position;         // knee as Rusk placed it
    var cf = f.F.position;         // ankle/foot bone as Rusk placed it
    var l1 = f.lengthU; var l2 = f.lengthL;

    var goal = t - a;
    // The distance is clamped so a triangle with sides l1, l2 and dist always exists.
    var dist = Mathf.Clamp(goal.magnitude, Mathf.Abs(l1 - l2) + 0.001f, (l1 + l2) * 0.9999f);
    var dir = goal.normalized;

    // Bend direction: the rig's animated knee, with its along-leg part removed.
    var bend = b0 - a - Vector3.Dot(b0 - a, dir) * dir;
    // If the knee lies on the hip-goal line (leg straight), there is no bend direction, so the
    // rig's flattened forward is used.
    if (bend.sqrMagnitude < 1e-8f) bend = Flat(rig.transform.forward);
    // The plane part is removed again, since the fallback need not be perpendicular to the leg.
    bend = (bend - Vector3.Dot(bend, dir) * dir).normalized;

    // Knee position on the triangle's apex (cosine rule).
    var px = (l1 * l1 - l2 * l2 + dist * dist) / (2 * dist);
    var py = Mathf.Sqrt(Mathf.Max(0, l1 * l1 - px * px));
    var newKnee = a + dir * px + bend * py;

    // Rotate thigh and shank so knee and ankle land on the solution.
    f.U.rotation = Quaternion.FromToRotation(b0 - a, newKnee - a) * f.U.rotation;
    // Rotating the thigh moved the knee and foot, so they are re-read before the shank is aimed.
    cf = f.F.position; b0 = f.L.position;
    f.L.rotation = Quaternion.FromToRotation(cf - b0, (a + dir * dist) - b0) * f.L.rotation;
  }

  void OnGUI() {
    if (!motion || !motion.ShowUI) return;
    if (GUI.Button(new Rect(30, 526, 500, 28), "K Foot grounding: " + Status)) SetActive(!active);
  }

  public void Capture(string folder, int clip, float from, float seconds, float every, int view) {
    StartCoroutine(Frames(folder, clip, from, seconds, every, view));
  }

  IEnumerator Frames(string folder, int clip, float from, float seconds, float every, int view) {
    Directory.CreateDirectory(folder);
    StudyRuskAlignment align = GetComponent<StudyRuskAlignment>();
    if (align) align.Restore();
    var saved = motion.SaveReviewState();

    // Pin the eye animation to one still pose and hold the day cycle at midday
    // for the whole run. Restored afterwards.
    StudyRuskEyes eyes = motion.face.GetComponent<StudyRuskEyes>();
    int eye = eyes ? eyes.preview : 0;
    StudyDayCycle cycle = GetComponent<StudyDayCycle>();
    bool cycleAuto = cycle && cycle.auto;
    float cycleHour = cycle ? cycle.hour : 0f;
    if (cycle) { cycle.auto = false; cycle.hour = 12.5f; }

    var log = new StringBuilder();
    bool was = active; int wasRate = Time.captureFramerate;
    try {
      // A fixed capture rate makes Time.deltaTime 1/30 whatever the real frame time is.
      Time.captureFramerate = 30;
      foreach (var on in new[]{true, false}) {
        // Warm the rig before the measured window.
        SetActive(on, true); ResetStats();
        motion.SetReview(true);
        if (eyes) eyes.preview = 6;           // eyes open, still
        motion.ReviewView(view); motion.ReviewOrbit(0f);   // fixed orbit per arm
        // 45 frames is 1.5 s of warm-up at 30 fps.
        for (var i = 0; i < 45; i++) { motion.ReviewPose(clip, from); yield return null; }
        var c = clip; float local = from;
        float next = 0f;
        int n = 0;
        for (var t = 0f; t <= seconds + 1e-4f; t += 1f / 30f) {
          // A clip is held for at least 7 s (clip 0) or 5 s (others), then the next clip is
          // selected, wrapping to the first.
          if (local >= Mathf.Max(motion.clips[c].length, c == 0 ? 7f : 5f)) { c = (c + 1) % motion.clips.Length; local = 0f; motion.Select(c); motion.SetReview(true); }
          motion.Sample(1f / 30f); yield return new WaitForEndOfFrame();
          if (every > 0 && t >= next - 1e-4f) {
            string leg = on ? "on" : "off";
            var tex = ScreenCapture.CaptureScreenshotAsTexture();
            // One frame is saved every `every` seconds, numbered from 000 for each arm.
            File.WriteAllBytes(folder + string.Format("/{0}_{1:D3}.jpg", leg, n), tex.EncodeToJPG(88)); Destroy(tex); n++; next += every;
          }
          yield return null;
          local += 1f / 30f;
        }
        log.AppendLine(string.Format("grounding={0} frames={1} steps={2} maxDrop={3:F2}cm maxResidual={4:F2}mm", on, n, Steps, MaxDrop * 100, MaxResidual * 1000));
      }
    } finally { Time.captureFramerate = wasRate; SetActive(was, true); if (eyes) eyes.preview = eye; motion.RestoreReviewState(saved); if (cycle) { cycle.auto = cycleAuto; cycle.hour = cycleHour; } }
    // Self-describing: the screen size and the audit snapshot are written with the frames.
    File.WriteAllText(folder + "/capture.done", System.DateTime.Now.ToString("o") + string.Format(" clip={0} from={1} {2}s view={3} {4}x{5}\n", clip, from, seconds, view, Screen.width, Screen.height) + log + motion.AuditSnapshot());
  }

  /// Measures the real display-frame cost on the loaded scene, plus the apply
  /// cost itself, then restores everything it touches.
  public void PerfTest(string file) {
    StartCoroutine(Perf(file));
  }

  IEnumerator Perf(string file) {
    var was = active;
    var p = new StringBuilder();

    // Display-frame time, grounding off and on alternately.
    foreach (var on in new[]{false, true, false, true}) {
      SetActive(on, true);
      for (var w = 0; w < 30; w++) yield return null;
      var times = new List<float>();
      // 180 frames after a 30-frame warm-up. The median is index 90 and p90 is index 162.
      for (var f = 0; f < 180; f++) { yield return null; times.Add(Time.unscaledDeltaTime * 1000); }
      times.Sort();
      p.AppendLine(string.Format("grounding={0} median={1:F2} ms p90={2:F2} ms", on,
                   times[times.Count / 2], times[(int)(times.Count * 0.9f)]));
    }

    // Apply cost in isolation, with Rusk frozen at one moment.
    var saved = motion.SaveReviewState();
    foreach (var on in new[]{false, true, false, true}) {
      SetActive(on, true);
      var sw = new Stopwatch(); sw.Restart();
      for (var i = 0; i < 300; i++) motion.Sample(1f / 60f);
      sw.Stop();
      // Total ms over 300 samples times 1000 gives microseconds per sample.
      p.AppendLine(string.Format("Sample() x300 grounding={0}: {1:F1} us per sample", on,
                   sw.Elapsed.TotalMilliseconds / 300 * 1000));
    }
    motion.RestoreReviewState(saved);
    SetActive(was, true);
    File.WriteAllText(file, System.DateTime.Now.ToString("o") + "\n" + p);
  }
}
