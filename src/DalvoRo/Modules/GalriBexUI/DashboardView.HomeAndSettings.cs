/*
 * Part of the static DashboardView partial class. It animates the dashboard, routes navigation,
 * and builds the home, extras, settings and paged settings-category screens. Text pulses and
 * button scale easing are driven by GalriBexClock.Unscaled through UpdateDashboardMotion, and
 * ResetDashboardMotion drops that state along with the cached element references. The Open*
 * helpers store a return page or reset paging state before calling ShowPage, and the matching
 * Get*Parent methods read that stored page back. Settings rows are queued as closures in
 * _settingRows by the Add*Row helpers. BuildSettingsCategory clears that list, refills it through
 * the Collect* methods, then runs only the slice that belongs to the current page.
 */
using System;
using System.Runtime.InteropServices;
using MelonLoader;
using MelonLoader.Utils;
using UnityEngine;
using UnityEngine.EventSystems;
using UnityEngine.UI;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules;
using GalriBex.UI.Core;
using Il2CppSLZ.Marrow;
using Il2CppI2.Loc;
using Il2CppTMPro;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        #region Drawing Primitives

        /// <summary>
        /// Shrinks the text to 0.965 scale and records when it started, so UpdateTextPulses can
        /// ease it back to 1. If the text already has an entry, its start time is reset instead of
        /// adding a second one, so this method never lists one text twice.
        /// </summary>
        static void PulseText(TextMeshProUGUI text)
        {
            if (text == null)
                return;

            // Null entries are skipped by the ?. check rather than removed here; UpdateTextPulses
            // removes them.
            for (int i = 0; i < _textPulses.Count; i++)
            {
                if (_textPulses[i]?.Text != text)
                    continue;
                _textPulses[i].Started = GalriBexClock.Unscaled;
                text.rectTransform.localScale = Vector3.one * 0.965f;
                return;
            }

            text.rectTransform.localScale = Vector3.one * 0.965f;
            _textPulses.Add(new TextPulse { Text = text, Started = GalriBexClock.Unscaled });
        }

        /// <summary>
        /// Null becomes an empty string before translation. The pulse fires only when the localized
        /// string differs ordinally from what is shown, so calling this every frame with the same
        /// value does not restart the animation.
        /// </summary>
        static void SetAnimatedText(TextMeshProUGUI text, string value)
        {
            if (text == null)
                return;
            value = LocalizationModule.T(value ?? "");
            if (string.Equals(text.text, value, System.StringComparison.Ordinal))
                return;
            text.text = value;
            PulseText(text);
        }

        /// <summary>
        /// Walks the list backwards so that RemoveAt does not skip the entry after a removed one.
        /// </summary>
        static void UpdateTextPulses()
        {
            for (int i = _textPulses.Count - 1; i >= 0; i--)
            {
                TextPulse pulse = _textPulses[i];
                // The comparison is against a TextMeshProUGUI, so Unity's null check applies and
                // pulses on destroyed text objects are dropped.
                if (pulse?.Text == null)
                {
                    _textPulses.RemoveAt(i);
                    continue;
                }
                // A pulse lasts 0.14 s. Example: 0.07 s after start, progress is 0.5, EaseOutCubic
                // gives 0.875, and the scale is 0.965 + 0.035 × 0.875 ≈ 0.9956.
                float progress = Mathf.Clamp01((GalriBexClock.Unscaled - pulse.Started) / 0.14f);
                pulse.Text.rectTransform.localScale = Vector3.one * Mathf.Lerp(0.965f, 1f, EaseOutCubic(progress));
                // On the finishing frame the eased value is exactly 1, so the text ends at full
                // scale before its entry is removed.
                if (progress >= 1f)
                    _textPulses.RemoveAt(i);
            }
        }

        /// <summary>
        /// Puts every live text back to scale 1 before the list is emptied, so a pulse cut short
        /// does not leave text shrunk.
        /// </summary>
        static void ClearTextPulses()
        {
            for (int i = 0; i < _textPulses.Count; i++)
                if (_textPulses[i]?.Text != null)
                    _textPulses[i].Text.rectTransform.localScale = Vector3.one;
            _textPulses.Clear();
        }

        // Physical clicks remain authoritative for hover state. Do not recompute hover from rebuilt UI.
        static void ClearButtonFocus()
        {
            // Only clears the Hovered flag on each non-null button; the scale itself eases back in
            // UpdateButtonMotion.
            for (int i = 0; i < _buttons.Count; i++)
                if (_buttons[i] != null)
                    _buttons[i].Hovered = false;
        }

        /// <summary>
        /// Smooths each button's scale exponentially, so the speed does not depend on frame rate.
        /// Delta is capped at 0.05 s so a hitch cannot snap buttons. Example: at 60 fps, delta ≈
        /// 0.0167 and blend ≈ 1 − e^−0.5 ≈ 0.39; at the cap, blend ≈ 0.78.
        /// </summary>
        static void UpdateButtonMotion()
        {
            float delta = Mathf.Clamp(GalriBexClock.UnscaledDelta, 0f, 0.05f);
            float blend = 1f - Mathf.Exp(-30f * delta);
            for (int i = 0; i < _buttons.Count; i++)
            {
                DashboardButton button = _buttons[i];
                if (button?.Rect == null)
                    continue;
                // A press outranks a hover. While PressedUntil is still in the future the target
                // is 0.965, otherwise 1.016 when hovered, otherwise 1.
                float target = button.PressedUntil > GalriBexClock.Unscaled ? 0.965f
                    : (button.Hovered ? 1.016f : 1f);
                button.VisualScale = Mathf.Lerp(button.VisualScale, target, blend);
                // Snaps to the target once within 0.001, so the lerp does not approach it forever.
                if (Mathf.Abs(button.VisualScale - target) < 0.001f)
                    button.VisualScale = target;

                // The transform is written only when the scale has moved by at least 0.0005 since
                // the last write, which avoids setting localScale on idle buttons every frame.
                if (Mathf.Abs(button.LastAppliedScale - button.VisualScale) >= 0.0005f)
                {
                    button.LastAppliedScale = button.VisualScale;
                    button.Rect.localScale = Vector3.one * button.VisualScale;
                }
            }
        }

        /// <summary>
        /// Advances the three kinds of dashboard animation in order: buttons, text pulses, then
        /// transient surfaces.
        /// </summary>
        static void UpdateDashboardMotion()
        {
            UpdateButtonMotion();
            UpdateTextPulses();
            UpdateTransientSurfaces();
        }

        /// <summary>
        /// Empties the transient surfaces and text pulses, with the pulsed text restored to scale
        /// 1. It also nulls every cached motion state and element reference, sets the displayed
        /// capture progress to 0 and puts the cursor scale back to 1.
        /// </summary>
        static void ResetDashboardMotion()
        {
            _transientSurfaces.Clear();
            ClearTextPulses();
            _downTimerMotion = null;
            _captureMotion = null;
            _gameOverMotion = null;
            _runtimeNoticeMotion = null;
            _captureProgressFill = null;
            _captureVerbText = null;
            _capturePercentText = null;
            _captureDisplayedProgress = 0f;
            _runtimeNoticeBackdrop = null;
            _runtimeNoticeOutline = null;
            _runtimeNoticeAccent = null;
            _runtimeNoticeKindText = null;
            _gameOverBackdrop = null;
            _gameOverOutline = null;
            _gameOverAccent = null;
            _downTimerOutline = null;
            _cursorVisualScale = 1f;
        }

        /// <summary>
        /// Clamps the input to 0..1, so out-of-range values return 0 or 1. Example: 0.5 gives 1 −
        /// 0.5³ = 0.875.
        /// </summary>
        static float EaseOutCubic(float value)
        {
            value = Mathf.Clamp01(value);
            float inverse = 1f - value;
            return 1f - inverse * inverse * inverse;
        }

        /// <summary>
        /// Derives a notice label from its color by testing the theme colors in a fixed order,
        /// where the first match wins. A color that matches none of them gets "NOTICE".
        /// </summary>
        static string GetNoticeKind(Color color)
        {
            if (ApproximatelyColor(color, DashboardTheme.HealthCrit))
                return "CRITICAL";
            if (ApproximatelyColor(color, DashboardTheme.HealthWarn))
                return "ACTION";
            if (ApproximatelyColor(color, DashboardTheme.HealthGood))
                return "STATUS";
            if (ApproximatelyColor(color, DashboardTheme.TextDim))
                return "INFO";
            return "NOTICE";
        }

        /// <summary>
        /// Each of the RGB channels must be within 0.01. Alpha is not compared, so a faded copy of
        /// a theme color still matches.
        /// </summary>
        static bool ApproximatelyColor(Color a, Color b)
        {
            return Mathf.Abs(a.r - b.r) < 0.01f
                && Mathf.Abs(a.g - b.g) < 0.01f
                && Mathf.Abs(a.b - b.b) < 0.01f;
        }

        /// <summary>
        /// The texture is built for the size rounded to whole pixels, and edgeOnly picks an outline
        /// texture instead of a fill.
        /// </summary>
        static RawImage CreateOverlayPanel(
            string name,
            Vector2 position,
            Vector2 size,
            Color color,
            Transform parent,
            bool edgeOnly = false)
        {
            GameObject go = new GameObject(name);
            // Passing false keeps local rather than world placement, so anchoredPosition below is
            // relative to the parent.
            go.transform.SetParent(parent, false);
            RawImage image = go.AddComponent<RawImage>();
            image.texture = edgeOnly
                ? DashboardTheme.GetOutlineTexture(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y))
                : DashboardTheme.GetFillTexture(Mathf.RoundToInt(size.x), Mathf.RoundToInt(size.y));
            image.color = color;
            // Turning off raycasts lets clicks pass through the overlay to the controls beneath
            // it.
            image.raycastTarget = false;
            image.rectTransform.sizeDelta = size;
            image.rectTransform.anchoredPosition = position;
            return image;
        }
        #endregion

        #region Navigation

        // The first click arms the confirmation on the pressed action; the second click confirms it.
        static bool ConfirmAdministration(string key)
        {
            // When not yet armed for this key, the button currently being activated gets a
            // confirmation overlay built from its "Label" text. Its size and font size are divided
            // by _scale to get unscaled values. The method returns false so the caller skips the
            // action on this first click.
            if (!IsConfirmArmed(key))
            {
                DashboardButton attemptedAction = _activatingConfirmationButton;
                if (attemptedAction?.Rect != null)
                {
                    TextMeshProUGUI attemptedText = attemptedAction.Rect.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
                    if (attemptedText)
                        AttachConfirmationPresentation(
                            attemptedAction.Rect.gameObject,
                            attemptedAction.Rect.sizeDelta / _scale,
                            attemptedText.text,
                            attemptedText.fontSize / _scale,
                            key);
                }
                ArmConfirm(key);
                UpdateFeedbackText();
                return false;
            }
            // Already armed, so the armed state is cleared before returning true to let the caller
            // carry out the action.
            ClearConfirm();
            return true;
        }

        static void CreateUtilityNavigation(PageId page)
        {
            // The snapshot is built here only to count actionable notifications for the badge.
            int notificationCount = UiNavigation.ActionableNotificationCount(BuildUiSnapshot());
            CreateRoundIconButton("SettingsGear", new Vector2(194f, 326f), DashIcon.Settings, () => ShowPage(PageId.Settings));
            CreateRoundIconButton("NotificationBell", new Vector2(238f, 326f), DashIcon.Notifications, () => ShowPage(PageId.Notifications));
            // The count badge is drawn only when at least one notification is actionable; it sits
            // just above and right of the bell icon.
            if (notificationCount > 0)
                CreateText("NotificationCount", new Vector2(250f, 338f), new Vector2(24f, 18f), 10f, TextAlignmentOptions.Center, notificationCount.ToString(), DashboardTheme.Orange);
        }

        /// <summary>
        /// Buttons are wider when there are fewer sections: 4 sections get 130 each, 2 get 264, any
        /// other count gets 174. Each is then spaced 8 units apart through SpreadPositions.
        /// </summary>
        static void CreateSectionNavigation(PageId page)
        {
            UiSnapshot ui = BuildUiSnapshot();
            UiNavigation.Section[] sections = UiNavigation.Sections(ui, ToUiPage(page));
            float width = sections.Length == 4 ? 130f : sections.Length == 2 ? 264f : 174f;
            float[] positions = SpreadPositions(sections.Length, width + 8f);
            const float rowY = 277f;
            for (int index = 0; index < sections.Length; index++)
            {
                // Because section is declared inside the loop, each click lambda keeps its own
                // section rather than the last one.
                var section = sections[index];
                TintButton(CreateButton(
                    "Section_" + section.Label,
                    new Vector2(positions[index], ShouldShowWorkspaceNavigation(page) ? 244f : rowY),
                    new Vector2(width, 26f),
                    section.Label,
                    10f,
                    () => ShowPage(FromUiPage(section.Page))),
                    ToUiPage(page) == section.Page ? DashboardTheme.Orange : DashboardTheme.ButtonBrown,
                    0.4f);
            }
            string breadcrumb = UiNavigation.Breadcrumb(ui, ToUiPage(page));
            // The breadcrumb line is added only when the router returns a non-empty path.
            if (breadcrumb.Length > 0)
                CreateText("HostBreadcrumb", new Vector2(0f, -246f), new Vector2(548f, 18f), 9f, TextAlignmentOptions.Left, breadcrumb, DashboardTheme.TextDim);
        }

        /// <summary>
        /// Feeds join requests, vehicle requests, compatibility mods and the code-mod gate status
        /// into the persistent notification history. Each entry is keyed by a string id, and
        /// request keys include SessionMatchId so ids from different matches stay separate.
        /// </summary>
        static void FillNotificationHistory(UiSnapshot s)
        {
            foreach (var request in s.JoinRequests)
                _notificationHistory.Add("join:" + MilsimModule.SessionMatchId + ":" + request.Id, "TEAM REQUEST", request.RequesterName, "JOIN", UiAction.Navigate(UiPageId.SquadQueue));
            foreach (var request in s.VehicleRequests)
                _notificationHistory.Add("vehicle:" + MilsimModule.SessionMatchId + ":" + request.Id, "VEHICLE REQUEST", request.RequesterName + " / " + request.VehicleName, "VEHICLE", UiAction.Navigate(UiPageId.SquadQueue));
            foreach (string mod in s.Session.CompatibilityWatchMods)
                _notificationHistory.Add("compat:" + mod, "COMPATIBILITY", mod, "NOTICE");
            if (!s.Session.CodeModGateClean)
                _notificationHistory.Add("gate:" + s.Session.CodeModGateStatus, "SYSTEM WARNING", s.Session.CodeModGateStatus, "NOTICE");
            // While the notifications page is open, the history is marked read as new entries come
            // in.
            if (_currentPage == PageId.Notifications)
                _notificationHistory.Read();
            // Writes the history back into the passed snapshot, so the caller's snapshot is
            // changed.
            s.Notifications = _notificationHistory.Snapshot();
        }

        /// <summary>
        /// Converts the page to the router's type, asks UiRouter for the parent, and converts the
        /// answer back.
        /// </summary>
        static PageId GetWorkflowEditorParent(PageId page)
        {
            return FromUiPage(UiRouter.WorkflowEditorParent(BuildUiSnapshot(), ToUiPage(page)));
        }

        static PageId GetSetupTemplatesParent()
        {
            // One route always returns to one parent.
            return PageId.HostSetupOverview;
        }

        /// <summary>
        /// These return the pages stored by OpenLoadoutSelector and OpenMedicalFrom, so they are
        /// only meaningful after one of those has run.
        /// </summary>
        static PageId GetLoadoutSelectorParent() => _loadoutSelectorReturnPage;
        static PageId GetMedicalParent() => _medicalReturnPage;

        static void OpenWorkflowEditor(PageId target, PageId returnPage)
        {
            // The interface shell already retains its parent; do not mutate Milsim setup state from a navigation click.
            ShowPage(target);
        }

        static void OpenSetupTemplates(PageId returnPage)
        {
            ShowPage(PageId.SetupTemplates);
        }

        static void OpenLoadoutSelector(PageId returnPage)
        {
            // The return page and the first-page reset are set before ShowPage, so the selector
            // builds at page 0 and knows where to go back to.
            _loadoutSelectorReturnPage = returnPage;
            _loadoutPage = 0;
            ShowPage(PageId.MilsimLoadoutSelect);
        }

        static void OpenMedicalFrom(PageId returnPage)
        {
            // Stored before the quick menu opens, so GetMedicalParent can already read it.
            _medicalReturnPage = returnPage;
            MedicalQuickMenu.Open();
        }

        static void OpenSettingsCategory(SettingsCategory category)
        {
            // Switching category always restarts at its first page and closes the sling picker.
            _settingsCategory = category;
            _settingsPage = 0;
            _slingPickerOpen = false;
            // The cached category page shows the category and page it was built for.
            if (_currentPage != PageId.SettingsCategory)
                InvalidateCachedPage(PageId.SettingsCategory);
            ShowPage(PageId.SettingsCategory);
        }
        #endregion

        #region Pages

        /// <summary>
        /// Builds the landing screen: title, mark, a GAME tile leading to the game page, and a
        /// one-line condition summary.
        /// </summary>
        static void BuildHome()
        {
            CreatePageTitle("GalriBex Milsim System");
            CreateGalriBexMark(new Vector2(0, 250f), 58f);

            CreateIconTile(new Vector2(0, -138f), new Vector2(232f, 202f), "GAME", DashIcon.Home,
                () => ShowPage(PageId.Game), 116f);

            // One honest line about your body, taken from Medical's own vocabulary. Live.
            DescribeCondition(MedicalModule.LocalProfile, out _, out Color conditionColor);
            CreateDynamicText("LandingCondition", new Vector2(0, -272f), new Vector2(500f, 34f), 12f,
                TextAlignmentOptions.Center,
                () => { DescribeCondition(MedicalModule.LocalProfile, out string l, out _); return l; }, conditionColor);
        }

        static string BuildConnectionLine()
        {
            // The player count is the peers plus the local player. Example: with 3 peers the line
            // reads "4 PLAYERS CONNECTED  •  GAME RUNNING" when a session is active.
            int players = FusionSyncModule.NetworkActive ? FusionSyncModule.Peers.Count + 1 : 1;
            string connection = FusionSyncModule.NetworkActive
                ? $"{players} {Plural(players, "PLAYER", "PLAYERS")} CONNECTED"
                : "SOLO — NO FUSION LOBBY";
            string session = MilsimModule.SessionActive ? "GAME RUNNING" : "NO GAME RUNNING";
            return connection + "  •  " + session;
        }

        // Maps the medical layer's own state onto one plain, lowercase-safe sentence.
        // Deliberately reuses Medical's vocabulary — this never recomputes health itself.
        static bool DescribeCondition(MedicalProfile profile, out string text, out Color accent)
        {
            // Returns true only when there is something worth flagging. Both the medical-off case
            // and the uninjured case return false. The text contains TMP bold tags.
            if (!MedicalModule.Enabled)
            {
                text = "MEDICAL SYSTEM IS OFF";
                accent = DashboardTheme.TextDim;
                return false;
            }

            // State is checked first; bleeding only changes the wording inside Critical, Injured
            // and the default branch.
            switch (profile.State)
            {
                case MedicalState.Dead:
                    text = "<b>YOU ARE DEAD</b> — waiting to respawn";
                    accent = DashboardTheme.HealthCrit;
                    return true;
                case MedicalState.Respawning:
                    text = "<b>RESPAWNING</b>";
                    accent = DashboardTheme.Orange;
                    return true;
                case MedicalState.Incapacitated:
                    text = "<b>YOU ARE DOWN</b> — someone has to revive you";
                    accent = DashboardTheme.HealthCrit;
                    return true;
                case MedicalState.Critical:
                    text = profile.HasActiveBleeding ? "<b>CRITICAL</b> — bleeding out, treat now" : "<b>CRITICAL</b> — treat now";
                    accent = DashboardTheme.HealthCrit;
                    return true;
                case MedicalState.Injured:
                    text = profile.HasActiveBleeding ? "<b>WOUNDED</b> — you are bleeding" : "<b>WOUNDED</b> — trauma is slowing you down";
                    accent = DashboardTheme.HealthWarn;
                    return true;
                default:
                    // Any other state with active bleeding is still reported, with a warning
                    // color.
                    if (profile.HasActiveBleeding)
                    {
                        text = "<b>BLEEDING</b> — bandage it before it gets worse";
                        accent = DashboardTheme.HealthWarn;
                        return true;
                    }
                    text = "<b>UNINJURED</b> — good to go";
                    accent = DashboardTheme.HealthGood;
                    return false;
            }
        }

        static void BuildMisc()
        {
            CreatePageTitle("Extras");

            string gameLine;
            // An active session takes priority, then manage rights; the last option is the plain
            // participant prompt.
            if (MilsimModule.SessionActive)
                gameLine = "a game is running — open it";
            else if (MilsimModule.CanManage)
                gameLine = "set up teams, map and rules, then start";
            else
                gameLine = "pick a team and loadout, then ready up";

            CreateFeatureCard(new Vector2(0, 150f), new Vector2(540f, 132f), "GAME",
                gameLine, DashIcon.Milsim, () => ShowPage(PageId.Game));

            CreateFeatureCard(new Vector2(0, 8f), new Vector2(540f, 132f), "SETTINGS",
                "combat, audio, visuals and system", DashIcon.Settings, () => ShowPage(PageId.Settings));

            CreateFeatureCard(new Vector2(0, -134f), new Vector2(540f, 132f), "PLAYERS",
                GalriBexRuntime.IsSingleplayerMode ? "disabled in Singleplayer mode"
                    : FusionSyncModule.NetworkActive
                        ? $"{FusionSyncModule.Peers.Count + 1} connected in this lobby"
                        : "not connected to a Fusion lobby",
                DashIcon.Fusion, () => ShowPage(PageId.Fusion));

            // Where the mod stands, spoken plainly — no jargon.
            CreateText("MiscState", new Vector2(0, -228f), new Vector2(540f, 30f), 12f,
                TextAlignmentOptions.Center, BuildConnectionLine(), DashboardTheme.TextDim);
        }

        static void BuildSettings()
        {
            CreatePageTitle("Settings");
            CreateFeatureCard(new Vector2(0, 104f), new Vector2(500f, 156f), "LOCAL SETTINGS",
                "visual, gameplay, audio and general", DashIcon.Settings,
                () => OpenSettingsCategory(DashboardView.SettingsCategory.Visuals));
            // Host access needs multiplayer mode and either server-setup edit rights or no active
            // network. Offline multiplayer therefore opens host settings.
            bool hostAccess = GalriBexRuntime.IsMultiplayerMode
                && (MilsimModule.CanEditServerSetup || !FusionSyncModule.NetworkActive);
            CreateFeatureCard(new Vector2(0, -86f), new Vector2(500f, 156f), "HOST SETTINGS & SETUP",
                GalriBexRuntime.IsSingleplayerMode ? "disabled in Singleplayer mode"
                    : hostAccess ? "match rules and host setup"
                        : "host-only while connected to a lobby",
                DashIcon.Systems,
                () =>
                {
                    // hostAccess is captured when the page is built, so the click uses the value
                    // from that build.
                    if (hostAccess)
                        ShowPage(PageId.HostOptions);
                    else
                    {
                        // The message explains why access was refused: singleplayer mode or
                        // missing host rights.
                        _feedback = GalriBexRuntime.IsSingleplayerMode
                            ? "Switch Session Mode to Multiplayer to use host setup"
                            : "Only the Fusion lobby host or a co-host can open host settings";
                        UpdateFeedbackText();
                    }
                });
            CreateToggleSized(new Vector2(-184f, -214f), new Vector2(168f, 48f), 10.5f, "MOD ENABLED", () => GalriBexRuntime.ModEnabled, (v) => GalriBexRuntime.SetModEnabled(v));
            TintButton(CreateButton("SessionModeSwitch", new Vector2(0f, -214f), new Vector2(168f, 48f), GalriBexRuntime.IsMultiplayerMode ? "SESSION MODE\nMULTIPLAYER" : "SESSION MODE\nSINGLEPLAYER", 9.5f, () =>
            {
                GalriBexRuntime.ToggleSessionMode();
                // Rebuilds Settings after the toggle so the card texts, tint and hint match the
                // new mode while keeping any feedback message.
                ShowPagePreservingFeedback(PageId.Settings);
            }), GalriBexRuntime.IsMultiplayerMode ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn, 0.34f);
            CreateToggleSized(new Vector2(184f, -214f), new Vector2(168f, 48f), 10.5f, "CINEMATIC MODE", () => GalriBexRuntime.CinematicMode, GalriBexRuntime.SetCinematicMode);
            CreateText("SessionModeHint", new Vector2(0f, -256f), new Vector2(510f, 28f), 10.5f, TextAlignmentOptions.Center, GalriBexRuntime.IsMultiplayerMode ? "Full GalriBex Milsim with Fusion, player management and network sync." : "Solo-friendly mode: multiplayer setup, player management and network-only systems are disabled.", DashboardTheme.TextDim);
            CreateFeedbackBar(-292f);
        }

        static string GetSettingsCategoryTitle()
        {
            // Returns the same title for every category.
            return "SETTINGS";
        }

        // Paginated settings. Every row shares geometry helpers so header, toggle and stepper
        // rows never overlap each other.
        static void BuildSettingsCategory()
        {
            // The sling picker replaces the whole page, but only within the Visuals category. Any
            // other category clears the flag.
            if (_slingPickerOpen && _settingsCategory == SettingsCategory.Visuals)
            {
                BuildSlingPatternPicker();
                return;
            }
            _slingPickerOpen = false;
            CreatePageTitle("Settings");

            // Section tabs
            CreateSettingsTab(new Vector2(-216f, 222f), "VISUAL", SettingsCategory.Visuals);
            CreateSettingsTab(new Vector2(-108f, 222f), "GAMEPLAY", SettingsCategory.Combat);
            CreateSettingsTab(new Vector2(0f, 222f), "AUDIO", SettingsCategory.Audio);
            CreateSettingsTab(new Vector2(108f, 222f), "ENVIRONMENT", SettingsCategory.Environment);
            CreateSettingsTab(new Vector2(216f, 222f), "GENERAL", SettingsCategory.System);

            // Rows are rebuilt on every build. Clearing first stops a previous category's rows
            // from being drawn again.
            _settingRows.Clear();
            switch (_settingsCategory)
            {
                case SettingsCategory.Combat: CollectCombatSettings(); break;
                case SettingsCategory.Audio: CollectAudioSettings(); break;
                case SettingsCategory.Visuals: CollectVisualSettings(); break;
                case SettingsCategory.Environment: CollectEnvironmentSettings(); break;
                default: CollectSystemSettings(); break;
            }

            // The page is clamped against the new row count, since the previous page number may be
            // past the end after a category switch.
            _settingsPage = ClampPage(_settingsPage, _settingRows.Count, SettingsPageSize);
            int start = _settingsPage * SettingsPageSize;
            // At most 8 rows are drawn from the page start, so the last page draws only the rows
            // that remain.
            int count = Mathf.Min(8, _settingRows.Count - start);
            for (int i = 0; i < count; i++)
                _settingRows[start + i](i);

            CreatePager("SettingsPager", _settingsPage, _settingRows.Count, SettingsPageSize, -226f,
                p => { _settingsPage = p; ShowPage(PageId.SettingsCategory); });
            CreateFeedbackBar(-286f);
        }

        static void CreateSettingsTab(Vector2 pos, string label, SettingsCategory category)
        {
            bool selected = _settingsCategory == category;
            var tab = CreateButton("SettingsTab_" + label, pos, new Vector2(104f, 38f),
                label, label.Length > 8 ? 9.5f : 11.5f, () => OpenSettingsCategory(category));
            // The selected tab gets an orange fill with white text; the others get a brown fill
            // with orange text.
            TintButton(tab, selected ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, selected ? 0.5f : 0.88f);
            var txt = tab.GetComponentInChildren<TextMeshProUGUI>(true);
            if (txt != null)
                txt.color = selected ? DashboardTheme.TextWhite : DashboardTheme.Orange;
        }

        // Each row lives in a horizontal lane: label on the left, control on the right.
        // Sharing the x of 180 between both keeps them in one column.
        static void AddToggleRow(string label, Func<bool> get, Action<bool> set)
        {
            // The closure runs only if this row lands on the page being shown. get and set are
            // therefore called at draw or click time, not when the row is queued.
            _settingRows.Add(row => CreateSettingToggle(row, label, get, set));
        }

        static void AddStepperRow(string label, Func<float> get, Action<float> set,
            float step, float min, float max, string format)
        {
            // Passing PageId.SettingsCategory tells the stepper which page it belongs to.
            _settingRows.Add(row => CreateSettingStepper(row, label, get, set, step, min, max, format, PageId.SettingsCategory));
        }

        static void AddCycleRow(string label, Func<string> value, Action next)
        {
            _settingRows.Add(row => CreateSettingCycle(row, label, value, next, PageId.SettingsCategory));
        }

        static void AddActionRow(string label, string button, Action onClick)
        {
            _settingRows.Add(row =>
            {
                // The label takes the left part of a 540-wide strip and the button sits at x 180,
                // matching the other row types.
                float y = SettingsRowY(row);
                CreatePanel("ActRow_" + label, new Vector2(0f, y), new Vector2(540f, 40f), DashboardTheme.PanelDark, 0.22f);
                CreateText("ActLabel_" + label, new Vector2(-125f, y), new Vector2(280f, 30f), 14f,
                    TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
                CreateButton("ActBtn_" + label, new Vector2(180f, y), new Vector2(164f, 32f),
                    button, 12f, () => onClick());
            });
        }

        static void AddHeaderRow(string label)
        {
            _settingRows.Add(row =>
            {
                float y = SettingsRowY(row);
                // Flat orange marker + label, left-aligned — no box.
                CreateDivider(new Vector2(-250f, y), new Vector2(5f, 26f), DashboardTheme.Orange, 0.9f);
                CreateText("SecLabel_" + label, new Vector2(6f, y), new Vector2(500f, 28f), 13f,
                    TextAlignmentOptions.Left, "<b>" + label + "</b>", DashboardTheme.Orange);
            });
        }

        static void AddInfoRow(Func<string> text)
        {
            _settingRows.Add(row =>
            {
                float y = SettingsRowY(row);
                // With no label to name it, the object is named by its slot on the page. Its text
                // delegate is re-evaluated as the text updates.
                CreateDynamicText("InfoRow_" + row, new Vector2(0f, y), new Vector2(530f, 38f), 11.5f,
                    TextAlignmentOptions.Center, text, DashboardTheme.TextDim);
            });
        }
        #endregion
    }
}
