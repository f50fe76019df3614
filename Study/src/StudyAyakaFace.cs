/*
 * Drives a skinned character's facial blend shapes and eye bones through a timed cycle of
 * expressions. Initialize resolves morph indices and eye bones once and records the rest weights
 * and eye rotations. ResetPose restores those values, and SetPose calls it before writing, so
 * poses never stack. Sample turns a time value into an expression state, blink and gaze for
 * SetPose, and LateUpdate feeds it an accumulating clock unless the driver is inactive or manual.
 * Weight and the budget checks count or reject bad values, which Audit summarizes.
 */
using System.Linq;
using UnityEngine;

[DefaultExecutionOrder(210)]
public sealed class StudyAyakaFace : MonoBehaviour
{
    public SkinnedMeshRenderer actor; public Transform head;
    public bool active, manual; public int expectedMorphCount=63;
    public float Blink{ get; private set; } public float EyeBudget{ get; private set; }
    public float EyeYaw{ get; private set; } public int InvalidWeights{ get; private set; }
    Transform left,right; Quaternion leftBase,rightBase; bool initialized, nativeRig;
    float[] restWeights;
    /// <summary>
    /// mouthSmileRight stays -1 when the mesh has a single smile morph, and only the split
    /// left/right fallback sets it.
    /// </summary>
    int blink,relaxed,joy,wide,browSmile,browUp,browConcern,mouthSmile,mouthSmileRight=-1,mouthOpen; float clock;
    bool quitting;
    public void Toggle(){active=!active;clock=0;if(!active)ResetPose();}
    public void Initialize()
    {
        // Throws on any missing name, so an incomplete mesh fails inside Initialize and not
        // partway through a pose.
        int Find(string name){int i=actor.sharedMesh.GetBlendShapeIndex(name); if(i<0)throw new System.Exception("Missing PMX morph "+name); return i;}
        if(initialized)return;
        // The morph count must equal expectedMorphCount exactly, 63 by default.
        if(!actor||!head||actor.sharedMesh.blendShapeCount!=expectedMorphCount)throw new System.Exception("Character facial morphs not installed");
        blink=Find("まばたき");relaxed=Find("じと目");joy=Find("笑い");wide=Find("びっくり");
        browSmile=Find("にこり");browUp=Find("上");browConcern=Find("困る");
        mouthSmile=actor.sharedMesh.GetBlendShapeIndex("にやり");
        if(mouthSmile<0){mouthSmile=Find("口角上げ左");mouthSmileRight=Find("口角上げ右");}
        mouthOpen=Find("あ");
        // The rig type picks which pair of eye bone names is used, and Single throws unless
        // exactly one bone matches each name.
        nativeRig=actor.bones.Any(t=>t.name=="LeftEye");
        left=actor.bones.Single(t=>t.name==(nativeRig?"LeftEye":"左目"));right=actor.bones.Single(t=>t.name==(nativeRig?"RightEye":"右目"));
        restWeights=Enumerable.Range(0,actor.sharedMesh.blendShapeCount).Select((i)=>actor.GetBlendShapeWeight(i)).ToArray();
        leftBase=left.localRotation;rightBase=right.localRotation; initialized=true;
    }
    public void ResetPose(){
        if(!initialized)return;
        for(int i=0;i<actor.sharedMesh.blendShapeCount;i++)actor.SetBlendShapeWeight(i,restWeights[i]);
        left.localRotation=leftBase;right.localRotation=rightBase;EyeBudget=EyeYaw=Blink=0;}
    /// <summary>
    /// Non-finite or out-of-range amounts are counted, then clamped and scaled to the 0 to 100
    /// weight range, so 1.3 counts once and writes 100.
    /// </summary>
    void Weight(int index,float amount){if(!float.IsFinite(amount)||amount<0||amount>1)InvalidWeights++;actor.SetBlendShapeWeight(index,Mathf.Clamp01(amount)*100f);}
    public void SetPose(int state,float closing,float horizontal,float vertical,float strength=1){
        Initialize();ResetPose();closing=Mathf.Clamp01(closing);strength=Mathf.Clamp01(strength);
        // The eye morphs r, j and w shrink with (1-closing), so a full blink leaves none of them.
        // For state 2 at strength 1 and closing 0.5, j is 0.21 and the budget is 0.71.
        float r=state==1?.06f:state==0?.12f:0,j=state==2?.42f:0,w=state==3?.2f:0;
        r*=strength*(1-closing);j*=strength*(1-closing);w*=strength*(1-closing);
        Weight(blink,closing);Weight(relaxed,r);Weight(joy,j);Weight(wide,w);
        Weight(browSmile,(state==2?.23f:state==1?.07f:0)*strength);Weight(browUp,(state==3?.2f:0)*strength);Weight(browConcern,(state==1?.06f:0)*strength);
        Weight(mouthSmile,(state==2?.24f:state==1?.08f:0)*strength);if(mouthSmileRight>=0)Weight(mouthSmileRight,(state==2?.24f:state==1?.08f:0)*strength);Weight(mouthOpen,(state==3?.12f:state==2?.06f:0)*strength);
        Blink=closing;EyeBudget=closing+r+j+w;if(EyeBudget>1.0001f)throw new System.Exception("Overlapping eye expression budget");
        // Gaze is clamped to ±7 degrees of yaw and ±4 of pitch, then damped by up to 80% while
        // closing; horizontal 10 with closing 1 gives 1.4.
        EyeYaw=Mathf.Clamp(horizontal,-7,7)*(1-closing*.8f);float pitch=Mathf.Clamp(vertical,-4,4)*(1-closing*.8f);
        // Conjugating by this frame makes the Euler pitch and yaw act relative to the character's
        // facing, taken from the Animator on the native rig and from the head's back direction
        // otherwise.
        Quaternion space=nativeRig?Quaternion.LookRotation(actor.GetComponentInParent<Animator>().transform.forward,Vector3.up):Quaternion.LookRotation(head.TransformDirection(Vector3.back),head.up);
        Quaternion delta=space*Quaternion.Euler(pitch,EyeYaw,0)*Quaternion.Inverse(space);
        left.rotation=delta*left.rotation;right.rotation=delta*right.rotation;
    }
    public void Sample(float seconds){
        // In a 12 second cycle of 3 second segments, states run 0, 1, 2, then 0 again. The
        // strength st eases in and out over 0.65 s at each edge, so tr=0.325 gives 0.5.
        float cycle=seconds%12,state=cycle<3?0:cycle<6?1:cycle<9?2:0,tr=cycle%3,st=Mathf.SmoothStep(0,1,Mathf.Clamp01(tr/.65f))*Mathf.SmoothStep(0,1,Mathf.Clamp01((3-tr)/.65f));
        // In each 3.1 s period a blink starts at 2.3 s, closing over 0.08 s and reopening over
        // 0.15 s.
        float bc=seconds%3.1f-2.3f,closing=bc<0?0:bc<.08f?Mathf.SmoothStep(0,1,bc/.08f):bc<.23f?1-Mathf.SmoothStep(0,1,(bc-.08f)/.15f):0;
        SetPose((int)state,closing,Mathf.Sin(seconds*.85f)*5,Mathf.Sin(seconds*.5f)*1.8f,st);
    }
    public void RecordEyeState(float closing,float budget){Blink=closing;EyeBudget=budget;if(!float.IsFinite(budget)||budget>1.0001f)throw new System.Exception("Rusk eye morph budget exceeded");}
    void LateUpdate(){if(!active||manual)return;clock+=Time.deltaTime;Sample(clock);}
    public string Audit()=>"BlendShapes="+actor.sharedMesh.blendShapeCount+" InvalidWeights="+InvalidWeights+" EyeBudget="+EyeBudget+" EyeYaw="+EyeYaw;
    void OnApplicationQuit()=>quitting=true;
    /// <summary>
    /// Skips the reset while the application is quitting.
    /// </summary>
    void OnDisable(){if(!quitting)ResetPose();}
}
