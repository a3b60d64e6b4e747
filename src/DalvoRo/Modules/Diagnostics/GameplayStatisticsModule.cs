/*
 * Tracks the local player's career gameplay statistics (kills, deaths, shots, matches, wins and
 * losses, captured objectives, damage events, play time and per-faction kill pairs) and keeps them
 * in a MelonPreferences category. Init loads and clamps the stored values. Update is polled every
 * frame: it detects session start and end, counts a match once the local player is deployed on a
 * team, adds play time, watches capture-point ownership and counts the game-over result once.
 * Shot, damage and death hooks pass an eligibility gate built from session state, and kills are
 * credited only when a peer's confirmation passes the kill ledger. Changes mark state dirty and
 * bump Revision; important events save at once, others at most every 30 seconds, and a global
 * reset stops counting until the running round ends.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text.Json;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core.Statistics;
using UnityEngine;

namespace DalvoRo.Modules.Diagnostics;

internal static class GameplayStatisticsModule
{
    /// <summary>
    /// One killer-faction/victim-faction pair with its kill count; stored as a JSON list in
    /// FactionKillsJson and handed out as clones by GetFactionKillRecords.
    /// </summary>
    internal sealed class FactionKillRecord
    {
        public string KillerFactionId { get; set; } = "";
        public string KillerFactionName { get; set; } = "";
        public string VictimFactionId { get; set; } = "";
        public string VictimFactionName { get; set; } = "";
        public int Kills { get; set; }
    }

    /// <summary>
    /// Minimum unscaled seconds between periodic saves in SaveIfDue; calls to MarkDirty with
    /// saveNow bypass it.
    /// </summary>
    private const float SaveIntervalSeconds = 30f;
    /// <summary>
    /// Window given to Throttle for ignored-event log lines, keyed by kind and reason token.
    /// </summary>
    private const double IgnoredLogIntervalSeconds = 5.0;

    /// <summary>
    /// Last-seen owner per point id, used by UpdateObjectives to spot ownership changes; cleared
    /// when a session ends, on scene ready and on reset.
    /// </summary>
    private static readonly Dictionary<int, MilsimTeam> PointOwners = new();
    /// <summary>
    /// Keyed by BuildFactionKey; ids are already lowercased by CleanFactionId, so the ignore-case
    /// comparer only matters for names that bypass it.
    /// </summary>
    private static readonly Dictionary<string, FactionKillRecord> FactionKills =
        new(StringComparer.OrdinalIgnoreCase);
    private static readonly KillConfirmationLedger KillLedger = new();
    private static readonly DiagnosticThrottle Throttle = new();

    /// <summary>
    /// Cap on distinct faction pairs; a new pair beyond it is not recorded, and loading considers
    /// only the first 256 stored entries.
    /// </summary>
    private const int MaxFactionKillRecords = 256;
    /// <summary>
    /// CleanFactionId strips control characters, so no id can contain this separator and
    /// "a"+sep+"bc" stays distinct from "ab"+sep+"c".
    /// </summary>
    private const char FactionKeySeparator = '\u001F';

    private static MelonPreferences_Entry<int> _pStatisticsEpoch;
    private static MelonPreferences_Entry<string> _pStatisticsService;
    /// <summary>
    /// Set when a reset arrives mid-session; counting stays off until Update sees the session end.
    /// </summary>
    private static bool _waitForRoundEndAfterReset;

    internal static string StatisticsService { get; private set; } = "";
    /// <summary>
    /// Read from storage in the user data directory on every access, not cached.
    /// </summary>
    internal static bool ResetPending =>
        StatisticsResetStorage.IsPending(MelonEnvironment.UserDataDirectory);

    private static MelonPreferences_Category _prefs;
    private static MelonPreferences_Entry<int> _pKills;
    private static MelonPreferences_Entry<int> _pDeaths;
    private static MelonPreferences_Entry<int> _pShotsFired;
    private static MelonPreferences_Entry<int> _pGamesPlayed;
    private static MelonPreferences_Entry<int> _pGamesWon;
    private static MelonPreferences_Entry<int> _pGamesLost;
    private static MelonPreferences_Entry<int> _pObjectivesSecured;
    private static MelonPreferences_Entry<int> _pDamageEventsTaken;
    private static MelonPreferences_Entry<float> _pTotalSecondsPlayed;
    private static MelonPreferences_Entry<string> _pFactionKillsJson;

    internal static int Kills { get; private set; }
    internal static int Deaths { get; private set; }
    internal static int ShotsFired { get; private set; }
    internal static int GamesPlayed { get; private set; }
    internal static int GamesWon { get; private set; }
    internal static int GamesLost { get; private set; }
    internal static int ObjectivesSecured { get; private set; }
    internal static int DamageEventsTaken { get; private set; }
    internal static float TotalSecondsPlayed { get; private set; }
    /// <summary>
    /// Incremented on every change and every save, so consumers can detect updates by comparing
    /// values.
    /// </summary>
    internal static int Revision { get; private set; }
    internal static int StatisticsEpoch { get; private set; }

    private static bool _wasSessionActive;
    /// <summary>
    /// Clock time when the last session ended; -1 means none has ended since startup or the last
    /// reset. BuildGate derives the end age from it.
    /// </summary>
    private static float _sessionEndedAt = -1f;
    /// <summary>
    /// Refreshed on each in-session frame and copied into _teamAssignedAtEnd when the session ends.
    /// </summary>
    private static bool _lastTeamAssigned;
    private static bool _teamAssignedAtEnd;
    /// <summary>
    /// Once-per-session guards, cleared on every frame Update sees no session.
    /// </summary>
    private static bool _matchCounted;
    private static bool _gameOverCounted;
    private static bool _pointBaselineReady;
    /// <summary>
    /// Shot de-duplication key: the gun and frame of the last counted shot.
    /// </summary>
    private static int _lastShotGunId;
    private static int _lastShotFrame = -1;
    private static float _nextSaveAt;
    private static bool _dirty;

    /// <summary>
    /// Must run before anything else; until it has, Save silently does nothing and
    /// ApplyStatisticsReset throws.
    /// </summary>
    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_GameplayStatistics");
        _pKills = _prefs.CreateEntry("Kills", 0);
        _pDeaths = _prefs.CreateEntry("Deaths", 0);
        _pShotsFired = _prefs.CreateEntry("ShotsFired", 0);
        _pGamesPlayed = _prefs.CreateEntry("GamesPlayed", 0);
        _pGamesWon = _prefs.CreateEntry("GamesWon", 0);
        _pGamesLost = _prefs.CreateEntry("GamesLost", 0);
        _pObjectivesSecured = _prefs.CreateEntry("ObjectivesSecured", 0);
        _pDamageEventsTaken = _prefs.CreateEntry("DamageEventsTaken", 0);
        _pTotalSecondsPlayed = _prefs.CreateEntry("TotalSecondsPlayed", 0f);
        _pFactionKillsJson = _prefs.CreateEntry("FactionKillsJson", "[]");
        _pStatisticsEpoch = _prefs.CreateEntry("StatisticsEpoch", 0);
        _pStatisticsService = _prefs.CreateEntry("StatisticsService", "");
        // Negative stored values are clamped to zero rather than rejected.
        StatisticsEpoch = Math.Max(0, _pStatisticsEpoch.Value);
        StatisticsService = _pStatisticsService.Value ?? "";
        Kills = Math.Max(0, _pKills.Value);
        Deaths = Math.Max(0, _pDeaths.Value);
        ShotsFired = Math.Max(0, _pShotsFired.Value);
        GamesPlayed = Math.Max(0, _pGamesPlayed.Value);
        GamesWon = Math.Max(0, _pGamesWon.Value);
        GamesLost = Math.Max(0, _pGamesLost.Value);
        ObjectivesSecured = Math.Max(0, _pObjectivesSecured.Value);
        DamageEventsTaken = Math.Max(0, _pDamageEventsTaken.Value);
        TotalSecondsPlayed = Mathf.Max(0f, _pTotalSecondsPlayed.Value);
        LoadFactionKills(_pFactionKillsJson.Value);
        // The first periodic save happens no earlier than 30 seconds after loading.
        _nextSaveAt = GalriBexClock.Unscaled + SaveIntervalSeconds;
        MelonLogger.Msg($"[Statistics] Loaded | {Kills} kills | {Deaths} deaths | {GamesWon}/{GamesPlayed} wins");
    }

    internal static void Update()
    {
        // While a reset is pending nothing is counted and no periodic save runs.
        if (ResetPending) return;
        // After a mid-round reset this returns every frame until the session ends; the first frame
        // without a session clears the flag and falls through to the normal out-of-session path.
        if (_waitForRoundEndAfterReset)
        {
            if (MilsimModule.SessionActive) return;
            _waitForRoundEndAfterReset = false;
        }
        // A disabled mod counts as out of session, so disabling it mid-round ends the session for
        // statistics.
        bool inSession = GalriBexRuntime.ModEnabled && MilsimModule.SessionActive;
        if (!inSession)
        {
            // The end transition runs before the guards are cleared, so the next session counts as
            // a new match.
            if (_wasSessionActive) OnSessionEnded();
            _matchCounted = false;
            _gameOverCounted = false;
            _pointBaselineReady = false;
            PointOwners.Clear();
            SaveIfDue();
            return;
        }
        if (!_wasSessionActive) OnSessionStarted();

        MilsimTeam localTeam = MilsimModule.GetLocalTeam();
        // Updated even while staged, so the value snapshotted at session end reflects the round's
        // last frame.
        _lastTeamAssigned = localTeam != MilsimTeam.None;
        // Staged or unassigned players accrue no match, time or objectives; the match is counted
        // on the first deployed frame.
        if (!MilsimModule.IsLocalDeployed || localTeam == MilsimTeam.None)
        {
            SaveIfDue();
            return;
        }
        if (!_matchCounted)
        {
            _matchCounted = true;
            GamesPlayed++;
            MarkDirty();
            // Baseline taken now so points already owned at deployment are not counted as
            // captures.
            CapturePointBaseline();
        }
        // Time sets _dirty directly without MarkDirty, so the per-frame gain triggers periodic
        // saves without bumping Revision every frame.
        TotalSecondsPlayed += Mathf.Max(0f, GalriBexClock.UnscaledDelta);
        _dirty = true;
        UpdateObjectives(localTeam);

        // If the local team is allied with neither winner nor loser, neither counter changes, but
        // a save still happens.
        if (MilsimModule.GameOverActive && !_gameOverCounted)
        {
            _gameOverCounted = true;
            if (MilsimFactions.AreAllied(MilsimModule.GameOverWinner, localTeam)) GamesWon++;
            else if (MilsimFactions.AreAllied(MilsimModule.GameOverLoser, localTeam)) GamesLost++;
            MarkDirty(saveNow: true);
        }
        SaveIfDue();
    }

    /// <summary>
    /// Gun instance ids and point objects from the old scene are no longer meaningful; the point
    /// baseline is recaptured on the next deployed frame.
    /// </summary>
    internal static void OnSceneReady()
    {
        _lastShotGunId = 0;
        _lastShotFrame = -1;
        _pointBaselineReady = false;
        PointOwners.Clear();
    }

    /// <summary>
    /// Counts at most once per gun per frame: two calls for gun 42 on frame 100 add one shot, while
    /// a different gun on the same frame adds another.
    /// </summary>
    internal static void RecordLocalShot(Il2CppSLZ.Marrow.Gun gun)
    {
        if (!IsEligible() || !gun) return;
        int gunId = gun.GetInstanceID();
        if (_lastShotFrame == GalriBexClock.Frame && _lastShotGunId == gunId) return;
        _lastShotFrame = GalriBexClock.Frame;
        _lastShotGunId = gunId;
        ShotsFired++;
        MatchRecordModule.RecordShot(gun);
        MarkDirty();
    }

    internal static void RecordDamageTaken()
    {
        if (!IsEligible()) return;
        DamageEventsTaken++;
        MarkDirty();
    }

    /// <summary>
    /// Counts the death locally and, when another known player caused it, sends that player a kill
    /// confirmation with a fresh event id and the local faction; the killer's client credits it in
    /// ReceiveKillConfirmation.
    /// </summary>
    internal static void RecordLocalDeath(ulong killerPlatformId, string killerName)
    {
        // Deaths while in session but not deployed are dropped before the gate and are not
        // throttled.
        if (MilsimModule.SessionActive && !MilsimModule.IsLocalDeployed)
        {
            DiagnosticsTelemetry.Event("statistics", "death_ignored", "info",
                "local player is staged, not deployed");
            return;
        }
        var deathGate = BuildGate();
        StatisticsIgnoreReason deathEligibility =
            StatisticsEligibility.Evaluate(in deathGate);
        if (deathEligibility != StatisticsIgnoreReason.None)
        {
            ReportIgnored("death", deathEligibility,
                "killer " + PlayerLabel.Resolve(killerName, killerPlatformId),
                severity: "info");
            return;
        }
        // The death is saved before any confirmation attempt, so a failed send never loses it.
        Deaths++;
        MarkDirty(saveNow: true);

        ulong localPlatformId = MilsimModule.GetLocalPlatformId();
        // A killer id of zero means no attribution.
        if (killerPlatformId == 0UL)
        {
            DiagnosticsTelemetry.Event("statistics", "kill_confirmation_not_sent", "info",
                "no attacker attribution | death counted locally only");
            return;
        }
        if (killerPlatformId == localPlatformId)
        {
            DiagnosticsTelemetry.Event("statistics", "kill_confirmation_not_sent", "info",
                "self inflicted | death counted locally only");
            return;
        }
        if (localPlatformId == 0UL)
        {
            ReportIgnored("kill_confirmation_send",
                StatisticsIgnoreReason.MissingLocalPlatformId,
                "killer " + PlayerLabel.Resolve(killerName, killerPlatformId));
            return;
        }
        // "N" format gives 32 hex digits without hyphens.
        string eventId = Guid.NewGuid().ToString("N");
        MilsimTeam localTeam = MilsimModule.GetLocalTeam();
        FusionSyncCompat.SendKillConfirmation(eventId, killerPlatformId,
            localPlatformId, MilsimFactions.GetId(localTeam),
            MilsimFactions.GetDisplayName(localTeam));
        MelonLogger.Msg("[Statistics] Death confirmed to "
            + PlayerLabel.Resolve(killerName, killerPlatformId) + " | event " + eventId);
        DiagnosticsTelemetry.Event("statistics", "kill_confirmation_sent", "info",
            $"killer {killerPlatformId} | event {eventId} | victim faction {MilsimFactions.GetId(localTeam)}");
    }

    /// <summary>
    /// Killer-side counterpart of RecordLocalDeath; the ledger decides whether to credit.
    /// Confirmations meant for other players return silently, while other rejections are reported
    /// through the throttle.
    /// </summary>
    internal static void ReceiveKillConfirmation(string eventId, ulong killerPlatformId,
        ulong victimPlatformId, string victimFactionId, string victimFactionName)
    {
        // Confirmations are ignored while a reset is pending or until the reset round ends.
        if (ResetPending || _waitForRoundEndAfterReset) return;
        ulong localPlatformId = MilsimModule.GetLocalPlatformId();
        var confirmGate = BuildGate();
        StatisticsIgnoreReason confirmResult = KillLedger.Evaluate(in confirmGate, eventId,
            killerPlatformId, victimPlatformId, localPlatformId);
        switch (confirmResult)
        {
            case StatisticsIgnoreReason.NotAddressedToLocal:
                return;
            case StatisticsIgnoreReason.None:
                Kills++;
                string name = ResolvePeerName(victimPlatformId);
                // A missing victim name does not block the credit; the empty name is passed on to
                // the match record.
                if (name.Length == 0)
                    ReportIgnored("victim_name", StatisticsIgnoreReason.ConfirmationVictimUnresolved,
                        $"event {eventId} | victim {victimPlatformId} | kill still counted",
                        severity: "info");
                if (!RecordFactionKill(victimPlatformId, victimFactionId, victimFactionName))
                    DiagnosticsTelemetry.Event("statistics", "kill_faction_unresolved", "warning",
                        $"event {eventId} | victim {victimPlatformId} | transmitted faction '{victimFactionId ?? ""}' | kill still counted");
                MatchRecordModule.RecordKill(eventId, victimPlatformId, name,
                    victimFactionId, victimFactionName, Vector3.zero, hasVictimPosition: false);
                MelonLogger.Msg($"[Statistics] Confirmed kill #{Kills} | victim {PlayerLabel.Resolve(name, victimPlatformId)} " +
                    $"| {MilsimFactions.GetId(MilsimModule.GetLocalTeam())} vs {CleanFactionId(victimFactionId)} | event {eventId}");
                DiagnosticsTelemetry.Event("statistics", "kill_confirmed", "info",
                    $"event {eventId} | victim {victimPlatformId} | faction {CleanFactionId(victimFactionId)} | career {Kills}");
                MarkDirty(saveNow: true);
                return;
            default:
                ReportIgnored("kill_confirmation", confirmResult,
                    $"event {eventId ?? ""} | killer {killerPlatformId} | victim {victimPlatformId} | local {localPlatformId}");
                return;
        }
    }

    /// <summary>
    /// Logs a confirmation rejected before reaching ReceiveKillConfirmation into the ledger's
    /// counts; it is raised to a warning when the lost kill belonged to this player.
    /// </summary>
    internal static void NoteKillConfirmationDropped(StatisticsIgnoreReason reason,
        ulong killerPlatformId, string detail)
    {
        KillLedger.NoteDropped(reason);
        ulong localPlatformId = MilsimModule.GetLocalPlatformId();
        bool isLocalKiller = killerPlatformId != 0UL
            && killerPlatformId == localPlatformId;
        ReportIgnored("kill_confirmation", reason,
            $"{detail ?? ""} | killer {killerPlatformId}{(isLocalKiller ? " (this player)" : "")}",
            severity: isLocalKiller ? "warning" : "info");
    }

    /// <summary>
    /// Resets the ledger and throttle so per-round summaries and suppression counts start fresh.
    /// </summary>
    private static void OnSessionStarted()
    {
        _wasSessionActive = true;
        _sessionEndedAt = -1f;
        _lastTeamAssigned = false;
        KillLedger.BeginSession();
        Throttle.Reset();
    }

    /// <summary>
    /// The assignment snapshot lets BuildGate judge late events after the round has closed.
    /// </summary>
    private static void OnSessionEnded()
    {
        _wasSessionActive = false;
        _sessionEndedAt = GalriBexClock.Now;
        _teamAssignedAtEnd = _lastTeamAssigned;
        string summary = KillLedger.Summary();
        MelonLogger.Msg($"[Statistics] Round summary | {summary} | career {Kills} kills / {Deaths} deaths");
        DiagnosticsTelemetry.Event("statistics", "round_summary", "info",
            $"{summary} | assigned at end {_teamAssignedAtEnd} | career kills {Kills} | deaths {Deaths}");
    }

    internal static string RoundSummary => KillLedger.Summary();

    /// <summary>
    /// Throttled per kind-and-reason key; a line that gets through reports how many were suppressed
    /// since. Only "warning" goes to the warning log, any other severity to Msg, and both go to
    /// telemetry as kind_ignored.
    /// </summary>
    private static void ReportIgnored(string kind, StatisticsIgnoreReason reason,
        string detail, string severity = "warning")
    {
        string token = StatisticsEligibility.Token(reason);
        string key = kind + ":" + token;
        if (!Throttle.ShouldLog(key, GalriBexClock.Unscaled, IgnoredLogIntervalSeconds)) return;
        int suppressed = Throttle.TakeSuppressed(key);
        string line = $"{kind} ignored | reason {token} | {detail ?? ""}"
            + (suppressed > 0 ? $" | +{suppressed} more since last line" : "");
        if (severity == "warning") MelonLogger.Warning("[Statistics] " + line);
        else MelonLogger.Msg("[Statistics] " + line);
        DiagnosticsTelemetry.Event("statistics", kind + "_ignored", severity, line);
    }

    /// <summary>
    /// Hands StatisticsResetStorage the new epoch and service, the match-record cancel callback and
    /// an in-memory clearing callback; throws if Init has not run.
    /// </summary>
    internal static void ApplyStatisticsReset(int epoch, string serviceUrl)
    {
        if (_prefs == null)
            throw new InvalidOperationException("Statistics preferences are not initialized");
        StatisticsResetStorage.Apply(
            MelonEnvironment.UserDataDirectory,
            new StatisticsResetStorage.PendingReset
            {
                Epoch = epoch,
                ServiceUrl = serviceUrl
            },
            MatchRecordModule.CancelForStatisticsReset,
            () =>
            {
                GamesLost = GamesWon = GamesPlayed = ShotsFired = Deaths = Kills = 0;
                DamageEventsTaken = ObjectivesSecured = 0;
                TotalSecondsPlayed = 0f;
                FactionKills.Clear();
                PointOwners.Clear();
                _teamAssignedAtEnd = _lastTeamAssigned = _wasSessionActive =
                    _pointBaselineReady = _gameOverCounted = _matchCounted = false;
                _sessionEndedAt = -1f;
                // If a round is running, the rest of it is ignored.
                _waitForRoundEndAfterReset = MilsimModule.SessionActive;
                StatisticsEpoch = epoch;
                StatisticsService = serviceUrl;
                _dirty = true;
                // Revision bump so consumers notice the zeroed values; Save then persists the new
                // epoch and service.
                Revision++;
                Save();
            });
        MelonLogger.Msg($"[Statistics] Global reset applied (generation {epoch}); local history and replays cleared");
    }

    /// <summary>
    /// False during a pending reset or its wait-for-round-end period, otherwise defers to the
    /// shared eligibility rules.
    /// </summary>
    private static bool IsEligible()
    {
        if (ResetPending || _waitForRoundEndAfterReset) return false;
        var gate = BuildGate();
        return StatisticsEligibility.Evaluate(in gate) == StatisticsIgnoreReason.None;
    }

    /// <summary>
    /// endAgeSeconds stays -1 while a session is active or none has ended. It is 0 when the session
    /// dropped but Update has not yet processed the end, using the live assignment. Otherwise it
    /// holds seconds since the end; e.g. ended at 100, now 103.5 gives 3.5.
    /// </summary>
    private static StatisticsGate BuildGate()
    {
        bool sessionActive = MilsimModule.SessionActive;
        float endAgeSeconds = -1f;
        bool assigned = _teamAssignedAtEnd;
        if (!sessionActive)
        {
            if (_wasSessionActive)
            {
                endAgeSeconds = 0f;
                assigned = _lastTeamAssigned;
            }
            else if (_sessionEndedAt >= 0f)
            {
                endAgeSeconds = Mathf.Max(0f, GalriBexClock.Now - _sessionEndedAt);
            }
        }
        return new StatisticsGate(
            GalriBexRuntime.ModEnabled && !ResetPending && !_waitForRoundEndAfterReset,
            sessionActive,
            MilsimModule.GetLocalTeam() != MilsimTeam.None,
            endAgeSeconds,
            assigned);
    }

    /// <summary>
    /// Snapshot of current owners, skipping null points, after which changes count as captures.
    /// </summary>
    private static void CapturePointBaseline()
    {
        PointOwners.Clear();
        foreach (MilsimPoint point in MilsimModule.Points)
        {
            if (point != null) PointOwners[point.Id] = point.Owner;
        }
        _pointBaselineReady = true;
    }

    /// <summary>
    /// Only a change to a team allied with the local one counts, and losses never subtract. A point
    /// first seen mid-round is baselined silently. Example: enemy to allied adds one; back to enemy
    /// adds nothing; allied again adds one more.
    /// </summary>
    private static void UpdateObjectives(MilsimTeam localTeam)
    {
        if (!_pointBaselineReady)
        {
            CapturePointBaseline();
            return;
        }
        foreach (MilsimPoint point in MilsimModule.Points)
        {
            if (point == null) continue;
            if (!PointOwners.TryGetValue(point.Id, out MilsimTeam previousOwner))
            {
                PointOwners[point.Id] = point.Owner;
                continue;
            }
            if (previousOwner == point.Owner) continue;
            PointOwners[point.Id] = point.Owner;
            if (MilsimFactions.AreAllied(point.Owner, localTeam))
            {
                ObjectivesSecured++;
                MarkDirty();
            }
        }
    }

    /// <summary>
    /// Every change bumps Revision; saveNow writes to file at once instead of waiting for the
    /// interval.
    /// </summary>
    private static void MarkDirty(bool saveNow = false)
    {
        _dirty = true;
        Revision++;
        if (saveNow) Save();
    }

    /// <summary>
    /// Saves only when dirty and the interval has passed, bumping Revision first.
    /// </summary>
    private static void SaveIfDue()
    {
        if (!_dirty || GalriBexClock.Unscaled < _nextSaveAt) return;
        Revision++;
        Save();
    }

    /// <summary>
    /// Copies every counter into its entry, writes the file and restarts the periodic timer; does
    /// nothing before Init.
    /// </summary>
    private static void Save()
    {
        if (_prefs == null) return;
        _pKills.Value = Kills;
        _pDeaths.Value = Deaths;
        _pShotsFired.Value = ShotsFired;
        _pGamesPlayed.Value = GamesPlayed;
        _pGamesWon.Value = GamesWon;
        _pGamesLost.Value = GamesLost;
        _pObjectivesSecured.Value = ObjectivesSecured;
        _pDamageEventsTaken.Value = DamageEventsTaken;
        _pTotalSecondsPlayed.Value = Mathf.Max(0f, TotalSecondsPlayed);
        // Serialized through GetFactionKillRecords, so only positive-count pairs are stored, in
        // sorted order.
        _pFactionKillsJson.Value = JsonSerializer.Serialize(GetFactionKillRecords());
        _pStatisticsEpoch.Value = StatisticsEpoch;
        _pStatisticsService.Value = StatisticsService;
        _prefs.SaveToFile(false);
        _dirty = false;
        _nextSaveAt = GalriBexClock.Unscaled + SaveIntervalSeconds;
    }

    /// <summary>
    /// Linear scan of peers; an id of zero or no match yields an empty string.
    /// </summary>
    private static string ResolvePeerName(ulong platformId)
    {
        if (platformId == 0UL) return "";
        foreach (FusionSyncPeer peer in FusionSyncModule.Peers)
        {
            if (peer != null && peer.PlatformId == platformId) return peer.DisplayName ?? "";
        }
        return "";
    }

    /// <summary>
    /// The killer side is always the local team; for the victim, transmitted values win and the
    /// victim's current team fills blanks. Returns false when the local team is None, either
    /// cleaned id is empty, or a new pair would exceed the cap.
    /// </summary>
    private static bool RecordFactionKill(ulong victimPlatformId,
        string transmittedVictimId, string transmittedVictimName)
    {
        MilsimTeam killerFaction = MilsimModule.GetLocalTeam();
        if (killerFaction == MilsimTeam.None) return false;
        string killerId = CleanFactionId(MilsimFactions.GetId(killerFaction));
        string killerName = CleanFactionName(MilsimFactions.GetDisplayName(killerFaction), killerId);

        MilsimTeam victimFaction = MilsimModule.GetTeam(victimPlatformId);
        string victimId = string.IsNullOrWhiteSpace(transmittedVictimId)
            ? MilsimFactions.GetId(victimFaction)
            : transmittedVictimId;
        string victimName = string.IsNullOrWhiteSpace(transmittedVictimName)
            ? MilsimFactions.GetDisplayName(victimFaction)
            : transmittedVictimName;
        victimId = CleanFactionId(victimId);
        victimName = CleanFactionName(victimName, victimId);
        if (killerId.Length == 0 || victimId.Length == 0) return false;

        string key = BuildFactionKey(killerId, victimId);
        if (!FactionKills.TryGetValue(key, out FactionKillRecord record))
        {
            if (FactionKills.Count >= MaxFactionKillRecords) return false;
            record = new FactionKillRecord
            {
                KillerFactionId = killerId,
                KillerFactionName = killerName,
                VictimFactionId = victimId,
                VictimFactionName = victimName
            };
            FactionKills[key] = record;
        }
        // Names are refreshed on every kill, so the latest display names win.
        record.KillerFactionName = killerName;
        record.VictimFactionName = victimName;
        // Saturates at int.MaxValue instead of wrapping.
        record.Kills = record.Kills == int.MaxValue ? int.MaxValue : record.Kills + 1;
        return true;
    }

    /// <summary>
    /// Rebuilds the map from stored JSON, dropping entries with non-positive counts or empty ids
    /// and merging entries whose cleaned ids collide; a parse failure logs a warning and leaves the
    /// map empty.
    /// </summary>
    private static void LoadFactionKills(string json)
    {
        FactionKills.Clear();
        if (string.IsNullOrWhiteSpace(json)) return;
        try
        {
            List<FactionKillRecord> records = JsonSerializer.Deserialize<List<FactionKillRecord>>(json);
            if (records == null) return;
            // Take runs before filtering, so only the first 256 raw entries are considered.
            foreach (FactionKillRecord source in records.Take(MaxFactionKillRecords))
            {
                if (source == null || source.Kills <= 0) continue;
                string killerId = CleanFactionId(source.KillerFactionId);
                string victimId = CleanFactionId(source.VictimFactionId);
                if (killerId.Length == 0 || victimId.Length == 0) continue;
                string key = BuildFactionKey(killerId, victimId);
                int kills = Math.Max(0, source.Kills);
                // E.g. stored "USA" and "usa" both clean to "usa"; counts 3 and 4 merge to 7,
                // keeping the first entry's names.
                if (FactionKills.TryGetValue(key, out FactionKillRecord existing))
                {
                    existing.Kills = existing.Kills > int.MaxValue - kills
                        ? int.MaxValue
                        : existing.Kills + kills;
                    continue;
                }
                FactionKills[key] = new FactionKillRecord
                {
                    KillerFactionId = killerId,
                    KillerFactionName = CleanFactionName(source.KillerFactionName, killerId),
                    VictimFactionId = victimId,
                    VictimFactionName = CleanFactionName(source.VictimFactionName, victimId),
                    Kills = kills
                };
            }
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[Statistics] Faction kill history could not be loaded: " + ex.Message);
        }
    }

    /// <summary>
    /// Returns copies, so callers cannot change internal counts; sorted by killer then victim name,
    /// ignoring case.
    /// </summary>
    internal static IReadOnlyList<FactionKillRecord> GetFactionKillRecords() =>
        FactionKills.Values
            .Where(record => record != null && record.Kills > 0)
            .OrderBy(record => record.KillerFactionName, StringComparer.OrdinalIgnoreCase)
            .ThenBy(record => record.VictimFactionName, StringComparer.OrdinalIgnoreCase)
            .Select(CloneFactionKill)
            .ToList();

    private static FactionKillRecord CloneFactionKill(FactionKillRecord source) => new()
    {
        KillerFactionId = source.KillerFactionId,
        KillerFactionName = source.KillerFactionName,
        VictimFactionId = source.VictimFactionId,
        VictimFactionName = source.VictimFactionName,
        Kills = source.Kills
    };

    private static string BuildFactionKey(string killerId, string victimId) =>
        killerId + FactionKeySeparator + victimId;

    /// <summary>
    /// Removes control characters (including the key separator), trims, lowercases invariantly and
    /// truncates to 64 characters.
    /// </summary>
    private static string CleanFactionId(string value)
    {
        string clean = new string((value ?? "")
            .Where(c => !char.IsControl(c)).ToArray()).Trim().ToLowerInvariant();
        return clean.Length <= 64 ? clean : clean.Substring(0, 64);
    }

    /// <summary>
    /// A blank name falls back to the cleaned id; names are trimmed and truncated but keep their
    /// case.
    /// </summary>
    private static string CleanFactionName(string value, string fallback)
    {
        string clean = string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();
        return clean.Length <= 64 ? clean : clean.Substring(0, 64);
    }

    /// <summary>
    /// Saves unconditionally, even when nothing is dirty.
    /// </summary>
    internal static void Shutdown()
    {
        Save();
    }
}
