/*
 * Connects game events to WarTreeFxDriver so that trees react to War explosions and bullets. Init
 * creates the preferences, and Apply pushes them into the driver with clamped limits. Update
 * re-applies settings when the enable flags drift, retries tree binding after a load, and ticks
 * the driver only while Active. Each fired projectile gets a Flight keyed by instance ID. When it
 * resolves, either by an impact or by a raycast once the bullet ends without one, the Flight
 * becomes a single muzzle-to-end segment sent to the driver. Level loads, scene changes and
 * shutdown clear the flights and unbind or rebind the driver, and the driver's puff callbacks are
 * routed to WarVfxDriver.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime;
using MelonLoader;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using GalriBex.Milsim;
using UnityEngine;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Hub side of War: trees breaking for real. Tree colliders don't take bullets on our own terms, so
/// bullet damage is computed at creation instead - muzzle direction plus the raycast result - and
/// the verdict is read off whether the shot ended on tree wood.
/// </summary>
internal static class WarTerrainTrees
{
    private static MelonPreferences_Category? _prefs;
    /// <summary>
    /// All five entries are created in Init, so any member that dereferences them with ! must not
    /// run before Init.
    /// </summary>
    private static MelonPreferences_Entry<bool>? _enabled, _felling, _bullets;
    private static MelonPreferences_Entry<int>? _maxFalling, _maxSplinters;

    /// <summary>
    /// Needs a loaded level and at least one bound tree, plus the same three gates that Apply uses
    /// for the driver's enabled flag.
    /// </summary>
    internal static bool Active => _loaded && WarTreeFxDriver.BoundTrees > 0 && Enabled && GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked;

    internal static bool Enabled
    {
        get => _enabled!.Value;
        // The new value reaches the driver at once through Apply, and is then saved to the
        // preferences file.
        set { _enabled!.Value = value; Apply(); _prefs!.SaveToFile(false); }
    }

    private static void Apply()
    {
        // The driver is on only if the preference, the global mod switch and the local access
        // check all allow it.
        bool on = _enabled!.Value && GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked;
        WarTreeFxDriver.Enabled = on;
        WarTreeFxDriver.Felling = _felling!.Value;
        WarTreeFxDriver.BulletDamage = _bullets!.Value;
        // Limits are clamped before use; for example, a MaxFallingBranches of 200 becomes 120, and
        // a MaxSplinters of -5 becomes 0.
        WarTreeFxDriver.MaxFalling = Math.Clamp(_maxFalling!.Value, 4, 120);
        WarTreeFxDriver.MaxSplinters = Math.Clamp(_maxSplinters!.Value, 0, 600);
        // Turning off discards accumulated damage, so re-enabling starts from intact trees.
        if (!on) WarTreeFxDriver.ResetDamage();
    }

    internal static void Init()
    {
        // Android gets lower defaults for falling branches, splinters and felling limits.
        bool quest = Application.platform == RuntimePlatform.Android;
        _prefs = MelonPreferences.CreateCategory("GalriBex_WarTerrainTrees");
        _enabled = _prefs.CreateEntry("BreakingBranches", true);
        _maxFalling = _prefs.CreateEntry("MaxFallingBranches", quest ? 16 : 40);
        _felling = _prefs.CreateEntry("FallingTrees", true,
            description: "Trunks snap and trees fall when explosions add up");
        _bullets = _prefs.CreateEntry("BulletDamage", true,
            description: "Bullets snap thin branches and knock off bark");
        _maxSplinters = _prefs.CreateEntry("MaxSplinters", quest ? 80 : 220,
            description: "Wood splinters / bark chips alive at once");

        // NameToLayer returns -1 for an unknown layer name, and the next line turns that into
        // layer 0.
        int dyn = LayerMask.NameToLayer("Dynamic");
        WarTreeFxDriver.DebrisLayer = dyn >= 0 ? dyn : 0;          // falling debris goes on the Dynamic layer when the map has one
        // ~0 marks every layer as world for the driver's queries and for Ground.
        WarTreeFxDriver.WorldMask = ~0;
        WarTreeFxDriver.MaxFellingAtOnce = quest ? 3 : 6;
        WarTreeFxDriver.MaxFelledPerRound = quest ? 24 : 60;
        WarTreeFxDriver.Log = m => MelonLogger.Msg("[WarTerrainTrees] " + m);
        WarTreeFxDriver.Sound = null;
        WarTreeFxDriver.Puff = EmitPuff;
        Hooking.OnLevelLoading += OnLevelLoading;
        // Runs last, so that every entry exists before the driver is configured.
        Apply();
    }

    private static void OnLevelLoading(LevelInfo _)
    {
        _loaded = false;                                            // never mind a pending rebind aimed at the old map
        _rebindAt = float.PositiveInfinity;
        Flights.Clear();                                            // bullets die with the scene
        // The driver call is guarded, so a throw is only logged and does not escape the
        // level-loading event.
        try { WarTreeFxDriver.OnLevelUnloaded(); } catch (Exception ex) { Warn(ex); }
    }

    internal static void Shutdown()
    {
        // Unsubscribing first stops later level loads from reaching the driver; clearing the
        // callbacks afterwards drops the driver's references to this class.
        Hooking.OnLevelLoading -= OnLevelLoading;
        _loaded = false;
        Flights.Clear();
        try { WarTreeFxDriver.OnLevelUnloaded(); } catch (Exception ex) { Warn(ex); }
        WarTreeFxDriver.Log = null;
        WarTreeFxDriver.Sound = null;
        WarTreeFxDriver.Puff = null;
    }

    internal static void OnLevelLoaded()
    {
        // _loaded is set before binding so that Update starts running; Apply after binding
        // re-asserts the settings on the freshly bound driver.
        _loaded = true;
        try { WarTreeFxDriver.OnLevelLoaded(); Apply(); }
        catch (Exception ex) { Warn(ex); }

        _retries = 3;
        _retryAt = Time.unscaledTime + 2f;                          // retry binding a few times if no trees were found yet
    }

    internal static void SceneChanged()
    {
        try { WarTreeFxDriver.OnLevelUnloaded(); } catch (Exception ex) { Warn(ex); }
        // A full rebind is scheduled half a second later, and only while a level is loaded;
        // OnLevelLoading cancels it by resetting _rebindAt.
        if (_loaded) _rebindAt = Time.unscaledTime + 0.5f;
    }

    /// <summary>Fresh round: the driver's damage state goes back to zero.</summary>
    internal static void ResetRound()
    {
        try { WarTreeFxDriver.ResetDamage(); }
        catch (Exception ex) { Warn(ex); }
    }

    internal static void Update()
    {
        if (!_loaded) return;
        float now = Time.unscaledTime;
        // _rebindAt is reset before the call so the rebind fires once; OnLevelLoaded also restarts
        // the retry countdown.
        if (now >= _rebindAt) { _rebindAt = float.PositiveInfinity; OnLevelLoaded(); }

        if (_retries > 0 && now >= _retryAt)
        {
            // With a load at t=10, retries come at 12, 15 and 18, and each one does nothing if
            // trees are already bound.
            _retries--;
            _retryAt = now + 3f;
            if (WarTreeFxDriver.BoundTrees == 0)
            {
                try { WarTreeFxDriver.OnLevelLoaded(); }
                catch (Exception ex) { Warn(ex); }
            }
        }
        // Only the three flags are compared, but any mismatch runs Apply, which rewrites the
        // limits too.
        if (WarTreeFxDriver.Enabled != (_enabled!.Value && GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked) || WarTreeFxDriver.Felling != _felling!.Value || WarTreeFxDriver.BulletDamage != _bullets!.Value)
            Apply();
        if (!Active) return;
        try { WarTreeFxDriver.OnUpdate(); }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>War explosion.</summary>
    internal static void Explosion(Vector3 position, string? identity, GalriBexWeaponType type, ulong eventId = 0)
    {
        if (!Active) return;
        try
        {
            float s = ClothStrengthTable.Resolve(true, identity, type.ToString(), "", false);
            // The driver returns how many branches broke, and a positive count is added to
            // diagnostics.
            int n = WarTreeFxDriver.NotifyExplosion(position, s, eventId);
            if (n > 0) PerformanceDiagnostics.Increment("war_trees.branches_broken", n);
        }
        catch (Exception ex) { Warn(ex); }
    }

    internal static void ProjectileFired(Projectile projectile, Transform startTransform)
    {
        // Unity's bool conversion on projectile and startTransform also rejects destroyed objects.
        if (!Active || !WarTreeFxDriver.BulletDamage || !projectile || !startTransform) return;
        try
        {
            int id = projectile.GetInstanceID();
            // An unresolved entry still stored under this ID is traced as a miss before the new
            // flight replaces it.
            if (Flights.TryGetValue(id, out Flight? stale) && !stale.Hit) Missed(stale);
            // At 256 tracked flights the whole table is emptied, and those dropped flights never
            // produce a segment.
            if (Flights.Count >= 256) Flights.Clear();

            Vector3 muzzle = startTransform.position;
            Vector3 dir = projectile._direction;
            // Falls back to the muzzle's forward axis when the direction is not finite or its
            // squared length is under 1e-6.
            if (!float.IsFinite(dir.x) || dir.sqrMagnitude < 1e-6f) dir = startTransform.forward;
            Gun? gun = startTransform.GetComponentInParent<Gun>();
            ProjectileData? data = projectile._data;
            // Joins the projectile data name and the gun identity with a space; either part is
            // empty when missing.
            string identity = (data ? data!.name : "") + " " + (gun ? WeaponClassifier.BuildIdentity(gun!) : "");
            float strength = ClothStrengthTable.Resolve(false, identity, gun ? WeaponClassifier.Classify(gun!).ToString() : "", "", data != null && data!.count > 1);

            Flights[id] = new Flight
            {
                Muzzle = muzzle,
                Direction = dir.normalized,
                Strength = strength,
                Expires = Time.unscaledTime + 3f,
                Mask = projectile.collisionLayers.value,
                Gun = gun ? gun!.transform : null,
                Owner = projectile._proxy != null && projectile._proxy!.root ? projectile._proxy!.root.transform : null,
            };
        }
        catch (Exception ex) { Warn(ex); }
    }

    internal static void ProjectileImpact(Projectile projectile)
    {
        if (!projectile || Flights.Count == 0) return;
        try
        {
            // Hit guarantees one segment per flight, but the entry stays in Flights until
            // ProjectileAdvanced removes it.
            if (!Flights.TryGetValue(projectile.GetInstanceID(), out Flight f) || f.Hit) return;
            Attack? attack = projectile._attack;
            if (attack == null) return;
            f.Hit = true;
            // The attack's origin serves as the end of the segment that starts at the muzzle.
            Segment(f, f.Muzzle, attack.origin);
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>Bullets that end without an impact: finished, disabled or timed out.</summary>
    internal static void ProjectileAdvanced(Projectile projectile)
    {
        if (!projectile || Flights.Count == 0) return;
        try
        {
            int id = projectile.GetInstanceID();
            if (!Flights.TryGetValue(id, out Flight f)) return;
            // For example, a bullet still active 3.5 s after firing is past Expires and is
            // resolved here.
            if (projectile.isFinished || !projectile.gameObject.activeInHierarchy || Time.unscaledTime > f.Expires)
            {
                if (!f.Hit) Missed(f);
                Flights.Remove(id);
            }
        }
        catch (Exception ex) { Warn(ex); }
    }

    private static void Missed(Flight f)
    {
        const float Far = 300f;
        float far = Far;
        int mask = f.Mask != 0 ? f.Mask : ~(1 << 2);                // never the ignore-raycast layer
        // RaycastAll returns hits in no particular order, so the nearest valid distance is kept
        // with Min; with no valid hit the segment runs the full 300 m.
        foreach (RaycastHit h in Physics.RaycastAll(f.Muzzle, f.Direction, Far, mask, QueryTriggerInteraction.Ignore))
        {
            Collider? col = h.collider;
            if (!col || col!.GetComponentInParent<Projectile>()) continue;                                       // skip other projectiles
            // Colliders under the shooter's root or the gun are skipped, so the bullet cannot stop
            // on its own shooter.
            if (f.Owner != null && col!.transform.IsChildOf(f.Owner)) continue;
            if (f.Gun != null && col!.transform.IsChildOf(f.Gun!)) continue;
            far = Mathf.Min(far, h.distance);
        }
        f.Hit = true;
        Segment(f, f.Muzzle, f.Muzzle + f.Direction * far);
    }

    private static void Segment(Flight f, Vector3 a, Vector3 b)
    {
        // Checked again because a flight can resolve after the feature has turned off.
        if (!Active) return;
        int n = WarTreeFxDriver.NotifyBullet(a, b, f.Strength);
        if (n > 0) PerformanceDiagnostics.Increment("war_trees.branches_shot", n);
    }

    private static void EmitPuff(WarTreeFxDriver.PuffKind kind, Vector3 at, Vector3 normal, float size)
    {
        if (!WarTerrainVfx.Active) return;                          // VFX feature off, no puffs
        try
        {
            switch (kind)
            {
                case WarTreeFxDriver.PuffKind.Break:                // impact puff where the wood broke
                    // Size is clamped for the impact, so a size of 5 becomes 3.
                    WarVfxDriver.NotifyImpact(at, normal, Mathf.Clamp(size, 0.5f, 3f), WarVfxDriver.Surface.Auto);
                    break;
                case WarTreeFxDriver.PuffKind.Ground:               // ground dust only
                    WarVfxDriver.NotifyImpact(Ground(at), Vector3.up, Mathf.Clamp(size, 1f, 3f), WarVfxDriver.Surface.Auto);
                    break;
                case WarTreeFxDriver.PuffKind.CrownSnow:            // snow shower from the crown plus snow puffs on the ground
                    WarVfxDriver.NotifySnowShower(at, Mathf.Clamp(size * 0.8f, 0.6f, 4f), size * 0.6f);
                    // For example, a size of 2.6 gives 3 snow puffs, scattered within a radius of
                    // 2.6 around the crown point and each dropped onto the ground.
                    int puffs = Mathf.Clamp(Mathf.RoundToInt(size), 1, 4);
                    for (int i = 0; i < puffs; i++)
                    {
                        Vector2 j = UnityEngine.Random.insideUnitCircle * Mathf.Clamp(size, 1f, 5f);
                        WarVfxDriver.NotifyImpact(Ground(at + new Vector3(j.x, 0, j.y)), Vector3.up,
                                                  Mathf.Clamp(size * 0.5f, 0.6f, 2.5f), WarVfxDriver.Surface.Snow);
                    }
                    break;
            }
        }
        catch (Exception ex) { Warn(ex); }
    }

    // Drop a point onto whatever is below it within 40 m; keep it as is if nothing is hit.
    private static Vector3 Ground(Vector3 p)
        => Physics.Raycast(p + Vector3.up * 2f, Vector3.down, out RaycastHit h, 40f,
               WarTreeFxDriver.WorldMask, QueryTriggerInteraction.Ignore) ? h.point : p;

    private static void Warn(Exception e)
    {
        // At most one warning is logged per 10 seconds; exceptions inside that window are dropped.
        if (Time.unscaledTime < _nextWarn) return;
        _nextWarn = Time.unscaledTime + 10f;
        MelonLogger.Warning($"[WarTerrainTrees] {e}");
    }

    /// <summary>
    /// Flight is a class, so setting Hit on the instance taken from TryGetValue updates the stored
    /// entry.
    /// </summary>
    private sealed class Flight
    {
        public Vector3 Muzzle, Direction;
        public float Strength;
        public float Expires;
        public int Mask;
        public Transform? Owner, Gun;
        public bool Hit;
    }

    /// <summary>
    /// Keyed by the projectile's Unity instance ID.
    /// </summary>
    private static readonly Dictionary<int, Flight> Flights = new();

    private static bool _loaded;
    private static int _retries;
    private static float _retryAt;
    /// <summary>
    /// PositiveInfinity means that no rebind is pending.
    /// </summary>
    private static float _rebindAt = float.PositiveInfinity;
    private static float _nextWarn;
}
