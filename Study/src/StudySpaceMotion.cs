/*
 * Plays a character through a set of animation clips using a playable graph that advances only
 * when Sample is called, crossfading between clips over 0.8 seconds and moving to the next clip on
 * a timer or on keyboard and GUI input. Each Sample call advances and weights every clip player,
 * evaluates the graph, copies driven leg bones onto the original ones, then lifts the body so the
 * lowest skinned sole vertex sits at origin height. After that it updates the face, contact
 * shadows, a shader property and the audit counters. SetCamera frames one of three views from the
 * view index, orbit angle and a per-character scale. With --space-audit or --space-record on the
 * command line, a coroutine renders frames offscreen to PNG files, writes a JSON report and quits
 * with an exit code taken from the counters.
 */
using System;
using System.Collections;
using System.IO;
using System.Linq;
using UnityEngine;
using UnityEngine.Animations;
using UnityEngine.Playables;

/// <summary>
/// Order 180 runs this component's updates after scripts with lower execution order values.
/// </summary>
[DefaultExecutionOrder(180)]
public sealed class StudySpaceMotion:MonoBehaviour{
 public Animator animator;
 public SkinnedMeshRenderer actor;
 public StudyAyakaFace face;

 public Camera viewCamera;
 public AnimationClip[] clips;
 public string[] labels;
 public Animator[] characters;
 public string[] characterNames;
 /// <summary>
 /// Array.IndexOf gives -1 when the starting animator is not listed, so the first switch then lands
 /// on index 0.
 /// </summary>
 int characterIndex;
 SkinnedMeshRenderer[] actorParts;
 public Transform[] contactShadows;
 /// <summary>
 /// Is 1 for rigs with D-suffixed leg bones and 0.76 otherwise, and scales the camera target height
 /// and offset.
 /// </summary>
 float framingScale=1f;
 public Vector3 origin;
 public float yaw;
 public Transform head;
 PlayableGraph graph;
 AnimationMixerPlayable mixer;
 AnimationClipPlayable[] players;
 StudyRuskEyes ruskEyes;
 /// <summary>
 /// -1 means nothing is waiting; a Select made during a blend is held here, and only the latest one
 /// is kept.
 /// </summary>
 int queued=-1;
 /// <summary>
 /// Seconds since the last Select; starting at 10 means no blend is in progress and weights are
 /// already saturated.
 /// </summary>
 float blendClock=10;
 int current,previous,view;
 /// <summary>
 /// elapsed restarts with each clip and drives auto-advance; total keeps running and drives the
 /// face.
 /// </summary>
 float elapsed,total;
 public event Action<float> Posed;
 bool paused,showUI=true,auto=true,audit,record,quitting;
 float orbit;
 RenderTexture rt;
 int saved,blank;
 MaterialPropertyBlock block;
 Transform[] allBones,originalLegs,drivenLegs;
 Vector3 priorHip,priorHandL,priorHandR;
 bool prior;
 int bad,jumps,frames,errors;
 float maxStep;
 Vector3[] vertices;
 BoneWeight[] weights;
 Matrix4x4[] bind;
 int[] sole;
 float maxGroundCorrection,blinkPeak,maxEyeBudget;
 public bool ShowUI=>showUI;
 public int CurrentView=> view;
 public float CurrentOrbit=>orbit;
 /// <summary>
 /// Captures every player's time and the camera transform, so a restore reproduces both the clip
 /// mix and the framing.
 /// </summary>
 public ReviewState SaveReviewState(){return new ReviewState{clip=current,previous=previous,queued=queued,view=view,elapsed=elapsed,total=total,blend=blendClock,orbit=orbit,paused=paused,auto=auto,showUI=showUI,times=players.Select(p=>p.GetTime()).ToArray(),cameraPosition=viewCamera.transform.position,cameraRotation=viewCamera.transform.rotation,fov=viewCamera.fieldOfView};}
 /// <summary>
 /// Clearing prior keeps the restored pose from counting as a jump, and the camera is set after
 /// Sample(0) because Sample re-aims the camera in view 2.
 /// </summary>
 public void RestoreReviewState(ReviewState s){current=s.clip;previous=s.previous;queued=s.queued;view=s.view;elapsed=s.elapsed;total=s.total;blendClock=s.blend;orbit=s.orbit;paused=s.paused;auto=s.auto;showUI=s.showUI;for(int i=0;i<players.Length;i++)players[i].SetTime(s.times[i]);prior=false;Sample(0);viewCamera.transform.SetPositionAndRotation(s.cameraPosition,s.cameraRotation);viewCamera.fieldOfView=s.fov;}

