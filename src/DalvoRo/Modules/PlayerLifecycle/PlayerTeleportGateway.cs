/*
 * Every player move goes through here. Local moves must have a plausible destination and be
 * allowed by the lifecycle module before the rig is teleported. Remote moves are allowed only for
 * spawn-zone enforcement and are sent through the Fusion compatibility layer. Refusals are written
 * to telemetry and counted, and every path returns a readable result string.
 */
using System;
using Il2CppSLZ.Marrow;
using LabFusion.Extensions;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;

namespace DalvoRo.Modules.PlayerLifecycle
{
    internal static class PlayerTeleportGateway
    {
        /// <summary>
        /// Each coordinate must stay within ±4000 units.
        /// </summary>
        private const float MaximumCoordinateMagnitude = 4000f;

        internal static bool TryMoveLocal(Vector3 destination, PlayerTeleportReason reason, int lifecycleSequence, out string result)
        {
            // The destination check runs before the lifecycle check, so bad coordinates are
            // refused without consulting lifecycle state.
            if (!IsPlausible(destination))
            {
                result = $"Refused an implausible player destination {destination}";
                Reject(reason, result);
                return false;
            }
            // The lifecycle module supplies the refusal text through result.
            if (!PlayerLifecycleModule.CanMoveLocal(reason, lifecycleSequence, out result))
            {
                Reject(reason, result);
                return false;
            }
            try
            {
                var rig = BoneLib.Player.RigManager;
                // A missing rig returns false without a rejection event or counter.
                if (rig == null || rig.physicsRig == null || rig.physicsRig.marrowEntity == null)
                {
                    result = "Player rig not found";
                    return false;
                }
                rig.TeleportToPosition(destination, true);
                result = $"Player moved to {destination.x:0.00}, {destination.y:0.00}, {destination.z:0.00}";
                DiagnosticsTelemetry.Event("lifecycle", "player_move_completed", "info", $"{reason} | sequence {lifecycleSequence} | {destination}");
                PerformanceDiagnostics.Increment("lifecycle.player_move_completed");
                return true;
            }
            catch (Exception e)
            {
                result = "Player move failed: " + e.Message;
                DiagnosticsTelemetry.Event("lifecycle", "player_move_failed", "error", $"{reason} | sequence {lifecycleSequence} | {e.Message}");
                return false;
            }
        }

        internal static bool TryMoveRemote(byte smallId, Vector3 destination, PlayerTeleportReason reason, out string result)
        {
            // Spawn-zone enforcement is the only reason accepted for remote moves.
            if (reason != PlayerTeleportReason.SpawnZoneEnforcement)
            {
                result = "Remote player move rejected outside host spawn-zone enforcement";
                Reject(reason, result);
                return false;
            }
            // A small id of 0 is refused together with implausible destinations.
            if (smallId == 0 || !IsPlausible(destination))
            {
                result = $"Remote player move rejected for player {smallId} at {destination}";
                Reject(reason, result);
                return false;
            }
            // A refused teleport is logged as a failure, not as a rejection, and is not counted.
            if (!FusionSyncCompat.TryTeleportRemotePlayer(smallId, destination))
            {
                result = "LabFusion rejected the reliable host teleport";
                DiagnosticsTelemetry.Event("lifecycle", "remote_player_move_failed", "warning", $"player {smallId} | {destination}");
                return false;
            }
            result = $"Reliable host move sent to player {smallId}";
            DiagnosticsTelemetry.Event("lifecycle", "remote_player_move_sent", "info", $"player {smallId} | {destination}");
            return true;
        }

        internal static bool IsPlausible(Vector3 position) =>
            IsCoordinatePlausible(position.x) && IsCoordinatePlausible(position.y) && IsCoordinatePlausible(position.z);

        /// <summary>
        /// NaN and infinities fail; e.g. 4000 passes while 4000.1 fails.
        /// </summary>
        private static bool IsCoordinatePlausible(float value) =>
            !float.IsNaN(value) && !float.IsInfinity(value) && Math.Abs(value) <= MaximumCoordinateMagnitude;

        /// <summary>
        /// Shared by both move paths, so every refusal gets the same telemetry event and counter.
        /// </summary>
        private static void Reject(PlayerTeleportReason reason, string detail)
        {
            DiagnosticsTelemetry.Event("lifecycle", "player_move_rejected", "warning", $"{reason} | {detail}");
            PerformanceDiagnostics.Increment("lifecycle.player_move_rejected");
        }
    }
}
