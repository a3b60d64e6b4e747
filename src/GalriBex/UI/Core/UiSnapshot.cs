/*
 * Plain data classes that together form the UI view model, plus static checks that sort page
 * identifiers into workspaces. UiSnapshot is the root: it owns one instance of each sub-snapshot
 * and the lists of roster, teams, requests and notifications, and its lookup helpers search those
 * lists on every call. Almost every member is a public mutable field with a default, so a new
 * snapshot is fully populated before values are assigned. The few computed members, such as match
 * phase, player count, flag button and loadout presence, are derived from other fields on each
 * read, so they stay in step with them.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using GalriBex.Content;
#nullable enable
namespace GalriBex.UI.Core
{
/// <summary>
/// The flag phase is a plain string, and the members below compare against literal phase names, so
/// a differently spelled phase falls to their default branches.
/// </summary>
public sealed class UiHandheldFlagSnapshot
{
    public string Phase = "Absent";
    public string Status = "";
    public bool Enabled = true;
    public bool CanSpawn;
    public bool CanDelete;
    public bool CanChangeEnabled;
    /// <summary>
    /// A request is possible when deletion is allowed or no flag exists yet: Phase "Spawning" with
    /// CanDelete false gives false.
    /// </summary>
    public bool CanRequest { get { return CanDelete || Phase == "Absent"; } }
    /// <summary>
    /// Any phase not listed, including the default "Absent", shows the spawn label.
    /// </summary>
    public string Button { get { switch (Phase) { case "Spawning": return "Spawning…"; case "Present": return "Delete Flag"; case "Deleting": return "Deleting…"; case "Checking": return "Checking flag…"; default: return "Spawn Your Flag"; } } }
    /// <summary>
    /// Deletion takes priority over spawning; with Phase "Present" and CanDelete false the action
    /// is UiAction.None.
    /// </summary>
    public UiAction Action { get { if (CanDelete) return UiAction.Of(UiActionId.DeleteFactionFlag); return Phase == "Absent" ? UiAction.Of(UiActionId.SpawnFactionFlag) : UiAction.None; } }
}
/// <summary>Classification helpers for UI page identifiers.</summary>
public static class UiPageIds
{
    /// <summary>
    /// The range test depends on the numeric order of UiPageId members: every member declared
    /// between HostSetup and HostRespawnTokens counts, so inserting or moving an enum member
    /// changes this result.
    /// </summary>
    public static bool IsHostWorkspacePage(UiPageId page)
    {
        return page == UiPageId.InitialVehicles
            || (page >= UiPageId.HostSetup && page <= UiPageId.HostRespawnTokens);
    }

    /// <summary>
    /// Same ordering dependency: an inclusive range from SquadAssembly to SquadPoints.
    /// </summary>
    public static bool IsSquadWorkspacePage(UiPageId page)
    {
        return page >= UiPageId.SquadAssembly && page <= UiPageId.SquadPoints;
    }

    public static bool IsPlayerWorkspacePage(UiPageId page)
    {
        // An inclusive PlayerKit to PlayerMedic range, plus two pages matched one by one.
        return (page >= UiPageId.PlayerKit && page <= UiPageId.PlayerMedic)
            || page == UiPageId.PlayerTeamsLoadout
            || page == UiPageId.PlayerSpawns;
    }

    /// <summary>
    /// Developer pages count as settings pages through IsDeveloperPage, so a page added there is
    /// added here as well.
    /// </summary>
    public static bool IsSettingsPage(UiPageId page)
    {
        return page == UiPageId.Settings
            || page == UiPageId.SettingsCategory
            || page == UiPageId.DeveloperBoard
            || IsDeveloperPage(page);
    }

    public static bool IsDeveloperPage(UiPageId page)
    {
        return page == UiPageId.DeveloperLayers
            || page == UiPageId.DeveloperTelemetry
            || page == UiPageId.DeveloperPlatforms;
    }

    /// <summary>True for any page that renders in Milsim mode.</summary>
    public static bool IsMilsimPage(UiPageId page)
    {
        // Listed pages return true at once; every other page reaches the default branch, which
        // also accepts all player and squad workspace pages and a fixed set of host and setup
        // pages. The host workspace range is not consulted, so only host pages named here count.
        switch (page)
        {
            case UiPageId.Notifications:
            case UiPageId.Game:
            case UiPageId.HostOptions:
            case UiPageId.HostSetup:
            case UiPageId.HostSettings:
            case UiPageId.MilsimLateJoin:
            case UiPageId.MilsimOverview:
            case UiPageId.MilsimSlOptions:
            case UiPageId.MilsimTeams:
            case UiPageId.MilsimPlayerEdit:
            case UiPageId.MilsimSquad:
            case UiPageId.MilsimPoints:
            case UiPageId.MilsimPointEdit:
            case UiPageId.MilsimRespawns:
            case UiPageId.MilsimRespawnEdit:
            case UiPageId.MilsimSpawnRules:
            case UiPageId.MilsimSpawnProtection:
            case UiPageId.MilsimKeyboard:
            case UiPageId.MilsimLoadout:
            case UiPageId.MilsimLoadoutSelect:
            case UiPageId.MilsimLoadoutAmmo:
            case UiPageId.MilsimLoadoutAvatar:
            case UiPageId.MilsimTeamAvatars:
            case UiPageId.MilsimFactionVehicles:
            case UiPageId.MilsimFactionsPage:
            case UiPageId.MilsimFlagPicker:
            case UiPageId.MilsimPacks:
            case UiPageId.MilsimBoneMenuWhitelist:
            case UiPageId.MilsimMap:
                return true;
            default:
                return IsPlayerWorkspacePage(page)
                    || IsSquadWorkspacePage(page)
                    || page == UiPageId.HostSetupOverview
                    || page == UiPageId.HostLiveControl
                    || page == UiPageId.HostWorld
                    || page == UiPageId.HostPreflight
                    || page == UiPageId.HostLiveActions
                    || page == UiPageId.SetupTemplates
                    || page == UiPageId.SetupContent
                    || page == UiPageId.SetupWorld;
        }
    }

    /// <summary>
    /// Only these landing pages show workspace navigation; SquadPoints, for example, returns false
    /// although it is a squad workspace page.
    /// </summary>
    public static bool ShowsWorkspaceNavigation(UiPageId page)
    {
        return page == UiPageId.Home
            || page == UiPageId.PlayerReadyLobby
            || page == UiPageId.PlayerReadyLive
            || page == UiPageId.PlayerField
            || page == UiPageId.SquadAssembly
            || page == UiPageId.SquadCommand
            || page == UiPageId.HostSetupOverview
            || page == UiPageId.HostLiveControl;
    }
}


/// <summary>UI-facing view model.</summary>
public sealed class UiSnapshot
{
    /// <summary>
    /// Every member starts as an empty object, list or string, so a fresh snapshot reads without
    /// null checks; the lookup helpers below can still return null.
    /// </summary>
    public UiSessionSnapshot Session = new UiSessionSnapshot();
    public UiLocalPlayerSnapshot Local = new UiLocalPlayerSnapshot();
    public List<UiPlayerSnapshot> Roster = new List<UiPlayerSnapshot>();
    public List<UiTeamSnapshot> Teams = new List<UiTeamSnapshot>();
    public UiMatchSnapshot Match = new UiMatchSnapshot();
    public UiMedicalSnapshot Medical = new UiMedicalSnapshot();
    public UiHandheldFlagSnapshot HandheldFlag = new UiHandheldFlagSnapshot();
    public UiMapSnapshot Map = new UiMapSnapshot();
    public UiSetupSnapshot Setup = new UiSetupSnapshot();
    public List<UiJoinRequestSnapshot> JoinRequests = new List<UiJoinRequestSnapshot>();
    public List<UiVehicleRequestSnapshot> VehicleRequests = new List<UiVehicleRequestSnapshot>();
    public List<UiInitialVehicleOption> InitialVehicleOptions = new List<UiInitialVehicleOption>();
    public string InitialVehicleStatus = "";
    public string SpawnSelectionStatus = "Automatic";
    public List<UiVehicleSnapshot> AvailableVehicles = new List<UiVehicleSnapshot>();
    public UiSnapshot() {}
    public UiTeamSnapshot Team(UiTeam team)
    {
        // Linear search for the first entry with that team, or null when there is none; a second
        // entry for the same team is never reached.
        return Teams.FirstOrDefault(candidate => candidate.Team == team);
    }
    public IEnumerable<UiPlayerSnapshot> RosterOf(UiTeam team)
    {
        // Deferred query: Roster is filtered when the result is enumerated, not when this is
        // called, so changes made in between are seen.
        return Roster.Where(entry => entry.Team == team);
    }
    /// <summary>
    /// First roster entry flagged local, or null; nothing here stops several entries from carrying
    /// the flag.
    /// </summary>
    public UiPlayerSnapshot LocalEntry() { return Roster.FirstOrDefault(entry => entry.IsLocal); }
    /// <summary>
    /// Builds a new list on every read, dropping inactive teams and ordering by the enum's numeric
    /// value, so a kept list does not follow later changes.
    /// </summary>
    public List<UiTeamSnapshot> ActiveTeams { get { return Teams.Where(team => team.Active).OrderBy(team => (int)team.Team).ToList(); } }
    public List<UiNotificationSnapshot> Notifications = new List<UiNotificationSnapshot>();
    public UiOverlaySnapshot Overlays = new UiOverlaySnapshot();
    public string Feedback = "";
    public UiViewState View = new UiViewState();
    public string LoadError = "";
}

public sealed class UiSessionSnapshot
{
    public bool ModEnabled = true;
    public bool SessionActive;
    public bool PlayersFrozen;
    public bool GameOverActive;
    public UiTeam GameOverWinner;
    public UiTeam GameOverLoser;
    public string HostName = "";
    public string LocalPlayerName = "PlayerName";
    public string SceneName = "";
    public bool NetworkActive;
    public bool CanManage;
    public bool IsSquadLeader;
    public bool DeveloperToolsAvailable;
    public bool CinematicMode = false;
    public string ModVersion = "2.15.1";
    public int PeerCount;
    /// <summary>
    /// Game over outranks a running session: with GameOverActive and SessionActive both true the
    /// phase is GameOver, and with both false it is Lobby.
    /// </summary>
    public UiMatchPhase Phase
    {
        get
        {
            return GameOverActive
                ? UiMatchPhase.GameOver
                : SessionActive
                    ? UiMatchPhase.Live
                    : UiMatchPhase.Lobby;
        }
    }

    /// <summary>
    /// Networked, the local player is added to the peers, so PeerCount 3 gives 4; offline the count
    /// is 1 whatever PeerCount holds.
    /// </summary>
    public int PlayerCount
    {
        get
        {
            return NetworkActive
                ? PeerCount + 1
                : 1;
        }
    }
    public string PendingJoinServerName = "";
    public bool HasPendingCloudJoin;
    public string AccountName = "";
    public List<string> CompatibilityWatchMods = new List<string>();
    /// <summary>
    /// The gate flag and its status text both start clean, and nothing here keeps them in step when
    /// one changes.
    /// </summary>
    public bool CodeModGateClean = true;
    public string CodeModGateStatus = "Code Mod Gate CLEAN";
    public string RequireGalriBexStatus = "OFF";
    public UiSessionSnapshot() {} }

public sealed class UiLocalPlayerSnapshot
{
    public ulong PlatformId;
    public UiTeam Team;
    public string LoadoutName = "";
    public string CurrentLoadoutName = "";
    public int LoadoutItemCount;
    public bool Ready;
    /// <summary>
    /// UiTeam.None is the only value treated as having no team.
    /// </summary>
    public bool HasTeam { get { return Team != UiTeam.None; } }
    /// <summary>
    /// A loadout counts only with a team, a non-blank name and at least one item: "Rifleman" with
    /// LoadoutItemCount 0 gives false, as does any loadout while Team is None.
    /// </summary>
    public bool HasLoadout { get { return HasTeam && !string.IsNullOrWhiteSpace(LoadoutName) && LoadoutItemCount > 0; } }
    public UiTeam CurrentTeam;
    public bool HasPendingDeployment;
    public string LoadoutSelectionAlertMessage = "";
    public float RespawnRemaining;
    public bool LateJoinPending;
    public string DeployBlockReason = "";
    public bool CanDeploy;
    public bool LateJoinCountdownActive;
    public float LateJoinCountdownRemaining;
    public string LateJoinSpawnName = "";
    public string LateJoinTicketStatus = "";
    public bool LoadoutSelectionAlertActive;
    public string ItemPreview = "";
    public bool AmmoRuleSet;
    /// <summary>
    /// The three ammo amounts start at -1, not zero.
    /// </summary>
    public int AmmoLight = -1, AmmoMedium = -1, AmmoHeavy = -1;
    public string MedicalSupplyLine = "";
    public float MovementScalar = 1f;
    public float CarriedMassKg;
    public string WeightTier = "LIGHT";
    public string RadioStatus = "";
    public string RallyStatus = "";
    public bool CanPlaceRally = true;
    public bool CanRemoveRally;
    public UiLocalPlayerSnapshot() {} }

public sealed class UiPlayerSnapshot
{
    public ulong PlatformId;
    public UiTeam Team;
    public string Name = "";
    public string LoadoutName = "";
    public bool IsSquadLeader;
    public bool IsReady;
    public bool IsLocal;
    public string GalriBexInstallStatus = "";
    public UiMedicalState MedicalState;
    public bool Bleeding;
    public UiPlayerSnapshot() {}
}

public sealed class UiTeamSnapshot
{
    public UiTeam Team;
    public string DisplayName = "";
    public string Tag = "";
    public string FlagCode = "";
    public int Side = 1;
    /// <summary>
    /// A team starts on Side 1 with an opaque mid-grey colour until other values are assigned.
    /// </summary>
    public UiColor Color = new UiColor(0.5f, 0.5f, 0.5f, 1f);
    public int Tokens;
    public bool Active = true;
    public bool Locked;
    public int MemberLimit;
    public string SquadLeaderName = "";
    public UiTeamSnapshot() {}
}

public sealed class UiMatchSnapshot
{
    public bool FriendlyFireEnabled;
    public bool HeadshotsInstantKill;
    public bool TeamBalancingEnabled;
    public bool PlayersFrozen;
    public int ActivePackLoadoutCount;
    public bool RespawnTokensEnabled = true;
    public int RespawnTokensPerTeam = 40;
    public float RespawnDelaySeconds = 15f;
    public float CaptureHoldSeconds = 20f;
    public float CaptureRadius = 12f;
    public float SpawnProtectionSeconds = 8f;
    public float SpawnExclusionRadius = 25f;
    public bool SquadRadioEnabled = true;
    public string ActiveTemplateName = "Default";
    public string ActivePackStatusLine = "No pack selected";
    public string CaptureLabel = "";
    public string CaptureVerb = "CAPTURING";
    public float CaptureProgress01;
    public List<UiObjectiveSnapshot> Objectives = new List<UiObjectiveSnapshot>();
    public List<UiSpawnSnapshot> Spawns = new List<UiSpawnSnapshot>();
    public string StartReadinessSummary = "Ready to start";
    public bool StartReady = true;
    /// <summary>
    /// Matches on the integer OwnerSide, not on Owner; an empty objective list gives 0.
    /// </summary>
    public int ObjectivesOwnedBySide(int side)
    {
        return Objectives.Count(point => point.OwnerSide == side);
    }
    public UiMatchSnapshot() {} }

public sealed class UiObjectiveSnapshot
{
    public int Id;
    public string Name = "";
    public UiTeam Owner;
    public int OwnerSide;
    public bool Contested;
    public float CaptureProgress01;
    public UiVector2 MapPosition;
    public UiObjectiveSnapshot() {}
}

public sealed class UiInitialVehicleOption
{
    public string Barcode = "";
    public string Name = "";
    public UiTeam Team;
    public int Count;
    public int SpawnId;
    public int Limit;
    public UiInitialVehicleOption() {}
}

public sealed class UiSpawnSnapshot
{
    public int Id;
    public string Name = "";
    public UiTeam Team;
    public bool Eligible;
    public bool IsRally;
    public bool Damaged;
    public bool Threatened;
    public bool Selected;
    public UiVector2 MapPosition;
    public UiSpawnSnapshot() {}
}

public sealed class UiVehicleSnapshot
{
    public string Name = "";
    public string VehicleClass = "";
    public int TicketCost;
    public int CrewRequirement = 1;
    public int MaxSpawns;
    public int ActiveSpawns;
    public UiTeam Team;
    public UiVehicleSnapshot() {}
}

public sealed class UiJoinRequestSnapshot
{
    public int Id;
    public ulong RequesterPlatformId;
    public string RequesterName = "";
    public UiTeam Team;
    public UiJoinRequestSnapshot() {}
}

public sealed class UiVehicleRequestSnapshot
{
    public int Id;
    public ulong RequesterPlatformId;
    public string RequesterName = "";
    public UiTeam Team;
    public string VehicleName = "";
    public int TicketCost;
    public UiVehicleRequestSnapshot() {}
}

public sealed class UiNotificationSnapshot
{
    public string Title = "";
    public string Detail = "";
    /// <summary>
    /// A notification starts as a plain NOTICE with no action and Actionable false, and nothing
    /// here keeps Action and Actionable consistent with each other.
    /// </summary>
    public string Kind = "NOTICE";
    public UiAction Action = UiAction.None;
    public bool Actionable;
    public UiNotificationSnapshot() {}
}

public sealed class UiMedicalSnapshot
{
    public UiMedicalState State;
    public bool Enabled = true;
    public float Overall01 = 1f;
    /// <summary>
    /// Medical state starts healthy: full overall value, Chest selected, and no region or supply
    /// entries.
    /// </summary>
    public string ConditionLine = "Healthy";
    public string PatientLabel = "Self";
    public UiBodyRegion SelectedRegion = UiBodyRegion.Chest;
    public List<UiBodyRegionSnapshot> Regions = new List<UiBodyRegionSnapshot>();
    public List<UiSupplySnapshot> Supplies = new List<UiSupplySnapshot>();
    public string QuickMenuBinding = "Menu button";
    public bool Bleeding;
    public string TreatmentStatus = "";
    public bool DownTimerActive;
    public float DownSecondsRemaining;
    public string DownPrompt = "";
    public string DownDetail = "";
    public UiBodyRegionSnapshot Region(UiBodyRegion region)
    {
        // First entry for that region, or null; Regions starts empty, so every lookup returns null
        // until entries are added.
        return Regions.FirstOrDefault(candidate => candidate.Region == region);
    }
    public UiMedicalSnapshot() {} }

public sealed class UiBodyRegionSnapshot
{
    public UiBodyRegion Region;
    public bool Bleeding;
    public bool Fractured;
    public float Integrity01 = 1f;
    public string Detail = "";
    public UiBodyRegionSnapshot() {}
}

public sealed class UiSupplySnapshot
{
    public string Label = "";
    public int Count;
    /// <summary>
    /// Any negative count shows as the infinity sign: -1 gives "∞", 0 gives "0", 12 gives "12".
    /// </summary>
    public string Display { get { return Count < 0 ? "∞" : Count.ToString(); } }
    public UiSupplySnapshot() {}
}

/// <summary>
/// A new map has a "grid" background, 200 by 200 bounds, vision cones on and no units.
/// </summary>
public sealed class UiMapSnapshot { public string LevelName = ""; public string BackgroundKind = "grid"; public UiVector2 BoundsMeters = new UiVector2(200f, 200f); public List<UiMapUnitSnapshot> Units = new List<UiMapUnitSnapshot>(); public bool VisionConesEnabled = true; public UiMapSnapshot() {} }

public sealed class UiMapUnitSnapshot
{
    public UiMapMarkerKind Kind;
    public UiVector2 Position;
    public string Label = "";
    public float HeadingDegrees;
    public UiTeam Team;
    public bool Friendly = true;
    public bool IsLocal;
    public bool Wounded;
    public float Progress01 = -1f;
    public bool Offscreen;
    public UiMapUnitSnapshot() {}
}
}
