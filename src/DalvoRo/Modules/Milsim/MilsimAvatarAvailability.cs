using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Reports and tests the team's avatar policy against what is actually installed. The
    /// policy allows names that may be absent locally.
    /// The local "installed?" answer is a lookup in the asset warehouse's crate table, so it is
    /// cheap enough to call often. Reports, peer state and warnings go through bounded lookups.
    /// </summary>
    internal static class MilsimAvatarAvailability
    {
        /// <summary>The report rides a MetaSync string value, so an unbounded one could outgrow
        /// the codec; bounding it also bounds the per-peer summary.</summary>
        internal const int MaxReportChars = 2048;
        internal const int MaxReportedBarcodes = 64;

        /// <summary>Recomputed at most this often. Each recompute costs one lookup per policy
        /// name; the cadence keeps the idle cost negligible.</summary>
        private const float ReportRefreshSeconds = 2f;
        private const float HostWarningIntervalSeconds = 60f;

        private static float _nextReportAt;
        private static string _cachedReport = "";

        private static readonly Dictionary<string, float> HostWarnedAt = new Dictionary<string, float>(StringComparer.Ordinal);

        /// <summary>
        /// Replaceable probe; IsInstalledLocally treats any exception it throws as "not installed".
        /// </summary>
        internal static Func<string, bool> InstalledProbe = ProbeWarehouse;

        internal static void OnSceneReady()
        {
            // Clearing the next refresh time forces the first call after a scene load to recompute
            // instead of serving the previous scene's report.
            _cachedReport = "";
            _nextReportAt = 0f;
        }

        internal static void OnSessionReset() => HostWarnedAt.Clear();

        /// <summary>
        /// Every avatar the team's policy names: every host-allowed name, plus every team preset's
        /// own avatar whether or not the host listed it. Deduplicated case-insensitively.
        /// </summary>
        internal static List<string> PolicyAvatars()
        {
            List<string> candidates = new List<string>();
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            foreach (MilsimTeam team in MilsimFactions.ActiveTeams)
            {
                foreach (string avatar in MilsimLoadouts.GetTeamAvatarWhitelist(team))
                {
                    // The first spelling seen wins. Whitelist names precede preset avatars, in
                    // team order.
                    if (seen.Add(avatar))
                        candidates.Add(avatar);
                }
                foreach (string preset in MilsimLoadouts.GetPresetNames(team))
                {
                    string presetAvatar = MilsimLoadouts.GetPresetAvatar(preset, team);
                    // Whitespace preset avatars are skipped here; whitelist entries are taken as
                    // given.
                    if (!string.IsNullOrWhiteSpace(presetAvatar) && seen.Add(presetAvatar))
                        candidates.Add(presetAvatar);
                }
            }

            return candidates;
        }

        /// <summary>
        /// Is this avatar importable locally? Asks the installed probe; any failure counts as
        /// not installed.
        /// </summary>
        internal static bool IsInstalledLocally(string barcode)
        {
            if (string.IsNullOrWhiteSpace(barcode))
                return false;
            try { return InstalledProbe(barcode.Trim()); }
            catch { return false; }
        }

        /// <summary>
        /// Checks the asset warehouse's crate table for the barcode.
        /// </summary>
        private static bool ProbeWarehouse(string barcode) =>
            Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance != null
            && Il2CppSLZ.Marrow.Warehouse.AssetWarehouse.Instance.HasCrate(new Il2CppSLZ.Marrow.Warehouse.Barcode(barcode));

        /// <summary>
        /// Policy avatars this client cannot field, composed at most periodically and cached.
        /// Empty while no session is policing.
        /// </summary>
        internal static string LocalMissingReport()
        {
            if (!GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive)
                return "";
            if (GalriBexClock.Now < _nextReportAt)
                return _cachedReport;

            // The next refresh time is set before the work, so a throwing build waits out the
            // interval instead of retrying on every call.
            _nextReportAt = GalriBexClock.Now + ReportRefreshSeconds;
            try
            {
                // The Where is lazy, so the probes run inside BuildReport and stop once the report
                // is full.
                _cachedReport = BuildReport(PolicyAvatars().Where(name => !IsInstalledLocally(name)));
            }
            catch (Exception ex)
            {
                // A failed probe reports "nothing missing" rather than crying wolf.
                _cachedReport = "";
                PerformanceDiagnostics.Trace("avatar", "missing_report_failed", ex.Message);
            }
            return _cachedReport;
        }

        internal static string BuildReport(IEnumerable<string> missing)
        {
            StringBuilder sb = new StringBuilder();
            int count = 0;
            // Sorting makes the same missing set always produce the same string, whatever order
            // the policy lists it in.
            foreach (string name in missing.OrderBy(n => n, StringComparer.OrdinalIgnoreCase))
            {
                string trimmed = (name ?? "").Trim();
                // '|' is the report separator, so a name containing it would split into extra
                // entries when parsed. Such names are dropped rather than escaped.
                if (trimmed.Length == 0 || trimmed.IndexOf('|') >= 0)
                    continue;
                // The separator counts toward the budget only when something precedes it. With
                // "a|bb" (4 chars) already built, adding "ccc" costs 4, for 8 in all.
                int cost = trimmed.Length + (sb.Length > 0 ? 1 : 0);
                // Break, not continue: names come in sorted order, so the report keeps a
                // deterministic prefix and any later, shorter name is also left out.
                if (count >= MaxReportedBarcodes || sb.Length + cost > MaxReportChars)
                    break;
                if (sb.Length > 0)
                    sb.Append('|');
                sb.Append(trimmed);
                count++;
            }
            return sb.ToString();
        }

        internal static string[] ParseReport(string report)
        {
            if (string.IsNullOrEmpty(report))
                return Array.Empty<string>();
            // Truncating first bounds the split work for an oversized peer string. The last entry
            // may be cut short.
            if (report.Length > MaxReportChars)
                report = report.Substring(0, MaxReportChars);
            // A peer that bypassed BuildReport's separator check must not smuggle in fake
            // barcodes here either; the same syntax check applies on the receiving side.
            return report.Split('|', StringSplitOptions.RemoveEmptyEntries)
                .Select(s => s.Trim())
                .Where(MilsimAvatarWhitelist.IsUsableAvatarBarcode)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .Take(MaxReportedBarcodes)
                .ToArray();
        }

        /// <summary>
        /// Connected peers that have reported a profile recently and participate in policy.
        /// Peers that never reported are excluded (they may be on a build without the
        /// report); a peer that reported nothing missing simply has nothing in the list.
        /// </summary>
        private static IEnumerable<FusionSyncPeer> ReportingPeers() =>
            FusionSyncModule.Peers.Where(p => p != null && !p.IsLocal
                && GalriBexClock.Now - p.LastSeenTime <= FusionSyncModule.PeerTimeout
                && GalriBexInstallModule.CanParticipate(p.PlatformId));

        internal static bool MissingForAnyPeer(string barcode, out string who)
        {
            // On false, who stays empty.
            who = "";
            foreach (FusionSyncPeer peer in ReportingPeers())
            {
                if (peer.MissingAvatars.Any(n => string.Equals(n, barcode, StringComparison.OrdinalIgnoreCase)))
                {
                    who = peer.DisplayName;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// The policy-allowed avatars actually worth offering: locally installed AND not reported
        /// missing by any reporting peer. When that leaves nothing, the installed-only list is
        /// offered rather than an empty menu.
        /// </summary>
        /// <param name="everyoneHasIt">True when the filter applied; false when it fell back to
        /// installed-only.</param>
        internal static IReadOnlyList<string> Choosable(IReadOnlyList<string> allowed, out bool everyoneHasIt)
        {
            List<string> installed = allowed.Where(IsInstalledLocally).ToList();
            List<string> filtered = installed.Where(n => !MissingForAnyPeer(n, out _)).ToList();
            // An empty installed list also yields false, and an empty list is returned.
            everyoneHasIt = filtered.Count > 0;
            return everyoneHasIt ? filtered : installed;
        }

        /// <summary>
        /// Host-side warning when a connected reporting peer is missing avatars the host's own
        /// policy allows. Reads the FusionSync peer summary, so it flows through the party's
        /// existing heartbeat cadence. Deduped per (peer, report, 60 seconds).
        /// </summary>
        internal static void UpdateHostWarnings()
        {
            if (!MilsimModule.CanManage || !MilsimModule.SessionActive)
                return;

            HashSet<string> policy = new HashSet<string>(PolicyAvatars(), StringComparer.OrdinalIgnoreCase);
            // With no policy names there is nothing a peer can be missing.
            if (policy.Count == 0)
                return;

            foreach (FusionSyncPeer peer in ReportingPeers())
            {
                // Missing names outside the host's own policy are ignored.
                string[] relevant = peer.MissingAvatars.Where(policy.Contains).ToArray();
                if (relevant.Length == 0)
                    continue;

                // The key holds the relevant names in the peer's report order. A changed report
                // warns at once, and keys are only cleared by OnSessionReset.
                string dedupeKey = $"{peer.PlatformId}:{string.Join("|", relevant)}";
                if (HostWarnedAt.TryGetValue(dedupeKey, out float at) && GalriBexClock.Now - at < HostWarningIntervalSeconds)
                    continue;
                HostWarnedAt[dedupeKey] = GalriBexClock.Now;

                string listed = string.Join(", ", relevant.Take(3).Select(MilsimAvatarWhitelist.ShortBarcode))
                    + (relevant.Length > 3 ? $" +{relevant.Length - 3}" : "");
                string message = $"{peer.DisplayName} is missing team avatar(s): {listed}";
                MilsimModule.PushRequestNotice(MilsimModule.GetLocalPlatformId(), message, MilsimNoticeKind.Warning);
                DiagnosticsTelemetry.Event("milsim", "avatar_pack_missing", "warning",
                    $"{peer.DisplayName} ({peer.PlatformId}) | {string.Join(", ", relevant)}");
            }
        }
    }
}
