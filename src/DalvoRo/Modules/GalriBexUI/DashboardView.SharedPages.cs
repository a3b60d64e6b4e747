/*
 * Drives the dashboard pages built from a shared page model. A UiSnapshot is gathered from the
 * Milsim, Fusion, cloud, medical and loadout modules, passed to UiPageCatalog.Compose, and the
 * resulting element tree is drawn into Unity objects by RenderSharedElement. While drawing, texts
 * and buttons register an update delegate in _sharedBindings, keyed by the rendered element.
 * RefreshSharedPage walks the old and new trees side by side to patch text, colour and button
 * state in place, and it rebuilds the whole page when UiLiveLayout says the layouts differ. Button
 * presses go through DispatchSharedAction, which handles two-press confirmation, runs the action,
 * marks the cached snapshot stale and navigates if asked.
 */
using UnityEngine;
using UnityEngine.UI;
using Il2CppTMPro;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Developer;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Collections.Concurrent;
using System.IO.Compression;
using System.Diagnostics.Contracts;
using Il2CppSLZ.Marrow;
using MelonLoader;
using MagazineLoader = Il2CppSLZ.Marrow.MagazineLoader;
using HandDof = Il2CppSLZ.Marrow.HandDof;
using Vector3 = UnityEngine.Vector3;
using Color = UnityEngine.Color;
using Random = UnityEngine.Random;
using Object = UnityEngine.Object;
using GalriBex.UI.Core;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        private static void RefreshSharedPage()
        {
            // Nothing has been drawn from the shared model yet, so there is no tree to diff
            // against.
            if (_renderedSharedScreen == null) return;
            try
            {
                // An expired confirmation is cleared here so that the snapshot built next no
                // longer reports it as armed.
                if (!string.IsNullOrEmpty(_confirmActionKey) && GalriBexClock.Unscaled >= _confirmActionUntil) ClearConfirm();
                var snapshot = BuildUiSnapshot();
                // Turning a snapshot load error into an exception sends it to the catch block,
                // which replaces the page with the error page instead of drawing partial state.
                if (!string.IsNullOrEmpty(snapshot.LoadError)) throw new InvalidOperationException(snapshot.LoadError);
                var updated = UiPageCatalog.Compose(ToUiPage(_currentPage), snapshot);
                // In-place patching pairs elements by index, so both the body and the chrome must
                // still fit the drawn layout; otherwise the page is redrawn from scratch and the
                // current feedback message is kept.
                if (!UiLiveLayout.CanRefresh(_renderedSharedScreen.Elements, updated.Elements)
                    || !UiLiveLayout.CanRefresh(_renderedSharedScreen.Chrome, updated.Chrome))
                {
                    ShowPagePreservingFeedback(_currentPage);
                    return;
                }
                // Only UiText and UiButton elements registered bindings when they were drawn, so
                // other element kinds are left as they were drawn.
                RefreshSharedElements(_renderedSharedScreen.Elements, updated.Elements);
                foreach (var chrome in updated.Chrome)
                {
                    if (!(chrome is UiText text)) continue;
                    // Chrome texts have no binding and are found by the object name their Id was
                    // given at creation.
                    var go = _content.Find(text.Id);
                    var tmp = go != null ? go.GetComponent<TextMeshProUGUI>() : null;
                    if (tmp)
                    {
                        SetAnimatedText(tmp, text.Text);
                        tmp.color = UiTypeBridge.ToUnity(text.Color);
                    }
                }
                // Dynamic labels are evaluated on every refresh, whatever the snapshot age.
                foreach (var binding in _dynamicLabels)
                {
                    if (binding.Text && binding.Provider != null) SetAnimatedText(binding.Text, binding.Provider());
                }
                UpdateFeedbackText();
            }
            catch (Exception ex)
            {
                MelonLogger.Error($"[GalriBexUI] Page refresh failed: {ex}");
                ShowSharedPageError(_currentPage);
                // Restore the shared shell even if content rendering failed. Without the
                // navigation controls the field user has no route back, so this must not be
                // gated on (or skipped by) the failure that brought us here.
                CreateTopNavigation(_currentPage);
                CreateLanguageButton(_currentPage);
                CreateFooterNavigation(_currentPage);
            }
        }

        /// <summary>
        /// Relies on CanRefresh having confirmed matching shapes: after[i] and its Children are
        /// indexed with before's counts. Bindings stay keyed by the originally drawn elements, and
        /// nothing here replaces the rendered screen, so each refresh diffs the new composition
        /// against the tree that was drawn.
        /// </summary>
        private static void RefreshSharedElements(List<UiElement> before, List<UiElement> after)
        {
            for (var i = 0; i < before.Count; i++)
            {
                // The delegate captured the Unity objects made for before[i] and now applies the
                // values of after[i] to them.
                if (_sharedBindings.TryGetValue(before[i], out var update)) update(after[i]);
                RefreshSharedElements(before[i].Children, after[i].Children);
            }
        }

        /// <summary>
        /// Vertically squeezes the content under the header band so that it ends above the footer;
        /// pages from the shared renderer and the map page lay themselves out and are skipped, and
        /// so is any page without a feedback text.
        /// </summary>
        private static void FitLegacyBodyAboveFooter(PageId page)
        {
            // The feedback strip keeps its own position and is left out of both the measurement
            // and the squeeze.
            bool IsStatusStrip(Transform child) => child.name.StartsWith("FeedbackPill_")
                || child.name.StartsWith("FeedbackDot_")
                || child.name == "ActionFeedback"
                || child.name == "FeedbackDetails";
            if (UiPageCatalog.IsSharedWithBonelabRenderer(ToUiPage(page)) || page == PageId.MilsimMap || !_feedbackText) return;
            // minY tracks the lowest bottom edge (centre y minus half the height) among children
            // whose centre is below inner; it starts at 0, so a body that ends above 0 is never
            // treated as overflowing.
            var minY = 0f;
            var inner = 180f * _scale;
            for (var i = 0; i < _content.childCount; i++) { if (IsStatusStrip(_content.GetChild(i))) continue; var rect = _content.GetChild(i).GetComponent<RectTransform>(); if (rect && rect.anchoredPosition.y < inner) minY = Mathf.Min(minY, rect.anchoredPosition.y - rect.sizeDelta.y * .5f); }
            // Content already ending above -230 × _scale fits and is left alone.
            if (minY >= -230f * _scale) return;
            // Maps the span from inner down to minY onto 410 × _scale, which ends at exactly -230
            // × _scale. With _scale 1 and a lowest edge at -330, the factor is 410 / 510 ≈ 0.804,
            // and that edge moves to 180 - 510 × 0.804 = -230.
            var scale = (410f * _scale) / (inner - minY);
            // Centres are pulled toward inner and heights shrink by the same factor, so each
            // bottom edge lands where the mapping puts it; widths and x stay unchanged.
            for (var i = 0; i < _content.childCount; i++) { if (IsStatusStrip(_content.GetChild(i))) continue; var rect = _content.GetChild(i).GetComponent<RectTransform>(); if (!rect || rect.anchoredPosition.y >= inner) continue; var p = rect.anchoredPosition; rect.anchoredPosition = new Vector2(p.x, inner + (p.y - inner) * scale); rect.sizeDelta = new Vector2(rect.sizeDelta.x, rect.sizeDelta.y * scale); }
            // Buttons cache their rect and area; those values are stale after resizing and are
            // recomputed here.
            foreach (var button in _buttons) if (button.Rect) { button.LocalRect = button.Rect.rect; button.Area = button.LocalRect.width * button.LocalRect.height; }
        }

        /// <summary>
        /// Positions in the model are relative: with no Unity parent, parentOffset is added to get
        /// a position in _content, and under a parent object the raw position is used as a local
        /// one.
        /// </summary>
        private static void RenderSharedElement(UiElement element, Transform parent, Vector2 parentOffset)
        {
            // Hidden elements also skip their whole subtree.
            if (element == null || !element.Visible) return;
            var position = UiTypeBridge.ToUnity(element.Position);
            var size = UiTypeBridge.ToUnity(element.Size);
            var contentParent = parent; var offset = parentOffset;
            switch (element)
            {
                // Only a top-level panel becomes a full panel; a nested one becomes a plain colour
                // rect under its parent.
                case UiPanel panel when parent == null: CreatePanel(panel.Id, position + parentOffset, size, UiTypeBridge.ToUnity(panel.Color), panel.Alpha); break;
                case UiPanel panel: CreateColorRect(panel.Id, position, size, UiTypeBridge.ToUnity(panel.Color), panel.Alpha, 0f, parent); break;
                case UiDivider divider: CreateDivider(position + parentOffset, size, UiTypeBridge.ToUnity(divider.Color), divider.Alpha); break;
                case UiRectangle rectangle when rectangle.Sharp: CreateColorRectSharp(rectangle.Id, parent == null ? position + parentOffset : position, size, UiTypeBridge.ToUnity(rectangle.Color), rectangle.Alpha, parent ?? _content); break;
                case UiRectangle rectangle: CreateColorRect(rectangle.Id, parent == null ? position + parentOffset : position, size, UiTypeBridge.ToUnity(rectangle.Color), rectangle.Alpha, rectangle.Rotation, parent); break;
                case UiText text:
                    var label = CreateText(text.Id, parent == null ? position + parentOffset : position, size, text.FontSize, UiTypeBridge.ToTmp(text.Alignment), text.Text, UiTypeBridge.ToUnity(text.Color), parent);
                    label.richText = text.RichText;
                    // The binding holds the created label and checks it is still alive before
                    // writing, because the object can be destroyed by a rebuild while the
                    // dictionary entry remains.
                    _sharedBindings[text] = value => { var next = (UiText)value; if (label) { SetAnimatedText(label, next.Text); label.color = UiTypeBridge.ToUnity(next.Color); } };
                    break;
                case UiIconElement icon: CreateStaticIcon(icon.Id, parent == null ? position + parentOffset : position, size.x, UiTypeBridge.ToDashIcon(icon.Icon), UiTypeBridge.ToUnity(icon.Color), parent); break;
                case UiProgressBar bar:
                    // The fill is a separate sharp rect under the same host as the track; no
                    // binding is registered, so the in-place refresh leaves a drawn bar at its
                    // first value.
                    var host = parent ?? _content; var pos = parent == null ? position + parentOffset : position;
                    CreateColorRectSharp(bar.Id + "_Track", pos, size, UiTypeBridge.ToUnity(bar.TrackColor), bar.TrackAlpha, host);
                    var fillWidth = Mathf.Clamp01(bar.Value01) * size.x;
                    // The fill is left-aligned by moving its centre left by half of the missing
                    // width. Example: width 200 with value 0.25 gives a fill of 50 and a shift of
                    // -75, so both rects start at -100. Fills of 0.5 units or less are not drawn.
                    if (fillWidth > .5f) CreateColorRectSharp(bar.Id, pos + new Vector2((fillWidth - size.x) * .5f, 0f), new Vector2(fillWidth, size.y), UiTypeBridge.ToUnity(bar.FillColor), .95f, host);
                    break;
                case UiFlagChip chip: CreateFlagChipRaw(parent == null ? position + parentOffset : position, size, chip.FlagCode, chip.Tag, UiTypeBridge.ToUnity(chip.Color)); break;
                case UiToggle toggle:
                    var capturedAction = toggle.Action;
                    // The On state is read from the toggle element captured at draw time; no
                    // parent is passed, so the toggle always uses the summed offset.
                    CreateToggleSized(position + parentOffset, size, toggle.FontSize, toggle.Text, () => toggle.On, _ => DispatchSharedAction(capturedAction));
                    break;
                // Children of a button are placed inside the created button object with a zero
                // offset. If no object was created, they fall back to the button's absolute
                // position.
                case UiButton button: { var built = RenderSharedButton(button, position + parentOffset, size); contentParent = built ? built.transform : null; offset = contentParent ? Vector2.zero : position + parentOffset; break; }
                // The feedback bar is drawn by its own routine, and the group's children are not
                // rendered.
                case UiGroup group when group.Id == "FeedbackBar": CreateFeedbackBar(position.y + parentOffset.y); return;
                case UiGroup: offset = position + parentOffset; break;
            }
            foreach (var child in element.Children) RenderSharedElement(child, contentParent, offset);
        }

        private static GameObject RenderSharedButton(UiButton button, Vector2 position, Vector2 size)
        {
            // Both click handlers capture the first button's Action, so later updates through the
            // binding change the look but never what a press does.
            var created = button.Transparent
                ? CreateTransparentButton(button.Id, position, size, button.Text, button.FontSize,
                    () => DispatchSharedAction(button.Action))
                : CreateButton(button.Id, position, size, button.Text, button.FontSize,
                    () => DispatchSharedAction(button.Action));
            if (!button.Transparent) TintButton(created, UiTypeBridge.ToUnity(button.Tint), button.TintAlpha);
            var label = created.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null) { label.color = UiTypeBridge.ToUnity(button.TextColor); label.alignment = UiTypeBridge.ToTmp(button.Alignment); }
            // Applies name, enabled state, text, alignment and tint from a newer model of the same
            // button; text colour and transparency stay as first drawn.
            void update(UiElement value)
            {
                var next = (UiButton)value;
                created.name = next.Id;
                var wasInteractable = IsButtonInteractable(created);
                SetButtonInteractable(created, next.Enabled);
                // A disabled-to-enabled change triggers a brief press pulse; wasInteractable is
                // read before the state is written so the transition can be seen.
                PulseButtonAfterReenable(created, wasInteractable, next.Enabled, 0.18f);
                if (label) { SetAnimatedText(label, next.Text); label.alignment = UiTypeBridge.ToTmp(next.Alignment); }
                if (!next.Transparent) TintButton(created, UiTypeBridge.ToUnity(next.Tint), next.TintAlpha);
            }
            // Running update once right away applies the initial enabled state, which the creation
            // calls do not set.
            update(button); _sharedBindings[button] = update;
            return created;
        }

        /// <summary>A button without a Button component counts as interactable.</summary>
        private static bool IsButtonInteractable(GameObject buttonObject)
        {
            var button = buttonObject != null ? buttonObject.GetComponent<Button>() : null;
            return button == null || button.interactable;
        }

        private static void SetButtonInteractable(GameObject buttonObject, bool interactable)
        {
            var button = buttonObject != null ? buttonObject.GetComponent<Button>() : null;
            // Writes only on change, so unchanged refreshes leave Unity's Selectable state
            // untouched.
            if (button != null && button.interactable != interactable) button.interactable = interactable;
        }

        /// <summary>
        /// When a button turns interactable again it shows the press shrink for the given seconds,
        /// which UpdateButtonMotion eases back, so the player sees that it can be pressed.
        /// </summary>
        private static void PulseButtonAfterReenable(GameObject buttonObject, bool wasInteractable, bool interactable, float seconds)
        {
            if (wasInteractable || !interactable || buttonObject == null) return;
            // The first _buttons entry whose rect belongs to this object gets the pulse; without a
            // match nothing happens.
            foreach (var entry in _buttons)
                if (entry?.Rect != null && entry.Rect.gameObject == buttonObject) { entry.PressedUntil = GalriBexClock.Unscaled + seconds; return; }
        }

        private static void DispatchSharedAction(UiAction action)
        {
            // Only one confirmation can be armed at a time. A press on a different confirm key
            // re-arms with that key and discards the earlier one.
            if (action == null || action.Id == UiActionId.None) return;
            // The first press of a guarded action only arms it and re-renders; a second press of
            // the same key within the window runs it.
            if (!string.IsNullOrEmpty(action.ConfirmKey) && !IsConfirmArmed(action.ConfirmKey)) { ArmConfirm(action.ConfirmKey); return; }
            if (!string.IsNullOrEmpty(action.ConfirmKey)) ClearConfirm();
            UiActionResult result;
            try { result = ExecuteUiAction(action); }
            catch (Exception ex) { MelonLogger.Error($"[GalriBexUI] Shared action {action.Id} failed: {ex}"); _feedback = "That action failed — see the log"; UpdateFeedbackText(); return; }
            // A null result means nothing to report, so the cache is not invalidated and nothing
            // is redrawn.
            if (result == null) return;
            if (!string.IsNullOrWhiteSpace(result.Message)) _feedback = result.Message;
            // Setting the build time to -1 makes the cached snapshot look old, so the next read
            // rebuilds it and shows the action's effect.
            _snapshotBuiltAt = -1f;
            if (result.Navigated) ShowPagePreservingFeedback(FromUiPage(result.NavigatedTo)); else UpdateFeedbackText();
        }

        private static bool IsConfirmArmed(string key) => _confirmActionKey == key && GalriBexClock.Unscaled < _confirmActionUntil;
        private static void ArmConfirm(string key, bool refreshPage = true)
        {
            // The window is four seconds of unscaled time. The key is also copied into the view
            // model so the composed page can mark the armed button.
            _confirmActionKey = key; _confirmActionUntil = GalriBexClock.Unscaled + 4f; _uiView.ArmedConfirmKey = key;
            _feedback = "Press this button again.";
            // Passing refreshPage false arms without a redraw, for callers that redraw themselves.
            if (refreshPage) ShowPagePreservingFeedback(_currentPage);
        }
        private static void ClearConfirm() { _confirmActionKey = ""; _confirmActionUntil = -1f; _uiView.ArmedConfirmKey = ""; }
        /// <summary>
        /// These casts assume PageId and UiPageId, and Workspace and UiWorkspace, have the same
        /// numeric values; VerifyPageIdParity checks only the page pair.
        /// </summary>
        private static UiPageId ToUiPage(PageId page) => (UiPageId)page;
        private static PageId FromUiPage(UiPageId page) => (PageId)page;
        private static UiWorkspace ToUiWorkspace(Workspace workspace) => (UiWorkspace)workspace;
        private static Workspace FromUiWorkspace(UiWorkspace workspace) => (Workspace)workspace;

        /// <summary>
        /// Runs once per session. Enum.GetNames lists names in order of value, so an equal name at
        /// each index means every page name has the same rank in both enums. A mismatch is only
        /// logged and routing goes on.
        /// </summary>
        private static void VerifyPageIdParity()
        {
            if (_pageParityChecked) return;
            _pageParityChecked = true;
            var bonelab = Enum.GetNames(typeof(PageId));
            var shared = Enum.GetNames(typeof(UiPageId));
            if (bonelab.Length != shared.Length)
            {
                MelonLogger.Error($"[GalriBexUI] PageId/UiPageId count mismatch: {bonelab.Length} vs {shared.Length}. Routing will be wrong.");
                return;
            }
            for (var i = 0; i < bonelab.Length; i++)
            {
                if (bonelab[i] != shared[i])
                {
                    MelonLogger.Error($"[GalriBexUI] PageId/UiPageId diverge at index {i}: " +
                        $"'{bonelab[i]}' vs '{shared[i]}'. Routing will be wrong.");
                    return;
                }
            }
        }

        private static UiSnapshot BuildUiSnapshot()
        {
            VerifyPageIdParity();
            var now = GalriBexClock.Unscaled;
            var milsimVersion = GetMilsimUiVersion();
            // A cached snapshot is reused while the Milsim UI version is unchanged and it is
            // younger than SnapshotMaxAgeSeconds.
            if (_cachedSnapshot != null && milsimVersion == _snapshotMilsimVersion && now - _snapshotBuiltAt < SnapshotMaxAgeSeconds)
            {
                // View state changes without a rebuild (confirmation countdown, page, language),
                // so it is reapplied even to a cached snapshot.
                SyncViewState(_cachedSnapshot);
                return _cachedSnapshot;
            }
            var snapshot = new UiSnapshot { View = _uiView };
            try
            {
                // The fills run in sequence on one object; if one throws, the later ones are
                // skipped and the partial snapshot carries LoadError.
                FillSession(snapshot);
                FillLocal(snapshot);
                FillTeams(snapshot);
                FillRoster(snapshot);
                FillMatch(snapshot);
                FillRequests(snapshot);
                FillNotificationHistory(snapshot);
                FillMedical(snapshot);
                FillOverlays(snapshot);
                snapshot.HandheldFlag = MilsimHandheldFlags.Snapshot();
                snapshot.Feedback = _feedback ?? "";
            }
            catch (Exception ex) { snapshot.LoadError = "Current game state unavailable"; MelonLogger.Warning("[GalriBexUI] Snapshot build failed: " + ex.Message); }
            // A failed snapshot is cached too, so the error page stays until the cache ages out,
            // the Milsim version changes or an action marks it stale.
            _cachedSnapshot = snapshot;
            _snapshotBuiltAt = now;
            _snapshotMilsimVersion = milsimVersion;
            SyncViewState(snapshot);
            return snapshot;
        }

        private static void SyncViewState(UiSnapshot snapshot)
        {
            // An expired key reads as not armed even before ClearConfirm runs.
            snapshot.View.ArmedConfirmKey = !string.IsNullOrEmpty(_confirmActionKey) && GalriBexClock.Unscaled < _confirmActionUntil ? _confirmActionKey : "";
            // Countdown example: armed at 10 s until 14 s, read at 12.5 s, gives 1.5 s; it is
            // clamped to zero and is 0 whenever nothing is armed.
            snapshot.View.ConfirmationRemainingSeconds = string.IsNullOrEmpty(snapshot.View.ArmedConfirmKey) ? 0f : Math.Max(0f, _confirmActionUntil - GalriBexClock.Unscaled);
            snapshot.View.TranslateInComposition = false;
            snapshot.View.Language = DalvoRo.Modules.Localization.GalriBexLanguages.Code(DalvoRo.Modules.Localization.LocalizationModule.Language);
            snapshot.View.CurrentPage = ToUiPage(_currentPage);
            snapshot.View.ActiveWorkspace = ToUiWorkspace(_activeWorkspace);
            snapshot.View.MedicalReturnPage = ToUiPage(_medicalReturnPage);
            snapshot.View.LoadoutSelectorReturnPage = ToUiPage(_loadoutSelectorReturnPage);
            snapshot.View.LanguageReturnPage = ToUiPage(_languageReturnPage);
            snapshot.View.FlagPickerReturnPage = ToUiPage(_flagPickerReturnPage);
            snapshot.View.KeyboardReturnPage = ToUiPage(_keyboardReturnPage);
            snapshot.Feedback = _feedback ?? "";
        }

        private static void FillSession(UiSnapshot s)
        {
            var session = s.Session;
            session.ModEnabled = GalriBexRuntime.ModEnabled;
            session.SessionActive = MilsimModule.SessionActive;
            session.PlayersFrozen = MilsimModule.PlayersFrozen;
            session.GameOverActive = MilsimModule.GameOverActive;
            session.GameOverWinner = UiTypeBridge.ToUi(MilsimModule.GameOverWinner);
            session.GameOverLoser = UiTypeBridge.ToUi(MilsimModule.GameOverLoser);
            session.NetworkActive = FusionSyncModule.NetworkActive;
            session.CanManage = MilsimModule.CanEditServerSetup;
            session.IsSquadLeader = MilsimModule.IsLocalSquadLeader();
            session.DeveloperToolsAvailable = DeveloperSimulationModule.IsAvailable;
            // Peers is only counted while the network is active; otherwise the count is 0.
            session.PeerCount = FusionSyncModule.NetworkActive ? FusionSyncModule.Peers.Count : 0;
            session.HostName = MilsimModule.HostName ?? "";
            session.LocalPlayerName = GetLocalPlayerName();
            session.SceneName = MilsimModule.CurrentSceneName ?? "";
            session.ModVersion = GetDisplayedModVersion();
            session.HasPendingCloudJoin = GalriBexCloudSyncModule.HasPendingJoin;
            session.PendingJoinServerName = GalriBexCloudSyncModule.PendingJoinServerName ?? "";
            session.AccountName = GalriBexCloudSyncModule.AccountName ?? "";
            // Cleared before adding so that refilling the list does not duplicate entries.
            session.CompatibilityWatchMods.Clear();
            session.CompatibilityWatchMods.AddRange(MilsimBoneMenuPolicy.GetLoadedCompatibilityWatchMods());
            // With the gate switched off, the code-mod check counts as passing whatever the gate
            // reports.
            session.CodeModGateClean = MilsimCodeModGate.IsClean || !MilsimModule.CodeModGateEnabled;
            session.CodeModGateStatus = MilsimCodeModGate.GetStatusLine();
            session.RequireGalriBexStatus = MilsimModule.RequireGalriBexStatus;
        }

        private static void FillLocal(UiSnapshot s)
        {
            var local = s.Local;
            var team = MilsimModule.GetSelectedTeam();
            var kit = MilsimModule.GetSelectedLoadout();
            // Outside a live session, while staged, or during a pending late join, the ready-room
            // picks replace the in-match selection.
            if (!MilsimModule.SessionActive || MilsimModule.IsLocalStaged || MilsimModule.LateJoinPending)
            {
                team = MilsimModule.ReadyRoomTeam;
                kit = MilsimModule.ReadyRoomKit;
            }
            // CurrentTeam and CurrentLoadoutName always hold the ready-room picks, while Team and
            // LoadoutName hold the choice made above; the two pairs can differ during a live
            // match.
            local.CurrentTeam = UiTypeBridge.ToUi(MilsimModule.ReadyRoomTeam);
            local.CurrentLoadoutName = MilsimModule.ReadyRoomKit;
            local.HasPendingDeployment = MilsimModule.HasPendingDeployment;
            local.RespawnRemaining = MedicalModule.GetStateRemainingSeconds();
            local.PlatformId = MilsimModule.GetLocalPlatformId();
            local.Team = UiTypeBridge.ToUi(team);
            local.LoadoutName = kit ?? "";
            // With no team or a blank kit name, the count is 0 and no preset lookup is made.
            local.LoadoutItemCount = team == MilsimTeam.None || string.IsNullOrWhiteSpace(kit)
                ? 0 : MilsimLoadouts.GetPresetItemCount(kit, team);
            local.Ready = MilsimModule.IsLocalReady();
            local.LateJoinPending = MilsimModule.LateJoinPending;
            local.LateJoinCountdownActive = MilsimModule.LateJoinCountdownActive;
            local.LateJoinCountdownRemaining = MilsimModule.LateJoinCountdownRemaining;
            local.LoadoutSelectionAlertActive = MilsimModule.LoadoutSelectionAlertActive;
            local.LoadoutSelectionAlertMessage = MilsimModule.LoadoutSelectionAlertMessage ?? "";
            local.CanDeploy = MilsimModule.GetSelectedDeploymentReadiness(out var deployBlockReason);
            local.DeployBlockReason = deployBlockReason ?? "";
            local.LateJoinSpawnName = MilsimModule.GetLateJoinSpawnName() ?? "";
            local.LateJoinTicketStatus = MilsimModule.GetLateJoinTicketStatus() ?? "";
            // The preview and the ammo rule use the ready-room kit with the team the player is on
            // now, and the preview is capped at six items.
            local.ItemPreview = MilsimLoadouts.GetPresetItemPreview(local.CurrentLoadoutName, MilsimModule.GetLocalTeam(), 6) ?? "";
            var ammo = MilsimLoadouts.GetPresetAmmo(local.CurrentLoadoutName, MilsimModule.GetLocalTeam());
            local.AmmoRuleSet = ammo.HasRule;
            local.AmmoLight = ammo.Light; local.AmmoMedium = ammo.Medium; local.AmmoHeavy = ammo.Heavy;
            local.MedicalSupplyLine = MedicalModule.GetSupplyStatusLine() ?? "";
            local.CarriedMassKg = LoadoutWeightModule.CurrentMassKg;
            local.MovementScalar = MovementController.MovementScalar;
            local.WeightTier = LoadoutWeightModule.Tier.ToString();
            local.RadioStatus = SquadRadioModule.ShowRadioUi ? (SquadRadioModule.StatusLine ?? "") : "";
            // Both booleans are written straight into the snapshot through out parameters,
            // together with the status text.
            local.RallyStatus = MilsimModule.GetLocalRallyUiStatus(out local.CanPlaceRally, out local.CanRemoveRally);
        }

        private static void FillTeams(UiSnapshot s)
        {
            s.Teams.Clear();
            // All four team slots are always listed, inactive ones included and marked by Active.
            // Missing faction names and tags fall back to the team's built-in display name and
            // tag.
            foreach (var team in new[] { MilsimTeam.Team1, MilsimTeam.Team2, MilsimTeam.Team3, MilsimTeam.Team4 })
                s.Teams.Add(new UiTeamSnapshot { Team = UiTypeBridge.ToUi(team), Active = MilsimFactions.IsActive(team), DisplayName = MilsimFactions.GetDisplayName(team) ?? MilsimExtensions.DisplayName(team), Tag = MilsimFactions.GetTag(team) ?? MilsimExtensions.Tag(team), FlagCode = MilsimFactions.GetFlagCode(team) ?? "", Side = MilsimFactions.GetSide(team), Tokens = MilsimModule.GetTeamTokens(team), Locked = MilsimModule.IsTeamLocked(team), MemberLimit = MilsimFactions.GetTeamLimit(team), SquadLeaderName = MilsimModule.GetSquadLeaderName(team) ?? "", Color = UiTypeBridge.ToUi(MilsimFactions.GetColor(team)) });
        }

        private static void FillRoster(UiSnapshot s)
        {
            s.Roster.Clear();
            foreach (var entry in MilsimModule.GetRoster())
                s.Roster.Add(new UiPlayerSnapshot
                {
                    Name = entry.Name ?? "", PlatformId = entry.PlatformId, Team = UiTypeBridge.ToUi(entry.Team),
                    IsSquadLeader = entry.IsSquadLeader, LoadoutName = entry.LoadoutName ?? "",
                    IsReady = entry.IsReady, IsLocal = entry.IsLocal,
                    GalriBexInstallStatus = entry.IsLocal
                        ? "GalriBex " + FusionSyncModule.ModuleVersion + " | LOCAL"
                        : GalriBexInstallModule.PlayerStatus(entry.PlatformId),
                    MedicalState = entry.IsLocal ? UiTypeBridge.ToUi(MedicalModule.LocalProfile.State) : UiTypeBridge.ParseMedicalState(PeerMedicalState(entry))
                });
        }

        /// <summary>
        /// &amp;&amp; binds tighter than ||, so a peer matches on an equal non-zero platform id or
        /// on a case-insensitive display-name match, even when the ids differ. The first match
        /// wins, and no match gives an empty string.
        /// </summary>
        private static string PeerMedicalState(MilsimRosterEntry entry) => FusionSyncModule.Peers.FirstOrDefault(candidate => entry.PlatformId != 0UL && candidate.PlatformId == entry.PlatformId || string.Equals(candidate.DisplayName, entry.Name, StringComparison.OrdinalIgnoreCase))?.MedicalState ?? "";
    }
}
