/*
 * Builds the dashboard's interactive pieces and the Milsim teams page that uses them. The pieces
 * are scaled buttons with an outline child and native hover/click feedback, text labels, ON/OFF
 * toggles, a cursor reticle and a two-tap confirmation label. Each element is placed in design
 * units that are multiplied by _scale and is parented under _content (or a given parent) on the
 * page's layer. Buttons are recorded in _buttons, and their Unity click is routed through
 * ActivateDashboardButton. Text that changes is registered in _dynamicLabels with a provider, and
 * the pending confirmation lives in _confirmActionKey and _confirmActionUntil, which
 * IsConfirmationPending reads. CreateButton dereferences _page and _content, so the page must
 * exist before any button is built.
 */
using System;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using UnityEngine.Events;
using Il2CppSLZ;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Bonelab;
using BoneLib;
using BoneLib.BoneMenu;
using Il2CppMarrow.Combat;
using Il2CppTMPro;
using MelonLoader;
using Il2CppInterop.Runtime;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System.Text.Json;
using System.Linq;
using AudioImportLib.Converters;
using AudioImportLib;
using System.ComponentModel.Design.Serialization;
using UnityEngine.Rendering;
using System.Net.Http;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Localization;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Turns a button's label into two states: the original text, or a "tap again" prompt while
    /// IsConfirmationPending(key) holds. The hint text and background children are created on the
    /// first call and found by name on later calls, and both are left hidden here.
    /// </summary>
    private static void AttachConfirmationPresentation(
        GameObject button, Vector2 size, string original, float fontSize, string key)
    {
        var text = button.transform.Find("Label")?.GetComponent<TextMeshProUGUI>();
        if (text == null) return;
        // Drops any earlier binding for this same label, so repeated calls leave exactly one
        // provider driving it.
        _dynamicLabels.RemoveAll(binding => binding.Text == text);

        // Buttons narrower than 120 design units get the short "VERB?" prompt instead of the full
        // sentence.
        bool compact = size.x < 120f;
        // Puts the hint on the side of the button facing the centre. For a 200-wide button at a
        // positive x, the offset is 100 + 138 = 238, so hintX = -238. The value is in design units
        // and is scaled later.
        float hintX = (button.GetComponent<RectTransform>().anchoredPosition.x > 0f ? -1f : 1f)
            * (size.x * 0.5f + 138f);
        var hint = button.transform.Find("ConfirmInstruction")
            ?.GetComponent<TextMeshProUGUI>();
        if (hint == null)
        {
            hint = CreateText("ConfirmInstruction", new Vector2(hintX, 0f),
                new Vector2(260f, 48f), 12f,
                TextAlignmentOptions.Center,
                "", DashboardTheme.HealthWarn, button.transform);
        }

        var background = button.transform.Find("ConfirmHintBackground")
            ?.GetComponent<RawImage>();
        if (background == null)
        {
            var visual = new GameObject("ConfirmHintBackground");
            visual.layer = button.layer;
            visual.transform.SetParent(button.transform, false);
            background = visual.AddComponent<RawImage>();
            background.texture = DashboardTheme.GetFillTexture(260, 48);
            background.color = DashboardTheme.Coffee;
            background.raycastTarget = false;
            var backgroundRect = background.rectTransform;
            // The size and position are multiplied by _scale by hand so the background lines up
            // with the hint, which CreateText scales the same way.
            backgroundRect.sizeDelta = new Vector2(260f, 48f) * _scale;
            backgroundRect.anchoredPosition = new Vector2(hintX, 0f) * _scale;
            // The background was added after the hint, so the hint is moved back on top to draw
            // over it.
            hint.transform.SetAsLastSibling();
        }
        hint.gameObject.SetActive(false);
        background.gameObject.SetActive(false);

        var baseButton = button.GetComponent<Button>();
        var originalColors = baseButton.colors;
        var originalTextColor = text.color;
        var outline = button.transform.Find("Outline")?.GetComponent<RawImage>();
        var originalOutline = outline != null ? outline.color : Color.clear;
        // Re-evaluated every time it is called, so an expired confirmation reverts the label. For
        // "<b>RESET</b>" the pending text is "<b>RESET?</b>" when compact, else "<b>TAP AGAIN TO
        // RESET</b>". The bold tags are stripped first so they aren't nested.
        string Provider()
        {
            if (!IsConfirmationPending(key)) return original;
            string verb = original.Replace("<b>", "").Replace("</b>", "");
            return compact ? $"<b>{verb}?</b>" : $"<b>TAP AGAIN TO {verb}</b>";
        }
        // Sets the text right away so the label is correct before the first dynamic refresh.
        text.text = Provider();
        _dynamicLabels.Add(new DynamicLabelBinding { Text = text, Provider = Provider });
    }

    /// <summary>
    /// Builds a normal button, then clears the fill, the outline and every ColorBlock tint, leaving
    /// only the label visible. The entry CreateButton added to _buttons, with its LocalRect, is
    /// kept.
    /// </summary>
    private static GameObject CreateTransparentButton(string name, Vector2 pos, Vector2 size, string label, float fontSize, Action onClick)
    {
        var go = CreateButton(name, pos, size, label, fontSize, onClick);
        var image = go.GetComponent<RawImage>();
        if (image != null)
        {
            image.color = Color.clear;
            image.raycastTarget = false;
        }
        var outline = go.transform.Find("Outline")?.GetComponent<RawImage>();
        if (outline != null) outline.color = Color.clear;
        var button = go.GetComponent<Button>();
        if (button != null)
        {
            // With no target graphic, colour transitions tint nothing.
            button.targetGraphic = null;
            var colors = button.colors;
            colors.normalColor = Color.clear;
            colors.highlightedColor = Color.clear;
            colors.pressedColor = Color.clear;
            colors.selectedColor = Color.clear;
            button.colors = colors;
        }
        return go;
    }

    /// <summary>
    /// Builds an orange ring with a 7-unit centre dot under _content. Neither part is a raycast
    /// target, so neither blocks pointer hits. The reticle starts hidden and sits last among its
    /// siblings. Nothing is built if _content is null.
    /// </summary>
    private static void CreateCursorReticle()
    {
        if (_content == null) return;
        _cursorReticle = new GameObject("GalriBexCursorReticle");
        _cursorReticle.layer = _page != null ? _page.layer : 0;
        _cursorReticle.transform.SetParent(_content, false);
        _cursorReticleRect = _cursorReticle.AddComponent<RectTransform>();
        _cursorReticleRect.sizeDelta = new Vector2(24f, 24f) * _scale;
        _cursorReticleRect.anchoredPosition = Vector2.zero;

        _cursorReticleRing = _cursorReticle.AddComponent<RawImage>();
        _cursorReticleRing.texture = DashboardTheme.GetCircleTexture(true);
        _cursorReticleRing.color = new Color(
            DashboardTheme.Orange.r, DashboardTheme.Orange.g,
            DashboardTheme.Orange.b, 0.95f);
        _cursorReticleRing.raycastTarget = false;

        var dot = new GameObject("Dot")
        {
            layer = _cursorReticle.layer
        };
        dot.transform.SetParent(_cursorReticle.transform, false);
        var dotImage = dot.AddComponent<RawImage>();
        dotImage.texture = DashboardTheme.GetCircleTexture(false);
        dotImage.color = new Color(
            DashboardTheme.Orange.r, DashboardTheme.Orange.g,
            DashboardTheme.Orange.b, 0.95f);
        dotImage.raycastTarget = false;
        dotImage.rectTransform.sizeDelta = new Vector2(7f, 7f) * _scale;
        dotImage.rectTransform.anchoredPosition = Vector2.zero;
        _cursorReticle.SetActive(false);
        _cursorReticle.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Shows the reticle only while visible is true and the point lies inside the design area
    /// scaled by _scale, whose bounds are ±DesignWidth·_scale/2 by ±DesignHeight·_scale/2. Each
    /// shown frame it eases the scale toward 1 and moves the reticle to contentLocal.
    /// </summary>
    private static void UpdateCursorReticle(bool visible, Vector2 contentLocal)
    {
        if (_cursorReticle == null || _cursorReticleRect == null) return;
        float halfWidth = DesignWidth * _scale * 0.5f;
        float halfHeight = DesignHeight * _scale * 0.5f;
        bool inside = visible
            && contentLocal.x >= -halfWidth && contentLocal.x <= halfWidth
            && contentLocal.y >= -halfHeight && contentLocal.y <= halfHeight;
        if (inside && !_cursorReticle.activeSelf)
        {
            _cursorReticle.SetActive(true);
            // Each time the reticle reappears, its scale restarts at 0.72 so it grows into place.
            _cursorVisualScale = 0.72f;
        }
        else if (!inside && _cursorReticle.activeSelf)
        {
            _cursorReticle.SetActive(false);
        }
        if (!inside) return;

        // The frame delta is capped at 0.05 s so one long frame can't snap the animation.
        float deltaSeconds = Mathf.Clamp(GalriBexClock.UnscaledDelta, 0f, 0.05f);
        // Frame-rate independent easing. At 1/60 s, lockAmount = 1 − e^−0.4 ≈ 0.33. At the 0.05 s
        // cap it is 1 − e^−1.2 ≈ 0.70.
        float lockAmount = 1f - Mathf.Exp(-24f * deltaSeconds);
        _cursorVisualScale = Mathf.Lerp(_cursorVisualScale, 1f, lockAmount);
        _cursorReticleRect.localScale = Vector3.one * _cursorVisualScale;
        if (_cursorReticleRing != null)
        {
            // Ring alpha follows the scale: 0.72 gives 0.35 + 0.6·0.72 ≈ 0.78, and 1 gives 0.95.
            _cursorReticleRing.color = new Color(
                DashboardTheme.Orange.r, DashboardTheme.Orange.g,
                DashboardTheme.Orange.b,
                Mathf.Lerp(0.35f, 0.95f, _cursorVisualScale));
        }
        _cursorReticleRect.anchoredPosition = contentLocal;
        // Re-raised every frame so controls created later still draw beneath it.
        _cursorReticle.transform.SetAsLastSibling();
    }

    /// <summary>
    /// Returns true only when key matches the stored key (ordinal compare) and unscaled time is
    /// still at or before the deadline. A different key returns false without touching the state.
    /// The first check after expiry for the matching key clears the state and swaps a "Press …"
    /// feedback message for a cancellation notice.
    /// </summary>
    private static bool IsConfirmationPending(string key)
    {
        if (!string.Equals(_confirmActionKey, key, StringComparison.Ordinal)) return false;
        if (GalriBexClock.Unscaled <= _confirmActionUntil) return true;

        // -1 with an empty key is the "nothing pending" state.
        _confirmActionKey = "";
        _confirmActionUntil = -1f;
        if (_feedback.StartsWith("Press ", StringComparison.Ordinal))
            _feedback = "Confirmation cancelled";
        return false;
    }

    // ── Toggle row: name + ON/OFF status ──
    private static void CreateToggle(Vector2 pos, string label, Func<bool> get, Action<bool> set)
    {
        CreateToggleSized(pos, new Vector2(480f, 64f), 26f, label, get, set);
    }

    /// <summary>
    /// The click closure captures toggleLabel, which is assigned only after CreateButton returns.
    /// That works because the closure only runs on a later click.
    /// </summary>
    private static void CreateToggleSized(Vector2 pos, Vector2 size, float fontSize,
        string label, Func<bool> get, Action<bool> set)
    {
        TextMeshProUGUI toggleLabel = null;
        var go = CreateButton("Toggle_" + label, pos, size, "", fontSize, () =>
        {
            // Reads the current value through get() at click time rather than caching it, so
            // changes made elsewhere are respected before flipping.
            bool value = !get();
            set(value);
            ApplyToggleLabel(toggleLabel, label, value);
        });
        // Picks up the "Label" text that CreateButton adds. The outline child has no text
        // component.
        toggleLabel = go.GetComponentInChildren<TextMeshProUGUI>(true);
        ApplyToggleLabel(toggleLabel, label, get());
    }

    private static void ApplyToggleLabel(TextMeshProUGUI text, string label, bool on)
    {
        if (text == null) return;
        SetAnimatedText(text, label + ": <b>" + (on ? "ON" : "OFF") + "</b>");
        // An ON toggle whose label starts with "DISABLE MOD" shows HealthCrit. Other ON toggles
        // use ToggleOn, and OFF uses TextWhite.
        text.color = on && label.StartsWith("DISABLE MOD", StringComparison.Ordinal)
            ? DashboardTheme.HealthCrit : on ? DashboardTheme.ToggleOn : DashboardTheme.TextWhite;
    }

    /// <summary>
    /// Recolours a button around a tint. Normal is ButtonBrown moved toward the tint by normalAlpha
    /// (clamped 0–1) with alpha fixed at 0.96. Highlighted and pressed move a further 25% and 45%
    /// toward the tint, and disabled is normal at 65% brightness and alpha. With tint ButtonBrown
    /// and 0.35, normal stays ButtonBrown.
    /// </summary>
    private static void TintButton(GameObject buttonObject, Color tint, float normalAlpha)
    {
        if (buttonObject == null) return;
        var button = buttonObject.GetComponent<Button>();
        if (button != null)
        {
            var colors = button.colors;
            var normal = Color.Lerp(DashboardTheme.ButtonBrown, tint, Mathf.Clamp01(normalAlpha));
            normal.a = 0.96f;
            colors.normalColor = normal;
            colors.highlightedColor = Color.Lerp(normal, tint, 0.25f);
            colors.pressedColor = Color.Lerp(normal, tint, 0.45f);
            colors.selectedColor = colors.normalColor;
            colors.disabledColor = new Color(normal.r * 0.65f, normal.g * 0.65f, normal.b * 0.65f, 0.65f);
            button.colors = colors;
        }
        var outline = buttonObject.transform.Find("Outline")?.GetComponent<RawImage>();
        // The outline takes the tint at 0.82 alpha, and the label is forced back to white.
        if (outline != null) outline.color = new Color(tint.r, tint.g, tint.b, 0.82f);
        var label = buttonObject.GetComponentInChildren<TextMeshProUGUI>(true);
        if (label != null) label.color = DashboardTheme.TextWhite;
    }

    /// <summary>
    /// Creates a filled button with a stretched outline child and a centred "Label" text. It
    /// registers a DashboardButton entry in _buttons and returns the root object.
    /// </summary>
    private static GameObject CreateButton(string name, Vector2 pos, Vector2 size, string label, float fontSize, Action onClick)
    {
        // Textures use the unscaled design size, while the rect uses size·_scale. An 86×38 button
        // gets 86×38 textures.
        int textureWidth = Mathf.RoundToInt(size.x);
        int textureHeight = Mathf.RoundToInt(size.y);
        var go = new GameObject(name);
        go.layer = _page.layer;
        go.transform.SetParent(_content, false);
        var img = go.AddComponent<RawImage>();
        img.texture = DashboardTheme.GetFillTexture(textureWidth, textureHeight);
        img.color = Color.white;
        var rect = img.rectTransform;
        rect.sizeDelta = size * _scale;
        rect.anchoredPosition = pos * _scale;
        var outlineGo = new GameObject("Outline");
        outlineGo.layer = _page.layer;
        outlineGo.transform.SetParent(go.transform, false);
        var outlineImg = outlineGo.AddComponent<RawImage>();
        outlineImg.texture = DashboardTheme.GetOutlineTexture(textureWidth, textureHeight);
        outlineImg.color = new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.85f);
        outlineImg.raycastTarget = false;
        var oRect = outlineImg.rectTransform;
        // Anchors 0–1 with zero offsets make the outline fill the button at any scale.
        oRect.anchorMin = Vector2.zero; oRect.anchorMax = Vector2.one;
        oRect.offsetMin = Vector2.zero; oRect.offsetMax = Vector2.zero;
        var btn = go.AddComponent<Button>();
        btn.targetGraphic = img;
        var nav = btn.navigation;
        // Disables automatic navigation, so Unity won't move selection between dashboard buttons.
        nav.mode = Navigation.Mode.None;
        btn.navigation = nav;
        var orange = DashboardTheme.Orange;
        var brown = DashboardTheme.ButtonBrown;
        var colors = btn.colors;
        // Keep resting color identical to selected color. Unity otherwise
        // interpolates back to normalColor when selection is cleared, creating
        // a bright float-and-snap selection effect.
        colors.normalColor = new Color(brown.r, brown.g, brown.b, 0.96f);
        colors.highlightedColor = new Color(DashboardTheme.ButtonBrownHot.r, DashboardTheme.ButtonBrownHot.g,
            DashboardTheme.ButtonBrownHot.b, 0.96f);
        colors.pressedColor = new Color(orange.r, orange.g, orange.b, 0.72f);
        colors.selectedColor = new Color(brown.r, brown.g, brown.b, 0.96f);
        colors.disabledColor = new Color(brown.r * 0.65f, brown.g * 0.65f, brown.b * 0.65f, 0.65f);
        colors.fadeDuration = 0.10f;
        btn.colors = colors;
        var nativeFeedback = AttachNativeFeedback(go);
        var listener = onClick;
        // Read after sizeDelta is set, so LocalRect and Area are in scaled units. For 86×38 at
        // scale 1, Area = 3268.
        var rawRect = rect.rect;
        var entry = new DashboardButton
        {
            Name = name,
            Rect = rect,
            Click = listener,
            Control = btn,
            Feedback = nativeFeedback,
            LocalRect = rawRect,
            Area = rawRect.width * rawRect.height
        };
        // Unity's onClick calls ActivateDashboardButton with the entry, not onClick directly; the
        // caller's delegate travels in entry.Click.
        Action dispatch = () => ActivateDashboardButton(entry);
        UnityAction unityListener = dispatch;
        // All three delegates are kept in _handlers, so managed references to them last as long as
        // that list holds them.
        _handlers.Add(listener);
        _handlers.Add(dispatch);
        _handlers.Add(unityListener);
        btn.onClick.AddListener(unityListener);
        _buttons.Add(entry);
        // Created last and named "Label", the name the other helpers look up. A null label becomes
        // empty text.
        CreateText("Label", Vector2.zero, size, fontSize, TextAlignmentOptions.Center, label ?? "", DashboardTheme.TextWhite, go.transform);
        return go;
    }

    /// <summary>
    /// Adds the platform ButtonHoverClick component wired to the rig's tactile and audio feedback.
    /// The two components under UIRig's DATAMANAGER/CONTROL_FEEDBACK are looked up once and cached.
    /// If the rig or that child is missing, it returns null without caching, so the next button
    /// retries. Any exception is logged as a warning and also yields null, leaving the button
    /// without native feedback.
    /// </summary>
    private static ButtonHoverClick AttachNativeFeedback(GameObject buttonGo)
    {
        try
        {
            if (_feedbackTactile == null || _feedbackAudio == null)
            {
                var uiRig = UIRig.Instance;
                var controlFeedback = uiRig != null
                    ? uiRig.transform.Find("DATAMANAGER/CONTROL_FEEDBACK") : null;
                if (controlFeedback == null) return null;
                _feedbackTactile = controlFeedback.GetComponent<Feedback_Tactile>();
                _feedbackAudio = controlFeedback.GetComponent<Feedback_Audio>();
            }
            var feedback = buttonGo.AddComponent<ButtonHoverClick>();
            feedback.feedback_tactile = _feedbackTactile;
            feedback.feedback_audio = _feedbackAudio;
            feedback.confirmer = true;
            return feedback;
        }
        catch (Exception ex)
        {
            MelonLogger.Warning("[GalriBexUI] Native button feedback unavailable: " + ex.Message);
            return null;
        }
    }

    /// <summary>
    /// Creates a TextMeshPro label. It goes under parent if one is given, else under _content, on
    /// the page layer or layer 0. It is scaled by _scale, has rich text and ellipsis overflow, and
    /// is not a raycast target.
    /// </summary>
    private static TextMeshProUGUI CreateText(string name, Vector2 pos, Vector2 size,
        float fontSize, TextAlignmentOptions alignment, string text, Color color,
        Transform parent = null)
    {
        var go = new GameObject(name);
        go.layer = _page != null ? _page.layer : 0;
        go.transform.SetParent(parent != null ? parent : _content, false);
        var tmp = go.AddComponent<TextMeshProUGUI>();
        if (_font != null) tmp.font = _font;
        // Prepare receives the raw text before the translated string from LocalizationModule.T is
        // assigned below.
        LocalizationText.Prepare(tmp, text);
        var rect = tmp.rectTransform;
        rect.sizeDelta = size * _scale;
        rect.anchoredPosition = pos * _scale;
        tmp.fontSize = fontSize * _scale;
        tmp.alignment = alignment;
        tmp.color = color;
        tmp.richText = true;
        tmp.raycastTarget = false;
        tmp.overflowMode = TextOverflowModes.Ellipsis;
        tmp.text = LocalizationModule.T(text);
        return tmp;
    }

    private static TextMeshProUGUI CreateDynamicText(string name, Vector2 pos, Vector2 size,
        float fontSize, TextAlignmentOptions alignment, Func<string> provider, Color color,
        Transform parent = null)
    {
        // The provider runs once here for the initial text, then is registered for later
        // refreshes.
        var tmp = CreateText(name, pos, size, fontSize, alignment, provider(), color, parent);
        _dynamicLabels.Add(new DynamicLabelBinding { Text = tmp, Provider = provider });
        return tmp;
    }

    private static Vector2 PickerTilePos(int indexOnPage)
    {
        // Column = index % PickerColumns and row = index / PickerColumns (integer division).
        // Column 2 lands on x = 0, and each row moves down by PickerStepY from PickerTop.
        return new Vector2((indexOnPage % PickerColumns - 2) * PickerStepX, PickerTop - (indexOnPage / PickerColumns) * PickerStepY);
    }

    private static void BuildMilsimFactionsPage()
    {
        // The pool and picker sub-views replace this page only for a player who can manage.
        // Otherwise both flags are cleared below, so a non-manager never stays stuck in them.
        bool canManage = MilsimModule.CanManage;
        if (_factionPoolOpen && canManage)
        {
            BuildFactionPool();
            return;
        }
        if (_factionPickerOpen && canManage)
        {
            BuildFactionPicker();
            return;
        }
        _factionPickerOpen = false;
        _factionPoolOpen = false;

        bool sessionActive = MilsimModule.SessionActive;
        var activeTeams = MilsimFactions.ActiveTeams.ToArray();
        // A slot that isn't active falls back to the first active team. With no active teams the
        // slot is left as it was.
        if (activeTeams.Length > 0 && !activeTeams.Contains(_factionEditSlot))
            _factionEditSlot = activeTeams[0];

        CreatePageTitle(canManage ? "Edit Teams" : "Teams");
        CreateText("MatchupIntro", new Vector2(0, 262), new Vector2(548, 26), 11.5f,
            TextAlignmentOptions.Center,
            canManage
                ? (sessionActive
                    ? "Match running: stop it to swap factions, sides or slots. Names, tags, flags and caps still apply."
                    : "Tap a faction to edit it. Factions on the same side are allies.")
                : "The host sets the matchup. Factions on the same side are allies.",
            sessionActive && canManage ? DashboardTheme.HealthWarn : DashboardTheme.TextDim);

        var roster = MilsimModule.GetRoster();

        // Both sides are always drawn so the matchup layout is obvious
        // before the match starts, then stays put.
        const float leftX = -148f;   // side 1 column
        const float rightX = 148f;   // side 2 column
        const float firstY = 180f;   // team rows, top to bottom
        const float rowStep = 84f;

        // Both sides are drawn even when empty, with team rows at y = 180, 96 and 12.
        for (int side = 1; side <= 2; side++)
        {
            float sideX = side == 1 ? leftX : rightX;
            var sideTeams = MilsimFactions.GetSideTeams(side);

            CreateText($"MatchupSide_{side}", new Vector2(sideX, firstY + 46), new Vector2(264, 24),
                12f, TextAlignmentOptions.Center, $"<b>SIDE {side}</b>", DashboardTheme.Orange);

            // At most three faction cards per side. Each card shows how many roster entries belong
            // to that team.
            for (int i = 0; i < sideTeams.Count && i < 3; i++)
            {
                var team = sideTeams[i];
                int count = roster.Count(entry => entry.Team == team);
                CreateFactionCard(team, new Vector2(sideX, firstY - i * rowStep), count, canManage);
            }
        }

        CreateDivider(new Vector2(0, 96f), new Vector2(3, 236), DashboardTheme.OutlineGray, 0.45f);
        CreatePanel("MatchupVsBack", new Vector2(0, 96), new Vector2(30, 28), DashboardTheme.PanelDark, 0.95f);
        CreateText("MatchupVs", new Vector2(0, 96), new Vector2(30, 28), 12f, TextAlignmentOptions.Center,
            "<b>VS</b>", DashboardTheme.Orange);

        // Non-managers, or managers with no active faction, get a message and the feedback bar and
        // stop before the edit controls.
        if (!canManage || activeTeams.Length == 0)
        {
            CreateText("MatchupHostOnly", new Vector2(0, -86), new Vector2(520, 40), 13f,
                TextAlignmentOptions.Center,
                canManage ? "No factions are active." : "Only the host can change teams.",
                DashboardTheme.TextDim);
            CreateFeedbackBar(-330f);
            return;
        }

        // Captured once, so every edit action below applies to the faction shown when the page was
        // built.
        var slot = _factionEditSlot;
        CreatePanel("FactionEditBar", new Vector2(0, -84), new Vector2(548, 92), DashboardTheme.Coffee, 0.46f);
        CreateText("FactionEditing", new Vector2(0, -56), new Vector2(530, 24), 11.5f,
            TextAlignmentOptions.Center,
            $"EDITING  <b>{ShortLabel(MilsimFactions.GetDisplayName(slot), 22)}</b>  •  {slot.Tag()}  •  SIDE {MilsimFactions.GetSide(slot)}",
            DashboardTheme.TextWhite);

        // labels and actions are parallel arrays: the button at index i runs actions[i].
        string[] labels = { "FACTION", "FLAG", "NAME", "TAG", "CAP", "SWITCH SIDE" };
        Action[] actions =
        {
            () => { _factionPickerOpen = true; _factionPickerPage = 0; ShowPage(PageId.MilsimFactionsPage); },
            () => { _flagPickerPage = 0; _flagPickerForPlayer = false; _flagPickerReturnPage = PageId.MilsimFactionsPage; ShowPage(PageId.MilsimFlagPicker); },
            () => OpenKeyboard("Team name", MilsimFactions.GetDisplayName(slot), PageId.MilsimFactionsPage,
                24, value => MilsimFactions.RenameFaction(slot, value, out _feedback)),
            () => OpenKeyboard("Team tag", slot.Tag(), PageId.MilsimFactionsPage,
                5, value => MilsimFactions.SetFactionTag(slot, value, out _feedback)),
            () => OpenNumericKeyboard("PLAYER CAP (0 = OFF)", MilsimFactions.GetTeamLimit(slot),
                PageId.MilsimFactionsPage, false,
                value => MilsimFactions.SetTeamLimit(slot, Mathf.RoundToInt(value), out _feedback)),
            () =>
            {
                // Keeps the message MoveToOtherSide writes to _feedback when the page is rebuilt.
                MilsimFactions.MoveToOtherSide(slot, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
            }
        };

        for (int i = 0; i < labels.Length; i++)
        {
            // Six 86-wide buttons spaced 91 apart, centred from −227.5 to 227.5. Labels longer
            // than eight characters, such as "SWITCH SIDE", drop to font size 9.
            float x = -227.5f + i * 91f;
            var button = CreateButton("FactionEdit_" + labels[i], new Vector2(x, -98), new Vector2(86, 38),
                labels[i], labels[i].Length > 8 ? 9f : 10.5f, actions[i]);
            // While a match runs, FACTION and SWITCH SIDE are drawn muted in plain brown.
            if (sessionActive && (i == 0 || i == 5))
                TintButton(button, DashboardTheme.ButtonBrown, 0.35f);
        }

        // Pool picker + new faction. The matchup (sides / team counts) is set
        // here, before starting a match.
        var pickButton = CreateButton("FactionChoosePool", new Vector2(-91f, -160), new Vector2(358, 40),
            "CHOOSE FACTIONS", 12f, () =>
            {
                // The session is checked at click time, since a match may have started after the
                // page was built.
                if (MilsimModule.SessionActive)
                {
                    _feedback = "Stop match before choosing factions";
                    UpdateFeedbackText();
                    return;
                }
                _factionPoolOpen = true;
                _factionPoolPage = 0;
                ShowPage(PageId.MilsimFactionsPage);
            });
        // The button is orange while choosing is possible and muted brown during a match.
        TintButton(pickButton, sessionActive ? DashboardTheme.ButtonBrown : DashboardTheme.Orange,
            sessionActive ? 0.35f : 0.55f);

        // Opens the keyboard with an empty name. AddFaction reports its result through _feedback.
        CreateButton("FactionCreate", new Vector2(182f, -160), new Vector2(176, 40), "NEW FACTION", 10.5f,
            () => OpenKeyboard("New faction name", "", PageId.MilsimFactionsPage, 24,
                value => MilsimFactions.AddFaction(value, out _feedback)));

        // Shows the active count against four, plus the number of saved factions in the pool.
        CreateText("FactionsHint", new Vector2(0, -212), new Vector2(540, 34), 11f,
            TextAlignmentOptions.Center,
            $"{activeTeams.Length} of 4 playing  •  {MilsimFactions.GetPool().Count} saved. CHOOSE FACTIONS picks who plays; flags, names and loadouts follow the faction.",
            DashboardTheme.TextDim);
        // The feedback bar sits at y = −330 on both exits of this page.
        CreateFeedbackBar(-330f);
    }
}
