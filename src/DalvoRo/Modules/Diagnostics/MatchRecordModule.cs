/*
 * Collects a per-match record of one game session and writes it to disk as JSON beside a map
 * image. OnMatchStarted resets all the shared static lists and opens the match by setting
 * CurrentMatchId. While it is set, the Record* and projectile-trace methods append events, and
 * Update samples objective ownership, players, vehicles and rallies on timers and triggers
 * autosaves. An autosave serialises on the calling thread and writes from a background task with
 * the outcome marked in progress. OnMatchEnded waits briefly for that task, writes the final
 * outcome, hands the record to cloud sync and clears everything. At start-up, records still marked
 * in progress are stamped abandoned and uploaded, and every write is dropped when a statistics
 * reset is pending or has changed the epoch or write generation since the data was captured.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;

using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.GalriBexUI;

namespace DalvoRo.Modules.Diagnostics
{
    // Match history records.
    //
    // While a match runs, its map snapshot, objective timeline, replay frames,
    // explosions, shot traces, kills, ticket changes and player affiliation
    // changes are collected. The record is written under
    // UserData/GalriBex/Matches/<id>/ as match.json plus map.png, autosaved
    // while the match is in progress and finalised by OnMatchEnded.
    internal static class MatchRecordModule
    {
        /// <summary>
        /// Master switch checked by the recording entry points; while it is false OnMatchStarted
        /// does nothing, so no match opens and every capture path returns early.
        /// </summary>
        internal static bool Enabled = true;

        /// <summary>
        /// Non-empty exactly while a match is open: MatchInProgress reads it, and OnMatchEnded and
        /// CancelForStatisticsReset set it back to empty. It also names the match's folder under
        /// Matches.
        /// </summary>
        internal static string CurrentMatchId { get; private set; } = "";
        /// <summary>
        /// Path of the match.json most recently scheduled; for autosaves it is set before the
        /// background write has finished, and only CancelForStatisticsReset clears it.
        /// </summary>
        internal static string LastWrittenPath { get; private set; } = "";

        // ----- Recorded per-match state ---------------------------------------

        private static readonly List<KillEntry> _kills = new List<KillEntry>();
        /// <summary>
        /// All shot traces of the match in spawn order; the cap is kept by thinning finished traces
        /// in EnsureShotTraceCapacity rather than by dropping the oldest.
        /// </summary>
        private static readonly List<ShotTraceEntry> _shotTraces = new List<ShotTraceEntry>();
        /// <summary>
        /// Traces whose projectile is still flying, keyed by projectile id. The values are the same
        /// objects held in _shotTraces, so updates made through this map change the recorded trace;
        /// an entry leaves on completion or when its id is reused.
        /// </summary>
        private static readonly Dictionary<int, ShotTraceEntry> ActiveProjectileTraces =
            new Dictionary<int, ShotTraceEntry>();
        /// <summary>
        /// Explosions in arrival order; when full, the oldest entry is evicted to make room.
        /// </summary>
        private static readonly List<ExplosionEntry> _explosions = new List<ExplosionEntry>();
        /// <summary>
        /// One frame per replay tick, each with its own player, vehicle and rally lists, so memory
        /// grows with match length up to MaxReplayFrames.
        /// </summary>
        private static readonly List<ReplayFrame> _replayFrames = new List<ReplayFrame>();
        /// <summary>
        /// Latest identity seen for each remote player, keyed by the same id string used in replay
        /// frames (platform id, or peer-N when the platform id is 0); it feeds the players array
        /// and survives players leaving mid-match.
        /// </summary>
        private static readonly Dictionary<string, RecordedPlayerEntry>
            RecordedRemotePlayers = new Dictionary<string, RecordedPlayerEntry>(StringComparer.Ordinal);
        /// <summary>
        /// Reused on every replay tick as the output list handed to
        /// VehicleDamageModule.CaptureMannedReplaySnapshots, so no new list is made per frame.
        /// </summary>
        private static readonly List<MannedVehicleReplaySnapshot> VehicleReplayBuffer =
            new List<MannedVehicleReplaySnapshot>();
        /// <summary>
        /// Pre-serialised JSON objects, joined verbatim into replay.affiliationChanges;
        /// RecordAffiliation stops adding at 4096 entries.
        /// </summary>
        private static readonly List<string> AffiliationChanges = new List<string>();
        /// <summary>
        /// Last identity fingerprint logged per platform id; RecordAffiliation compares against it
        /// to skip repeated samples of an unchanged team.
        /// </summary>
        private static readonly Dictionary<ulong, string> LastAffiliation =
            new Dictionary<ulong, string>();
        /// <summary>
        /// Pre-serialised ticket events joined verbatim into replay.ticketChanges, also capped at
        /// 4096 entries.
        /// </summary>
        private static readonly List<string> TicketChanges = new List<string>();

        /// <summary>
        /// Once 512 kills are stored, later kills are discarded, unlike explosions, which evict the
        /// oldest.
        /// </summary>
        private const int MaxKillsPerMatch = 512;
        /// <summary>
        /// Reaching this count triggers thinning of finished traces before a new trace is added.
        /// </summary>
        private const int MaxShotTracesPerMatch = 2048;
        private const int MaxExplosionsPerMatch = 512;
        /// <summary>
        /// At one frame per 0.25 s tick, 57600 frames cover 14400 s, four hours; after that
        /// CaptureReplayFrame returns at once and no further frames are taken.
        /// </summary>
        private const int MaxReplayFrames = 57600;
        /// <summary>
        /// Cap on points per shot path; once reached, the last point is overwritten so the end of
        /// the path stays current.
        /// </summary>
        private const int MaxTracePathPoints = 96;
        /// <summary>
        /// A non-local projectile spawning within 3.5 m (12.25 as a squared distance) of the local
        /// player, shortly after a local shot, is attributed to the local player.
        /// </summary>
        private const float LocalShotOriginMeters = 3.5f;
        /// <summary>
        /// How long after RecordShot the remembered weapon still counts as the source of a newly
        /// spawned projectile.
        /// </summary>
        private const float RecentWeaponSeconds = 0.45f;
        /// <summary>
        /// Host session match id; CaptureReplayFrame replaces it only with values of BuildMatchId
        /// shape, and WriteRecord writes it only if it has that shape.
        /// </summary>
        private static string _recordedHostMatchId = "";
        // Last firearm the local player fired; attributed to kills and to
        // recent local shots.
        private static string _lastWeapon = "";
        private static string _lastWeaponType = "";
        /// <summary>
        /// -1 means no shot has been recorded, which makes HasRecentWeapon false.
        /// </summary>
        private static float _lastWeaponAt = -1f;

        // Gun instance id -> display name, so the name is not rebuilt per shot.
        private static readonly Dictionary<int, string> WeaponNameCache =
            new Dictionary<int, string>();

        /// <summary>
        /// Static map points, objectives and non-rally spawns, copied when the snapshot is
        /// captured.
        /// </summary>
        private static readonly List<PointEntry> _points = new List<PointEntry>();
        /// <summary>
        /// Ownership history of objectives; frames are added on ownership change, on the heartbeat,
        /// or when forced.
        /// </summary>
        private static readonly List<TimelineFrame> _timeline = new List<TimelineFrame>();
        /// <summary>
        /// Once 128 frames exist CaptureTimelineFrame returns at once, forced calls included.
        /// </summary>
        private const int MaxTimelineFrames = 128;
        /// <summary>
        /// Four replay frames per second; the same interval appears as tickMs 250 in the written
        /// record.
        /// </summary>
        private const float ReplayTickSeconds = 0.25f;
        /// <summary>
        /// A timeline frame is also added every 20 s while ownership stays unchanged.
        /// </summary>
        private const float TimelineHeartbeatSeconds = 20f;
        /// <summary>
        /// Largest distance in metres a middle path point may lie off the straight line and still
        /// be merged away; compared squared, as 0.0004.
        /// </summary>
        private const float TraceStraightLineTolerance = 0.02f;

        private static string _levelName = "";
        private static string _playableLevelName = "";
        /// <summary>
        /// Ownership signature of the last timeline frame, compared with the current one to detect
        /// changes.
        /// </summary>
        private static string _lastTimelineSignature = "";
        /// <summary>
        /// Last usable local player name; RefreshLocalPlayerName keeps it when later candidates are
        /// blank or placeholders.
        /// </summary>
        private static string _playerName = "";
        private static string _playerFactionId = "";
        private static string _playerFactionName = "";
        private static string _playerFactionTag = "";
        private static string _playerFactionFlagCode = "";
        private static string _playerFlagCode = "";
        private static string _playerFactionColorHex = "";

        /// <summary>
        /// Statistics epoch at match start; every write of this match carries it and is dropped if
        /// the current epoch has since moved.
        /// </summary>
        private static int _recordedStatisticsEpoch;

        /// <summary>
        /// The next autosave waits 20 s plus one second per 60 replay frames, clamped to 20..180 s.
        /// Example: 3600 frames (15 minutes) give 20 + 60 = 80 s, and from 9600 frames on the wait
        /// stays at 180 s.
        /// </summary>
        private const float AutosaveMinIntervalSeconds = 20f;
        private const float AutosaveMaxIntervalSeconds = 180f;
        private const float AutosaveSecondsPerFrame = 1f / 60f;
        // A match is open while its "outcome" is this value. One still carrying
        // it after a crash never received its final write.
        internal const string InProgressOutcome = "in_progress";
        /// <summary>
        /// Outcome written into in-progress records found at start-up by RecoverUnclosedRecords.
        /// </summary>
        internal const string RecoveredOutcome = "abandoned";

        /// <summary>
        /// Map image and framing from the dashboard; null until TryCaptureSnapshotNow succeeds.
        /// </summary>
        private static MatchMapSnapshot _snapshot;
        private static DateTime _startedUtc;
        private static float _startedAt;
        private static float _nextTimelineHeartbeatAt;
        private static float _nextReplayTickAt;
        /// <summary>
        /// True from match start until a snapshot is obtained; Update retries the capture on every
        /// call while it is set.
        /// </summary>
        private static bool _snapshotPending;
        private static int _playerFactionSide;
        /// <summary>
        /// Set once a write has included the image; later writes pass no image and leave map.png on
        /// disk as it is.
        /// </summary>
        private static bool _snapshotWritten;
        private static float _nextAutosaveAt;
        /// <summary>
        /// Background task of the latest autosave write; Autosave skips while it runs and
        /// OnMatchEnded waits on it.
        /// </summary>
        private static System.Threading.Tasks.Task _autosaveTask;
        private static readonly RecordWriteCoordinator RecordWrites = new RecordWriteCoordinator();
        /// <summary>
        /// Replay frame count at the last autosave; -1 never equals a real count, so the first
        /// autosave always writes.
        /// </summary>
        private static int _lastAutosavedFrameCount = -1;
        /// <summary>
        /// Last finite local position, reused while the local player is downed or dead and no live
        /// position can be read.
        /// </summary>
        private static Vector3 _lastReplayLocalPosition;
        private static bool _hasLastReplayLocalPosition;
        /// <summary>
        /// UTF-8 without a byte order mark, so match.json starts directly with '{'.
        /// </summary>
        private static readonly System.Text.Encoding Utf8NoBom =
            new System.Text.UTF8Encoding(false);
        // Spelled exactly as WriteRecord emits it, so the marker is findable
        // without parsing the whole record.
        private const string OutcomeAnchorToken = ",\"endedAtUtc\":\"";

        // ----- Replay telemetry ------------------------------------------------

        private sealed class ReplayPlayerEntry
        {
            /// <summary>
            /// One player sample of a replay frame; written as [id,x,y,z,heading,state], while Team
            /// is used only to feed RecordAffiliation.
            /// </summary>
            internal string PlayerId;
            internal MilsimTeam Team;
            internal Vector3 Position;
            internal float HeadingDegrees;
            internal string State;
        }

        /// <summary>
        /// Identity of a remote player as last seen; PlatformId may be 0 for peers known only by
        /// their small id.
        /// </summary>
        private sealed class RecordedPlayerEntry
        {
            internal ulong PlatformId;
            internal string DisplayName;
            internal string FactionId;
            internal string FactionName;
            internal string FactionTag;
            internal string FactionFlagCode;
            internal string PlayerFlagCode;
            internal string FactionColorHex;
            internal int FactionSide;
        }

        /// <summary>
        /// Copied field for field from a MannedVehicleReplaySnapshot on each replay tick.
        /// </summary>
        private sealed class ReplayVehicleEntry
        {
            internal string VehicleId;
            internal string DisplayName;
            internal string FactionId;
            internal string FactionName;
            internal string FactionTag;
            internal string FactionColorHex;
            internal int FactionSide;
            internal Vector3 Position;
            internal float HeadingDegrees;
            internal string State;
        }

        /// <summary>
        /// A rally spawn visible to the local player at sample time, with its remaining spawns
        /// floored at 0.
        /// </summary>
        private sealed class ReplayRallyEntry
        {
            internal int Id;
            internal string Name;
            internal string FactionId;
            internal string FactionName;
            internal string FactionTag;
            internal string FactionFlagCode;
            internal string FactionColorHex;
            internal int FactionSide;
            internal Vector3 Position;
            internal int SpawnsRemaining;
        }

        private sealed class ReplayFrame
        {
            /// <summary>
            /// Seconds on GalriBexClock since _startedAt, floored at 0; written with two decimals
            /// as "t".
            /// </summary>
            internal double SecondsIntoMatch;
            internal readonly List<ReplayPlayerEntry> Players = new List<ReplayPlayerEntry>();
            internal readonly List<ReplayVehicleEntry> Vehicles = new List<ReplayVehicleEntry>();
            internal readonly List<ReplayRallyEntry> Rallies = new List<ReplayRallyEntry>();
        }

        // ----- Kill record -----------------------------------------------------

        private sealed class KillEntry
        {
            internal string EventId;
            internal ulong VictimPlatformId;
            internal string VictimName;
            internal string KillerFactionId;
            internal string KillerFactionName;    // team named at the moment of death
            internal string KillerFactionTag;
            internal string KillerFlagCode;
            internal string KillerColor;
            internal string VictimFactionId;
            internal string VictimFactionName;
            internal string VictimFactionTag;
            internal string VictimFactionFlagCode;
            internal string VictimFactionColorHex;
            internal Vector3 VictimPosition;
            internal bool HasVictimPosition;
            internal Vector3 KillerPosition;
            internal bool HasKillerPosition;
            internal double SecondsIntoMatch;
            internal string Weapon;
            internal string WeaponType;
        }

        // ----- Map points ------------------------------------------------------

        private sealed class PointEntry
        {
            /// <summary>
            /// Positive for objectives; spawn points use their negated respawn id.
            /// </summary>
            internal int Id;
            internal string Name;
            internal string Kind;
            internal string Owner;
            internal string OwnerId;
            internal string OwnerTag;
            internal string OwnerFlagCode;
            internal string OwnerColorHex;
            internal int OwnerSide;
            internal Vector3 Position;
        }

        /// <summary>
        /// Same owner fields as PointEntry without name and kind, which the points array already
        /// carries.
        /// </summary>
        private sealed class TimelinePointEntry
        {
            internal int Id;
            internal string Owner;
            internal string OwnerId;
            internal string OwnerTag;
            internal string OwnerFlagCode;
            internal string OwnerColorHex;
            internal int OwnerSide;
            internal Vector3 Position;
        }

        private sealed class TimelineFrame
        {
            internal double SecondsIntoMatch;
            internal readonly List<TimelinePointEntry> Points = new List<TimelinePointEntry>();
        }

        // One record per projectile, keyed by its spawn id.
        private sealed class ShotTraceEntry
        {
            internal int ProjectileId;
            /// <summary>
            /// Start stays at the spawn point; End follows the latest finite point and equals Start
            /// until one arrives.
            /// </summary>
            internal Vector3 Start;
            internal Vector3 End;
            internal bool Hit;
            internal double SecondsIntoMatch;
            internal string Weapon;
            internal string WeaponType;
            /// <summary>
            /// A platform id, "local", "peer-N", or empty when no shooter was found within range.
            /// </summary>
            internal string ShooterPlayerId;
            internal readonly List<Vector3> Path = new List<Vector3>();
        }

        private sealed class ExplosionEntry
        {
            internal Vector3 Position;
            internal double SecondsIntoMatch;
            /// <summary>
            /// Radius and power are clamped to zero or more when recorded.
            /// </summary>
            internal float Radius;
            internal float Power;
            internal string SourceName;
            internal string WeaponType;
            internal bool AntiTank;
            internal bool Grenade;
        }

        internal static void RecordTicketChange(
            MilsimTeam team, int delta, int balance, string reason, int objective)
        {
            // Ignored when recording is off, no match is open, or 4096 ticket events are already
            // stored.
            if (!Enabled || !MatchInProgress || TicketChanges.Count >= 4096) return;
            var inv = CultureInfo.InvariantCulture;
            // Built by hand with invariant formatting so seconds always use '.' as the decimal
            // separator, e.g. 12.5 s becomes 12.500.
            var sb = new StringBuilder("{\"seconds\":");
            sb.Append(Math.Max(0d, GalriBexClock.Now - _startedAt).ToString("F3", inv));
            AppendString(sb, "factionId", MilsimFactions.GetId(team), false);
            AppendString(sb, "reason", reason, false);
            sb.Append(",\"side\":").Append(MilsimFactions.GetSide(team));
            sb.Append(",\"delta\":").Append(delta);
            sb.Append(",\"balance\":").Append(balance);
            sb.Append(",\"objectiveId\":").Append(objective);
            sb.Append('}');
            TicketChanges.Add(sb.ToString());
        }

        internal static void RecordAffiliation(ulong player, MilsimTeam team)
        {
            // Player 0 is ignored, as are all calls once 4096 changes are logged.
            if (!Enabled || !MatchInProgress || player == 0UL
                || AffiliationChanges.Count >= 4096) return;
            // Only a change in any part of the team's identity is logged.
            string fingerprint = MilsimFactions.GetId(team) + "|"
                + MilsimFactions.GetSide(team) + "|"
                + MilsimFactions.GetFlagCode(team) + "|"
                + MilsimExtensions.TeamHex(team) + "|"
                + MilsimExtensions.DisplayName(team) + "|"
                + MilsimExtensions.Tag(team);
            // Example: a player sampled four times a second on an unchanged team is logged once; a
            // switch of team, or a change in its name, tag, flag, colour or side, logs a new
            // entry.
            if (LastAffiliation.TryGetValue(player, out string previous)
                && previous == fingerprint) return;
            // The fingerprint is stored before serialising, so each identity change is logged once
            // per player.
            LastAffiliation[player] = fingerprint;
            var inv = CultureInfo.InvariantCulture;
            var sb = new StringBuilder("{\"seconds\":");
            sb.Append(Math.Max(0d, GalriBexClock.Now - _startedAt).ToString("F3", inv));
            AppendString(sb, "playerId", player.ToString(inv), false);
            AppendString(sb, "factionId", MilsimFactions.GetId(team), false);
            AppendString(sb, "factionName", MilsimExtensions.DisplayName(team), false);
            AppendString(sb, "factionTag", MilsimExtensions.Tag(team), false);
            AppendString(sb, "flagCode", MilsimFactions.GetFlagCode(team), false);
            AppendString(sb, "color", MilsimExtensions.TeamHex(team), false);
            sb.Append(",\"side\":").Append(MilsimFactions.GetSide(team));
            sb.Append('}');
            AffiliationChanges.Add(sb.ToString());
        }

        // ----- Query -----------------------------------------------------------

        internal static bool MatchInProgress => !string.IsNullOrEmpty(CurrentMatchId);

        // Kills recorded in the current match.
        internal static int RecordedKills => _kills.Count;

        // ----- Lifecycle -------------------------------------------------------

        internal static void Init()
        {
            // Recovery is skipped while a statistics reset is pending, so no old record is stamped
            // or uploaded then.
            if (!GameplayStatisticsModule.ResetPending)
                RecoverUnclosedRecords();
            MelonLogger.Msg("[MatchRecord] Module initialized");
        }

        // A match that died mid-game never wrote its final record, but its
        // autosaves are on disk. Those still marked in progress are closed as
        // abandoned and handed to cloud sync together with their map image.
        private static void RecoverUnclosedRecords()
        {
            // Each folder is handled in its own try, so one unreadable record does not stop the
            // others; the outer try covers listing the root itself.
            try
            {
                string root = Path.Combine(MelonEnvironment.UserDataDirectory,
                    "GalriBex", "Matches");
                if (!Directory.Exists(root)) return;
                int closed = 0;
                foreach (string dir in Directory.GetDirectories(root))
                {
                    string file = Path.Combine(dir, "match.json");
                    if (!File.Exists(file)) continue;
                    try
                    {
                        string text = File.ReadAllText(file, System.Text.Encoding.UTF8);
                        // Records lacking the endedAtUtc anchor or not marked in progress,
                        // including every finished record, are left untouched.
                        if (!TryStampOutcome(text, RecoveredOutcome, out string adopted))
                            continue;
                        // The stamped text is written back before the upload, so the next start-up
                        // finds no in-progress marker and does not recover it again.
                        File.WriteAllText(file, adopted, Utf8NoBom);
                        closed++;
                        // The folder name is the match id, as WriteRecord creates it.
                        string id = Path.GetFileName(dir);
                        string imagePath = Path.Combine(dir, "map.png");
                        // The image is optional; null is passed when map.png is absent.
                        byte[] image = File.Exists(imagePath) ? File.ReadAllBytes(imagePath) : null;
                        DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule.UploadMatchRecord(
                            id, adopted, image);
                        MelonLogger.Msg("[MatchRecord] Recovered unfinished match " + id);
                    }
                    catch (Exception e)
                    {
                        MelonLogger.Warning("[MatchRecord] Could not recover " + dir + ": " + e.Message);
                    }
                }
                if (closed > 0)
                    DiagnosticsTelemetry.Event("match_record", "recovered", "info",
                        $"{closed} unfinished match record(s) closed as {RecoveredOutcome}");
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[MatchRecord] Recovery scan failed: " + e.Message);
            }
        }

        // Replaces the in-progress outcome marker that follows endedAtUtc;
        // everything else in the record stays as written.
        private static bool TryStampOutcome(string recordJson, string outcome, out string result)
        {
            result = null;
            if (string.IsNullOrEmpty(recordJson)) return false;
            // Searching starts at the endedAtUtc anchor, so only the outcome field WriteRecord
            // places right after it is matched. Example:
            // ..."endedAtUtc":"<time>","outcome":"in_progress",... becomes
            // ..."endedAtUtc":"<time>","outcome":"abandoned",... with all other text unchanged.
            int end = recordJson.IndexOf(OutcomeAnchorToken, StringComparison.Ordinal);
            if (end < 0) return false;
            const string inProgress = ",\"outcome\":\"" + InProgressOutcome + "\"";
            int at = recordJson.IndexOf(inProgress, end, StringComparison.Ordinal);
            if (at < 0) return false;
            result = recordJson.Substring(0, at)
                + ",\"outcome\":\"" + outcome + "\""
                + recordJson.Substring(at + inProgress.Length);
            return true;
        }

        internal static void OnSceneReady(string sceneName)
        {
            // Unlike OnPlayableLevelReady, an unusable scene name clears the stored level name
            // instead of leaving the old one.
            _playableLevelName = IsUsableLevelName(sceneName) ? sceneName.Trim() : "";
        }

        // Called once the menu has handed back to a playable map, so the record
        // names the real map rather than the menu scene.
        internal static void OnPlayableLevelReady(string title)
        {
            if (!IsUsableLevelName(title)) return;
            _playableLevelName = title.Trim();
        }

        // New match started — reset per-match event lists and begin recording.
        // The map snapshot is captured on Update once it is available.
        internal static void OnMatchStarted()
        {
            // Skipped while a statistics reset is pending, so no match opens and all recording
            // stays off.
            if (!Enabled || GameplayStatisticsModule.ResetPending) return;
            // New local match scope — every event correlation starts from here.
            CurrentMatchId = BuildMatchId(); _recordedHostMatchId = MilsimModule.SessionMatchId;
            // Writes compare this epoch with the current one and are dropped once it changes.
            _recordedStatisticsEpoch = GameplayStatisticsModule.StatisticsEpoch;
            _playerName = "";
            _kills.Clear();
            _shotTraces.Clear();
            ActiveProjectileTraces.Clear();
            _explosions.Clear();
            AffiliationChanges.Clear(); LastAffiliation.Clear();
            TicketChanges.Clear();
            _replayFrames.Clear();
            RecordedRemotePlayers.Clear();
            _points.Clear();
            _timeline.Clear();
            _lastWeapon = "";
            _lastWeaponType = "";
            _lastWeaponAt = -1f;
            _snapshot = null;
            // Wall-clock start for startedAtUtc; the game-clock start below is the base of every
            // secondsIntoMatch.
            _startedUtc = DateTime.UtcNow;
            _startedAt = GalriBexClock.Now;
            // Both timers start at now; the forced captures below then push each forward by one
            // interval.
            _nextTimelineHeartbeatAt = _startedAt;
            _nextReplayTickAt = _startedAt;
            _lastTimelineSignature = "";
            _snapshotWritten = false;
            _lastAutosavedFrameCount = -1;
            // The first autosave comes 20 s after the start.
            _nextAutosaveAt = _startedAt + AutosaveMinIntervalSeconds;
            _hasLastReplayLocalPosition = false;
            _levelName = ResolveLevelName();
            CaptureLocalFactionIdentity();
            // The forced frames give samples at second 0 even before the snapshot exists; the
            // points list stays empty until TryCaptureSnapshotNow succeeds.
            _snapshotPending = true; // captured on Update
            CaptureTimelineFrame(force: true);
            CaptureReplayFrame(force: true);
            MelonLogger.Msg("[MatchRecord] Recording match " + CurrentMatchId + " on " + _levelName);
        }

        internal static void Update()
        {
            if (!Enabled || !MatchInProgress) return;
            // Retried on each call until the dashboard can supply a snapshot.
            if (_snapshotPending) TryCaptureSnapshotNow();
            CaptureTimelineFrame(force: false);
            CaptureReplayFrame(force: false);
            // Runs after the captures so an autosave includes this call's frames.
            Autosave();
        }

        // Periodically writes the match as it stands, so an abrupt exit still
        // leaves a record behind. The interval grows with the number of replay
        // frames collected.
        private static void Autosave()
        {
            // Nothing happens before the scheduled time.
            if (GalriBexClock.Now < _nextAutosaveAt) return;
            float collected = 20f + _replayFrames.Count * AutosaveSecondsPerFrame;
            float minimum = UnityEngine.Mathf.Clamp(
                collected, AutosaveMinIntervalSeconds, AutosaveMaxIntervalSeconds);
            // The next time is set before the checks below, so an unchanged or busy autosave still
            // waits a full interval before trying again.
            _nextAutosaveAt = GalriBexClock.Now + minimum;
            // No new replay frame since the last autosave means nothing new to write.
            if (_replayFrames.Count == _lastAutosavedFrameCount) return;
            // One pass at a time — the next window does the newer frames, and a
            // second write racing the first could finish behind it.
            if (_autosaveTask != null && !_autosaveTask.IsCompleted) return;
            try
            {
                // With final false, WriteRecord serialises here and starts the file write on a
                // background task; only serialisation errors reach the catch below.
                WriteRecord(InProgressOutcome, final: false);
                // The count is recorded when the write is started, not when it finishes.
                _lastAutosavedFrameCount = _replayFrames.Count;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[MatchRecord] Autosave failed: " + e.Message);
                DiagnosticsTelemetry.Event("match_record", "autosave_failed", "warning", e.Message);
            }
        }

        // ----- Event capture ----------------------------------------------------

        // Records a kill made by the local player.
        internal static void RecordKill(
            string eventId,
            ulong victimPlatformId, string victimName,
            string victimFactionId, string victimFactionName,
            Vector3 victimPosition, bool hasVictimPosition)
        {
            if (!Enabled || !MatchInProgress) return;
            // Kills past the cap are dropped, keeping the first 512.
            if (_kills.Count >= MaxKillsPerMatch) return;
            // Killer fields describe the local team at the moment of the kill; Weapon is the last
            // weapon RecordShot saw, however long ago it fired.
            var k = new KillEntry
            {
                EventId = eventId ?? "",
                KillerFactionId = MilsimFactions.GetId(MilsimModule.GetLocalTeam()),
                KillerFactionName = MilsimExtensions.DisplayName(MilsimModule.GetLocalTeam()),
                KillerFactionTag = MilsimExtensions.Tag(MilsimModule.GetLocalTeam()),
                KillerFlagCode = MilsimFactions.GetFlagCode(MilsimModule.GetLocalTeam()),
                KillerColor = MilsimExtensions.TeamHex(MilsimModule.GetLocalTeam()),
                VictimPlatformId = victimPlatformId,
                VictimName = victimName ?? "",
                VictimFactionId = victimFactionId ?? "",
                VictimFactionName = victimFactionName ?? "",
                VictimPosition = victimPosition,
                HasVictimPosition = hasVictimPosition,
                SecondsIntoMatch = Math.Max(0.0, GalriBexClock.Now - _startedAt),
                Weapon = _lastWeapon,
                WeaponType = _lastWeaponType,
            };
            // Victim tag, flag and colour are looked up by faction id; if no faction matches they
            // stay null and are written as empty strings.
            MilsimFaction victimFaction = MilsimFactions.GetById(victimFactionId);
            if (victimFaction != null)
            {
                k.VictimFactionTag = victimFaction.Tag ?? "";
                k.VictimFactionFlagCode = victimFaction.FlagCode ?? "";
                k.VictimFactionColorHex = victimFaction.ColorHex ?? "";
            }
            // The killer is the local player, so the local rig's position is
            // the killer position.
            if (DalvoRo.Modules.FusionSync.FusionSyncModule.TryGetLocalPosition(out Vector3 pos))
            {
                k.KillerPosition = pos;
                k.HasKillerPosition = true;
            }
            _kills.Add(k);
        }

        internal static void RecordShot(Il2CppSLZ.Marrow.Gun gun)
        {
            // The !gun test uses Unity's object check, so a destroyed gun is ignored as well as a
            // null one.
            if (!Enabled || !MatchInProgress || !gun) return;
            try
            {
                // ResolveWeaponIdentity swallows its own errors and may return empty strings,
                // which then become the remembered weapon.
                ResolveWeaponIdentity(gun, out string name, out string type);
                _lastWeapon = name;
                _lastWeaponType = type;
                // Timestamp read by HasRecentWeapon for the 0.45 s window.
                _lastWeaponAt = GalriBexClock.Now;
            }
            catch { }
        }

        // Called once per projectile at spawn.
        internal static void BeginProjectileTrace(
            int projectileId, Vector3 position, bool isLocalShot)
        {
            // Id 0 and non-finite spawn points are rejected, since ids key the active map and
            // positions end up in JSON.
            if (!Enabled || !MatchInProgress || projectileId == 0 || !IsFinite(position)) return;
            // A reused id whose trace is still open is first closed as a miss at its last point,
            // so the older trace is kept rather than overwritten.
            if (ActiveProjectileTraces.TryGetValue(projectileId, out ShotTraceEntry stale))
                CompleteProjectileTrace(projectileId, stale.End, hit: false);
            // When thinning cannot free room, the new projectile gets no trace at all.
            if (!EnsureShotTraceCapacity()) return;
            string shooterId = ResolveShooterPlayerId(position, isLocalShot);
            bool localTrace = isLocalShot || IsLocalPlayerId(shooterId);
            // A trace takes the remembered weapon only when it belongs to the local player and the
            // local player fired within 0.45 s; every other trace gets empty weapon fields.
            bool usesLocalWeapon = localTrace && HasRecentWeapon();
            string weapon = usesLocalWeapon ? _lastWeapon : "";
            string weaponType = usesLocalWeapon ? _lastWeaponType : "";
            var trace = new ShotTraceEntry
            {
                ProjectileId = projectileId,
                Start = position,
                End = position,
                Hit = false,
                SecondsIntoMatch = Math.Max(0.0, GalriBexClock.Now - _startedAt),
                Weapon = weapon,
                WeaponType = weaponType,
                ShooterPlayerId = shooterId
            };
            // The path always begins with the spawn point.
            trace.Path.Add(position);
            _shotTraces.Add(trace);
            ActiveProjectileTraces[projectileId] = trace;
        }

        internal static void RecordExplosion(
            Vector3 position, float radius, float power, string sourceName,
            string weaponType, bool antiTank, bool grenade)
        {
            if (!Enabled || !MatchInProgress || !IsFinite(position)) return;
            // At 512 the oldest explosion is evicted, so the record keeps the latest ones.
            if (_explosions.Count >= MaxExplosionsPerMatch)
                _explosions.RemoveAt(0);
            _explosions.Add(new ExplosionEntry
            {
                Position = position,
                SecondsIntoMatch = Math.Max(0.0, GalriBexClock.Now - _startedAt),
                Radius = Mathf.Max(0f, radius),
                Power = Mathf.Max(0f, power),
                SourceName = sourceName ?? "",
                WeaponType = weaponType ?? "",
                AntiTank = antiTank,
                Grenade = grenade
            });
        }

        private static bool EnsureShotTraceCapacity()
        {
            // Below the cap nothing is thinned.
            if (_shotTraces.Count < MaxShotTracesPerMatch) return true;

            // Preserve traces still being integrated, then thin expired traces
            // instead of deleting the oldest history that map replay depends on.
            int write = 0;
            int skipped = 0;
            // Compacts the list in place. Active traces are always kept; finished ones are kept
            // and dropped in turn, starting with keep. With 2048 finished traces, 1024 are
            // removed; with every trace active nothing can be removed.
            for (int read = 0; read < _shotTraces.Count; read++)
            {
                ShotTraceEntry trace = _shotTraces[read];
                bool stillActive = trace != null
                    && ActiveProjectileTraces.ContainsKey(trace.ProjectileId);
                // skipped counts only finished traces; the second, fourth and so on are discarded.
                if (!stillActive && skipped++ % 2 == 1) continue;
                _shotTraces[write++] = trace;
            }

            int removed = _shotTraces.Count - write;
            // Nothing removable: the caller refuses the new trace and the drop is counted.
            if (removed <= 0)
            {
                PerformanceDiagnostics.Increment("match_record.shot_trace_dropped", 1);
                return false;
            }
            // Removes the tail left behind by the compaction.
            _shotTraces.RemoveRange(write, removed);
            PerformanceDiagnostics.Increment("match_record.shot_trace_thinned", removed);
            return true;
        }

        internal static void RecordProjectilePoint(int projectileId, Vector3 position)
        {
            // Unknown or completed ids are ignored; traces exist only while a match is recording.
            if (!ActiveProjectileTraces.TryGetValue(projectileId, out ShotTraceEntry trace)
                || !IsFinite(position)) return;
            // End follows every finite point, even when the path merges or caps it.
            trace.End = position;
            AppendTracePathPoint(trace, position, force: false);
        }

        internal static void CompleteProjectileTrace(int projectileId, Vector3 position, bool hit)
        {
            if (!ActiveProjectileTraces.TryGetValue(projectileId, out ShotTraceEntry trace)) return;
            // A non-finite end leaves End at the last good point; the trace is still closed with
            // the given hit flag.
            if (IsFinite(position))
            {
                trace.End = position;
                // force keeps the final point from being merged into the segment before it.
                AppendTracePathPoint(trace, position, force: true);
            }
            trace.Hit = hit;
            ActiveProjectileTraces.Remove(projectileId);
        }

        private static void AppendTracePathPoint(
            ShotTraceEntry trace, Vector3 position, bool force)
        {
            int count = trace.Path.Count;
            // An empty path simply takes the point.
            if (count == 0) { trace.Path.Add(position); return; }
            // Points within 1 mm of the last one (squared distance below 1e-6) are skipped.
            if ((position - trace.Path[count - 1]).sqrMagnitude < 0.000001f) return;

            // When the previous point lies on the straight line to the new one,
            // the new point replaces it instead of adding another.
            if (count >= 2 && !force)
            {
                Vector3 previous = trace.Path[count - 2];
                Vector3 middle = trace.Path[count - 1];
                Vector3 direction = position - previous;
                float length2 = direction.sqrMagnitude;
                // The test is skipped when the outer points are under 1 cm apart, avoiding
                // division by a tiny length.
                if (length2 > 0.0001f)
                {
                    // t projects the middle point onto the segment from previous to the new point,
                    // clamped to its ends. Example: previous (0,0,0), middle (1,0,0.01), new
                    // (2,0,0) give t = 2/4 = 0.5 and projection (1,0,0); the offset 0.01 is within
                    // 0.02, so the middle point is replaced by (2,0,0).
                    float t = Mathf.Clamp01(Vector3.Dot(middle - previous, direction) / length2);
                    Vector3 projected = previous + direction * t;
                    const float toleranceSq = TraceStraightLineTolerance * TraceStraightLineTolerance;
                    if ((middle - projected).sqrMagnitude <= toleranceSq)
                    {
                        trace.Path[count - 1] = position;
                        return;
                    }
                }
            }

            // At 96 points the last one is overwritten instead of growing the path.
            if (trace.Path.Count < MaxTracePathPoints)
                trace.Path.Add(position);
            else
                trace.Path[trace.Path.Count - 1] = position;
        }

        private static string ResolveShooterPlayerId(Vector3 origin, bool isLocalShot)
        {
            ulong localPlatformId = MilsimModule.GetLocalPlatformId();
            // "local" stands in when the local platform id is 0, the same rule IsLocalPlayerId and
            // CaptureReplayFrame use.
            if (isLocalShot)
                return localPlatformId == 0UL ? "local" : localPlatformId.ToString(CultureInfo.InvariantCulture);

            // A projectile spawned right next to the local player, who just
            // fired, is the local player's.
            if (HasRecentWeapon()
                && DalvoRo.Modules.FusionSync.FusionSyncModule.TryGetLocalPosition(out Vector3 localPosition)
                && IsFinite(localPosition)
                && (localPosition - origin).sqrMagnitude
                    <= LocalShotOriginMeters * LocalShotOriginMeters)
            {
                return localPlatformId == 0UL
                    ? "local" : localPlatformId.ToString(CultureInfo.InvariantCulture);
            }

            // Otherwise the nearest remote peer within five metres.
            DalvoRo.Modules.FusionSync.FusionSyncPeer nearest = null;
            // 25 is five metres squared; only strictly closer peers replace the best, so among
            // equally distant peers the first found wins.
            float bestDistanceSq = 25f;
            foreach (var peer in DalvoRo.Modules.FusionSync.FusionSyncModule.Peers)
            {
                if (peer == null || peer.IsLocal || !peer.HasPosition) continue;
                float distanceSq = (new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ) - origin).sqrMagnitude;
                if (distanceSq >= bestDistanceSq) continue;
                nearest = peer;
                bestDistanceSq = distanceSq;
            }

            // Empty when no remote peer with a position is within five metres.
            if (nearest == null) return "";
            // Same id format as replay frames, so a trace's shooter matches a player id there.
            return nearest.PlatformId == 0UL
                ? "peer-" + nearest.SmallId.ToString(CultureInfo.InvariantCulture)
                : nearest.PlatformId.ToString(CultureInfo.InvariantCulture);
        }

        private static bool HasRecentWeapon()
        {
            // Example: a shot recorded at 10.00 s still counts at 10.45 s but not at 10.46 s.
            return _lastWeaponAt >= 0f
                && GalriBexClock.Now - _lastWeaponAt <= RecentWeaponSeconds;
        }

        private static bool IsLocalPlayerId(string playerId)
        {
            if (string.IsNullOrWhiteSpace(playerId)) return false;
            // "local" matches whatever the platform id is, in any case.
            if (string.Equals(playerId, "local", StringComparison.OrdinalIgnoreCase)) return true;
            ulong localPlatformId = MilsimModule.GetLocalPlatformId();
            return localPlatformId != 0UL
                && string.Equals(
                    playerId,
                    localPlatformId.ToString(CultureInfo.InvariantCulture),
                    StringComparison.Ordinal);
        }

        private static void ResolveWeaponIdentity(
            Il2CppSLZ.Marrow.Gun gun, out string name, out string type)
        {
            name = "";
            type = "";
            try
            {
                // The type is classified on every call, even on a cache hit; only the display name
                // is cached.
                type = DalvoRo.Modules.Combat.WeaponClassifier.Classify(gun).ToString();
                int id = gun.GetInstanceID();
                if (WeaponNameCache.TryGetValue(id, out string cached)) { name = cached; return; }
                string raw = gun.gameObject ? gun.gameObject.name : "";
                if (!string.IsNullOrWhiteSpace(raw))
                {
                    // "M4A1_Blue(Clone)" -> "M4A1 Blue"
                    int cut = raw.IndexOf("(Clone)", StringComparison.OrdinalIgnoreCase);
                    if (cut >= 0) raw = raw.Substring(0, cut);
                    raw = raw.Replace('_', ' ').Trim();
                }
                // A gun with no usable object name is named by its type.
                name = string.IsNullOrWhiteSpace(raw) ? type : raw;
                // The cache stops growing at 256 guns; later guns have their names rebuilt on
                // every shot.
                if (WeaponNameCache.Count < 256) WeaponNameCache[id] = name;
            }
            catch { }
        }

        // ----- Ending + writing ------------------------------------------------

        // Finalize and write the current match and clear per-match event lists.
        internal static void OnMatchEnded(string outcome)
        {
            if (!Enabled || !MatchInProgress) return;
            try
            {
                // A last attempt at the snapshot so the final record can still carry the map.
                if (_snapshotPending || _snapshot == null) TryCaptureSnapshotNow();
                CaptureTimelineFrame(force: true);
                CaptureReplayFrame(force: true);
                // The final write waits for a running autosave, so that older autosave cannot
                // finish after the final record.
                WaitForPendingAutosave();
                // A null outcome is written as an empty string.
                WriteRecord(outcome ?? "", final: true);
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[MatchRecord] Could not write match record: " + e.Message);
                DiagnosticsTelemetry.Event("match_record", "write_failed", "warning", e.Message);
            }
            finally
            {
                // Runs even when writing failed, so the match closes and the next OnMatchStarted
                // starts from empty lists.
                CurrentMatchId = "";
                _snapshotPending = false;
                _snapshot = null;
                _kills.Clear();
                _shotTraces.Clear();
                ActiveProjectileTraces.Clear();
                _explosions.Clear();
                AffiliationChanges.Clear(); LastAffiliation.Clear();
                TicketChanges.Clear();
                _replayFrames.Clear();
                RecordedRemotePlayers.Clear();
                _points.Clear();
                _timeline.Clear();
                _snapshotWritten = false;
                _lastAutosavedFrameCount = -1;
                _nextAutosaveAt = 0f;
                _hasLastReplayLocalPosition = false;
                // Without this, a projectile in the next match could inherit this match's weapon
                // through HasRecentWeapon.
                _lastWeaponAt = -1f;
            }
        }

        private static bool TryCaptureSnapshotNow()
        {
            // On failure nothing changes and _snapshotPending stays set, so the caller tries again
            // later.
            if (!DashboardView.TryCaptureMatchSnapshot(out MatchMapSnapshot snap)) return false;
            _snapshot = snap;
            _snapshotPending = false;
            // A usable level name from the snapshot replaces the one resolved at start.
            if (IsUsableLevelName(snap.LevelName)) _levelName = snap.LevelName;
            // Points are copied and a timeline frame forced here, so the points list and ownership
            // match the snapshot moment.
            CapturePoints();
            CaptureTimelineFrame(force: true);
            MelonLogger.Msg($"[MatchRecord] Map snapshot captured ({snap.Png.Length / 1024} KB, " +
                            $"centre {snap.CentreX:F1}/{snap.CentreZ:F1}, half-extent {snap.OrthoSize:F1} m)");
            return true;
        }

        private static void CapturePoints()
        {
            // Cleared first, so a repeat capture replaces the list rather than appending to it.
            _points.Clear();
            foreach (MilsimPoint p in MilsimModule.Points)
            {
                if (p == null) continue;
                _points.Add(new PointEntry
                {
                    Id = p.Id,
                    Name = p.Name ?? "",
                    Kind = "objective",
                    Owner = MilsimExtensions.DisplayName(p.Owner),
                    OwnerId = MilsimFactions.GetId(p.Owner),
                    OwnerTag = MilsimExtensions.Tag(p.Owner),
                    OwnerFlagCode = MilsimFactions.GetFlagCode(p.Owner),
                    OwnerColorHex = MilsimExtensions.TeamHex(p.Owner),
                    OwnerSide = MilsimFactions.GetSide(p.Owner),
                    Position = p.Position
                });
            }
            foreach (MilsimRespawnPoint r in MilsimModule.Respawns)
            {
                // Rally points are left out here; they appear per replay frame instead.
                if (r == null || r.IsRally) continue;
                // Spawn points get negative ids, kept apart from objective ids.
                _points.Add(new PointEntry
                {
                    Id = -r.Id,
                    Name = r.Name ?? "",
                    Kind = "spawn",
                    Owner = MilsimExtensions.DisplayName(r.Team),
                    OwnerId = MilsimFactions.GetId(r.Team),
                    OwnerTag = MilsimExtensions.Tag(r.Team),
                    OwnerFlagCode = MilsimFactions.GetFlagCode(r.Team),
                    OwnerColorHex = MilsimExtensions.TeamHex(r.Team),
                    OwnerSide = MilsimFactions.GetSide(r.Team),
                    Position = new Vector3(r.X, r.Y, r.Z)
                });
            }
        }

        // ----- Serialization ----------------------------------------------------

        private static void CaptureTimelineFrame(bool force)
        {
            if (!MatchInProgress || _timeline.Count >= MaxTimelineFrames) return;
            float now = GalriBexClock.Now;
            // Built on every call; comparing it with the last frame's signature decides whether
            // ownership changed.
            string signature = BuildTimelineSignature();
            // Unforced calls add a frame only when ownership changed or the 20 s heartbeat has
            // passed.
            if (!force && string.Equals(signature, _lastTimelineSignature, StringComparison.Ordinal)
                && now < _nextTimelineHeartbeatAt)
                return;

            var frame = new TimelineFrame
            {
                SecondsIntoMatch = Math.Max(0.0, now - _startedAt)
            };
            foreach (MilsimPoint p in MilsimModule.Points)
            {
                if (p == null) continue;
                frame.Points.Add(new TimelinePointEntry
                {
                    Id = p.Id,
                    Owner = MilsimExtensions.DisplayName(p.Owner),
                    OwnerId = MilsimFactions.GetId(p.Owner),
                    OwnerTag = MilsimExtensions.Tag(p.Owner),
                    OwnerFlagCode = MilsimFactions.GetFlagCode(p.Owner),
                    OwnerColorHex = MilsimExtensions.TeamHex(p.Owner),
                    OwnerSide = MilsimFactions.GetSide(p.Owner),
                    Position = p.Position
                });
            }
            _timeline.Add(frame);
            _lastTimelineSignature = signature;
            _nextTimelineHeartbeatAt = now + TimelineHeartbeatSeconds;
        }

        private static string BuildTimelineSignature()
        {
            // Example: point 3 owned by team value 1 and point 4 by team value 0 give "3:1;4:0;".
            // Only ids and owner enum values count, so a renamed or recoloured team starts no new
            // frame.
            var sb = new StringBuilder(MilsimModule.Points.Count * 8);
            foreach (MilsimPoint p in MilsimModule.Points)
            {
                if (p == null) continue;
                sb.Append(p.Id.ToString(CultureInfo.InvariantCulture))
                  .Append(':')
                  .Append(((int)p.Owner).ToString(CultureInfo.InvariantCulture))
                  .Append(';');
            }
            return sb.ToString();
        }

        private static void CaptureReplayFrame(bool force)
        {
            // At the frame cap nothing more is sampled, the host id update below included.
            if (!MatchInProgress || _replayFrames.Count >= MaxReplayFrames) return;
            // The host id is refreshed on every call, even between ticks, but only with a value of
            // BuildMatchId shape.
            if (IsMatchIdShape(MilsimModule.SessionMatchId))
                _recordedHostMatchId = MilsimModule.SessionMatchId;
            float now = GalriBexClock.Now;
            // Unforced calls wait for the next 0.25 s tick.
            if (!force && now < _nextReplayTickAt) return;

            // Name and player flag are refreshed each tick so the written header carries the
            // latest usable values.
            RefreshLocalPlayerName();
            _playerFlagCode = PlayerFlags.LocalFlagCode;
            var frame = new ReplayFrame
            {
                SecondsIntoMatch = Math.Max(0.0, now - _startedAt)
            };
            ulong localPlatformId = MilsimModule.GetLocalPlatformId();
            // Same id rule as ResolveShooterPlayerId, so shot traces and frames name the local
            // player alike.
            string localPlayerId = localPlatformId != 0UL
                ? localPlatformId.ToString(CultureInfo.InvariantCulture)
                : "local";
            // The medical state is folded into Dead, Incapacitated or Active before use.
            string localState = NormalizeReplayMedicalState(
                DalvoRo.Modules.Medical.MedicalModule.LocalState.ToString());
            bool hasLocalPosition =
                DalvoRo.Modules.FusionSync.FusionSyncModule.TryGetLocalPosition(out Vector3 localPosition)
                && IsFinite(localPosition);
            if (hasLocalPosition)
            {
                _lastReplayLocalPosition = localPosition;
                _hasLastReplayLocalPosition = true;
            }
            else if (_hasLastReplayLocalPosition && localState != "Active")
            {
                // A downed or dead player stays at the last known position.
                localPosition = _lastReplayLocalPosition;
                hasLocalPosition = true;
            }
            // With no position at all, the local player is left out of this frame.
            if (hasLocalPosition)
            {
                frame.Players.Add(new ReplayPlayerEntry
                {
                    PlayerId = localPlayerId,
                    Team = MilsimModule.GetLocalTeam(),
                    Position = localPosition,
                    HeadingDegrees = ResolveLocalHeading(),
                    State = localState,
                });
            }
            // Ids already sampled this tick, seeded with the local id, so peers and lobby players
            // never duplicate it.
            var sampledPlayerIds = new HashSet<string>(StringComparer.Ordinal) { localPlayerId };

            foreach (var peer in DalvoRo.Modules.FusionSync.FusionSyncModule.Peers)
            {
                if (peer == null || peer.IsLocal || !peer.HasPosition) continue;
                string playerId = peer.PlatformId != 0UL
                    ? peer.PlatformId.ToString(CultureInfo.InvariantCulture)
                    : "peer-" + peer.SmallId.ToString(CultureInfo.InvariantCulture);
                // A second peer mapping to the same id is skipped for this tick.
                if (!sampledPlayerIds.Add(playerId)) continue;
                MilsimTeam team = MilsimModule.GetTeam(peer.PlatformId);
                // The identity is stored before the position check, so a peer with a non-finite
                // position still appears in the players list but not in this frame.
                RecordedRemotePlayers[playerId] = new RecordedPlayerEntry
                {
                    PlatformId = peer.PlatformId,
                    DisplayName = RememberPlayerName(playerId, peer.DisplayName),
                    FactionId = MilsimFactions.GetId(team),
                    FactionName = MilsimExtensions.DisplayName(team),
                    FactionTag = MilsimExtensions.Tag(team),
                    FactionFlagCode = MilsimFactions.GetFlagCode(team),
                    PlayerFlagCode = PlayerFlags.GetFlagCode(peer.PlatformId),
                    FactionColorHex = MilsimExtensions.TeamHex(team),
                    FactionSide = MilsimFactions.GetSide(team)
                };
                var pos = new Vector3(peer.PositionX, peer.PositionY, peer.PositionZ);
                if (!IsFinite(pos)) continue;
                frame.Players.Add(new ReplayPlayerEntry
                {
                    PlayerId = playerId,
                    Team = MilsimModule.GetTeam(peer.PlatformId),
                    Position = pos,
                    HeadingDegrees = ResolveRemoteHeading(peer),
                    State = NormalizeReplayMedicalState(peer.MedicalState),
                });
            }

            // Lobby players without a synced position are sampled from their rig.
            foreach (var lobbyPlayer in DalvoRo.Modules.FusionSync.FusionSyncCompat.EnumerateLobbyPlayers())
            {
                string playerId = lobbyPlayer.PlatformId != 0UL
                    ? lobbyPlayer.PlatformId.ToString(CultureInfo.InvariantCulture)
                    : "peer-" + lobbyPlayer.SmallId.ToString(CultureInfo.InvariantCulture);
                // A remembered placeholder name is upgraded from the lobby username even for
                // players already sampled this tick, since this runs before the duplicate check.
                if (RecordedRemotePlayers.TryGetValue(playerId, out RecordedPlayerEntry remembered)
                    && !IsRecordedNameUsable(remembered.DisplayName)
                    && IsRecordedNameUsable(lobbyPlayer.Username))
                    remembered.DisplayName = lobbyPlayer.Username.Trim();
                // Only lobby players not yet sampled and with a live rig are added; their state is
                // always Active because no medical state is read for them.
                if (!sampledPlayerIds.Add(playerId)
                    || !DalvoRo.Modules.FusionSync.FusionSyncCompat.TryGetRemoteRig(
                        lobbyPlayer.SmallId, out Il2CppSLZ.Marrow.RigManager rigManager)
                    || !rigManager || !rigManager.transform)
                    continue;
                Vector3 position = rigManager.transform.position;
                if (!IsFinite(position)) continue;
                MilsimTeam team = MilsimModule.GetTeam(lobbyPlayer.PlatformId);
                RecordedRemotePlayers[playerId] = new RecordedPlayerEntry
                {
                    PlatformId = lobbyPlayer.PlatformId,
                    DisplayName = RememberPlayerName(playerId, lobbyPlayer.Username),
                    FactionId = MilsimFactions.GetId(team),
                    FactionName = MilsimExtensions.DisplayName(team),
                    FactionTag = MilsimExtensions.Tag(team),
                    FactionFlagCode = MilsimFactions.GetFlagCode(team),
                    PlayerFlagCode = PlayerFlags.GetFlagCode(lobbyPlayer.PlatformId),
                    FactionColorHex = MilsimExtensions.TeamHex(team),
                    FactionSide = MilsimFactions.GetSide(team)
                };
                frame.Players.Add(new ReplayPlayerEntry
                {
                    PlayerId = playerId,
                    Team = team,
                    Position = position,
                    HeadingDegrees = HeadingFromForward(rigManager.transform.forward),
                    State = "Active",
                });
            }

            // Manned vehicles.
            VehicleDamageModule.CaptureMannedReplaySnapshots(VehicleReplayBuffer);
            // Each manned vehicle snapshot is copied into the frame field for field.
            foreach (MannedVehicleReplaySnapshot vehicle in VehicleReplayBuffer)
                frame.Vehicles.Add(new ReplayVehicleEntry
                {
                    VehicleId = vehicle.VehicleId,
                    DisplayName = vehicle.DisplayName,
                    FactionId = vehicle.FactionId,
                    FactionName = vehicle.FactionName,
                    FactionTag = vehicle.FactionTag,
                    FactionColorHex = vehicle.FactionColorHex,
                    FactionSide = vehicle.FactionSide,
                    Position = vehicle.Position,
                    HeadingDegrees = vehicle.HeadingDegrees,
                    State = vehicle.State
                });

            foreach (MilsimRespawnPoint r in MilsimModule.Respawns)
            {
                // Only rallies that MilsimModule.CanViewTacticalSpawn allows the local player to
                // see are recorded.
                if (r == null || !r.IsRally || !MilsimModule.CanViewTacticalSpawn(r)) continue;
                frame.Rallies.Add(new ReplayRallyEntry
                {
                    Id = r.Id,
                    Name = r.Name ?? "Rally",
                    FactionId = MilsimFactions.GetId(r.Team),
                    FactionName = MilsimExtensions.DisplayName(r.Team),
                    FactionTag = MilsimExtensions.Tag(r.Team),
                    FactionFlagCode = MilsimFactions.GetFlagCode(r.Team),
                    FactionColorHex = MilsimExtensions.TeamHex(r.Team),
                    FactionSide = MilsimFactions.GetSide(r.Team),
                    Position = new Vector3(r.X, r.Y, r.Z),
                    SpawnsRemaining = Math.Max(0, r.RallySpawnsRemaining)
                });
            }

            // Only ids that parse as numbers are logged, so "local" and "peer-N" samples never
            // reach the affiliation log.
            foreach (ReplayPlayerEntry player in frame.Players)
            {
                if (ulong.TryParse(player.PlayerId, out ulong platformId))
                    RecordAffiliation(platformId, player.Team);
            }
            _replayFrames.Add(frame);
            // The next tick counts from this capture, so tick times follow frame timing rather
            // than a fixed grid; forced captures also push it forward.
            _nextReplayTickAt = now + ReplayTickSeconds;
        }

        private static float ResolveLocalHeading()
        {
            // A missing camera or any error reading it gives heading 0.
            try
            {
                Camera camera = GalriBexPlayer.MainCamera;
                if (camera) return HeadingFromForward(camera.transform.forward);
            }
            catch { }
            return 0f;
        }

        // Uses the peer's synced heading when it has one, otherwise the
        // remote rig's forward direction.
        private static float ResolveRemoteHeading(
            DalvoRo.Modules.FusionSync.FusionSyncPeer peer)
        {
            try
            {
                // A synced heading is wrapped into 0..360, e.g. -30 becomes 330.
                if (peer != null && peer.HasHeading)
                    return Mathf.Repeat(peer.HeadingDegrees, 360f);
                if (peer != null
                    && DalvoRo.Modules.FusionSync.FusionSyncCompat.TryGetRemoteRig(
                        peer.SmallId, out Il2CppSLZ.Marrow.RigManager rig)
                    && rig && rig.transform)
                    return HeadingFromForward(rig.transform.forward);
            }
            catch { }
            return 0f;
        }

        private static float HeadingFromForward(Vector3 forward)
        {
            // Non-finite or near-zero vectors give heading 0.
            if (!IsFinite(forward) || forward.sqrMagnitude < 0.0001f) return 0f;
            // Atan2(x, z) measures clockwise from +Z toward +X: forward (0,0,1) gives 0, (1,0,0)
            // gives 90, and (-1,0,0) gives -90, which Repeat turns into 270.
            float heading = Mathf.Atan2(forward.x, forward.z) * Mathf.Rad2Deg;
            return Mathf.Repeat(heading, 360f);
        }

        private static string NormalizeReplayMedicalState(string state)
        {
            // Respawning is folded into Dead; any other value, null included, becomes Active.
            if (string.Equals(state, "Dead", StringComparison.OrdinalIgnoreCase)
                || string.Equals(state, "Respawning", StringComparison.OrdinalIgnoreCase))
                return "Dead";
            if (string.Equals(state, "Incapacitated", StringComparison.OrdinalIgnoreCase))
                return "Incapacitated";
            return "Active";
        }

        private static bool IsRecordedNameUsable(string name)
        {
            if (string.IsNullOrWhiteSpace(name)) return false;
            name = name.Trim();
            // Rejects six or more digits, "Player" alone or followed by a number, "Local player"
            // and "Unknown player", ignoring case; the placeholders AppendPlayer writes for blank
            // names are among them.
            return !System.Text.RegularExpressions.Regex.IsMatch(
                name, "^(?:[0-9]{6,}|Player(?: [0-9]+)?|Local player|Unknown player)$",
                System.Text.RegularExpressions.RegexOptions.IgnoreCase);
        }

        private static string RememberPlayerName(string playerId, string candidate)
        {
            // A usable candidate wins; otherwise the previously remembered name is kept, or empty
            // when there is none.
            if (IsRecordedNameUsable(candidate)) return candidate.Trim();
            if (RecordedRemotePlayers.TryGetValue(playerId, out RecordedPlayerEntry existing)
                && existing != null)
                return existing.DisplayName;
            return "";
        }

        private static void RefreshLocalPlayerName()
        {
            // Prefers the synced peer name and falls back to the local identity; when neither is
            // usable _playerName keeps its previous value.
            string candidate = DalvoRo.Modules.FusionSync.FusionSyncModule.LocalPeer?.DisplayName;
            if (!IsRecordedNameUsable(candidate)
                && DalvoRo.Modules.FusionSync.FusionSyncCompat.TryGetLocalIdentity(out
                    DalvoRo.Modules.FusionSync.FusionSyncIdentity identity))
                candidate = identity.Username;
            if (IsRecordedNameUsable(candidate)) _playerName = candidate.Trim();
        }

        // The faction fields describe the local player's team; the player flag
        // code is the player's own flag.
        private static void CaptureLocalFactionIdentity()
        {
            // Faction fields are set only here, at match start; later team changes show up in
            // kills, replay samples and the affiliation log, not in the player header fields.
            RefreshLocalPlayerName();
            MilsimTeam localTeam = MilsimModule.GetLocalTeam();
            _playerFactionId = MilsimFactions.GetId(localTeam);
            _playerFactionName = MilsimExtensions.DisplayName(localTeam);
            _playerFactionTag = MilsimExtensions.Tag(localTeam);
            _playerFactionFlagCode = MilsimFactions.GetFlagCode(localTeam);
            _playerFlagCode = PlayerFlags.LocalFlagCode;
            _playerFactionColorHex = MilsimExtensions.TeamHex(localTeam);
            _playerFactionSide = MilsimFactions.GetSide(localTeam);
        }

        // One folder per match: match.json plus map.png.
        private static void WriteRecord(string outcome, bool final)
        {
            // One folder per match id, created on the first write and reused by later ones.
            string root = Path.Combine(MelonEnvironment.UserDataDirectory,
                "GalriBex", "Matches", CurrentMatchId);
            Directory.CreateDirectory(root);

            // The image is passed only by the first write that has one; after _snapshotWritten is
            // set, later writes reuse the existing map.png.
            byte[] png = _snapshotWritten || _snapshot?.Png == null
                         || _snapshot.Png.Length == 0 ? null : _snapshot.Png;

            var inv = CultureInfo.InvariantCulture;
            var json = new StringBuilder(32 * 1024);
            json.Append('{');
            // Layout version of match.json as produced below.
            json.Append("\"schemaVersion\":8,");
            // statisticsEpoch ends with its own comma, so matchId is appended as the first member,
            // without a leading one.
            json.Append("\"statisticsEpoch\":").Append(_recordedStatisticsEpoch).Append(',');
            AppendString(json, "matchId", CurrentMatchId, true);
            // The level is resolved again on each write; a usable result replaces the stored name,
            // while "Unknown" or blank keeps it.
            string level = ResolveLevelName();
            if (!string.IsNullOrWhiteSpace(level) && !string.Equals(level, "Unknown",
                    StringComparison.OrdinalIgnoreCase))
                _levelName = level;
            AppendString(json, "levelName", _levelName, false);
            AppendString(json, "startedAtUtc", _startedUtc.ToString("O", inv), false);
            // outcome must follow endedAtUtc directly: TryStampOutcome finds the in-progress
            // marker by that adjacency.
            AppendString(json, "endedAtUtc", DateTime.UtcNow.ToString("O", inv), false);
            AppendString(json, "outcome", outcome, false);
            AppendString(json, "modVersion", DalvoRo.Modules.CloudSync.ModAutoUpdateModule.InstalledVersion, false);
            // Platform ids are quoted, so readers that parse JSON numbers as doubles keep all 64
            // bits.
            json.Append(",\"playerPlatformId\":\"")
                .Append(MilsimModule.GetLocalPlatformId().ToString(inv))
                .Append('"');
            // The name is refreshed so the header and the killer names below use the latest usable
            // one.
            RefreshLocalPlayerName();
            AppendString(json, "playerName", _playerName, false);
            AppendString(json, "playerFactionId", _playerFactionId, false);
            AppendString(json, "playerFactionName", _playerFactionName, false);
            AppendString(json, "playerFactionTag", _playerFactionTag, false);
            AppendString(json, "playerFactionFlagCode", _playerFactionFlagCode, false);
            AppendString(json, "playerFlagCode", _playerFlagCode, false);
            AppendString(json, "playerFactionColorHex", _playerFactionColorHex, false);
            json.Append(",\"playerFactionSide\":").Append(_playerFactionSide.ToString(inv));
            AppendString(json, "hostMatchId",
                IsMatchIdShape(_recordedHostMatchId)
                    ? _recordedHostMatchId : "", false);
            json.Append(",\"hostPlatformId\":\"")
                .Append(ResolveHostPlatformId().ToString(inv))
                .Append('"');

            // ---- players: every player captured in a replay frame this match ----
            AppendPlayers(json, inv);

            // ---- map snapshot (png written next to this file) + projection metadata ----
            if (_snapshot != null)
            {
                // Width and height fall back to PixelSize when the snapshot gives no separate
                // size.
                int renderedWidth = _snapshot.PixelWidth > 0 ? _snapshot.PixelWidth : _snapshot.PixelSize;
                int renderedHeight = _snapshot.PixelHeight > 0 ? _snapshot.PixelHeight : _snapshot.PixelSize;
                // Height spans 2*orthoSize and width follows the image aspect. Example: orthoSize
                // 100 and a 1024x512 image give 200 m tall and 400 m wide; the Max calls guard
                // against a zero size or height.
                float worldWidth = Math.Max(0.001f, 2f * _snapshot.OrthoSize) * renderedWidth
                    / Math.Max(1, renderedHeight);
                json.Append(",\"map\":{");
                json.Append("\"image\":\"map.png\"");
                json.Append(",\"pixelSize\":").Append(_snapshot.PixelSize.ToString(inv));
                json.Append(",\"pixelWidth\":").Append((_snapshot.PixelWidth > 0 ? _snapshot.PixelWidth : _snapshot.PixelSize).ToString(inv));
                json.Append(",\"pixelHeight\":").Append((_snapshot.PixelHeight > 0 ? _snapshot.PixelHeight : _snapshot.PixelSize).ToString(inv));
                json.Append(",\"centreX\":").Append(_snapshot.CentreX.ToString("R", inv));
                json.Append(",\"centreZ\":").Append(_snapshot.CentreZ.ToString("R", inv));
                json.Append(",\"orthoSize\":").Append(_snapshot.OrthoSize.ToString("R", inv));
                // Bounds and transform are written only for a non-empty world rectangle.
                if (_snapshot.MaxX > _snapshot.MinX && _snapshot.MaxZ > _snapshot.MinZ)
                {
                    json.Append(",\"boundsWorld\":{");
                    json.Append("\"minX\":").Append(_snapshot.MinX.ToString("R", inv));
                    json.Append(",\"maxX\":").Append(_snapshot.MaxX.ToString("R", inv));
                    json.Append(",\"minZ\":").Append(_snapshot.MinZ.ToString("R", inv));
                    json.Append(",\"maxZ\":").Append(_snapshot.MaxZ.ToString("R", inv));
                    json.Append('}');
                    // Converts image pixels to world coordinates for the framing
                    // captured with this snapshot.
                    json.Append(",\"coordinateTransform\":{");
                    // Pixel (0,0) is the top-left corner, at world x = centreX - worldWidth/2 and
                    // z = centreZ + orthoSize. With the example above and centre (0,0) that is
                    // (-200, 100), and both scales are 1024/400 = 512/200 = 2.56 pixels per metre,
                    // with pixel y growing as z falls.
                    json.Append("\"worldOrigin\":{\"x\":").Append((_snapshot.CentreX - worldWidth * 0.5f).ToString("R", inv));
                    json.Append(",\"y\":").Append((_snapshot.CentreZ + _snapshot.OrthoSize).ToString("R", inv)).Append('}');
                    json.Append(",\"pixelOrigin\":{\"x\":0,\"y\":0}");
                    json.Append(",\"scale\":{\"x\":").Append(((_snapshot.PixelWidth > 0 ? _snapshot.PixelWidth : _snapshot.PixelSize) / worldWidth).ToString("R", inv));
                    json.Append(",\"y\":").Append(((_snapshot.PixelHeight > 0 ? _snapshot.PixelHeight : _snapshot.PixelSize) / Math.Max(0.001f, 2f * _snapshot.OrthoSize)).ToString("R", inv));
                    json.Append("},\"rotationDegrees\":0");
                    json.Append(",\"mapping\":\"x-to-pixel-x,z-to-pixel-y-inverted\"}");
                }
                AppendString(json, "captureStatus",
                    string.IsNullOrWhiteSpace(_snapshot.CaptureStatus) ? "success" : _snapshot.CaptureStatus, false);
                AppendString(json, "mapFingerprint", _snapshot.MapFingerprint, false);
                // PackageJson is inserted as raw JSON, not as a string.
                if (!string.IsNullOrWhiteSpace(_snapshot.PackageJson))
                    json.Append(",\"package\":").Append(_snapshot.PackageJson);
                // Example: with centre (0,0), orthoSize 100 and a 1024x512 image, a point at x =
                // 100, z = 50 gives u = 100/400 + 0.5 = 0.75 and v = 0.5 - 50/200 = 0.25.
                json.Append(",\"projection\":\"u=(x-centreX)/(2*orthoSize*pixelWidth/pixelHeight)+0.5; v=0.5-(z-centreZ)/(2*orthoSize)\"");
                json.Append('}');
            }

            // ---- points -----------------------------------------------------------
            json.Append(",\"points\":[");
            // A comma precedes every element after the first; all arrays below follow the same
            // pattern.
            for (int i = 0; i < _points.Count; i++)
            {
                PointEntry p = _points[i];
                if (i > 0) json.Append(',');
                json.Append('{');
                json.Append("\"id\":").Append(p.Id.ToString(inv));
                AppendString(json, "name", p.Name, false);
                AppendString(json, "kind", p.Kind, false);
                AppendString(json, "owner", p.Owner, false);
                AppendString(json, "ownerId", p.OwnerId, false);
                AppendString(json, "ownerTag", p.OwnerTag, false);
                AppendString(json, "ownerFlagCode", p.OwnerFlagCode, false);
                AppendString(json, "ownerColorHex", p.OwnerColorHex, false);
                json.Append(",\"ownerSide\":").Append(p.OwnerSide.ToString(inv));
                AppendVector(json, "position", p.Position);
                json.Append('}');
            }
            json.Append(']');

            // ---- timeline ---------------------------------------------------------
            json.Append(",\"timeline\":[");
            for (int f = 0; f < _timeline.Count; f++)
            {
                TimelineFrame frame = _timeline[f];
                if (f > 0) json.Append(',');
                json.Append('{');
                // Times are written with two decimals, e.g. 12.3456 s becomes 12.35.
                json.Append("\"secondsIntoMatch\":").Append(frame.SecondsIntoMatch.ToString("F2", inv));
                json.Append(",\"points\":[");
                for (int i = 0; i < frame.Points.Count; i++)
                {
                    TimelinePointEntry p = frame.Points[i];
                    if (i > 0) json.Append(',');
                    json.Append('{');
                    json.Append("\"id\":").Append(p.Id.ToString(inv));
                    AppendString(json, "owner", p.Owner, false);
                    AppendString(json, "ownerId", p.OwnerId, false);
                    AppendString(json, "ownerTag", p.OwnerTag, false);
                    AppendString(json, "ownerFlagCode", p.OwnerFlagCode, false);
                    AppendString(json, "ownerColorHex", p.OwnerColorHex, false);
                    json.Append(",\"ownerSide\":").Append(p.OwnerSide.ToString(inv));
                    AppendVector(json, "position", p.Position);
                    json.Append('}');
                }
                json.Append("]}");
            }
            json.Append(']');

            // ---- replay telemetry, kept under a single "replay" object ----
            json.Append(",\"replay\":{\"affiliationChanges\":[")
                .Append(string.Join(",", AffiliationChanges))
                .Append("],\"ticketChanges\":[")
                .Append(string.Join(",", TicketChanges))
                .Append("],\"tickMs\":250,\"frames\":[");
            // Frames are compact arrays rather than objects, keyed t, p, v and r.
            for (int f = 0; f < _replayFrames.Count; f++)
            {
                ReplayFrame frame = _replayFrames[f];
                if (f > 0) json.Append(',');
                json.Append("{\"t\":").Append(frame.SecondsIntoMatch.ToString("F2", inv));
                json.Append(",\"p\":[");
                for (int i = 0; i < frame.Players.Count; i++)
                {
                    ReplayPlayerEntry player = frame.Players[i];
                    if (i > 0) json.Append(',');
                    // Player layout: [id, x, y, z, heading to one decimal, state].
                    json.Append('[');
                    AppendArrayString(json, player.PlayerId);
                    json.Append(',').Append(player.Position.x.ToString("R", inv));
                    json.Append(',').Append(player.Position.y.ToString("R", inv));
                    json.Append(',').Append(player.Position.z.ToString("R", inv));
                    json.Append(',').Append(player.HeadingDegrees.ToString("F1", inv));
                    json.Append(',');
                    AppendArrayString(json, player.State);
                    json.Append(']');
                }
                json.Append("],\"v\":[");
                for (int i = 0; i < frame.Vehicles.Count; i++)
                {
                    ReplayVehicleEntry vehicle = frame.Vehicles[i];
                    if (i > 0) json.Append(',');
                    // Vehicle layout: [id, name, factionId, factionName, tag, colour, side, x, y,
                    // z, heading, state].
                    json.Append('[');
                    AppendArrayString(json, vehicle.VehicleId);
                    json.Append(',');
                    AppendArrayString(json, vehicle.DisplayName);
                    json.Append(',');
                    AppendArrayString(json, vehicle.FactionId);
                    json.Append(',');
                    AppendArrayString(json, vehicle.FactionName);
                    json.Append(',');
                    AppendArrayString(json, vehicle.FactionTag);
                    json.Append(',');
                    AppendArrayString(json, vehicle.FactionColorHex);
                    json.Append(',').Append(vehicle.FactionSide.ToString(inv));
                    json.Append(',').Append(vehicle.Position.x.ToString("R", inv));
                    json.Append(',').Append(vehicle.Position.y.ToString("R", inv));
                    json.Append(',').Append(vehicle.Position.z.ToString("R", inv));
                    json.Append(',').Append(vehicle.HeadingDegrees.ToString("F1", inv));
                    json.Append(',');
                    AppendArrayString(json, vehicle.State);
                    json.Append(']');
                }
                json.Append("],\"r\":[");
                for (int i = 0; i < frame.Rallies.Count; i++)
                {
                    ReplayRallyEntry rally = frame.Rallies[i];
                    if (i > 0) json.Append(',');
                    // Rally layout: [id, name, factionId, factionName, tag, flag, colour, side, x,
                    // y, z, spawnsRemaining].
                    json.Append('[').Append(rally.Id.ToString(inv)).Append(',');
                    AppendArrayString(json, rally.Name);
                    json.Append(',');
                    AppendArrayString(json, rally.FactionId);
                    json.Append(',');
                    AppendArrayString(json, rally.FactionName);
                    json.Append(',');
                    AppendArrayString(json, rally.FactionTag);
                    json.Append(',');
                    AppendArrayString(json, rally.FactionFlagCode);
                    json.Append(',');
                    AppendArrayString(json, rally.FactionColorHex);
                    json.Append(',').Append(rally.FactionSide.ToString(inv));
                    json.Append(',').Append(rally.Position.x.ToString("R", inv));
                    json.Append(',').Append(rally.Position.y.ToString("R", inv));
                    json.Append(',').Append(rally.Position.z.ToString("R", inv));
                    json.Append(',').Append(rally.SpawnsRemaining.ToString(inv)).Append(']');
                }
                json.Append("]}");
            }
            // Closes the frames array and the replay object.
            json.Append("]}");

            // ---- explosions -------------------------------------------------------
            json.Append(",\"explosions\":[");
            for (int i = 0; i < _explosions.Count; i++)
            {
                ExplosionEntry e = _explosions[i];
                if (i > 0) json.Append(',');
                json.Append('{');
                json.Append("\"secondsIntoMatch\":").Append(e.SecondsIntoMatch.ToString("F2", inv));
                AppendVector(json, "position", e.Position);
                json.Append(",\"radius\":").Append(e.Radius.ToString("R", inv));
                json.Append(",\"power\":").Append(e.Power.ToString("R", inv));
                AppendString(json, "sourceName", e.SourceName, false);
                AppendString(json, "weaponType", e.WeaponType, false);
                json.Append(",\"antiTank\":").Append(e.AntiTank ? "true" : "false");
                json.Append(",\"grenade\":").Append(e.Grenade ? "true" : "false");
                json.Append('}');
            }
            json.Append(']');

            // ---- shot traces ------------------------------------------------------
            json.Append(",\"shots\":[");
            for (int i = 0; i < _shotTraces.Count; i++)
            {
                ShotTraceEntry s = _shotTraces[i];
                if (i > 0) json.Append(',');
                json.Append('{');
                json.Append("\"secondsIntoMatch\":").Append(s.SecondsIntoMatch.ToString("F2", inv));
                AppendVector(json, "startPosition", s.Start);
                AppendVector(json, "endPosition", s.End);
                json.Append(",\"hit\":").Append(s.Hit ? "true" : "false");
                AppendString(json, "shooterPlayerId", s.ShooterPlayerId, false);
                AppendString(json, "weapon", s.Weapon, false);
                AppendString(json, "weaponType", s.WeaponType, false);
                // The path is a plain array of {x,y,z} objects, starting at the spawn point.
                json.Append(",\"path\":[");
                for (int p = 0; p < s.Path.Count; p++)
                {
                    if (p > 0) json.Append(',');
                    AppendVectorValue(json, s.Path[p]);
                }
                json.Append(']');
                json.Append('}');
            }
            json.Append(']');

            // ---- player-to-player kills ------------------------------------------
            json.Append(",\"kills\":[");
            for (int i = 0; i < _kills.Count; i++)
            {
                KillEntry k = _kills[i];
                if (i > 0) json.Append(',');
                json.Append('{');
                AppendString(json, "eventId", k.EventId, true);
                // Killer id and name are taken at write time, not stored per kill, since each
                // recorded kill is the local player's.
                json.Append(",\"killerPlatformId\":\"")
                    .Append(MilsimModule.GetLocalPlatformId().ToString(inv))
                    .Append('"');
                AppendString(json, "killerName", _playerName, false);
                AppendString(json, "killerFactionId", k.KillerFactionId, false);
                AppendString(json, "killerFactionName", k.KillerFactionName, false);
                AppendString(json, "killerFactionTag", k.KillerFactionTag, false);
                AppendString(json, "killerFactionFlagCode", k.KillerFlagCode, false);
                AppendString(json, "killerFactionColorHex", k.KillerColor, false);
                json.Append(",\"victimPlatformId\":\"").Append(k.VictimPlatformId.ToString(inv)).Append('"');
                AppendString(json, "victimName", k.VictimName, false);
                AppendString(json, "victimFactionId", k.VictimFactionId, false);
                AppendString(json, "victimFactionName", k.VictimFactionName, false);
                AppendString(json, "victimFactionTag", k.VictimFactionTag, false);
                AppendString(json, "victimFactionFlagCode", k.VictimFactionFlagCode, false);
                AppendString(json, "victimFactionColorHex", k.VictimFactionColorHex, false);
                json.Append(",\"secondsIntoMatch\":").Append(k.SecondsIntoMatch.ToString("F2", inv));
                // Positions are written only when they were known at the kill.
                if (k.HasVictimPosition)
                    AppendVector(json, "victimPosition", k.VictimPosition);
                if (k.HasKillerPosition)
                    AppendVector(json, "killerPosition", k.KillerPosition);
                AppendString(json, "weapon", k.Weapon, false);
                AppendString(json, "weaponType", k.WeaponType, false);
                json.Append('}');
            }
            json.Append(']');

            json.Append('}');

            string path = Path.Combine(root, "match.json");
            string recordJson = json.ToString();
            if (final)
            {
                // The final write runs on the calling thread, under the same reset checks as
                // autosaves.
                WriteRecordFiles(root, path, recordJson, png, _recordedStatisticsEpoch,
                    StatisticsResetStorage.WriteGeneration, final: true);
                // Later writes skip the image once a write has included it.
                _snapshotWritten = _snapshotWritten || png != null;
                LastWrittenPath = path;
                // The record is flagged for upload and also passed straight to UploadMatchRecord
                // with the snapshot image, whether or not this write included map.png.
                DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule
                    .MarkMatchRecordNeedsUpload(CurrentMatchId);
                MelonLogger.Msg($"[MatchRecord] Wrote {CurrentMatchId}: {_kills.Count} kill(s), " +
                                $"{_shotTraces.Count} shot trace(s), {_points.Count} point(s) -> {root}");
                DiagnosticsTelemetry.Event("match_record", "written", "info",
                    $"{CurrentMatchId} | {_kills.Count} kills | {_shotTraces.Count} traces | " +
                    $"{_points.Count} points | snapshot {_snapshot != null}");
                DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule
                    .UploadMatchRecord(CurrentMatchId, recordJson, _snapshot?.Png);
            }
            else
            {
                _snapshotWritten = _snapshotWritten || png != null;
                LastWrittenPath = path;
                // Epoch and generation are copied now, on the calling thread, so a reset between
                // here and the background write makes that write skip.
                int writeEpoch = _recordedStatisticsEpoch;
                long writeGeneration = StatisticsResetStorage.WriteGeneration;
                // Only the file I/O runs off the calling thread; recordJson is already a finished
                // string.
                _autosaveTask = System.Threading.Tasks.Task.Run(() =>
                {
                    try
                    {
                        WriteRecordFiles(root, path, recordJson, png, writeEpoch, writeGeneration, final: false);
                    }
                    catch (Exception e) { MelonLogger.Warning("[MatchRecord] Autosave write failed: " + e.Message); }
                });
            }
        }

        // Skipped when a statistics reset is pending or happened since the data
        // was captured.
        private static void WriteRecordFiles(string root, string path, string recordJson,
            byte[] png, int epoch, long generation, bool final = false)
        {
            // The reset checks and the write run together under StatisticsResetStorage.Sync.
            lock (StatisticsResetStorage.Sync)
            {
                // A pending reset, a changed epoch or a changed write generation each drop the
                // write silently.
                if (GameplayStatisticsModule.ResetPending || epoch != GameplayStatisticsModule.StatisticsEpoch
                    || generation != StatisticsResetStorage.WriteGeneration)
                    return;
                // RecordWrites receives the path and the final flag together with the write
                // itself.
                RecordWrites.TryWrite(path, final, () =>
                {
                    WriteRecordFilesLocked(root, path, recordJson, png);
                });
            }
        }

        // Drops the current match and all per-match data ahead of a statistics reset.
        internal static void CancelForStatisticsReset()
        {
            // Nothing is written; all per-match data is discarded. Unlike OnMatchEnded it does not
            // wait for a running autosave or reset the autosave timers; OnMatchStarted sets those
            // again.
            CurrentMatchId = "";
            LastWrittenPath = "";
            _snapshotPending = false;
            _snapshot = null;
            _kills.Clear();
            _shotTraces.Clear();
            ActiveProjectileTraces.Clear();
            _explosions.Clear();
            _replayFrames.Clear();
            RecordedRemotePlayers.Clear();
            _points.Clear();
            _timeline.Clear();
            AffiliationChanges.Clear();
            LastAffiliation.Clear();
            TicketChanges.Clear();
        }

        private static void WriteRecordFilesLocked(string root, string path, string recordJson,
            byte[] png)
        {
            // Each file goes to a .tmp sibling and is then moved over the target, so a failed
            // write leaves the previous file intact; the image is written before the record.
            if (png != null)
            {
                string pngTemp = Path.Combine(root, "map.png.tmp");
                File.WriteAllBytes(pngTemp, png);
                ReplaceFile(pngTemp, Path.Combine(root, "map.png"));
            }
            string jsonTemp = path + ".tmp";
            File.WriteAllText(jsonTemp, recordJson, Utf8NoBom);
            ReplaceFile(jsonTemp, path);
        }

        private static void ReplaceFile(string temp, string destination)
        {
            // File.Move throws when the destination exists, so the old file is deleted first.
            if (File.Exists(destination)) File.Delete(destination);
            File.Move(temp, destination);
        }

        private static void WaitForPendingAutosave()
        {
            // The field is cleared first, so Autosave sees no running task afterwards.
            System.Threading.Tasks.Task pending = _autosaveTask;
            _autosaveTask = null;
            if (pending == null || pending.IsCompleted) return;
            try
            {
                // Give a running autosave up to two seconds to finish before the
                // final record is written.
                pending.Wait(2000);
            }
            catch { }
        }

        private static void AppendPlayers(StringBuilder json, CultureInfo inv)
        {
            json.Append(",\"players\":[");
            bool wroteAny = false;
            // The local player is always first, with "local" as its id when the platform id is 0.
            AppendPlayer(json, inv, ref wroteAny, MilsimModule.GetLocalPlatformId(), _playerName,
                _playerFactionId, _playerFactionName,
                _playerFactionTag, _playerFactionFlagCode, _playerFactionColorHex,
                _playerFactionSide, true, "local", _playerFlagCode);
            // Every remote player remembered during the match, including those who have since
            // left.
            foreach (var entry in RecordedRemotePlayers)
            {
                RecordedPlayerEntry player = entry.Value;
                if (player == null) continue;
                AppendPlayer(json, inv, ref wroteAny, player.PlatformId, player.DisplayName,
                    player.FactionId, player.FactionName, player.FactionTag,
                    player.FactionFlagCode,
                    player.FactionColorHex, player.FactionSide, false, entry.Key,
                    player.PlayerFlagCode);
            }
            json.Append(']');
        }

        private static void AppendPlayer(
            StringBuilder json, CultureInfo inv, ref bool wroteAny, ulong platformId,
            string displayName, string factionId, string factionName, string factionTag,
            string factionFlagCode, string factionColorHex, int factionSide, bool isLocal,
            string fallbackPlayerId, string playerFlagCode)
        {
            // Remote entries with neither platform id nor name are skipped; the local entry is
            // always written.
            if (platformId == 0UL && string.IsNullOrWhiteSpace(displayName) && !isLocal) return;
            if (wroteAny) json.Append(',');
            wroteAny = true;
            json.Append('{');
            // Platform id when known, otherwise the replay-frame id such as "local" or "peer-N".
            string playerId = platformId != 0UL
                ? platformId.ToString(inv)
                : fallbackPlayerId;
            AppendString(json, "playerId", playerId, true);
            json.Append(",\"platformId\":\"").Append(platformId.ToString(inv)).Append('"');
            // Blank names become "Local player" or "Player".
            AppendString(json, "displayName",
                string.IsNullOrWhiteSpace(displayName)
                    ? (isLocal ? "Local player" : "Player") : displayName, false);
            AppendString(json, "factionId", factionId, false);
            AppendString(json, "factionName", factionName, false);
            AppendString(json, "factionTag", factionTag, false);
            AppendString(json, "factionFlagCode", factionFlagCode, false);
            AppendString(json, "playerFlagCode", playerFlagCode, false);
            AppendString(json, "factionColorHex", factionColorHex, false);
            // Side is clamped to 0..2, e.g. -1 becomes 0 and 5 becomes 2.
            json.Append(",\"factionSide\":")
                .Append(Math.Max(0, Math.Min(2, factionSide)).ToString(inv));
            json.Append(",\"isLocalPlayer\":").Append(isLocal ? "true" : "false");
            json.Append('}');
        }

        private static string ResolveLevelName()
        {
            // Takes the first usable of: the playable level name, the local peer's level, the
            // current scene, then the level of any objective or respawn point; empty when none is
            // usable.
            if (IsUsableLevelName(_playableLevelName)) return _playableLevelName;
            string peerLevel = DalvoRo.Modules.FusionSync.FusionSyncModule.LocalPeer?.LevelName;
            if (IsUsableLevelName(peerLevel)) return peerLevel;
            string sceneLevel = MilsimModule.CurrentSceneName;
            if (IsUsableLevelName(sceneLevel)) return sceneLevel;
            foreach (MilsimPoint point in MilsimModule.Points)
                if (point != null && IsUsableLevelName(point.LevelName)) return point.LevelName;
            foreach (MilsimRespawnPoint respawn in MilsimModule.Respawns)
                if (respawn != null && IsUsableLevelName(respawn.LevelName))
                    return respawn.LevelName;
            return "";
        }

        private static bool IsUsableLevelName(string level)
        {
            if (string.IsNullOrWhiteSpace(level)) return false;
            string name = level.Trim();
            // Rejects "Unknown" and "Unknown level" and any name containing GameBootstrap,
            // ignoring case.
            return !string.Equals(name, "Unknown", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "Unknown level", StringComparison.OrdinalIgnoreCase)
                && name.IndexOf("GameBootstrap", StringComparison.OrdinalIgnoreCase) < 0;
        }

        private static void AppendVector(StringBuilder json, string name, Vector3 value)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Emits ,"name":{x,y,z}; the leading comma means it is never the first member. "R"
            // keeps round-trip float precision.
            json.Append(",\"").Append(name).Append("\":{");
            json.Append("\"x\":").Append(value.x.ToString("R", inv));
            json.Append(",\"y\":").Append(value.y.ToString("R", inv));
            json.Append(",\"z\":").Append(value.z.ToString("R", inv));
            json.Append('}');
        }

        private static void AppendVectorValue(StringBuilder json, Vector3 value)
        {
            CultureInfo inv = CultureInfo.InvariantCulture;
            // Bare object without name or leading comma, for use inside arrays.
            json.Append('{');
            json.Append("\"x\":").Append(value.x.ToString("R", inv));
            json.Append(",\"y\":").Append(value.y.ToString("R", inv));
            json.Append(",\"z\":").Append(value.z.ToString("R", inv));
            json.Append('}');
        }

        private static void AppendArrayString(StringBuilder json, string value)
        {
            json.Append('"').Append(Escape(value)).Append('"');
        }

        private static bool IsFinite(Vector3 value)
        {
            // NaN or infinity would print as non-numeric text that is not valid JSON, so such
            // positions are rejected at capture.
            return !float.IsNaN(value.x) && !float.IsInfinity(value.x)
                && !float.IsNaN(value.y) && !float.IsInfinity(value.y)
                && !float.IsNaN(value.z) && !float.IsInfinity(value.z);
        }

        private static void AppendString(StringBuilder json, string name, string value, bool first)
        {
            // first is true only for the opening member of an object, which must not start with a
            // comma.
            if (!first) json.Append(',');
            json.Append('"').Append(name).Append("\":\"").Append(Escape(value)).Append('"');
        }

        private static string Escape(string value)
        {
            // Null and empty both become an empty string.
            if (string.IsNullOrEmpty(value)) return "";
            var sb = new StringBuilder(value.Length + 8);
            foreach (char c in value)
            {
                switch (c)
                {
                    case '"': sb.Append("\\\""); break;
                    case '\\': sb.Append("\\\\"); break;
                    case '\n': sb.Append("\\n"); break;
                    case '\r': sb.Append("\\r"); break;
                    case '\t': sb.Append("\\t"); break;
                    default:
                        if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4",
                                CultureInfo.InvariantCulture));
                        else sb.Append(c);
                        break;
                }
            }
            return sb.ToString();
        }

        private static string BuildMatchId()
        {
            // UTC time to the second plus the first six lowercase hex digits of a new GUID; two
            // matches started in the same second differ only in those six digits.
            return DateTime.UtcNow.ToString("yyyyMMdd-HHmmss", CultureInfo.InvariantCulture)
                   + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
        }

        internal static string NewMatchId()
        {
            // Exposes the same id format to other modules.
            return BuildMatchId();
        }

        // The shape BuildMatchId produces: yyyyMMdd-HHmmss-xxxxxx (lowercase hex).
        internal static bool IsMatchIdShape(string value)
        {
            // 22 characters: 8 date digits, '-', 6 time digits, '-', 6 hex digits. Indices 8 and
            // 15 are the dashes, 0-14 otherwise digits, and 16-21 digits or a-f; uppercase hex
            // fails.
            if (string.IsNullOrEmpty(value) || value.Length != 22) return false;
            for (int i = 0; i < 22; i++)
            {
                char c = value[i];
                if (i == 8 || i == 15)
                {
                    if (c != '-') return false;
                }
                else if (i < 15)
                {
                    if (c < '0' || c > '9') return false;
                }
                else if ((c < '0' || c > '9') && (c < 'a' || c > 'f'))
                {
                    return false;
                }
            }
            return true;
        }

        // The local player when it manages the match, otherwise the first peer
        // advertised as host.
        private static ulong ResolveHostPlatformId()
        {
            // A player who can manage the match reports itself as host.
            if (MilsimModule.CanManage) return MilsimModule.GetLocalPlatformId();
            // Otherwise the first peer flagged as host with a non-zero platform id; 0 when none is
            // found.
            foreach (var peer in DalvoRo.Modules.FusionSync.FusionSyncModule.Peers)
                if (peer != null && peer.IsHost && peer.PlatformId != 0UL)
                    return peer.PlatformId;
            return 0UL;
        }
    }
}
