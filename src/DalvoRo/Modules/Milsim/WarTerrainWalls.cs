using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using MelonLoader;
using GalriBex.Milsim;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Walls of map buildings can be destroyed: explosions blast chunks out, bullets chip them, and
/// vehicles smash through them. This module holds the settings, binds the walls on level load and
/// forwards blasts and projectile hits to the wall driver, which does the simulation.
/// </summary>
internal static class WarTerrainWalls
{
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _enabled, _bullets, _vehicles;
    private static MelonPreferences_Entry<int> _maxDebris;
    private static bool _loaded;
    private static int _retries;
    private static float _retryAt;
    /// <summary>
    /// PositiveInfinity means no rebind is pending. SceneChanged sets a time, and Update fires it
    /// once and then clears it.
    /// </summary>
    private static float _rebindAt = float.PositiveInfinity;
    private static float _nextWarn;
    // Ring of recent blasts without an event id, used to drop duplicates.
    private static readonly Blast[] Blasts = new Blast[8];
    private static int _blastNext;
    // Strength read once at projectile creation, keyed by instance id.
    private static readonly Dictionary<int, float> Strengths = new();
    // Recent projectile contacts. Attack/position identify the wall contact; frame prevents one
    // bullet from counting the same contact twice in a frame.
    private static readonly Contact[] Contacts = new Contact[16];
    private static int _contactNext;

    private struct Blast
    {
        public Vector3 At;
        public float Time;
    }

    private struct Contact
    {
        public nint Attack;
        public int Frame;
        public Vector3 At;
    }

    /// <summary>
    /// Wall work runs only after a level load has bound at least one wall and Apply has enabled the
    /// driver.
    /// </summary>
    internal static bool Active => _loaded && WarWallFxDriver.BoundWalls > 0 && WarWallFxDriver.Enabled;

    /// <summary>The preference, the mod switch and access control all permit wall damage.</summary>
    private static bool Allowed => _enabled.Value && GalriBexRuntime.ModEnabled && !Admin
        .AccessControlModule.LocalBlocked;

    internal static bool Enabled { get { return _enabled.Value; } set { _enabled.Value = value; Apply(); _prefs.SaveToFile(false); } }

    /// <summary>
    /// With a remote authority the driver stays enabled whatever the local settings, and local
    /// damage is always off.
    /// </summary>
    private static void Apply()
    {
        bool authority = WallNetwork.RemoteAuthority;
        bool enabled = authority || Allowed;
        bool damage = !authority && Allowed && WallNetwork.CanDamageLocally;
        // Disabling must not strand chunks as permanent collision junk.
        if (!authority && ((WarWallFxDriver.Enabled && !enabled)
            || (WarWallFxDriver.DamageAuthority && !damage))) WarWallFxDriver.ResetDamage();
        WarWallFxDriver.Enabled = enabled;
        WarWallFxDriver.DamageAuthority = damage;
        WarWallFxDriver.BulletDamage = _bullets.Value;
        WarWallFxDriver.VehicleDamage = _vehicles.Value;
        // A preference edited above 400 still caps at 400.
        WarWallFxDriver.MaxDebris = Math.Clamp(_maxDebris.Value, 0, 400);
    }

    internal static void Init()
    {
        bool quest = Application.platform == RuntimePlatform.Android;
        _prefs = MelonPreferences.CreateCategory("GalriBex_WarTerrainWalls");
        _enabled = _prefs.CreateEntry("DestructibleWalls", true,
            description: "Walls of map buildings break under fire (they stand again after a reload / round reset)");
        _bullets = _prefs.CreateEntry("BulletDamage", true,
            description: "Bullets chip chunks out of walls (explosions always do)");
        _vehicles = _prefs.CreateEntry("VehicleDamage", true,
            description: "Vehicles driving into walls smash through them (from about 30 km/h for a car)");
        _maxDebris = _prefs.CreateEntry("MaxDebris", quest ? 40 : 120,
            description: "Wall chunks falling / lying as physics objects at once");
        int layer = LayerMask.NameToLayer("Dynamic");
        // NameToLayer returns -1 for an unknown layer, so layer 0 is used instead.
        WarWallFxDriver.DebrisLayer = layer >= 0 ? layer : 0;
        // Quest gets less rebuild work per frame and shorter-lived debris.
        WarWallFxDriver.MaxRebuildsPerFrame = quest ? 2 : 4;
        WarWallFxDriver.DebrisLifetime = quest ? 18f : 30f;
        WarWallFxDriver.Log = m => MelonLogger.Msg("[WarTerrainWalls] " + m);
        WarWallFxDriver.Puff = EmitPuff;
        Hooking.OnLevelLoading += OnLevelLoading;
        Apply();
    }