 /// <summary>
 /// During the first 0.8 s of a blend the request is only queued. Otherwise the index wraps, so
 /// with 4 clips Select(-1) gives (-1+4)%4=3 and Select(4) gives 0, and the new clip restarts from
 /// time 0.
 /// </summary>
 public void Select(int index){if(blendClock<0.8f){queued=index;return;} paused=false;previous=current;current=(index+clips.Length)%clips.Length;elapsed=0;blendClock=0;players[current].SetTime(0);Debug.Log("SPACE_MOTION "+labels[current]);}

 /// <summary>
 /// SetupActor must run before SetCamera and Sample, because it builds the graph and sets
 /// framingScale.
 /// </summary>
 void Start(){Application.targetFrameRate=60;Application.runInBackground=true;QualitySettings.vSyncCount=0;var a=Environment.GetCommandLineArgs();audit=a.Contains("--space-audit");record=a.Contains("--space-record");characterIndex=Array.IndexOf(characters,animator);SetupActor();Application.logMessageReceived+=Logged;SetCamera();Sample(0);
 Debug.Log("SPACE_READY avatar="+animator.avatar.isValid+" clips="+clips.Length+" backend="+SystemInfo.graphicsDeviceType+" origin="+origin+" head="+head.position+" camera="+viewCamera.transform.position+" yaw="+yaw);
 if(audit||record)StartCoroutine(Capture());}

 void SetupActor(){
  // Single throws if no bone or more than one bone has the name; allBones is assigned before the
  // first call.
  Transform Find(string n)=>allBones.Single(t=>t.name==n);
  actorParts=animator.GetComponentsInChildren<SkinnedMeshRenderer>();
  // A renderer named "sneakers" is preferred for sole detection, and the actor is used when there
  // is none.
  var source=actorParts.FirstOrDefault(r=>r.name=="sneakers")??actor;
  vertices=source.sharedMesh.vertices;weights=source.sharedMesh.boneWeights;bind=source.sharedMesh.bindposes;float minY=vertices.Min(v=>v.y);
  // Keeps vertices within 0.018 above the lowest bind-pose vertex; with minY 0, only y<0.018
  // qualifies.
  sole=Enumerable.Range(0,vertices.Length).Where(i=>vertices[i].y<minY+0.018f).ToArray();
  allBones=source.bones;
  // Without the D leg bones both leg arrays stay empty, so the copy loop in Sample does nothing.
  bool realCloth=allBones.Any(t=>t.name=="左足D");
  originalLegs=realCloth?new[]{Find("左足"),Find("左ひざ"),Find("左足首"),Find("右足"),Find("右ひざ"),Find("右足首")}:Array.Empty<Transform>();
  drivenLegs=realCloth?new[]{Find("左足D"),Find("左ひざD"),Find("左足首D"),Find("右足D"),Find("右ひざD"),Find("右足首D")}:Array.Empty<Transform>();
  framingScale=realCloth?1f:0.76f;
  // Manual update mode means the graph advances only through Evaluate in Sample; clip 0 starts at
  // full weight.
  graph=PlayableGraph.Create("CharacterAuthoredMotion");graph.SetTimeUpdateMode(DirectorUpdateMode.Manual);mixer=AnimationMixerPlayable.Create(graph,clips.Length);players=new AnimationClipPlayable[clips.Length];
  for(int i=0;i<clips.Length;i++){players[i]=AnimationClipPlayable.Create(graph,clips[i]);players[i].SetApplyFootIK(true);graph.Connect(players[i],0,mixer,i);mixer.SetInputWeight(i,i==0?1:0);}
  AnimationPlayableOutput.Create(graph,"Body",animator).SetSourcePlayable(mixer);graph.Play();face.Initialize();face.manual=true;face.active=true;ruskEyes=face.GetComponent<StudyRuskEyes>();
  block=new MaterialPropertyBlock();
 }
 /// <summary>
 /// Keeps the player times and the face-active flag across a full rebuild on the next character.
 /// The old graph is destroyed because it is bound to the old animator, and the camera is reset
 /// last since framingScale may change.
 /// </summary>
 public void SwitchCharacter(){double[] t=players.Select(p=>p.GetTime()).ToArray();bool facial=face.active;graph.Destroy();animator.gameObject.SetActive(false);characterIndex=(characterIndex+1)%characters.Length;animator=characters[characterIndex];animator.gameObject.SetActive(true);face=animator.GetComponentInChildren<StudyAyakaFace>();actor=face.actor;head=face.head;SetupActor();face.active=facial;for(int i=0;i<players.Length;i++)players[i].SetTime(t[i]);prior=false;Sample(0);SetCamera();Debug.Log("SPACE_CHARACTER "+characterNames[characterIndex]+" avatar="+animator.avatar.isValid);}
 /// <summary>
 /// Also counts the LogError calls from Save, so blank renders raise errors as well.
 /// </summary>
 void Logged(string s,string stack,LogType type){if(type==LogType.Error||type==LogType.Exception||type==LogType.Assert)errors++;}

