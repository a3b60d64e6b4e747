/*
 * Turns gameplay events (footsteps, ATV wheel contact, piercing impacts, explosions and bullet
 * flights) into calls on a terrain VFX driver, gated by saved preferences, map binding and access
 * state. Init creates the preferences and installs the driver's collider, surface and bush
 * callbacks. Level load, scene change and round reset rebind the driver and clear all per-contact
 * throttling state. Update applies preference changes, retries map binding, refreshes the listener
 * head and ages out bullet flights. Combat events pass an event tracker first, and then a capture
 * host publishes them to the network while other clients drive the local effects directly.
 */
using BoneLib;
using HarmonyLib;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppInterop.Runtime.Runtime;
using Il2CppSLZ.Data;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Forklift;
using MelonLoader;
using GalriBex.Milsim;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using System;
using System.Collections.Generic;
using System.Reflection;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

static class WarTerrainVfx
{
    static MelonPreferences_Category _prefs;
    static MelonPreferences_Entry<bool> _master;
    static MelonPreferences_Entry<int> _features;
    static MelonPreferences_Entry<int> _quality;
    static MelonPreferences_Entry<float> _intensity;
    /// <summary>
    /// _appliedActive holds the on/off state last passed to Configure, so Update calls Apply only
    /// when that state flips.
    /// </summary>
    static bool _loaded, _appliedActive;
    static int _retries;
    /// <summary>
    /// _rebindAt at positive infinity means no rebind is pending; _nextBody throttles LocalBody to
    /// one call per 0.12 seconds.
    /// </summary>
    static float _retryAt, _nextBody, _rebindAt = float.PositiveInfinity;
    /// <summary>
    /// Both maps go from a Unity instance id to the unscaled time of its last dust effect, for
    /// per-foot and per-vehicle throttling.
    /// </summary>
    static readonly Dictionary<int, float> Wheels = new(), Feet = new();
    static readonly WarVfxEventTracker Events = new();
    static readonly Dictionary<int, ShotFlight> ShotFlights = new();
    /// <summary>
    /// Keys of finished flights are gathered here and removed after the loop, because ShotFlights
    /// cannot change while it is being enumerated.
    /// </summary>
    static readonly List<int> FinishedShots = new();
    /// <summary>
    /// One live bullet: Start is the muzzle position, Last the latest known position, Mask the
    /// projectile's collision layers, and Owner and Gun are skipped by the miss raycast.
    /// </summary>
    sealed class ShotFlight
    {
        internal Projectile Projectile;
        internal Vector3 Start;
        internal Vector3 Last;
        internal Transform Owner;
        internal Transform Gun;
        internal int Mask;
        internal float Deadline;
    }

    /// <summary>
    /// PrepareHead is last in the chain, so reading Active only refreshes the listener when every
    /// other condition holds, and then at most once per frame.
    /// </summary>
    internal static bool Active => _loaded && WarVfxDriver.BoundMaps > 0 && Master &&
      GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked && PrepareHead();
    internal static bool NetworkContentAvailable => _loaded && WarVfxDriver.BoundMaps > 0;
    /// <summary>
    /// Local combat hooks act when the session is not shared or this client is the capture host;
    /// the host handles events even with its own effects off so it can still publish them.
    /// </summary>
    static bool NativeCombat => _loaded && WarVfxDriver.BoundMaps > 0 && GalriBexRuntime.ModEnabled &&
        !AccessControlModule.LocalBlocked && (!WarVfxNetwork.Shared || WarVfxNetwork.CaptureHost) &&
        (WarVfxNetwork.CaptureHost || Active);

    internal static void SharedEpochChanged()
    {
        _headFrame = -1;
        ClearContacts();
        WarVfxDriver.ResetTransientEvents();
    }

    /// <summary>
    /// Byte 255 is the wire value for no surface and becomes -1. Any kind other than Explosion or
    /// Impact is a shot, where the normal carries the direction and Strength carries the path
    /// length that EmitShot published.
    /// </summary>
    internal static void DeliverShared(WarVfxSharedEvent e)
    {
        if (!Active) return;
        var p = new Vector3(e.X, e.Y, e.Z);
        var n = new Vector3(e.NX, e.NY, e.NZ);
        var surface = (WarVfxDriver.Surface)(e.Surface == 255 ? -1 : e.Surface);
        var id = e.RenderId;
        if (e.Kind == WarVfxEventKind.Explosion) WarVfxDriver.NotifyExplosion(p, e.Strength, id, surface);
        else if (e.Kind == WarVfxEventKind.Impact) WarVfxDriver.NotifyImpact(p, n, e.Strength, surface, id);
        else if (Has(WarVfxDriver.Feature.BushHits)) WarVfxDriver.NotifyShot(p, n, e.Strength, id);
    }

