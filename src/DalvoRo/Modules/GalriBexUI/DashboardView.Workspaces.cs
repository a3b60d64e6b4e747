/*
 * Builds several pages and widgets of the dashboard and keeps its workspace state current. The
 * server browser reads the cloud sync module's lobby listing, shows five lobbies per page, joins a
 * lobby when a row is clicked and rebuilds itself through ShowPage. The workspace helpers build a
 * snapshot with BuildUiSnapshot and pass it to UiRouter, then convert page and workspace IDs
 * between the local and UI enums; UpdateWorkspaceState drops the active workspace back to Player
 * when access is lost and redraws the visible page. The shared fields _activeWorkspace, _feedback,
 * _currentPage and _page link these parts. BeginPageTransition sets the starting pose of the
 * content, and UpdatePageTransition, called repeatedly, eases it back to rest.
 */
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GalriBex.Milsim;
using GalriBex.UI.Core;
using UnityEngine;
using System;
using System.Collections.Generic;
using System.Linq;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Rows come from the listing as it stands when the page is built; only the status line
    /// refreshes by itself, so a new listing appears only after another ShowPage call rebuilds the
    /// page.
    /// </summary>
    private static void BuildServerBrowser()
    {
        CreatePageTitle("Server Browser");

        // With sync off, the page shows only a notice, a settings shortcut and the feedback bar.
        // It never reads the listing or requests one.
        if (!GalriBexCloudSyncModule.Enabled)
        {
            CreateText(
                "ServerBrowserDisabled",
                new Vector2(0f, 64f),
                new Vector2(510f, 76f),
                18f,
                TextAlignmentOptions.Center,
                "Website sync is disabled.\nEnable it under General settings.",
                DashboardTheme.HealthWarn
            );
            CreateButton("ServerBrowserOpenSettings", new Vector2(0f, -36f), new Vector2(360f, 54f),
                "OPEN GENERAL SETTINGS", 14f,
                () => OpenSettingsCategory(SettingsCategory.System));
            CreateFeedbackBar(-292f);
            return;
        }

        CreateSectionLabel(new Vector2(-282f, 232f), "LIVE GALRIBEX LOBBIES");
        // The dynamic text re-evaluates its lambda, so the label can switch between LOADING and
        // the status message (cut to 44 characters) without a page rebuild. While the module is
        // busy, LOADING takes precedence over the status message.
        CreateDynamicText(
            "ServerBrowserPageStatus",
            new Vector2(96f, 232f),
            new Vector2(300f, 24f),
            8.5f,
            TextAlignmentOptions.Right,
            () => GalriBexCloudSyncModule.IsServerListBusy
                ? "LOADING..."
                : ShortLabel(GalriBexCloudSyncModule.ServerListStatus, 44),
            DashboardTheme.Orange
        );

        // ToList enumerates the listing once, so the count, the pager and the row slice all work
        // from the same entries.
        var servers = GalriBexCloudSyncModule.ServerListing.ToList();
        // The stored page index is run through ClampPage with the current count and a page size of
        // five before it is used to slice rows.
        _serverBrowserPage = ClampPage(_serverBrowserPage, servers.Count, 5);
        if (servers.Count == 0)
        {
            CreatePanel("NoServersPanel", new Vector2(0f, 60f), new Vector2(520f, 150f),
                DashboardTheme.Coffee, 0.34f);
            CreateText(
                "NoServersPageText",
                new Vector2(0f, 60f),
                new Vector2(480f, 120f),
                13f,
                TextAlignmentOptions.Center,
                GalriBexCloudSyncModule.IsServerListBusy
                    ? "Loading live lobbies from lobbies.example..."
                    : "No GalriBex lobbies are listed right now.\n\n<size=10>Only hosts running this mod with website\nsync enabled publish their lobby here.</size>",
                DashboardTheme.TextDim
            );
        }
        else
        {
            var rowY = 176f;
            // The page index picks a block of five entries; for example, page 2 skips 10 and shows
            // entries 10 to 14, and the last page may show fewer.
            foreach (var server in servers.Skip(_serverBrowserPage * 5).Take(5))
            {
                // Capture per row so each handler sees its own server.
                var target = server;
                // Any status other than "lobby" (case-insensitive) counts as startable, including
                // a null status. This flag picks the row tint and the colour of the status text.
                var startable = !string.Equals(target.GameStatus, "lobby",
                    StringComparison.OrdinalIgnoreCase);
                // The click joins that lobby, with the module writing its result message into
                // _feedback, then rebuilds the page while keeping that message.
                var row = CreateButton("ServerRow_" + target.JoinCode, new Vector2(0f, rowY),
                    new Vector2(520f, 54f), "", 11f, () =>
                    {
                        GalriBexCloudSyncModule.JoinListedServer(target, out _feedback);
                        ShowPagePreservingFeedback(PageId.ServerBrowser);
                    });
                TintButton(row,
                    startable ? DashboardTheme.ButtonBrown : DashboardTheme.Orange,
                    startable ? 0.72f : 0.34f);

                // The name and meta texts are not parented to the row button; they sit 10 above
                // and 12 below the row's y, so they overlay it as two lines.
                CreateText(
                    "ServerName_" + target.JoinCode,
                    new Vector2(-108f, rowY + 10f),
                    new Vector2(360f, 24f),
                    12.5f,
                    TextAlignmentOptions.Left,
                    "<b>" + ShortLabel(Fallback(target.ServerName, "Unnamed lobby"), 30) + "</b>",
                    DashboardTheme.TextWhite);
                CreateText(
                    "ServerMeta_" + target.JoinCode,
                    new Vector2(-108f, rowY - 12f),
                    new Vector2(360f, 22f),
                    8.5f,
                    TextAlignmentOptions.Left,
                    $"{ShortLabel(Fallback(target.HostName, "unknown host"), 18)}  •  {ShortLabel(Fallback(target.LevelName, "unknown map"), 18)}  •  "
                        + $"v{ShortLabel(Fallback(target.ModVersion, "?"), 8)}",
                    DashboardTheme.TextDim);
                CreateText(
                    "ServerPlayers_" + target.JoinCode,
                    new Vector2(212f, rowY + 10f),
                    new Vector2(110f, 24f),
                    12f,
                    TextAlignmentOptions.Right,
                    $"<b>{target.PlayerCount}</b>P",
                    DashboardTheme.TextWhite);
                CreateText(
                    "ServerStatus_" + target.JoinCode,
                    new Vector2(212f, rowY - 12f),
                    new Vector2(110f, 22f),
                    8.5f,
                    TextAlignmentOptions.Right,
                    ShortLabel(target.GameStatus, 10),
                    startable ? DashboardTheme.HealthWarn : DashboardTheme.HealthGood);
                // Rows are 60 apart and 54 tall, so five rows land at y 176, 116, 56, -4 and -64
                // with a 6-unit gap between them.
                rowY -= 60f;
            }
        }
        // The pager stores the chosen page and fully rebuilds the browser; unlike a join, this
        // path does not keep the feedback text.
        CreatePager(
            "ServerBrowser",
            _serverBrowserPage,
            servers.Count,
            5,
            -136f,
            page =>
            {
                _serverBrowserPage = page;
                ShowPage(PageId.ServerBrowser);
            });

        // Refresh only sends the request and sets the feedback line. The rows change only on a
        // later rebuild, and meanwhile the status text shows LOADING while the module reports
        // busy.
        CreateButton(
            "ServerBrowserRefresh",
            new Vector2(-135f, -196f),
            new Vector2(250f, 46f),
            "REFRESH SERVERS",
            12f,
            () =>
            {
                GalriBexCloudSyncModule.RequestServerList();
                _feedback = "Refreshing GalriBex server browser";
                _nextStatusRefresh = 0f;
            }
        );
        CreateButton("ServerBrowserPlayers", new Vector2(135f, -196f),
            new Vector2(250f, 46f), "PLAYER LIST", 12f,
            () => ShowPage(PageId.Fusion));
        CreateText(
            "ServerBrowserHint",
            new Vector2(0f, -246f),
            new Vector2(520f, 30f),
            9f,
            TextAlignmentOptions.Center,
            "Selecting a lobby joins it through LabFusion using its join code.",
            DashboardTheme.TextDim
        );
        CreateFeedbackBar(-292f);

        // This runs after the page is built, so the first visit still shows the empty-list text.
        // The request fires only while the status equals that exact not-loaded message; once the
        // status is anything else, an empty list sends no automatic request and the refresh button
        // is needed.
        if (servers.Count == 0 && !GalriBexCloudSyncModule.IsServerListBusy &&
            GalriBexCloudSyncModule.ServerListStatus == "Server browser not loaded yet")
        {
            GalriBexCloudSyncModule.RequestServerList();
        }
    }

    /// <summary>
    /// Null, empty and whitespace-only values give the fallback; any other value is trimmed, so "
    /// Alpha " becomes "Alpha".
    /// </summary>
    private static string Fallback(string value, string fallback)
        => string.IsNullOrWhiteSpace(value) ? fallback : value.Trim();

    /// <summary>
    /// When no team choice is required, this returns false and touches nothing. Otherwise it stops
    /// selection, then tries to close the pad menu, the GUI menu view and the medical quick menu.
    /// It returns true if at least one of them was actually closed.
    /// </summary>
    internal static bool GiveTeamChoiceFocus()
    {
        if (!MilsimModule.LocalTeamChoiceRequired)
            return false;

        _selecting = false;
        var surrendered = false;
        // Opening the held pad should show actionable setup, not the last
        // menu that happened to be visible.
        try
        {
            // Each close sits in its own try block, so a failure on one menu still lets the later
            // ones be closed.
            var padMenu = GetPopUpMenu();
            if (padMenu != null && padMenu.m_IsActivated)
            {
                // Restore Preferences before closing so the pad reopens on it.
                RestoreDefaultPage(padMenu.preferencesPanelView);
                padMenu.Deactivate();
                surrendered = true;
            }
        }
        catch (Exception exception)
        {
            ReportTeamChoiceFocusFailure(exception);
        }

        // The GUI menu is hidden only when its active view exists and is active in the hierarchy;
        // otherwise it does not count as surrendered.
        try
        {
            var guiMenu = GUIMenu.Instance;
            if (guiMenu != null && guiMenu.ActiveView != null &&
                guiMenu.ActiveView.gameObject.activeInHierarchy)
            {
                guiMenu.ShowView(false);
                surrendered = true;
            }
        }
        catch (Exception exception)
        {
            ReportTeamChoiceFocusFailure(exception);
        }

        try
        {
            // The medical menu is closed with "team_choice" passed as the reason.
            if (MedicalQuickMenu.IsOpen)
            {
                MedicalQuickMenu.Close("team_choice");
                surrendered = true;
            }
        }
        catch (Exception exception)
        {
            ReportTeamChoiceFocusFailure(exception);
        }

        return surrendered;
    }

    /// <summary>
    /// Only the first failure is logged, and only its message. Nothing here clears the flag, so
    /// later failures stay silent while it is set.
    /// </summary>
    private static void ReportTeamChoiceFocusFailure(Exception exception)
    {
        if (_teamChoiceFocusFailureReported)
            return;

        _teamChoiceFocusFailureReported = true;
        MelonLogger.Warning("[TeamChoice] Could not close another menu; team prompt remains visible: " + exception.Message);
    }

    /// <summary>
    /// Adds the VFX settings rows in display order: the master toggle, one toggle per effect
    /// feature, the quality cycle and the intensity stepper.
    /// </summary>
    private static void CollectVfxSettings()
    {
        AddHeaderRow("VFX SYSTEM");
        AddToggleRow("VFX SYSTEM", () => WarTerrainVfx.Master, v => WarTerrainVfx.Master = v);
        VfxToggle("EXPLOSION DUST", WarVfxDriver.Feature.ExplosionDust);
        VfxToggle("SMOKE", WarVfxDriver.Feature.Smoke);
        VfxToggle("DIRT CLODS / DEBRIS", WarVfxDriver.Feature.Debris);
        VfxToggle("TRENCH DIRT FALLOUT", WarVfxDriver.Feature.TrenchFallout);
        VfxToggle("BULLET / FRAGMENT IMPACT DUST", WarVfxDriver.Feature.ImpactDust);
        VfxToggle("MOVEMENT DUST", WarVfxDriver.Feature.MovementDust);
        VfxToggle("BUSH HITS", WarVfxDriver.Feature.BushHits);
        VfxToggle("AMBIENT DUST", WarVfxDriver.Feature.AmbientDust);
        // Each press moves quality to the next of three values by adding one modulo 3, so value 2
        // wraps to 0.
        AddCycleRow("VFX QUALITY", () => WarTerrainVfx.Quality.ToString(),
            () => WarTerrainVfx.Quality = (WarVfxDriver.Quality)(((int)WarTerrainVfx.Quality + 1) % 3));
        // Intensity moves in steps of 0.1 within 0 to 2 and is shown with one decimal place.
        AddStepperRow("VFX INTENSITY", () => WarTerrainVfx.Intensity,
            v => WarTerrainVfx.Intensity = v, 0.1f, 0f, 2f, "0.0");
    }

    /// <summary>
    /// Both lambdas capture the feature, so each row reads and writes only its own flag.
    /// </summary>
    private static void VfxToggle(string label, WarVfxDriver.Feature feature)
        => AddToggleRow(label, () => WarTerrainVfx.Has(feature), v => WarTerrainVfx.Set(feature, v));

    /// <summary>
    /// Besides returning the landing page, this sets _activeWorkspace to the workspace the router
    /// picked. Calling it therefore changes workspace state as a side effect.
    /// </summary>
    private static PageId ResolveOpenLandingPage(bool allowResume)
    {
        var target = UiRouter.OpenLandingPage(BuildUiSnapshot(), allowResume, out var workspace);
        _activeWorkspace = FromUiWorkspace(workspace);
        return FromUiPage(target);
    }

    private static PageId ResolveWorkspaceRoute(PageId page)
        => FromUiPage(UiRouter.ResolveWorkspaceRoute(BuildUiSnapshot(), ToUiPage(page)));

    /// <summary>
    /// Packs access into bit flags: squad leader adds 1 and server-setup rights add 2, so a leader
    /// who can edit setup gives 3. The value is used only to detect changes between calls.
    /// </summary>
    private static int GetWorkspaceAccessVersion()
        => (MilsimModule.IsLocalSquadLeader() ? 1 : 0)
           | (MilsimModule.CanEditServerSetup ? 2 : 0);

    /// <summary>
    /// Polls state on each call. A session change is checked first, then loss of Host access, then
    /// loss of squad leadership, then any other access change. Each early return skips the later
    /// checks until the next call. Workspace fields are updated even while the page is hidden, but
    /// redraws happen only when it is visible.
    /// </summary>
    private static void UpdateWorkspaceState()
    {
        var accessVersion = GetWorkspaceAccessVersion();
        // A negative stored value marks "not observed yet", so the first call never reports a
        // change.
        var accessChanged = _observedWorkspaceAccess >= 0 &&
            _observedWorkspaceAccess != accessVersion;
        _observedWorkspaceAccess = accessVersion;

        var sessionActive = MilsimModule.SessionActive;
        // The first call only records the session state. A later flip redraws the current page
        // with a neutral transition and skips the workspace checks for this call.
        if (!_phaseStateInitialized)
        {
            _phaseStateInitialized = true;
            _observedSessionActive = sessionActive;
        }
        else if (_observedSessionActive != sessionActive)
        {
            _observedSessionActive = sessionActive;
            _nextTransitionDirection = 0;
            if (_page != null && _page.activeInHierarchy)
                ShowPage(_currentPage);
            return;
        }

        // Losing setup rights while in Host moves the user to the Player workspace. The change is
        // made even when the page is closed, so a reopened dashboard does not start in Host.
        if (_activeWorkspace == Workspace.Host && !MilsimModule.CanEditServerSetup)
        {
            _activeWorkspace = Workspace.Player;
            if (_page != null && _page.activeInHierarchy)
            {
                _feedback = "Host Access changed - returned to Player";
                ShowPagePreservingFeedback(GetPlayerLandingPage());
            }
            return;
        }

        if (_activeWorkspace == Workspace.Squad && !MilsimModule.IsLocalSquadLeader())
        {
            _activeWorkspace = Workspace.Player;
            if (_page != null && _page.activeInHierarchy)
            {
                _feedback = "Squad leadership changed — returned to Player";
                ShowPagePreservingFeedback(GetPlayerLandingPage());
            }
            return;
        }

        // This covers gained access, such as becoming squad leader (0 to 1) while in Player: no
        // workspace is dropped, but the page is redrawn so the navigation shows the new tab.
        if (accessChanged && _page != null && _page.activeInHierarchy)
        {
            _nextTransitionDirection = 0;
            ShowPagePreservingFeedback(_currentPage);
        }
    }

    private static bool IsLateJoinFlowActive()
        => UiRouter.IsLateJoinFlowActive(BuildUiSnapshot());

    private static bool IsValidLiveResumePage(PageId page)
        => UiRouter.IsValidLiveResumePage(BuildUiSnapshot(), ToUiPage(page));

    private static bool PlayerSetupIncomplete()
        => UiRouter.PlayerSetupIncomplete(BuildUiSnapshot());

    private static PageId GetWorkspaceLandingPage(Workspace workspace)
        => FromUiPage(UiRouter.WorkspaceLanding(BuildUiSnapshot(), ToUiWorkspace(workspace)));

    private static PageId GetPlayerLandingPage()
        => FromUiPage(UiRouter.PlayerLanding(BuildUiSnapshot()));

    private static PageId GetSquadLandingPage()
        => FromUiPage(UiRouter.SquadLanding(BuildUiSnapshot()));

    private static PageId GetHostLandingPage()
        => FromUiPage(UiRouter.HostLanding(BuildUiSnapshot()));

    private static bool IsHostWorkspacePage(PageId page)
        => UiPageIds.IsHostWorkspacePage(ToUiPage(page));

    private static bool IsSquadWorkspacePage(PageId page)
        => UiPageIds.IsSquadWorkspacePage(ToUiPage(page));

    /// <summary>
    /// Host pages select Host and squad pages select Squad; the listed pages select Player. Any
    /// other page leaves the active workspace unchanged.
    /// </summary>
    private static void UpdateActiveWorkspaceForPage(PageId page)
    {
        if (IsHostWorkspacePage(page))
        {
            _activeWorkspace = Workspace.Host;
            return;
        }

        if (IsSquadWorkspacePage(page))
        {
            _activeWorkspace = Workspace.Squad;
            return;
        }

        if (page is PageId.JoinConfirm or PageId.CommunityConnect or PageId.Maps
            or PageId.Missions or PageId.SquadBoard or PageId.PlayerEquipmentAssess
            or PageId.PlayerTeamsLoadout)
        {
            _activeWorkspace = Workspace.Player;
        }
    }

    /// <summary>
    /// In Squad as a leader, the count is the pending team-join requests plus vehicle requests for
    /// the local reviewer. In any other case it is 1 when a join is pending, else 0.
    /// </summary>
    private static int GetWorkspaceActionCount()
    {
        if (_activeWorkspace == Workspace.Squad && MilsimModule.IsLocalSquadLeader())
        {
            return MilsimModule.GetTeamJoinRequestsForLocalReviewer().Count
                + MilsimModule.GetVehicleRequestsForLocalReviewer().Count;
        }
        return GalriBexCloudSyncModule.HasPendingJoin ? 1 : 0;
    }

    /// <summary>
    /// Player is always the first tab, followed by Squad and then Host when allowed. With only
    /// Player available, a static label replaces the buttons.
    /// </summary>
    private static void CreateWorkspaceNavigation(PageId page)
    {
        if (!ShouldShowWorkspaceNavigation(page)) return;

        var workspaces = new List<Workspace> { Workspace.Player };
        if (MilsimModule.IsLocalSquadLeader()) workspaces.Add(Workspace.Squad);
        if (MilsimModule.CanEditServerSetup) workspaces.Add(Workspace.Host);
        if (workspaces.Count == 1)
        {
            CreateText(
                "WorkspaceSingle",
                new Vector2(0f, 277f),
                new Vector2(180f, 28f),
                10.5f,
                TextAlignmentOptions.Center,
                "PLAYER",
                DashboardTheme.TextDim
            );
            return;
        }
        // Three tabs are 174 wide and two are 260 wide. Each slot is 8 wider than its button, and
        // SpreadPositions turns the slot width into x positions.
        var buttonWidth = workspaces.Count == 3 ? 174f : 260f;
        var slotWidth = buttonWidth + 8f;
        var positions = SpreadPositions(workspaces.Count, slotWidth);
        for (var i = 0; i < workspaces.Count; i++)
        {
            var choice = workspaces[i];
            var isActive = _activeWorkspace == choice;
            // Only the Squad tab carries a badge, using the same request sum as the action count,
            // so the label reads for example "SQUAD  3".
            var badge = choice == Workspace.Squad
                ? MilsimModule.GetTeamJoinRequestsForLocalReviewer().Count
                  + MilsimModule.GetVehicleRequestsForLocalReviewer().Count
                : 0;
            var label = choice.ToString().ToUpperInvariant() + (badge > 0 ? $"  {badge}" : "");
            // Switching workspace clears navigation history and opens that workspace's landing
            // page with a neutral transition.
            var button = CreateButton($"Workspace_{choice}", new Vector2(positions[i], 277f),
                new Vector2(buttonWidth, 34f), label, 10.5f, () =>
            {
                _navigationHistory.Reset();
                _activeWorkspace = choice;
                _nextTransitionDirection = 0;
                ShowPage(GetWorkspaceLandingPage(choice));
            });
            TintButton(button, isActive ? DashboardTheme.Orange : DashboardTheme.ButtonBrown,
                isActive ? 0.34f : 0.58f);
            if (isActive)
            {
                // The active tab gets a 3-unit orange rail, 14 narrower than the button and 15
                // below its centre, parented to the button so it moves with it.
                CreateColorRect($"WorkspaceRail_{choice}", new Vector2(0f, -15f),
                    new Vector2(buttonWidth - 14f, 3f), DashboardTheme.Orange,
                    alpha: 1f, parent: button.transform);
            }
        }
    }

    private static bool ShouldShowWorkspaceNavigation(PageId page)
        => UiPageIds.ShowsWorkspaceNavigation(ToUiPage(page));

    /// <summary>
    /// Direction 0 starts 9 units below rest over 0.18 s at scale 0.982. A nonzero direction starts
    /// sideways at direction times 11 units, left for negative and right for positive, over 0.15 s
    /// or 0.16 s respectively at scale 0.988. Offsets are multiplied by _scale. When the content is
    /// missing, nothing is set and no transition starts.
    /// </summary>
    private static void BeginPageTransition(int direction)
    {
        if (_contentCanvasGroup == null || _contentRect == null) return;
        _pageTransitionStarted = GalriBexClock.Unscaled;
        _pageTransitionDuration = direction == 0 ? 0.18f : direction < 0 ? 0.15f : 0.16f;
        _pageTransitionOffset = direction == 0
            ? new Vector2(0, -9f * _scale)
            : new Vector2(direction * 11f * _scale, 0f);
        _pageTransitionScaleFrom = Vector3.one * (direction == 0 ? 0.982f : 0.988f);
        _contentCanvasGroup.alpha = 0.22f;
        _contentRect.anchoredPosition = _pageTransitionOffset;
        _contentRect.localScale = _pageTransitionScaleFrom;
        ClearTextPulses();
    }

    /// <summary>
    /// A negative start time means no transition is running. Progress is elapsed time over
    /// duration, clamped to 0 to 1, and the duration is floored at 0.01 s so it is never divided by
    /// zero. For example, 0.08 s into a 0.16 s transition gives 0.5 before easing.
    /// </summary>
    private static void UpdatePageTransition()
    {
        if (_pageTransitionStarted < 0 || _contentCanvasGroup == null || _contentRect == null)
            return;
        var raw = Mathf.Clamp01((GalriBexClock.Unscaled - _pageTransitionStarted) /
                  Mathf.Max(0.01f, _pageTransitionDuration));
        var eased = EaseOutCubic(raw);
        _contentCanvasGroup.alpha = Mathf.Lerp(0.22f, 1f, eased);
        _contentRect.anchoredPosition = Vector2.Lerp(_pageTransitionOffset, Vector2.zero, eased);
        _contentRect.localScale = Vector3.Lerp(_pageTransitionScaleFrom, Vector3.one, eased);
        // On completion, the exact rest values are written and the transition is marked idle, so
        // no interpolation remainder is left behind.
        if (raw >= 1f)
        {
            _pageTransitionStarted = -1f;
            _contentCanvasGroup.alpha = 1f;
            _contentRect.anchoredPosition = Vector2.zero;
            _contentRect.localScale = Vector3.one;
        }
    }

    /// <summary>
    /// Builds a clickable card. The rail accent gives destructive priority over warning, then
    /// primary, then grey, while the fill gives primary priority over destructive. A card that is
    /// both primary and destructive therefore has an orange fill with a red rail.
    /// </summary>
    private static GameObject CreateWorkspaceAction(
        string name,
        Vector2 pos,
        Vector2 size,
        string title,
        string detail,
        string state,
        Action onClick,
        bool primary = false,
        bool warning = false,
        bool destructive = false)
    {
        var accent = destructive
            ? DashboardTheme.HealthCrit
            : warning
                ? DashboardTheme.HealthWarn
                : primary
                    ? DashboardTheme.Orange
                    : DashboardTheme.OutlineGray;
        var button = CreateButton(name, pos, size, "", 14f, onClick);
        TintButton(button, primary ? DashboardTheme.Orange
            : destructive ? DashboardTheme.HealthCrit
            : DashboardTheme.ButtonBrown,
            primary ? 0.88f : destructive ? 0.2f : 0.72f);
        CreateColorRect(name + "_Rail", new Vector2(-size.x * 0.5f + 4f, 0f),
            new Vector2(4f, size.y - 12f), accent, 0.96f, parent: button.transform);
        var titleColor = primary ? DashboardTheme.TextBlack : DashboardTheme.TextWhite;
        var detailColor = primary
            ? new Color(DashboardTheme.TextBlack.r, DashboardTheme.TextBlack.g,
                DashboardTheme.TextBlack.b, 0.72f)
            : DashboardTheme.TextDim;
        var hasState = !string.IsNullOrWhiteSpace(state);
        // The state pill is 44 wide on cards under 220, 72 under 320 and 124 otherwise. For a
        // 400-wide card with a state, text spans from -182 to 50, giving a width of 232 centred at
        // -66.
        var stateWidth = size.x < 220f ? 44f : size.x < 320f ? 72f : 124f;
        var textLeft = -size.x * 0.5f + 18f;
        var textRight = size.x * 0.5f - 14f - (hasState ? stateWidth + 12f : 0f);
        // Text width never goes below 72, even when the pill leaves less room than that.
        var textWidth = Mathf.Max(72f, textRight - textLeft);
        var textCenter = (textLeft + textRight) * 0.5f;
        // The title is raised by 11 whenever detail has any characters. Its font is 17 for cards
        // at least 68 tall, 16 for at least 58 tall, and 14 otherwise.
        CreateText(name + "_Title", new Vector2(textCenter, detail.Length > 0 ? 11f : 0f),
            new Vector2(textWidth, 26f), size.y >= 68f ? 17f : size.y >= 58f ? 16f : 14f,
            TextAlignmentOptions.Left, "<b>" + title + "</b>", titleColor, button.transform);
        if (!string.IsNullOrWhiteSpace(detail))
        {
            CreateText(name + "_Detail", new Vector2(textCenter, -14f), new Vector2(textWidth, 22f), 11.5f,
                TextAlignmentOptions.Left, detail, detailColor, button.transform);
        }
        if (hasState)
        {
            // The pill's right edge sits 14 in from the card's right edge, matching the space
            // reserved for it in the text layout above.
            var stateCenter = new Vector2(size.x * 0.5f - 14f - stateWidth * 0.5f, 0f);
            CreateColorRect(name + "_StatePill", stateCenter, new Vector2(stateWidth, 28f),
                primary ? DashboardTheme.TextBlack : accent,
                alpha: primary ? 0.14f : 0.16f,
                parent: button.transform);
            CreateText(name + "_State", stateCenter, new Vector2(stateWidth - 8f, 28f),
                size.x < 320f ? 10.5f : 11f,
                TextAlignmentOptions.Center, state,
                primary ? DashboardTheme.TextBlack
                    : warning || destructive ? accent : DashboardTheme.TextDim,
                button.transform);
        }
        return button;
    }

    /// <summary>
    /// Builds a non-clickable card with the same layout as CreateWorkspaceAction. Its pieces are
    /// not parented to a button, so every position is offset by pos. The accent defaults to grey,
    /// and the state text uses the override colour or dim text.
    /// </summary>
    private static void CreateWorkspaceInfo(
        string name,
        Vector2 pos,
        Vector2 size,
        string title,
        string detail,
        string state = "",
        Color? accentOverride = null)
    {
        var accent = accentOverride ?? DashboardTheme.OutlineGray;
        CreatePanel(name, pos, size, DashboardTheme.Coffee, 0.66f);
        CreateColorRect(name + "_Rail", pos + new Vector2(-size.x * 0.5f + 4f, 0f),
            new Vector2(4f, size.y - 12f), accent, 0.88f);
        var hasState = !string.IsNullOrWhiteSpace(state);
        var stateWidth = size.x < 220f ? 44f : size.x < 320f ? 72f : 124f;
        var textLeft = -size.x * 0.5f + 18f;
        var textRight = size.x * 0.5f - 14f - (hasState ? stateWidth + 12f : 0f);
        var textWidth = Mathf.Max(72f, textRight - textLeft);
        var textCenter = (textLeft + textRight) * 0.5f;
        CreateText(name + "_Title", pos + new Vector2(textCenter, detail.Length > 0 ? 11f : 0f),
            new Vector2(textWidth, 26f), size.y >= 68f ? 17f : size.y >= 58f ? 16f : 14f,
            TextAlignmentOptions.Left, "<b>" + title + "</b>", DashboardTheme.TextWhite);
        if (!string.IsNullOrWhiteSpace(detail))
        {
            CreateText(name + "_Detail", pos + new Vector2(textCenter, -14f), new Vector2(textWidth, 22f), 11.5f,
                TextAlignmentOptions.Left, detail, DashboardTheme.TextDim);
        }
        if (hasState)
        {
            var stateCenter = pos + new Vector2(size.x * 0.5f - 14f - stateWidth * 0.5f, 0f);
            CreatePanel(name + "_StatePill", stateCenter, new Vector2(stateWidth, 28f),
                accent, 0.14f);
            CreateText(name + "_State", stateCenter, new Vector2(stateWidth - 8f, 28f),
                size.x < 320f ? 10.5f : 11f, TextAlignmentOptions.Center, state,
                accentOverride ?? DashboardTheme.TextDim);
        }
    }
}
