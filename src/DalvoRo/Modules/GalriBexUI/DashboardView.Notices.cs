/*
 * Drives two world-space overlays that follow the camera: a large end-of-match banner and a slim
 * one-line notice strip. It also handles the periodic refresh of the open dashboard page and a few
 * paging and roster helpers. Each overlay update is polled. It creates its canvas through an
 * Ensure method only when first needed, picks text and a colour from module state, and passes a
 * key string to SetTransientSurfaceTarget through the registered motion handle. It then places the
 * canvas in front of the main camera. Flagged-user and request notices sit in static fields with
 * an expiry time on GalriBexClock.Now, so they survive between frames.
 */
using System;
using System.Linq;
using MelonLoader;
using UnityEngine;
using UnityEngine.UI;
using TMPro;
using Il2CppTMPro;
using DalvoRo;
using DalvoRo.Modules.Admin;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    private static void UpdateGameOverOverlay()
    {
        // When the mod is off or cinematic mode is on, the banner is hidden through its motion
        // target rather than destroyed, so the same canvas is reused for the next match end.
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            SetTransientSurfaceTarget(_gameOverMotion, visible: false, "");
            return;
        }

        if (!MilsimModule.GameOverActive)
        {
            SetTransientSurfaceTarget(_gameOverMotion, visible: false, "");
            return;
        }

        // The canvas is built only once a match has actually ended. If creation left the canvas or
        // text null, the method returns without touching the motion target.
        EnsureGameOverOverlay();
        if (_gameOverCanvas == null || _gameOverText == null)
        {
            return;
        }

        MilsimTeam local = MilsimModule.GetLocalTeam();
        MilsimTeam winner = MilsimModule.GameOverWinner;
        MilsimTeam loser = MilsimModule.GameOverLoser;

        string headline;
        Color headlineColor;
        // The headline checks these cases in order. A winner allied with the local team gives
        // VICTORY. Otherwise, a local team allied with the loser gives DEFEAT. Otherwise, a known
        // winner is named by side, cut to 20 characters and tinted with that team's colour. With
        // no winner, the banner reads GAME OVER. A local team allied with neither side therefore
        // sees the winner's name.
        if (winner != MilsimTeam.None && MilsimFactions.AreAllied(local, winner))
        {
            headline = "VICTORY";
            headlineColor = DashboardTheme.HealthGood;
        }
        else if (MilsimFactions.AreAllied(local, loser))
        {
            headline = "DEFEAT";
            headlineColor = DashboardTheme.HealthCrit;
        }
        else if (winner != MilsimTeam.None)
        {
            headline = ShortLabel(MilsimFactions.GetSideDisplayName(MilsimFactions.GetSide(winner), true), 20) + " WINS";
            headlineColor = winner.TeamColor();
        }
        else
        {
            headline = "GAME OVER";
            headlineColor = DashboardTheme.Orange;
        }

        string loserName = MilsimFactions.GetSideDisplayName(MilsimFactions.GetSide(loser), true);
        // The reason names the loser only when a winner exists. With no winner the generic text is
        // used, even though loserName was still computed.
        string reason = winner != MilsimTeam.None
            ? ShortLabel(loserName, 20) + " ran out of tickets"
            : "Out of tickets";

        // Headline and reason are joined into the surface key, so a different outcome gives a
        // different key.
        SetTransientSurfaceTarget(_gameOverMotion, visible: true, headline + "|" + reason);
        // The reason is drawn at 40% of the headline font size, on its own line under the bold
        // headline.
        SetAnimatedText(_gameOverText, $"<b>{headline}</b>\n<size=40%>{reason}</size>");
        _gameOverText.color = headlineColor;
        if (_gameOverAccent != null)
        {
            // The accent bar and outline take the headline colour with fixed alphas (0.96 and
            // 0.72), so the whole frame is tinted by the outcome rather than staying orange.
            _gameOverAccent.color = new Color(headlineColor.r, headlineColor.g, headlineColor.b, 0.96f);
        }
        if (_gameOverOutline != null)
        {
            _gameOverOutline.color = new Color(headlineColor.r, headlineColor.g, headlineColor.b, 0.72f);
        }
        if (_gameOverFlag != null)
        {
            // The flag follows the winner and falls back to the loser when there is no winner. The
            // image is turned off whenever no texture exists for that flag code, so a stale flag
            // from an earlier match is not left showing.
            Texture2D flagTexture = MilsimFlags.GetTexture(MilsimFactions.GetFlagCode(winner != MilsimTeam.None ? winner : loser));
            _gameOverFlag.gameObject.SetActive(flagTexture != null);
            if (flagTexture != null)
            {
                _gameOverFlag.texture = flagTexture;
                _gameOverFlag.color = new Color(1f, 1f, 1f, 0.2f);
            }
        }

        // Without a main camera, the content above is still updated but the canvas keeps its last
        // placement.
        Camera cam = GalriBexPlayer.MainCamera;
        if (!cam)
        {
            return;
        }
        Transform t = cam.transform;
        // The canvas sits 1.35 units along the camera's forward axis. LookRotation of the
        // camera-to-canvas offset points the canvas's forward axis away from the viewer, using
        // camera up, so the banner stays square to the head every frame.
        _gameOverCanvas.transform.position = t.position + t.forward * 1.35f;
        _gameOverCanvas.transform.rotation = Quaternion.LookRotation(_gameOverCanvas.transform.position - t.position, t.up);
    }

    private static void EnsureGameOverOverlay()
    {
        // Builds the banner hierarchy once; later calls return at once while the canvas exists.
        // The 760 by 300 canvas at scale 0.0024 is about 1.82 by 0.72 world units.
        if (_gameOverCanvas != null)
        {
            return;
        }

        const float baseW = 760f;
        _gameOverCanvas = new GameObject("GalriBexGameOver");
        // DontUnloadUnusedAsset keeps the canvas object from being removed by Unity's unused-asset
        // unloading.
        _gameOverCanvas.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Canvas canvas = _gameOverCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        RectTransform rt = _gameOverCanvas.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(baseW, 300f);
        rt.localScale = Vector3.one * 0.0024f;
        _gameOverBackdrop = CreateOverlayPanel("Backdrop", Vector2.zero, new Vector2(baseW, 300f),
            new Color(DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b, 0.88f), _gameOverCanvas.transform, false);
        _gameOverOutline = CreateOverlayPanel("Outline", Vector2.zero, new Vector2(baseW, 300f),
            new Color(DashboardTheme.Orange.r, DashboardTheme.Orange.g, DashboardTheme.Orange.b, 0.72f), _gameOverCanvas.transform, true);
        // The accent bar is 8 units tall at y 146. On a 300-unit canvas centred on zero, whose top
        // edge is at 150, it sits just inside the top edge.
        _gameOverAccent = CreateOverlayRect("Accent", new Vector2(0f, 146f), new Vector2(baseW - 50f, 8f), DashboardTheme.Orange, _gameOverCanvas.transform);

        // Team flag behind the headline: a faint faction emblem.
        GameObject flagObj = new GameObject("WinnerFlag");
        flagObj.transform.SetParent(_gameOverCanvas.transform, false);
        _gameOverFlag = flagObj.AddComponent<RawImage>();
        _gameOverFlag.raycastTarget = false;
        _gameOverFlag.color = new Color(1f, 1f, 1f, 0.2f);
        RectTransform flagRt = _gameOverFlag.rectTransform;
        flagRt.sizeDelta = new Vector2(480f, 288f);
        flagRt.anchoredPosition = new Vector2(0f, 0f);
        // The flag starts inactive until UpdateGameOverOverlay finds a texture for it.
        flagObj.SetActive(false);

        // The text is added after the flag, so Unity UI draws it on top of the emblem.
        _gameOverText = CreateText("GameOverText", Vector2.zero, new Vector2(baseW - 40f, 260f), 84f,
            Il2CppTMPro.TextAlignmentOptions.Center, "", DashboardTheme.Orange, _gameOverCanvas.transform);
        _gameOverText.raycastTarget = false;
        // Registration happens last, once every child exists. The returned handle is what both
        // update methods pass to SetTransientSurfaceTarget.
        _gameOverMotion = RegisterTransientSurface(_gameOverCanvas);
    }

    // Flagged-user notice (see runtime notice overlay)

    private static void UpdateFlaggedNoticeState()
    {
        // Only one host warning is taken per display window. While an earlier flagged notice is
        // still inside its 12 seconds, the queue is not read and later warnings wait their turn.
        // Warnings also stay queued while the mod is off or in cinematic mode.
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode || GalriBexClock.Now < _flaggedNoticeUntil)
        {
            return;
        }

        if (AccessControlModule.TryDequeueHostWarning(out string hostWarning))
        {
            // The history key includes the warning text and the current clock time, so two
            // identical warnings at different times get different keys.
            _notificationHistory.Add("host_warning:" + hostWarning + ":" + GalriBexClock.Now,
                "HOST WARNING", hostWarning, "NOTICE");
            _flaggedNotice = "<b>FLAGGED USER</b>  |  " + hostWarning;
            _flaggedNoticeUntil = GalriBexClock.Now + 12.0f;
        }
    }

    // Runtime notice overlay

    private static void UpdateRuntimeNoticeOverlay()
    {
        // Both trackers run before the enabled check, so their stored state keeps up. The
        // request-notice dequeue below also runs in every mode. Such notices are always logged to
        // history, but their 8-second window can pass unseen while cinematic mode is on.
        UpdateFlaggedNoticeState();
        UpdateVehicleRequestNoticeState();

        // Host confirmation/denial notices.
        if (MilsimModule.TryDequeueLocalRequestNotice(out string requestNotice, out MilsimNoticeKind requestDecision))
        {
            _notificationHistory.Add("notice:" + requestNotice + ":" + GalriBexClock.Now,
                "HOST NOTICE", requestNotice, "NOTICE");
            // An Error decision becomes REQUEST DENIED, and any other kind is labelled HOST
            // NOTICE. This writes into the same slot as vehicle and team-join notices, replacing
            // whichever one was pending.
            string requestHeadline = requestDecision == MilsimNoticeKind.Error ? "REQUEST DENIED" : "HOST NOTICE";
            _vehicleRequestNotice = "<b>" + requestHeadline + "</b>  |  " + requestNotice;
            _vehicleRequestNoticeUntil = GalriBexClock.Now + 8.0f;
        }

        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            SetTransientSurfaceTarget(_runtimeNoticeMotion, visible: false, "");
            return;
        }

        // Exactly one message is shown: the first matching branch wins and all later branches are
        // skipped. For example, a pending restart hides a spawn-zone warning. Orange is the
        // fallback colour for branches that set none, such as the website join request.
        string notice = "";
        Color noticeColor = DashboardTheme.Orange;

        if (ModAutoUpdateModule.RestartPending)
        {
            notice = ModAutoUpdateModule.NoticeLine;
            noticeColor = DashboardTheme.HealthGood;
        }
        else if (GalriBexInstallModule.IncompatibleHostNoticeActive)
        {
            notice = GalriBexInstallModule.IncompatibleHostNoticeLine;
            noticeColor = DashboardTheme.HealthCrit;
        }
        else if (GalriBexAssetModule.InstallationFailed)
        {
            notice = GalriBexAssetModule.InstallationNeedsDiskSpace
                ? "<b>GALRIBEX ASSETS NEED DISK SPACE</b> | FREE SPACE AND RESTART BONELAB"
                : "<b>GALRIBEX ASSET INSTALLATION FAILED</b> | SEE ASSET STATUS IN SETTINGS";
            noticeColor = DashboardTheme.HealthCrit;
        }
        else if (GalriBexAssetModule.RestartRequired)
        {
            notice = "<b>GALRIBEX ASSETS DOWNLOADED</b> | RESTART BONELAB TO FINISH INSTALLATION";
            noticeColor = DashboardTheme.HealthGood;
        }
        else if (MilsimModule.TryGetVersionMismatchNotice(out string mismatchMessage))
        {
            notice = mismatchMessage;
            noticeColor = DashboardTheme.HealthCrit;
        }
        else if (MilsimModule.LateJoinHoldActive)
        {
            notice = MilsimModule.LateJoinHoldMessage;
            noticeColor = DashboardTheme.HealthWarn;
        }
        else if (MilsimModule.PlayersFrozen && !MilsimModule.CanManage)
        {
            notice = "<b>FROZEN BY THE HOST</b>  |  MOVEMENT AND PUNCHING DISABLED";
            noticeColor = DashboardTheme.HealthWarn;
        }
        else if (MilsimModule.LoadoutSelectionAlertActive)
        {
            notice = MilsimModule.LoadoutSelectionAlertMessage;
            noticeColor = DashboardTheme.HealthWarn;
        }
        else if (MilsimModule.ReadyUpAlertActive)
        {
            notice = MilsimModule.ReadyUpAlertMessage;
            noticeColor = DashboardTheme.HealthGood;
        }
        else if (MilsimModule.TryGetLobbyReadinessSummary(out string lobbySummary))
        {
            // During pregame immunity, the lobby summary gets an extra no-damage clause.
            notice = MilsimModule.PregameDamageImmunityActive
                ? "<b>" + lobbySummary + "</b>  |  NO DAMAGE UNTIL THE MATCH STARTS"
                : "<b>" + lobbySummary + "</b>";
            noticeColor = DashboardTheme.TextDim;
        }
        else if (GalriBexClock.Now < _flaggedNoticeUntil && !string.IsNullOrWhiteSpace(_flaggedNotice))
        {
            notice = _flaggedNotice;
            noticeColor = DashboardTheme.HealthCrit;
        }
        else if (MilsimModule.SpawnZoneWarningActive)
        {
            // CeilToInt rounds up, so 2.1 seconds left reads 3s. Once the remaining time is zero
            // or less, the rounded value is 0 or below and the text reads IMMINENT.
            int sec = Mathf.CeilToInt(MilsimModule.SpawnZoneWarningRemaining);
            string countdown = sec > 0 ? $"{sec}s" : "IMMINENT";
            notice = "<b>RESTRICTED: " + MilsimModule.SpawnZoneWarningName.ToUpperInvariant()
                   + "</b>  |  LEAVE NOW  |  AUTO-RETURN IN " + countdown;
            noticeColor = DashboardTheme.HealthCrit;
        }
        else if (MilsimModule.LocalSpawnProtectionActive)
        {
            // Spawn protection has no IMMINENT fallback, so in its last moments it can read 0s.
            int sec = Mathf.CeilToInt(MilsimModule.LocalSpawnProtectionRemaining);
            notice = $"<b>SPAWN PROTECTION</b>  |  INCOMING DAMAGE BLOCKED  |  {sec}s";
            noticeColor = DashboardTheme.HealthGood;
        }
        else if (GalriBexClock.Now < _vehicleRequestNoticeUntil && !string.IsNullOrWhiteSpace(_vehicleRequestNotice))
        {
            notice = _vehicleRequestNotice;
            noticeColor = DashboardTheme.Orange;
        }
        else if (SquadRadioModule.ShowRadioUi && !string.IsNullOrWhiteSpace(SquadRadioModule.StatusLine))
        {
            notice = "<b>" + SquadRadioModule.StatusLine.ToUpperInvariant() + "</b>";
            // A radio status containing NO CHANNEL, in any letter case, is shown in the warning
            // colour instead of orange.
            noticeColor = SquadRadioModule.StatusLine.IndexOf("NO CHANNEL", StringComparison.OrdinalIgnoreCase) >= 0
                ? DashboardTheme.HealthWarn
                : DashboardTheme.Orange;
        }
        else if (GalriBexCloudSyncModule.HasPendingJoin)
        {
            notice = "<b>WEBSITE JOIN REQUEST</b>  |  OPEN THE GALRIBEX MENU  |  FUSION PAGE";
        }
        else if (!string.IsNullOrWhiteSpace(ModAutoUpdateModule.NoticeLine))
        {
            notice = ModAutoUpdateModule.NoticeLine;
            noticeColor = DashboardTheme.HealthGood;
        }
        else if (GalriBexAssetModule.DownloadInProgress)
        {
            notice = "<b>DOWNLOADING GALRIBEX ASSETS</b>  |  " + GalriBexAssetModule.ProgressLabel
                   + "  |  INSTALLATION FINISHES AFTER RESTART";
            noticeColor = DashboardTheme.TextDim;
        }
        else if (MilsimModule.TryGetPregameImmunityNotice(out string pregameMessage))
        {
            notice = pregameMessage;
            noticeColor = DashboardTheme.TextDim;
        }

        // With no message, the strip is hidden and its canvas is never created.
        if (string.IsNullOrWhiteSpace(notice))
        {
            SetTransientSurfaceTarget(_runtimeNoticeMotion, visible: false, "");
            return;
        }

        EnsureRuntimeNoticeOverlay();
        if (_runtimeNoticeCanvas == null || _runtimeNoticeText == null)
        {
            return;
        }

        // The kind label comes from the chosen colour alone. Branches that share a colour
        // therefore share a label.
        string noticeKind = GetNoticeKind(noticeColor);
        // The key combines kind and text, so a change in either one changes the key.
        SetTransientSurfaceTarget(_runtimeNoticeMotion, visible: true, noticeKind + "|" + notice);
        SetAnimatedText(_runtimeNoticeText, notice);
        _runtimeNoticeText.color = noticeColor;
        SetAnimatedText(_runtimeNoticeKindText, noticeKind);
        if (_runtimeNoticeKindText != null)
        {
            _runtimeNoticeKindText.color = noticeColor;
        }
        if (_runtimeNoticeAccent != null)
        {
            _runtimeNoticeAccent.color = new Color(noticeColor.r, noticeColor.g, noticeColor.b, 0.98f);
        }
        if (_runtimeNoticeOutline != null)
        {
            _runtimeNoticeOutline.color = new Color(noticeColor.r, noticeColor.g, noticeColor.b, 0.68f);
        }
        if (_runtimeNoticeBackdrop != null)
        {
            // The backdrop alpha is reset to 0.91 on each visible update, matching the value it
            // was created with.
            _runtimeNoticeBackdrop.color = new Color(
                DashboardTheme.PanelDark.r,
                DashboardTheme.PanelDark.g,
                DashboardTheme.PanelDark.b,
                0.91f);
        }

        Camera cam = GalriBexPlayer.MainCamera;
        if (!cam)
        {
            return;
        }

        Transform t = cam.transform;
        // The strip uses the banner's 1.35 forward distance plus 0.34 below the eye line, so it
        // sits under the centre of the game-over banner.
        _runtimeNoticeCanvas.transform.position = t.position + t.forward * 1.35f + t.up * -0.34f;
        _runtimeNoticeCanvas.transform.rotation = Quaternion.LookRotation(
            _runtimeNoticeCanvas.transform.position - t.position,
            t.up);
    }

    /// <summary>
    /// Only the local team's squad leader is notified. Each request is announced once, by Id. If
    /// several new requests arrive in one call, each overwrites the notice, so only the last one
    /// shows (vehicle requests after join requests), yet all of them are marked seen.
    /// </summary>
    private static void UpdateVehicleRequestNoticeState()
    {
        if (!GalriBexRuntime.ModEnabled || !MilsimModule.SessionActive)
        {
            // Leaving the session, or turning the mod off, clears the seen sets and the pending
            // notice. Requests in a later session are then announced afresh.
            _seenVehicleRequestIds.Clear();
            _seenTeamJoinRequestIds.Clear();
            _vehicleRequestNotice = "";
            _vehicleRequestNoticeUntil = -1f;
            return;
        }

        MilsimTeam localTeam = MilsimModule.GetLocalTeam();
        if (localTeam == MilsimTeam.None || !MilsimModule.IsLocalSquadLeaderOf(localTeam))
        {
            // Non-leaders return before anything is marked seen. A player who later becomes leader
            // is therefore told about requests that are already open.
            return;
        }

        var joinRequests = MilsimModule.TeamJoinRequests;
        for (int i = 0; i < joinRequests.Count; i++)
        {
            MilsimTeamJoinRequest request = joinRequests[i];
            if (request == null || request.Team != localTeam)
            {
                continue;
            }

            // Add returns false for an Id that was already announced, which skips it on every
            // later poll.
            if (!_seenTeamJoinRequestIds.Add(request.Id))
            {
                continue;
            }

            _vehicleRequestNotice = "<b>TEAM JOIN REQUEST</b>  |  "
                + ShortLabel(request.RequesterName, 18)
                + " REQUESTS "
                + ShortLabel(request.Team.DisplayName(), 24)
                + "  |  SQUAD > COMMAND QUEUE";
            _vehicleRequestNoticeUntil = GalriBexClock.Now + 8.0f;
        }

        var requests = MilsimModule.VehicleRequests;
        for (int i = 0; i < requests.Count; i++)
        {
            MilsimVehicleRequest request = requests[i];
            if (request == null || request.Team != localTeam)
            {
                continue;
            }

            if (!_seenVehicleRequestIds.Add(request.Id))
            {
                continue;
            }

            _vehicleRequestNotice = "<b>VEHICLE REQUEST</b>  |  "
                + ShortLabel(request.RequesterName, 18)
                + " REQUESTS "
                + ShortLabel(request.VehicleName, 24)
                + "  |  SQUAD > COMMAND QUEUE";
            _vehicleRequestNoticeUntil = GalriBexClock.Now + 8.0f;
        }
    }

    private static void EnsureRuntimeNoticeOverlay()
    {
        // Builds the strip once. The 840 by 98 canvas at scale 0.00102 is about 0.86 by 0.10 world
        // units, and override sorting at order 510 sets its draw order explicitly.
        if (_runtimeNoticeCanvas != null)
        {
            return;
        }

        const float baseW = 840f;
        const float baseH = 98f;
        _runtimeNoticeCanvas = new GameObject("GalriBexRuntimeNotice");
        // DontSave keeps the overlay out of saved scenes.
        _runtimeNoticeCanvas.hideFlags = HideFlags.DontSave;
        Canvas canvas = _runtimeNoticeCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 510;
        RectTransform rt = _runtimeNoticeCanvas.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(baseW, baseH);
        rt.localScale = Vector3.one * 0.00102f;

        _runtimeNoticeBackdrop = CreateOverlayPanel(
            "Backdrop",
            Vector2.zero,
            new Vector2(baseW, baseH),
            new Color(DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b, 0.91f),
            _runtimeNoticeCanvas.transform,
            false);
        _runtimeNoticeOutline = CreateOverlayPanel(
            "Outline",
            Vector2.zero,
            new Vector2(baseW, baseH),
            new Color(DashboardTheme.Orange.r, DashboardTheme.Orange.g, DashboardTheme.Orange.b, 0.68f),
            _runtimeNoticeCanvas.transform,
            true);
        // The accent is an 8-wide vertical bar at x −416, which is the left edge (−420) plus 4. It
        // is 86 tall, leaving 6 units of margin above and below.
        _runtimeNoticeAccent = CreateOverlayRect(
            "Accent",
            new Vector2(-(baseW * 0.5f) + 4f, 0f),
            new Vector2(8f, baseH - 12f),
            DashboardTheme.Orange,
            _runtimeNoticeCanvas.transform);
        // The kind column is centred at x −300, so its 132-wide rule spans −366 to −234, 17 units
        // below centre. The kind label sits above it at y 12.
        CreateOverlayRect(
            "KindRule",
            new Vector2(-(baseW * 0.5f) + 120f, -17f),
            new Vector2(132f, 3f),
            new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.7f),
            _runtimeNoticeCanvas.transform);

        _runtimeNoticeKindText = CreateOverlayText(
            "NoticeKind",
            new Vector2(-(baseW * 0.5f) + 120f, 12f),
            new Vector2(132f, 28f),
            16f,
            Il2CppTMPro.TextAlignmentOptions.Left,
            DashboardTheme.Orange,
            _runtimeNoticeCanvas.transform);

        // The message is centred at x 78 with width 604, so it spans −224 to 382 and starts just
        // right of the kind column, which ends at −234.
        _runtimeNoticeText = CreateOverlayText(
            "Notice",
            new Vector2(78f, 0f),
            new Vector2(604f, 64f),
            19f,
            Il2CppTMPro.TextAlignmentOptions.Left,
            DashboardTheme.Orange,
            _runtimeNoticeCanvas.transform);
        _runtimeNoticeMotion = RegisterTransientSurface(_runtimeNoticeCanvas);
    }

    // Page refresh (dynamic labels + shared page bridge)

    private static void RefreshStatus()
    {
        // Nothing is refreshed while the page object is missing or inactive in the hierarchy.
        if (_page == null || !_page.activeInHierarchy)
        {
            return;
        }

        // Pages the catalog marks as shared skip everything below. They refresh through
        // RefreshSharedPage on their own 0.5-second timer.
        if (GalriBex.UI.Core.UiPageCatalog.IsSharedWithBonelabRenderer(ToUiPage(_currentPage)))
        {
            if (GalriBexClock.Unscaled < _nextSharedRefresh)
            {
                return;
            }

            _nextSharedRefresh = GalriBexClock.Unscaled + 0.5f;
            RefreshSharedPage();
            return;
        }

        bool hasMedicalLoadout = _currentPage == DashboardView.PageId.Medical;

        // With no status text, feedback text or label bindings, refreshing is skipped, except on
        // Medical and Home, which also rebuild or redraw from module state.
        if (_statusText == null && _feedbackText == null && _dynamicLabels.Count == 0 && !hasMedicalLoadout
            && _currentPage != DashboardView.PageId.Home)
        {
            return;
        }

        // This timer runs on unscaled time, so time-scale changes do not slow the half-second
        // refresh.
        if (GalriBexClock.Unscaled < _nextStatusRefresh)
        {
            return;
        }

        _nextStatusRefresh = GalriBexClock.Unscaled + 0.5f;

        // Page bodies are built once; rebuild the current Milsim surface only when a host snapshot changed the module version behind it.
        if ((IsMilsimPage(_currentPage) || _currentPage == DashboardView.PageId.Home) && GetMilsimUiVersion() != _builtMilsimVersion)
        {
            string keptFeedback = _feedback;
            ShowPage(_currentPage);
            _feedback = keptFeedback;
            UpdateFeedbackText();
            return;
        }

        // A checksum result landing later in the System category flips the Install Assets button label; rebuild the category view so it tracks.
        if (_currentPage == DashboardView.PageId.SettingsCategory
            && _settingsCategory == DashboardView.SettingsCategory.System
            && GetCloudUiVersion() != _builtCloudUiVersion)
        {
            ShowPage(DashboardView.PageId.SettingsCategory);
            return;
        }

        // Cloud/join pages bake module state at build time; rebuild when the cloud version changes.
        if ((_currentPage == DashboardView.PageId.Fusion
             || _currentPage == DashboardView.PageId.AccountPairing
             || _currentPage == DashboardView.PageId.Notifications
             || _currentPage == DashboardView.PageId.MilsimPacks
             || _currentPage == DashboardView.PageId.ServerBrowser)
            && GetCloudUiVersion() != _builtCloudUiVersion)
        {
            ShowPage(_currentPage);
            return;
        }

        try
        {
            // Each binding's provider is called on every tick. Entries with a null text or a null
            // provider are skipped.
            foreach (DynamicLabelBinding binding in _dynamicLabels)
            {
                if (binding?.Text != null && binding.Provider != null)
                {
                    SetAnimatedText(binding.Text, binding.Provider());
                }
            }

            if (_currentPage == DashboardView.PageId.Medical)
            {
                UpdateBodyDiagram();
                if (_patientCycleLabel != null)
                {
                    _patientCycleLabel.text = LocalizationModule.T("patient\n<b>" + MedicalTargeting.GetPatientLabel() + "</b>");
                }
            }

            // Treatment feedback is taken only when its version changes. Empty feedback still
            // marks the version as seen but keeps the current message.
            if (_currentPage == DashboardView.PageId.Medical
                && FusionSyncModule.TreatmentFeedbackVersion != _seenTreatmentFeedbackVersion)
            {
                _seenTreatmentFeedbackVersion = FusionSyncModule.TreatmentFeedbackVersion;
                if (!string.IsNullOrWhiteSpace(FusionSyncModule.LastTreatmentFeedback))
                {
                    _feedback = FusionSyncModule.LastTreatmentFeedback;
                }
            }

            if (_statusText != null && _statusProvider != null)
            {
                SetAnimatedText(_statusText, _statusProvider());
            }

            UpdateFeedbackText();
        }
        catch (Exception ex)
        {
            // A stale/dead status provider (e.g. a disposed Il2Cpp page) must stop being polled
            _statusProvider = null;
            // An exception from any step, including a label provider or the body diagram, drops
            // the status provider. The remaining steps of that tick, UpdateFeedbackText among
            // them, are also skipped. Label bindings are tried again on the next tick.
            MelonLogger.Warning("[GalriBexUI] Dashboard status refresh failed: " + ex.Message);
        }
    }

    // Small row/grid helpers

    private static void SelectRosterPlayer(MilsimRosterEntry entry)
    {
        // A null entry clears the selection to Id 0 and an empty name. The loadout page always
        // returns to the first page.
        _selectedRosterPlayerId = entry?.PlatformId ?? 0UL;
        _selectedRosterPlayerName = entry?.Name ?? "";
        _playerEditLoadoutPage = 0;
    }

    private static MilsimRosterEntry GetSelectedRosterPlayer()
    {
        // The platform Id is matched first. The name is compared, ignoring case, only when no Id
        // is stored. The first match wins if names repeat, and null comes back when nothing
        // matches.
        return MilsimModule.GetRoster().FirstOrDefault((entry) =>
            (_selectedRosterPlayerId != 0UL && entry.PlatformId == _selectedRosterPlayerId) ||
            (_selectedRosterPlayerId == 0UL && !string.IsNullOrWhiteSpace(_selectedRosterPlayerName) &&
             string.Equals(entry.Name, _selectedRosterPlayerName, StringComparison.OrdinalIgnoreCase)));
    }

    private static int ClampPage(int page, int itemCount, int pageSize)
    {
        // Worked example: 25 items at 10 per page gives ceil(2.5) = 3 pages, so the largest index
        // is 2. Zero items gives −1, which is raised to 0. A page size of zero or less counts as
        // 1.
        int maxPage = Mathf.Max(0, Mathf.CeilToInt(itemCount / (float)Mathf.Max(1, pageSize)) - 1);
        return Mathf.Clamp(page, 0, maxPage);
    }

    private static void CreatePager(string name, int currentPage, int itemCount, int pageSize, float y, Action<int> setPage)
    {
        // At least one page always exists, and a single page draws no controls. For example, 25
        // items at 10 per page with index 1 shows "2 / 3".
        int pages = Mathf.Max(1, Mathf.CeilToInt(itemCount / (float)Mathf.Max(1, pageSize)));
        currentPage = Mathf.Clamp(currentPage, 0, pages - 1);
        if (pages <= 1)
        {
            return;
        }

        // The closures capture this clamped copy, so the buttons step from a valid page even when
        // the caller passed an out-of-range one.
        int capturedPage = currentPage;
        // Only the two named flag pickers get FIRST and LAST buttons, placed outside the previous
        // and next buttons at x ±164.
        if (name == "FlagPicker" || name == "PlayerFlagPicker")
        {
            CreateButton(name + "_First", new Vector2(-164f, y), new Vector2(72f, 36f), "FIRST", 12f,
                delegate() { setPage(0); });
            CreateButton(name + "_Last", new Vector2(164f, y), new Vector2(72f, 36f), "LAST", 12f,
                delegate() { setPage(pages - 1); });
        }

        // Previous and next clamp to the first and last page, so pressing them at either end sets
        // the same page again.
        CreateButton(name + "_Previous", new Vector2(-86f, y), new Vector2(54f, 36f), "<", 20f,
            delegate() { setPage(Mathf.Max(0, capturedPage - 1)); });
        CreateText(name + "_Page", new Vector2(0f, y), new Vector2(100f, 30f), 14f,
            Il2CppTMPro.TextAlignmentOptions.Center, (capturedPage + 1) + " / " + pages, DashboardTheme.TextDim, null);
        CreateButton(name + "_Next", new Vector2(86f, y), new Vector2(54f, 36f), ">", 20f,
            delegate() { setPage(Mathf.Min(pages - 1, capturedPage + 1)); });
    }

}