    static int _headFrame = -1;
    /// <summary>
    /// Returns false and invalidates the listener when the local rig or head is missing, so Active
    /// reads as false until a head exists again.
    /// </summary>
    static bool PrepareHead()
    {
        if (_headFrame == Time.frameCount) return true;
        var rig = Player.RigManager;
        if (!rig || !rig.physicsRig || !((Rig)rig.physicsRig).m_head) { _headFrame = -1; WarVfxDriver.InvalidateListener(); return false; }
        _headFrame = Time.frameCount;
        WarVfxDriver.OnUpdate(((Rig)rig.physicsRig).m_head.position);
        return true;
    }

    /// <summary>
    /// Each setter calls Save, which runs Apply first, so the driver picks up a change before it is
    /// written to disk.
    /// </summary>
    internal static bool Master { get => _master.Value; set { _master.Value = value; Save(); } }
    /// <summary>
    /// Out-of-range stored values are clamped, for example 5 reads as 2.
    /// </summary>
    internal static WarVfxDriver.Quality Quality { get => (WarVfxDriver.Quality)Math.Clamp(_quality.Value, 0, 2);
        set { _quality.Value = (int)value; Save(); } }
    /// <summary>
    /// NaN or infinite values read as 1, and finite ones are clamped, for example 3.5 reads as 2.
    /// </summary>
    internal static float Intensity { get => float.IsFinite(_intensity.Value) ? Math.Clamp(_intensity.Value, 0f, 2f) : 1f;
        set { _intensity.Value = value; Save(); } }
    internal static bool Has(WarVfxDriver.Feature bit) => (_features.Value & (int)bit) != 0;
    /// <summary>
    /// For example, with features 0xff, clearing bit 0x02 leaves 0xfd.
    /// </summary>
    internal static void Set(WarVfxDriver.Feature bit, bool enabled)
    { _features.Value = enabled ? _features.Value | (int)bit : _features.Value & ~(int)bit; Save(); }

