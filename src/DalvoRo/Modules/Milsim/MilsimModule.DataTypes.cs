/*
 * Holds the milsim module's data shapes and the parser that turns a host snapshot into client
 * state. Two helpers parse numbers the same way in every locale. Small in-memory record classes
 * back admissions, captures, prompts, shots and roster absences, and JSON-mapped template classes
 * describe saved matches. DetachedSnapshot.Parse reads a positional header (f) and delimited
 * sections (p), and writes rules, rosters, points, respawns and request lists straight into its
 * own fields. Most calls that push settings into other modules are queued as delegates in
 * _effects, and one is queued in _before, instead of being run during parsing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text.Json;
using System.Text.Json.Serialization;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Medical;
using UnityEngine;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Parses with the invariant culture, so "1.5" reads the same under any locale. Text that
    /// parses to NaN or an infinity still returns false, so callers only get finite values.
    /// </summary>
    private static bool InvariantFloat(string raw, out float value)
        => float.TryParse(raw, NumberStyles.Float, CultureInfo.InvariantCulture, out value) &&
           !float.IsNaN(value) && !float.IsInfinity(value);

    /// <summary>
    /// Parses an integer with the invariant culture. Non-numeric text or a value outside the int
    /// range returns false, and value is then 0.
    /// </summary>
    private static bool InvariantInt(string raw, out int value)
        => int.TryParse(raw, NumberStyles.Integer, CultureInfo.InvariantCulture, out value);

    /// <summary>
    /// Uses public settable properties so System.Text.Json can round-trip it. Templates store it
    /// this way, and Parse deserializes a list of it from section 17. Team is a plain int here, not
    /// a MilsimTeam.
    /// </summary>
    internal sealed class InitialVehiclePlan
    {
        public int Team { get; set; }
        public string Barcode { get; set; } = "";
        public int Count { get; set; }
        public int SpawnId { get; set; }
    }
    /// <summary>
    /// Carries the team as a MilsimTeam instead of the plan's int, plus a single barcode, a spawn
    /// id and a slot.
    /// </summary>
    private sealed class InitialVehicleJob
    {
        internal MilsimTeam Team;
        internal string Barcode;
        internal int SpawnId;
        internal int Slot;
    }
    private sealed class Admission
    {
        internal int Token;
        internal int Spawn;
        internal MilsimTeam Team;
        internal float Deadline;
        internal bool Consumed;
    }
    internal sealed class MatchTemplateSummary
    {
        internal string Name;
        internal string Scene;
        internal int Factions;
        internal int Objectives;
        internal int Spawns;
        internal string LoadoutSource;
    }
    /// <summary>
    /// Root object of the template JSON. When "version" or "templates" is absent, the initializers
    /// keep 1 and an empty list.
    /// </summary>
    private sealed class MatchTemplateFile
    {
        [JsonPropertyName("version")]
        public int Version { get; set; } = 1;
        [JsonPropertyName("templates")]
        public List<MatchTemplate> Templates { get; set; } = new();
    }
    /// <summary>
    /// A key missing from the JSON leaves the initializer value in place. LoadoutPack and Factions
    /// have no initializer, so they stay null when absent.
    /// </summary>
    private sealed class MatchTemplate
    {
        [JsonPropertyName("name")]
        public string Name { get; set; } = "";
        [JsonPropertyName("savedAtUtc")]
        public string SavedAtUtc { get; set; } = "";
        [JsonPropertyName("scene")]
        public string Scene { get; set; } = "";
        /// <summary>
        /// The default matches the StorageKey default in MatchLoadoutSourceTemplate.
        /// </summary>
        [JsonPropertyName("loadoutSource")]
        public string LoadoutSource { get; set; } = "system-galribex-base";
        [JsonPropertyName("loadoutPack")]
        public MatchLoadoutSourceTemplate LoadoutPack { get; set; }
        [JsonPropertyName("rules")]
        public MatchRuleTemplate Rules { get; set; } = new();
        [JsonPropertyName("factions")]
        public MilsimFactions.RegistryState Factions { get; set; }
        [JsonPropertyName("objectives")]
        public List<MatchPointTemplate> Objectives { get; set; } = new();
        [JsonPropertyName("spawns")]
        public List<MatchSpawnTemplate> Spawns { get; set; } = new();
        [JsonPropertyName("initialVehicles")]
        public List<InitialVehiclePlan> InitialVehicles { get; set; } = new();
        [JsonPropertyName("cloudManaged")]
        public bool CloudManaged { get; set; }
    }

    /// <summary>
    /// Its defaults describe a system-type pack with revision and pack id 0.
    /// </summary>
    private sealed class MatchLoadoutSourceTemplate
    {
        [JsonPropertyName("packId")]
        public long PackId { get; set; }
        [JsonPropertyName("revision")]
        public long Revision { get; set; }
        [JsonPropertyName("sourceType")]
        public string SourceType { get; set; } = "System";
        [JsonPropertyName("storageKey")]
        public string StorageKey { get; set; } = "system-galribex-base";
        [JsonPropertyName("slug")]
        public string Slug { get; set; } = "";
        [JsonPropertyName("displayName")]
        public string DisplayName { get; set; } = "GalriBex Base";
    }

    /// <summary>
    /// Has no JsonPropertyName attributes, so its JSON names come from the property names and the
    /// serializer options in use. Locomotion keeps raw JSON and is not bound to a typed shape.
    /// </summary>
    private sealed class MatchRuleTemplate
    {
        public float CaptureRadius { get; set; } = 10f;
        public int CaptureTicketsPerMinute { get; set; } = 5;
        public int CaptureTicketReward { get; set; }
        public JsonElement? Locomotion { get; set; }
        public float CaptureHoldSeconds { get; set; } = 30f;
        public bool CleanupOnGameStart { get; set; } = true;
        public float RespawnDelaySeconds { get; set; }
        public bool RespawnTokensEnabled { get; set; }
        public int RespawnTokensPerTeam { get; set; } = 30;
        public float RespawnWaveSeconds { get; set; }
        public float SpawnEnemyRadius { get; set; } = 10f;
        public float SpawnProtectionSeconds { get; set; } = 15f;
        public float SpawnExclusionRadius { get; set; } = 25f;
        public float SpawnTrespassGraceSeconds { get; set; } = 10f;
        public bool FriendlyFireEnabled { get; set; } = true;
        public bool PregameDamageImmunity { get; set; } = true;
        public bool TeamBalancingEnabled { get; set; } = true;
        public int MaxTeamDifference { get; set; } = 2;
        public int AbandonedWeaponMinutes { get; set; } = 3;
        public bool RequireGalriBexInstalled { get; set; }
        public bool SquadRadioEnabled { get; set; } = true;
        public bool ArmsStaminaEnabled { get; set; }
        public bool CodeModGateEnabled { get; set; } = true;
        public bool DeadBodiesEnabled { get; set; } = true;
        public float DeadBodyLifetime { get; set; } = 180f;
        public float IncapacitatedSeconds { get; set; } = 60f;
        public float DeadSeconds { get; set; } = 20f;
        public float BleedoutScale { get; set; } = 1f;
        public bool AllowTreatAnyone { get; set; } = true;
        public float TreatmentRangeMeters { get; set; } = 4f;
        public float TreatmentMoveCancelMeters { get; set; } = 1.4f;
        public bool RealisticRecoilEnabled { get; set; } = true;
        public float RecoilStrength { get; set; } = 1f;
        public int RecoilModelVersion { get; set; } = 5;
        public float ArmsStaminaStrength { get; set; } = 1f;
        public bool StaticWeaponVisualsEnabled { get; set; } = true;
    }

    private sealed class MatchPointTemplate
    {
        public string Name { get; set; } = "";
        public int Owner { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string LevelName { get; set; } = "";
    }
    private sealed class MatchSpawnTemplate
    {
        public int Id { get; set; }
        public string Name { get; set; } = "";
        public int Team { get; set; }
        public float Yaw { get; set; }
        public float X { get; set; }
        public float Y { get; set; }
        public float Z { get; set; }
        public string LevelName { get; set; } = "";
    }
    private sealed class RosterAbsence
    {
        internal float FirstMissingAt;
        internal int Sweeps;
    }
    private sealed class PointCapture
    {
        internal MilsimTeam Team;
        internal float Progress;
    }
    /// <summary>
    /// Until starts at -1f.
    /// </summary>
    private sealed class PromptWindow
    {
        internal string Message = "";
        internal float Until = -1f;
    }
    private sealed class Shot
    {
        internal int Token;
        internal float Expires;
    }
    private sealed partial class DetachedSnapshot
    {
        /// <summary>
        /// Reads header fields by position. Fields added later are guarded by f.Length checks, so a
        /// shorter header still parses and the missing rules fall back to defaults. Sections p[1],
        /// p[2], p[3] and p[17] are read with no length check.
        /// </summary>
        internal void Parse(SnapshotWire wire)
        {
            var inv = CultureInfo.InvariantCulture;
            // f[0] goes through int.Parse, so a non-numeric version throws instead of being
            // skipped.
            string[] p = wire.Sections, f = wire.Header; int version = int.Parse(f[0], inv);
            // Reads the previous SessionActive before the next line overwrites it. The holster
            // hook is queued only on an active-to-inactive change.
            if (SessionActive && f[1] != "1")
                _before.Add(MilsimLoadouts.OnHolsterSessionStopped);
            SessionActive = f[1] == "1"; _initialVehicles.Clear();
            // Clears the list first, so the snapshot replaces the plan list rather than adding to
            // it.
            _initialVehicles.AddRange(System.Text.Json.JsonSerializer.Deserialize<List<MilsimModule.InitialVehiclePlan>>(p[17]));
            // Section 18 is optional and falls back to the "Not started" text.
            InitialVehicleStatus = p.Length > 18 ? p[18] : "Not started";
            // Non-positive capture radius or hold time leaves the previous value in place, and so
            // does a negative respawn delay. For example, "0" for the radius keeps the current
            // radius, while "0" for the delay sets no delay.
            if (f.Length >= 6)
            {
                if (float.TryParse(f[2], System.Globalization.NumberStyles.Float, inv, out float cr) && cr > 0f)
                    Rules.CaptureRadius = cr;
                if (float.TryParse(f[3], System.Globalization.NumberStyles.Float, inv, out float cp) && cp > 0f)
                    Rules.CaptureHoldSeconds = cp;
                if (float.TryParse(f[4], System.Globalization.NumberStyles.Float, inv, out float rd) && rd >= 0f)
                    Rules.RespawnDelaySeconds = rd;
            }
            // Medical rules are applied only while the session is active and all three timings
            // (fields 7, 8 and 9) parse.
            if (f.Length >= 10
                && float.TryParse(f[7], System.Globalization.NumberStyles.Float, inv, out float incapacitated)
                && float.TryParse(f[8], System.Globalization.NumberStyles.Float, inv, out float dead)
                && float.TryParse(f[9], System.Globalization.NumberStyles.Float, inv, out float bleedout)
                && SessionActive)
            {
                // Headers shorter than 12 fields default to allowing treatment of anyone.
                // Otherwise field 11 decides.
                bool allowTreatAnyone = f.Length < 12 || f[11] == "1";
                // Starts from the module's current values. float.TryParse writes 0 to its out
                // value on failure, so a field that is present but unparsable sets the value to 0
                // and does not keep this default.
                float treatmentRange = MedicalModule.TreatmentRangeMeters;
                float moveCancel = MedicalModule.TreatmentMoveCancelMeters;
                if (f.Length >= 14) float.TryParse(f[13], System.Globalization.NumberStyles.Float, inv, out treatmentRange);
                if (f.Length >= 15) float.TryParse(f[14], System.Globalization.NumberStyles.Float, inv, out moveCancel);
                // The lambda captures the parsed locals, so the values taken at parse time are
                // applied when the effect runs.
                _effects.Add(() =>
                {
                    MedicalModule.ApplySessionMedicalRules(true, incapacitated, dead, bleedout, allowTreatAnyone, treatmentRange, moveCancel);
                });
                // A header with 11 or more fields turns the weapon normalizer on; its flag is
                // always passed as true.
                if (f.Length >= 11)
                {
                    _effects.Add(() => WeaponNormalizerModule.ApplySessionRule(true));
                }
                // Field 38 is the on/off flag, 39 the strength and 40 the model version. The
                // effect is skipped unless both numbers parse.
                if (f.Length >= 41 && float.TryParse(f[39], System.Globalization.NumberStyles.Float, inv, out float rs) && InvariantInt(f[40], out int recoilModelVersion))
                    _effects.Add(() => RecoilDynamicsModule.ApplySessionRule(f[38] == "1", rs, recoilModelVersion));
                // Field 41 is the on/off flag and 42 the strength.
                if (f.Length >= 43 && float.TryParse(f[42], System.Globalization.NumberStyles.Float, inv, out float ass))
                {
                    _effects.Add(() => ArmsStaminaModule.ApplySessionRule(f[41] == "1", ass));
                }
                // Recording this lets a later inactive snapshot know that session rules were
                // pushed and must be undone.
                _sessionMedicalRulesApplied = true;
                _effects.Add(() => DiagnosticsTelemetry.Event("milsim", "session_rules_synced", "info",
                    $"host payload v{version} | weaponNorm {WeaponNormalizerModule.Enabled} | {MilsimModule.FormatSyncedRules()}"));
            }
            // Clearing the flag first makes this restore block run once per change to inactive,
            // not on every inactive snapshot.
            if (!SessionActive && _sessionMedicalRulesApplied)
            {
                _sessionMedicalRulesApplied = false;
                _effects.Add(MedicalModule.RestoreLocalMedicalRules);
                _effects.Add(WeaponNormalizerModule.RestoreLocalRule);
                _effects.Add(RecoilDynamicsModule.RestoreLocalRule);
                _effects.Add(ArmsStaminaModule.RestoreLocalRule);
                _effects.Add(() => DiagnosticsTelemetry.Event("milsim", "session_rules_restored", "info",
                    "Remote session inactive; local medical and weapon-normalizer rules restored"));
            }
            // Field 15 sets the token switch. A negative or unparsable count in field 16 keeps the
            // previous count.
            if (f.Length >= 17) {
                Rules.RespawnTokensEnabled = f[15] == "1";
                if (InvariantInt(f[16], out int tokens) && tokens >= 0) Rules.RespawnTokensPerTeam = tokens;
            }
            // Teams 1 to 4 read fields 17 to 20, so i=2 reads field 18. Fields that are missing or
            // do not parse leave that team's count unchanged.
            for (int i = 1; i <= 4; i++) { int field = 16 + i; if (f.Length > field && int.TryParse(f[field], System.Globalization.NumberStyles.Integer, inv, out int v)) _teamTokens[i] = v; }
            // Game-over state needs fields 21 to 23. A shorter header clears GameOverActive but
            // leaves winner and loser as they were.
            if (f.Length >= 24) { GameOverActive = f[21] == "1"; GameOverWinner = ParseTeam(f[22]); GameOverLoser = ParseTeam(f[23]); }
            else GameOverActive = false;
            // A lifetime of 0 stays 0, and any other value is clamped to 5..3600. For example, 2
            // becomes 5 and 7200 becomes 3600. Negative text is ignored.
            if (f.Length >= 27)
            {
                Rules.DeadBodiesEnabled = f[24] == "1";
                if (float.TryParse(f[25], System.Globalization.NumberStyles.Float, inv, out float ls) && ls >= 0f)
                    Rules.DeadBodyLifetime = ls <= 0f ? 0f : Mathf.Clamp(ls, 5f, 3600f);
                if (int.TryParse(f[26], System.Globalization.NumberStyles.Integer, inv, out int ct))
                    _corpseClearToken = ct;
            }
            // Negative wave or radius values keep the previous rule.
            if (f.Length >= 29)
            {
                if (float.TryParse(f[27], System.Globalization.NumberStyles.Float, inv, out float rw) && rw >= 0f)
                    Rules.RespawnWaveSeconds = rw;
                if (float.TryParse(f[28], System.Globalization.NumberStyles.Float, inv, out float ser) && ser >= 0f)
                    Rules.SpawnEnemyRadius = ser;
            }
            // Each value is clamped rather than rejected. For example, a protection time of 500
            // becomes 300 and a grace time of -3 becomes 0.
            if (f.Length >= 33)
            {
                if (float.TryParse(f[30], System.Globalization.NumberStyles.Float, inv, out float sp))
                    Rules.SpawnProtectionSeconds = Mathf.Clamp(sp, 0f, 300f);
                if (float.TryParse(f[31], System.Globalization.NumberStyles.Float, inv, out float sx))
                    Rules.SpawnExclusionRadius = Mathf.Clamp(sx, 0f, 200f);
                if (float.TryParse(f[32], System.Globalization.NumberStyles.Float, inv, out float sg))
                    Rules.SpawnTrespassGraceSeconds = Mathf.Clamp(sg, 0f, 60f);
            }
            // The "f.Length < N ||" form defaults the rule to on when the field is missing. The
            // "f.Length >= N &&" form defaults it to off. So an old 33-field header gives friendly
            // fire on and players not frozen.
            Rules.FriendlyFireEnabled = f.Length < 34 || f[33] == "1";
            Rules.TeamBalancingEnabled = f.Length < 35 || f[34] == "1";
            Rules.RequireGalriBexInstalled = f.Length >= 36 && f[35] == "1";
            Rules.PlayersFrozen = f.Length >= 37 && f[36] == "1";
            Rules.PregameDamageImmunity = f.Length < 38 || f[37] == "1";
            Rules.SquadRadioEnabled = f.Length < 45 || f[44] == "1";
            Rules.CodeModGateEnabled = f.Length < 47 || f[46] == "1";
            Rules.StaticWeaponVisualsEnabled = f.Length < 48
                || f[47] == "1";
            // The lambda reads Rules.StaticWeaponVisualsEnabled when it runs, not at the moment it
            // is queued.
            _effects.Add(() => LoadoutStaticWeaponVisuals.SetEnabled(Rules.StaticWeaponVisualsEnabled));
            // The match id is kept only while the session is active and field 45 passes the shape
            // check. Otherwise it becomes the empty string.
            SessionMatchId = SessionActive && f.Length >= 46 && MatchRecordModule.IsMatchIdShape(f[45]) ? f[45] : "";
            // The reward needs at least 50 fields, and this parse uses the current culture.
            // Locomotion decoding receives null when field 50 is absent.
            Rules.CaptureTicketReward = f.Length > 49 && int.TryParse(f[49], out int rw0) ? Math.Clamp(rw0, 0, 10000) : 0; Rules.Locomotion = MovementController.DecodeSettings(f.Length > 50 ? f[50] : null);
            // Missing or unparsable values fall back to 2, 3 and 0 team difference, weapon minutes
            // and ticket rate, not to the template defaults. Present values go through their own
            // clamp or normalizer.
            Rules.MaxTeamDifference = f.Length > 51 && int.TryParse(f[51], System.Globalization.NumberStyles.Integer, inv, out int maxDiff) ? MilsimTeamBalance.Clamp(maxDiff) : 2;
            Rules.AbandonedWeaponMinutes = f.Length > 52 && int.TryParse(f[52], System.Globalization.NumberStyles.Integer, inv, out int weaponMinutes) ? AbandonedWeaponTracker.NormalizeMinutes(weaponMinutes) : 3;
            Rules.CaptureTicketsPerMinute = f.Length > 53 && int.TryParse(f[53], System.Globalization.NumberStyles.Integer, inv, out int ticketRate) ? Math.Clamp(ticketRate, 0, 10000) : 0;
            // Rows split on the unit separator. Rows with fewer than 5 fields or a non-numeric id
            // are dropped, and a repeated id keeps the last row. Ready needs a sixth field, and
            // deploy token and spawn default to 0.
            _teams.Clear(); foreach (string row in MilsimModule.SplitRecords(p[1])) { string[] e = row.Split('\u001F'); if (e.Length >= 5 && ulong.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out ulong id)) _teams[id] = new MilsimRosterEntry { Name = e[1], PlatformId = id, Team = MilsimModule.ParseTeam(e[2]), IsSquadLeader = e[3] == "1", LoadoutName = e[4], DeployToken = e.Length > 6 && int.TryParse(e[6], out int deployToken) ? deployToken : 0, DeploySpawnId = e.Length > 7 && int.TryParse(e[7], out int deploySpawnId) ? deploySpawnId : 0, IsReady = e.Length >= 6 && e[5] == "1" }; }
            // A point row needs 8 fields and three parsable coordinates, otherwise it is silently
            // dropped.
            _points.Clear(); foreach (string row in MilsimModule.SplitRecords(p[2])) { string[] e = row.Split('\u001F'); if (e.Length >= 8 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && float.TryParse(e[3], System.Globalization.NumberStyles.Float, inv, out float x) && float.TryParse(e[4], System.Globalization.NumberStyles.Float, inv, out float y) && float.TryParse(e[5], System.Globalization.NumberStyles.Float, inv, out float z)) _points.Add(new MilsimPoint { Id = id, Name = e[1], Owner = MilsimModule.ParseTeam(e[2]), X = x, Y = y, Z = z, LevelName = e[6], CapturedBy = e[7] }); }
            // Yaw is wrapped into 0..360, so -90 becomes 270 and 450 becomes 90, and a non-finite
            // yaw becomes 0. Rally uses are clamped to 0..10, and the damage state to 0..2 before
            // the enum cast.
            _respawns.Clear(); foreach (string row in MilsimModule.SplitRecords(p[3])) { string[] e = row.Split('\u001F'); if (e.Length >= 7 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && float.TryParse(e[3], System.Globalization.NumberStyles.Float, inv, out float x) && float.TryParse(e[4], System.Globalization.NumberStyles.Float, inv, out float y) && float.TryParse(e[5], System.Globalization.NumberStyles.Float, inv, out float z)) _respawns.Add(new MilsimRespawnPoint { Id = id, Name = e[1], Yaw = e.Length > 7 && float.TryParse(e[7], System.Globalization.NumberStyles.Float, inv, out float yaw) && float.IsFinite(yaw) ? Mathf.Repeat(yaw, 360f) : 0f, IsRally = e.Length > 8 && e[8] == "1", RallySpawnsRemaining = e.Length > 9 && int.TryParse(e[9], out int uses) ? Mathf.Clamp(uses, 0, 10) : 0, RallyReservations = MilsimModule.DecodeRallyReservations(e.Length > 10 ? e[10] : ""), RallyState = (RallyDamageState)(e.Length > 11 && int.TryParse(e[11], out int damageState) ? Math.Clamp(damageState, 0, 2) : 0), EnemiesNearby = e.Length > 12 && e[12] == "1", Team = MilsimModule.ParseTeam(e[2]), X = x, Y = y, Z = z, LevelName = e[6] }); }
            // Parsing happens now, but applying the result waits until the queued effect runs.
            if (p.Length >= 6) { var parsed = MilsimLoadouts.ParseSyncedSections(p[4], p[5], '\u001E', '\u001F'); _effects.Add(() => MilsimLoadouts.ApplyParsedSyncedSections(parsed)); }
            // Gated on the section count, but the factions come from wire.Factions as JSON, not
            // from p[6].
            if (p.Length >= 7) { var f2 = System.Text.Json.JsonSerializer.Deserialize<MilsimFactions.RegistryState>(wire.Factions.GetRawText()); _effects.Add(() => MilsimFactions.ApplySynced(f2)); }
            if (p.Length >= 8) _effects.Add(() => MilsimBoneMenuPolicy.ApplySyncedSection(p[7], '\u001F'));
            // CreatedAt is the local clock at parse time, because the row carries no timestamp.
            _vehicleRequests.Clear(); if (p.Length >= 9) foreach (string row in MilsimModule.SplitRecords(p[8])) { string[] e = row.Split('\u001F'); if (e.Length >= 6 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && ulong.TryParse(e[1], System.Globalization.NumberStyles.Integer, inv, out ulong uid)) _vehicleRequests.Add(new MilsimVehicleRequest { Id = id, RequesterPlatformId = uid, RequesterName = e[2], Team = MilsimModule.ParseTeam(e[3]), VehicleBarcode = e[4], VehicleName = e[5], CreatedAt = GalriBexClock.Now }); }
            // A team is kept only if its number is no greater than the length of the "active"
            // faction array. With 2 active factions, a locked team 3 is dropped.
            _lockedTeams.Clear(); if (p.Length >= 10) foreach (string row in MilsimModule.SplitRecords(p[9])) { var t = MilsimModule.ParseTeam(row); if (t != MilsimTeam.Unassigned && (int)t <= wire.Factions.GetProperty("active").GetArrayLength()) _lockedTeams.Add(t); }
            _teamJoinRequests.Clear(); if (p.Length >= 11) foreach (string row in MilsimModule.SplitRecords(p[10])) { string[] e = row.Split('\u001F'); if (e.Length >= 4 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && ulong.TryParse(e[1], System.Globalization.NumberStyles.Integer, inv, out ulong uid)) _teamJoinRequests.Add(new MilsimTeamJoinRequest { Id = id, RequesterPlatformId = uid, RequesterName = e[2], Team = MilsimModule.ParseTeam(e[3]) }); }
            // Zero or unparsable ids are skipped.
            _hostLateJoiners.Clear(); if (p.Length >= 12) foreach (string row in MilsimModule.SplitRecords(p[11])) if (ulong.TryParse(row, System.Globalization.NumberStyles.Integer, inv, out ulong uid) && uid != 0UL) _hostLateJoiners.Add(uid);
            // Only positive counts with a non-blank key are kept, and a repeated key takes the
            // last count.
            _liveVehicleCountBuffer.Clear(); if (p.Length >= 13) foreach (string row in MilsimModule.SplitRecords(p[12])) { var e = row.Split('\u001F'); if (e.Length >= 2 && !string.IsNullOrWhiteSpace(e[0]) && int.TryParse(e[1], System.Globalization.NumberStyles.Integer, inv, out int c) && c > 0) _liveVehicleCountBuffer[e[0]] = c; }
            // Passes the buffer field itself, so the effect sees whatever the buffer holds when it
            // runs.
            _effects.Add(() => MilsimLoadouts.ApplySyncedVehicleCounts(_liveVehicleCountBuffer));
            // Notices replace the local list only on clients that cannot manage. A kind value that
            // is not defined falls back to Status.
            if (!MilsimModule.CanManage && p.Length >= 14) { _requestNotices.Clear(); foreach (string row in MilsimModule.SplitRecords(p[13])) { string[] e = row.Split('\u001F'); if (e.Length >= 3 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && ulong.TryParse(e[1], System.Globalization.NumberStyles.Integer, inv, out ulong uid) && uid != 0UL) _requestNotices.Add(new MilsimRequestNotice { Id = id, PlatformId = uid, Text = e[2], CreatedAt = GalriBexClock.Now, Kind = e.Length >= 4 && int.TryParse(e[3], System.Globalization.NumberStyles.Integer, inv, out int kind) && Enum.IsDefined(typeof(MilsimNoticeKind), kind) ? (MilsimNoticeKind)kind : MilsimNoticeKind.Status }); } }
            // A marker kind this client does not define becomes Enemy.
            if (!MilsimModule.CanManage && p.Length >= 15) { _mapMarkers.Clear(); foreach (string row in MilsimModule.SplitRecords(p[14])) { string[] e = row.Split('\u001F'); if (e.Length >= 9 && int.TryParse(e[0], System.Globalization.NumberStyles.Integer, inv, out int id) && ulong.TryParse(e[1], System.Globalization.NumberStyles.Integer, inv, out ulong oid) && int.TryParse(e[3], System.Globalization.NumberStyles.Integer, inv, out int rawTeam) && int.TryParse(e[4], System.Globalization.NumberStyles.Integer, inv, out int rawKind) && float.TryParse(e[5], System.Globalization.NumberStyles.Float, inv, out float x) && float.TryParse(e[6], System.Globalization.NumberStyles.Float, inv, out float y) && float.TryParse(e[7], System.Globalization.NumberStyles.Float, inv, out float z)) { _mapMarkers.Add(new MilsimMapMarker { Id = id, OwnerPlatformId = oid, OwnerName = e[2], Team = MilsimModule.ParseTeamValue(rawTeam), Kind = Enum.IsDefined(typeof(MilsimMarkerKind), rawKind) ? (MilsimMarkerKind)rawKind : MilsimMarkerKind.Enemy, X = x, Y = y, Z = z, LevelName = e[8], CreatedAt = GalriBexClock.Now }); } } }
            // CanManage and the section count are checked when the effect runs. Telemetry is
            // logged only when the pack identity is reported as applied.
            _effects.Add(() => {
                if (!MilsimModule.CanManage
                    && p.Length >= 16
                    && MilsimLoadouts.ApplySyncedPackIdentity(p[15], '\u001F'))
                    DiagnosticsTelemetry.Event("milsim", "host_pack_changed", "info", $"now on {MilsimLoadouts.ActivePackName}");
            });
            // The local true host skips the synced co-host list. Other clients apply section 16,
            // which is split on the record separator.
            if (!MilsimHostAccessModule.IsLocalTrueHost && p.Length >= 17)
                _effects.Add(() => MilsimHostAccessModule.ApplySyncedCoHostSection(p[16], '\u001E'));
        }
    }
}
