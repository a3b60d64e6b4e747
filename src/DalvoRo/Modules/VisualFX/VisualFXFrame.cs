using UnityEngine;

namespace DalvoRo.Modules.VisualFX;

/// <summary>
/// One frame of screen effects as VisualFXModule.ComputeFrame settles them; PostProcessFX or
/// OverlayFX draws it. Saturation and Exposure use the post-processing units (-100..0, stops).
/// </summary>
internal struct VisualFXFrame
{
    internal float Vignette;
    internal Color VignetteColor;
    internal float Saturation;
    internal float Exposure;
    internal Color ColorFilter;
    internal float Chromatic;
    /// <summary>
    /// False when every value is at rest, so the backend has nothing to draw.
    /// </summary>
    internal bool AnyActive;
}
