/*
 * Shows a world-space ready-room panel that takes the local player through choosing a team,
 * choosing a loadout, and readying up or deploying while a milsim session runs. Update runs every
 * frame. It polls the ready-room state four times a second, builds the canvas the first time it is
 * needed, and calls Refresh to sync text, visibility and which buttons can be pressed. It then
 * moves the panel to trail the head and turns controller presses into button clicks. Each button
 * sends a request to MilsimModule, and the confirmation tracker later checks that request against
 * the observed state. Reset destroys the whole canvas and clears all static state so the next
 * frame can rebuild it from nothing.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using MelonLoader;
using GalriBex.UI.Core;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Milsim;
using UnityEngine;
using UnityEngine.Rendering;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    /// <summary>
    /// All state is static, so there is only one panel at a time. Reset must run before a rebuild
    /// so the control list and slot arrays do not keep references to destroyed objects.
    /// </summary>
    internal static class ReadyRoomView
    {
        /// <summary>
        /// Selects the colour scheme in Paint. Raised is the default for selectable cards and
        /// navigation buttons.
        /// </summary>
        private enum ButtonKind { Raised, Primary, Ghost }
        /// <summary>
        /// Groups the pieces of one clickable control. Identity records what content the slot
        /// currently shows (a kit name, a spawn id or a team key), so a change can be detected and
        /// a stale click refused.
        /// </summary>
        private sealed class Control
        {
            internal RectTransform Rect; internal RawImage Fill; internal RawImage Outline; internal ButtonKind Kind;
            internal Button Button; internal ButtonHoverClick Feedback; internal TextMeshProUGUI Label; internal Action Click;
            internal bool Selected, Hovered; internal Color Tint; internal string Identity = "";
        }

        /// <summary>
        /// Rounded textures are keyed by pixel size, radius and border, and shared by every image
        /// with the same shape. Reset does not clear this cache, so entries outlive a rebuild.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> RoundedCache = new Dictionary<long, Texture2D>();
        /// <summary>
        /// A control's position in this list is its id for Hit and for the press capture, so
        /// creation order matters. Later entries win where controls overlap.
        /// </summary>
        private static readonly List<Control> Controls = new List<Control>();
        /// <summary>
        /// Holds one overlay copy of each font material, keyed by the source material's instance
        /// id. Reset destroys these copies.
        /// </summary>
        private static readonly Dictionary<int, Material> TextMaterials = new Dictionary<int, Material>();
        /// <summary>
        /// Slot i holds the team whose enum value is i + 1.
        /// </summary>
        private static readonly Control[] Teams = new Control[4];
        private static readonly Control[] Kits = new Control[3];
        private static readonly RawImage[] Flags = new RawImage[4];
        private static readonly TextMeshProUGUI[] TeamReasons = new TextMeshProUGUI[4];
        private static readonly RawImage[] TeamRails = new RawImage[4];
        private static readonly RawImage[] StepBars = new RawImage[3];
        private static readonly TextMeshProUGUI[] StepLabels = new TextMeshProUGUI[3];
        /// <summary>
        /// Tracks a controller press across frames and turns it into a click target. It is
        /// cancelled whenever the layout changes.
        /// </summary>
        private static readonly PanelPressCapture Capture = new PanelPressCapture();
        /// <summary>
        /// Compares the value the last request expected with the state later observed, and reports
        /// a rejection.
        /// </summary>
        private static readonly ReadyRoomConfirmation Confirmation = new ReadyRoomConfirmation();
        private static GameObject _root; private static RectTransform _rect; private static CanvasGroup _group; private static Camera _camera; private static Transform _rig;
        private static Material _surfaceMaterial; private static RawImage _previewCard;
        private static bool _tallTeams;
        private static Control _textSize, _motion;
        private static TextMeshProUGUI _title, _status, _summary, _preview, _pageLabel, _hint; private static Control _back, _next, _ready, _previous, _following, _manage, _cancel;
        private static readonly Control[] Spawns = new Control[3]; private static Control _spawn, _spawnPrevious, _spawnFollowing;
        private static TextMeshProUGUI _spawnPageLabel; private static int _spawnPage;
        private static RawImage _leftDot, _rightDot, _backdrop;
        /// <summary>
        /// _browse is the step the player went back to. It is honoured only while it is earlier
        /// than the real step.
        /// </summary>
        private static ReadyRoomState _state; private static ReadyRoomStep _step; private static ReadyRoomStep? _browse;
        /// <summary>
        /// _generation is bumped on every layout change so a press begun on an older layout cannot
        /// fire. _requestKind is 1 for team, 2 for kit and 3 for readiness.
        /// </summary>
        private static int _kitPage, _generation, _noticeId, _requestKind;
        /// <summary>
        /// _nextRefresh throttles state polling. _transitionAt is when the current fade-in began.
        /// </summary>
        private static float _nextRefresh, _transitionAt;
        /// <summary>
        /// Positions used by the live-ready layout, which moves Ready and Cancel down to make room
        /// for the spawn list.
        /// </summary>
        private const float DeployButtonHeight = 52f, DeployButtonY = -200f, NavigationButtonY = -264f, NavigationButtonHeight = 56f;
        /// <summary>
        /// _suspended is true while the native menu has focus and the panel is hidden.
        /// </summary>
        private static bool _largeText, _reducedMotion, _suspended;
        private static bool _networkSession;
        /// <summary>
        /// _session holds the match id the panel was built for. A different id forces a rebuild.
        /// </summary>
        private static string _message = "", _session = "";
        private static MelonPreferences_Category _prefs;
        private static MelonPreferences_Entry<bool> _largePref, _motionPref;
        /// <summary>
        /// The panel follows a smoothed head position and yaw, not the raw camera pose.
        /// </summary>
        private static Vector3 _followHeadTarget, _followHeadPosition;
        private static Quaternion _followFacingTarget;

        /// <summary>
        /// Produces a white texture whose alpha traces a rounded rectangle. A positive border gives
        /// only an outline ring.
        /// </summary>
        private static Texture2D RoundedTexture(Vector2 size, float radius, float border)
        {
            // Large borderless fills are drawn at half resolution and scaled back up by bilinear
            // filtering. For example, the 1000x800 backdrop becomes a 500x400 texture.
            var supersample = border <= 0f && Mathf.Max(size.x, size.y) > 600f ? 0.5f : 1f;
            var width = Mathf.Max(2, Mathf.RoundToInt(size.x * supersample));
            var height = Mathf.Max(2, Mathf.RoundToInt(size.y * supersample));
            // Packs width, height, and radius and border in quarter units into one long. For
            // example, radius 6 and border 2.5 become 24 and 10.
            var key = ((long)width << 40) | ((long)height << 24) | ((long)Mathf.RoundToInt(radius * 4f) << 12) | Mathf.RoundToInt(border * 4f);
            // A destroyed texture tests false in Unity, so the shape is generated again instead of
            // returning a dead entry.
            if (RoundedCache.TryGetValue(key, out var cached) && cached) return cached;
            // Clamps the radius to half the shorter side. A 6x110 rail with radius 3 keeps r = 3,
            // which gives fully round ends.
            var r = Mathf.Min(radius * supersample, Mathf.Min(width, height) * 0.5f);
            var strokeWidth = border * supersample;
            var halfWidth = width * 0.5f; var halfHeight = height * 0.5f;
            var pixels = new Color32[width * height];
            for (var y = 0; y < height; y++)
            {
                // qy is how far this pixel centre lies beyond the straight part of the vertical
                // edges. It is negative inside that band.
                var qy = Mathf.Abs(y + 0.5f - halfHeight) - (halfHeight - r);
                var row = y * width;
                for (var x = 0; x < width; x++)
                {
                    var qx = Mathf.Abs(x + 0.5f - halfWidth) - (halfWidth - r);
                    var outsideX = Mathf.Max(qx, 0f); var outsideY = Mathf.Max(qy, 0f);
                    // Rounded-box signed distance measured from pixel centres: negative inside,
                    // zero on the edge, positive outside.
                    var distance = Mathf.Sqrt(outsideX * outsideX + outsideY * outsideY) + Mathf.Min(Mathf.Max(qx, qy), 0f) - r;
                    // Alpha ramps across one pixel at the edge. A distance of -0.5 gives full
                    // alpha and +0.5 gives none.
                    var alpha = Mathf.Clamp01(0.5f - distance);
                    // Fades out pixels deeper inside than the stroke width, leaving a ring. With a
                    // 2.5 stroke, a distance of -1 stays opaque and -3 becomes transparent.
                    if (strokeWidth > 0f) { alpha *= Mathf.Clamp01((distance + strokeWidth) + 0.5f); }
                    pixels[row + x] = new Color32(255, 255, 255, (byte)Mathf.RoundToInt(alpha * 255f));
                }
            }
            var texture = new Texture2D(width, height, TextureFormat.RGBA32, false)
            {
                name = "GalriBex_ReadyRoomRounded", hideFlags = HideFlags.HideAndDontSave, wrapMode = TextureWrapMode.Clamp, filterMode = FilterMode.Bilinear
            };
            // Builds no mipmaps and drops the CPU copy of the pixels, so the texture cannot be
            // read back later.
            texture.SetPixels32(pixels); texture.Apply(false, true);
            RoundedCache[key] = texture;
            return texture;
        }

        /// <summary>
        /// Colours one control from its kind. live means the button can be pressed, and hover and
        /// pressed are passed as false when it cannot be.
        /// </summary>
        private static void Paint(Control c, bool live, bool hover, bool pressed)
        {
            Color fill = Color.clear, outline = Color.clear, text;
            switch (c.Kind)
            {
                case ButtonKind.Primary:
                    // A disabled primary button is orange blended mostly toward the background.
                    // Pressing darkens it and hovering lightens it.
                    fill = !live ? Color.Lerp(DashboardTheme.Orange, DashboardTheme.Coffee, 0.72f)
                        : pressed ? Color.Lerp(DashboardTheme.Orange, DashboardTheme.TextBlack, 0.20f)
                        : hover ? Color.Lerp(DashboardTheme.Orange, DashboardTheme.TextWhite, 0.16f)
                        : DashboardTheme.Orange;
                    text = live ? DashboardTheme.TextBlack : DashboardTheme.TextDim;
                    break;
                case ButtonKind.Ghost:
                    // Ghost fills ignore live, so only the text colour shows that the button is
                    // disabled.
                    fill = pressed ? DashboardTheme.ButtonBrownHot : hover ? DashboardTheme.ButtonBrown : DashboardTheme.Coffee;
                    outline = hover || pressed ? DashboardTheme.TextDim : DashboardTheme.OutlineGray;
                    text = !live ? Color.Lerp(DashboardTheme.TextDim, DashboardTheme.Coffee, 0.5f) : hover || pressed ? DashboardTheme.TextWhite : DashboardTheme.TextDim;
                    break;
                default:
                    fill = !live ? DashboardTheme.PanelDark
                        : pressed ? Color.Lerp(DashboardTheme.ButtonBrown, DashboardTheme.Orange, 0.35f)
                        : hover ? DashboardTheme.ButtonBrownHot : DashboardTheme.ButtonBrown;
                    // A selected raised card keeps an orange outline even when disabled, at half
                    // strength, so the current choice stays visible while input is blocked.
                    outline = c.Selected ? (live ? DashboardTheme.Orange : Color.Lerp(DashboardTheme.Orange, DashboardTheme.Coffee, 0.5f))
                        : hover ? DashboardTheme.OutlineGray : Color.clear;
                    text = live || c.Selected ? DashboardTheme.TextWhite : DashboardTheme.TextDim;
                    break;
            }
            // Writes a colour only when it differs, so repainting every frame does not mark the
            // graphics dirty each time.
            if (c.Fill.color != fill) c.Fill.color = fill;
            if (c.Outline.color != outline) c.Outline.color = outline;
            if (c.Label.color != text) c.Label.color = text;
        }

        internal static bool IsVisible => _root && _root.activeInHierarchy;

        /// <summary>
        /// Must run before Build. The text-size and motion toggles write to these preference
        /// entries, and the saved values seed the first layout.
        /// </summary>
        internal static void Init()
        {
            _prefs = MelonPreferences.CreateCategory("GalriBex_ReadyRoom");
            _largePref = _prefs.CreateEntry("LargeText", false);
            _motionPref = _prefs.CreateEntry("ReducedMotion", false);
            _largeText = _largePref.Value; _reducedMotion = _motionPref.Value;
        }

        /// <summary>
        /// Tears down everything Build created and bumps _generation so any press still being
        /// tracked is dropped.
        /// </summary>
        internal static void Reset()
        {
            Capture.Cancel(); Confirmation.Reset();
            // Deactivates the root before Destroy because Destroy only takes effect at the end of
            // the frame.
            if (_root) { _root.SetActive(false); UnityEngine.Object.Destroy(_root); }
            if (_surfaceMaterial) UnityEngine.Object.Destroy(_surfaceMaterial);
            // The rounded textures are left in their cache and are not destroyed here.
            foreach (var material in TextMaterials.Values) if (material) UnityEngine.Object.Destroy(material);
            TextMaterials.Clear();
            _surfaceMaterial = null; _root = null; _rect = null; _group = null; _camera = null; _rig = null; _backdrop = null;
            Controls.Clear();
            Array.Clear(Teams, 0, 4);
            Array.Clear(Kits, 0, 3);
            Array.Clear(Flags, 0, 4);
            Array.Clear(TeamReasons, 0, 4);
            Array.Clear(TeamRails, 0, 4);
            Array.Clear(StepBars, 0, 3);
            Array.Clear(StepLabels, 0, 3);
            _previewCard = null;
            _textSize = _motion = null;
            _state = null; _browse = null; _kitPage = 0; _nextRefresh = 0f;
            ResetSpawnChoices();
            _session = ""; _message = ""; _noticeId = 0; _suspended = false; _generation++;
        }

        internal static void Update()
        {
            // Any exception clears the panel and waits two seconds before the next rebuild
            // attempt. The assignment comes after Reset, which itself sets _nextRefresh to zero.
            try { UpdateCore(); } catch (Exception e) { Reset(); _nextRefresh = GalriBexClock.Unscaled + 2f; MelonLogger.Warning("[ReadyRoom] Presentation reset: " + e.Message); }
        }

        private static void UpdateCore()
        {
            // Outside an active, unfinished session with the mod enabled, the panel is removed and
            // nothing else runs.
            if (!GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive || MilsimModule.GameOverActive) { if (_root) Reset(); return; }
            var mainCamera = GalriBexPlayer.MainCamera;
            var rig = Player.RigManager;
            // Rebuilds when the camera or rig is lost or replaced, or when the match id differs
            // from the one the panel was built for.
            if (_root && (!mainCamera || !rig || _camera != mainCamera || _rig != rig.transform || (_session.Length > 0 && _session != MilsimModule.SessionMatchId))) Reset();
            if (_root && _session.Length == 0) _session = MilsimModule.SessionMatchId;
            var now = GalriBexClock.Unscaled;
            // State polling and Refresh run at most every 0.25 s. The pose and input code below
            // runs every frame.
            if (now >= _nextRefresh)
            {
                _nextRefresh = now + 0.25f; _state = MilsimModule.ReadReadyRoomState();
                // ShouldPresent is told whether a panel already exists, through the implicit bool
                // of the GameObject.
                if (!_state.ShouldPresent(_root)) { if (_root) Reset(); return; }
                // Without a camera or rig, the state is kept but building waits for a later poll.
                if (!mainCamera || !rig) return;
                if (!_root)
                {
                    _camera = mainCamera; _rig = rig.transform;
                    _session = MilsimModule.SessionMatchId;
                    _networkSession = FusionSyncModule.NetworkActive;
                    // Build must come before Recenter, which places _rect in front of the head.
                    Build(); Recenter();
                    DashboardView.GiveTeamChoiceFocus();
                }
                Refresh();
            }
            if (!_root) return;
            // Hiding the panel while the native UI has focus also cancels any capture, so a press
            // cannot carry over when the panel comes back.
            var suspended = DashboardView.NativeUiHasFocus;
            if (suspended != _suspended)
            {
                _suspended = suspended; Capture.Cancel(); _generation++; _root.SetActive(!suspended);
            }
            if (suspended) return;
            UpdateTeamChoicePose();
            // Fades in over 0.14 s after each layout change, with alpha running from 0.65 to 1.
            // For example, 0.07 s in gives 0.825. Clicks are accepted only once the fade is
            // complete.
            var reveal = _reducedMotion ? 1f : Mathf.Clamp01((GalriBexClock.Unscaled - _transitionAt) / 0.14f);
            _group.alpha = 0.65f + 0.35f * reveal;
            UpdateInput(reveal >= 1f);
        }

        /// <summary>
        /// Snaps the panel to face the current head direction and discards any press in progress.
        /// </summary>
        private static void Recenter()
        {
            if (!_root || !_camera) return;
            ResetTeamChoicePose();
            Capture.Cancel(); _generation++;
        }

        /// <summary>
        /// The canvas is 1000x890 units at a 0.00145 scale, about 1.45 m by 1.29 m in the world.
        /// Every control of every step is created once here, and Refresh shows or hides them.
        /// </summary>
        private static void Build()
        {
            _root = new GameObject("GalriBex_LocalReadyRoom") { hideFlags = HideFlags.HideAndDontSave, layer = 5 };
            _rect = _root.AddComponent<RectTransform>();
            _rect.sizeDelta = new Vector2(1000, 890); _rect.localScale = Vector3.one * 0.00145f;
            var canvas = _root.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.WorldSpace; canvas.worldCamera = _camera; canvas.sortingOrder = 125;
            _group = _root.AddComponent<CanvasGroup>();
            var shader = Shader.Find("UI/Default");
            // If the shader is missing, the images keep the default UI material and are not drawn
            // on top of the world.
            if (shader) { _surfaceMaterial = new Material(shader); OverlayMaterial(_surfaceMaterial); }
            _backdrop = Image(_root.transform, "Backdrop", new Vector2(0, -35), new Vector2(1000, 800), DashboardTheme.Coffee, 8); Image(_backdrop.transform, "Edge", Vector2.zero, new Vector2(1000, 800), DashboardTheme.OutlineGray, 8, 1.5f);
            // Three step headers 312 units apart, each with a bar and a label.
            for (var index = 0; index < 3; index++)
            {
                var x = -312 + index * 312;
                StepBars[index] = Image(_root.transform, "Step", new Vector2(x, 336), new Vector2(296, 4), DashboardTheme.OutlineGray, 2);
                StepLabels[index] = Text(_root.transform, new Vector2(x, 312), new Vector2(296, 30), 17, TextAlignmentOptions.Left);
            }
            _title = Text(_root.transform, new Vector2(-170, 262), new Vector2(580, 50), 32, TextAlignmentOptions.Left);
            _title.fontStyle = FontStyles.Bold;
            _summary = Text(_root.transform, new Vector2(290, 262), new Vector2(340, 50), 18, TextAlignmentOptions.Right); _summary.color = DashboardTheme.TextDim;
            _status = Text(_root.transform, new Vector2(0, 208), new Vector2(920, 52), 19, TextAlignmentOptions.Left); _status.color = DashboardTheme.TextDim;
            Image(_root.transform, "Rule", new Vector2(0, 172), new Vector2(920, 2), DashboardTheme.OutlineGray);
            for (var index = 0; index < 4; index++)
            {
                // The slot is copied into a local so each lambda captures its own index instead of
                // the loop variable.
                var slot = index;
                // The first positions form a 2x2 grid. Refresh moves the cards again depending on
                // how many teams are active.
                var pos = new Vector2(index % 2 == 0 ? -234 : 234, index < 2 ? 82 : -80);
                Teams[index] = Button(pos, new Vector2(452, 150), "", () => ChooseTeam((MilsimTeam)(slot + 1)));
                TeamRails[index] = Image(Teams[index].Rect, "Faction", new Vector2(-209, 0), new Vector2(6, 110), Color.white, 3);
                Flags[index] = Image(Teams[index].Rect, "Flag", new Vector2(-142, 18), new Vector2(96, 60), Color.white);
                Teams[index].Label.alignment = TextAlignmentOptions.Left;
                TeamReasons[index] = Text(Teams[index].Rect, new Vector2(8, -48), new Vector2(396, 34), 16, TextAlignmentOptions.Left); TeamReasons[index].color = DashboardTheme.TextDim;
                LayoutTeam(index, false);
            }
            _tallTeams = false;
            for (var index = 0; index < 3; index++)
            {
                var slot = index;
                // Three kit rows per page. The slot index is resolved against the current page
                // when the row is clicked.
                Kits[index] = Button(new Vector2(0, 112 - index * 108), new Vector2(920, 96), "", () => ChooseKit(slot));
                Kits[index].Label.alignment = TextAlignmentOptions.Left; Kits[index].Label.rectTransform.sizeDelta = new Vector2(872, 84);
                Size(Kits[index].Label, 21);
            }
            _previewCard = Image(_root.transform, "Summary", new Vector2(0, 70), new Vector2(920, 160), DashboardTheme.ButtonBrown, 6);
            _preview = Text(_previewCard.transform, Vector2.zero, new Vector2(872, 140), 21, TextAlignmentOptions.Left);
            // The Ready button is also the Deploy button. Refresh changes its label and position
            // with the state.
            _ready = Button(new Vector2(0, -66f), new Vector2(920, DeployButtonHeight), "READY", Ready, ButtonKind.Primary); Size(_ready.Label, 24); _ready.Label.fontStyle = FontStyles.Bold;
            _cancel = Button(new Vector2(0, -150), new Vector2(280, DeployButtonHeight), "Cancel readiness", CancelReady, ButtonKind.Ghost);
            // Page changes only move the index. Refresh clamps _kitPage to the valid range.
            _previous = Button(new Vector2(-370, -196), new Vector2(180, DeployButtonHeight), "Previous", () => { _kitPage--; SurfaceChanged(); }, ButtonKind.Ghost);
            _following = Button(new Vector2(370, -196), new Vector2(180, DeployButtonHeight), "Next", () => { _kitPage++; SurfaceChanged(); }, ButtonKind.Ghost);
            _pageLabel = Text(_root.transform, new Vector2(0, -196), new Vector2(240, 44), 19, TextAlignmentOptions.Center); _pageLabel.color = DashboardTheme.TextDim;
            _back = Button(new Vector2(-310, NavigationButtonY), new Vector2(300, NavigationButtonHeight), "Back to team", Back);
            _next = Button(new Vector2(310, NavigationButtonY), new Vector2(300, NavigationButtonHeight), "Continue", () => { _browse = null; SurfaceChanged(); });
            // Shares its position with _next. Refresh picks which of the two is shown from the
            // step and live state.
            _spawn = Button(new Vector2(310, NavigationButtonY), new Vector2(300, NavigationButtonHeight), "Automatic spawn", AutomaticSpawn, ButtonKind.Ghost);
            BuildSpawnChoices();
            Image(_root.transform, "Rule", new Vector2(0, -312), new Vector2(920, 2), DashboardTheme.OutlineGray);
            Button(new Vector2(-374, -360), new Vector2(172, 48), "Recenter", Recenter, ButtonKind.Ghost);
            Button(new Vector2(-187, -360), new Vector2(172, 48), "Settings", DashboardView.OpenReadyRoomSettings, ButtonKind.Ghost);
            // The toggles save their preference at once and force a new layout so the font scale
            // and motion settings apply.
            _textSize = Button(new Vector2(0, -360), new Vector2(172, 48), "", () =>
            {
                _largeText = !_largeText; _largePref.Value = _largeText; _prefs.SaveToFile(false); SurfaceChanged();
            }, ButtonKind.Ghost);
            _motion = Button(new Vector2(187, -360), new Vector2(172, 48), "", () =>
            {
                _reducedMotion = !_reducedMotion; _motionPref.Value = _reducedMotion; _prefs.SaveToFile(false); SurfaceChanged();
            }, ButtonKind.Ghost);
            _manage = Button(new Vector2(374, -360), new Vector2(172, 48), "Host tools", DashboardView.OpenReadyRoomManagement, ButtonKind.Ghost);
            _hint = Text(_root.transform, new Vector2(0, -408), new Vector2(920, 30), 15, TextAlignmentOptions.Center); _hint.color = DashboardTheme.TextDim;
            // The pointer dots are created last so they draw above every control.
            _leftDot = Image(_root.transform, "LeftPointer", Vector2.zero, new Vector2(14, 14), DashboardTheme.Orange, 7);
            _rightDot = Image(_root.transform, "RightPointer", Vector2.zero, new Vector2(14, 14), DashboardTheme.TextWhite, 7);
            SurfaceChanged();
        }

        /// <summary>
        /// Marks the layout as changed. It cancels the press, invalidates older generations,
        /// restarts the fade, and forces a state read on the next frame.
        /// </summary>
        private static void SurfaceChanged() { Capture.Cancel(); _generation++; _transitionAt = GalriBexClock.Unscaled; _nextRefresh = 0f; }
        /// <summary>
        /// Brings every visible element in line with _state and the module's current selections.
        /// Changing the step, the card layout or a slot's content calls SurfaceChanged.
        /// </summary>
        private static void Refresh()
        {
            var actual = _state.Step;
            // Going back is honoured only toward an earlier step. For example, with the real step
            // at Ready and _browse at Kit, the Kit page is shown.
            var desired = _browse.HasValue && _browse.Value < actual ? _browse.Value : actual;
            // While a request is pending or a countdown or deployment is running, the real step is
            // always shown.
            if (_state.Pending || _state.Countdown || _state.Deploying) desired = actual;
            if (desired != _step) { _step = desired; SurfaceChanged(); }
            var selectedTeam = MilsimModule.ReadyRoomTeam;
            var selectedKit = MilsimModule.ReadyRoomKit;
            // The expected value follows the last request type: the team number, the kit name, or
            // the ready flag as text.
            var expectedValue = _requestKind == 1 ? ((int)selectedTeam).ToString() : _requestKind == 2 ? selectedKit : _state.Ready.ToString();
            Confirmation.Observe(expectedValue, _state.Pending);
            // A rejection adds its generic message only when no other message is already shown.
            if (Confirmation.State == ConfirmationState.Rejected && string.IsNullOrEmpty(_message))
                _message = "Host did not confirm the request. Review your selection and try again.";
            var notice = MilsimModule.ReadyRoomNotice;
            // Notices are shown only when their id is higher than the last one seen, so each is
            // shown at most once.
            if (notice != null && notice.Id > _noticeId) { _noticeId = notice.Id; _message = notice.Text; }
            // Local sessions always count as ready. A networked session also needs the sync layer
            // active, controllable and able to send, and the local player must either manage the
            // session or have seen a host peer within the timeout.
            var networkReady = !_networkSession || (FusionSyncModule.NetworkActive && FusionSyncModule.ControlEnabled &&
                FusionSyncModule.NetworkSendReady && (MilsimModule.CanManage || FusionSyncModule.Peers.Any(p =>
                    p.IsHost && GalriBexClock.Now - p.ReliableLastSeenTime <= FusionSyncModule.PeerTimeout)));
            // blocked disables almost every action, but the cancel button has its own rule below.
            var blocked = _state.Pending || _state.Countdown || _state.Deploying || _state.Approval || !networkReady;
            var stepIndex = _step == ReadyRoomStep.Team ? 0 : _step == ReadyRoomStep.Kit ? 1 : 2;
            Set(_title, stepIndex == 0 ? "Choose a team" : stepIndex == 1 ? "Choose a loadout" : _state.Live ? "Ready to deploy" : "Ready up");
            for (var i = 0; i < 3; ++i)
            {
                Set(StepLabels[i], (i + 1) + "  ·  " + (i == 0 ? "Team" : i == 1 ? "Loadout" : _state.Live ? "Deploy" : "Ready"));
                StepLabels[i].color = i == stepIndex ? DashboardTheme.TextWhite : i < stepIndex ? DashboardTheme.TextDim : Color.Lerp(DashboardTheme.TextDim, DashboardTheme.Coffee, 0.45f);
                StepBars[i].color = i == stepIndex ? DashboardTheme.Orange : i < stepIndex ? DashboardTheme.TextDim : DashboardTheme.OutlineGray;
            }
            Set(_status, !networkReady ? "Synchronization unavailable — open Settings to reconnect or leave."
                : _state.Status + (!string.IsNullOrEmpty(_message) ? "\n" + _message : ""));
            Set(_summary, !_state.HasTeam ? "Ready Room" : UiFormat.Literal(selectedTeam.DisplayName()) + (_state.HasKit ? "  ·  " + UiFormat.Literal(selectedKit) : ""));
            var roster = MilsimModule.GetRoster();
            var visibleTeams = 0;
            for (var index = 0; index < 4; index++)
                if (MilsimFactions.IsActive((MilsimTeam)(index + 1))) visibleTeams++;
            var tallTeams = visibleTeams <= 2; // two cards need the larger,
            if (tallTeams != _tallTeams) // single-line layout; three/four stay compact
            {
                _tallTeams = tallTeams;
                for (var i = 0; i < 4; i++) LayoutTeam(i, tallTeams);
                SurfaceChanged();
            }
            // Active teams are packed into consecutive slots. If only teams 1 and 3 are active,
            // they sit at x -234 and 234 on the tall row at y -30.
            var visibleIndex = 0;
            for (var index = 0; index < 4; index++)
            {
                var candidate = (MilsimTeam)(index + 1); var show = MilsimFactions.IsActive(candidate) && _step == ReadyRoomStep.Team;
                Teams[index].Rect.gameObject.SetActive(show); if (!show) continue;
                var visualSlot = visibleIndex++;
                // A lone active team is centred.
                var pos = new Vector2(visibleTeams == 1 ? 0 : visualSlot % 2 == 0 ? -234 : 234,
                    tallTeams ? -30 : visualSlot < 2 ? 82 : -80);
                if (Teams[index].Rect.anchoredPosition != pos) Teams[index].Rect.anchoredPosition = pos;
                var available = MilsimModule.ReadyRoomTeamAvailable(candidate, out var reason);
                var count = roster.Count(r => r.Team == candidate); var cap = MilsimFactions.GetTeamLimit(candidate);
                var identity = candidate.DisplayName() + "|" + MilsimFactions.GetFlagCode(candidate);
                // A change of name or flag for a slot counts as a layout change, so a press on the
                // old card is dropped.
                if (Teams[index].Identity != identity) { Teams[index].Identity = identity; SurfaceChanged(); }
                Teams[index].Selected = selectedTeam == candidate; Teams[index].Tint = candidate.TeamColor();
                Teams[index].Button.interactable = available && !blocked; TeamRails[index].color = candidate.TeamColor();
                // A team limit of 0 or less is shown as unlimited.
                Set(Teams[index].Label, UiFormat.Literal(candidate.DisplayName()) + (selectedTeam == candidate ? "  ✓" : "") + "\n<size=72%><color=#A8B1B7>" + count + " / " + (cap > 0 ? cap.ToString() : "∞") + "</color></size>");
                Set(TeamReasons[index], !available ? reason : MilsimModule.IsTeamLocked(candidate) ? "Locked for reviewed requests • direct joining allowed" : "Available");
                var texture = MilsimFlags.GetTexture(MilsimFactions.GetFlagCode(candidate));
                // When no flag texture is found, the flag area becomes a block of the team colour.
                Flags[index].texture = texture ? (Texture)texture : Texture2D.whiteTexture;
                Flags[index].color = texture ? Color.white : candidate.TeamColor();
            }
            // The kit list is read only on the Kit step. Other steps page over an empty list.
            var kits = _step == ReadyRoomStep.Kit ? MilsimLoadouts.GetPresetNames(selectedTeam).ToList() : new List<string>();
            // Rounds up to whole pages of three, with at least one. For example, 7 kits give 3
            // pages.
            var pages = Math.Max(1, (kits.Count + 2) / 3);
            // Clamps the page after the list shrinks or a page button goes past either end.
            _kitPage = Math.Max(0, Math.Min(_kitPage, pages - 1));
            for (var slot = 0; slot < 3; slot++)
            {
                var index = _kitPage * 3 + slot; var show = _step == ReadyRoomStep.Kit && index < kits.Count;
                Kits[slot].Rect.gameObject.SetActive(show); if (!show) continue;
                var kit = kits[index];
                if (Kits[slot].Identity != kit) { Kits[slot].Identity = kit; SurfaceChanged(); }
                // A kit is offered only if the module allows it for this player and team and it
                // contains at least one item.
                var available = MilsimModule.CanUseLoadout(MilsimModule.GetLocalPlatformId(), selectedTeam, kit, out var reason) && MilsimLoadouts.GetPresetItemCount(kit, selectedTeam) > 0;
                var count = MilsimModule.GetLoadoutUserCount(selectedTeam, kit); var limit = MilsimLoadouts.GetPresetPlayerLimit(kit, selectedTeam);
                Kits[slot].Selected = string.Equals(kit, selectedKit, StringComparison.OrdinalIgnoreCase); Kits[slot].Button.interactable = available && !blocked;
                var items = MilsimLoadouts.GetPresetItemPreview(kit, selectedTeam, _largeText ? 2 : 3);
                // If the kit is unavailable but the reason reads "Ready", the cause is an empty
                // kit, and the row says so.
                Set(Kits[slot].Label, UiFormat.Literal(kit) + (Kits[slot].Selected ? "  ✓" : "") + "<color=#A8B1B7>  •  " + count + "/" + (limit > 0 ? limit.ToString() : "∞") + "</color>\n<size=80%><color=#A8B1B7>" + (available ? items : reason == "Ready" ? "Empty kit — ask the host" : reason) + "</color></size>");
            }
            // The preview card shows the summary on the Ready step. On the Kit step it shows a
            // notice only when the faction has no kits.
            _previewCard.gameObject.SetActive(_step == ReadyRoomStep.Ready || (_step == ReadyRoomStep.Kit && kits.Count == 0));
            // Live-ready is the compact layout for joining a running match. The preview shrinks
            // and moves up to leave room for the spawn list.
            var liveReady = _step == ReadyRoomStep.Ready && _state.Live;
            _previewCard.rectTransform.anchoredPosition = liveReady ? new Vector2(0, 122) : new Vector2(0, 70);
            _previewCard.rectTransform.sizeDelta = liveReady ? new Vector2(920, 84) : new Vector2(920, 160);
            _preview.rectTransform.sizeDelta = liveReady ? new Vector2(872, 76) : new Vector2(872, 140);
            Size(_preview, liveReady ? 18 : 21);
            Set(_preview, _step == ReadyRoomStep.Kit ? "No kits available. Ask the host to configure this faction." : liveReady
                ? "Spawn: " + UiFormat.Literal(MilsimModule.GetLateJoinSpawnName()) + (MilsimModule.SelectedLocalSpawnId == 0 ? " (Automatic)" : " (Selected)") + "\n" + MilsimModule.GetLateJoinTicketStatus() + " · " + MilsimLoadouts.GetPresetItemPreview(selectedKit, selectedTeam, 2)
                : MilsimLoadouts.GetPresetItemPreview(selectedKit, selectedTeam, 6));
            RefreshSpawnChoices(liveReady, blocked);
            _ready.Rect.anchoredPosition = new Vector2(0, liveReady ? DeployButtonY : -66f);
            _cancel.Rect.anchoredPosition = new Vector2(0, liveReady ? NavigationButtonY : -150f);
            _ready.Rect.gameObject.SetActive(_step == ReadyRoomStep.Ready);
            Set(_ready.Label, _state.Countdown ? "DEPLOYING IN " + Mathf.CeilToInt(MilsimModule.LateJoinCountdownRemaining) :
                _state.Deploying ? "DEPLOYMENT IN PROGRESS" :
                _state.Ready && !_state.Live ? "WAITING FOR HOST" : _state.RecoveryRequired ? "RETRY DEPLOYMENT" : _state.Live ? "DEPLOY" : "READY");
            // Ready needs input not blocked. In a live match it also needs CanDeploy. Once the
            // player is ready, the button stays usable only in a live match, where it deploys.
            _ready.Button.interactable = !blocked &&
                (!_state.Live || _state.CanDeploy) && (!_state.Ready || _state.Live);
            _cancel.Rect.gameObject.SetActive(_step == ReadyRoomStep.Ready && _state.Ready);
            // Cancel stays usable during a countdown even though blocked is set, as long as no
            // request is pending and the network is ready.
            _cancel.Button.interactable = !blocked || (_state.Countdown && !_state.Pending && networkReady);
            _back.Rect.gameObject.SetActive(_step != ReadyRoomStep.Team);
            Set(_back.Label, _step == ReadyRoomStep.Ready ? "Back to loadout" : "Back to team");
            _back.Button.interactable = !blocked;
            // Continue appears only after the player has gone back from the real step.
            _next.Rect.gameObject.SetActive(_step < actual);
            _next.Button.interactable = !blocked;
            _spawn.Rect.gameObject.SetActive(_step == ReadyRoomStep.Ready && _state.Live);
            _spawn.Button.interactable = !blocked;
            _manage.Rect.gameObject.SetActive(MilsimModule.CanEditServerSetup);
            _previous.Rect.gameObject.SetActive(_step == ReadyRoomStep.Kit && pages > 1);
            _following.Rect.gameObject.SetActive(_step == ReadyRoomStep.Kit && pages > 1);
            // Previous and Next each disable at their end of the page range.
            _previous.Button.interactable = _kitPage > 0 && !blocked; _following.Button.interactable = _kitPage + 1 < pages && !blocked;
            _pageLabel.gameObject.SetActive(_step == ReadyRoomStep.Kit && pages > 1);
            Set(_pageLabel, (_kitPage + 1) + " / " + pages);
            Set(_textSize.Label, _largeText ? "Text: Large" : "Text: Normal");
            Set(_motion.Label, _reducedMotion ? "Motion: Reduced" : "Motion: Full");
            Set(_hint, "Native menu remains available");
        }

        /// <summary>
        /// Choosing the team already held sends no request. It only returns the view to the real
        /// step.
        /// </summary>
        private static void ChooseTeam(MilsimTeam team)
        {
            if (MilsimModule.ReadyRoomTeam == team) { _browse = null; SurfaceChanged(); return; }
            _requestKind = 1;
            Request(((int)team).ToString(), MilsimModule.SelectNextTeam(team, out var reason), reason);
        }

        /// <summary>
        /// Reads the kit list again and checks that the slot still shows the kit the player saw. If
        /// the list changed since the last refresh, the click is refused.
        /// </summary>
        private static void ChooseKit(int slot)
        {
            var kits = MilsimLoadouts.GetPresetNames(MilsimModule.ReadyRoomTeam).ToList();
            var index = _kitPage * 3 + slot;
            if (index >= kits.Count || kits[index] != Kits[slot].Identity)
            {
                _message = "Kit list changed. Select again."; SurfaceChanged(); return;
            }
            _requestKind = 2;
            Request(kits[index], MilsimModule.SelectNextLoadout(kits[index], out var reason), reason);
        }

        /// <summary>
        /// A player who is already ready in an active session deploys. Anyone else marks themselves
        /// ready. Both paths expect the ready flag to read true.
        /// </summary>
        private static void Ready()
        {
            _requestKind = 3;
            var result = MilsimModule.IsLocalReady() && MilsimModule.SessionActive ? MilsimModule.DeploySelected(out _message) :
                MilsimModule.SetLocalReady(true, out _message);
            Request(true.ToString(), result, _message);
        }

        private static void CancelReady() { _requestKind = 3; Request(false.ToString(), MilsimModule.SetLocalReady(false, out var reason), reason); }

        /// <summary>
        /// Starts confirmation tracking. A send that fails shows its reason at once instead of
        /// waiting for a rejection.
        /// </summary>
        private static void Request(string expected, bool sent, string reason)
        {
            Confirmation.Begin(expected, sent); _message = sent ? "" : reason; _browse = null; SurfaceChanged();
        }

        /// <summary>
        /// From Ready the view goes back to Kit, and from any other step it goes back to Team.
        /// </summary>
        private static void Back() { _browse = _step == ReadyRoomStep.Ready ? ReadyRoomStep.Kit : ReadyRoomStep.Team; SurfaceChanged(); }

        /// <summary>
        /// Runs every frame. It paints hover and press states, and fires a click only after
        /// checking the click against freshly read state.
        /// </summary>
        private static void UpdateInput(bool enabled)
        {
            if (!Player.ControllersExist)
            {
                Capture.Cancel();
                _leftDot.gameObject.SetActive(false);
                _rightDot.gameObject.SetActive(false);
                return;
            }
            var leftDown = false; var rightDown = false;
            if (Player.ControllersExist) { leftDown = Player.LeftController?._primaryInteractionButton ?? false; rightDown = Player.RightController?._primaryInteractionButton ?? false; }
            var leftHit = Hit(false, _leftDot); var rightHit = Hit(true, _rightDot);
            // Presses count only once the fade is complete and the native menu does not have
            // focus. A target of 0 or more is the control index to activate.
            var target = Capture.Update(leftDown, rightDown, leftHit, rightHit, _generation, enabled && !DashboardView.NativeUiHasFocus);
            for (var index = 0; index < Controls.Count; index++)
            {
                var control = Controls[index];
                if (!control.Rect || !control.Rect.gameObject.activeInHierarchy) continue;
                var hover = leftHit == index || rightHit == index;
                // The hover feedback sound plays once, when the pointer first enters a control
                // that can be pressed.
                if (hover && !control.Hovered && control.Button.interactable && enabled) control.Feedback?.HIGHLIGHT();
                control.Hovered = hover;
                var interactable = control.Button.interactable;
                Paint(control, interactable, hover && interactable, interactable && Capture.Target == index);
            }
            if (target < 0) return;
            // Re-reads the state and refreshes before acting. If Refresh changes the layout,
            // _generation moves on and the click is dropped.
            var generation = _generation;
            _state = MilsimModule.ReadReadyRoomState();
            if (!_state.ShouldPresent(true)) { Reset(); return; }
            Refresh();
            if (generation != _generation) return;
            var selected = Controls[target];
            // The refresh may have disabled or hidden the target, so its state is checked again
            // before the click runs.
            if (!selected.Button.interactable || !selected.Rect.gameObject.activeInHierarchy) return;
            selected.Feedback?.CLICK(); selected.Click();
        }

        /// <summary>
        /// Returns the index of the topmost pressable control under one controller's pointer, or
        /// -1, and places that controller's dot at the hit point.
        /// </summary>
        private static int Hit(bool right, RawImage dot)
        {
            if (!DashboardView.TryControllerPanelHit(_rect, right, out var world)) { dot.gameObject.SetActive(false); return -1; }
            var local = _rect.InverseTransformPoint(world);
            // These local bounds cover the backdrop with a small margin. Hits outside them hide
            // the dot.
            var onPanel = Mathf.Abs(local.x) <= 500 && local.y >= -440 && local.y <= 370;
            dot.gameObject.SetActive(onPanel); dot.rectTransform.anchoredPosition = new Vector2(local.x, local.y);
            if (!onPanel) return -1;
            // Walks the list in reverse so later-created controls win where they overlap.
            for (var index = Controls.Count - 1; index >= 0; index--)
            {
                var control = Controls[index];
                if (!control.Rect.gameObject.activeInHierarchy || !control.Button.interactable) continue;
                if (control.Rect.rect.Contains(control.Rect.InverseTransformPoint(world))) return index;
            }
            return -1;
        }

        /// <summary>
        /// Rounded images use a cached texture and plain ones use the shared white texture.
        /// Raycasts are turned off because hits are tested by hand.
        /// </summary>
        private static RawImage Image(Transform parent, string name, Vector2 position, Vector2 size, Color color,
            float radius = 0, float border = 0)
        {
            var go = new GameObject(name) { layer = 5 }; go.transform.SetParent(parent, false);
            var image = go.AddComponent<RawImage>(); image.texture = radius > 0 ? RoundedTexture(size, radius, border) : Texture2D.whiteTexture;
            image.color = color; image.raycastTarget = false; if (_surfaceMaterial) image.material = _surfaceMaterial;
            image.rectTransform.sizeDelta = size; image.rectTransform.anchoredPosition = position;
            return image;
        }

        private static TextMeshProUGUI Text(Transform parent, Vector2 position, Vector2 size, float font, TextAlignmentOptions align = TextAlignmentOptions.Center)
        {
            var go = new GameObject("Label") { layer = 5 }; go.transform.SetParent(parent, false);
            var text = go.AddComponent<TextMeshProUGUI>(); text.font = DashboardTheme.GetFont();
            // Every label using the same font shares one overlay copy of its material.
            if (text.fontSharedMaterial)
            {
                var id = text.fontSharedMaterial.GetInstanceID();
                if (!TextMaterials.TryGetValue(id, out var material)) { material = new Material(text.fontSharedMaterial); OverlayMaterial(material); TextMaterials.Add(id, material); }
                text.fontSharedMaterial = material;
            }
            text.isOverlay = true; text.rectTransform.sizeDelta = size; text.rectTransform.anchoredPosition = position;
            // The size is fixed, with no auto-sizing. fontSizeMin keeps the base size, which Set
            // scales.
            text.fontSize = font; text.fontSizeMin = font; text.fontSizeMax = font;
            text.enableWordWrapping = true; text.overflowMode = TextOverflowModes.Ellipsis; text.alignment = align;
            text.color = DashboardTheme.TextWhite; text.raycastTarget = false;
            LocalizationText.Prepare(text, "");
            return text;
        }

        /// <summary>
        /// Every button is a child of the root. It is added to Controls, and its list index becomes
        /// its hit id.
        /// </summary>
        private static Control Button(Vector2 position, Vector2 size, string label, Action click, ButtonKind kind = ButtonKind.Raised)
        {
            var buttonImage = Image(_root.transform, label, position, size, DashboardTheme.ButtonBrown, 6);
            var button = buttonImage.gameObject.AddComponent<Button>(); button.targetGraphic = buttonImage;
            // Unity navigation and transitions are turned off because Paint controls every visual
            // state.
            var buttonNav = button.navigation; buttonNav.mode = Navigation.Mode.None; button.navigation = buttonNav;
            button.transition = Selectable.Transition.None;
            // Ghost buttons get a thinner outline than raised and primary buttons.
            var outline = Image(buttonImage.transform, "Outline", Vector2.zero, size, Color.clear, 6, kind == ButtonKind.Ghost ? 1.5f : 2.5f);
            var control = new Control { Rect = buttonImage.rectTransform, Fill = buttonImage, Outline = outline, Kind = kind, Button = button, Click = click,
                Label = Text(buttonImage.transform, Vector2.zero, size - new Vector2(24, 10), kind == ButtonKind.Ghost ? 17 : 21, TextAlignmentOptions.Center),
                Feedback = DashboardView.ReadyRoomFeedback(buttonImage.gameObject), Tint = DashboardTheme.HealthGood };
            Controls.Add(control);
            Set(control.Label, label);
            Paint(control, true, false, false);
            return control;
        }

        /// <summary>
        /// Switches a team card between the tall layout, which Refresh uses for one or two active
        /// teams, and the compact grid card.
        /// </summary>
        private static void LayoutTeam(int i, bool tall)
        {
            var value = Teams[i]; var size = new Vector2(452, tall ? 320 : 150); var rail = new Vector2(6, size.y - 40);
            value.Rect.sizeDelta = size;
            value.Fill.texture = RoundedTexture(size, 6, 0);
            value.Outline.rectTransform.sizeDelta = size;
            value.Outline.texture = RoundedTexture(size, 6, 2.5f);
            TeamRails[i].rectTransform.sizeDelta = rail;
            TeamRails[i].texture = RoundedTexture(rail, 3, 0);
            Flags[i].rectTransform.anchoredPosition = tall ? new Vector2(-94, 72) : new Vector2(-142, 18);
            Flags[i].rectTransform.sizeDelta = tall ? new Vector2(192, 120) : new Vector2(96, 60);
            value.Label.rectTransform.anchoredPosition = tall ? new Vector2(8, -44) : new Vector2(62, 18);
            value.Label.rectTransform.sizeDelta = tall ? new Vector2(396, 84) : new Vector2(296, 76); Size(value.Label, tall ? 28 : 24);
            TeamReasons[i].rectTransform.anchoredPosition = tall ? new Vector2(8, -116) : new Vector2(8, -48);
        }

        /// <summary>
        /// Also sets fontSizeMin, which Set uses as the base size for scaling.
        /// </summary>
        private static void Size(TextMeshProUGUI text, float font) { text.fontSize = font; text.fontSizeMin = font; text.fontSizeMax = font; }

        /// <summary>
        /// Translates the value and rewrites the text only when it changed. It then reapplies the
        /// large-text scale from fontSizeMin, so a 21 base becomes 24.36.
        /// </summary>
        private static void Set(TextMeshProUGUI text, string value)
        {
            value = LocalizationModule.T(value ?? "");
            if (text.text != value) { LocalizationText.Prepare(text, value); text.text = value; }
            var stress = _largeText ? 1.16f : 1f; text.fontSize = text.fontSizeMin * stress;
        }

        /// <summary>
        /// ZTest Always and the transparent queue make the panel draw over world geometry instead
        /// of being hidden by it.
        /// </summary>
        private static void OverlayMaterial(Material material)
        {
            material.hideFlags = HideFlags.HideAndDontSave; material.renderQueue = 3000;
            material.SetInt("unity_GUIZTestMode", (int)CompareFunction.Always);
            if (material.HasProperty("_ZTest")) material.SetInt("_ZTest", (int)CompareFunction.Always);
            if (material.HasProperty("_ZWrite")) material.SetInt("_ZWrite", 0);
        }

        // ---- Host-defined spawn choices (paged like kits) -------------------
        private static void ResetSpawnChoices()
        {
            // Clears the slot references so Reset does not leave destroyed spawn buttons in the
            // array.
            Array.Clear(Spawns, 0, Spawns.Length);
            _spawnFollowing = _spawnPrevious = null; _spawnPageLabel = null; _spawnPage = 0;
        }

        /// <summary>
        /// Three spawn rows per page, laid out in the space freed by the compact live-ready
        /// preview.
        /// </summary>
        private static void BuildSpawnChoices()
        {
            for (var slot = 0; slot < Spawns.Length; slot++)
            {
                var index = slot;
                Spawns[slot] = Button(new Vector2(0, 38 - slot * 60), new Vector2(920, 56),
                    "", () => ChooseSpawn(index));
                Spawns[slot].Label.alignment = TextAlignmentOptions.Left; Size(Spawns[slot].Label, 18);
            }
            _spawnPrevious = Button(new Vector2(-370, -142), new Vector2(180, 40), "Previous", () => { _spawnPage--; SurfaceChanged(); }, ButtonKind.Ghost);
            _spawnFollowing = Button(new Vector2(370, -142), new Vector2(180, 40), "Next", () => { _spawnPage++; SurfaceChanged(); }, ButtonKind.Ghost);
            _spawnPageLabel = Text(_root.transform, new Vector2(0, -142), new Vector2(540, 38), 17, TextAlignmentOptions.Center);
        }

        /// <summary>
        /// visible is true only on the live-ready layout. waiting is the same blocked flag Refresh
        /// uses for its other buttons.
        /// </summary>
        private static void RefreshSpawnChoices(bool visible, bool waiting)
        {
            var choices = visible ? MilsimModule.GetLocalSpawnChoices(true) : null;
            var count = choices?.Count ?? 0;
            // Rounds up to pages of three, with at least one. For example, 4 spawns give 2 pages.
            var pages = Math.Max(1, (count + Spawns.Length - 1) / Spawns.Length);
            var page = Math.Max(0, Math.Min(_spawnPage, pages - 1));
            // A page index that now lies outside the list is pulled back, and that counts as a
            // layout change.
            if (page != _spawnPage) { _spawnPage = page; SurfaceChanged(); }
            for (var slot = 0; slot < Spawns.Length; slot++)
            {
                var control = Spawns[slot]; var index = _spawnPage * Spawns.Length + slot; var show = visible && index < count;
                var identity = show ? choices[index].Id.ToString() : "";
                // Hidden slots keep an empty identity. Any content change invalidates presses in
                // progress.
                if (control.Identity != identity) { control.Identity = identity; SurfaceChanged(); }
                control.Rect.gameObject.SetActive(show); if (!show) continue;
                var spawn = choices[index];
                var available = MilsimModule.CanSelectRespawn(spawn, out var reason, true);
                var interactable = available && !waiting;
                // A slot turning pressable or not pressable also cancels the press, so a press
                // that began while it was pressable cannot complete.
                if (control.Button.interactable != interactable) SurfaceChanged();
                control.Button.interactable = interactable;
                control.Selected = MilsimModule.SelectedLocalSpawnId == spawn.Id;
                var type = spawn.IsRally ? "Rally · " + spawn.RallySpawnsRemaining + " remaining" : "Team spawn";
                Set(control.Label, UiFormat.Literal(MilsimModule.GetSpawnName(spawn)) + (control.Selected ? "  ✓ SELECTED" : "") + "\n<size=80%><color=#A8B1B7>" + type + (available ? "" : " · " + UiFormat.Literal(reason)) + "</color></size>");
            }
            _spawnPrevious.Rect.gameObject.SetActive(visible && pages > 1); _spawnFollowing.Rect.gameObject.SetActive(visible && pages > 1);
            _spawnPrevious.Button.interactable = !waiting && _spawnPage > 0;
            _spawnFollowing.Button.interactable = !waiting && _spawnPage + 1 < pages;
            _spawnPageLabel.gameObject.SetActive(visible);
            Set(_spawnPageLabel, count == 0 ? "No spawn points available" : "Spawns  " + (_spawnPage + 1) + " / " + pages);
            // The automatic spawn button shows as selected when no specific spawn id is set.
            _spawn.Selected = MilsimModule.SelectedLocalSpawnId == 0;
        }

        /// <summary>
        /// Looks the spawn up by the id stored on the slot, not by position, so a reordered list
        /// still resolves. A spawn that has disappeared shows a message instead.
        /// </summary>
        private static void ChooseSpawn(int slot)
        {
            var choices = MilsimModule.GetLocalSpawnChoices(true);
            var spawn = choices.FirstOrDefault(s => s.Id.ToString() == Spawns[slot].Identity);
            if (spawn == null) { _message = "Spawn list changed. Select again."; }
            else _message = MilsimModule.SelectRespawn(spawn, out var reason) ? "" : reason;
            SurfaceChanged();
        }

        private static void AutomaticSpawn() { MilsimModule.SelectAutomaticSpawn(); _message = ""; SurfaceChanged(); }

        /// <summary>
        /// Uses only the yaw of the camera's forward direction. When looking almost straight up or
        /// down, the previous target facing is kept.
        /// </summary>
        private static Quaternion HeadFacing()
        {
            var forward = Vector3.ProjectOnPlane(_camera.transform.forward, Vector3.up);
            return forward.sqrMagnitude >= .01f ? Quaternion.LookRotation(forward.normalized, Vector3.up) : _followFacingTarget;
        }

        private static void ResetTeamChoicePose()
        {
            // Seeds the fallback before HeadFacing, which may return it.
            _followFacingTarget = Quaternion.identity;
            _followFacingTarget = HeadFacing();
            _followHeadTarget = _followHeadPosition = _camera.transform.position;
            _rect.rotation = _followFacingTarget;
            PlaceFollowingPanel();
        }

        /// <summary>
        /// Makes the panel trail the head lazily: small movements are ignored and larger ones are
        /// followed smoothly.
        /// </summary>
        private static void UpdateTeamChoicePose()
        {
            if (!_rect || !_camera) return;
            var head = _camera.transform.position;
            var facing = HeadFacing();
            var facingError = Quaternion.Angle(_rect.rotation, facing);
            // While a press is held, the panel stays still unless the head turns 35 degrees or
            // more or moves 0.45 m or more. In that case the press is cancelled.
            if (Capture.Owner >= 0)
            {
                if (facingError < 35f && Vector3.Distance(head, _followHeadPosition) < .45f) return;
                Capture.Cancel();
            }
            var distance = Vector3.Distance(head, _followHeadTarget);
            // A 2.5 cm dead zone. With the head 10 cm away, the target moves 7.5 cm.
            if (distance > .025f) _followHeadTarget = Vector3.MoveTowards(_followHeadTarget, head, distance - .025f);
            var targetError = Quaternion.Angle(_followFacingTarget, facing);
            var releaseThreshold = _reducedMotion ? 12f : 5f;
            // The rotation dead zone is 5 degrees, or 12 with reduced motion. With a 20 degree
            // error and the 5 degree threshold, the target turns 15 degrees.
            if (targetError > releaseThreshold) _followFacingTarget = Quaternion.RotateTowards(_followFacingTarget, facing, targetError - releaseThreshold);
            // Clamping the frame time to 0.1 s keeps a stall from snapping the panel across.
            var delta = Mathf.Clamp(GalriBexClock.UnscaledDelta, 0f, .1f);
            // The further the panel trails the head's facing, the faster it turns. With a 35
            // degree error and a 5 degree threshold, the lag is 0.5, giving a rate of 14 + 5 = 19.
            var translationLag = Mathf.Clamp((facingError - releaseThreshold) / 60f, 0f, 1f);
            var rotationSeconds = (_reducedMotion ? 8f : 14f) + 10f * translationLag;
            // Exponential smoothing stays the same whatever the frame rate.
            var positionT = 1f - Mathf.Exp(-(_reducedMotion ? 12f : 18f) * delta);
            var rotationT = 1f - Mathf.Exp(-rotationSeconds * delta);
            _followHeadPosition = Vector3.Lerp(_followHeadPosition, _followHeadTarget, positionT);
            var visibleFacing = Quaternion.Slerp(_rect.rotation, _followFacingTarget, rotationT);
            // The turn is also capped at 720 degrees per second, or 480 with reduced motion.
            _rect.rotation = Quaternion.RotateTowards(_rect.rotation, visibleFacing, (_reducedMotion ? 480f : 720f) * delta);
            PlaceFollowingPanel();
        }

        /// <summary>
        /// Places the panel 1.55 m ahead along its own facing and 8 cm below the smoothed head
        /// position.
        /// </summary>
        private static void PlaceFollowingPanel() =>
            _rect.position = _followHeadPosition + _rect.rotation * (Vector3.forward * 1.55f) + Vector3.up * -.08f;
    }
}
