/*
 * Pushes a head's world-space forward and right directions and position, plus the object's
 * absolute x scale, into the material property block of every child renderer. In play mode, when
 * an enabled animator is present, it first tilts the animated head by a fixed pitch each frame.
 */
using UnityEngine;

[ExecuteAlways]
public sealed class CharacterShaderDriver : MonoBehaviour
{
    public Transform head;
    public Animator animator;

    [Range(-25f, 25f)] public float animatedHeadPitch = 12.0f;
    public Vector3 forwardInHead = Vector3.forward;
    public Vector3 rightInHead = Vector3.right;
    /// <summary>
    /// Both are cached in OnEnable and rebuilt lazily in Apply, so Apply can be called before
    /// OnEnable has run.
    /// </summary>
    Renderer[] meshes; MaterialPropertyBlock block;
    void OnEnable(){ meshes=GetComponentsInChildren<Renderer>(); block=new MaterialPropertyBlock(); Apply(); }

    void LateUpdate()
    {
        // Runs in LateUpdate so the extra pitch lands on top of this frame's animated pose, and
        // only in play mode.
        if(Application.isPlaying&&head&&animator&&animator.enabled)
            head.rotation=Quaternion.AngleAxis(-animatedHeadPitch,transform.right)*head.rotation;
        Apply();
    }

    public void Apply()
    {
        if(!head)return; if(meshes==null)meshes=GetComponentsInChildren<Renderer>(); if(block==null)block=new MaterialPropertyBlock();
        var f=head.TransformDirection(forwardInHead).normalized; var r=head.TransformDirection(rightInHead).normalized;
        // GetPropertyBlock comes first so values already in each renderer's block are kept. The w
        // component is the absolute x scale floored at 1e-4, so shaders never receive zero; a
        // scale of -2 gives 2.
        foreach(var m in meshes) if(m){ m.GetPropertyBlock(block); block.SetVector("_StudyHeadForward",f); block.SetVector("_StudyHeadRight",r); block.SetVector("_StudyHeadOrigin",new Vector4(head.position.x,head.position.y,head.position.z,Mathf.Max(1e-4f,Mathf.Abs(transform.lossyScale.x)))); m.SetPropertyBlock(block);} }
}
