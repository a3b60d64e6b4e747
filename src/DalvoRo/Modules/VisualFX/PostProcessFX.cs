/*
 * Drives screen effects through one private global URP volume whose profile holds vignette, color
 * adjustment and optional chromatic aberration overrides. Callers call EnsureReady with the
 * current camera, which builds the volume lazily and returns false when the overlay fallback
 * should be used, and then Apply with each frame's values. Build may switch on the camera's
 * post-processing and widen its volume mask, and Teardown puts those settings back and destroys
 * the volume. Any failure during build or apply sets a sticky failure flag that only OnSceneReady
 * clears.
 */
using System;
using MelonLoader;
using Il2CppInterop.Runtime;
using UnityEngine;
using Il2CppInterop.Runtime.Injection;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;

namespace DalvoRo.Modules.VisualFX
{
    /// <summary>
    /// Primary screen-effect backend: builds a runtime URP post-processing volume
    /// (Vignette, ColorAdjustments, ChromaticAberration) on the first layer in the
    /// camera's volume mask. Built lazily on first use per camera; on failure the
    /// overlay backend is used instead.
    /// The game's own post-fx components are owned by the game - we only write
    /// our private volume.
    /// </summary>
    internal static class PostProcessFX
    {
        private static GameObject _volumeGO;
        private static Volume _volume;
        private static VolumeProfile _profile;
        private static Vignette _vignette;
        private static ColorAdjustments _colorAdjust;
        private static ChromaticAberration _chroma;
        private static Camera _cam;
        private static UniversalAdditionalCameraData _camData;
        /// <summary>
        /// These are set only when Build changed the camera, so Teardown reverts just those
        /// settings, back to the values saved in _origPostEnabled and _origVolumeMask.
        /// </summary>
        private static bool _restorePostFlag;
        private static bool _restoreVolumeMask;
        private static bool _origPostEnabled;
        private static int _origVolumeMask;
        /// <summary>
        /// Once set, EnsureReady returns false without retrying until OnSceneReady clears it.
        /// </summary>
        private static bool _failed;
        /// <summary>
        /// Static and never reset, so the build message is logged once per process.
        /// </summary>
        private static bool _loggedBuild;

        internal static void OnSceneReady()
        {
            // The game recreates/destroys rigs across scenes; rebuild on demand.
            Teardown(false);
            // Teardown(false) leaves the camera's post flag and volume mask as they are but
            // forgets the restore flags. Clearing _failed lets the next scene try the URP path
            // again.
            _failed = false;
        }

        /// <summary>Ensures the volume exists for this camera. Returns false if unusable (overlay fallback).</summary>
        internal static bool EnsureReady(Camera cam)
        {
            if (_failed) return false;
            // The volume is reused only for the same live camera. Unity's == also reports a
            // destroyed volume object as null, which forces a rebuild.
            if (_volume != null && _volumeGO != null && _cam == cam && cam != null) return true;
            return Build(cam);
        }

