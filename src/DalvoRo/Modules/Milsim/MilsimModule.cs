/*
 * Manages match deployment setup: whether a player may spawn a handheld flag, moving fixed respawn
 * points, squad rally points, and initial vehicles that spawn when a match starts. Most entry
 * points follow one pattern. Callers that cannot manage send a numbered milsim request over
 * FusionSync and report that it was sent. Callers that can manage apply the change directly and
 * call MarkDirty. UpdateDeploymentSetup is the polling driver: on managing instances it refreshes
 * rally threat flags, drops stale rallies, and pulls initial vehicle jobs off a queue one at a
 * time, gated by a pending registration token.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using UnityEngine;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static partial class MilsimModule
    {
        private static float _nextRallyCheck;
        internal const float RallyCooldownSeconds = 180f;
        internal const float RallyEnemyRadius = 4f;

        private static int _deployToken;
        private static bool _placingAdmittedDeployment;
        private static string _deployIdentity;
        private static int _lifecycleAdmissionToken;
        private static string _lifecycleAdmissionIdentity;
        private static float _nextLifecycleAdmissionAt;
        private static float _lifecycleAdmissionDeadline;
        private static int _placedFinishToken;
        private static string _placedFinishIdentity;
        private static float _nextPlacedFinishAt;
        private static int _finishToken;
        private static bool _finishUsed;
        private static float _nextFinishAt;
        private static float _finishDeadline;
        internal const string LastSetupTemplateName = "Last Setup";
        private static string _matchTemplatesPath;
        private static bool _templateAutoSavePending;
        private static float _templateAutoSaveAt;
        internal const int PayloadVersion = 40;
        private const float BroadcastInterval = 10f;
        private const ulong LocalSandboxId = 1UL;
        private static float _nextSnapshotRejection;
        /// <summary>
        /// These are the ASCII group, record and unit separator characters (0x1D, 0x1E, 0x1F),
        /// which are unlikely to appear in ordinary text fields.
        /// </summary>
        private const char SectionSep = '\u001D';
        private const char RecordSep = '\u001E';
        private const char FieldSep = '\u001F';
        private const int MaxMarkersPerTeam = 8;
        private const float MapMarkerLifetime = 300f;
        private const float MapMarkerPlaceCooldown = 3f;
        private static float _nextLocalMarkerAt;
        private static float _nextBroadcastTime;
        private static bool _dirty;
        private static string _encodedStateCache;
        private static float _nextLobbyRosterSweepAt;
        private const float CaptureUpdateInterval = 0.2f;
        private const float CaptureSyncHeartbeatSeconds = 1f;
        private const float CaptureSyncTimeoutSeconds = 3f;
        private static float _nextCaptureUpdateAt;
        private static float _lastCaptureUpdateAt;
        private static float _nextCaptureSyncAt;
        private static string _lastCaptureSyncPayload;
        private const float GameOverDisplaySeconds = 6f;
        private static int _corpseClearToken;
        private const float LocalIntentTimeoutSeconds = 6f;
        private static bool _hasLocalTeamIntent;
        private static bool _hasLocalLoadoutIntent;
        private const float LocalReadyIntentTimeoutSeconds = 12f;
        private const float LocalReadyRetrySeconds = 0.75f;
        private static bool _hasLocalReadyIntent;
        private static bool _localReadyIntent;
        private static int _selectedLocalSpawnId;
        private static Vector3 _mapReturnPosition;
        private static bool _hasMapReturnPosition;
        private const int MaxRapidDeployments = 3;
        private const float RapidDeploymentWindowSeconds = 15f;
        private static int _rapidDeploymentCount;
        private static bool _autoDeploymentSuspended;
        private static Vector3 _lastDeploymentDestination;
        private static Vector3 _lastDeploymentOrigin;
        private static bool _hasLastDeploymentDestination;
        private static bool _lateJoinDeployRequestSent;
        private static bool _sessionMedicalRulesApplied;
        private static bool _observedInactiveRemoteSession;
        private static bool _canManageCached;
        private const float LobbyRosterSweepInterval = 1f;
        private const float LobbyRosterAbsenceGraceSeconds = 6f;
        private const int LobbyRosterAbsenceSweeps = 3;
        private const float LobbyRosterForgetAfterSeconds = 12f;
        private const float LiveAssignmentGraceSeconds = 20f;
        private static bool _balanceLiveIdsKnown;
        private const float VehicleRequestSpawnRadius = 15f;
        private static float _nextLocalTeamRefusalLogAt;
        private const string MenuRoute = "MENU BUTTON / GALRIBEX / GAME SETUP";
        private const float OnboardingPromptSeconds = 25f;
        private const float MaxDeploymentCoordinate = 4000f;
        private static int _respawnLoadoutAvatar;
        private static int _respawnLoadoutRig;
        private static bool _replaceIssuedDeploymentKit;
        private static string _freshDeploymentIdentity;
        private static ulong _localIdCached;
        private const float RequestNoticeLifetime = 14f;
        private const float VehicleRequestLifetime = 60f;
        private const int MaxRequestNotices = 12;
        private static int _lastSeenRequestNoticeId;
        private static string _lastAppliedPayload;
        private static bool _hasNextDeployment;
        private static MilsimTeam _nextTeam;
        private static int _localRallyRequest;
        private static int _localRallySpawn;
        private static float _rallyRequestAt;
        private static float _rallySkipUntil;
        private static float _nextRallyReservationSweep;
        private const float SpawnZoneUpdateInterval = 0.2f;
        private const float LocalSpawnZoneCheckInterval = 0.1f;
        private const float SpawnZonePresenceFreshSeconds = 2f;
        private const float SpawnZoneTeleportRetrySeconds = 1f;
        private const float SpawnZoneLocalRelocationCooldownSeconds = 2f;
        private const float SpawnProtectionMaxTravelMeters = 6f;
        private static bool _spawnProtectionQueuedForRespawn;
        private static bool _hasSpawnProtectionOrigin;
        private static Vector3 _spawnProtectionOrigin;
        private static float _nextBlockedDamageLogAt;
        private static float _nextFriendlyFireLogAt;
        private static int _blockedSpawnDamageCount;
        private static float _nextSpawnZoneUpdateAt;
        private static float _spawnZoneSceneReadyAt;
        private static float _nextLocalSpawnZoneCheckAt;
        private static int _localSpawnZoneId;

        /// <summary>
        /// Returns true only when no refusal reason was set. The local player is judged from local
        /// access and medical state. A remote player is judged from its FusionSync peer record.
        /// </summary>
        internal static bool CanSpawnHandheld(ulong player, out string reason)
        {
            reason = "";
            if (player == GetLocalId())
            {
                if (AccessControlModule.LocalBlocked)
                    reason = "GalriBex access is blocked";
                else if (MedicalModule.LocalState == MedicalState.Dead ||
                         MedicalModule.LocalState == MedicalState.Incapacitated)
                    reason = "You must be conscious to spawn a flag";
            }
            else
            {
                FusionSyncPeer p = null;
                foreach (var candidate in FusionSyncModule.Peers)
                    if (candidate.PlatformId == player) { p = candidate; break; }
                // A remote peer counts as ready only if it is known, access-allowed, and was
                // reliably seen within BroadcastInterval (10 s). A peer last heard 11 s ago is
                // reported as "Waiting for player readiness".
                if (p == null || !p.AccessAllowed ||
                    GalriBexClock.Now - p.ReliableLastSeenTime > BroadcastInterval)
                    reason = "Waiting for player readiness";
                else if (p.MedicalState == "Dead" || p.MedicalState == "Incapacitated")
                    reason = "You must be conscious to spawn a flag";
            }
            return reason.Length == 0;
        }

        /// <summary>
        /// Read-only view of the configured initial vehicle plans that ApplyInitialVehicle edits.
        /// </summary>
        internal static IReadOnlyList<InitialVehiclePlan> InitialVehicles => _initialVehicles;
        private static float _nextInitialVehicleAt;
        private static int _initialVehiclePendingToken;
        private static float _initialVehicleDeadline;
        private static int _initialVehicleSuccess;
        private static int _initialVehicleFailed;

        /// <summary>
        /// Clears a manually chosen spawn. A late-join deployment is cancelled only if a specific
        /// spawn had been selected. StateVersion is bumped so observers see the change.
        /// </summary>
        internal static void SelectAutomaticSpawn()
        {
            if (_selectedLocalSpawnId != 0) CancelPendingLateJoinDeployment("Automatic spawn selected");
            _selectedLocalSpawnId = 0;
            SpawnSelectionStatus = "Automatic";
            ResumeAutomaticDeployment();
            StateVersion++;
        }

        /// <summary>
        /// ground starts as the proposed point, so callers still get a value on early failure.
        /// Plausibility is checked both before probing and on the probed result, because the probe
        /// can move the point.
        /// </summary>
        private static bool TrySetupGround(Vector3 proposed, out Vector3 ground, bool headReference = false)
        {
            ground = proposed;
            if (!IsPlausibleDeploymentPosition(proposed)) return false;
            return SpawnGroundProbe.TryGround(proposed, out ground, headReference, 0.65f) &&
                IsPlausibleDeploymentPosition(ground);
        }

        /// <summary>
        /// Records the local player's feet position and the camera's rounded yaw, or 0 without a
        /// camera. A non-managing editor sends request 30 with the spawn id, yaw and encoded
        /// position. In that case true only means the request went out, not that the spawn moved.
        /// </summary>
        internal static bool MoveRespawnHere(int id, out string result)
        {
            result = "Host Access required";
            if (!CanEditServerSetup) return false;
            if (!TryGetLocalFeetPosition(out Vector3 p))
            {
                result = "Player rig not found";
                return false;
            }
            int yaw = GalriBexPlayer.MainCamera
                ? Mathf.RoundToInt(GalriBexPlayer.MainCamera.transform.eulerAngles.y) : 0;
            if (!CanManage)
            {
                if (!FusionSyncModule.NetworkActive) { result = "Host connection unavailable"; return false; }
                DalvoRo.Modules.FusionSync.FusionSyncCompat.SendMilsimRequest(30, (ulong)id, "", 0, yaw,
                    EncodeSetupPosition(p, _currentScene));
                result = "Spawn move sent to host";
                return true;
            }
            return MoveRespawnAt(id, p, _currentScene, yaw, out result);
        }

        /// <summary>
        /// Applies a spawn move on the managing side. Rally points are refused here because they
        /// are managed through SetTeamRally.
        /// </summary>
        private static bool MoveRespawnAt(int id, Vector3 position, string level, float yaw, out string result)
        {
            var point = GetRespawn(id);
            result = "Spawn no longer exists";
            if (point == null || point.IsRally) return false;
            // Both the requester's level and the spawn's own level must equal the current scene. A
            // request sent from another level therefore fails even when the spawn is local.
            if (level != _currentScene || point.LevelName != level)
            {
                result = "Spawn belongs to another level";
                return false;
            }
            if (!TrySetupGround(position, out Vector3 ground))
            {
                result = "No safe ground at this position";
                return false;
            }
            point.X = ground.x;
            point.Y = ground.y;
            point.Z = ground.z;
            // Stored yaw is wrapped into [0, 360), so a yaw of -90 is saved as 270.
            point.Yaw = Mathf.Repeat(yaw, 360f);
            result = "Moved " + GetSpawnName(point);
            DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim", "spawn_moved", "info", $"{id} | {ground}");
            MarkDirty();
            return true;
        }

        /// <summary>
        /// Builds the squad leader's rally label and the place/remove flags for the local UI. It
        /// only reads state and never changes rallies.
        /// </summary>
        internal static string GetLocalRallyUiStatus(out bool canPlace, out bool canRemove)
        {
            var team = GetLocalTeam();
            canPlace = canRemove = false;
            if (!SessionActive || GameOverActive || !IsSquadLeader(GetLocalId()))
                return "Rally unavailable";
            // A destroyed rally is ignored here, so a team whose rally was destroyed is shown as
            // having none.
            var rally = _respawns.FirstOrDefault(p => p.IsRally && p.Team == team &&
                p.RallyState != RallyDamageState.Destroyed);
            bool readyBody = IsCombatEffective(MedicalModule.LocalProfile.State.ToString());
            if (rally != null)
            {
                // Removal is offered only while combat effective, on the rally's level, and within
                // 4 m. The check compares squared distance against 16.
                canRemove = readyBody && rally.LevelName == _currentScene &&
                    TryGetLocalFeetPosition(out Vector3 removeSelf) &&
                    (removeSelf - new Vector3(rally.X, rally.Y, rally.Z)).sqrMagnitude <= 16f;
                return $"Rally · {rally.RallySpawnsRemaining} spawns left" +
                    (canRemove ? "" : " · Remove within 4 m");
            }
            // Cooldown timestamps are only consulted when this instance can manage. Other clients
            // fall through to the "host checks placement" wording. For example, removal 30 s ago
            // gives CeilToInt(180 - 30) = "Rally ready in 150s".
            if (CanManage && _rallyRemovedAt.TryGetValue(team, out float removed) &&
                GalriBexClock.Now - removed < RallyCooldownSeconds)
                return "Rally ready in " + Mathf.CeilToInt(RallyCooldownSeconds - (GalriBexClock.Now - removed)) + "s";
            canPlace = readyBody;
            return !readyBody ? "Stand up to place a rally" :
                CanManage ? "No rally placed" : "No rally · host checks placement";
        }

        /// <summary>
        /// On a non-manager, request 31 carries the remove flag (1 or 0), and true means only that
        /// the request was sent. Managers go straight to SetTeamRally for the local player.
        /// </summary>
        internal static bool PlaceRallyHere(bool remove, out string result)
        {
            if (!CanManage)
            {
                result = "Host connection unavailable";
                if (!FusionSyncModule.NetworkActive) return false;
                DalvoRo.Modules.FusionSync.FusionSyncCompat.SendMilsimRequest(31, 0, "", remove ? 1 : 0, 0, "");
                result = "Rally request sent to host";
                return true;
            }
            return SetTeamRally(GetLocalId(), remove, out result);
        }

        /// <summary>
        /// Validates and applies a rally place or remove for any requester on the managing side.
        /// The requester must be a deployed squad leader of an active faction in a live, not-over
        /// session.
        /// </summary>
        private static bool SetTeamRally(ulong requester, bool remove, out string result)
        {
            var team = GetTeam(requester);
            result = "Only the squad leader can place a rally during a match";
            if (!SessionActive || GameOverActive || !IsPlayerDeployed(requester) ||
                !IsSquadLeader(requester) || !MilsimFactions.IsActive(team)) return false;
            Vector3 self;
            if (requester == GetLocalId())
            {
                // The local requester's readiness and position come from the local medical profile
                // and rig. A remote requester needs a fresh, same-level peer position within
                // PeerTimeout and a combat-effective medical state.
                if (!IsCombatEffective(MedicalModule.LocalProfile.State.ToString()) ||
                    !TryGetLocalFeetPosition(out self))
                { result = "Stand up before placing a rally"; return false; }
            }
            else
            {
                var peer = FusionSyncModule.Peers.FirstOrDefault(p => p.PlatformId == requester);
                if (peer == null || !peer.HasPosition || peer.LevelName != _currentScene ||
                    GalriBexClock.Now - peer.LastSeenTime > FusionSyncModule.PeerTimeout ||
                    !IsCombatEffective(peer.MedicalState))
                { result = "Player position unavailable"; return false; }
                self = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
            }
            if (!IsPlausibleDeploymentPosition(self))
            {
                result = "Player position unavailable";
                return false;
            }

            // At most one non-destroyed rally per team is expected. Placement below is refused
            // while one exists.
            var rally = _respawns.FirstOrDefault(s => s.IsRally && s.Team == team &&
                s.RallyState != RallyDamageState.Destroyed);
            if (remove)
            {
                if (rally == null) { result = "No team rally to remove"; return false; }
                // Removal needs the requester within 4 m (squared distance 16) of the rally on the
                // same level. Removing through RemoveTeamRally starts the team's cooldown, which
                // the message states as 180 s.
                if (rally.LevelName != _currentScene || (self - new Vector3(
                    rally.X, rally.Y, rally.Z)).sqrMagnitude > 16f)
                {
                    result = "Move within 4 m of your rally to remove it";
                    return false;
                }
                RemoveTeamRally(rally, false);
                result = "Rally removed · ready again in 180s";
                return true;
            }
            if (rally != null) { result = "Your team already has a rally"; return false; }
            // Cooldown example: removal at time 100 and a new attempt at 250 leaves 180 - 150 =
            // 30, so placement is refused with "Rally ready in 30s".
            if (_rallyRemovedAt.TryGetValue(team, out float last) &&
                GalriBexClock.Now - last < RallyCooldownSeconds)
            {
                result = "Rally ready in " + Mathf.CeilToInt(RallyCooldownSeconds -
                    (GalriBexClock.Now - last)) + "s";
                return false;
            }

            float heading = 0f;
            Vector3 placed = self;
            // The rally is placed 1.25 m ahead of the requester on the horizontal plane. Locally
            // the camera's forward vector is flattened. Looking straight up or down leaves almost
            // no horizontal component, so placement is refused.
            if (requester == GetLocalId())
            {
                var camera = GalriBexPlayer.MainCamera;
                if (!camera) { result = "Player facing unavailable"; return false; }
                var forward = camera.transform.forward; forward.y = 0f;
                if (forward.sqrMagnitude <= 0.001f)
                { result = "Player facing unavailable"; return false; }
                forward.Normalize();
                placed += forward * 1.25f;
                // Atan2(x, z) gives 0 degrees along +Z and 90 along +X. This matches the remote
                // branch, which rebuilds the direction as (sin, 0, cos) from the peer heading.
                heading = Mathf.Repeat(Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg, 360f);
            }
            else
            {
                var peer = FusionSyncModule.Peers.FirstOrDefault(p => p.PlatformId == requester);
                if (peer == null || !peer.HasHeading)
                { result = "Player facing unavailable"; return false; }
                heading = Mathf.Repeat(peer.HeadingDegrees, 360f);
                float r = heading * Mathf.Deg2Rad;
                placed += new Vector3(Mathf.Sin(r), 0f, Mathf.Cos(r)) * 1.25f;
            }

            // Remote placements probe ground with headReference set to true, while local
            // placements use false.
            if (!TrySetupGround(placed, out Vector3 ground, requester != GetLocalId()))
            {
                result = "No safe ground in front of the player";
                return false;
            }
            // The candidate takes _nextRespawnId, but the id is only consumed after the threat
            // check passes. A refused placement therefore does not use up an id.
            var point = new MilsimRespawnPoint { Id = _nextRespawnId, Team = team, IsRally = true,
                Name = team.Tag() + " Rally", X = ground.x, Y = ground.y, Z = ground.z,
                Yaw = heading, LevelName = _currentScene };
            // The requester is passed to the threat check alongside the team and the 4 m
            // RallyEnemyRadius.
            if (IsSpawnThreatenedForTeam(point, team, requester, RallyEnemyRadius))
            {
                result = "Enemy too close to place a rally";
                return false;
            }
            _nextRespawnId++;
            _respawns.Add(point);
            MarkDirty();
            result = "Rally placed";
            DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim", "rally_placed", "info", $"{team} | {requester} | {ground}");
            return true;
        }

        /// <summary>
        /// Editing is only allowed between matches. The barcode is sanitized before use, and a
        /// non-manager forwards the plan as JSON in request 32.
        /// </summary>
        internal static bool SetInitialVehicle(MilsimTeam team, string barcode, int count, int spawnId, out string result)
        {
            result = "Stop the match and use Host Access to edit initial vehicles";
            if (!CanEditServerSetup || SessionActive) return false;
            var request = new InitialVehiclePlan
            {
                Team = (int)team, Barcode = Sanitize(barcode), Count = count, SpawnId = spawnId
            };
            if (!CanManage)
            {
                if (!FusionSyncModule.NetworkActive) { result = "Host connection unavailable"; return false; }
                DalvoRo.Modules.FusionSync.FusionSyncCompat.SendMilsimRequest(32, 0, "", 0, 0,
                    JsonSerializer.Serialize(request));
                result = "Initial vehicle change sent to host";
                return true;
            }
            return ApplyInitialVehicle(request, out result);
        }

        /// <summary>
        /// Count must be 0 to 16. A count of 0 removes the team's plan for that barcode and reports
        /// success even when no such plan existed.
        /// </summary>
        private static bool ApplyInitialVehicle(InitialVehiclePlan plan, out string result)
        {
            result = "Invalid initial vehicle setup";
            if (SessionActive || plan == null || plan.Count < 0 || plan.Count > 16) return false;
            var team = ParseTeamValue(plan.Team);
            var vehicle = MilsimLoadouts.GetFactionVehicles(team).FirstOrDefault(v => v.Barcode == plan.Barcode);
            var existing = _initialVehicles.FirstOrDefault(v => v.Team == plan.Team && v.Barcode == plan.Barcode);
            if (plan.Count == 0)
            {
                if (existing != null) _initialVehicles.Remove(existing);
                MarkDirty(); result = "Initial vehicle removed"; return true;
            }
            var point = GetRespawn(plan.SpawnId);
            // The spawn must be a non-rally point in the current scene, owned by the plan's team
            // or unowned (default team). The barcode must be among that faction's vehicles.
            if (!MilsimFactions.IsActive(team) || vehicle == null || point == null || point.IsRally ||
                point.LevelName != _currentScene || (point.Team != team && point.Team != default))
                return false;
            if (vehicle.MaxSpawns > 0 && plan.Count > vehicle.MaxSpawns) { result = $"Vehicle limit is {vehicle.MaxSpawns}"; return false; }
            // The existing plan for the same team and barcode is replaced, so its count is
            // subtracted before the 64 cap is checked. For example, 60 total with an existing 4
            // and a new count of 8 gives 60 - 4 + 8 = 64, which is accepted.
            int total = _initialVehicles.Sum(v => v.Count) - (existing?.Count ?? 0) + plan.Count;
            if (total > 64) { result = "Initial vehicle limit is 64"; return false; }
            if (existing != null) _initialVehicles.Remove(existing);
            _initialVehicles.Add(plan); MarkDirty(); result = "Initial vehicles updated"; return true;
        }

        /// <summary>
        /// Adds pre-start blockers using the same rules as ApplyInitialVehicle. It also requires
        /// vehicle damage tracking to be enabled whenever any plan exists. Each invalid plan adds
        /// its own blocker line.
        /// </summary>
        private static void ValidateInitialVehicleSetup(List<string> blockers)
        {
            if (_initialVehicles.Count == 0) return;
            if (!VehicleDamageModule.Enabled) blockers.Add("enable vehicle damage/tracking for initial vehicles");
            if (_initialVehicles.Sum(p => p.Count) > 64) blockers.Add("initial vehicle limit is 64");
            foreach (var plan in _initialVehicles)
            {
                var team = ParseTeamValue(plan.Team);
                var vehicle = MilsimLoadouts.GetFactionVehicles(team).FirstOrDefault(v => v.Barcode == plan.Barcode);
                var point = GetRespawn(plan.SpawnId);
                if (!MilsimFactions.IsActive(team) || vehicle == null || point == null || point.IsRally ||
                    point.LevelName != _currentScene || (point.Team != team && point.Team != default) ||
                    plan.Count < 1 || plan.Count > 16 || vehicle.MaxSpawns > 0 && plan.Count > vehicle.MaxSpawns)
                    blockers.Add("repair initial vehicle setup for " + team.DisplayName());
            }
        }

        /// <summary>
        /// Runs once per SessionMatchId. A second call in the same match returns without
        /// re-queuing.
        /// </summary>
        private static void BeginInitialVehicles()
        {
            if (_initialVehicleRound == SessionMatchId) return;
            ResetDeploymentSetupRuntime();
            _initialVehicleRound = SessionMatchId;
            var slots = new Dictionary<int, int>();
            foreach (var plan in _initialVehicles)
                for (int i = 0; i < plan.Count && _initialVehicleQueue.Count < 64; i++)
                {
                    // Slots are counted per spawn across all plans, so different vehicles sharing
                    // a spawn get distinct parking slots (0, 1, 2, …). The queue stops growing at
                    // 64 jobs even if plans ask for more.
                    slots.TryGetValue(plan.SpawnId, out int slot);
                    slots[plan.SpawnId] = slot + 1;
                    _initialVehicleQueue.Enqueue(new InitialVehicleJob
                    {
                        Team = ParseTeamValue(plan.Team), Barcode = plan.Barcode,
                        SpawnId = plan.SpawnId, Slot = slot
                    });
                }
            // The first vehicle is attempted one second after queuing.
            _nextInitialVehicleAt = GalriBexClock.Now + 1f;
            InitialVehicleStatus = $"Queued {_initialVehicleQueue.Count}";
        }

        /// <summary>
        /// Cancels any vehicle spawn still awaiting registration and clears the queue and counters.
        /// It also drops all rallies and their cooldowns and resets spawn selection to automatic.
        /// </summary>
        private static void ResetDeploymentSetupRuntime()
        {
            ResetDeploymentTransactions();
            _initialVehicleQueue.Clear();
            if (_initialVehiclePendingToken != 0) VehicleDamageModule.CancelExpectedSpawn(_initialVehiclePendingToken);
            _initialVehiclePendingToken = 0; _initialVehicleSuccess = _initialVehicleFailed = 0;
            _rallyRemovedAt.Clear(); ResetRallySpawns();
            if (_respawns.RemoveAll(s => s.IsRally) > 0) MarkDirty();
            SpawnSelectionStatus = "Automatic";
        }

        /// <summary>
        /// Counts only jobs still in the queue. The vehicle currently awaiting registration is no
        /// longer queued and is not included.
        /// </summary>
        internal static int PendingInitialVehicleCount(MilsimTeam team, string barcode) =>
            _initialVehicleQueue.Count(j => j.Team == team && j.Barcode == barcode);
        internal static void InitialVehicleRegistered(int token)
        {
            // Tokens of 0 or tokens not matching the pending spawn are ignored, so a late
            // registration after a timeout or reset does not count as a success.
            if (token == 0 || token != _initialVehiclePendingToken) return;
            _initialVehiclePendingToken = 0; _initialVehicleSuccess++;
            InitialVehicleStatus = $"{_initialVehicleSuccess} spawned, {_initialVehicleFailed} failed, {_initialVehicleQueue.Count} queued";
            MarkDirty();
        }
        /// <summary>
        /// Marker presentation and the rally request timeout run on every instance. Everything
        /// after the CanManage check runs only on the managing side.
        /// </summary>
        private static void UpdateDeploymentSetup()
        {
            MilsimSpawnMarkerPresentation.Update(_currentScene);
            UpdateRallyRequestTimeout();
            if (!CanManage) return;
            if (!GalriBexRuntime.ModEnabled || !SessionActive || GameOverActive)
            {
                // Leaving a live match resets setup runtime only when queued jobs, a pending
                // vehicle or a rally exist, so idle polling does not repeat the reset.
                if (_initialVehicleQueue.Count > 0 || _initialVehiclePendingToken != 0 ||
                    _respawns.Any(s => s.IsRally)) ResetDeploymentSetupRuntime();
                return;
            }
            if (GalriBexClock.Now >= _nextRallyCheck)
            {
                // Rallies are re-evaluated every 0.5 s. EnemiesNearby is only marked dirty when
                // the threatened state actually flips.
                _nextRallyCheck = GalriBexClock.Now + 0.5f;
                foreach (var rally in _respawns.Where(s => s.IsRally))
                {
                    bool threatened = IsSpawnThreatenedForTeam(rally, rally.Team, 0, RallyEnemyRadius);
                    if (rally.EnemiesNearby != threatened)
                    {
                        rally.EnemiesNearby = threatened;
                        MarkDirty();
                    }
                }
                // Collected with ToList before removals, since the loop below mutates _respawns. A
                // rally is stale if its faction is inactive, it sits on another level, or it was
                // destroyed and DisabledUntil has passed.
                var staleRallies = _respawns.Where(s => s.IsRally && (!MilsimFactions.IsActive(s.Team) ||
                    s.LevelName != _currentScene ||
                    s.RallyState == RallyDamageState.Destroyed &&
                    GalriBexClock.Now >= s.DisabledUntil)).ToList();
                foreach (var rally in staleRallies)
                {
                    // Destroyed rallies past their disable time are removed silently. Other stale
                    // rallies go through RemoveTeamRally, and each player on that team gets a
                    // "Rally lost" notice.
                    if (rally.RallyState == RallyDamageState.Destroyed)
                    {
                        _respawns.Remove(rally);
                        MarkDirty();
                        continue;
                    }
                    RemoveTeamRally(rally, false);
                    foreach (var ally in _teams.Values.Where(t => t.Team == rally.Team))
                        PushRequestNotice(ally.PlatformId, "Rally lost", MilsimNoticeKind.Info);
                    DalvoRo.Modules.Diagnostics.DiagnosticsTelemetry.Event("milsim", "rally_lost", "info", rally.Name);
                    MarkDirty();
                }
            }
            // Only one initial vehicle is in flight at a time. While its 8 s registration deadline
            // runs, no new job starts. On timeout the expected spawn is cancelled and counted as a
            // failure without a retry.
            if (_initialVehiclePendingToken != 0)
            {
                if (GalriBexClock.Now < _initialVehicleDeadline) return;
                VehicleDamageModule.CancelExpectedSpawn(_initialVehiclePendingToken);
                _initialVehiclePendingToken = 0;
                ReportInitialFailure("Vehicle registration timed out; no automatic retry");
            }
            // Jobs are taken at most once per 0.5 s. A dequeued job that fails validation or
            // parking is reported and dropped, not re-queued.
            if (_initialVehicleQueue.Count == 0 || GalriBexClock.Now < _nextInitialVehicleAt) return;
            _nextInitialVehicleAt = GalriBexClock.Now + 0.5f;
            var job = _initialVehicleQueue.Dequeue();
            var point = GetRespawn(job.SpawnId);
            var vehicle = MilsimLoadouts.GetFactionVehicles(job.Team).FirstOrDefault(v => v.Barcode == job.Barcode);
            if (point == null || point.LevelName != _currentScene || point.IsRally ||
                vehicle == null || point.Team != default && point.Team != job.Team)
            {
                ReportInitialFailure("Initial vehicle spawn or faction vehicle is unavailable");
                return;
            }
            var heading = Quaternion.Euler(0f, point.Yaw, 0f);
            // Parking is laid out in the spawn's yaw frame, four per row. Column offsets are (slot
            // % 4 - 1.5) × 12 = -18, -6, 6, 18 m, and rows sit 24 m ahead plus 14 m per row. For
            // example, slot 5 lands 6 m left and 38 m forward.
            if (!TryFindInitialVehicleParking(new Vector3(point.X, point.Y, point.Z) + heading *
                new Vector3((job.Slot % 4 - 1.5f) * 12f, 0f, 24f + (job.Slot / 4) * 14f),
                heading, out Vector3 parking))
            {
                ReportInitialFailure("No clear parking space for " + vehicle.Name);
                return;
            }
            // The vehicle is queued 0.3 m above the found parking point. The callback records the
            // registration token and starts the 8 s deadline. If queuing fails, the token is
            // cleared and the error is reported as a failure.
            if (!MilsimLoadouts.QueueInitialVehicle(job.Team, vehicle,
                    parking + Vector3.up * 0.3f, heading,
                    token => { _initialVehiclePendingToken = token; _initialVehicleDeadline = GalriBexClock.Now + 8f; },
                    out string error))
            { _initialVehiclePendingToken = 0; ReportInitialFailure(error); }
        }
    }
}