    static void Save() { Apply(); _prefs.SaveToFile(false); }
    static void Apply()
    {
        // When inactive, a feature mask of 0 goes to Configure, which turns every feature off
        // while quality and intensity are kept.
        _appliedActive = GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked && Master;
        WarVfxDriver.Configure((WarVfxDriver.Feature)(_appliedActive ? _features.Value : 0), Quality, Intensity);
    }

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_WarTerrainVfx");
        _master = _prefs.CreateEntry("Enabled", true);
        _features = _prefs.CreateEntry("Features", 0xff);
        var version = _prefs.CreateEntry("FeatureVersion", 0);
        // One-time migration: a stored mask of 0x7f is raised to 0xff, and the version is then set
        // to 1.
        if (version.Value < 1) { if (_features.Value == 0x7f) _features.Value = 0xff; version.Value = 1; }
        _quality = _prefs.CreateEntry("Quality", Application.platform == RuntimePlatform.Android ? 0 : 1);
        _intensity = _prefs.CreateEntry("Intensity", 1f);
        // Once the version is 1, this saves on every Init, not only after the migration.
        if (version.Value == 1) _prefs.SaveToFile(false);
        // Every layer is raycast, and EnvironmentCollider then drops triggers, rigidbodies, rigs
        // and guns.
        WarVfxDriver.WorldMask = ~0;
        WarVfxDriver.WorldColliderFilter = EnvironmentCollider;
        WarVfxDriver.SurfaceResolver = c => Surface(c);
        WarVfxDriver.BushShaken = (p, r, strength, dir) =>
            GrassDisturbance.Push(p, r, strength, 0, dir);
        Hooking.OnLevelLoading += OnLevelLoading;
        Apply();
    }
    /// <summary>
    /// Drops the binding as soon as a new level begins loading; OnLevelLoaded sets _loaded back to
    /// true.
    /// </summary>
    static void OnLevelLoading(LevelInfo _)
    {
        _loaded = false;
        _headFrame = -1;
        _rebindAt = float.PositiveInfinity;
        WarVfxDriver.OnLevelUnloaded();
        ClearContacts();
    }

    internal static void Shutdown()
    {
        Hooking.OnLevelLoading -= OnLevelLoading;
        _loaded = false;
        WarVfxDriver.OnLevelUnloaded();
        WarVfxDriver.WorldColliderFilter = null;
        WarVfxDriver.SurfaceResolver = null;
        WarVfxDriver.BushShaken = null;
        ClearContacts();
    }

    /// <summary>
    /// Binds the driver and then schedules three more binding scans: the first after 1 second, the
    /// rest 3 seconds apart.
    /// </summary>
    internal static void OnLevelLoaded()
    {
        _loaded = true;
        _headFrame = -1;
        ClearContacts();
        WarVfxDriver.OnLevelLoaded();
        Apply();
        _retries = 3; _retryAt = Time.unscaledTime + 1f;
        MelonLogger.Msg($"[WarTerrainVfx] Bound maps: {WarVfxDriver.BoundMaps} (zero is valid on older maps)");
    }
    /// <summary>
    /// Unbinds now and asks Update to rebind 0.25 seconds later, but only while a level is loaded.
    /// </summary>
    internal static void SceneChanged()
    {
        _headFrame = -1;
        WarVfxDriver.OnLevelUnloaded();
        ClearContacts();
        if (_loaded) _rebindAt = Time.unscaledTime + 0.25f;
    }
    internal static void ResetRound()
    {
        // The network reset runs outside the try, so a failure there is not caught by the local
        // catch.
        WarVfxNetwork.Reset("round");
        try {
            _headFrame = -1;
            ClearContacts();
            WarVfxDriver.OnLevelUnloaded();
            if (_loaded) { WarVfxDriver.OnLevelLoaded(); Apply(); }
        } catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    static void ClearContacts() { Events.Reset(); Feet.Clear(); Wheels.Clear(); ShotFlights.Clear(); }

    internal static void Update()
    {
        bool active = GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked && Master;
        if (active != _appliedActive) Apply();
        if (!_loaded) return;
        float now = Time.unscaledTime;
        // A pending rebind from SceneChanged runs the full OnLevelLoaded, which also resets the
        // retry scans.
        if (now >= _rebindAt) { _rebindAt = float.PositiveInfinity; OnLevelLoaded(); }
        if (_retries > 0 && now >= _retryAt)
        {
            _retries--; _retryAt = now + 3f;
            int before = WarVfxDriver.BoundMaps;
            // Scans every Transform for objects named NML_VfxSystem, and re-applies settings only
            // if the bound map count changed.
            foreach (var transform in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (transform.name == "NML_VfxSystem") WarVfxDriver.Bind(transform.gameObject);
            if (WarVfxDriver.BoundMaps != before) Apply();
        }
        if (active) PrepareHead();
        if (active && now >= _nextBody) { _nextBody = now + 0.12f; LocalBody(); }
        // Runs even when inactive, because UpdateShotFlights clears the flights itself when shots
        // are not being handled.
        UpdateShotFlights();
    }

    static bool EnvironmentCollider(Collider c) => c && !c.isTrigger && !c.attachedRigidbody &&
        !c.GetComponentInParent<RigManager>() && !c.GetComponentInParent<Gun>();

    internal static void Explosion(Vector3 p, string identity, GalriBexWeaponType type, Transform root, ulong eventId = 0)
    {
        try { ExplosionCore(p, identity, type, root, eventId); }
        catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    static void ExplosionCore(Vector3 p, string identity, GalriBexWeaponType type, Transform root, ulong eventId)
    {
        if (!NativeCombat) return;
        // Instance id 0 is used when no root transform is given.
        int instance = root ? root.GetInstanceID() : 0;
        float now = Time.unscaledTime;
        if (!Events.Explosion(instance, now, p.x, p.y, p.z, out var id, eventId)) return;
        float strength = ClothStrengthTable.Resolve(true, identity, type.ToString(), "", false);
        // The host publishes with surface 255 and the caller's eventId instead of notifying the
        // driver directly.
        if (WarVfxNetwork.CaptureHost) WarVfxNetwork.Publish(WarVfxEventKind.Explosion, p, Vector3.zero, strength, 255, eventId);
        else WarVfxDriver.NotifyExplosion(p, strength, id);
        PerformanceDiagnostics.Increment("war_vfx.explosion_notifications");
    }
    internal static void Impact(Il2CppSLZ.Marrow.Combat.Attack attack, ImpactProperties material = null)
    {
        try { ImpactCore(attack, material); }
        catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    static void ImpactCore(Il2CppSLZ.Marrow.Combat.Attack attack, ImpactProperties material)
    {
        // Only piercing attacks count; any hit whose collider belongs to a rig is dropped below.
        if (!NativeCombat || attack is null || attack.attackType != AttackType.Piercing) return;
        Vector3 point = attack.origin;
        var collider = attack.collider;
        if (!collider && !material) return;
        if (collider && collider.GetComponentInParent<RigManager>()) return;
        if (!material && collider) material = collider.GetComponentInParent<ImpactProperties>();
        var surface = Surface(collider, material);
        // Dynamic bodies and gun parts whose surface resolves to Auto produce no impact effect.
        if (surface == WarVfxDriver.Surface.Auto && collider &&
            (collider.attachedRigidbody || collider.GetComponentInParent<Gun>())) return;
        // The tracker is keyed by the attack's native pointer and the frame number, and it returns
        // the render id.
        if (!Events.Impact(((Il2CppObjectBase)attack).Pointer, Time.frameCount, point.x, point.y, point.z, out var id)) return;
        // The normal is normalized for the network but passed raw to the local driver.
        if (WarVfxNetwork.CaptureHost) WarVfxNetwork.Publish(WarVfxEventKind.Impact, point, attack.normal.normalized, 1f,
            (byte)surface, 0);
        else WarVfxDriver.NotifyImpact(point, attack.normal, 1f, surface, id);
        PerformanceDiagnostics.Increment("war_vfx.impact_notifications");
    }
    /// <summary>
    /// Builds a lookup name from the surface data name plus its physic material name, or else from
    /// the collider's shared material, or else an empty string, and resolves it through the surface
    /// policy.
    /// </summary>
    static WarVfxDriver.Surface Surface(Collider collider, ImpactProperties properties = null)
    {
        if (!properties && collider) properties = collider.GetComponentInParent<ImpactProperties>();
        var data = properties ? (properties.surfaceData ? properties.surfaceData : properties._cachedSurfaceData) : null;
        string name = data ? data.name + " " + (data.physicMaterial ? data.physicMaterial.name : "")
            : collider && collider.sharedMaterial ? collider.sharedMaterial.name : "";
        return WarVfxSurfacePolicy.Resolve(name);
    }

    static void LocalBody()
    {
        try {
            if (!Active || !Has(WarVfxDriver.Feature.BushHits)) return;
            var rig = Player.RigManager;
            var body = rig ? rig.physicsRig : null;
            if (!body || !body.m_pelvis) return;
            WarVfxDriver.NotifyBodyMove(body.m_pelvis.position, body.wholeBodyVelocity, 0.35f);
        } catch (Exception e) { WarVfxHookLog.Warn(e); }
    }

    /// <summary>
    /// Body-move pushes are sent for whichever rig owns the footstep sound, not only the local
    /// player.
    /// </summary>
    internal static void Footstep(FootstepSFX sfx)
    {
        if (!Active || !sfx) return;
        var rig = sfx.GetComponentInParent<RigManager>();
        var body = rig ? rig.physicsRig : null;
        if (!body) return;
        if (Has(WarVfxDriver.Feature.BushHits) && body.m_pelvis)
            WarVfxDriver.NotifyBodyMove(body.m_pelvis.position, body.wholeBodyVelocity, 0.35f);
        // No dust plays when foot support is 0.1 or less or the body left the ground this frame.
        if (!Has(WarVfxDriver.Feature.MovementDust) || body.footSupported <= .1f || body.ungroundedThisFrame) return;
        int key = sfx.GetInstanceID();
        float now = Time.unscaledTime;
        // Limits each footstep source to one dust event per 0.18 seconds; the map is emptied once
        // it holds 512 entries.
        if (Feet.TryGetValue(key, out float last) && now - last < .18f) return;
        if (Feet.Count >= 512) Feet.Clear();
        Feet[key] = now;
        var lf = body.m_footLf;
        var rt = body.m_footRt;
        if (!lf || !rt) return;
        // Each foot casts 0.5 m downward from 0.1 m above it, so ground up to 0.4 m below the foot
        // counts.
        bool hitLf = WarVfxDriver.RaycastWorld(lf.position + Vector3.up * .1f, Vector3.down, out var a, .5f);
        bool hitRt = WarVfxDriver.RaycastWorld(rt.position + Vector3.up * .1f, Vector3.down, out var b, .5f);
        if (!hitLf && !hitRt) return;
        // The nearer hit wins, for example left at 0.12 and right at 0.30 picks left; a single hit
        // is used as it is.
        var hit = hitLf && (!hitRt || a.distance < b.distance) ? a : b;
        WarVfxDriver.NotifyMovement(hit.point, body.wholeBodyVelocity, 1f, Surface(hit.collider));
        PerformanceDiagnostics.Increment("war_vfx.foot_contacts");
    }

    internal static void Vehicle(Atv atv)
    {
        if (!Active || !Has(WarVfxDriver.Feature.MovementDust) || !atv || !atv.mainBody) return;
        var rig = Player.RigManager;
        // Only ATVs within 45 m of the local head are handled, compared as squared distances
        // (2025).
        if (!rig || !rig.physicsRig || !((Rig)rig.physicsRig).m_head || (atv.transform.position - ((Rig)rig.physicsRig).m_head.position).sqrMagnitude > 45f * 45f) return;
        int key = atv.GetInstanceID();
        float now = Time.unscaledTime;
        if (Wheels.TryGetValue(key, out float last) && now - last < .2f) return;
        if (Wheels.Count >= 256) Wheels.Clear();
        Wheels[key] = now;
        // The first grounded sensor in the order front-left, front-right, back-left, back-right is
        // used.
        var hit = Grounded(atv.frontLfStaySensor) ?? Grounded(atv.frontRtStaySensor) ??
            Grounded(atv.backLfStaySensor) ?? Grounded(atv.backRtStaySensor);
        if (hit is null) return;
        // Strength scales with mass: 500 gives 2, and 100 or 1000 are clamped to 1 and 3.
        WarVfxDriver.NotifyMovement(hit.pressurePoint, atv.mainBody.velocity,
            Mathf.Clamp(atv.mainBody.mass / 250f, 1f, 3f), Surface(hit._groundedCollider));
        PerformanceDiagnostics.Increment("war_vfx.vehicle_contacts");
    }
    static CollisionStaySensor Grounded(CollisionStaySensor s) =>
        s && s.isGrounded && s._groundedCollider && EnvironmentCollider(s._groundedCollider) ? s : null;

    /// <summary>
    /// A flight is recorded at fire time and closed by ProjectileResolved, ProjectileAdvanced or
    /// the timeout in UpdateShotFlights.
    /// </summary>
    internal static void ProjectileFired(Projectile projectile, Transform muzzle)
    {
        try {
            if (!NativeCombat || (!Has(WarVfxDriver.Feature.BushHits) && !WarVfxNetwork.CaptureHost) || !projectile || !muzzle || projectile.ammoAttribute != AttackType.Piercing) return;
            int key = projectile.GetInstanceID();
            // An existing entry for the same instance id is removed before the 512 cap is checked,
            // so a reused projectile is not blocked by its own old flight.
            ShotFlights.Remove(key);
            if (ShotFlights.Count >= 512) return;
            var gun = muzzle.GetComponentInParent<Gun>();
            ShotFlights[key] = new ShotFlight { Projectile = projectile, Start = muzzle.position, Last = muzzle.position,
                Deadline = Time.unscaledTime + 10f, Mask = projectile.collisionLayers.value,
                Owner = projectile._proxy != null && projectile._proxy.root ? projectile._proxy.root.transform : null,
                Gun = gun ? gun.transform : null };
        } catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    /// <summary>
    /// A resolved projectile emits a hit shot ending at the attack origin, with an id derived from
    /// the same pointer, frame and point inputs that ImpactCore gives the tracker.
    /// </summary>
    internal static void ProjectileResolved(Projectile projectile)
    {
        try {
            if (!projectile || !ShotFlights.Remove(projectile.GetInstanceID(), out var flight)) return;
            var attack = projectile._attack;
            if (attack is null || attack.attackType != AttackType.Piercing) return;
            var p = attack.origin;
            ulong id = Events.ImpactId(((Il2CppObjectBase)attack).Pointer, Time.frameCount, p.x, p.y, p.z);
            EmitShot(flight, p, id, false);
        } catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    internal static void ProjectileAdvanced(Projectile projectile)
    {
        try {
            if (!projectile || !ShotFlights.TryGetValue(projectile.GetInstanceID(), out var flight)) return;
            flight.Last = projectile.transform.position;
            // While the projectile is still flying and active, only its last position is updated.
            if (!projectile.isFinished && projectile.gameObject.activeInHierarchy) return;
            ShotFlights.Remove(projectile.GetInstanceID());
            EmitShot(flight, flight.Last, 0, true);
        } catch (Exception e) { WarVfxHookLog.Warn(e); }
    }
    /// <summary>
    /// Flights whose projectile is gone, inactive, finished, or more than 10 seconds old are
    /// emitted as misses from their last position.
    /// </summary>
    static void UpdateShotFlights()
    {
        if (!NativeCombat || (!Has(WarVfxDriver.Feature.BushHits) && !WarVfxNetwork.CaptureHost)) { ShotFlights.Clear(); return; }
        FinishedShots.Clear();
        foreach (var pair in ShotFlights)
        {
            var flight = pair.Value;
            if (flight.Projectile && flight.Projectile.gameObject.activeInHierarchy && !flight.Projectile.isFinished &&
                Time.unscaledTime < flight.Deadline) continue;
            try { EmitShot(flight, flight.Last, 0, true); } catch (Exception e) { WarVfxHookLog.Warn(e); }
            FinishedShots.Add(pair.Key);
        }
        foreach (int key in FinishedShots) ShotFlights.Remove(key);
    }

    static void EmitShot(ShotFlight flight, Vector3 end, ulong id, bool missed)
    {
        if (!NativeCombat || (!Has(WarVfxDriver.Feature.BushHits) && !WarVfxNetwork.CaptureHost)) return;
        var delta = end - flight.Start;
        float length = delta.magnitude;
        // Paths of 0.001 or less, or non-finite lengths, produce nothing, which also keeps the
        // division below from using zero.
        if (!float.IsFinite(length) || length <= .001f) return;
        var d = delta / length;
        // For misses, the path is cut at the nearest real hit: for example, 40 m to Last with a
        // wall at 12 m gives 12 m.
        if (missed)
        {
            // A mask of 0 falls back to the default raycast layers.
            int mask = flight.Mask != 0 ? flight.Mask : Physics.DefaultRaycastLayers;
            foreach (var hit in Physics.RaycastAll(flight.Start, d, length, mask, QueryTriggerInteraction.Ignore))
            {
                var c = hit.collider;
                if (!c || c.GetComponentInParent<Projectile>()) continue;
                if (flight.Owner && c.transform.IsChildOf(flight.Owner)) continue;
                if (flight.Gun && c.transform.IsChildOf(flight.Gun)) continue;
                length = Mathf.Min(length, hit.distance);
            }
        }
        if (WarVfxNetwork.CaptureHost) WarVfxNetwork.Publish(WarVfxEventKind.Shot, flight.Start, d, length, 255, 0);
        else WarVfxDriver.NotifyShot(flight.Start, d, length, id);
    }
}

[HarmonyPatch(typeof(FootstepSFX), nameof(FootstepSFX.PlayStep))]
static class WarVfxFootstepPatch
{
    /// <summary>
    /// Any exception is caught here so a VFX failure cannot interrupt PlayStep.
    /// </summary>
    static void Postfix(FootstepSFX __instance) { try { WarTerrainVfx.Footstep(__instance); } catch (Exception e) { WarVfxHookLog.Warn(e); } }
}
[HarmonyPatch(typeof(Atv), nameof(Atv.Update))]
static class WarVfxVehiclePatch
{
    static void Postfix(Atv __instance) { try { WarTerrainVfx.Vehicle(__instance); } catch (Exception e) { WarVfxHookLog.Warn(e); } }
}
/// <summary>
/// Logs at most one warning per 10 seconds, and any exception raised inside that window is dropped.
/// </summary>
static class WarVfxHookLog
{
    static float _next;
    internal static void Warn(Exception e)
    { if (Time.unscaledTime < _next) return; _next = Time.unscaledTime + 10f; MelonLogger.Warning($"[WarTerrainVfx] {e}"); }
}
