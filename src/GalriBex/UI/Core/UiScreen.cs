/*
 * Builds a declarative UiScreen for one page from a UiSnapshot. UiPageBuilder creates the screen
 * in its constructor, and its element helpers route each new element to a given parent, to the
 * screen's Chrome list while an AsChrome callback runs, or otherwise to its Elements list.
 * Composite helpers stack panels, rails, texts and pills into rows, pagers and navigation bars at
 * fixed coordinates. Build should be called after all content is added: it walks both lists and
 * restyles the button whose confirm key is currently armed. UiFormat holds static string helpers
 * that escape angle brackets in player-supplied names and tags and format counts and numbers with
 * the invariant culture.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace GalriBex.UI.Core;

/// <summary>
/// One builder fills one screen; Build returns the same instance that Screen exposes, so anything
/// added after Build still lands on that screen but misses the confirmation pass.
/// </summary>
public sealed class UiPageBuilder
{
    private readonly UiScreen _screen;
    private readonly UiSnapshot _state;
    /// <summary>
    /// True only while an AsChrome callback runs; AddTo reads it to send parentless elements to
    /// Chrome instead of Elements.
    /// </summary>
    private bool _chrome;

    /// <summary>
    /// The workspace is copied from the view once here, and a null feedback string becomes empty so
    /// the screen never carries null feedback.
    /// </summary>
    public UiPageBuilder(UiPageId page, UiSnapshot state)
    {
        _state = state;
        _screen = new UiScreen
        {
            Page = page,
            Workspace = state.View.ActiveWorkspace,
            Feedback = state.Feedback ?? ""
        };
    }

    public UiScreen Screen => _screen;
    public UiSnapshot State => _state;
    /// <summary>
    /// The body is scanned before the chrome, and both are changed in place rather than copied.
    /// </summary>
    public UiScreen Build()
    {
        ApplyConfirmation(_screen.Elements);
        ApplyConfirmation(_screen.Chrome);
        return _screen;
    }

    /// <summary>
    /// Depth-first: each element's children are scanned before the element itself. A button is
    /// restyled only when it is enabled, has a non-empty confirm key, and that key equals the
    /// view's armed key.
    /// </summary>
    private void ApplyConfirmation(List<UiElement> elements)
    {
        foreach (UiElement element in elements)
        {
            ApplyConfirmation(element.Children);
            if (element is not UiButton button || !button.Enabled ||
                string.IsNullOrEmpty(button.Action.ConfirmKey) ||
                button.Action.ConfirmKey != _state.View.ArmedConfirmKey)
                continue;
            // Kept so the compact hint below can show the full, non-compact confirmation text
            // built from the unmodified label rather than from the text replaced on the next line.
            string originalText = button.Text;
            // Width decides the style: below 120 is compact with font 13, 120 to 259 gets 15, and
            // 260 or more gets 19. For example, 54 gives 13, 200 gives 15 and 300 gives 19.
            bool compact = button.Size.X < 120f;
            button.Text = UiConfirmation.ButtonText(originalText, _state.View.ConfirmationRemainingSeconds, compact);
            button.FontSize = compact ? 13f : button.Size.X < 260
                ? 15f
                : 19f;
            button.Tint = UiTheme.HealthWarn;
            button.TintAlpha = 1f;
            button.Transparent = false;
            button.TextColor = UiTheme.Coffee;
            // A compact button is too narrow for the full prompt, so a panel and a text are added
            // beside it. They are added after its children were scanned, so the foreach has
            // already finished and the new elements are not scanned in this pass.
            if (compact)
            {
                // A button right of centre (X > 0) gets its hint 190 units to the left, and any
                // other button gets it to the right. This keeps the 260-wide hint next to the
                // button, placed by offset like the button's other children.
                float adjacentSign = button.Position.X > 0 ? -1f : 1f;
                button.Add(new UiPanel
                {
                    Id = button.Id + "_ConfirmHint",
                    Position = V(adjacentSign * 190f, 0f),
                    Size = V(260f, 48f),
                    Color = UiTheme.Coffee, Alpha = 1f
                });
                button.Add(new UiText
                {
                    Id = button.Id + "_ConfirmInstruction",
                    Position = V(adjacentSign * 190f, 0f),
                    Size = V(252f, 44f),
                    FontSize = 12f,
                    Alignment = UiAlignment.Center,
                    Color = UiTheme.HealthWarn,
                    Text = UiConfirmation.ButtonText(originalText, _state.View.ConfirmationRemainingSeconds, false)
                });
            }
        }
    }

    /// <summary>
    /// Returns the builder so the call can be chained.
    /// </summary>
    public UiPageBuilder MarkPreviewOnly()
    {
        _screen.PreviewOnly = true;
        return this;
    }

    public static UiVector2 V(float x, float y) => new(x, y);

    /// <summary>
    /// A parent takes precedence over the chrome flag, so children built inside a chrome callback
    /// stay nested in their parent.
    /// </summary>
    private T AddTo<T>(T element, UiElement? parent) where T : UiElement
    {
        if (parent != null) parent.Add(element);
        else if (_chrome) _screen.Chrome.Add(element);
        else _screen.Elements.Add(element);
        return element;
    }

    /// <summary>
    /// The previous flag is restored in finally, so nested AsChrome calls and exceptions thrown by
    /// the callback leave the routing as it was before.
    /// </summary>
    private void AsChrome(Action build)
    {
        bool previous = _chrome;
        _chrome = true;
        try { build(); }
        finally { _chrome = previous; }
    }

    public UiPanel Panel(string id, UiVector2 pos, UiVector2 size, UiColor color, float alpha, UiElement? parent = null)
        => AddTo(new UiPanel { Id = id, Position = pos, Size = size, Color = color, Alpha = alpha }, parent);

    public UiRectangle Rect(string id, UiVector2 pos, UiVector2 size, UiColor color, float alpha, float rotation = 0f, UiElement? parent = null)
        => AddTo(new UiRectangle { Id = id, Position = pos, Size = size, Color = color, Alpha = alpha, Rotation = rotation }, parent);

    public UiRectangle SharpRect(string id, UiVector2 pos, UiVector2 size, UiColor color, float alpha, UiElement? parent = null)
        => AddTo(new UiRectangle { Id = id, Position = pos, Size = size, Color = color, Alpha = alpha, Sharp = true }, parent);

    /// <summary>
    /// Every divider gets the same Id "Divider", unlike the other helpers, which take a
    /// caller-supplied id.
    /// </summary>
    public UiDivider Divider(UiVector2 pos, UiVector2 size, UiColor color, float alpha, UiElement? parent = null)
        => AddTo(new UiDivider { Id = "Divider", Position = pos, Size = size, Color = color, Alpha = alpha }, parent);

    /// <summary>
    /// Text passes through Localize, so callers supply untranslated strings, possibly with
    /// rich-text tags around them.
    /// </summary>
    public UiText Text(string id, UiVector2 pos, UiVector2 size, float fontSize, UiAlignment alignment, string text, UiColor color, UiElement? parent = null)
        => AddTo(new UiText { Id = id, Position = pos, Size = size, FontSize = fontSize, Alignment = alignment, Text = Localize(text), Color = color }, parent);

    /// <summary>
    /// A null action becomes UiAction.None, so Build can read Action.ConfirmKey without a null
    /// check.
    /// </summary>
    public UiButton Button(string id, UiVector2 pos, UiVector2 size, string text, float fontSize, UiAction? action, UiElement? parent = null)
        => AddTo(new UiButton { Id = id, Position = pos, Size = size, Text = Localize(text), FontSize = fontSize, Action = action ?? UiAction.None }, parent);

    /// <summary>
    /// Clears the tint and outline after the normal Button call; the text colour changes only when
    /// one is passed, otherwise the button's default stays.
    /// </summary>
    public UiButton TransparentButton(string id, UiVector2 pos, UiVector2 size, string text, float fontSize, UiAction? action, UiColor? textColor = null, UiElement? parent = null)
    {
        UiButton button = Button(id, pos, size, text, fontSize, action, parent);
        button.Transparent = true; button.Outlined = false; button.TintAlpha = 0f;
        if (textColor is UiColor color) button.TextColor = color;
        return button;
    }

    /// <summary>
    /// The confirm key is attached to the action here, and Build later compares it with the view's
    /// armed key to switch this button into its confirmation look.
    /// </summary>
    public UiButton ConfirmButton(string id, UiVector2 pos, UiVector2 size, string text, float fontSize, string confirmKey, UiAction? action, UiElement? parent = null)
        => Button(id, pos, size, text, fontSize, (action ?? UiAction.None).Confirm(confirmKey), parent);

    public UiIconElement Icon(string id, UiVector2 pos, float size, UiIcon icon, UiColor color, float alpha = 1f, UiElement? parent = null)
        => AddTo(new UiIconElement
        {
            Id = id,
            Position = pos,
            Size = V(size, size),
            Icon = icon,
            Color = color,
            Alpha = alpha
        }, parent);

    /// <summary>
    /// The value is clamped to 0..1, so 1.4 becomes 1 and -0.2 becomes 0; NaN passes through,
    /// because both comparisons in Clamp01 are false for it.
    /// </summary>
    public UiProgressBar Progress(string id, UiVector2 pos, UiVector2 size, float value01, UiColor fill, UiElement? parent = null)
        => AddTo(new UiProgressBar { Id = id, Position = pos, Size = size, Value01 = Clamp01(value01), FillColor = fill }, parent);
    public UiToggle Toggle(string id, UiVector2 pos, UiVector2 size, float fontSize,
        string label, bool on, UiAction? action, UiElement? parent = null)
        => AddTo(new UiToggle
        {
            Id = id,
            Position = pos,
            Size = size,
            FontSize = fontSize,
            Text = Localize(label),
            On = on,
            Action = action ?? UiAction.None
        }, parent);

    /// <summary>
    /// Null flag codes and tags become empty strings.
    /// </summary>
    public UiFlagChip Flag(string id, UiVector2 pos, UiVector2 size, string flagCode, string tag, UiColor color, UiElement? parent = null)
        => AddTo(new UiFlagChip { Id = id, Position = pos, Size = size, FlagCode = flagCode ?? "", Tag = tag ?? "", Color = color }, parent);

    /// <summary>
    /// Title stores the raw title, while the chrome text is bold and localized. Home uses a wider
    /// 428 box at font 27, other pages a 368 box at font 24.
    /// </summary>
    public void PageTitle(string title)
    {
        _screen.Title = title;
        bool home = _screen.Page == UiPageId.Home;
        AsChrome(() =>
        {
            Text("PageTitle", home ? V(-62f, 326f) : V(-56f, 326f), home ? V(428f, 44f) : V(368f, 44f), home ? 27f : 24f, UiAlignment.Left, "<b>" + title + "</b>", UiTheme.TextWhite);
        });
    }

    /// <summary>
    /// A squad leader in the Squad workspace counts join plus vehicle requests; in every other case
    /// the count is 1 for a pending cloud join and otherwise 0.
    /// </summary>
    private int WorkspaceActionCount()
    {
        if (_state.View.ActiveWorkspace == UiWorkspace.Squad && _state.Session.IsSquadLeader)
            return _state.JoinRequests.Count + _state.VehicleRequests.Count;
        return _state.Session.HasPendingCloudJoin ? 1 : 0;
    }

    /// <summary>
    /// The button itself has empty text, and the title, detail, rail and state pill are its
    /// children with offsets from its centre. Accent priority is destructive, then warning, then
    /// primary; tint priority is primary, then destructive. Layout example: width 400 with a state
    /// gives a pill of 124, content from -182 to 50, a title width of 232 and a centre of -66.
    /// </summary>
    public UiButton ActionRow(string name, UiVector2 pos, UiVector2 size, string title,
        string detail, string state, UiAction action, bool primary = false,
        bool warning = false, bool destructive = false)
    {
        detail ??= ""; state ??= "";
        UiColor accent = destructive ? UiTheme.HealthCrit : warning ? UiTheme.HealthWarn : primary ? UiTheme.Orange : UiTheme.OutlineGray;
        UiButton button = Button(name, pos, size, "", 14f, action);
        button.Tint = primary ? UiTheme.Orange : destructive ? UiTheme.HealthCrit : UiTheme.ButtonBrown;
        button.TintAlpha = primary ? 0.88f : destructive ? 0.2f : 0.72f;
        // A 4-wide accent rail sits 4 units inside the left edge and is 12 shorter than the row.
        Rect(name + "_Rail", V(-size.X * 0.5f + 4f, 0f), V(4f, size.Y - 12f), accent, 0.96f, 0f, button);
        UiColor titleColor = primary ? UiTheme.TextBlack : UiTheme.TextWhite;
        UiColor detailColor = primary ? UiTheme.TextBlack.WithAlpha(0.72f) : UiTheme.TextDim;
        bool hasState = !string.IsNullOrWhiteSpace(state);
        float statePillWidth = size.X < 220 ? 44f : size.X < 320 ? 72f : 124f;
        float contentLeft = -size.X * 0.5f + 18f;
        float contentRight = size.X * 0.5f - 14f - (hasState ? statePillWidth + 12f : 0f);
        float titleWidth = Math.Max(72f, contentRight - contentLeft);
        float centreX = (contentLeft + contentRight) * 0.5f;
        // The title moves up 11 whenever detail is non-empty, but the detail line is drawn only
        // when it is not whitespace. Title font depends on row height: 68 or more gives 17, 58 to
        // 67 gives 16, below that 14.
        Text(name + "_Title", V(centreX, detail.Length > 0
                ? 11f : 0f),
            V(titleWidth, 26f), size.Y >= 68f
                ? 17f
                : size.Y >= 58f
                    ? 16f
                    : 14f,
            UiAlignment.Left, "<b>" + title + "</b>", titleColor, button);
        if (!string.IsNullOrWhiteSpace(detail))
            Text(name + "_Detail",
                V(centreX, -14f),
                V(titleWidth, 22f),
                11.5f,
                UiAlignment.Left, detail, detailColor, button);
        if (hasState)
        {
            // Centring the pill at half its width in from the right margin puts its right edge 14
            // units inside the button edge, matching the space reserved in contentRight.
            UiVector2 pillPosition = V(size.X * 0.5f - 14f
                - statePillWidth * 0.5f, 0f);
            Rect(name + "_StatePill", pillPosition, V(statePillWidth, 28f), primary ? UiTheme.TextBlack : accent, primary ? 0.14f : 0.16f, 0f, button);
            Text(name + "_State", pillPosition,
                V(statePillWidth - 8f, 28f),
                size.X < 320f
                    ? 10.5f
                    : 11f,
                UiAlignment.Center, state,
                primary ? UiTheme.TextBlack : warning || destructive ? accent : UiTheme.TextDim, button);
        }
        return button;
    }
    /// <summary>
    /// Same layout as ActionRow but not clickable. With no parent, every piece is a separate
    /// top-level element, so each position adds pos, unlike the child offsets in ActionRow.
    /// </summary>
    public void InfoRow(string name, UiVector2 pos, UiVector2 size, string title, string detail,
        string state = "", UiColor? accentOverride = null)
    {
        detail ??= ""; state ??= "";
        UiColor accent = accentOverride ?? UiTheme.OutlineGray;
        Panel(name, pos, size, UiTheme.Coffee, 0.66f);
        Rect(name + "_Rail", V(pos.X - size.X * 0.5f + 4f, pos.Y), V(4f, size.Y - 12f), accent, 0.88f);
        bool hasState = !string.IsNullOrWhiteSpace(state);
        float statePillWidth = size.X < 220f ? 44f : size.X < 320f ? 72f : 124f;
        float contentLeft = -size.X * 0.5f + 18f;
        float contentRight = size.X * 0.5f - 14f - (hasState ? statePillWidth + 12f : 0f);
        float titleWidth = Math.Max(72f, contentRight - contentLeft);
        float centreX = (contentLeft + contentRight) * 0.5f;
        Text(name + "_Title", pos + V(centreX, detail.Length > 0
                ? 11f : 0f),
            V(titleWidth, 26f), size.Y >= 68f
                ? 17f
                : size.Y >= 58f
                    ? 16f
                    : 14f,
            UiAlignment.Left, "<b>" + title + "</b>", UiTheme.TextWhite);
        if (!string.IsNullOrWhiteSpace(detail))
            Text(name + "_Detail", pos + V(centreX, -14f),
                V(titleWidth, 22f),
                11.5f,
                UiAlignment.Left, detail, UiTheme.TextDim);
        if (hasState)
        {
            UiVector2 pillPosition = pos + V(size.X * 0.5f - 14f
                - statePillWidth * 0.5f, 0f);
            // Pill and state text take the override accent; without one, the pill uses the outline
            // grey and the text is dimmed.
            Panel(name + "_StatePill", pillPosition, V(statePillWidth, 28f), accent, 0.14f);
            Text(name + "_State", pillPosition,
                V(statePillWidth - 8f, 28f),
                size.X < 320f
                    ? 10.5f
                    : 11f,
                UiAlignment.Center, state, accentOverride ?? UiTheme.TextDim);
        }
    }

    /// <summary>
    /// Page count is a ceiling division: 25 items at 10 per page give 3 pages. With currentPage 7
    /// the clamp gives 2, so Previous carries 1, Next carries min(2, 3) = 2, and the label reads "3
    /// / 3". Nothing is drawn for a single page or for a pageSize of 0 or below.
    /// </summary>
    public void Pager(string name, int currentPage, int itemCount, int pageSize, float y, UiActionId action)
    {
        int pages = pageSize <= 0 ? 1 : (itemCount + pageSize - 1) / pageSize;
        if (pages <= 1) return;
        int current = ClampPage(currentPage, itemCount, pageSize);
        // Each button's action carries the target page in Number and the pager name in Text.
        Button(name + "_Previous", V(-86f, y), V(54f, 36f), "<", 20f, new UiAction { Id = action, Number = Math.Max(0, current - 1), Text = name });
        Text(name + "_Page", V(0f, y), V(100f, 30f), 14f, UiAlignment.Center, (current + 1).ToString(CultureInfo.InvariantCulture) + " / " + pages.ToString(CultureInfo.InvariantCulture), UiTheme.TextDim);
        Button(name + "_Next", V(86f, y), V(54f, 36f), ">", 20f, new UiAction { Id = action, Number = Math.Min(pages - 1, current + 1), Text = name });
    }
    /// <summary>
    /// The pill, dot and feedback text are added straight to the group, bypassing AddTo and
    /// Localize; so the feedback text is shown untranslated and is marked Dynamic. Only the DETAILS
    /// button goes through Button.
    /// </summary>
    public void FeedbackBar(float y)
    {
        var feedback = AddTo(new UiGroup
        {
            Id = "FeedbackBar",
            Position = V(0f, y),
            Size = V(520f, 34f)
        }, null);
        feedback.Add(new UiPanel
        {
            Id = "FeedbackPill",
            Position = V(0f, 0f),
            Size = V(520f, 34f),
            Color = UiTheme.Coffee,
            Alpha = 0.72f
        });
        feedback.Add(new UiRectangle
        {
            Id = "FeedbackDot",
            Position = V(-246f, 0f),
            Size = new UiVector2(6f, 18f),
            Color = UiTheme.Orange,
            Alpha = 0.95f
        });
        feedback.Add(new UiText
        {
            Id = "ActionFeedback",
            Position = V(-40f, 0f),
            Size = V(380f, 26f),
            FontSize = 12.5f,
            Alignment = UiAlignment.Left,
            Text = _state.Feedback ?? "",
            Color = UiTheme.TextDim,
            Dynamic = true
        });
        Button("FeedbackDetails", V(206f, 0f), V(96f, 30f), "DETAILS", 12f, UiAction.Of(UiActionId.OpenFeedbackDetails), feedback);
    }

    /// <summary>
    /// The id uses the label as given, while the shown text is upper-cased before it reaches
    /// Localize, so translation lookups see the upper-case form.
    /// </summary>
    public void SectionLabel(UiVector2 pos, string label)
        => Text("Section_" + label, pos, V(548f, 24f), 10.5f, UiAlignment.Left, label.ToUpperInvariant(), UiTheme.TextDim);

    /// <summary>
    /// Ids come from the label, so two chips with the same label get the same ids.
    /// </summary>
    public void MetricChip(UiVector2 pos, string label, string value, UiColor accent)
    {
        Panel("Metric_" + label, pos, V(160f, 54f), UiTheme.Coffee, 0.7f);
        Text("MetricLabel_" + label, pos + V(0f, 13f), V(148f, 18f), 9.5f, UiAlignment.Center, label.ToUpperInvariant(), UiTheme.TextDim);
        Text("MetricValue_" + label, pos + V(0f, -11f), V(148f, 24f), 16f, UiAlignment.Center, "<b>" + value + "</b>", accent);
    }

    public void WorkspaceNavigation(UiPageId page)
        => AsChrome(() => WorkspaceNavigationBody(page));

    /// <summary>
    /// Pages that do not show workspace navigation get nothing. With a single workspace, a fixed
    /// PLAYER caption replaces the buttons.
    /// </summary>
    private void WorkspaceNavigationBody(UiPageId page)
    {
        if (!UiPageIds.ShowsWorkspaceNavigation(page)) return;
        UiWorkspace[] workspaces = UiRouter.AvailableWorkspaces(_state);
        if (workspaces.Length == 1)
        {
            Text("WorkspaceSingle", V(0f, 277f), V(180f, 28f), 10.5f, UiAlignment.Center, "PLAYER", UiTheme.TextDim);
            return;
        }

        // Three workspaces use 174-wide buttons, any other count uses 260. For 3 the spacing is
        // 182 and the centres are -182, 0 and 182; for 2 they are -134 and 134.
        float width = workspaces.Length == 3
            ? 174f
            : 260f;
        float spacing = width + 8f;
        float[] xs = SpreadPositions(workspaces.Length, spacing);
        for (int i = 0; i < workspaces.Length; i++)
        {
            var ws = workspaces[i];
            bool active = _state.View.ActiveWorkspace == ws;
            // Only the Squad button shows a count, the pending join plus vehicle requests, added
            // to its label after two spaces when it is above zero.
            int attention = ws == UiWorkspace.Squad ? _state.JoinRequests.Count + _state.VehicleRequests.Count : 0;
            string label = ws.ToString().ToUpperInvariant() + (attention > 0 ? "  " + attention : "");
            var button = Button("Workspace_" + ws, V(xs[i], 277f), V(width, 34f), label,
                10.5f, new UiAction { Id = UiActionId.SetWorkspace, Number = (int)ws });
            button.Tint = active ? UiTheme.Orange : UiTheme.ButtonBrown;
            button.TintAlpha = active ? 0.34f : 0.58f;
            // The active workspace gets an orange rail drawn 15 below the button's centre.
            if (active) Rect("WorkspaceRail_" + ws, V(0f, -15f), V(width - 14f, 3f), UiTheme.Orange, 1f, 0f, button);
        }
    }

    public void TopNavigation(UiPageId page)
        => AsChrome(() => TopNavigationBody(page));

    /// <summary>
    /// The gear and bell buttons have empty text and draw their icons as children. The count badge
    /// is a separate chrome text placed at fixed coordinates near the bell's corner.
    /// </summary>
    private void TopNavigationBody(UiPageId page)
    {
        UiButton settingsButton = Button(
            "SettingsGear",
            V(194f,
                326f),
            V(36f,
                36f),
            "",
            10f,
            UiAction.Navigate(UiPageId.Settings));
        Icon(
            "SettingsGearIcon",
            V(0f, 0f),
            22f,
            UiIcon.Settings,
            UiTheme.TextDim,
            1f,
            settingsButton);
        int actionableNotifications = UiNavigation.ActionableNotificationCount(_state);
        UiButton notificationsButton = Button(
            "NotificationBell",
            V(238f,
                326f),
            V(36f,
                36f),
            "",
            10f,
            UiAction.Navigate(UiPageId.Notifications));
        if (actionableNotifications > 0)
            Text(
                "NotificationCount",
                V(250f,
                    338f),
                V(24f,
                    18f),
                10f,
                UiAlignment.Center,
                actionableNotifications.ToString(),
                UiTheme.Orange);
        Icon(
            "NotificationBellIcon",
            V(0f, 0f),
            20f,
            UiIcon.Notifications,
            UiTheme.Orange,
            1f,
            notificationsButton);
        // Home has no back button; every other page gets one at the top-left.
        if (page == UiPageId.Home) return;
        TransparentButton("Back", V(-274f,
            326f), V(44f,
            44f), "<-", 18f,
            UiAction.Of(UiActionId.Back), UiTheme.Orange);
    }

    public void FooterNavigation(UiPageId page)
        => AsChrome(() => FooterNavigationBody(page));

    /// <summary>
    /// Footer buttons are 130 wide for four sections, 264 for two, and 174 for any other count.
    /// Four sections give a spacing of 138 and centres of -207, -69, 69 and 207. The row drops to
    /// 244 when workspace navigation occupies 277.
    /// </summary>
    private void FooterNavigationBody(UiPageId page)
    {
        UiNavigation.Section[] sections = UiNavigation.Sections(_state, page);
        float width = sections.Length == 4 ? 130f : sections.Length == 2 ? 264f : 174f;
        float spacing = width + 8f;
        float[] xs = SpreadPositions(sections.Length, spacing);
        for (int i = 0; i < sections.Length; i++)
            Button("Section_" + sections[i].Label, V(xs[i], UiPageIds.ShowsWorkspaceNavigation(page) ? 244f : 277f), V(width, 26f), sections[i].Label, 10f, UiAction.Navigate(sections[i].Page));
        string breadcrumb = UiNavigation.Breadcrumb(_state, page);
        if (breadcrumb.Length > 0)
            Text("HostBreadcrumb", V(0f, -246f), V(548f, 18f), 9f, UiAlignment.Left, breadcrumb, UiTheme.TextDim);
        Divider(V(0f, -320f), V(564f, 2f), UiTheme.OutlineGray, 0.62f);
        // The Home shortcut is hidden on Home itself, and the workspace shortcut appears only on
        // milsim pages that lack the workspace bar.
        if (page != UiPageId.Home)
            TransparentButton("FooterHome", V(-254f, -348f), V(76f, 38f), "HOME",
                10f, UiAction.Of(UiActionId.GoHome), UiTheme.TextDim);
        if (UiPageIds.IsMilsimPage(page) && !UiPageIds.ShowsWorkspaceNavigation(page))
            TransparentButton("FooterWorkspace", V(-162f, -348f), V(100f, 38f),
                _state.View.ActiveWorkspace.ToString().ToUpperInvariant(), 10.5f,
                new UiAction { Id = UiActionId.SetWorkspace, Number = (int)_state.View.ActiveWorkspace },
                UiTheme.Orange);
        TransparentButton("FooterUpdates", V(-40f, -348f), V(136f, 38f),
            "v" + _state.Session.ModVersion + " • UPDATES", 9.5f,
            UiAction.Navigate(UiPageId.AboutUpdates),
            page == UiPageId.AboutUpdates ? UiTheme.Orange : UiTheme.TextDim);
        // The player name is shortened to 10 characters and escaped by UiFormat.Short, then the
        // whole line is upper-cased.
        string identity = UiFormat.Short(_state.Session.LocalPlayerName, 10) + "  •  " +
                          (_state.Session.NetworkActive ? "FUSION" : "SOLO");
        Text("FooterIdentity", V(166f, -348f), V(236f, 28f), 10.5f,
            UiAlignment.Right, identity.ToUpperInvariant(), UiTheme.TextDim);
    }

    /// <summary>
    /// The action carries the current page; the globe icon turns orange while the Language page is
    /// open, and the language code sits below the button.
    /// </summary>
    public void LanguageButton(UiPageId page)
        => AsChrome(() =>
        {
            bool active = page == UiPageId.Language;
            var globe = Button(
                "LanguageGlobe",
                V(284f,
                    326f),
                V(40f,
                    40f),
                "",
                10f,
                new UiAction { Id = UiActionId.OpenLanguage, Page = page });
            globe.Tint = UiTheme.Coffee;
            globe.TintAlpha = 0.8f;
            Icon(
                "LanguageGlobe_Icon",
                V(0f, 0f),
                24f,
                UiIcon.Globe,
                active ? UiTheme.Orange : UiTheme.TextWhite,
                1f,
                globe);
            Text(
                "LanguageGlobe_Code",
                V(284f,
                    299f),
                V(52f,
                    16f),
                9f,
                UiAlignment.Center,
                _state.View.Language.ToUpperInvariant(),
                UiTheme.TextDim);
        });
    /// <summary>
    /// Centres count slots symmetrically around zero: 3 slots at 182 spacing give -182, 0 and 182.
    /// A count of 0 returns an empty array, and a negative count makes the array allocation throw.
    /// </summary>
    public static float[] SpreadPositions(int count, float spacing)
    {
        float[] xs = new float[count];
        float first = -(count - 1) * spacing * 0.5f;
        for (int i = 0; i < count; i++) xs[i] = first + i * spacing;
        return xs;
    }

    /// <summary>
    /// The page count is never below 1, so 0 items at 10 per page give page 0. Negative pages clamp
    /// to 0 and pages past the end clamp to the last one; a pageSize of 0 or less always gives 0.
    /// </summary>
    public static int ClampPage(int page, int itemCount, int pageSize)
    {
        if (pageSize <= 0) return 0;
        int pages = Math.Max(1, (itemCount + pageSize - 1) / pageSize);
        return page < 0 ? 0 : page < pages ? page : pages - 1;
    }

    private static float Clamp01(float value) => value < 0 ? 0 : value > 1 ? 1 : value;

    /// <summary>
    /// Null becomes empty. The text is translated into the view language only when
    /// TranslateInComposition is set, otherwise into "en". Under the stress-test flag, non-empty
    /// results are then passed through UiStrings.Stretch.
    /// </summary>
    private string Localize(string text)
    {
        if (text == null) return "";
        text = UiTranslation.Translate(text,
            _state.View.TranslateInComposition ? _state.View.Language : "en");
        if (!_state.View.LocalizationStressTest || text.Length == 0) return text;
        return UiStrings.Stretch(text);
    }
}

public static class UiFormat
{
    /// <summary>
    /// Angle brackets are replaced with single guillemets so the value cannot form rich-text tags;
    /// null becomes empty.
    /// </summary>
    public static string Literal(string value)
        => (value ?? "").Replace("<", "‹").Replace(">", "›");

    /// <summary>
    /// The escaped tags of every active team on the side are joined with " + ". With no team, side
    /// 1 reads "Side A" and any other side reads "Side B".
    /// </summary>
    public static string SideName(UiSnapshot state, int side)
    {
        var tags = state.ActiveTeams.Where(t => t.Side == side)
            .Select(t => Literal(t.Tag)).ToArray();
        return tags.Length == 0 ? (side == 1 ? "Side A" : "Side B")
            : string.Join(" + ", tags);
    }

    /// <summary>
    /// The name may combine several teams, but the score shows only the tokens of the first team
    /// found on that side, or a dash when the side has none.
    /// </summary>
    public static string SideScore(UiSnapshot state)
    {
        string Score(int side)
        {
            var team = state.ActiveTeams.FirstOrDefault(t => t.Side == side);
            return SideName(state, side) + " " + (team == null ? "—" : team.Tokens.ToString(CultureInfo.InvariantCulture));
        }
        return Score(1) + "  /  " + Score(2);
    }

    /// <summary>
    /// Truncation happens before escaping, so the length limit counts original characters:
    /// "Commander" with max 5 becomes "Comm…". A max of 1 or less still keeps one character before
    /// the ellipsis.
    /// </summary>
    public static string Short(string value, int max)
    {
        if (string.IsNullOrEmpty(value)) return "";
        return Literal(value.Length <= max ? value : value.Substring(0, Math.Max(1, max - 1)) + "…");
    }

    /// <summary>
    /// Only a count of exactly 1 is singular, so 0 and negative counts use the plural, which
    /// defaults to the singular plus "s".
    /// </summary>
    public static string Plural(int count, string singular, string? plural = null)
        => count == 1 ? singular : plural ?? singular + "s";

    /// <summary>
    /// Any negative supply value is shown as the infinity sign.
    /// </summary>
    public static string Supply(int value) => value < 0 ? "∞" : value.ToString(CultureInfo.InvariantCulture);

    /// <summary>
    /// Uses the invariant culture, so the decimal point is always a dot; with "0.#", 2.46 gives
    /// "2.5" and 3 gives "3".
    /// </summary>
    public static string Number(float value, string format = "0.#")
        => value.ToString(format, CultureInfo.InvariantCulture);

    /// <summary>
    /// Only bold and italic tags are removed; any other markup stays in the string.
    /// </summary>
    public static string Strip(string richText)
    {
        if (string.IsNullOrEmpty(richText)) return "";
        return richText.Replace("<b>", "").Replace("</b>", "")
            .Replace("<i>", "").Replace("</i>", "");
    }

    /// <summary>
    /// None maps to "NONE", and a team with a blank tag falls back to its upper-cased enum name.
    /// </summary>
    public static string TeamTag(UiSnapshot state, UiTeam team)
    {
        if (team == UiTeam.None) return "NONE";
        var source = state.Team(team);
        // Host-authored team tags are data, not host markup. Escape angle brackets so a
        // broken combined callsign remains literal on every display surface.
        return source != null && !string.IsNullOrWhiteSpace(source.Tag) ? Literal(source.Tag) : team.ToString().ToUpperInvariant();
    }

    /// <summary>
    /// None reads "Unassigned", and a blank display name falls back to the enum name as written,
    /// without upper-casing.
    /// </summary>
    public static string TeamName(UiSnapshot state, UiTeam team)
    {
        if (team == UiTeam.None) return "Unassigned";
        var source = state.Team(team);
        return source != null && !string.IsNullOrWhiteSpace(source.DisplayName) ? Literal(source.DisplayName) : team.ToString();
    }
}
