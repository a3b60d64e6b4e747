/*
 * Detects each gun shot and passes it on to the recoil and milsim systems. When the Harmony patch
 * on Gun.OnFire succeeds, its prefix notifies MilsimModule and its postfix calls OnWeaponFired.
 * OnGunShot takes a GunSFX instead and performs both steps for the gun found above it; the log
 * names it as the fallback when the hook fails. OnWeaponFired drops repeat reports for one weapon
 * within 50 ms, hands the shot to RecoilDynamicsModule, then tells MilsimLoadouts when the weapon
 * looks like an anti-tank launcher held by the local player.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Diagnostics;
using BoneLib;
using UnityEngine;

namespace DalvoRo.Modules.Combat
{
    internal static class WeaponRealismModule
    {
        /// <summary>
        /// Two reports for the same weapon less than 0.05 s apart count as one shot, for example
        /// the hook and the sound path reporting the same trigger pull, provided both resolve to
        /// the gun's transform.
        /// </summary>
        private const float FireDedupeSeconds = 0.05f;
        /// <summary>
        /// Pruning of fire times begins once the dictionary holds this many weapons.
        /// </summary>
        private const int MaxTrackedWeapons = 64;
        /// <summary>
        /// Minimum number of seconds between fallback-classification log lines.
        /// </summary>
        private const float FallbackLogCooldown = 0.75f;

        private static readonly Dictionary<int, float> _lastFireByWeapon = new();
        private static readonly List<int> _pruneBuffer = new();

        private static float _nextFallbackLogAt;
        private static HarmonyLib.Harmony _harmony;
        private static bool _hookAttempted;
        private static bool _fireHookRegistered;

        internal static void Init()
        {
            TryRegisterFireHook();

            MelonLogger.Msg("[WeaponRealism] Weapon fire detection initialized; dust, weapon jams and backblast are removed");
        }

        internal static void OnSceneReady()
        {
            // Each scene load drops the classifier and recoil-profile caches along with fire
            // times. A settings change clears only fire times, and only when the mod is off.
            ResetRuntime();
            WeaponClassifier.ResetCache();
            RecoilProfileResolver.ResetCache();
        }

        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
                ResetRuntime();
        }

        internal static void Update()
        {
        }

        internal static bool FireHookRegistered => _fireHookRegistered;

        private static void TryRegisterFireHook()
        {
            if (_hookAttempted)
                return;
            // Set before the attempt so a failed patch is never retried; FireHookRegistered then
            // stays false.
            _hookAttempted = true;

            try
            {
                // Matches public or non-public instance OnFire with no parameters; prefix and
                // postfix are installed in a single Patch call.
                MethodInfo target = typeof(Gun).GetMethod(
                    "OnFire",
                    System.Reflection.BindingFlags.Instance |
                    System.Reflection.BindingFlags.Public |
                    System.Reflection.BindingFlags.NonPublic,
                    null,
                    Type.EmptyTypes,
                    null);
                MethodInfo prefix = typeof(WeaponRealismModule).GetMethod(
                    nameof(GunOnFirePrefix),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);
                MethodInfo postfix = typeof(WeaponRealismModule).GetMethod(
                    nameof(GunOnFirePostfix),
                    System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static);

                if (target == null || prefix == null || postfix == null)
                    throw new MissingMethodException("Gun.OnFire patch target was not found");

                _harmony = new HarmonyLib.Harmony("GalriBex.Combat.WeaponFire");
                _harmony.Patch(
                    target,
                    prefix: new HarmonyMethod(prefix),
                    postfix: new HarmonyMethod(postfix));
                _fireHookRegistered = true;
                MelonLogger.Msg("[WeaponRealism] Registered Gun.OnFire weapon fire hook");
            }
            catch (Exception ex)
            {
                _fireHookRegistered = false;
                MelonLogger.Warning("[WeaponRealism] Gun.OnFire hook unavailable, using GunSFX fallback: " + ex.Message);
                DiagnosticsTelemetry.Event("combat", "fire_hook_failed", "warning", ex.Message);
            }
        }

        private static void GunOnFirePrefix(Gun __instance)
        {
            // Runs before OnFire and bypasses the dedupe and ModEnabled checks that OnWeaponFired
            // applies.
            MilsimModule.OnLocalWeaponFired(__instance);
        }

        private static void GunOnFirePostfix(Gun __instance)
        {
            // A null instance passes a null transform, which makes OnWeaponFired return early.
            OnWeaponFired(__instance, __instance == null ? null : __instance.transform);
        }

        internal static void OnGunShot(GunSFX sfx)
        {
            if (sfx == null)
                return;

            Gun gun = null;
            // Lookup errors are ignored, so gun may be null; OnWeaponFired then keys and
            // classifies by the sound component's own transform.
            try { gun = sfx.GetComponentInParent<Gun>(); } catch { }
            MilsimModule.OnLocalWeaponFired(gun);

            OnWeaponFired(gun, sfx.transform);
        }

        private static void OnWeaponFired(Gun gun, Transform fallbackTransform)
        {
            if (!GalriBexRuntime.ModEnabled)
                return;

            try
            {
                // The gun's transform is preferred so hook and sound reports for the same gun
                // share one dedupe key.
                Transform weaponReference = gun ? gun.transform : fallbackTransform;
                if (!weaponReference)
                    return;

                int weaponId = weaponReference.GetInstanceID();
                if (_lastFireByWeapon.TryGetValue(weaponId, out float lastFire) &&
                    GalriBexClock.Now - lastFire < FireDedupeSeconds)
                    return;

                // Pruning runs before insertion, so even a full clear never removes the entry
                // being added.
                PruneTracking();
                _lastFireByWeapon[weaponId] = GalriBexClock.Now;
                // Recoil receives every shot that passes dedupe, whether or not it comes from a
                // launcher.
                RecoilDynamicsModule.OnWeaponFired(gun, weaponReference);

                if (!IsLauncher(gun, fallbackTransform, out string identity, out GalriBexWeaponType weaponType))
                    return;

                Camera camera = GalriBexPlayer.MainCamera;
                if (!camera)
                    return;

                // Any type other than AntiTankLauncher here means only the keyword fallback in
                // IsLauncher matched; TraceLauncherFallback throttles the log.
                if (weaponType != GalriBexWeaponType.AntiTankLauncher)
                    TraceLauncherFallback("fallback launcher classification | " + ShortIdentity(identity));

                if (IsProbablyLocalOperator(weaponReference, camera.transform))
                    MilsimLoadouts.NotifyLocalAntiTankLauncherFired(weaponReference);
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[WeaponRealism] Weapon fire evaluation failed: " + ex.Message);
            }
        }

        private static bool IsLauncher(Gun gun, Transform fallbackTransform, out string identity, out GalriBexWeaponType type)
        {
            // The classifier's verdict comes first: AntiTankLauncher is accepted and
            // GrenadeLauncher rejected. Otherwise grenade-launcher names are ruled out before the
            // launcher keywords are checked, so "M203 launcher" is false while "M72 LAW" is true.
            Component classificationRoot = gun != null ? (Component)gun : fallbackTransform;
            identity = classificationRoot != null ? WeaponClassifier.BuildIdentity(classificationRoot) : "";
            type = WeaponClassifier.Classify(identity);
            if (type == GalriBexWeaponType.AntiTankLauncher)
                return true;
            if (type == GalriBexWeaponType.GrenadeLauncher)
                return false;

            string value = identity.ToLowerInvariant();
            if (value.Contains("grenade") || value.Contains("m203") || value.Contains("m320") || value.Contains("m79"))
                return false;

            return value.Contains("launcher") ||
                   value.Contains("rocket") ||
                   value.Contains("missile") ||
                   value.Contains("recoilless") ||
                   value.Contains("rpg") ||
                   value.Contains("at4") ||
                   value.Contains("m72") ||
                   value.Contains("nlaw") ||
                   value.Contains("smaw") ||
                   value.Contains("maaws");
        }

        private static void TraceLauncherFallback(string message)
        {
            if (GalriBexClock.Now < _nextFallbackLogAt)
                return;

            _nextFallbackLogAt = GalriBexClock.Now + FallbackLogCooldown;
            MelonLogger.Msg("[WeaponRealism] " + message);
            PerformanceDiagnostics.Trace("combat", "weapon_fire", message);
        }

        /// <summary>
        /// Turns line breaks into spaces, collapses runs of spaces and keeps at most 120
        /// characters, so "RPG", a line break, two spaces and "7" becomes "RPG 7".
        /// </summary>
        private static string ShortIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "unknown identity";

            value = value.Replace('\r', ' ').Replace('\n', ' ').Trim();
            while (value.Contains("  "))
                value = value.Replace("  ", " ");
            return value.Length <= 120 ? value : value.Substring(0, 120);
        }

        /// <summary>
        /// A weapon parented under the player's rig counts as local. If the rig can't be read or
        /// the weapon is elsewhere, it also counts as local within 1.6 units of the camera, so a
        /// nearby gun held by someone else can pass too.
        /// </summary>
        private static bool IsProbablyLocalOperator(Transform weaponReference, Transform camera)
        {
            if (!weaponReference || !camera)
                return false;

            try
            {
                RigManager rigManager = Player.RigManager;
                if (rigManager && weaponReference.IsChildOf(rigManager.transform))
                    return true;
            }
            catch
            {
            }

            return (camera.position - weaponReference.position).magnitude <= 1.6f;
        }

        /// <summary>
        /// Below 64 entries nothing happens. At 64 or more, entries older than 10 seconds are
        /// removed through the reused buffer, because the dictionary can't change while being
        /// enumerated. If 64 or more still remain, for example 64 weapons all fired in the last 10
        /// seconds, the whole map is cleared and only dedupe history is lost.
        /// </summary>
        private static void PruneTracking()
        {
            if (_lastFireByWeapon.Count < MaxTrackedWeapons)
                return;

            float now = GalriBexClock.Now;
            _pruneBuffer.Clear();
            foreach (var entry in _lastFireByWeapon)
            {
                if (now - entry.Value > 10f)
                    _pruneBuffer.Add(entry.Key);
            }

            foreach (int key in _pruneBuffer)
                _lastFireByWeapon.Remove(key);
            _pruneBuffer.Clear();

            if (_lastFireByWeapon.Count >= MaxTrackedWeapons)
                _lastFireByWeapon.Clear();
        }

        private static void ResetRuntime()
        {
            _lastFireByWeapon.Clear();
            _pruneBuffer.Clear();
        }
    }
}
