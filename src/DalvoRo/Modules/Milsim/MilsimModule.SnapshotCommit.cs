/*
 * Copies the module's match state and rule values into a detached snapshot and later writes that
 * copy back in one step. DetachedSnapshot's field initializers read MilsimModule and MilsimRules
 * when it is constructed, while its collections start empty. Commit runs the queued _before
 * actions, overwrites the module's scalars, refills each module collection in place, restores the
 * rules, and then runs the queued _effects. It then compares the local player's previous team and
 * loadout to decide whether to invalidate affiliation, and logs affiliations and synchronized
 * ticket changes. Two small data types hold spawn-zone and capture-presence fields.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimModule
    {
        private sealed partial class DetachedSnapshot
        {
            /// <summary>
            /// Commit runs these before it writes any module state, and runs _effects only after
            /// all state and rules are in place.
            /// </summary>
            private readonly List<Action> _before = new();
            private readonly List<Action> _effects = new();
            /// <summary>
            /// These start empty. Commit clears each module counterpart, so anything not added to
            /// the snapshot before Commit leaves that module collection empty.
            /// </summary>
            private Dictionary<ulong, MilsimRosterEntry> _teams = new();
            private List<MilsimPoint> _points = new();
            private List<MilsimRespawnPoint> _respawns = new();
            private List<MilsimVehicleRequest> _vehicleRequests = new();
            private List<MilsimMapMarker> _mapMarkers = new();
            private List<MilsimTeamJoinRequest> _teamJoinRequests = new();
            private HashSet<MilsimTeam> _lockedTeams = new();
            private HashSet<ulong> _hostLateJoiners = new();
            private Dictionary<string, int> _liveVehicleCountBuffer = new();
            private List<MilsimRequestNotice> _requestNotices = new();
            private List<InitialVehiclePlan> _initialVehicles = new();
            /// <summary>
            /// These initializers read the module's live values at construction. A snapshot
            /// committed without changes therefore restores the state as it stood when the snapshot
            /// was made.
            /// </summary>
            private bool SessionActive = MilsimModule.SessionActive;
            private bool GameOverActive = MilsimModule.GameOverActive;
            private MilsimTeam GameOverWinner = MilsimModule.GameOverWinner;
            private MilsimTeam GameOverLoser = MilsimModule.GameOverLoser;
            private string InitialVehicleStatus = MilsimModule.InitialVehicleStatus;
            private string SessionMatchId = MilsimModule.SessionMatchId;
            private int _corpseClearToken = MilsimModule._corpseClearToken;
            private bool _sessionMedicalRulesApplied = MilsimModule._sessionMedicalRulesApplied;
            /// <summary>
            /// Cloning gives the snapshot its own array, so changes to it leave the module's tokens
            /// alone until Commit copies them back.
            /// </summary>
            private int[] _teamTokens = (int[])MilsimModule._teamTokens.Clone();
            /// <summary>
            /// Captures every rule value at construction, in the same way as the scalar fields
            /// above.
            /// </summary>
            private readonly RuleSnapshot Rules = new();

            internal void Commit()
            {
                // The old team, loadout and tokens are read before the _before actions run, so the
                // later comparisons measure the change made by the entire commit.
                MilsimTeam oldTeam = MilsimModule.GetTeam(MilsimModule.GetLocalId());
                string oldLoadout = MilsimModule.GetLoadout(MilsimModule.GetLocalId());
                var oldTokens = (int[])MilsimModule._teamTokens.Clone();
                // Must be evaluated before SessionMatchId is overwritten below. It is false
                // whenever the module had no active session, even if the ids match.
                bool sameMatch = MilsimModule.SessionActive && MilsimModule.SessionMatchId == SessionMatchId;
                foreach (var action in _before)
                    action();

                MilsimModule.SessionActive = SessionActive;
                MilsimModule.GameOverActive = GameOverActive;
                MilsimModule.GameOverWinner = GameOverWinner;
                MilsimModule.GameOverLoser = GameOverLoser;
                MilsimModule.InitialVehicleStatus = InitialVehicleStatus;
                MilsimModule.SessionMatchId = SessionMatchId;
                MilsimModule._corpseClearToken = _corpseClearToken;
                MilsimModule._sessionMedicalRulesApplied = _sessionMedicalRulesApplied;
                // Copies into the existing module array. The snapshot array began as a clone of
                // it, so the lengths agree.
                Array.Copy(_teamTokens, MilsimModule._teamTokens, _teamTokens.Length);
                // The module collections are refilled in place rather than replaced. Add cannot
                // hit a duplicate key, because the source is itself a dictionary and the target
                // was just cleared.
                MilsimModule._teams.Clear();
                foreach (var entry in _teams) MilsimModule._teams.Add(entry.Key, entry.Value);
                MilsimModule._points.Clear();
                foreach (var item in _points) MilsimModule._points.Add(item);
                MilsimModule._respawns.Clear();
                foreach (var item in _respawns) MilsimModule._respawns.Add(item);
                MilsimModule._vehicleRequests.Clear();
                foreach (var item in _vehicleRequests) MilsimModule._vehicleRequests.Add(item);
                MilsimModule._mapMarkers.Clear();
                foreach (var item in _mapMarkers) MilsimModule._mapMarkers.Add(item);
                MilsimModule._teamJoinRequests.Clear();
                foreach (var item in _teamJoinRequests) MilsimModule._teamJoinRequests.Add(item);
                MilsimModule._lockedTeams.Clear();
                foreach (var item in _lockedTeams) MilsimModule._lockedTeams.Add(item);
                MilsimModule._hostLateJoiners.Clear();
                foreach (var item in _hostLateJoiners) MilsimModule._hostLateJoiners.Add(item);
                MilsimModule._liveVehicleCountBuffer.Clear();
                foreach (var item in _liveVehicleCountBuffer)
                    MilsimModule._liveVehicleCountBuffer.Add(item.Key, item.Value);
                MilsimModule._requestNotices.Clear();
                foreach (var item in _requestNotices) MilsimModule._requestNotices.Add(item);
                MilsimModule._initialVehicles.Clear();
                foreach (var item in _initialVehicles) MilsimModule._initialVehicles.Add(item);

                // Writes every captured rule back. Locomotion goes through
                // MovementController.ApplyHostSettings rather than being assigned directly.
                MilsimRules.CaptureTicketReward = Rules.CaptureTicketReward;
                MilsimRules.CaptureTicketsPerMinute = Rules.CaptureTicketsPerMinute;
                MovementController.ApplyHostSettings(Rules.Locomotion);
                MilsimRules.CaptureHoldSeconds = Rules.CaptureHoldSeconds;
                MilsimRules.CaptureRadius = Rules.CaptureRadius;
                MilsimRules.CodeModGateEnabled = Rules.CodeModGateEnabled;
                MilsimRules.DeadBodiesEnabled = Rules.DeadBodiesEnabled;
                MilsimRules.DeadBodyLifetime = Rules.DeadBodyLifetime;
                MilsimRules.FriendlyFireEnabled = Rules.FriendlyFireEnabled;
                MilsimRules.PlayersFrozen = Rules.PlayersFrozen;
                MilsimRules.PregameDamageImmunity = Rules.PregameDamageImmunity;
                MilsimRules.RequireGalriBexInstalled = Rules.RequireGalriBexInstalled;
                MilsimRules.RespawnDelaySeconds = Rules.RespawnDelaySeconds;
                MilsimRules.RespawnTokensEnabled = Rules.RespawnTokensEnabled;
                MilsimRules.RespawnTokensPerTeam = Rules.RespawnTokensPerTeam;
                MilsimRules.RespawnWaveSeconds = Rules.RespawnWaveSeconds;
                MilsimRules.SpawnEnemyRadius = Rules.SpawnEnemyRadius;
                MilsimRules.SpawnExclusionRadius = Rules.SpawnExclusionRadius;
                MilsimRules.SpawnProtectionSeconds = Rules.SpawnProtectionSeconds;
                MilsimRules.SpawnTrespassGraceSeconds = Rules.SpawnTrespassGraceSeconds;
                MilsimRules.SquadRadioEnabled = Rules.SquadRadioEnabled;
                MilsimRules.StaticWeaponVisualsEnabled = Rules.StaticWeaponVisualsEnabled;
                MilsimRules.TeamBalancingEnabled = Rules.TeamBalancingEnabled;
                MilsimRules.MaxTeamDifference = Rules.MaxTeamDifference;
                MilsimRules.AbandonedWeaponMinutes = Rules.AbandonedWeaponMinutes;
                // Effects run last, so they see the committed state and rules.
                foreach (var effect in _effects) effect();
                // A team change always invalidates the local affiliation. A loadout change does so
                // only while the player is staged or a late join is pending.
                if (oldTeam != MilsimModule.GetTeam(MilsimModule.GetLocalId()))
                    MilsimModule.InvalidateLocalAffiliation();
                else if (MilsimModule.IsLocalStaged || MilsimModule.LateJoinPending)
                {
                    // The comparison is ordinal and case-sensitive, so two null loadouts count as
                    // unchanged.
                    if (!string.Equals(oldLoadout, MilsimModule.GetLoadout(MilsimModule.GetLocalId()),
                            StringComparison.Ordinal))
                        MilsimModule.InvalidateLocalAffiliation();
                }

                // Every roster entry is recorded again after each commit, whether or not its team
                // changed.
                foreach (var entry in MilsimModule._teams.Values)
                    DalvoRo.Modules.Diagnostics.MatchRecordModule.RecordAffiliation(
                        entry.PlatformId, entry.Team);
                // Ticket changes are logged only when the commit continues the same active match,
                // so a new match's starting tokens are not logged as a delta.
                if (sameMatch)
                    foreach (int side in new[] { 1, 2 })
                    {
                        var team = MilsimFactions.GetFirstTeamOnSide(side);
                        int index = (int)team;
                        // Skips teams whose enum value is zero or below and teams whose count did
                        // not change. For example, old 50 and new 45 logs a change of -5 with a
                        // new total of 45.
                        if (index <= 0 || oldTokens[index] == MilsimModule._teamTokens[index]) continue;
                        DalvoRo.Modules.Diagnostics.MatchRecordModule.RecordTicketChange(
                            team, MilsimModule._teamTokens[index] - oldTokens[index],
                            MilsimModule._teamTokens[index], "synchronized", 0);
                    }
            }

            /// <summary>
            /// Field initializers copy the current MilsimRules values and
            /// MovementController.Settings. Commit assigns them back in the order they are listed
            /// there.
            /// </summary>
            private sealed class RuleSnapshot
            {
                internal float CaptureHoldSeconds = MilsimRules.CaptureHoldSeconds;
                internal float CaptureRadius = MilsimRules.CaptureRadius;
                internal int CaptureTicketReward = MilsimRules.CaptureTicketReward;
                internal int CaptureTicketsPerMinute = MilsimRules.CaptureTicketsPerMinute;
                internal MovementSettings Locomotion = MovementController.Settings;
                internal bool CodeModGateEnabled = MilsimRules.CodeModGateEnabled;
                internal bool DeadBodiesEnabled = MilsimRules.DeadBodiesEnabled;
                internal float DeadBodyLifetime = MilsimRules.DeadBodyLifetime;
                internal bool FriendlyFireEnabled = MilsimRules.FriendlyFireEnabled;
                internal bool PlayersFrozen = MilsimRules.PlayersFrozen;
                internal bool PregameDamageImmunity = MilsimRules.PregameDamageImmunity;
                internal bool RequireGalriBexInstalled = MilsimRules.RequireGalriBexInstalled;
                internal float RespawnDelaySeconds = MilsimRules.RespawnDelaySeconds;
                internal bool RespawnTokensEnabled = MilsimRules.RespawnTokensEnabled;
                internal int RespawnTokensPerTeam = MilsimRules.RespawnTokensPerTeam;
                internal float RespawnWaveSeconds = MilsimRules.RespawnWaveSeconds;
                internal float SpawnEnemyRadius = MilsimRules.SpawnEnemyRadius;
                internal float SpawnExclusionRadius = MilsimRules.SpawnExclusionRadius;
                internal float SpawnProtectionSeconds = MilsimRules.SpawnProtectionSeconds;
                internal float SpawnTrespassGraceSeconds = MilsimRules.SpawnTrespassGraceSeconds;
                internal bool SquadRadioEnabled = MilsimRules.SquadRadioEnabled;
                internal bool StaticWeaponVisualsEnabled = MilsimRules.StaticWeaponVisualsEnabled;
                internal bool TeamBalancingEnabled = MilsimRules.TeamBalancingEnabled;
                internal int MaxTeamDifference = MilsimRules.MaxTeamDifference;
                internal int AbandonedWeaponMinutes = MilsimRules.AbandonedWeaponMinutes;
            }
        }
        /// <summary>
        /// Per-entry data for a spawn-zone violation. The relocation timestamps start at -1f, below
        /// any non-negative time value, while EnteredAt starts at 0.
        /// </summary>
        private sealed class SpawnZoneViolation
        {
            internal float EnteredAt;
            internal int SpawnId;
            internal string SpawnName;
            internal MilsimTeam SpawnTeam;
            internal bool RelocationPending;
            internal int RelocationAttempts;
            internal float RelocationSentAt = -1f;
            internal float RelocationSampleSeenAt = -1f;
        }

        /// <summary>
        /// Value type pairing a team with a position and a level string. Copies are independent
        /// because it is a struct.
        /// </summary>
        private struct CapturePresence
        {
            internal MilsimTeam Team;
            internal Vector3 Position;
            internal string Level;
        }
    }
}
