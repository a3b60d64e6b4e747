/*
 * Clears handheld flags on every call, then asks LabFusion to despawn spawned items across the
 * lobby. When that does not happen, the user message is chosen from the current state: no network
 * first, then missing host rights, otherwise cleanup is unavailable.
 */
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimCleanup
    {
        internal enum CleanupScope { None, Lobby }

        internal static CleanupScope Run(out string detail)
        {
            // This runs before the lobby check, so it happens even when Run returns None.
            MilsimHandheldFlags.Cleanup();

            if (FusionSyncCompat.TryCleanupSpawnedItems())
            {
                detail = "LabFusion cleanup despawned spawned items for the whole lobby";
                DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim", "cleanup_lobby", "info", detail);
                return CleanupScope.Lobby;
            }

            // The reason is derived from module state, not from anything TryCleanupSpawnedItems
            // returned.
            if (!FusionSyncModule.NetworkActive)
                detail = "Map cleanup needs a LabFusion lobby — nothing was cleared";
            else if (!MilsimModule.CanManage)
                detail = "Only the lobby host can clear the map";
            else
                detail = "LabFusion cleanup is unavailable in this lobby";
            return CleanupScope.None;
        }
    }
}