 /// <summary>
 /// In audit, record or quitting mode the coroutine alone drives Sample; the keyboard can be null.
 /// </summary>
 void Update(){if(audit||record||quitting)return;var k=UnityEngine.InputSystem.Keyboard.current;if(k!=null){if(k.mKey.wasPressedThisFrame)SwitchCharacter();if(k.spaceKey.wasPressedThisFrame)paused=!paused;if(k.tabKey.wasPressedThisFrame){view=(view+1)%3;SetCamera();}if(k.nKey.wasPressedThisFrame)Select(current+1);if(k.aKey.wasPressedThisFrame)auto=!auto;if(k.eKey.wasPressedThisFrame)ToggleExpression();if(k.f1Key.wasPressedThisFrame)showUI=!showUI;if(k.escapeKey.wasPressedThisFrame)Application.Quit();
 if(k.leftArrowKey.isPressed){orbit-=Time.deltaTime*25;SetCamera();}if(k.rightArrowKey.isPressed){orbit+=Time.deltaTime*25;SetCamera();}}
 // Capping dt at 0.05 limits how far a long frame can advance the pose.
 if(!paused)Sample(Mathf.Min(Time.deltaTime,.05f));}

 /// <summary>
 /// A dt of 0 re-evaluates the current pose without advancing time.
 /// </summary>
 public void Sample(float dt){
  elapsed+=dt;total+=dt;blendClock+=dt;
  if(queued>=0&&blendClock>=0.8f){int q=queued;queued=-1;Select(q);}
  // A clip stays for at least 7 s (clip 0) or 5 s (others); for example, a 3 s clip at index 1
  // loops for 5 s.
  float cycle=Mathf.Max(clips[current].length,current==0?7:5);
  if(auto&&elapsed>=cycle)Select((current+1)%clips.Length);
  // Times wrap modulo the clip length. At blendClock 0.4 the incoming clip gets
  // SmoothStep(0,1,0.5)=0.5 and the outgoing clip 0.5. When previous equals current the weight is
  // forced to 1, because the smoothstep would start at 0.
  for(int i=0;i<clips.Length;i++){double t=players[i].GetTime()+dt;players[i].SetTime(t%clips[i].length);float w=i==current?Mathf.SmoothStep(0,1,blendClock/0.8f):i==previous?1-Mathf.SmoothStep(0,1,blendClock/0.8f):0;if(previous==current&&i==current)w=1;mixer.SetInputWeight(i,w);}
  // Resetting the root each sample stops the grounding offset from piling up over frames.
  animator.transform.SetPositionAndRotation(origin,Quaternion.Euler(0,yaw,0));
  graph.Evaluate(0);
  // Runs after Evaluate so the original leg bones take the freshly posed driven transforms.
  for(int i=0;i<originalLegs.Length;i++)originalLegs[i].SetPositionAndRotation(drivenLegs[i].position,drivenLegs[i].rotation);
  float soleY=float.PositiveInfinity;
  // Skins each sole vertex on the CPU as the weighted sum of four bone matrices times their bind
  // poses, and keeps the lowest world y.
  foreach(int index in sole){var w=weights[index];var p=vertices[index];var s=(allBones[w.boneIndex0].localToWorldMatrix*bind[w.boneIndex0]).MultiplyPoint3x4(p)*w.weight0+(allBones[w.boneIndex1].localToWorldMatrix*bind[w.boneIndex1]).MultiplyPoint3x4(p)*w.weight1+(allBones[w.boneIndex2].localToWorldMatrix*bind[w.boneIndex2]).MultiplyPoint3x4(p)*w.weight2+(allBones[w.boneIndex3].localToWorldMatrix*bind[w.boneIndex3]).MultiplyPoint3x4(p)*w.weight3;soleY=Mathf.Min(soleY,s.y);}
  // With no sole vertices soleY stays infinite, so grounding is not finite and the shift is
  // skipped.
  float grounding=origin.y-soleY;if(float.IsFinite(grounding)){animator.transform.position+=Vector3.up*grounding;maxGroundCorrection=Mathf.Max(maxGroundCorrection,Mathf.Abs(grounding));}
  // Listeners see the grounded body pose before the face and shadows are updated.
  Posed?.Invoke(dt);
  // Shadow 0 follows the left foot and the others the right foot, each 2 mm above the origin
  // height.
  for(int i=0;i<contactShadows.Length;i++){Vector3 a=animator.GetBoneTransform(i==0?HumanBodyBones.LeftFoot:HumanBodyBones.RightFoot).position;contactShadows[i].position=new Vector3(a.x-.025f,origin.y+.002f,a.z);}
  if(face.active){if(ruskEyes&&ruskEyes.enabled)ruskEyes.Sample(total,elapsed,current,blendClock);else{face.Sample(total);if(current==2){face.SetPose(2,face.Blink,Mathf.Sin(total*.6f)*3,0,.7f);}}}else face.ResetPose();
  blinkPeak=Mathf.Max(blinkPeak,face.Blink);maxEyeBudget=Mathf.Max(maxEyeBudget,face.EyeBudget);
  // Reading the block first preserves the other per-renderer values it holds.
  foreach(var r in actorParts){r.GetPropertyBlock(block);block.SetVector("_XYZPosition",head.position);r.SetPropertyBlock(block);}
  // Counts every bone with a non-finite position or rotation w, once per sample.
  foreach(var t in allBones){if(!float.IsFinite(t.position.x)||!float.IsFinite(t.position.y)||!float.IsFinite(t.position.z)||!float.IsFinite(t.rotation.w))bad++;}
  Vector3 hip=animator.GetBoneTransform(HumanBodyBones.Hips).position,handL=animator.GetBoneTransform(HumanBodyBones.LeftHand).position,handR=animator.GetBoneTransform(HumanBodyBones.RightHand).position;
  // A move of more than 0.20 by either hand or 0.09 by the hip between timed samples counts as a
  // jump; zero-dt re-samples are ignored.
  if(prior&&dt>0){float step=Mathf.Max(Vector3.Distance(handL,priorHandL),Vector3.Distance(handR,priorHandR));maxStep=Mathf.Max(maxStep,step);if(step>.20f||Vector3.Distance(hip,priorHip)>.09f)jumps++;}
  prior=true;priorHip=hip;priorHandL=handL;priorHandR=handR;frames++;
  // View 2 follows the head, so it is re-aimed on every sample.
  if(view==2)SetCamera();
 }
 public void SetCamera(){
  // For view 1 at scale 0.76, the target is 1.16*0.76=0.8816 above the origin and the offset is
  // (0, 0.0304, 1.102).
  Vector3 t=origin+Vector3.up*(view==2?1.4f:view==1?1.16f:.85f)*framingScale;
  Vector3 offset=view==2?new Vector3(0,.015f,.90f):view==1?new Vector3(0,.04f,1.45f):new Vector3(.04f,.06f,1.67f);
  offset*=framingScale;
  if(framingScale<1)offset*=view==2?1.20f:view==0?1.12f:1f;
  // The orbit is limited to ±18 degrees around the yaw.
  orbit=Mathf.Clamp(orbit,-18,18);
  // The close-up ignores the height formula and aims just above the head.
  if(view==2)t=head.position+Vector3.up*(framingScale<1?.065f:.03f);
  viewCamera.transform.position=t+Quaternion.Euler(0,yaw+orbit,0)*offset;
  viewCamera.transform.LookAt(t);viewCamera.fieldOfView=view==0?58:view==1?45:30;
 }
 public void SetReview(bool value){paused=value;auto=!value;showUI=!value;}
 public void ReviewView(int value){view=value;SetCamera();}
 public void ReviewOrbit(float value){orbit=value;SetCamera();}
 /// <summary>
 /// Pins one clip with no blend and all players at the same time, then poses it at once.
 /// </summary>
 public void ReviewPose(int clip,float time){queued=-1;current=previous=clip;blendClock=10;elapsed=total=time;for(int i=0;i<players.Length;i++)players[i].SetTime(time);prior=false;Sample(0);}
 public string AuditSnapshot(){return JsonUtility.ToJson(new Report{frames=frames,invalidTransforms=bad,poseJumps=jumps,errors=errors,invalidFacialWeights=face.InvalidWeights,blinkPeak=blinkPeak,maxEyeBudget=maxEyeBudget,maxHandStep=maxStep,maxGroundCorrection=maxGroundCorrection,clips=clips.Length,graphics=SystemInfo.graphicsDeviceType.ToString()},true);}
 /// <summary>
 /// Sample(0) applies the face pose right away when it is turned back on.
 /// </summary>
 void ToggleExpression(){face.active=!face.active;if(!face.active)face.ResetPose();else Sample(0);}
 void OnGUI(){if(!showUI||audit||record)return;GUI.Box(new Rect(16,16,820,92),"");GUI.Label(new Rect(30,24,640,24),characterNames[characterIndex]+"  /  "+labels[current]+"  /  RealToon  /  Space Room");if(GUI.Button(new Rect(30,52,85,30),paused?"Play":"Pause"))paused=!paused;if(GUI.Button(new Rect(125,52,105,30),"Next motion"))Select(current+1);if(GUI.Button(new Rect(240,52,90,30),"Camera")){view=(view+1)%3;SetCamera();}if(GUI.Button(new Rect(340,52,110,30),auto?"Auto: ON":"Auto: OFF"))auto=!auto;if(GUI.Button(new Rect(460,52,125,30),face.active?"Expression: ON":"Expression: OFF"))ToggleExpression();if(GUI.Button(new Rect(595,52,220,30),"Switch: "+characterNames[(characterIndex+1)%characters.Length]))SwitchCharacter();GUI.Label(new Rect(28,Screen.height-34,1100,26),"M switch character  |  Space pause  |  N next  |  Tab camera  |  Arrows orbit  |  E expression  |  F1 hide UI  |  Models: Modeler One / Kuro Games / Modeler Two / miHoYo");}

