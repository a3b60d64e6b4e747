/*
 * Draws hit feedback as a dark red vignette and a short flash on two quads held in front of the
 * main camera, and shakes the camera's parent transform. Pulse only sets timers and strengths.
 * Update runs each frame: it rebuilds the overlay when the camera changes and fades both material
 * alphas. LateUpdate applies the shake. It always subtracts the previous offset before adding a
 * new one, so offsets never build up in the rig's position. All state is static, and
 * ClearAllEffects zeroes it and undoes any shake still applied.
 */
using MelonLoader;
using UnityEngine;
using Il2CppInterop.Runtime;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.BulletFX;

internal static class ScreenFX
{
    /// <summary>
    /// Parent of both quads. Build destroys and recreates it.
    /// </summary>
    private static GameObject? _root;
    private static Material? _vignetteMat;
    private static Material? _flashMat;
    /// <summary>
    /// The camera the overlay was built on. A different MainCamera triggers a rebuild.
    /// </summary>
    private static Camera? _attachedCam;
    private static bool _needsRebuild = true;

    /// <summary>
    /// Clamped to 0..1; scales the alpha of both the flash and the vignette.
    /// </summary>
    private static float _pulseStrength;
    private static float _pulseTimer;
    private static float _flashTimer;
    private const float FlashDuration = 0.09f;

    /// <summary>
    /// _shakeTarget and _appliedShake record the exact offset added in the last LateUpdate so it
    /// can be removed exactly.
    /// </summary>
    private static Transform? _shakeTarget;
    private static float _shakeTimer;
    private static float _shakeStrength;
    private static Vector3 _appliedShake = Vector3.zero;
    /// <summary>
    /// Starts far in the past so the first shake is never rate-limited.
    /// </summary>
    private static float _lastShakeTime = -999f;

    internal static void RequestRebuild() => _needsRebuild = true;