    /// <summary>
    /// Dropping the strengths here keeps a projectile from the old level from lending its strength
    /// to a new one with the same instance id.
    /// </summary>
    private static void OnLevelLoading(LevelInfo _)
    {
        _loaded = false;
        _rebindAt = float.PositiveInfinity;
        Strengths.Clear();
        try { WarWallFxDriver.OnLevelUnloaded(); } catch (Exception e) { Warn(e); }
    }

    internal static void Shutdown()
    {
        Hooking.OnLevelLoading -= OnLevelLoading;
        _loaded = false;
        Strengths.Clear();
        try { WarWallFxDriver.OnLevelUnloaded(); } catch (Exception e) { Warn(e); }
        WarWallFxDriver.Log = null;
        WarWallFxDriver.Puff = null;
    }

    /// <summary>Map loaded: bind the wall colliders now and retry a few times shortly after, while
    /// nothing is bound yet.</summary>
    internal static void OnLevelLoaded()
    {
        _loaded = true;
        // Apply runs after binding so the newly bound walls get the current settings.
        try { WarWallFxDriver.OnLevelLoaded(); Apply(); } catch (Exception e) { Warn(e); }
        // The retries fire at about +2, +5 and +8 s. Each one binds again only while BoundWalls is
        // still 0.
        _retries = 3;
        _retryAt = Time.unscaledTime + 2f;
    }

    internal static void SceneChanged()
    {
        // Erase the outgoing level's damage first.
        try { WarWallFxDriver.OnLevelUnloaded(); } catch (Exception e) { Warn(e); }
        if (!_loaded) return;
        // Rebind shortly after the scene change.
        _rebindAt = Time.unscaledTime + 0.5f;
    }

    /// <summary>Round reset clears the break state, unless another peer holds the authority.</summary>
    internal static void ResetRound()
    {
        if (WallNetwork.RemoteAuthority) return;
        try { WarWallFxDriver.ResetDamage(); } catch (Exception e) { Warn(e); }
    }

