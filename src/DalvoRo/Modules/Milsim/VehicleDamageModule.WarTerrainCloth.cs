/*
 * Turns piercing gunfire and explosions into cloth and net reactions by forwarding them to
 * CurtainDriver. Each piercing projectile is tracked from firing as a Flight keyed by its instance
 * ID, with a strength resolved from its gun, cartridge and ammo class. An impact traces the
 * segment up to the hit, while a shot that finishes or times out without a hit gets a
 * raycast-limited segment from the muzzle. Small ring buffers drop duplicate contacts and blasts.
 * Init wires preferences and callbacks, OnLevelLoaded finds cloth renderers, and Update retries
 * binding, expires flights and drives the driver each frame.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

[HarmonyPatch(typeof(ObjectDestructible), nameof(ObjectDestructible.ReceiveAttack))]
internal static class GalriBexVehicleDestructibleAttackPatch
{
    /// <summary>
    /// Returning false skips the original ReceiveAttack, so an attack that
    /// VehicleDamageModule.TryReceiveAttack reports as handled never reaches the destructible's own
    /// damage handling.
    /// </summary>
    private static bool Prefix(ObjectDestructible __instance, Attack __0)
        => !VehicleDamageModule.TryReceiveAttack(__instance, __0);
}

/// <summary>Cloth/net response to incoming fire.</summary>
internal static class WarTerrainCloth
{
    /// <summary>
    /// Strength captured at firing for each tracked projectile ID; ProjectileImpact prefers it over
    /// a name-only lookup, and it is removed together with its flight.
    /// </summary>
    private static readonly Dictionary<int, float> ProjectileStrengths = new();
    /// <summary>
    /// Live piercing shots by projectile instance ID; ProjectileFired clears this and the strength
    /// map outright once 512 entries are reached.
    /// </summary>
    private static readonly Dictionary<int, Flight> Flights = new();
    private static bool _ready;
    private static bool _warned;
    private static int _shotSamples;
    private static float _nextBindingAt;
    /// <summary>
    /// Starts at 3 so Update attempts no binding until OnLevelLoaded sets it to 0.
    /// </summary>
    private static int _bindingPass = 3;
    private static int _contactNext;
    private static int _blastNext;
    /// <summary>
    /// Contacts and Blasts are ring buffers; _contactNext and _blastNext wrap modulo their length,
    /// so the oldest entry is overwritten.
    /// </summary>
    private static readonly Contact[] Contacts = new Contact[64];
    private static readonly Blast[] Blasts = new Blast[32];
    private static readonly RemoteBodies Bodies = new();
    private static float _nextRemoteRefresh;
    private static readonly List<Renderer> ClothRenderers = new();
    private static int _pathSamples;

    /// <summary>
    /// Gate for all event handling: a level with bound cloth, the mod enabled and the local player
    /// not blocked.
    /// </summary>
    private static bool Active { get { return _ready && GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked; } }

    internal static void Init()
    {
        var configuration = MelonPreferences.CreateCategory("GalriBex_WarTerrainCloth");
        // Preference values are copied into the driver once here, so later edits to the entries do
        // not reach it through this code.
        GalriBex.Milsim.CurtainDriver.Holes = configuration.CreateEntry("Holes", true).Value;
        GalriBex.Milsim.CurtainDriver.Shrapnel = configuration.CreateEntry("Shrapnel", true).Value;
        GalriBex.Milsim.CurtainDriver.Scorch = configuration.CreateEntry("Scorch", true).Value;
        GalriBex.Milsim.CurtainDriver.Particles = configuration.CreateEntry("Particles", true).Value;
        GalriBex.Milsim.CurtainDriver.MoveScale = Mathf.Clamp(configuration.CreateEntry("MoveScale", 1f).Value, 0f, 4f);
        // The driver pulls networked player bodies through this callback; GetRemoteBodies
        // throttles the actual rebuild.
        GalriBex.Milsim.CurtainDriver.ExtraBodies = GetRemoteBodies;
        GalriBex.Milsim.CurtainDriver.BindingLog = message => MelonLogger.Msg("[WarTerrainCloth] " + message);
        Hooking.OnLevelLoading += OnLevelLoading;
    }

    /// <summary>
    /// Stops handling and binding retries while a level loads, since tracked flights and bodies
    /// belong to the old scene; OnLevelLoaded re-enables both.
    /// </summary>
    private static void OnLevelLoading(LevelInfo _)
    {
        _ready = false;
        _bindingPass = 3;
        Bodies.Clear();
        Flights.Clear();
        ProjectileStrengths.Clear();
        GalriBex.Milsim.ClothRenderingCompatibility.Reset();
    }

    internal static void Shutdown()
    {
        GalriBex.Milsim.ClothRenderingCompatibility.Reset();
        Hooking.OnLevelLoading -= OnLevelLoading;
        _ready = false;
        GalriBex.Milsim.CurtainDriver.ExtraBodies = null;
        GalriBex.Milsim.CurtainDriver.BindingLog = null;
        Bodies.Clear();
        ClothRenderers.Clear();
        ClothBounds.Clear();
        ProjectileStrengths.Clear();
        Flights.Clear();
    }

    /// <summary>
    /// Resets all per-level state, then marks the module ready only if some MeshRenderer's shared
    /// material uses one of the two cloth shaders; the bounds gathered here feed
    /// PrioritizeClothContact.
    /// </summary>
    internal static void OnLevelLoaded()
    {
        _ready = false;
        ProjectileStrengths.Clear();
        Flights.Clear();
        _shotSamples = _pathSamples = 0;
        _warned = false;
        Array.Clear(Contacts, 0, Contacts.Length);
        Array.Clear(Blasts, 0, Blasts.Length);
        Bodies.Clear();
        _nextRemoteRefresh = 0f;
        GalriBex.Milsim.CurtainDriver.OnLevelLoaded();
        _bindingPass = 0;
        // Schedules the first deferred binding pass one second after load, giving scene objects
        // time to settle.
        _nextBindingAt = Time.unscaledTime + 1f;
        ClothRenderers.Clear();
        ClothBounds.Clear();
        foreach (MeshRenderer renderer in UnityEngine.Object.FindObjectsOfType<MeshRenderer>())
        {
            Material material = renderer.sharedMaterial;
            if (material && material.shader && (material.shader.name == "GalriBex/Curtain" || material.shader.name == "GalriBex/Net"))
            {
                ClothRenderers.Add(renderer);
                ClothBounds.Add(renderer.bounds);
            }
        }
        _ready = ClothRenderers.Count > 0;
        if (_ready)
        {
            try
            {
                MelonLogger.Msg($"[WarTerrainCloth] Rendering GPU={SystemInfo.graphicsDeviceName} API={SystemInfo.graphicsDeviceType} MSAA={QualitySettings.antiAliasing}");
                HashSet<int> reported = new();
                foreach (Renderer renderer in ClothRenderers)
                {
                    Material material = renderer.sharedMaterial;
                    if (material && reported.Add(material.GetInstanceID()))
                    {
                        // Caps the diagnostic log at eight distinct materials; the ninth new
                        // material ends the loop before it is logged.
                        if (reported.Count > 8) break;
                        MelonLogger.Msg($"[WarTerrainCloth] Material={material.name} shader={material.shader.name} supported={material.shader.isSupported} queue={material.renderQueue} texture={(material.mainTexture ? material.mainTexture.name : "none")} Forward={material.FindPass("Forward")} DepthOnly={material.FindPass("DepthOnly")} DepthNormals={material.FindPass("DepthNormals")}");
                    }
                }
            }
            catch (Exception ex) { MelonLogger.Warning("[WarTerrainCloth] Rendering diagnostics unavailable: " + ex.Message); }
        }
        MelonLogger.Msg($"[WarTerrainCloth] Bound {GalriBex.Milsim.CurtainDriver.BoundCount} cloth pieces ({ClothRenderers.Count} renderers); bullet holes={GalriBex.Milsim.CurtainDriver.Holes}; muzzle/contact paths enabled");
    }

    internal static void Update()
    {
        // Three binding passes run on unscaled time: from a load at t the passes land at t+1, t+4
        // and t+8, and each one replaces _ready with whether the driver bound anything, overriding
        // the renderer scan.
        if (GalriBexRuntime.ModEnabled && !AccessControlModule.LocalBlocked &&
            _bindingPass < 3 && Time.unscaledTime >= _nextBindingAt)
        {
            GalriBex.Milsim.CurtainDriver.RefreshBindings();
            _ready = GalriBex.Milsim.CurtainDriver.BoundCount > 0;
            _bindingPass++;
            _nextBindingAt = Time.unscaledTime + (_bindingPass == 1 ? 3f : 4f);
        }

        if (!Active)
            return;
        try
        {
            GalriBex.Milsim.CurtainDriver.OnUpdate();

            // Expired IDs are collected first because removing from Flights while enumerating it
            // would throw.
            ExpiredFlights.Clear();
            foreach (KeyValuePair<int, Flight> entry in Flights)
            {
                if (Time.unscaledTime >= entry.Value.ExpiresAt)
                {
                    // A shot that expires after three seconds without an impact still gets a
                    // traced path from its muzzle.
                    if (!entry.Value.Hit)
                        MissedFlight(entry.Value);
                    ExpiredFlights.Add(entry.Key);
                }
            }
            foreach (int id in ExpiredFlights)
            {
                Flights.Remove(id);
                ProjectileStrengths.Remove(id);
            }
        }
        catch (Exception ex) { Warn(ex); }
    }

    internal static void ClearDamage()
    {
        if (!_ready) return;

        try { GalriBex.Milsim.CurtainDriver.ClearDamage(); }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Only piercing projectiles are tracked. A reused instance ID first settles the previous unhit
    /// flight as a miss, so every shot is traced at most once through expiry.
    /// </summary>
    internal static void ProjectileFired(Il2CppSLZ.Marrow.Projectile projectile, Transform startTransform)
    {
        if (!Active || !projectile || projectile.ammoAttribute != Il2CppSLZ.Marrow.Data.AttackType.Piercing)
            return;
        try
        {
            int id = projectile.GetInstanceID();
            if (Flights.TryGetValue(id, out Flight? replaced) && !replaced.Hit)
                MissedFlight(replaced);
            Flights.Remove(id);
            ProjectileStrengths.Remove(id);
            if (Flights.Count >= 512) { Flights.Clear(); ProjectileStrengths.Clear(); }
            if (!startTransform)
                return;
            Vector3 origin = startTransform.position;
            Vector3 direction = projectile._direction;
            if (!Finite(origin))
                return;
            // A non-finite or near-zero travel direction (squared length under 1e-6) falls back to
            // the spawn transform's forward axis.
            if (!Finite(direction) || direction.sqrMagnitude < 0.000001f)
                direction = startTransform.forward;
            // The flight is stored with strength 1 before the weapon lookup; if resolution below
            // throws, it keeps that strength and no strength entry is recorded.
            var flight = new Flight { Muzzle = origin,
                PathStart = origin, LastObserved = origin, Direction = direction.normalized,
                Strength = 1f, ExpiresAt = Time.unscaledTime + 3f, Mask = projectile.collisionLayers.value,
                Owner = projectile._proxy != null && projectile._proxy.root ? projectile._proxy.root.transform : null };
            Flights[id] = flight;
            Gun gun = startTransform ? startTransform.GetComponentInParent<Gun>() : null;
            flight.Gun = gun ? gun.transform : null;
            Il2CppSLZ.Marrow.Data.CartridgeData cartridge = gun ? (gun.chamberedCartridge ? gun.chamberedCartridge : gun.defaultCartridge) : null;
            Il2CppSLZ.Marrow.Data.ProjectileData data = projectile._data;
            string identity = (data ? data.name : "") + " " + (cartridge ? cartridge.name + " " + cartridge.Name : "") + " " + (gun ? Combat.WeaponClassifier.BuildIdentity(gun) : "");
            string ammo = WeaponNormalizerModule.TryResolveAmmoClass(cartridge, out GalriBexAmmoClass ammoClass) ? ammoClass.ToString() : "";
            float strength = ClothStrengthTable.Resolve(false, identity,
                gun ? Combat.WeaponClassifier.Classify(gun).ToString() : "",
                ammo, data && data.count > 1);
            ProjectileStrengths[id] = flight.Strength = strength;
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Uses the strength captured at firing when present, otherwise resolves one from the
    /// projectile data name only.
    /// </summary>
    internal static void ProjectileImpact(Il2CppSLZ.Marrow.Projectile projectile)
    {
        if (!Active || !projectile) return;
        try
        {
            if (projectile._attack == null || projectile._attack.attackType != Il2CppSLZ.Marrow.Data.AttackType.Piercing)
                return;
            float strength = ProjectileStrengths.TryGetValue(projectile.GetInstanceID(), out var captured)
                ? captured
                : ClothStrengthTable.Resolve(false, projectile._data ? projectile._data.name : "", "", "", false);
            // For a tracked shot the path from PathStart to the hit is traced, PathStart moves to
            // the hit so any later segment continues from there, and Hit stops expiry from tracing
            // a miss; the flight's Visited set is shared with the driver and fallback is false.
            if (projectile._attack != null && Flights.TryGetValue(projectile.GetInstanceID(), out Flight? flight))
            {
                Vector3 impact = projectile._attack.origin;
                Trace(flight, flight.PathStart, impact, "impact");
                flight.PathStart = impact;
                flight.Hit = true;
                Impact(projectile._attack, strength, flight.Visited, false);
            }
            else
            {
                Impact(projectile._attack, strength);
            }
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Only updates the last observed position and ends the flight once the projectile is finished
    /// or inactive; the first eight samples per level are logged.
    /// </summary>
    internal static void ProjectileAdvanced(Il2CppSLZ.Marrow.Projectile projectile)
    {
        if (!Active || !projectile) return;
        try
        {
            int id = projectile.GetInstanceID();
            if (!Flights.TryGetValue(id, out Flight? flight))
                return;
            Vector3 current = projectile.transform.position;
            if (_shotSamples < 8)
            {
                MelonLogger.Msg($"[WarTerrainCloth] native segment {Vector3.Distance(flight.LastObserved, current):0.00}m; muzzleDistance={Vector3.Distance(flight.Muzzle, current):0.00}m; awaiting contact");
                _shotSamples++;
            }
            flight.LastObserved = current;
            if (projectile.isFinished || !projectile.gameObject.activeInHierarchy)
            {
                if (!flight.Hit)
                    MissedFlight(flight);
                Flights.Remove(id);
                ProjectileStrengths.Remove(id);
            }
        }
        catch (Exception ex) { Warn(ex); }
    }

    /// <summary>
    /// Segments longer than 300 m are clamped: a 500 m segment ends at start plus 300 m along its
    /// direction. The first 24 traces per level log crossings and the hole-write delta.
    /// </summary>
    private static void Trace(Flight flight, Vector3 start, Vector3 end, string source)
    {
        Vector3 segment = end - start;
        if (segment.sqrMagnitude > 300f * 300f)
            end = start + segment.normalized * 300f;
        int before = GalriBex.Milsim.CurtainDriver.BulletHoleWrites;
        int crossings = GalriBex.Milsim.CurtainDriver.NotifySegment(start, end, flight.Strength, flight.Visited);
        if (_pathSamples++ < 24)
            MelonLogger.Msg($"[WarTerrainCloth] bullet segment source={source} length={Vector3.Distance(start, end):0.00}m crossings={crossings} holes={GalriBex.Milsim.CurtainDriver.BulletHoleWrites - before} muzzle={flight.Muzzle} endpoint={end}");
    }

    private static bool Finite(Vector3 value)
        => float.IsFinite(value.x) && float.IsFinite(value.y) && float.IsFinite(value.z);

    /// <summary>
    /// Casts from the muzzle along the stored direction up to 300 m and traces to the nearest hit,
    /// skipping projectiles and colliders under the shooter's rig or the gun. A zero mask falls
    /// back to every layer except layer 2.
    /// </summary>
    private static void MissedFlight(Flight flight)
    {
        float distance = 300f;
        int mask = flight.Mask != 0 ? flight.Mask : ~(1 << 2);
        Il2CppArrayBase<RaycastHit> hits = Physics.RaycastAll(flight.Muzzle, flight.Direction, distance, mask, QueryTriggerInteraction.Ignore);
        foreach (RaycastHit rayHit in hits)
        {
            Collider collider = rayHit.collider;
            if (!collider || collider.GetComponentInParent<Il2CppSLZ.Marrow.Projectile>())
                continue;
            if (flight.Owner && collider.transform.IsChildOf(flight.Owner)) continue;
            if (flight.Gun && collider.transform.IsChildOf(flight.Gun)) continue;
            distance = Mathf.Min(distance, rayHit.distance);
        }
        Trace(flight, flight.Muzzle, flight.Muzzle + flight.Direction * distance, "miss_timeout");
    }

    /// <summary>
    /// A strength of zero or less, including the default -1, makes the driver call resolve a
    /// default strength.
    /// </summary>
    internal static void Impact(Attack attack, float strength = -1f)
    {
        Impact(attack, strength, null, true);
    }

    private static void Impact(Attack attack, float strength, ISet<int> visited, bool fallback)
    {
        if (!Active || attack == null || attack.attackType != Il2CppSLZ.Marrow.Data.AttackType.Piercing) return;
        try
        {
            Vector3 position = attack.origin;
            // An attack already recorded this frame within 1 mm (squared distance 1e-6) of the
            // same position is ignored, so repeated callbacks for one contact notify the driver
            // once.
            for (int index = 0; index < Contacts.Length; index++)
            {
                if (Contacts[index].Seen && Contacts[index].Attack == attack.Pointer &&
                    Contacts[index].Frame == Time.frameCount)
                {
                    Vector3 offset = Contacts[index].Position - position;
                    if (offset.sqrMagnitude < 0.000001f)
                        return;
                }
            }
            Contacts[_contactNext] = new Contact { Seen = true, Attack = attack.Pointer,
                Position = position, Frame = Time.frameCount };
            _contactNext = (_contactNext + 1) % Contacts.Length;
            GalriBex.Milsim.CurtainDriver.NotifyHit(position, attack.direction, strength > 0f ? strength : ClothStrengthTable.Resolve(false, "", "", "", false), visited, fallback);
        }
        catch (Exception ex) { Warn(ex); }
    }

    internal static void Explosion(Vector3 position, string identity, GalriBexWeaponType weapon)
    {
        if (!Active)
            return;

        try
        {
            // Keep one impulse per burst position within a short window.
            for (int index = 0; index < Blasts.Length; index++)
                if (Blasts[index].Seen &&
                    Time.time - Blasts[index].At < 0.2f &&
                    (Blasts[index].Position - position).sqrMagnitude < 0.01f)
                    return;
            Blasts[_blastNext] = new Blast { Seen = true, Position = position, At = Time.time };
            _blastNext = (_blastNext + 1) % Blasts.Length;

            // Explosion strength is resolved with the explosive flag set and the weapon type name
            // as its class.
            GalriBex.Milsim.CurtainDriver.NotifyExplosion(position,
                ClothStrengthTable.Resolve(true, identity, weapon.ToString(), "", false), 0f);
        }
        catch (Exception exception)
        {
            Warn(exception);
        }
    }

    /// <summary>
    /// Recent contact keyed by the native attack pointer and the frame it arrived in; Seen
    /// distinguishes filled slots from cleared ones.
    /// </summary>
    private struct Contact
    {
        internal nint Attack;
        internal Vector3 Position;
        internal int Frame;
        internal bool Seen;
    }

    /// <summary>
    /// Mutable per-shot record shared by reference between the dictionary and the trace and miss
    /// helpers.
    /// </summary>
    private sealed class Flight
    {
        internal Vector3 Muzzle;
        internal Vector3 Direction;
        internal Vector3 LastObserved;
        internal Vector3 PathStart;
        internal Transform Owner, Gun;
        internal float Strength, ExpiresAt;
        internal int Mask;
        internal bool Hit;
        internal readonly HashSet<int> Visited = new();
    }

    private struct Blast
    {
        internal Vector3 Position;
        internal float At;
        internal bool Seen;
    }

    /// <summary>
    /// Serves as its own enumerator to avoid allocation: GetEnumerator resets the single shared
    /// index, so one enumeration runs at a time.
    /// </summary>
    private sealed class RemoteBodies : IEnumerable<Transform>, IEnumerator<Transform>
    {
        /// <summary>
        /// Room for 128 peers at six transforms each without growing.
        /// </summary>
        private readonly List<Transform> _items = new(6 * 128);
        private int _index;
        internal void Clear() => _items.Clear();
        internal void Add(Transform value) { if (value) _items.Add(value); }

        /// <summary>
        /// Finds the body nearest any cloth bounds (SqrDistance is zero inside a box) and swaps it
        /// into index 0; when that body is already first or none is found, the order stays.
        /// </summary>
        internal void PrioritizeClothContact()
        {
            int nearest = -1;
            float nearestDistance = float.PositiveInfinity;
            for (int index = 0; index < _items.Count; index++)
            {
                if (!_items[index])
                    continue;
                Vector3 position = _items[index].position;
                foreach (Bounds bounds in ClothBounds)
                {
                    float distance = bounds.SqrDistance(position);
                    if (distance < nearestDistance)
                    {
                        nearestDistance = distance;
                        nearest = index;
                    }
                }
            }
            if (nearest > 0)
            {
                Transform first = _items[0];
                _items[0] = _items[nearest];
                _items[nearest] = first;
            }
        }

        public Transform Current => _items[_index];
        object System.Collections.IEnumerator.Current => Current;
        public IEnumerator<Transform> GetEnumerator() { _index = -1; return this; }
        System.Collections.IEnumerator System.Collections.IEnumerable.GetEnumerator() => GetEnumerator();
        public bool MoveNext() => ++_index < _items.Count;
        public void Reset() => _index = -1;
        public void Dispose() { }
    }

    private static readonly List<int> ExpiredFlights = new();
    /// <summary>
    /// Rebuilt at most every 0.1 s of unscaled time; between rebuilds the cached list is returned.
    /// Without an active network the list is cleared and empty.
    /// </summary>
    private static IEnumerable<Transform> GetRemoteBodies()
    {
        if (Time.unscaledTime < _nextRemoteRefresh)
            return Bodies;
        _nextRemoteRefresh = Time.unscaledTime + 0.1f;
        Bodies.Clear();
        if (!FusionSync.FusionSyncCompat.IsNetworkActive())
            return Bodies;
        foreach (FusionSync.FusionSyncPeer peer in FusionSync.FusionSyncModule.Peers)
        {
            // Peers without a resolvable rig or physics rig contribute nothing; Add drops missing
            // head or hand transforms.
            if (!FusionSync.FusionSyncCompat.TryGetRemoteRig(peer.SmallId, out RigManager rig) || !rig || !rig.physicsRig)
                continue;
            PhysicsRig physics = rig.physicsRig;
            Bodies.Add(physics.m_head);
            Bodies.Add(physics.leftHand ? physics.leftHand.transform : null);
            Bodies.Add(physics.rightHand ? physics.rightHand.transform : null);
        }
        Bodies.PrioritizeClothContact();
        return Bodies;
    }

    private static readonly List<Bounds> ClothBounds = new();

    /// <summary>
    /// Only the first exception per level is logged, since OnLevelLoaded clears the flag; later
    /// ones are swallowed silently.
    /// </summary>
    private static void Warn(Exception e)
    {
        if (_warned)
            return;
        _warned = true;
        MelonLogger.Warning("[WarTerrainCloth] " + e.GetType().Name + ": " + e.Message);
    }
}
