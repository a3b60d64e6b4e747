/*
 * Saves and restores match templates: snapshots of the current scene, the loadout pack choice,
 * factions, rules, objectives, initial vehicles and non-rally spawns, stored together in one JSON
 * file. Cloud-supplied templates are merged into the shared MatchTemplates list, and stored rules
 * are applied back with clamping. The file also holds the module's read-only state accessors and
 * the scene and level change handlers, which reset per-scene timers and pending deployments. The
 * per-frame Update drives the subsystems and then, only for a networked host, broadcasts the
 * encoded state. A broadcast goes out at once when state is dirty, or otherwise as a heartbeat
 * every BroadcastInterval.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Globalization;
using System.IO;
using System.Text.Json;
using BoneLib;
using MelonLoader;
using DalvoRo;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;
using UnityEngine;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;

namespace DalvoRo.Modules.Milsim;

internal static partial class MilsimModule
{
    /// <summary>
    /// Builds a template from live module state. Owner and team enums are stored as ints, and the
    /// save time uses the round-trip "O" format. Rally spawns are filtered out, so only fixed
    /// spawns are ever saved.
    /// </summary>
    private static MatchTemplate CaptureMatchTemplate(string name)
    {
        return new MatchTemplate
        {
            Name = name,
            SavedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Scene = _currentScene,
            LoadoutSource = MilsimLoadouts.ActivePackStorageKey,
            LoadoutPack = CaptureLoadoutSourceTemplate(),
            Factions = MilsimFactions.Export(),
            Rules = CaptureRuleTemplate(),
            Objectives = _points.Select(point => new MatchPointTemplate
            {
                Name = point.Name,
                Owner = (int)point.Owner,
                X = point.X,
                Y = point.Y,
                Z = point.Z,
                LevelName = point.LevelName
            }).ToList(),
            InitialVehicles = _initialVehicles.Select(p => new InitialVehiclePlan
            {
                Team = p.Team,
                Barcode = p.Barcode,
                Count = p.Count,
                SpawnId = p.SpawnId
            }).ToList(),
            Spawns = _respawns.Where(spawn => !spawn.IsRally).Select(spawn => new MatchSpawnTemplate
            {
                Id = spawn.Id,
                Yaw = spawn.Yaw,
                 Name = GetSpawnName(spawn),
                Team = (int)spawn.Team,
                X = spawn.X,
                Y = spawn.Y,
                Z = spawn.Z,
                LevelName = spawn.LevelName
            }).ToList()
        };
    }

    /// <summary>
    /// Revision prefers the installed revision when it is positive. For example, InstalledRevision
    /// 0 and Revision 3 store 3, while InstalledRevision 2 and Revision 3 store 2.
    /// </summary>
    private static MatchLoadoutSourceTemplate CaptureLoadoutSourceTemplate()
    {
        var active = MilsimLoadouts.GetActivePackChoice();
        return new MatchLoadoutSourceTemplate
        {
            SourceType = active.SourceType,
            StorageKey = active.StorageKey,
            PackId = active.PackId,
            Slug = active.Slug,
            DisplayName = active.DisplayName,
            Revision = active.InstalledRevision > 0 ? active.InstalledRevision : active.Revision,
        };
    }

    /// <summary>
    /// Precedence is a positive PackId, then StorageKey, then Slug, then the plain LoadoutSource
    /// string. For example, PackId 42 gives "42", formatted with the invariant culture. A blank
    /// source, "Local" or "Local Loadouts" maps to "system-galribex-base".
    /// </summary>
    private static string ResolveTemplateLoadoutSource(MatchTemplate template)
    {
        if (template?.LoadoutPack != null)
        {
            if (template.LoadoutPack.PackId > 0)
                return template.LoadoutPack.PackId.ToString(System.Globalization.CultureInfo.InvariantCulture);
            if (!string.IsNullOrWhiteSpace(template.LoadoutPack.StorageKey))
                return template.LoadoutPack.StorageKey.Trim();
            if (!string.IsNullOrWhiteSpace(template.LoadoutPack.Slug))
                return template.LoadoutPack.Slug.Trim();
        }

        // Reached when LoadoutPack is null or has no positive id and a blank key and slug. A null
        // template gives an empty string here, which then maps to the default pack.
        var raw = template?.LoadoutSource?.Trim() ?? "";
        if (string.Equals(raw, "Local", StringComparison.OrdinalIgnoreCase)
            || string.Equals(raw, "Local Loadouts", StringComparison.OrdinalIgnoreCase))
        {
            return "system-galribex-base";
        }
        return string.IsNullOrWhiteSpace(raw) ? "system-galribex-base" : raw;
    }

    /// <summary>
    /// Gathers the rules from MilsimRules, the medical module and the recoil and arms stamina
    /// modules into one object. Locomotion settings are serialized into a JsonElement, so they
    /// travel as raw JSON and are decoded by ApplyRuleTemplate. RecoilModelVersion is always
    /// written as 5.
    /// </summary>
    private static MatchRuleTemplate CaptureRuleTemplate()
    {
        return new MatchRuleTemplate
        {
            CaptureRadius = MilsimRules.CaptureRadius,
            CaptureTicketReward = MilsimRules.CaptureTicketReward,
            CaptureTicketsPerMinute = MilsimRules.CaptureTicketsPerMinute,
            Locomotion = JsonSerializer.SerializeToElement(
                MovementController.Settings),
            CaptureHoldSeconds = MilsimRules.CaptureHoldSeconds,
            RespawnDelaySeconds = MilsimRules.RespawnDelaySeconds,
            CleanupOnGameStart = MilsimRules.CleanupOnGameStart,
            RespawnTokensEnabled = MilsimRules.RespawnTokensEnabled,
            RespawnTokensPerTeam = MilsimRules.RespawnTokensPerTeam,
            RespawnWaveSeconds = MilsimRules.RespawnWaveSeconds,
            SpawnEnemyRadius = MilsimRules.SpawnEnemyRadius,
            SpawnProtectionSeconds = MilsimRules.SpawnProtectionSeconds,
            SpawnExclusionRadius = MilsimRules.SpawnExclusionRadius,
            SpawnTrespassGraceSeconds = MilsimRules.SpawnTrespassGraceSeconds,
            FriendlyFireEnabled = MilsimRules.FriendlyFireEnabled,
            PregameDamageImmunity = MilsimRules.PregameDamageImmunity,
            TeamBalancingEnabled = MilsimRules.TeamBalancingEnabled,
            MaxTeamDifference = MilsimRules.MaxTeamDifference,
            AbandonedWeaponMinutes = MilsimRules.AbandonedWeaponMinutes,
            SquadRadioEnabled = MilsimRules.SquadRadioEnabled,
            RequireGalriBexInstalled = MilsimRules.RequireGalriBexInstalled,
            CodeModGateEnabled = MilsimRules.CodeModGateEnabled,
            DeadBodiesEnabled = MilsimRules.DeadBodiesEnabled,
            StaticWeaponVisualsEnabled = MilsimRules.StaticWeaponVisualsEnabled,
            DeadBodyLifetime = MilsimRules.DeadBodyLifetime,
            IncapacitatedSeconds =
                Medical.MedicalModule.IncapacitatedSeconds,
            DeadSeconds = Medical.MedicalModule.DeadSeconds,
            BleedoutScale = Medical.MedicalModule.BleedoutScale,
            AllowTreatAnyone = Medical.MedicalModule.AllowTreatAnyone,
            TreatmentRangeMeters =
                Medical.MedicalModule.TreatmentRangeMeters,
            TreatmentMoveCancelMeters = Medical.MedicalModule.TreatmentMoveCancelMeters
            ,
            RealisticRecoilEnabled = Combat.RecoilDynamicsModule.Enabled,
            RecoilStrength = Combat.RecoilDynamicsModule.Strength,
            RecoilModelVersion = 5,
            ArmsStaminaEnabled = Combat.ArmsStaminaModule.Enabled,
            ArmsStaminaStrength = Combat.ArmsStaminaModule.Strength,
        };
    }

    /// <summary>
    /// Copies a stored rule set back into the live modules. A null template changes nothing.
    /// Numeric values are clamped to fixed ranges, so CaptureRadius 100 becomes 50 and 0.1 becomes
    /// 0.5. Booleans are copied unchanged, and medical values are passed through to
    /// SetHostMedicalRules without clamping here.
    /// </summary>
    private static void ApplyRuleTemplate(MatchRuleTemplate rules)
    {
        if (rules == null) return;
        MilsimRules.CaptureTicketReward = Mathf.Clamp(
            rules.CaptureTicketReward, 0, 10000);
        MilsimRules.CaptureTicketsPerMinute = Mathf.Clamp(
            rules.CaptureTicketsPerMinute, 0,
            10000);
        // A missing Locomotion value or a JSON null leaves the current movement settings as they
        // are.
        if (rules.Locomotion is { } locomotion
            && locomotion.ValueKind != JsonValueKind.Null)
        {
            MovementController.ApplyHostSettings(
                MovementSettings.Decode(locomotion.GetRawText()));
        }
        MilsimRules.CaptureRadius = Mathf.Clamp(rules.CaptureRadius, 0.5f, 50f);
        // The hold time has a floor of 1 second, unlike the delay and wave timers below, which may
        // be 0.
        MilsimRules.CaptureHoldSeconds = Mathf.Clamp(rules.CaptureHoldSeconds, 1f, 300f);
        MilsimRules.RespawnDelaySeconds = Mathf.Clamp(rules.RespawnDelaySeconds, 0f, 300f);
        MilsimRules.CleanupOnGameStart = rules.CleanupOnGameStart;
        MilsimRules.RespawnTokensEnabled = rules.RespawnTokensEnabled;
        MilsimRules.RespawnTokensPerTeam = Mathf.Clamp(
            rules.RespawnTokensPerTeam, 0, 999);
        MilsimRules.RespawnWaveSeconds = Mathf.Clamp(
            rules.RespawnWaveSeconds, 0f, 300f);
        MilsimRules.SpawnEnemyRadius = Mathf.Clamp(
            rules.SpawnEnemyRadius, 0f, 100f);
        MilsimRules.SpawnProtectionSeconds = Mathf.Clamp(
            rules.SpawnProtectionSeconds, 0f, 300f);
        MilsimRules.SpawnExclusionRadius = Mathf.Clamp(
            rules.SpawnExclusionRadius, 0f, 200f);
        MilsimRules.SpawnTrespassGraceSeconds = Mathf.Clamp(
            rules.SpawnTrespassGraceSeconds, 0f, 60f);
        MilsimRules.FriendlyFireEnabled = rules.FriendlyFireEnabled;
        MilsimRules.PregameDamageImmunity = rules.PregameDamageImmunity;
        MilsimRules.TeamBalancingEnabled = rules.TeamBalancingEnabled;
        MilsimRules.MaxTeamDifference = MilsimTeamBalance.Clamp(
            rules.MaxTeamDifference);
        MilsimRules.AbandonedWeaponMinutes =
            AbandonedWeaponTracker.NormalizeMinutes(rules.AbandonedWeaponMinutes);
        MilsimRules.SquadRadioEnabled = rules.SquadRadioEnabled;
        MilsimRules.RequireGalriBexInstalled = rules.RequireGalriBexInstalled;
        MilsimRules.CodeModGateEnabled = rules.CodeModGateEnabled;
        MilsimRules.DeadBodiesEnabled = rules.DeadBodiesEnabled;
        MilsimRules.StaticWeaponVisualsEnabled = rules.StaticWeaponVisualsEnabled;
        // The flag is both stored in the rules and pushed to LoadoutStaticWeaponVisuals, so the
        // live setting follows the template at once.
        LoadoutStaticWeaponVisuals.SetEnabled(rules.StaticWeaponVisualsEnabled);
        // Zero or negative means bodies never expire, shown as "NEVER" by DeadBodyLifetimeLabel. A
        // positive value is clamped to 5–3600, so 2 becomes 5.
        MilsimRules.DeadBodyLifetime = rules.DeadBodyLifetime <= 0f
            ? 0f
            : Mathf.Clamp(rules.DeadBodyLifetime, 5f, 3600f);
        Medical.MedicalModule.SetHostMedicalRules(true,
            rules.IncapacitatedSeconds, rules.DeadSeconds,
            rules.BleedoutScale, rules.AllowTreatAnyone,
            rules.TreatmentRangeMeters,
            rules.TreatmentMoveCancelMeters);
        Combat.RecoilDynamicsModule.SetEnabled(rules.RealisticRecoilEnabled);
        Combat.RecoilDynamicsModule.SetStrength(rules.RecoilStrength);
        Combat.ArmsStaminaModule.SetEnabled(rules.ArmsStaminaEnabled);
        Combat.ArmsStaminaModule.SetStrength(rules.ArmsStaminaStrength);
    }

    /// <summary>
    /// The list is cleared first, so a blank path or a missing file leaves no templates at all.
    /// Exceptions from reading or parsing are not caught here. Entries with a null or blank name
    /// are skipped and the rest have their names cleaned. Unlike the cloud import, this adds
    /// entries without a version check or duplicate merging.
    /// </summary>
    private static void LoadMatchTemplates()
    {
        MatchTemplates.Clear();
        if (string.IsNullOrWhiteSpace(_matchTemplatesPath)
            || !File.Exists(_matchTemplatesPath)) return;

        var file = JsonSerializer.Deserialize<MatchTemplateFile>(
            File.ReadAllText(_matchTemplatesPath), TemplateJsonOptions);
        if (file?.Templates == null) return;

        foreach (var template in file.Templates)
        {
            if (template == null || string.IsNullOrWhiteSpace(template.Name)) continue;
            template.Name = CleanTemplateName(template.Name);
            MatchTemplates.Add(template);
        }
    }

    /// <summary>
    /// Returns false with "cloud games unavailable" for empty input, and false with "unsupported
    /// cloud game format" unless Version is exactly 1 and Templates is present. On success, result
    /// reports the imported count.
    /// </summary>
    internal static bool ImportCloudMatchTemplates(string json, out string result)
    {
        result = "cloud games unavailable";
        if (string.IsNullOrWhiteSpace(json)) return false;
        try
        {
            var file = JsonSerializer.Deserialize<MatchTemplateFile>(json, TemplateJsonOptions);
            if (file?.Version != 1 || file.Templates == null)
            {
                result = "unsupported cloud game format";
                return false;
            }
            // Every previously imported cloud template is dropped before importing, so the cloud
            // set is replaced wholesale while local templates stay.
            MatchTemplates.RemoveAll(template => template.CloudManaged);
            int imported = 0;
            // Only the first 20 entries are considered, and skipped entries still count toward
            // that limit.
            foreach (var template in file.Templates.Take(20))
            {
                if (template == null || string.IsNullOrWhiteSpace(template.Name)
                    || string.IsNullOrWhiteSpace(template.Scene)) continue;
                // The prefix is added before cleaning, so the 28-character cap leaves 20
                // characters of the cloud name. For example, "Operation Northern Ridge" becomes
                // "Cloud - Operation Northern R".
                template.Name = CleanTemplateName("Cloud - " + template.Name);
                template.CloudManaged = true;
                template.LoadoutSource = string.IsNullOrWhiteSpace(template.LoadoutSource)
                    ? "system-galribex-base"
                    : template.LoadoutSource.Trim();
                if (string.Equals(template.LoadoutSource, "Local", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(template.LoadoutSource, "Local Loadouts", StringComparison.OrdinalIgnoreCase))
                {
                    template.LoadoutSource = "system-galribex-base";
                }
                template.Objectives ??= new List<MatchPointTemplate>();
                template.Spawns ??= new List<MatchSpawnTemplate>();
                // Matching is by case-insensitive name, so this can replace a local template with
                // the same prefixed name. Two cloud entries that clean to the same name leave only
                // the later one, yet both are counted in imported.
                UpsertTemplate(template);
                imported++;
            }
            // If the active template vanished in the replacement, the selection falls back to
            // LastSetupTemplateName.
            if (!MatchTemplates.Any(template => string.Equals(
                    template.Name, _activeMatchTemplateName, StringComparison.OrdinalIgnoreCase)))
            {
                _activeMatchTemplateName = LastSetupTemplateName;
            }
            // The whole list, cloud entries included, is written to the local file.
            SaveMatchTemplates();
            result = $"{imported} cloud game(s) ready";
            DiagnosticsTelemetry.Event("milsim", "cloud_games_imported",
                "info", result);
            return true;
        }
        catch (Exception ex)
        {
            // Templates removed or upserted before the exception stay in the in-memory list and
            // are not saved.
            result = ex.Message;
            return false;
        }
    }

    /// <summary>
    /// Writes the whole MatchTemplates list. A blank path skips the write, and serialization or
    /// write failures are logged as a warning instead of being thrown.
    /// </summary>
    private static void SaveMatchTemplates()
    {
        if (string.IsNullOrWhiteSpace(_matchTemplatesPath)) return;
        try
        {
            var file = new MatchTemplateFile { Templates = MatchTemplates };
            File.WriteAllText(_matchTemplatesPath,
                JsonSerializer.Serialize(file, TemplateJsonOptions));
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[Milsim] Could not save match templates: " + ex.Message);
        }
    }

    /// <summary>
    /// Replaces the first case-insensitive name match in place, keeping its position in the list.
    /// Otherwise the template is appended.
    /// </summary>
    private static void UpsertTemplate(MatchTemplate template)
    {
        int index = MatchTemplates.FindIndex(candidate =>
            string.Equals(candidate.Name, template.Name, StringComparison.OrdinalIgnoreCase));
        if (index >= 0)
            MatchTemplates[index] = template;
        else
            MatchTemplates.Add(template);
    }

    /// <summary>
    /// Trims the name, then drops control characters and '&lt;', '&gt;' and '|'. It keeps the first
    /// 28 characters left after that filtering and trims again, because the cut can end on a space.
    /// A null name gives an empty string.
    /// </summary>
    private static string CleanTemplateName(string value)
    {
        var clean = new string(((value ?? "").Trim()
            .Where(character => !char.IsControl(character) && character != '<' && character != '>' && character != '|')
            .Take(28)).ToArray());
        return clean.Trim();
    }

    /// <summary>
    /// Cloud-managed templates always use the current scene and ignore their stored level name.
    /// Other templates use the sanitized stored name when it is not blank, and fall back to the
    /// current scene. The fallback is "Unknown" when no scene is set.
    /// </summary>
    private static string ResolveTemplateLevelName(string levelName, MatchTemplate template)
    {
        string current = string.IsNullOrWhiteSpace(_currentScene) ? "Unknown" : _currentScene;
        if (template?.CloudManaged == true) return current;

        string requested = Sanitize(levelName);
        if (!string.IsNullOrWhiteSpace(requested)) return requested;

        return current;
    }

    internal static float CaptureRadius => MilsimRules.CaptureRadius;
    internal static float CaptureHoldSeconds => MilsimRules.CaptureHoldSeconds;
    internal static bool SessionActive { get; private set; }
    internal static int StateVersion { get; private set; }
    internal static float CaptureProgress01 { get; private set; }
    internal static bool GameOverActive { get; private set; }

    internal static bool RespawnTokensEnabled => MilsimRules.RespawnTokensEnabled;
    internal static int RespawnTokensPerTeam => MilsimRules.RespawnTokensPerTeam;
    internal static bool StartCleanupEnabled => MilsimRules.CleanupOnGameStart;
    internal static bool DeadBodiesEnabled => MilsimRules.DeadBodiesEnabled;
    internal static bool StaticWeaponVisualsEnabled =>
        MilsimRules.StaticWeaponVisualsEnabled;
    internal static float DeadBodyLifetime => MilsimRules.DeadBodyLifetime;
    /// <summary>
    /// For example, 30 gives "30s" and 12.5 gives "12.5s". Only up to two decimals are shown.
    /// </summary>
    internal static string DeadBodyLifetimeLabel =>
        MilsimRules.DeadBodyLifetime <= 0f
            ? "NEVER"
            : $"{MilsimRules.DeadBodyLifetime:0.##}s";
    internal static int CorpseClearToken => _corpseClearToken;

    internal static bool FriendlyFireEnabled => MilsimRules.FriendlyFireEnabled;
    internal static bool TeamBalancingEnabled => MilsimRules.TeamBalancingEnabled;
    internal static bool SquadRadioEnabled => MilsimRules.SquadRadioEnabled;
    internal static bool RequireGalriBexInstalled =>
        MilsimRules.RequireGalriBexInstalled;
    internal static bool CodeModGateEnabled =>
        MilsimRules.CodeModGateEnabled;
    internal static string RequireGalriBexStatus =>
        GalriBexInstallModule.Status;
    internal static bool PlayersFrozen => MilsimRules.PlayersFrozen;

    internal static bool LateJoinPending { get; private set; }
    internal static bool LateJoinHoldActive { get; private set; }
    /// <summary>
    /// True only while a late join is pending and the deploy time is still in the future.
    /// OnSceneReady sets _lateJoinDeployAt to -1, which turns this false.
    /// </summary>
    internal static bool LateJoinCountdownActive =>
        LateJoinPending
        && _lateJoinDeployAt > GalriBexClock.Now;
    /// <summary>
    /// For example, a deploy time of 105 at a clock of 100 gives 5. The result is never negative
    /// and is 0 when no countdown is running.
    /// </summary>
    internal static float LateJoinCountdownRemaining =>
        LateJoinCountdownActive
            ? Mathf.Max(0f, _lateJoinDeployAt - GalriBexClock.Now)
            : 0f;

    internal static IReadOnlyList<MilsimPoint> Points => _points;
    internal static IReadOnlyList<MilsimRespawnPoint> Respawns => _respawns;
    internal static IReadOnlyList<MilsimVehicleRequest> VehicleRequests => _vehicleRequests;
    internal static IReadOnlyList<MilsimTeamJoinRequest> TeamJoinRequests => _teamJoinRequests;
    internal static int SelectedLocalSpawnId => _selectedLocalSpawnId;
    internal static string CurrentSceneName => _currentScene;

    /// <summary>
    /// Does nothing when both the title and the barcode are unchanged.
    /// </summary>
    internal static void OnPlayableLevelReady(string title, string barcode)
    {
        bool sameTitle = string.Equals(
            _currentScene, title, StringComparison.Ordinal);
        bool sameBarcode = string.Equals(
            CurrentLevelBarcode, barcode, StringComparison.Ordinal);
        if (sameTitle && sameBarcode) return;

        // OnSceneReady compares only scene names, so a new barcode under the same title is reset
        // here. That reset needs a barcode already recorded, which rules it out on the first load.
        if (sameTitle && CurrentLevelBarcode.Length > 0 && !sameBarcode)
            ResetLevelSpecificSetup(_currentScene, title);

        // The barcode is stored before OnSceneReady runs, so the handlers it calls see the new
        // level's barcode.
        CurrentLevelBarcode = barcode;
        OnSceneReady(title);
    }

    /// <summary>
    /// The result is cached per GalriBexClock frame, so the check runs at most once each frame. In
    /// singleplayer mode only a non-networked session can manage. Otherwise a session can manage
    /// when the network is inactive or the local player is the true host.
    /// </summary>
    internal static bool CanManage
    {
        get
        {
            int frame = GalriBexClock.Frame;
            if (_canManageFrame == frame) return _canManageCached;
            _canManageCached = GalriBexRuntime.IsSingleplayerMode
                ? !FusionSyncModule.NetworkActive
                : (!FusionSyncModule.NetworkActive
                   || MilsimHostAccessModule.IsLocalTrueHost);
            _canManageFrame = frame;
            return _canManageCached;
        }
    }

    internal static bool CanEditServerSetup =>
        MilsimHostAccessModule.CanEditServerSetup(GetLocalId());

    internal static bool CanDelegateHostAccess =>
        MilsimHostAccessModule.CanDelegateHostAccess(GetLocalId());

    /// <summary>
    /// Runs each submodule's setup in order, with loadouts set up before match templates are
    /// loaded.
    /// </summary>
    internal static void Init()
    {
        MilsimLoadouts.Init();
        InitMatchTemplates();
        MilsimAvatarWhitelist.Init();
        MilsimBoneMenuPolicy.Init();
        MilsimCodeModGate.Init();
        MilsimHostAccessModule.Init();
        MelonLogger.Msg("[Milsim] Module initialized");
    }

    internal static string GetTeamName(MilsimTeam team) =>
        MilsimFactions.GetDisplayName(team);

    /// <summary>
    /// Only a manager may rename. The name is sanitized before MilsimFactions validates it, and a
    /// successful rename marks state dirty so the next Update broadcasts it at once.
    /// </summary>
    internal static bool SetTeamName(MilsimTeam team, string value, out string result)
    {
        if (!CanManage) { result = "Only the lobby host can rename factions"; return false; }
        if (!MilsimFactions.RenameFaction(team, Sanitize(value), out result)) return false;
        DiagnosticsTelemetry.Event("milsim", "team_renamed", "info", result);
        MarkDirty();
        return true;
    }

    internal static void OnSceneReady(string sceneName)
    {
        // A blank name is treated as "Unknown". Moving away from "Unknown" does not count as a
        // level change, so the first real scene keeps any setup. Names are compared
        // case-insensitively.
        string nextScene = string.IsNullOrWhiteSpace(sceneName) ? "Unknown" : sceneName;
        bool levelChanged = !string.Equals(_currentScene, "Unknown", StringComparison.OrdinalIgnoreCase)
            && !string.Equals(_currentScene, nextScene, StringComparison.OrdinalIgnoreCase);
        ResetDeploymentSetupRuntime();
        MilsimSpawnCrates.Clear();
        if (levelChanged)
        {
            ResetLevelSpecificSetup(_currentScene, nextScene);
        }

        _currentScene = nextScene;
        RearmOnboardingPrompts();
        ClearSpawnProtectionRuntime("scene_ready");
        // Every pending deployment and loadout timer is set to -1, which marks none as scheduled
        // in the new scene.
        _pendingLoadoutAt = -1f;
        _pendingMatchDeploymentAt = -1f;
        _pendingMatchDeploymentDeadline = -1f;
        _pendingFreshDeploymentLoadoutAt = -1f;
        _pendingFreshDeploymentLoadoutDeadline = -1f;
        _hasLastDeploymentDestination = false;
        _lateJoinDeployAt = -1f;
        _lateJoinDeployDeadline = -1f;
        _lateJoinDeployRequestSent = false;
        _nextLateJoinDeployRequestAt = -1f;
        ClearLocalIntents();
        DeactivateLateJoinHold("scene_ready");

        // Never recall from a prior scene. A new level may reuse or omit the same
        // barcode, leaving the old capture ball on its former world coordinates.
        _hasMapReturnPosition = false;
        // The map return position may be captured only during the first 10 seconds of the scene.
        _mapReturnCaptureDeadline = GalriBexClock.Now + 10f;
        _nextCaptureUpdateAt = 0f;
        _lastCaptureUpdateAt = 0f;
        _lastCaptureSyncAt = -1f;
        _nextCaptureSyncAt = 0f;
        _lastCaptureSyncPayload = null;
        ClearCaptureHud();
        MilsimLoadouts.OnSceneChanged();
        MilsimAvatarWhitelist.OnSceneReady();
        MilsimBoneMenuPolicy.OnSceneReady();
        MilsimCodeModGate.OnSceneReady();
        MilsimBeacons.OnSceneReady();
        // A running session redeploys players into the new scene without cleanup, except during a
        // pending late join.
        if (SessionActive && !LateJoinPending)
            BeginMatchDeployment(afterCleanup: false);
    }

    /// <summary>
    /// The counts are read before the reset, so the telemetry reports what was actually cleared.
    /// </summary>
    private static void ResetLevelSpecificSetup(string previousScene, string nextScene)
    {
        int clearedObjectives = _points.Count;
        int clearedSpawns = _respawns.Count;

        ResetSessionRuntime("level_changed", true);

        DiagnosticsTelemetry.Event("milsim", "level_setup_reset",
            "info", $"{previousScene} -> {nextScene}; cleared {clearedObjectives} objective(s), {clearedSpawns} spawn(s), and active preset");
    }

    /// <summary>
    /// Unlike a scene change, a rebuild always resets the session runtime, and it is logged as a
    /// warning.
    /// </summary>
    internal static void OnLevelRebuilt(string reason)
    {
        ResetDeploymentSetupRuntime();
        MilsimLoadouts.OnSceneChanged();
        _pendingLoadoutAt = -1f;
        ResetSessionRuntime("level_rebuilt", true);
        DiagnosticsTelemetry.Event("milsim", "level_rebuilt",
            "warning", reason);
    }

    /// <summary>
    /// The subsystem updates run every frame on every client. The broadcast part below runs only
    /// for a manager inside a Fusion network.
    /// </summary>
    internal static void Update()
    {
        UpdateDeploymentSetup();
        UpdateMatchTemplates();
        MilsimLoadouts.Update();
        MilsimFlags.Update();
        PlayerFlags.Update();
        MilsimAvatarWhitelist.Update();
        MilsimAbandonedWeaponSweep.Update();
        MilsimCodeModGate.Update();
        UpdateHostLobbyRoster(); PruneRequestNotices(); ExpireStaleVehicleRequests();
        ExpireStaleMapMarkers();
        UpdateMapReturnAnchor();
        UpdateMatchDeployment();
        UpdateNextDeployment();
        UpdateLocalIntents();
        UpdateLateJoinDeployment();
        UpdateLateJoinHold();
        ValidateSelectedLocalSpawn();
        UpdatePendingFreshDeploymentLoadout();
        UpdatePendingLoadout();
        UpdateSpawnProtectionSystem();
        UpdateCaptures();
        UpdateGameOver();
        MilsimBeacons.Update(_currentScene);

        if (!CanManage || !FusionSyncModule.NetworkActive) return;
        // Dirty state is sent immediately. Otherwise a heartbeat is sent once BroadcastInterval
        // has passed since the last send.
        if (!_dirty && GalriBexClock.Now < _nextBroadcastTime) return;
        // With no session and no teams, points or respawns, heartbeats are suppressed entirely.
        if (!_dirty && !SessionActive && _teams.Count == 0 && _points.Count == 0 && _respawns.Count == 0) return;

        // The reason is captured before the dirty flag is cleared. Dirty sends log a telemetry
        // event with the rules, while heartbeats only increment a counter.
        bool broadcastReason = _dirty;
        _dirty = false;
        _nextBroadcastTime = GalriBexClock.Now + BroadcastInterval;
        long encodeStarted = PerformanceDiagnostics.BeginAlways();
        string payload = Encode();
        PerformanceDiagnostics.EndAlways("milsim_state_encode", encodeStarted);
        PerformanceDiagnostics.Gauge("milsim.state_payload_chars", payload.Length);
        if (broadcastReason)
            DiagnosticsTelemetry.Event("milsim", "state_broadcast", "info",
                $"active {SessionActive} | teams {_teams.Count} | points {_points.Count} | respawns {_respawns.Count} | payload {payload.Length} chars | rules {FormatSyncedRules()}");
        else
            PerformanceDiagnostics.Increment("milsim.state_heartbeats", 1L);
        FusionSyncCompat.SendMilsimState(payload);
    }

    /// <summary>
    /// Builds three lines of rich-text status. The scope checks go in order: no network, then local
    /// host, then the named host or a generic host label.
    /// </summary>
    internal static string GetStatusLine()
    {
        string live = SessionActive ? "Game <b>RUNNING</b>" : "No game running";
        string scope = !FusionSyncModule.NetworkActive ? "Local sandbox (no Fusion lobby)"
            : CanManage ? "You are hosting"
            : string.IsNullOrWhiteSpace(HostName) ? "Managed by lobby host" : "Managed by " + HostName;

        var localRole = GetLocalTeam();
        string squad = GetSquadLeaderStatusLine(localRole);
        return $"{live}  |  {scope}\nYou: <color=#{localRole.TeamHex()}><b>{localRole.DisplayName()}</b></color> | {squad}\n{_points.Count} point(s) | {_respawns.Count} respawn(s) | {CountAssigned()} assigned";
    }

    /// <summary>
    /// A recent local team intent overrides the synced assignment until _localTeamIntentUntil,
    /// inclusive. After that the team comes from the assignment for the local id.
    /// </summary>
    internal static MilsimTeam GetLocalTeam()
    {
        if (_hasLocalTeamIntent && GalriBexClock.Now <= _localTeamIntentUntil)
            return _localTeamIntent;
        return GetTeam(GetLocalId());
    }
}
