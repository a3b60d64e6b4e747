/*
 * Installs Harmony prefixes that guard three runtime paths: another mod's audio replacement,
 * NetworkPlayer's loading check, and Fusion's Nimbus gun no-clip message. Each target is looked up
 * by reflection. A missing type or method is skipped, and a patch failure is logged as a warning
 * without stopping the other patches. The prefixes either let the native method run or set the
 * result and skip it.
 */
using System;
using HarmonyLib;

namespace DalvoRo.Modules.FusionSync;

internal static class RuntimeFaultWorkarounds {
    private static readonly Harmony Patches = new("GalriBex.RuntimeFaultWorkarounds");
    /// <summary>
    /// Earliest clock time at which the next Nimbus failure may be reported.
    /// </summary>
    private static float _nextNimbusReport;
    internal static void Init() {
        // Only patched when the AudioReplacer type is loaded; otherwise TryPatch returns without
        // logging.
        TryPatch(Diagnostics.LoadedTypeLookup.Find("AudioReplacer.Core"), "AudioPlayPatch", "AudioReplacementPrefix");
        // Matches a non-public instance method on NetworkPlayer whose name contains the loading
        // marker, returns bool and takes no parameters; without a match the native check stays
        // unpatched.
        var loading = System.Linq.Enumerable.FirstOrDefault(typeof(LabFusion.Entities.NetworkPlayer).GetMethods(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic), m => m.Name.Contains("g__IsPlayerLoading", StringComparison.Ordinal) && m.ReturnType == typeof(bool) && m.GetParameters().Length == 0);
        if (loading != null)
            Install(loading, nameof(PlayerLoadingPrefix));
        else
            MelonLoader.MelonLogger.Warning("[RuntimeWorkarounds] Fusion loading probe shape unavailable; native behavior retained");
        TryPatch(typeof(LabFusion.Marrow.Messages.NimbusGunNoClipMessage), "OnHandleMessage", "NimbusPrefix");
    }
    /// <summary>
    /// A null type or an unfound method is skipped silently.
    /// </summary>
    private static void TryPatch(Type? type, string method, string prefix) {
        if (type == null) return;
        var target = AccessTools.Method(type, method);
        if (target != null) Install(target, prefix);
    }
    /// <summary>
    /// The prefix is resolved by name on this class, so a renamed prefix method fails here and is
    /// only logged.
    /// </summary>
    private static void Install(System.Reflection.MethodInfo target, string prefix) {
        try {
            Patches.Patch(target, prefix: new HarmonyMethod(typeof(RuntimeFaultWorkarounds), prefix));
            MelonLoader.MelonLogger.Msg("[RuntimeWorkarounds] Guarded " + target.DeclaringType?.Name + "." + target.Name);
        } catch (Exception ex) { MelonLoader.MelonLogger.Warning("[RuntimeWorkarounds] " + target.Name + ": " + ex.Message); }
    }

    // AudioReplacer's AudioPlayPatch runs on every AudioSource; the mod's own
    // radio voice sources are left to play their clips unchanged.
    private static bool AudioReplacementPrefix([HarmonyArgument(0)] UnityEngine.AudioSource source)
        => !source || !source.gameObject || !source.gameObject.name.StartsWith("GalriBex_RadioVoice_", StringComparison.Ordinal);

    // A player without a valid ID counts as not loading; one whose metadata or
    // loading state is missing counts as still loading. Otherwise native runs.
    private static bool PlayerLoadingPrefix(LabFusion.Entities.NetworkPlayer __instance, ref bool __result) {
        // Returning false from a Harmony prefix skips the native method and uses __result;
        // returning true lets it run.
        var id = __instance?.PlayerID;
        if (id is null || !id.IsValid) { __result = false; return false; }
        var metadata = id.Metadata;
        if (metadata is null || !metadata.IsValid || metadata.Loading is null) { __result = true; return false; }
        return true;
    }

    // Applies a Nimbus no-clip message only when the sender owns the gun and
    // the gun's native parts are still present; otherwise the message is dropped.
    private static bool NimbusPrefix(LabFusion.Network.ReceivedMessage received) {
        // With the mod disabled, the native handler processes the message untouched.
        if (!GalriBexRuntime.ModEnabled) return true;
        var data = received.ReadData<LabFusion.Marrow.Messages.NimbusGunNoClipData>();
        var entity = LabFusion.Entities.NetworkEntityManager.IDManager.RegisteredEntities.GetEntity(data.NimbusGunID);
        // The sender's slot must equal the entity owner's small ID; a missing entity or owner also
        // drops the message.
        if (entity == null || entity.OwnerID == null || received.Sender != (uint)entity.OwnerID.SmallID) return false;
        var gun = entity.GetExtender<LabFusion.Marrow.Extenders.FlyingGunExtender>()?.Component;
        // Unity's implicit bool also rejects destroyed objects, not just nulls.
        if (!gun || !gun.sfx || !gun.triggerGrip) return false;
        try {
            if (data.NoClip) { gun.EnableNoClip(); gun.sfx.Release(); }
            else {
                // Disabling no-clip needs the hand on the trigger grip; with no hand the message
                // is dropped.
                var hand = gun.triggerGrip.GetHand();
                if (!hand) return false;
                gun.DisableNoClip(hand); gun.sfx.Grab();
            }
        } catch (Exception ex) when (ex is NullReferenceException || (ex is Il2CppInterop.Runtime.Il2CppException && ex.Message.Contains("NullReferenceException", StringComparison.Ordinal))) {
            // Native state vanished during the call; report at most every ten seconds.
            if (GalriBexClock.Now >= _nextNimbusReport) {
                // A report at Now = 50 suppresses further reports until Now = 60.
                _nextNimbusReport = GalriBexClock.Now + 10f;
                Diagnostics.DiagnosticsTelemetry.Event("fusion", "nimbus_noclip_rejected", "warning", "Native no-clip state unavailable; action ignored: " + ex.Message);
                MelonLoader.MelonLogger.Warning("[RuntimeWorkarounds] Ignored Nimbus no-clip action with unavailable native state");
            }
        }
        // False on every path, so while the mod is enabled the native handler never runs; this
        // prefix applies the action itself.
        return false;
    }
}
