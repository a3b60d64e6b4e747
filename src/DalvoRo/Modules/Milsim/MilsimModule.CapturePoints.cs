/*
 * Runs the objective and respawn-point side of a milsim session. The lobby host places, reassigns
 * and removes capture points and spawns directly, while players with server-setup rights send the
 * same edits to the host through FusionSyncCompat. UpdateCaptures is a throttled tick: the host
 * collects positions of deployed, combat-effective players, runs a side-majority capture for each
 * point, hands over ownership and ticket rewards, and broadcasts the capture state. Networked
 * clients skip the simulation, rebuild _captures and _contestedPoints from ReceiveCaptureState,
 * and drive the HUD from that data. Respawn selection checks team alliance, rally condition and
 * nearby enemies before a spawn is used.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Picks a random squad leader from this team's entries that can participate, are not the
    /// excluded id, and are in eligiblePlatformIds when that set is given. It returns false for
    /// Unassigned, when no entry qualifies, or when one already leads. Only filtered candidates are
    /// checked for an existing leader, so a leader outside the eligible set or equal to
    /// excludedPlatformId does not block a new assignment.
    /// </summary>
    private static bool EnsureTeamHasLeader(MilsimTeam team, HashSet<ulong> eligiblePlatformIds = null, ulong excludedPlatformId = 0)
    {
        if (team == MilsimTeam.Unassigned) return false;
        var candidates = _teams.Values.Where(entry => entry.Team == team &&
            GalriBexInstallModule.CanParticipate(entry.PlatformId) && entry.PlatformId != excludedPlatformId &&
            (eligiblePlatformIds == null || eligiblePlatformIds.Contains(entry.PlatformId))).ToList();
        if (candidates.Count == 0 || candidates.Any(entry => entry.IsSquadLeader)) return false;
        // The int overload of Random.Range excludes the maximum, so with 3 candidates the index is
        // 0 to 2, and telemetry reports it as "1/3" to "3/3".
        int selected = UnityEngine.Random.Range(0, candidates.Count);
        var leader = candidates[selected];
        leader.IsSquadLeader = true;
        DiagnosticsTelemetry.Event("milsim", "squad_leader_auto_assigned", "info", $"{leader.Name} -> {team.DisplayName()} | random live candidate {selected + 1}/{candidates.Count}");
        MarkDirty();
        return true;
    }

    /// <summary>
    /// Does nothing for id 0, for non-participants, or when the loadout is unchanged. A change ends
    /// any active admission, cancels the local player's pending late-join deployment, and clears
    /// the deploy token, so a deployment started with the old loadout cannot finish.
    /// </summary>
    private static void SetLoadoutInternal(ulong platformId, string name, string loadoutName)
    {
        if (platformId == 0 || !GalriBexInstallModule.CanParticipate(platformId)) return;
        var entry = EnsureEntry(platformId, name);
        // A null loadout is compared as an empty string, so setting null over an empty loadout is
        // a no-op.
        if (entry.LoadoutName == (loadoutName ?? "")) return;
        if (Admissions.TryGetValue(platformId, out var activeAdmission)) FinishDeployment(platformId, activeAdmission.Token, false, true);
        if (platformId == GetLocalId())
        {
            CancelPendingLateJoinDeployment("loadout_changed");
            _finishToken = 0;
        }
        // This has to run before the ready check below, which reads _hostLateJoiners.
        if (SessionActive && RequesterNeedsOnboarding(platformId)) _hostLateJoiners.Add(platformId);
        entry.LoadoutName = loadoutName ?? "";
        entry.DeployToken = 0;
        // Ready is kept only while a session is active, the player is not a pending late joiner,
        // and a team is assigned.
        if (!SessionActive || _hostLateJoiners.Contains(platformId) || entry.Team == MilsimTeam.Unassigned) entry.IsReady = false;
        entry.HostAssignedAt = GalriBexClock.Now;
        DiagnosticsTelemetry.Event("milsim", "loadout_assigned", "info", entry.Name + " -> " + entry.LoadoutName);
        MarkDirty();
    }

    /// <summary>
    /// Joins x, y and z in round-trip "R" format with invariant culture, so no locale can add comma
    /// decimals, then the sanitized level name, all separated by U+001F. TryParseSetupPosition
    /// reverses this.
    /// </summary>
    private static string EncodeSetupPosition(Vector3 position, string levelName) => string.Join(
        '\u001F',
        position.x.ToString("R", CultureInfo.InvariantCulture), position.y.ToString("R", CultureInfo.InvariantCulture),
        position.z.ToString("R", CultureInfo.InvariantCulture), Sanitize(levelName));

    /// <summary>
    /// Needs at least three parseable floats. The level field is optional and falls back to an
    /// empty string. A null input splits into one part and fails, leaving position at zero.
    /// </summary>
    private static bool TryParseSetupPosition(string encoded, out Vector3 position, out string levelName)
    {
        position = Vector3.zero; levelName = ""; var parts = (encoded ?? "").Split('\u001F');
        if (parts.Length < 3 || !float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out var x) ||
            !float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out var y) ||
            !float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out var z)) return false;
        position = new Vector3(x, y, z); levelName = parts.Length >= 4 ? parts[3] : ""; return true;
    }
    /// <summary>
    /// The host places the point at once. A non-host with setup rights sends the encoded feet
    /// position and scene instead, and gets true meaning the request was sent, not that a point
    /// exists.
    /// </summary>
    internal static bool AddPointHere(out string result)
    {
        if (!CanManage)
        {
            if (CanEditServerSetup && TryGetLocalFeetPosition(out var setupPosition))
            {
                FusionSyncCompat.SendMilsimRequest(24, 0, "", 0, 0, EncodeSetupPosition(setupPosition, _currentScene));
                result = "Objective placement sent to host";
                return true;
            }
            result = "Only the lobby host can place points";
            return false;
        }
        if (!TryGetLocalFeetPosition(out var position)) { result = "Player rig not found"; return false; }
        return AddPointAt(position, _currentScene, out result);
    }

    private static bool AddPointAt(Vector3 position, string levelName, out string result)
    {
        // The letter comes from the current point count modulo 26, not the Id. A 27th point is
        // named "Point A" again, and names can repeat after removals. Ids keep rising through
        // _nextPointId.
        var point = new MilsimPoint { Id = _nextPointId++, Name = $"Point {(char)('A' + _points.Count % 26)}", Owner = MilsimTeam.Unassigned, CapturedBy = "", X = position.x, Y = position.y, Z = position.z, LevelName = string.IsNullOrWhiteSpace(levelName) ? _currentScene : Sanitize(levelName) };
        _points.Add(point); result = point.Name + " placed at your position"; DiagnosticsTelemetry.Event("milsim", "point_placed", "info", point.Name + " @ " + point.LevelName); MarkDirty(); return true;
    }

    /// <summary>
    /// Host only, with no forwarding path. It steps the owner with Next(), drops the point's
    /// ticket-income entry, and records "host" as capturer.
    /// </summary>
    internal static bool CyclePointOwner(MilsimPoint point, out string result)
    {
        if (!CanManage) { result = "Points are captured by standing next to them"; return false; }
        if (point == null) { result = "No point selected"; return false; }
        point.Owner = point.Owner.Next(); _pointTicketIncome.Remove(point.Id); point.CapturedBy = "host"; result = point.Name + " -> " + point.Owner.DisplayName(); MarkDirty(); return true;
    }

    internal static bool SetPointOwner(MilsimPoint point, MilsimTeam owner, out string result)
    {
        if (!CanManage)
        {
            if (CanEditServerSetup && point != null)
            {
                // Sends the point's id, name and the owner's integer value. The host resolves the
                // point and applies the change.
                FusionSyncCompat.SendMilsimRequest(25, (ulong)point.Id, point.Name, (int)owner, 0, "");
                result = "Objective owner change sent to host";
                return true;
            }
            result = "Only the lobby host can set objective owners";
            return false;
        }
        if (point == null) { result = "No point selected"; return false; }
        point.Owner = owner; _pointTicketIncome.Remove(point.Id); point.CapturedBy = "host"; result = point.Name + " assigned to " + owner.DisplayName(); MarkDirty(); return true;
    }

    internal static bool RemovePoint(MilsimPoint point, out string result)
    {
        if (!CanManage)
        {
            if (CanEditServerSetup && point != null)
            {
                FusionSyncCompat.SendMilsimRequest(26, (ulong)point.Id, point.Name, 0, 0, "");
                result = "Objective removal sent to host";
                return true;
            }
            result = "Only the lobby host can remove points";
            return false;
        }
        // List.Remove returns false for a point no longer in _points, so a stale reference gets
        // the same message as a null one.
        if (point == null || !_points.Remove(point)) { result = "No point selected"; return false; }
        result = point.Name + " removed"; _pointTicketIncome.Remove(point.Id); MarkDirty(); return true;
    }

    /// <summary>
    /// Capture tick, run at most every 0.2 s. It has three paths: a full reset when there is no
    /// session or no points, a display-only path for networked clients, and a host path that
    /// simulates and broadcasts.
    /// </summary>
    private static void UpdateCaptures()
    {
        if (!SessionActive || _points.Count == 0)
        {
            _pointTicketIncome.Clear();
            if (_captures.Count > 0) _captures.Clear();
            if (_contestedPoints.Count > 0) _contestedPoints.Clear();
            if (!string.IsNullOrEmpty(CaptureLabel) || CaptureProgress01 > 0f) ClearCaptureHud();
            // Zeroing the timers lets the next active session tick at once. A null last payload
            // never equals a real one, so the first payload is always sent.
            _nextCaptureUpdateAt = 0f; _lastCaptureUpdateAt = 0f; _nextCaptureSyncAt = 0f; _lastCaptureSyncPayload = null;
            return;
        }
        float now = GalriBexClock.Now; if (now < _nextCaptureUpdateAt) return;
        _nextCaptureUpdateAt = now + 0.2f;
        // Clients keep no local capture logic. If more than 3 s pass after a received sync, they
        // drop stale progress. Until the first sync arrives, _lastCaptureSyncAt is 0 and no
        // timeout applies.
        if (FusionSyncModule.NetworkActive && !CanManage)
        {
            _pointTicketIncome.Clear();
            if (_lastCaptureSyncAt > 0f && now - _lastCaptureSyncAt > 3f) { _captures.Clear(); _contestedPoints.Clear(); PerformanceDiagnostics.Increment("capture.sync_timeouts", 1); }
            UpdateCaptureHud(); return;
        }
        // The first tick assumes 0.2 s. Later ticks clamp the real gap to between 0 and 0.5 s, so
        // a 2 s stall adds only 0.5 s of progress.
        float delta = _lastCaptureUpdateAt > 0f ? Mathf.Clamp(now - _lastCaptureUpdateAt, 0f, 0.5f) : 0.2f; _lastCaptureUpdateAt = now;
        // Contested flags are rebuilt each tick by UpdatePointCapture. Presences must be collected
        // first because that method reads _presenceBuffer.
        _contestedPoints.Clear();
        CollectCapturePresences();
        foreach (var point in _points) { UpdatePointTicketIncome(point, now); UpdatePointCapture(point, delta); }
        UpdateCaptureHud();
        PerformanceDiagnostics.Increment("capture.host_ticks", 1); PerformanceDiagnostics.Gauge("capture.presences", _presenceBuffer.Count); PerformanceDiagnostics.Gauge("capture.active_progress", _captures.Count);
        if (FusionSyncModule.NetworkActive)
        {
            string payload = EncodeCaptureState();
            // Sends when the payload changes, or at least once per second as a heartbeat. That
            // keeps clients inside their 3 s timeout even when nothing changes.
            if (!string.Equals(payload, _lastCaptureSyncPayload, StringComparison.Ordinal) || now >= _nextCaptureSyncAt)
            {
                FusionSyncCompat.SendCaptureState(_currentScene, payload); _lastCaptureSyncPayload = payload; _nextCaptureSyncAt = now + 1f;
                PerformanceDiagnostics.Increment("capture.sync_sent", 1); PerformanceDiagnostics.Gauge("capture.sync_payload_chars", payload.Length);
            }
        }
    }

    /// <summary>
    /// Each entry is "id,team,progress,contested", and entries are joined by "|". For example,
    /// point 3 held by team 2 at 4.25 s while contested gives "3,2,4.25,1". Contested points with
    /// no progress are sent as "id,0,0,1". Progress is rounded to three decimals, and no entries
    /// gives an empty string.
    /// </summary>
    private static string EncodeCaptureState()
    {
        var invariant = CultureInfo.InvariantCulture; var fields = new List<string>(_captures.Count + _contestedPoints.Count);
        foreach (var entry in _captures) fields.Add(string.Join(",", entry.Key.ToString(invariant), ((int)entry.Value.Team).ToString(invariant), entry.Value.Progress.ToString("0.###", invariant), _contestedPoints.Contains(entry.Key) ? "1" : "0"));
        foreach (int pointId in _contestedPoints) if (!_captures.ContainsKey(pointId)) fields.Add(pointId.ToString(invariant) + ",0,0,1");
        return string.Join("|", fields);
    }
    /// <summary>
    /// Used only by non-host clients in the same scene. Each call replaces all capture state, and
    /// it resets the timeout clock even for an empty payload.
    /// </summary>
    internal static void ReceiveCaptureState(string levelName, string payload)
    {
        if (!SessionActive || CanManage || levelName != _currentScene) return;
        _captures.Clear(); _contestedPoints.Clear(); _lastCaptureSyncAt = GalriBexClock.Now;
        if (!string.IsNullOrWhiteSpace(payload))
        {
            var invariant = CultureInfo.InvariantCulture;
            foreach (var encoded in payload.Split('|'))
            {
                // Entries without exactly four fields, or with an unparseable number, are skipped
                // one by one, so the rest of the payload still applies.
                var fields = encoded.Split(','); if (fields.Length != 4 || !int.TryParse(fields[0], NumberStyles.Integer, invariant, out var pointId) || !int.TryParse(fields[1], NumberStyles.Integer, invariant, out int rawTeam) || !float.TryParse(fields[2], NumberStyles.Float, invariant, out float progress)) continue;
                // Team 0 from contested-only entries fails this check, so those entries only set
                // the contested flag. Progress is clamped to the hold time.
                if (rawTeam >= 1 && rawTeam <= 4) _captures[pointId] = new PointCapture { Team = (MilsimTeam)rawTeam, Progress = Mathf.Clamp(progress, 0f, CaptureHoldSeconds) };
                if (fields[3] == "1") _contestedPoints.Add(pointId);
            }
        }
        PerformanceDiagnostics.Increment("capture.sync_received", 1); PerformanceDiagnostics.Gauge("capture.sync_payload_chars", payload?.Length ?? 0);
        UpdateCaptureHud();
    }

    /// <summary>
    /// Adds the local player using the current scene, and each peer that has a position using the
    /// peer's own level name. Every presence must be deployed, on a team, and combat-effective.
    /// </summary>
    private static void CollectCapturePresences()
    {
        _presenceBuffer.Clear();
        var localTeam = GetLocalTeam();
        if (IsLocalDeployed && localTeam != MilsimTeam.Unassigned && IsCombatEffective(MedicalModule.LocalProfile.State) && TryGetLocalFeetPosition(out var localPosition)) _presenceBuffer.Add(new CapturePresence { Team = localTeam, Position = localPosition, Level = _currentScene });
        foreach (var peer in FusionSyncModule.Peers) if (peer.HasPosition) { var team = GetTeam(peer.PlatformId); if (IsPlayerDeployed(peer.PlatformId) && team != MilsimTeam.Unassigned && IsCombatEffective(peer.MedicalState)) _presenceBuffer.Add(new CapturePresence { Team = team, Position = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ), Level = peer.LevelName }); }
    }

    /// <summary>
    /// Counts presences inside the point by team and by side, where only sides 1 and 2 are counted.
    /// The side with more players controls. A tie, including 0 to 0, gives side 0. For example, 3
    /// side-1 players against 1 side-2 player makes side 1 control with count 3. Against a side-2
    /// owner, the capture completes with the reason "3v1 majority".
    /// </summary>
    private static void UpdatePointCapture(MilsimPoint point, float deltaTime)
    {
        // The count arrays are shared across points and indexed by the team or side value, so they
        // are zeroed for each point.
        for (int i=0;i<_teamCounts.Length;i++) _teamCounts[i]=0; for(int i=0;i<_sideCounts.Length;i++) _sideCounts[i]=0;
        foreach (var presence in _presenceBuffer) { if (presence.Level != point.LevelName || !IsInsidePoint(presence.Position, point)) continue; _teamCounts[(int)presence.Team]++; int side=MilsimFactions.GetSide(presence.Team); if (side is 1 or 2) _sideCounts[side]++; }
        int controllingSide = _sideCounts[1] > _sideCounts[2] ? 1 : _sideCounts[2] > _sideCounts[1] ? 2 : 0; int count= controllingSide == 0 ? _sideCounts[1] : _sideCounts[controllingSide];
        if (count == 0) { _captures.Remove(point.Id); return; }
        // A non-empty tie marks the point contested and leaves any progress untouched, so it
        // pauses rather than resets.
        if (controllingSide == 0) { _contestedPoints.Add(point.Id); return; }
        // When the controlling side already owns the point, any attack progress is discarded.
        if (MilsimFactions.GetSide(point.Owner) == controllingSide) { _captures.Remove(point.Id); return; }
        // OrderByDescending is stable, so when teams tie on head count the first team from
        // GetSideTeams wins.
        var capturingTeam = MilsimFactions.GetSideTeams(controllingSide).OrderByDescending(team => _teamCounts[(int)team]).FirstOrDefault();
        // Progress restarts only when the other side held it. A different team of the same side
        // keeps the existing entry and its Team, but completion below credits capturingTeam.
        if (!_captures.TryGetValue(point.Id, out var progress) || MilsimFactions.GetSide(progress.Team) != controllingSide) { progress = new PointCapture { Team = capturingTeam }; _captures[point.Id]=progress; }
        // Progress stops at the hold time. Without manage rights it stays there and no ownership
        // change happens.
        progress.Progress += deltaTime; if (progress.Progress < CaptureHoldSeconds) return; progress.Progress = CaptureHoldSeconds; if (!CanManage) return;
        _captures.Remove(point.Id); int defendingSide = MilsimFactions.GetSide(point.Owner); int defenders = defendingSide is 1 or 2 ? _sideCounts[defendingSide] : 0;
        CapturePointInternal(point.Id, capturingTeam, $"{count}v{defenders} majority");
    }

    /// <summary>
    /// The test uses a vertical cylinder. Horizontal distance is compared squared against
    /// CaptureRadius, and height against the larger of the radius and 3. With a radius of 2, a
    /// player within 2 m horizontally and 3 m vertically counts.
    /// </summary>
    private static bool IsInsidePoint(Vector3 position, MilsimPoint point)
    {
        float dx = position.x-point.X, dz=position.z-point.Z, dy=Mathf.Abs(position.y-point.Y), r=CaptureRadius;
        return dx*dx+dz*dz <= r*r && dy <= Mathf.Max(r, 3f);
    }
    /// <summary>
    /// The enum overload serves the local player. The string overload compares peer states to the
    /// enum names, and any other string counts as effective.
    /// </summary>
    private static bool IsCombatEffective(MedicalState state) => state != MedicalState.Dead && state != MedicalState.Respawning && state != MedicalState.Incapacitated;
    private static bool IsCombatEffective(string medicalState) => medicalState != nameof(MedicalState.Dead) && medicalState != nameof(MedicalState.Respawning) && medicalState != nameof(MedicalState.Incapacitated);

    /// <summary>
    /// The HUD shows the nearest point containing the local player, measured by squared horizontal
    /// distance. With no progress, it shows CONTESTED when the owner is not allied or the point is
    /// contested, and otherwise clears. With progress, it shows CONTESTED, CAPTURING for allied
    /// progress, or LOSING.
    /// </summary>
    private static void UpdateCaptureHud()
    {
        var localTeam = GetLocalTeam(); if (localTeam == MilsimTeam.Unassigned || !IsCombatEffective(MedicalModule.LocalProfile.State) || !TryGetLocalFeetPosition(out var localPosition)) { ClearCaptureHud(); return; }
        MilsimPoint point = null; float bestDistance = float.MaxValue;
        foreach (var candidate in _points) { if (candidate.LevelName != _currentScene || !IsInsidePoint(localPosition,candidate)) continue; float dx=localPosition.x-candidate.X,dz=localPosition.z-candidate.Z,d=dx*dx+dz*dz; if(d<bestDistance){bestDistance=d;point=candidate;} }
        if (point == null) { ClearCaptureHud(); return; }
        _captures.TryGetValue(point.Id, out var progress); bool contested=_contestedPoints.Contains(point.Id);
        if (progress == null) { if (!MilsimFactions.AreAllied(point.Owner, localTeam) || contested) { CaptureLabel = point.Name; CaptureVerb = "CONTESTED"; CaptureProgress01 = 0f; } else ClearCaptureHud(); return; }
        CaptureLabel = point.Name; CaptureProgress01 = Mathf.Clamp01(progress.Progress/CaptureHoldSeconds); CaptureVerb = contested ? "CONTESTED" : MilsimFactions.AreAllied(progress.Team, localTeam) ? "CAPTURING" : "LOSING";
        // Haptics pulse once per whole second of allied, uncontested progress, and more strongly
        // at completion. Moving to a different point resets the tracked second.
        if (MilsimFactions.AreAllied(progress.Team, localTeam) && !contested) { int second = Mathf.FloorToInt(progress.Progress); if (_hapticPointId != point.Id) { _hapticPointId = point.Id; _lastHapticSecond = -1; } if (second != _lastHapticSecond) { _lastHapticSecond = second; PulseHaptics(progress.Progress >= CaptureHoldSeconds ? 1f : 0.4f); } }
    }

    /// <summary>
    /// Restores the default verb and sets haptic tracking to -1, so the next point pulses from its
    /// first second.
    /// </summary>
    private static void ClearCaptureHud() { CaptureProgress01=0f; CaptureLabel=""; CaptureVerb="CAPTURING"; _hapticPointId=-1; _lastHapticSecond=-1; }

    /// <summary>
    /// Needs setup rights. A non-host first tries to forward the value as a co-host rule. Otherwise
    /// the value is validated, rounded and clamped to 0–10000, so 12.6 becomes 13 and -5 becomes 0.
    /// </summary>
    internal static bool SetCaptureTicketReward(float value, out string result)
    {
        if (!CanEditServerSetup) { result = "Host Access required"; return false; }
        if (!CanManage && TryForwardCoHostRule("capture_ticket_reward", "Capture ticket reward", value, out result)) return true;
        if (!CanSetNumericRule(value, out result)) return false;
        MilsimRules.CaptureTicketReward = Mathf.Clamp(Mathf.RoundToInt(value), 0, 10000);
        MarkDirty();
        result = $"Capture ticket reward: {MilsimRules.CaptureTicketReward}";
        return true;
    }

    /// <summary>
    /// Does nothing when the point is missing or already owned by the team. The playerName text is
    /// stored as CapturedBy and shown in the log, and it can be a reason string such as "3v1
    /// majority".
    /// </summary>
    private static void CapturePointInternal(int pointId, MilsimTeam team, string playerName)
    {
        var point = _points.FirstOrDefault(p => p.Id == pointId); if (point == null || point.Owner == team) return;
        point.Owner = team; _pointTicketIncome.Remove(point.Id); UpdatePointTicketIncome(point, GalriBexClock.Now);
        if (SessionActive && !GameOverActive && MilsimFactions.IsActive(team) && MilsimRules.RespawnTokensEnabled && MilsimRules.CaptureTicketReward > 0)
        {
            // Every active team on the capturing side gets the reward. The sum is computed as a
            // long and capped at int.MaxValue, so it cannot wrap negative.
            int side = MilsimFactions.GetSide(team); foreach (var allied in MilsimFactions.ActiveTeams.Where(t => MilsimFactions.GetSide(t) == side)) _teamTokens[(int)allied] = (int)Math.Min(int.MaxValue, (long)_teamTokens[(int)allied] + MilsimRules.CaptureTicketReward);
            MatchRecordModule.RecordTicketChange(team, MilsimRules.CaptureTicketReward, GetTeamTokens(team), "capture", point.Id); DiagnosticsTelemetry.Event("milsim", "capture_ticket_reward", "info", $"{point.Id} | {team} | +{MilsimRules.CaptureTicketReward} | {GetTeamTokens(team)}");
        }
        point.CapturedBy = playerName ?? "";
        string message = $"{point.Name} captured by {team.DisplayName()} ({playerName})";
        MelonLogger.Msg("[Milsim] " + message); DiagnosticsTelemetry.Event("milsim", "point_captured", "info", message); MarkDirty();
    }

    /// <summary>
    /// Follows the same host-or-forward pattern as AddPointHere, and also sends the team's integer
    /// value.
    /// </summary>
    internal static bool AddRespawnHere(MilsimTeam team, out string result)
    {
        if (!CanManage)
        {
            if (CanEditServerSetup && TryGetLocalFeetPosition(out var setupPosition))
            {
                FusionSyncCompat.SendMilsimRequest(27, 0, "", (int)team, 0, EncodeSetupPosition(setupPosition, _currentScene));
                result = "Spawn placement sent to host";
                return true;
            }
            result = "Only the lobby host can manage respawns";
            return false;
        }
        if (!TryGetLocalFeetPosition(out var position)) { result = "Player rig not found"; return false; }
        return AddRespawnAt(team, position, _currentScene, out result);
    }

    /// <summary>
    /// Rejects new spawns once there are 128, and rejects other levels. The stored position is the
    /// ground position found by TrySetupGround, not the raw feet position.
    /// </summary>
    private static bool AddRespawnAt(MilsimTeam team, Vector3 position, string levelName, out string result)
    {
        if (_respawns.Count >= 128)
        {
            result = "Spawn limit is 128";
            return false;
        }
        if (levelName != _currentScene || !TrySetupGround(position, out var safePosition, false))
        {
            result = "No safe ground in the current level";
            return false;
        }
        position = safePosition;
        var point = new MilsimRespawnPoint { Id = _nextRespawnId++, Name = BuildDefaultSpawnName(team), Team = team, X = position.x, Y = position.y, Z = position.z, LevelName = string.IsNullOrWhiteSpace(levelName) ? _currentScene : Sanitize(levelName) };
        _respawns.Add(point);
        result = point.Name + " set at your position"; DiagnosticsTelemetry.Event("milsim", "respawn_set", "info", $"{point.Name} | {team.DisplayName()} @ {point.LevelName}"); MarkDirty(); return true;
    }

    internal static bool RemoveRespawn(MilsimRespawnPoint spawn, out string result)
    {
        // Rally spawns are refused before any permission check, so they are never forwarded
        // either.
        if (spawn?.IsRally == true) { result = "Use the squad leader rally removal action within 4 m"; return false; }
        if (!CanManage)
        {
            if (CanEditServerSetup && spawn != null)
            {
                FusionSyncCompat.SendMilsimRequest(28, (ulong)spawn.Id, GetSpawnName(spawn), 0, 0, "");
                result = "Spawn removal sent to host";
                return true;
            }
            result = "Only the lobby host can manage respawns";
            return false;
        }
        if (spawn == null || !_respawns.Remove(spawn)) { result = "No respawn selected"; return false; }
        // Clears the local selection so it does not point at a deleted spawn.
        if (_selectedLocalSpawnId == spawn.Id) _selectedLocalSpawnId = 0;
        result = GetSpawnName(spawn) + " removed"; MarkDirty(); return true;
    }

    /// <summary>
    /// A non-host forwards only the sanitized name. The host then trims it, cuts it to 24
    /// characters and trims again, and rejects empty names or duplicates.
    /// </summary>
    internal static bool RenameRespawn(MilsimRespawnPoint spawn, string name, out string result)
    {
        if (!CanManage)
        {
            if (CanEditServerSetup && spawn != null)
            {
                FusionSyncCompat.SendMilsimRequest(29, (ulong)spawn.Id, GetSpawnName(spawn), 0, 0, Sanitize(name));
                result = "Spawn rename sent to host";
                return true;
            }
            result = "Only the lobby host can rename respawns";
            return false;
        }
        if (spawn == null || !_respawns.Contains(spawn)) { result = "No respawn selected"; return false; }
        name = Sanitize(name).Trim(); if (name.Length > 24) name = name.Substring(0, 24).Trim(); if (string.IsNullOrWhiteSpace(name)) { result = "Spawn name cannot be empty"; return false; }
        // Duplicates are checked case-insensitively against display names. A custom name equal to
        // another spawn's default name, such as "Blue Spawn 4", is also rejected.
        if (_respawns.Any(candidate => candidate.Id != spawn.Id && string.Equals(GetSpawnName(candidate), name, StringComparison.OrdinalIgnoreCase))) { result = "A spawn named " + name + " already exists"; return false; }
        spawn.Name = name; result = "Spawn renamed to " + name; DiagnosticsTelemetry.Event("milsim", "respawn_renamed", "info", $"{spawn.Id} -> {name}"); MarkDirty(); return true;
    }

    internal static MilsimRespawnPoint GetRespawn(int id) => _respawns.FirstOrDefault(spawn => spawn.Id == id);
    internal static string GetSpawnName(MilsimRespawnPoint spawn) { if (spawn == null) return "Unknown spawn"; return string.IsNullOrWhiteSpace(spawn.Name) ? $"{spawn.Team.DisplayName()} Spawn {spawn.Id}" : spawn.Name; }
    /// <summary>
    /// Lists spawns in the current scene that are neutral or allied, with the chosen team's own
    /// spawns first, then ordered by name. forSelection switches between the selected team and the
    /// current team.
    /// </summary>
    internal static List<MilsimRespawnPoint> GetLocalSpawnChoices(bool forSelection = true)
    {
        var team = forSelection ? GetSelectedTeam() : GetLocalTeam();
        return _respawns
            .Where(spawn => spawn.LevelName == _currentScene && (spawn.Team == MilsimTeam.Unassigned || MilsimFactions.AreAllied(spawn.Team, team)))
            .OrderBy(spawn => spawn.Team == team ? 0 : 1).ThenBy(GetSpawnName, StringComparer.OrdinalIgnoreCase).ToList();
    }

    internal static bool SelectRespawn(MilsimRespawnPoint spawn, out string result)
    {
        if (!CanSelectRespawn(spawn, out result, true)) return false;
        // A pending late-join deployment is cancelled only when the choice actually changes.
        // Reselecting the same spawn keeps it.
        if (_selectedLocalSpawnId != spawn.Id) CancelPendingLateJoinDeployment("Spawn selection changed");
        _selectedLocalSpawnId = spawn.Id; SpawnSelectionStatus = GetSpawnName(spawn); StateVersion++; ResumeAutomaticDeployment();
        result = "Selected " + GetSpawnName(spawn);
        DiagnosticsTelemetry.Event("milsim", "selected_spawn_changed", "info", $"{spawn.Id} | {GetSpawnName(spawn)} | rally {spawn.IsRally}"); return true;
    }

    /// <summary>
    /// Checks run in order and the first failure's message is returned. A rally must be Ready, have
    /// spawns remaining, and be outside the _rallySkipUntil window. Every spawn then fails if
    /// enemies threaten it, and a rally also fails when EnemiesNearby is set.
    /// </summary>
    internal static bool CanSelectRespawn(MilsimRespawnPoint spawn, out string result, bool forSelection = true)
    {
        result = "That spawn is not available to you";
        if (spawn == null || spawn.LevelName != _currentScene) return false;
        var team = forSelection ? GetSelectedTeam() : GetLocalTeam();
        if (team == MilsimTeam.Unassigned) { result = "Choose a team first"; return false; }
        if (spawn.Team != MilsimTeam.Unassigned && !MilsimFactions.AreAllied(spawn.Team, team)) { result = "That spawn belongs to another faction"; return false; }
        if (spawn.IsRally && (spawn.RallyState != RallyDamageState.Ready || spawn.RallySpawnsRemaining <= 0 || GalriBexClock.Now < _rallySkipUntil)) { result = spawn.RallyState == RallyDamageState.Disabled ? "Rally damaged" : "That rally is unavailable"; return false; }
        if ((spawn.IsRally && spawn.EnemiesNearby) || IsSpawnThreatenedForTeam(spawn, team, GetLocalId())) { result = "Enemy too close to that spawn"; return false; }
        result = "Available"; return true;
    }
}
