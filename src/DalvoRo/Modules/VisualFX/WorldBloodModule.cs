/*
 * Patches DecalProjector.ApplyDecal and ApplyDecalImmediate, where they exist and return void,
 * with a Harmony prefix. The prefix returns false to skip the game's method for decals classified
 * as blood, while the preference or a network session calls for suppression. Classification looks
 * for "blood" in the projector, material and atlas names. Results are cached per material instance
 * ID, and OnSceneReady clears that cache. Any exception in the prefix lets the original run.
 */
using HarmonyLib;
using Il2CppSLZ.VFX;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX;

/// <summary>
/// Local control for the game's own world-space blood decals.
///
/// Blood decals are skipped while the client-only <see cref="DisableBloodSplatter"/>
/// preference is set or a network session is active; otherwise the game's
/// original behavior is kept.
/// </summary>
internal static class WorldBloodModule
{
    internal static bool DisableBloodSplatter = false;

    private static readonly HashSet<string> _loggedTypes = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Classification cache, keyed by material instance ID and cleared on each scene load.
    /// </summary>
    private static readonly Dictionary<int, bool> _bloodByMaterial = new();

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<bool> _pDisable;
    private static HarmonyLib.Harmony _harmony;

    internal static bool SuppressionActive
    {
        // Read on every decal call, so changing the preference or the network state takes effect
        // without re-patching.
        get { return DisableBloodSplatter || FusionSyncModule.NetworkActive; }
    }

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_WorldBlood");
        _pDisable = _prefs.CreateEntry("DisableBloodSplatter", DisableBloodSplatter);
        DisableBloodSplatter = _pDisable.Value;
        RegisterHooks();

        MelonLogger.Msg($"[WorldBlood] Initialized | disable splatter {DisableBloodSplatter}");
    }

    internal static void OnSceneReady()
    {
        _bloodByMaterial.Clear();
    }

    internal static void SavePrefs()
    {
        // Does nothing if Init has not run, because the entry does not exist yet.
        if (_pDisable == null) return;
        _pDisable.Value = DisableBloodSplatter;
        _prefs.SaveToFile(false);
    }

    private static void RegisterHooks()
    {
        try
        {
            // The prefix is found by its name string; if that lookup fails, no hooks are installed
            // and the decals stay untouched.
            var prefix = typeof(WorldBloodModule).GetMethod("ApplyDecalPrefix",
                System.Reflection.BindingFlags.Static |
                System.Reflection.BindingFlags.NonPublic);
            if (prefix == null) return;

            _harmony = new HarmonyLib.Harmony("GalriBex.VisualFX.WorldBlood");
            int count = 0;

            foreach (var name in new[] { "ApplyDecal", "ApplyDecalImmediate" })
            {
                var method = AccessTools.Method(typeof(DecalProjector), name);
                // Overloads that are missing or that do not return void are skipped; count reports
                // how many were patched.
                if (method == null || method.ReturnType != typeof(void)) continue;

                _harmony.Patch(method, prefix: new HarmonyMethod(prefix));
                count++;
            }

            MelonLogger.Msg($"[WorldBlood] Decal hooks registered ({count})");
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[WorldBlood] Decal hooks unavailable: " + ex.Message);
        }
    }

    private static bool ApplyDecalPrefix(DecalProjector __instance)
    {
        // Returning true lets the game's decal code run unchanged; false skips it.
        if (!GalriBexRuntime.ModEnabled || __instance == null) return true;
        try
        {
            var material = __instance.decalMaterial;
            bool isBlood;
            if (material == null)
            {
                // Decals without a material are classified again on every call, because there is
                // no material ID to cache against.
                isBlood = ClassifyDecal(__instance);
            }
            else
            {
                int id = material.GetInstanceID();
                if (!_bloodByMaterial.TryGetValue(id, out isBlood))
                {
                    isBlood = ClassifyDecal(__instance);
                    _bloodByMaterial[id] = isBlood;
                }
            }

            if (isBlood && SuppressionActive)
            {
                PerformanceDiagnostics.Increment("world_blood.suppressed");
                return false;
            }
        }
        catch
        {
            // Preserve the game's blood effect if classification is inconclusive.
        }
        return true;
    }

    private static bool ClassifyDecal(DecalProjector projector)
    {
        // Combines the projector, material and atlas names into one description, so a match on any
        // of them marks the decal as blood.
        string name = projector.name ?? "";
        string material = projector.decalMaterial ? projector.decalMaterial.name ?? "" : "";
        string atlas = projector.atlasData ? projector.atlasData.name ?? "" : "";
        string description = $"{name} | material {material} | atlas {atlas}";
        // Each distinct description is logged once, case-insensitively; repeat decals add no log
        // lines.
        if (_loggedTypes.Add(description))
            MelonLogger.Msg($"[WorldBlood] Decal seen: '{description}'");

        return description.IndexOf("blood", StringComparison.OrdinalIgnoreCase) >= 0;
    }
}
