/*
 * Draws two head-following world-space overlays: a countdown panel while the local medical state
 * is Incapacitated, Dead or Respawning, and a capture-progress bar while MilsimModule reports a
 * capture label. It also builds the medical status text and turns a pop-up menu cursor plus a
 * controller trigger into dashboard button clicks. Each overlay is built once by its Ensure
 * method, which also resets that overlay's "shown" cache fields. The per-frame Update method
 * compares new values with those caches and rewrites text only when something changed. Visibility
 * goes through SetTransientSurfaceTarget, using the motion handle that RegisterTransientSurface
 * returned when the canvas was built.
 */
using BoneLib;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Localization;
using GalriBex.UI.Core;
using System;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Runs every frame. Whenever the overlay should be hidden, it only asks the motion handle to
    /// hide and returns, so the canvas is never destroyed here.
    /// </summary>
    private static void UpdateDownTimerOverlay()
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            SetTransientSurfaceTarget(_downTimerMotion, false);
            return;
        }
        MedicalProfile local = MedicalModule.LocalProfile;
        bool shouldShow = local.State == MedicalState.Incapacitated ||
                          local.State == MedicalState.Dead ||
                          local.State == MedicalState.Respawning;
        if (!shouldShow)
        {
            SetTransientSurfaceTarget(_downTimerMotion, false);
            return;
        }

        // The canvas is created on the first frame it is needed. If any of the five text or canvas
        // references is still null afterwards, the method returns before showing anything.
        EnsureDownTimerOverlay();
        if (_downTimerCanvas == null || _downStateText == null || _downPromptText == null ||
            _downTimerText == null || _downDetailText == null)
            return;
        // The state name is passed as the third argument, so each of the three states passes a
        // different value.
        SetTransientSurfaceTarget(_downTimerMotion, true, local.State.ToString());

        // Example: 61.2 seconds remaining gives FormatCountdown a result of "01:02".
        string timer = FormatCountdown(MedicalModule.GetStateRemainingSeconds());
        // EnsureDownTimerOverlay sets _downShownState to -1, which matches no real state. On the
        // first frame after the canvas is built, stateChanged and timerChanged are both true, so
        // every label is written once.
        bool stateChanged = local.State != _downShownState;
        bool timerChanged = !string.Equals(timer, _downShownCountdown, StringComparison.Ordinal);
        _downShownState = local.State;
        _downShownCountdown = timer;
        Color timerColor;
        switch (local.State)
        {
            // The headline and prompt are written only on entering this state. The detail line is
            // rebuilt only when the countdown string ticks, so the wound count and blood-loss
            // figure refresh at most once per displayed second.
            case MedicalState.Incapacitated:
                bool bleeding = local.HasActiveBleeding;
                timerColor = bleeding ? DashboardTheme.HealthBleed : DashboardTheme.HealthCrit;
                if (stateChanged)
                {
                    _downStateText.text = LocalizationModule.T("<b>INCAPACITATED</b>");
                    _downPromptText.text = LocalizationModule.T("TEAMMATE REQUIRED  |  TIME UNTIL DEATH");
                }
                if (timerChanged)
                {
                    SetAnimatedText(_downTimerText, timer);
                    string detail = bleeding
                        ? $"ACTIVE BLEEDING  |  {local.ActiveBleedingWoundCount} {Plural(local.ActiveBleedingWoundCount, "WOUND", "WOUNDS")}  |  BLOOD LOSS {local.BloodLoss:0}%"
                        : $"STABILIZED  |  REVIVE REQUIRED  |  BLOOD LOSS {local.BloodLoss:0}%";
                    // The unlocalized detail string is compared. LocalizationModule.T runs only
                    // when the wording or numbers actually differ.
                    if (!string.Equals(detail, _downShownDetail, StringComparison.Ordinal))
                    {
                        _downShownDetail = detail;
                        _downDetailText.text = LocalizationModule.T(detail);
                    }
                }
                // The detail colour is set every frame rather than inside the change checks,
                // because bleeding can start or stop without any state change.
                _downDetailText.color = bleeding ? DashboardTheme.HealthBleed : DashboardTheme.TextDim;
                break;
            case MedicalState.Dead:
                timerColor = DashboardTheme.HealthCrit;
                if (stateChanged)
                {
                    _downStateText.text = LocalizationModule.T("<b>KILLED IN ACTION</b>");
                    _downPromptText.text = LocalizationModule.T("RESPAWN IN");
                    _downDetailText.text = LocalizationModule.T("AWAITING REDEPLOYMENT");
                    // The raw detail string is cached. If the state later returns to
                    // Incapacitated, that branch's comparison then sees its own text as different
                    // and writes it.
                    _downShownDetail = "AWAITING REDEPLOYMENT";
                }
                if (timerChanged)
                    SetAnimatedText(_downTimerText, timer);
                _downDetailText.color = DashboardTheme.TextDim;
                break;
            default:
                timerColor = DashboardTheme.Orange;
                if (stateChanged)
                {
                    _downStateText.text = LocalizationModule.T("<b>REDEPLOYING</b>");
                    _downPromptText.text = LocalizationModule.T("SPAWNING IN");
                    _downDetailText.text = LocalizationModule.T("STAND BY");
                    _downShownDetail = "STAND BY";
                }
                if (timerChanged)
                    SetAnimatedText(_downTimerText, timer);
                _downDetailText.color = DashboardTheme.TextDim;
                break;
        }
        // The headline, timer and accent share one colour chosen by the switch. The accent is
        // always drawn at alpha 0.95. The backdrop is slightly more opaque while dead (0.84) than
        // in the other two states (0.76).
        _downStateText.color = timerColor;
        _downTimerText.color = timerColor;
        if (_downTimerAccent != null)
            _downTimerAccent.color = new Color(timerColor.r, timerColor.g, timerColor.b, 0.95f);
        if (_downTimerBackdrop != null)
            _downTimerBackdrop.color = new Color(
                DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b,
                local.State == MedicalState.Dead ? 0.84f : 0.76f);

        // Without a main camera the canvas keeps its last pose. The text has still been updated
        // above.
        Camera cam = GalriBexPlayer.MainCamera;
        if (!cam) return;
        Transform head = cam.transform;
        // The panel sits 1.15 units in front of the head and 0.18 units below eye line. The
        // rotation points the canvas forward axis away from the head, which is how a world-space
        // canvas faces its viewer. Using head.up makes the panel roll with the head.
        _downTimerCanvas.transform.position = head.position + head.forward * 1.15f + head.up * -0.18f;
        _downTimerCanvas.transform.rotation =
            Quaternion.LookRotation(_downTimerCanvas.transform.position - head.position, head.up);
    }

    /// <summary>
    /// Does nothing if the canvas already exists. The 720 x 240 canvas at scale 0.00145 spans about
    /// 1.04 x 0.35 world units. overrideSorting with order 500 sets this canvas's own draw order.
    /// </summary>
    private static void EnsureDownTimerOverlay()
    {
        if (_downTimerCanvas != null) return;
        _downShownState = (MedicalState)(-1);
        _downShownCountdown = null;
        _downShownDetail = null;
        _downTimerCanvas = new GameObject("GalriBexDownTimer");
        _downTimerCanvas.hideFlags = HideFlags.DontUnloadUnusedAsset;
        Canvas canvas = _downTimerCanvas.AddComponent<Canvas>();
        canvas.renderMode = RenderMode.WorldSpace;
        canvas.overrideSorting = true;
        canvas.sortingOrder = 500;
        RectTransform rt = _downTimerCanvas.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(720f, 240f);
        rt.localScale = Vector3.one * 0.00145f;

        // The backdrop is anchored to all four edges with zero offsets, so it always fills the
        // canvas rectangle.
        GameObject backdrop = new GameObject("Backdrop");
        backdrop.transform.SetParent(_downTimerCanvas.transform, false);
        _downTimerBackdrop = backdrop.AddComponent<RawImage>();
        _downTimerBackdrop.texture = DashboardTheme.GetFillTexture(720, 240);
        _downTimerBackdrop.color = new Color(DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b, 0.76f);
        _downTimerBackdrop.raycastTarget = false;
        RectTransform backdropRt = _downTimerBackdrop.rectTransform;
        backdropRt.anchorMin = Vector2.zero;
        backdropRt.anchorMax = Vector2.one;
        backdropRt.offsetMin = Vector2.zero;
        backdropRt.offsetMax = Vector2.zero;
        _downTimerOutline = CreateOverlayPanel("Outline", Vector2.zero, new Vector2(720f, 240f),
            new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.8f),
            _downTimerCanvas.transform, edgeOnly: true);
        // The accent bar is centred at x = -356 with width 8, so it spans -360 to -352, the left
        // edge of the 720-wide panel.
        _downTimerAccent = CreateOverlayRect("Accent", new Vector2(-356f, 0f), new Vector2(8f, 240f),
            DashboardTheme.HealthCrit, _downTimerCanvas.transform);
        CreateOverlayRect("TopRule", new Vector2(0f, 118f), new Vector2(720f, 4f), DashboardTheme.Coffee, _downTimerCanvas.transform);
        CreateOverlayRect("BottomRule", new Vector2(0f, -118f), new Vector2(720f, 4f), DashboardTheme.Coffee, _downTimerCanvas.transform);
        _downStateText = CreateOverlayText("State", new Vector2(0f, 76f), new Vector2(670f, 54f), 42f,
            TextAlignmentOptions.Center, DashboardTheme.HealthCrit, _downTimerCanvas.transform);
        _downPromptText = CreateOverlayText("Prompt", new Vector2(0f, 35f), new Vector2(650f, 28f), 18f,
            TextAlignmentOptions.Center, DashboardTheme.TextDim, _downTimerCanvas.transform);
        _downTimerText = CreateOverlayText("Timer", new Vector2(0f, -15f), new Vector2(650f, 58f), 48f,
            TextAlignmentOptions.Center, DashboardTheme.HealthCrit, _downTimerCanvas.transform);
        _downDetailText = CreateOverlayText("Detail", new Vector2(0f, -78f), new Vector2(670f, 34f), 18f,
            TextAlignmentOptions.Center, DashboardTheme.TextDim, _downTimerCanvas.transform);
        // The returned handle is the one UpdateDownTimerOverlay passes to
        // SetTransientSurfaceTarget.
        _downTimerMotion = RegisterTransientSurface(_downTimerCanvas);
    }

    /// <summary>
    /// The countdown is rounded up and then clamped, so any fraction of a second still counts as a
    /// whole second and negative input shows "00:00". The "00" format only pads: 6000 seconds
    /// prints "100:00".
    /// </summary>
    private static string FormatCountdown(float seconds)
    {
        int whole = Mathf.Max(0, Mathf.CeilToInt(seconds));
        return $"{whole / 60:00}:{whole % 60:00}";
    }

    /// <summary>
    /// Tints the built-in white texture with the given colour to get a solid rectangle. Position
    /// and size are in the parent's canvas units, measured from the node's anchor.
    /// </summary>
    private static RawImage CreateOverlayRect(
        string name, Vector2 position, Vector2 size, Color color, Transform parent)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent, false);
        var image = node.AddComponent<RawImage>();
        image.texture = Texture2D.whiteTexture;
        image.color = color;
        image.raycastTarget = false;
        image.rectTransform.sizeDelta = size;
        image.rectTransform.anchoredPosition = position;
        return image;
    }

    /// <summary>
    /// Text nodes do not wrap and end in an ellipsis when the text is too long, so long localized
    /// strings cannot push the panel layout out of shape. If DashboardTheme has no font, the
    /// component keeps its default font.
    /// </summary>
    private static TextMeshProUGUI CreateOverlayText(
        string name, Vector2 position, Vector2 size, float fontSize,
        TextAlignmentOptions alignment, Color color, Transform parent)
    {
        var node = new GameObject(name);
        node.transform.SetParent(parent, false);
        var text = node.AddComponent<TextMeshProUGUI>();
        var font = DashboardTheme.GetFont();
        if (font != null) text.font = font;
        LocalizationText.Prepare(text, "");
        text.rectTransform.sizeDelta = size;
        text.rectTransform.anchoredPosition = position;
        text.fontSize = fontSize;
        text.alignment = alignment;
        text.color = color;
        text.richText = true;
        text.raycastTarget = false;
        text.enableWordWrapping = false;
        text.overflowMode = TextOverflowModes.Ellipsis;
        return text;
    }

    /// <summary>
    /// Shown only while CaptureLabel is non-empty. The verb and label are joined with "|" and
    /// passed to SetTransientSurfaceTarget, so a change to either produces a different value.
    /// </summary>
    private static void UpdateCaptureOverlay()
    {
        if (!GalriBexRuntime.ModEnabled || GalriBexRuntime.CinematicMode)
        {
            SetTransientSurfaceTarget(_captureMotion, false);
            return;
        }
        float progress = MilsimModule.CaptureProgress01;
        if (string.IsNullOrEmpty(MilsimModule.CaptureLabel))
        {
            SetTransientSurfaceTarget(_captureMotion, false);
            return;
        }
        EnsureCaptureOverlay();
        if (_captureCanvas == null || _captureText == null || _captureProgressFill == null) return;
        string label = MilsimModule.CaptureLabel;
        string verb = MilsimModule.CaptureVerb;
        SetTransientSurfaceTarget(_captureMotion, true, verb + "|" + label);
        // Example: progress 0.456 rounds to 46. The three texts are rewritten together, and only
        // when the percent, label or verb differs from the cached values.
        int percent = Mathf.RoundToInt(progress * 100.0f);
        if (percent != _captureShownPercent ||
            !string.Equals(label, _captureShownLabel, StringComparison.Ordinal) ||
            !string.Equals(verb, _captureShownVerb, StringComparison.Ordinal))
        {
            _captureShownPercent = percent;
            _captureShownLabel = label;
            _captureShownVerb = verb;
            SetAnimatedText(_captureVerbText, verb);
            SetAnimatedText(_captureText, label);
            SetAnimatedText(_capturePercentText, $"{percent}%");
        }

        // This is frame-rate-independent exponential smoothing. At 90 fps (dt ≈ 0.011) the blend
        // is about 0.125. Clamping dt to 0.05 caps the blend near 0.45, so a frame hitch cannot
        // make the bar jump straight to its target.
        float progressBlend = 1.0f - Mathf.Exp(-12.0f * Mathf.Clamp(GalriBexClock.UnscaledDelta, 0.0f, 0.05f));
        _captureDisplayedProgress = Mathf.Lerp(_captureDisplayedProgress, Mathf.Clamp01(progress), progressBlend);
        // EnsureCaptureOverlay pins the fill's pivot to its left end at x = -260, which is also
        // the left end of the 520-wide track. Changing only the width therefore grows the bar to
        // the right. Example: a displayed progress of 0.5 gives a width of 260.
        _captureProgressFill.rectTransform.sizeDelta = new Vector2(520.0f * _captureDisplayedProgress, 7.0f);
        Camera cam = GalriBexPlayer.MainCamera;
        if (!cam) return;
        Transform head = cam.transform;
        // Placed 1.1 units ahead and 0.42 units below the head, lower than the down-timer panel.
        // It faces the viewer in the same way.
        _captureCanvas.transform.position = head.position + head.forward * 1.1f + head.up * -0.42f;
        _captureCanvas.transform.rotation =
            Quaternion.LookRotation(_captureCanvas.transform.position - head.position, head.up);
    }

    /// <summary>
    /// A cached percent of -1 matches no rounded value. The first UpdateCaptureOverlay after
    /// creation therefore always writes all three texts. The 620 x 82 canvas at scale 0.00086 spans
    /// about 0.53 x 0.07 world units.
    /// </summary>
    private static void EnsureCaptureOverlay()
    {
        if (_captureCanvas != null) return;
        _captureShownPercent = -1;
        _captureShownLabel = null;
        _captureShownVerb = null;
        _captureCanvas = new GameObject("GalriBexCaptureOverlay");
        _captureCanvas.hideFlags = HideFlags.DontUnloadUnusedAsset;
        _captureCanvas.AddComponent<Canvas>().renderMode = RenderMode.WorldSpace;
        RectTransform rt = _captureCanvas.GetComponent<RectTransform>();
        rt.sizeDelta = new Vector2(620f, 82f);
        rt.localScale = Vector3.one * 0.00086f;
        CreateOverlayPanel("Backdrop", Vector2.zero, new Vector2(620f, 82f),
            new Color(DashboardTheme.PanelDark.r, DashboardTheme.PanelDark.g, DashboardTheme.PanelDark.b, 0.88f),
            _captureCanvas.transform, edgeOnly: false);
        CreateOverlayPanel("Outline", Vector2.zero, new Vector2(620f, 82f),
            new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.78f),
            _captureCanvas.transform, edgeOnly: true);
        CreateOverlayRect("Accent", new Vector2(-306f, 0f), new Vector2(8f, 70f), DashboardTheme.Orange, _captureCanvas.transform);
        _captureVerbText = CreateOverlayText("CaptureVerb", new Vector2(-218f, 14f), new Vector2(150f, 24f), 15f,
            TextAlignmentOptions.Left, DashboardTheme.Orange, _captureCanvas.transform);
        _captureText = CreateOverlayText("CaptureLabel", new Vector2(-18f, 14f), new Vector2(250f, 26f), 18f,
            TextAlignmentOptions.Left, DashboardTheme.TextWhite, _captureCanvas.transform);
        _captureText.raycastTarget = false;
        _capturePercentText = CreateOverlayText("CapturePercent", new Vector2(250f, 14f), new Vector2(92f, 28f), 19f,
            TextAlignmentOptions.Right, DashboardTheme.TextWhite, _captureCanvas.transform);
        CreateOverlayRect("ProgressTrack", new Vector2(0f, -23f), new Vector2(520f, 7f),
            new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.58f),
            _captureCanvas.transform);
        // The fill starts with zero width, and _captureDisplayedProgress is reset to 0 to match.
        // The bar grows from empty on its first appearance.
        _captureProgressFill = CreateOverlayRect("ProgressFill", new Vector2(-260f, -23f), new Vector2(0f, 7f),
            DashboardTheme.Orange, _captureCanvas.transform);
        _captureProgressFill.rectTransform.pivot = new Vector2(0f, 0.5f);
        _captureDisplayedProgress = 0f;
        _captureMotion = RegisterTransientSurface(_captureCanvas);
    }

    /// <summary>
    /// MedicalTargeting.Clamp runs before the selected patient and region are read. The first line
    /// shows overall integrity, or "--" when it is not known, plus the patient state and blood
    /// loss. The second line shows the selected region.
    /// </summary>
    private static string BuildMedicalStatus()
    {
        MedicalTargeting.Clamp();
        FusionSyncPeer selected = MedicalTargeting.GetSelectedRemotePatient();
        MedicalBodyRegion region = MedicalTargeting.SelectedRegion;
        float overall = MedicalTargeting.GetOverallIntegrity(selected, out bool known);
        string overallText = known ? $"{Mathf.RoundToInt(overall * 100f)}%" : "--";
        string stateText = MedicalTargeting.GetPatientState(selected).DisplayName();
        float blood = MedicalTargeting.GetPatientBloodLoss(selected);
        MedicalRegionVital vital = MedicalTargeting.GetRegionVital(selected, region);
        string regionStatus = vital.Known
            ? $"{region.DisplayName()}: {Mathf.RoundToInt(vital.Integrity * 100f)}% (trauma {vital.Trauma:0}, wounds {vital.Wounds}){(vital.Bleeding ? " <color=#FF3B2F>BLEEDING</color>" : "")}"
            : $"{region.DisplayName()}: no data";
        string treatmentStatus = "";
        // An active treatment run takes precedence over a CPR session, so at most one of them is
        // shown. The CPR count is always shown out of 10.
        MedicalTreatmentRun run = MedicalTreatmentRunner.Active;
        if (run != null)
            treatmentStatus = $"\n<color=#FF6B05>{run.Option.Label} {run.Remaining:0.0}s</color>";
        else if (MedicalCprSession.Active)
            treatmentStatus = $"\n<color=#FF6B05>CPR {MedicalCprSession.Compressions}/{10}</color>";
        string feedbackText = string.IsNullOrWhiteSpace(_feedback)
            ? ""
            : "\n<color=#FF6B05>" + _feedback + "</color>";
        return $"Overall <b>{overallText}</b> | <b>{stateText}</b> | blood {blood:0}%\n"
            + regionStatus + treatmentStatus + feedbackText;
    }

    /// <summary>
    /// The ?? operator binds tighter than ?:, so the code reads as count == 1 ? singular : (plural
    /// ?? singular + "s"). A count of 0 takes the plural form, for example "0 WOUNDS".
    /// </summary>
    private static string Plural(int count, string singular, string plural = null)
        => count == 1 ? singular : plural ?? singular + "s";

    /// <summary>
    /// Null or blank input gives "". Otherwise the value is trimmed, then anything longer than max
    /// keeps max - 1 characters plus "…". Example: max 10 on a 15-character value gives 9
    /// characters and "…". For max of 1 or less, one character is still kept before the ellipsis.
    /// </summary>
    private static string ShortLabel(string value, int max)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        value = value.Trim();
        return UiFormat.Literal(value.Length <= max ? value : value[..Mathf.Max(1, max - 1)] + "…");
    }

    /// <summary>
    /// The region is cycled first, so the feedback text names the newly selected region. The body
    /// diagram is then redrawn at once.
    /// </summary>
    private static void CycleMedicalRegion()
    {
        MedicalTargeting.CycleRegion();
        _feedback = "Selected " + MedicalTargeting.SelectedRegion.DisplayName();
        _nextStatusRefresh = 0f;
        UpdateBodyDiagram();
    }

    /// <summary>
    /// Returns early while the dashboard page is inactive or has no buttons. When no cursor
    /// position can be found, the reticle is hidden and button focus is cleared.
    /// </summary>
    private static void UpdateManualButtonInput()
    {
        if (_page == null || !_page.activeInHierarchy || _buttons.Count == 0)
            return;
        PopUpMenuView popUp = GetPopUpMenu();
        if (!TryGetDashboardCursorPosition(popUp, out Vector3 cursorWorld, out Vector2 local))
        {
            UpdateCursorReticle(false, Vector2.zero);
            ClearButtonFocus();
            return;
        }

        UpdateCursorReticle(true, local);

        DashboardButton hot = null;
        float smallest = float.MaxValue;
        // Among the buttons under the cursor, the one with the smallest Area wins, so a small
        // button inside a larger one takes the click. The loop runs from the last index down and
        // uses <=, so on equal areas the lower index wins. Entries that are skipped keep their
        // previous Hovered value.
        for (int i = _buttons.Count - 1; i >= 0; i--)
        {
            DashboardButton entry = _buttons[i];
            if (entry?.Rect == null || entry.Click == null) continue;
            GameObject go = entry.Rect.gameObject;
            if (!go.activeInHierarchy || entry.Control == null || !entry.Control.IsInteractable()) continue;

            // The cursor is taken into the button's local space and tested against LocalRect in x
            // and y only, so depth in front of or behind the button does not matter.
            Vector3 p = entry.Rect.InverseTransformPoint(cursorWorld);
            bool over = entry.LocalRect.Contains(new Vector2(p.x, p.y));
            // HIGHLIGHT fires only on the frame the cursor enters the button, not on every frame
            // it stays over it.
            if (over && !entry.Hovered)
                entry.Feedback?.HIGHLIGHT();
            entry.Hovered = over;
            if (!over) continue;
            if (entry.Area <= smallest)
            {
                hot = entry;
                smallest = entry.Area;
            }
        }

        // A click needs both a hovered button and a trigger press on this frame.
        if (hot == null || !TriggerPressedThisFrame()) return;
        ActivateDashboardButton(hot);
    }

    /// <summary>
    /// Preferred method: cast a ray from cursorStart towards cursorEnd and intersect it with the
    /// plane of _content. A squared length of 1e-6 or less (the points 0.001 apart or closer) gives
    /// no usable direction. Plane.Raycast fails when the ray is parallel to the plane or points
    /// away from it.
    /// </summary>
    private static bool TryGetDashboardCursorPosition(
        PopUpMenuView popUp,
        out Vector3 world,
        out Vector2 contentLocal)
    {
        world = Vector3.zero;
        contentLocal = Vector2.zero;
        if (_content == null) return false;

        try
        {
            Transform start = popUp && popUp.cursorStart ? popUp.cursorStart.transform : null;
            Transform end = popUp && popUp.cursorEnd ? popUp.cursorEnd.transform : null;
            if (start != null && end != null)
            {
                Vector3 direction = end.position - start.position;
                if (direction.sqrMagnitude > 0.000001f)
                {
                    Plane plane = new Plane(_content.forward, _content.position);
                    Ray ray = new Ray(start.position, direction.normalized);
                    if (plane.Raycast(ray, out float distance))
                    {
                        world = ray.GetPoint(distance);
                        Vector3 hit = _content.InverseTransformPoint(world);
                        contentLocal = new Vector2(hit.x, hit.y);
                        return true;
                    }
                }
            }

            // Fallback: the cursor transform's own position is taken into content space and its
            // depth is dropped. Any exception makes the method report no cursor.
            Transform cursor = GetCursorTransform(popUp);
            if (cursor == null) return false;
            world = cursor.position;
            Vector3 point = _content.InverseTransformPoint(world);
            contentLocal = new Vector2(point.x, point.y);
            return true;
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// Either hand's primary interaction button counts. If the controllers do not exist or an
    /// exception is thrown, no press is reported.
    /// </summary>
    private static bool TriggerPressedThisFrame()
    {
        try
        {
            if (!Player.ControllersExist) return false;
            BaseController a = Player.LeftController;
            BaseController b = Player.RightController;
            return (a != null && a.GetPrimaryInteractionButtonDown()) ||
                   (b != null && b.GetPrimaryInteractionButtonDown());
        }
        catch
        {
            return false;
        }
    }

    /// <summary>
    /// The cursor end is preferred, then the mid point, then the start. Exceptions are swallowed
    /// and give null.
    /// </summary>
    private static Transform GetCursorTransform(PopUpMenuView popUp)
    {
        try
        {
            if (popUp && popUp.cursorEnd) return popUp.cursorEnd.transform;
            if (popUp && popUp.cursorMid) return popUp.cursorMid.transform;
            if (popUp && popUp.cursorStart) return popUp.cursorStart.transform;
        }
        catch { }
        return null;
    }

    /// <summary>
    /// Eligibility is checked again because the button may have changed since the hover test.
    /// Clicks less than 0.18 s after the previous completed activation are ignored.
    /// </summary>
    private static void ActivateDashboardButton(DashboardButton entry)
    {
        if (entry == null || entry.Click == null || entry.Control == null ||
            !entry.Control.IsInteractable() || !entry.Control.gameObject.activeInHierarchy)
            return;
        if (GalriBexClock.Unscaled - _lastManualActivationTime < 0.18f)
            return;

        // The button is shown as pressed by scaling it to 0.965 for 0.09 s. LastAppliedScale is
        // set to the same value so that the scale it records matches what the button shows.
        entry.Feedback?.CLICK();
        entry.PressedUntil = GalriBexClock.Unscaled + 0.09f;
        entry.VisualScale = 0.965f;
        entry.LastAppliedScale = entry.VisualScale;
        if (entry.Rect != null)
            entry.Rect.localScale = Vector3.one * entry.VisualScale;
        _activatingConfirmationButton = entry;
        // _activatingConfirmationButton names this entry only while Click runs, and the finally
        // block clears it even if Click throws. In that case the exception leaves the method, so
        // the activation time and _nextStatusRefresh are not updated.
        try { entry.Click(); }
        finally { _activatingConfirmationButton = null; }
        _lastManualActivationTime = GalriBexClock.Unscaled;
        _nextStatusRefresh = 0f;
    }

}
