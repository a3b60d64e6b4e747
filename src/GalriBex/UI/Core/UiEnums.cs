namespace GalriBex.UI.Core
{
    /// <summary>
    /// Every page the dashboard can show. DashboardView.PageId holds the same names in the same
    /// order and the two are converted by plain int casts, so a page added here goes into both
    /// enums at the same place. The workspace range tests in <see cref="UiPageIds"/> rely on the
    /// order: PlayerKit..PlayerMedic, SquadAssembly..SquadPoints and HostSetup..HostRespawnTokens.
    /// </summary>
    public enum UiPageId
    {
        Home,
        Medical,
        Misc,
        Notifications,
        AccountPairing,
        AboutUpdates,
        Credits,
        Language,
        Game,
        Settings,
        SettingsCategory,
        DeveloperBoard,
        Fusion,
        ServerBrowser,
        PlayerKit,
        PlayerReadyLobby,
        PlayerReadyLive,
        PlayerField,
        PlayerBrief,
        PlayerRoster,
        PlayerKitSupplies,
        PlayerVehicleRequest,
        TeamControl,
        PlayerMedic,
        SquadAssembly,
        SquadCommand,
        SquadQueue,
        SquadRoster,
        SquadPolicy,
        SquadPoints,
        HostSetup,
        HostSetupOverview,
        HostLiveControl,
        HostWorld,
        HostPreflight,
        HostLiveActions,
        SetupTemplates,
        SetupContent,
        SetupWorld,
        HostOptions,
        HostSettings,
        HostInitialVehicles,
        HostLiveVehicles,
        HostRespawnTokens,
        PlayerTeamsLoadout,
        MilsimLateJoin,
        MilsimOverview,
        MilsimSlOptions,
        MilsimTeams,
        MilsimPlayerEdit,
        MilsimSquad,
        MilsimPoints,
        MilsimPointEdit,
        MilsimRespawns,
        MilsimRespawnEdit,
        MilsimSpawnRules,
        MilsimSpawnProtection,
        MilsimKeyboard,
        MilsimLoadout,
        MilsimLoadoutSelect,
        MilsimLoadoutAmmo,
        MilsimLoadoutAvatar,
        MilsimTeamAvatars,
        MilsimFactionVehicles,
        MilsimFactionsPage,
        MilsimFlagPicker,
        MilsimPacks,
        MilsimBoneMenuWhitelist,
        MilsimMap,
        PlayerSpawns,
        InitialVehicles,
        DeveloperLayers,
        DeveloperTelemetry,
        FeedbackDetails,
        DeveloperPlatforms,
        SettingsAccessibility,
        SettingsTelemetry,
        SettingsIdentity,
        JoinConfirm,
        CommunityConnect,
        Maps,
        Missions,
        SquadBoard,
        PlayerEquipmentAssess,
        Missing
    }

    /// <summary>What a pressed element asks the runtime to do. None is the empty action.</summary>
    public enum UiActionId
    {
        None,
        Navigate,
        Back,
        GoHome,
        SetWorkspace,
        SetPageIndex,
        OpenLoadoutSelector,
        OpenSetupTemplates,
        OpenWorkflowEditor,
        OpenLanguage,
        OpenMedical,
        OpenMedicalQuickMenu,
        OpenMap,
        OpenFeedbackDetails,
        SetLanguage,
        ToggleModEnabled,
        SelectTeam,
        LeaveTeam,
        SelectLoadout,
        ToggleReady,
        Deploy,
        ReturnToSpawn,
        SelectSpawn,
        SelectAutomaticSpawn,
        PlaceRally,
        RemoveRally,
        RequestVehicle,
        SpawnFactionFlag,
        DeleteFactionFlag,
        ApproveJoinRequest,
        DenyJoinRequest,
        ApproveVehicleRequest,
        DenyVehicleRequest,
        SetSquadQueueFilter,
        SelectRosterPlayer,
        ToggleTeamLock,
        TogglePlayersFrozen,
        AutoAssignTeams,
        StartMatch,
        StopMatch,
        CleanupSpawnedItems,
        ClearCorpses,
        ClearWrecks,
        ChangeInitialVehicleCount,
        CycleInitialVehicleSpawn,
        CyclePatient,
        SelectBodyRegion,
        AcceptCloudInvite,
        DeclineCloudInvite
    }

    /// <summary>
    /// Team as the UI sees it. None (the default) means no team; Team1..Team4 keep the numbers of
    /// the game's teams.
    /// </summary>
    public enum UiTeam
    {
        None,
        Team1,
        Team2,
        Team3,
        Team4,
        Unassigned,
        Neutral
    }

    /// <summary>Same members and order as DashboardView.Workspace; the two are cast into each other.</summary>
    public enum UiWorkspace
    {
        Player,
        Squad,
        Host
    }

    public enum UiElementKind
    {
        Panel,
        Rect,
        SharpRect,
        Divider,
        Text,
        Button,
        Icon,
        Progress,
        Toggle,
        Flag,
        Group
    }

    public enum UiAlignment
    {
        Center,
        Left,
        Right,
        TopLeft,
        BottomLeft
    }

    /// <summary>Icons a screen can ask for; the dashboard maps each to its own DashIcon.</summary>
    public enum UiIcon
    {
        Globe,
        Medical,
        Tools,
        SoundFX,
        Gunplay,
        Feedback,
        Cloud,
        Systems,
        Fusion,
        Settings,
        Milsim,
        Overview,
        Teams,
        Objective,
        Spawn,
        Loadout,
        Home,
        Notifications,
        Account,
        Shield,
        Folder,
        Flag,
        Play,
        Map
    }

    public enum UiBodyRegion
    {
        Head,
        Chest,
        Abdomen,
        LeftArm,
        RightArm,
        LeftLeg,
        RightLeg
    }

    public enum UiMedicalState
    {
        Alive,
        Injured,
        Critical,
        Incapacitated,
        Dead,
        Respawning,
        Unknown
    }

    /// <summary>The squad queue's filter; SetSquadQueueFilter cycles through the three.</summary>
    public enum UiSquadQueueFilter
    {
        All,
        Join,
        Vehicle
    }

    public enum UiMatchPhase
    {
        Lobby,
        Live,
        GameOver
    }

    public enum UiMapMarkerKind
    {
        Player,
        Objective,
        Spawn,
        Vehicle,
        Wounded,
        Explosion
    }

    /// <summary>Ready room steps in the order the player goes through them (compared with &lt;).</summary>
    public enum ReadyRoomStep
    {
        Team,
        Kit,
        Ready
    }

    /// <summary>Where a request sent to the host stands.</summary>
    public enum ConfirmationState
    {
        None,
        Pending,
        Confirmed,
        Failed,
        Rejected
    }

    /// <summary>The game side behind the shared screens: it builds snapshots and carries out actions.</summary>
    public interface IUiRuntime
    {
        string RuntimeName { get; }
        UiSnapshot GetSnapshot();
        UiActionResult Execute(UiAction action);
    }
}
