/*
 * Adds extra gravity to fired game projectiles and turns every Nth shot into a glowing tracer
 * whose impacts throw off embers. The settings live in static fields that are loaded from and
 * saved to MelonPreferences; Init must run before SavePrefs, because the entries are only created
 * there. The Harmony postfix on Projectile.SetBulletObject calls OnProjectileFired, which records
 * or reuses a TrackedProj and decides whether the shot is a tracer. Update runs each frame: it
 * advances the embers, bends each tracked projectile's direction and speed, sweeps tracers for
 * hits and drops finished projectiles. OnSceneReady and OnRuntimeSettingsChanged clear the
 * tracking state and the ember pool.
 */
using System.Collections.Generic;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Ballistics;

internal static class BallisticsModule
{
    /// <summary>
    /// Stored in preferences as its int value, so the order of these members decides which saved
    /// number maps to which colour.
    /// </summary>
    internal enum TracerColor
    {
        RedOrange, Green, White, Cyan, Magenta, Red
    }

    internal static bool DropEnabled = true;
    /// <summary>
    /// Scale of extra gravity applied in Update; for projectiles that already have allowBulletDrop
    /// set, one is subtracted from it first.
    /// </summary>
    internal static float DropMultiplier = 1.5f;
    internal static bool TracersEnabled = true;
    /// <summary>
    /// Every Nth counted shot becomes a tracer; values below 1 are treated as 1.
    /// </summary>
    internal static int TracerInterval = 4;
    internal static TracerColor TracerTint = TracerColor.Red;
    internal static float TracerSize = 0.03f;
    internal static float TracerWidth = 0.015f;
    internal static float TracerLength = 0.06f;
    internal static float TracerBrightness = 3.0f;
    /// <summary>
    /// Read only when a tracer shot is set up, so changing it affects later tracers, not ones
    /// already in flight.
    /// </summary>
    internal static bool TracerLightEnabled = false;
    internal static bool RicochetEnabled = true;
    internal static float EmberLifetime = 2.0f;

    /// <summary>
    /// Projectiles slower than this, in units per second, get no extra gravity.
    /// </summary>
    private const float MinDropSpeed = 15f;
    /// <summary>
    /// How far behind the previous position the impact ray starts, so a surface touching the last
    /// sample point is still hit.
    /// </summary>
    private const float ImpactProbePadding = 0.06f;

    /// <summary>
    /// Per-projectile state. LastPos and LastVel hold the previous frame's sample, which the swept
    /// impact ray and the end-of-life ember spawn both use.
    /// </summary>
    private class TrackedProj
    {
        internal Projectile Proj;
        internal TrailRenderer Trail;
        internal MeshRenderer Bulb;
        internal Light Glow;
        internal bool IsTracer;
        internal Vector3 LastPos;
        internal Vector3 LastVel;
    }

    /// <summary>
    /// Keyed by the projectile's instance ID, so a projectile object fired again reuses its entry
    /// and its tracer objects.
    /// </summary>
    private static readonly Dictionary<int, TrackedProj> _tracked = new();
    /// <summary>
    /// Removals are collected here and applied after the loop, because the dictionary cannot be
    /// changed while it is being enumerated.
    /// </summary>
    private static readonly List<int> _removeBuffer = new();
    /// <summary>
    /// Only advances for shots that reach the tracer test with tracers visible and enabled; scene
    /// changes do not reset it.
    /// </summary>
    private static int _shotCounter;
    /// <summary>
    /// One material is shared by every tracer and ember, and it is created lazily by
    /// GetTracerMaterial.
    /// </summary>
    private static Material _tracerMat;

    // ─── Preferences ───
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pDrop, _pTracers, _pTracerLight, _pRicochet;
    private static MelonPreferences_Entry<float> _pDropMult, _pSize, _pWidth, _pLength, _pBrightness, _pEmberLife;
    private static MelonPreferences_Entry<int> _pInterval, _pTint;

