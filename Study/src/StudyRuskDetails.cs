using UnityEngine;

/// <summary>
/// Rusk's detail materials, one slot per renderer: details on shows the after set, off the before
/// set. StudyRuskAlignment writes each look's materials into after.
/// </summary>
public sealed class StudyRuskDetails : MonoBehaviour
{
    [System.Serializable]
    public class Slot
    {
        public Renderer renderer;
        public Material[] before;
        public Material[] after;
    }

    public Slot[] slots;
    public bool details = true;

    public void Apply()
    {
        foreach (Slot slot in slots)
            if (slot.renderer)
                slot.renderer.sharedMaterials = details ? slot.after : slot.before;
    }
}
