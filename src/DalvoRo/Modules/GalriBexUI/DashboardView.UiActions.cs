/*
 * Holds the dashboard's static UI state and turns each UiAction into a call on the milsim,
 * medical, vehicle-damage or cloud-sync modules. ExecuteUiAction switches on the action id, calls
 * the module, and wraps the outcome in a UiActionResult: Ok or Failed with the module's message, a
 * Route to a page, or Unhandled for ids it does not cover. Several cases also update fields kept
 * here, such as the workspace, transition direction, remembered return pages and pager indexes.
 * Pager changes that are not handled inline go through SetSharedPageIndex, which writes both the
 * private index field and the matching _uiView field so the two stay equal.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Medical;
using GalriBex.UI.Core;
using DalvoRo.Modules.Localization;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Created once by the static initializer and exposed only through the IUiRuntime
        /// interface; with a getter and no setter it can't be swapped for another runtime later.
        /// </summary>
        internal static GalriBex.UI.Core.IUiRuntime UiRuntime { get; } = new BonelabUiRuntime();
        /// <summary>
        /// Per-button record for a built page, holding its transform, click callback, Unity Button,
        /// hover feedback and layout data. VisualScale and LastAppliedScale start at 1 and
        /// PressedUntil at -1.
        /// </summary>
        private sealed class DashboardButton
        {
            internal string Name;
            internal RectTransform Rect;
            internal Action Click;
            internal Button Control;
            internal ButtonHoverClick Feedback;
            internal bool Hovered;
            internal Rect LocalRect;
            internal float Area;
            internal float VisualScale = 1f;
            internal float LastAppliedScale = 1f;
            internal float PressedUntil = -1f;
        }

        /// <summary>
        /// Pairs a text component with a function that supplies its string, so the label's content
        /// comes from the provider rather than from fixed text.
        /// </summary>
        private sealed class DynamicLabelBinding
        {
            internal TextMeshProUGUI Text;
            internal Func<string> Provider;
        }

        /// <summary>
        /// One built page kept for reuse: its root object, status and feedback texts, cursor
        /// reticle parts, buttons, dynamic labels and handlers, plus three version counters that
        /// start at 0.
        /// </summary>
        private sealed class CachedPage
        {
            internal GameObject Root;
            internal TextMeshProUGUI StatusText;
            internal TextMeshProUGUI FeedbackText;
            internal Func<string> StatusProvider;
            internal GameObject CursorReticle;
            internal RectTransform CursorReticleRect;
            internal RawImage CursorReticleRing;
            /// <summary>
            /// These lists are readonly, so the list objects stay the same for the page's lifetime
            /// while their contents may change.
            /// </summary>
            internal readonly List<DashboardButton> Buttons = new List<DashboardButton>();
            internal readonly List<DynamicLabelBinding> DynamicLabels = new List<DynamicLabelBinding>();
            internal readonly List<object> Handlers = new List<object>();
            internal int MilsimVersion;
            internal int CloudVersion;
            internal int RuntimeVersion;
        }

        /// <summary>
        /// Shared state for every page; since the class is static, all of it lives for the whole
        /// process and is shared by every caller.
        /// </summary>
        private static float _scale = 1f;
        private static readonly List<object> _handlers = new List<object>();
        private static int _originalDefaultPage = -1;
        private static readonly List<DashboardButton> _buttons = new List<DashboardButton>();
        private static readonly List<DynamicLabelBinding> _dynamicLabels = new List<DynamicLabelBinding>();
        /// <summary>
        /// Holds at most one CachedPage per PageId, because a dictionary key can't repeat.
        /// </summary>
        private static readonly Dictionary<PageId, CachedPage> _pageCache = new Dictionary<PageId, CachedPage>();
        private static List<object> _activePageHandlers = new List<object>();
        private static string _feedback = "";
        /// <summary>
        /// Starts at -10 rather than 0.
        /// </summary>
        private static float _lastManualActivationTime = -10f;
        private static MilsimTeam _milsimSpawnTeam = MilsimTeam.Team1;
        private static MilsimTeam _teamBrowserFilter = MilsimTeam.Team1;
        private static MilsimTeam _loadoutTeamFilter = MilsimTeam.Team1;
        private static MilsimTeam _avatarTeamFilter = MilsimTeam.Team1;
        private static string _avatarEditPreset = "";
        private static MilsimTeam _avatarEditTeam = MilsimTeam.Unassigned;
        private static MilsimTeam _vehicleTeamFilter = MilsimTeam.Team1;
        private static MilsimTeam _factionEditSlot = MilsimTeam.Team1;
        private static PageId _flagPickerReturnPage = PageId.MilsimFactionsPage;
        private static int _captureShownPercent = -1;
        /// <summary>
        /// C# allows any int to be cast to an enum, so this field holds -1 even when no
        /// MedicalState member has that value.
        /// </summary>
        private static DalvoRo.Modules.Medical.MedicalState _downShownState =
            (DalvoRo.Modules.Medical.MedicalState)(-1);
        private static string _ammoEditPreset = "";
        private static MilsimTeam _ammoEditTeam = MilsimTeam.Team1;
        /// <summary>
        /// The three ammo edit amounts start at -1 rather than a real count.
        /// </summary>
        private static int _ammoEditLight = -1;
        private static int _ammoEditMedium = -1;
        private static int _ammoEditHeavy = -1;
        private static PageId _currentPage = PageId.Home;
        private static Workspace _activeWorkspace = Workspace.Player;
        private static float _pageTransitionStarted = -1f;
        /// <summary>
        /// Transition length in seconds; it starts at 0.16.
        /// </summary>
        private static float _pageTransitionDuration = 0.16f;
        /// <summary>
        /// Set by the navigation cases below: -1 when going home and 0 when switching workspace; it
        /// starts at 1.
        /// </summary>
        private static int _nextTransitionDirection = 1;
        private static int _builtMilsimVersion = -1;
        private static int _builtCloudUiVersion = -1;
        private static string _confirmActionKey = "";
        private static float _confirmActionUntil = -1f;
        /// <summary>
        /// Hash sets store each request id at most once; adding an id already present leaves the
        /// set unchanged.
        /// </summary>
        private static readonly HashSet<int> _seenVehicleRequestIds = new HashSet<int>();
        private static readonly HashSet<int> _seenTeamJoinRequestIds = new HashSet<int>();
        private static string _vehicleRequestNotice = "";
        private static float _vehicleRequestNoticeUntil = -1f;
        private static string _flaggedNotice = "";
        private static float _flaggedNoticeUntil = -1f;
        /// <summary>
        /// Color components are in the 0 to 1 range Unity uses; this one is an opaque off-white
        /// with blue slightly lower than red and green.
        /// </summary>
        private static readonly UnityEngine.Color VelmenixCream = new UnityEngine.Color(0.886f, 0.886f, 0.855f, 1f);
        private static readonly Dictionary<DalvoRo.Modules.Medical.MedicalBodyRegion, RegionWidget> _regionWidgets =
            new Dictionary<DalvoRo.Modules.Medical.MedicalBodyRegion, RegionWidget>();
        private static readonly UiNavigationHistory _navigationHistory = new UiNavigationHistory();
        private static readonly Vector2 BodyFigureCenter = new Vector2(0f, 50f);
        private static readonly Vector2 LanguageButtonPos = new Vector2(284f, 326f);
        private static PageId _languageReturnPage = PageId.Home;
        private static Vector3 _mapCenter = Vector3.zero;
        private static bool _mapFollowPlayer = true;
        private static string _keyboardValue = "";
        private static string _keyboardTitle = "NAME";
        private static PageId _keyboardReturnPage = PageId.MilsimRespawns;
        private static int _keyboardMaxLength = 24;
        private static readonly List<MapUnit> MapUnits = new List<MapUnit>();
        private static readonly List<MapUnit> MapUnitPool = new List<MapUnit>();
        private static readonly List<Vector3> MapPointBuffer = new List<Vector3>();
        private static readonly List<RawImage> MapImageMarkerPool = new List<RawImage>();
        private static readonly List<TextMeshProUGUI> MapTextMarkerPool = new List<TextMeshProUGUI>();
        private static readonly List<Rect> MapOccupiedLabelRects = new List<Rect>();
        private static readonly Dictionary<MilsimMarkerKind, GameObject> MapMarkerButtons =
            new Dictionary<MilsimMarkerKind, GameObject>();
        private static readonly List<TransientSurface> _transientSurfaces = new List<TransientSurface>();
        private static readonly List<TextPulse> _textPulses = new List<TextPulse>();
        private static Vector3 _pageTransitionScaleFrom = Vector3.one;
        private static float _mapOrthoSize = 45f;
        private static float _mapZoom = 0.4f;
        /// <summary>
        /// Starts empty and is keyed by string.
        /// </summary>
        private static readonly Dictionary<string, float> MapZoomByLevel =
            new Dictionary<string, float>();
        private static MilsimMarkerKind _selectedMapMarkerKind = MilsimMarkerKind.Enemy;
        private static float _cursorVisualScale = 1f;
        private static string _selectedRosterPlayerName = "";
        private static string _mapActionMessage = "";
        private static readonly UiNotificationHistory _notificationHistory = new UiNotificationHistory();
        private static SettingsCategory _settingsCategory = SettingsCategory.Combat;
        private static PageId _loadoutSelectorReturnPage = PageId.Game;
        private static PageId _medicalReturnPage = PageId.Home;
        private static readonly List<Action<int>> _settingRows = new List<Action<int>>();
        /// <summary>
        /// Four steps, in ascending order: 0, 120, 600 and 1800.
        /// </summary>
        private static readonly float[] SnowRecoverSteps = new[] { 0f, 120f, 600f, 1800f };
        private static HostRuleCategory _hostRuleCategory = HostRuleCategory.Match;
        private static int _observedWorkspaceAccess = -1;
        private static readonly Dictionary<GalriBex.UI.Core.UiElement, Action<GalriBex.UI.Core.UiElement>> _sharedBindings =
            new Dictionary<GalriBex.UI.Core.UiElement, Action<GalriBex.UI.Core.UiElement>>();
        private static readonly GalriBex.UI.Core.UiViewState _uiView =
            new GalriBex.UI.Core.UiViewState();
        private static float _snapshotBuiltAt = -1f;
        private static int _snapshotMilsimVersion = -1;
        /// <summary>
        /// Dispatches one UI action. Each case calls the relevant module, passing action.Number,
        /// Text, Team, Flag, Page or PlayerId as that action needs, and returns a result: Ok or
        /// Failed carrying the module's message, a Route to a page with an optional message, or
        /// Unhandled when the id isn't known here.
        /// </summary>
        private static UiActionResult ExecuteUiAction(UiAction action)
        {
            // Checked before the switch so a null action is never dereferenced; a None id is
            // reported the same way as an unknown one.
            if (action == null || action.Id == UiActionId.None) return UiActionResult.Unhandled();
            switch (action.Id)
            {
                // Spawn and delete share one path; the only difference is the removing flag passed
                // to the request.
                case UiActionId.SpawnFactionFlag:
                case UiActionId.DeleteFactionFlag:
                {
                    var removing = action.Id == UiActionId.DeleteFactionFlag;
                    var sent = MilsimHandheldFlags.Request(removing, out var message);
                    // Reset whether or not the request was sent, putting _snapshotBuiltAt back to
                    // its initial -1.
                    _snapshotBuiltAt = -1f;
                    return sent ? UiActionResult.Ok(message) : UiActionResult.Failed(message);
                }
                // The module call returns nothing here, so this case always routes to the spawns
                // page with a fixed message.
                case UiActionId.SelectAutomaticSpawn:
                    MilsimModule.SelectAutomaticSpawn();
                    return UiActionResult.Route(UiPageId.PlayerSpawns, "Automatic spawn selected");
                // action.Number picks the respawn through GetRespawn; on success the user is sent
                // to the spawns page, on failure the module's message comes back as Failed with no
                // route.
                case UiActionId.SelectSpawn:
                {
                    var message = string.Empty;
                    return MilsimModule.SelectRespawn(MilsimModule.GetRespawn(action.Number), out message)
                        ? UiActionResult.Route(UiPageId.PlayerSpawns, message)
                        : UiActionResult.Failed(message);
                }
                // Placing and removing a rally point share one call, switched by the removing
                // flag.
                case UiActionId.PlaceRally:
                case UiActionId.RemoveRally:
                {
                    var removing = action.Id == UiActionId.RemoveRally;
                    var message = string.Empty;
                    return MilsimModule.PlaceRallyHere(removing, out message)
                        ? UiActionResult.Ok(message)
                        : UiActionResult.Failed(message);
                }
                // Edits one initial-vehicle plan, identified by team and barcode, and sends the
                // whole plan back through SetInitialVehicle. Cycling moves the spawn point one
                // step and wraps: with three points and the plan on index 2, (2 + 1) % 3 gives 0.
                // Changing the count adds action.Number and clamps at 0: a count of 1 with Number
                // -3 gives 0.
                case UiActionId.ChangeInitialVehicleCount:
                case UiActionId.CycleInitialVehicleSpawn:
                {
                    var team = UiTypeBridge.ToMilsim(action.Team);
                    // The plan is matched by the team as an int and by an exact, case-sensitive
                    // barcode comparison.
                    var plan = MilsimModule.InitialVehicles.FirstOrDefault(value => value.Team == (int)team && value.Barcode == action.Text);
                    // Only respawn points of the same team are candidates, kept in the order
                    // Respawns lists them.
                    var spawnPoints = MilsimModule.Respawns.Where(point => point.Team == team).ToList();
                    // When there is no plan for the team and vehicle, plan?.SpawnId is null and matches
                    // no point, so spawnIndex starts at -1.
                    var spawnIndex = spawnPoints.FindIndex(point => point.Id == plan?.SpawnId);
                    var count = plan?.Count ?? 0;
                    if (action.Id == UiActionId.CycleInitialVehicleSpawn)
                    {
                        // With no plan, -1 + 1 gives 0, the first point. With no points, Math.Max
                        // keeps the divisor at 1 so the modulo can't divide by zero, and the
                        // result is 0.
                        spawnIndex = (spawnIndex + 1) % Math.Max(1, spawnPoints.Count);
                    }
                    else
                    {
                        count = Math.Max(0, count + action.Number);
                        // A count change on a plan with no spawn point yet falls back to the
                        // team's first point.
                        if (spawnIndex < 0) spawnIndex = 0;
                    }
                    // When the team has no spawn points, index 0 is out of range and the id sent
                    // is 0.
                    var newSpawnId = spawnIndex >= 0 && spawnIndex < spawnPoints.Count ? spawnPoints[spawnIndex].Id : 0;
                    var message = string.Empty;
                    return MilsimModule.SetInitialVehicle(team, action.Text, count, newSpawnId, out message)
                        ? UiActionResult.Route(UiPageId.InitialVehicles, message)
                        : UiActionResult.Failed(message);
                }
                case UiActionId.Navigate:
                    return UiActionResult.Route(action.Page);
                case UiActionId.Back:
                    // The target page comes from StepBackInHistory rather than from the action.
                    return UiActionResult.Route(StepBackInHistory());
                case UiActionId.GoHome:
                    _nextTransitionDirection = -1;
                    return UiActionResult.Route(UiPageId.Home);
                // Switching workspace clears the navigation history before anything else, then
                // routes to the landing page UiRouter picks for the new workspace from a fresh
                // snapshot.
                case UiActionId.SetWorkspace:
                    _navigationHistory.Reset();
                    // action.Number carries the workspace as its enum value; _activeWorkspace is
                    // set from it before BuildUiSnapshot is called.
                    var workspace = (UiWorkspace)action.Number;
                    _activeWorkspace = FromUiWorkspace(workspace);
                    _nextTransitionDirection = 0;
                    return UiActionResult.Route(UiRouter.WorkspaceLanding(BuildUiSnapshot(), workspace));
                case UiActionId.OpenLoadoutSelector:
                    // Refused while the local player has no team, because a loadout is chosen for
                    // a team.
                    if (MilsimModule.GetSelectedTeam() == MilsimTeam.Unassigned)
                    {
                        return UiActionResult.Failed("Choose a team first");
                    }
                    // The selector is opened by the helper, which receives the page to return to,
                    // so this case returns Ok without a route.
                    OpenLoadoutSelector(FromUiPage(action.Page));
                    return UiActionResult.Ok();
                case UiActionId.OpenSetupTemplates:
                    OpenSetupTemplates(FromUiPage(action.Page));
                    return UiActionResult.Ok();
                case UiActionId.OpenWorkflowEditor:
                    OpenWorkflowEditor(FromUiPage(action.Page), _currentPage);
                    return UiActionResult.Ok();
                // The current page is stored before routing away so the language page has a page
                // to return to; the medical case does the same with its own field.
                case UiActionId.OpenLanguage:
                    _languageReturnPage = _currentPage;
                    return UiActionResult.Route(UiPageId.Language);
                case UiActionId.OpenMedical:
                    _medicalReturnPage = _currentPage;
                    return UiActionResult.Route(UiPageId.Medical);
                case UiActionId.OpenMap:
                    return UiActionResult.Route(UiPageId.MilsimMap);
                // Joining a team and leaving one use the same module call; leaving passes
                // Unassigned as the target team.
                case UiActionId.SelectTeam:
                    {
                        var message = string.Empty;
                        return MilsimModule.SelectNextTeam(UiTypeBridge.ToMilsim(action.Team), out message)
                            ? UiActionResult.Ok(message)
                            : UiActionResult.Failed(message);
                    }
                case UiActionId.LeaveTeam:
                    {
                        var message = string.Empty;
                        return MilsimModule.SelectNextTeam(MilsimTeam.Unassigned, out message)
                            ? UiActionResult.Ok(message)
                            : UiActionResult.Failed(message);
                    }
                case UiActionId.SelectLoadout:
                    {
                        var message = string.Empty;
                        // On success the user goes back to the return page stored in _uiView, not
                        // the private _loadoutSelectorReturnPage field.
                        return MilsimModule.SelectNextLoadout(action.Text, out message)
                            ? UiActionResult.Route(_uiView.LoadoutSelectorReturnPage, message)
                            : UiActionResult.Failed(message);
                    }
                case UiActionId.ToggleReady:
                    {
                        var message = string.Empty;
                        // Flips the current ready state. The page chosen afterwards depends on
                        // whether a session is active: the brief page if so, team control if not.
                        MilsimModule.SetLocalReady(!MilsimModule.IsLocalReady(), out message);
                        return UiActionResult.Route(MilsimModule.SessionActive ? UiPageId.PlayerBrief : UiPageId.TeamControl, message);
                    }
                case UiActionId.TogglePlayersFrozen:
                {
                    var message = string.Empty;
                    return MilsimModule.SetPlayersFrozen(!MilsimModule.PlayersFrozen, out message)
                        ? UiActionResult.Ok(message) : UiActionResult.Failed(message);
                }
                // _nextStatusRefresh is zeroed whether or not the deploy worked.
                case UiActionId.Deploy:
                {
                    var message = string.Empty;
                    var deployed = MilsimModule.DeploySelected(out message);
                    _nextStatusRefresh = 0f;
                    return deployed ? UiActionResult.Ok(message) : UiActionResult.Failed(message);
                }
                // Whatever the module reports, the user lands on the notifications page with its
                // message.
                case UiActionId.AcceptCloudInvite:
                {
                    DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule.AcceptPendingJoin(out var message);
                    return UiActionResult.Route(UiPageId.Notifications, message);
                }
                case UiActionId.DeclineCloudInvite:
                    DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule.DismissPendingJoin();
                    return UiActionResult.Route(UiPageId.Notifications, "Invite dismissed");
                // Reported as Ok with the module's message, and the status refresh timer is zeroed
                // as in Deploy.
                case UiActionId.ReturnToSpawn:
                {
                    var message = string.Empty;
                    MilsimModule.ReturnToTeamSpawnWithLoadout(out message);
                    _nextStatusRefresh = 0f;
                    return UiActionResult.Ok(message);
                }
                case UiActionId.RequestVehicle:
                {
                    // The vehicle is looked up again by name (ignoring case) in the local team's current
                    // list. A name from an older list, or from another team's list, fails here.
                    var vehicle = MilsimLoadouts.GetFactionVehicles(MilsimModule.GetLocalTeam())
                        .FirstOrDefault(value => string.Equals(value.Name, action.Text, StringComparison.OrdinalIgnoreCase));
                    if (vehicle == null) return UiActionResult.Failed("That vehicle is no longer available");
                    var message = string.Empty;
                    MilsimModule.RequestVehicleSpawn(vehicle, out message);
                    return UiActionResult.Route(UiPageId.PlayerVehicleRequest, message);
                }
                case UiActionId.OpenMedicalQuickMenu:
                    MedicalQuickMenu.Open();
                    _nextStatusRefresh = 0f;
                    return UiActionResult.Ok("Medical Quick Menu opened");
                // The four request cases below pass the request id from action.Number and a true
                // or false decision, then return to the squad queue with the module's message.
                case UiActionId.ApproveJoinRequest:
                    MilsimModule.ResolveTeamJoinRequest((int)action.Number, true, out var joinApproval);
                    return UiActionResult.Route(UiPageId.SquadQueue, joinApproval);
                case UiActionId.DenyJoinRequest:
                    MilsimModule.ResolveTeamJoinRequest((int)action.Number, false, out var joinDenial);
                    return UiActionResult.Route(UiPageId.SquadQueue, joinDenial);
                case UiActionId.ApproveVehicleRequest:
                    MilsimModule.ResolveVehicleRequest((int)action.Number, true, out var vehicleApproval);
                    return UiActionResult.Route(UiPageId.SquadQueue, vehicleApproval);
                case UiActionId.DenyVehicleRequest:
                    MilsimModule.ResolveVehicleRequest((int)action.Number, false, out var vehicleDenial);
                    return UiActionResult.Route(UiPageId.SquadQueue, vehicleDenial);
                // action.Flag carries the wanted lock state for the given team.
                case UiActionId.ToggleTeamLock:
                    MilsimModule.SetLocalTeamLock(UiTypeBridge.ToMilsim(action.Team), action.Flag, out var lockMessage);
                    return UiActionResult.Route(UiPageId.SquadPolicy, lockMessage);
                case UiActionId.SetSquadQueueFilter:
                    // The filter index wraps at 3, so 4 selects filter 1. Both the private and the
                    // _uiView copies take the same value.
                    _squadQueueFilter = (SquadQueueFilter)(action.Number % 3);
                    _uiView.SquadQueueFilter = (UiSquadQueueFilter)(action.Number % 3);
                    // Both page indexes go back to 0 so a new filter always starts on its first
                    // page.
                    _squadQueuePage = 0;
                    _uiView.SquadQueuePage = 0;
                    return UiActionResult.Route(UiPageId.SquadQueue);
                case UiActionId.SelectRosterPlayer:
                    // PlayerId arrives as text and must parse as an unsigned 64-bit number to be
                    // matched against PlatformId.
                    if (!ulong.TryParse(action.PlayerId, out var playerId))
                    {
                        return UiActionResult.Failed("Player identity unavailable; reopen the roster");
                    }
                    var entry = MilsimModule.GetRoster().FirstOrDefault(value => value.PlatformId == playerId);
                    // The player is looked up again in the current roster, so someone who left
                    // after the roster was drawn gives a failure instead of a stale entry.
                    if (entry == null) return UiActionResult.Failed("That player has left");
                    SelectRosterPlayer(entry);
                    return UiActionResult.Route(UiPageId.MilsimPlayerEdit);
                case UiActionId.StartMatch:
                {
                    var message = string.Empty;
                    // Readiness is checked first; when it fails, its message is returned and the
                    // session is not started.
                    if (!MilsimModule.GetStartReadiness(out message)) return UiActionResult.Failed(message);
                    MilsimModule.SetSessionActive(true, out message);
                    // Starting or stopping a match leaves the user in the host workspace.
                    _activeWorkspace = Workspace.Host;
                    return UiActionResult.Ok(message);
                }
                case UiActionId.StopMatch:
                {
                    var message = string.Empty;
                    MilsimModule.SetSessionActive(false, out message);
                    _activeWorkspace = Workspace.Host;
                    return UiActionResult.Ok(message);
                }
                // The three cleanup cases each call one module and return to the host live-actions
                // page with its message.
                case UiActionId.CleanupSpawnedItems:
                {
                    var message = string.Empty;
                    MilsimModule.CleanupSpawnedItemsNow(out message);
                    return UiActionResult.Route(UiPageId.HostLiveActions, message);
                }
                case UiActionId.ClearCorpses:
                {
                    var message = string.Empty;
                    MilsimModule.ClearAllCorpses(out message);
                    return UiActionResult.Route(UiPageId.HostLiveActions, message);
                }
                case UiActionId.ClearWrecks:
                {
                    var message = string.Empty;
                    VehicleDamageModule.ClearAllWrecks(out message);
                    return UiActionResult.Route(UiPageId.HostLiveActions, message);
                }
                case UiActionId.AutoAssignTeams:
                {
                    var message = string.Empty;
                    MilsimModule.AutoAssignTeams(out message);
                    return UiActionResult.Ok(message);
                }
                case UiActionId.OpenFeedbackDetails:
                    // The feedback text is localized when the details page opens; a null feedback
                    // is treated as empty.
                    _uiView.FeedbackDetails = LocalizationModule.T(_feedback ?? "");
                    // The page the user was on is kept as the return target, and the details start
                    // at page 0.
                    _uiView.FeedbackReturnPage = ToUiPage(_currentPage);
                    _uiView.FeedbackPage = 0;
                    return UiActionResult.Route(UiPageId.FeedbackDetails);
                // The pager is named by action.Text with a case-sensitive match. Objectives and
                // Notifications are set here as given; every other name goes through
                // SetSharedPageIndex, which clamps negatives.
                case UiActionId.SetPageIndex:
                    if (action.Text == "Objectives")
                    {
                        _uiView.ObjectivePage = action.Number;
                        return UiActionResult.Route(UiPageId.PlayerBrief);
                    }
                    if (action.Text == "Notifications")
                    {
                        _uiView.NotificationPage = action.Number;
                        return UiActionResult.Route(UiPageId.Notifications);
                    }
                    return SetSharedPageIndex(action.Text, action.Number);
                default:
                    return UiActionResult.Unhandled();
            }
        }

        /// <summary>
        /// Maps a pager name to the index field or fields it drives and routes to the page showing
        /// it. A negative index is clamped to 0, so -2 becomes 0; an unknown name returns
        /// Unhandled.
        /// </summary>
        private static UiActionResult SetSharedPageIndex(string pager, int index)
        {
            if (index < 0) index = 0;
            switch (pager)
            {
                case "FeedbackDetails": _uiView.FeedbackPage = index; return UiActionResult.Route(UiPageId.FeedbackDetails);
                case "PlayerSpawns": _uiView.SpawnPage = index; return UiActionResult.Route(UiPageId.PlayerSpawns);
                case "InitialVehicles": _uiView.InitialVehiclePage = index; return UiActionResult.Route(UiPageId.InitialVehicles);
                // WorkspaceRoster and SquadRoster write the same two fields, so paging one moves
                // the other too. WorkspaceRoster routes back to whatever page is current rather
                // than a fixed one.
                case "WorkspaceRoster": _workspaceRosterPage = index; _uiView.RosterPage = index; return UiActionResult.Route(ToUiPage(_currentPage));
                case "SquadRoster": _workspaceRosterPage = index; _uiView.RosterPage = index; return UiActionResult.Route(UiPageId.SquadRoster);
                case "PlayerVehicles": _workspaceVehiclePage = index; _uiView.VehiclePage = index; return UiActionResult.Route(UiPageId.PlayerVehicleRequest);
                case "SquadQueue": _squadQueuePage = index; _uiView.SquadQueuePage = index; return UiActionResult.Route(UiPageId.SquadQueue);
                default: return UiActionResult.Unhandled();
            }
        }
    }
}