    internal static void Update()
    {
        if (!_loaded) return;
        float now = Time.unscaledTime;
        if (now >= _rebindAt)
        {
            _rebindAt = float.PositiveInfinity;
            // Going through OnLevelLoaded also restarts the three retries.
            OnLevelLoaded();
        }
        // Extra attempts while nothing is bound yet: the map may not be fully loaded at the first bind.
        if (_retries > 0 && now >= _retryAt)
        {
            _retries--;
            _retryAt = now + 3f;
            if (WarWallFxDriver.BoundWalls == 0)
            {
                try { WarWallFxDriver.OnLevelLoaded(); } catch (Exception e) { Warn(e); }
            }
        }
        bool authority = WallNetwork.RemoteAuthority;
        bool enabled = authority || Allowed;
        bool damage = !authority && Allowed && WallNetwork.CanDamageLocally;
        // Settings are pushed again only when they differ. MaxDebris is not part of this check, so
        // it reaches the driver only when Apply runs for another reason.
        if (WarWallFxDriver.Enabled != enabled || WarWallFxDriver.DamageAuthority != damage
            || WarWallFxDriver.BulletDamage != _bullets.Value
            || WarWallFxDriver.VehicleDamage != _vehicles.Value) Apply();
        if (!Active) return;
        try { WarWallFxDriver.OnUpdate(); }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>Explosions bypass the Harmony-patched TakeDamage, so blast damage is piped in
    /// directly. Blasts without an event id that repeat one within 0.2 s and 0.5 m are dropped.</summary>
    internal static void Explosion(Vector3 position, string identity,
        GalriBexWeaponType type, ulong eventId = 0)
    {
        if (!Active) return;
        try
        {
            // Blasts that carry an event id skip this filter, and the driver receives the id.
            if (eventId == 0)
            {
                // 0.25 is 0.5 m squared. The ring keeps only the last 8 blasts, so a ninth
                // overwrites the oldest. Time.time is scaled time.
                for (int i = 0; i < Blasts.Length; i++)
                    if (Time.time - Blasts[i].Time < 0.2f
                        && (Blasts[i].At - position).sqrMagnitude < 0.25f) return;
                Blasts[_blastNext] = new Blast { At = position, Time = Time.time };
                _blastNext = (_blastNext + 1) % Blasts.Length;
            }
            float strength = ClothStrengthTable.Resolve(true, identity, type.ToString(), "", false);
            int removed = WarWallFxDriver.NotifyExplosion(position, strength, eventId);
            if (removed > 0) DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment(
                "war_walls.chunks_blasted", removed);
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>ProjectileCreate postfix: remembers the strength of each fired projectile, resolved
    /// from its data and the gun that fired it.</summary>
    internal static void ProjectileFired(Projectile projectile, Transform startTransform)
    {
        if (!Active || !WarWallFxDriver.BulletDamage || !projectile) return;
        try
        {
            // Clearing everything at 256 entries bounds the table. A projectile whose entry is
            // lost falls back to a name-only strength on impact.
            if (Strengths.Count >= 256) Strengths.Clear();
            Gun gun = startTransform ? startTransform.GetComponentInParent<Gun>() : null;
            ProjectileData data = projectile._data;
            // The identity is the data name, a space, then the gun identity, and either part may
            // be empty.
            string identity = (data ? data.name : "") + " " + (gun ? WeaponClassifier.BuildIdentity(gun) : "");
            Strengths[projectile.GetInstanceID()] = ClothStrengthTable.Resolve(false, identity,
                gun ? WeaponClassifier.Classify(gun).ToString() : "", "", data && data.count > 1);
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>Projectile hit: a wall contact is reported to the driver at most once per frame.</summary>
    internal static void ProjectileImpact(Projectile projectile)
    {
        if (!Active || !WarWallFxDriver.BulletDamage || !projectile) return;
        try
        {
            Il2CppSLZ.Marrow.Combat.Attack attack = projectile._attack;
            // Only piercing attacks reach the walls.
            if (attack == null || attack.attackType != AttackType.Piercing) return;
            Collider target = attack.collider;
            if (!target) return;
            Vector3 contact = attack.origin;
            // 1e-6 is 1 mm squared, so the same attack at the same point in the same frame counts
            // once. Only the last 16 contacts are checked.
            for (int i = 0; i < Contacts.Length; i++)
                if (Contacts[i].Attack == attack.Pointer && Contacts[i].Frame == Time.frameCount
                    && (Contacts[i].At - contact).sqrMagnitude < 0.000001f) return;
            Contacts[_contactNext] = new Contact { Attack = attack.Pointer,
                Frame = Time.frameCount, At = contact };
            _contactNext = (_contactNext + 1) % Contacts.Length;
            float strength = Strengths.TryGetValue(projectile.GetInstanceID(), out float s) ? s
                : ClothStrengthTable.Resolve(false, projectile._data ? projectile._data.name : "", "", "", false);
            if (WarWallFxDriver.NotifyBullet(target, contact, attack.direction, strength))
                DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Increment("war_walls.bullet_hits", 1);
        }
        catch (Exception e) { Warn(e); }
    }

    /// <summary>Break puffs are shown as a metal or concrete impact by the terrain VFX.</summary>
    private static void EmitPuff(WarWallFxDriver.PuffKind kind, Vector3 at, Vector3 normal,
        float size, WarWallFxDriver.Kind wall)
    {
        if (kind != WarWallFxDriver.PuffKind.Break || !WarTerrainVfx.Active) return;
        try
        {
            WarVfxDriver.Surface surface = wall == WarWallFxDriver.Kind.Sheet
                ? WarVfxDriver.Surface.Metal : WarVfxDriver.Surface.Concrete;
            // Sheet walls use 40% of the size before the 0.3..3 clamp. For example, size 2 on a
            // sheet gives 0.8, and size 0.5 gives 0.3.
            WarVfxDriver.NotifyImpact(at, normal, Mathf.Clamp(wall == WarWallFxDriver.Kind.Sheet ? size * 0.4f : size, 0.3f, 3f), surface, 0);
        }
        catch (Exception e) { Warn(e); }
    }

    private static void Warn(Exception e)
    {
        // At most one warning is logged per 10 s of unscaled time, and the others in between are
        // dropped.
        if (Time.unscaledTime < _nextWarn) return;
        _nextWarn = Time.unscaledTime + 10f;
        MelonLogger.Warning($"[WarTerrainWalls] {e}");
    }
}
