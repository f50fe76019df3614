using UnityEngine;

/// <summary>
/// The glow card in front of the window. The day cycle scales intensity and alpha and calls Apply
/// when either moved.
/// </summary>
public sealed class StudyWindowHaze : MonoBehaviour
{
    public Renderer card;
    public float intensity = 1f;
    [Range(0f, 1f)] public float alpha = 1f;
    MaterialPropertyBlock block;

    void Start() { Apply(); }

    public void Apply()
    {
        if (!card) return;
        if (block == null) block = new MaterialPropertyBlock();
        // Reading the block first keeps other per-renderer values.
        card.GetPropertyBlock(block);
        block.SetFloat("_Intensity", intensity);
        block.SetFloat("_Alpha", alpha);
        card.SetPropertyBlock(block);
    }
}
