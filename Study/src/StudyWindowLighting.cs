using UnityEngine;

/// <summary>
/// The window's air: a light-shaft volume and the dust floating in it. air turns both on or off;
/// airDensity (scaled by the day cycle every frame) reaches the shaft every frame.
/// </summary>
public sealed class StudyWindowLighting : MonoBehaviour
{
    public bool air = true;
    public float airDensity = 1f;
    public Renderer shaft;
    public ParticleSystem dust;
    MaterialPropertyBlock block;

    void Start() { Apply(); }

    /// <summary>
    /// Shows or hides the shaft and starts or stops the dust; stopped dust lets particles already
    /// in the air finish.
    /// </summary>
    public void Apply()
    {
        if (shaft) shaft.enabled = air;
        if (dust)
        {
            if (air && !dust.isPlaying) dust.Play();
            else if (!air && dust.isPlaying) dust.Stop(true, ParticleSystemStopBehavior.StopEmitting);
        }
        Density();
    }

    void LateUpdate() { Density(); }

    void Density()
    {
        if (!shaft) return;
        if (block == null) block = new MaterialPropertyBlock();
        // Reading the block first keeps other per-renderer values.
        shaft.GetPropertyBlock(block);
        block.SetFloat("_Density", air ? airDensity : 0f);
        shaft.SetPropertyBlock(block);
    }
}