        internal static void Apply(VisualFXFrame frame)
        {
            if (_volume == null) return;
            try
            {
                // Near-zero strengths switch the component off instead of writing the value.
                bool useVignette = frame.Vignette > 0.003f;
                _vignette.active = useVignette;
                if (useVignette)
                {
                    _vignette.intensity.value = frame.Vignette;
                    _vignette.color.value = frame.VignetteColor;
                }

                // Only lowered saturation or exposure, or a filter channel below 0.995, switches
                // color adjustment on. Saturation +20 with exposure 0 and a white filter leaves it
                // off, so the +20 is not applied.
                bool useCA = frame.Saturation < -0.5f || frame.Exposure < -0.01f ||
                             frame.ColorFilter.r < 0.995f || frame.ColorFilter.g < 0.995f ||
                             frame.ColorFilter.b < 0.995f;
                _colorAdjust.active = useCA;
                if (useCA)
                {
                    _colorAdjust.saturation.value = frame.Saturation;
                    _colorAdjust.postExposure.value = frame.Exposure;
                    _colorAdjust.colorFilter.value = frame.ColorFilter;
                }

                if (_chroma != null)
                {
                    bool useChroma = frame.Chromatic > 0.01f;
                    _chroma.active = useChroma;
                    if (useChroma) _chroma.intensity.value = frame.Chromatic;
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[VisualFX] Post-process apply failed, switching to overlay: " + e.Message);
                // Restores the camera settings and marks the backend failed, so later EnsureReady
                // calls return false and callers fall back to the overlay.
                Teardown(true);
                _failed = true;
            }
        }

        internal static void Clear()
        {
            // Errors are ignored here: the volume remains, and the next Apply rewrites every
            // active flag.
            if (_volume == null) return;
            try
            {
                _vignette.active = false;
                _colorAdjust.active = false;
                if (_chroma != null) _chroma.active = false;
            }
            catch
            {
            }
        }

        private static bool Build(Camera cam)
        {
            // Any previous volume is destroyed and the previous camera's settings are restored
            // first.
            Teardown(true);
            // A null camera returns false without setting _failed, so a later call retries.
            if (cam == null) return false;
            try
            {
                _cam = cam;
                _camData = cam.GetComponent<UniversalAdditionalCameraData>();
                if (_camData == null)
                {
                    MelonLogger.Warning("[VisualFX] Camera has no UniversalAdditionalCameraData; using overlay fallback");
                    _failed = true;
                    return false;
                }

                _origPostEnabled = _camData.renderPostProcessing;
                // The camera only evaluates volumes with post-processing on, so it is forced on
                // and the original value is kept for Teardown.
                if (!_origPostEnabled)
                {
                    _camData.renderPostProcessing = true;
                    _restorePostFlag = true;
                }

                _origVolumeMask = _camData.volumeLayerMask.value;
                // Takes the lowest layer in the mask: a mask with only layers 5 and 7 set puts the
                // volume on layer 5.
                int layer = -1;
                for (int i = 0; i < 32; i++)
                {
                    if ((_origVolumeMask & (1 << i)) != 0) { layer = i; break; }
                }
                if (layer < 0)
                {
                    // The volume must sit on a layer the camera's volumeLayerMask
                    // includes - guarantee at least Default.
                    layer = 0;
                    _camData.volumeLayerMask = (LayerMask)1;
                    _restoreVolumeMask = true;
                }

                _volumeGO = new GameObject("GalriBex_VisualFX_Volume");
                _volumeGO.layer = layer;
                _volumeGO.hideFlags = HideFlags.DontSave;
                _volume = _volumeGO.AddComponent<Volume>();
                // A global volume at priority 10000 and full weight wins the blend over
                // lower-priority game volumes for every parameter it overrides.
                _volume.isGlobal = true;
                _volume.priority = 10000f;
                _volume.weight = 1f;

                // The profile is created from its IL2CPP type and cast to the VolumeProfile
                // wrapper.
                _profile = ScriptableObject.CreateInstance(Il2CppType.Of<VolumeProfile>()).Cast<VolumeProfile>();
                _profile.hideFlags = HideFlags.DontUnloadUnusedAsset;

                // Each parameter that Apply writes gets overrideState set explicitly, because
                // AddComponent adds components with no overrides. The components start inactive
                // until Apply.
                _vignette = AddComponent<Vignette>(_profile);
                _vignette.intensity.overrideState = true;
                _vignette.smoothness.overrideState = true;
                _vignette.smoothness.value = 1f;
                _vignette.color.overrideState = true;
                _vignette.active = false;

                _colorAdjust = AddComponent<ColorAdjustments>(_profile);
                _colorAdjust.saturation.overrideState = true;
                _colorAdjust.postExposure.overrideState = true;
                _colorAdjust.colorFilter.overrideState = true;
                _colorAdjust.active = false;

                // Chromatic aberration is optional. A failure here leaves the other two effects
                // working with _chroma null, which Apply and Clear both check.
                try
                {
                    _chroma = AddComponent<ChromaticAberration>(_profile);
                    _chroma.intensity.overrideState = true;
                    _chroma.active = false;
                }
                catch (Exception caEx)
                {
                    _chroma = null;
                    MelonLogger.Warning("[VisualFX] Chromatic aberration unavailable: " + caEx.Message);
                }

                _volume.sharedProfile = _profile;
                if (!_loggedBuild)
                {
                    _loggedBuild = true;
                    MelonLogger.Msg("[VisualFX] URP post-process volume built (camera post was " +
                        (_origPostEnabled ? "already on" : "off, now forced on") + ", " +
                        $"volume layer {layer}, " +
                        "CA " + (_chroma != null ? "ok" : "off") + ")");
                }
                return true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[VisualFX] Post-process volume build failed, using overlay fallback: " + e.Message);
                Teardown(true);
                _failed = true;
                return false;
            }
        }

        private static T AddComponent<T>(VolumeProfile profile) where T : VolumeComponent
        {
            // Passing false adds the component with no parameter overrides. A null TryCast throws,
            // so Build's catch switches to the overlay.
            T comp = profile.Add(Il2CppType.Of<T>(), false).TryCast<T>();
            if (comp == null) throw new InvalidOperationException(typeof(T).Name + " could not be added to the volume profile");
            return comp;
        }

        private static void Teardown(bool restoreCamera)
        {
            // Any exception while restoring is swallowed so the volume and profile are still
            // destroyed below.
            if (restoreCamera && _camData != null)
            {
                try
                {
                    if (_restorePostFlag) _camData.renderPostProcessing = _origPostEnabled;
                    if (_restoreVolumeMask) _camData.volumeLayerMask = (LayerMask)_origVolumeMask;
                }
                catch
                {
                }
            }
            // Cleared in every case so a later Teardown cannot restore stale saved values.
            _restorePostFlag = false;
            _restoreVolumeMask = false;

            // The profile is a separate object, not a child of the volume, so both are destroyed.
            if (_volumeGO != null) UnityEngine.Object.Destroy(_volumeGO);
            if (_profile != null) UnityEngine.Object.Destroy(_profile);
            _volumeGO = null;
            _volume = null;
            _profile = null;
            _vignette = null;
            _colorAdjust = null;
            _chroma = null;
            _cam = null;
            _camData = null;
        }
    }
}
