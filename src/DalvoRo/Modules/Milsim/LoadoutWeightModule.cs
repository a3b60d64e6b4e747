/*
 * Estimates the local soldier's carried load in kilograms during a running milsim session and
 * turns it into an encumbrance fraction, a tier and a mass factor. Update recomputes only after
 * Invalidate marks the state dirty or when a half-second timer runs out. Each recompute adds held
 * and slotted items, ammo reserves and medical supplies to a fixed base kit. Each item's mass
 * comes from its physics body or from a name-based estimate, and it is cached per instance ID with
 * the sign recording which source was used. When the rig cannot be read, the last good reading or
 * the issued preset's estimate is used instead. Init loads the preferences; SavePrefs writes them
 * back and flushes the caches.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using MelonLoader;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static class LoadoutWeightModule
    {
        internal static bool Enabled = true;
        /// <summary>
        /// When false (the default since model version 2), TryReadPhysicalMass is never called and
        /// every item uses the name heuristic.
        /// </summary>
        internal static bool UsePhysicalMass = false;
        internal static float CurrentMassKg { get; private set; } = 0f;
        internal static float CarriedMassKg { get; private set; } = 0f;
        internal static float Encumbrance01 { get; private set; } = 0f;
        internal static EncumbranceTier Tier { get; private set; } = EncumbranceTier.Light;

        /// <summary>
        /// Does not vary with load; in this class it is only published as a diagnostics gauge.
        /// </summary>
        internal static float MovementScalar => 1f;
        internal static bool Active { get; private set; }
        /// <summary>
        /// (BodyMassKg + CurrentMassKg) / 88.5, so a soldier carrying nothing beyond the 13.5 kg
        /// base kit gets exactly 1.0.
        /// </summary>
        internal static float MassFactor { get; private set; } = 1.0f;

        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;
        private static MelonPreferences_Entry<bool> _pUsePhysicalMass;
        /// <summary>
        /// Defaults to 0, so a profile saved before the marker existed reads as older than
        /// MassSourceModelVersion and goes through the migration in Init.
        /// </summary>
        private static MelonPreferences_Entry<int> _pMassSourceModelVersion;

        // Recalculating every frame creates garbage and triggers Il2Cpp queries
        // on the main thread, so results are refreshed on demand or on a timer.
        private static float _lastLoggedMass = -1f;
        /// <summary>
        /// Even without an Invalidate call, Update recomputes at most once per this interval while
        /// active.
        /// </summary>
        private const float FallbackRefreshSeconds = .5f;
        private static float _nextRefreshAt;
        /// <summary>
        /// Starts true so the first active Update computes at once instead of waiting for the
        /// timer.
        /// </summary>
        private static bool _dirty = true;
        /// <summary>
        /// Last successful carried-item mass, returned instead of the preset estimate while the rig
        /// is unreadable.
        /// </summary>
        private static float _lastReadableCarriedMass;
        private static bool _haveReadableCarriedMass;
        /// <summary>
        /// Receiver array cache, keyed by the rig reference it was built from.
        /// </summary>
        private static RigManager _cachedInventoryRig;
        private static Il2CppSLZ.Marrow.InventorySlotReceiver[] _cachedReceivers =
            Array.Empty<Il2CppSLZ.Marrow.InventorySlotReceiver>();
        /// <summary>
        /// Reused per ammo group to skip a cartridge listed twice in the same group.
        /// </summary>
        private static readonly HashSet<int> SeenCartridges = new HashSet<int>();
        /// <summary>
        /// Instance IDs counted in the current scan, so one pooled root reached through a hand and
        /// a slot, or through two of its children, is weighed once.
        /// </summary>
        private static readonly HashSet<int> SeenItems = new HashSet<int>();
        /// <summary>
        /// Instance ID to kilograms; a positive value came from physics and a negative value from
        /// the name heuristic.
        /// </summary>
        private static readonly Dictionary<int, float> ItemMassCache = new Dictionary<int, float>();
        /// <summary>
        /// Keyed by reference identity of the preset's Items list, so a new list object forces a
        /// re-estimate even with equal contents.
        /// </summary>
        private static List<string> _cachedPresetItems;
        private static float _cachedLoadoutMass;
        private static bool _clampedAmmoCount;
        private static bool _usedPresetFallback;
        private static int _carriedItemCount;
        /// <summary>
        /// Both counters are reset at the start of every carried scan and feed GetMassSourceLine.
        /// </summary>
        private static int _physicalMassHits;
        private static int _heuristicMassHits;
        /// <summary>
        /// Never reset in this class, so only the first MaxItemMassSampleLogs measured items are
        /// ever logged.
        /// </summary>
        private static int _loggedItemSamples;
        private const int MaxItemMassSampleLogs = 12;
        /// <summary>
        /// On reaching this size the cache is cleared wholesale rather than trimmed.
        /// </summary>
        private const int MaxItemMassCacheEntries = 512;
        private const float BaseKitKg = 13.5f;
        private const float FreeCarryKg = 22.0f;
        private const float MaxCarryKg = 55.0f;
        /// <summary>
        /// A single cartridge count above 400 is replaced by 120 and flags the status line; a whole
        /// group is then capped at 900 rounds.
        /// </summary>
        private const int MaxPlausibleRoundsPerCartridge = 400;
        private const int NominalRoundsPerCartridge = 120;
        private const int MaxPlausibleRoundsPerGroup = 900;
        /// <summary>
        /// Physics masses outside 0.05 to 25 kg are always rejected in favour of the estimate.
        /// </summary>
        private const float MinPhysicalItemKg = 0.05f;
        private const float MaxPhysicalItemKg = 25.0f;
        // Bump only when the semantics of the persisted UsePhysicalMass flag change.
        // v2 makes the item-name heuristic the default source.
        private const int MassSourceModelVersion = 2;

        // Real body mass versioned with the existing soldier assumptions.
        private const float BodyMassKg = 75.0f;

        /// <summary>
        /// Must run before SavePrefs has any effect, because SavePrefs returns early while the
        /// entries are null.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_LoadoutWeight");
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            _pUsePhysicalMass = _prefs.CreateEntry("UsePhysicalMass", UsePhysicalMass);
            _pMassSourceModelVersion = _prefs.CreateEntry("MassSourceModelVersion", 0);
            
            Enabled = _pEnabled.Value;
            UsePhysicalMass = _pUsePhysicalMass.Value;
            if (_pMassSourceModelVersion.Value < MassSourceModelVersion && UsePhysicalMass)
            {
                // A saved legacy true value is ambiguous: it may be a genuine
                // opt-in or the old default. Move every older profile one time;
                // later explicit settings are preserved by the version marker.
                UsePhysicalMass = false;
                _pUsePhysicalMass.Value = false;
            }
            // Stamping the current version on every start means an explicit true saved after this
            // point passes the check above untouched.
            _pMassSourceModelVersion.Value = MassSourceModelVersion;

            MelonLogger.Msg("[Weight] Carried-kit weight initialized");
        }

        /// <summary>
        /// Flushes the item cache because cached values and their signs depend on UsePhysicalMass.
        /// Forgetting the readable mass makes a failing next scan fall back to the preset, and
        /// Invalidate forces that next scan.
        /// </summary>
        internal static void SavePrefs()
        {
            if (_pEnabled == null) return;
            _pEnabled.Value = Enabled;
            _pUsePhysicalMass.Value = UsePhysicalMass;
            _pMassSourceModelVersion.Value = MassSourceModelVersion;
            _prefs.SaveToFile(false);
            ItemMassCache.Clear();
            _haveReadableCarriedMass = false;
            Invalidate("prefs_changed");
        }

        /// <summary>The dashboard's "use in-game item mass" setting: physics mass instead of the name estimate.</summary>
        internal static bool UseGameMassEstimates => UsePhysicalMass;

        internal static void SetEnabled(bool value)
        {
            Enabled = value;
            SavePrefs();
        }

        internal static void SetUseGameMassEstimates(bool value)
        {
            UsePhysicalMass = value;
            SavePrefs();
        }

        /// <summary>
        /// When the mod is globally off, state is zeroed instead of refreshed.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled) { ResetRuntime(); return; }
            Invalidate("runtime_settings");
        }

        /// <summary>
        /// Instance IDs, receivers and the rig from the previous scene point at old objects, so all
        /// of them are dropped before recomputing.
        /// </summary>
        internal static void OnSceneReady()
        {
            _haveReadableCarriedMass = false;
            _cachedInventoryRig = null;
            _cachedReceivers = Array.Empty<Il2CppSLZ.Marrow.InventorySlotReceiver>();
            ItemMassCache.Clear();
            Invalidate("scene_ready");
        }

        /// <summary>
        /// Zeroing the timer as well as setting the flag makes the very next active Update
        /// recompute; a null reason is counted as "unknown".
        /// </summary>
        internal static void Invalidate(string reason)
        {
            _dirty = true;
            _nextRefreshAt = 0f;
            PerformanceDiagnostics.Increment("weight.invalidated." + (reason ?? "unknown"));
        }

        /// <summary>
        /// If any gate fails, ResetRuntime runs on every frame, so readers see zero mass and Light
        /// while inactive.
        /// </summary>
        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled ||
                !Enabled || !MilsimModule.SessionActive ||
                MilsimModule.GetLocalTeam() == MilsimTeam.Spectator)
            {
                ResetRuntime();
                return;
            }

            Active = true;

            if (!_dirty && GalriBexClock.Now < _nextRefreshAt) return;
            _dirty = false;
            _nextRefreshAt = GalriBexClock.Now + FallbackRefreshSeconds;
            // Cleared before the ammo count, which may set it again, so the status note reflects
            // only this recompute.
            _clampedAmmoCount = false;

            // 1. Carried Equipment Mass
            CarriedMassKg = CalculateCarriedMass();

            // 2. Ammo Reserve Mass
            CarriedMassKg += CalculateAmmoMass() + CalculateMedicalMass();

            CurrentMassKg = BaseKitKg + CarriedMassKg;

            // 3. Encumbrance Scaling (Kg based)
            // 22kg is light, 55kg is combat limit.
            float rawEnc = Mathf.InverseLerp(FreeCarryKg, MaxCarryKg, CurrentMassKg);
            // Example: 13.5 kg base plus 25 kg carried gives 38.5 kg, InverseLerp(22, 55, 38.5) =
            // 16.5 / 33 = 0.5, and ClassifyTier returns Heavy.
            Encumbrance01 = Mathf.Clamp01(rawEnc);

            // For the 38.5 kg example this gives 113.5 / 88.5, about 1.28.
            MassFactor = (BodyMassKg + CurrentMassKg) / 88.5f;
            
            Tier = ClassifyTier(CurrentMassKg);

            // Logs only when mass moved at least 4 kg since the last log; the initial -1 makes the
            // first recompute log, and ResetRuntime does not reset it.
            if (Mathf.Abs(CurrentMassKg - _lastLoggedMass) >= 4.0f)
            {
                _lastLoggedMass = CurrentMassKg;
                DiagnosticsTelemetry.Event("milsim", "loadout_weight", "info",
                    $"{CurrentMassKg:0.0}kg ({Tier}) | {MovementController.StatusLine}");
            }
            PerformanceDiagnostics.Increment("weight.recalculations");
            PerformanceDiagnostics.Gauge("weight.mass_kg", CurrentMassKg);
            PerformanceDiagnostics.Gauge("weight.movement_scalar", MovementScalar);
            PerformanceDiagnostics.Gauge("weight.encumbrance", Encumbrance01);
        }

        /// <summary>
        /// Reports values from the most recent recompute, not a fresh scan.
        /// </summary>
        internal static string GetStatusLine()
        {
            if (!Enabled) return "Weight system disabled";
            if (!MilsimModule.SessionActive) return "Weight applies during a running milsim game";

            string note = "";
            if (_clampedAmmoCount) note += " | ammo reserve treated as a normal combat load";
            if (_usedPresetFallback) note += " | inventory unavailable, cached/issued item mass";
            return $"<b>{CurrentMassKg:0.0} kg</b> ({Tier}) | " +
                   $"{_carriedItemCount} carried item(s) " +
                   $"| {(MovementController.Active ? "soldier locomotion" : "native movement")}{note}";
        }

        /// <summary>
        /// After a fallback the counts are zero, or partial if the scan threw midway, because they
        /// are reset when a scan starts.
        /// </summary>
        internal static string GetMassSourceLine()
        {
            if (!Enabled) return "Weight system disabled";
            int samples = _physicalMassHits + _heuristicMassHits;
            if (samples == 0) return "No carried item measured yet";
            return $"Item mass from physics {_physicalMassHits} | " +
                   $"from name heuristic {_heuristicMassHits} " +
                   $"| base kit {BaseKitKg:0.0} kg | free to {FreeCarryKg:0} kg";
        }

        /// <summary>
        /// Below 22 kg is Light, 22 to 38.5 is Fighting, 38.5 to 55 is Heavy, and 55 or more is
        /// Overloaded; 38.5 is where Encumbrance01 reaches 0.5.
        /// </summary>
        private static EncumbranceTier ClassifyTier(float mass)
        {
            if (mass >= MaxCarryKg) return EncumbranceTier.Overloaded;
            if (mass >= 38.5f) return EncumbranceTier.Heavy;
            if (mass >= FreeCarryKg) return EncumbranceTier.Fighting;
            return EncumbranceTier.Light;
        }

        /// <summary>
        /// Weighs the objects in both hands and in every inventory slot receiver. If the rig is
        /// missing or the scan throws, it returns the last good mass or, failing that, the preset
        /// estimate.
        /// </summary>
        private static float CalculateCarriedMass()
        {
            _usedPresetFallback = false;
            _physicalMassHits = 0;
            _heuristicMassHits = 0;
            SeenItems.Clear();
            float mass = 0;
            int counted = 0;
            try
            {
                var rig = Player.RigManager;
                var physRig = Player.PhysicsRig;
                // Checks both the managed reference and Unity's liveness test so destroyed native
                // objects are treated as missing.
                if (rig == null || !rig || physRig == null || !physRig)
                {
                    _usedPresetFallback = true;
                    return _haveReadableCarriedMass
                        ? _lastReadableCarriedMass : CalculateIssuedPresetMass();
                }

                if (physRig != null && physRig)
                {
                    mass += MeasureHand(physRig.leftHand, ref counted);
                    mass += MeasureHand(physRig.rightHand, ref counted);
                }

                foreach (var receiver in GetReceivers(rig))
                {
                    // Empty slots are skipped.
                    if (receiver == null || !receiver || !receiver._slottedWeapon) continue;
                    mass += MeasureItem(receiver._slottedWeapon.gameObject, ref counted);
                }
                PerformanceDiagnostics.Increment("weight.carried_scans");
            }
            catch (Exception ex)
            {
                PerformanceDiagnostics.Increment("weight.carried_scan_failures");
                PerformanceDiagnostics.Trace("weight", "carried_scan_failed", ex.Message);
                _usedPresetFallback = true;
                return _haveReadableCarriedMass
                    ? _lastReadableCarriedMass : CalculateIssuedPresetMass();
            }

            // Updated only on a successful scan; on the cached-mass fallback the previous count
            // stays.
            _carriedItemCount = counted;
            _lastReadableCarriedMass = mass;
            _haveReadableCarriedMass = true;
            return mass;
        }

        /// <summary>
        /// Reuses the array while the rig is unchanged and non-empty, so an empty result is
        /// re-queried on every call; inactive children are included.
        /// </summary>
        private static Il2CppSLZ.Marrow.InventorySlotReceiver[] GetReceivers(RigManager rig)
        {
            if (_cachedInventoryRig == rig && _cachedReceivers.Length > 0) return _cachedReceivers;
            _cachedInventoryRig = rig;
            var components = rig.GetComponentsInChildren<Il2CppSLZ.Marrow.InventorySlotReceiver>(true);
            _cachedReceivers = components != null
                ? (Il2CppSLZ.Marrow.InventorySlotReceiver[])components
                : Array.Empty<Il2CppSLZ.Marrow.InventorySlotReceiver>();
            PerformanceDiagnostics.Increment("weight.receiver_rebuilds");
            return _cachedReceivers;
        }

        private static float MeasureHand(Hand hand, ref int counted)
        {
            if (hand == null || !hand || !hand.HasAttachedObject()) return 0;
            var go = hand.m_CurrentAttachedGO;
            return go != null ? MeasureItem(go, ref counted) : 0;
        }

        /// <summary>
        /// Weighs from the Poolee root when one exists, so parts of one spawned item share an ID
        /// and a cache entry.
        /// </summary>
        private static float MeasureItem(GameObject source, ref int counted)
        {
            if (source == null || !source) return 0;
            var poolee = source.GetComponentInParent<Poolee>();
            GameObject root = poolee != null && poolee ? poolee.gameObject : source;
            int id = root.GetInstanceID();
            if (!SeenItems.Add(id)) return 0;
            // Incremented before the cache lookup so cached items still count toward the item
            // total.
            counted++;
            if (ItemMassCache.TryGetValue(id, out float cachedMass))
            {
                if (cachedMass < 0f) _heuristicMassHits++;
                else _physicalMassHits++;
                // Abs undoes the sign used to record the source.
                return Mathf.Abs(cachedMass);
            }

            // With the setting off the physical value is 0, which IsUsablePhysicalMass always
            // rejects, so the estimate is used.
            float physical = UsePhysicalMass ? TryReadPhysicalMass(root) : 0f;
            float estimated = EstimateItemMass(ResolveIdentity(poolee, root));
            bool usePhysical = IsUsablePhysicalMass(physical, estimated);
            float value = usePhysical ? physical : estimated;
            if (usePhysical) _physicalMassHits++; else _heuristicMassHits++;
            if (_loggedItemSamples < MaxItemMassSampleLogs)
            {
                _loggedItemSamples++;
                MelonLogger.Msg(
                    $"[Weight] {root.name} | physics {physical:0.00} kg | estimate {estimated:0.00} kg" +
                    $" | used {(usePhysical ? "physics" : "estimate")}");
            }
            if (ItemMassCache.Count >= MaxItemMassCacheEntries) ItemMassCache.Clear();
            // The sign lets a later cache hit credit the right counter without re-reading the
            // source.
            ItemMassCache[id] = usePhysical ? value : -value;
            return value;
        }

        /// <summary>
        /// Prefers the crate barcode mapped through MilsimLoadouts.GetItemIdentity; a blank barcode
        /// or any exception falls back to the root's name.
        /// </summary>
        private static string ResolveIdentity(Poolee poolee, GameObject root)
        {
            try
            {
                if (poolee != null && poolee && poolee.SpawnableCrate)
                {
                    string barcode = poolee.SpawnableCrate.Barcode?.ID;
                    if (!string.IsNullOrWhiteSpace(barcode))
                        return MilsimLoadouts.GetItemIdentity(barcode);
                }
            }
            catch { }
            return root != null && root ? root.name : "";
        }

        /// <summary>
        /// Takes the first MarrowBody with positive mass, else the first Rigidbody's mass even if
        /// zero; it reads one body and does not sum children. Any exception yields 0.
        /// </summary>
        private static float TryReadPhysicalMass(GameObject root)
        {
            try
            {
                var body = root.GetComponentInChildren<Il2CppSLZ.Marrow.Interaction.MarrowBody>(true);
                if (body != null && body && body.Mass > 0f) return body.Mass;
                var rb = root.GetComponentInChildren<Rigidbody>(true);
                if (rb != null && rb) return rb.mass;
            }
            catch { }
            return 0f;
        }

        /// <summary>
        /// Example: a Rifle estimate of 3.6 gives limit max(8.1, 5.1) = 8.1 kg, so 9 kg is
        /// rejected; a Handgun estimate of 1.1 gives max(1.925, 1.45) = 1.925 kg.
        /// </summary>
        private static bool IsUsablePhysicalMass(float physical, float estimated)
        {
            if (physical < MinPhysicalItemKg || physical > MaxPhysicalItemKg) return false;
            if (estimated <= .01f) return true;
            // A physical mass far above the item-class estimate most likely
            // measured an attached assembly rather than the carried item.
            float limit = estimated <= 1.1f
                ? Mathf.Max(estimated * 1.75f, estimated + .35f)
                : Mathf.Max(estimated * 2.25f, estimated + 1.5f);
            return physical <= limit;
        }

        /// <summary>
        /// Used only when the live rig cannot be read; every listed item counts toward the item
        /// total.
        /// </summary>
        private static float CalculateIssuedPresetMass()
        {
            var preset = MilsimLoadouts.GetLocalPreset();
            if (preset?.Items == null) return 0;
            if (ReferenceEquals(_cachedPresetItems, preset.Items))
            {
                _carriedItemCount = preset.Items.Count;
                return _cachedLoadoutMass;
            }
            float total = 0;
            foreach (var item in preset.Items)
                total += EstimateItemMass(MilsimLoadouts.GetItemIdentity(item));
            _cachedPresetItems = preset.Items;
            _cachedLoadoutMass = total;
            _carriedItemCount = preset.Items.Count;
            return _cachedLoadoutMass;
        }

        /// <summary>
        /// First match wins on the lower-cased text, so "rocket ammo" must come before the plain
        /// "ammo" check to get 2.8 kg instead of 0.35 kg.
        /// </summary>
        private static float EstimateItemMass(string identity)
        {
            string text = (identity ?? "").ToLowerInvariant();
            if (ContainsAny(text, "rocket ammo", "rocket round", "missile ammo", "missile round"))
                return 2.8f;
            if (ContainsAny(text, "magazine", " mag ", " mag", "mag ", "_mag", "-mag", ".mag", "ammo", "cartridge", "bullet"))
                return .35f;
            if (ContainsAny(text, "grenade", "frag", "flashbang", "smoke", "explosive"))
                return .55f;
            if (ContainsAny(text, "medkit", "medical", "bandage", "morphine", "saline", "splint"))
                return .30f;
            if (ContainsAny(text, "scope", "optic", "sight"))
                return .45f;
            if (ContainsAny(text, "knife", "bayonet"))
                return .35f;

            // Otherwise use a conservative complete-item mass per weapon class.
            return WeaponClassifier.Classify(text) switch
            {
                GalriBexWeaponType.AntiTankLauncher => 6.8f,
                GalriBexWeaponType.GrenadeLauncher => 5.2f,
                GalriBexWeaponType.MachineGun => 7.2f,
                GalriBexWeaponType.HeavyRifle => 5.0f,
                GalriBexWeaponType.SniperRifle => 5.5f,
                GalriBexWeaponType.Shotgun => 4.2f,
                GalriBexWeaponType.Rifle => 3.6f,
                GalriBexWeaponType.SubmachineGun => 2.6f,
                GalriBexWeaponType.Handgun => 1.1f,
                _ => 1.0f
            };
        }

        /// <summary>
        /// Per-round kilograms: light 0.009, medium 0.016, heavy 0.038; for example 300 medium
        /// rounds add 4.8 kg. Any exception counts the whole reserve as zero.
        /// </summary>
        private static float CalculateAmmoMass()
        {
            try
            {
                var inventory = AmmoInventory.Instance;
                if (inventory == null || !inventory) return 0;
                return
                    CountGroupMass(inventory, inventory.lightAmmoGroup, .009f) +
                    CountGroupMass(inventory, inventory.mediumAmmoGroup, .016f) +
                    CountGroupMass(inventory, inventory.heavyAmmoGroup, .038f);
            }
            catch { return 0; }
        }

        private static float CalculateMedicalMass()
        {
            return
                SupplyMass(Medical.MedicalTreatmentType.Bandage, .08f) +
                SupplyMass(Medical.MedicalTreatmentType.Splint, .15f) +
                SupplyMass(Medical.MedicalTreatmentType.Medkit, 1.2f) +
                SupplyMass(Medical.MedicalTreatmentType.Morphine, .05f) +
                SupplyMass(Medical.MedicalTreatmentType.Saline, .55f);
        }

        /// <summary>
        /// A negative remaining count is treated as zero.
        /// </summary>
        private static float SupplyMass(Medical.MedicalTreatmentType treatment, float kgEach)
        {
            int remaining = Medical.MedicalSupplyInventory.GetRemaining(treatment);
            return Mathf.Max(0, remaining) * kgEach;
        }

        /// <summary>
        /// Example: a light cartridge reporting 500 rounds counts as 120 and sets the clamp flag; a
        /// group summing past 900 is capped, so light ammo adds at most 8.1 kg.
        /// </summary>
        private static float CountGroupMass(AmmoInventory inventory, AmmoGroup group, float kgPerRound)
        {
            if (group == null || !group || group.cartridges == null) return 0;
            int total = 0;
            SeenCartridges.Clear();
            foreach (var cartridge in group.cartridges)
            {
                if (!cartridge || !SeenCartridges.Add(cartridge.GetInstanceID())) continue;
                int count = Mathf.Max(0, inventory.GetCartridgeCount(cartridge));
                if (count > MaxPlausibleRoundsPerCartridge)
                {
                    count = NominalRoundsPerCartridge;
                    _clampedAmmoCount = true;
                }
                total += count;
            }
            total = Mathf.Min(total, MaxPlausibleRoundsPerGroup);
            return total * kgPerRound;
        }

        private static bool ContainsAny(string text, params string[] values)
        {
            foreach (var value in values)
                if (text.Contains(value, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>
        /// Leaves the item cache, receiver cache and last readable mass intact; setting _dirty
        /// makes the next active Update recompute immediately.
        /// </summary>
        private static void ResetRuntime()
        {
            Active = false;
            CurrentMassKg = 0f;
            CarriedMassKg = 0f;
            Encumbrance01 = 0;
            Tier = EncumbranceTier.Light;
            MassFactor = 1.0f;
            _carriedItemCount = 0;
            _nextRefreshAt = 0;
            _dirty = true;
            _cachedPresetItems = null;
            _cachedLoadoutMass = 0;
            _usedPresetFallback = false;
        }
    }
}
