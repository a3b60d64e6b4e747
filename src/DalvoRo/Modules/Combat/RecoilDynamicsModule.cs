/*
 * Applies physics recoil to a gun held by the local player. Each fire event resolves the held
 * weapon, its rigidbody, bore, mass and inertia, then builds one shot from the recoil profile,
 * grip, arm health, movement, load and fatigue, and stores it in per-gun state. FixedUpdate
 * delivers that state as impulses and hold torque over several physics ticks, while Update samples
 * camera movement for later shots and releases delayed controller pulses. Per-gun states are keyed
 * by the held root's instance id, capped at eight, and dropped when the gun leaves the local
 * hands, turns kinematic or settles and idles.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BoneLib;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using UnityEngine;

// Physics-based gun recoil.
//
// Mass is the live Rigidbody.mass, falling back to a per class constant; inertia is the largest
// component of the live inertiaTensor, falling back to an m k^2 / 12 estimate.
// A per shot kick over k ticks is spread as impulses weighted 2(k - i + 1) / (k(k + 1)),
// which sum to one.
//
// Muzzle thrust uses ForceMode.Impulse at the bore point, so the gun body translates backward and
// rotates. A velocity change on the player's bodies opposite the gun impulse models the shooter's
// body reaction.

namespace DalvoRo.Modules.Combat
{
    /// <summary>Runtime weapon recoil. Host ruleset values override the persisted local
    /// preference while a session rule is applied.</summary>
    internal static class RecoilDynamicsModule
    {
        /// <summary>
        /// Saved with the preferences and compared against host rules. Init resets every tunable to
        /// its default when the saved version is lower, and ApplySessionRule turns recoil off
        /// unless the host sends exactly this version.
        /// </summary>
        internal const int RecoilModelVersion = 5;

        /// <summary>
        /// Read by LocalCanReceiveRecoil, Update and FixedUpdate. While a host rule is applied,
        /// this holds the host value rather than the saved preference.
        /// </summary>
        internal static bool Enabled = true;
        /// <summary>
        /// Global multiplier on every shot channel. SetStrength, ApplySessionRule and LoadPrefs
        /// keep it within 0.75..1.35, and BuildShot clamps it again before use.
        /// </summary>
        internal static float Strength = 1f;
        // Diagnostic multipliers for the physical shot components; they do not change the
        // per-class baselines or the global strength.
        internal static float KickScale = 1f;       // translation pushing the gun backward
        /// <summary>
        /// Each scale is clamped wherever it is read: 0..2 for kick, snap, climb and burst, 0.5..2
        /// for recovery, and 0..1.5 for haptics. An out-of-range value set at runtime therefore
        /// never reaches the physics unclamped.
        /// </summary>
        internal static float SnapScale = 1f;       // muzzle-up rotational impulse
        internal static float ClimbScale = 1f;      // muzzle-up hold torque
        internal static float RecoveryScale = 1f;   // recovery time constant
        internal static float BurstScale = 1f;      // rapid-fire heat accumulation
        internal static float HapticScale = 1f;

        // Allowed range of the global recoil strength.
        private const float MinStrength = 0.75f;
        private const float MaxStrength = 1.35f;
        /// <summary>
        /// Hard ceilings for a single shot: the rearward velocity change in m/s, the linear impulse
        /// in N s, the snap angular velocity, and the angular impulse that one pitch or yaw channel
        /// may carry. They cap the output even when the profile and multiplier stack would go
        /// beyond them.
        /// </summary>
        private const float MaxDeltaVelocity = 2.4f;
        private const float MaxLinearImpulse = 10f;
        private const float MaxSnapAngularVelocity = 9f;
        private const float MaxAngularImpulse = 2.5f;
        /// <summary>
        /// Climb is kept in degrees. Pitch stays within 0..24 and yaw within -12..12, both for each
        /// shot's addition and for the accumulated state.
        /// </summary>
        private const float MaxClimbPitchDegrees = 24f;
        private const float MaxClimbYawDegrees = 12f;
        /// <summary>
        /// Cap on the magnitude of the hold torque that StepState adds each fixed step.
        /// </summary>
        private const float MaxSustainTorque = 4f;
        /// <summary>
        /// Recovery time constant range. BuildShot clamps each shot's value to it, and StepState
        /// clamps again before computing the decay.
        /// </summary>
        private const float MinRecoverySeconds = 0.08f;
        private const float MaxRecoverySeconds = 0.9f;
        /// <summary>
        /// Ceiling on the summed control penalty, which keeps the control multiplier within 1..2.2.
        /// </summary>
        private const float MaxControlPenalty = 1.2f;
        /// <summary>
        /// StepState leaves a body untouched when its mass is not finite or lies outside 0.05..40.
        /// </summary>
        private const float MaxBodyMass = 40f;
        private const float MinBodyMass = 0.05f;
        /// <summary>
        /// Above 15 m/s of body speed or 40 rad/s of spin, StepState abandons the pending kick and
        /// climb instead of adding to that motion.
        /// </summary>
        private const float MaxBodySpeed = 15f;
        private const float MaxBodySpin = 40f;
        /// <summary>
        /// Turns profile degrees into an angular velocity. That velocity is then multiplied by
        /// inertia to give the pitch, yaw and roll impulses.
        /// </summary>
        private const float SnapVelocityPerDegree = 0.42f;
        /// <summary>
        /// Multiplied by the gun's inertia in StepState. Heavier guns therefore receive
        /// proportionally more hold torque for the same climb angle.
        /// </summary>
        private const float ClimbHoldGain = 50f;
        /// <summary>
        /// Two shots no more than 0.25 s apart count as rapid, and only rapid shots add heat.
        /// </summary>
        private const float BurstWindowSeconds = 0.25f;
        /// <summary>
        /// A settled state is pruned once this many seconds have passed since its last activity.
        /// </summary>
        private const float StateIdleSeconds = 1.5f;
        private const float DebugTraceCooldown = 1.25f;
        /// <summary>
        /// Caps the state dictionary. GetOrCreateState prunes when a new gun would exceed it.
        /// </summary>
        private const int MaxTrackedWeapons = 8;
        /// <summary>
        /// Must equal the length of the Haptics array, because the ring index arithmetic wraps by
        /// this value.
        /// </summary>
        private const int MaxPendingHaptics = 12;

        /// <summary>
        /// Keyed by the instance id of the weapon root, or of the gun when there is no root. Each
        /// value carries kick, climb, heat and drift from one shot and physics step to the next.
        /// </summary>
        private static readonly Dictionary<int, WeaponRecoilState> States = new Dictionary<int, WeaponRecoilState>();
        /// <summary>
        /// Keys collected during enumeration and removed afterwards, because a Dictionary cannot be
        /// modified inside its own foreach.
        /// </summary>
        private static readonly List<int> StatePruneBuffer = new List<int>(8);
        /// <summary>
        /// Ring buffer of delayed pulses. _hapticHead indexes the oldest entry, and _hapticCount
        /// says how many entries are live.
        /// </summary>
        private static readonly PendingHaptic[] Haptics = new PendingHaptic[12];
        /// <summary>
        /// Filled once by CacheMuzzleMembers and read in order by ResolveBoreTransform, where the
        /// first member that yields a live Transform wins.
        /// </summary>
        private static readonly List<FieldInfo> MuzzleFields = new List<FieldInfo>();
        private static readonly List<PropertyInfo> MuzzleProperties = new List<PropertyInfo>();
        private static int _hapticHead;
        private static int _hapticCount;
        /// <summary>
        /// Shown through StatusLine. Each local shot rewrites it, and ResetRuntime sets it to a
        /// ready or disabled message.
        /// </summary>
        private static string _statusLine = "Weapon recoil waiting for weapon fire";
        /// <summary>
        /// The _last fields snapshot the most recent local shot for the read-only properties below.
        /// PublishLastShot writes them, and ResetRuntime restores their defaults.
        /// </summary>
        private static string _lastWeaponName = "None";
        private static GalriBexWeaponType _lastWeaponType = GalriBexWeaponType.Unknown;
        private static GalriBexAmmoClass _lastAmmoClass = GalriBexAmmoClass.Medium;
        private static string _lastGrip = "None";
        private static float _lastBaseImpulse;
        private static float _lastDynamicMultiplier = 1f;
        private static float _lastArmControl = 1f;
        private static float _lastBurstHeat;
        private static float _lastEncumbrance01;
        private static float _lastFatigue01;
        private static float _lastSupport01;
        private static float _lastShoulder;

        // Player anchor: a velocity change opposite the gun impulse, shared across the torso,
        // knee and feet bodies of the local rig.
        private static readonly List<Rigidbody> AnchorBodies = new List<Rigidbody>(8);
        /// <summary>
        /// Frame in which AnchorBodies was last collected. The initial -1 forces a collection on
        /// first use.
        /// </summary>
        private static int _anchorFrame = -1;
        /// <summary>
        /// Sum of the masses of the tracked anchor bodies. AnchorPlayer divides the horizontal gun
        /// impulse by it.
        /// </summary>
        private static float _anchorMass;
        // Smoothed 0..1 locomotion measure from the camera's ground-plane speed.
        private static float _movement01;
        /// <summary>
        /// When false, the next movement sample only stores the camera position and computes no
        /// speed.
        /// </summary>
        private static bool _hasLastCameraPosition;
        private static Vector3 _lastCameraPosition;
        /// <summary>
        /// GalriBexClock time before which TraceShot stays silent.
        /// </summary>
        private static float _nextDebugTraceAt;
        /// <summary>
        /// True between ApplySessionRule and RestoreLocalRule. It appends the host rule marker to
        /// StatusLine.
        /// </summary>
        private static bool _sessionRuleApplied;

        // Persistent fallback choices, independent of the host session.
        private static MelonPreferences_Category _prefs;
        /// <summary>
        /// These entries mirror the static tunables: LoadPrefs copies them into the fields with
        /// clamping, and SavePrefs writes the fields back.
        /// </summary>
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<float> _pStrength;
        private static MelonPreferences_Entry<int> _pModelVersion;
        private static MelonPreferences_Entry<float> _pKickScale;
        private static MelonPreferences_Entry<float> _pSnapScale;
        private static MelonPreferences_Entry<float> _pClimbScale;
        private static MelonPreferences_Entry<float> _pRecoveryScale;
        private static MelonPreferences_Entry<float> _pBurstScale;
        private static MelonPreferences_Entry<float> _pHapticScale;

        /// <summary>Shoulder factor of the last local shot, 0 to 1.</summary>
        internal static float LastShoulder01 => _lastShoulder;

        /// <summary>
        /// Status text for display. While a host rule is applied, a host rule marker is appended.
        /// </summary>
        internal static string StatusLine
            => _sessionRuleApplied ? _statusLine + " | host rule" : _statusLine;
        internal static string LastWeaponName => _lastWeaponName;
        internal static GalriBexWeaponType LastWeaponType => _lastWeaponType;
        internal static GalriBexAmmoClass LastAmmoClass => _lastAmmoClass;
        internal static string LastGrip => _lastGrip;
        internal static float LastBaseImpulse => _lastBaseImpulse;
        internal static float LastDynamicMultiplier => _lastDynamicMultiplier;
        internal static float LastMovement01 => _movement01;
        internal static float LastEncumbrance01 => _lastEncumbrance01;
        internal static float LastArmControl => _lastArmControl;
        internal static float LastBurstHeat => _lastBurstHeat;
        internal static float LastFatigue01 => _lastFatigue01;
        internal static float LastSupport01 => _lastSupport01;

        /// <summary>
        /// The order matters. Entries are created with the current field values as defaults,
        /// LoadPrefs then overwrites the fields from disk, and only then is the saved model version
        /// compared. Muzzle members are cached before any shot can need a bore lookup, and
        /// ResetRuntime starts the session with no tracked guns.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_Recoil");
            _pEnabled = _prefs.CreateEntry("RealisticRecoilEnabled", Enabled);
            _pStrength = _prefs.CreateEntry("RecoilStrength", Strength);
            _pModelVersion = _prefs.CreateEntry("RecoilModelVersion", RecoilModelVersion);
            _pKickScale = _prefs.CreateEntry("DevKickScale", KickScale);
            _pSnapScale = _prefs.CreateEntry("DevSnapScale", SnapScale);
            _pClimbScale = _prefs.CreateEntry("DevClimbScale", ClimbScale);
            _pRecoveryScale = _prefs.CreateEntry("DevRecoveryScale", RecoveryScale);
            _pBurstScale = _prefs.CreateEntry("DevBurstScale", BurstScale);
            _pHapticScale = _prefs.CreateEntry("DevHapticScale", HapticScale);
            LoadPrefs();
            // For example, a saved version of 4 against 5 resets all tunables to 1 and Enabled to
            // true, then SavePrefs stores version 5, so the reset happens only once.
            if (_pModelVersion.Value < RecoilModelVersion)
            {
                Enabled = true;
                Strength = 1f;
                KickScale = 1f;
                SnapScale = 1f;
                ClimbScale = 1f;
                RecoveryScale = 1f;
                BurstScale = 1f;
                HapticScale = 1f;
                SavePrefs();
                MelonLogger.Msg($"[Recoil] Migrated recoil model to v{RecoilModelVersion}");
            }
            CacheMuzzleMembers();
            ResetRuntime();
            MelonLogger.Msg($"[Recoil] Weapon-only recoil v{RecoilModelVersion} initialized | enabled {Enabled} | strength x{Strength:0.00}");
        }

        /// <summary>
        /// Before Init, _prefs is null and nothing is written. Only Strength is clamped in the live
        /// field; the six scales are clamped only on their way to disk, and every read site clamps
        /// them again.
        /// </summary>
        internal static void SavePrefs()
        {
            if (_prefs == null) return;
            Strength = Mathf.Clamp(Strength, MinStrength, MaxStrength);
            _pEnabled.Value = Enabled;
            _pStrength.Value = Strength;
            _pModelVersion.Value = RecoilModelVersion;
            _pKickScale.Value = Mathf.Clamp(KickScale, 0f, 2f);
            _pSnapScale.Value = Mathf.Clamp(SnapScale, 0f, 2f);
            _pClimbScale.Value = Mathf.Clamp(ClimbScale, 0f, 2f);
            _pRecoveryScale.Value = Mathf.Clamp(RecoveryScale, 0.5f, 2f);
            _pBurstScale.Value = Mathf.Clamp(BurstScale, 0f, 2f);
            _pHapticScale.Value = Mathf.Clamp(HapticScale, 0f, 1.5f);
            _prefs.SaveToFile(false);
        }

        /// <summary>
        /// The change is saved at once. Turning recoil off also discards tracked guns, queued
        /// pulses and the last-shot readout.
        /// </summary>
        internal static void SetEnabled(bool value)
        {
            Enabled = value;
            SavePrefs();
            if (!Enabled) ResetRuntime();
        }

        /// <summary>
        /// The strength is clamped to 0.75..1.35 and saved immediately.
        /// </summary>
        internal static void SetStrength(float value)
        {
            Strength = Mathf.Clamp(value, MinStrength, MaxStrength);
            SavePrefs();
        }

        /// <summary>Host ruleset values, authority over the persisted local choice.</summary>
        internal static void ApplySessionRule(bool enabled, float strength, int modelVersion)
        {
            // Host values replace the live fields but are never saved, so the local preference
            // survives. Any host model version other than 5 forces recoil off; for example, a host
            // sending enabled true with version 4 yields Enabled false.
            Enabled = enabled && modelVersion == RecoilModelVersion;
            Strength = Mathf.Clamp(strength, MinStrength, MaxStrength);
            _sessionRuleApplied = true;
            if (!Enabled) ResetRuntime();
        }

        internal static void RestoreLocalRule()
        {
            // Reloading from disk undoes a host rule. If the saved choice is off, runtime state is
            // cleared as well.
            LoadPrefs();
            _sessionRuleApplied = false;
            if (!Enabled) ResetRuntime();
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Turning the mod off drops all pending recoil.
            if (!GalriBexRuntime.ModEnabled) ResetRuntime();
        }

        /// <summary>
        /// When a scene becomes ready, per-gun state is cleared and RecoilProfileResolver is asked
        /// to reset its cache.
        /// </summary>
        internal static void OnSceneReady()
        {
            ResetRuntime();
            RecoilProfileResolver.ResetCache();
        }

        /// <summary>
        /// Runs once per frame. Movement sampling uses the frame delta, and queued haptic pulses
        /// are released when due. The two gauges report the number of tracked guns and the current
        /// movement value.
        /// </summary>
        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled) return;
            UpdateMovementSample();
            FlushHaptics();
            PerformanceDiagnostics.Gauge("recoil.active_states", States.Count);
            PerformanceDiagnostics.Gauge("recoil.movement", _movement01);
        }

        internal static void FixedUpdate()
        {
            // Kick and hold torque act on rigidbodies, so they are applied once per physics step.
            // With no tracked guns there is nothing to step.
            if (!GalriBexRuntime.ModEnabled || !Enabled) return;
            if (States.Count == 0) return;
            // Incapacitated, dead or respawning players receive no recoil. The state clears so
            // nothing replays on the way back in.
            if (!LocalCanReceiveRecoil())
            {
                // ResetStates also empties the haptic queue, so no delayed pulse fires after
                // incapacitation.
                ResetStates();
                return;
            }
            StepStates();
        }

        /// <summary>Called when a gun fires. Only guns held by the local player get recoil.</summary>
        internal static void OnWeaponFired(Gun gun, Transform fallbackTransform)
        {
            // Order matters. The held-weapon context comes first, then the state lookup. BuildShot
            // then changes the state's heat, drift, shot index and last shot time before ApplyShot
            // folds in the new kick. Haptics, readout and trace use the finished shot.
            if (!Enabled) return;
            if (!LocalCanReceiveRecoil()) return;
            try
            {
                // Each pair of the form "x != null && x" rejects both a null reference and a
                // destroyed Unity object, whose overloaded bool is false.
                Transform barrel = gun != null && gun ? gun.transform : fallbackTransform;
                if (barrel == null || !barrel) return;

                // Fire events from guns that are not in a local hand stop here, so other players'
                // shots never push local bodies.
                if (!TryResolveLocalHeldWeapon(barrel, out HeldWeaponContext held))
                {
                    PerformanceDiagnostics.Increment("recoil.shots_remote_ignored");
                    return;
                }

                // The profile is resolved from the Gun component when it is alive, and otherwise
                // from the firing transform.
                RecoilProfile profile = RecoilProfileResolver.Resolve(gun != null && gun ? (Component)gun : barrel);
                WeaponRecoilState state = GetOrCreateState(held);
                // The state is null when no instance id could be read or no slot is free.
                if (state == null)
                {
                    PerformanceDiagnostics.Increment("recoil.physics_impulse_skipped");
                    return;
                }

                ShotDynamics shot = BuildShot(profile, held, state);
                // Valid is false when any computed channel is NaN or infinite.
                if (!shot.Valid)
                {
                    PerformanceDiagnostics.Increment("recoil.invalid_values");
                    return;
                }

                // Kick is queued in state here and delivered over the following FixedUpdate steps.
                // The haptic pulses fire immediately.
                ApplyShot(state, held, shot);
                QueueHaptics(held, shot);
                PublishLastShot(held, profile, shot, state);
                PerformanceDiagnostics.Increment("recoil.shots_local");
                _statusLine = $"{held.Name} | {profile.WeaponType}/{profile.AmmoClass} ammo | "
                    + $"{(held.TwoHanded ? (_lastShoulder > 0.5f ? "shouldered" : "two-hand") : "one-hand")} | "
                    + $"heat {state.Heat:0.00} | x{shot.ControlMultiplier:0.00}";
                TraceShot(held, shot, state);
            }
            catch (Exception ex)
            {
                // An exception during intake is counted and only its message is logged. That shot
                // is lost, but later shots proceed normally.
                PerformanceDiagnostics.Increment("recoil.invalid_values");
                MelonLogger.Warning("[Recoil] Shot intake failed: " + ex.Message);
            }
        }

        internal static void RecordProfileCacheHit()
            => PerformanceDiagnostics.Increment("recoil.profile_cache_hits");

        internal static void RecordProfileFallback()
            => PerformanceDiagnostics.Increment("recoil.profile_fallbacks");

        /// <summary>True when an object held by a local hand resolves to the same root as the
        /// gun that fired.</summary>
        private static bool TryResolveLocalHeldWeapon(Transform reference, out HeldWeaponContext held)
        {
            // The attached object of each hand and the firing transform are reduced to their pool
            // root, so a gun that fires from a child part still matches the object held in a hand.
            // The matching decides which hands hold the gun. The rigidbody, bore, class, mass,
            // inertia and trigger hand are then gathered into one context. Any exception yields
            // false, so the shot counts as not local.
            held = default;
            try
            {
                PhysicsRig rig = Player.PhysicsRig;
                if (rig == null || !rig) return false;

                GameObject leftAttached = GetAttachedObject(rig.leftHand);
                GameObject rightAttached = GetAttachedObject(rig.rightHand);
                GameObject leftRoot = ResolveRoot(leftAttached);
                GameObject rightRoot = ResolveRoot(rightAttached);
                GameObject eventRoot = ResolveRoot(reference.gameObject);
                // This branch is reached only when the firing transform's own object is missing or
                // destroyed. It then tries the root of the parent Gun, and otherwise keeps the
                // transform's object.
                if (eventRoot == null || !eventRoot)
                {
                    Gun reorg = reference.GetComponentInParent<Gun>();
                    eventRoot = reorg != null && reorg ? ResolveRoot(reorg.gameObject) : reference.gameObject;
                }
                bool leftHand = SameRoot(leftRoot, eventRoot);
                bool rightHand = SameRoot(rightRoot, eventRoot);
                // Neither hand holds this root, so the shot belongs to someone else or to an
                // unheld gun.
                if (!leftHand && !rightHand) return false;

                Gun gun = reference.GetComponentInParent<Gun>();
                Rigidbody body = ResolveRigidbody(eventRoot, reference);
                Transform bore = ResolveBoreTransform(gun, reference);
                GalriBexWeaponType type = WeaponClassifier.Classify(gun != null && gun ? (Component)gun : reference);
                // Mass is resolved first because the inertia fallback estimate depends on it.
                float mass = ResolveWeaponMass(body, type);
                float inertia = ResolveInertia(body, mass, type);
                bool triggerLeft = DetermineTriggerIsLeft(rig.leftHand, rig.rightHand, bore, leftHand, rightHand);
                string name = eventRoot != null && eventRoot ? eventRoot.name : reference.name;

                held = new HeldWeaponContext(gun, eventRoot, body, bore, leftHand, rightHand,
                    triggerLeft, mass, inertia, type, name);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static GameObject GetAttachedObject(Hand hand)
        {
            // Returns null for a missing or destroyed hand, and for a hand with nothing attached.
            if (hand == null || !hand || !hand.HasAttachedObject()) return null;
            // Direct native field read, gated on HasAttachedObject.
            return hand.m_CurrentAttachedGO;
        }

        private static GameObject ResolveRoot(GameObject source)
        {
            // Returns the nearest Poolee at or above the source, or the source itself. A null or
            // destroyed source gives null.
            if (source == null || !source) return null;
            try
            {
                Poolee poolee = source.GetComponentInParent<Poolee>();
                if (poolee != null && poolee) return poolee.gameObject;
            }
            catch
            {
                // Spawnable objects without a Poolee are their own root.
            }
            return source;
        }

        private static bool SameRoot(GameObject a, GameObject b)
        {
            // Compares instance ids. A null or destroyed side gives false, so two empty hands
            // never count as matching.
            if (a == null || !a || b == null || !b) return false;
            try { return a.GetInstanceID() == b.GetInstanceID(); }
            catch { return false; }
        }

        private static Rigidbody ResolveRigidbody(GameObject root, Transform reference)
        {
            // Prefers the first rigidbody under the root, including inactive children. Otherwise
            // it uses the nearest rigidbody above the firing transform, and null when neither
            // exists.
            try
            {
                Rigidbody body = root != null && root ? root.GetComponentInChildren<Rigidbody>(true) : null;
                if (body != null && body) return body;
                return reference != null && reference ? reference.GetComponentInParent<Rigidbody>() : null;
            }
            catch
            {
                return null;
            }
        }

        private static float ResolveWeaponMass(Rigidbody body, GalriBexWeaponType type)
        {
            // The live mass is used only when it is finite and within 0.25..18 kg. For example, a
            // body reporting 0.1 kg falls back to the class constant below, such as 1.1 for a
            // handgun.
            try
            {
                if (body != null && body && IsFinite(body.mass) && body.mass >= 0.25f && body.mass <= 18f) return body.mass;
            }
            catch
            {
                // Destroyed body, fall through to the per class constant.
            }

            // Representative loaded masses for kg class models in this game's scale.
            return type switch
            {
                GalriBexWeaponType.Handgun => 1.1f,
                GalriBexWeaponType.SubmachineGun => 2.8f,
                GalriBexWeaponType.MachineGun => 7.2f,
                GalriBexWeaponType.HeavyRifle => 5.0f,
                GalriBexWeaponType.SniperRifle => 5.8f,
                GalriBexWeaponType.Shotgun => 4.0f,
                GalriBexWeaponType.GrenadeLauncher => 5.2f,
                GalriBexWeaponType.AntiTankLauncher => 6.8f,
                _ => 3.6f,
            };
        }

        private static float ResolveInertia(Rigidbody body, float mass, GalriBexWeaponType type)
        {
            // The largest principal component of the live tensor is accepted within 0.005..3.
            // Fallback examples: a submachine gun gives 2.8 × 0.55² / 12 ≈ 0.071, while a handgun
            // gives 1.1 × 0.22² / 12 ≈ 0.0044, which is clamped up to 0.01.
            try
            {
                if (body != null && body)
                {
                    Vector3 tensor = body.inertiaTensor;
                    if (IsFinite(tensor))
                    {
                        float largest = Mathf.Max(tensor.x, Mathf.Max(tensor.y, tensor.z));
                        if (largest >= 0.005f && largest <= 3f) return largest;
                    }
                }
            }
            catch
            {
                // Fall back to the mass based estimate below.
            }

            // Rod estimate m k^2 / 12 with k the length in meters, clamped to a sane range.
            float k = type switch
            {
                GalriBexWeaponType.Handgun => 0.22f,
                GalriBexWeaponType.SubmachineGun => 0.55f,
                GalriBexWeaponType.MachineGun => 1.05f,
                GalriBexWeaponType.HeavyRifle => 1.0f,
                GalriBexWeaponType.SniperRifle => 1.15f,
                GalriBexWeaponType.Shotgun => 0.95f,
                GalriBexWeaponType.GrenadeLauncher => 0.75f,
                GalriBexWeaponType.AntiTankLauncher => 1.0f,
                _ => 0.85f,
            };
            return Mathf.Clamp(mass * k * k / 12f, 0.01f, 1.5f);
        }

        private static Transform ResolveBoreTransform(Gun gun, Transform fallback)
        {
            // Cached fields are tried before cached properties, each in reflection order, and the
            // first live Transform wins. With no match the gun's own transform is used; without a
            // live gun the fallback is used.
            if (gun != null && gun)
            {
                for (int i = 0; i < MuzzleFields.Count; i++)
                {
                    try
                    {
                        if (MuzzleFields[i].GetValue(gun) is Transform t && t != null && t) return t;
                    }
                    catch
                    {
                        // Incompatible member, keep looking.
                    }
                }
                for (int i = 0; i < MuzzleProperties.Count; i++)
                {
                    try
                    {
                        if (MuzzleProperties[i].GetValue(gun) is Transform t && t != null && t) return t;
                    }
                    catch
                    {
                        // Incompatible member, keep looking.
                    }
                }
                return gun.transform;
            }
            return fallback;
        }

        private static void CacheMuzzleMembers()
        {
            // Lists are cleared first, so calling this again does not duplicate members. Only
            // Transform-typed, non-indexed instance members whose names pass the muzzle test are
            // kept.
            MuzzleFields.Clear();
            MuzzleProperties.Clear();
            foreach (FieldInfo field in typeof(Gun).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!typeof(Transform).IsAssignableFrom(field.FieldType)) continue;
                if (LooksLikeMuzzleMember(field.Name)) MuzzleFields.Add(field);
            }
            foreach (PropertyInfo property in typeof(Gun).GetProperties(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
            {
                if (!typeof(Transform).IsAssignableFrom(property.PropertyType)) continue;
                if (property.GetIndexParameters().Length != 0) continue;
                if (LooksLikeMuzzleMember(property.Name)) MuzzleProperties.Add(property);
            }
        }

        private static bool LooksLikeMuzzleMember(string name)
        {
            // A case-insensitive substring test; a null name counts as empty and never matches.
            string n = (name ?? "").ToLowerInvariant();
            return n.Contains("muzzle") || n.Contains("firepoint") || n.Contains("fire_point")
                || n.Contains("barrel") || n.Contains("chamber");
        }

        /// <summary>Hand that holds the trigger. Prefer the single attached hand; with both hands on
        /// the gun, the hand further back along the bore is taken as the trigger hand.</summary>
        private static bool DetermineTriggerIsLeft(Hand leftHand, Hand rightHand, Transform bore, bool leftAttached, bool rightAttached)
        {
            // With only one hand on the gun, that hand is the trigger hand.
            if (leftAttached && !rightAttached) return true;
            if (rightAttached && !leftAttached) return false;
            try
            {
                // Both hands are attached here. Each hand's position is projected onto the bore's
                // forward axis; without a bore, the left hand's own transform serves as the
                // reference.
                if (!leftAttached || !rightAttached || leftHand == null || !leftHand || rightHand == null || !rightHand) return false;
                Transform reference = bore != null && bore ? bore : leftHand.transform;
                Vector3 forward = NormalizeSafe(reference.forward, Vector3.forward);
                float leftDist = Vector3.Dot(leftHand.transform.position - reference.position, forward);
                float rightDist = Vector3.Dot(rightHand.transform.position - reference.position, forward);
                // The hand with the smaller projection sits further back and is taken as the
                // trigger hand. For example, left at 0.10 m and right at 0.30 m makes the left the
                // trigger. A difference within 3.5 cm keeps the right hand.
                if (Mathf.Abs(leftDist - rightDist) > 0.035f) return leftDist < rightDist;
            }
            catch
            {
                // Keep the right hand as the nominal trigger.
            }
            return false;
        }

        private static WeaponRecoilState GetOrCreateState(HeldWeaponContext held)
        {
            // A key of 0 counts as "no key": no state is created and the shot's physics is
            // skipped.
            int key = 0;
            try
            {
                if (held.Root != null && held.Root) key = held.Root.GetInstanceID();
                else if (held.Gun != null && held.Gun) key = held.Gun.GetInstanceID();
            }
            catch
            {
                return null;
            }
            if (key == 0) return null;

            if (!States.TryGetValue(key, out WeaponRecoilState state))
            {
                // A new gun at capacity first prunes settled or idle states. If the table is still
                // full, the forced prune empties it.
                if (States.Count >= MaxTrackedWeapons) PruneStates(force: true);
                if (States.Count >= MaxTrackedWeapons) return null;
                // Bit 1 of the key sets the starting drift sign. BuildShot reuses the same bit for
                // its per-shot bias, so each gun tends to yaw toward one side.
                state = new WeaponRecoilState
                {
                    Id = key,
                    Drift = ((key & 2) == 0 ? 0.35f : -0.35f),
                };
                States[key] = state;
            }

            // An existing state is refreshed with the current context on every shot, because the
            // held body or grip can change between shots.
            state.Gun = held.Gun;
            state.Root = held.Root;
            state.Body = held.Body;
            state.Name = held.Name;
            state.TwoHanded = held.TwoHanded;
            state.Inertia = held.Inertia;
            state.LastActivityAt = GalriBexClock.Now;
            return state;
        }

        /// <summary>One fixed step for every tracked gun: heat decay, climb recovery, and the
        /// remaining kick and hold torque. Guns no longer held locally are dropped.</summary>
        private static void StepStates()
        {
            // The step is clamped to 0.002..0.05 s, so an unusual fixed timestep cannot make heat
            // decay or recovery jump. States whose body is gone or kinematic, or whose root is no
            // longer in a local hand, are queued for removal and skip stepping.
            float dt = Mathf.Clamp(Time.fixedDeltaTime, 0.002f, 0.05f);
            float now = GalriBexClock.Now;
            StatePruneBuffer.Clear();

            foreach (KeyValuePair<int, WeaponRecoilState> pair in States)
            {
                WeaponRecoilState state = pair.Value;
                try
                {
                    if (state.Body == null || !state.Body || state.Body.isKinematic || !IsRootHeldByLocalPlayer(state.Root))
                    {
                        StatePruneBuffer.Add(pair.Key);
                        PerformanceDiagnostics.Increment("recoil.states_dropped");
                        continue;
                    }

                    StepState(state, dt);
                    // A state that has settled and has seen no activity for over 1.5 s is also
                    // dropped.
                    if (!state.Active && now - state.LastActivityAt > StateIdleSeconds) StatePruneBuffer.Add(pair.Key);
                }
                catch
                {
                    // An exception while stepping one gun drops only that gun's state; the others
                    // continue.
                    StatePruneBuffer.Add(pair.Key);
                    PerformanceDiagnostics.Increment("recoil.physics_impulse_skipped");
                }
            }

            for (int i = 0; i < StatePruneBuffer.Count; i++) States.Remove(StatePruneBuffer[i]);
            StatePruneBuffer.Clear();
        }

        private static void StepState(WeaponRecoilState state, float dt)
        {
            Rigidbody body = state.Body;
            // Out-of-range mass returns before anything else, so such a state keeps its heat and
            // climb unchanged until its mass returns to range or it is pruned.
            if (!IsFinite(body.mass) || body.mass < MinBodyMass || body.mass > MaxBodyMass) return;

            // Heat falls linearly at the latest profile's decay rate. For example, heat 0.6 with
            // decay 1.2/s and dt 0.02 gives 0.576.
            state.Heat = Mathf.Clamp01(state.Heat - Mathf.Clamp(state.HeatDecay, 0.2f, 6f) * dt);

            // Climb recovery toward neutral on a 0.08 to 0.9s time constant.
            float recoveryDecay = Mathf.Exp(-dt / Mathf.Clamp(state.RecoverySeconds, MinRecoverySeconds, MaxRecoverySeconds));
            // Exponential decay per step: with dt 0.02 and recovery 0.25 s the factor is
            // exp(-0.08) ≈ 0.923, so 10° of climb becomes about 9.23°. Pitch never goes below
            // zero.
            state.ClimbPitch = Mathf.Clamp(state.ClimbPitch * recoveryDecay, 0f, MaxClimbPitchDegrees);
            state.ClimbYaw = Mathf.Clamp(state.ClimbYaw * recoveryDecay, -MaxClimbYawDegrees, MaxClimbYawDegrees);

            Vector3 velocity = body.velocity;
            Vector3 angular = body.angularVelocity;
            if (!IsFinite(velocity) || !IsFinite(angular) || velocity.sqrMagnitude > MaxBodySpeed * MaxBodySpeed || angular.sqrMagnitude > MaxBodySpin * MaxBodySpin)
            {
                // Non finite or pathological body motion: abandon the pending shot rather than
                // feed it back in.
                state.KickTicksDone = state.KickTicksTotal;
                // Marking every tick as delivered also stops the kick from keeping the Active
                // property true.
                state.ClimbPitch = 0f;
                state.ClimbYaw = 0f;
                PerformanceDiagnostics.Increment("recoil.physics_impulse_skipped");
                return;
            }

            Transform bodyT = body.transform;
            // The bore axes were stored in body-local space at shot time. Converting them back
            // each step keeps the kick aligned with the gun as it rotates.
            Vector3 axisForward = bodyT.TransformDirection(state.BoreForward);
            Vector3 axisRight = bodyT.TransformDirection(state.BoreRight);
            Vector3 axisUp = bodyT.TransformDirection(state.BoreUp);

            if (state.KickTicksDone < state.KickTicksTotal)
            {
                int total = state.KickTicksTotal;
                int done = state.KickTicksDone;
                // Share of the stored kick for this tick. With 3 ticks, done = 0, 1, 2 gives 3/6,
                // 2/6 and 1/6, so the kick is front-loaded and sums to the full stored amount.
                float advance = 2f * (total - done) / (total * (total + 1f));
                Vector3 kickPoint = bodyT.TransformPoint(state.BorePoint);

                // Pitch acts around the negative right axis, yaw around up and roll around
                // forward. Each uses the same tick share as the linear push.
                Vector3 kickImpulse = -axisForward * (state.KickLinear * advance);
                Vector3 snapTorque = -axisRight * (state.KickPitch * advance)
                    + axisUp * (state.KickYaw * advance)
                    + axisForward * (state.KickRoll * advance);

                // ForceMode.Impulse at the bore point; the anchor reacts to the same linear impulse.
                if (IsFinite(kickImpulse) && IsFinite(kickPoint))
                {
                    body.AddForceAtPosition(kickImpulse, kickPoint, ForceMode.Impulse);
                    AnchorPlayer(kickImpulse);
                }
                if (IsFinite(snapTorque)) body.AddTorque(snapTorque, ForceMode.Impulse);

                // The counter advances only while kick is pending. Once it reaches the total, only
                // hold torque and decay continue.
                state.KickTicksDone++;
                PerformanceDiagnostics.Increment("recoil.physics_impulses");
            }

            // Sustained climb is a hold torque inertia * 50 * angle, clamped to 4. It rotates the
            // gun without pushing it.
            if (state.ClimbPitch > 0.02f || Mathf.Abs(state.ClimbYaw) > 0.02f)
            {
                // Example: inertia 0.1 with ClimbScale 1 gives a gain of 5, so 10° of pitch yields
                // 10 × 0.01745 × 5 ≈ 0.87 N m, below the cap of 4.
                float holdGain = state.Inertia * ClimbHoldGain * Mathf.Clamp(ClimbScale, 0f, 2f);
                Vector3 holdTorque = -axisRight * (state.ClimbPitch * Mathf.Deg2Rad * holdGain)
                    + axisUp * (state.ClimbYaw * Mathf.Deg2Rad * holdGain);
                holdTorque = ClampMagnitudeSafe(holdTorque, MaxSustainTorque);
                // ForceMode.Force is applied over the step's duration. This torque is a continuous
                // hold, unlike the one-off kick impulses.
                if (IsFinite(holdTorque) && holdTorque.sqrMagnitude > 0f) body.AddTorque(holdTorque, ForceMode.Force);
            }
        }

        /// <summary>Per grip multipliers for kick, snap, climb, yaw and recovery. Two hands steady
        /// the gun; a long gun held in one hand snaps, climbs and recovers worse than a handgun.</summary>
        private static GripShape ResolveGrip(GalriBexWeaponType type, bool twoHanded)
        {
            // GripShape values are ordered kick, snap, climb, yaw, recovery. Two hands lower every
            // channel except kick. A known non-handgun held in one hand amplifies all channels,
            // yaw most at 2.0. A one-handed handgun or an unknown type stays neutral at 1.
            bool handgun = type == GalriBexWeaponType.Handgun;
            bool aoe = !handgun && type != GalriBexWeaponType.Unknown;
            if (twoHanded)
            {
                return handgun
                    ? new GripShape(1.00f, 0.82f, 0.80f, 0.70f, 0.85f)
                    : new GripShape(1.00f, 0.72f, 0.70f, 0.55f, 0.80f);
            }
            return aoe
                ? new GripShape(1.15f, 1.30f, 1.50f, 2.00f, 1.45f)
                : new GripShape(1.00f, 1.00f, 1.00f, 1.00f, 1.00f);
        }

        /// <summary>Combines profile, hand, shoulder, support, movement, load and fatigue values
        /// into every channel of one shot. Called once per local shot.</summary>
        private static ShotDynamics BuildShot(RecoilProfile profile, HeldWeaponContext held, WeaponRecoilState state)
        {
            // Reads and writes the state's heat, heat decay, drift, last shot time and shot index.
            // It must run exactly once per shot, because a second call would advance the index and
            // add heat again.
            float userMultiplier = Mathf.Clamp(Strength, MinStrength, MaxStrength);
            GripShape grip = ResolveGrip(profile.WeaponType, held.TwoHanded);
            float now = GalriBexClock.Now;

            // The shoulder factor is nonzero only for two-handed long guns. The gains below
            // interpolate from unshouldered to shouldered, for example snap from 1.15 to 0.76.
            float shoulder = ShoulderFactor(held, profile.WeaponType);
            bool twoHandedShoulderable = held.TwoHanded
                && profile.WeaponType != GalriBexWeaponType.Handgun
                && profile.WeaponType != GalriBexWeaponType.Unknown;
            float snapGain = twoHandedShoulderable ? Mathf.Lerp(1.15f, 0.76f, shoulder) : 1f;
            float yawGain = twoHandedShoulderable ? Mathf.Lerp(1.20f, 0.70f, shoulder) : 1f;
            float recoveryGain = twoHandedShoulderable ? Mathf.Lerp(1.10f, 0.80f, shoulder) : 1f;

            // A suppressor softens kick, snap, climb and haptics.
            bool muffled = false;
            try
            {
                muffled = held.Gun != null && held.Gun && held.Gun.isSilenced;
            }
            catch
            {
                // Destroyed gun, unsilenced base applies.
            }
            // Scales snap and climb. Kick and haptics use their own suppressor factors, 0.92 and
            // 0.85.
            float silencerMultiplier = muffled ? 0.88f : 1f;

            // Varies within 0.9..1.1 and is the same for a given gun and shot index. It scales
            // only the snap channel.
            float recoveryJitter = 0.9f + 0.2f * Hash01(state.Id, state.ShotIndex + 97);
            float rapidDelta = now - state.LastShotAt;
            // A fresh state's last shot time of -999 makes its first shot non-rapid. A negative
            // gap, such as after a clock reset, is not rapid either.
            bool rapid = rapidDelta >= 0f && rapidDelta <= BurstWindowSeconds;
            float heatGain = profile.HeatGain * Mathf.Clamp(BurstScale, 0f, 2f);

            // With one hand the trigger arm carries all the handling.
            float triggerHandling = GetArmHandling(held.TriggerIsLeft);
            float foreHandling = held.TwoHanded ? GetArmHandling(!held.TriggerIsLeft) : triggerHandling;
            // The trigger arm weighs 0.55 and the fore arm 0.45. With one hand, the fore arm
            // values copy the trigger arm, so that arm's penalty counts in both terms.
            float combinedHandling = held.TwoHanded ? triggerHandling * 0.55f + foreHandling * 0.45f : triggerHandling;
            // One penalty surface: a second hand that is not there does not hold the weapon, and
            // a compromised arm holds it worse.
            float handPenalty = 1f - Mathf.Clamp01(combinedHandling);
            float triggerArmPenalty = 1f - Mathf.Clamp01(triggerHandling);
            float foreArmPenalty = held.TwoHanded ? 1f - Mathf.Clamp01(foreHandling) : triggerArmPenalty;

            float movement = _movement01;
            float encumbrance = LoadoutWeightModule.Enabled && LoadoutWeightModule.Active
                ? Mathf.Clamp01(LoadoutWeightModule.Encumbrance01) : 0f;
            float fatigue = ArmsStaminaModule.Enabled ? Mathf.Clamp01(ArmsStaminaModule.FatigueEffect01) : 0f;
            float support = ArmsStaminaModule.Enabled ? Mathf.Clamp01(ArmsStaminaModule.Support01) : 0f;
            // Arm support, weighted by how much this gun benefits from it.
            float gripSupport = Mathf.Clamp01(support * Mathf.Clamp(profile.SupportBenefit, 0.5f, 2f));

            // Example: one hand, full arm handling, movement 0.5, fatigue 0.5 and no load give 0.5
            // × 0.22 + 0.5 × 0.36 = 0.29, so the control multiplier is 1.29.
            float controlPenalty = Mathf.Clamp(handPenalty * 0.48f + triggerArmPenalty * 0.2f + foreArmPenalty * 0.34f
                + movement * 0.22f + encumbrance * 0.18f + fatigue * 0.36f, 0f, MaxControlPenalty);
            float controlMultiplier = 1f + controlPenalty;
            // With full grip support, climb falls to 0.55, yaw to 0.42, heat gain to 0.45 and
            // recovery time to 0.65 of the unsupported value.
            float climbSupport = Mathf.Lerp(1f, 0.55f, gripSupport);
            float yawSupport = Mathf.Lerp(1f, 0.42f, gripSupport);
            float heatSupport = Mathf.Lerp(1f, 0.45f, gripSupport);
            float recoverySupport = Mathf.Lerp(1f, 0.65f, gripSupport);

            // Shots inside the burst window build heat; support slows it, a weak fore arm and
            // fatigue speed it up.
            if (rapid) state.Heat = Mathf.Clamp01(state.Heat + heatGain * heatSupport * (1f + foreArmPenalty * 0.5f + fatigue * 0.4f));
            // Heat example: a rapid shot with a heat gain of 0.2, no support, no fore-arm penalty
            // and no fatigue adds 0.2. The decay rate is taken from this shot's profile, so
            // StepState uses the newest profile.
            state.HeatDecay = Mathf.Clamp(profile.HeatDecay, 0.2f, 6f);
            float burstHeat = state.Heat;

            // The variance lies in -1..1 for each shot. Drift is low-passed: 0.35 with variance 0
            // and bias +0.18 becomes 0.425. Its sign sets the yaw direction, and roll uses the
            // opposite sign.
            float pitchVariance = Hash01(state.Id, state.ShotIndex) * 2f - 1f;
            float bodySign = (state.Id & 2) == 0 ? 0.18f : -0.18f;
            state.Drift = Mathf.Clamp(state.Drift * 0.7f + pitchVariance * 0.55f + bodySign, -1f, 1f);
            float yawSign = state.Drift;

            // Example: a rear velocity of 1.0 with neutral multipliers, no heat and no penalty
            // gives 1.0 m/s. For a 1.1 kg handgun the linear impulse is then 1.1 N s.
            float deltaVelocity = profile.RearVelocity * grip.Kick * userMultiplier * Mathf.Clamp(KickScale, 0f, 2f)
                * (1f + 0.1f * burstHeat + 0.15f * controlPenalty)
                * (muffled ? 0.92f : 1f);
            deltaVelocity = ClampFinite(deltaVelocity, 0f, MaxDeltaVelocity);
            float linearImpulse = ClampFinite(held.MassKg * deltaVelocity, 0f, MaxLinearImpulse);
            // Degrees become angular velocity through 0.42 per degree, capped at 9. That velocity
            // times inertia gives the pitch impulse, capped at 2.5.
            float snapVelocity = ClampFinite(profile.SnapDegrees * grip.Snap * userMultiplier * Mathf.Clamp(SnapScale, 0f, 2f)
                * controlMultiplier * (1f + 0.25f * burstHeat) * snapGain * silencerMultiplier
                * recoveryJitter * SnapVelocityPerDegree, 0f, MaxSnapAngularVelocity);
            float pitchImpulse = ClampFinite(held.Inertia * snapVelocity, 0f, MaxAngularImpulse);
            // Yaw grows with heat, from a factor of 0.35 when cold to 2.25 at full heat, and grows
            // further with fore-arm weakness and movement.
            float yawVelocity = profile.YawDegrees * grip.Yaw * userMultiplier * (0.35f + 1.9f * burstHeat) * yawSupport
                * (1f + foreArmPenalty * 0.6f + movement * 0.3f) * yawGain;
            float yawImpulse = ClampFinite(held.Inertia * yawVelocity * SnapVelocityPerDegree, 0f, MaxAngularImpulse) * yawSign;
            // Roll grows with hand penalty up to 1.5× and is capped at 1.25. It takes the sign
            // opposite to yaw.
            float rollImpulse = ClampFinite(held.Inertia * profile.RollDegrees * SnapVelocityPerDegree * userMultiplier
                * Mathf.Lerp(1f, 1.5f, handPenalty), 0f, 1.25f) * -yawSign;

            // Climb grows with heat up to 2.6× and is added directly to the state's climb pitch in
            // ApplyShot.
            float climbPitchAdd = profile.ClimbDegrees * grip.Climb * userMultiplier * Mathf.Clamp(ClimbScale, 0f, 2f)
                * controlMultiplier * climbSupport * (1f + 1.6f * burstHeat) * snapGain * silencerMultiplier;
            climbPitchAdd = ClampFinite(climbPitchAdd, 0f, MaxClimbPitchDegrees);
            float climbYawAdd = ClampFinite(profile.YawDegrees * grip.Yaw * userMultiplier * (0.25f + 1.6f * burstHeat) * yawSupport * (1f + foreArmPenalty * 0.6f) * yawGain, 0f, MaxClimbYawDegrees) * yawSign;

            // Recovery lengthens with heat and penalties. For example, a base of 0.25 s with heat
            // 0.5 and otherwise neutral factors gives 0.25 × 1.35 ≈ 0.34 s.
            float recoverySeconds = profile.RecoverySeconds * grip.Recovery * recoverySupport * Mathf.Clamp(RecoveryScale, 0.5f, 2f)
                * (1f + burstHeat * 0.7f + triggerArmPenalty * 0.22f + foreArmPenalty * 0.34f + movement * 0.25f + encumbrance * 0.18f + fatigue * 0.6f) * recoveryGain;
            recoverySeconds = ClampFinite(recoverySeconds, MinRecoverySeconds, MaxRecoverySeconds);

            float hapticStrength = ClampFinite(profile.HapticStrength * userMultiplier * Mathf.Clamp(HapticScale, 0f, 1.5f)
                * Mathf.Lerp(0.85f, 1.15f, burstHeat) * (muffled ? 0.85f : 1f), 0f, 1f);
            // Heavy ammunition or a launcher type adds a delayed second pulse in QueueHaptics.
            bool heavy = profile.AmmoClass == GalriBexAmmoClass.Heavy
                || profile.WeaponType == GalriBexWeaponType.AntiTankLauncher
                || profile.WeaponType == GalriBexWeaponType.GrenadeLauncher;

            bool valid = IsFinite(linearImpulse) && IsFinite(pitchImpulse) && IsFinite(yawImpulse)
                && IsFinite(rollImpulse) && IsFinite(climbPitchAdd) && IsFinite(climbYawAdd)
                && IsFinite(recoverySeconds) && IsFinite(burstHeat);

            // Updated only after the timing and hash reads above, which depend on the previous
            // shot's values.
            state.LastShotAt = now;
            state.ShotIndex++;
            _lastShoulder = shoulder;

            // ShoveTicks is clamped to 1..8, so the kick spread never divides by zero.
            return new ShotDynamics(profile, linearImpulse, deltaVelocity, pitchImpulse, yawImpulse, rollImpulse,
                climbPitchAdd, climbYawAdd, recoverySeconds, Mathf.Clamp(profile.ShoveTicks, 1, 8),
                controlMultiplier, Mathf.Clamp01(combinedHandling), movement, encumbrance, fatigue,
                support, hapticStrength, heavy, valid);
        }

        private static void ApplyShot(WeaponRecoilState state, HeldWeaponContext held, ShotDynamics shot)
        {
            // Without a usable dynamic body, no kick is stored, although BuildShot has already
            // advanced heat, drift and shot index.
            if (held.Body == null || !held.Body || held.Body.isKinematic)
            {
                PerformanceDiagnostics.Increment("recoil.physics_impulse_skipped");
                return;
            }

            Transform bore = held.Bore != null && held.Bore ? held.Bore
                : (held.Gun != null && held.Gun ? held.Gun.transform : null);
            if (bore == null || !bore)
            {
                PerformanceDiagnostics.Increment("recoil.physics_impulse_skipped");
                return;
            }

            Transform bodyT = held.Body.transform;
            // Bore axes and the bore point are stored in the body's local frame, so StepState can
            // re-express them each tick as the body moves. A degenerate axis falls back to the
            // matching unit axis.
            Vector3 boreForward = NormalizeSafe(bodyT.InverseTransformDirection(bore.forward), Vector3.forward);
            Vector3 boreRight = NormalizeSafe(bodyT.InverseTransformDirection(bore.right), Vector3.right);
            Vector3 boreUp = NormalizeSafe(bodyT.InverseTransformDirection(bore.up), Vector3.up);
            Vector3 borePoint = bodyT.InverseTransformPoint(bore.position);
            if (!IsFinite(borePoint)) borePoint = Vector3.zero;

            state.BoreForward = boreForward;
            state.BoreRight = boreRight;
            state.BoreUp = boreUp;
            state.BorePoint = borePoint;

            // Fold any undelivered kick into the new one, spread again over the new shot's ticks.
            float remaining = RemainingKickShare(state);
            // Example: a stored kick of 2 N s with one of 3 ticks delivered has 0.5 remaining. A
            // new 1.5 N s shot makes 2.5 N s, spread again from tick 0. Pitch is capped at 3.75,
            // and yaw and roll at ±2.5.
            state.KickLinear = Mathf.Min(state.KickLinear * remaining + shot.LinearImpulse, 15f);
            state.KickPitch = Mathf.Min(state.KickPitch * remaining + shot.PitchImpulse, 3.75f);
            state.KickYaw = Mathf.Clamp(state.KickYaw * remaining + shot.YawImpulse, -2.5f, 2.5f);
            state.KickRoll = Mathf.Clamp(state.KickRoll * remaining + shot.RollImpulse, -2.5f, 2.5f);
            state.KickTicksTotal = shot.ShoveTicks;
            state.KickTicksDone = 0;

            // Climb is added immediately, and the newest shot's recovery time replaces the
            // previous one.
            state.ClimbPitch = Mathf.Clamp(state.ClimbPitch + shot.ClimbPitchAdd, 0f, MaxClimbPitchDegrees);
            state.ClimbYaw = Mathf.Clamp(state.ClimbYaw + shot.ClimbYawAdd, -MaxClimbYawDegrees, MaxClimbYawDegrees);
            state.RecoverySeconds = shot.RecoverySeconds;
            state.LastActivityAt = GalriBexClock.Now;
        }

        /// <summary>0 to 1: how well the head sits behind the trigger grip along the bore and looks
        /// down it. Zero for one handed use, a handgun or an unknown weapon.</summary>
        private static float ShoulderFactor(HeldWeaponContext held, GalriBexWeaponType type)
        {
            try
            {
                // "behind" is the distance the head sits behind the trigger grip along the aim,
                // "offAxis" is its distance from the bore line through the grip, and aimDot is the
                // cosine between the head's forward and the aim.
                if (!held.TwoHanded || type == GalriBexWeaponType.Handgun || type == GalriBexWeaponType.Unknown) return 0f;
                Transform head = Player.Head;
                Transform bore = held.Bore != null && held.Bore ? held.Bore : null;
                Grip trigger = held.Gun != null && held.Gun ? held.Gun.triggerGrip : null;
                if (head == null || !head || bore == null || !bore || trigger == null || !trigger) return 0f;

                Vector3 aim = bore.forward;
                Vector3 triggerPosition = trigger.transform.position;
                Vector3 fromTrigger = head.position - triggerPosition;
                float behind = -Vector3.Dot(fromTrigger, aim);
                float offAxis = (fromTrigger + aim * behind).magnitude;
                float aimDot = Vector3.Dot(head.forward, aim);
                if (!IsFinite(behind) || !IsFinite(offAxis)) return 0f;

                // Head a few centimetres to about half a metre behind the grip, close to the bore
                // line and looking along it.
                float behindFactor = Mathf.Clamp01(Mathf.InverseLerp(0.05f, 0.14f, behind))
                    * Mathf.Clamp01(Mathf.InverseLerp(0.55f, 0.40f, behind));
                // Examples: behind 0.20 m gives 1, and 0.475 m gives 0.5 from the far ramp. An
                // offAxis of 0.145 m gives 0.5, and an aimDot of 0.81 gives 0.5. The factors
                // multiply, so any single zero gives zero.
                float cheekFactor = Mathf.Clamp01(Mathf.InverseLerp(0.20f, 0.09f, offAxis));
                float alignedFactor = Mathf.Clamp01(Mathf.InverseLerp(0.70f, 0.92f, aimDot));
                return behindFactor * cheekFactor * alignedFactor;
            }
            catch
            {
                return 0f;
            }
        }

        /// <summary>Gives the player bodies a velocity change opposite the gun impulse, divided by
        /// their total mass. On a standing grip the impulse is projected onto the ground plane,
        /// otherwise only its horizontal part is used.</summary>
        private static void AnchorPlayer(Vector3 gunImpulse)
        {
            try
            {
                // Example: 1.4 N s of horizontal impulse over 70 kg of anchor mass gives 0.02 m/s
                // per tick. Nothing is applied when the mass is under 1 kg or when the change
                // would exceed 1 m/s.
                Vector3 horizontal = new Vector3(gunImpulse.x, 0f, gunImpulse.z);
                if (StandingGrip.TryAnchorShot(Player.PhysicsRig, out Vector3 ground))
                    horizontal = Vector3.ProjectOnPlane(gunImpulse, ground);
                if (!IsFinite(horizontal) || horizontal.sqrMagnitude < 0.000001f) return;
                // The body list is recollected at most once per rendered frame. Several fixed
                // steps within one frame reuse it.
                if (_anchorFrame != Time.frameCount || AnchorBodies.Count == 0) CollectAnchorBodies();
                if (_anchorMass < 1f) return;
                Vector3 delta = -horizontal / _anchorMass;
                if (!IsFinite(delta) || delta.sqrMagnitude > 1f) return;
                for (int i = 0; i < AnchorBodies.Count; i++)
                {
                    Rigidbody rb = AnchorBodies[i];
                    if (rb && !rb.isKinematic) rb.AddForce(delta, ForceMode.VelocityChange);
                }
                PerformanceDiagnostics.Increment("recoil.anchor_impulses");
            }
            catch
            {
                // On any exception the list is emptied, so the next call collects the bodies
                // again.
                AnchorBodies.Clear();
            }
        }

        private static void CollectAnchorBodies()
        {
            // Collects the torso's five bodies plus the knee and feet bodies. Without a rig the
            // list stays empty and the mass stays 0, so AnchorPlayer returns early.
            AnchorBodies.Clear();
            _anchorMass = 0f;
            _anchorFrame = Time.frameCount;
            PhysicsRig rig = Player.PhysicsRig;
            if (rig == null || !rig) return;
            PhysTorso torso = rig.torso;
            if (torso != null && torso) { Track(torso.rbPelvis); Track(torso.rbSpine); Track(torso.rbChest); Track(torso.rbNeck); Track(torso.rbHead); }
            Track(rig.rbKnee);
            Track(rig.rbFeet);
        }

        internal static void Track(Rigidbody rb)
        {
            // Kinematic and already tracked bodies stay out of the anchor mass.
            if (rb == null || !rb || rb.isKinematic || AnchorBodies.Contains(rb)) return;
            AnchorBodies.Add(rb);
            _anchorMass += Mathf.Max(rb.mass, 0f);
        }

        /// <summary>The part of the gun kick that has not been delivered yet: one unit for a fresh
        /// kick, falling as the tick wise impulses are delivered. Lets a second shot inside the
        /// kick window carry the remaining push instead of stacking two full kicks.</summary>
        private static float RemainingKickShare(WeaponRecoilState state)
        {
            // Example: with 4 ticks and 2 done, 4/10 + 3/10 = 0.7 has been delivered, leaving 0.3.
            // A finished or never-started kick leaves 0.
            if (state.KickTicksTotal <= 0 || state.KickTicksDone >= state.KickTicksTotal) return 0f;
            int total = state.KickTicksTotal;
            float delivered = 0f;
            for (int i = 0; i < state.KickTicksDone; i++)
                delivered += 2f * (total - i) / (total * (total + 1f));
            return Mathf.Clamp01(1f - delivered);
        }

        /// <summary>Handling of one arm from the local medical profile, 1 when it cannot be read.</summary>
        private static float GetArmHandling(bool left)
        {
            try
            {
                // The handling scalar is clamped to 0..1. Any exception while reading the medical
                // profile counts as full handling.
                return Mathf.Clamp01(MedicalModule.LocalProfile.GetHandlingScalar(left
                    ? MedicalBodyRegion.LeftArm : MedicalBodyRegion.RightArm));
            }
            catch
            {
                return 1f;
            }
        }

        private static void QueueHaptics(HeldWeaponContext held, ShotDynamics shot)
        {
            // The trigger hand gets the full strength and the other holding hand 70%; for example,
            // 0.8 gives 0.8 and 0.56. A heavy shot adds a pulse to both holding hands 45 ms later
            // at 55%, here 0.44.
            float heavy = Mathf.Clamp01(shot.HapticStrength);
            float second = Mathf.Clamp01(shot.HapticStrength * 0.7f);
            float now = GalriBexClock.Now;
            bool primaryLeft = held.LeftHand && held.TriggerIsLeft;
            bool primaryRight = held.RightHand && !held.TriggerIsLeft;
            bool secondLeft = held.LeftHand && !held.TriggerIsLeft;
            bool secondRight = held.RightHand && held.TriggerIsLeft;

            PulseNow(primaryLeft, primaryRight, heavy);
            PulseNow(secondLeft, secondRight, second);
            if (shot.HeavyHaptic)
            {
                EnqueueHaptic(new PendingHaptic { At = now + 0.045f, Left = held.LeftHand, Right = held.RightHand, Strength = heavy * 0.55f });
            }
        }

        private static void PulseNow(bool left, bool right, float strength)
        {
            // Pulses at 0.01 or below, or with no hand selected, are skipped. Controller
            // exceptions are swallowed.
            if (strength <= 0.01f || (!left && !right)) return;
            try
            {
                if (left) Player.LeftController?.Haptic(strength);
                if (right) Player.RightController?.Haptic(strength);
            }
            catch
            {
                // Never let controller glue interrupt recoil, aim, or sync.
            }
        }

        private static void EnqueueHaptic(PendingHaptic haptic)
        {
            // When the buffer is full, the slot equals the head, so the oldest pulse is
            // overwritten and the head advances past it.
            int slot = (_hapticHead + _hapticCount) % MaxPendingHaptics;
            Haptics[slot] = haptic;
            if (_hapticCount < MaxPendingHaptics) _hapticCount++;
            else _hapticHead = (_hapticHead + 1) % MaxPendingHaptics;
        }

        private static void FlushHaptics()
        {
            float now = GalriBexClock.Now;
            // The count is captured once. The loop stops at the first entry not yet due, because
            // entries are read in queue order from the head.
            int count = _hapticCount;
            for (int i = 0; i < count; i++)
            {
                PendingHaptic haptic = Haptics[_hapticHead];
                if (haptic.At > now) break;
                _hapticHead = (_hapticHead + 1) % MaxPendingHaptics;
                _hapticCount--;
                PulseNow(haptic.Left, haptic.Right, Mathf.Clamp01(haptic.Strength));
            }
        }

        /// <summary>Samples the camera's ground-plane speed, maps 0.25 to 4.5 m/s onto 0..1 and
        /// smooths it. The sample resets when no camera is available.</summary>
        private static void UpdateMovementSample()
        {
            // Example: 2.375 m/s of ground speed maps to 0.5. At dt 0.016 the smoothing factor is
            // 0.128, so the value moves about 13% toward 0.5 each frame. The first frame after a
            // reset only stores the position.
            try
            {
                Camera camera = GalriBexPlayer.MainCamera;
                if (camera == null || !camera)
                {
                    _hasLastCameraPosition = false;
                    _movement01 = 0f;
                    return;
                }

                Vector3 position = camera.transform.position;
                if (!_hasLastCameraPosition)
                {
                    _lastCameraPosition = position;
                    _hasLastCameraPosition = true;
                    return;
                }

                float dt = Mathf.Clamp(GalriBexClock.Delta, 0.001f, 0.08f);
                Vector3 delta = position - _lastCameraPosition;
                _lastCameraPosition = position;
                delta.y = 0f;

                // Vertical motion is ignored; only locomotion counts.
                float speed = delta.magnitude / dt;
                float raw = Mathf.Clamp01(Mathf.InverseLerp(0.25f, 4.5f, speed));
                _movement01 = Mathf.Lerp(_movement01, raw, Mathf.Clamp01(dt * 8f));
            }
            catch
            {
                _hasLastCameraPosition = false;
                _movement01 = 0f;
            }
        }

        /// <summary>False when the mod or recoil is off, or the local player is incapacitated,
        /// dead or respawning.</summary>
        private static bool LocalCanReceiveRecoil()
        {
            // If the medical state cannot be read, recoil is allowed.
            if (!GalriBexRuntime.ModEnabled || !Enabled) return false;
            try
            {
                MedicalState state = MedicalModule.LocalState;
                return state != MedicalState.Incapacitated && state != MedicalState.Dead && state != MedicalState.Respawning;
            }
            catch
            {
                return true;
            }
        }

        /// <summary>True while either local hand holds this root.</summary>
        private static bool IsRootHeldByLocalPlayer(GameObject root)
        {
            // Recomputes both hands' roots the same way TryResolveLocalHeldWeapon does, so a gun
            // passed between hands keeps its state.
            if (root == null || !root) return false;
            try
            {
                PhysicsRig rig = Player.PhysicsRig;
                if (rig == null || !rig) return false;
                return SameRoot(ResolveRoot(GetAttachedObject(rig.leftHand)), root)
                    || SameRoot(ResolveRoot(GetAttachedObject(rig.rightHand)), root);
            }
            catch
            {
                return false;
            }
        }

        private static void PruneStates(bool force)
        {
            // Removes states whose body is gone, that have settled, or that have been idle over
            // 1.5 s. A forced call that still leaves the table full clears it entirely.
            float now = GalriBexClock.Now;
            StatePruneBuffer.Clear();
            foreach (KeyValuePair<int, WeaponRecoilState> pair in States)
            {
                WeaponRecoilState state = pair.Value;
                if (state.Body == null || !state.Body || !state.Active || now - state.LastActivityAt > StateIdleSeconds)
                    StatePruneBuffer.Add(pair.Key);
            }
            for (int i = 0; i < StatePruneBuffer.Count; i++) States.Remove(StatePruneBuffer[i]);
            StatePruneBuffer.Clear();
            if (force && States.Count >= MaxTrackedWeapons) States.Clear();
        }

        private static void TraceShot(HeldWeaponContext held, ShotDynamics shot, WeaponRecoilState state)
        {
            // Rate-limited to one trace per 1.25 s, whatever the fire rate.
            float now = GalriBexClock.Now;
            if (now < _nextDebugTraceAt) return;
            _nextDebugTraceAt = now + DebugTraceCooldown;

            string line = $"{held.Name} | {shot.Profile.WeaponType}/{shot.Profile.AmmoClass} ammo | "
                + $"{(held.TwoHanded ? "two-hand" : "one-hand")} | "
                + $"kick {shot.LinearImpulse:0.00} N s ({shot.DeltaVelocity:0.00} m/s over {shot.ShoveTicks} ticks) | "
                + $"snap {shot.PitchImpulse:0.000} N m s | "
                + $"climb +{shot.ClimbPitchAdd:0.0} deg -> {state.ClimbPitch:0.0} deg | yaw {state.ClimbYaw:0.0} deg | "
                + $"heat {state.Heat:0.00} | recovery {shot.RecoverySeconds:0.00}s | "
                + $"control {shot.ControlMultiplier:0.00}";
            PerformanceDiagnostics.Trace("recoil", "shot", line);
            MelonLogger.Msg("[Recoil] Shot " + line);
        }

        private static void PublishLastShot(HeldWeaponContext held, RecoilProfile profile, ShotDynamics shot, WeaponRecoilState state)
        {
            _lastWeaponName = held.Name;
            _lastWeaponType = profile.WeaponType;
            _lastAmmoClass = profile.AmmoClass;
            // The grip label is derived from the hand flags, with the trigger side named for
            // two-handed use.
            _lastGrip = held.TwoHanded ? (held.TriggerIsLeft ? "Two handed, left trigger" : "Two handed, right trigger")
                : (held.TriggerIsLeft ? "Left hand" : "Right hand");
            _lastBaseImpulse = shot.LinearImpulse;
            _lastDynamicMultiplier = shot.ControlMultiplier;
            _lastArmControl = shot.ArmControl;
            _lastBurstHeat = Mathf.Clamp01(state.Heat);
            _lastEncumbrance01 = shot.Encumbrance01;
            _lastFatigue01 = shot.Fatigue01;
            _lastSupport01 = shot.Support01;
        }

        private static void LoadPrefs()
        {
            // Does nothing before Init. Each value is clamped on the way in, so a hand-edited file
            // cannot push a tunable out of range.
            if (_prefs == null) return;
            Enabled = _pEnabled.Value;
            Strength = Mathf.Clamp(_pStrength.Value, MinStrength, MaxStrength);
            KickScale = Mathf.Clamp(_pKickScale.Value, 0f, 2f);
            SnapScale = Mathf.Clamp(_pSnapScale.Value, 0f, 2f);
            ClimbScale = Mathf.Clamp(_pClimbScale.Value, 0f, 2f);
            RecoveryScale = Mathf.Clamp(_pRecoveryScale.Value, 0.5f, 2f);
            BurstScale = Mathf.Clamp(_pBurstScale.Value, 0f, 2f);
            HapticScale = Mathf.Clamp(_pHapticScale.Value, 0f, 1.5f);
        }

        private static void ResetStates()
        {
            // The haptic slots are not erased; a count of zero makes FlushHaptics ignore them.
            States.Clear();
            StatePruneBuffer.Clear();
            _hapticHead = 0;
            _hapticCount = 0;
        }

        private static void ResetRuntime()
        {
            // Also forgets the last camera position, so the next movement sample starts fresh
            // instead of measuring a jump.
            ResetStates();
            _hasLastCameraPosition = false;
            _movement01 = 0f;
            _statusLine = Enabled ? "Weapon recoil ready" : "Weapon recoil disabled";
            _lastWeaponName = "None";
            _lastWeaponType = GalriBexWeaponType.Unknown;
            _lastAmmoClass = GalriBexAmmoClass.Medium;
            _lastGrip = "None";
            _lastBaseImpulse = 0f;
            _lastDynamicMultiplier = 1f;
            _lastArmControl = 1f;
            _lastBurstHeat = 0f;
            _lastEncumbrance01 = 0f;
            _lastFatigue01 = 0f;
            _lastSupport01 = 0f;
        }

        /// <summary>Stable [0,1] hash so jitter is deterministic and reproducible.</summary>
        private static float Hash01(int id, int shot)
        {
            // The same id and shot index always give the same value. The arithmetic wraps on
            // overflow, and the low 16 bits divided by 65535 give a result in 0..1 inclusive.
            int h = unchecked((id * 73856093) ^ (shot * 19349663));
            h = (h ^ ((int)((uint)h >> 13))) * 1540483477;
            return ((uint)((h ^ ((int)((uint)h >> 15))) & 0xFFFF)) / 65535f;
        }

        private static Vector3 NormalizeSafe(Vector3 value, Vector3 fallback)
        {
            // Returns the fallback for non-finite vectors or vectors shorter than 0.001.
            if (!IsFinite(value) || value.sqrMagnitude < 0.000001f) return fallback;
            return value.normalized;
        }

        private static Vector3 ClampMagnitudeSafe(Vector3 value, float max)
        {
            // A non-finite vector becomes zero, so no torque is applied.
            if (!IsFinite(value)) return Vector3.zero;
            return Vector3.ClampMagnitude(value, max);
        }

        private static float ClampFinite(float value, float min, float max)
        {
            // A NaN or infinite input returns the minimum; for example, a NaN impulse becomes 0.
            if (!IsFinite(value)) return min;
            return Mathf.Clamp(value, min, max);
        }

        private static bool IsFinite(float value) => !float.IsNaN(value) && !float.IsInfinity(value);

        private static bool IsFinite(Vector3 value) => IsFinite(value.x) && IsFinite(value.y) && IsFinite(value.z);

        // Per-gun recoil state. Climb and yaw relax toward neutral at the recovery rate.
        private sealed class WeaponRecoilState
        {
            /// <summary>
            /// Id is the dictionary key. It also seeds Hash01, and bit 1 of it sets the drift bias.
            /// </summary>
            internal int Id;
            internal Gun Gun;
            internal GameObject Root;
            internal Rigidbody Body;
            internal string Name;
            internal bool TwoHanded;
            internal Vector3 BorePoint;
            internal float Inertia;
            /// <summary>
            /// Heat ranges over 0..1. It rises only on rapid shots and decays linearly in
            /// StepState.
            /// </summary>
            internal float Heat;
            /// <summary>
            /// Drift ranges over -1..1, and its sign gives the direction of yaw and, reversed,
            /// roll.
            /// </summary>
            internal float Drift;
            internal int ShotIndex;
            internal float LastActivityAt;
            internal float ClimbPitch;
            internal float ClimbYaw;
            // Body frame bore axes, refreshed per shot.
            internal Vector3 BoreForward = Vector3.forward;
            internal Vector3 BoreRight = Vector3.right;
            internal Vector3 BoreUp = Vector3.up;
            internal float HeatDecay = 1.2f;
            /// <summary>
            /// The -999 start makes the first shot of a new state non-rapid.
            /// </summary>
            internal float LastShotAt = -999f;
            internal float RecoverySeconds = 0.25f;
            // Kick still owed by the tick spread.
            internal int KickTicksTotal;
            internal int KickTicksDone;
            internal float KickLinear;
            internal float KickPitch;
            internal float KickYaw;
            internal float KickRoll;

            /// <summary>
            /// A state is active while kick is owed, climb is above 0.02°, or heat is above 0.01.
            /// StepStates and PruneStates prune inactive states.
            /// </summary>
            internal bool Active => KickTicksDone < KickTicksTotal || ClimbPitch > 0.02f
                || Mathf.Abs(ClimbYaw) > 0.02f || Heat > 0.01f;
        }

        /// <summary>
        /// Snapshot of one held gun, taken per shot by TryResolveLocalHeldWeapon and used by
        /// BuildShot, ApplyShot and QueueHaptics.
        /// </summary>
        private readonly struct HeldWeaponContext
        {
            internal readonly Gun Gun;
            internal readonly GameObject Root;
            internal readonly Rigidbody Body;
            internal readonly Transform Bore;
            internal readonly bool LeftHand;
            internal readonly bool RightHand;
            internal readonly bool TriggerIsLeft;
            internal readonly bool TwoHanded;
            internal readonly float MassKg;
            internal readonly float Inertia;
            internal readonly GalriBexWeaponType WeaponType;
            internal readonly string Name;

            internal HeldWeaponContext(Gun gun, GameObject root, Rigidbody body, Transform bore, bool leftHand, bool rightHand,
                bool triggerIsLeft, float massKg, float inertia, GalriBexWeaponType weaponType, string name)
            {
                Gun = gun;
                Root = root;
                Body = body;
                Bore = bore;
                LeftHand = leftHand;
                RightHand = rightHand;
                TriggerIsLeft = triggerIsLeft;
                // Derived from the hand flags rather than passed in, so it is true only when both
                // hands hold the same root.
                TwoHanded = leftHand && rightHand;
                MassKg = massKg;
                Inertia = inertia;
                WeaponType = weaponType;
                // A null name is replaced, so the status text and trace never format a null.
                Name = name ?? "unknown weapon";
            }
        }

        /// <summary>
        /// Every channel of one shot, computed once by BuildShot. Valid is false when a channel is
        /// not finite.
        /// </summary>
        private readonly struct ShotDynamics
        {
            internal readonly RecoilProfile Profile;
            internal readonly float LinearImpulse;
            internal readonly float DeltaVelocity;
            internal readonly float PitchImpulse;
            internal readonly float YawImpulse;
            internal readonly float RollImpulse;
            internal readonly float ClimbPitchAdd;
            internal readonly float ClimbYawAdd;
            internal readonly float RecoverySeconds;
            internal readonly int ShoveTicks;
            internal readonly float ControlMultiplier;
            internal readonly float ArmControl;
            internal readonly float Movement01;
            internal readonly float Encumbrance01;
            internal readonly float Fatigue01;
            internal readonly float Support01;
            internal readonly float HapticStrength;
            internal readonly bool HeavyHaptic;
            internal readonly bool Valid;

            internal ShotDynamics(RecoilProfile profile, float linearImpulse, float deltaVelocity, float pitchImpulse,
                float yawImpulse, float rollImpulse, float climbPitchAdd, float climbYawAdd, float recoverySeconds,
                int shoveTicks, float controlMultiplier, float armControl, float movement01,
                float encumbrance01, float fatigue01, float support01, float hapticStrength,
                bool heavyHaptic, bool valid)
            {
                Profile = profile;
                LinearImpulse = linearImpulse;
                DeltaVelocity = deltaVelocity;
                PitchImpulse = pitchImpulse;
                YawImpulse = yawImpulse;
                RollImpulse = rollImpulse;
                ClimbPitchAdd = climbPitchAdd;
                ClimbYawAdd = climbYawAdd;
                RecoverySeconds = recoverySeconds;
                ShoveTicks = shoveTicks;
                ControlMultiplier = controlMultiplier;
                ArmControl = armControl;
                Movement01 = movement01;
                Encumbrance01 = encumbrance01;
                Fatigue01 = fatigue01;
                Support01 = support01;
                HapticStrength = hapticStrength;
                HeavyHaptic = heavyHaptic;
                Valid = valid;
            }
        }

        /// <summary>
        /// Per-grip multipliers chosen by ResolveGrip, in the order kick, snap, climb, yaw,
        /// recovery.
        /// </summary>
        private readonly struct GripShape
        {
            internal readonly float Kick;
            internal readonly float Snap;
            internal readonly float Climb;
            internal readonly float Yaw;
            internal readonly float Recovery;

            internal GripShape(float kick, float snap, float climb, float yaw, float recovery)
            {
                Kick = kick;
                Snap = snap;
                Climb = climb;
                Yaw = yaw;
                Recovery = recovery;
            }
        }

        private struct PendingHaptic
        {
            /// <summary>
            /// At is a GalriBexClock time. FlushHaptics fires the pulse once that time has passed.
            /// </summary>
            internal float At;
            internal bool Left;
            internal bool Right;
            internal float Strength;
        }
    }
}
