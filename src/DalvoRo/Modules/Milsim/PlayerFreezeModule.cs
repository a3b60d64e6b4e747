/*
 * Shuts down the local player's physical hands while the mod is enabled and the milsim module asks
 * for a freeze, and restores them otherwise. Update computes the wanted state on every call, but
 * ApplyHandShutdown only acts when that state, or the rig or hand instance ids, differ from the
 * last ones applied. For each hand it keeps the shutdown value found before first shutting it
 * down, and on unfreeze it writes that value back only to the hand object it shut down.
 */
using System;
using MelonLoader;
using BoneLib;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.Milsim;

internal static class PlayerFreezeModule {
    private static bool _handsShutdown;
    private static int _rigInstanceId;
    private static int _leftPhysHandInstanceId;
    private static int _rightPhysHandInstanceId;
    private static bool _leftBaseline;
    private static bool _rightBaseline;
    private static PhysHand _leftOwnedHand;
    private static PhysHand _rightOwnedHand;

    internal static void Init() {
    }

    internal static void OnSceneReady() {
        // Clears the cached ids and owned hands without restoring them, so the next call reapplies
        // to the new scene's rig and captures fresh baselines.
        _handsShutdown=false; _rigInstanceId=0;
        _leftPhysHandInstanceId=0; _rightPhysHandInstanceId=0;
        _leftOwnedHand=null; _rightOwnedHand=null;
    }

    internal static void OnRuntimeSettingsChanged() {
        // Disabling the mod restores the hands at once instead of waiting for Update.
        if(!GalriBexRuntime.ModEnabled) ApplyHandShutdown(false);
    }

    /// <summary>Apply the freeze posture: hand shutdown removes grip and
    /// interaction from the local player while frozen.</summary>
    internal static void Update() {
        ApplyHandShutdown(GalriBexRuntime.ModEnabled &&MilsimModule.ShouldFreezeLocalPlayer);
    }

    private static void ApplyHandShutdown(bool frozen) {
        try {
            RigManager rig=Player.RigManager;
            var physics=rig==null?null:rig.physicsRig;
            if(physics==null) return;
            PhysHand left=physics.leftHand==null?null:physics.leftHand.physHand;
            PhysHand right=physics.rightHand==null?null:physics.rightHand.physHand;
            int rigId=rig.GetInstanceID();
            int leftId=left==null?0:left.GetInstanceID();
            int rightId=right==null?0:right.GetInstanceID();
            // A new rig or hand id forces a reapply even when the frozen state is unchanged.
            if(frozen==_handsShutdown && rigId==_rigInstanceId &&
               leftId==_leftPhysHandInstanceId && rightId==_rightPhysHandInstanceId) return;

            // The baseline is captured once per hand instance, and restored
            // only on the hand this module shut down.
            if(frozen) {
                CaptureAndShutdown(left,ref _leftBaseline,ref _leftOwnedHand);
                CaptureAndShutdown(right,ref _rightBaseline,ref _rightOwnedHand);
            } else {
                RestoreOwnedHand(ref _leftOwnedHand,_leftBaseline);
                RestoreOwnedHand(ref _rightOwnedHand,_rightBaseline);
            }
            // The cache is written only after success; an exception leaves the old values, so the
            // next call tries again.
            _handsShutdown=frozen; _rigInstanceId=rigId;
            _leftPhysHandInstanceId=leftId; _rightPhysHandInstanceId=rightId;
            MelonLogger.Msg($"[PlayerFreeze] Local hands {(frozen?"shut down":"restored")}");
        }
        catch(Exception ex) {
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.
                Increment("freeze.hand_apply_failures");
            // The next update reacquires the hands from the player rig.
            DalvoRo.Modules.Diagnostics.PerformanceDiagnostics.Trace(
                "freeze","hand_apply_failed",ex.Message);
        }
    }

    private static void CaptureAndShutdown(PhysHand physHand,ref bool baseline,ref PhysHand owned) {
        if(physHand==null) return;
        // The baseline is captured only for a hand not already owned, so repeated freezes of the
        // same hand keep the first value rather than the true this module wrote.
        if(!ReferenceEquals(owned,physHand)) { baseline=physHand.shutdown; owned=physHand; }
        physHand.shutdown=true;
    }

    private static void RestoreOwnedHand(ref PhysHand physHand,bool baseline) {
        if(physHand==null) return;
        // Restore only if the hand is still shut down. If something else
        // changed it to false, preserve that decision.
        if(physHand.shutdown) physHand.shutdown=baseline;
        // Ownership is cleared after restoring, so the next freeze captures a new baseline.
        physHand=null;
    }
}