 /// <summary>
 /// Frames go to --capture-dir or to a Captures folder beside the data path. The camera is disabled
 /// and rendered by hand into a 1600x900 texture, and captureFramerate 30 fixes the time steps.
 /// </summary>
 IEnumerator Capture(){showUI=false;var args=Environment.GetCommandLineArgs();int index=Array.IndexOf(args,"--capture-dir");string folder=index>=0?args[index+1]:Path.Combine(Application.dataPath,"../Captures");Directory.CreateDirectory(folder);rt=new RenderTexture(1600,900,24,RenderTextureFormat.ARGB32,RenderTextureReadWrite.sRGB);rt.Create();viewCamera.targetTexture=rt;viewCamera.allowDynamicResolution=false;viewCamera.enabled=false;Time.captureFramerate=30;
 // 90 warm-up renders at dt 0, none of them saved.
 for(int i=0;i<90;i++){Sample(0);yield return new WaitForEndOfFrame();if(!quitting)viewCamera.Render();}
 // Record mode saves 1080 frames at 1/30 s, switching views at frames 0, 210 and 600. Audit mode
 // runs each clip of each character for ceil(length*30)+30 frames and saves all three views at
 // frame 30 and at ceil(length*15).
 if(record){view=1;SetCamera();Select(0);for(int i=0;i<1080;i++){if(i==0||i==210||i==600){view=i==0?0:i==210?1:2;SetCamera();}Sample(1f/30);yield return new WaitForEndOfFrame();if(!quitting)viewCamera.Render();Save(folder,"frame_"+i.ToString("D4")+".png");}}
 else{auto=false;for(int character=0;character<characters.Length;character++){if(character>0)SwitchCharacter();for(int c=0;c<clips.Length;c++){Select(c);for(int f=0;f<Mathf.CeilToInt(clips[c].length*30)+30;f++){Sample(1f/30);yield return new WaitForEndOfFrame();if(!quitting)viewCamera.Render();if(f==30||f==Mathf.CeilToInt(clips[c].length*15)){for(int v=0;v<3;v++){view=v;SetCamera();yield return new WaitForEndOfFrame();if(!quitting)viewCamera.Render();Save(folder,$"model{characterIndex}_clip{c}_f{f}_view{v}.png");}}}}}}
 // The exit code is 0 only with no errors, invalid bones, blank frames or invalid facial weights,
 // and an eye budget of at most 1.0001.
 File.WriteAllText(Path.Combine(folder,"report.json"),JsonUtility.ToJson(new Report{frames=frames,invalidTransforms=bad,poseJumps=jumps,errors=errors,saved=saved,blank=blank,invalidFacialWeights=face.InvalidWeights,blinkPeak=blinkPeak,maxEyeBudget=maxEyeBudget,maxHandStep=maxStep,maxGroundCorrection=maxGroundCorrection,clips=clips.Length,graphics=SystemInfo.graphicsDeviceType.ToString()},true));Debug.Log("SPACE_CAPTURE_DONE errors="+errors+" invalid="+bad+" jumps="+jumps);quitting=true;yield return null;graph.Stop();graph.Destroy();yield return null;yield return new WaitForEndOfFrame();if(!quitting)viewCamera.Render();Application.Quit((errors==0&&bad==0&&blank==0&&face.InvalidWeights==0&&maxEyeBudget<=1.0001f)?0:1);}
 /// <summary>
 /// Every 753rd byte starts a luminance sample ((77R+150G+29B)&gt;&gt;8); a spread under 10 marks
 /// the frame blank, but it is still written.
 /// </summary>
 void Save(string folder,string name){var old=RenderTexture.active;RenderTexture.active=rt;var tex=new Texture2D(1600,900,TextureFormat.RGB24,false);tex.ReadPixels(new Rect(0,0,1600,900),0,0);tex.Apply();RenderTexture.active=old;var data=tex.GetRawTextureData<byte>();int lo=255,hi=0;for(int i=0;i+2<data.Length;i+=753){int lum=(data[i]*77+data[i+1]*150+data[i+2]*29)>>8;lo=Math.Min(lo,lum);hi=Math.Max(hi,lum);}if(hi-lo<10){blank++;Debug.LogError("Blank render "+name);}File.WriteAllBytes(Path.Combine(folder,name),tex.EncodeToPNG());Destroy(tex);saved++;}
 /// <summary>
 /// The graph may already have been destroyed by Capture, hence the validity check.
 /// </summary>
 void OnDestroy(){Application.logMessageReceived-=Logged;if(graph.IsValid())graph.Destroy();if(rt){viewCamera.targetTexture=null;rt.Release();Destroy(rt);}}

 /// <summary>
 /// times holds one entry per clip player, and RestoreReviewState indexes it by player.
 /// </summary>
 [Serializable] public class ReviewState{public int clip,previous,queued,view;public float elapsed,total,blend,orbit;public bool paused,auto,showUI;public double[] times;public Vector3 cameraPosition;public Quaternion cameraRotation;public float fov;}
 [Serializable] class Report{public int invalidFacialWeights,saved,blank,frames,invalidTransforms,poseJumps,errors,clips;public float blinkPeak,maxEyeBudget,maxHandStep,maxGroundCorrection;public string graphics;}
}