    /// <summary>
    /// Creates each entry with the current field value as its default, then copies the stored
    /// values back into the fields. The tint int is cast without a range check; an unknown value
    /// falls to the default arm of TintColor.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_Ballistics");
        _pDrop       = _prefs.CreateEntry("DropEnabled", DropEnabled);
        _pDropMult   = _prefs.CreateEntry("DropMultiplier", DropMultiplier);
        _pTracers    = _prefs.CreateEntry("TracersEnabled", TracersEnabled);
        _pInterval   = _prefs.CreateEntry("TracerIntervalV2", TracerInterval);
        _pTint       = _prefs.CreateEntry("TracerColorV3", (int)TracerTint);
        _pSize       = _prefs.CreateEntry("TracerSize", TracerSize);
        _pWidth      = _prefs.CreateEntry("TracerWidthV2", TracerWidth);
        _pLength     = _prefs.CreateEntry("TracerLengthV2", TracerLength);
        _pBrightness = _prefs.CreateEntry("TracerBrightness", TracerBrightness);
        _pTracerLight = _prefs.CreateEntry("TracerLightEnabled", TracerLightEnabled);
        _pRicochet   = _prefs.CreateEntry("RicochetEnabled", RicochetEnabled);
        _pEmberLife  = _prefs.CreateEntry("EmberLifetime", EmberLifetime);

        // Apply
        DropEnabled = _pDrop.Value;
        DropMultiplier = _pDropMult.Value;
        TracersEnabled = _pTracers.Value;
        TracerInterval = _pInterval.Value;
        TracerTint = (TracerColor)_pTint.Value;
        TracerSize = _pSize.Value;
        TracerWidth = _pWidth.Value;
        TracerLength = _pLength.Value;
        TracerBrightness = _pBrightness.Value;
        TracerLightEnabled = _pTracerLight.Value;
        RicochetEnabled = _pRicochet.Value;
        EmberLifetime = _pEmberLife.Value;

