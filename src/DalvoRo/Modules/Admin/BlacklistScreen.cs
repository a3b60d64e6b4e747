/*
 * Shows a world-space lock screen in front of the player's camera while access is blocked, and
 * lets the player trigger a pairing check by aiming a controller at a button. Update runs each
 * frame. When the player is not blocked, it hides the canvas and cancels any press. Otherwise it
 * builds the canvas lazily, composes one of three bodies, and rewrites text only when that
 * composition changes. OnSceneReady drops every reference, so the next blocked Update builds a
 * fresh canvas, and it moves the input generation on. A build failure disables the screen until
 * the next scene.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.GalriBexUI;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Admin
{
    /// <summary>
    /// Blocking screen shown while the local player is locked out.
    /// Built entirely in code, so there is no Unity asset bundle to maintain.
    /// The canvas is created once per scene, placed in front of the camera
    /// every frame, and kept visible only while the lock is active.
    /// </summary>
    internal static class BlacklistScreen
    {
        /// <summary>
        /// Distance in metres in front of the camera, plus a small drop below eye line, where the
        /// canvas floats.
        /// </summary>
        private const float Distance = 1.25f;
        private const float VerticalOffset = -0.10f;
        private static GameObject _canvas;
        private static TextMeshProUGUI _title;
        private static TextMeshProUGUI _body;
        /// <summary>
        /// Last composed body plus support code; it skips re-translating and reassigning text on
        /// frames where nothing changed.
        /// </summary>
        private static string _appliedReason;
        /// <summary>
        /// Stops Update from retrying a failed build each frame. Only OnSceneReady clears it.
        /// </summary>
        private static bool _buildFailed;
        private static Button _checkPairing;
        private static RawImage _leftDot, _rightDot;
        /// <summary>
        /// Pairing code or auth identity seen last frame; when it changes, the input generation
        /// advances.
        /// </summary>
        private static string _pairingIdentity;
        /// <summary>
        /// Passed to the press capture and advanced on every scene change or pairing-identity
        /// change.
        /// </summary>
        private static int _inputGeneration;


        internal static void Update()
        {
            var blocked = AccessControlModule.LocalBlocked;

            if (!blocked)
            {
                // The canvas is hidden rather than destroyed, so it is reused if the lock returns
                // within the same scene.
                if (_canvas != null) _canvas.SetActive(false);
                Capture.Cancel();
                return;
            }

            if (_buildFailed) return;

            var camera = GalriBexPlayer.MainCamera;
            // With no camera there is nowhere to place the screen, so nothing is built yet.
            if (!camera) return;

            EnsureCanvas();
            // EnsureCanvas may have failed and cleared _canvas.
            if (_canvas == null || _body == null) return;

            bool blacklisted = AccessControlModule.LocalPlayerBlacklisted;
            bool canPair = AccessControlModule.CanPairWhileLocked;

            // Pairing allowed picks a blacklisted or ordinary pairing text. Pairing not allowed
            // falls back to the generic lock text with the block reason.
            var reason = canPair ? blacklisted
                ? BuildBlacklistedPairingBody() : BuildPairingBody()
                : BuildBody(AccessControlModule.LocalBlockReason);
            // The support-code label stays inside the translated text, while the code value itself
            // does not, so the translation key stays the same for every code.
            reason += "\n<size=60%>Support code: ";
            // The code itself is appended after translation, so it reads as logged.
            var code = AccessControlModule.LocalDecisionCode + "</size>";
            // The code is part of the comparison, so a new code alone also refreshes the text.
            if (!string.Equals(_appliedReason, reason + code, System.StringComparison.Ordinal))
            {
                _appliedReason = reason + code;
                _body.text = LocalizationModule.T(reason) + code;
                // A blacklist, or a lock with no pairing offered, gets the critical-colour "ACCESS
                // LOCKED". Otherwise the orange title follows the paired state.
                _title.text = LocalizationModule.T(blacklisted || !canPair ? "ACCESS LOCKED"
                    : GalriBexCloudSyncModule.IsPaired ? "ACCOUNT PAIRED" : "PAIR YOUR ACCOUNT");
                _title.color = blacklisted || !canPair
                    ? DashboardTheme.HealthCrit : DashboardTheme.Orange;
            }


            _canvas.SetActive(true);

            var t = camera.transform;
            // Repositioned every frame so the screen follows head movement.
            _canvas.transform.position = t.position + t.forward * Distance + t.up * VerticalOffset;
            // Pointing the forward axis away from the camera turns the canvas front toward the
            // viewer. Vector3.up keeps the panel upright when the head rolls.
            _canvas.transform.rotation = Quaternion.LookRotation(_canvas.transform.position - t.position, Vector3.up);
            // With pairing off, the button and its children are hidden, but input handling still
            // runs with ray input off.
            _checkPairing.gameObject.SetActive(canPair);
            UpdatePairingInput(canPair);
        }

        internal static void OnSceneReady()
        {
            // Objects from the previous scene are treated as gone. Only references are cleared
            // here, and the next blocked Update rebuilds from scratch.
            _canvas = null;
            _title = _body = null;
            _appliedReason = null;
            _buildFailed = false;
            _checkPairing = null;
            _rightDot = _leftDot = null;
            _pairingIdentity = null;
            Capture.Cancel();
            _inputGeneration++;
        }

        /// <summary>
        /// A single press tracker that lasts across scenes. It is fed trigger states and per-hand
        /// hit indices each frame, and Cancel resets it.
        /// </summary>
        private static readonly GalriBex.UI.Core.PanelPressCapture Capture
            = new GalriBex.UI.Core.PanelPressCapture();

        private static void UpdatePairingInput(bool pairing)
        {
            // The auth identity is used once paired, the pairing code before that. Switching
            // between them, or a new code, counts as a change.
            var identity = GalriBexCloudSyncModule.IsPaired
                ? GalriBexCloudSyncModule.UpdateAuthIdentity : GalriBexCloudSyncModule.PairingCode;
            if (_pairingIdentity != identity)
            {
                _pairingIdentity = identity;
                _inputGeneration++;
            }
            // Ray input needs pairing offered, controllers present, and the native dashboard not
            // holding focus.
            bool rayInput = pairing && BoneLib.Player.ControllersExist && !DashboardView.NativeUiHasFocus;
            // A hit index of 0 means the ray is on the button; -1 means off the button or off the
            // panel.
            int left = rayInput ? PairingHit(false, _leftDot) : -1;
            int right = rayInput ? PairingHit(true, _rightDot) : -1;
            if (!rayInput)
            {
                _leftDot.gameObject.SetActive(false);
                _rightDot.gameObject.SetActive(false);
            }
            bool leftTrigger = rayInput && BoneLib.Player.LeftController
                ?.GetPrimaryInteractionButton() == true;
            bool rightTrigger = rayInput && BoneLib.Player.RightController
                ?.GetPrimaryInteractionButton() == true;
            int ev = Capture.Update(leftTrigger, rightTrigger, left, right,
                                    _inputGeneration, rayInput);
            // The button turns orange while either ray is on it, as hover feedback.
            _checkPairing.targetGraphic.color = left == 0 || right == 0
                ? DashboardTheme.Orange : DashboardTheme.ButtonBrown;
            // An event value of 0 fires the same CheckPairing listener a click would, but only
            // while the player is still blocked with pairing allowed.
            if (ev == 0 && AccessControlModule.LocalBlocked
                        && AccessControlModule.CanPairWhileLocked)
                _checkPairing.onClick.Invoke();
        }

        private static int PairingHit(bool rightHand, RawImage dot)
        {
            var panel = _canvas.GetComponent<RectTransform>();
            // The hit point is tested in panel-local units, with the 900 by 620 rect centred on
            // the panel, and the dot is placed in those same units.
            if (!DashboardView.TryControllerPanelHit(panel, rightHand, out var point)
                || !panel.rect.Contains(panel.InverseTransformPoint(point)))
            { dot.gameObject.SetActive(false); return -1; }

            dot.gameObject.SetActive(true);
            dot.rectTransform.anchoredPosition = panel.InverseTransformPoint(point);
            var button = _checkPairing.GetComponent<RectTransform>();
            // Containment is tested in the button's own local space, because the button is offset
            // from the panel centre.
            if (!button.rect.Contains(button.InverseTransformPoint(point))) return -1;
            return 0;
        }

        /// <summary>
        /// When paired with a reason set, the reason leads. Otherwise the lead text depends on
        /// whether the stage is exactly "early_access".
        /// </summary>
        private static string BuildPairingBody() => Escape(
            GalriBexCloudSyncModule.IsPaired && !string.IsNullOrWhiteSpace(AccessControlModule.LocalBlockReason)
                ? AccessControlModule.LocalBlockReason
                : AccessControlModule.ReleaseStage == "early_access"
                    ? "GalriBex Early Access" : "GalriBex private development - pairing does not grant access.")
            + "\n\n<size=85%>" + Escape(GalriBexCloudSyncModule.GetLaunchPairingStatus())
            + "</size>\n\n<size=70%>GalriBex features stay locked until access is approved.</size>";

        private static string BuildBlacklistedPairingBody()
        {
            var reason = AccessControlModule.LocalBlockReason;
            var detail = string.IsNullOrWhiteSpace(reason) ? ""
                : "\n<size=65%><color=#C9C9C9>" + Escape(reason) + "</color></size>";
            // Only the exact code "ACCESS_STEAM_BLACKLISTED" selects the Steam wording; any other
            // code is treated as an account blacklist.
            var subject = AccessControlModule.LocalDecisionCode == "ACCESS_STEAM_BLACKLISTED"
                ? "This Steam account is blacklisted from GalriBex."
                : "This GalriBex account is blacklisted from GalriBex.";
            return subject + "\n<size=65%>Every GalriBex feature remains disabled. Pairing only identifies this game install; it does not bypass the blacklist.</size>"
                + detail + "\n\n<size=80%>" + Escape(GalriBexCloudSyncModule.GetLaunchPairingStatus())
                + "</size>\n<size=65%>A GalriBex admin must remove the blacklist entry before access can unlock.</size>";
        }

        private static string BuildBody(string reason)
        {
            var detail = string.IsNullOrWhiteSpace(reason) ? "" : "\n\n<size=70%><color=#C9C9C9>" + Escape(reason) + "</color></size>";
            return "GalriBex access is currently locked.\n<size=70%>Every GalriBex feature is disabled. BONELAB and your other mods are unaffected.\nContact the GalriBex team if you believe this is a mistake.</size>" + detail;
        }

        /// <summary>
        /// Swapping angle brackets for parentheses stops reason and status text from opening
        /// rich-text tags inside the markup built here.
        /// </summary>
        private static string Escape(string value)
            => string.IsNullOrEmpty(value) ? "" : value.Replace('<', '(').Replace('>', ')');

        private static void EnsureCanvas()
        {
            if (_canvas != null) return;

            try
            {
                _canvas = new GameObject("GalriBexBlacklistScreen")
                {
                    hideFlags = HideFlags.DontSave
                };
                var canvas = _canvas.AddComponent<Canvas>();
                canvas.renderMode = RenderMode.WorldSpace;
                // Override sorting at order 1000 draws this canvas above canvases using lower
                // sorting orders.
                canvas.overrideSorting = true;
                canvas.sortingOrder = 1000;

                var canvasRect = _canvas.GetComponent<RectTransform>();
                canvasRect.sizeDelta = new Vector2(900f, 620f);
                // At scale 0.0016, the 900 by 620 canvas measures about 1.44 by 0.99 metres in the
                // world.
                _canvas.transform.localScale = Vector3.one * 0.0016f;

                // Backdrop.
                AddBackdrop(new Color(0.04f, 0.04f, 0.05f, 0.94f), Vector2.zero, new Vector2(900f, 620f));
                // A 6-unit accent strip sits just below the top edge, which lies at y 310.
                AddBackdrop(DashboardTheme.HealthCrit, new Vector2(0f, 276f), new Vector2(900f, 6f));
                _title = CreateLabel("Title", new Vector2(0f, 212f), new Vector2(840f, 90f), 64f, "ACCESS LOCKED", DashboardTheme.HealthCrit);
                _body = CreateLabel("Body", new Vector2(0f, 0f), new Vector2(820f, 304f), 30f, BuildBody(AccessControlModule.LocalBlockReason), Color.white);
                // Auto-sizing between 20 and 30 points lets long reasons shrink to fit the
                // 304-unit-high box.
                _body.enableAutoSizing = true; _body.fontSizeMin = 20f; _body.fontSizeMax = 30f;
                // The button's image is its target graphic, which is what UpdatePairingInput
                // recolours for hover.
                var button = AddBackdrop(DashboardTheme.ButtonBrown, new Vector2(0f, -213f), new Vector2(420f, 62f));
                button.gameObject.name = "CheckPairing";
                _checkPairing = button.gameObject.AddComponent<Button>();
                _checkPairing.targetGraphic = button;
                _checkPairing.onClick.AddListener(new System.Action(GalriBexCloudSyncModule.CheckPairing));
                var label = CreateLabel("CheckPairingLabel", new Vector2(0f, -213f),
                    new Vector2(400f, 54f), 28f, "CHECK PAIRING", Color.white);
                var hint = CreateLabel("PairingInputHint", new Vector2(0f, -275f),
                    new Vector2(820f, 32f), 20f,
                    "Aim either controller at the button. Press and release the trigger.",
                    DashboardTheme.TextDim);
                // The hint and label become children of the button with their positions kept, so
                // hiding the button hides them as well.
                hint.transform.SetParent(button.transform, true);
                label.transform.SetParent(button.transform, true);
                // Each 9-unit dot marks where one controller ray meets the panel.
                _leftDot = AddBackdrop(DashboardTheme.Orange, Vector2.zero, new Vector2(9f, 9f));
                _rightDot = AddBackdrop(DashboardTheme.Orange, Vector2.zero, new Vector2(9f, 9f));
                _leftDot.gameObject.SetActive(false);
                _rightDot.gameObject.SetActive(false);
                // The first Update compares against this raw reason; its composed text adds a
                // support-code line and differs, so the real text is written.
                _appliedReason = AccessControlModule.LocalBlockReason;
            }
            catch (System.Exception ex)
            {
                _buildFailed = true;
                // Never leave a half-built canvas occluding the room.
                if (_canvas != null) Object.Destroy(_canvas);
                _canvas = null;
                // Gameplay stays locked. The build is retried after the next scene change, once
                // OnSceneReady clears the flag.
                DiagnosticLog.Failure("Access", "show_lock_screen", "ACCESS_LOCK_SCREEN_FAILED", "gameplay_remains_locked=true retry=next_scene", ex);
            }
        }

        private static RawImage AddBackdrop(Color color, Vector2 position, Vector2 size)
        {
            var go = new GameObject("Backdrop");
            go.transform.SetParent(_canvas.transform, false);
            var image = go.AddComponent<RawImage>();
            // Tinting the built-in white texture gives a solid rectangle without any asset.
            image.texture = Texture2D.whiteTexture;
            image.color = color;
            // Images and labels do not take UI raycasts, because pointing is handled by the manual
            // hit test in PairingHit.
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = size;
            image.rectTransform.anchoredPosition = position;
            return image;
        }

        private static TextMeshProUGUI CreateLabel(string name, Vector2 position, Vector2 size, float fontSize, string text, Color color)
        {
            var go = new GameObject(name);
            go.transform.SetParent(_canvas.transform, false);
            var label = go.AddComponent<TextMeshProUGUI>();
            var font = DashboardTheme.GetFont();
            if (font != null) label.font = font;
            // Prepare receives the untranslated source text, while the label shows the translated
            // text set below.
            LocalizationText.Prepare(label, text);
            label.fontSize = fontSize;
            label.alignment = TextAlignmentOptions.Center;
            label.richText = true;
            label.color = color;
            label.raycastTarget = false;
            label.text = LocalizationModule.T(text);
            label.rectTransform.sizeDelta = size;
            label.rectTransform.anchoredPosition = position;
            return label;
        }
    }
}
