/*
 * Holds the shared static state of the dashboard page placed inside the game's preferences panel,
 * and builds the two host-only Milsim pages for loadout avatars and the BoneMenu allowlist.
 * Opening runs in a fixed order: it picks a landing page, injects the page, points
 * `panel.defaultPage` at it, calls `BypassToPreferences`, and only then arms a short selection
 * window. Brand images come from embedded PNG resources and are loaded at most once. When a
 * texture is missing, a mark drawn from theme textures and text takes its place. `OnSceneReady`
 * drops every scene object reference and resets paging, and `OnRuntimeSettingsChanged` hides
 * overlays or moves to Settings when the mod is disabled.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Zero-based page of the allowlist table. Each build clamps it against the current
        /// page-name count at 5 rows per page, so a shrinking list cannot leave it past the end.
        /// </summary>
        private static int _boneMenuWhitelistPage;

        /// <summary>
        /// Embedded brand textures. Null means not loaded or failed, and callers then draw a
        /// fallback.
        /// </summary>
        private static Texture2D _brandMark;
        private static Texture2D _brandWordmark;
        /// <summary>
        /// Set before the load is attempted, so a failed load is tried only once for the process.
        /// </summary>
        private static bool _brandTexturesAttempted;

        private const float DesignWidth = 620f;
        private const float DesignHeight = 780f;

        // Injected-page references
        private static GameObject _page;
        /// <summary>
        /// The dashboard page's scene objects. `OnSceneReady` nulls them so references from before
        /// a scene change are not reused.
        /// </summary>
        private static Transform _contentHost;
        private static Transform _content;
        private static GameObject _activePageRoot;
        private static RectTransform _contentRect;
        private static CanvasGroup _contentCanvasGroup;
        private static TMP_FontAsset _font;
        /// <summary>
        /// `Open` sets `_selecting` true only after the menu opened, with `_selectDeadline` 1.5
        /// clock seconds ahead. `Open` and `OnSceneReady` both clear it first.
        /// </summary>
        private static bool _selecting;
        private static float _selectDeadline;
        private static Feedback_Tactile _feedbackTactile;
        private static Feedback_Audio _feedbackAudio;

        private static GameObject _downTimerCanvas;
        private static RawImage _downTimerBackdrop;
        private static RawImage _downTimerAccent;
        private static TextMeshProUGUI _downStateText;
        private static TextMeshProUGUI _downPromptText;
        private static TextMeshProUGUI _downTimerText;
        private static TextMeshProUGUI _downDetailText;
        private static int _pageHandlerStart;
        private static TextMeshProUGUI _statusText;
        private static TextMeshProUGUI _feedbackText;
        /// <summary>
        /// Status text source and its next refresh time. The BoneMenu lock toggle sets the time to
        /// 0f after changing the policy.
        /// </summary>
        private static Func<string> _statusProvider;
        private static float _nextStatusRefresh;
        private static int _flagPickerPage;
        private static bool _flagPickerForPlayer;
        private static int _packsPage;
        private static int _serverBrowserPage;
        private static string _captureShownLabel;
        private static string _captureShownVerb;
        private static string _downShownCountdown;
        private static string _downShownDetail;
        private static int _teamBrowserPage;
        private static int _squadPage;
        private static int _pointsPage;
        private static int _respawnsPage;
        private static int _loadoutPage;
        private static int _playerEditLoadoutPage;
        private static int _vehiclePage;
        /// <summary>
        /// Selection ids use 0 as their reset value in `OnSceneReady`.
        /// </summary>
        private static ulong _selectedRosterPlayerId;
        private static int _selectedPointId;
        private static int _selectedRespawnId;
        /// <summary>
        /// Pending on-screen keyboard: a submit callback plus input mode flags.
        /// </summary>
        private static Func<string, bool> _keyboardSubmit;
        private static bool _keyboardNumeric;
        private static bool _keyboardAllowDecimal;
        private static TextMeshProUGUI _keyboardValueText;
        /// <summary>
        /// Becomes true on the first `Open` that finds a pop-up menu. `OnSceneReady` does not reset
        /// it, so it lasts across scenes.
        /// </summary>
        private static bool _hasOpenedDashboard;
        private static bool _phaseStateInitialized;
        private static bool _observedSessionActive;
        private static Vector2 _pageTransitionOffset = new Vector2(18f, 0f);
        /// <summary>
        /// Page to show once the dashboard page exists. `Open` sets it, `ApplyPendingOpenLanding`
        /// consumes it, and an open failure clears it.
        /// </summary>
        private static PageId? _pendingOpenLanding;
        /// <summary>
        /// Panel whose `defaultPage` `Open` overwrote. It is kept together with
        /// `_originalDefaultPage`, where -1 means no original value has been captured.
        /// </summary>
        private static PreferencesPanelView _defaultPagePanel;

        private static GameObject _captureCanvas;
        private static TextMeshProUGUI _captureText;
        private static GameObject _gameOverCanvas;
        private static TextMeshProUGUI _gameOverText;
        private static RawImage _gameOverFlag;
        private static GameObject _runtimeNoticeCanvas;
        private static TextMeshProUGUI _runtimeNoticeText;
        private static GameObject _cursorReticle;
        private static RectTransform _cursorReticleRect;
        private static RawImage _cursorReticleRing;

        private static int _seenTreatmentFeedbackVersion;
        private static bool _bodyDiagramBuilt;
        private static TextMeshProUGUI _patientCycleLabel;
        private static TextMeshProUGUI _regionCycleLabel;
        private const float MedicalDisplayTraumaFull = 120f;

        private static DashboardButton _activatingConfirmationButton;
        private const float SectionLabelWidth = 180f;

        private static bool _factionPickerOpen;
        private static bool _factionPoolOpen;
        private static int _factionPickerPage;
        private static int _factionPoolPage;
        private static int _factionPoolSide;
        /// <summary>
        /// Picker grid of 5 columns by 3 rows gives 15 tiles per page. Each step is 8 larger than
        /// its tile size (108 - 100 and 116 - 108), which leaves an 8-unit gap between tiles.
        /// </summary>
        private const int PickerColumns = 5;
        private const int PickerRows = 3;
        private const int PickerPageSize = 15;
        private const float PickerTileW = 100f;
        private const float PickerTileH = 108f;
        private const float PickerStepX = 108f;
        private const float PickerStepY = 116f;
        private const float PickerTop = 168f;
        private static bool _languageHookInstalled;

        private const float MapPanelSize = 512f;
        private const float MapSurfaceY = 6f;
        private const float MapCameraMinHeight = 120f;
        private const float MapCameraPadding = 18f;
        private const float MapPlayableFramePadding = 1.08f;
        private const float MapMaximumHalfExtent = 2000f;
        private const float MapMinimumHalfExtent = 2.5f;
        private const float MapMarkerRefreshSeconds = 0.1f;
        private const float MapDragRefreshSeconds = 0.04f;
        private const float MapRecentreThreshold = 0.82f;
        private const float MapDragStartUnits = 10f;
        private const float MapZoomStep = 0.8f;
        private const float MapMinZoom = 0.1f;
        private const float MapMaxZoom = 3f;
        private const float MapEdgeInset = 10f;
        private const int MapTextureSize = 768;
        private static GameObject _mapCameraObject;
        private static Camera _mapCamera;
        private static RenderTexture _mapTexture;
        private static RawImage _mapImage;
        private static RectTransform _mapMarkerRoot;
        private static bool _mapGrabbing;
        private static bool _mapRefreshFeedback;
        private static bool _mapPressing;
        private static bool _mapGrabRightHand;
        private static bool _mapPressRightHand;
        private static Vector2 _mapGrabLastLocal;
        private static Vector2 _mapPressStartLocal;
        private static bool _mapPrevHeldRight;
        private static bool _mapPrevHeldLeft;
        private static float _nextMapRefreshAt;
        private static float _nextMapMarkerRefreshAt;
        private static bool _mapPanDirty;
        private static bool _mapManualPan;
        private static bool _mapFrameValid;
        private static bool _playableFrameResolved;
        private static bool _playableFrameValid;
        private static Vector3 _playableMapCenter;
        private static float _playableMapOrthoSize;
        private static bool _mapMarkerPlacementArmed;
        private static float _mapActionMessageUntil;
        private static Texture2D _mapConeTexture;
        private static bool _mapSnapshotCaptured;
        private static bool _loggedDragWorking;
        private static bool _loggedPointerFallback;
        private static int _activeMapImageMarkers;
        private static int _activeMapTextMarkers;
        private static string _lastAtlasFailureLevel;

        /// <summary>
        /// Motion wrappers for the four overlay surfaces. `OnRuntimeSettingsChanged` hides all of
        /// them at once when the mod is off or cinematic mode is on.
        /// </summary>
        private static TransientSurface _downTimerMotion;
        private static TransientSurface _captureMotion;
        private static TransientSurface _gameOverMotion;
        private static TransientSurface _runtimeNoticeMotion;
        private static RawImage _captureProgressFill;
        private static TextMeshProUGUI _captureVerbText;
        private static TextMeshProUGUI _capturePercentText;
        private static float _captureDisplayedProgress;
        private static RawImage _runtimeNoticeBackdrop;
        private static RawImage _runtimeNoticeOutline;
        private static RawImage _runtimeNoticeAccent;
        private static TextMeshProUGUI _runtimeNoticeKindText;
        private static RawImage _gameOverBackdrop;
        private static RawImage _gameOverOutline;
        private static RawImage _gameOverAccent;
        private static RawImage _downTimerOutline;

        /// <summary>
        /// Rows per settings page.
        /// </summary>
        private const int SettingsPageSize = 8;
        private static int _settingsPage;
        private static int _matchTemplatePage;
        private static bool _slingHeldLeft;
        private static bool _slingPickerOpen;
        private static bool _teamChoiceFocusFailureReported;
        private static SquadQueueFilter _squadQueueFilter;
        private static int _squadQueuePage;
        private static int _workspaceRosterPage;
        private static int _workspaceVehiclePage;
        private static UiScreen _renderedSharedScreen;
        private static float _nextSharedRefresh;
        private static UiSnapshot _cachedSnapshot;
        private const float SnapshotMaxAgeSeconds = 0.25f;
        private static bool _pageParityChecked;

        /// <summary>
        /// `BuildMilsimLoadoutAvatar` reads only these two fields, so they must be set before
        /// `ShowPage`. A null preset is stored as "" so later lookups and the confirm key never see
        /// null.
        /// </summary>
        private static void OpenLoadoutAvatarEditor(string preset, MilsimTeam team)
        {
            _avatarEditPreset = preset ?? "";
            _avatarEditTeam = team;
            ShowPage(PageId.MilsimLoadoutAvatar);
        }

        #region Loadout Avatar

        /// <summary>
        /// Draws the title first, then stops at two guards: the caller cannot manage, or the preset
        /// is missing for that team. In either case only a message appears and no action buttons
        /// are created.
        /// </summary>
        private static void BuildMilsimLoadoutAvatar()
        {
            CreatePageTitle("Loadout Avatar");
            if (!MilsimModule.CanManage)
            {
                CreateText("LoadoutAvatarHostOnly", new Vector2(0, 40), new Vector2(520, 70), 20f,
                    TextAlignmentOptions.Center, "Only the host can set loadout avatars", DashboardTheme.TextDim);
                return;
            }

            if (!MilsimLoadouts.IsPresetAvailable(_avatarEditPreset, _avatarEditTeam))
            {
                CreateText("LoadoutAvatarMissing", new Vector2(0, 40), new Vector2(520, 70), 20f,
                    TextAlignmentOptions.Center, "That loadout no longer exists", DashboardTheme.TextDim);
                return;
            }

            // Shows the avatar assigned to the loadout next to the one the player has now, so the
            // host can compare them before copying.
            string loadoutAvatar = MilsimLoadouts.GetPresetAvatarLabel(_avatarEditPreset, _avatarEditTeam);
            string currentAvatar = MilsimAvatarWhitelist.GetCurrentAvatarLabel();
            CreateFlagChip(new Vector2(-220, 178), new Vector2(52, 34), _avatarEditTeam);
            // The preset name goes through `ShortLabel` with a limit of 22 and is shown bold
            // beside the team tag.
            CreateText("LoadoutAvatarName", new Vector2(24, 178), new Vector2(444, 38), 18f,
                TextAlignmentOptions.Center,
                $"<b>{ShortLabel(_avatarEditPreset, 22)}</b>  •  {_avatarEditTeam.Tag()}",
                DashboardTheme.TextWhite);

            CreatePanel("LoadoutAvatarStatus", new Vector2(0, 58), new Vector2(500, 160), DashboardTheme.Coffee, 0.36f);
            CreateText("LoadoutAvatarAssignedLabel", new Vector2(-188, 92), new Vector2(150, 28), 13f,
                TextAlignmentOptions.Left, "ASSIGNED", DashboardTheme.Orange);
            CreateText("LoadoutAvatarAssigned", new Vector2(72, 92), new Vector2(330, 28), 15f,
                TextAlignmentOptions.Left, loadoutAvatar, DashboardTheme.TextWhite);
            CreateText("LoadoutAvatarCurrentLabel", new Vector2(-188, 28), new Vector2(150, 28), 13f,
                TextAlignmentOptions.Left, "CURRENT", DashboardTheme.Orange);
            CreateText("LoadoutAvatarCurrent", new Vector2(72, 28), new Vector2(330, 28), 15f,
                TextAlignmentOptions.Left, currentAvatar, DashboardTheme.TextWhite);

            // The setter writes its result message into `_feedback`. The page is then rebuilt with
            // that message kept, so the ASSIGNED row shows the new label along with the message.
            CreateWideButton(new Vector2(0, -66), "USE CURRENT AVATAR", () =>
            {
                MilsimLoadouts.SetPresetAvatarFromCurrent(_avatarEditPreset, _avatarEditTeam, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimLoadoutAvatar);
            });

            // The confirmation key embeds team and preset, so each loadout gets a distinct key.
            // For example, preset "Rifle" on a team whose enum name is Red gives
            // `clear_loadout_avatar_Red_Rifle`.
            CreateConfirmButton("ClearLoadoutAvatar", new Vector2(0, -150), new Vector2(480, 58),
                "USE TEAM WHITELIST", 16f,
                $"clear_loadout_avatar_{_avatarEditTeam}_{_avatarEditPreset}", () =>
                {
                    MilsimLoadouts.ClearPresetAvatar(_avatarEditPreset, _avatarEditTeam, out _feedback);
                    ShowPagePreservingFeedback(PageId.MilsimLoadoutAvatar);
                });

            CreateText("LoadoutAvatarHint", new Vector2(0, -224), new Vector2(520, 54), 12.5f,
                TextAlignmentOptions.Center,
                "A LOADOUT AVATAR OVERRIDES THE TEAM LIST.\nCLEARING IT RETURNS THIS LOADOUT TO THE TEAM WHITELIST.",
                DashboardTheme.TextDim);
            // Feedback bar at the same y as on the allowlist page.
            CreateFeedbackBar(-318f);
        }
        #endregion

        #region BoneMenu Whitelist

        /// <summary>
        /// Host-only page: a lock toggle, a paged table of discovered page names with an
        /// allow/block button each, a pager and a hint.
        /// </summary>
        private static void BuildMilsimBoneMenuWhitelist()
        {
            CreatePageTitle("BoneMenu UI Allowlist");
            if (!MilsimModule.CanManage)
            {
                CreateText("BoneMenuHostOnly", new Vector2(0, 40), new Vector2(520, 70), 20f,
                    TextAlignmentOptions.Center, "Only the host can set the BoneMenu UI allowlist", DashboardTheme.TextDim);
                return;
            }
            // The getter reads `MilsimBoneMenuPolicy.Enabled` live. The setter applies the change,
            // stores its message in `_feedback`, and zeroes `_nextStatusRefresh`.
            CreateToggleSized(new Vector2(0, 192), new Vector2(500, 48), 14f, "LOCK BONEMENU MODS DURING MATCH",
                () => MilsimBoneMenuPolicy.Enabled,
                v =>
                {
                    MilsimBoneMenuPolicy.SetEnabled(v, out _feedback);
                    _nextStatusRefresh = 0f;
                });

            // Materialized once, so the count, clamp, slice and pager all use the same list.
            List<string> pageNames = MilsimBoneMenuPolicy.GetDiscoveredPageNames().ToList();
            // At 5 per page, 12 names on page 2 give `Skip(10).Take(5)`, which yields 2 rows.
            _boneMenuWhitelistPage = ClampPage(_boneMenuWhitelistPage, pageNames.Count, 5);
            List<string> pageRows = pageNames
                .Skip(_boneMenuWhitelistPage * 5).Take(5).ToList();
            CreatePanel("BoneMenuWhitelistTable", new Vector2(0, 24), new Vector2(500, 280), DashboardTheme.Coffee, 0.36f);
            CreateText("BoneMenuPageHeader", new Vector2(-164, 140), new Vector2(250, 24), 13f,
                TextAlignmentOptions.Left, "DETECTED MOD PAGE", DashboardTheme.Orange);
            CreateText("BoneMenuStateHeader", new Vector2(172, 140), new Vector2(100, 24), 13f,
                TextAlignmentOptions.Center, "ACCESS", DashboardTheme.Orange);
            // With no names, only the hint message is drawn. The pager below is still created,
            // with a count of 0.
            if (pageNames.Count == 0)
            {
                CreateText("BoneMenuNone", new Vector2(0, 24), new Vector2(440, 80), 15f, TextAlignmentOptions.Center,
                    "No top-level BoneMenu mod pages detected yet.\nOpen BoneMenu once, then return here.", DashboardTheme.TextDim);
            }
            else
            {
                // Rows start at y 98 and step down by 46, giving 98, 52, 6, -40 and -86 for a full
                // page, all above the pager at -132.
                float y = 98f;
                for (int i = 0; i < pageRows.Count; i++)
                {
                    string pageName = pageRows[i];
                    // `pageName` and `allowed` are captured per row. The click writes `!allowed`,
                    // and the page is rebuilt after every click, so the captured state matches
                    // what the row shows.
                    bool allowed = MilsimBoneMenuPolicy.IsAllowed(pageName);
                    CreatePanel($"BoneMenuRow_{i}", new Vector2(0, y), new Vector2(460, 38),
                        allowed ? DashboardTheme.Orange : DashboardTheme.PanelDark, allowed ? 0.34f : 0.24f);
                    CreateText($"BoneMenuName_{i}", new Vector2(-126, y), new Vector2(310, 28), 14f,
                        TextAlignmentOptions.Left, ShortLabel(pageName, 28), DashboardTheme.TextWhite);
                    // The label shows the current state, ALLOW or BLOCK. Allowed rows get an
                    // orange panel and an orange-tinted button.
                    GameObject allowButton = CreateButton($"BoneMenuAllow_{i}", new Vector2(172, y), new Vector2(100, 32),
                        allowed ? "ALLOW" : "BLOCK", 11f, () =>
                        {
                            MilsimBoneMenuPolicy.SetAllowed(pageName, !allowed, out _feedback);
                            ShowPagePreservingFeedback(PageId.MilsimBoneMenuWhitelist);
                        });
                    if (allowed)
                    {
                        TintButton(allowButton, DashboardTheme.Orange, 0.46f);
                    }
                    y -= 46f;
                }
            }
            // The pager stores the chosen page and rebuilds through `ShowPage`, not the
            // feedback-preserving variant.
            CreatePager("BoneMenuWhitelistPager", _boneMenuWhitelistPage, pageNames.Count,
                5, -132, page =>
                {
                    _boneMenuWhitelistPage = page;
                    ShowPage(PageId.MilsimBoneMenuWhitelist);
                });
            CreateText("BoneMenuWhitelistHint", new Vector2(0, -210), new Vector2(520, 72), 12.5f,
                TextAlignmentOptions.Center,
                "IN A FUSION LOBBY, BLOCKED MOD PAGES ARE HIDDEN AND CANNOT OPEN.\nOUTSIDE FUSION, ALL MOD PAGES ARE AVAILABLE, INCLUDING SOLO MATCHES.",
                DashboardTheme.TextDim);
            CreateFeedbackBar(-318f);
        }
        #endregion

        #region Brand

        /// <summary>
        /// One-shot loader for both brand textures. Later calls return at once, even if both loads
        /// failed.
        /// </summary>
        private static void EnsureBrandTextures()
        {
            if (_brandTexturesAttempted)
                return;

            _brandTexturesAttempted = true;
            _brandMark = LoadBrandTexture("GalriBexMarkLight.png");
            _brandWordmark = LoadBrandTexture("GalriBexWordmarkLight.png");
        }

        /// <summary>
        /// Reads an embedded resource named "DalvoRo.Resources." plus the file name. Returns null
        /// on any failure instead of throwing.
        /// </summary>
        private static Texture2D LoadBrandTexture(string name)
        {
            // Declared outside the `try` so the `catch` can destroy a texture created before
            // decoding failed.
            Texture2D texture = null;
            try
            {
                using Stream stream = Assembly.GetExecutingAssembly()
                    .GetManifestResourceStream("DalvoRo.Resources." + name);
                // A missing resource is turned into an exception, so every failure takes the same
                // log-and-return-null path.
                if (stream == null)
                    throw new FileNotFoundException(name);

                // `ImageConversion.LoadImage` needs a byte array, so the resource stream is copied
                // into memory first.
                using var encodedSource = new MemoryStream();
                stream.CopyTo(encodedSource);
                // The 2×2 size is only a starting point, because `LoadImage` resizes the texture
                // to the decoded image. The `true` argument marks the texture non-readable after
                // upload.
                texture = new Texture2D(2, 2, TextureFormat.RGBA32, false);
                if (!ImageConversion.LoadImage(texture, encodedSource.ToArray(), true))
                    throw new InvalidDataException(name);

                texture.name = name;
                texture.wrapMode = TextureWrapMode.Clamp;
                texture.filterMode = FilterMode.Bilinear;
                // `DontUnloadUnusedAsset` keeps the texture from being unloaded by unused-asset
                // cleanup while the static fields still hold it.
                texture.hideFlags = HideFlags.DontUnloadUnusedAsset;
                return texture;
            }
            catch (Exception ex)
            {
                if (texture != null)
                    UnityEngine.Object.Destroy(texture);
                MelonLogger.Warning("[GalriBex UI] Brand texture unavailable: " + ex.Message);
                return null;
            }
        }

        /// <summary>
        /// Returns false when no wordmark texture exists, so the caller can draw something else.
        /// Height keeps the image's aspect ratio: width 300 on a 1200×300 texture gives 75.
        /// </summary>
        private static bool CreateGalriBexWordmark(
            Vector2 pos,
            float width,
            Transform parent = null)
        {
            EnsureBrandTextures();
            if (_brandWordmark == null)
                return false;

            CreateBrandImage(
                "BrandGalriBexWordmark",
                pos,
                new Vector2(width, width * _brandWordmark.height / _brandWordmark.width),
                _brandWordmark,
                Color.white,
                1f,
                parent);
            return true;
        }

        /// <summary>
        /// Creates a non-raycast `RawImage` on the page's layer (0 if no page), parented to
        /// `_content` unless a parent is given. Position and size are multiplied by `_scale`.
        /// </summary>
        private static GameObject CreateBrandImage(
            string name,
            Vector2 pos,
            Vector2 size,
            Texture2D texture,
            Color color,
            float alpha,
            Transform parent = null)
        {
            var go = new GameObject(name)
            {
                layer = _page != null ? _page.layer : 0
            };
            go.transform.SetParent(parent != null ? parent : _content, false);

            var image = go.AddComponent<RawImage>();
            image.texture = texture;
            image.color = new Color(color.r, color.g, color.b, alpha);
            image.raycastTarget = false;

            RectTransform rect = image.rectTransform;
            rect.sizeDelta = size * _scale;
            rect.anchoredPosition = pos * _scale;
            return go;
        }

        /// <summary>
        /// With a texture, it is sized to the given height with matching width. Otherwise a drawn
        /// mark is built: a coffee disc, an orange outline square at 0.6 of the diameter, and a
        /// glyph at 0.46 of the square. For diameter 80 that is a 48 square and a font size of
        /// 22.08.
        /// </summary>
        private static void CreateGalriBexMark(Vector2 pos, float diameter, Transform parent = null)
        {
            EnsureBrandTextures();
            if (_brandMark != null)
            {
                CreateBrandImage(
                    "BrandGalriBexMark",
                    pos,
                    new Vector2(diameter * _brandMark.width / _brandMark.height, diameter),
                    _brandMark,
                    Color.white,
                    1f,
                    parent);
                return;
            }

            float squareSide = diameter * 0.6f;

            CreateBrandImage(
                "BrandSbDisc",
                pos,
                new Vector2(diameter, diameter),
                DashboardTheme.GetCircleTexture(false),
                DashboardTheme.Coffee,
                1f,
                parent);

            // The outline texture gets at least 2 pixels per side, even for very small diameters.
            int squarePixels = Mathf.Max(2, Mathf.RoundToInt(squareSide));
            CreateBrandImage(
                "BrandSbBadge",
                pos,
                new Vector2(squareSide, squareSide),
                DashboardTheme.GetOutlineTexture(squarePixels, squarePixels),
                DashboardTheme.Orange,
                1f,
                parent);

            TextMeshProUGUI glyph = CreateText(
                "BrandSbGlyph",
                pos + new Vector2(0, squareSide * 0.02f),
                new Vector2(squareSide, squareSide),
                squareSide * 0.46f,
                TextAlignmentOptions.Center,
                "<b>Sb</b>",
                DashboardTheme.Orange,
                parent);
            // Keeps the glyph from catching pointer rays, like the images above.
            if (glyph != null)
                glyph.raycastTarget = false;
        }

        /// <summary>
        /// Built only from the theme's ring texture and bold text in `VelmenixCream`, with no
        /// embedded texture. The text box is 0.86 by 0.5 of the diameter, with a font size of 0.235
        /// of the diameter.
        /// </summary>
        private static void CreateVelmenixMark(Vector2 pos, float diameter, Transform parent = null)
        {
            CreateBrandImage(
                "BrandVelmenixRing",
                pos,
                new Vector2(diameter, diameter),
                DashboardTheme.GetCircleTexture(true),
                VelmenixCream,
                1f,
                parent);

            TextMeshProUGUI mark = CreateText(
                "BrandVelmenixGlyph",
                pos,
                new Vector2(diameter * 0.86f, diameter * 0.5f),
                diameter * 0.235f,
                TextAlignmentOptions.Center,
                "<b>B.W.S</b>",
                VelmenixCream,
                parent);
            if (mark != null)
                mark.raycastTarget = false;
        }
        #endregion

        #region Open

        /// <summary>
        /// Only opens; there is no close branch.
        /// </summary>
        internal static void Toggle()
        {
            Open();
        }

        /// <summary>
        /// Medical opens its own quick menu, not a dashboard page.
        /// </summary>
        internal static void OpenMedical()
        {
            MedicalQuickMenu.Open();
        }

        internal static void OpenMap()
        {
            Open(PageId.MilsimMap);
        }

        internal static void Open()
        {
            Open(null);
        }

        /// <summary>
        /// Steps run in order: reset state, find the menu, choose the landing page, inject and show
        /// it, point `defaultPage` at it, open, and arm selection. Injection failures are only
        /// logged, while an open failure is rethrown after cleanup.
        /// </summary>
        private static void Open(PageId? requestedPage)
        {
            // Undoes any earlier `defaultPage` swap before this open makes a new one.
            RestoreDefaultPage(null);
            _selecting = false;
            _pendingOpenLanding = null;
            PopUpMenuView popUpMenu = GetPopUpMenu();
            // Unity's bool conversion also treats a destroyed menu as missing.
            if (!popUpMenu)
            {
                MelonLogger.Warning("[GalriBexUI] Dashboard: no pop-up menu available");
                return;
            }

            // Evaluated before `_hasOpenedDashboard` is set, so the first open passes false to
            // `ResolveOpenLandingPage` and later opens pass true.
            _pendingOpenLanding = requestedPage ?? GetDefaultLandingPage();
            _hasOpenedDashboard = true;
            PreferencesPanelView panel = popUpMenu.preferencesPanelView;
            if (panel)
            {
                try
                {
                    EnsureInjected(panel);
                    ApplyPendingOpenLanding();
                    // A negative index means the page was not found, and `defaultPage` is left as
                    // it was.
                    int pageIndex = FindOurPageIndex(panel);
                    if (pageIndex >= 0)
                    {
                        // The original is captured only while none is stored (-1), so repeated
                        // opens never record the dashboard's own index as the original.
                        if (_originalDefaultPage < 0)
                        {
                            _originalDefaultPage = panel.defaultPage;
                            _defaultPagePanel = panel;
                        }
                        panel.defaultPage = pageIndex;
                    }
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning($"[GalriBexUI] Dashboard pre-injection failed: {ex}");
                }
            }

            try
            {
                popUpMenu.BypassToPreferences();
            }
            catch
            {
                // On an open failure, the pending page and the `defaultPage` swap are undone
                // before the exception propagates, and selection stays disarmed.
                _pendingOpenLanding = null;
                RestoreDefaultPage(panel);
                throw;
            }

            // Selection is armed only after the menu opened without throwing. It is limited to 1.5
            // seconds of GalriBexClock time from now.
            _selecting = true;
            _selectDeadline = GalriBexClock.Now + 1.5f;
        }

        private static PageId GetDefaultLandingPage()
        {
            // `true` after the first successful menu lookup, letting the resolver tell a first
            // open from later ones.
            return ResolveOpenLandingPage(_hasOpenedDashboard);
        }

        /// <summary>
        /// Consumes the pending page once, right after injection, so the same landing is not
        /// applied again.
        /// </summary>
        private static void ApplyPendingOpenLanding()
        {
            if (!_pendingOpenLanding.HasValue)
                return;

            ShowPage(_pendingOpenLanding.Value);
            _pendingOpenLanding = null;
        }
        #endregion

        #region Lifecycle

        /// <summary>
        /// Runs on scene load. It restores the default page, nulls every scene reference, clears
        /// handler, button, label and page caches, resets paging and selection, and destroys the
        /// four overlay canvases.
        /// </summary>
        internal static void OnSceneReady()
        {
            RestoreDefaultPage(null);
            _page = null;
            _contentHost = null;
            _content = null;
            _activePageRoot = null;
            _contentRect = null;
            _contentCanvasGroup = null;
            _font = null;
            _statusText = null;
            _feedbackText = null;
            _statusProvider = null;
            _handlers.Clear();
            _buttons.Clear();
            _dynamicLabels.Clear();
            _pageCache.Clear();
            _activePageHandlers.Clear();
            _bodyDiagramBuilt = false;
            _regionWidgets.Clear();
            _patientCycleLabel = null;
            _regionCycleLabel = null;
            _keyboardValueText = null;
            _selecting = false;
            _pendingOpenLanding = null;
            // -1 means no captured original, so the next `Open` captures the new panel's value.
            _originalDefaultPage = -1;
            _teamBrowserPage = 0;
            _squadPage = 0;
            _pointsPage = 0;
            _respawnsPage = 0;
            _loadoutPage = 0;
            _playerEditLoadoutPage = 0;
            _selectedRosterPlayerId = 0;
            _selectedRosterPlayerName = "";
            _selectedPointId = 0;
            _medicalReturnPage = PageId.Home;
            _builtCloudUiVersion = -1;
            _confirmActionKey = "";
            _confirmActionUntil = -1f;
            _feedbackTactile = null;
            _feedbackAudio = null;
            ResetDashboardMotion();

            // Each canvas is destroyed only if present, and its child references are nulled with
            // it.
            if (_downTimerCanvas != null)
                UnityEngine.Object.Destroy(_downTimerCanvas);
            _downTimerCanvas = null;
            _downTimerBackdrop = null;
            _downTimerAccent = null;
            _downStateText = null;
            _downPromptText = null;
            _downTimerText = null;
            _downDetailText = null;

            if (_captureCanvas != null)
                UnityEngine.Object.Destroy(_captureCanvas);
            _captureCanvas = null;
            _captureText = null;

            if (_gameOverCanvas != null)
                UnityEngine.Object.Destroy(_gameOverCanvas);
            _gameOverCanvas = null;
            _gameOverText = null;
            _gameOverFlag = null;

            if (_runtimeNoticeCanvas != null)
                UnityEngine.Object.Destroy(_runtimeNoticeCanvas);
            _runtimeNoticeCanvas = null;
            _runtimeNoticeText = null;

            _cursorReticle = null;
            _cursorReticleRect = null;
            _cursorReticleRing = null;
            DestroyMapRuntime();
            _seenVehicleRequestIds.Clear();
            _seenTeamJoinRequestIds.Clear();
            _vehicleRequestNotice = "";
            _vehicleRequestNoticeUntil = -1f;
        }

        /// <summary>
        /// When the mod is off, the ready room is reset. Off or cinematic hides all four overlays
        /// without animation. Off also moves a visible dashboard to Settings unless it already
        /// shows Home, Misc or a settings page.
        /// </summary>
        internal static void OnRuntimeSettingsChanged()
        {
            if (!GalriBexRuntime.ModEnabled)
                ReadyRoomView.Reset();

            if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
            {
                HideTransientSurfaceImmediately(_downTimerMotion);
                HideTransientSurfaceImmediately(_captureMotion);
                HideTransientSurfaceImmediately(_gameOverMotion);
                HideTransientSurfaceImmediately(_runtimeNoticeMotion);
            }

            // `activeInHierarchy` limits the redirect to when the dashboard page is actually
            // showing.
            if (!GalriBexRuntime.ModEnabled && _page != null && _page.activeInHierarchy
                && _currentPage != PageId.Home && _currentPage != PageId.Misc && !IsSettingsPage(_currentPage))
            {
                ShowPage(PageId.Settings);
            }
        }
        #endregion
    }
}
