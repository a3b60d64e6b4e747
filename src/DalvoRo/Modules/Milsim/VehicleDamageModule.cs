/*
 * Tracks spawned vehicles, turns explosion hits into hull health and damage stages, and carries
 * each destroyed hull through smoke and fire effects, a static wreck snapshot and a later despawn.
 * A spawned poolee is matched to an expected-spawn claim, a configured definition or a shape
 * check, then indexed by root, network entity and destructible receiver in shared static
 * dictionaries. Update runs each tick and staggers entity resolution, speed caps, burn damage,
 * wreck aging, pending remote state, heartbeats and idle cleanup. Offline or on the host, damage
 * is applied locally and broadcast with a rising sequence; remote clients apply only received
 * state.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Text.Json;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Vehicle;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Platforms;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// All state is static and shared by every tracked vehicle. OnSceneReady must run before a scene's
/// vehicles are tracked, and Update must run each frame for timers, effects and wreck aging to
/// advance.
/// </summary>
internal static class VehicleDamageModule
{
    /// <summary>
    /// Only grows: each registered hull ORs its collider layers in, and nothing in this class
    /// clears it, not even ResetRuntime or ClearTracking.
    /// </summary>
    internal static int HullLayerMask { get; private set; }

    /// <summary>
    /// Anti-tank warhead hits needed to destroy a hull. Light takes 1 hit and LightArmor takes 2.
    /// Every other class, including MediumArmor and HeavyArmor, takes 3.
    /// </summary>
    internal static int ArmorHitsToDestroy(VehicleArmorClass armor) => armor switch
    {
        VehicleArmorClass.Light => 1,
        VehicleArmorClass.LightArmor => 2,
        _ => 3
    };

    /// <summary>
    /// Seconds an expected-spawn claim waits for its poolee before PruneExpectedSpawns drops it.
    /// </summary>
    private const float ExpectedSpawnLifetime = 8f;
    /// <summary>
    /// A spawned poolee can claim an expectation only within this many metres of the claimed
    /// position, and the nearest qualifying claim wins.
    /// </summary>
    private const float ExpectedSpawnDistance = 15f;
    /// <summary>
    /// Period for host entity-id resolution and for pending remote-state scans. Setting
    /// _nextRemoteResolveAt to zero forces a scan on the next Update.
    /// </summary>
    private const float RemoteResolveInterval = 0.35f;
    /// <summary>
    /// The host rebroadcasts every networked vehicle's state at this interval, even when nothing
    /// has changed. ApplyRemoteState accepts an equal sequence, so a repeated state is applied
    /// again harmlessly.
    /// </summary>
    private const float StateHeartbeatInterval = 5f;
    /// <summary>
    /// Damaged vehicles have their rigidbody speed capped at most ten times a second rather than
    /// every frame.
    /// </summary>
    private const float MobilityEnforcementInterval = 0.1f;
    /// <summary>
    /// A non-warhead hit counts as a repeat if it matches a recent hit on the same vehicle and
    /// kind. It must fall within 0.075 s and 0.75 m, and its magnitude must be within 5% (at least
    /// 0.5).
    /// </summary>
    private const float DamageDedupeSeconds = 0.075f;
    private const float DamageDedupeDistance = 0.75f;
    /// <summary>
    /// A warhead hit within 0.35 s and 3 m of the previous one is dropped, so one warhead reported
    /// twice counts as a single hit.
    /// </summary>
    private const float AntiTankWarheadDedupeSeconds = 0.35f;
    private const float AntiTankWarheadDedupeDistance = 3f;
    /// <summary>
    /// Among vehicles caught in an anti-tank blast, only the closest one whose surface lies within
    /// 4.25 m takes the warhead hit.
    /// </summary>
    private const float AntiTankDirectHitRadius = 4.25f;
    /// <summary>
    /// Explosive damage is 70 × sqrt(power / 300) × proximity^1.5. A 300-power blast touching the
    /// hull does 70 HP, and a 1200-power blast touching it does 140 HP.
    /// </summary>
    private const float ExplosiveReferencePower = 300f;
    private const float ExplosiveContactDamage = 70f;
    /// <summary>
    /// Damaged vehicles keep 35% of their captured torque and top speeds, and EnforceMobilityStates
    /// clamps their bodies to 12 m/s.
    /// </summary>
    private const float DamagedMobilityScale = 0.35f;
    private const float DamagedMaxSpeed = 12f;
    /// <summary>
    /// Cap on both tracked vehicles and queued expected-spawn claims. A full claim queue drops its
    /// oldest entry, while a full tracker refuses new vehicles.
    /// </summary>
    private const int MaxTrackedVehicles = 32;
    /// <summary>
    /// A seated object with no configuration and no wheel colliders counts as a vehicle only if its
    /// solid collider bounds reach 2.5 m on some axis.
    /// </summary>
    private const float MinVehicleBoundsSize = 2.5f;
    /// <summary>
    /// Child name of the effect root. CleanupStaleEffect looks it up on registration to remove an
    /// effect left under the same root.
    /// </summary>
    private const string EffectObjectName = "GalriBex_VehicleDamageFX";
    /// <summary>
    /// Remote state for an entity whose poolee is still not found after 20 s is discarded.
    /// </summary>
    private const float PendingRemoteStateLifetime = 20f;

    // Burning vehicles hurt the local player on a fixed tick: standing close to the
    // fire costs health in proportion to distance, sitting inside a burning wreck costs more.
    private const float BurnTickInterval = 1f;
    private const float BurnProximityRadius = 3.4f;
    private const float BurnTraumaNearby = 1.2f;
    private const float BurnTraumaSeated = 3.5f;
    /// <summary>
    /// Nearby trauma is 1.2 × (1 − distance / 3.4), and anything under 0.5 is skipped. Only heads
    /// within about 1.98 m are burned: at 2 m the value is 1.2 × 0.41 ≈ 0.49.
    /// </summary>
    private const float MinBurnTrauma = 0.5f;
    /// <summary>
    /// Next time the burn tick may run; UpdateBurningWreckDamage advances it by BurnTickInterval
    /// each time it fires.
    /// </summary>
    private static float _nextBurnTickAt;
    /// <summary>
    /// Child object names that FindEffectSystem looks up under the effect root to reach the plume
    /// and ember systems after creation.
    /// </summary>
    private const string SmokePlumeObjectName = "GalriBex_VehicleSmokePlume";
    private const string FireObjectName = "GalriBex_VehicleFire";
    private const string EmberObjectName = "GalriBex_VehicleEmbers";

    // Authored budgets keep a burning vehicle a VFX feature instead of a particle storm.
    private const int SmokeCoreMaxParticles = 130;
    private const int SmokePlumeMaxParticles = 190;
    private const int FireMaxParticles = 90;
    private const int EmberMaxParticles = 50;
    /// <summary>
    /// Flicker scales the light between about 62% and 100% of this value; a destroyed vehicle's
    /// light starts at exactly this value.
    /// </summary>
    private const float FireLightBaseIntensity = 2.2f;
    private const float FireAudioVolume = 0.055f;
    /// <summary>
    /// The generated fire loop holds 22050 × 4 = 88200 mono samples.
    /// </summary>
    private const int FireAudioSampleRate = 22050;
    private const int FireAudioSeconds = 4;

    // Health fractions at which the smoke stages step up.
    private const float LightSmokeHealthFraction = 0.85f;
    /// <summary>
    /// For a 1600 HP hull, 1360 HP or less reads at least Damaged, and 640 HP or less reads at
    /// least HeavilyDamaged.
    /// </summary>
    private const float HeavySmokeHealthFraction = 0.40f;

    /// <summary>
    /// On the host, an undamaged, unoccupied vehicle is despawned after 120 s with no contact.
    /// Contact means no player within 12 m and no movement beyond 0.75 m from its reference point;
    /// checks run every 2 s.
    /// </summary>
    private const float IdleVehicleDespawnSeconds = 120f;
    private const float IdleVehicleCheckInterval = 2f;
    private const float IdleVehicleMovementMeters = 0.75f;
    private const float IdleVehicleProximityMeters = 12f;
    /// <summary>
    /// The replay heading changes only after 0.25 m of horizontal travel, so a parked vehicle keeps
    /// its last direction of travel instead of jittering.
    /// </summary>
    private const float ReplayHeadingMovementMeters = 0.25f;

    /// <summary>
    /// Nesting depth of ReportExplosion. Only the outermost call uses the shared BlastTargets list;
    /// a re-entrant call gets its own list, so the outer loop's targets are not cleared while it
    /// iterates.
    /// </summary>
    private static int _blastDepth;

    /// <summary>
    /// Preference handles created in Init. SavePrefs dereferences them, so it must not run before
    /// Init.
    /// </summary>
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pEnabled;
    private static MelonPreferences_Entry<float> _pDefaultWreckLifetime;
    private static MelonPreferences_Entry<bool> _pInspectorLogging;

    /// <summary>
    /// Live settings read from preferences in Init and written back by SavePrefs; other modules may
    /// change them at runtime.
    /// </summary>
    internal static bool Enabled = true;
    internal static float DefaultWreckLifetime = 90f;
    internal static bool InspectorLogging = true;

    /// <summary>
    /// Lazily built shared assets reused by every effect. ResetRuntime destroys them and nulls them
    /// for rebuilding in the next scene.
    /// </summary>
    private static Material _smokeMaterial;
    private static Material _fireMaterial;
    private static Texture2D _puffTexture;
    private static AudioClip _fireAudioClip;
    /// <summary>
    /// Scene materials borrowed as templates, not owned. ResetRuntime only forgets them and does
    /// not destroy them.
    /// </summary>
    private static Material _donorAlphaMaterial;
    private static Material _donorAdditiveMaterial;
    /// <summary>
    /// Makes the scene scan for donor materials run at most once per scene, even when it finds
    /// nothing.
    /// </summary>
    private static bool _particleSourceResolved;
    /// <summary>
    /// Next-run times for Update's staggered jobs. ClearTracking zeroes most of them, so those jobs
    /// run on the first Update after a reset.
    /// </summary>
    private static float _nextHostEntityResolveAt;
    private static float _nextMobilityEnforcementAt;
    private static float _nextRemoteResolveAt;
    private static float _nextStateHeartbeatAt;
    private static float _nextIdleVehicleCheckAt;
    /// <summary>
    /// Pool of body regions for proximity burns; seated burns always hit the chest instead.
    /// </summary>
    private static readonly MedicalBodyRegion[] BurnRegions =
    {
        MedicalBodyRegion.LeftArm, MedicalBodyRegion.RightArm, MedicalBodyRegion.Chest, MedicalBodyRegion.Abdomen
    };

    /// <summary>
    /// Claims in arrival order; index 0 is the oldest and is the one dropped when the queue is
    /// full.
    /// </summary>
    private static readonly List<ExpectedVehicleSpawn> ExpectedSpawns = new();
    /// <summary>
    /// Primary index, keyed by root GameObject instance id. Every other index points into the same
    /// TrackedVehicle objects, and RemoveVehicle clears all three.
    /// </summary>
    private static readonly Dictionary<int, TrackedVehicle> VehiclesByRoot = new();
    /// <summary>
    /// Holds only vehicles with a positive network entity id, filled at registration, by
    /// ResolveHostEntityIds or by CleanupWreck.
    /// </summary>
    private static readonly Dictionary<int, TrackedVehicle> VehiclesByEntity = new();
    /// <summary>
    /// Maps each ObjectDestructible instance id to its vehicle so TryReceiveAttack can resolve a
    /// hit receiver in one lookup.
    /// </summary>
    private static readonly Dictionary<int, TrackedVehicle> VehiclesByReceiver = new();
    /// <summary>
    /// Latest unmatched remote state per entity id; a newer message for the same entity replaces
    /// the older one.
    /// </summary>
    private static readonly Dictionary<int, PendingRemoteState> PendingRemoteStates = new();
    /// <summary>
    /// Sliding window of recent non-warhead hits; IsDuplicateDamage prunes entries older than
    /// DamageDedupeSeconds on each call.
    /// </summary>
    private static readonly List<RecentDamage> RecentDamageEvents = new();
    private static readonly List<BlastTarget> BlastTargets = new();
    /// <summary>
    /// Scratch list shared by PruneDeadVehicles and ResolvePendingRemoteStates. Both clear it
    /// before use, and neither calls the other.
    /// </summary>
    private static readonly List<int> RemoveBuffer = new();
    /// <summary>
    /// Scratch map built by each pending-state scan to pair entity ids with poolees found in the
    /// scene; it is cleared after every scan.
    /// </summary>
    private static readonly Dictionary<int, Poolee> PendingPooleesByEntity = new();
    /// <summary>
    /// Barcodes already dumped by InspectVehicle. The case-insensitive set means one log per
    /// barcode per scene, since ResetRuntime clears it.
    /// </summary>
    private static readonly HashSet<string> InspectedBarcodes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Token 0 means "no claim": ExpectGalriBexSpawn returns 0 on refusal, and CancelExpectedSpawn
    /// ignores it. The counter therefore wraps back to 1 after overflow instead of reaching 0 or
    /// negatives.
    /// </summary>
    private static int _nextExpectedToken = 1;
    private static string _lastStatus = "No GalriBex vehicle registered";
    private static readonly List<StaticWreck> StaticWrecks = new();
    /// <summary>
    /// Hand-off stores for meshes and materials created by BuildStaticWreck. They are keyed by
    /// wreck instance id until PetrifyWreck attaches them to the StaticWreck that owns them.
    /// </summary>
    private static readonly Dictionary<int, List<Mesh>> _pendingOwnedMeshes = new();
    private static readonly Dictionary<int, List<Material>> _pendingOwnedMaterials = new();

    /// <summary>
    /// Static wreck timeline measured from DestroyedAt. Flames stop at 480 s and smoke thins to a
    /// haze at 780 s.
    /// </summary>
    private const float WreckBurnSeconds = 480f;
    private const float WreckSmokeFadeSeconds = 780f;
    /// <summary>
    /// A petrified hull is despawned 1 s after petrify. Failed petrify and failed despawn both
    /// retry after 5 s.
    /// </summary>
    private const float WreckDespawnGraceSeconds = 1f;
    private const float PetrifyRetrySeconds = 5f;
    /// <summary>
    /// From the third petrify attempt, a wreck with no copied renderers is accepted as long as it
    /// has colliders.
    /// </summary>
    private const int MaxPetrifyRetries = 3;

    /// <summary>
    /// Each MakeProfile call builds a fresh instance, so overwriting MaxHealth, as RegisterVehicle
    /// and ApplyRemoteState do, changes only one vehicle.
    /// </summary>
    private sealed class VehicleProfile
    {
        internal string Name;
        internal VehicleArmorClass Armor;
        internal float MaxHealth;
        internal float PiercingMultiplier;
        internal float ExplosionMultiplier;

        internal int HitsToDestroy => ArmorHitsToDestroy(Armor);
        /// <summary>
        /// Even share of health per warhead hit. For example, 1600 HP over 3 hits is about 533 HP
        /// per hit.
        /// </summary>
        internal float AntiTankDamage => MaxHealth / Math.Max(1, HitsToDestroy);
    }

    /// <summary>
    /// A claim registered before a vehicle is spawned, carrying the profile and team that
    /// NotifyPooleeSpawned gives the matching poolee.
    /// </summary>
    private sealed class ExpectedVehicleSpawn
    {
        internal int Token;
        /// <summary>
        /// Set for managed-mode pre-spawns. When matched, the tracked vehicle is marked
        /// InitialAwaitingUse and MilsimModule is told the token.
        /// </summary>
        internal bool InitialAllocation;
        internal string Barcode;
        internal string DisplayName;
        internal Vector3 Position;
        internal VehicleProfile Profile;
        internal float WreckLifetime;
        internal bool ExplodesOnDestroy;
        internal float ExpiresAt;

        // A managed game mode pre-spawns one vehicle per owning team, so two teams can
        // each own the same vehicle barcode.
        internal MilsimTeam Team;
    }

    /// <summary>
    /// Runtime record for one tracked vehicle: identity, health, stage, timers, captured component
    /// state to restore, and the attached effect.
    /// </summary>
    private sealed class TrackedVehicle
    {
        /// <summary>
        /// Exempts a managed pre-spawn from idle cleanup until someone sits in it or it loses
        /// health.
        /// </summary>
        internal bool InitialAwaitingUse;
        /// <summary>
        /// Instance id of the poolee root and the key in VehiclesByRoot; a negated RootId keys
        /// dedupe entries before an entity id exists.
        /// </summary>
        internal int RootId;
        /// <summary>
        /// Network entity id; zero or negative means not yet resolved, which blocks broadcasts and
        /// entity lookups.
        /// </summary>
        internal int EntityId;
        internal Poolee Poolee;
        internal GameObject Root;
        internal string Barcode;
        internal string DisplayName;
        internal VehicleProfile Profile;
        /// <summary>
        /// Current hull health, kept within zero and Profile.MaxHealth.
        /// </summary>
        internal float Health;
        internal VehicleDamageStage Stage;
        internal float WreckLifetime;
        internal bool ExplodesOnDestroy;
        /// <summary>
        /// Warhead hits taken so far; ApplyAntiTankHit caps it at the profile's hits-to-destroy,
        /// and ApplyRemoteState clamps it to 0..3.
        /// </summary>
        internal int AntiTankHitCount;
        /// <summary>
        /// Time and point of the last warhead hit; -1 means none yet, which
        /// IsDuplicateAntiTankWarhead treats as no repeat.
        /// </summary>
        internal float LastAntiTankHitAt = -1f;
        internal Vector3 LastAntiTankHitPoint;
        /// <summary>
        /// Set to -1 on destruction; the wreck's end is driven by petrify and cleanup timers
        /// instead.
        /// </summary>
        internal float WreckExpiresAt = -1f;
        /// <summary>
        /// Rises with every authoritative hit and is broadcast. Clients ignore state older than
        /// what they hold.
        /// </summary>
        internal int Sequence;
        /// <summary>
        /// Earliest time Update or a retry may despawn this vehicle. It is set 1 s after petrify
        /// and pushed 5 s forward after a failed despawn.
        /// </summary>
        internal float NextCleanupAttemptAt;
        internal MilsimTeam Team;
        /// <summary>
        /// Last time the idle check saw contact or damage, set at registration; idle despawn fires
        /// 120 s after it.
        /// </summary>
        internal float LastContactAt = -1f;
        /// <summary>
        /// Reference point for idle movement; cleared when the vehicle is damaged so the next check
        /// starts a new reference.
        /// </summary>
        internal Vector3 LastIdlePosition;
        internal bool HasIdlePosition;
        /// <summary>
        /// Last sampled position and derived heading for replay snapshots, maintained by
        /// ResolveReplayHeading.
        /// </summary>
        internal Vector3 LastReplayPosition;
        internal bool HasLastReplayPosition;
        internal float LastReplayHeadingDegrees;
        internal bool HasLastReplayHeading;
        /// <summary>
        /// Time of destruction; -1 until destroyed. Petrify timing and static wreck age both count
        /// from it.
        /// </summary>
        internal float DestroyedAt = -1f;
        /// <summary>
        /// Set once the static wreck exists. After that, ApplyStage does nothing, and Update
        /// despawns the hidden live hull.
        /// </summary>
        internal bool Petrified;
        internal float NextPetrifyAttemptAt;
        internal int PetrifyAttempts;
        /// <summary>
        /// Destructible components found under the root, with their original damage flags for
        /// restore.
        /// </summary>
        internal ObjectDestructible[] Receivers = Array.Empty<ObjectDestructible>();
        internal ReceiverRestore[] ReceiverRestoreStates = Array.Empty<ReceiverRestore>();
        /// <summary>
        /// Non-trigger colliders under the root, used for blast distance, centre, effect anchor and
        /// layer mask.
        /// </summary>
        internal Collider[] DamageColliders = Array.Empty<Collider>();
        /// <summary>
        /// Conservative sphere radius from the root, used by TryGetSurfaceDistanceWithin as a cheap
        /// reject. It stays 6 only until CacheBoundsRadius replaces it.
        /// </summary>
        internal float BoundsRadius = 6f;
        /// <summary>
        /// Component state captured once at registration. Damage changes the live components, and
        /// RemoveVehicle writes these values back.
        /// </summary>
        internal Atv_WheelColliders[] NativeDrivers = Array.Empty<Atv_WheelColliders>();
        /// <summary>
        /// Renderers turned off by HideLiveShell; RestoreHiddenRenderers turns them back on and
        /// empties the array.
        /// </summary>
        internal Renderer[] HiddenRenderers = Array.Empty<Renderer>();
        internal NativeDriverRestore[] NativeDriverRestoreStates = Array.Empty<NativeDriverRestore>();
        internal GunRestore[] GunRestoreStates = Array.Empty<GunRestore>();
        internal SeatRestore[] SeatRestoreStates = Array.Empty<SeatRestore>();
        internal RigidbodyRestore[] RigidbodyRestoreStates = Array.Empty<RigidbodyRestore>();
        /// <summary>
        /// Root of the smoke, fire, ember, light and audio effect. It is handed to the StaticWreck
        /// on petrify, and these fields are nulled then.
        /// </summary>
        internal GameObject EffectObject;

        // Split plume + flame + embers keep a burning vehicle looking like an incident,
        // not a smudge: thick black smoke, a lick of yellow flame, embers carried up.
        internal ParticleSystem Smoke;
        internal ParticleSystem Fire;
        internal Light FireLight;
        internal AudioSource FireAudio;
    }

    /// <summary>
    /// Original damage flags of one destructible, written back when the vehicle stops being
    /// tracked.
    /// </summary>
    private sealed class ReceiverRestore
    {
        internal ObjectDestructible Receiver;
        internal bool DamageFromAttack;
        internal bool DamageFromImpact;
    }

    /// <summary>
    /// Original driving values of one wheel-collider driver. Damaged mobility scales from these
    /// rather than from the current values, so repeated calls do not compound.
    /// </summary>
    private sealed class NativeDriverRestore
    {
        internal Atv_WheelColliders Driver;
        internal bool Enabled;
        internal float MaxTorque;
        internal float TopSpeed;
        internal float TopReverseSpeed;
        internal float HandBrake;
    }

    private sealed class GunRestore
    {
        internal Gun Gun;
        internal bool Enabled;
    }

    private sealed class SeatRestore
    {
        internal Seat Seat;
        internal bool Enabled;
    }

    private sealed class RigidbodyRestore
    {
        internal Rigidbody Body;
        internal RigidbodyConstraints Constraints;
        internal float Drag;
        internal float AngularDrag;
        internal bool IsKinematic;
    }

    /// <summary>
    /// Network state received before its poolee was registered locally, timestamped for the 20 s
    /// expiry.
    /// </summary>
    private sealed class PendingRemoteState
    {
        internal GalriBexVehicleDamageData Data;
        internal float ReceivedAt;
    }

    /// <summary>
    /// A vehicle within a blast's search radius, with its nearest surface distance, collected
    /// before any damage is applied.
    /// </summary>
    private readonly struct BlastTarget
    {
        internal readonly TrackedVehicle Vehicle;
        internal readonly float Distance;

        internal BlastTarget(TrackedVehicle vehicle, float distance)
        {
            Vehicle = vehicle;
            Distance = distance;
        }
    }

    /// <summary>
    /// One recorded non-warhead hit used to drop near-identical hits reported again within the
    /// dedupe window.
    /// </summary>
    private readonly struct RecentDamage
    {
        internal readonly int VehicleKey;
        internal readonly VehicleDamageKind Kind;
        internal readonly Vector3 Position;
        internal readonly float Magnitude;
        internal readonly float At;

        internal RecentDamage(int vehicleKey, VehicleDamageKind kind, Vector3 position, float magnitude, float at)
        {
            VehicleKey = vehicleKey;
            Kind = kind;
            Position = position;
            Magnitude = magnitude;
            At = at;
        }
    }

    /// <summary>
    /// A petrified wreck no longer tied to any poolee. It owns its copied meshes, cloned materials
    /// and the moved effect, and DestroyStaticWreck frees them.
    /// </summary>
    private sealed class StaticWreck
    {
        internal GameObject Root;
        internal string DisplayName;
        internal int Seed;
        internal float DestroyedAt;
        internal bool FireStopped;
        internal bool SmokeFaded;
        internal GameObject EffectObject;
        internal ParticleSystem Smoke;
        internal ParticleSystem Fire;
        internal Light FireLight;
        internal AudioSource FireAudio;
        internal readonly List<Mesh> OwnedMeshes = new();
        internal readonly List<Material> OwnedMaterials = new();

        /// <summary>
        /// Seconds since the original vehicle was destroyed; this drives the fire-out and
        /// smoke-fade phases.
        /// </summary>
        internal float Age => GalriBexClock.Now - DestroyedAt;
        internal bool Burning => !FireStopped;
    }

    /// <summary>
    /// Count of tracked vehicles in any stage, including destroyed and petrified ones still
    /// awaiting despawn.
    /// </summary>
    internal static int TrackedCount => VehiclesByRoot.Count;

    /// <summary>
    /// Refills output with one snapshot per live, active vehicle that has someone seated. The id is
    /// the root instance id in invariant text, and a blank name becomes "Vehicle".
    /// </summary>
    internal static void CaptureMannedReplaySnapshots(List<MannedVehicleReplaySnapshot> output)
    {
        if (output == null)
            return;

        output.Clear();
        foreach (var vehicle in VehiclesByRoot.Values)
        {
            try
            {
                // A vehicle that throws while being read is skipped by the empty catch, so one bad
                // vehicle cannot stop the others from being captured.
                if (vehicle == null ||
                    !IsVehicleAlive(vehicle) ||
                    vehicle.Root == null ||
                    !vehicle.Root.activeInHierarchy)
                    continue;
                if (!IsAnyoneSeatedIn(vehicle))
                    continue;
                Transform transform = vehicle.Root.transform;
                Vector3 position = transform.position;
                // Non-finite positions are skipped because they would poison replay data; heading
                // is only sampled for vehicles that pass this check.
                if (float.IsNaN(position.x) || float.IsInfinity(position.x) ||
                    float.IsNaN(position.y) || float.IsInfinity(position.y) ||
                    float.IsNaN(position.z) || float.IsInfinity(position.z))
                    continue;
                MilsimTeam team = vehicle.Team;
                output.Add(new MannedVehicleReplaySnapshot(
                    vehicle.RootId.ToString(CultureInfo.InvariantCulture),
                    string.IsNullOrWhiteSpace(vehicle.DisplayName) ? "Vehicle" : vehicle.DisplayName,
                    MilsimFactions.GetId(team), MilsimExtensions.DisplayName(team),
                    MilsimExtensions.Tag(team), MilsimExtensions.TeamHex(team),
                    MilsimFactions.GetSide(team), position, ResolveReplayHeading(vehicle, transform, position),
                    vehicle.Stage.ToString()));
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Derives heading from horizontal travel since the last sample, falling back to the
    /// transform's yaw. For example, a move from (0,0,0) to (1,0,1) gives atan2(1,1) = 45°, and a
    /// move to (-1,0,0) gives −90°, wrapped to 270°.
    /// </summary>
    private static float ResolveReplayHeading(TrackedVehicle vehicle, Transform transform, Vector3 position)
    {
        // With no record to update, this returns the transform yaw in 0..360, or 0 when there is
        // no transform.
        if (vehicle == null)
            return transform == null ? 0f : Mathf.Repeat(transform.eulerAngles.y, 360f);

        if (vehicle.HasLastReplayPosition)
        {
            Vector3 delta = position - vehicle.LastReplayPosition;
            delta.y = 0f;
            if (delta.sqrMagnitude >= ReplayHeadingMovementMeters * ReplayHeadingMovementMeters)
            {
                vehicle.LastReplayHeadingDegrees = Mathf.Repeat(
                    Mathf.Atan2(delta.x, delta.z) * Mathf.Rad2Deg,
                    360f);
                vehicle.HasLastReplayHeading = true;
            }
        }

        // The sample is updated even when the move was too short, so small drifts never add up
        // into a false heading change.
        vehicle.LastReplayPosition = position;
        vehicle.HasLastReplayPosition = true;

        if (vehicle.HasLastReplayHeading)
            return vehicle.LastReplayHeadingDegrees;

        return transform == null ? 0f : Mathf.Repeat(transform.eulerAngles.y, 360f);
    }

    internal static string LastStatus => _lastStatus;

    /// <summary>
    /// Creates the preference category and entries, then loads the live fields. Wreck lifetime is
    /// clamped to 10..600 s, so a stored 5 s becomes 10 s.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_VehicleDamage");
        _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
        _pDefaultWreckLifetime = _prefs.CreateEntry("DefaultWreckLifetimeSeconds", DefaultWreckLifetime);
        _pInspectorLogging = _prefs.CreateEntry("InspectorLogging", InspectorLogging);

        Enabled = _pEnabled.Value;
        DefaultWreckLifetime = Mathf.Clamp(_pDefaultWreckLifetime.Value, 10f, 600f);
        InspectorLogging = _pInspectorLogging.Value;

        MelonLogger.Msg("[VehicleDamage] Rocket-only three-hit damage ready | persistent wrecks");
    }

    /// <summary>
    /// Writes the live fields back and saves the category. It relies on Init having created the
    /// entries.
    /// </summary>
    internal static void SavePrefs()
    {
        _pEnabled.Value = Enabled;
        _pDefaultWreckLifetime.Value = Mathf.Clamp(DefaultWreckLifetime, 10f, 600f);
        _pInspectorLogging.Value = InspectorLogging;
        _prefs.SaveToFile(false);
    }

    /// <summary>
    /// A new scene starts with no tracking, static wrecks, cached effect assets or inspected
    /// barcodes.
    /// </summary>
    internal static void OnSceneReady()
    {
        ResetRuntime();
    }

    /// <summary>
    /// Disabling the mod or this module drops all tracking and restores captured component state.
    /// It does not clear cached materials, unlike OnSceneReady.
    /// </summary>
    internal static void OnRuntimeSettingsChanged()
    {
        if (!GalriBexRuntime.ModEnabled || !Enabled)
            ClearTracking();
    }

    /// <summary>
    /// Registers a claim that the next matching poolee near position gets this definition's
    /// profile, name, wreck lifetime and team. It returns the claim token, or 0 when disabled or
    /// given no barcode.
    /// </summary>
    internal static int ExpectGalriBexSpawn(
        MilsimLoadouts.VehicleDefinition definition,
        Vector3 position,
        MilsimTeam team = MilsimTeam.Unassigned,
        bool initialAllocation = false)
    {
        if (!Enabled || definition == null || string.IsNullOrWhiteSpace(definition.Barcode))
            return 0;

        // Stale claims are pruned first, so the size cap counts only live claims. A full queue
        // sheds its oldest claim rather than refusing the new one.
        PruneExpectedSpawns();
        if (ExpectedSpawns.Count >= MaxTrackedVehicles)
            ExpectedSpawns.RemoveAt(0);

        // Post-increment hands out the current value. If the counter has wrapped to zero or below,
        // it restarts at 1 so later tokens are never 0.
        int token = _nextExpectedToken++;
        if (_nextExpectedToken <= 0)
            _nextExpectedToken = 1;

        VehicleProfile profile = ResolveProfile(definition);

        ExpectedSpawns.Add(new ExpectedVehicleSpawn
        {
            Token = token,
            InitialAllocation = initialAllocation,
            Barcode = NormalizeBarcode(definition.Barcode),
            DisplayName = string.IsNullOrWhiteSpace(definition.Name)
                ? ShortBarcode(definition.Barcode)
                : definition.Name.Trim(),
            Position = position,
            Profile = profile,
            WreckLifetime = definition.WreckLifetimeSeconds > 0f
                ? Mathf.Clamp(definition.WreckLifetimeSeconds, 10f, 600f)
                : DefaultWreckLifetime,
            ExplodesOnDestroy = definition.ExplodesOnDestroy,
            ExpiresAt = GalriBexClock.Now + ExpectedSpawnLifetime,
            Team = team
        });

        return token;
    }

    // How many not-yet-tracked pre-spawn claims exist for this team+barcode.
    internal static int PendingInitialCount(MilsimTeam team, string barcode)
    {
        return ExpectedSpawns.Count(e =>
            e.InitialAllocation && e.Team == team &&
            string.Equals(e.Barcode, barcode, StringComparison.OrdinalIgnoreCase));
    }

    /// <summary>
    /// Removes every queued claim with this token; 0 is ignored as the refusal value.
    /// </summary>
    internal static void CancelExpectedSpawn(int token)
    {
        if (token == 0)
            return;

        ExpectedSpawns.RemoveAll(expected => expected != null && expected.Token == token);
    }

    /// <summary>
    /// Entry point for every spawned poolee. It decides whether the poolee is a vehicle and how to
    /// profile it, then registers it with full health.
    /// </summary>
    internal static void NotifyPooleeSpawned(Poolee poolee)
    {
        // The platform registry is told about every spawn before this module's enabled and active
        // checks.
        PlatformRegistry.NotifyPooleeSpawned(poolee);
        if (!Enabled || poolee == null || !poolee.gameObject.activeInHierarchy)
            return;
        // On a remote client, a spawn may be the poolee that parked remote state is waiting for,
        // so the next Update scans immediately.
        if (FusionSyncModule.NetworkActive && !MilsimModule.CanManage)
            _nextRemoteResolveAt = 0f;

        try
        {
            PruneExpectedSpawns();

            string barcode = NormalizeBarcode(poolee.SpawnableCrate?.Barcode?.ID);
            if (string.IsNullOrWhiteSpace(barcode))
                return;

            Vector3 position = poolee.transform.position;
            int matchIndex = -1;
            float bestDistance = float.MaxValue;

            // Only a host or offline player matches claims, through the CanManage loop condition.
            // Clients leave match null and fall back to configuration or the shape check.
            for (int i = 0; MilsimModule.CanManage && i < ExpectedSpawns.Count; i++)
            {
                ExpectedVehicleSpawn expected = ExpectedSpawns[i];
                if (expected == null || !string.Equals(expected.Barcode, barcode, StringComparison.OrdinalIgnoreCase))
                    continue;

                float distance = Vector3.Distance(position, expected.Position);
                // Claims farther than 15 m are ignored, and a later claim replaces the current
                // best only if strictly closer. On a tie, the earliest queued claim is kept.
                if (distance > ExpectedSpawnDistance || distance >= bestDistance)
                    continue;

                matchIndex = i;
                bestDistance = distance;
            }

            ExpectedVehicleSpawn match = null;
            // The matched claim is removed so a second poolee with the same barcode cannot take
            // it.
            if (matchIndex >= 0)
            {
                match = ExpectedSpawns[matchIndex];
                ExpectedSpawns.RemoveAt(matchIndex);
            }

            MilsimLoadouts.VehicleDefinition definition = null;
            // A poolee is tracked only if it matched a claim, its barcode is configured in a
            // faction pool, or its components look like a vehicle; otherwise it is ignored.
            if (match == null &&
                !TryGetConfiguredVehicle(barcode, out definition) &&
                !LooksLikeVehicle(poolee.gameObject))
                return;

            VehicleProfile profile;
            string displayName;
            float wreckLifetime;
            bool explodesOnDestroy;
            MilsimTeam vehicleTeam = MilsimTeam.Unassigned;

            if (match != null)
            {
                profile = match.Profile;
                displayName = match.DisplayName;
                wreckLifetime = match.WreckLifetime;
                explodesOnDestroy = match.ExplodesOnDestroy;
                vehicleTeam = match.Team;
            }
            else if (definition != null)
            {
                profile = ResolveProfile(definition);
                displayName = string.IsNullOrWhiteSpace(definition.Name) ? ShortBarcode(barcode) : definition.Name.Trim();
                wreckLifetime = definition.WreckLifetimeSeconds > 0f
                    ? Mathf.Clamp(definition.WreckLifetimeSeconds, 10f, 600f)
                    : DefaultWreckLifetime;
                explodesOnDestroy = definition.ExplodesOnDestroy;
                // An unclaimed configured vehicle takes the owning team from the loadouts, so a
                // client-registered vehicle still gets a team.
                vehicleTeam = MilsimLoadouts.FindVehicleOwnerTeam(barcode);
            }
            else
            {
                // Auto-detected vehicles are profiled from their crate title plus barcode. For
                // example, a title containing "APC" yields the APC/IFV profile.
                string title = ResolveCrateTitle(poolee);
                profile = ResolveProfileText(title + " " + barcode);
                displayName = string.IsNullOrWhiteSpace(title) ? ShortBarcode(barcode) : title;
                wreckLifetime = DefaultWreckLifetime;
                explodesOnDestroy = false;

                MelonLogger.Msg($"[VehicleDamage] Auto-detected vehicle '{displayName}' " +
                                $"({ShortBarcode(barcode)}) as profile {profile.Name}");
            }

            // Local registration always starts at full health and sequence 1. Only the host or
            // offline player registers authoritatively.
            RegisterVehicle(poolee,
                entityId: 0,
                barcode,
                displayName,
                profile,
                profile.MaxHealth,
                profile.MaxHealth,
                VehicleDamageStage.Operational,
                wreckLifetime,
                explodesOnDestroy,
                sequence: 1,
                authoritative: MilsimModule.CanManage,
                team: vehicleTeam);

            // The tracked record is found by poolee again because RegisterVehicle returns nothing
            // and may have refused the vehicle at the tracking cap.
            if (match != null && match.InitialAllocation)
            {
                TrackedVehicle tracked = VehiclesByRoot.Values
                    .FirstOrDefault(vehicle => vehicle.Poolee == poolee);
                if (tracked != null)
                {
                    tracked.InitialAwaitingUse = true;
                    MilsimModule.InitialVehicleRegistered(match.Token);
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Failure("Vehicles", "spawn.register",
                "VEHICLE_REGISTRATION_FAILED", $"tracked={VehiclesByRoot.Count} retry=none", ex);
        }
    }

    /// <summary>
    /// Per-frame driver. The early return leaves every timer untouched while disabled, so staggered
    /// jobs run on the first enabled frame.
    /// </summary>
    internal static void Update()
    {
        if (!Enabled || !GalriBexRuntime.ModEnabled)
            return;

        // Claim and dead-vehicle pruning run every frame before any job reads the dictionaries.
        PruneExpectedSpawns();
        PruneDeadVehicles();

        float now = GalriBexClock.Now;

        if (now >= _nextHostEntityResolveAt)
        {
            _nextHostEntityResolveAt = now + RemoteResolveInterval;
            ResolveHostEntityIds();
        }

        if (now >= _nextMobilityEnforcementAt)
        {
            _nextMobilityEnforcementAt = now + MobilityEnforcementInterval;
            EnforceMobilityStates();
        }

        // Light flicker, burn damage and wreck aging run every frame on every peer, so clients see
        // fire and take burns locally.
        UpdateDamageEffectLights();
        UpdateBurningWreckDamage();
        UpdateWreckLifecycle();

        // The scan is skipped entirely when no remote state is parked, which avoids a scene-wide
        // object search.
        if (PendingRemoteStates.Count > 0 && GalriBexClock.Now >= _nextRemoteResolveAt)
        {
            _nextRemoteResolveAt = GalriBexClock.Now + RemoteResolveInterval;
            ResolvePendingRemoteStates();
        }

        // Only the networked host sends heartbeats, and only for vehicles that already have an
        // entity id.
        if (FusionSyncModule.NetworkActive &&
            MilsimModule.CanManage &&
            now >= _nextStateHeartbeatAt)
        {
            _nextStateHeartbeatAt = now + StateHeartbeatInterval;
            foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
            {
                if (vehicle == null || vehicle.EntityId <= 0)
                    continue;
                BroadcastState(vehicle);
            }
        }

        // Everything below changes which vehicles exist, so only the host or offline player runs
        // it.
        if (!MilsimModule.CanManage)
            return;

        if (now >= _nextIdleVehicleCheckAt)
        {
            _nextIdleVehicleCheckAt = now + IdleVehicleCheckInterval;
            UpdateIdleVehicleCleanup();
        }

        // A petrified live hull is despawned once its cleanup time arrives.
        TrackedVehicle despawnCandidate = null;
        // At most one petrified hull is despawned per frame. A failed despawn moves its cleanup
        // time 5 s out, so another hull can be picked on the next frame.
        foreach (TrackedVehicle candidate in VehiclesByRoot.Values)
        {
            if (candidate == null || !candidate.Petrified)
                continue;
            if (GalriBexClock.Now < candidate.NextCleanupAttemptAt)
                continue;
            despawnCandidate = candidate;
            break;
        }

        if (despawnCandidate != null)
            CleanupWreck(despawnCandidate, "wreck cleaned up");
    }

    /// <summary>
    /// Returns true only when the receiver belongs to a live tracked vehicle and still sits under
    /// its root. Any other hit is left to the caller, and a stale mapping is dropped.
    /// </summary>
    internal static bool TryReceiveAttack(ObjectDestructible receiver, Attack attack)
    {
        if (!Enabled || receiver == null || attack == null)
            return false;

        int receiverId;
        try
        {
            // Reading the instance id of a destroyed native object can throw, and that case is
            // treated as not a vehicle.
            receiverId = receiver.GetInstanceID();
        }
        catch
        {
            return false;
        }

        if (!VehiclesByReceiver.TryGetValue(receiverId, out TrackedVehicle vehicle) ||
            !IsVehicleAlive(vehicle) ||
            !receiver.transform.IsChildOf(vehicle.Root.transform))
        {
            VehiclesByReceiver.Remove(receiverId);
            return false;
        }

        return true;
    }

    /// <summary>
    /// Turns a reported explosion into damage on every live, undestroyed vehicle in range. Remote
    /// clients return immediately, leaving damage to the host's broadcasts.
    /// </summary>
    internal static void ReportExplosion(
        Vector3 position,
        float radius,
        float power,
        string sourceName,
        GalriBexWeaponType weaponType = GalriBexWeaponType.Unknown)
    {
        if (!Enabled ||
            VehiclesByRoot.Count == 0 ||
            (FusionSyncModule.NetworkActive && !MilsimModule.CanManage))
            return;

        // The search radius is 1.65 × radius, or sqrt(|power|) × 0.15 when radius is 0.5 or less,
        // clamped to 3..30 m. Radius 4 searches 6.6 m, power 10000 searches 15 m, and power 100
        // gives 1.5, raised to 3.
        float resolvedRadius = Mathf.Clamp(
            radius > 0.5f
                ? radius * 1.65f
                : Mathf.Sqrt(Mathf.Abs(power)) * 0.15f,
            3f,
            30f);
        bool isAntiTankBlast = weaponType == GalriBexWeaponType.AntiTankLauncher;
        List<BlastTarget> targets;
        // Only the outermost call may reuse the shared list; see _blastDepth.
        bool ownsBlastTargets = _blastDepth == 0;
        if (ownsBlastTargets)
        {
            BlastTargets.Clear();
            targets = BlastTargets;
        }
        else
        {
            targets = new List<BlastTarget>();
        }

        _blastDepth++;
        try
        {
            // The direct-hit bound starts at 4.25 m and tightens to each new nearest distance. A
            // vehicle at the same distance as the current holder replaces it.
            TrackedVehicle directHitTarget = null;
            float directHitDistance = AntiTankDirectHitRadius;
            foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
            {
                if (!IsVehicleAlive(vehicle) || vehicle.Stage == VehicleDamageStage.Destroyed)
                    continue;
                // Vehicles are gathered first and damaged afterwards, so a destruction during the
                // damage pass cannot change the dictionary being enumerated.
                if (!TryGetSurfaceDistanceWithin(position, vehicle, resolvedRadius, out float distance))
                    continue;

                targets.Add(new BlastTarget(vehicle, distance));
                if (!isAntiTankBlast || distance > directHitDistance)
                    continue;

                directHitTarget = vehicle;
                directHitDistance = distance;
            }

            for (int i = 0; i < targets.Count; i++)
            {
                BlastTarget target = targets[i];
                // The search radius only selects targets. Damage falloff uses the reported radius,
                // so a hull 5 m from a radius-4 blast is selected but takes no explosive damage.
                bool isDirectAntiTankTarget = isAntiTankBlast && ReferenceEquals(target.Vehicle, directHitTarget);

                // Only the vehicle closest to an anti-tank warhead takes the warhead hit;
                // every other vehicle in range takes plain blast damage.
                SubmitDamage(
                    target.Vehicle,
                    VehicleDamageKind.Explosion,
                    Mathf.Clamp(radius, 0f, 60f),
                    Mathf.Clamp(Mathf.Abs(power), 0f, 100000f),
                    isDirectAntiTankTarget ? (int)weaponType : 0,
                    position,
                    target.Distance,
                    sourceName);
            }
        }
        finally
        {
            // The finally block restores depth and empties the shared list even if damage throws,
            // so the next outermost call starts clean.
            _blastDepth--;
            if (ownsBlastTargets)
                BlastTargets.Clear();
        }
    }

    /// <summary>
    /// Client-side handler for host state. It is applied at once if the entity's vehicle is tracked
    /// and alive; otherwise it is parked for ResolvePendingRemoteStates.
    /// </summary>
    internal static void ReceiveNetworkState(GalriBexVehicleDamageData data)
    {
        if (!Enabled || !FusionSyncModule.NetworkActive || MilsimModule.CanManage || data.EntityId <= 0)
            return;

        if (VehiclesByEntity.TryGetValue(data.EntityId, out TrackedVehicle vehicle) && IsVehicleAlive(vehicle))
        {
            ApplyRemoteState(vehicle, data);
            return;
        }

        // Only the newest state per entity is kept, and the next Update is forced to scan for its
        // poolee.
        PendingRemoteStates[data.EntityId] = new PendingRemoteState
        {
            Data = data,
            ReceivedAt = GalriBexClock.Now
        };
        _nextRemoteResolveAt = 0f;
    }

    /// <summary>
    /// Host-only command that despawns every destroyed tracked vehicle and destroys all static
    /// wrecks. It returns true only when every tracked wreck was removed.
    /// </summary>
    internal static bool ClearAllWrecks(out string result)
    {
        if (!MilsimModule.CanManage)
        {
            result = "Only the lobby host can clear vehicle wrecks";
            return false;
        }

        TrackedVehicle[] wrecks = VehiclesByRoot.Values
            .Where(vehicle => vehicle != null && vehicle.Stage == VehicleDamageStage.Destroyed)
            .ToArray();
        // Static wrecks are destroyed outright, so they all count as cleared and only tracked
        // wrecks can fail.
        int staticCleared = ClearStaticWrecks();
        if (wrecks.Length == 0 && staticCleared == 0)
        {
            result = "No vehicle wrecks to clear";
            return true;
        }

        int cleared = 0;
        foreach (TrackedVehicle vehicle in wrecks)
        {
            // Success is measured by VehiclesByRoot shrinking, because CleanupWreck reports
            // failure only by rescheduling.
            int before = VehiclesByRoot.Count;
            CleanupWreck(vehicle, "wreck cleaned up");
            if (VehiclesByRoot.Count < before)
                cleared++;
        }

        int totalCleared = cleared + staticCleared;
        // For example, 3 tracked wrecks with 1 failure plus 2 static wrecks reports "Cleared 4/5
        // vehicle wreck(s)".
        int totalAttempted = wrecks.Length + staticCleared;
        result = cleared == wrecks.Length
            ? $"Cleared {totalCleared} vehicle wreck(s)"
            : $"Cleared {totalCleared}/{totalAttempted} vehicle wreck(s)";
        MelonLogger.Msg("[VehicleDamage] " + result);
        DiagnosticsTelemetry.Event("vehicle", "wrecks_cleared",
            cleared == wrecks.Length ? "info" : "warning", result);
        return cleared == wrecks.Length;
    }

    /// <summary>
    /// Gate in front of ApplyAuthoritativeDamage that repeats the client check, so damage is only
    /// ever computed where it is authoritative.
    /// </summary>
    private static void SubmitDamage(
        TrackedVehicle vehicle,
        VehicleDamageKind kind,
        float radius,
        float power,
        int weaponType,
        Vector3 hitPoint,
        float surfaceDistance,
        string source)
    {
        if (!IsVehicleAlive(vehicle))
            return;

        if (FusionSyncModule.NetworkActive && !MilsimModule.CanManage)
            return;

        ApplyAuthoritativeDamage(vehicle, kind, radius, power, weaponType, hitPoint, surfaceDistance, source);
    }

    /// <summary>
    /// Applies one hit, advances the sequence, runs any stage change, then logs and broadcasts. A
    /// warhead goes through ApplyAntiTankHit; anything else through ApplyExplosiveHit.
    /// </summary>
    private static void ApplyAuthoritativeDamage(
        TrackedVehicle vehicle,
        VehicleDamageKind kind,
        float radius,
        float power,
        int weaponType,
        Vector3 hitPoint,
        float surfaceDistance,
        string source)
    {
        if (!IsVehicleAlive(vehicle) || vehicle.Stage == VehicleDamageStage.Destroyed)
            return;

        bool isAntiTankWarhead = weaponType == (int)GalriBexWeaponType.AntiTankLauncher;
        // A blast fingerprint used only for dedupe. For example, radius 2 and power 400 give 200 +
        // 20 = 220.
        float magnitude = (radius * 100f) + Mathf.Sqrt(Mathf.Abs(power));
        // Warheads skip the generic window because IsDuplicateAntiTankWarhead checks them with a
        // wider time and distance.
        if (!isAntiTankWarhead && IsDuplicateDamage(vehicle, kind, hitPoint, magnitude))
            return;

        VehicleDamageStage previousStage = vehicle.Stage;
        float previousHealth = vehicle.Health;
        if (isAntiTankWarhead)
        {
            if (IsDuplicateAntiTankWarhead(vehicle, hitPoint))
                return;

            ApplyAntiTankHit(vehicle, hitPoint);
        }
        else if (!ApplyExplosiveHit(vehicle, radius, power, surfaceDistance))
        {
            // A blast too weak or too distant leaves no trace beyond its dedupe entry: no sequence
            // bump, status, log or broadcast.
            return;
        }

        // Damage taken is measured from the health change, which is floored at zero. A warhead
        // hitting an already low hull can report less than its nominal share.
        float damageTaken = Mathf.Max(0f, previousHealth - vehicle.Health);
        // The sequence rises on every applied hit, even one without a stage change, so clients
        // accept the new health.
        vehicle.Sequence++;

        // Computed before ApplyStage so the destruction explosion flag reflects this hit alone;
        // repeated broadcasts later send false.
        bool destructionTransition =
            vehicle.Stage == VehicleDamageStage.Destroyed && previousStage != VehicleDamageStage.Destroyed;
        if (vehicle.Stage != previousStage)
            ApplyStage(vehicle, previousStage, true);

        string penetrationKind = isAntiTankWarhead
            ? $"anti-tank {vehicle.AntiTankHitCount}/3"
            : "explosive";
        _lastStatus = $"{vehicle.DisplayName}: {vehicle.Health:0}/{vehicle.Profile.MaxHealth:0} HP ({vehicle.Stage})";
        if (InspectorLogging)
            MelonLogger.Msg($"[VehicleDamage] Hit {vehicle.DisplayName} | {source} | " +
                            $"-{damageTaken:0.0} HP | {vehicle.Health:0}/{vehicle.Profile.MaxHealth:0} | {vehicle.Stage} | {penetrationKind}");
        DiagnosticsTelemetry.Event(
            "vehicle",
            "damage",
            vehicle.Stage == VehicleDamageStage.Destroyed ? "warning" : "info",
            $"{vehicle.DisplayName} | {source} | {damageTaken:0.0} | {_lastStatus} | {penetrationKind}");
        PerformanceDiagnostics.Increment("vehicle.damage_events");
        // Only the broadcast for the destroying hit asks clients to play the destruction
        // explosion, and only for vehicles that explode on destroy.
        BroadcastState(vehicle, destructionTransition && vehicle.ExplodesOnDestroy);
    }

    /// <summary>
    /// Returns true when a similar hit on this vehicle was recorded within the window; otherwise it
    /// records this hit. Stale entries are pruned during the same backward pass.
    /// </summary>
    private static bool IsDuplicateDamage(
        TrackedVehicle vehicle,
        VehicleDamageKind kind,
        Vector3 position,
        float magnitude)
    {
        float now = GalriBexClock.Now;
        // Vehicles without an entity id use their negated root id as the key, so the two id spaces
        // never collide.
        int key = vehicle.EntityId > 0 ? vehicle.EntityId : -vehicle.RootId;
        bool duplicate = false;

        for (int i = RecentDamageEvents.Count - 1; i >= 0; i--)
        {
            RecentDamage recent = RecentDamageEvents[i];
            if (now - recent.At > DamageDedupeSeconds)
            {
                RecentDamageEvents.RemoveAt(i);
                continue;
            }

            if (recent.VehicleKey != key || recent.Kind != kind)
                continue;
            // The tolerance is 5% of magnitude with a floor of 0.5. Magnitude 220 accepts
            // 209..231, and magnitude 5 accepts 4.5..5.5.
            if (Mathf.Abs(recent.Magnitude - magnitude) > Mathf.Max(0.5f, magnitude * 0.05f))
                continue;
            // No early break, so the whole list is walked and every expired entry is pruned even
            // after a match.
            if ((recent.Position - position).sqrMagnitude <= DamageDedupeDistance * DamageDedupeDistance)
                duplicate = true;
        }

        if (!duplicate)
            RecentDamageEvents.Add(new RecentDamage(key, kind, position, magnitude, now));
        return duplicate;
    }

    /// <summary>
    /// Compares only against the single last warhead hit, which ApplyAntiTankHit updates on each
    /// accepted hit.
    /// </summary>
    private static bool IsDuplicateAntiTankWarhead(TrackedVehicle vehicle, Vector3 hitPoint)
    {
        if (vehicle.LastAntiTankHitAt < 0f ||
            GalriBexClock.Now - vehicle.LastAntiTankHitAt > AntiTankWarheadDedupeSeconds)
            return false;

        return (vehicle.LastAntiTankHitPoint - hitPoint).sqrMagnitude <=
            AntiTankWarheadDedupeDistance * AntiTankWarheadDedupeDistance;
    }

    /// <summary>
    /// Brings effects, mobility and destruction handling in line with the stage just set. The
    /// authoritative flag limits status, telemetry and the destruction blast to the peer that
    /// applied the damage.
    /// </summary>
    private static void ApplyStage(TrackedVehicle vehicle, VehicleDamageStage previousStage, bool authoritative)
    {
        if (!IsVehicleAlive(vehicle))
            return;

        // Once a vehicle petrifies its effects belong to the static snapshot, so any
        // further transition only restates a state already built.
        if (vehicle.Petrified)
            return;

        // Every damaged stage owns an effect. Existing effects retain their started systems,
        // preventing duplicate registration flows from resetting a wreck.
        if (vehicle.Stage >= VehicleDamageStage.Damaged)
            EnsureDamageEffect(vehicle);

        // The mobility penalty is applied only when crossing into Damaged or worse, so it is not
        // re-applied on later transitions.
        if (vehicle.Stage >= VehicleDamageStage.Damaged && previousStage < VehicleDamageStage.Damaged)
            ApplyDamagedMobility(vehicle);

        // Destruction runs once per vehicle: it disables driving, guns, vacant seats and physics,
        // then starts the petrify clock and switches effects to fire.
        if (vehicle.Stage == VehicleDamageStage.Destroyed && previousStage != VehicleDamageStage.Destroyed)
        {
            MilsimModule.NotifyVehicleRosterChanged();
            DisableDestroyedVehicle(vehicle);
            // The wreck now stands until petrify (its static snapshot) takes it - no
            // fixed despawn clock.
            vehicle.WreckExpiresAt = -1f;
            vehicle.DestroyedAt = GalriBexClock.Now;
            // Zero makes the first petrify attempt eligible as soon as the petrify delay elapses.
            vehicle.NextPetrifyAttemptAt = 0f;
            SetEffectSeverity(vehicle, VehicleDamageStage.Destroyed);
            TraceDestroyedEffect(vehicle);

            if (authoritative)
            {
                _lastStatus = vehicle.DisplayName + " destroyed";
                DiagnosticsTelemetry.Event("vehicle", "destroyed", "warning",
                    $"{vehicle.DisplayName} | entity {vehicle.EntityId} | persistent wreck");
                PerformanceDiagnostics.Increment("vehicle.destroyed");
                // The host raises the destruction explosion here; clients raise theirs in
                // ApplyRemoteState when the broadcast carries the trigger flag.
                if (vehicle.ExplodesOnDestroy)
                {
                    ExplosionModule.ReportExplosion(
                        GetVehicleCenter(vehicle),
                        7f,
                        350f,
                        vehicle.DisplayName + " destruction",
                        vehicle.Root.transform);
                }
            }
        }
        else
        {
            SetEffectSeverity(vehicle, vehicle.Stage);
        }
    }

    /// <summary>
    /// Records whether the fire system is playing with an enabled renderer and a usable material
    /// right after destruction. The counters and telemetry expose effects that started invisibly.
    /// </summary>
    private static void TraceDestroyedEffect(TrackedVehicle vehicle)
    {
        try
        {
            var rendererComponent = vehicle.Fire
                ? vehicle.Fire.GetComponent<ParticleSystemRenderer>()
                : null;
            bool playing = vehicle.Fire && vehicle.Fire.isPlaying;
            bool visible = rendererComponent && rendererComponent.enabled;
            bool hasMaterial = rendererComponent && rendererComponent.sharedMaterial;
            bool visibleStart = playing && visible && hasMaterial;
            string materialName = hasMaterial
                ? rendererComponent.sharedMaterial.name
                : "none";

            PerformanceDiagnostics.Increment(visibleStart
                ? "vehicle.fire_visible_started"
                : "vehicle.fire_start_incomplete");
            PerformanceDiagnostics.Trace("vehicle", "fire_started",
                $"{vehicle.DisplayName} | visible {visibleStart} | material {materialName}");
            DiagnosticsTelemetry.Event("vehicle", "fire_started",
                visibleStart ? "info" : "warning",
                $"{vehicle.DisplayName} | playing {playing} | renderer {visible} | material {materialName}");
        }
        catch (Exception ex)
        {
            PerformanceDiagnostics.Trace("vehicle", "fire_start_check_failed", ex.Message);
        }
    }

    /// <summary>
    /// Scales each driver from its captured values, so repeated calls do not compound: 400 torque
    /// becomes 140. Body drag is raised to at least 1.75 and angular drag to at least 0.35.
    /// </summary>
    private static void ApplyDamagedMobility(TrackedVehicle vehicle)
    {
        foreach (NativeDriverRestore restore in vehicle.NativeDriverRestoreStates)
        {
            if (restore?.Driver == null)
                continue;

            try
            {
                restore.Driver.maxTorque = restore.MaxTorque * DamagedMobilityScale;
                restore.Driver.topSpeed = restore.TopSpeed * DamagedMobilityScale;
                restore.Driver.topReverseSpeed = restore.TopReverseSpeed * DamagedMobilityScale;
            }
            catch
            {
            }
        }

        foreach (RigidbodyRestore restore in vehicle.RigidbodyRestoreStates)
        {
            if (restore?.Body == null)
                continue;

            try
            {
                restore.Body.drag = Math.Max(restore.Drag, 1.75f);
                restore.Body.angularDrag = Math.Max(restore.AngularDrag, 0.35f);
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Cuts input and drive on every native driver. Only full destruction also disables the
    /// component, so RestoreMutableState must re-enable it.
    /// </summary>
    private static void DisableKnownMobility(TrackedVehicle vehicle, bool fullyDestroyed)
    {
        foreach (Atv_WheelColliders driver in vehicle.NativeDrivers)
        {
            if (driver == null)
                continue;

            try
            {
                driver.Accelerating = false;
                driver.Deccelerating = false;
                driver.HandBrake = 1f;
                driver.maxTorque = 0f;
                driver.topSpeed = 0f;
                driver.topReverseSpeed = 0f;
                if (fullyDestroyed)
                    driver.enabled = false;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Order matters: driving and guns are cut, vacant seats closed, motion zeroed and frozen, then
    /// bodies made kinematic and put to sleep.
    /// </summary>
    private static void DisableDestroyedVehicle(TrackedVehicle vehicle)
    {
        DisableKnownMobility(vehicle, true);

        foreach (GunRestore restore in vehicle.GunRestoreStates)
        {
            if (restore?.Gun == null)
                continue;

            try
            {
                restore.Gun.enabled = false;
            }
            catch
            {
            }
        }

        CloseVacantSeats(vehicle);
        FreezeVehicleBodies(vehicle);
        SleepVehicleBodies(vehicle);
    }

    /// <summary>
    /// Only vacant seats are disabled, and occupied seats stay usable. UpdateBurningWreckDamage
    /// calls this on every burn tick, so a seat closes once vacated.
    /// </summary>
    private static void CloseVacantSeats(TrackedVehicle vehicle)
    {
        try
        {
            if (vehicle.SeatRestoreStates == null)
                return;
            foreach (SeatRestore restore in vehicle.SeatRestoreStates)
            {
                Seat seat = restore?.Seat;
                if (seat && seat.enabled && !seat.seated)
                    seat.enabled = false;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Kinematic bodies keep collision detection on, so the wreck stays solid while no longer
    /// simulated.
    /// </summary>
    private static void SleepVehicleBodies(TrackedVehicle vehicle)
    {
        try
        {
            if (vehicle.RigidbodyRestoreStates == null)
                return;
            foreach (RigidbodyRestore restore in vehicle.RigidbodyRestoreStates)
            {
                Rigidbody body = restore?.Body;
                if (!body)
                    continue;
                body.isKinematic = true;
                body.detectCollisions = true;
                body.Sleep();
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clearing velocities before FreezeAll stops residual motion from carrying over when the
    /// bodies are restored later.
    /// </summary>
    private static void FreezeVehicleBodies(TrackedVehicle vehicle)
    {
        try
        {
            if (vehicle.RigidbodyRestoreStates == null)
                return;
            foreach (RigidbodyRestore restore in vehicle.RigidbodyRestoreStates)
            {
                Rigidbody body = restore?.Body;
                if (!body)
                    continue;
                body.velocity = Vector3.zero;
                body.angularVelocity = Vector3.zero;
                body.constraints = RigidbodyConstraints.FreezeAll;
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Clamps speed while keeping direction on every body of a damaged vehicle. For example, 20 m/s
    /// becomes 12 m/s along the same heading.
    /// </summary>
    private static void EnforceMobilityStates()
    {
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (!IsVehicleAlive(vehicle) || vehicle.Stage < VehicleDamageStage.Damaged)
                continue;

            foreach (RigidbodyRestore restore in vehicle.RigidbodyRestoreStates)
            {
                Rigidbody body = restore?.Body;
                if (!body)
                    continue;

                try
                {
                    Vector3 velocity = body.velocity;
                    if (velocity.sqrMagnitude > DamagedMaxSpeed * DamagedMaxSpeed)
                        body.velocity = velocity.normalized * DamagedMaxSpeed;
                }
                catch
                {
                }
            }
        }
    }

    /// <summary>
    /// Creates or replaces the tracked record for a poolee, hooks its destructibles and colliders,
    /// captures restorable state and replays a non-operational starting stage. It refuses inactive
    /// poolees and anything past the 32-vehicle cap.
    /// </summary>
    private static void RegisterVehicle(
        Poolee poolee,
        int entityId,
        string barcode,
        string displayName,
        VehicleProfile profile,
        float health,
        float maxHealth,
        VehicleDamageStage stage,
        float wreckLifetime,
        bool explodesOnDestroy,
        int sequence,
        bool authoritative,
        MilsimTeam team = MilsimTeam.Unassigned)
    {
        if (poolee == null || !poolee.gameObject.activeInHierarchy)
            return;

        GameObject root = poolee.gameObject;
        int rootId = root.GetInstanceID();
        // Re-registering the same root first restores the old record's components, so the fresh
        // capture below reads original values rather than damaged ones.
        if (VehiclesByRoot.TryGetValue(rootId, out TrackedVehicle existing))
            RemoveVehicle(existing);

        if (VehiclesByRoot.Count >= MaxTrackedVehicles)
        {
            MelonLogger.Warning($"[VehicleDamage] Vehicle limit {MaxTrackedVehicles} reached; ignoring {displayName}");
            return;
        }

        // Removes an effect object still parented under this root from an earlier registration.
        CleanupStaleEffect(root.transform);

        // A missing profile falls back to an armored transport profile. Max health is then at
        // least 100, or the profile's own value when the argument is zero: 0 with a 700 profile
        // keeps 700, and 50 becomes 100.
        if (profile == null)
            profile = MakeProfile("Transport", VehicleArmorClass.LightArmor, Math.Max(100f, maxHealth), 0.35f, 0.90f);

        profile.MaxHealth = Math.Max(100f, maxHealth > 0f ? maxHealth : profile.MaxHealth);

        TrackedVehicle vehicle = new TrackedVehicle
        {
            RootId = rootId,
            EntityId = entityId,
            Poolee = poolee,
            Root = root,
            Barcode = NormalizeBarcode(barcode),
            DisplayName = string.IsNullOrWhiteSpace(displayName) ? ShortBarcode(barcode) : displayName,
            Profile = profile,
            Health = Mathf.Clamp(health, 0f, profile.MaxHealth),
            Stage = stage,
            WreckLifetime = Mathf.Clamp(wreckLifetime, 10f, 600f),
            ExplodesOnDestroy = explodesOnDestroy,
            Sequence = Math.Max(1, sequence),
            Team = team,
            LastContactAt = GalriBexClock.Now
        };

        // The entity index is filled only when an id is already known; hosts otherwise get it
        // later from ResolveHostEntityIds.
        VehiclesByRoot[rootId] = vehicle;
        if (entityId > 0)
            VehiclesByEntity[entityId] = vehicle;

        InstallDamageReceivers(vehicle);
        InstallDamageColliders(vehicle);
        // Drivers must be collected before CaptureMutableState, which records their original
        // values.
        vehicle.NativeDrivers = root.GetComponentsInChildren<Atv_WheelColliders>(true)
            ?.ToArray() ?? Array.Empty<Atv_WheelColliders>();
        // The capture must happen before ApplyStage, because ApplyDamagedMobility scales from the
        // captured values.
        CaptureMutableState(vehicle);
        InspectVehicle(vehicle);

        // A vehicle registered mid-damage, such as from remote state, replays its stage as if
        // coming from Operational, without authoritative side effects.
        if (stage != VehicleDamageStage.Operational)
            ApplyStage(vehicle, VehicleDamageStage.Operational, false);

        _lastStatus = $"Tracking {vehicle.DisplayName} ({vehicle.Profile.Name}, {vehicle.Profile.MaxHealth:0} HP)";
        MelonLogger.Msg($"[VehicleDamage] Registered {vehicle.DisplayName} | {vehicle.Profile.Name} | " +
                        $"{vehicle.Profile.MaxHealth:0} HP | colliders {vehicle.DamageColliders.Length} | " +
                        $"destructibles {vehicle.Receivers.Length} | entity {entityId}");
        DiagnosticsTelemetry.Event("vehicle", "registered", "info",
            $"{vehicle.DisplayName} | {vehicle.Barcode} | {vehicle.Profile.Name} | entity {entityId}");
        MilsimModule.NotifyVehicleRosterChanged();

        // Offline registration broadcasts nothing. A networked host broadcasts only once an entity
        // id exists, and clients never broadcast.
        if (authoritative && !FusionSyncModule.NetworkActive)
            return;

        if (authoritative && entityId > 0)
            BroadcastState(vehicle);
    }

    /// <summary>
    /// Collects distinct destructibles under the root, saves their flags, switches them to attack
    /// damage only, and maps each to this vehicle for TryReceiveAttack.
    /// </summary>
    private static void InstallDamageReceivers(TrackedVehicle vehicle)
    {
        List<ObjectDestructible> found = new List<ObjectDestructible>();
        try
        {
            found.AddRange(vehicle.Root.GetComponentsInChildren<ObjectDestructible>(true)
                ?.ToArray() ?? Array.Empty<ObjectDestructible>());
        }
        catch
        {
        }

        vehicle.Receivers = found
            .Where(receiver => receiver)
            .Distinct()
            .ToArray();

        List<ReceiverRestore> restores = new List<ReceiverRestore>(vehicle.Receivers.Length);
        foreach (ObjectDestructible receiver in vehicle.Receivers)
        {
            try
            {
                restores.Add(new ReceiverRestore
                {
                    Receiver = receiver,
                    DamageFromAttack = receiver.damageFromAttack,
                    DamageFromImpact = receiver.damageFromImpact
                });

                // Attack damage is forced on and impact damage off. Collisions no longer reach
                // these destructibles until RemoveVehicle writes back the saved flags.
                receiver.damageFromAttack = true;
                receiver.damageFromImpact = false;
                VehiclesByReceiver[receiver.GetInstanceID()] = vehicle;
            }
            catch
            {
            }
        }

        vehicle.ReceiverRestoreStates = restores.ToArray();
    }

    /// <summary>
    /// Indexes the hull's solid colliders. An indexing failure leaves an empty set, which makes
    /// blast distance fall back to the vehicle centre.
    /// </summary>
    private static void InstallDamageColliders(TrackedVehicle vehicle)
    {
        try
        {
            vehicle.DamageColliders = vehicle.Root.GetComponentsInChildren<Collider>(true)
                ?.Where(collider => collider && !collider.isTrigger)
                .Distinct()
                .ToArray() ?? Array.Empty<Collider>();
        }
        catch (Exception ex)
        {
            vehicle.DamageColliders = Array.Empty<Collider>();
            DiagnosticLog.Failure("Vehicles", "colliders.index",
                "VEHICLE_COLLIDER_INDEX_FAILED",
                $"asset={vehicle.Barcode} entity={vehicle.EntityId} recovery=empty_collider_set retry=none", ex);
        }

        AccumulateHullLayers(vehicle);
        CacheBoundsRadius(vehicle);
    }

    // The projectile's interest query only matches layers in the bit mask, so collect
    // the layers this hull's colliders actually use.
    private static void AccumulateHullLayers(TrackedVehicle vehicle)
    {
        try
        {
            // Builds one bit per collider layer. For example, colliders on layers 0 and 8 give
            // 0x101.
            int layers = 0;
            foreach (Collider collider in vehicle.DamageColliders)
            {
                if (collider)
                    layers |= 1 << collider.gameObject.layer;
            }

            // Logs and grows the mask only when this hull adds a new layer.
            if (layers == 0 || (HullLayerMask | layers) == HullLayerMask)
                return;

            HullLayerMask |= layers;
            MelonLogger.Msg($"[VehicleDamage] {vehicle.DisplayName}: hull layers added to the projectile mask " +
                            $"(hull mask now 0x{HullLayerMask:X8})");
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Vehicles", "hull_layers.read",
                "VEHICLE_HULL_LAYERS_FAILED", $"asset={vehicle.Barcode} retry=none", ex);
        }
    }

    /// <summary>
    /// Radius covering all active damage colliders as seen from the root. For example, with the
    /// root at the origin, bounds centre (0,1,0) and extents (2,1,3), the radius is 1 + 3.74 + 0.5
    /// ≈ 5.24 m. Without bounds it is 12 m.
    /// </summary>
    private static void CacheBoundsRadius(TrackedVehicle vehicle)
    {
        try
        {
            Vector3 root = vehicle.Root.transform.position;
            bool haveBounds = false;
            Bounds bounds = default;
            foreach (Collider collider in vehicle.DamageColliders)
            {
                if (!collider || !collider.gameObject.activeInHierarchy)
                    continue;

                if (!haveBounds)
                {
                    bounds = collider.bounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            vehicle.BoundsRadius = haveBounds
                ? Vector3.Distance(root, bounds.center) + bounds.extents.magnitude + 0.5f
                : 12f;
        }
        catch
        {
            vehicle.BoundsRadius = 12f;
        }
    }

    /// <summary>
    /// Snapshots driver, gun, seat and rigidbody settings before any damage changes them. Each
    /// group falls back to an empty array on failure, so the other groups are still captured.
    /// </summary>
    private static void CaptureMutableState(TrackedVehicle vehicle)
    {
        List<NativeDriverRestore> driverRestores = new();
        foreach (Atv_WheelColliders driver in vehicle.NativeDrivers)
        {
            if (!driver)
                continue;

            try
            {
                driverRestores.Add(new NativeDriverRestore
                {
                    Driver = driver,
                    Enabled = driver.enabled,
                    MaxTorque = driver.maxTorque,
                    TopSpeed = driver.topSpeed,
                    TopReverseSpeed = driver.topReverseSpeed,
                    HandBrake = driver.HandBrake
                });
            }
            catch
            {
            }
        }
        vehicle.NativeDriverRestoreStates = driverRestores.ToArray();

        try
        {
            vehicle.GunRestoreStates = vehicle.Root.GetComponentsInChildren<Gun>(true)
                ?.Where(gun => gun)
                .Select(gun => new GunRestore { Gun = gun, Enabled = gun.enabled })
                .ToArray() ?? Array.Empty<GunRestore>();
        }
        catch
        {
            vehicle.GunRestoreStates = Array.Empty<GunRestore>();
        }

        try
        {
            vehicle.SeatRestoreStates = vehicle.Root.GetComponentsInChildren<Seat>(true)
                ?.Where(seat => seat)
                .Select(seat => new SeatRestore { Seat = seat, Enabled = seat.enabled })
                .ToArray() ?? Array.Empty<SeatRestore>();
        }
        catch
        {
            vehicle.SeatRestoreStates = Array.Empty<SeatRestore>();
        }

        try
        {
            vehicle.RigidbodyRestoreStates = vehicle.Root.GetComponentsInChildren<Rigidbody>(true)
                ?.Where(body => body)
                .Select(body => new RigidbodyRestore
                {
                    Body = body,
                    Constraints = body.constraints,
                    Drag = body.drag,
                    AngularDrag = body.angularDrag,
                    IsKinematic = body.isKinematic
                })
                .ToArray() ?? Array.Empty<RigidbodyRestore>();
        }
        catch
        {
            vehicle.RigidbodyRestoreStates = Array.Empty<RigidbodyRestore>();
        }
    }

    /// <summary>
    /// Host-only: once the network layer assigns an entity to a tracked poolee, the vehicle is
    /// indexed by it and its state broadcast at once.
    /// </summary>
    private static void ResolveHostEntityIds()
    {
        if (!FusionSyncModule.NetworkActive || !MilsimModule.CanManage)
            return;

        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (!IsVehicleAlive(vehicle) || vehicle.EntityId > 0)
                continue;

            if (!FusionSyncCompat.TryGetPooleeEntityId(vehicle.Poolee, out int entityId) || entityId <= 0)
                continue;

            vehicle.EntityId = entityId;
            VehiclesByEntity[entityId] = vehicle;
            BroadcastState(vehicle);
            DiagnosticsTelemetry.Event("vehicle", "entity_resolved", "info",
                $"{vehicle.DisplayName} -> Fusion entity {entityId}");
        }
    }

    /// <summary>
    /// Client-side: finds scene poolees whose entity ids have parked state, registers each with
    /// that state, and applies it. Expired entries are dropped.
    /// </summary>
    private static void ResolvePendingRemoteStates()
    {
        long scanStarted = PerformanceDiagnostics.BeginAlways();
        PendingPooleesByEntity.Clear();
        try
        {
            // A scene-wide object search, timed by the surrounding diagnostics. Any failure just
            // leaves fewer matches for this pass.
            foreach (Poolee poolee in UnityEngine.Object.FindObjectsOfType<Poolee>())
            {
                if (!poolee || !poolee.gameObject.activeInHierarchy)
                    continue;
                if (!FusionSyncCompat.TryGetPooleeEntityId(poolee, out int entityId) || entityId <= 0 ||
                    !PendingRemoteStates.ContainsKey(entityId))
                    continue;

                PendingPooleesByEntity[entityId] = poolee;
            }
        }
        catch
        {
        }

        PerformanceDiagnostics.Gauge("vehicle.pending_remote_entities", PendingRemoteStates.Count);
        PerformanceDiagnostics.Gauge("vehicle.pending_remote_matches", PendingPooleesByEntity.Count);
        PerformanceDiagnostics.EndAlways("vehicle_pending_poolee_scan", scanStarted);

        RemoveBuffer.Clear();
        foreach (KeyValuePair<int, PendingRemoteState> pair in PendingRemoteStates)
        {
            PendingRemoteState pending = pair.Value;
            // Entries older than 20 s are dropped whether or not a poolee exists.
            if (pending == null || GalriBexClock.Now - pending.ReceivedAt > PendingRemoteStateLifetime)
            {
                RemoveBuffer.Add(pair.Key);
                continue;
            }

            if (!PendingPooleesByEntity.TryGetValue(pair.Key, out Poolee poolee) || !poolee)
                continue;

            GalriBexVehicleDamageData data = pending.Data;
            // The vehicle is registered at full health with sequence one below the message. The
            // ApplyRemoteState call then passes the sequence check and replays the stage change
            // with its effects: message 5 registers at 4, then applies 5.
            VehicleProfile profile = ResolveNetworkProfile(data.Profile, data.MaxHealth);
            RegisterVehicle(
                poolee,
                data.EntityId,
                data.Barcode,
                data.DisplayName,
                profile,
                data.MaxHealth,
                data.MaxHealth,
                VehicleDamageStage.Operational,
                data.WreckLifetime,
                data.ExplodesOnDestroy,
                Math.Max(1, data.Sequence - 1),
                false);

            if (VehiclesByEntity.TryGetValue(data.EntityId, out TrackedVehicle vehicle))
                ApplyRemoteState(vehicle, data);

            RemoveBuffer.Add(pair.Key);
        }

        foreach (int key in RemoveBuffer)
            PendingRemoteStates.Remove(key);

        RemoveBuffer.Clear();
        PendingPooleesByEntity.Clear();
    }

    /// <summary>
    /// Overwrites local health, stage and counters with the host's values, clamped to valid ranges.
    /// A lower sequence is ignored, while an equal one is applied again.
    /// </summary>
    private static void ApplyRemoteState(TrackedVehicle vehicle, GalriBexVehicleDamageData data)
    {
        if (!IsVehicleAlive(vehicle))
            return;
        if (data.Sequence < vehicle.Sequence)
            return;

        VehicleDamageStage previousStage = vehicle.Stage;
        vehicle.Profile.MaxHealth = Math.Max(100f, data.MaxHealth);
        vehicle.Health = Mathf.Clamp(data.Health, 0f, vehicle.Profile.MaxHealth);
        // Stage is clamped to 0..3, so an out-of-range value becomes the nearest valid stage.
        vehicle.Stage = (VehicleDamageStage)Mathf.Clamp(data.Stage, 0, 3);
        vehicle.AntiTankHitCount = Mathf.Clamp(data.AntiTankHitCount, 0, 3);
        vehicle.WreckLifetime = Mathf.Clamp(data.WreckLifetime, 10f, 600f);
        vehicle.ExplodesOnDestroy = data.ExplodesOnDestroy;
        vehicle.Sequence = data.Sequence;

        if (vehicle.Stage != previousStage)
        {
            ApplyStage(vehicle, previousStage, false);

            // Destruction effects are one-shot. The host declares whether this
            // authoritative transition had them.
            if (vehicle.Stage == VehicleDamageStage.Destroyed &&
                data.TriggerDestructionEffects &&
                vehicle.ExplodesOnDestroy)
            {
                ExplosionModule.ReportExplosion(
                    GetVehicleCenter(vehicle),
                    7f,
                    350f,
                    vehicle.DisplayName + " destruction",
                    vehicle.Root.transform);
            }
        }
    }

    /// <summary>
    /// Host-only. Sends the vehicle's full state plus its bounds centre, and is a no-op until an
    /// entity id exists.
    /// </summary>
    private static void BroadcastState(TrackedVehicle vehicle, bool triggerDestructionEffects = false)
    {
        if (!FusionSyncModule.NetworkActive || !MilsimModule.CanManage || vehicle == null || vehicle.EntityId <= 0)
            return;

        Vector3 center = GetVehicleCenter(vehicle);
        FusionSyncCompat.SendVehicleState(new GalriBexVehicleDamageData
        {
            Protocol = 30,
            Operation = 2,
            EntityId = vehicle.EntityId,
            Sequence = vehicle.Sequence,
            Barcode = vehicle.Barcode ?? string.Empty,
            DisplayName = vehicle.DisplayName ?? string.Empty,
            Profile = vehicle.Profile?.Name ?? "Transport",
            Health = vehicle.Health,
            MaxHealth = vehicle.Profile?.MaxHealth ?? 600f,
            Stage = (int)vehicle.Stage,
            AntiTankHitCount = vehicle.AntiTankHitCount,
            WreckLifetime = vehicle.WreckLifetime,
            ExplodesOnDestroy = vehicle.ExplodesOnDestroy,
            TriggerDestructionEffects = triggerDestructionEffects,
            HitX = center.x,
            HitY = center.y,
            HitZ = center.z
        });
    }

    /// <summary>
    /// Despawns the vehicle through the network when networked, or through its poolee offline. Only
    /// a confirmed despawn destroys its effect and untracks it; a failure retries after 5 s.
    /// </summary>
    private static void CleanupWreck(TrackedVehicle vehicle, string reason = "wreck cleaned up")
    {
        bool despawned = false;
        bool networkActive = FusionSyncModule.NetworkActive;

        if (networkActive)
        {
            // Resolves a missing entity id on demand so a networked despawn can target it.
            if (vehicle.EntityId <= 0 &&
                FusionSyncCompat.TryGetPooleeEntityId(vehicle.Poolee, out int entityId))
            {
                vehicle.EntityId = entityId;
                VehiclesByEntity[entityId] = vehicle;
            }

            if (vehicle.EntityId > 0)
                despawned = FusionSyncCompat.NetworkDespawn(vehicle.EntityId, true);
        }
        else
        {
            try
            {
                vehicle.Poolee?.Despawn();
                despawned = true;
            }
            catch (Exception ex)
            {
                DiagnosticLog.Failure("Vehicles", "entity.despawn",
                    "VEHICLE_DESPAWN_FAILED", $"asset={vehicle.Barcode} retry=none", ex);
            }
        }

        if (despawned)
        {
            DestroyEffect(vehicle);
            _lastStatus = vehicle.DisplayName + " " + reason;
            DiagnosticsTelemetry.Event("vehicle", "wreck_despawned", "info",
                $"{vehicle.DisplayName} | entity {vehicle.EntityId} | {reason}");
            RemoveVehicle(vehicle);
        }
        else
        {
            vehicle.NextCleanupAttemptAt = GalriBexClock.Now + PetrifyRetrySeconds;
        }
    }

    /// <summary>
    /// Counts live, undestroyed vehicles with this barcode. Unassigned matches every team, and an
    /// empty barcode always returns 0.
    /// </summary>
    internal static int CountLiveVehicles(MilsimTeam team, string barcode)
    {
        string normalizedBarcode = NormalizeBarcode(barcode);
        if (normalizedBarcode.Length == 0)
            return 0;
        int count = 0;
        foreach (TrackedVehicle v in VehiclesByRoot.Values)
        {
            if (v == null || v.Stage == VehicleDamageStage.Destroyed)
                continue;
            if (!IsVehicleAlive(v))
                continue;
            if (team != MilsimTeam.Unassigned && v.Team != team)
                continue;
            if (string.Equals(v.Barcode, normalizedBarcode, StringComparison.OrdinalIgnoreCase))
                count++;
        }
        return count;
    }

    /// <summary>
    /// Rebuilds target with live, undestroyed vehicle counts keyed "team number|barcode". Two
    /// vehicles of one barcode on team 1 give "1|barcode" → 2.
    /// </summary>
    internal static void CollectLiveVehicleCounts(Dictionary<string, int> target)
    {
        target.Clear();
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || vehicle.Stage == VehicleDamageStage.Destroyed ||
                !IsVehicleAlive(vehicle) || string.IsNullOrWhiteSpace(vehicle.Barcode))
            {
                continue;
            }

            string key = $"{(int)vehicle.Team}|{vehicle.Barcode}";
            target[key] = target.TryGetValue(key, out int count) ? count + 1 : 1;
        }
    }

    /// <summary>
    /// Host-only. Refreshes contact times for vehicles in use or damaged, and despawns at most one
    /// vehicle per check once it has had no contact for 120 s.
    /// </summary>
    private static void UpdateIdleVehicleCleanup()
    {
        if (!MilsimModule.CanManage || VehiclesByRoot.Count == 0)
            return;

        float now = GalriBexClock.Now;
        TrackedVehicle cleanupTarget = null;

        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || !IsVehicleAlive(vehicle))
                continue;

            // A managed-mode pre-spawn stays put until first used, however long the
            // round runs - unless someone has already boarded it.
            if (vehicle.InitialAwaitingUse)
            {
                // Being boarded or losing health ends the pre-spawn exemption for good; until then
                // its contact time keeps refreshing.
                if (IsAnyoneSeatedIn(vehicle) || vehicle.Health < vehicle.Profile.MaxHealth)
                    vehicle.InitialAwaitingUse = false;
                else
                {
                    vehicle.LastContactAt = now;
                    continue;
                }
            }

            // Any damage keeps a vehicle from being idle-despawned and resets its movement
            // reference.
            if (vehicle.Stage != VehicleDamageStage.Operational ||
                vehicle.Health < vehicle.Profile.MaxHealth ||
                vehicle.AntiTankHitCount > 0)
            {
                vehicle.LastContactAt = now;
                vehicle.HasIdlePosition = false;
                continue;
            }

            if (HasVehicleContact(vehicle, now))
            {
                vehicle.LastContactAt = now;
                continue;
            }

            // Contact time is set at registration, so the 120 s is measured from registration or
            // the last contact.
            if (vehicle.LastContactAt >= 0f &&
                now - vehicle.LastContactAt >= IdleVehicleDespawnSeconds)
            {
                cleanupTarget = vehicle;
                break;
            }
        }

        if (cleanupTarget == null)
            return;

        DiagnosticsTelemetry.Event("vehicle", "idle_despawned", "info",
            $"{cleanupTarget.DisplayName} | {MilsimExtensions.DisplayName(cleanupTarget.Team)} | " +
            $"idle {now - cleanupTarget.LastContactAt:0}s");
        CleanupWreck(cleanupTarget, $"despawned after {IdleVehicleDespawnSeconds:0}s unused");
    }

    /// <summary>
    /// Contact means someone is seated, the vehicle moved more than 0.75 m from its reference
    /// point, or a player is within 12 m. An unreadable position is treated as contact.
    /// </summary>
    private static bool HasVehicleContact(TrackedVehicle vehicle, float now)
    {
        if (IsAnyoneSeatedIn(vehicle))
            return true;

        Vector3 position;
        try
        {
            if (vehicle.Root == null)
                return true;
            position = vehicle.Root.transform.position;
        }
        catch
        {
            return true;
        }

        // The first check only records the reference point; movement counts from the second check
        // on.
        if (!vehicle.HasIdlePosition)
        {
            vehicle.HasIdlePosition = true;
            vehicle.LastIdlePosition = position;
        }
        else if ((position - vehicle.LastIdlePosition).sqrMagnitude >
                 IdleVehicleMovementMeters * IdleVehicleMovementMeters)
        {
            vehicle.LastIdlePosition = position;
            return true;
        }

        return IsAnyPlayerNear(position, IdleVehicleProximityMeters);
    }

    /// <summary>
    /// Any read failure counts as occupied, so uncertain vehicles are neither idle-despawned nor
    /// left out of replay snapshots.
    /// </summary>
    private static bool IsAnyoneSeatedIn(TrackedVehicle vehicle)
    {
        try
        {
            foreach (SeatRestore restore in vehicle.SeatRestoreStates)
            {
                Seat seat = restore?.Seat;
                if (seat && seat.seated)
                    return true;
            }
        }
        catch
        {
            return true;
        }

        return false;
    }

    /// <summary>
    /// Checks the local head and every remote peer with a known position; the squared radius avoids
    /// square roots.
    /// </summary>
    private static bool IsAnyPlayerNear(Vector3 position, float radius)
    {
        float radiusSqr = radius * radius;

        // The local player.
        if (GalriBexPlayer.TryGetHeadPosition(out Vector3 head) &&
            (head - position).sqrMagnitude <= radiusSqr)
            return true;

        // Remote Fusion players.
        foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
        {
            if (peer == null || !peer.HasPosition)
                continue;
            float dx = peer.PositionX - position.x;
            float dy = peer.PositionY - position.y;
            float dz = peer.PositionZ - position.z;
            if (dx * dx + dy * dy + dz * dz <= radiusSqr)
                return true;
        }

        return false;
    }

    /// <summary>
    /// Collects dead keys first and removes afterwards, because RemoveVehicle edits the dictionary
    /// being enumerated.
    /// </summary>
    private static void PruneDeadVehicles()
    {
        RemoveBuffer.Clear();

        foreach (KeyValuePair<int, TrackedVehicle> pair in VehiclesByRoot)
        {
            if (!IsVehicleAlive(pair.Value))
                RemoveBuffer.Add(pair.Key);
        }

        foreach (int key in RemoveBuffer)
        {
            if (VehiclesByRoot.TryGetValue(key, out TrackedVehicle vehicle))
                RemoveVehicle(vehicle);
        }

        RemoveBuffer.Clear();
    }

    /// <summary>
    /// Untracks a vehicle and undoes everything registration changed: effects, captured component
    /// state, all three indexes and destructible flags.
    /// </summary>
    private static void RemoveVehicle(TrackedVehicle vehicle)
    {
        if (vehicle == null)
            return;

        MilsimModule.NotifyVehicleRosterChanged();
        DestroyEffect(vehicle);
        RestoreMutableState(vehicle);
        VehiclesByRoot.Remove(vehicle.RootId);

        if (vehicle.EntityId > 0)
            VehiclesByEntity.Remove(vehicle.EntityId);

        foreach (ObjectDestructible receiver in vehicle.Receivers)
        {
            if (receiver)
                VehiclesByReceiver.Remove(receiver.GetInstanceID());
        }

        foreach (ReceiverRestore restore in vehicle.ReceiverRestoreStates)
        {
            if (restore?.Receiver == null)
                continue;

            try
            {
                restore.Receiver.damageFromAttack = restore.DamageFromAttack;
                restore.Receiver.damageFromImpact = restore.DamageFromImpact;
            }
            catch
            {
            }
        }
    }

    /// <summary>
    /// Writes back each captured driver, gun, seat and rigidbody value, then re-enables renderers
    /// hidden for a static wreck.
    /// </summary>
    private static void RestoreMutableState(TrackedVehicle vehicle)
    {
        foreach (NativeDriverRestore restore in vehicle.NativeDriverRestoreStates)
        {
            if (restore?.Driver == null)
                continue;

            try
            {
                restore.Driver.maxTorque = restore.MaxTorque;
                restore.Driver.topSpeed = restore.TopSpeed;
                restore.Driver.topReverseSpeed = restore.TopReverseSpeed;
                restore.Driver.HandBrake = restore.HandBrake;
                restore.Driver.enabled = restore.Enabled;
            }
            catch
            {
            }
        }

        foreach (GunRestore restore in vehicle.GunRestoreStates)
        {
            if (restore?.Gun == null)
                continue;

            try
            {
                restore.Gun.enabled = restore.Enabled;
            }
            catch
            {
            }
        }

        foreach (SeatRestore restore in vehicle.SeatRestoreStates)
        {
            if (restore?.Seat == null)
                continue;

            try
            {
                restore.Seat.enabled = restore.Enabled;
            }
            catch
            {
            }
        }

        foreach (RigidbodyRestore restore in vehicle.RigidbodyRestoreStates)
        {
            if (restore?.Body == null)
                continue;

            try
            {
                restore.Body.isKinematic = restore.IsKinematic;
                restore.Body.constraints = restore.Constraints;
                restore.Body.drag = restore.Drag;
                restore.Body.angularDrag = restore.AngularDrag;
            }
            catch
            {
            }
        }

        RestoreHiddenRenderers(vehicle);
    }

    private static void RestoreHiddenRenderers(TrackedVehicle vehicle)
    {
        if (vehicle == null || vehicle.HiddenRenderers.Length == 0)
            return;
        foreach (Renderer renderer in vehicle.HiddenRenderers)
        {
            if (!renderer)
                continue;
            try { renderer.enabled = true; }
            catch { }
        }
        vehicle.HiddenRenderers = Array.Empty<Renderer>();
    }

    /// <summary>
    /// Alive means the record, root and poolee are present under Unity's destroyed-object checks
    /// and the root is active. A throwing check counts as dead.
    /// </summary>
    private static bool IsVehicleAlive(TrackedVehicle vehicle)
    {
        try
        {
            return vehicle != null &&
                   vehicle.Root &&
                   vehicle.Poolee &&
                   vehicle.Root.activeInHierarchy;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Looks up the barcode in faction pool order; the first faction defining it wins, and a
    /// normalized clone is returned.
    /// </summary>
    private static bool TryGetConfiguredVehicle(string barcode, out MilsimLoadouts.VehicleDefinition result)
    {
        result = null;
        if (string.IsNullOrWhiteSpace(barcode))
            return false;

        foreach (MilsimFaction faction in MilsimFactions.GetPool())
        {
            if (faction?.Vehicles == null)
                continue;

            MilsimLoadouts.VehicleDefinition vehicle = faction.Vehicles.FirstOrDefault(candidate =>
                candidate != null &&
                string.Equals(NormalizeBarcode(candidate.Barcode), barcode, StringComparison.OrdinalIgnoreCase));
            if (vehicle == null)
                continue;

            result = vehicle.CloneNormalized();
            return true;
        }

        return false;
    }

    /// <summary>
    /// Drops null claims and claims past their expiry time.
    /// </summary>
    private static void PruneExpectedSpawns()
    {
        float now = GalriBexClock.Now;
        ExpectedSpawns.RemoveAll(expected => expected == null || now > expected.ExpiresAt);
    }

    /// <summary>
    /// Moves health down to the next hit threshold. For 1600 HP over 3 hits, hit 1 caps health at
    /// 1066.7, hit 2 at 533.3, and hit 3 at 0 (Destroyed). Min keeps earlier blast damage from
    /// being undone.
    /// </summary>
    private static void ApplyAntiTankHit(TrackedVehicle vehicle, Vector3 hitPoint)
    {
        int hitsToDestroy = vehicle.Profile.HitsToDestroy;
        // Clamping at the hit limit keeps further hits on a wrecked hull at 0 HP rather than
        // raising the count.
        vehicle.AntiTankHitCount = Mathf.Clamp(vehicle.AntiTankHitCount + 1, 1, hitsToDestroy);
        vehicle.LastAntiTankHitAt = GalriBexClock.Now;
        vehicle.LastAntiTankHitPoint = hitPoint;

        float expectedHealth = vehicle.Profile.MaxHealth * (hitsToDestroy - vehicle.AntiTankHitCount) / hitsToDestroy;
        vehicle.Health = Mathf.Min(vehicle.Health, expectedHealth);
        vehicle.Stage = ResolveStage(vehicle.Health, vehicle.Profile.MaxHealth, hitsToDestroy);
    }

    /// <summary>
    /// Returns false for blasts that would do under 1 HP. Radius 5, distance 1 and power 300 give
    /// proximity 0.8^1.5 ≈ 0.716 and damage ≈ 50 HP. The stage can only rise.
    /// </summary>
    private static bool ApplyExplosiveHit(TrackedVehicle vehicle, float radius, float power, float distance)
    {
        float effectiveRadius = Mathf.Clamp(
            radius > 0.5f ? radius : Mathf.Sqrt(Mathf.Abs(power)) * 0.1f,
            2f,
            30f);
        float proximity = 1f - Mathf.Clamp01(distance / effectiveRadius);
        if (proximity <= 0.01f)
            return false;

        proximity = Mathf.Pow(proximity, 1.5f);
        float energy = Mathf.Sqrt(Mathf.Max(power, 1f) / ExplosiveReferencePower);
        float damage = ExplosiveContactDamage * energy * proximity;
        if (damage < 1f)
            return false;

        vehicle.Health = Mathf.Max(0f, vehicle.Health - damage);
        vehicle.Stage = (VehicleDamageStage)Math.Max((int)ResolveStage(vehicle.Health,
            vehicle.Profile.MaxHealth, vehicle.Profile.HitsToDestroy), (int)vehicle.Stage);
        return true;
    }

    /// <summary>
    /// Takes the stronger of two readings: a stage from the equivalent number of warhead hits
    /// taken, and a stage from the health fraction. Health at or below 0.01 is Destroyed.
    /// </summary>
    private static VehicleDamageStage ResolveStage(float health, float maxHealth, int hitsToDestroy)
    {
        if (health <= 0.01f)
            return VehicleDamageStage.Destroyed;

        hitsToDestroy = Mathf.Max(1, hitsToDestroy);
        float normalizedHealth = maxHealth <= 0f ? 0f : Mathf.Clamp01(health / maxHealth);
        // The −0.001 keeps exact thirds from rounding up a level: 1066.7/1600 × 3 is 2.0, and
        // ceiling(1.999) gives 2 hits' worth of health remaining.
        int anchoredDamageHits = Mathf.CeilToInt((normalizedHealth * hitsToDestroy) - 0.001f);
        int anchoredRemaining = Mathf.Clamp(hitsToDestroy - anchoredDamageHits, 0, hitsToDestroy);

        if (anchoredRemaining >= hitsToDestroy)
            return VehicleDamageStage.Destroyed;

        // For 3 hits, 1 hit taken reads Damaged and 2 taken read HeavilyDamaged. For 2 hits, one
        // hit already reads HeavilyDamaged.
        VehicleDamageStage anchored = anchoredRemaining <= 0
            ? VehicleDamageStage.Operational
            : anchoredRemaining >= hitsToDestroy - 1
                ? VehicleDamageStage.HeavilyDamaged
                : VehicleDamageStage.Damaged;

        // Stronger smoke at the light/heavy health fractions even if the hit count
        // alone would keep a lower stage.
        VehicleDamageStage byHealth = normalizedHealth <= HeavySmokeHealthFraction
            ? VehicleDamageStage.HeavilyDamaged
            : normalizedHealth <= LightSmokeHealthFraction
                ? VehicleDamageStage.Damaged
                : VehicleDamageStage.Operational;

        return (VehicleDamageStage)Mathf.Max((int)anchored, (int)byHealth);
    }

    /// <summary>
    /// A blank or "Auto" damage profile is inferred from class, name and barcode text. A positive
    /// hull health overrides the profile's health, clamped to 100..10000.
    /// </summary>
    private static VehicleProfile ResolveProfile(MilsimLoadouts.VehicleDefinition definition)
    {
        VehicleProfile profile = ResolveProfileText(string.IsNullOrWhiteSpace(definition.DamageProfile) ||
                                                    definition.DamageProfile.Equals("Auto", StringComparison.OrdinalIgnoreCase)
            ? $"{definition.VehicleClass} {definition.Name} {definition.Barcode}"
            : definition.DamageProfile);

        if (definition.HullHealth > 0f)
            profile.MaxHealth = Mathf.Clamp(definition.HullHealth, 100f, 10000f);

        return profile;
    }

    /// <summary>
    /// Rebuilds a profile from the host's profile name. Unknown names fall through to the default
    /// light transport before health is set.
    /// </summary>
    private static VehicleProfile ResolveNetworkProfile(string name, float maxHealth)
    {
        VehicleProfile profile = ResolveProfileText(name);
        profile.MaxHealth = Mathf.Clamp(maxHealth, 100f, 10000f);
        return profile;
    }

    /// <summary>
    /// Lower-cases the text and turns '_' and '-' into spaces, then tests whole-word keywords.
    /// "LAV_Light-Armor" becomes "lav light armor" and reads as Light armor; text with no keyword
    /// gets the default light transport.
    /// </summary>
    private static VehicleProfile ResolveProfileText(string value)
    {
        string text = (value ?? string.Empty).ToLowerInvariant().Replace("_", " ").Replace("-", " ");

        // Specific composite terms must be tested before their component words.
        if (ContainsAny(text, "heavy armor", "heavy armour"))
            return MakeProfile("Heavy armor", VehicleArmorClass.HeavyArmor, 2600f, 0.06f, 0.28f);
        if (ContainsAny(text, "medium armor", "medium armour"))
            return MakeProfile("Medium armor", VehicleArmorClass.MediumArmor, 1600f, 0.12f, 0.45f);
        if (ContainsAny(text, "light armor", "light armour"))
            return MakeProfile("Light armor", VehicleArmorClass.LightArmor, 1050f, 0.22f, 0.62f);

        if (ContainsAny(text, "main battle", "mbt", "tank", "abrams", "t 72", "t72"))
            return MakeProfile("Tank", VehicleArmorClass.HeavyArmor, 2600f, 0.06f, 0.28f);
        if (ContainsAny(text, "apc", "ifv", "bradley", "stryker", "btr", "bmp"))
            return MakeProfile("APC/IFV", VehicleArmorClass.MediumArmor, 1600f, 0.12f, 0.45f);
        if (ContainsAny(text, "armored", "armoured", "matv", "m atv", "tigr", "tiger", "mrap"))
            return MakeProfile("Armored transport", VehicleArmorClass.LightArmor, 1050f, 0.22f, 0.62f);
        if (ContainsAny(text, "technical", "pickup", "ute", "car", "sedan", "van", "buggy", "quad", "atv", "bike", "moped", "civilian", "hatchback"))
            return MakeProfile("Soft skin", VehicleArmorClass.Light, 450f, 0.58f, 1.10f);

        return MakeProfile("Light transport", VehicleArmorClass.LightArmor, 700f, 0.36f, 0.85f);
    }

    /// <summary>
    /// Always builds a new instance, so callers may mutate the result.
    /// </summary>
    private static VehicleProfile MakeProfile(
        string name,
        VehicleArmorClass armor,
        float maxHealth,
        float piercingMultiplier,
        float explosionMultiplier) => new()
    {
        Name = name,
        Armor = armor,
        MaxHealth = maxHealth,
        PiercingMultiplier = piercingMultiplier,
        ExplosionMultiplier = explosionMultiplier
    };

    private static bool ContainsAny(string text, params string[] values)
    {
        foreach (string value in values)
        {
            if (ContainsWord(text, value))
                return true;
        }

        return false;
    }

    /// <summary>
    /// Whole-word, case-sensitive search where only letters break a word. In "cart car", the match
    /// at 0 fails on 't' and the search resumes to find "car" at 5. "t72b" does not match "t72",
    /// but "t72 2" does.
    /// </summary>
    private static bool ContainsWord(string text, string value)
    {
        if (string.IsNullOrEmpty(value) || string.IsNullOrEmpty(text))
            return false;

        int start = 0;
        while (start <= text.Length - value.Length)
        {
            int index = text.IndexOf(value, start, StringComparison.Ordinal);
            if (index < 0)
                return false;

            bool leftBoundary = index == 0 || !char.IsLetter(text[index - 1]);
            int end = index + value.Length;
            bool rightBoundary = end >= text.Length || !char.IsLetter(text[end]);
            if (leftBoundary && rightBoundary)
                return true;
            start = index + 1;
        }

        return false;
    }

    /// <summary>
    /// A poolee with no seat is never a vehicle. With seats, wheel colliders settle it; otherwise
    /// its solid colliders must reach 2.5 m on some axis.
    /// </summary>
    private static bool LooksLikeVehicle(GameObject root)
    {
        if (!root)
            return false;

        try
        {
            if (root.GetComponentsInChildren<Seat>(true).Length == 0)
                return false;
            if (root.GetComponentsInChildren<Atv_WheelColliders>(true).Length > 0)
                return true;
            return LongestColliderAxis(root) >= MinVehicleBoundsSize;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Longest side of the combined bounds of all non-trigger colliders, inactive ones included; 0
    /// when there are none.
    /// </summary>
    private static float LongestColliderAxis(GameObject root)
    {
        Collider[] colliders = root.GetComponentsInChildren<Collider>(true);
        bool haveBounds = false;
        Bounds bounds = default;

        foreach (Collider collider in colliders)
        {
            if (!collider || collider.isTrigger)
                continue;

            if (!haveBounds)
            {
                bounds = collider.bounds;
                haveBounds = true;
            }
            else
            {
                bounds.Encapsulate(collider.bounds);
            }
        }

        if (!haveBounds)
            return 0f;

        Vector3 size = bounds.size;
        return Mathf.Max(size.x, Mathf.Max(size.y, size.z));
    }

    private static string ResolveCrateTitle(Poolee poolee)
    {
        try
        {
            return (poolee?.SpawnableCrate?.Title ?? string.Empty).Trim();
        }
        catch
        {
            return string.Empty;
        }
    }

    /// <summary>
    /// Centre of the combined damage-collider bounds, falling back to the root position when there
    /// are none or reading fails.
    /// </summary>
    private static Vector3 GetVehicleCenter(TrackedVehicle vehicle)
    {
        try
        {
            bool haveBounds = false;
            Bounds bounds = default;
            foreach (Collider collider in vehicle.DamageColliders)
            {
                if (!collider || collider.isTrigger)
                    continue;
                if (!haveBounds)
                {
                    bounds = collider.bounds;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(collider.bounds);
                }
            }

            if (haveBounds)
                return bounds.center;
        }
        catch
        {
        }

        return vehicle.Root.transform.position;
    }

    // The top of the hull's own solid colliders, so the effect sits just above the
    // roof rather than inside the hull mesh.
    private static Vector3 GetVehicleEffectAnchor(TrackedVehicle vehicle)
    {
        // Disabled, trigger, inactive, foreign or degenerate colliders are excluded. The anchor
        // sits 6 cm above the combined top, or 0.8 m above the root when nothing qualifies.
        try
        {
            bool haveBounds = false;
            Bounds bounds = default;
            foreach (Collider collider in vehicle.DamageColliders)
            {
                if (!collider || !collider.enabled || collider.isTrigger ||
                    !collider.gameObject.activeInHierarchy ||
                    !collider.transform.IsChildOf(vehicle.Root.transform))
                    continue;

                Bounds candidate = collider.bounds;
                // Keep finite, non-degenerate boxes only.
                if (!float.IsFinite(candidate.center.x) ||
                    !float.IsFinite(candidate.center.y) ||
                    !float.IsFinite(candidate.center.z) ||
                    !float.IsFinite(candidate.size.sqrMagnitude) ||
                    candidate.size.sqrMagnitude <= 0.000001f)
                    continue;

                if (!haveBounds)
                {
                    bounds = candidate;
                    haveBounds = true;
                }
                else
                {
                    bounds.Encapsulate(candidate);
                }
            }

            if (haveBounds)
                return new Vector3(bounds.center.x, bounds.max.y + 0.06f, bounds.center.z);
        }
        catch
        {
        }

        return vehicle.Root.transform.position + Vector3.up * 0.8f;
    }

    /// <summary>
    /// A cheap sphere test from the cached bounds radius runs before the per-collider search. A
    /// root 20 m away with radius 5 and limit 10 gives 15 &gt; 10 and is rejected.
    /// </summary>
    private static bool TryGetSurfaceDistanceWithin(
        Vector3 point,
        TrackedVehicle vehicle,
        float maxDistance,
        out float distance)
    {
        distance = float.PositiveInfinity;
        if (Vector3.Distance(point, vehicle.Root.transform.position) - vehicle.BoundsRadius > maxDistance)
            return false;

        distance = GetVehicleSurfaceDistance(point, vehicle);
        return distance <= maxDistance;
    }

    /// <summary>
    /// Smallest distance from the point to any enabled solid collider, stopping early at contact.
    /// With no usable collider it falls back to the distance to the vehicle centre.
    /// </summary>
    private static float GetVehicleSurfaceDistance(Vector3 point, TrackedVehicle vehicle)
    {
        float best = float.PositiveInfinity;
        try
        {
            foreach (Collider collider in vehicle.DamageColliders)
            {
                if (!collider || collider.isTrigger || !collider.enabled ||
                    !collider.gameObject.activeInHierarchy)
                    continue;
                best = Mathf.Min(best, ClosestSurfaceDistance(collider, point));
                if (best <= 0.01f)
                    return 0f;
            }
        }
        catch
        {
        }

        if (!float.IsPositiveInfinity(best))
            return best;
        return Vector3.Distance(point, GetVehicleCenter(vehicle));
    }

    /// <summary>
    /// Collider.ClosestPoint returns the input point when it lies inside. A returned point that
    /// also lies outside the bounds cannot be inside, so the bounds distance is used instead.
    /// </summary>
    private static float ClosestSurfaceDistance(Collider collider, Vector3 point)
    {
        Bounds bounds = collider.bounds;
        if (!SupportsClosestPoint(collider))
            return Vector3.Distance(point, bounds.ClosestPoint(point));

        Vector3 closest = collider.ClosestPoint(point);
        if (closest == point && !bounds.Contains(point))
            return Vector3.Distance(point, bounds.ClosestPoint(point));
        return Vector3.Distance(point, closest);
    }

    /// <summary>
    /// Unity's Collider.ClosestPoint supports boxes, spheres, capsules and convex mesh colliders;
    /// every other collider uses the bounds approximation.
    /// </summary>
    private static bool SupportsClosestPoint(Collider collider)
    {
        try
        {
            MeshCollider meshCollider = collider.TryCast<MeshCollider>();
            if (meshCollider)
                return meshCollider.convex;
            bool isBox = collider.TryCast<BoxCollider>() != null;
            bool isSphere = collider.TryCast<SphereCollider>() != null;
            bool isCapsule = collider.TryCast<CapsuleCollider>() != null;
            return isBox || isSphere || isCapsule;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Logs a one-time component dump per barcode: up to 80 sorted, distinct type names plus counts
    /// of colliders, bodies, seats, guns, destructibles and drivers.
    /// </summary>
    private static void InspectVehicle(TrackedVehicle vehicle)
    {
        if (!InspectorLogging || string.IsNullOrWhiteSpace(vehicle.Barcode) || !InspectedBarcodes.Add(vehicle.Barcode))
            return;

        try
        {
            Component[] components = vehicle.Root.GetComponentsInChildren<Component>(true);
            string names = string.Join(", ", components
                .Where(component => component != null)
                .Select(component => component.GetType().FullName ?? component.GetType().Name)
                .Distinct(StringComparer.Ordinal)
                .OrderBy(name => name)
                .Take(80));
            int colliders = vehicle.Root.GetComponentsInChildren<Collider>(true).Length;
            int rigidbodies = vehicle.Root.GetComponentsInChildren<Rigidbody>(true).Length;
            int seats = vehicle.Root.GetComponentsInChildren<Seat>(true).Length;
            int guns = vehicle.Root.GetComponentsInChildren<Gun>(true).Length;
            string summary =
                $"{vehicle.DisplayName} | profile {vehicle.Profile.Name} | colliders {colliders} | bodies {rigidbodies} | " +
                $"seats {seats} | guns {guns} | destructibles {vehicle.Receivers.Length} | native drivers {vehicle.NativeDrivers.Length}";

            MelonLogger.Msg("[VehicleDamage] Inspector: " + summary);
            MelonLogger.Msg("[VehicleDamage] Components (" + vehicle.Barcode + "): " + names);
            DiagnosticsTelemetry.Event("vehicle", "prefab_inspected", "info", summary);
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Vehicles", "components.inspect",
                "VEHICLE_INSPECTION_FAILED", $"asset={vehicle.Barcode} retry=none", ex);
        }
    }

    /// <summary>
    /// Builds the effect once per vehicle under its root. Smoke and plume start playing, while
    /// fire, embers, light and audio stay off until SetEffectSeverity turns them on at destruction.
    /// </summary>
    private static void EnsureDamageEffect(TrackedVehicle vehicle)
    {
        if (vehicle.EffectObject)
            return;

        try
        {
            GameObject effectObject = new GameObject(EffectObjectName) { hideFlags = HideFlags.DontSave };
            effectObject.transform.SetParent(vehicle.Root.transform, false);
            // Placed at the roof anchor in world space after parenting, so the effect rides the
            // hull while it still moves.
            effectObject.transform.position = GetVehicleEffectAnchor(vehicle);

            Material alpha = GetSmokeMaterial();
            Material additive = GetFireMaterial();

            // A main smoke core, a trailing plume, and - held stopped until the
            // vehicle is destroyed - flame, embers, a flickering light and fire audio.
            ParticleSystem smoke = effectObject.AddComponent<ParticleSystem>();
            ConfigureSmokeCore(smoke);
            // Sorting fudges of 0.5, 1.5, −1 and −1.5 order the layers among each other: the smoke
            // layers sort behind the flame, and embers sort furthest forward.
            ConfigureBillboardRenderer(smoke, alpha, 0.5f);

            GameObject plumeObject = new GameObject(SmokePlumeObjectName)
                { hideFlags = HideFlags.DontSave };
            plumeObject.transform.SetParent(effectObject.transform, false);
            ParticleSystem plume = plumeObject.AddComponent<ParticleSystem>();
            ConfigureSmokePlume(plume);
            ConfigureBillboardRenderer(plume, alpha, 1.5f);

            GameObject fireObject = new GameObject(FireObjectName) { hideFlags = HideFlags.DontSave };
            fireObject.transform.SetParent(effectObject.transform, false);
            ParticleSystem fire = fireObject.AddComponent<ParticleSystem>();
            ConfigureFire(fire);
            ConfigureBillboardRenderer(fire, additive, -1f);
            // Cleared right away so the flame shows nothing until destruction plays it.
            fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            GameObject emberObject = new GameObject(EmberObjectName) { hideFlags = HideFlags.DontSave };
            emberObject.transform.SetParent(effectObject.transform, false);
            ParticleSystem embers = emberObject.AddComponent<ParticleSystem>();
            ConfigureEmbers(embers);
            ConfigureEmberRenderer(embers, additive);
            embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);

            Light fireLight = effectObject.AddComponent<Light>();
            fireLight.type = LightType.Point;
            fireLight.color = new Color(1.0f, 0.42f, 0.13f);
            fireLight.range = 6.5f;
            // The light is created dark and disabled; SetEffectSeverity enables it and
            // UpdateDamageEffectLights flickers it.
            fireLight.intensity = 0f;
            fireLight.shadows = LightShadows.None;
            fireLight.enabled = false;

            AudioSource fireAudio = effectObject.AddComponent<AudioSource>();
            fireAudio.playOnAwake = false;
            fireAudio.loop = true;
            fireAudio.spatialBlend = 1f;
            fireAudio.rolloffMode = AudioRolloffMode.Logarithmic;
            fireAudio.minDistance = 1.8f;
            fireAudio.maxDistance = 13f;
            fireAudio.dopplerLevel = 0f;
            fireAudio.spread = 65f;
            fireAudio.priority = 192;
            fireAudio.volume = FireAudioVolume;

            vehicle.EffectObject = effectObject;
            vehicle.Smoke = smoke;
            vehicle.Fire = fire;
            vehicle.FireLight = fireLight;
            vehicle.FireAudio = fireAudio;
            // Both smoke systems play from the first damaged stage; SetEffectSeverity then tunes
            // their rates and colours.
            smoke.Play();
            plume.Play();
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Vehicles", "damage_effect.apply",
                "VEHICLE_EFFECT_FAILED", $"asset={vehicle.Barcode} retry=none", ex);
        }
    }

    /// <summary>
    /// The values here are only a starting point, because SetEffectSeverity overwrites rate, size
    /// and colour for each stage right after creation.
    /// </summary>
    private static void ConfigureSmokeCore(ParticleSystem system)
    {
        // The hull plume: a dense dark billow rising from the hull, driven by noise.
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(2.0f, 3.6f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.0f, 1.9f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.45f, 0.85f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.10f, 0.10f, 0.095f, 0.80f),
            new Color(0.240f, 0.220f, 0.190f, 0.60f));
        // Negative gravity makes the particles drift upward slowly on top of their launch speed.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.06f);
        main.maxParticles = SmokeCoreMaxParticles;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 19f;

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 10f;
        shape.radius = 0.26f;

        TrySizeOverLifetime(system, 0.55f, 1.15f, 1.70f);
        TryColorOverLifetime(system,
            new Color(0.85f, 0.82f, 0.78f),
            new Color(0.55f, 0.520f, 0.50f),
            1f);
        TryRotationOverLifetime(system, -0.5f, 0.5f);
        TryNoise(system, 0.28f, 0.55f, 0.25f);
    }

    private static void ConfigureSmokePlume(ParticleSystem system)
    {
        // The column drifting away: airy, translucent and unhurried. Gravity stays
        // roughly neutral so grey soot holds the sky while the fire burns.
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(3.6f, 6.5f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(0.6f, 1.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(1.0f, 2.1f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(0.34f, 0.31f, 0.28f, 0.42f),
            new Color(0.52f, 0.47f, 0.42f, 0.26f));
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.045f);
        main.maxParticles = SmokePlumeMaxParticles;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 16f;

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 19f;
        shape.radius = 0.55f;

        TrySizeOverLifetime(system, 0.60f, 1.90f, 3.70f);
        TryColorOverLifetime(system,
            new Color(0.78f, 0.73f, 0.68f),
            new Color(0.62f, 0.60f, 0.58f),
            0.85f);
        TryRotationOverLifetime(system, -0.35f, 0.35f);
        TryNoise(system, 0.42f, 0.32f, 0.18f);
    }

    /// <summary>
    /// Emission starts at zero; SetEffectSeverity raises it to 58 per second on destruction.
    /// </summary>
    private static void ConfigureFire(ParticleSystem system)
    {
        // Yellow-orange flame licking up from the hull.
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.36f, 0.82f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.2f, 2.4f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.38f, 0.82f);
        main.startRotation = new ParticleSystem.MinMaxCurve(0f, Mathf.PI * 2f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1.0f, 0.52f, 0.10f, 1f),
            new Color(1.0f, 0.80f, 0.28f, 1f));
        // Stronger upward pull than the smoke, so flames rise fast while living under a second.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(-0.22f);
        main.maxParticles = FireMaxParticles;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 13f;
        shape.radius = 0.48f;

        TrySizeOverLifetime(system, 0.75f, 1.10f, 0.08f);
        TryColorOverLifetime(system,
            new Color(1.0f, 0.95f, 0.72f),
            new Color(0.75f, 0.16f, 0.03f),
            1f);
        TryNoise(system, 0.85f, 1.6f, 1.10f);
    }

    private static void ConfigureEmbers(ParticleSystem system)
    {
        // Small orange sparks thrown up from the fire.
        var main = system.main;
        main.loop = true;
        main.playOnAwake = false;
        main.simulationSpace = ParticleSystemSimulationSpace.World;
        main.startLifetime = new ParticleSystem.MinMaxCurve(0.8f, 1.8f);
        main.startSpeed = new ParticleSystem.MinMaxCurve(1.6f, 3.2f);
        main.startSize = new ParticleSystem.MinMaxCurve(0.02f, 0.055f);
        main.startColor = new ParticleSystem.MinMaxGradient(
            new Color(1.0f, 0.46f, 0.10f, 1f),
            new Color(1.0f, 0.22f, 0.03f, 1f));
        // Positive gravity lets embers arc up and fall back, unlike the rising smoke and flame.
        main.gravityModifier = new ParticleSystem.MinMaxCurve(0.30f);
        main.maxParticles = EmberMaxParticles;

        var emission = system.emission;
        emission.enabled = true;
        emission.rateOverTime = 0f;

        var shape = system.shape;
        shape.shapeType = ParticleSystemShapeType.Cone;
        shape.angle = 22f;
        shape.radius = 0.30f;

        TryColorOverLifetime(system,
            new Color(1.0f, 0.72f, 0.30f),
            new Color(0.65f, 0.09f, 0.01f),
            1f);
        TryNoise(system, 0.55f, 1.10f, 0.70f);
    }

    /// <summary>
    /// With no usable material, the renderer is switched off rather than drawing the error shader,
    /// so the system simulates unseen.
    /// </summary>
    private static void ConfigureBillboardRenderer(ParticleSystem system, Material material, float sortingFudge)
    {
        try
        {
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (!renderer)
                return;

            if (!IsUsableParticleMaterial(material))
            {
                renderer.enabled = false;
                return;
            }

            renderer.renderMode = ParticleSystemRenderMode.Billboard;
            renderer.alignment = ParticleSystemRenderSpace.View;
            renderer.sharedMaterial = material;
            renderer.sortingFudge = sortingFudge;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
            renderer.maxParticleSize = 2.5f;
        }
        catch
        {
        }
    }

    private static void ConfigureEmberRenderer(ParticleSystem system, Material material)
    {
        // Stretched renderer: point sparks drawn as velocity-stretched quads.
        try
        {
            ParticleSystemRenderer renderer = system.GetComponent<ParticleSystemRenderer>();
            if (!renderer)
                return;

            if (!IsUsableParticleMaterial(material))
            {
                renderer.enabled = false;
                return;
            }

            renderer.renderMode = ParticleSystemRenderMode.Stretch;
            renderer.velocityScale = 0.045f;
            renderer.lengthScale = 2.4f;
            renderer.sharedMaterial = material;
            renderer.sortingFudge = -1.5f;
            renderer.shadowCastingMode = ShadowCastingMode.Off;
            renderer.receiveShadows = false;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Size multiplier keyed at the start of life, 40% of life and the end. The smoke core grows
    /// 0.55 → 1.15 → 1.7, while flame shrinks to 0.08 at the end.
    /// </summary>
    private static void TrySizeOverLifetime(ParticleSystem system, float start, float middle, float end)
    {
        try
        {
            AnimationCurve curve = new AnimationCurve();
            curve.AddKey(0f, start);
            curve.AddKey(0.40f, middle);
            curve.AddKey(1f, end);

            var sizeOverLifetime = system.sizeOverLifetime;
            sizeOverLifetime.enabled = true;
            sizeOverLifetime.size = new ParticleSystem.MinMaxCurve(1f, curve);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Colour moves from early to late through their midpoint at 45% of life. Alpha rises from 0 to
    /// the peak at 12%, halves by 55% and fades to 0, so particles neither pop in nor out.
    /// </summary>
    private static void TryColorOverLifetime(
        ParticleSystem system,
        Color early,
        Color late,
        float peakAlpha)
    {
        try
        {
            var colorKeys = new Il2CppStructArray<GradientColorKey>(3);
            colorKeys[0] = new GradientColorKey(early, 0f);
            colorKeys[1] = new GradientColorKey(Color.Lerp(early, late, 0.5f), 0.45f);
            colorKeys[2] = new GradientColorKey(late, 1f);

            var alphaKeys = new Il2CppStructArray<GradientAlphaKey>(4);
            alphaKeys[0] = new GradientAlphaKey(0f, 0f);
            alphaKeys[1] = new GradientAlphaKey(peakAlpha, 0.12f);
            alphaKeys[2] = new GradientAlphaKey(peakAlpha * 0.5f, 0.55f);
            alphaKeys[3] = new GradientAlphaKey(0f, 1f);

            Gradient gradient = new Gradient();
            gradient.SetKeys(colorKeys, alphaKeys);

            var colorOverLifetime = system.colorOverLifetime;
            colorOverLifetime.enabled = true;
            colorOverLifetime.color = new ParticleSystem.MinMaxGradient(gradient);
        }
        catch
        {
        }
    }

    private static void TryRotationOverLifetime(
        ParticleSystem system,
        float minRadians,
        float maxRadians)
    {
        try
        {
            var rotation = system.rotationOverLifetime;
            rotation.enabled = true;
            rotation.z = new ParticleSystem.MinMaxCurve(minRadians, maxRadians);
        }
        catch
        {
        }
    }

    private static void TryNoise(
        ParticleSystem system,
        float strength,
        float frequency,
        float scrollSpeed)
    {
        try
        {
            var noise = system.noise;
            noise.enabled = true;
            noise.quality = ParticleSystemNoiseQuality.Medium;
            noise.damping = true;
            noise.strength = new ParticleSystem.MinMaxCurve(strength);
            noise.frequency = frequency;
            noise.scrollSpeed = new ParticleSystem.MinMaxCurve(scrollSpeed);
        }
        catch
        {
        }
    }

    // This second pass touches emission rate, size, color and playback only.
    // The living systems remain warm across smoke -> heavy -> flame.
    private static void SetEffectSeverity(TrackedVehicle vehicle, VehicleDamageStage stage)
    {
        // A vehicle without an effect has nothing to tune. The destroyed stage drives fire,
        // embers, light and audio; the heavy and light stages only change smoke density.
        if (!vehicle.Smoke)
            return;

        bool destroyed = stage == VehicleDamageStage.Destroyed;
        bool heavy = stage >= VehicleDamageStage.HeavilyDamaged;

        try
        {
            // The hull plume: a dense crown over the fire once destroyed, a thinner
            // haze while merely damaged.
            vehicle.Smoke.emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                destroyed ? 34f : heavy ? 30f : 14f);

            var main = vehicle.Smoke.main;
            main.startSize = destroyed
                ? new ParticleSystem.MinMaxCurve(0.62f, 1.14f)
                : heavy
                    ? new ParticleSystem.MinMaxCurve(0.55f, 1.05f)
                    : new ParticleSystem.MinMaxCurve(0.35f, 0.65f);
            main.startColor = destroyed
                ? new ParticleSystem.MinMaxGradient(
                    new Color(0.045f, 0.040f, 0.035f, 0.97f),
                    new Color(0.140f, 0.120f, 0.100f, 0.85f))
                : heavy
                    ? new ParticleSystem.MinMaxGradient(
                        new Color(0.080f, 0.075f, 0.070f, 0.88f),
                        new Color(0.190f, 0.170f, 0.150f, 0.70f))
                    : new ParticleSystem.MinMaxGradient(
                        new Color(0.140f, 0.140f, 0.130f, 0.62f),
                        new Color(0.300f, 0.280f, 0.250f, 0.44f));

            // The plume and embers are found by child name because only the core, fire, light and
            // audio are stored on the vehicle.
            Transform root = vehicle.EffectObject != null ? vehicle.EffectObject.transform : null;

            ParticleSystem plume = FindEffectSystem(root, SmokePlumeObjectName);
            if (plume)
            {
                plume.emission.rateOverTime = new ParticleSystem.MinMaxCurve(
                    destroyed ? 24f : heavy ? 24f : 11f);
                var plumeMain = plume.main;
                plumeMain.startSize = destroyed
                    ? new ParticleSystem.MinMaxCurve(1.4f, 2.8f)
                    : heavy
                        ? new ParticleSystem.MinMaxCurve(1.2f, 2.5f)
                        : new ParticleSystem.MinMaxCurve(0.8f, 1.7f);
                plumeMain.startLifetime = destroyed
                    ? new ParticleSystem.MinMaxCurve(5.0f, 8.5f)
                    : heavy
                        ? new ParticleSystem.MinMaxCurve(4.2f, 7.0f)
                        : new ParticleSystem.MinMaxCurve(3.0f, 5.4f);
                if (!plume.isPlaying)
                    plume.Play();
            }

            if (vehicle.FireLight)
            {
                vehicle.FireLight.enabled = destroyed;
                vehicle.FireLight.intensity = destroyed ? FireLightBaseIntensity : 0f;
            }

            if (vehicle.Fire)
            {
                // Returning to a lower stage, as a replayed remote state can, clears flames and
                // embers instantly instead of letting them burn out.
                vehicle.Fire.emission.rateOverTime = new ParticleSystem.MinMaxCurve(destroyed ? 58f : 0f);
                if (destroyed && !vehicle.Fire.isPlaying)
                    vehicle.Fire.Play();
                else if (!destroyed && vehicle.Fire.isPlaying)
                    vehicle.Fire.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }

            if (vehicle.FireAudio)
            {
                // The fire clip is generated only when a vehicle first burns.
                if (destroyed && !vehicle.FireAudio.clip)
                    vehicle.FireAudio.clip = GetFireAudioClip();

                if (destroyed && vehicle.FireAudio.clip && !vehicle.FireAudio.isPlaying)
                    vehicle.FireAudio.Play();
                else if (!destroyed && vehicle.FireAudio.isPlaying)
                    vehicle.FireAudio.Stop();
            }

            ParticleSystem embers = FindEffectSystem(root, EmberObjectName);
            if (embers)
            {
                embers.emission.rateOverTime = new ParticleSystem.MinMaxCurve(destroyed ? 12f : 0f);
                if (destroyed && !embers.isPlaying)
                    embers.Play();
                else if (!destroyed && embers.isPlaying)
                    embers.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Direct child lookup by name; it returns null for a missing root, child or particle system.
    /// </summary>
    private static ParticleSystem FindEffectSystem(Transform root, string childName)
    {
        if (!root)
            return null;
        try
        {
            Transform child = root.Find(childName);
            return child ? child.GetComponent<ParticleSystem>() : null;
        }
        catch
        {
            return null;
        }
    }

    // ------------------------------------------------------------- burn hazard
    // Burn trauma sized to how close the local player is to a burning wreck; at most
    // one wreck burns the player per tick.
    private static void UpdateBurningWreckDamage()
    {
        // Runs at most once per second even though it is called every frame.
        if (GalriBexClock.Now < _nextBurnTickAt)
            return;
        _nextBurnTickAt = GalriBexClock.Now + BurnTickInterval;

        // While the local player has damage immunity, nothing burns them, but the tick still
        // advances.
        if (MilsimModule.LocalDamageImmunityActive)
            return;

        Camera camera = GalriBexPlayer.MainCamera;
        if (!camera)
            return;

        Vector3 head = camera.transform.position;
        bool hitAnyone = false;

        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || vehicle.Stage != VehicleDamageStage.Destroyed)
                continue;
            if (!IsVehicleAlive(vehicle))
                continue;

            // Vacant seats are closed on every destroyed vehicle each tick, including after the
            // player has already been burned this tick.
            CloseVacantSeats(vehicle);

            // After one vehicle burns the player, the rest of the loop only closes seats.
            if (hitAnyone)
                continue;

            Vector3 center = GetVehicleCenter(vehicle);
            float distance = Vector3.Distance(head, center);
            // Seated players burn regardless of distance. A bystander 1 m away takes 1.2 × (1 −
            // 1/3.4) ≈ 0.85 trauma.
            bool seated = IsLocalPlayerSeatedIn(vehicle);
            if (!seated && distance > BurnProximityRadius)
                continue;

            float trauma = seated
                ? BurnTraumaSeated
                : BurnTraumaNearby * Mathf.Clamp01(1f - distance / BurnProximityRadius);

            if (trauma < MinBurnTrauma)
                continue;

            // Seated burns always hit the chest at 3.5; nearby burns pick a random arm, chest or
            // abdomen.
            MedicalBodyRegion region = seated
                ? MedicalBodyRegion.Chest
                : BurnRegions[UnityEngine.Random.Range(0, BurnRegions.Length)];

            MedicalModule.ApplyDamage(new MedicalDamagePacket(region, trauma, trauma, "Vehicle fire", "Fire", true,
                seated
                    ? "inside a burning " + vehicle.DisplayName
                    : $"{distance:0.0}m from a burning {vehicle.DisplayName}",
                GalriBexWeaponType.Unknown));
            hitAnyone = true;
        }

        // Static wrecks are checked only when no tracked vehicle burned the player, keeping the
        // one-burn-per-tick rule.
        if (!hitAnyone)
            TryBurnOnStaticWreck(head);
    }

    /// <summary>
    /// First compares the rig's active seat against this vehicle's seats by native pointer, then
    /// checks whether any occupied seat names this rig. Any failure means not seated.
    /// </summary>
    private static bool IsLocalPlayerSeatedIn(TrackedVehicle vehicle)
    {
        try
        {
            RigManager rig = BoneLib.Player.RigManager;
            GameObject root = vehicle?.Root;
            if (!rig || !root)
                return false;

            Seat active = rig.activeSeat;
            if (active)
            {
                if (vehicle.SeatRestoreStates == null)
                    return false;
                foreach (SeatRestore restore in vehicle.SeatRestoreStates)
                {
                    Seat seat = restore?.Seat;
                    if (seat && seat.Pointer == active.Pointer)
                        return true;
                }
            }

            if (vehicle.SeatRestoreStates == null)
                return false;
            foreach (SeatRestore restore in vehicle.SeatRestoreStates)
            {
                Seat seat = restore?.Seat;
                if (!seat || !seat.seated)
                    continue;

                if (seat.rigManager != null && seat.rigManager.Pointer == rig.Pointer)
                    return true;
            }
        }
        catch
        {
        }

        return false;
    }

    /// <summary>
    /// Finds a vehicle the local player sits in that lies near a blast origin. The radius is 0.45 ×
    /// blast radius clamped to 2.5..6 m: radius 10 gives 4.5, radius 20 gives 6, radius 0 gives
    /// 2.5.
    /// </summary>
    internal static bool TryGetLocalPlayerVehicleForBlast(
        Vector3 origin,
        float radius,
        out Vector3 center)
    {
        center = default;
        float seatedRadius = Mathf.Clamp(
            radius > 0.5f ? radius * 0.45f : 2.5f,
            2.5f,
            6f);

        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || !IsVehicleAlive(vehicle) || !IsLocalPlayerSeatedIn(vehicle) ||
                GetVehicleSurfaceDistance(origin, vehicle) > seatedRadius)
                continue;

            center = GetVehicleCenter(vehicle);
            return true;
        }
        return false;
    }

    /// <summary>
    /// Reports the first tracked vehicle the local player sits in, and whether it is destroyed and
    /// burning.
    /// </summary>
    internal static bool TryGetLocalPlayerVehicle(out Vector3 center, out bool burning)
    {
        center = default;
        burning = false;
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || !IsVehicleAlive(vehicle) || !IsLocalPlayerSeatedIn(vehicle))
                continue;
            center = GetVehicleCenter(vehicle);
            burning = vehicle.Stage == VehicleDamageStage.Destroyed;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Only enabled lights on destroyed vehicles flicker; light intensity is not otherwise touched
    /// per frame.
    /// </summary>
    private static void UpdateDamageEffectLights()
    {
        float now = GalriBexClock.Now;
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || vehicle.Stage != VehicleDamageStage.Destroyed || vehicle.FireLight == null ||
                !vehicle.FireLight.enabled)
                continue;

            // Two Perlin samples at different rates give an irregular flicker
            // without a regular pulse.
            float phase = (vehicle.RootId & 0x3FF) * 0.173f;
            float a = Mathf.PerlinNoise(phase, now * 3.1f);
            float b = Mathf.PerlinNoise(phase + 37.7f, now * 11.3f);
            vehicle.FireLight.intensity = FireLightBaseIntensity * (0.62f + 0.26f * a + 0.12f * b);
        }
    }

    /// <summary>
    /// Scans scene particle renderers once for transparent materials to borrow, keeping the best
    /// scored alpha and additive material. It runs only if the built-in sprite shader cannot be
    /// used.
    /// </summary>
    private static void ResolveParticleSource()
    {
        if (_particleSourceResolved)
            return;

        _particleSourceResolved = true;

        try
        {
            int bestAlphaScore = int.MinValue;
            int bestAdditiveScore = int.MinValue;

            foreach (UnityEngine.Object unityObject in UnityEngine.Object.FindObjectsOfType(
                Il2CppType.Of<ParticleSystemRenderer>()))
            {
                ParticleSystemRenderer renderer = unityObject?.TryCast<ParticleSystemRenderer>();
                Material material = renderer ? renderer.sharedMaterial : null;
                Shader shader = material ? material.shader : null;
                if (shader == null)
                    continue;

                string shaderName = shader.name ?? string.Empty;
                // UI and depth shaders are skipped, along with anything below queue 2450, leaving
                // only transparent-queue materials.
                if (shaderName.IndexOf("UI/", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    shaderName.IndexOf("Depth", StringComparison.OrdinalIgnoreCase) >= 0)
                    continue;

                // Only transparent-queue materials are considered as donors.
                if (material.renderQueue < 2450)
                    continue;

                int score = ParticleDonorScore(material, shaderName);
                if (IsAdditive(material))
                {
                    // Equal scores are broken by ordinal shader and material name, so the same
                    // scene picks the same donor regardless of search order.
                    if (score > bestAdditiveScore ||
                        (score == bestAdditiveScore &&
                         CompareParticleDonors(material, _donorAdditiveMaterial) < 0))
                    {
                        _donorAdditiveMaterial = material;
                        bestAdditiveScore = score;
                    }
                }
                else if (score > bestAlphaScore ||
                         (score == bestAlphaScore &&
                          CompareParticleDonors(material, _donorAlphaMaterial) < 0))
                {
                    _donorAlphaMaterial = material;
                    bestAlphaScore = score;
                }
            }
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Vehicles", "particles.discover",
                "VEHICLE_PARTICLE_SCAN_FAILED", "retry=none", ex);
        }

        MelonLogger.Msg("[VehicleDamage] Particle donors - alpha: '" +
                        (_donorAlphaMaterial ? _donorAlphaMaterial.shader.name : "none") +
                        "' | additive: '" +
                        (_donorAdditiveMaterial ? _donorAdditiveMaterial.shader.name : "none") + "'");
    }

    /// <summary>
    /// URP particle shaders rank highest, then SLZ particle shaders, then any shader named with
    /// "Particle". Materials with no match score 200 with a main texture and 100 without.
    /// </summary>
    private static int ParticleDonorScore(Material material, string shaderName)
    {
        if (string.Equals(shaderName, "Universal Render Pipeline/Particles/Unlit (Particles)",
            StringComparison.Ordinal))
            return 1000;
        if (shaderName.StartsWith("Universal Render Pipeline/Particles/", StringComparison.Ordinal))
            return 900;
        if (shaderName.StartsWith("SLZ/", StringComparison.Ordinal) &&
            shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0)
            return 800;
        if (shaderName.IndexOf("Particle", StringComparison.OrdinalIgnoreCase) >= 0)
            return 600;
        return material != null && material.mainTexture ? 200 : 100;
    }

    /// <summary>
    /// Any material ranks ahead of an empty slot; otherwise an ordinal compare on "shader|material"
    /// names decides.
    /// </summary>
    private static int CompareParticleDonors(Material left, Material right)
    {
        if (!right)
            return -1;

        string leftKey = (left.shader?.name ?? string.Empty) + "|" + (left.name ?? string.Empty);
        string rightKey = (right.shader?.name ?? string.Empty) + "|" + (right.name ?? string.Empty);
        return string.Compare(leftKey, rightKey, StringComparison.Ordinal);
    }

    /// <summary>
    /// Treats a destination blend factor of 1 as additive blending; materials without that property
    /// count as alpha.
    /// </summary>
    private static bool IsAdditive(Material material)
    {
        try
        {
            return material.HasProperty("_DstBlend") &&
                   Mathf.Approximately(material.GetFloat("_DstBlend"), 1f);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers an owned Sprites/Default material with the soft puff texture. Only if that shader is
    /// unavailable does it clone a scene donor, alpha first, then additive.
    /// </summary>
    private static Material GetSmokeMaterial()
    {
        if (_smokeMaterial)
            return _smokeMaterial;

        // Prefer an owned built-in Sprites/Default material; fall back to a copy of a
        // particle material found in the scene.
        _smokeMaterial = CreateSpriteParticleMaterial("GalriBex_VehicleSmoke_Mat", GetSoftPuffTexture(), Color.white);
        if (_smokeMaterial)
            return _smokeMaterial;

        ResolveParticleSource();
        Material donor = _donorAlphaMaterial ? _donorAlphaMaterial : _donorAdditiveMaterial;
        if (!donor)
            return null;

        // The vehicle owns its copy of the donor material and the soft-puff texture it assigns.
        _smokeMaterial = new Material(donor)
        {
            name = "GalriBex_VehicleSmoke_Mat",
            hideFlags = HideFlags.DontSave
        };
        SetParticleTexture(_smokeMaterial, GetSoftPuffTexture());
        NeutralizeTint(_smokeMaterial);
        return _smokeMaterial;
    }

    /// <summary>
    /// Uses the same sprite material as smoke when it exists. Otherwise it prefers an additive
    /// donor before an alpha one.
    /// </summary>
    private static Material GetFireMaterial()
    {
        if (_fireMaterial)
            return _fireMaterial;

        _fireMaterial = CreateSpriteParticleMaterial("GalriBex_VehicleFire_Mat", GetSoftPuffTexture(), Color.white);
        if (_fireMaterial)
            return _fireMaterial;

        ResolveParticleSource();
        Material donor = _donorAdditiveMaterial ? _donorAdditiveMaterial : _donorAlphaMaterial;
        if (!donor)
            return null;

        _fireMaterial = new Material(donor)
        {
            name = "GalriBex_VehicleFire_Mat",
            hideFlags = HideFlags.DontSave
        };
        SetParticleTexture(_fireMaterial, GetSoftPuffTexture());
        NeutralizeTint(_fireMaterial);
        return _fireMaterial;
    }

    /// <summary>
    /// Returns null when the shader is missing or is an error shader, letting callers fall back to
    /// donors.
    /// </summary>
    private static Material CreateSpriteParticleMaterial(string name, Texture texture, Color color)
    {
        try
        {
            Shader shader = Shader.Find("Sprites/Default");
            if (!shader || IsErrorShader(shader))
                return null;

            Material material = new Material(shader)
            {
                name = name,
                hideFlags = HideFlags.DontSave,
                mainTexture = texture,
                color = color
            };
            SetParticleTexture(material, texture);
            NeutralizeTint(material);
            PerformanceDiagnostics.Increment("vehicle.sprite_particle_materials");
            return material;
        }
        catch
        {
            return null;
        }
    }

    private static bool IsUsableParticleMaterial(Material material)
    {
        return material && material.shader && !IsErrorShader(material.shader);
    }

    /// <summary>
    /// A missing shader counts as non-error here; IsUsableParticleMaterial checks presence
    /// separately.
    /// </summary>
    private static bool IsErrorShader(Shader shader)
    {
        string shaderName = shader ? shader.name ?? string.Empty : string.Empty;
        return shaderName.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Sets both URP and legacy texture slots when present, so the texture shows whichever shader
    /// family is used.
    /// </summary>
    private static void SetParticleTexture(Material material, Texture texture)
    {
        if (material == null)
            return;

        try
        {
            if (material.HasProperty("_BaseMap"))
                material.SetTexture("_BaseMap", texture);
            if (material.HasProperty("_MainTex"))
                material.SetTexture("_MainTex", texture);
            material.mainTexture = texture;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Whitens base colours, sets a mid-grey tint and removes emission, so particle start colours
    /// alone decide the look.
    /// </summary>
    private static void NeutralizeTint(Material material)
    {
        if (material == null)
            return;

        try
        {
            if (material.HasProperty("_BaseColor"))
                material.SetColor("_BaseColor", Color.white);
            if (material.HasProperty("_Color"))
                material.SetColor("_Color", Color.white);
            if (material.HasProperty("_TintColor"))
                material.SetColor("_TintColor", new Color(0.5f, 0.5f, 0.5f, 0.5f));
            if (material.HasProperty("_EmissionColor"))
                material.SetColor("_EmissionColor", Color.black);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Builds a 128 × 128 white texture whose alpha is a smooth radial falloff broken by noise. The
    /// centre pixel is nearly opaque and pixels beyond the inscribed circle are fully clear.
    /// </summary>
    private static Texture2D GetSoftPuffTexture()
    {
        if (_puffTexture)
            return _puffTexture;

        const int size = 128;
        const float half = size / 2f;
        Texture2D texture = new Texture2D(size, size, TextureFormat.RGBA32, true)
        {
            name = "GalriBex_SoftPuff_Tex",
            hideFlags = HideFlags.DontSave,
            wrapMode = TextureWrapMode.Clamp,
            filterMode = FilterMode.Bilinear
        };

        for (int y = 0; y < size; y++)
        {
            for (int x = 0; x < size; x++)
            {
                float dx = (x + 0.5f - half) / half;
                float dy = (y + 0.5f - half) / half;
                float distance = Mathf.Sqrt(dx * dx + dy * dy);
                float radial = Mathf.Clamp01(1f - distance);
                // Smoothstep, 3r² − 2r³, softens the edge without a hard rim: r = 0.5 stays 0.5,
                // and r = 0.25 becomes about 0.16.
                radial = radial * radial * (3f - 2f * radial);

                // Perlin fBm gives the sprite an irregular puff edge instead of a
                // circular alpha gradient.
                float fractal = 0.55f * Mathf.PerlinNoise((x + 17.3f) * 0.045f,
                                                          (y + 17.3f) * 0.045f)
                                + 0.30f * Mathf.PerlinNoise((x + 17.3f) * 0.11f,
                                                            (y + 17.3f) * 0.11f)
                                + 0.15f * Mathf.PerlinNoise((x + 17.3f) * 0.23f,
                                                            (y + 17.3f) * 0.23f);
                // The three octave weights sum to 1, so noise of about 0–1 maps to 0.45–1.3 and is
                // clamped. Dips can only thin the puff to 45%.
                fractal = Mathf.Clamp01(0.45f + fractal * 0.85f);

                float alpha = Mathf.Clamp01(radial * fractal);
                texture.SetPixel(x, y,
                    new Color(1f, 1f, 1f, alpha * alpha));
            }
        }

        // Mipmaps are regenerated after the pixel writes, so distant puffs filter smoothly.
        texture.Apply(true);
        _puffTexture = texture;
        return _puffTexture;
    }

    /// <summary>
    /// Synthesises a looping fire sound from a fixed-seed generator: a low-passed roar, a little
    /// hiss and decaying crackle bursts, clamped to ±0.7. The result is the same every time it is
    /// built.
    /// </summary>
    private static AudioClip GetFireAudioClip()
    {
        if (_fireAudioClip)
            return _fireAudioClip;

        try
        {
            const int count = FireAudioSampleRate * FireAudioSeconds;
            float[] samples = new float[count];
            uint seed = 1374772973u;
            float roar = 0f;
            float crackle = 0f;
            for (int index = 0; index < count; index++)
            {
                seed = seed * 1664525u + 1013904223u;
                // Middle sixteen bits of the generator scaled to about −1..1 white noise; the roar
                // follows it through a one-pole low-pass with coefficient 0.018.
                float noise = ((seed >> 8) & 0xFFFFu) / 32767.5f - 1f;
                roar += (noise - roar) * 0.018f;

                seed = seed * 1664525u + 1013904223u;
                // A crackle starts when the low 16 bits fall below 17, about 5.7 times a second at
                // 22050 Hz. It then decays by 0.35% per sample.
                if ((seed & 0xFFFFu) < 17u)
                    crackle = 0.35f + ((seed >> 16) & 0xFFFFu) / 65535f * 0.65f;
                crackle *= 0.9965f;

                float high = noise - roar;
                samples[index] = Mathf.Clamp(
                    roar * 0.34f + high * 0.045f + crackle * noise * 0.22f,
                    -0.7f,
                    0.7f);
            }

            _fireAudioClip = AudioClip.Create("GalriBex_VehicleFireLoop", count, 1,
                FireAudioSampleRate, false);
            _fireAudioClip.SetData(samples, 0);
            return _fireAudioClip;
        }
        catch (Exception ex)
        {
            DiagnosticLog.Warning("Vehicles", "fire_audio.initialize",
                "VEHICLE_FIRE_AUDIO_FAILED", "result=audio_unavailable retry=none", ex);
            return null;
        }
    }

    /// <summary>
    /// Destroys an effect object already parented under this root so a re-registered vehicle does
    /// not carry two.
    /// </summary>
    private static void CleanupStaleEffect(Transform root)
    {
        try
        {
            Transform child = root.Find(EffectObjectName);
            if (child)
                UnityEngine.Object.Destroy(child.gameObject);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Destroys the effect object and clears every reference to its parts. After petrify these
    /// fields are already null, so the static wreck's effect survives.
    /// </summary>
    private static void DestroyEffect(TrackedVehicle vehicle)
    {
        if (vehicle?.EffectObject)
            UnityEngine.Object.Destroy(vehicle.EffectObject);

        if (vehicle != null)
        {
            vehicle.EffectObject = null;
            vehicle.Smoke = null;
            vehicle.Fire = null;
            vehicle.FireLight = null;
            vehicle.FireAudio = null;
        }
    }

    /// <summary>
    /// Drops every static wreck and tracked vehicle, restoring component state first. Removal
    /// iterates over a copy because RemoveVehicle edits the dictionary.
    /// </summary>
    private static void ClearTracking()
    {
        ClearStaticWrecks();
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values.ToArray())
        {
            RemoveVehicle(vehicle);
        }

        ExpectedSpawns.Clear();
        VehiclesByRoot.Clear();
        VehiclesByEntity.Clear();
        VehiclesByReceiver.Clear();
        PendingRemoteStates.Clear();
        PendingPooleesByEntity.Clear();
        RecentDamageEvents.Clear();
        RemoveBuffer.Clear();
        _nextHostEntityResolveAt = 0f;
        _nextMobilityEnforcementAt = 0f;
        _nextRemoteResolveAt = 0f;
        _nextStateHeartbeatAt = 0f;
    }

    /// <summary>
    /// Full scene reset: tracking plus owned effect assets, which are destroyed and rebuilt lazily.
    /// Donor materials are only forgotten, and the next use rescans the scene.
    /// </summary>
    private static void ResetRuntime()
    {
        ClearTracking();
        InspectedBarcodes.Clear();
        _lastStatus = "No GalriBex vehicle registered";

        if (_smokeMaterial)
            UnityEngine.Object.Destroy(_smokeMaterial);
        _smokeMaterial = null;

        if (_fireMaterial)
            UnityEngine.Object.Destroy(_fireMaterial);
        _fireMaterial = null;

        if (_puffTexture)
            UnityEngine.Object.Destroy(_puffTexture);
        _puffTexture = null;

        if (_fireAudioClip)
            UnityEngine.Object.Destroy(_fireAudioClip);
        _fireAudioClip = null;

        _donorAlphaMaterial = null;
        _donorAdditiveMaterial = null;
        _particleSourceResolved = false;
    }

    /// <summary>
    /// Linear search by root reference; it reports the stage as an integer and false when the
    /// object is untracked.
    /// </summary>
    internal static bool TryGetPlatformStage(GameObject root, out int stage)
    {
        stage = 0;
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle.Root != root) continue;
            stage = (int)vehicle.Stage;
            return true;
        }
        return false;
    }

    /// <summary>
    /// Trims only; case is kept, and comparisons elsewhere ignore case.
    /// </summary>
    internal static string NormalizeBarcode(string value)
    {
        return (value ?? string.Empty).Trim();
    }

    /// <summary>
    /// Text after the last dot: "a.b.Tank" gives "Tank", while "a.b." and "Tank" come back
    /// unchanged.
    /// </summary>
    private static string ShortBarcode(string barcode)
    {
        string normalized = NormalizeBarcode(barcode);
        int index = normalized.LastIndexOf('.');
        return index >= 0 && index + 1 < normalized.Length ? normalized.Substring(index + 1) : normalized;
    }

    // How long a destroyed vehicle stands before it hardens into a static wreck
    // (default ~90 s).
    private static float PetrifyDelayFor(TrackedVehicle vehicle)
    {
        // Uses the vehicle's lifetime, or the default when it is not positive, clamped to 10..600
        // s.
        return Mathf.Clamp(vehicle.WreckLifetime > 0f ? vehicle.WreckLifetime : DefaultWreckLifetime, 10f, 600f);
    }

    internal static int StaticWreckCount => StaticWrecks.Count;

    /// <summary>
    /// Creates at most one wreck per frame, then ages all existing ones.
    /// </summary>
    private static void UpdateWreckLifecycle()
    {
        PetrifyDueWrecks();
        AdvanceStaticWreckPhases();
    }

    /// <summary>
    /// Picks the first destroyed, unpetrified vehicle whose delay and retry times have passed.
    /// Spreading petrify over frames keeps each frame's copy work to one hull.
    /// </summary>
    private static void PetrifyDueWrecks()
    {
        TrackedVehicle candidate = null;
        foreach (TrackedVehicle vehicle in VehiclesByRoot.Values)
        {
            if (vehicle == null || vehicle.Petrified || vehicle.Stage != VehicleDamageStage.Destroyed)
                continue;
            if (vehicle.DestroyedAt < 0f)
                continue;
            if (GalriBexClock.Now < vehicle.DestroyedAt + PetrifyDelayFor(vehicle))
                continue;
            if (GalriBexClock.Now < vehicle.NextPetrifyAttemptAt)
                continue;
            if (!IsVehicleAlive(vehicle))
                continue;
            candidate = vehicle;
            break;
        }

        if (candidate != null)
            PetrifyWreck(candidate);
    }

    /// <summary>
    /// Tries to replace a destroyed hull with a static copy. On success the copy takes the effect
    /// and owned assets, the hull is hidden and queued for despawn. Failure or an empty result
    /// retries after 5 s.
    /// </summary>
    private static void PetrifyWreck(TrackedVehicle vehicle)
    {
        long started = System.Diagnostics.Stopwatch.GetTimestamp();
        vehicle.PetrifyAttempts++;
        GameObject wreck;
        try
        {
            wreck = BuildStaticWreck(vehicle);
        }
        catch (Exception ex)
        {
            vehicle.NextPetrifyAttemptAt = GalriBexClock.Now + PetrifyRetrySeconds;
            MelonLogger.Warning("[VehicleDamage] Could not petrify " + vehicle.DisplayName + ": " + ex.Message);
            DiagnosticsTelemetry.Event("vehicle", "wreck_petrify_failed", "warning",
                vehicle.DisplayName + " | " + ex.Message);
            return;
        }

        if (wreck == null)
        {
            vehicle.NextPetrifyAttemptAt = GalriBexClock.Now + PetrifyRetrySeconds;
            return;
        }

        // Seed carries the root id so the wreck's flicker keeps the same phase as the live
        // vehicle's.
        StaticWreck snapshot = new StaticWreck
        {
            Root = wreck,
            EffectObject = vehicle.EffectObject,
            Smoke = vehicle.Smoke,
            Fire = vehicle.Fire,
            FireLight = vehicle.FireLight,
            FireAudio = vehicle.FireAudio,
            DisplayName = vehicle.DisplayName,
            Seed = vehicle.RootId,
            DestroyedAt = vehicle.DestroyedAt
        };
        // Takes the meshes and materials BuildStaticWreck parked under this wreck's instance id,
        // clearing the hand-off entries.
        AttachOwnedMeshes(snapshot);
        AttachOwnedMaterials(snapshot);
        StaticWrecks.Add(snapshot);

        // The snapshot owns the burning effect systems now - detach them so the live
        // vehicle's later despawn/cleanup does not destroy the wreck's fire and smoke.
        vehicle.EffectObject = null;
        vehicle.Smoke = null;
        vehicle.Fire = null;
        vehicle.FireLight = null;
        vehicle.FireAudio = null;
        vehicle.Petrified = true;

        // The static wreck stands in place of the live hull, so hide the hull's renderers.
        HideLiveShell(vehicle);
        DiagnosticsTelemetry.Event("vehicle", "wreck_petrified", "info",
            $"{vehicle.DisplayName} | static wreck | age {GalriBexClock.Now - vehicle.DestroyedAt:0}s");
        double elapsedMs = (System.Diagnostics.Stopwatch.GetTimestamp() - started) * 1000.0 / System.Diagnostics.Stopwatch.Frequency;
        PerformanceDiagnostics.Gauge("vehicle.wreck_petrify_ms", elapsedMs);
        PerformanceDiagnostics.Increment("vehicle.wreck_petrified");
        PerformanceDiagnostics.Trace("vehicle", "wreck_petrified", $"{vehicle.DisplayName} | {elapsedMs:0.###}ms");
        if (InspectorLogging)
            MelonLogger.Msg("[VehicleDamage] " + vehicle.DisplayName + " petrified into a static wreck");

        // Offline or on the host, the petrified live hull is despawned shortly after;
        // remote clients wait for the host's despawn to replicate.
        if (!FusionSyncModule.NetworkActive || MilsimModule.CanManage)
        {
            // The hidden hull is despawned 1 s later by Update's petrified-hull cleanup.
            vehicle.NextCleanupAttemptAt = GalriBexClock.Now + WreckDespawnGraceSeconds;
        }
    }

    // Build a single static wreck in place from the vehicle's current renderers and
    // colliders, isolated from any live simulation. The burning effect moves onto it.
    private static GameObject BuildStaticWreck(TrackedVehicle vehicle)
    {
        // Copies the hull's visible renderers and solid colliders onto a fresh root at the same
        // pose, using a bounds box when no collider copies. Results without colliders, or without
        // visuals before the third attempt, are discarded.
        if (vehicle?.Root == null)
            return null;

        // The effect is detached with its world pose kept so it outlives the hull; the catch path
        // puts it back under the hull before rethrowing.
        Transform effect = vehicle.EffectObject ? vehicle.EffectObject.transform : null;
        if (effect)
            effect.SetParent(null, true);

        GameObject wreck = null;
        List<Mesh> ownedMeshes = new List<Mesh>();
        List<Material> ownedMaterials = new List<Material>();
        try
        {
            wreck = new GameObject("GalriBex_Wreck_" + vehicle.DisplayName)
            {
                hideFlags = HideFlags.DontSave
            };
            wreck.transform.SetPositionAndRotation(vehicle.Root.transform.position, vehicle.Root.transform.rotation);
            wreck.transform.localScale = Vector3.one;

            int visuals = CopyCurrentVisibleRenderers(vehicle.Root, wreck, ownedMeshes, ownedMaterials);
            int colliders = CopyCurrentSolidColliders(vehicle.Root, wreck);
            if (colliders == 0)
                colliders = AddFallbackBoundsCollider(wreck);

            // Half-built wrecks are torn down together with the meshes and materials they created,
            // so rejected attempts leave nothing behind.
            if (colliders == 0 || (visuals == 0 && vehicle.PetrifyAttempts < MaxPetrifyRetries))
            {
                DiagnosticsTelemetry.Event("vehicle", "wreck_petrify_failed", "warning",
                    $"{vehicle.DisplayName} | renderers {visuals} | colliders {colliders}");

                UnityEngine.Object.Destroy(wreck);
                DestroyOwnedMeshes(ownedMeshes);
                DestroyOwnedMaterials(ownedMaterials);
                return null;
            }

            DiagnosticsTelemetry.Event("vehicle", "wreck_static_built", "info",
                $"{vehicle.DisplayName} | renderers {visuals} | colliders {colliders} | clone-free");
            PerformanceDiagnostics.Gauge("vehicle.wreck_static_renderers", visuals);
            PerformanceDiagnostics.Gauge("vehicle.wreck_static_colliders", colliders);
            PerformanceDiagnostics.Gauge("vehicle.wreck_static_materials", ownedMaterials.Count);
        }
        catch
        {
            if (wreck)
                UnityEngine.Object.Destroy(wreck);
            DestroyOwnedMeshes(ownedMeshes);
            DestroyOwnedMaterials(ownedMaterials);
            if (effect && vehicle.Root)
                effect.SetParent(vehicle.Root.transform, true);
            throw;
        }

        if (effect)
            effect.SetParent(wreck.transform, true);

        // Owned assets go through the pending maps because this method returns only the root;
        // PetrifyWreck attaches them.
        if (ownedMeshes.Count > 0)
            _pendingOwnedMeshes[wreck.GetInstanceID()] = ownedMeshes;
        if (ownedMaterials.Count > 0)
            _pendingOwnedMaterials[wreck.GetInstanceID()] = ownedMaterials;

        return wreck;
    }

    // Snapshot the visible hull without cloning it: each mesh renderer and baked
    // skinned mesh is copied onto a plain object under the wreck root.
    private static int CopyCurrentVisibleRenderers(
        GameObject sourceRoot,
        GameObject wreckRoot,
        List<Mesh> ownedMeshes,
        List<Material> ownedMaterials)
    {
        // One plain mesh object per visible renderer. Mesh renderers share their source mesh,
        // while skinned renderers are baked into new meshes owned by the wreck. It returns the
        // number copied.
        int visuals = 0;
        // Lower-LOD renderers are skipped so the wreck does not draw every LOD level on top of
        // each other.
        HashSet<int> lowerLodRenderers = CollectInactiveLodRenderers(sourceRoot);
        Renderer[] renderers = sourceRoot.GetComponentsInChildren<Renderer>(false);

        foreach (Renderer renderer in renderers)
        {
            if (!IsRenderableNow(renderer))
                continue;
            if (lowerLodRenderers.Count > 0 && lowerLodRenderers.Contains(renderer.GetInstanceID()))
                continue;

            MeshRenderer meshRenderer = renderer.TryCast<MeshRenderer>();
            SkinnedMeshRenderer skinnedRenderer = renderer.TryCast<SkinnedMeshRenderer>();
            Mesh snapshotMesh = null;
            bool useComponentTransform = true;

            // A mesh renderer with no MeshFilter or mesh is skipped rather than copied empty.
            if (meshRenderer)
            {
                MeshFilter sourceFilter = renderer.GetComponent<MeshFilter>();
                if (sourceFilter)
                    snapshotMesh = sourceFilter.sharedMesh;
            }
            else if (skinnedRenderer && skinnedRenderer.sharedMesh)
            {
                // A baked mesh is already in the renderer's own space, so it is placed
                // without the renderer's scale.
                Mesh baked = new Mesh { name = $"GalriBex_WreckMesh_{renderer.name}_{visuals}" };
                skinnedRenderer.BakeMesh(baked);
                snapshotMesh = baked;
                ownedMeshes.Add(baked);
                useComponentTransform = false;
            }

            if (!snapshotMesh)
                continue;

            GameObject destination = new GameObject($"Visual_{visuals}_{renderer.gameObject.name}")
            {
                hideFlags = HideFlags.DontSave,
                layer = renderer.gameObject.layer
            };
            destination.transform.SetParent(wreckRoot.transform, false);
            // Mesh renderers keep their world scale; baked skinned meshes use unit scale because
            // baking already applied it.
            MatchWorldTransform(destination.transform, renderer.transform, useComponentTransform);

            MeshFilter destinationFilter = destination.AddComponent<MeshFilter>();
            destinationFilter.sharedMesh = snapshotMesh;
            MeshRenderer destinationRenderer = destination.AddComponent<MeshRenderer>();
            CopyRendererSettings(renderer, destinationRenderer, ownedMaterials);
            visuals++;
        }

        return visuals;
    }

    // Renderers that belong only to lower LOD levels. If the LOD structure cannot be
    // read, name matching is used instead.
    private static HashSet<int> CollectInactiveLodRenderers(GameObject sourceRoot)
    {
        // Collects renderers from LOD levels 1 and above across enabled groups, then spares any
        // also in LOD 0. A renderer shared by LOD 0 and LOD 1 is kept.
        HashSet<int> suppressed = new HashSet<int>();
        try
        {
            LODGroup[] groups = sourceRoot.GetComponentsInChildren<LODGroup>(false);
            foreach (LODGroup group in groups)
            {
                if (!group || !group.enabled)
                    continue;

                LOD[] lods = group.GetLODs();
                if (lods == null || lods.Length <= 1)
                    continue;

                for (int level = 1; level < lods.Length; level++)
                {
                    Renderer[] renderers = lods[level].renderers;
                    if (renderers == null)
                        continue;
                    foreach (Renderer renderer in renderers)
                    {
                        if (renderer)
                            suppressed.Add(renderer.GetInstanceID());
                    }
                }

                Renderer[] lodZeroRenderers = lods[0].renderers;
                if (lodZeroRenderers != null)
                {
                    foreach (Renderer renderer in lodZeroRenderers)
                    {
                        if (renderer)
                            suppressed.Remove(renderer.GetInstanceID());
                    }
                }
            }
        }
        catch
        {
            // If reading the LOD structure throws, partial results are dropped and the name
            // fallback decides instead.
            suppressed.Clear();
            CollectNamedLodRenderers(sourceRoot, suppressed);
        }
        PerformanceDiagnostics.Gauge("vehicle.wreck_lod_suppressed", suppressed.Count);
        return suppressed;
    }

    // Name fallback: renderers named ...LOD1 to ...LOD9 are skipped when the hierarchy has LOD groups.
    private static void CollectNamedLodRenderers(GameObject sourceRoot, HashSet<int> suppressed)
    {
        // Runs only when the hierarchy has an active LOD group. "Hull_LOD2" is skipped,
        // "Hull_LOD0" is kept, and "Hull_LOD" with nothing after the marker is kept.
        try
        {
            if (sourceRoot.GetComponentsInChildren<LODGroup>(false).Length == 0)
                return;

            Renderer[] renderers = sourceRoot.GetComponentsInChildren<Renderer>(false);
            foreach (Renderer renderer in renderers)
            {
                if (!renderer)
                    continue;
                string name = renderer.gameObject.name;
                int marker = name.LastIndexOf("LOD", StringComparison.OrdinalIgnoreCase);
                if (marker >= 0 && marker + 3 < name.Length)
                {
                    char level = name[marker + 3];
                    if (level >= '1' && level <= '9')
                        suppressed.Add(renderer.GetInstanceID());
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// Only enabled, active mesh-style renderers count; particle, trail and line renderers are
    /// excluded.
    /// </summary>
    private static bool IsRenderableNow(Renderer renderer)
    {
        return renderer && renderer.enabled &&
               renderer.gameObject.activeInHierarchy &&
               renderer.TryCast<ParticleSystemRenderer>() == null &&
               renderer.TryCast<TrailRenderer>() == null &&
               renderer.TryCast<LineRenderer>() == null;
    }

    /// <summary>
    /// Gives the copy cloned materials, the source's property block, shadow, probe and sorting
    /// settings, and its lightmap bindings, so it matches the hull.
    /// </summary>
    private static void CopyRendererSettings(
        Renderer source,
        MeshRenderer destination,
        List<Material> ownedMaterials)
    {
        Material[] clonedMaterials = CloneCurrentMaterials(source, ownedMaterials);
        // If cloning fails, the copy shares the source materials instead of the clones.
        destination.sharedMaterials = clonedMaterials ?? source.sharedMaterials;
        CopyPropertyBlock(source, destination);

        destination.shadowCastingMode = source.shadowCastingMode;
        destination.receiveShadows = source.receiveShadows;
        destination.lightProbeUsage = source.lightProbeUsage;
        destination.reflectionProbeUsage = source.reflectionProbeUsage;
        destination.sortingLayerID = source.sortingLayerID;
        destination.sortingOrder = source.sortingOrder;
        CopyLightingBindings(source, destination);
    }

    /// <summary>
    /// Clones each material slot for the wreck to own. Null slots stay null, and any failure
    /// returns null so the caller shares the originals.
    /// </summary>
    private static Material[] CloneCurrentMaterials(Renderer source, List<Material> ownedMaterials)
    {
        try
        {
            Material[] sourceMaterials = source.sharedMaterials;
            if (sourceMaterials == null || sourceMaterials.Length == 0)
                return null;

            // Each material is cloned, so the wreck owns its materials until the
            // snapshot is destroyed.
            Material[] materials = new Material[sourceMaterials.Length];
            for (int i = 0; i < sourceMaterials.Length; i++)
            {
                Material sourceMaterial = sourceMaterials[i];
                if (!sourceMaterial)
                    continue;

                // Unloading unused assets will not drop these clones; DestroyStaticWreck destroys
                // them with the wreck.
                Material clonedMaterial = new Material(sourceMaterial)
                {
                    name = $"GalriBex_WreckMat_{source.name}_{i}",
                    hideFlags = HideFlags.DontUnloadUnusedAsset
                };
                materials[i] = clonedMaterial;
                ownedMaterials.Add(clonedMaterial);
            }
            return materials;
        }
        catch
        {
            return null;
        }
    }

    /// <summary>
    /// Copies lightmap and probe bindings so the static copy is lit like the hull. Motion vectors
    /// are limited to camera motion because the copy never moves.
    /// </summary>
    private static void CopyLightingBindings(Renderer source, Renderer destination)
    {
        try
        {
            destination.lightmapIndex = source.lightmapIndex;
            destination.lightmapScaleOffset = source.lightmapScaleOffset;
            destination.realtimeLightmapIndex = source.realtimeLightmapIndex;
            destination.realtimeLightmapScaleOffset = source.realtimeLightmapScaleOffset;
            destination.probeAnchor = source.probeAnchor;
            destination.renderingLayerMask = source.renderingLayerMask;
            destination.motionVectorGenerationMode = MotionVectorGenerationMode.Camera;
            destination.allowOcclusionWhenDynamic = source.allowOcclusionWhenDynamic;
        }
        catch
        {
        }
    }

    /// <summary>
    /// Carries per-renderer property overrides that the shared materials do not contain.
    /// </summary>
    private static void CopyPropertyBlock(Renderer source, Renderer destination)
    {
        try
        {
            MaterialPropertyBlock propertyBlock = new MaterialPropertyBlock();
            source.GetPropertyBlock(propertyBlock);
            destination.SetPropertyBlock(propertyBlock);
        }
        catch
        {
        }
    }

    /// <summary>
    /// Copies each enabled, active, non-trigger collider onto its own object at the source's world
    /// pose. Unsupported types are discarded, and the count of copies is returned.
    /// </summary>
    private static int CopyCurrentSolidColliders(GameObject sourceRoot, GameObject wreckRoot)
    {
        int copied = 0;
        Collider[] colliders = sourceRoot.GetComponentsInChildren<Collider>(false);

        foreach (Collider collider in colliders)
        {
            if (!collider || !collider.enabled || collider.isTrigger ||
                !collider.gameObject.activeInHierarchy)
                continue;

            GameObject destination = new GameObject($"Collider_{copied}_{collider.gameObject.name}")
            {
                hideFlags = HideFlags.DontSave
            };
            destination.transform.SetParent(wreckRoot.transform, false);
            MatchWorldTransform(destination.transform, collider.transform, true);

            if (TryCopyCollider(collider, destination))
                copied++;
            else
                UnityEngine.Object.Destroy(destination);
        }

        return copied;
    }

    /// <summary>
    /// Copies box, sphere, capsule and mesh colliders with their shape and physics material; a mesh
    /// collider shares the source mesh. Any other type, or a mesh collider without a mesh, returns
    /// false.
    /// </summary>
    private static bool TryCopyCollider(Collider source, GameObject destination)
    {
        BoxCollider box = source.TryCast<BoxCollider>();
        if (box)
        {
            BoxCollider destinationCollider = destination.AddComponent<BoxCollider>();
            destinationCollider.center = box.center;
            destinationCollider.size = box.size;
            destinationCollider.sharedMaterial = box.sharedMaterial;
            return true;
        }

        SphereCollider sphere = source.TryCast<SphereCollider>();
        if (sphere)
        {
            SphereCollider destinationCollider = destination.AddComponent<SphereCollider>();
            destinationCollider.center = sphere.center;
            destinationCollider.radius = sphere.radius;
            destinationCollider.sharedMaterial = sphere.sharedMaterial;
            return true;
        }

        CapsuleCollider capsule = source.TryCast<CapsuleCollider>();
        if (capsule)
        {
            CapsuleCollider destinationCollider = destination.AddComponent<CapsuleCollider>();
            destinationCollider.center = capsule.center;
            destinationCollider.radius = capsule.radius;
            destinationCollider.height = capsule.height;
            destinationCollider.direction = capsule.direction;
            destinationCollider.sharedMaterial = capsule.sharedMaterial;
            return true;
        }

        MeshCollider mesh = source.TryCast<MeshCollider>();
        if (mesh && mesh.sharedMesh)
        {
            MeshCollider destinationCollider = destination.AddComponent<MeshCollider>();
            destinationCollider.sharedMesh = mesh.sharedMesh;
            destinationCollider.convex = mesh.convex;
            destinationCollider.sharedMaterial = mesh.sharedMaterial;
            return true;
        }

        return false;
    }

    /// <summary>
    /// Used only when no collider copied. It fits one box around all wreck renderers, converting
    /// world bounds into root-local centre and size, and returns 1, or 0 when there are no
    /// renderers.
    /// </summary>
    private static int AddFallbackBoundsCollider(GameObject wreckRoot)
    {
        Bounds totalBounds = new Bounds();
        bool found = false;

        Renderer[] renderers = wreckRoot.GetComponentsInChildren<Renderer>(false);
        foreach (Renderer renderer in renderers)
        {
            if (renderer == null)
                continue;
            if (!found)
            {
                totalBounds = renderer.bounds;
                found = true;
            }
            else
            {
                totalBounds.Encapsulate(renderer.bounds);
            }
        }

        if (!found)
            return 0;

        BoxCollider collider = wreckRoot.AddComponent<BoxCollider>();
        collider.center = wreckRoot.transform.InverseTransformPoint(totalBounds.center);
        Vector3 scale = wreckRoot.transform.lossyScale;
        collider.size = new Vector3(
            totalBounds.size.x / Mathf.Max(0.001f, Mathf.Abs(scale.x)),
            totalBounds.size.y / Mathf.Max(0.001f, Mathf.Abs(scale.y)),
            totalBounds.size.z / Mathf.Max(0.001f, Mathf.Abs(scale.z)));
        return 1;
    }

    /// <summary>
    /// Using lossyScale as local scale reproduces world scale only because the wreck root has unit
    /// scale; rotated non-uniform scaling is approximated.
    /// </summary>
    private static void MatchWorldTransform(Transform destination, Transform source, bool includeScale)
    {
        destination.position = source.position;
        destination.rotation = source.rotation;
        destination.localScale = includeScale ? source.lossyScale : Vector3.one;
    }

    /// <summary>
    /// Transfers baked meshes from the pending map into the wreck's own list and removes the entry.
    /// </summary>
    private static void AttachOwnedMeshes(StaticWreck wreck)
    {
        if (wreck?.Root == null)
            return;

        int instanceId = wreck.Root.GetInstanceID();
        if (!_pendingOwnedMeshes.TryGetValue(instanceId, out List<Mesh> meshes))
            return;

        wreck.OwnedMeshes.AddRange(meshes);
        _pendingOwnedMeshes.Remove(instanceId);
    }

    /// <summary>
    /// Same hand-off as AttachOwnedMeshes, for cloned materials.
    /// </summary>
    private static void AttachOwnedMaterials(StaticWreck wreck)
    {
        if (wreck?.Root == null)
            return;

        int instanceId = wreck.Root.GetInstanceID();
        if (!_pendingOwnedMaterials.TryGetValue(instanceId, out List<Material> materials))
            return;

        wreck.OwnedMaterials.AddRange(materials);
        _pendingOwnedMaterials.Remove(instanceId);
    }

    private static void DestroyOwnedMeshes(List<Mesh> meshes)
    {
        foreach (Mesh mesh in meshes)
        {
            if (mesh)
                UnityEngine.Object.Destroy(mesh);
        }
    }

    private static void DestroyOwnedMaterials(List<Material> materials)
    {
        foreach (Material material in materials)
        {
            if (material)
                UnityEngine.Object.Destroy(material);
        }
    }

    // Hide every enabled renderer of the retired live hull; the static wreck stands
    // in its place. The hidden renderers are remembered so they can be restored.
    private static void HideLiveShell(TrackedVehicle vehicle)
    {
        // Disables every enabled renderer under the hull, inactive children included, and
        // remembers them. A read failure still stores whatever was hidden before it.
        if (vehicle?.Root == null)
            return;

        List<Renderer> hidden = new List<Renderer>();
        try
        {
            foreach (Renderer renderer in vehicle.Root.GetComponentsInChildren<Renderer>(true))
            {
                if (renderer == null || !renderer.enabled)
                    continue;
                renderer.enabled = false;
                hidden.Add(renderer);
            }
        }
        catch
        {
        }

        vehicle.HiddenRenderers = hidden.ToArray();
    }

    /// <summary>
    /// Walks wrecks backwards so removals are safe. A wreck whose root is gone is cleaned up; the
    /// rest move through fire-out and smoke-fade once, and burning ones flicker.
    /// </summary>
    private static void AdvanceStaticWreckPhases()
    {
        for (int i = StaticWrecks.Count - 1; i >= 0; i--)
        {
            StaticWreck wreck = StaticWrecks[i];
            if (wreck?.Root == null)
            {
                DestroyStaticWreck(wreck);
                StaticWrecks.RemoveAt(i);
                continue;
            }

            float age = wreck.Age;
            if (!wreck.FireStopped && age >= WreckBurnSeconds)
                StopWreckFire(wreck);
            if (!wreck.SmokeFaded && age >= WreckSmokeFadeSeconds)
                FadeWreckSmoke(wreck);
            if (wreck.Burning)
                FlickerWreckLight(wreck);
        }
    }

    /// <summary>
    /// StopEmitting lets flames and embers already in flight die out, unlike the instant clear used
    /// for live stage changes. The light and audio stop at once.
    /// </summary>
    private static void StopWreckFire(StaticWreck wreck)
    {
        wreck.FireStopped = true;
        try
        {
            if (wreck.Fire)
                wreck.Fire.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            ParticleSystem embers = FindEffectSystem(
                wreck.EffectObject ? wreck.EffectObject.transform : null, EmberObjectName);
            if (embers)
                embers.Stop(true, ParticleSystemStopBehavior.StopEmitting);
            if (wreck.FireLight)
                wreck.FireLight.enabled = false;
            if (wreck.FireAudio && wreck.FireAudio.isPlaying)
                wreck.FireAudio.Stop();
            DiagnosticsTelemetry.Event("vehicle", "wreck_fire_out", "info",
                $"{wreck.DisplayName} | smoking only after {WreckBurnSeconds:0}s");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Drops the wreck to a faint permanent smoulder: 6 core and 4 plume particles per second with
    /// smaller, lighter sizes. Smoke never stops after this point.
    /// </summary>
    private static void FadeWreckSmoke(StaticWreck wreck)
    {
        wreck.SmokeFaded = true;
        try
        {
            // A faint low haze so the wreck's silhouette stays visible.
            if (wreck.Smoke)
            {
                wreck.Smoke.emission.rateOverTime = new ParticleSystem.MinMaxCurve(6f);
                var main = wreck.Smoke.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.32f, 0.60f);
                main.startColor = new ParticleSystem.MinMaxGradient(
                    new Color(0.16f, 0.150f, 0.140f, 0.42f),
                    new Color(0.28f, 0.260f, 0.240f, 0.26f));
            }

            ParticleSystem trail = FindEffectSystem(
                wreck.EffectObject ? wreck.EffectObject.transform : null, SmokePlumeObjectName);
            if (trail)
            {
                trail.emission.rateOverTime = new ParticleSystem.MinMaxCurve(4f);
                var main = trail.main;
                main.startSize = new ParticleSystem.MinMaxCurve(0.7f, 1.4f);
                main.startLifetime = new ParticleSystem.MinMaxCurve(3f, 5f);
            }

            DiagnosticsTelemetry.Event("vehicle", "wreck_smoke_faded", "info",
                $"{wreck.DisplayName} | permanent smoulder after {WreckSmokeFadeSeconds:0}s");
        }
        catch
        {
        }
    }

    /// <summary>
    /// Same two-noise flicker as live vehicles, using the seed copied from the root id so the phase
    /// carries over from before petrify.
    /// </summary>
    private static void FlickerWreckLight(StaticWreck wreck)
    {
        if (!wreck.FireLight || !wreck.FireLight.enabled)
            return;

        float now = GalriBexClock.Now;
        float phase = (wreck.Seed & 0x3FF) * 0.173f;
        float a = Mathf.PerlinNoise(phase, now * 3.1f);
        float b = Mathf.PerlinNoise(phase + 37.7f, now * 11.3f);
        wreck.FireLight.intensity = FireLightBaseIntensity * (0.62f + 0.26f * a + 0.12f * b);
    }

    /// <summary>
    /// Burns the local player near the first burning static wreck within range, using the same
    /// falloff and 0.5 floor as live vehicles. There is no seated case and no vehicle-specific
    /// region.
    /// </summary>
    private static bool TryBurnOnStaticWreck(Vector3 head)
    {
        foreach (StaticWreck wreck in StaticWrecks)
        {
            if (wreck?.Root == null || !wreck.Burning)
                continue;

            // Distance is measured to the effect position, the roof anchor, when it still exists,
            // otherwise to the wreck root.
            Vector3 center = wreck.EffectObject
                ? wreck.EffectObject.transform.position
                : wreck.Root.transform.position;
            float distance = Vector3.Distance(head, center);
            if (distance > BurnProximityRadius)
                continue;

            float trauma = BurnTraumaNearby * Mathf.Clamp01(1f - distance / BurnProximityRadius);
            if (trauma < MinBurnTrauma)
                continue;

            MedicalBodyRegion region = BurnRegions[UnityEngine.Random.Range(0, BurnRegions.Length)];
            MedicalModule.ApplyDamage(new MedicalDamagePacket(region, trauma, trauma, "Vehicle fire", "Fire", true,
                $"{distance:0.0}m from a burning {wreck.DisplayName}", GalriBexWeaponType.Unknown));
            return true;
        }

        return false;
    }

    /// <summary>
    /// Destroys every static wreck and its assets and returns how many there were.
    /// </summary>
    internal static int ClearStaticWrecks()
    {
        int cleared = StaticWrecks.Count;
        foreach (StaticWreck wreck in StaticWrecks)
            DestroyStaticWreck(wreck);
        StaticWrecks.Clear();
        return cleared;
    }

    /// <summary>
    /// Destroys the effect, root, baked meshes and cloned materials, then nulls the references so a
    /// repeated call is harmless.
    /// </summary>
    private static void DestroyStaticWreck(StaticWreck wreck)
    {
        if (wreck == null)
            return;

        if (wreck.EffectObject)
            UnityEngine.Object.Destroy(wreck.EffectObject);
        if (wreck.Root)
            UnityEngine.Object.Destroy(wreck.Root);
        DestroyOwnedMeshes(wreck.OwnedMeshes);
        DestroyOwnedMaterials(wreck.OwnedMaterials);
        wreck.EffectObject = null;
        wreck.Root = null;
    }
}
