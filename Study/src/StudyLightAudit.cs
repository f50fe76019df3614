/*
 * Captures screenshots of the Rusk character under controlled lighting changes, and applies a JSON
 * preset from the command line to a viewer. The audit coroutines switch to Rusk, put the scene
 * into a review state with eye preview 6 and window air off, and save PNGs for each view and each
 * condition or scale. Their finally blocks put back every value they changed, and audit.done with
 * a text log is written after that. StudyMaterialPreset overlays JSON on field defaults, where -1
 * means "leave unchanged", and then sets capture, render, antialiasing and material properties on
 * the viewer.
 */
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

/// <summary>
/// Its component references are filled by whichever coroutine starts, so it expects the same
/// GameObject to carry the motion, environment, alignment, framing and window components.
/// </summary>
public sealed class StudyLightAudit : MonoBehaviour
{
    private StudySpaceMotion motion;
    private StudyRoomEnvironment env;
    private StudyRuskAlignment alignment;
    private StudyRoomFraming framing;
    private StudyWindowLighting window;
    /// <summary>
    /// Shadow light scale for each renderer name, in the form RunShadowGroups takes. In Set,
    /// renderer names not listed here fall back to 1.
    /// </summary>
    public static readonly Dictionary<string,float> Grouped=new(){["hair"]=.9f,["kemomimi"]=.9f,["tail"]=.9f,["Body"]=.35f,["body_2"]=.35f,["parker"]=0,["knee-socks"]=0,["sneakers"]=0};
    public void Run(string folder) { StartCoroutine(Frames(folder)); }
    public void RunShadowScale(string folder,float[] scales) { StartCoroutine(ShadowScaleFrames(folder,scales,null)); }
    /// <summary>
    /// The scales {1,-1} give two captures per view: one with a uniform scale of 1, and one where
    /// the negative value switches Set to the per-name lookup, saved as "grouped".
    /// </summary>
    public void RunShadowGroups(string folder,Dictionary<string,float>groups) { StartCoroutine(ShadowScaleFrames(folder,new[]{1f,-1f},groups)); }
    static void SyncShaders(bool on,ref bool previous) {}
    IEnumerator ShadowScaleFrames(string folder,float[] scales,Dictionary<string,float>groups)
    {
        motion=GetComponent<StudySpaceMotion>();env=GetComponent<StudyRoomEnvironment>();alignment=GetComponent<StudyRuskAlignment>();framing=GetComponent<StudyRoomFraming>();window=GetComponent<StudyWindowLighting>();
        Directory.CreateDirectory(folder);
        while(!motion.animator.name.Contains("Rusk")) motion.SwitchCharacter();
        alignment.Restore();
        var saved=motion.SaveReviewState();var eyes=motion.face.GetComponent<StudyRuskEyes>();
        // The eye preview and window air values are kept here so finally can put them back.
        int eye=eyes.preview;bool air=window.air;var sb=new StringBuilder();var parts=motion.animator.GetComponentsInChildren<Renderer>();var block=new MaterialPropertyBlock();
        bool previousSwitch=true;
        void Set(float v)
        {
            // A non-negative v is written to every renderer. A negative v looks up the renderer's
            // name in groups, and uses 1 when the name is absent or groups is null. For example,
            // Set(-1) with Grouped gives hair 0.9, Body 0.35, parker 0, and 1 for anything
            // unlisted. Reading the block before writing keeps other values already in it, and a
            // property block leaves the shared materials untouched.
            foreach(var r in parts)if(r){float s=v>=0?v:groups!=null&&groups.TryGetValue(r.name,out float f)?f:1f;r.GetPropertyBlock(block);block.SetFloat("_StudyShadowLightScale",s);r.SetPropertyBlock(block);}
        }
        try
        {
            SyncShaders(true,ref previousSwitch);
            motion.SetReview(true);eyes.preview=6;window.air=false;window.Apply();
            // This count only feeds the log line; it shows how many material slots can react to
            // the scale.
            int slots=0;foreach(var r in parts)foreach(var m in r.sharedMaterials)if(m&&m.HasProperty("_StudyShadowLightScale"))slots++;
            sb.AppendLine("groups="+(groups!=null?string.Join(",",groups.Select(kv=>kv.Key+":"+kv.Value)):"none")+" renderers="+parts.Length+" shared material slots with _StudyShadowLightScale: "+slots);
            for(int v=0;v<=2;v++)
            {
                // The 20 frames let the pose, view and framing settle before the first capture.
                motion.ReviewPose(2,1.8f);motion.ReviewView(v);motion.ReviewOrbit(0);if(framing)framing.Frame();for(int f=0;f<20;f++)yield return null;
                // The wait of 12 frames plus end-of-frame ensures the new scale is rendered before
                // the grab. s=0.5 gives "view1_s0.50.png", and a negative s gives
                // "view1_grouped.png". Each texture is destroyed right after encoding.
                foreach(var s in scales){Set(s);for(int f=0;f<12;f++)yield return null;yield return new WaitForEndOfFrame();var grab=ScreenCapture.CaptureScreenshotAsTexture();string id=s>=0?$"s{s:0.00}":"grouped";File.WriteAllBytes(folder+$"/view{v}_{id}.png",grab.EncodeToPNG());UnityEngine.Object.Destroy(grab);}
            }
        }
        finally
        {
            // Set(1) returns every renderer to a neutral scale before the review state is
            // restored.
            Set(1);SyncShaders(false,ref previousSwitch);window.air=air;window.Apply();eyes.preview=eye;motion.RestoreReviewState(saved);if(framing)framing.Frame();
        }
        // This is reached only after all views finish, so audit.done appears once the whole run
        // has completed.
        sb.AppendLine(motion.AuditSnapshot());File.WriteAllText(folder+"/audit.done",System.DateTime.Now.ToString("o")+" Actual Game frames, ungraded, air off. scales="+string.Join(",",scales)+"\n"+sb);
    }
    /// <summary>
    /// Returns screen position as 0..1 fractions with v flipped so 0 is the top edge, plus camera
    /// depth in z. Pixel (960,270) on 1920x1080 gives u=0.5, v=0.75.
    /// </summary>
    static Vector3 Screen01(Camera c,Vector3 w){var p=c.WorldToScreenPoint(w);return new Vector3(p.x/Screen.width,1-p.y/Screen.height,p.z);}
    IEnumerator Frames(string folder)
    {
        motion=GetComponent<StudySpaceMotion>();env=GetComponent<StudyRoomEnvironment>();alignment=GetComponent<StudyRuskAlignment>();framing=GetComponent<StudyRoomFraming>();window=GetComponent<StudyWindowLighting>();
        Directory.CreateDirectory(folder);while(!motion.animator.name.Contains("Rusk"))motion.SwitchCharacter();alignment.Restore();
        var saved=motion.SaveReviewState();var eyes=motion.face.GetComponent<StudyRuskEyes>();int eye=eyes.preview;bool air=window.air;
        // The original light values are captured before any condition runs, so each condition and
        // finally can restore them exactly.
        var sun=env.roomSun;float sunI=sun.intensity;var fixtures=env.fixtureLights;float[] fixI=System.Array.ConvertAll(fixtures,l=>l.intensity);float envStrength=env.environmentStrength;
        var mats=new List<Material>();var matEnv=new List<float>();// the character's current _EnvironmentalLightingIntensity
        var probes=new List<GameObject>();var log=new StringBuilder();
        try
        {
            motion.SetReview(true);eyes.preview=6;window.air=false;window.Apply();
            // Each distinct material is stored once, alongside its starting value, so toon_env_0
            // can be undone by index.
            foreach(var r in motion.animator.GetComponentsInChildren<Renderer>())foreach(var m in r.materials)if(m&&m.HasProperty("_EnvironmentalLightingIntensity")&&!mats.Contains(m)){mats.Add(m);matEnv.Add(m.GetFloat("_EnvironmentalLightingIntensity"));}
            var lit=new Material(Shader.Find("Universal Render Pipeline/Lit"));lit.SetColor("_BaseColor",new Color(.5f,.5f,.5f));lit.SetFloat("_Smoothness",.1f);
            // Each condition switches off one lighting source on top of the baseline. Values are
            // restored after each capture, so conditions never stack. fixtures is indexed up to 2,
            // so at least three fixture lights are required.
            var conditions=new[]{
                ("all",new System.Action(()=>{})),
                ("no_sun",new System.Action(()=>sun.intensity=0)),
                ("no_window_spot",new System.Action(()=>fixtures[0].intensity=0)),
                ("no_fills",new System.Action(()=>{fixtures[1].intensity=0;fixtures[2].intensity=0;})),
                ("no_env_sh",new System.Action(()=>env.environmentStrength=0)),
                ("toon_env_0",new System.Action(()=>{foreach(var m in mats)m.SetFloat("_EnvironmentalLightingIntensity",0);})),
                ("env_only",new System.Action(()=>{sun.intensity=0;foreach(var l in fixtures)l.intensity=0;}))
            };
            for(int view=1;view<=2;view++)
            {
                motion.ReviewPose(2,1.8f);motion.ReviewView(view);motion.ReviewOrbit(0);
                if(framing)framing.Frame();
                for(int f=0;f<20;f++)yield return null;
                var cam=motion.viewCamera;var head=motion.head;var right=cam.transform.right;
                // the grey probe sits beside the head, displaced to the camera's screen-right
                var sphere=GameObject.CreatePrimitive(PrimitiveType.Sphere);Object.Destroy(sphere.GetComponent<Collider>());
                // In view 2 the sphere is made smaller and moved closer to the head than in view
                // 1.
                sphere.name="audit grey probe";sphere.transform.localScale=Vector3.one*(view==2?.09f:.12f);
                sphere.transform.position=head.position+right*(view==2?.20f:.30f);
                // With shadow casting off, the sphere does not darken the character. BlendProbes
                // lets it pick up light probes, like a neutral reference.
                var mr=sphere.GetComponent<MeshRenderer>();mr.sharedMaterial=lit;mr.shadowCastingMode=ShadowCastingMode.Off;mr.lightProbeUsage=UnityEngine.Rendering.LightProbeUsage.BlendProbes;
                // Tracked so finally can destroy the sphere if the coroutine stops early.
                probes.Add(sphere);
                for(int f=0;f<10;f++)yield return null;
                var toCam=(cam.transform.position-head.position).normalized;
                // Falls back to Chest when the rig has no UpperChest bone.
                var chest=motion.animator.GetBoneTransform(HumanBodyBones.UpperChest)??motion.animator.GetBoneTransform(HumanBodyBones.Chest);
                // Face and chest points are pushed toward the camera so they land on the surface
                // facing it. sphere_lit sits on the sun-facing side at 0.35 times the scale.
                // Because the primitive's diameter equals its scale, this is 70% of the radius;
                // for example, 0.042 in view 1.
                var points=new[]{("face",head.position+toCam*.07f-Vector3.up*.03f),("chest",chest.position+toCam*.12f),("sphere",sphere.transform.position),("sphere_lit",sphere.transform.position+(-sun.transform.forward).normalized*sphere.transform.localScale.x*.35f)};
                log.AppendLine($"VIEW {view} screen={Screen.width}x{Screen.height}");
                // Logging these coordinates per view lets each point be found in the PNGs of that
                // view.
                foreach(var (name,w) in points){var sp=Screen01(cam,w);log.AppendLine($"  PT {name} u={sp.x:F4} v={sp.y:F4} depth={sp.z:F3}");}
                foreach(var (name,apply) in conditions)
                {
                    apply();
                    for(int f=0;f<12;f++)yield return null;
                    yield return new WaitForEndOfFrame();
                    var tex=ScreenCapture.CaptureScreenshotAsTexture();File.WriteAllBytes(folder+$"/view{view}_{name}.png",tex.EncodeToPNG());Object.Destroy(tex);
                    // The restore after each capture is what keeps every condition independent of
                    // the previous one.
                    sun.intensity=sunI;
                    for(int i=0;i<fixtures.Length;i++)fixtures[i].intensity=fixI[i];
                    env.environmentStrength=envStrength;
                    for(int i=0;i<mats.Count;i++)mats[i].SetFloat("_EnvironmentalLightingIntensity",matEnv[i]);
                }
                // Removing the sphere from probes stops finally from touching an object that has
                // already been destroyed.
                Object.Destroy(sphere);probes.Remove(sphere);
            }
            Object.Destroy(lit);
        }
        finally
        {
            // Only probes left by an interrupted view remain here.
            foreach(var p in probes)if(p)Object.Destroy(p);
            sun.intensity=sunI;
            for(int i=0;i<fixtures.Length;i++)fixtures[i].intensity=fixI[i];
            env.environmentStrength=envStrength;
            for(int i=0;i<mats.Count;i++)mats[i].SetFloat("_EnvironmentalLightingIntensity",matEnv[i]);
            window.air=air;window.Apply();eyes.preview=eye;motion.RestoreReviewState(saved);if(framing)framing.Frame();
        }
        // Records the baseline values, so the captures can be read against them.
        log.AppendLine("sunI="+sunI+" fixtures="+string.Join(",",fixI)+" envStrength="+envStrength+" toonEnv="+string.Join(",",matEnv));
        log.AppendLine(motion.AuditSnapshot());
        File.WriteAllText(folder+"/audit.done",System.DateTime.Now.ToString("o")+" Actual Game frames, ungraded, air off.\n"+log);
    }
}
/// <summary>
/// type "color" uses color, type "vector" uses vector, and any other type uses value.
/// </summary>
[System.Serializable]
public sealed class StudyPropertyOverride
{
    public string name;
    public string type="float";
    public float value;
    public Color color=Color.white;
    public Vector4 vector;
}
[System.Serializable]
public sealed class StudyMaterialOverride
{
    /// <summary>
    /// Matched against the viewer's study materials by exact name.
    /// </summary>
    public string material;
    public StudyPropertyOverride[] properties;
}
[System.Serializable]
public sealed class StudyMaterialPreset
{
    /// <summary>
    /// "taa" and "smaa" select a mode; any other value leaves the camera's mode as it is.
    /// </summary>
    public string antialiasing;
    /// <summary>
    /// A negative value, the -1 default, means the setting is left unchanged.
    /// </summary>
    public float roomBounce=-1f;
    public float renderScale=-1f;
    public float taaBlend=-1f;
    public float taaSharpness=-1f;
    public float taaVariance=-1f;
    public float hairOutlineCompensation=-1f;
    public string motionCase;
    public bool captureAfterSkinning=true;
    public bool captureCameraActive=true;
    /// <summary>
    /// Both must be set, or both left at -1.
    /// </summary>
    public int captureWidth=-1;
    public int captureHeight=-1;
    public StudyMaterialOverride[] materials;
    /// <summary>
    /// Does nothing unless --study-preset is present. A missing path, a lone capture dimension, an
    /// unknown material or an unknown property throws an exception. Overrides applied before the
    /// throw stay in effect.
    /// </summary>
    public static void ApplyCommandLine(StudyViewer viewer)
    {
        string[] args=System.Environment.GetCommandLineArgs();
        int i=System.Array.IndexOf(args,"--study-preset");if(i<0)return;
        if(i+1>=args.Length)throw new System.ArgumentException("--study-preset requires a JSON path");
        // FromJsonOverwrite keeps the field defaults for keys absent from the JSON.
        var preset=new StudyMaterialPreset();JsonUtility.FromJsonOverwrite(File.ReadAllText(args[i+1]),preset);
        if(preset.captureWidth!=-1||preset.captureHeight!=-1){
            if(preset.captureWidth==-1||preset.captureHeight==-1)
                throw new System.ArgumentException("Preset captureWidth and captureHeight must be specified together.");
            viewer.SetCaptureSize(preset.captureWidth, preset.captureHeight);
        }
        if(preset.roomBounce>=0&&viewer.bounce)viewer.bounce.intensity=preset.roomBounce;
        // Values below 0.5, including -1, are ignored, and values above 2 are clamped. A value of
        // 3 gives 2.
        if(preset.renderScale>=.5f)UniversalRenderPipeline.asset.renderScale=Mathf.Clamp(preset.renderScale,.5f,2);
        var data=viewer.viewCamera.GetUniversalAdditionalCameraData();
        if(preset.antialiasing=="taa")data.antialiasing=AntialiasingMode.TemporalAntiAliasing;
        else if(preset.antialiasing=="smaa")data.antialiasing=AntialiasingMode.SubpixelMorphologicalAntiAliasing;
        if(preset.taaBlend>=0)data.taaSettings.baseBlendFactor=preset.taaBlend;
        if(preset.taaSharpness>=0)data.taaSettings.contrastAdaptiveSharpening=preset.taaSharpness;
        if(preset.taaVariance>=0)data.taaSettings.varianceClampScale=preset.taaVariance;
        // Values above 1 are clamped to 1.
        if(preset.hairOutlineCompensation>=0)viewer.hairOutlineCompensation=Mathf.Clamp01(preset.hairOutlineCompensation);
        // These three are written whether or not the JSON sets them. An omitted key writes true,
        // true and null.
        viewer.captureAfterSkinning=preset.captureAfterSkinning;
        viewer.captureCameraActive=preset.captureCameraActive;
        viewer.motionCase=preset.motionCase;
        // Collects every non-null study material across the viewer's entries, each only once.
        var materials=viewer.materials.SelectMany(r=>r.study).Where(m=>m!=null).Distinct().ToArray();
        foreach(var rule in preset.materials??System.Array.Empty<StudyMaterialOverride>())
        {
            // If several materials share a name, the first one found receives the overrides.
            var material=System.Linq.Enumerable.FirstOrDefault(materials,m=>m.name==rule.material);
            if(!material)throw new System.ArgumentException("Preset material missing: "+rule.material);
            foreach(var p in rule.properties??System.Array.Empty<StudyPropertyOverride>())
            {
                if(!material.HasProperty(p.name))throw new System.ArgumentException("Preset property missing: "+p.name);
                if(p.type=="color")material.SetColor(p.name,p.color);
                else if(p.type=="vector")material.SetVector(p.name,p.vector);
                else material.SetFloat(p.name,p.value);
            }
        }
        // Logs only the preset's file name, after every override has been applied.
        Debug.Log("STUDY_PRESET_APPLIED "+Path.GetFileName(args[i+1]));
    }
}
