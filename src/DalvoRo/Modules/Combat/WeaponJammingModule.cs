/*
 * Adds random weapon jams to guns held in the local player's hands by prefixing Gun.Fire: a jammed
 * gun skips the shot and plays a dry click. Per-gun state lives in a dictionary keyed by instance
 * ID. The Fire prefix creates and jams entries, Update polls them, and postfixes on cycle methods
 * report action movement. A simple jam clears on any action cycle or when the chamber empties; a
 * major jam needs the magazine pulled, the action cycled while it is out, and a magazine
 * reinserted, in that order.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Il2CppSLZ.Marrow;
using MelonLoader;
using UnityEngine;
using BoneLib;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Combat;

internal static class WeaponJammingModule
{
    internal static bool Enabled = true;
    // Base per-shot jam chance, clamped to 0-5%.
    internal static float JamChance = 0.0003f;
    /// <summary>
    /// Scales JamChance for testing and is clamped to 0-100; the product is clamped again to
    /// MaxJamChance.
    /// </summary>
    internal static float JamProbabilityMultiplier = 1f;
    // One-shot validation triggers: consumed on the next roll of a loaded,
    // locally held weapon.
    internal static bool ForceNextSimpleJam = false;
    internal static bool ForceNextMajorJam = false;
    /// <summary>
    /// Earlier default chances. A stored value equal to either one is rewritten to the current
    /// default in Init.
    /// </summary>
    private const float PreviousDefaultJamChance = 0.0015f;
    private const float LastDefaultJamChance = 0.0005f;
    private const float MaxJamChance = 0.05f;
    /// <summary>
    /// About one in three eligible random jams becomes a major jam.
    /// </summary>
    private const float MajorJamChance = 0.333f;
    private const float DryClickCooldownSeconds = 0.12f;
    /// <summary>
    /// Squared distance, so the slide or bolt must move more than 0.004 local units (the square
    /// root of 0.000016) from its jam pose to count as cycled.
    /// </summary>
    private const float ActionMoveThresholdSqr = 0.000016f;
    private const float ActionRotateThresholdDeg = 3f;
    /// <summary>
    /// When the table reaches this size, the next new gun clears all tracked guns, along with any
    /// jam state they hold.
    /// </summary>
    private const int MaxTrackedGuns = 128;
    private const float PruneIntervalSeconds = 5f;
    private const float StaleGunSeconds = 180f;

    /// <summary>
    /// Jam bookkeeping for one gun. The Major* flags record progress through the clearing sequence.
    /// JamAction* hold the action's local pose from when the jam began or when the action last
    /// moved.
    /// </summary>
    private sealed class GunState
    {
        internal Gun Gun;
        internal bool Jammed;
        internal bool MajorJam;
        internal bool MajorJamMagazineRemoved;
        internal bool MajorJamActionCycledAfterRemoval;
        internal bool LastMagazinePresent;
        internal float LastShotAt;
        internal float LastDryClickAt;
        internal Transform ActionTransform;
        internal Vector3 JamActionPosition;
        internal Quaternion JamActionRotation;
    }

    /// <summary>
    /// Keyed by Gun instance ID. _removeBuffer collects keys during pruning so the dictionary is
    /// not changed while it is being enumerated.
    /// </summary>
    private static readonly Dictionary<int, GunState> _gunStates = new Dictionary<int, GunState>();
    private static readonly List<int> _removeBuffer = new List<int>();
    /// <summary>
    /// Gun fields and parameterless properties of a Magazine type, found once by reflection in Init
    /// and read by IsMagazineInserted.
    /// </summary>
    private static readonly List<FieldInfo> MagazineFields = new List<FieldInfo>();
    private static readonly List<PropertyInfo> MagazineProperties = new List<PropertyInfo>();
    private static float _nextPruneAt;
    private static HarmonyLib.Harmony _harmony;

    // Melon preferences
    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pEnabled;
    private static MelonPreferences_Entry<float> _pJamChance;
    private static MelonPreferences_Entry<float> _pJamProbabilityMultiplier;
    private static MelonPreferences_Entry<bool> _pForceNextSimpleJam;
    private static MelonPreferences_Entry<bool> _pForceNextMajorJam;

    /// <summary>
    /// Loads and clamps preferences, migrates old default chances, caches magazine members, then
    /// patches Gun. The force flags are read from preferences, so a flag saved as true still
    /// applies to the next eligible shot after a restart.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_WeaponJamming");
        _pEnabled        = _prefs.CreateEntry("Enabled",         Enabled);
        _pJamChance      = _prefs.CreateEntry("JamChance",       JamChance);
        _pJamProbabilityMultiplier = _prefs.CreateEntry("DevJamProbabilityMultiplier", JamProbabilityMultiplier);
        _pForceNextSimpleJam = _prefs.CreateEntry("DevForceNextSimpleJam", ForceNextSimpleJam);
        _pForceNextMajorJam = _prefs.CreateEntry("DevForceNextMajorJam", ForceNextMajorJam);
        Enabled    = _pEnabled.Value;
        JamChance  = Mathf.Clamp(_pJamChance.Value, 0f, MaxJamChance);
        JamProbabilityMultiplier = Mathf.Clamp(_pJamProbabilityMultiplier.Value, 0f, 100f);
        ForceNextSimpleJam = _pForceNextSimpleJam.Value;
        ForceNextMajorJam = _pForceNextMajorJam.Value;
        // Approximately compares with a small tolerance, so a stored 0.0015 or 0.0005 is replaced
        // by 0.0003 and saved; any other stored value is kept.
        if (Mathf.Approximately(JamChance, PreviousDefaultJamChance) ||
            Mathf.Approximately(JamChance, LastDefaultJamChance))
        {
            JamChance = 0.0003f;
            _pJamChance.Value = JamChance;
            _prefs.SaveToFile(false);
        }
        CacheMagazineMembers();

        RegisterHooks();
        MelonLogger.Msg($"[Jamming] Weapon jamming initialized | enabled {Enabled} | chance {JamChance*100f:0.00}%");
    }

    /// <summary>
    /// Writes the current settings back with the same clamps. Does nothing until Init has created
    /// the entries.
    /// </summary>
    internal static void SavePrefs()
    {
        if (_pEnabled == null) return;
        _pEnabled.Value        = Enabled;
        _pJamChance.Value      = Mathf.Clamp(JamChance, 0f, MaxJamChance);
        _pJamProbabilityMultiplier.Value = Mathf.Clamp(JamProbabilityMultiplier, 0f, 100f);
        _pForceNextSimpleJam.Value = ForceNextSimpleJam;
        _pForceNextMajorJam.Value = ForceNextMajorJam;
        _prefs.SaveToFile(false);
    }

    /// <summary>
    /// Forgets every tracked gun and sets the prune time to zero so the next Update prunes
    /// immediately.
    /// </summary>
    internal static void OnSceneReady()
    {
        _gunStates.Clear();
        _removeBuffer.Clear();
        _nextPruneAt = 0f;
    }

    /// <summary>
    /// Polls every tracked gun on each call; guns that are not jammed return at once. At most every
    /// five seconds, it removes guns that are destroyed or whose LastShotAt is more than 180
    /// seconds old. A gun left jammed with no trigger pulls is therefore dropped after 180 seconds,
    /// along with its jam.
    /// </summary>
    internal static void Update()
    {
        if (!GalriBexRuntime.ModEnabled || !Enabled) return;

        foreach (GunState state in _gunStates.Values)
            UpdateJammedState(state);

        float now = GalriBexClock.Now;
        if (now < _nextPruneAt) return;
        _nextPruneAt = now + PruneIntervalSeconds;
        _removeBuffer.Clear();
        foreach (KeyValuePair<int, GunState> entry in _gunStates)
        {
            GunState state = entry.Value;
            if (!state.Gun || now - state.LastShotAt > StaleGunSeconds)
                _removeBuffer.Add(entry.Key);
        }
        foreach (int gunId in _removeBuffer)
            _gunStates.Remove(gunId);
    }

    /// <summary>
    /// Gun.Fire is required: if it or either handler is missing, nothing is patched and a warning
    /// is logged. Each cycle method is matched by the first method with that name, and names the
    /// Gun type lacks are skipped.
    /// </summary>
    private static void RegisterHooks()
    {
        try
        {
            _harmony = new HarmonyLib.Harmony("GalriBex.Combat.WeaponJamming");
            MethodInfo fire = typeof(WeaponJammingModule).GetMethod(
                nameof(GunFirePrefix), BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo cycle = typeof(WeaponJammingModule).GetMethod(
                nameof(GunCyclePostfix), BindingFlags.NonPublic | BindingFlags.Static);
            MethodInfo shot = AccessTools.Method(
                typeof(Gun), "Fire", Type.EmptyTypes);
            if (fire == null || cycle == null || shot == null)
                throw new MissingMethodException("Gun.Fire jam hook target was not found");
            _harmony.Patch(shot, prefix: new HarmonyMethod(fire));
            string[] cycleMethods = { "OnEject", "ShellEject", "SlidePull", "CompleteSlidePull" };
            foreach (string name in cycleMethods)
            {
                MethodInfo method = Array.Find(
                    typeof(Gun).GetMethods(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic),
                    candidate => candidate.Name == name);
                if (method != null)
                    _harmony.Patch(method, postfix: new HarmonyMethod(cycle));
            }
            MelonLogger.Msg("[Jamming] Registered weapon jam hooks");
        }
        catch (Exception e)
        {
            MelonLogger.Warning("[Jamming] Jam hooks unavailable: " + e.Message);
        }
    }

    /// <summary>
    /// As a Harmony prefix, returning false skips the original Fire, so the shot is lost. Guns not
    /// in a local hand, launchers and guns with nothing chambered fire normally, and any exception
    /// also lets the shot through.
    /// </summary>
    private static bool GunFirePrefix(Gun __instance)
    {
        if (!GalriBexRuntime.ModEnabled || !Enabled)
            return true;
        if (!__instance || !IsLocallyHeld(__instance)) return true;

        try
        {
            GalriBexWeaponType weaponType = WeaponClassifier.Classify(__instance);
            if (weaponType == GalriBexWeaponType.AntiTankLauncher ||
                weaponType == GalriBexWeaponType.GrenadeLauncher)
                return true;

            if (!__instance.chamberedCartridge)
                return true;

            int gunId = __instance.GetInstanceID();
            // A gun is registered on its first shot that passes the checks above.
            if (!_gunStates.TryGetValue(gunId, out GunState state))
            {
                if (_gunStates.Count >= MaxTrackedGuns)
                    _gunStates.Clear();
                state = new GunState { Gun = __instance, LastShotAt = GalriBexClock.Now };
                _gunStates[gunId] = state;
            }
            state.LastShotAt = GalriBexClock.Now;
            // An uncleared jam blocks every further shot with a dry click, without a new roll.
            if (state.Jammed)
            {
                PlayDryClick(state);
                return false;
            }

            // The force flags are cleared and saved as soon as this point is reached, even when a
            // forced major jam proves ineligible and becomes a simple one.
            bool forceSimple = ForceNextSimpleJam;
            bool forceMajor = ForceNextMajorJam;
            if (forceSimple || forceMajor)
            {
                ForceNextSimpleJam = false;
                ForceNextMajorJam = false;
                SavePrefs();
            }

            // Example: 0.0003 × 10 = 0.003, a 0.3% chance per shot; 0.002 × 100 = 0.2 is capped at
            // 0.05.
            float effectiveChance = Mathf.Clamp(
                JamChance * Mathf.Clamp(JamProbabilityMultiplier, 0f, 100f),
                0f, MaxJamChance);
            if (!forceSimple && !forceMajor && UnityEngine.Random.value >= effectiveChance)
                return true;

            state.Jammed = true;
            state.ActionTransform = FindActionTransform(__instance.transform);
            state.MajorJam = false;
            state.MajorJamMagazineRemoved = false;
            state.MajorJamActionCycledAfterRemoval = false;
            state.LastMagazinePresent = IsMagazineInserted(__instance);
            if (state.ActionTransform)
            {
                state.JamActionPosition = state.ActionTransform.localPosition;
                state.JamActionRotation = state.ActionTransform.localRotation;
            }

            // A major jam needs a magazine to pull and an action to cycle.
            bool majorEligible = state.LastMagazinePresent && state.ActionTransform;
            // When both flags are set, a forced major jam takes precedence, provided the gun is
            // eligible. Without forcing, an eligible jam becomes major with probability
            // MajorJamChance.
            state.MajorJam = forceMajor
                ? majorEligible
                : (!forceSimple && majorEligible &&
                   UnityEngine.Random.value < MajorJamChance);

            PlayDryClick(state);
            DiagnosticsTelemetry.Event(
                "combat",
                state.MajorJam ? "weapon_major_jammed" : "weapon_jammed",
                "info",
                weaponType.ToString());
            return false;
        }
        catch
        {
            return true;
        }
    }

    /// <summary>
    /// Postfix on the eject and slide methods patched in RegisterHooks. It forwards to
    /// NoteActionCycled only for guns that are already jammed.
    /// </summary>
    private static void GunCyclePostfix(Gun __instance)
    {
        if (!__instance) return;
        if (!_gunStates.TryGetValue(__instance.GetInstanceID(), out GunState state) ||
            !state.Jammed)
            return;

        NoteActionCycled(state);
    }

    /// <summary>
    /// Major jams track the magazine going from present to absent, and clear once a cycle after
    /// removal has been seen and a magazine is back. Simple jams clear as soon as nothing is
    /// chambered. Exceptions are swallowed so they do not escape into the Update loop.
    /// </summary>
    private static void UpdateJammedState(GunState state)
    {
        if (state == null || !state.Jammed || !state.Gun)
            return;

        try
        {
            bool magazinePresent = IsMagazineInserted(state.Gun);
            if (state.MajorJam)
            {
                // Only a change from present to absent sets the flag. LastMagazinePresent is then
                // updated so the next poll compares against this one.
                if (state.LastMagazinePresent && !magazinePresent)
                {
                    state.MajorJamMagazineRemoved = true;
                    DiagnosticsTelemetry.Event(
                        "combat",
                        "weapon_major_jam_mag_removed",
                        "info",
                        "magazine removed before clearing cycle");
                }
                state.LastMagazinePresent = magazinePresent;
                if (state.MajorJamActionCycledAfterRemoval && magazinePresent)
                {
                    ClearJam(state, "major cleared");
                    return;
                }
            }
            else if (!state.Gun.chamberedCartridge)
            {
                ClearJam(state, "action cycled");
                return;
            }

            // Some actions move without calling a hooked cycle method. Treat
            // movement of the tracked slide/bolt away from its jam pose as a cycle.
            if (state.ActionTransform)
            {
                bool actionObjectMoved =
                    (state.ActionTransform.localPosition - state.JamActionPosition).sqrMagnitude > ActionMoveThresholdSqr ||
                    Quaternion.Angle(state.ActionTransform.localRotation, state.JamActionRotation) > ActionRotateThresholdDeg;
                if (actionObjectMoved)
                {
                    NoteActionCycled(state);
                    state.JamActionPosition = state.ActionTransform.localPosition;
                    state.JamActionRotation = state.ActionTransform.localRotation;
                }
            }
        }
        catch
        {
        }
    }

    /// <summary>
    /// A simple jam clears on any cycle. For a major jam, the cycle counts only when the magazine
    /// removal was already observed and the magazine is still out; otherwise it is reported as
    /// ignored and the jam stays.
    /// </summary>
    private static void NoteActionCycled(GunState state)
    {
        if (state == null || !state.Jammed)
            return;

        if (!state.MajorJam)
        {
            ClearJam(state, "action cycled");
            return;
        }

        bool magazinePresent = IsMagazineInserted(state.Gun);
        if (state.MajorJamMagazineRemoved && !magazinePresent)
        {
            state.MajorJamActionCycledAfterRemoval = true;
            DiagnosticsTelemetry.Event(
                "combat",
                "weapon_major_jam_action_cycled",
                "info",
                "action cycled after magazine removal");
            return;
        }

        DiagnosticsTelemetry.Event(
            "combat",
            "weapon_major_jam_cycle_ignored",
            "info",
            magazinePresent ? "magazine still inserted" : "magazine removal not observed first");
    }

    /// <summary>
    /// Resets all jam progress and refreshes LastShotAt so pruning restarts its 180-second window.
    /// The action transform is dropped and searched for again on the next jam.
    /// </summary>
    private static void ClearJam(GunState state, string reason)
    {
        if (state == null || !state.Jammed)
            return;
        state.Jammed = false;
        state.MajorJam = false;
        state.MajorJamMagazineRemoved = false;
        state.MajorJamActionCycledAfterRemoval = false;
        state.LastMagazinePresent = false;
        state.LastShotAt = GalriBexClock.Now;
        state.ActionTransform = null;
        DiagnosticsTelemetry.Event("combat", "weapon_jam_cleared", "info", reason ?? "action cycled");
    }

    /// <summary>
    /// Rate-limited to one click per 0.12 seconds per gun. DryFire is looked up by reflection on
    /// every call and invoked with no arguments; if no such method exists, nothing plays.
    /// </summary>
    private static void PlayDryClick(GunState state)
    {
        if (state == null || !state.Gun)
            return;
        float now = GalriBexClock.Now;
        if (now - state.LastDryClickAt < DryClickCooldownSeconds)
            return;
        state.LastDryClickAt = now;
        try
        {
            state.Gun.GetType()
                .GetMethod("DryFire", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                ?.Invoke(state.Gun, null);
        }
        catch { }
    }

    /// <summary>
    /// Checks the cached magazine fields, then the properties, then every Magazine component under
    /// the gun, inactive ones included, and returns true on the first that looks inserted. Errors
    /// count as not inserted.
    /// </summary>
    private static bool IsMagazineInserted(Gun gun)
    {
        if (!gun) return false;
        try
        {
            for (int i = 0; i < MagazineFields.Count; i++)
            {
                if (MagazineFields[i].GetValue(gun) is Magazine magazine &&
                    MagazineLooksInserted(gun, magazine))
                {
                    return true;
                }
            }

            for (int i = 0; i < MagazineProperties.Count; i++)
            {
                if (MagazineProperties[i].GetValue(gun) is Magazine magazine &&
                    MagazineLooksInserted(gun, magazine))
                {
                    return true;
                }
            }

            Magazine[] children = gun.GetComponentsInChildren<Magazine>(true);
            for (int i = 0; i < children.Length; i++)
            {
                if (MagazineLooksInserted(gun, children[i]))
                    return true;
            }
        }
        catch { }
        return false;
    }

    /// <summary>
    /// Requires the magazine to be active in the hierarchy and parented under the gun's transform.
    /// </summary>
    private static bool MagazineLooksInserted(Gun gun, Magazine magazine)
    {
        if (!gun || !magazine) return false;
        try
        {
            if (!magazine.gameObject.activeInHierarchy)
                return false;
            // An active magazine parented under the gun counts as inserted.
            return magazine.transform.IsChildOf(gun.transform);
        }
        catch { return false; }
    }

    /// <summary>
    /// Indexed properties are excluded because IsMagazineInserted reads properties without an
    /// index.
    /// </summary>
    private static void CacheMagazineMembers()
    {
        MagazineFields.Clear();
        MagazineProperties.Clear();
        foreach (FieldInfo field in typeof(Gun).GetFields(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (typeof(Magazine).IsAssignableFrom(field.FieldType))
                MagazineFields.Add(field);
        }
        foreach (PropertyInfo property in typeof(Gun).GetProperties(
            BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance))
        {
            if (typeof(Magazine).IsAssignableFrom(property.PropertyType) &&
                property.GetIndexParameters().Length == 0)
            {
                MagazineProperties.Add(property);
            }
        }
    }

    /// <summary>
    /// Returns the first descendant, in GetComponentsInChildren order and including inactive ones,
    /// whose lowercase name contains slide, bolt, charging or pump; for example, "Slide_Upper"
    /// matches. A null result makes major jams ineligible and turns off movement tracking.
    /// </summary>
    private static Transform FindActionTransform(Transform root)
    {
        if (!root) return null;
        try
        {
            foreach (Transform child in root.GetComponentsInChildren<Transform>(true))
            {
                if (!child || child == root) continue;
                string name = (child.name ?? "").ToLowerInvariant();
                if (name.Contains("slide", StringComparison.Ordinal) ||
                    name.Contains("bolt", StringComparison.Ordinal) ||
                    name.Contains("charging", StringComparison.Ordinal) ||
                    name.Contains("pump", StringComparison.Ordinal))
                {
                    return child;
                }
            }
        }
        catch { }
        return null;
    }

    /// <summary>
    /// A gun counts as held when either hand's attached object is the gun itself, one of its
    /// ancestors or one of its descendants. Any exception counts as not held.
    /// </summary>
    private static bool IsLocallyHeld(Gun gun)
    {
        try
        {
            return IsAttachedTo(gun, Player.LeftHand?.m_CurrentAttachedGO) ||
                   IsAttachedTo(gun, Player.RightHand?.m_CurrentAttachedGO);
        }
        catch
        {
            return false;
        }
    }

    private static bool IsAttachedTo(Gun gun, GameObject attached)
    {
        if (!gun || !attached) return false;
        Transform gunTransform = gun.transform;
        Transform attachedTransform = attached.transform;
        return gunTransform == attachedTransform ||
               gunTransform.IsChildOf(attachedTransform) ||
               attachedTransform.IsChildOf(gunTransform);
    }
}
