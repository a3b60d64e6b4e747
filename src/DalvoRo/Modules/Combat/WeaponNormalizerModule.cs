/*
 * Rebalances projectile stats within each ammo class of the game's AmmoInventory and keeps gun
 * muzzle velocity in line with the result. After a scene loads, Update retries ApplyIfReady at
 * most once a second until a pass succeeds. Each pass splits every light, medium and heavy group
 * into sniper and non-sniper sets and copies one representative projectile's velocity, damage and
 * total shot mass onto the rest. Original values are captured once per projectile in _originals,
 * so repeated passes start from the same base and RestoreAll can write them back. A Harmony prefix
 * on Gun.Fire/OnFire reads the per-cartridge velocity table each pass builds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using HarmonyLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Combat
{
    internal static class WeaponNormalizerModule
    {
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _pEnabled;

        private sealed class OriginalData
        {
            internal float Mass;
            internal float Velocity;
            internal float DamageMultiplier;
            internal int Count;
        }

        /// <summary>
        /// Keyed by projectile instance ID and holding the projectile itself, so RestoreAll can
        /// write values back without searching. An entry is added only the first time a projectile
        /// is seen and is never removed, not even by RestoreAll.
        /// </summary>
        private static readonly Dictionary<int, (ProjectileData projectile, OriginalData original)> _originals = new();
        /// <summary>
        /// Maps cartridge name to the canonical velocity of its group and is read by GunFirePrefix.
        /// It is cleared at the start of every apply pass and by RestoreAll, after which the prefix
        /// leaves muzzle velocity alone for any cartridge that is not re-added.
        /// </summary>
        private static readonly Dictionary<string, float> _classVelocityByCartridge = new();
        /// <summary>
        /// Caches the ammo class by cartridge instance ID; the name map below lets another instance
        /// with the same name resolve without scanning the inventory. Both survive apply passes and
        /// scene loads and are emptied only by RestoreAll.
        /// </summary>
        private static readonly Dictionary<int, GalriBexAmmoClass> _classByCartridgeId = new();
        private static readonly Dictionary<string, GalriBexAmmoClass> _classByCartridgeName = new();

        /// <summary>
        /// True once a pass has read the inventory, even if it normalized zero cartridges. Update
        /// stops calling ApplyIfReady until OnSceneReady or OnRuntimeSettingsChanged clears this
        /// flag.
        /// </summary>
        private static bool _applied;
        /// <summary>
        /// Clock time before which ApplyIfReady does nothing. A scene load sets it one second
        /// ahead, and a settings change sets it to zero so the next Update tries at once.
        /// </summary>
        private static float _nextApplyAttempt;
        private static bool _gunHookAttempted;
        private static string _statusLine = "Waiting for ammo inventory";

        /// <summary>
        /// Constant true, so StatusLine never reports Disabled, and Init and SavePrefs always store
        /// true in the preference.
        /// </summary>
        internal static bool Enabled => true;
        internal static string StatusLine => Enabled ? _statusLine : "Disabled";

        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_WeaponNormalizer");
            // The entry defaults to true; if a saved false is loaded, SavePrefs overwrites it with
            // true and writes the file.
            _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
            if (!_pEnabled.Value)
                SavePrefs();

            // Patching happens once here, but the prefix only changes velocity after a pass has
            // filled _classVelocityByCartridge; until then it finds no entry and leaves guns
            // untouched.
            TryRegisterGunHook();

            MelonLogger.Msg("[WeaponNorm] Module initialized");
        }

        internal static void SavePrefs()
        {
            _pEnabled.Value = Enabled;
            _prefs.SaveToFile(false);
        }

        internal static void OnSceneReady(string sceneName)
        {
            _applied = false;
            // A new scene may hold a new inventory, so another pass is allowed, starting one
            // second after the load.
            _nextApplyAttempt = GalriBexClock.Now + 1f;
        }

        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled || _applied)
                return;

            ApplyIfReady();
        }

        internal static void ApplySessionRule(bool enabled)
        {
        }

        internal static void RestoreLocalRule()
        {
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Turning the mod off restores originals and clears the caches. While the mod is on,
            // the Enabled branch clears both the flag and the time gate so the next Update
            // reapplies immediately.
            if (!GalriBexRuntime.ModEnabled)
            {
                RestoreAll();
                _applied = false;
                return;
            }

            if (Enabled)
            {
                _applied = false;
                _nextApplyAttempt = 0f;
            }
        }

        private static void ApplyIfReady()
        {
            if (GalriBexClock.Now < _nextApplyAttempt)
                return;

            // The next attempt is scheduled before the try, so a missing inventory or a thrown
            // exception both retry one second later rather than every frame.
            _nextApplyAttempt = GalriBexClock.Now + 1f;

            try
            {
                AmmoInventory inv = AmmoInventory.Instance;
                if (inv == null || !inv)
                    return;

                // Only the velocity table is rebuilt here; the class caches keep older entries and
                // are overwritten per cartridge. Groups run light, medium, heavy, so a name
                // present in several groups ends with the last group's class and velocity.
                _classVelocityByCartridge.Clear();
                int normalized = 0;
                normalized += NormalizeGroup(inv.lightAmmoGroup, GalriBexAmmoClass.Light);
                normalized += NormalizeGroup(inv.mediumAmmoGroup, GalriBexAmmoClass.Medium);
                normalized += NormalizeGroup(inv.heavyAmmoGroup, GalriBexAmmoClass.Heavy);

                _applied = true;
                _statusLine = $"{normalized} cartridge(s) normalized across ammo classes";
                if (normalized > 0)
                {
                    MelonLogger.Msg("[WeaponNorm] " + _statusLine);
                    DiagnosticsTelemetry.Event("combat", "weapons_normalized", "info", _statusLine);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[WeaponNorm] Normalization failed: " + ex.Message);
            }
        }

        internal static bool TryResolveAmmoClass(CartridgeData cartridge, out GalriBexAmmoClass ammoClass)
        {
            // The out value is Medium whenever the method returns false, so callers must check the
            // result before using it.
            ammoClass = GalriBexAmmoClass.Medium;
            if (!cartridge)
                return false;

            try
            {
                // Lookup order is instance ID, then name, then a scan of the light, medium and
                // heavy groups in which the first match wins and is cached. Any exception gives
                // false.
                if (_classByCartridgeId.TryGetValue(cartridge.GetInstanceID(), out ammoClass))
                    return true;

                if (!string.IsNullOrWhiteSpace(cartridge.name) &&
                    _classByCartridgeName.TryGetValue(cartridge.name, out ammoClass))
                    return true;

                AmmoInventory inv = AmmoInventory.Instance;
                if (inv == null || !inv)
                    return false;

                if (GroupContains(inv.lightAmmoGroup, cartridge))
                {
                    RememberAmmoClass(cartridge, GalriBexAmmoClass.Light);
                    ammoClass = GalriBexAmmoClass.Light;
                    return true;
                }

                if (GroupContains(inv.mediumAmmoGroup, cartridge))
                {
                    RememberAmmoClass(cartridge, GalriBexAmmoClass.Medium);
                    ammoClass = GalriBexAmmoClass.Medium;
                    return true;
                }

                if (GroupContains(inv.heavyAmmoGroup, cartridge))
                {
                    RememberAmmoClass(cartridge, GalriBexAmmoClass.Heavy);
                    ammoClass = GalriBexAmmoClass.Heavy;
                    return true;
                }
            }
            catch
            {
            }

            return false;
        }

        private static bool GroupContains(AmmoGroup group, CartridgeData cartridge)
        {
            if (group == null || !group || group.cartridges == null || !cartridge)
                return false;

            int id = cartridge.GetInstanceID();
            for (int i = 0; i < group.cartridges.Length; i++)
            {
                CartridgeData c = group.cartridges[i];
                if (!c) continue;
                // A name match also counts, so a separate instance sharing the name of a listed
                // cartridge is treated as part of the group.
                if (c.GetInstanceID() == id || c.name == cartridge.name)
                    return true;
            }
            return false;
        }

        private static int NormalizeGroup(AmmoGroup group, GalriBexAmmoClass ammoClass)
        {
            if (group == null || !group)
                return 0;

            Il2CppReferenceArray<CartridgeData> cartridges = group.cartridges;
            if (cartridges == null || cartridges.Length == 0)
                return 0;

            var candidates = new List<(CartridgeData cartridge, ProjectileData projectile, OriginalData original)>();
            for (int i = 0; i < cartridges.Length; i++)
            {
                CartridgeData cartridge = cartridges[i];
                if (!cartridge)
                    continue;

                ProjectileData projectile = cartridge.projectile;
                if (!projectile)
                    continue;

                // Each cartridge with a projectile has its class recorded and its original
                // captured before the sniper split, so both subgroups work from pre-change values.
                RememberAmmoClass(cartridge, ammoClass);
                candidates.Add((cartridge, projectile, CaptureOriginal(projectile)));
            }

            if (candidates.Count == 0)
                return 0;

            // Sniper cartridges are normalized apart from the rest, so they get their own
            // representative and the damage floor.
            List<(CartridgeData cartridge, ProjectileData projectile, OriginalData original)> balanceGroup =
                candidates
                    .Where(entry => !WeaponClassifier.IsSniperCartridge(entry.cartridge))
                    .ToList();
            List<(CartridgeData cartridge, ProjectileData projectile, OriginalData original)> sniperGroup =
                candidates
                    .Where(entry => WeaponClassifier.IsSniperCartridge(entry.cartridge))
                    .ToList();

            return NormalizeEntries(balanceGroup, false, ammoClass) +
                   NormalizeEntries(sniperGroup, true, ammoClass);
        }

        private static int NormalizeEntries(
            List<(CartridgeData cartridge, ProjectileData projectile, OriginalData original)> entries,
            bool sniperClass,
            GalriBexAmmoClass ammoClass)
        {
            if (entries.Count == 0)
                return 0;

            // entries[0] stays the representative only when every entry is multi-pellet. Otherwise
            // the first single-pellet entry always replaces it, because ProjectileStrength is
            // never below the -1 seed. Later entries replace it only when strictly stronger, so
            // ties keep the earlier one.
            var representative = entries[0];
            float representativeStrength = -1f;
            foreach (var entry in entries)
            {
                // Multi-pellet loads shouldn't drive the projectile normalization.
                if (entry.original.Count > 1)
                    continue;

                float strength = ProjectileStrength(entry.original);
                if (strength > representativeStrength)
                {
                    representative = entry;
                    representativeStrength = strength;
                }
            }

            // Total mass of one representative shot. Each entry's per-pellet mass is this value
            // divided by its own pellet count, so every load in the group fires the same total
            // mass. For example, with a single-pellet representative of mass 0.01, an 8-pellet
            // entry gets 0.00125 per pellet.
            float groupMomentum = representative.original.Mass *
                                  Mathf.Max(1, representative.original.Count);
            // Velocity and damage come from the representative's original values, not its current
            // ones, so rerunning a pass gives the same result instead of compounding.
            float canonicalVelocity = representative.original.Velocity;
            float canonicalDamage = representative.original.DamageMultiplier;
            // Sniper groups get a damage multiplier of at least 1.5: a representative at 1.2
            // becomes 1.5, while one at 2.0 stays 2.0.
            if (sniperClass)
                canonicalDamage = Mathf.Max(canonicalDamage, 1.5f);

            foreach (var entry in entries)
            {
                int pelletCount = Mathf.Max(1, entry.original.Count);
                entry.projectile.mass = groupMomentum / pelletCount;
                entry.projectile.startVelocity = canonicalVelocity;
                entry.projectile.damageMultiplier = canonicalDamage;
                // Stored by name for GunFirePrefix; if two groups hold the same name, the later
                // group's velocity wins.
                _classVelocityByCartridge[entry.cartridge.name] = canonicalVelocity;
                RememberAmmoClass(entry.cartridge, ammoClass);
            }

            return entries.Count;
        }

        /// <summary>
        /// Ranks projectiles by mass times velocity squared times damage. Floors keep zero or
        /// negative inputs positive. For example, mass 0.01, velocity 400 and damage 1 give 0.01 ×
        /// 160000 × 1 = 1600.
        /// </summary>
        private static float ProjectileStrength(OriginalData data)
        {
            float massKg = Mathf.Max(0.0001f, data.Mass);
            float velocity = Mathf.Max(1f, data.Velocity);
            float damage = Mathf.Max(0.01f, data.DamageMultiplier);
            return massKg * velocity * velocity * damage;
        }

        private static OriginalData CaptureOriginal(ProjectileData projectile)
        {
            // Returns the first capture for a projectile, so later passes never record
            // already-normalized values as originals.
            int id = projectile.GetInstanceID();
            if (_originals.TryGetValue(id, out var existing))
                return existing.original;

            var original = new OriginalData
            {
                Mass = projectile.mass,
                Velocity = projectile.startVelocity,
                DamageMultiplier = projectile.damageMultiplier,
                Count = projectile.count
            };
            _originals[id] = (projectile, original);
            return original;
        }

        private static void RestoreAll()
        {
            // Pellet count is not written back because normalization never changes it. Destroyed
            // projectiles are skipped and per-entry errors are ignored, so one bad entry does not
            // stop the rest; _originals is kept so a later pass starts from the same base.
            foreach (var entry in _originals.Values)
            {
                try
                {
                    if (!entry.projectile)
                        continue;
                    entry.projectile.mass = entry.original.Mass;
                    entry.projectile.startVelocity = entry.original.Velocity;
                    entry.projectile.damageMultiplier = entry.original.DamageMultiplier;
                }
                catch
                {
                }
            }

            _classVelocityByCartridge.Clear();
            _classByCartridgeId.Clear();
            _classByCartridgeName.Clear();
            _statusLine = "Original weapon damage restored";

            MelonLogger.Msg("[WeaponNorm] Original projectile values restored");
        }

        private static void RememberAmmoClass(CartridgeData cartridge, GalriBexAmmoClass ammoClass)
        {
            if (!cartridge)
                return;
            try
            {
                // An exception leaves the caches partly or not updated; TryResolveAmmoClass can
                // still fall back to scanning the inventory.
                _classByCartridgeId[cartridge.GetInstanceID()] = ammoClass;
                if (!string.IsNullOrWhiteSpace(cartridge.name))
                    _classByCartridgeName[cartridge.name] = ammoClass;
            }
            catch
            {
            }
        }

        // --- Velocity Enforcement via Gun.Fire/OnFire prefix ---

        private static void TryRegisterGunHook()
        {
            // Only one attempt is ever made. If it fails, projectiles are still normalized, but
            // muzzle velocity is never overridden.
            if (_gunHookAttempted)
                return;
            _gunHookAttempted = true;

            try
            {
                var harmony = new Harmony("GalriBex.Combat.WeaponNormalizer");
                var prefix = typeof(WeaponNormalizerModule)
                    .GetMethod(nameof(GunFirePrefix), BindingFlags.NonPublic | BindingFlags.Static);
                // Type.EmptyTypes selects the public parameterless overloads. Either or both
                // targets get the same prefix, and registration fails only when neither exists.
                MethodInfo fireMethod = typeof(Gun).GetMethod("Fire", Type.EmptyTypes);
                MethodInfo onFireMethod = typeof(Gun).GetMethod("OnFire", Type.EmptyTypes);

                if (prefix == null || (fireMethod == null && onFireMethod == null))
                    throw new MissingMethodException("Gun.Fire/OnFire patch target was not found");

                if (fireMethod != null)
                    harmony.Patch(fireMethod, prefix: new HarmonyMethod(prefix));
                if (onFireMethod != null)
                    harmony.Patch(onFireMethod, prefix: new HarmonyMethod(prefix));

                MelonLogger.Msg("[WeaponNorm] Registered gun fire hook");
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[WeaponNorm] Gun fire hook unavailable: " + ex.Message);
            }
        }

        /// <summary>
        /// Runs before the gun's fire logic. It uses the chambered cartridge, or the default one
        /// when the chamber is empty, and sets muzzle velocity only for names recorded by the last
        /// pass; exceptions are swallowed so a failure here does not stop the shot.
        /// </summary>
        private static void GunFirePrefix(Gun __instance)
        {
            if (!GalriBexRuntime.ModEnabled || !Enabled)
                return;

            try
            {
                Gun gun = __instance;
                if (!gun)
                    return;

                CartridgeData cartridge = gun.chamberedCartridge;
                if (!cartridge)
                    cartridge = gun.defaultCartridge;
                if (!cartridge)
                    return;

                if (_classVelocityByCartridge.TryGetValue(cartridge.name, out float normalizedVelocity))
                {
                    gun.muzzleVelocity = normalizedVelocity;
                }
            }
            catch
            {
            }
        }
    }
}
