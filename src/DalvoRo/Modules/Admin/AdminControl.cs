/*
 * Polls a JSON command file in the diagnostics directory and applies its medical settings plus one
 * optional action, but only when the local client counts as admin. Update drives two independent
 * half-second timers: one refreshes the platform identity and admin flag, the other checks the
 * file. A command runs only when the file's write time changes and its CommandId differs from the
 * last one seen. Init must run first to set the path. It also records any existing file's
 * timestamp and ID, so a command left from an earlier session is not replayed.
 */
using System;
using System.IO;
using System.Text.Json;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;

namespace DalvoRo.Modules.Admin
{
    /// <summary>
    /// Runtime application of settings written by the Windows administration
    /// console. Fusion clients ignore commands unless their identity is allow-listed.
    /// </summary>
    internal static class AdminControlModule
    {
        /// <summary>
        /// This platform ID is admin whatever the account role.
        /// </summary>
        private const ulong PrimaryAdminPlatformId = 76561198827148087;

        private static string _commandPath;
        /// <summary>
        /// ID of the last command applied, or of the file found at startup, so the same command
        /// never runs twice.
        /// </summary>
        private static string _lastCommandId = "";
        /// <summary>
        /// An unchanged write time skips reading the file at all.
        /// </summary>
        private static DateTime _lastCommandWrite;
        internal static bool IsAdmin { get; private set; }
        internal static ulong LocalPlatformId { get; private set; }
        internal static string Status { get; private set; } = "Waiting for platform identity";

        private const float IdentityRefreshIntervalSeconds = 0.5f;
        private static float _nextIdentityRefreshTime;
        private static float _nextPollTime;

        internal static void Init()
        {
            _commandPath = Path.Combine(DiagnosticsTelemetry.DirectoryPath, "admin-command.json");
            if (!File.Exists(_commandPath)) return;
            _lastCommandWrite = File.GetLastWriteTimeUtc(_commandPath);
            // A missing or unreadable ID at startup leaves this empty. The timestamp is still
            // kept, so that file is only read once it is written again.
            try { _lastCommandId = JsonSerializer.Deserialize<AdminCommand>(File.ReadAllText(_commandPath))?.CommandId ?? ""; }
            catch { }
        }

        internal static void Update()
        {
            // Both timers use unscaled time, so slowing or pausing the game clock does not stall
            // identity refresh or polling.
            if (GalriBexClock.Unscaled >= _nextIdentityRefreshTime)
            {
                _nextIdentityRefreshTime = GalriBexClock.Unscaled + IdentityRefreshIntervalSeconds;
                RefreshIdentity();
            }
            if (GalriBexClock.Unscaled < _nextPollTime) return;
            _nextPollTime = GalriBexClock.Unscaled + 0.5f;
            ProcessCommand();
        }

        private static void RefreshIdentity()
        {
            // The success result is ignored; a platformId of 0 is treated as unknown identity.
            FusionSyncModule.TryGetLocalPlatformId(out var platformId);
            LocalPlatformId = platformId;
            IsAdmin = AccountPermissionSubjects.IsAdministrativeRole(
                          AccessControlModule.LocalAccountRole)
                      || platformId == PrimaryAdminPlatformId;
            Status = IsAdmin
                ? "Admin authenticated"
                : platformId != 0
                    ? $"Player client ({platformId})"
                    : "Waiting for account or LabFusion identity";
        }

        private static void ProcessCommand()
        {
            if (string.IsNullOrEmpty(_commandPath) || !File.Exists(_commandPath)) return;
            var writeTime = File.GetLastWriteTimeUtc(_commandPath);
            // The timestamp is recorded before parsing, so a malformed write is not retried until
            // the file changes again.
            if (writeTime == _lastCommandWrite) return;
            _lastCommandWrite = writeTime;
            try
            {
                var command = JsonSerializer.Deserialize<AdminCommand>(File.ReadAllText(_commandPath));
                if (command == null || string.IsNullOrWhiteSpace(command.CommandId) || command.CommandId == _lastCommandId) return;
                _lastCommandId = command.CommandId;
                // Refreshing here means the admin check does not rest on a flag up to half a
                // second old.
                RefreshIdentity();
                if (!IsAdmin)
                {
                    Status = LocalPlatformId == 0 ? "Admin command rejected: identity unavailable" : "Admin command rejected: client not allowlisted";
                    DiagnosticsTelemetry.Event("admin", "command_rejected", "warning", Status);
                    return;
                }
                // Settings are applied before the action, so an action in the same command runs
                // under the new settings.
                MedicalModule.ApplyAdminSettings(command);
                ExecuteAction(command.Action, command.Region, command);
                Status = $"Admin command applied at {DateTime.Now:HH:mm:ss}";
                DiagnosticsTelemetry.Event("admin", "command_applied", "info", command.Action ?? "settings");
            }
            catch (Exception ex) { Status = "Admin command failed: " + ex.Message; MelonLogger.Warning("[Admin] " + Status); DiagnosticsTelemetry.Event("admin", "command_failed", "warning", ex.Message); }
        }

        private static void ExecuteAction(string action, string regionName, AdminCommand command)
        {
            // An empty action or "settings" changes settings only. Unknown action names fall
            // through with no effect.
            if (string.IsNullOrWhiteSpace(action) || action == "settings") return;
            if (action == "reset") MedicalModule.ResetLocalProfile("Diagnostics admin reset");
            else if (action == "bandage") MedicalModule.ApplyTreatment(MedicalTreatmentType.Bandage, null, out _);
            else if (action == "medkit") MedicalModule.ApplyTreatment(MedicalTreatmentType.Medkit, null, out _);
            else if (action == "revive") MedicalModule.ApplyTreatmentFromRemote("Admin", LocalPlatformId, 0, MedicalTreatmentType.Revive, null, out _);
            else if (action == "simulate" && Enum.TryParse(regionName?.Replace(" ", ""), true, out MedicalBodyRegion region)) MedicalModule.ApplyTrainingShot(region);
        }
    }

    /// <summary>
    /// Filled by JsonSerializer with default options, which match property names case-sensitively,
    /// so JSON keys must use these exact names.
    /// </summary>
    internal sealed class AdminCommand
    {
        public string CommandId { get; set; }
        public string Action { get; set; }
        public string Region { get; set; }
        public bool? MedicalEnabled { get; set; }
        public bool? RealDamageIntake { get; set; }
        public bool? LogRealDamage { get; set; }
        public bool? EnforceDeath { get; set; }
        public bool? EnforceIncapacitation { get; set; }
        public bool? IncapacitationMuffle { get; set; }
        public bool? EnforceMovementPenalties { get; set; }
        public bool? HeadshotsInstantKill { get; set; }
        public bool? AllowTreatAnyone { get; set; }
        public float? IncapacitatedSeconds { get; set; }
        public float? DeadSeconds { get; set; }
        public float? TreatmentRangeMeters { get; set; }
        public float? TreatmentMoveCancelMeters { get; set; }
        public float? BleedoutScale { get; set; }
    }
}