    internal static void Pulse(float strength)
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode) return;
        // A stronger pulse replaces the current one. A weaker pulse only takes over once the old
        // one has expired, so it never lowers the strength or restarts the fade of an active
        // pulse.
        if (strength > _pulseStrength || _pulseTimer <= 0f)
        {
            _pulseStrength = Mathf.Clamp01(strength);
            _pulseTimer = BulletFXModule.EffectDuration;
        }
        // The raw, unclamped strength decides the flash. Each qualifying pulse restarts the full
        // 0.09 s flash.
        if (strength >= 0.5f) _flashTimer = FlashDuration;

        // Rate-limit screen shake during continuous bursts.
        if (BulletFXModule.ShakeEnabled && GalriBexClock.Now - _lastShakeTime >= BulletFXModule.ShakeCooldown)
        {
            _lastShakeTime = GalriBexClock.Now;
            // 0.25 s matches the divisor used for decay in LateUpdate.
            _shakeTimer = 0.25f;
            _shakeStrength = strength;
        }
    }

    internal static void Update()
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            ClearAllEffects();
            return;
        }
        var cam = GalriBexPlayer.MainCamera;
        if (cam == null) return;
        // A destroyed root compares equal to null in Unity, so losing the overlay also triggers a
        // rebuild.
        if (_needsRebuild || _root == null || _attachedCam != cam)
        {
            Build(cam);
            _needsRebuild = false;
        }

        if (_flashTimer > 0f)
        {
            _flashTimer -= GalriBexClock.Delta;
            // k falls linearly from 1 to 0. At strength 1, halfway through gives alpha 0.35 × 0.5
            // = 0.175.
            float k = Mathf.Clamp01(_flashTimer / FlashDuration);
            if (_flashMat != null)
                _flashMat.color = new Color(0.02f, 0f, 0f, 0.35f * k * _pulseStrength);
        }
        else if (_flashMat != null && _flashMat.color.a > 0f)
        {
            _flashMat.color = new Color(0.02f, 0f, 0f, 0f);
        }

        if (_pulseTimer > 0f)
        {
            _pulseTimer -= GalriBexClock.Delta;
            // t is the fraction of the fade left. Squaring makes the fade drop fast at first and
            // tail off slowly: t = 0.5 gives 0.25. The Max prevents division by zero when
            // EffectDuration is 0.
            float t = Mathf.Clamp01(_pulseTimer / Mathf.Max(BulletFXModule.EffectDuration, 0.01f));
            t = t * t;
            float vIntensity = BulletFXModule.VignetteEnabled
                ? BulletFXModule.VignetteIntensity * _pulseStrength * t
                : 0f;
            if (_vignetteMat != null)
                _vignetteMat.color = new Color(0.05f, 0f, 0f, vIntensity);
        }
        else if (_vignetteMat != null && _vignetteMat.color.a > 0f)
        {
            _vignetteMat.color = new Color(0.05f, 0f, 0f, 0f);
        }
    }

    internal static void LateUpdate()
    {
        // The undo runs even when the mod is disabled, so the rig always returns to its own
        // position.
        if (_shakeTarget != null && _appliedShake != Vector3.zero)
        {
            _shakeTarget.localPosition -= _appliedShake;
            _appliedShake = Vector3.zero;
            _shakeTarget = null;
        }

        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode) return;
        if (_shakeTimer <= 0f || !BulletFXModule.ShakeEnabled) return;
        _shakeTimer -= GalriBexClock.Delta;
        if (_shakeTimer <= 0f)
        {
            _shakeStrength = 0f;
            return;
        }

        var cam = _attachedCam;
        if (cam == null) return;
        var rigRoot = cam.transform.parent;
        if (rigRoot == null) return;

        // decay falls linearly from 1 to 0 over the 0.25 s shake.
        float decay = _shakeTimer / 0.25f;
        _shakeTarget = rigRoot;
        // A random point inside the unit sphere, scaled by amplitude × strength × decay. A new
        // point each frame gives the jitter.
        _appliedShake = UnityEngine.Random.insideUnitSphere *
                        (BulletFXModule.ShakeAmplitude * _shakeStrength * decay);
        _shakeTarget.localPosition += _appliedShake;
    }

    internal static void MedicalHit(float strength) { }

    internal static void SetMedicalFeedback(
        float bloodLoss01,
        float bleedRate,
        bool critical,
        bool incapacitated,
        bool dead,
        bool respawning)
    {
    }

    internal static void ClearMedicalFeedback()
    {
    }

    internal static void ClearAllEffects()
    {
        if (_shakeTarget != null && _appliedShake != UnityEngine.Vector3.zero)
            _shakeTarget.localPosition -= _appliedShake;
        _shakeTarget = null;
        _appliedShake = UnityEngine.Vector3.zero;
        _pulseStrength = 0f;
        _pulseTimer = 0f;
        _flashTimer = 0f;
        _shakeTimer = 0f;
        _shakeStrength = 0f;
        if (_vignetteMat != null) _vignetteMat.color = new Color(0.05f, 0f, 0f, 0f);
        if (_flashMat != null) _flashMat.color = new Color(0.02f, 0f, 0f, 0f);
    }

    private static void Build(Camera cam)
    {
        // Destroying the old root also destroys its quads. The shake record is cleared because the
        // old rig's offset is not carried over.
        if (_root != null) Object.Destroy(_root);
        _attachedCam = cam;
        _shakeTarget = null;
        _appliedShake = UnityEngine.Vector3.zero;

        _root = new GameObject("GalriBex_SoundEnhancer_Overlay");
        // Parenting to the camera makes the quads follow the view with no per-frame positioning.
        _root.transform.SetParent(cam.transform, false);
        _root.transform.localPosition = Vector3.zero;
        _root.transform.localRotation = Quaternion.identity;

        var shader = Shader.Find("Sprites/Default");
        // If the shader is missing, the root stays empty and _needsRebuild is still cleared. There
        // is no retry until RequestRebuild or a camera change.
        if (shader == null)
        {
            MelonLogger.Warning("[SoundEnhancer] Sprites/Default shader not found, overlay disabled");
            return;
        }

        _vignetteMat = new Material(shader);
        _vignetteMat.mainTexture = CreateVignetteTexture(256);
        _vignetteMat.color = new Color(0.05f, 0f, 0f, 0f);
        // Render queues above 4000 draw after ordinary geometry. The flash, at 4502, draws over
        // the vignette.
        _vignetteMat.renderQueue = 4500;
        // Sits 0.40 ahead of the camera and 1.6 wide. The flash is slightly nearer and larger.
        CreateQuad("Vignette", 0.40f, 1.6f, _vignetteMat);

        _flashMat = new Material(shader);
        _flashMat.mainTexture = Texture2D.whiteTexture;
        _flashMat.color = new Color(0.02f, 0f, 0f, 0f);
        _flashMat.renderQueue = 4502;
        CreateQuad("Flash", 0.38f, 1.7f, _flashMat);

        MelonLogger.Msg("[SoundEnhancer] Screen FX built");
    }

    private static void CreateQuad(string name, float distance, float size, Material mat)
    {
        var go = new GameObject(name);
        go.transform.SetParent(_root!.transform, false);
        go.transform.localPosition = new Vector3(0f, 0f, distance);
        go.transform.localRotation = Quaternion.identity;
        go.transform.localScale = Vector3.one;

        var mesh = new Mesh();
        float h = size / 2f;
        mesh.vertices = new[]
        {
            new Vector3(-h, -h, 0f), new Vector3(h, -h, 0f), new Vector3(-h, h, 0f), new Vector3(h, h, 0f)
        };
        mesh.uv = new[] { new Vector2(0f, 0f), new Vector2(1f, 0f), new Vector2(0f, 1f), new Vector2(1f, 1f) };
        // Both triangles wind clockwise as seen from the camera looking down +z, which Unity
        // renders as front-facing.
        mesh.triangles = new[] { 0, 2, 1, 2, 3, 1 };
        mesh.RecalculateNormals();

        go.AddComponent<MeshFilter>().mesh = mesh;
        var mr = go.AddComponent<MeshRenderer>();
        mr.material = mat;
        mr.shadowCastingMode = UnityEngine.Rendering.ShadowCastingMode.Off;
        mr.receiveShadows = false;
    }

    private static Texture2D CreateVignetteTexture(int size)
    {
        // Alpha rises from a clear centre to opaque edges. Pixel distance from the centre is
        // divided by 1.05 × half the size. Alpha is 0 below 0.2, 1 above 0.85, and smoothstepped
        // between. Example with size 256: radius is 134.4. A pixel 67 to the right of centre gives
        // d ≈ 0.5, so (0.5 − 0.2) / 0.65 ≈ 0.46 and alpha ≈ 0.44. The corners come out fully
        // opaque.
        var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
        // Keeps Resources.UnloadUnusedAssets from freeing the texture while it is held only by
        // script.
        tex.hideFlags = HideFlags.DontUnloadUnusedAsset;
        float center = size / 2f;
        float radius = center * 1.05f;
        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = x - center;
                float dy = y - center;
                float d = Mathf.Sqrt(dx * dx + dy * dy) / radius;
                float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((d - 0.2f) / 0.65f));
                tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
            }
        }
        tex.Apply();
        return tex;
    }
}