        MelonLogger.Msg("[Ballistics] Module initialized");
    }

    /// <summary>
    /// Writes the fields into the entries and then to disk; it relies on Init having created the
    /// entries.
    /// </summary>
    internal static void SavePrefs()
    {
        _pDrop.Value = DropEnabled;
        _pDropMult.Value = DropMultiplier;
        _pTracers.Value = TracersEnabled;
        _pInterval.Value = TracerInterval;
        _pTint.Value = (int)TracerTint;
        _pSize.Value = TracerSize;
        _pWidth.Value = TracerWidth;
        _pLength.Value = TracerLength;
        _pBrightness.Value = TracerBrightness;
        _pTracerLight.Value = TracerLightEnabled;
        _pRicochet.Value = RicochetEnabled;
        _pEmberLife.Value = EmberLifetime;
        _prefs.SaveToFile(false);
    }

    /// <summary>
    /// The ember objects persist across scene loads, so they are destroyed here along with the
    /// projectile tracking.
    /// </summary>
    internal static void OnSceneReady()
    {
        _tracked.Clear();
        TracerEmbers.Clear();
    }

    /// <summary>
    /// Acts only when the mod is off or cinematic mode is on. In cinematic mode, entries are kept
    /// so drop keeps working but tracer visuals are hidden; with the mod off, tracking is dropped
    /// entirely.
    /// </summary>
    internal static void OnRuntimeSettingsChanged()
    {
        if (GalriBexRuntime.ModEnabled && !GalriBexRuntime.CinematicMode)
        {
            return;
        }

        foreach (TrackedProj t in _tracked.Values)
        {
            DisableTracerVisual(t);
            t.IsTracer = false;
        }

        if (!GalriBexRuntime.ModEnabled)
        {
            _tracked.Clear();
        }

        TracerEmbers.Clear();
    }

    internal static void OnProjectileFired(Projectile proj)
    {
        if (!GalriBexRuntime.ModEnabled) return;
        if (proj == null) return;
        // Skips tracking when neither drop nor visible tracers could apply to this shot.
        if (!DropEnabled && (!TracersEnabled || GalriBexRuntime.CinematicMode)) return;

        int id = proj.GetInstanceID();
        if (!_tracked.TryGetValue(id, out var t))
        {
            t = new TrackedProj { Proj = proj };
            _tracked[id] = t;
        }

        // The counter increments only if the first two conditions hold. With TracerInterval 4,
        // counted shots 4, 8 and 12 are tracers.
        bool isTracer = !GalriBexRuntime.CinematicMode && TracersEnabled && (++_shotCounter) % Mathf.Max(1, TracerInterval) == 0;
        t.IsTracer = isTracer;
        // Seeding the sample at the fire point lets the first Update's swept ray cover the first
        // frame of flight.
        t.LastPos = proj.transform.position;
        t.LastVel = proj._direction * proj.currentSpeed;

        if (isTracer)
        {
            // Objects are built once per projectile but restyled on every tracer shot, so current
            // settings apply. The trail is cleared so no points from an earlier use of the same
            // object remain.
            EnsureTracer(t, proj);
            ApplyTracerStyle(t);
            if (t.Trail) { t.Trail.Clear(); t.Trail.emitting = true; }
            if (t.Bulb) t.Bulb.enabled = true;
            if (t.Glow) t.Glow.enabled = TracerLightEnabled;
        }
        else if (t.Trail || t.Bulb)
        {
            // A reused projectile that was a tracer before but is not now has its old visuals
            // switched off.
            if (t.Trail) { t.Trail.emitting = false; t.Trail.Clear(); }
            if (t.Bulb) t.Bulb.enabled = false;
            if (t.Glow) t.Glow.enabled = false;
        }
    }

    internal static void Update()
    {
        if (!GalriBexRuntime.ModEnabled) return;
        if (GalriBexRuntime.CinematicMode)
        {
            TracerEmbers.Clear();
        }
        else
        {
            TracerEmbers.Update();
        }
        // Embers are advanced above this point, so they keep moving even when no projectiles are
        // tracked.
        if (_tracked.Count == 0) return;
        float dt = GalriBexClock.Delta;
        if (dt <= 0f) return;

        bool dropOn = DropEnabled;
        Vector3 gravity = Physics.gravity;

        _removeBuffer.Clear();

        foreach (var kvp in _tracked)
        {
            var t = kvp.Value;
            // The projectile is gone or finished. A tracer gets one ember attempt from its last
            // sample; SpawnFromImpact casts its own ray forward from there, so embers appear only
            // if a surface lies ahead.
            if (!t.Proj || !t.Proj.gameObject.activeInHierarchy || t.Proj.isFinished)
            {
                DisableTracerVisual(t);
                _removeBuffer.Add(kvp.Key);

                if (!GalriBexRuntime.CinematicMode && t.IsTracer && RicochetEnabled && TracersEnabled)
                {
                    Color col = TintColor(TracerTint); col *= TracerBrightness; col.a = 1f;
                    TracerEmbers.SpawnFromImpact(t.LastPos, t.LastVel, GetTracerMaterial(), col, TracerSize * 0.7f, EmberLifetime);
                }
                continue;
            }

            float speed = t.Proj.currentSpeed;
            Vector3 pos = t.Proj.transform.position;
            Vector3 vel = t.Proj._direction * speed;

            // On a tracer hit, tracking ends, so the projectile gets no more drop or impact checks
            // even if it keeps flying.
            if (t.IsTracer && TryResolveTracerImpact(t, pos, vel))
            {
                DisableTracerVisual(t);
                _removeBuffer.Add(kvp.Key);
                continue;
            }

            // The sample is stored after the impact check, so the next sweep covers exactly this
            // frame's movement.
            t.LastPos = pos;
            t.LastVel = vel;

            if (!dropOn || speed < MinDropSpeed) continue;

            // Example: DropMultiplier 1.5 gives 0.5 extra gravity with allowBulletDrop set and 1.5
            // without it; a multiplier of 1 with allowBulletDrop set gives 0 and skips the
            // projectile.
            float mult = t.Proj.allowBulletDrop ? Mathf.Max(0f, DropMultiplier - 1f) : DropMultiplier;
            if (mult <= 0f) continue;

            // Example: speed 300 along +Z, gravity -9.81 on Y, mult 1.5 and dt 0.02 add about
            // -0.294 to Y. The speed becomes about 300.0001 and the direction tilts slightly down.
            Vector3 newVel = t.Proj._direction * speed + gravity * (mult * dt);
            float m = newVel.magnitude;
            if (m < 0.01f) continue;
            t.Proj._direction = newVel / m;
            t.Proj.currentSpeed = m;
        }

        foreach (int id in _removeBuffer) _tracked.Remove(id);
    }

    /// <summary>
    /// Casts a ray from ImpactProbePadding behind LastPos toward currentPos, with length distance +
    /// 0.12, so it reaches about 0.06 past the current position. Movement under 0.02 is ignored,
    /// and hits on the projectile's own child objects do not count. On a hit, it passes the hit
    /// point and current velocity to SpawnFromImpact, which needs its own ray to hit before it
    /// spawns anything.
    /// </summary>
    private static bool TryResolveTracerImpact(TrackedProj t, Vector3 currentPos, Vector3 currentVel)
    {
        if (!t.IsTracer || !RicochetEnabled || !TracersEnabled) return false;

        Vector3 segment = currentPos - t.LastPos;
        float distance = segment.magnitude;
        if (distance < 0.02f) return false;

        Vector3 direction = segment / distance;
        // Start behind the previous position so repeated ricochets still detect immediately.
        Vector3 start = t.LastPos - direction * ImpactProbePadding;
        if (!Physics.Raycast(start, direction, out RaycastHit hit, distance + 0.12f,
                -5, QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        if (t.Proj && hit.transform && hit.transform.IsChildOf(t.Proj.transform))
        {
            return false;
        }

        Color col = TintColor(TracerTint); col *= TracerBrightness; col.a = 1f;
        TracerEmbers.SpawnFromImpact(hit.point, currentVel, GetTracerMaterial(), col, TracerSize * 0.7f, EmberLifetime);
        return true;
    }

    /// <summary>
    /// Only switches the visuals off and keeps the objects for reuse. The trail is not cleared, so
    /// points already drawn fade out over its time.
    /// </summary>
    private static void DisableTracerVisual(TrackedProj t)
    {
        if (t.Trail)
        {
            t.Trail.emitting = false;
        }

        if (t.Bulb)
        {
            t.Bulb.enabled = false;
        }

        if (t.Glow)
        {
            t.Glow.enabled = false;
        }
    }
    /// <summary>
    /// Looks for existing children by name before creating them, so repeated calls on the same
    /// projectile build nothing twice. The sphere's collider is removed. On an exception, it logs,
    /// and any fields assigned before the failure keep their values.
    /// </summary>
    private static void EnsureTracer(TrackedProj t, Projectile proj)
    {
        if (t.Bulb && t.Bulb.gameObject) return;
        try
        {
            Transform existing = proj.transform.Find("GalriBex_Tracer");
            GameObject root = existing ? existing.gameObject : new GameObject("GalriBex_Tracer");
            if (!existing)
            {
                root.transform.SetParent(proj.transform, false);
                root.transform.localPosition = Vector3.zero;
            }

            Transform existingBulb = root.transform.Find("Bulb");
            GameObject bulb = existingBulb ? existingBulb.gameObject : GameObject.CreatePrimitive(PrimitiveType.Sphere);
            if (!existingBulb)
            {
                bulb.name = "Bulb";
                var sc = bulb.GetComponent<SphereCollider>();
                if (sc) Object.Destroy(sc);
                bulb.transform.SetParent(root.transform, false);
                bulb.transform.localPosition = Vector3.zero;
            }

            var mr = bulb.GetComponent<MeshRenderer>();
            mr.receiveShadows = false; mr.shadowCastingMode = ShadowCastingMode.Off; mr.enabled = false;
            t.Bulb = mr;

            var tr = root.GetComponent<TrailRenderer>();
            if (!tr) tr = root.AddComponent<TrailRenderer>();
            tr.autodestruct = false; tr.receiveShadows = false; tr.shadowCastingMode = ShadowCastingMode.Off;
            t.Trail = tr;

            var light = root.GetComponent<Light>();
            if (!light) light = root.AddComponent<Light>();
            light.type = LightType.Point; light.range = 4f; light.intensity = 2.5f;
            light.shadows = LightShadows.None; light.enabled = false;
            t.Glow = light;
        }
        catch (System.Exception ex)
        {
            MelonLogger.Warning("[Ballistics] Tracer setup failed: " + ex.Message);
        }
    }

    /// <summary>
    /// The material is shared, so setting its colour here recolours every tracer and ember at once.
    /// Brightness scales RGB above 1, and the trail fades from that colour to transparent over
    /// TracerLength seconds. The light gets the unscaled tint.
    /// </summary>
    private static void ApplyTracerStyle(TrackedProj t)
    {
        Color col = TintColor(TracerTint);
        Color bright = col * TracerBrightness; bright.a = 1f;
        Material m = GetTracerMaterial();

        if (m != null)
        {
            if (m.HasProperty("_TintColor")) m.SetColor("_TintColor", bright);
            if (m.HasProperty("_BaseColor")) m.SetColor("_BaseColor", bright);
            if (m.HasProperty("_Color")) m.SetColor("_Color", bright);
        }

        if (t.Bulb) { t.Bulb.sharedMaterial = m; t.Bulb.transform.localScale = Vector3.one * TracerSize; }
        if (t.Trail)
        {
            t.Trail.sharedMaterial = m;
            t.Trail.time = TracerLength;
            t.Trail.startWidth = TracerWidth; t.Trail.endWidth = 0f;
            t.Trail.minVertexDistance = 0.1f; t.Trail.numCapVertices = 2;
            t.Trail.startColor = bright;
            Color te = col; te.a = 0f; t.Trail.endColor = te;
        }
        if (t.Glow) t.Glow.color = col;
    }

    private static Material GetTracerMaterial()
    {
        if (_tracerMat != null) return _tracerMat;
        // The first of these shaders that is found is used.
        Shader sh = Shader.Find("Legacy Shaders/Particles/Additive")
                    ?? Shader.Find("Universal Render Pipeline/Particles/Unlit")
                    ?? Shader.Find("Universal Render Pipeline/Unlit")
                    ?? Shader.Find("Sprites/Default");
        _tracerMat = new Material(sh);
        // Keeps the shared material from being removed by unused-asset unloading while no tracer
        // references it.
        _tracerMat.hideFlags = HideFlags.DontUnloadUnusedAsset;
        return _tracerMat;
    }

    /// <summary>
    /// RedOrange and any value not listed fall to the default arm.
    /// </summary>
    private static Color TintColor(TracerColor tint) => tint switch
    {
        TracerColor.Green   => new Color(0.35f, 1.0f, 0.30f),
        TracerColor.White   => new Color(1.0f, 0.97f, 0.85f),
        TracerColor.Cyan    => new Color(0.30f, 0.90f, 1.0f),
        TracerColor.Magenta => new Color(1.0f, 0.30f, 0.90f),
        TracerColor.Red     => new Color(1.0f, 0.08f, 0.03f),
        _ => new Color(1.0f, 0.45f, 0.15f),
    };
}

[HarmonyPatch(typeof(Projectile), nameof(Projectile.SetBulletObject))]
internal static class BallisticsProjectilePatch
{
    /// <summary>
    /// Runs after SetBulletObject. Each call has its own try block, so a failure in the developer
    /// module does not skip the ballistics one and no exception reaches the game's code.
    /// </summary>
    public static void Postfix(Projectile __instance)
    {
        if (!GalriBexRuntime.ModEnabled) return;
        try { DalvoRo.Modules.Developer.DeveloperSimulationModule.OnProjectileFired(__instance); } catch { }
        try { BallisticsModule.OnProjectileFired(__instance); } catch { }
    }
}
