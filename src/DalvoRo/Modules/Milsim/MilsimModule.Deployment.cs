/*
 * Runs the deployment handshake, the placement of a late-joining player and the saved match
 * setups. A deploy starts with a random token, and `AdmitDeployment` turns it into an `Admission`
 * on the managing side. The side that requested it retries until the roster echoes the token.
 * After placement, `RequestDeploymentFinish` queues a finish that `UpdateDeploymentCompletions`
 * resends every 0.75 s until the roster shows the negated token. Shared static fields carry every
 * in-flight token, deadline and identity. Match setups are captured, auto-saved after a one-second
 * debounce, reloaded from a JSON file in the MelonLoader user-data folder, and applied back onto
 * points, spawns, vehicles and the roster.
 */
using System.Security.Cryptography;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using DalvoRo.Modules.FusionSync;
namespace DalvoRo.Modules.Milsim;
internal static partial class MilsimModule
{
    /// <summary>
    /// Searches a 3×3 grid in the rotation's frame for parking. Lanes step 12 m forward and slots
    /// sit at 0, −12 or +12 m sideways, with the centre slot of each lane tried first. The first
    /// ground hit whose 6×4×10 m box, raised 2.3 m, overlaps nothing wins. For example, lane 1 and
    /// slot 2 test the local offset (12, 0, 12).
    /// </summary>
    private static bool TryFindInitialVehicleParking(Vector3 proposed, Quaternion rotation,
        out Vector3 ground)
    {
        for (var lane = 0; lane < 3; lane++)
            for (var slot = 0; slot < 3; slot++)
            {
                float sideways = slot == 1 ? -12f : slot == 2 ? 12f : 0f;
                if (TrySetupGround(proposed + rotation * new Vector3(sideways, 0f, lane * 12f),
                        out ground, false) && !Physics.CheckBox(ground + Vector3.up * 2.3f,
                        new Vector3(3f, 2f, 5f), rotation, -5, QueryTriggerInteraction.Ignore))
                    return true;
            }

        // When all nine spots fail, the caller still gets the unchanged proposed position along
        // with false.
        ground = proposed;
        return false;
    }

