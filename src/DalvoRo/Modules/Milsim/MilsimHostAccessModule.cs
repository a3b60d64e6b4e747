/*
 * Keeps the set of players given co-host access in a multiplayer session and answers who is host,
 * co-host or plain player. The true host is worked out live from the local identity or the peer
 * list, while co-hosts sit in one static set of platform ids. The set changes in three ways: a
 * local grant or removal by the true host, which is then broadcast; remote permission messages,
 * accepted only when the issuer is a true host; and whole synced sections, which replace the set.
 * Every real change bumps StateVersion, and pruning and clearing keep the set in line with the
 * live lobby and the session mode.
 */
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimHostAccessModule
    {
        /// <summary>
        /// Every path that adds to this set first rejects zero, so a zero id is never stored here.
        /// </summary>
        private static readonly HashSet<ulong> CoHostPlatformIds = new();
        /// <summary>
        /// Reused scratch list for PruneToLiveLobby. The set cannot be changed while it is being
        /// enumerated, so ids to drop are gathered here first, and reusing the list avoids a new
        /// allocation on each call.
        /// </summary>
        private static readonly List<ulong> RemoveBuffer = new();

        /// <summary>
        /// Goes up only when the co-host set really changes, so a caller can compare it with a
        /// cached value to spot changes.
        /// </summary>
        internal static int StateVersion { get; private set; }

        internal static void Init()
        {
            MelonLogger.Msg("[Milsim] Host Access initialized");
        }

        /// <summary>
        /// The nonzero check keeps a local player with no platform identity from counting as host.
        /// </summary>
        internal static bool IsLocalTrueHost =>
            FusionSyncCompat.TryGetLocalIdentity(out var local) &&
            local.PlatformId != 0 &&
            local.IsHost;

        internal static bool IsTrueHost(ulong platformId)
        {
            if (platformId == 0)
                return false;

            // The local identity is checked first, so the local player is found as host without
            // the peer lookup.
            if (FusionSyncCompat.TryGetLocalIdentity(out var local) &&
                local.PlatformId == platformId &&
                local.IsHost)
                return true;

            var peer = FusionSyncModule.GetPeerByPlatformId(platformId);
            return peer != null && peer.IsHost;
        }

        internal static bool IsCoHost(ulong platformId)
        {
            // Membership alone is not enough: a stored id whose GalriBex participation check now
            // fails reports false but stays in the set.
            return platformId != 0 &&
                GalriBexInstallModule.CanParticipate(platformId) &&
                CoHostPlatformIds.Contains(platformId);
        }

        internal static GalriBexPermissionLevel GetPermissionLevel(ulong platformId)
        {
            // Host is checked before co-host, so an id that is both the true host and in the set
            // resolves to Host.
            if (IsTrueHost(platformId))
                return GalriBexPermissionLevel.Host;
            if (IsCoHost(platformId))
                return GalriBexPermissionLevel.CoHost;
            return GalriBexPermissionLevel.Player;
        }

        internal static string PermissionLabel(ulong platformId)
        {
            return GetPermissionLevel(platformId) switch
            {
                GalriBexPermissionLevel.Host => "HOST",
                GalriBexPermissionLevel.CoHost => "CO-HOST",
                _ => "PLAYER",
            };
        }

        /// <summary>
        /// With the mod on but no network running, anyone may edit. Inside a network session,
        /// single-player mode blocks everyone, the host included.
        /// </summary>
        internal static bool CanEditServerSetup(ulong platformId)
        {
            if (!GalriBexRuntime.ModEnabled)
                return false;
            if (!FusionSyncModule.NetworkActive)
                return true;
            if (GalriBexRuntime.IsSingleplayerMode)
                return false;
            return IsTrueHost(platformId) || IsCoHost(platformId);
        }

        internal static bool CanDelegateHostAccess(ulong platformId)
        {
            return GalriBexRuntime.IsMultiplayerMode &&
                FusionSyncModule.NetworkActive &&
                IsTrueHost(platformId);
        }

        internal static IReadOnlyCollection<ulong> CoHosts => CoHostPlatformIds;

        /// <summary>
        /// Sorting makes the output fixed for equal sets. For example, {42, 7} with ';' gives
        /// "7;42". The invariant culture keeps the digits the same on every locale.
        /// </summary>
        internal static string EncodeCoHostSection(char recordSep)
        {
            var inv = CultureInfo.InvariantCulture;
            return string.Join(
                recordSep.ToString(),
                CoHostPlatformIds
                    .Where(id => id != 0)
                    .OrderBy(id => id)
                    .Select(id => id.ToString(inv)));
        }

        /// <summary>
        /// Replaces the whole set with a received section. Parts that do not parse, zeros and ids
        /// that are currently the true host are dropped without notice. A null or empty section
        /// empties the set. For example, "7;x;0;42" yields {7, 42}.
        /// </summary>
        internal static void ApplySyncedCoHostSection(string section, char recordSep)
        {
            var inv = CultureInfo.InvariantCulture;
            var incoming = new HashSet<ulong>();
            if (!string.IsNullOrEmpty(section))
            {
                foreach (var part in section.Split(recordSep))
                {
                    if (ulong.TryParse(part, NumberStyles.Integer, inv, out var platformId) &&
                        platformId != 0 &&
                        !IsTrueHost(platformId))
                    {
                        incoming.Add(platformId);
                    }
                }
            }

            // If the contents already match, nothing happens, so repeating the same sync neither
            // bumps the version nor logs an event.
            if (CoHostPlatformIds.SetEquals(incoming))
                return;

            CoHostPlatformIds.Clear();
            foreach (var platformId in incoming)
                CoHostPlatformIds.Add(platformId);
            StateVersion++;
            DiagnosticsTelemetry.Event(
                "milsim",
                "host_access_synced",
                "info",
                $"{CoHostPlatformIds.Count} co-host(s)");
        }

        internal static bool GrantHostAccess(MilsimRosterEntry target, out string result)
        {
            return SetHostAccess(target, grant: true, out result);
        }

        internal static bool RemoveHostAccess(MilsimRosterEntry target, out string result)
        {
            return SetHostAccess(target, grant: false, out result);
        }

        private static bool SetHostAccess(MilsimRosterEntry target, bool grant, out string result)
        {
            // The guards run in this order: the caller must be the true host in multiplayer, the
            // target must be valid and must not be the host, and only a grant needs verification,
            // so access can always be removed.
            var localPlatformId = MilsimModule.GetLocalPlatformId();
            if (!CanDelegateHostAccess(localPlatformId))
            {
                result = "Only the real Fusion host can change Host Access";
                return false;
            }
            if (target == null || target.PlatformId == 0)
            {
                result = "No player selected";
                return false;
            }
            if (target.PlatformId == localPlatformId || IsTrueHost(target.PlatformId))
            {
                result = "The real host already has Host Access";
                return false;
            }
            if (grant && !GalriBexInstallModule.CanParticipate(target.PlatformId))
            {
                result = "GalriBex verification is pending";
                return false;
            }

            // Add and Remove return false when nothing changed. Granting an existing co-host still
            // returns true with the success message, but nothing is sent.
            var changed = grant
                ? CoHostPlatformIds.Add(target.PlatformId)
                : CoHostPlatformIds.Remove(target.PlatformId);
            result = grant
                ? $"{target.Name} can now help configure the session"
                : $"{target.Name} no longer has Host Access";
            if (!changed)
                return true;

            // The version goes up before the broadcast and the local notification, so anything
            // that reacts sees the new value.
            StateVersion++;
            FusionSyncCompat.SendPermissionChange(
                target.PlatformId,
                grant ? GalriBexPermissionLevel.CoHost : GalriBexPermissionLevel.Player,
                localPlatformId,
                grant ? "grant" : "remove");
            MilsimModule.NotifyPermissionStateChanged();
            DiagnosticsTelemetry.Event(
                "milsim",
                grant ? "host_access_granted" : "host_access_removed",
                "info",
                $"{target.Name} ({target.PlatformId}) by {localPlatformId}");
            return true;
        }

        internal static void ReceivePermissionChange(
            ulong targetPlatformId,
            GalriBexPermissionLevel level,
            ulong issuerPlatformId,
            string reason)
        {
            // Drops messages aimed at the host, any attempt to raise someone to Host, and messages
            // from issuers that this client does not see as the true host.
            if (targetPlatformId == 0 || IsTrueHost(targetPlatformId))
                return;
            if (level == GalriBexPermissionLevel.Host)
                return;
            if (!IsTrueHost(issuerPlatformId))
                return;

            // Any level other than CoHost, such as Player, removes the target.
            var changed = level == GalriBexPermissionLevel.CoHost
                ? CoHostPlatformIds.Add(targetPlatformId)
                : CoHostPlatformIds.Remove(targetPlatformId);
            if (!changed)
                return;

            StateVersion++;
            DiagnosticsTelemetry.Event(
                "milsim",
                "host_access_remote_changed",
                "info",
                $"{targetPlatformId} -> {level} | issuer {issuerPlatformId} | {reason ?? string.Empty}");
        }

        internal static void PruneToLiveLobby(IReadOnlyCollection<ulong> livePlatformIds)
        {
            // A null live list skips pruning rather than clearing every co-host.
            if (CoHostPlatformIds.Count == 0 || livePlatformIds == null)
                return;

            RemoveBuffer.Clear();
            foreach (var platformId in CoHostPlatformIds)
            {
                if (!livePlatformIds.Contains(platformId))
                    RemoveBuffer.Add(platformId);
            }
            if (RemoveBuffer.Count == 0)
                return;

            // Ids are removed only after the loop over the set has ended, using the buffer
            // gathered above.
            foreach (var platformId in RemoveBuffer)
                CoHostPlatformIds.Remove(platformId);
            RemoveBuffer.Clear();
            StateVersion++;
            MilsimModule.NotifyPermissionStateChanged();
            DiagnosticsTelemetry.Event(
                "milsim",
                "host_access_pruned",
                "info",
                "Removed co-host access for departed player(s)");
        }

        internal static void RevokePlayerAdmission(ulong platformId)
        {
            // This is a no-op when the id is not a co-host, and it logs no telemetry event.
            if (!CoHostPlatformIds.Remove(platformId))
                return;

            StateVersion++;
            MilsimModule.NotifyPermissionStateChanged();
        }

        internal static void ClearSession(string reason)
        {
            // An empty set returns at once, so no version bump and no event.
            if (CoHostPlatformIds.Count == 0)
                return;

            CoHostPlatformIds.Clear();
            StateVersion++;
            DiagnosticsTelemetry.Event("milsim", "host_access_cleared", "info", reason ?? "session cleared");
        }

        internal static void OnRuntimeSettingsChanged()
        {
            // Switching to single-player drops all delegated access. Other modes leave the set
            // alone.
            if (GalriBexRuntime.IsSingleplayerMode)
                ClearSession("singleplayer_mode");
        }
    }
}
