/*
 * Shows one character profile at a time, hiding every other actor and handing the chosen one to
 * the viewer and its face driver. Command-line flags set capture mode and the starting profile,
 * and the early execution order makes this selection run in Awake before later scripts.
 */
using UnityEngine; using UnityEngine.InputSystem; using System.Linq;

[DefaultExecutionOrder(-100)]
public sealed class StudyCharacterSwap : MonoBehaviour
{
    public StudyRealToonViewer viewer;
    public Profile[] profiles; public int selected=1; bool capture;
    [System.Serializable] public class Profile{public string name,credits;public SkinnedMeshRenderer actor;public Transform head;public StudyAyakaFace face;public Material[] baseline,common,tuned,outline,lightBefore,lightHair,refinement;}
    void Awake(){
        var args=System.Environment.GetCommandLineArgs();
        // In capture mode the face is set to manual, so its own clock does not animate it, and the
        // M key swap is off.
        capture=System.Array.IndexOf(args,"--realtoon-capture")>=0||System.Array.IndexOf(args,"--realtoon-record")>=0;
        if(System.Array.IndexOf(args,"--ayaka")>=0)selected=0;
        Select(selected);
    }
    public void Select(int index)
    {
        foreach(var profile in profiles){profile.face.ResetPose();profile.face.active=false;profile.actor.gameObject.SetActive(false);}
        selected=index;var p=profiles[index];p.actor.gameObject.SetActive(true);viewer.SelectActor(p);p.face.Initialize();p.face.manual=capture;p.face.active=!capture;
    }
    /// <summary>
    /// 1-selected only toggles between profiles 0 and 1.
    /// </summary>
    void Update(){if(!capture&&Keyboard.current!=null&&Keyboard.current.mKey.wasPressedThisFrame)Select(1-selected);}
}
