/*
 * Builds and drives two dashboard pages: a language picker and a tactical map. On the map, a press
 * is routed by how far it travels and whether a marker kind is armed. A press that moves past a
 * threshold becomes a grab-pan. One that is released in place either places the armed marker or
 * picks the nearest visible respawn. Every build or reset call rewrites the shared static map
 * state, such as zoom, pan flags, refresh timers and marker pools. Language changes go through the
 * LocalizationModule.LanguageChanged event, which drops every cached page and re-prepares fonts.
 */
using System.Collections.Generic;
using System.Linq;
using CollectionsGeneric = System.Collections.Generic;
using BoneLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Draws one language option as a 520x60 button with a coloured rail, a code badge, native and
    /// English names, and a SELECTED tag on the active one. Child positions are offsets within the
    /// button's transform.
    /// </summary>
    private static void CreateLanguageRow(Vector2 pos, GalriBexLanguage language)
    {
        // Compared once at build time. The row only reflects a new choice when the page is
        // rebuilt, which SelectLanguage does through ShowPage.
        bool selected = language == LocalizationModule.Language;
        // The upper-cased code goes into every child object name, so each language row gets
        // distinct object names.
        string code = GalriBexLanguages.Code(language).ToUpperInvariant();

        GameObject button = CreateButton(
            $"Language_{code}",
            pos,
            new Vector2(520f, 60f),
            "",
            10f,
            () => SelectLanguage(language));

        // The outline child is optional. When CreateButton produces none, only the outline tint is
        // skipped and the rest of the row still builds.
        RawImage outline = button.transform.Find("Outline")?.GetComponent<RawImage>();
        if (outline != null)
            outline.color = selected
                ? DashboardTheme.Orange
                : new Color(
                    DashboardTheme.OutlineGray.r,
                    DashboardTheme.OutlineGray.g,
                    DashboardTheme.OutlineGray.b,
                    0.38f);

        CreateColorRect(
            $"LanguageRail_{code}",
            new Vector2(-252f, 0f),
            new Vector2(5f, 44f),
            selected ? DashboardTheme.Orange : DashboardTheme.OutlineGray,
            selected ? 0.95f : 0.35f,
            0f,
            button.transform);

        CreateText(
            $"LanguageCode_{code}",
            new Vector2(-214f, 0f),
            new Vector2(56f, 26f),
            15f,
            TextAlignmentOptions.Center,
            $"<b>{code}</b>",
            selected ? DashboardTheme.Orange : DashboardTheme.TextDim,
            button.transform);

        // The native name is assigned after creation rather than passed in, matching how the
        // English line below is set.
        TextMeshProUGUI native = CreateText(
            $"LanguageNative_{code}",
            new Vector2(-40f, 9f),
            new Vector2(276f, 28f),
            20f,
            TextAlignmentOptions.Left,
            "",
            DashboardTheme.TextWhite,
            button.transform);
        native.text = $"<b>{GalriBexLanguages.NativeName(language)}</b>";

        TextMeshProUGUI english = CreateText(
            $"LanguageEnglish_{code}",
            new Vector2(-40f, -13f),
            new Vector2(276f, 20f),
            11f,
            TextAlignmentOptions.Left,
            "",
            DashboardTheme.TextDim,
            button.transform);
        english.text = GalriBexLanguages.EnglishName(language);

        if (selected)
        {
            CreateText(
                $"LanguageActive_{code}",
                new Vector2(196f, 0f),
                new Vector2(120f, 24f),
                11f,
                TextAlignmentOptions.Right,
                "SELECTED",
                DashboardTheme.Orange,
                button.transform);
        }
    }

    /// <summary>
    /// Choosing the language that is already active just leaves the picker for the page it was
    /// opened from, without touching localization or feedback.
    /// </summary>
    private static void SelectLanguage(GalriBexLanguage language)
    {
        if (language == LocalizationModule.Language)
        {
            ShowPage(_languageReturnPage);
            return;
        }

        // SetLanguage comes first so the selector rebuilt next already sees the new language and
        // highlights it.
        LocalizationModule.SetLanguage(language);
        // Refresh the visible selector immediately; every other cached
        // dashboard page is invalidated by the LanguageChanged hook.
        ShowPage(PageId.Language);
        _feedback = "Language: " + GalriBexLanguages.NativeName(language);
        UpdateFeedbackText();
    }

    /// <summary>
    /// Subscribes at most once. Without the flag, repeated installs would add OnLanguageChanged
    /// again and run the cache drop several times per change.
    /// </summary>
    internal static void InstallLanguageHook()
    {
        if (_languageHookInstalled)
            return;

        LocalizationModule.LanguageChanged += OnLanguageChanged;
        _languageHookInstalled = true;
    }

    /// <summary>
    /// Runs on every language change. It invalidates all cached pages, then makes sure the fallback
    /// font exists and prepares both the dashboard's own font and the theme font before refreshing
    /// all registered localized texts.
    /// </summary>
    private static void OnLanguageChanged()
    {
        try
        {
            // The keys are copied into a list first, so the loop never enumerates the dictionary
            // while entries are being invalidated.
            CollectionsGeneric.List<PageId> pageIds = new(_pageCache.Keys);
            for (int index = 0; index < pageIds.Count; index++)
                InvalidateCachedPage(pageIds[index]);
        }
        catch (System.Exception exception)
        {
            // A failed cache drop is only logged, so the font preparation and text refresh below
            // still run.
            MelonLoader.MelonLogger.Warning(
                $"[GalriBexUI] Language cache drop failed: {exception.Message}");
        }

        LocalizationFont.EnsureFallback();
        // _font may not exist yet if no page has been built, so only a non-null one is prepared.
        if (_font != null)
            LocalizationFont.Prepare(_font);

        LocalizationFont.Prepare(DashboardTheme.GetFont());
        LocalizationText.RefreshAll();
    }

    /// <summary>
    /// Returns the current scene name, or an empty string when it is null. It is used as the key
    /// into MapZoomByLevel, so zoom is remembered per scene.
    /// </summary>
    private static string MapZoomLevel
    {
        get
        {
            return MilsimModule.CurrentSceneName ?? "";
        }
    }

    /// <summary>
    /// Colours for the marker buttons. Every kind not listed, including Caution (the PAN button),
    /// falls back to the dim text colour.
    /// </summary>
    private static Color MapOrderColour(MilsimMarkerKind kind)
    {
        switch (kind)
        {
            case MilsimMarkerKind.Enemy: return new Color(0.843f, 0.396f, 0.396f);
            case MilsimMarkerKind.Attack: return new Color(0.914f, 0.635f, 0.231f);
            case MilsimMarkerKind.Defend: return new Color(0.376f, 0.635f, 0.882f);
            case MilsimMarkerKind.Rally: return new Color(0.333f, 0.745f, 0.541f);
            default: return DashboardTheme.TextDim;
        }
    }

    /// <summary>
    /// Builds the map page from bottom to top in creation order: a background bed, the snapshot
    /// image, a dark wash and the frame. It then resets all interaction state, creates an empty
    /// marker layer and the controls, and performs one forced refresh while following the player.
    /// </summary>
    private static void BuildMapOverview()
    {
        CreatePageTitle("Map");
        EnsureMapCamera();
        Vector2 mapCentre = new Vector2(0f, MapSurfaceY);
        CreatePanel("MapBed", mapCentre, new Vector2(MapPanelSize, MapPanelSize), DashboardTheme.PanelDark, 0.96f);
        // The snapshot image takes the page's layer, so it renders with the rest of the dashboard.
        GameObject snapshotObject = new GameObject("MapSnapshot") { layer = _page.layer };
        snapshotObject.transform.SetParent(_content, false);
        _mapImage = snapshotObject.AddComponent<RawImage>();
        _mapImage.texture = _mapTexture;
        _mapImage.color = Color.white;
        // Do not let Unity raycast against the live map snapshot. Marker
        // placement must use the same native cursor rails as every other
        // dashboard picker.
        _mapImage.raycastTarget = false;
        // Layout constants are in unscaled authoring units and multiplied by _scale. This is why
        // tap positions are later divided by _scale again.
        _mapImage.rectTransform.sizeDelta = new Vector2(MapPanelSize, MapPanelSize) * _scale;
        _mapImage.rectTransform.anchoredPosition = mapCentre * _scale;
        // A thin dark wash keeps the white map readable while preserving
        // grayscale depth.
        CreatePanel("MapTerrainWash", mapCentre, new Vector2(MapPanelSize, MapPanelSize), new Color(0.025f, 0.035f, 0.04f), 0.20f);
        CreateMapFrame(mapCentre, MapPanelSize);
        _mapGrabbing = false;
        _mapPressing = false;
        _mapMarkerPlacementArmed = false;
        MapMarkerButtons.Clear();
        // The previous-held flags start at the current button state. A trigger already held when
        // the page opens is therefore not seen as a fresh press.
        _mapPrevHeldRight = IsInteractHeld(true);
        _mapPrevHeldLeft = IsInteractHeld(false);
        // Markers live under lightweight RawImage/TMP transforms. No game
        // rigidbodies, triggers, or Behaviours are attached.
        GameObject markerObject = new GameObject("MapMarkers") { layer = _page.layer };
        markerObject.transform.SetParent(_content, false);
        _mapMarkerRoot = markerObject.AddComponent<RectTransform>();
        _mapMarkerRoot.sizeDelta = new Vector2(MapPanelSize, MapPanelSize) * _scale;
        _mapMarkerRoot.anchoredPosition = mapCentre * _scale;
        _nextMapRefreshAt = 0f;
        _nextMapMarkerRefreshAt = 0f;
        _mapSnapshotCaptured = false;
        _mapPanDirty = false;
        _mapManualPan = false;
        // Restores the zoom saved for this scene, defaulting to 0.4. That default shows as 250% in
        // the zoom readout.
        _mapZoom = MapZoomByLevel.TryGetValue(MapZoomLevel, out float savedZoom) ? savedZoom : 0.4f;
        _mapFollowPlayer = true;
        _mapFrameValid = false;

        BuildMapUtilityRow();
        BuildMapMarkerControls();
        CreateButton(
            "RefreshWebsiteMap",
            new Vector2(0f, 288f),
            new Vector2(100f, 28f),
            "Refresh Website Map",
            8.5f,
            () =>
            {
                // On a successful cloud refresh, the frame, the playable-area answer and the
                // snapshot are all invalidated, so the forced refresh recomputes them from the new
                // map.
                _mapRefreshFeedback = GalriBexCloudSyncModule.RefreshCurrentMap(out _feedback);
                if (_mapRefreshFeedback)
                {
                    _mapFrameValid = false;
                    _playableFrameValid = _playableFrameResolved = false;
                    _mapSnapshotCaptured = false;
                    RefreshMapOverview(true);
                }
                SetMapActionMessage(_feedback);
            });
        CreateMapLegend();

        // This refresh is the only one that runs with follow enabled. The flags flipped right
        // after it make later refreshes keep the current view.
        RefreshMapOverview(true);
        // First entry follows the warrior. Once they grab-pan, zoom, or
        // recentre, keep that deliberate tactical view instead of snapping.
        _mapFollowPlayer = false;
        _mapManualPan = true;
    }

    /// <summary>
    /// Draws a square outline from four 1.6-unit bars centred on each edge. The horizontal bars are
    /// 1.6 longer than the side so the corners close.
    /// </summary>
    private static void CreateMapFrame(Vector2 centre, float size)
    {
        float half = size * 0.5f;
        Color frame = DashboardTheme.OutlineGray;

        // These are lightweight UI bars rather than line segments.
        CreateColorRect("MapFrameTop", centre + new Vector2(0f, half), new Vector2(size + 1.6f, 1.6f), frame, 0.55f);
        CreateColorRect("MapFrameBottom", centre + new Vector2(0f, -half), new Vector2(size + 1.6f, 1.6f), frame, 0.55f);
        CreateColorRect("MapFrameLeft", centre + new Vector2(-half, 0f), new Vector2(1.6f, size), frame, 0.55f);
        CreateColorRect("MapFrameRight", centre + new Vector2(half, 0f), new Vector2(1.6f, size), frame, 0.55f);
    }

    private static void BuildMapUtilityRow()
    {
        CreateText(
            "MapPanGuide",
            new Vector2(-176f, 288f),
            new Vector2(250f, 22f),
            9f,
            TextAlignmentOptions.Left,
            "GRAB TO PAN  ·  TAP TO MARK",
            DashboardTheme.TextDim);

        // Shows zoom as 100 divided by _mapZoom, so smaller zoom values read as higher percentages
        // (for example 0.5 shows 200%). The 0.01 floor keeps the division finite.
        CreateDynamicText(
            "MapZoomState",
            new Vector2(88f, 288f),
            new Vector2(58f, 22f),
            9f,
            TextAlignmentOptions.Right,
            () => $"{Mathf.RoundToInt((100f / Mathf.Max(_mapZoom, 0.01f)))}%",
            DashboardTheme.TextWhite);
        // Zoom out multiplies _mapZoom by 1.25; zoom in uses MapZoomStep. ZoomMap clamps both
        // results.
        CreateButton("MapZoomOut", new Vector2(146f, 288f), new Vector2(32f, 28f), "-", 16f, () => ZoomMap(1.25f));
        CreateButton("MapZoomIn", new Vector2(182f, 288f), new Vector2(32f, 28f), "+", 16f, () => ZoomMap(MapZoomStep));
        CreateButton("MapRecenter", new Vector2(236f, 288f), new Vector2(64f, 28f), "RESET", 8.5f, RecenterMap);
    }

    /// <summary>
    /// Creates five mode buttons 96 units apart, starting at x = -240, and a CLEAR button. The
    /// Caution entry acts as the PAN button that disarms placement. Team membership is read once
    /// here, and every handler and hint keeps that value until the page is rebuilt.
    /// </summary>
    private static void BuildMapMarkerControls()
    {
        bool onTeam = MilsimModule.GetLocalTeam() != MilsimTeam.None;
        (MilsimMarkerKind kind, string label)[] manualKinds = new[]
        {
            (MilsimMarkerKind.Caution, "PAN"),
            (MilsimMarkerKind.Enemy, "ENEMY"),
            (MilsimMarkerKind.Attack, "ATTACK"),
            (MilsimMarkerKind.Defend, "DEFEND"),
            (MilsimMarkerKind.Rally, "RALLY")
        };

        float x = -240f;
        foreach ((MilsimMarkerKind kind, string label) in manualKinds)
        {
            // A per-iteration copy used by the click lambda, so each button arms its own kind.
            MilsimMarkerKind captured = kind;
            GameObject button = CreateButton(
                $"MapMark_{kind}",
                new Vector2(x, -286f),
                new Vector2(90f, 34f),
                label,
                8.8f,
                () =>
                {
                    // Clearing the action message and refresh flag lets GetMapModeHint show this
                    // mode change right away instead of an older message.
                    _mapActionMessage = ""; _mapRefreshFeedback = false;
                    if (captured == MilsimMarkerKind.Caution)
                    {
                        _mapMarkerPlacementArmed = false;
                        _feedback = "Map pan mode";
                    }
                    else if (!onTeam)
                    {
                        _feedback = "Join a team to place markers";
                    }
                    else
                    {
                        _selectedMapMarkerKind = captured;
                        _mapMarkerPlacementArmed = true;
                        _feedback = MapMarkerKindLabel(captured) + " marker armed";
                    }
                    RefreshMapMarkerControlState(onTeam);
                    UpdateFeedbackText();
                });
            // Buttons are stored by kind so RefreshMapMarkerControlState can recolour them as a
            // group.
            MapMarkerButtons[captured] = button;
            x += 96f;
        }

        TintButton(
            CreateButton(
                "MapMarkClear",
                new Vector2(240f, -286f),
                new Vector2(90f, 34f),
                "CLEAR",
                8.8f,
                () =>
                {
                    _mapRefreshFeedback = false;
                    // Placement is disarmed after clearing, whatever the result, and the marker
                    // refresh timer is reset so removed markers disappear on the next update.
                    MilsimModule.ClearOwnMapMarkers(out _feedback);
                    _mapMarkerPlacementArmed = false;
                    SetMapActionMessage(_feedback);
                    _nextMapMarkerRefreshAt = 0f;
                    RefreshMapMarkerControlState(onTeam);
                    UpdateFeedbackText();
                }),
            DashboardTheme.TextDim,
            0.16f);

        RefreshMapMarkerControlState(onTeam);

        CreateDynamicText(
            "MapMarkerHint",
            new Vector2(0f, -318f),
            new Vector2(560f, 20f),
            9f,
            TextAlignmentOptions.Center,
            () => GetMapModeHint(onTeam),
            onTeam ? DashboardTheme.TextDim : DashboardTheme.Orange);
    }

    /// <summary>
    /// Picks the hint by priority. First an unexpired action message, then cloud refresh status
    /// after a refresh attempt, then the no-team notice, then pan mode, and finally the armed kind.
    /// </summary>
    private static string GetMapModeHint(bool onTeam)
    {
        if (!string.IsNullOrWhiteSpace(_mapActionMessage) && GalriBexClock.Now < _mapActionMessageUntil)
            return _mapActionMessage;
        if (_mapRefreshFeedback && !string.IsNullOrWhiteSpace(GalriBexCloudSyncModule.MapRefreshStatus))
            return GalriBexCloudSyncModule.MapRefreshStatus;
        if (!onTeam)
            return "JOIN A TEAM TO PLACE ORDERS";
        if (!_mapMarkerPlacementArmed)
            return "PAN MODE";
        return MapMarkerKindLabel(_selectedMapMarkerKind) + " ARMED  ·  TAP THE MAP";
    }

    /// <summary>
    /// Shows a message in the hint for 2.5 seconds of GalriBexClock time. Null becomes empty, which
    /// GetMapModeHint skips.
    /// </summary>
    private static void SetMapActionMessage(string message)
    {
        _mapActionMessage = message ?? "";
        _mapActionMessageUntil = GalriBexClock.Now + 2.5f;
        _nextStatusRefresh = 0f;
    }

    /// <summary>
    /// The PAN button counts as selected whenever nothing is armed. Another button is selected only
    /// when its kind is armed and the player is on a team. Selected buttons get a 0.52 tint and
    /// white text; the rest get 0.14 and their own colour, or dim text when off a team.
    /// </summary>
    private static void RefreshMapMarkerControlState(bool onTeam)
    {
        foreach (var pair in MapMarkerButtons)
        {
            MilsimMarkerKind kind = pair.Key;
            Color colour = MapOrderColour(kind);
            bool selected = kind == MilsimMarkerKind.Caution
                ? !_mapMarkerPlacementArmed
                : onTeam && _mapMarkerPlacementArmed && kind == _selectedMapMarkerKind;
            TintButton(pair.Value, colour, selected ? 0.52f : 0.14f);

            TextMeshProUGUI text = pair.Value != null
                ? pair.Value.GetComponentInChildren<TextMeshProUGUI>(true)
                : null;
            if (text != null)
                text.color = selected ? DashboardTheme.TextWhite : (onTeam ? colour : DashboardTheme.TextDim);
        }
        _nextStatusRefresh = 0f;
    }

    /// <summary>
    /// Scales zoom by the factor within MapMinZoom..MapMaxZoom and saves it for this scene even
    /// when the clamp left it unchanged. For example, 0.4 × 1.25 gives 0.5.
    /// </summary>
    private static void ZoomMap(float factor)
    {
        float oldZoom = _mapZoom;
        _mapZoom = Mathf.Clamp(_mapZoom * factor, MapMinZoom, MapMaxZoom);
        MapZoomByLevel[MapZoomLevel] = _mapZoom;
        // When the clamp pins zoom at a limit, nothing visual changes, so the refresh is skipped.
        if (Mathf.Approximately(oldZoom, _mapZoom))
        {
            return;
        }
        // Only a valid frame is rescaled in place. For example, orthographic size 100 at 0.4 → 0.5
        // becomes 125, capped between MapMinimumHalfExtent and 520. Otherwise the next refresh
        // computes the frame from scratch.
        if (_mapFrameValid)
        {
            _mapOrthoSize = Mathf.Clamp(
                _mapOrthoSize * (_mapZoom / oldZoom),
                MapMinimumHalfExtent,
                520f);
        }
        _mapSnapshotCaptured = false;
        _mapPanDirty = true;
        _nextMapRefreshAt = 0f;
        RefreshMapOverview(false);
    }

    /// <summary>
    /// Drops any grab or press and invalidates the frame, then refreshes once in follow mode to
    /// snap onto the player. After that it returns to the manual view, just as the initial build
    /// does.
    /// </summary>
    private static void RecenterMap()
    {
        _mapGrabbing = false;
        _mapPressing = false;
        _mapSnapshotCaptured = false;
        _nextMapRefreshAt = 0f;
        _mapFrameValid = false;
        _mapManualPan = false;
        _mapFollowPlayer = true;
        RefreshMapOverview(true);
        _mapFollowPlayer = false;
        _mapManualPan = true;
    }

    /// <summary>
    /// Per-frame entry point. It does nothing unless the map page is showing, so input is never
    /// read for a hidden map.
    /// </summary>
    private static void UpdateMapOverview()
    {
        if (_currentPage != PageId.MilsimMap)
            return;
        UpdateMapDrag();
        RefreshMapOverview(false);
    }

    /// <summary>
    /// Runs a small per-frame input state machine. An active grab pans until its hand releases. An
    /// active press either ends as a tap on release or becomes a grab after 10 units of travel.
    /// Otherwise a new press starts only on the frame a button goes from released to held, and the
    /// right hand is tried first.
    /// </summary>
    private static void UpdateMapDrag()
    {
        if (_mapImage == null) return;
        RectTransform rect = _mapImage.rectTransform;
        if (rect == null) return;

        bool right = IsInteractHeld(true);
        bool left = IsInteractHeld(false);

        // An active grab pans on every frame, so turning the controller
        // around or lifting it does not leave the map behind.
        if (_mapGrabbing)
        {
            // Only the hand that started the grab can end it. The other hand's button is ignored
            // meanwhile.
            if (!(_mapGrabRightHand ? right : left))
            {
                _mapGrabbing = false;
            }
            else if (TryGetMapPointerLocal(rect, _mapGrabRightHand, out Vector2 local, false, true))
            {
                ApplyGrabMovement(rect, local);
                _mapGrabLastLocal = local;
            }
        }
        else if (_mapPressing)
        {
            if (!(_mapPressRightHand ? right : left))
            {
                FinishMapPress();
            }
            else if (TryGetMapPointerLocal(rect, _mapPressRightHand, out Vector2 local, false, true))
            {
                // Movement past the deliberate threshold turns a quiet press
                // into a continuous grab.
                if ((local - _mapPressStartLocal).sqrMagnitude >= 100f)
                {
                    BeginMapGrab(_mapPressRightHand, local);
                    ApplyGrabMovement(rect, local);
                    _mapGrabLastLocal = local;
                    _mapPressing = false;
                }
            }
        }
        else if (right && !_mapPrevHeldRight && TryBeginMapPress(rect, true))
        {
            // Pressing belongs only to a ray over the live map, so controls
            // and lower menus keep their normal interactions.
        }
        else if (left && !_mapPrevHeldLeft)
        {
            TryBeginMapPress(rect, false);
        }

        // Stored every frame regardless of branch, so a button held through a grab does not count
        // as a fresh press afterwards.
        _mapPrevHeldRight = right;
        _mapPrevHeldLeft = left;
    }

    /// <summary>
    /// Starts a press only if the pointer falls inside the panel rect, using default strict bounds.
    /// It records the hand and the start point for the tap or grab that follows.
    /// </summary>
    private static bool TryBeginMapPress(RectTransform rect, bool rightHand)
    {
        if (!TryGetMapPointerLocal(rect, rightHand, out Vector2 local))
            return false;
        _mapPressing = true;
        _mapPressRightHand = rightHand;
        _mapPressStartLocal = local;
        return true;
    }

    private static void BeginMapGrab(bool rightHand, Vector2 local)
    {
        _mapGrabbing = true;
        _mapGrabRightHand = rightHand;
        _mapGrabLastLocal = local;
        // Logs the first grab of the session only.
        if (!_loggedDragWorking)
        {
            _loggedDragWorking = true;
            MelonLoader.MelonLogger.Msg("[Map] Grab panning active (controller-driven)");
        }
    }

    /// <summary>
    /// A release without enough movement is a tap at the press start point. If a marker is armed it
    /// places that marker; otherwise it tries to select a spawn.
    /// </summary>
    private static void FinishMapPress()
    {
        _mapPressing = false;
        if (_mapMarkerPlacementArmed)
        {
            PlaceSelectedMarkerAtMapLocal(_mapPressStartLocal);
        }
        else
        {
            TrySelectSpawnAtMapLocal(_mapPressStartLocal);
        }
    }

    /// <summary>
    /// Finds the nearest viewable respawn on the current level within 22 authoring units of the tap
    /// (484 is 22 squared). Points that map outside the frame are skipped. A tap with no spawn in
    /// range does nothing.
    /// </summary>
    private static void TrySelectSpawnAtMapLocal(Vector2 local)
    {
        float bestDistanceSquared = 484f;
        // The tap is on the scaled panel; spawns are compared on the unscaled authoring plane.
        local /= Mathf.Max(_scale, 0.0001f);
        MilsimRespawnPoint selected = null;
        string currentLevel = FusionSyncModule.LocalPeer?.LevelName ?? "";

        foreach (MilsimRespawnPoint point in MilsimModule.Respawns.Where(MilsimModule.CanViewTacticalSpawn))
        {
            if (point == null || !IsCurrentMapLevel(point.LevelName, currentLevel))
                continue;
            Vector2 spawnLocal = WorldToMap(new Vector3(point.X, point.Y, point.Z), out bool outside);
            if (outside)
                continue;
            float distance = (spawnLocal - local).sqrMagnitude;
            // Equal distances replace the previous pick, so on a tie the later point in the
            // enumeration wins.
            if (distance > bestDistanceSquared)
                continue;
            bestDistanceSquared = distance;
            selected = point;
        }

        if (selected == null)
            return;

        MilsimModule.SelectRespawn(selected, out string feedback);
        SetMapActionMessage(feedback);
        _nextMapMarkerRefreshAt = 0f;
    }

    /// <summary>
    /// Pans by moving the world centre against the cursor delta. Screen Y maps to world Z. With a
    /// 500-wide rect and orthographic size 100, each unit is 0.4 world units, so a delta of (10, 0)
    /// shifts _mapCenter.x by -4.
    /// </summary>
    private static void ApplyGrabMovement(RectTransform rect, Vector2 local)
    {
        // The native menu cursor moves the tactical frame in the opposite
        // direction, so the terrain follows the cursor 1:1.
        Vector2 delta = local - _mapGrabLastLocal;
        // Deltas below 0.001 in length are ignored so jitter does not mark the map dirty every
        // frame.
        if (delta.sqrMagnitude < 0.000001f)
            return;

        // One pixel of cursor travel tracks 1:1 across the frame's real
        // distance on the world floor, so a fast controller move cannot tear
        // the presented picture apart from the live map plane.
        float screenAcrossDistance = Mathf.Max(rect.rect.width * 0.5f, 1f);
        float worldPerPixel = _mapOrthoSize / screenAcrossDistance;
        _mapCenter.x -= delta.x * worldPerPixel;
        _mapCenter.z -= delta.y * worldPerPixel;
        _mapFrameValid = true;
        _mapPanDirty = true;
        _mapManualPan = true;
        _mapFollowPlayer = false;

        // The static snapshot is the acceleration structure for sharp zoom
        // and dense markers. A small grab must draw the actual panned map at
        // once, rather than bleeding the cached image under moving markers.
        // The captured raster remains the foundation until the camera comes
        // to rest, where a single fresh frame restores the crispest image.
        if (_mapSnapshotCaptured && _nextMapRefreshAt == float.MaxValue)
            _nextMapRefreshAt = GalriBexClock.Now;
    }

    /// <summary>
    /// Converts the cursor's world point into rect-local coordinates in one of three modes. Strict
    /// mode fails outside the rect. Clamp mode pins the point to the rect edge. Allow-outside mode
    /// accepts up to three half-extents each way; for example, with half-width 250 x is limited to
    /// ±750. Any exception returns false.
    /// </summary>
    private static bool TryGetMapPointerLocal(RectTransform rect, bool rightHand, out Vector2 local, bool clampToPanel = false, bool allowOutsidePanel = false)
    {
        local = Vector2.zero;
        try
        {
            if (rect == null || !TryGetMapPointerWorld(rect, rightHand, out Vector3 world))
                return false;

            Vector3 panelLocal = rect.transform.InverseTransformPoint(world);
            float halfWidth = rect.rect.width * 0.5f;
            float halfHeight = rect.rect.height * 0.5f;
            // The bounds check applies only when both options are off. It is what makes
            // TryBeginMapPress ignore rays that miss the map.
            if (!clampToPanel && !allowOutsidePanel &&
                (panelLocal.x < -halfWidth || panelLocal.x > halfWidth ||
                 panelLocal.y < -halfHeight || panelLocal.y > halfHeight))
            {
                return false;
            }

            if (clampToPanel)
            {
                local = new Vector2(
                    Mathf.Clamp(panelLocal.x, -halfWidth, halfWidth),
                    Mathf.Clamp(panelLocal.y, -halfHeight, halfHeight));
            }
            else
            {
                // Continuous panning may briefly travel beyond the frame so
                // the grabbed terrain reaches its objective; cap it so a
                // brief off-rect readback cannot fling the map.
                float maximumHorizontal = halfWidth * 3f;
                float maximumVertical = halfHeight * 3f;
                local = allowOutsidePanel
                    ? new Vector2(
                        Mathf.Clamp(panelLocal.x, -maximumHorizontal, maximumHorizontal),
                        Mathf.Clamp(panelLocal.y, -maximumVertical, maximumVertical))
                    : new Vector2(panelLocal.x, panelLocal.y);
            }
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Prefers the dashboard's own cursor position and falls back to a controller ray against the
    /// panel. The hand flag only affects that fallback. The fallback warning is logged only once.
    /// </summary>
    private static bool TryGetMapPointerWorld(RectTransform rect, bool rightHand, out Vector3 world)
    {
        world = Vector3.zero;
        try
        {
            PopUpMenuView view = GetPopUpMenu();
            // Use the same native, confirmed cursor as every other dashboard
            // picker, so accepting a map click directly creates an exact order.
            if (TryGetDashboardCursorPosition(view, out world, out _))
                return true;

            // Fallback for a failed cursor read: walk the controller's
            // actual ray against the live map panel instead.
            if (!_loggedPointerFallback)
            {
                _loggedPointerFallback = true;
                MelonLoader.MelonLogger.Warning(
                    "[Map] No native menu cursor available; falling back to the controller ray. Marker placement may be offset.");
            }
            return TryControllerPanelHit(rect, rightHand, out world);
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Converts the tap into a marker. The point is unscaled, clamped to ±246 authoring units on
    /// each axis, converted to a world position and sent to MilsimModule. Placement stays armed
    /// only when it fails, so a rejected tap can be retried without re-arming. For example, with
    /// _scale 2 a local x of 600 becomes 300 and is clamped to 246.
    /// </summary>
    private static void PlaceSelectedMarkerAtMapLocal(Vector2 local)
    {
        float half = 246f;
        // Clamp on the unscaled authoring plane, just inside the panel edge,
        // so a value outside the panel cannot become an out-of-bounds marker,
        // whether on X or Y.
        float x = Mathf.Clamp(local.x / Mathf.Max(_scale, 0.0001f), -half, half);
        float y = Mathf.Clamp(local.y / Mathf.Max(_scale, 0.0001f), -half, half);
        Vector3 world = MapToWorld(new Vector2(x, y));
        bool success = MilsimModule.PlaceMapMarker(_selectedMapMarkerKind, world, out _feedback);
        _mapMarkerPlacementArmed = !success;
        SetMapActionMessage(_feedback);
        _nextMapMarkerRefreshAt = 0f;
        RefreshMapMarkerControlState(true);
        UpdateFeedbackText();
    }

    /// <summary>
    /// Reads the primary interaction button of the chosen controller. A missing controller or any
    /// exception counts as not held, so input polling never throws.
    /// </summary>
    private static bool IsInteractHeld(bool rightHand)
    {
        try
        {
            BaseController controller = rightHand ? Player.RightController : Player.LeftController;
            return controller != null && controller._primaryInteractionButton;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Resets every map field and empties the button dictionary and marker pools without destroying
    /// objects. It suits a teardown where the page's own objects go away separately. Zoom is
    /// reloaded from the saved per-scene value.
    /// </summary>
    private static void ClearMapUiRefs()
    {
        _mapImage = null;
        _mapRefreshFeedback = false;
        _mapMarkerRoot = null;
        _mapGrabbing = false;
        _mapPressing = false;
        _mapPrevHeldRight = false;
        _mapPrevHeldLeft = false;
        _nextMapRefreshAt = 0f;
        _nextMapMarkerRefreshAt = 0f;
        _mapSnapshotCaptured = false;
        _mapPanDirty = false;
        _mapManualPan = false;
        _mapZoom = MapZoomByLevel.TryGetValue(MapZoomLevel, out float zoom) ? zoom : 0.40f;
        _mapFollowPlayer = true;
        _mapFrameValid = false;
        _mapMarkerPlacementArmed = false;
        _mapActionMessage = "";
        _mapActionMessageUntil = 0f;
        MapMarkerButtons.Clear();
        MapImageMarkerPool.Clear();
        MapTextMarkerPool.Clear();
        MapOccupiedLabelRects.Clear();
        _activeMapImageMarkers = 0;
        _activeMapTextMarkers = 0;
    }

    /// <summary>
    /// Full teardown. It clears the UI references, then destroys the map camera and releases and
    /// destroys the map texture, nulling each so EnsureMapCamera will rebuild them.
    /// </summary>
    private static void DestroyMapRuntime()
    {
        ClearMapUiRefs();
        if (_mapCameraObject != null)
            UnityEngine.Object.Destroy(_mapCameraObject);
        _mapCameraObject = null;
        _mapCamera = null;
        if (_mapTexture != null)
        {
            _mapTexture.Release();
            UnityEngine.Object.Destroy(_mapTexture);
        }
        _mapTexture = null;
        // A destroyed temporary scene camera must not leave the last valid or
        // invalid playable-space answer cached across scene and level changes.
        _playableFrameResolved = false;
        _playableFrameValid = false;
    }
}
