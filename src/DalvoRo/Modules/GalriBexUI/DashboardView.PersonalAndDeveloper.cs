/*
 * Builds the dashboard's personal pages (inbox, about and updates, settings) and the developer
 * pages (board, visualization layers, telemetry), and routes shared pages through UiPageCatalog
 * with an error fallback. Each Build method places widgets at fixed canvas positions through the
 * Create helpers. Button callbacks write a message into _feedback and then rebuild a page. Text
 * passed to CreateDynamicText as a delegate or method group is read when that delegate runs, but
 * colors, labels and other plain arguments are evaluated once at build time and change only when
 * the page is rebuilt. TryBuildSharedPage returns false only for pages the catalog does not share;
 * otherwise it draws either the composed screen or, on any exception, the error page from
 * ShowSharedPageError.
 */
using System;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core;
using UnityEngine;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Lays out the inbox. Its middle section depends on whether a website lobby invite is pending,
    /// and the update and version rows are always shown below it.
    /// </summary>
    private static void BuildPersonalInbox()
    {
        CreatePageTitle("Personal Inbox");
        CreateText("InboxScope", new Vector2(0f, 222f), new Vector2(548f, 28f),
            11.0f, TextAlignmentOptions.Left, "INVITES AND SYSTEM NOTICES",
            DashboardTheme.TextDim);

        // The invite check runs only when the page is built. Both buttons therefore rebuild the
        // Notifications page, so the invite block is replaced by the empty-state panel once the
        // pending join is cleared.
        if (GalriBexCloudSyncModule.HasPendingJoin)
        {
            // The server name goes through ShortLabel with 30 as its limit so a long name fits the
            // 548-wide row.
            CreateWorkspaceInfo("InboxInvite", new Vector2(0f, 144f), new Vector2(548f, 76f),
                ShortLabel(GalriBexCloudSyncModule.PendingJoinServerName, 30),
                "Website lobby invitation", "INVITE");
            // The out parameter puts AcceptPendingJoin's result message straight into _feedback
            // before the page is rebuilt. Dismiss sets a fixed message instead.
            CreateButton("InboxAccept", new Vector2(-88f, 72f), new Vector2(156f, 42f), "ACCEPT", 12f,
                () => { GalriBexCloudSyncModule.AcceptPendingJoin(out _feedback); ShowPagePreservingFeedback(PageId.Notifications); });
            TintButton(CreateButton("InboxDismiss", new Vector2(88f, 72f), new Vector2(156f, 42f), "DISMISS", 12f,
                () => { GalriBexCloudSyncModule.DismissPendingJoin(); _feedback = "Invite dismissed"; ShowPagePreservingFeedback(PageId.Notifications); }),
                DashboardTheme.OutlineGray, 0.34f);
        }
        else
        {
            CreatePanel("InboxEmpty", new Vector2(0f, 118f), new Vector2(548f, 112f), DashboardTheme.Coffee, 0.52f);
            CreateText("InboxEmptyText", new Vector2(0f, 118f), new Vector2(500f, 48f),
                15.0f, TextAlignmentOptions.Center, "NO PERSONAL NOTICES",
                DashboardTheme.HealthGood);
        }

        // The update line is read from StatusLine once, when the page is built, and passed through
        // ShortLabel with a limit of 52. Unlike the About page, it does not refresh live.
        CreateWorkspaceInfo("InboxUpdate", new Vector2(0f, -12f), new Vector2(548f, 62f),
            "Update status",
            ShortLabel(ModAutoUpdateModule.StatusLine, 52));
        CreateWorkspaceAction("InboxCredits", new Vector2(0f, -84f), new Vector2(548f, 62f),
            "About & updates", $"GalriBex v{GetDisplayedModVersion()}", "OPEN",
            () => ShowPage(PageId.AboutUpdates));
        // The feedback bar sits at y -286, which matches the About and Settings pages.
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Shows the installed version, a live update status, a manual check button and the release
    /// notes. The notes come from ModAutoUpdateModule.
    /// </summary>
    private static void BuildAboutUpdates()
    {
        // This runs first on every build of the page. The changelog text below reads LatestNotes
        // through a delegate and shows a placeholder while the notes are null, empty or
        // whitespace, so notes that arrive after the page is built can still be displayed.
        ModAutoUpdateModule.RequestNotesRefreshIfMissing();

        CreatePageTitle("About & Updates");

        CreateWorkspaceInfo("AboutVersion", new Vector2(0f, 220f), new Vector2(548f, 58f),
            "GalriBex Milsim System",
            $"Installed version {GetDisplayedModVersion()}",
            $"v{GetDisplayedModVersion()}",
            DashboardTheme.Orange);

        CreatePanel("AboutUpdateStatusPanel", new Vector2(0f, 145f), new Vector2(548f, 66f),
            DashboardTheme.Coffee, 0.72f);
        // The status string is a delegate, but its color is chosen once from UpdateReady. A change
        // in UpdateReady recolors the text only after a rebuild.
        CreateDynamicText("AboutUpdateStatus", new Vector2(0f, 145f), new Vector2(510f, 42f),
            12.0f, TextAlignmentOptions.Center,
            () => ModAutoUpdateModule.StatusLine,
            ModAutoUpdateModule.UpdateReady ? DashboardTheme.HealthWarn : DashboardTheme.TextWhite);

        // The callback only requests the check and sets a message. It does not wait for the
        // result; the result reaches the screen through the live StatusLine delegate above.
        CreateWorkspaceAction("AboutCheck", new Vector2(0f, 78f), new Vector2(320f, 48f),
            "Check for update", "", "CHECK", () =>
            {
                ModAutoUpdateModule.RequestManualCheck();
                _feedback = "Checking for GalriBex update";
                // Sets _nextStatusRefresh to zero after the check is requested.
                _nextStatusRefresh = 0f;
            }, ModAutoUpdateModule.UpdateReady);

        CreatePanel("AboutChangelog", new Vector2(0f, -45f), new Vector2(548f, 176f),
            DashboardTheme.Coffee, 0.72f);
        // The title needs rich text for its bold tags, and LatestVersion is read each time the
        // delegate runs.
        CreateDynamicText("AboutChangelogTitle", new Vector2(-8f, 25f), new Vector2(496f, 24f),
            13.0f, TextAlignmentOptions.Left,
            () => $"<b>WHAT'S NEW  •  v{ModAutoUpdateModule.LatestVersion}</b>",
            DashboardTheme.Orange);
        var changelogItems = CreateDynamicText("AboutChangelogItems", new Vector2(0f, -58f), new Vector2(496f, 126f),
            11.0f, TextAlignmentOptions.TopLeft,
            () => string.IsNullOrWhiteSpace(ModAutoUpdateModule.LatestNotes)
                ? "Release notes will appear here after the update check completes."
                : ModAutoUpdateModule.LatestNotes,
            DashboardTheme.TextWhite);
        // Rich text is turned off on the notes body so any angle-bracket markup in the release
        // notes shows as literal text instead of being read as TextMeshPro tags.
        changelogItems.richText = false;

        CreateWorkspaceAction("AboutCredits", new Vector2(0f, -168f), new Vector2(320f, 52f),
            "Credits", "Creators, ideas and testing", "OPEN", () => ShowPage(PageId.Credits));
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Arranges the settings entries as a two-column grid at x -138 and 138. Category tiles sit in
    /// rows at y 186 and 106, with a full-width Environment row at 30. The two global toggles are
    /// at -46, and an optional developer row and a host note follow below.
    /// </summary>
    private static void BuildPersonalSettings()
    {
        CreatePageTitle("Settings");

        CreateWorkspaceAction("SettingsVisual", new Vector2(-138f, 186f), new Vector2(264f, 72f),
            "Visual", "Feedback and render mode", "", () => OpenSettingsCategory(SettingsCategory.Visuals));
        CreateWorkspaceAction("SettingsGameplay", new Vector2(138f, 186f), new Vector2(264f, 72f),
            "Gameplay", "Comfort and ballistics", "", () => OpenSettingsCategory(SettingsCategory.Combat));
        CreateWorkspaceAction("SettingsAudio", new Vector2(-138f, 106f), new Vector2(264f, 72f),
            "Audio", "Acoustics and ambience", "", () => OpenSettingsCategory(SettingsCategory.Audio));
        CreateWorkspaceAction("SettingsGeneral", new Vector2(138f, 106f), new Vector2(264f, 72f),
            "General", "Sync and diagnostics", "", () => OpenSettingsCategory(SettingsCategory.System));
        CreateWorkspaceAction("SettingsEnvironment", new Vector2(0f, 30f), new Vector2(548f, 64f),
            "Environment", "Snow prints, craters, grass", "",
            () => OpenSettingsCategory(SettingsCategory.Environment));
        // Each toggle takes a getter and a setter. The lambda here and the method group passed for
        // CINEMATIC MODE behave the same way.
        CreateToggleSized(new Vector2(-138f, -46f), new Vector2(264f, 56f), 12f, "MOD ENABLED",
            () => GalriBexRuntime.ModEnabled,
            value => GalriBexRuntime.SetModEnabled(value));
        CreateToggleSized(new Vector2(138f, -46f), new Vector2(264f, 56f), 12f, "CINEMATIC MODE",
            () => GalriBexRuntime.CinematicMode, GalriBexRuntime.SetCinematicMode);
        // The host note normally sits at -112. When the Developer Board row is added at -116, the
        // note moves down to -176 so the two do not overlap.
        float hostBoundaryY = -112f;
        if (DeveloperSimulationModule.IsAvailable)
        {
            CreateWorkspaceAction("SettingsDeveloper", new Vector2(0f, -116f), new Vector2(548f, 58f),
                "Developer Board", "Live 3D system visualization",
                DeveloperSimulationModule.GetAccessLabel(), () => ShowPage(PageId.DeveloperBoard), false, true);
            hostBoundaryY = -176f;
        }
        // The read-only wording appears only when a milsim session is active, the network is
        // active and this client cannot edit server setup. In every other combination the general
        // wording is shown.
        CreateText("SettingsHostBoundary", new Vector2(0f, hostBoundaryY), new Vector2(520f, 42f),
            11f, TextAlignmentOptions.Center,
            MilsimModule.SessionActive && FusionSyncModule.NetworkActive
                && !MilsimModule.CanEditServerSetup
                ? "HOST-CONTROLLED MATCH RULES ARE READ-ONLY DURING LIVE PLAY"
                : "MATCH RULES LIVE IN THE HOST WORKSPACE",
            DashboardTheme.TextDim);
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Developer hub that shows release access, the two global visualization switches, links to the
    /// layers, telemetry and platforms pages, and a live status panel.
    /// </summary>
    private static void BuildDeveloperBoard()
    {
        CreatePageTitle("Developer Board");
        // When the mod is not released, the detail line shows the release stage with underscores
        // turned into spaces, for example "early_access" becomes "early access", followed by the
        // number of whitelisted dev IDs.
        CreateWorkspaceInfo("DeveloperAccess", new Vector2(0f, 216f), new Vector2(548f, 54f),
            "Developer Access",
            AccessControlModule.Released
                ? "Public release is enabled"
                : $"{AccessControlModule.ReleaseStage.Replace('_', ' ')}  •  {AccessControlModule.DevWhitelist.Count} dev IDs",
            DeveloperSimulationModule.GetAccessLabel(), DashboardTheme.HealthWarn);
        // The stage badge is upper-cased with the invariant culture. Green or warning color is
        // picked from Released at build time.
        CreateWorkspaceInfo("DeveloperReleaseStatus", new Vector2(0f, 148f), new Vector2(548f, 58f),
            "Release Access", GalriBexCloudSyncModule.AccessStatus,
            AccessControlModule.ReleaseStage.ToUpperInvariant(),
            AccessControlModule.Released ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
        CreateWorkspaceInfo("DeveloperRelease", new Vector2(0f, 78f), new Vector2(548f, 58f),
            "Release workflow",
            "Use the owner-only release-portal.example portal to change Private, Early Access, or Public stage.",
            AccessControlModule.ReleaseStage.ToUpperInvariant(), DashboardTheme.Orange);
        CreateToggleSized(new Vector2(-138f, 4f), new Vector2(264f, 52f), 11.5f, "VISUALIZATION MODE",
            () => DeveloperSimulationModule.ModeEnabled,
            value => DeveloperSimulationModule.SetModeEnabled(value));
        CreateToggleSized(new Vector2(138f, 4f), new Vector2(264f, 52f), 11.5f, "FREEZE CAPTURE",
            () => DeveloperSimulationModule.Frozen,
            value => DeveloperSimulationModule.SetFrozen(value));
        // The denominator 14 matches the number of layer toggles on the Visualization Layers page:
        // six simulation layers and eight presentation layers. Adding or removing a layer there
        // means changing this literal in both places.
        CreateWorkspaceAction("DeveloperLayersLink", new Vector2(-138f, -54f), new Vector2(264f, 56f),
            "Layers", "Every world visualization",
            $"{DeveloperSimulationModule.CountEnabledLayers()}/14",
            () => ShowPage(PageId.DeveloperLayers));
        CreateWorkspaceAction("DeveloperTelemetryLink", new Vector2(138f, -54f), new Vector2(264f, 56f),
            "Telemetry", "Live frame and network readout",
            DeveloperSimulationModule.PaletteName,
            () => ShowPage(PageId.DeveloperTelemetry));
        CreatePanel("DeveloperStatusPanel", new Vector2(0f, -124f), new Vector2(548f, 70f),
            DashboardTheme.Coffee, 0.70f);
        // The rail color reflects Active only when the page is built. The status text next to it
        // is live through GetStatusLine.
        CreateColorRect("DeveloperStatusRail", new Vector2(-270f, -124f), new Vector2(4f, 56f),
            DeveloperSimulationModule.Active ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn, 0.94f);
        CreateDynamicText("DeveloperStatus", new Vector2(8f, -124f), new Vector2(510f, 52f),
            10.5f, TextAlignmentOptions.Left, DeveloperSimulationModule.GetStatusLine, DashboardTheme.TextWhite);
        // The bottom row has four 130-wide buttons centered at x -204, -68, 68 and 204, spaced 136
        // apart. PLATFORMS fills the last slot even though it is created after the details text.
        CreateButton("DeveloperClear", new Vector2(-204f, -184f), new Vector2(130f, 44f), "CLEAR VISUALS", 11f,
            DeveloperSimulationModule.ClearVisuals);
        CreateButton("DeveloperRetention", new Vector2(-68f, -184f), new Vector2(130f, 44f), "HOLD 6 / 15 / 30s", 11f,
            DeveloperSimulationModule.CycleRetention);
        // PreviewForDeveloper returns a message that goes into _feedback. UpdateFeedbackText then
        // refreshes only the feedback text, without rebuilding the page.
        CreateButton("DeveloperVfxTest", new Vector2(68f, -184f), new Vector2(130f, 44f), "TEST VFX", 11f,
            () => { _feedback = ExplosionVisualEffects.PreviewForDeveloper(); UpdateFeedbackText(); });
        CreateDynamicText("DeveloperDetails", new Vector2(0f, -234f), new Vector2(530f, 42f),
            10f, TextAlignmentOptions.Center, DeveloperSimulationModule.GetDetailLine, DashboardTheme.TextDim);
        CreateButton("PlatformsBoard", new Vector2(204f, -184f), new Vector2(130f, 44f), "PLATFORMS", 11f,
            () => ShowPage(PageId.DeveloperPlatforms));
        // This page places its feedback bar at -276 instead of -286 because of the details line at
        // -234.
        CreateFeedbackBar(-276f);
    }

    /// <summary>
    /// Two columns of toggles, with rows 54 apart from y 172 down to -174. The six simulation
    /// layers come first, then a divider at 24, then the eight presentation layers. The palette and
    /// clear buttons and a status line sit below them.
    /// </summary>
    private static void BuildDeveloperLayers()
    {
        CreatePageTitle("Visualization Layers");
        CreateWorkspaceInfo("DeveloperLayersHeader", new Vector2(0f, 224f), new Vector2(548f, 50f),
            "World Layers",
            "Client-local overlay. Every layer reads live state; nothing is sampled.",
            $"{DeveloperSimulationModule.CountEnabledLayers()}/14", DashboardTheme.HealthWarn);
        CreateToggleSized(new Vector2(-138f, 172f), new Vector2(264f, 48f), 10.5f, "PROJECTILE PATHS",
            () => DeveloperSimulationModule.ProjectilePathsEnabled,
            value => DeveloperSimulationModule.SetProjectilePathsEnabled(value));
        CreateToggleSized(new Vector2(138f, 172f), new Vector2(264f, 48f), 10.5f, "TRAJECTORY ANALYTICS",
            () => DeveloperSimulationModule.TrajectoryEnabled,
            value => DeveloperSimulationModule.SetTrajectoryEnabled(value));
        CreateToggleSized(new Vector2(-138f, 118f), new Vector2(264f, 48f), 10.5f, "SHRAPNEL PATHS",
            () => DeveloperSimulationModule.ShrapnelPathsEnabled,
            value => DeveloperSimulationModule.SetShrapnelPathsEnabled(value));
        CreateToggleSized(new Vector2(138f, 118f), new Vector2(264f, 48f), 10.5f, "BLAST VOLUMES",
            () => DeveloperSimulationModule.BlastVolumesEnabled,
            value => DeveloperSimulationModule.SetBlastVolumesEnabled(value));
        CreateToggleSized(new Vector2(-138f, 64f), new Vector2(264f, 48f), 10.5f, "COVER + DAMAGE RAYS",
            () => DeveloperSimulationModule.CoverDamageEnabled,
            value => DeveloperSimulationModule.SetCoverDamageEnabled(value));
        CreateToggleSized(new Vector2(138f, 64f), new Vector2(264f, 48f), 10.5f, "ACOUSTIC FRONTS",
            () => DeveloperSimulationModule.AcousticsEnabled,
            value => DeveloperSimulationModule.SetAcousticsEnabled(value));
        CreateText("DeveloperLayersDivider", new Vector2(0f, 24f), new Vector2(520f, 24f), 10f,
            TextAlignmentOptions.Center, "PRESENTATION LAYERS", DashboardTheme.TextDim);
        CreateToggleSized(new Vector2(-138f, -12f), new Vector2(264f, 48f), 10.5f, "HOLO GRID",
            () => DeveloperSimulationModule.HoloGridEnabled,
            value => DeveloperSimulationModule.SetHoloGridEnabled(value));
        CreateToggleSized(new Vector2(138f, -12f), new Vector2(264f, 48f), 10.5f, "RIG SKELETON",
            () => DeveloperSimulationModule.RigSkeletonEnabled,
            value => DeveloperSimulationModule.SetRigSkeletonEnabled(value));
        CreateToggleSized(new Vector2(-138f, -66f), new Vector2(264f, 48f), 10.5f, "MOTION VECTORS",
            () => DeveloperSimulationModule.MotionEnabled,
            value => DeveloperSimulationModule.SetMotionEnabled(value));
        CreateToggleSized(new Vector2(138f, -66f), new Vector2(264f, 48f), 10.5f, "VITALS MONITOR",
            () => DeveloperSimulationModule.VitalsEnabled,
            value => DeveloperSimulationModule.SetVitalsEnabled(value));
        CreateToggleSized(new Vector2(-138f, -120f), new Vector2(264f, 48f), 10.5f, "TELEMETRY GRAPHS",
            () => DeveloperSimulationModule.TelemetryEnabled,
            value => DeveloperSimulationModule.SetTelemetryEnabled(value));
        CreateToggleSized(new Vector2(138f, -120f), new Vector2(264f, 48f), 10.5f, "NETWORK OVERLAY",
            () => DeveloperSimulationModule.NetworkEnabled,
            value => DeveloperSimulationModule.SetNetworkEnabled(value));
        CreateToggleSized(new Vector2(-138f, -174f), new Vector2(264f, 48f), 10.5f, "SIMULATION FEED",
            () => DeveloperSimulationModule.EventFeedEnabled,
            value => DeveloperSimulationModule.SetEventFeedEnabled(value));
        CreateToggleSized(new Vector2(138f, -174f), new Vector2(264f, 48f), 10.5f, "WORLD LABELS",
            () => DeveloperSimulationModule.LabelsEnabled,
            value => DeveloperSimulationModule.SetLabelsEnabled(value));
        // The button label includes the palette name as it was when the page was built. The click
        // therefore cycles the palette and rebuilds this same page so the label shows the new
        // name.
        CreateButton("DeveloperPalette", new Vector2(-138f, -228f), new Vector2(264f, 46f),
            "PALETTE  " + DeveloperSimulationModule.PaletteName, 11f, () =>
            {
                DeveloperSimulationModule.CyclePalette();
                _feedback = "Palette set to " + DeveloperSimulationModule.PaletteName;
                ShowPagePreservingFeedback(PageId.DeveloperLayers);
            });
        CreateButton("DeveloperLayersClear", new Vector2(138f, -228f), new Vector2(264f, 46f),
            "CLEAR VISUALS", 11f, DeveloperSimulationModule.ClearVisuals);
        CreateDynamicText("DeveloperLayersStatus", new Vector2(0f, -278f), new Vector2(530f, 44f), 10f,
            TextAlignmentOptions.Center, DeveloperSimulationModule.GetStatusLine, DashboardTheme.TextDim);
        // The feedback bar is lower here, at -330, because the status line sits at -278.
        CreateFeedbackBar(-330f);
    }

    /// <summary>
    /// Read-only view of the overlay's runtime data. The body, event, details and status texts are
    /// all live method groups on DeveloperSimulationModule.
    /// </summary>
    private static void BuildDeveloperTelemetry()
    {
        CreatePageTitle("Live Telemetry");
        // The LIVE or IDLE badge and its color are fixed when the page is built, while the text
        // panels below update live.
        CreateWorkspaceInfo("DeveloperTelemetryHeader", new Vector2(0f, 216f), new Vector2(548f, 54f),
            "Runtime", "Frame budget, pools and roster as the overlay reads them",
            DeveloperSimulationModule.Active ? "LIVE" : "IDLE",
            DeveloperSimulationModule.Active ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
        CreatePanel("DeveloperTelemetryPanel", new Vector2(0f, 118f), new Vector2(548f, 122f),
            DashboardTheme.Coffee, 0.70f);
        CreateColorRect("DeveloperTelemetryRail", new Vector2(-270f, 118f), new Vector2(4f, 108f),
            DashboardTheme.Orange, 0.94f);
        CreateDynamicText("DeveloperTelemetryBody", new Vector2(8f, 118f), new Vector2(510f, 108f),
            11f, TextAlignmentOptions.Left, DeveloperSimulationModule.GetTelemetryLine, DashboardTheme.TextWhite);
        CreatePanel("DeveloperEventPanel", new Vector2(0f, 8f), new Vector2(548f, 86f),
            DashboardTheme.Coffee, 0.66f);
        CreateDynamicText("DeveloperEventBody", new Vector2(0f, 8f), new Vector2(520f, 72f),
            11f, TextAlignmentOptions.Center, DeveloperSimulationModule.GetLastEventLine, DashboardTheme.TextWhite);
        // Same palette cycling as on the layers page, except that it rebuilds the Telemetry page
        // so the user stays where they clicked.
        CreateButton("DeveloperTelemetryPalette", new Vector2(-138f, -66f), new Vector2(264f, 46f),
            "PALETTE  " + DeveloperSimulationModule.PaletteName, 11f, () =>
            {
                DeveloperSimulationModule.CyclePalette();
                _feedback = "Palette set to " + DeveloperSimulationModule.PaletteName;
                ShowPagePreservingFeedback(PageId.DeveloperTelemetry);
            });
        CreateButton("DeveloperTelemetryLayers", new Vector2(138f, -66f), new Vector2(264f, 46f),
            "VISUALIZATION LAYERS", 11f, () => ShowPage(PageId.DeveloperLayers));
        CreateDynamicText("DeveloperTelemetryDetails", new Vector2(0f, -130f), new Vector2(530f, 56f), 10f,
            TextAlignmentOptions.Center, DeveloperSimulationModule.GetDetailLine, DashboardTheme.TextDim);
        CreateDynamicText("DeveloperTelemetryStatus", new Vector2(0f, -196f), new Vector2(530f, 56f), 10f,
            TextAlignmentOptions.Center, DeveloperSimulationModule.GetStatusLine, DashboardTheme.TextDim);
        CreateFeedbackBar(-260f);
    }

    /// <summary>
    /// Returns false without drawing anything when the catalog does not share the page. It returns
    /// true in every other case, including a failure, because the error page has then been drawn in
    /// its place.
    /// </summary>
    private static bool TryBuildSharedPage(PageId page)
    {
        // Clears the previously rendered screen and its bindings before the shared check, so a
        // non-shared page never keeps the previous shared page's state.
        _renderedSharedScreen = null;
        _sharedBindings.Clear();
        var corePage = ToUiPage(page);
        if (!UiPageCatalog.IsSharedWithBonelabRenderer(corePage))
            return false;

        try
        {
            // A snapshot that reports a LoadError is turned into an exception, so it follows the
            // same logging and error-page path as a failure while composing or rendering.
            var snapshot = BuildUiSnapshot();
            if (!string.IsNullOrEmpty(snapshot.LoadError))
                throw new InvalidOperationException(snapshot.LoadError);

            var screen = UiPageCatalog.Compose(corePage, snapshot);
            CreatePageTitle(screen.Title);
            // Each top-level element is rendered with no parent and a zero offset.
            foreach (var element in screen.Elements)
                RenderSharedElement(element, null, Vector2.zero);
            // Set only after every element has rendered, so a failure partway through leaves
            // _renderedSharedScreen null.
            _renderedSharedScreen = screen;
        }
        catch (Exception ex)
        {
            // Logs the full exception, including its stack trace, together with the page id.
            MelonLogger.Error($"[GalriBexUI] Page {page} failed: {ex}");
            ShowSharedPageError(page);
        }

        return true;
    }

    /// <summary>
    /// Tears down everything under _content and resets the widget bookkeeping. It then draws a
    /// minimal error page with retry and home buttons.
    /// </summary>
    private static void ShowSharedPageError(PageId page)
    {
        _renderedSharedScreen = null;
        _sharedBindings.Clear();
        // Relies on _content being set (it uses the null-forgiving operator). Each child is
        // deactivated before Object.Destroy because Unity defers the destroy until the end of the
        // frame, and deactivating hides any half-built widgets immediately.
        for (int i = _content!.childCount - 1; i >= 0; i--)
        {
            var child = _content.GetChild(i).gameObject;
            child.SetActive(false);
            UnityEngine.Object.Destroy(child);
        }
        // The button, dynamic label, status and feedback references are cleared so none of them
        // keeps pointing at the objects just destroyed.
        _buttons.Clear();
        _dynamicLabels.Clear();
        _statusText = null;
        _feedbackText = null;

        CreatePageTitle("Page unavailable");
        CreateText("PageError", new Vector2(0f, 90f), new Vector2(520f, 90f), 20f,
            TextAlignmentOptions.Center, "Couldn't load this page. Try again.", DashboardTheme.TextWhite);
        // Retry resets _snapshotBuiltAt to -1 and then re-enters through ShowPage with the same
        // PageId, which runs the page build again.
        CreateButton("RetryPage", new Vector2(0f, -10f), new Vector2(420f, 58f), "RETRY",
            18f, () => { _snapshotBuiltAt = -1f; ShowPage(page); });
        CreateButton("ErrorHome", new Vector2(0f, -90f), new Vector2(420f, 58f), "HOME", 18f,
            () => ShowPage(PageId.Home));
    }
}
