/*
 * Injects a dashboard page into the native preferences panel of the pop-up menu and swaps
 * sub-pages inside it. Update drives everything: it updates the workspace, finishes a pending open
 * once the panel is active, then refreshes input, status, overlays and animation. ShowPage sends
 * each page request through UiRouter, hides or destroys the previous page root, and either
 * restores a cached root or builds a new one with its navigation. Built pages are kept in
 * _pageCache by PageId, stamped with version numbers so that stale ones are rebuilt. Each page's
 * event handlers are tracked as a slice of the shared _handlers list, so that tearing a page down
 * removes exactly its own handlers.
 */
using System;
using System.Collections.Generic;
using BoneLib;
using Il2CppInterop.Runtime.Injection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow.SaveData;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using Il2CppInterop.Runtime;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using GalriBex.UI.Core;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Medical;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Each step runs inside UiStepGuard.Run under its own name, in a fixed order: workspace state
    /// first, then the pending open, then input, status and overlays, with transition and motion
    /// last. The open step has its own try/catch, so a failure there clears the pending open state
    /// and restores the panel's default page before it logs the warning.
    /// </summary>
    internal static void Update()
    {
        UiStepGuard.Run("dashboard_workspace", () => UpdateWorkspaceState());

        if (_selecting)
        {
            try
            {
                TrySelectOurPage();
            }
            catch (Exception ex)
            {
                // Clearing _selecting stops later calls from retrying the open; passing null makes
                // RestoreDefaultPage use only the remembered _defaultPagePanel.
                _selecting = false;
                _pendingOpenLanding = null;
                RestoreDefaultPage(null);
                MelonLogger.Warning($"[GalriBexUI] Dashboard open failed: {ex}");
            }
        }

        UiStepGuard.Run("dashboard_input", () => UpdateManualButtonInput());
        UiStepGuard.Run("dashboard_status", () => RefreshStatus());
        UiStepGuard.Run("dashboard_down_timer", () => UpdateDownTimerOverlay());
        UiStepGuard.Run("dashboard_capture", () => UpdateCaptureOverlay());
        UiStepGuard.Run("dashboard_game_over", () => UpdateGameOverOverlay());
        UiStepGuard.Run("dashboard_notice", () => UpdateRuntimeNoticeOverlay());
        UiStepGuard.Run("dashboard_map", () => UpdateMapOverview());
        UiStepGuard.Run("dashboard_transition", () => UpdatePageTransition());
        UiStepGuard.Run("dashboard_motion", () => UpdateDashboardMotion());
    }

    /// <summary>
    /// Polls for the popup's preferences panel to be active in the hierarchy. Before
    /// _selectDeadline an inactive panel just returns, so the next Update tries again. Once the
    /// panel is active, or the deadline has passed, _selecting is cleared, so this path finishes
    /// exactly once per open request: it either selects the dashboard or gives up and drops the
    /// pending landing.
    /// </summary>
    private static void TrySelectOurPage()
    {
        PopUpMenuView menu = GetPopUpMenu();
        PreferencesPanelView panelView = menu ? menu.preferencesPanelView : null;
        bool panelActive = panelView && panelView.gameObject.activeInHierarchy;
        if (!panelActive && GalriBexClock.Now < _selectDeadline)
            return;

        _selecting = false;
        if (!panelActive)
        {
            _pendingOpenLanding = null;
            RestoreDefaultPage(panelView);
            MelonLogger.Warning("[GalriBexUI] Dashboard: native panel never became active");
            return;
        }

        SelectOurPage();
        // The default page is restored right after selecting, so the native panel's defaultPage is
        // overridden only while this open is in progress.
        RestoreDefaultPage(panelView);
    }

    /// <summary>
    /// The panel remembered in _defaultPagePanel is preferred over the argument. A negative
    /// _originalDefaultPage means nothing was saved, and then nothing is written. Both fields are
    /// reset afterwards, so a second call does nothing: a saved value of 2 is written back once,
    /// and then the field becomes -1.
    /// </summary>
    private static void RestoreDefaultPage(PreferencesPanelView panelView)
    {
        PreferencesPanelView target = _defaultPagePanel ? _defaultPagePanel : panelView;
        if (_originalDefaultPage >= 0 && target)
            target.defaultPage = _originalDefaultPage;

        _originalDefaultPage = -1;
        _defaultPagePanel = null;
    }

    private static void SelectOurPage()
    {
        PopUpMenuView menu = GetPopUpMenu();
        PreferencesPanelView panelView = menu ? menu.preferencesPanelView : null;
        if (!panelView)
        {
            MelonLogger.Warning("[GalriBexUI] Dashboard: preferences panel not found");
            return;
        }

        // Injection runs before the pending landing is applied and before the index lookup, so
        // both act on a page object that is already in panel.pages.
        EnsureInjected(panelView);
        ApplyPendingOpenLanding();
        int index = FindOurPageIndex(panelView);
        if (index < 0)
        {
            MelonLogger.Warning("[GalriBexUI] Dashboard: page lost after injection");
            return;
        }

        // The index refers to the extended pages array, where the injected page sits after the
        // native ones.
        panelView.PAGESELECT(index);
        MelonLogger.Msg("[GalriBexUI] GalriBex Hub dashboard opened");
    }

    /// <summary>
    /// Does nothing while _page exists and is still in panel.pages. Otherwise, on the first open or
    /// when the panel's array no longer holds our page, it builds a fresh page. Empty or all-null
    /// page lists throw, and Update's catch turns that into a warning and a default-page restore.
    /// </summary>
    private static void EnsureInjected(PreferencesPanelView panelView)
    {
        if (_page != null && FindOurPageIndex(panelView) >= 0)
            return;

        Il2CppReferenceArray<GameObject> pages = panelView.pages;
        if (pages == null || pages.Length == 0)
            throw new InvalidOperationException("Native panel has no pages to attach to");

        // The first non-null native page serves as the template for the layer, the parent and the
        // rect layout.
        GameObject template = null;
        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i] != null)
            {
                template = pages[i];
                break;
            }
        }

        if (template == null)
            throw new InvalidOperationException("Native panel pages are all null");

        BuildPage(panelView, template);

        // The Il2Cpp array cannot grow in place, so the pages are copied into an array one slot
        // longer with ours last. With 4 native pages the new array has length 5, and our page is
        // at index 4.
        Il2CppReferenceArray<GameObject> extended = new Il2CppReferenceArray<GameObject>(pages.Length + 1);
        for (int i = 0; i < pages.Length; i++)
            extended[i] = pages[i];
        extended[pages.Length] = _page;
        panelView.pages = extended;
        MelonLogger.Msg("[GalriBexUI] Dashboard page injected into the native menu panel");
    }

    /// <summary>
    /// Compares references in panel.pages. Returns -1 when no page has been built, when pages is
    /// null, or when our page is not in the array.
    /// </summary>
    private static int FindOurPageIndex(PreferencesPanelView panelView)
    {
        Il2CppReferenceArray<GameObject> pages = panelView.pages;
        if (_page == null || pages == null)
            return -1;

        for (int i = 0; i < pages.Length; i++)
        {
            if (pages[i] == _page)
                return i;
        }

        return -1;
    }

    /// <summary>
    /// Resets all page state before building. The cache keys are copied into a list first because
    /// InvalidateCachedPage removes entries from _pageCache while the loop runs.
    /// </summary>
    private static void BuildPage(PreferencesPanelView panelView, GameObject template)
    {
        // Roots built under an earlier page are dropped, so no cached page outlives its host.
        foreach (PageId cachedPage in new List<PageId>(_pageCache.Keys))
            InvalidateCachedPage(cachedPage);
        // A live uncached root is destroyed with its handlers. Then _handlers is emptied entirely,
        // because none of the old page's buttons survive this rebuild.
        if (_activePageRoot != null)
            DestroyActivePage(_currentPage);
        _activePageRoot = null;
        _handlers.Clear();
        _page = new GameObject("GalriBexHubPage");
        _page.layer = template.layer;
        // Parenting to the template's parent makes the new page a sibling of the native pages, in
        // the same container.
        _page.transform.SetParent(template.transform.parent, false);
        RectTransform pageRect = _page.AddComponent<RectTransform>();
        RectTransform templateRect = template.GetComponent<RectTransform>();
        if (templateRect != null)
        {
            pageRect.anchorMin = templateRect.anchorMin;
            pageRect.anchorMax = templateRect.anchorMax;
            pageRect.pivot = templateRect.pivot;
            pageRect.sizeDelta = templateRect.sizeDelta;
            pageRect.anchoredPosition3D = templateRect.anchoredPosition3D;
            pageRect.localRotation = templateRect.localRotation;
            pageRect.localScale = templateRect.localScale;
            // The UI scale fits the design size into the template rect with a 5% margin. For
            // example, with a 1000×600 rect and a 1000×500 design size the ratios are 1.0 and 1.2,
            // the minimum is 1.0, and _scale becomes 0.95. A rect of 10 units or less in either
            // direction keeps the previous _scale.
            float width = Mathf.Abs(templateRect.rect.width);
            float height = Mathf.Abs(templateRect.rect.height);
            if (width > 10f && height > 10f)
                _scale = Mathf.Min(width / DesignWidth, height / DesignHeight) * 0.95f;
        }
        else
        {
            // With no RectTransform on the template, the page simply stretches over its parent.
            pageRect.anchorMin = Vector2.zero;
            pageRect.anchorMax = Vector2.one;
            pageRect.offsetMin = Vector2.zero;
            pageRect.offsetMax = Vector2.zero;
        }

        // Borrows the font of the first TMP_Text under the panel, inactive children included, so
        // the dashboard text matches the native menu. The theme font is the fallback.
        TMP_Text nativeText = panelView.GetComponentInChildren<TMP_Text>(true);
        _font = nativeText != null && nativeText.font != null ? nativeText.font : DashboardTheme.GetFont();

        GameObject backdrop = new GameObject("Backdrop") { layer = _page.layer };
        backdrop.transform.SetParent(_page.transform, false);
        RawImage backdropImage = backdrop.AddComponent<RawImage>();
        backdropImage.texture = DashboardTheme.GetFillTexture(Mathf.RoundToInt(DesignWidth), Mathf.RoundToInt(DesignHeight));
        backdropImage.color = new Color(DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b, 0.985f);
        // The full-page backdrop is a raycast target, so pointer hits on empty areas of the page
        // land on it.
        backdropImage.raycastTarget = true;
        RectTransform backdropRect = backdropImage.rectTransform;
        backdropRect.anchorMin = Vector2.zero;
        backdropRect.anchorMax = Vector2.one;
        backdropRect.offsetMin = Vector2.zero;
        backdropRect.offsetMax = Vector2.zero;

        GameObject contentHost = new GameObject("Content") { layer = _page.layer };
        contentHost.transform.SetParent(_page.transform, false);
        RectTransform contentHostRect = contentHost.AddComponent<RectTransform>();
        contentHostRect.anchorMin = Vector2.zero;
        contentHostRect.anchorMax = Vector2.one;
        contentHostRect.offsetMin = Vector2.zero;
        contentHostRect.offsetMax = Vector2.zero;
        // _contentHost holds the per-page roots. _content stays null until ShowPage creates or
        // restores one.
        _contentHost = contentHost.transform;
        _content = null;

        // A pending landing page takes precedence. Otherwise the dashboard reopens on the last
        // page after its first open, and on Home before that.
        if (_pendingOpenLanding.HasValue)
            ApplyPendingOpenLanding();
        else
            ShowPage(_hasOpenedDashboard ? _currentPage : PageId.Home);

        // The page is built inactive. SelectOurPage then asks the native panel to select it by its
        // index.
        _page.SetActive(false);
    }

    /// <summary>
    /// Prefers the UIRig's popUpMenu and falls back to the static PopUpMenuView.instance, which
    /// callers still test with Unity's bool conversion.
    /// </summary>
    private static PopUpMenuView GetPopUpMenu()
    {
        UIRig rig = UIRig.Instance;
        if (rig && rig.popUpMenu)
            return rig.popUpMenu;

        return PopUpMenuView.instance;
    }

    private static void ClearContent()
    {
        // A cacheable page is captured and hidden with its handlers left in place, as the note
        // below explains. Any other page is destroyed together with its handlers.
        if (_activePageRoot != null)
        {
            if (CanCachePage(_currentPage))
            {
                CaptureActivePage(_currentPage);
                _activePageRoot.SetActive(false);
                PerformanceDiagnostics.Increment("ui.page_cache_stores", 1L);
                // Do not detach handlers here. Once this page is reactivated
                // its buttons still point at the handlers created when the
                // cached page was first built. Removing them makes the next
                // visit render a perfectly clickable-looking but silent UI.
            }
            else
                DestroyActivePage(_currentPage);
        }

        // Every per-page reference is reset here. The cache received its own copies of the lists
        // through AddRange, so clearing _buttons and _dynamicLabels does not empty a cached entry.
        _activePageRoot = null;
        _content = null;
        _contentRect = null;
        _contentCanvasGroup = null;
        _statusText = null;
        _feedbackText = null;
        _statusProvider = null;
        _feedback = "";
        _buttons.Clear();
        _dynamicLabels.Clear();
        _cursorReticle = null;
        _cursorReticleRect = null;
        _cursorReticleRing = null;
        // A fresh list is assigned rather than clearing the old one, so a list handed out earlier
        // keeps its items.
        _activePageHandlers = new List<object>();
    }

    private static void ShowPage(PageId page)
    {
        // The router can redirect the request to another page and attach feedback text. From here
        // on, page means the routed page, not the one requested.
        UiRouter.RouteDecision route = UiRouter.Resolve(BuildUiSnapshot(), ToUiPage(page));
        string stateFeedback = route.Feedback;
        page = FromUiPage(route.Page);
        if (page != _currentPage)
            ClearConfirm();

        // Showing the page that is already live forces a rebuild. ClearContent first caches the
        // live root, then InvalidateCachedPage destroys that cached copy. Reversing the order
        // would leave the old root cached.
        bool refreshCurrentPage = _activePageRoot != null && page == _currentPage;
        ClearContent();
        if (refreshCurrentPage)
            InvalidateCachedPage(page);

        // History records the move from the old page to the new one, so it must run before
        // _currentPage is overwritten.
        _navigationHistory.Visit(ToUiPage(_currentPage), ToUiPage(page));
        _currentPage = page;
        UpdateActiveWorkspaceForPage(page);
        // The version stamps are taken now so that a later CaptureActivePage stores the versions
        // this build was made against.
        _builtMilsimVersion = GetMilsimUiVersion();
        _builtCloudUiVersion = GetCloudUiVersion();

        // A cache hit returns early; TryRestoreCachedPage starts the transition itself.
        if (!refreshCurrentPage && TryRestoreCachedPage(page))
        {
            if (!string.IsNullOrWhiteSpace(stateFeedback))
            {
                _feedback = stateFeedback;
                UpdateFeedbackText();
            }
            return;
        }

        CreateActivePageRoot(page);

        // Marks where this page's handlers begin in _handlers. Everything added after this point,
        // navigation included, becomes _activePageHandlers: with 12 handlers before and 20 after,
        // GetRange(12, 8).
        _pageHandlerStart = _handlers.Count;
        // The shared builder gets the first chance. The switch runs only when it declines, and a
        // page matched by neither still gets the navigation chrome below.
        if (!TryBuildSharedPage(page))
            switch (page)
            {
                case PageId.Medical:
                    BuildMedical();
                    break;
                case PageId.Misc:
                    BuildMisc();
                    break;
                case PageId.Notifications:
                    BuildPersonalInbox();
                    break;
                case PageId.AccountPairing:
                    BuildAccountPairing();
                    break;
                case PageId.AboutUpdates:
                    BuildAboutUpdates();
                    break;
                case PageId.Credits:
                    BuildCredits();
                    break;
                case PageId.Language:
                    BuildLanguage();
                    break;
                case PageId.Game:
                    BuildGame();
                    break;
                case PageId.Settings:
                    BuildPersonalSettings();
                    break;
                case PageId.SettingsCategory:
                    BuildSettingsCategory();
                    break;
                case PageId.DeveloperBoard:
                    BuildDeveloperBoard();
                    break;
                case PageId.DeveloperPlatforms:
                    BuildDeveloperPlatforms();
                    break;
                case PageId.DeveloperLayers:
                    BuildDeveloperLayers();
                    break;
                case PageId.DeveloperTelemetry:
                    BuildDeveloperTelemetry();
                    break;
                case PageId.Fusion:
                    BuildFusion();
                    break;
                case PageId.ServerBrowser:
                    BuildServerBrowser();
                    break;
                case PageId.SetupTemplates:
                    BuildSetupTemplates();
                    break;
                case PageId.SetupContent:
                    BuildTeamsLoadoutHostBoardRefined();
                    break;
                case PageId.SetupWorld:
                    BuildSetupWorld();
                    break;
                case PageId.HostOptions:
                    BuildHostOptions();
                    break;
                case PageId.HostSetup:
                    BuildHostSetupBoard();
                    break;
                case PageId.HostSettings:
                    BuildHostRulesBoard();
                    break;
                case PageId.PlayerTeamsLoadout:
                    BuildPlayerTeamsLoadoutRefined();
                    break;
                case PageId.MilsimLateJoin:
                    BuildMilsimLateJoin();
                    break;
                case PageId.MilsimOverview:
                    BuildGameOverviewBoard();
                    break;
                case PageId.MilsimSlOptions:
                    BuildMilsimSlOptions();
                    break;
                case PageId.MilsimTeams:
                    BuildTeamBrowserBoard();
                    break;
                case PageId.MilsimPlayerEdit:
                    BuildMilsimPlayerEdit();
                    break;
                case PageId.MilsimSquad:
                    BuildMilsimSquad();
                    break;
                case PageId.MilsimPoints:
                    BuildMilsimPoints();
                    break;
                case PageId.MilsimPointEdit:
                    BuildMilsimPointEdit();
                    break;
                case PageId.MilsimRespawns:
                    BuildMilsimRespawns();
                    break;
                case PageId.MilsimRespawnEdit:
                    BuildMilsimRespawnEdit();
                    break;
                case PageId.MilsimSpawnRules:
                    BuildMilsimSpawnRules();
                    break;
                case PageId.MilsimSpawnProtection:
                    BuildMilsimSpawnProtection();
                    break;
                case PageId.MilsimKeyboard:
                    BuildMilsimKeyboard();
                    break;
                case PageId.MilsimLoadout:
                    BuildLoadoutEditorBoard();
                    break;
                case PageId.MilsimLoadoutSelect:
                    BuildMilsimLoadoutSelector();
                    break;
                case PageId.MilsimLoadoutAmmo:
                    BuildMilsimLoadoutAmmo();
                    break;
                case PageId.MilsimLoadoutAvatar:
                    BuildMilsimLoadoutAvatar();
                    break;
                case PageId.MilsimTeamAvatars:
                    BuildMilsimTeamAvatars();
                    break;
                case PageId.MilsimFactionVehicles:
                    BuildMilsimFactionVehicles();
                    break;
                case PageId.MilsimFactionsPage:
                    BuildMilsimFactionsPage();
                    break;
                case PageId.MilsimFlagPicker:
                    BuildMilsimFlagPicker();
                    break;
                case PageId.MilsimPacks:
                    BuildPackBrowserBoard();
                    break;
                case PageId.MilsimBoneMenuWhitelist:
                    BuildMilsimBoneMenuWhitelist();
                    break;
                case PageId.MilsimMap:
                    BuildMapOverview();
                    break;
            }

        // The navigation chrome and the reticle are rebuilt on every fresh build, after the body,
        // in this order.
        FitLegacyBodyAboveFooter(page);
        CreateTopNavigation(page);
        CreateWorkspaceNavigation(page);
        CreateSectionNavigation(page);
        CreateUtilityNavigation(page);
        CreateLanguageButton(page);
        CreateFooterNavigation(page);
        CreateCursorReticle();
        _activePageHandlers = _handlers.Count > _pageHandlerStart
            ? _handlers.GetRange(_pageHandlerStart, _handlers.Count - _pageHandlerStart)
            : new List<object>();
        PerformanceDiagnostics.Increment("ui.page_cache_misses", 1L);
        PerformanceDiagnostics.Gauge("ui.cached_pages", _pageCache.Count);
        // The transition uses the direction that was set, and then the direction is reset to
        // forward, so a -1 from StepBackInHistory affects only one transition.
        BeginPageTransition(_nextTransitionDirection);
        _nextTransitionDirection = 1;

        // The route feedback is applied after the build because ClearContent blanked _feedback.
        if (!string.IsNullOrWhiteSpace(stateFeedback))
        {
            _feedback = stateFeedback;
            UpdateFeedbackText();
        }
    }

    /// <summary>
    /// The root stretches over _contentHost, and its CanvasGroup is kept in _contentCanvasGroup
    /// next to the other per-page references.
    /// </summary>
    private static void CreateActivePageRoot(PageId page)
    {
        GameObject root = new GameObject("Page_" + page) { layer = _page.layer };
        root.transform.SetParent(_contentHost, false);
        RectTransform rect = root.AddComponent<RectTransform>();
        rect.anchorMin = Vector2.zero;
        rect.anchorMax = Vector2.one;
        rect.offsetMin = Vector2.zero;
        rect.offsetMax = Vector2.zero;
        _activePageRoot = root;
        _content = root.transform;
        _contentRect = rect;
        _contentCanvasGroup = root.AddComponent<CanvasGroup>();
    }

    /// <summary>
    /// Pages shared with the Bonelab renderer are never cached. Apart from those, only the listed
    /// pages are cached, so pages such as Language, AccountPairing or MilsimKeyboard are rebuilt on
    /// every visit.
    /// </summary>
    private static bool CanCachePage(PageId page)
    {
        if (UiPageCatalog.IsSharedWithBonelabRenderer(ToUiPage(page)))
            return false;

        return page == PageId.Home ||
               page == PageId.Medical ||
               page == PageId.Misc ||
               page == PageId.Notifications ||
               page == PageId.Credits ||
               page == PageId.Game ||
               page == PageId.Settings ||
               page == PageId.SettingsCategory ||
               page == PageId.DeveloperBoard ||
               page == PageId.DeveloperPlatforms ||
               page == PageId.DeveloperLayers ||
               page == PageId.DeveloperTelemetry ||
               page == PageId.Fusion ||
               page == PageId.ServerBrowser ||
               page == PageId.SetupTemplates ||
               page == PageId.SetupContent ||
               page == PageId.SetupWorld ||
               page == PageId.PlayerTeamsLoadout ||
               page == PageId.MilsimPacks ||
               page == PageId.MilsimBoneMenuWhitelist ||
               page == PageId.MilsimMap;
    }

    /// <summary>
    /// Reuses the existing entry or creates one, overwrites every field from the live page state,
    /// and stamps the current runtime state version.
    /// </summary>
    private static void CaptureActivePage(PageId page)
    {
        CachedPage cache;
        if (!_pageCache.TryGetValue(page, out cache))
        {
            cache = new CachedPage();
            _pageCache[page] = cache;
        }

        cache.Root = _activePageRoot;
        cache.StatusText = _statusText;
        cache.FeedbackText = _feedbackText;
        cache.StatusProvider = _statusProvider;
        cache.CursorReticle = _cursorReticle;
        cache.CursorReticleRect = _cursorReticleRect;
        cache.CursorReticleRing = _cursorReticleRing;
        cache.MilsimVersion = _builtMilsimVersion;
        cache.CloudVersion = _builtCloudUiVersion;
        cache.RuntimeVersion = GalriBexRuntime.StateVersion;
        cache.Buttons.Clear();
        cache.Buttons.AddRange(_buttons);
        cache.DynamicLabels.Clear();
        cache.DynamicLabels.AddRange(_dynamicLabels);
        cache.Handlers.Clear();
        cache.Handlers.AddRange(_activePageHandlers);
    }

    private static bool TryRestoreCachedPage(PageId page)
    {
        CachedPage cache;
        if (!_pageCache.TryGetValue(page, out cache) || cache.Root == null)
            return false;

        // A cached page is stale when the runtime version changed. Milsim pages and Home also go
        // stale when the milsim version changed, and Notifications when the cloud version changed.
        // A stale entry is destroyed, and false makes ShowPage build the page afresh.
        bool stale =
            cache.RuntimeVersion != GalriBexRuntime.StateVersion ||
            ((IsMilsimPage(page) || page == PageId.Home) && cache.MilsimVersion != GetMilsimUiVersion()) ||
            (page == PageId.Notifications && cache.CloudVersion != GetCloudUiVersion());
        if (stale)
        {
            InvalidateCachedPage(page);
            return false;
        }

        _activePageRoot = cache.Root;
        _content = cache.Root.transform;
        _contentRect = cache.Root.GetComponent<RectTransform>();
        _contentCanvasGroup = cache.Root.GetComponent<CanvasGroup>();
        // A missing CanvasGroup is added back, so the transition code always has one to work with.
        if (_contentCanvasGroup == null)
            _contentCanvasGroup = cache.Root.AddComponent<CanvasGroup>();
        _activePageRoot.SetActive(true);

        _statusText = cache.StatusText;
        _feedbackText = cache.FeedbackText;
        _statusProvider = cache.StatusProvider;
        _cursorReticle = cache.CursorReticle;
        _cursorReticleRect = cache.CursorReticleRect;
        _cursorReticleRing = cache.CursorReticleRing;
        _builtMilsimVersion = cache.MilsimVersion;
        _builtCloudUiVersion = cache.CloudVersion;
        // The lists are appended to, which relies on ClearContent having emptied them just before.
        _buttons.AddRange(cache.Buttons);
        _dynamicLabels.AddRange(cache.DynamicLabels);
        // A copy is taken, so later changes to the active list leave the cached entry as it was.
        _activePageHandlers = new List<object>(cache.Handlers);
        _feedback = "";
        UpdateFeedbackText();
        _nextStatusRefresh = 0f;
        PerformanceDiagnostics.Increment("ui.page_cache_hits", 1L);
        PerformanceDiagnostics.Gauge("ui.cached_pages", _pageCache.Count);
        BeginPageTransition(_nextTransitionDirection);
        _nextTransitionDirection = 1;
        return true;
    }

    /// <summary>
    /// Removes the page's handlers from the shared list, releases its special references and
    /// destroys the root. It does not null _activePageRoot; its callers do that.
    /// </summary>
    private static void DestroyActivePage(PageId page)
    {
        GameObject root = _activePageRoot;
        RemoveHandlers(_activePageHandlers);
        ReleaseSpecialPageReferences(page);
        if (root != null)
            UnityEngine.Object.Destroy(root);
        PerformanceDiagnostics.Increment("ui.page_destroys", 1L);
    }

    /// <summary>
    /// Does nothing for a page that is not cached. Otherwise it tears down the cached root the same
    /// way DestroyActivePage does and removes the entry.
    /// </summary>
    private static void InvalidateCachedPage(PageId page)
    {
        CachedPage cache;
        if (!_pageCache.TryGetValue(page, out cache))
            return;

        RemoveHandlers(cache.Handlers);
        ReleaseSpecialPageReferences(page);
        if (cache.Root != null)
            UnityEngine.Object.Destroy(cache.Root);
        _pageCache.Remove(page);
        PerformanceDiagnostics.Increment("ui.page_cache_invalidations", 1L);
    }

    /// <summary>
    /// Removes each handler from the shared _handlers list by equality; a null list is ignored.
    /// </summary>
    private static void RemoveHandlers(IReadOnlyList<object> handlers)
    {
        if (handlers == null)
            return;

        foreach (object handler in handlers)
            _handlers.Remove(handler);
    }

    /// <summary>
    /// The map and medical pages keep references outside their roots. Clearing them, and the
    /// _bodyDiagramBuilt flag, makes the next build of those pages start over instead of reusing
    /// destroyed objects.
    /// </summary>
    private static void ReleaseSpecialPageReferences(PageId page)
    {
        if (page == PageId.MilsimMap)
            ClearMapUiRefs();
        if (page == PageId.Medical)
        {
            _bodyDiagramBuilt = false;
            _regionWidgets.Clear();
            _patientCycleLabel = null;
            _regionCycleLabel = null;
        }
    }

    /// <summary>
    /// ShowPage blanks or replaces _feedback, so the previous text is put back afterwards. Any
    /// feedback text from the router is overwritten as well.
    /// </summary>
    private static void ShowPagePreservingFeedback(PageId page)
    {
        string keep = _feedback;
        ShowPage(page);
        _feedback = keep;
        UpdateFeedbackText();
    }

    /// <summary>
    /// The Back step: the backward direction is set before the page changes, and the history is
    /// given a fresh snapshot to choose the page it returns to. A page opened on top of another
    /// (the keyboard, the flag picker) takes it too when it closes, so the history does not record
    /// it as a step; its caller then shows the page it returns to.
    /// </summary>
    private static UiPageId StepBackInHistory()
    {
        _nextTransitionDirection = -1;
        return _navigationHistory.Back(BuildUiSnapshot());
    }

    private static PageId GetParentPage(PageId page)
    {
        // The parent is decided by the router against a fresh snapshot, so it can depend on the
        // current state.
        return FromUiPage(UiRouter.ParentPage(BuildUiSnapshot(), ToUiPage(page)));
    }

    private static bool IsMilsimPage(PageId page)
    {
        return UiPageIds.IsMilsimPage(ToUiPage(page));
    }

    private static bool IsSettingsPage(PageId page)
    {
        // The settings group includes Language and DeveloperPlatforms as well as the Settings
        // pages themselves.
        return page == PageId.Settings ||
               page == PageId.SettingsAccessibility ||
               page == PageId.SettingsTelemetry ||
               page == PageId.SettingsIdentity ||
               page == PageId.Language ||
               page == PageId.DeveloperPlatforms;
    }

    private static int GetMilsimUiVersion()
    {
        // A weighted sum of the inputs, so a change in any one of them usually changes the result.
        // For example, a StateVersion of 2 with 3 peers and all other inputs at zero gives 62 + 3
        // = 65. Different combinations of inputs can still sum to the same value.
        return MilsimModule.StateVersion * 31 +
               FusionSyncModule.Peers.Count +
               MilsimFlags.LoadedVersion * 7 +
               PlayerFlags.Revision * 17 +
               GalriBexCloudSyncModule.PackListing.Count * 131 +
               MilsimLoadouts.LibraryRevision * 173 +
               GetWorkspaceAccessVersion() * 1000003;
    }

    private static int GetCloudUiVersion()
    {
        // The low four bits hold flags. Counts and revisions are then added with weights, and the
        // top bits mark busy states through OR. For example, enabled and paired with no code and
        // no pending join gives 3; adding 2 packs makes it 3 + 32 = 35.
        int version = GalriBexCloudSyncModule.Enabled ? 1 : 0;
        if (GalriBexCloudSyncModule.IsPaired) version |= 2;
        if (!string.IsNullOrWhiteSpace(GalriBexCloudSyncModule.PairingCode)) version |= 4;
        if (GalriBexCloudSyncModule.HasPendingJoin) version |= 8;
        version += GalriBexCloudSyncModule.PackListing.Count * 16;
        version += MilsimLoadouts.LibraryRevision * 173;
        version += GalriBexCloudSyncModule.ServerListing.Count * 4096;
        version += DalvoRo.Modules.Admin.AccessControlModule.Version * 8192;
        if (GalriBexCloudSyncModule.IsPackBusy) version |= 1 << 30;
        if (GalriBexCloudSyncModule.IsServerListBusy) version |= 1 << 29;
        if (GalriBexCloudSyncModule.AccessReleaseBusy) version |= 1 << 28;
        return version;
    }

}
