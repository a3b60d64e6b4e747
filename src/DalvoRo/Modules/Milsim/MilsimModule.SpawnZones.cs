/*
 * Decides whether damage to the local player should be cancelled, and enforces enemy spawn zones:
 * cylinders around each non-rally respawn point in the current scene. Damage checks apply the
 * local blanket protections first, then friendly fire, then block an enemy who fires while
 * standing inside one of the local side's spawn zones. Locally, a throttled check tracks when the
 * player enters an enemy zone, and on a managing client it moves them to a penalty spawn once the
 * warning runs out. For remote peers the host keeps one SpawnZoneViolation per platform id, waits
 * out the grace time and sends remote moves with backoff until the peer leaves or stops being
 * eligible. All of this reads the shared _respawns list, the Fusion peer list and the session
 * clock, and ignores peer data older than 2 s or reported before the scene became ready.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Marrow;
using BoneLib;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using Il2CppSLZ.VRMK;
using GalriBex.Milsim;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimModule
    {
        /// <summary>
        /// Returns true with a reason when damage from this attacker must be cancelled. The local
        /// blanket protections block any source, even attacker id 0 or self-damage. After that,
        /// order matters. Allied fire is blocked only while friendly fire is off. The spawn test
        /// needs an enemy pair, a positive exclusion radius and a fresh attacker position. An
        /// attacker standing in an allied spawn zone is not blocked by the spawn rule, even where
        /// that zone overlaps one of the local side's zones.
        /// </summary>
        internal static bool ShouldBlockFusionPlayerDamage(ulong attackerPlatformId, out string reason)
        {
            reason = "";
            if (LocalSpawnProtectionActive) { reason = "timed spawn protection"; return true; }
            if (PregameDamageImmunityActive) { reason = "pre-match lobby immunity"; return true; }
            if (IsLocalStaged) { reason = "late-join staging"; return true; }
            // Past the blanket protections, a missing session, an unknown attacker (id 0) or
            // self-damage always lets the damage through.
            if (!SessionActive || attackerPlatformId == 0UL || attackerPlatformId == GetLocalId()) return false;
            MilsimTeam target = GetLocalTeam();
            MilsimTeam attacker = GetTeam(attackerPlatformId);
            if (!MilsimRules.FriendlyFireEnabled && target != MilsimTeam.Unassigned && attacker != MilsimTeam.Unassigned && MilsimFactions.AreAllied(attacker, target)) {
                reason = $"friendly fire disabled for Side {MilsimFactions.GetSide(target)}";
                return true;
            }
            float radius = MilsimRules.SpawnExclusionRadius;
            if (radius <= 0f) return false;
            // Spawn protection does not exist for teamless peers or ordinary peers on the same team.
            if (target == MilsimTeam.Unassigned || attacker == MilsimTeam.Unassigned || MilsimFactions.AreAllied(attacker, target)) return false;
            FusionSyncPeer? peer = FusionSyncModule.Peers.FirstOrDefault(candidate => candidate != null && candidate.PlatformId == attackerPlatformId);
            // The attacker's position must be known, in the current scene, reported reliably after
            // the scene became ready, and refreshed within 2 s. Otherwise the damage goes through
            // rather than being blocked on stale data.
            if (peer == null || !peer.HasPosition || peer.LevelName != _currentScene || peer.ReliableLastSeenTime < _spawnZoneSceneReadyAt || GalriBexClock.Now - peer.LastSeenTime > 2f) return false;
            Vector3 position = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
            if (IsInsideOwnedSpawnZone(position, attacker, radius)) return false;
            // Example: a local-side spawn at (0,0,0) with radius 10 and an attacker at (6,1,0) in
            // no allied zone yields that spawn, so the damage is blocked with the attacker and
            // spawn names as the reason.
            MilsimRespawnPoint? enemyZone = FindNearestOwnedSpawnZone(position, target, radius);
            if (enemyZone == null) return false;
            reason = $"{peer.DisplayName} inside {GetSpawnName(enemyZone)}";
            return true;
        }
        internal static bool ShouldBlockCurrentFusionPlayerDamage(out string reason)
        {
            // When the compatibility layer reports no attacker for the hit being processed, this
            // returns false with an empty reason.
            reason = "";
            return FusionSyncCompat.TryGetCurrentPlayerDamageAttacker(out ulong attacker)
                && ShouldBlockFusionPlayerDamage(attacker, out reason);
        }
        /// <summary>
        /// The counter grows on every block; only the log is throttled. The throttle timestamp is
        /// shared with RecordSpawnZoneDamageBlocked, so a log from one suppresses the other for
        /// 0.75 s.
        /// </summary>
        internal static void RecordSpawnProtectedDamage(string source)
        {
            _blockedSpawnDamageCount++;
            if (GalriBexClock.Now < _nextBlockedDamageLogAt) return;
            _nextBlockedDamageLogAt = GalriBexClock.Now + 0.75f;
            // The label falls through to pre-match lobby immunity whenever neither timed
            // protection nor staging is active.
            string reason = LocalSpawnProtectionActive
                ? $"spawn protection, remaining {LocalSpawnProtectionRemaining:0.00}s"
                : IsLocalStaged
                    ? "late-join staging"
                    : "pre-match lobby immunity";
            DiagnosticsTelemetry.Event("milsim", "spawn_damage_blocked", "info", source + " | " + reason);
        }

        /// <summary>
        /// Logs blocks from the spawn-zone and friendly-fire checks without counting them. A source
        /// containing "friendly fire", as the reason built by ShouldBlockFusionPlayerDamage does,
        /// is logged as friendly_fire_blocked instead.
        /// </summary>
        internal static void RecordSpawnZoneDamageBlocked(string source)
        {
            if (GalriBexClock.Now < _nextBlockedDamageLogAt) return;
            _nextBlockedDamageLogAt = GalriBexClock.Now + 0.75f;
            string eventName = source.IndexOf("friendly fire", StringComparison.OrdinalIgnoreCase) >= 0
                ? "friendly_fire_blocked"
                : "spawn_zone_damage_blocked";
            DiagnosticsTelemetry.Event("milsim", eventName, "warning", source);
        }

        /// <summary>
        /// Has its own timestamp, so these logs are throttled to one per 0.75 s independently of
        /// the other two recorders.
        /// </summary>
        internal static void RecordFriendlyFireBlocked(string source)
        {
            if (GalriBexClock.Now < _nextFriendlyFireLogAt) return;
            _nextFriendlyFireLogAt = GalriBexClock.Now + 0.75f;
            DiagnosticsTelemetry.Event("milsim", "friendly_fire_blocked", "warning", source);
        }

        /// <summary>
        /// Tries the Fusion path first. The local rig is healed only when that path reports
        /// failure, and any exception from the fallback is swallowed so the caller carries on.
        /// </summary>
        private static void RestoreLocalHealth()
        {
            if (FusionSyncCompat.TrySetLocalFullHealth()) return;

            try
            {
                RigManager? rig = Player.RigManager;
                if (rig != null && rig.health != null)
                {
                    rig.health.SetFullHealth();
                }
            }
            catch
            {
            }
        }

        /// <summary>
        /// Runs at most once per LocalSpawnZoneCheckInterval. It tracks the local player's stay in
        /// an enemy spawn zone and, only when this client can manage, moves them out once
        /// SpawnZoneWarningRemaining reaches zero.
        /// </summary>
        private static void UpdateLocalSpawnZoneWarning()
        {
            if (GalriBexClock.Now < _nextLocalSpawnZoneCheckAt) return;
            _nextLocalSpawnZoneCheckAt = GalriBexClock.Now + LocalSpawnZoneCheckInterval;
            float radius = MilsimRules.SpawnExclusionRadius;
            MilsimTeam localTeam = GetLocalTeam();
            // Any of these ends an active warning with an exit log: exclusion turned off, no team,
            // a medical state that is not combat effective, or no feet position.
            if (radius <= 0f || localTeam == MilsimTeam.Unassigned ||
                !IsCombatEffective(MedicalModule.LocalProfile.State) ||
                !TryGetLocalFeetPosition(out Vector3 localFeet))
            {
                ClearLocalSpawnZoneWarning(true);
                return;
            }

            MilsimRespawnPoint? enemyZone = FindEnemySpawnZone(localFeet, localTeam, radius);
            if (enemyZone == null)
            {
                ClearLocalSpawnZoneWarning(true);
                return;
            }

            // A negative entry time means not inside. Only the first detection sets it, so moving
            // from one enemy zone to another updates the zone details without restarting the
            // warning timer.
            if (_localSpawnZoneEnteredAt < 0f)
            {
                _localSpawnZoneEnteredAt = GalriBexClock.Now;
                _localSpawnZoneId = enemyZone.Id;
                _localSpawnZoneName = GetSpawnName(enemyZone);
                _localSpawnZoneTeam = enemyZone.Team;
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_entered", "warning", $"{_localSpawnZoneName} | owner {enemyZone.Team.DisplayName()} | grace {MilsimRules.SpawnTrespassGraceSeconds:0.##}s");
            }
            else
            {
                _localSpawnZoneId = enemyZone.Id;
                _localSpawnZoneName = GetSpawnName(enemyZone);
                _localSpawnZoneTeam = enemyZone.Team;
            }

            // Non-managing clients stop here and keep only the warning state. Relocation also
            // waits out the cooldown set by the previous attempt.
            if (!CanManage || GalriBexClock.Now < _localSpawnZoneRelocationCooldownUntil || SpawnZoneWarningRemaining > 0f)
            {
                return;
            }

            string relocatedFrom = _localSpawnZoneName;
            MilsimRespawnPoint? target = ResolvePenaltySpawn(localTeam, GetLocalId());
            string reason = "";
            // TeleportToSpawn runs only when a target exists, and its reason text becomes the log
            // detail either way.
            bool relocated = target != null && TeleportToSpawn(target, out reason);
            if (target == null) reason = "No safe " + localTeam.DisplayName() + " or shared spawn in " + _currentScene;
            if (relocated)
            {
                // After a success the next relocation waits 2 s; after a failure it waits only 1
                // s.
                _localSpawnZoneRelocationCooldownUntil = GalriBexClock.Now + 2f;
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_relocated", "warning", "host local | " + relocatedFrom + " -> " + reason);
            }
            else
            {
                _localSpawnZoneRelocationCooldownUntil = GalriBexClock.Now + 1f;
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_relocation_failed", "warning", "host local | " + relocatedFrom + " | " + reason);
            }
            // Resetting without an exit log means that if the player is still inside at the next
            // check, it counts as a fresh entry with a new timer.
            ClearLocalSpawnZoneWarning(false);
        }

        /// <summary>
        /// logExit controls only the spawn_zone_cleared event, which is emitted just when a warning
        /// was active; the reset always happens.
        /// </summary>
        private static void ClearLocalSpawnZoneWarning(bool logExit)
        {
            if (logExit && _localSpawnZoneEnteredAt >= 0f)
            {
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_cleared", "info", "left " + _localSpawnZoneName);
            }
            _localSpawnZoneEnteredAt = -1f;
            _localSpawnZoneId = 0;
            _localSpawnZoneName = "";
            _localSpawnZoneTeam = MilsimTeam.Unassigned;
        }

        /// <summary>
        /// Host-side pass over remote peers. The observed set is rebuilt every pass:
        /// EvaluateRemoteSpawnZone adds each peer whose violation should survive, and any violation
        /// whose id was not added, including peers gone from the peer list, is dropped afterwards.
        /// When this client can't manage or exclusion is off, every violation is discarded without
        /// logs.
        /// </summary>
        private static void UpdateHostSpawnZoneEnforcement()
        {
            if (!CanManage || MilsimRules.SpawnExclusionRadius <= 0f)
            {
                SpawnZoneViolations.Clear();
                return;
            }

            float now = GalriBexClock.Now;
            SpawnZoneObservedPlayers.Clear();
            foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
            {
                if (peer != null && !peer.IsLocal && peer.PlatformId != 0UL) EvaluateRemoteSpawnZone(peer, now);
            }

            // Ids are gathered first because removing from SpawnZoneViolations while enumerating
            // its Keys would throw.
            SpawnZoneRemovalBuffer.Clear();
            foreach (ulong platformId in SpawnZoneViolations.Keys)
            {
                if (!SpawnZoneObservedPlayers.Contains(platformId)) SpawnZoneRemovalBuffer.Add(platformId);
            }
            foreach (ulong platformId in SpawnZoneRemovalBuffer) ClearRemoteSpawnZoneViolation(platformId, "peer no longer inside", false);
        }

        /// <summary>
        /// Decides one remote peer's violation. Ineligible peers are dropped, and peers with stale
        /// scene or position data keep any existing violation unchanged. A fresh position outside
        /// enemy zones ends the violation with an exit log.
        /// </summary>
        private static void EvaluateRemoteSpawnZone(FusionSyncPeer peer, float now)
        {
            ulong platformId = peer.PlatformId;
            MilsimTeam team = GetTeam(platformId);
            // Eligible means a nonzero SmallId (the id later passed to TryMoveRemote), an assigned
            // team, the same scene by ordinal comparison, and a combat-effective medical state.
            bool activePlayer = peer.SmallId != 0 && team != MilsimTeam.Unassigned && string.Equals(peer.LevelName, _currentScene, StringComparison.Ordinal) && IsCombatEffective(peer.MedicalState);
            if (!activePlayer)
            {
                ClearRemoteSpawnZoneViolation(platformId, "player no longer eligible", false);
                return;
            }
            if (peer.ReliableLastSeenTime < _spawnZoneSceneReadyAt)
            {
                // A remote peer may briefly report the previous map after its scene
                // unloads. Do not mistake that stale reliable fact for the destination.
                if (SpawnZoneViolations.ContainsKey(platformId)) SpawnZoneObservedPlayers.Add(platformId);
                return;
            }
            // With no position or a sample older than 2 s, the peer is neither judged inside nor
            // outside; an existing violation is only kept alive.
            if (!peer.HasPosition || now - peer.LastSeenTime > 2f)
            {
                if (SpawnZoneViolations.ContainsKey(platformId)) SpawnZoneObservedPlayers.Add(platformId);
                return;
            }

            MilsimRespawnPoint? enemyZone = FindEnemySpawnZone(new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ), team, MilsimRules.SpawnExclusionRadius);
            // FindEnemySpawnZone also returns null when the peer stands in one of its own side's
            // zones, so overlap with an allied zone counts as leaving.
            if (enemyZone == null)
            {
                ClearRemoteSpawnZoneViolation(platformId, "left protected radius", true);
                return;
            }

            SpawnZoneObservedPlayers.Add(platformId);
            if (!SpawnZoneViolations.TryGetValue(platformId, out SpawnZoneViolation? violation))
            {
                string enemyZoneName = GetSpawnName(enemyZone);
                // EnteredAt is set only on first detection. Later passes refresh the zone details
                // but keep the grace timer running from the original entry.
                violation = new SpawnZoneViolation { EnteredAt = now, SpawnId = enemyZone.Id, SpawnName = enemyZoneName, SpawnTeam = enemyZone.Team };
                SpawnZoneViolations[platformId] = violation;
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_host_detected", "warning", $"{peer.DisplayName} entered {enemyZoneName} | {team.DisplayName()} vs {enemyZone.Team.DisplayName()}");
            }
            else
            {
                violation.SpawnId = enemyZone.Id;
                violation.SpawnName = GetSpawnName(enemyZone);
                violation.SpawnTeam = enemyZone.Team;
            }

            // Grace is clamped to 0..60. For example, a grace of 5 with
            // EnteredAt 100 allows the first relocation once now reaches 105.
            float grace = Mathf.Clamp(MilsimRules.SpawnTrespassGraceSeconds, 0f, 60f);
            if (now - violation.EnteredAt < grace) return;
            // Back off while a queued or reliably sent request is still plausibly
            // in flight.
            if (violation.RelocationSentAt >= 0f && now - violation.RelocationSentAt < 1f) return;
            // While a sent move is pending, this waits for a position sample newer than the one
            // seen at sending time. The old sample would still show the peer inside and cause a
            // duplicate move.
            if (violation.RelocationPending && peer.LastSeenTime <= violation.RelocationSampleSeenAt) return;
            RelocateRemoteSpawnTrespasser(peer, team, violation, now);
        }

        /// <summary>
        /// Picks a penalty spawn and sends a remote move. Every path, including a missing target or
        /// an implausible destination, stamps RelocationSentAt and counts an attempt, so the
        /// caller's 1 s backoff applies to failures too.
        /// </summary>
        private static void RelocateRemoteSpawnTrespasser(FusionSyncPeer peer, MilsimTeam team, SpawnZoneViolation violation, float now)
        {
            MilsimRespawnPoint? target = ResolvePenaltySpawn(team, peer.PlatformId);
            if (target == null)
            {
                violation.RelocationSentAt = now;
                violation.RelocationAttempts++;
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_relocation_failed", "warning", $"{peer.DisplayName} | no safe {team.DisplayName()} or shared spawn in {_currentScene}");
                return;
            }
            Vector3 destination = ResolveDeploymentPosition(target, team, peer.PlatformId);
            if (!IsPlausibleDeploymentPosition(destination))
            {
                violation.RelocationSentAt = now;
                violation.RelocationAttempts++;
                string rejected = $"{peer.DisplayName} | {GetSpawnName(target)} | invalid destination {destination}";
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_relocation_rejected", "warning", rejected);
                PerformanceDiagnostics.Increment("milsim.teleport_rejected", 1);
                MelonLogger.Warning("[Milsim] Refused remote spawn-zone teleport: " + rejected);
                return;
            }

            bool sent = PlayerTeleportGateway.TryMoveRemote(
                peer.SmallId,
                destination,
                PlayerTeleportReason.SpawnZoneEnforcement,
                out string detail);
            // Read before the increment, so any earlier attempt, even a failed one, makes a
            // successful send log as a retry.
            bool retry = violation.RelocationAttempts > 0;
            violation.RelocationSentAt = now;
            violation.RelocationAttempts++;
            if (sent)
            {
                // RelocationPending is set only here and is not cleared when a later send fails.
                violation.RelocationPending = true;
                violation.RelocationSampleSeenAt = peer.LastSeenTime;
            }
            string text = $"{peer.DisplayName} | {violation.SpawnName} -> {GetSpawnName(target)} | attempt {violation.RelocationAttempts}";
            // Sent with earlier attempts logs spawn_zone_teleport_retried, a first send logs
            // spawn_zone_teleport_sent, and a failed send logs spawn_zone_relocation_failed at
            // error level.
            DiagnosticsTelemetry.Event(
                "milsim",
                sent ? retry ? "spawn_zone_teleport_retried" : "spawn_zone_teleport_sent" : "spawn_zone_relocation_failed",
                sent ? "warning" : "error",
                text);
            if (sent) MelonLogger.Warning("[Milsim] Spawn-zone trespass: teleport sent for " + text);
        }

        private static void ClearRemoteSpawnZoneViolation(ulong platformId, string reason, bool logExit)
        {
            // Untracked ids are ignored. With logExit, a violation that had a move sent is
            // reported as a confirmed relocation, otherwise as plainly cleared. Without logExit,
            // the drop is logged with the attempt count and pending flag.
            if (!SpawnZoneViolations.TryGetValue(platformId, out SpawnZoneViolation violation)) return;
            SpawnZoneViolations.Remove(platformId);
            if (logExit)
            {
                bool confirmed = violation.RelocationPending;
                DiagnosticsTelemetry.Event(
                    "milsim",
                    confirmed ? "spawn_zone_relocation_confirmed" : "spawn_zone_host_cleared",
                    "info",
                    $"{platformId} left {violation.SpawnName} | {reason}");
            }
            else
            {
                DiagnosticsTelemetry.Event("milsim", "spawn_zone_enforcement_dropped", "info", $"{platformId} no longer tracked in {violation.SpawnName} | {reason} | attempts {violation.RelocationAttempts} | relocationPending {violation.RelocationPending}");
            }
        }

        /// <summary>
        /// Candidates are the current scene's non-rally spawns owned by the team or shared
        /// (Unassigned), own team first and then by ascending Id; for example, team spawns 7 and 4
        /// with shared spawn 2 are tried as 4, 7, 2. The first whose deployment position is outside
        /// every enemy zone, with no enemy within the larger of SpawnEnemyRadius and
        /// SpawnExclusionRadius, wins. If none qualifies the first candidate is returned anyway;
        /// the result is null only when there are no candidates.
        /// </summary>
        private static MilsimRespawnPoint? ResolvePenaltySpawn(MilsimTeam team, ulong platformId)
        {
            List<MilsimRespawnPoint> switchCandidates = _respawns
                .Where(spawn => !spawn.IsRally && spawn.LevelName == _currentScene &&
                                (spawn.Team == team || spawn.Team == MilsimTeam.Unassigned))
                .OrderBy(spawn => spawn.Team != team ? 1 : 0)
                .ThenBy(spawn => spawn.Id)
                .ToList();
            float generalEnemyRadius = MathF.Max(MilsimRules.SpawnEnemyRadius, MilsimRules.SpawnExclusionRadius);
            foreach (MilsimRespawnPoint candidate in switchCandidates)
            {
                // The check uses the per-player deployment position rather than the spawn's own
                // coordinates.
                Vector3 position = ResolveDeploymentPosition(candidate, team, platformId);
                if (FindEnemySpawnZone(position, team, MilsimRules.SpawnExclusionRadius) == null &&
                    !IsEnemyNearPosition(position, team, platformId, generalEnemyRadius))
                {
                    return candidate;
                }
            }
            return switchCandidates.FirstOrDefault();
        }

        /// <summary>
        /// ignoredPlatformId is the player being placed, so they never count against themselves.
        /// The local player counts when enemy to team, combat effective and inside the radius.
        /// Remote peers count when assigned, not allied, combat effective and with a fresh in-scene
        /// position.
        /// </summary>
        private static bool IsEnemyNearPosition(Vector3 position, MilsimTeam team, ulong ignoredPlatformId, float radius)
        {
            if (team == MilsimTeam.Unassigned || radius <= 0f) return false;
            ulong local = GetLocalId();
            MilsimTeam localTeam = GetLocalTeam();
            if (local != ignoredPlatformId && localTeam != MilsimTeam.Unassigned &&
                MilsimFactions.AreEnemies(localTeam, team) && IsCombatEffective(MedicalModule.LocalProfile.State) &&
                TryGetLocalFeetPosition(out Vector3 localFeet) && IsInsidePositionZone(localFeet, position, radius))
            {
                return true;
            }
            float now = GalriBexClock.Now;
            foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
            {
                // Same freshness filter as the damage and enforcement checks: a position in this
                // scene, reported after scene readiness and refreshed within 2 s.
                if (peer == null || peer.PlatformId == ignoredPlatformId || !peer.HasPosition ||
                    !string.Equals(peer.LevelName, _currentScene, StringComparison.Ordinal) ||
                    peer.ReliableLastSeenTime < _spawnZoneSceneReadyAt ||
                    now - peer.LastSeenTime > 2f) continue;
                MilsimTeam peerTeam = GetTeam(peer.PlatformId);
                if (peerTeam == MilsimTeam.Unassigned || MilsimFactions.AreAllied(peerTeam, team) || !IsCombatEffective(peer.MedicalState)) continue;
                Vector3 peerPosition = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
                if (IsInsidePositionZone(peerPosition, position, radius)) return true;
            }
            return false;
        }

        /// <summary>
        /// Returns the nearest enemy-owned, non-rally spawn zone in the current scene that contains
        /// the position, or null. Standing in any allied zone takes precedence over enemy overlap.
        /// Distance is horizontal and squared, and ties keep the earlier spawn in _respawns.
        /// </summary>
        private static MilsimRespawnPoint? FindEnemySpawnZone(Vector3 position, MilsimTeam playerTeam, float radius)
        {
            if (playerTeam == MilsimTeam.Unassigned || radius <= 0f) return null;
            if (IsInsideOwnedSpawnZone(position, playerTeam, radius)) return null;
            MilsimRespawnPoint? enemyZone = null;
            float best = float.MaxValue;
            foreach (MilsimRespawnPoint spawn in _respawns)
            {
                if (spawn.IsRally || spawn.LevelName != _currentScene || spawn.Team == MilsimTeam.Unassigned || MilsimFactions.AreAllied(spawn.Team, playerTeam) ||
                    !IsInsideSpawnZone(position, spawn, radius)) continue;
                float dx = position.x - spawn.X, dz = position.z - spawn.Z;
                float distance = dx * dx + dz * dz;
                if (distance >= best) continue;
                enemyZone = spawn;
                best = distance;
            }
            return enemyZone;
        }

        /// <summary>
        /// The same nearest search over spawns allied with owner. It has no radius or team guard of
        /// its own; every caller in this file checks those first.
        /// </summary>
        private static MilsimRespawnPoint? FindNearestOwnedSpawnZone(Vector3 position, MilsimTeam owner, float radius)
        {
            MilsimRespawnPoint? ownedZone = null;
            float best = float.MaxValue;
            foreach (MilsimRespawnPoint spawn in _respawns)
            {
                if (spawn.IsRally || spawn.LevelName != _currentScene || !MilsimFactions.AreAllied(spawn.Team, owner) || !IsInsideSpawnZone(position, spawn, radius)) continue;
                float dx = position.x - spawn.X, dz = position.z - spawn.Z;
                float distance = dx * dx + dz * dz;
                if (distance >= best) continue;
                ownedZone = spawn;
                best = distance;
            }
            return ownedZone;
        }

        private static bool IsInsideOwnedSpawnZone(Vector3 position, MilsimTeam owner, float radius)
        {
            return FindNearestOwnedSpawnZone(position, owner, radius) != null;
        }

        private static bool IsInsideSpawnZone(Vector3 position, MilsimRespawnPoint spawn, float radius)
        {
            return IsInsidePositionZone(position, new Vector3(spawn.X, spawn.Y, spawn.Z), radius);
        }

        /// <summary>
        /// Cylinder test: horizontal distance against the radius, vertical gap against the radius
        /// clamped to 3..8. With radius 10 the margin is 8, so a point 6 m across and 4 m up is
        /// inside (36 ≤ 100, 4 ≤ 8); radius 2 gives a margin of 3.
        /// </summary>
        private static bool IsInsidePositionZone(Vector3 position, Vector3 center, float radius)
        {
            float dx = position.x - center.x, dz = position.z - center.z;
            float dy = Mathf.Abs(position.y - center.y);
            float verticalMargin = Mathf.Clamp(radius, 3f, 8f);
            return dx * dx + dz * dz <= radius * radius && dy <= verticalMargin;
        }

        private static readonly List<InitialVehiclePlan> _initialVehicles = new List<InitialVehiclePlan>();
        private static readonly Dictionary<MilsimTeam, float> _rallyRemovedAt = new Dictionary<MilsimTeam, float>();
        internal static string SpawnSelectionStatus { get; private set; } = "Automatic";
        internal static string InitialVehicleStatus { get; private set; } = "Not started";
        private static readonly Queue<InitialVehicleJob> _initialVehicleQueue = new Queue<InitialVehicleJob>();
        private static string _initialVehicleRound = "";
        private static readonly GameplayTransactionLedger _deploymentHistory = new GameplayTransactionLedger(4096);
        private static readonly GameplayTransactionLedger _respawnHistory = new GameplayTransactionLedger(4096);
        private static readonly Dictionary<ulong, Admission> Admissions = new Dictionary<ulong, Admission>();
        private static string _localDeploymentFailure = "";
        private static readonly JsonSerializerOptions TemplateJsonOptions = new JsonSerializerOptions { WriteIndented = true, PropertyNameCaseInsensitive = true };
        private static readonly List<MatchTemplate> MatchTemplates = new List<MatchTemplate>();
        private static string _activeMatchTemplateName = "";
        private static string _lastAutoTemplateFingerprint = "";
        internal static string HostName { get; private set; } = "";
        internal static string SessionMatchId { get; private set; } = "";
        internal static string CaptureLabel { get; private set; } = "";
        internal static string CaptureVerb { get; private set; } = "CAPTURING";
        internal static MilsimTeam GameOverWinner { get; private set; } = MilsimTeam.Unassigned;
        internal static MilsimTeam GameOverLoser { get; private set; } = MilsimTeam.Unassigned;
        private static readonly Dictionary<ulong, MilsimRosterEntry> _teams = new Dictionary<ulong, MilsimRosterEntry>();
        private static readonly List<MilsimPoint> _points = new List<MilsimPoint>();
        /// <summary>
        /// Source list for every spawn-zone and penalty-spawn search here; its order decides
        /// distance ties.
        /// </summary>
        private static readonly List<MilsimRespawnPoint> _respawns = new List<MilsimRespawnPoint>();
        private static readonly List<MilsimVehicleRequest> _vehicleRequests = new List<MilsimVehicleRequest>();
        private static readonly List<MilsimMapMarker> _mapMarkers = new List<MilsimMapMarker>();
        private static int _nextMapMarkerId = 1;
        private static readonly List<MilsimTeamJoinRequest> _teamJoinRequests = new List<MilsimTeamJoinRequest>();
        private static readonly HashSet<MilsimTeam> _lockedTeams = new HashSet<MilsimTeam>();
        private static readonly HashSet<ulong> _hostLateJoiners = new HashSet<ulong>();
        private static int _nextPointId = 1;
        private static int _nextRespawnId = 1;
        private static int _nextVehicleRequestId = 1;
        private static int _nextTeamJoinRequestId = 1;
        private static int _encodedStateCacheVersion = -1;
        /// <summary>
        /// Every spawn and peer level filter in this file compares names against this value.
        /// </summary>
        private static string _currentScene = "Unknown";
        private static readonly HashSet<ulong> _knownLobbyRosterIds = new HashSet<ulong>();
        private static readonly HashSet<ulong> _currentBuildPeerIds = new HashSet<ulong>();
        private static readonly Dictionary<ulong, RosterAbsence> _lobbyRosterAbsence = new Dictionary<ulong, RosterAbsence>();
        private static readonly HashSet<ulong> _lobbyRosterLiveIds = new HashSet<ulong>();
        private static readonly HashSet<ulong> _lobbyRosterConfirmedIds = new HashSet<ulong>();
        private static readonly HashSet<ulong> _lobbyRosterCandidateBuffer = new HashSet<ulong>();
        private static readonly List<ulong> _lobbyRosterDepartureBuffer = new List<ulong>();
        private static float _lobbyRosterDownSince = -1f;
        private static readonly Dictionary<string, int> _liveVehicleCountBuffer = new Dictionary<string, int>();
        private static readonly Dictionary<int, PointCapture> _captures = new Dictionary<int, PointCapture>();
        private static readonly HashSet<int> _contestedPoints = new HashSet<int>();
        private static readonly List<CapturePresence> _presenceBuffer = new List<CapturePresence>();
        private static readonly int[] _teamCounts = new int[5];
        private static readonly int[] _sideCounts = new int[3];
        private static float _lastCaptureSyncAt = -1f;
        private static int _hapticPointId = -1;
        private static int _lastHapticSecond = -1;
        private static readonly int[] _teamTokens = new int[5];
        private static float _gameOverStopAt = -1f;
        private static MilsimTeam _localTeamIntent = MilsimTeam.Unassigned;
        private static float _localTeamIntentUntil = -1f;
        private static string _localLoadoutIntent = "";
        private static float _localLoadoutIntentUntil = -1f;
        private static float _localReadyIntentUntil = -1f;
        private static float _nextLocalReadyIntentSendAt = -1f;
        private static float _pendingLoadoutAt = -1f;
        private static float _respawnWaveAnchor = -1f;
        private static float _mapReturnCaptureDeadline = -1f;
        private static float _pendingMatchDeploymentAt = -1f;
        private static float _pendingMatchDeploymentDeadline = -1f;
        private static float _lastDeploymentStartedAtUnscaled = -1f;
        private static float _pendingFreshDeploymentLoadoutAt = -1f;
        private static float _pendingFreshDeploymentLoadoutDeadline = -1f;
        private static float _lateJoinDeployAt = -1f;
        private static float _lateJoinDeployDeadline = -1f;
        private static float _nextLateJoinDeployRequestAt = -1f;
        internal static string LateJoinHoldMessage { get; private set; } = "";
        internal static string CurrentLevelBarcode { get; private set; } = "";
        private static int _canManageFrame = -1;
        private static readonly float[] CaptureHoldOptions = { 3f, 5f, 8f, 12f, 30f };
        private static readonly float[] CaptureRadiusOptions = { 2f, 4f, 6f, 10f };
        private static readonly float[] RespawnDelayOptions = { 0f, 3f, 5f, 10f };
        private static readonly int[] RespawnTokenOptions = { 3, 5, 10, 15, 20, 30 };
        private static readonly float[] RespawnWaveOptions = { 0f, 5f, 10f, 15f, 30f };
        private static readonly float[] SpawnEnemyRadiusOptions = { 0f, 5f, 10f, 15f, 20f };
        private static readonly float[] IncapTimeOptions = { 15f, 30f, 45f, 60f, 90f, 120f };
        private static readonly float[] DeadTimeOptions = { 0f, 3f, 5f, 10f, 15f, 20f, 30f };
        private static readonly float[] BleedoutOptions = { 0f, 0.5f, 1f, 1.5f, 2f, 3f };
        private static readonly HashSet<ulong> _balanceLiveIds = new HashSet<ulong>();
        private static float _balanceLiveIdsAt = -10f;
        private static readonly float[] BodyLifetimeOptions = { 20f, 50f, 90f, 180f, 300f, 0f };
        private static readonly Dictionary<string, PromptWindow> _promptWindows = new Dictionary<string, PromptWindow>();
        private static int _localIdFrame = -1;
        private static readonly List<MilsimRequestNotice> _requestNotices = new List<MilsimRequestNotice>();
        private static int _nextRequestNoticeId = 1;
        private static string _nextLoadout = "";
        private static string _nextMatchId = "";
        private static readonly PointTicketIncome _pointTicketIncome = new PointTicketIncome();
        private static readonly Dictionary<int, Shot> RallyShots = new Dictionary<int, Shot>();
        /// <summary>
        /// Host-side trespass state keyed by remote platform id. An entry survives only while each
        /// enforcement pass marks it observed.
        /// </summary>
        private static readonly Dictionary<ulong, SpawnZoneViolation> SpawnZoneViolations = new Dictionary<ulong, SpawnZoneViolation>();
        private static readonly HashSet<ulong> SpawnZoneObservedPlayers = new HashSet<ulong>();
        /// <summary>
        /// Reused each pass to hold the ids removed after enumeration.
        /// </summary>
        private static readonly List<ulong> SpawnZoneRemovalBuffer = new List<ulong>();
        private static float _spawnProtectionEndsAt = -1f;
        private static float _spawnProtectionStartedAt = -1f;
        private static float _spawnProtectionQueuedAt = -1f;
        /// <summary>
        /// Negative while no local warning is active; otherwise the session-clock time of the first
        /// detection.
        /// </summary>
        private static float _localSpawnZoneEnteredAt = -1f;
        private static string _localSpawnZoneName = "";
        private static MilsimTeam _localSpawnZoneTeam = MilsimTeam.Unassigned;
        /// <summary>
        /// Session-clock time before which no local relocation is attempted; set 2 s ahead after
        /// success and 1 s after failure.
        /// </summary>
        private static float _localSpawnZoneRelocationCooldownUntil = -1f;

        /// <summary>
        /// Accepts only "1" or "true" in any letter case. Every other raw text, such as "yes" or
        /// "true" with surrounding spaces, reads as false.
        /// </summary>
        private static bool IsTrueValue(ref RawField field)
        {
            return field.raw == "1" || field.raw.Equals("true", StringComparison.OrdinalIgnoreCase);
        }
    }
}
