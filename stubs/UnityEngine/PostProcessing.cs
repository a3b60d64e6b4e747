// Stand-in for the engine's scriptable render pipeline types: UnityEngine.Rendering volumes and
// parameters, ScriptableRenderContext, and UnityEngine.Rendering.Universal (camera data, the
// pipeline's per-camera render entry points, post-processing effects). Plain: volumes and effects
// keep what is set on them; the pipeline entry points only count the cameras they were given, and
// stay real methods so they can be patched.

namespace UnityEngine.Rendering
{
    /// <summary>
    /// VolumeProfile.Add creates one component per type in a profile, and the effect classes hold
    /// plain parameters that keep whatever is set on them.
    /// </summary>
    public struct ScriptableRenderContext { }

    public class VolumeParameter<T>
    {
        public T value;
        public bool overrideState;
        public VolumeParameter(T value) => this.value = value;
    }
    public class FloatParameter : VolumeParameter<float> { public FloatParameter(float v) : base(v) { } }
    /// <summary>
    /// No clamping happens in this stub, unlike Unity, which keeps the value within a minimum and
    /// maximum.
    /// </summary>
    public class ClampedFloatParameter : VolumeParameter<float> { public ClampedFloatParameter(float v) : base(v) { } }
    public class ColorParameter : VolumeParameter<Color> { public ColorParameter(Color v) : base(v) { } }

    public class VolumeComponent : ScriptableObject
    {
        public bool active = true;
    }

    public class VolumeProfile : ScriptableObject
    {
        public readonly List<VolumeComponent> components = new();
        public VolumeComponent Add(Il2CppSystem.Type type, bool overrides)
        {
            if (components.Any(c => type.Managed.IsInstanceOfType(c))) throw new InvalidOperationException("Component already exists in the volume");
            // The overrides argument is ignored here; in Unity, Add sets every parameter's
            // overrideState to it.
            var c = (VolumeComponent)Activator.CreateInstance(type.Managed);
            components.Add(c);
            return c;
        }
    }

    public class Volume : MonoBehaviour
    {
        public bool isGlobal = true;
        public float priority;
        public float weight = 1f;
        public VolumeProfile sharedProfile;
    }
}

namespace UnityEngine.Rendering.Universal
{
    public class UniversalAdditionalCameraData : MonoBehaviour
    {
        public bool renderPostProcessing { get; set; }
        public LayerMask volumeLayerMask { get; set; } = 1;
    }

    public class CameraData
    {
        public Camera camera;
    }

    public static class UniversalRenderPipeline
    {
        public static int CamerasRendered { get; private set; }
        static void RenderCameraStack(ScriptableRenderContext context, Camera camera) { if (camera != null) CamerasRendered++; }
        static void RenderSingleCamera(ScriptableRenderContext context, Camera camera) { if (camera != null) CamerasRendered++; }
        static void RenderSingleCamera(ScriptableRenderContext context, CameraData cameraData, bool isLast) { if (cameraData?.camera != null) CamerasRendered++; }
    }

    public sealed class Vignette : VolumeComponent
    {
        public ColorParameter color = new(Color.black);
        public ClampedFloatParameter intensity = new(0f);
        public ClampedFloatParameter smoothness = new(0.2f);
    }

    public sealed class ColorAdjustments : VolumeComponent
    {
        public FloatParameter postExposure = new(0f);
        public ClampedFloatParameter saturation = new(0f);
        public ColorParameter colorFilter = new(Color.white);
    }

    public sealed class ChromaticAberration : VolumeComponent
    {
        public ClampedFloatParameter intensity = new(0f);
    }
}