    private static void ReportInitialFailure(string reason)
    {
        _initialVehicleFailed++;
        // The status line reads, for example, "2 spawned, 1 failed: reason", using the running
        // success and failure counts.
        InitialVehicleStatus =
            $"{_initialVehicleSuccess} spawned, {_initialVehicleFailed} failed: {reason}";
        PushRequestNotice(GetLocalId(), reason, MilsimNoticeKind.Warning);
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "initial_vehicle_failed", "warning",
            reason);
        MarkDirty();
    }

    private static void RequestDeploymentFinish(bool used) =>
        RequestDeploymentFinish(_deployToken, used);

    /// <summary>
    /// Queues the finish for one token, and a token of zero or below is ignored. A used finish has
    /// succeeded in placing the player. It is kept apart together with the identity it was placed
    /// under, and it replaces any pending unused finish for the same token.
    /// </summary>
    private static void RequestDeploymentFinish(int token, bool used)
    {
        if (token <= 0) return;
        if (used)
        {
            _placedFinishToken = token;
            _placedFinishIdentity = DeploymentIdentity();
            _nextPlacedFinishAt = 0f;
            if (_finishToken == token) _finishToken = 0;
            UpdateDeploymentCompletions();
            return;
        }
        // An unused finish never overrides a placed finish that is already pending for the same
        // token.
        if (_placedFinishToken == token) return;
        _finishToken = token; _finishUsed = used; _nextFinishAt = 0f;
        // An unused finish stops being resent 15 s after it was queued, and the first attempt
        // happens immediately because the next-attempt time is reset to 0.
        _finishDeadline = GalriBexClock.Now + 15f;
        UpdateDeploymentCompletions();
    }

    /// <summary>
    /// Settles one player's deployment on the managing side. When `confirmed` is false, only the
    /// admission's one-time effects are applied and the entry is kept.
    /// </summary>
    private static void FinishDeployment(ulong player, int token, bool used, bool confirmed = true)
    {
        if (!CanManage || token <= 0) return;
        // A player who can no longer participate is always treated as not having used the
        // deployment.
        used &= GalriBexInstallModule.CanParticipate(player);
        if (!Admissions.TryGetValue(player, out var admission) || admission.Token != token)
        {
            if (!used)
            {
                // A stale or unknown token that was not used is still committed to history, so a
                // later admit with the same token is rejected.
                _deploymentHistory.TryCommit(player, token);
                // The negated token, for example −5 for token 5, is what clients watch in the
                // roster to know their finish landed.
                if (!Admissions.ContainsKey(player) && _teams.TryGetValue(player, out var terminal))
                    terminal.DeployToken = -token;
                MarkDirty();
            }
            return;
        }
        if (!admission.Consumed)
        {
            // Rally bookkeeping receives 1 for a used deployment and 2 for an unused one.
            if (GetRespawn(admission.Spawn) is { IsRally: true } rallySpawn)
                ApplyRallySpawn(player, rallySpawn.Id, token, used ? 1 : 2);
            // Only the respawn-token charge depends on `used`. `Consumed` is set on both paths, so
            // these effects run at most once per admission.
            if (used) ProcessRespawnToken(admission.Team); admission.Consumed = true;
        }
        if (!confirmed)
        {
            MarkDirty();
            return;
        }
        Admissions.Remove(player);
        // The roster token is negated only if it still holds this token, so a newer deployment's
        // token is left alone.
        if (_teams.TryGetValue(player, out var roster) && roster.DeployToken == token) roster.DeployToken = -token;
        if (used && confirmed)
        {
            _hostLateJoiners.Remove(player);
            MilsimStagingModule.RefreshAdmissionVisibility();
            Diagnostics.DiagnosticsTelemetry.Event("milsim", "deployment_completed",
                "info", $"{player} | {token}");
        }
        MarkDirty();
    }

    /// <summary>
    /// Called every update and directly from `RequestDeploymentFinish`. It drives the placed and
    /// unused finish queues at 0.75 s intervals, then on the managing side it expires admissions
    /// that have passed their deadline.
    /// </summary>
    private static void UpdateDeploymentCompletions()
    {
        if (_placedFinishToken > 0 && GalriBexClock.Now >= _nextPlacedFinishAt)
        {
            _nextPlacedFinishAt = GalriBexClock.Now + 0.75f;
            // A placed finish is dropped if the match, team or loadout changed since placement,
            // because it no longer describes this player.
            if (_placedFinishIdentity != DeploymentIdentity()) _placedFinishToken = 0;
            else if (CanManage)
            {
                FinishDeployment(GetLocalId(), _placedFinishToken, true);
                // While the local id is still listed as a late joiner, the placed finish stays
                // queued and is retried on the next interval.
                if (!_hostLateJoiners.Contains(GetLocalId()))
                    _placedFinishToken = 0;
            }
            else if (_teams.TryGetValue(GetLocalId(), out var roster) &&
                roster.DeployToken == -_placedFinishToken &&
                !_hostLateJoiners.Contains(GetLocalId()))
                _placedFinishToken = 0;
            else FusionSyncCompat.SendMilsimRequest(36,
                GetLocalId(), "", _placedFinishToken, 1, SessionMatchId);
        }
        // The unused finish queue follows the same pattern, except that it has its own 15 s
        // deadline and sends its `used` flag as 1 or 0.
        if (_finishToken > 0 && GalriBexClock.Now >= _nextFinishAt)
        {
            _nextFinishAt = GalriBexClock.Now + 0.75f;
            if (GalriBexClock.Now >= _finishDeadline && !_finishUsed) _finishToken = 0;
            else if (CanManage)
            {
                FinishDeployment(GetLocalId(), _finishToken, _finishUsed);
                _finishToken = 0;
            }
            else if (_teams.TryGetValue(GetLocalId(), out var roster) &&
                roster.DeployToken == -_finishToken)
                _finishToken = 0;
            else FusionSyncCompat.SendMilsimRequest(36, GetLocalId(), "",
                _finishToken, _finishUsed ? 1 : 0, SessionMatchId);
        }
        if (!CanManage) return;
        // Admissions left unconsumed after 30 s are charged as used but not confirmed. The loop
        // walks a snapshot, so changes to `Admissions` during the calls cannot break it.
        foreach (var entry in Admissions.ToArray())
            if (!entry.Value.Consumed && GalriBexClock.Now >= entry.Value.Deadline)
                FinishDeployment(entry.Key, entry.Value.Token, true, false);
    }

    /// <summary>
    /// Drops every local deployment intent once the player's team or loadout no longer matches, and
    /// cancels any pending late join with the message for changed affiliation.
    /// </summary>
    private static void InvalidateLocalAffiliation()
    {
        CancelPendingLateJoinDeployment("affiliation_changed");
        _finishToken = 0;
        FinishRallySpawn(false);
        _selectedLocalSpawnId = 0;
        _pendingFreshDeploymentLoadoutAt = -1f;
        ClearLocalLoadoutIntent();
        ClearLocalReadyIntent();
        SquadRadioModule.OnSceneReady();
    }

    /// <summary>
    /// Produces a string such as "match|2|Rifleman". `AdmitDeployment` rebuilds the same format
    /// from the roster, so any change of match, team or loadout breaks the match.
    /// </summary>
    private static string DeploymentIdentity() =>
        SessionMatchId + "|" + ((int)GetLocalTeam()) + "|" + GetLocalLoadoutName();

    /// <summary>
    /// Validates and records one admission on the managing side. Any failed check returns without
    /// changing state, and only some of them notify the player.
    /// </summary>
    private static void AdmitDeployment(ulong player, int token, int selected, string identity)
    {
        if (!CanManage || !SessionActive || GameOverActive || token <= 0) return;
        if (!GalriBexInstallModule.CanParticipate(player))
            return;
        if (!_teams.TryGetValue(player, out var entry)) return;
        // Each token can be admitted once, so resent requests for an already-committed token are
        // ignored.
        if (_deploymentHistory.Contains(player, token))
            return;
        if (Admissions.TryGetValue(player, out var previousAdmission) &&
            !previousAdmission.Consumed)
        {
            PushRequestNotice(player, "Previous deployment is finishing",
                MilsimNoticeKind.Warning);
            return;
        }
        // The identity sent by the requester must match the roster's current team and loadout,
        // which rejects requests built from outdated choices.
        if (identity != $"{SessionMatchId}|{(int)entry.Team}|{entry.LoadoutName}") return;
        if (!MilsimFactions.IsActive(entry.Team) ||
            !MilsimLoadouts.IsPresetAvailable(entry.LoadoutName, entry.Team) ||
            !CanUseLoadout(player, entry.Team, entry.LoadoutName, out _) ||
            MilsimLoadouts.GetPresetItemCount(entry.LoadoutName, entry.Team) <= 0 ||
            !CanAffordLateJoinTicket(entry.Team, out _))
            return;
        // With respawn tokens on, pending admissions reserve tokens. For example, a team with 3
        // tokens and 3 unconsumed admissions cannot admit a fourth.
        if (MilsimRules.RespawnTokensEnabled &&
            GetTeamTokens(entry.Team) <= Admissions.Values.Count(pending => pending.Team == entry.Team && !pending.Consumed))
            return;
        var spawn = GetRespawn(selected);
        // The selected spawn must be the player's team's, or unassigned when the player is squad
        // leader. Otherwise the first such spawn in the list is used.
        if (spawn is not { Team: var t } ||
            !((t == MilsimTeam.Unassigned && entry.IsSquadLeader) || t == entry.Team))
            spawn = _respawns.FirstOrDefault(candidate => (candidate.Team == MilsimTeam.Unassigned && entry.IsSquadLeader) || candidate.Team == entry.Team);
        if (spawn == null)
        {
            PushRequestNotice(player, "Spawn unavailable; select another spawn",
                MilsimNoticeKind.Warning);
            return;
        }
        // Clears this player's reservations on every rally spawn before a new one is taken, so a
        // player holds at most one.
        foreach (var respawn in _respawns.Where(s => s.IsRally))
            respawn.RallyReservations.Remove(player);
        // The token is committed before the rally budget check. If the reserve fails, the token
        // stays spent and cannot be admitted again.
        if (!_deploymentHistory.TryCommit(player, token)) return;
        if (spawn.IsRally && !spawn.RallyBudget.Reserve(player, token)) return;
        entry.DeployToken = token;
        entry.DeploySpawnId = spawn.Id;
        entry.IsReady = true;
        // The admission expires 30 s after creation unless it has been consumed by then, and
        // `UpdateDeploymentCompletions` then charges it as used.
        Admissions[player] = new Admission
        {
            Token = token,
            Spawn = spawn.Id,
            Team = entry.Team,
            Deadline = GalriBexClock.Now + 30f
        };
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "deployment_admitted",
            "info", $"{player} | {token} | {spawn.Id}");
        MarkDirty();
    }

    /// <summary>
    /// Returns true only once the roster echoes `_deployToken` and the admitted spawn is still
    /// usable. Until then, it sends admit requests locally or over the network.
    /// </summary>
    private static bool TryAdmitLocalDeployment()
    {
        if (!GalriBexInstallModule.CanParticipate(GetLocalId()))
            return false;
        if (_deployIdentity != DeploymentIdentity())
        {
            CancelPendingLateJoinDeployment("Team or loadout changed; Deploy again");
            return false;
        }
        if (!_teams.TryGetValue(GetLocalId(), out var localEntry)) return false;
        // Until the host's roster echoes our token, the admit request is resent at most once per
        // 0.75 s.
        if (localEntry.DeployToken != _deployToken)
        {
            if (GalriBexClock.Now < _nextLateJoinDeployRequestAt) return false;
            _nextLateJoinDeployRequestAt = GalriBexClock.Now + 0.75f;
            if (CanManage) AdmitDeployment(GetLocalId(), _deployToken,
                _selectedLocalSpawnId, _deployIdentity);
            else FusionSyncCompat.SendMilsimRequest(34,
                GetLocalId(), "", _deployToken, _selectedLocalSpawnId, _deployIdentity);
            return false;
        }
        // The spawn is read from the roster, which can differ from the local choice if the
        // managing side fell back to another spawn.
        var spawn = GetRespawn(localEntry.DeploySpawnId);
        if (!MilsimFactions.IsActive(localEntry.Team) ||
            !MilsimLoadouts.IsPresetAvailable(localEntry.LoadoutName, localEntry.Team) ||
            !CanUseLoadout(GetLocalId(), localEntry.Team, localEntry.LoadoutName, out _) ||
            MilsimLoadouts.GetPresetItemCount(localEntry.LoadoutName, localEntry.Team) <= 0 ||
            !CanSelectRespawn(spawn, out _, false))
        {
            CancelPendingLateJoinDeployment("Spawn changed after admission; select another spawn");
            return false;
        }
        // The local selection is aligned with the spawn that was actually admitted.
        _selectedLocalSpawnId = spawn.Id;
        return true;
    }

    /// <summary>
    /// Handles an admission for placement driven by the player lifecycle. It mints its own token,
    /// gives the echo 4 s to arrive, and returns the spawn once admitted.
    /// </summary>
    private static bool TryAdmitLifecycleDeployment(out MilsimRespawnPoint? spawn)
    {
        spawn = null;
        if (!GalriBexInstallModule.CanParticipate(GetLocalId()))
            return false;
        var identity = DeploymentIdentity();
        // A new token is minted when none exists or the identity changed, and the old one is first
        // finished as unused.
        if (_lifecycleAdmissionToken == 0 || _lifecycleAdmissionIdentity != identity)
        {
            if (_lifecycleAdmissionToken > 0) RequestDeploymentFinish(_lifecycleAdmissionToken, false);
            // The result falls in the range 1 to int.MaxValue − 1, so the token is always positive
            // and passes the `token <= 0` guards.
            _lifecycleAdmissionToken = RandomNumberGenerator.GetInt32(1, int.MaxValue);
            _lifecycleAdmissionIdentity = identity;
            _lifecycleAdmissionDeadline = GalriBexClock.Now + 4f;
            _nextLifecycleAdmissionAt = 0f;
        }
        if (_teams.TryGetValue(GetLocalId(), out var admitted) &&
            admitted.DeployToken == _lifecycleAdmissionToken)
        {
            spawn = GetRespawn(admitted.DeploySpawnId);
            // An admitted spawn that can no longer be selected is released by finishing the token
            // as unused.
            if (spawn != null && CanSelectRespawn(spawn, out _, true)) return true;
            RequestDeploymentFinish(_lifecycleAdmissionToken, false);
            return false;
        }
        if (GalriBexClock.Now >= _lifecycleAdmissionDeadline)
        {
            RequestDeploymentFinish(_lifecycleAdmissionToken, false);
            return false;
        }
        // While waiting for the echo, this flag stays raised so the rest of the module knows a
        // placement is pending.
        RallyPlacementPending = true;
        if (GalriBexClock.Now >= _nextLifecycleAdmissionAt)
        {
            _nextLifecycleAdmissionAt = GalriBexClock.Now + 0.75f;
            if (CanManage) AdmitDeployment(GetLocalId(), _lifecycleAdmissionToken,
                _selectedLocalSpawnId, identity);
            else FusionSyncCompat.SendMilsimRequest(34,
                GetLocalId(), "", _lifecycleAdmissionToken, _selectedLocalSpawnId, identity);
        }
        return false;
    }

    /// <summary>
    /// Clears all deployment state at a session reset. `_deployToken` is zeroed before the cancel,
    /// so that cancel's finish request hits the `token &lt;= 0` guard and sends nothing.
    /// </summary>
    private static void ResetDeploymentTransactions()
    {
        _deploymentHistory.Clear();
        _respawnHistory.Clear();
        Admissions.Clear(); RallyShots.Clear();
        _placedFinishToken = 0; _placedFinishIdentity = null;
        _nextPlacedFinishAt = 0f; _finishToken = 0;
        _lifecycleAdmissionToken = 0; _deployToken = 0;
        _placingAdmittedDeployment = false;
        CancelPendingLateJoinDeployment("session_reset");
        _localDeploymentFailure = "";
        foreach (var entry in _teams.Values)
            entry.DeployToken = entry.DeploySpawnId = 0;
    }

    /// <summary>
    /// Does nothing unless a late join is scheduled or a request has been sent. The
    /// `affiliation_changed` code becomes a readable message, and any other reason is shown as it
    /// is.
    /// </summary>
    private static void CancelPendingLateJoinDeployment(string reason)
    {
        if (_lateJoinDeployAt < 0f && !_lateJoinDeployRequestSent)
            return;
        RequestDeploymentFinish(false);
        _localDeploymentFailure = reason == "affiliation_changed"
            ? "Team or loadout changed. Review selections and Ready again."
            : reason;
        _lateJoinDeployAt = -1f;
        _lateJoinDeployDeadline = -1f;
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        Diagnostics.DiagnosticsTelemetry.Event("milsim",
            "late_join_deploy_cancelled", "info", reason);
        StateVersion++;
    }

    /// <summary>
    /// Runs once the scheduled late-join time arrives. It waits for admission, teleports, then
    /// either retries, cancels, or finishes as used and restores the player.
    /// </summary>
    private static void UpdateLateJoinDeployment()
    {
        if (_lateJoinDeployAt < 0f || GalriBexClock.Now < _lateJoinDeployAt) return;
        // If the session ended or the team was cleared, scheduling stops without a finish request
        // or failure message.
        if (!SessionActive || GetLocalTeam() == MilsimTeam.Unassigned)
        {
            _lateJoinDeployAt = _lateJoinDeployDeadline = -1f; StateVersion++;
            return;
        }
        // While the lifecycle module is active, the deadline keeps moving 12 s ahead, so it cannot
        // expire during that time.
        if (PlayerLifecycleModule.Active)
        {
            _lateJoinDeployDeadline = GalriBexClock.Now + 12f;
            return;
        }
        var state = MedicalModule.LocalProfile.State;
        if (state is MedicalState.Incapacitated)
        {
            CancelPendingLateJoinDeployment("Waiting for respawn or recovery");
            return;
        }
        if (!TryAdmitLocalDeployment())
        {
            // The deadline covers waiting for admission as well as placement retries.
            if (GalriBexClock.Now >= _lateJoinDeployDeadline)
                CancelPendingLateJoinDeployment("Deployment unavailable; select another spawn and Deploy again");
            return;
        }
        bool deployed;
        bool permanentFailure;
        string reason;
        // The flag is set only around the teleport. The finally block clears it even if
        // `TeleportToSpawn` throws.
        _placingAdmittedDeployment = true;
        try
        {
            // The indexer is safe here because `TryAdmitLocalDeployment` has just found this
            // roster entry.
            deployed = TeleportToSpawn(GetRespawn(_teams[GetLocalId()].DeploySpawnId),
                out reason, out permanentFailure);
        }
        finally { _placingAdmittedDeployment = false; }
        if (!deployed)
        {
            if (permanentFailure)
            {
                CancelPendingLateJoinDeployment(reason);
                Diagnostics.DiagnosticsTelemetry.Event("milsim",
                    "late_join_deploy_failed", "warning", reason);
                return;
            }
            // Transient failures retry every 0.1 s until the deadline.
            // Permanent ones cancel right away.
            if (GalriBexClock.Now < _lateJoinDeployDeadline)
            {
                _lateJoinDeployAt = GalriBexClock.Now
                    + 0.1f;
                return;
            }
            _lateJoinDeployAt = -1f;
            _lateJoinDeployDeadline = -1f;
            _lateJoinDeployRequestSent = false;
            _nextLateJoinDeployRequestAt = -1f;
            RequestDeploymentFinish(false);
            _localDeploymentFailure = reason;
            Diagnostics.DiagnosticsTelemetry.Event("milsim", "late_join_deploy_failed",
                "warning", reason);
            StateVersion++;
            return;
        }
        // Success queues a used finish first, then resets medical state, health, spawn protection
        // and loadout for a fresh start.
        RequestDeploymentFinish(true);
        _lateJoinDeployAt = -1f;
        _lateJoinDeployDeadline = -1f;
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        MilsimAvatarWhitelist.EnforceNow("late_join_deploy");
        MedicalModule.ResetLocalProfile("Milsim late-join deployment");
        RestoreLocalHealth();
        ActivateSpawnProtection("late_join"); QueueFreshDeploymentLoadout(true);
        LateJoinPending = false;
        DeactivateLateJoinHold("late_join_deployed");
        StateVersion++;
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "late_join_deployed",
            "info", reason);
    }

    /// <summary>
    /// Creates GalriBex/Milsim under MelonLoader's user-data folder and loads match-setups.json
    /// from it. Any exception is logged as a warning, and the templates stay unavailable.
    /// </summary>
    private static void InitMatchTemplates()
    {
        try
        {
            var directory = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim");
            Directory.CreateDirectory(directory);
            _matchTemplatesPath = Path.Combine(directory, "match-setups.json");
            LoadMatchTemplates();
            MelonLogger.Msg($"[Milsim] Match templates ready ({MatchTemplates.Count})");
        }
        catch (Exception ex) { MelonLogger.Warning("[Milsim] Match templates unavailable: " + ex.Message); }
    }

    /// <summary>
    /// Performs the debounced auto-save into the Last Setup template. It only runs on the managing
    /// side between sessions, and only when the capture actually differs from the last one.
    /// </summary>
    private static void UpdateMatchTemplates()
    {
        if (!_templateAutoSavePending || GalriBexClock.Unscaled < _templateAutoSaveAt ||
            SessionActive || !CanManage) return;
        _templateAutoSavePending = false;
        var template = CaptureMatchTemplate(LastSetupTemplateName);
        // The save time is blanked while the fingerprint is made, so a capture that differs only
        // in time is not saved again. It is restored before the upsert.
        var stableSaveTime = template.SavedAtUtc;
        template.SavedAtUtc = "";
        var fingerprint = JsonSerializer.Serialize(template, TemplateJsonOptions);
        template.SavedAtUtc = stableSaveTime;
        if (string.Equals(fingerprint, _lastAutoTemplateFingerprint, StringComparison.Ordinal)) return;
        _lastAutoTemplateFingerprint = fingerprint;
        UpsertTemplate(template); SaveMatchTemplates();
        Diagnostics.PerformanceDiagnostics.Increment("ui.match_template_autosaves", 1);
    }

    /// <summary>
    /// Each call moves the save one unscaled second later, so a burst of edits produces a single
    /// save.
    /// </summary>
    private static void QueueMatchTemplateAutoSave()
    {
        if (SessionActive || !CanManage) return;
        _templateAutoSavePending = true;
        _templateAutoSaveAt = GalriBexClock.Unscaled + 1.0f;
    }

    /// <summary>
    /// Puts Last Setup first and sorts the rest by name ignoring case. Missing collections count as
    /// 0, and the loadout pack's display name wins over the raw source.
    /// </summary>
    internal static IReadOnlyList<MatchTemplateSummary> GetMatchTemplateSummaries() =>
        MatchTemplates.OrderBy(template =>
            string.Equals(template.Name, LastSetupTemplateName, StringComparison.OrdinalIgnoreCase) ? 0 : 1)
            .ThenBy(template => template.Name, StringComparer.OrdinalIgnoreCase)
            .Select(template => new MatchTemplateSummary
            {
                Name = template.Name,
                Scene = template.Scene,
                Factions = template.Factions?.Active?.Count ?? 0,
                Objectives = template.Objectives?.Count ?? 0,
                Spawns = template.Spawns?.Count ?? 0,
                LoadoutSource = template.LoadoutPack?.DisplayName ?? template.LoadoutSource
            })
            .ToList();

    /// <summary>
    /// A blank or whitespace name is shown as "None".
    /// </summary>
    internal static string ActiveMatchTemplateName =>
        !string.IsNullOrWhiteSpace(_activeMatchTemplateName) ? _activeMatchTemplateName : "None";

    private static void ResetActiveMatchTemplateSelection()
    {
        _activeMatchTemplateName = ""; _templateAutoSavePending = false;
        _lastAutoTemplateFingerprint = "";
    }

    /// <summary>
    /// Only allowed on the managing side with no session running. An existing setup with the same
    /// name is replaced through `UpsertTemplate`.
    /// </summary>
    internal static bool SaveMatchTemplate(string name, out string result)
    {
        if (!CanManage || SessionActive) { result = "Stop the match before saving a setup"; return false; }
        name = CleanTemplateName(name);
        if (string.IsNullOrWhiteSpace(name)) { result = "Enter a name for this setup"; return false; }
        UpsertTemplate(CaptureMatchTemplate(name)); SaveMatchTemplates();
        _activeMatchTemplateName = name; result = "Saved match setup: " + name;
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "match_template_saved", "info", result);
        return true;
    }

    internal static bool LoadMatchTemplate(string name, out string result)
    {
        if (!CanManage || SessionActive) { result = "Stop the match before loading a setup"; return false; }
        var template = MatchTemplates.FirstOrDefault(candidate =>
            string.Equals(candidate.Name, name, StringComparison.OrdinalIgnoreCase));
        if (template == null) { result = "Match setup " + name + " was not found"; return false; }
        var loadoutWarning = "";
        var loadoutSource = ResolveTemplateLoadoutSource(template);
        // The warning is kept only when a non-blank source fails to activate. Every other case
        // ends with an empty warning.
        if (!string.IsNullOrWhiteSpace(loadoutSource) &&
            !MilsimLoadouts.SetActivePack(loadoutSource, out loadoutWarning))
            loadoutWarning = " | Loadout source unavailable: " + loadoutWarning;
        else loadoutWarning = "";
        if (template.Factions != null)
        {
            // The active assignment alone is imported unless the source is the base system pack or
            // the pack failed to load, in which case the full faction data is imported.
            if (!string.Equals(loadoutSource, "system-galribex-base", StringComparison.OrdinalIgnoreCase) &&
                string.IsNullOrWhiteSpace(loadoutWarning))
                MilsimFactions.ImportActiveAssignment(template.Factions);
            else MilsimFactions.Import(template.Factions);
            MilsimLoadouts.SaveFactionRegistry();
        }
        ApplyRuleTemplate(template.Rules);
        _points.Clear(); _respawns.Clear(); _captures.Clear(); _contestedPoints.Clear();
        var currentScene = ResolveTemplateLevelName(template.Scene, template);
        var objectivesBound = 0;
        var spawnsBound = 0;
        var idx = 1;
        // Objectives are renumbered from 1. A point counts as bound when its resolved level name
        // differs from the stored one, with null treated as "".
        foreach (var pt in template.Objectives ?? [])
        {
            var level = ResolveTemplateLevelName(pt.LevelName, template);
            if (!string.Equals(level, pt.LevelName ?? "", StringComparison.Ordinal)) objectivesBound++;
            _points.Add(new MilsimPoint { Id = idx++, Name = Sanitize(pt.Name),
                Owner = ParseTeamValue(pt.Owner), CapturedBy = "",
                X = pt.X, Y = pt.Y, Z = pt.Z, LevelName = level });
        }
        _nextPointId = idx;
        var respawnIdx = 1;
        foreach (var sp in (template.Spawns ?? []).Take(128))
        {
            var level = ResolveTemplateLevelName(sp.LevelName, template);
            if (!string.Equals(level, sp.LevelName ?? "", StringComparison.Ordinal)) spawnsBound++;
            // A spawn keeps its stored id when that id is between 1 and 1000000 and not already
            // taken. Otherwise it gets `respawnIdx`, and its yaw is wrapped into [0, 360), with 0
            // used for non-finite values.
            _respawns.Add(new MilsimRespawnPoint { Id = sp.Id is > 0 and <= 1000000 &&
                !_respawns.Any(s => s.Id == sp.Id) ? sp.Id : respawnIdx, Yaw = float.IsFinite(sp.Yaw)
                ? Mathf.Repeat(sp.Yaw, 360f) : 0f,
                Name = Sanitize(sp.Name), Team = ParseTeamValue(sp.Team), X = sp.X, Y = sp.Y,
                Z = sp.Z, LevelName = level });
            // `respawnIdx` always ends above every id added so far. For example, after stored id
            // 500 it becomes max(2, 501) = 501, so the next spawn without an id gets 501.
            respawnIdx = Math.Max(respawnIdx + 1, _respawns.Last().Id + 1);
        }
        _nextRespawnId = respawnIdx;
        _selectedLocalSpawnId = 0;
        _initialVehicles.Clear();
        // At most 64 vehicle plans are applied, and each plan's result is discarded.
        foreach (var plan in (template.InitialVehicles ?? []).Take(64))
            ApplyInitialVehicle(plan, out _);
        // Loading clears every player's ready flag. Players on factions that are no longer active
        // are unassigned, and loadouts that are no longer available are cleared.
        foreach (var entry in _teams.Values)
        {
            entry.IsReady = false;
            if (!MilsimFactions.IsActive(entry.Team))
            {
                entry.Team = MilsimTeam.Unassigned;
                entry.IsSquadLeader = false;
                entry.LoadoutName = "";
            }
            else if (!MilsimLoadouts.IsPresetAvailable(entry.LoadoutName, entry.Team))
                entry.LoadoutName = "";
        }
        foreach (var team in MilsimFactions.ActiveTeams) EnsureTeamHasLeader(team);
        _activeMatchTemplateName = template.Name; MarkDirty();
        var levelWarning = "";
        // Only cloud-managed setups report objectives or spawns that were rebound to the current
        // level.
        if (template.CloudManaged && (objectivesBound > 0 || spawnsBound > 0))
        {
            levelWarning = $" | Cloud map bound to current level: {currentScene} " +
                $"({objectivesBound} objective(s), {spawnsBound} spawn(s))";
            Diagnostics.DiagnosticsTelemetry.Event("milsim", "cloud_game_level_bound",
                "info", $"{template.Name} | scene={template.Scene} | current={currentScene} " +
                $"| objectives={objectivesBound} | spawns={spawnsBound}");
        }
        result = "Loaded match setup: " + template.Name + loadoutWarning + levelWarning;
        Diagnostics.DiagnosticsTelemetry.Event("milsim", "match_template_loaded", "info", result);
        return true;
    }

    internal static bool DeleteMatchTemplate(string name, out string result)
    {
        // Last Setup cannot be deleted, and this check comes before the management check.
        if (string.Equals(name, LastSetupTemplateName, StringComparison.OrdinalIgnoreCase))
        { result = "Last Setup is maintained automatically"; return false; }
        if (!CanManage || SessionActive) { result = "Stop the match before deleting a setup"; return false; }
        // Every template whose name matches ignoring case is removed, and nothing is saved if none
        // matched.
        if (MatchTemplates.RemoveAll(template => string.Equals(template.Name, name, StringComparison.OrdinalIgnoreCase)) == 0)
        { result = "Match setup " + name + " was not found"; return false; }
        SaveMatchTemplates();
        // If the deleted setup was the active one, the active selection falls back to Last Setup.
        if (string.Equals(_activeMatchTemplateName, name, StringComparison.OrdinalIgnoreCase))
            _activeMatchTemplateName = LastSetupTemplateName;
        result = "Deleted match setup: " + name;
        return true;
    }
}
