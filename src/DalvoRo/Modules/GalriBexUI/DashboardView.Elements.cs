/*
 * Builds the dashboard's reusable visual pieces (buttons, panels, tiles, icons, dividers, footers
 * and status areas) as GameObjects parented to the shared _content transform or a given parent.
 * Icons, dividers and rects have their positions and sizes in unscaled units multiplied by _scale,
 * so one layout works at any dashboard scale. Several builders also write shared static state that
 * later refreshes read: _feedbackText for the status capsule, _statusText and _statusProvider for
 * the live status area, and _dynamicLabels for provider-driven button captions. Confirmation
 * buttons and UpdateFeedbackText work as a pair: arming a key makes the feedback capsule show a
 * countdown until the deadline passes or a second press clears it.
 */
using System;
using Il2CppTMPro;
using GalriBex.UI.Core;
using DalvoRo.Modules.Localization;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Selection changes three things. The label is wrapped in bold tags, and the button is
        /// tinted with the accent at 0.42 alpha. The text takes the accent colour whether or not it
        /// is selected. The font size follows the height: a 46-unit button gets 13, and a 64-unit
        /// one gets 15.
        /// </summary>
        private static GameObject CreateChoiceButton(string name, Vector2 pos, Vector2 size, string label, bool selected, Color accent, Action onClick)
        {
            GameObject b = CreateButton(name, pos, size, selected ? "<b>" + label + "</b>" : label, size.y <= 46f ? 13f : 15f, onClick);
            TextMeshProUGUI text = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null) text.color = accent;
            if (selected) TintButton(b, accent, 0.42f);
            return b;
        }

        /// <summary>
        /// The object names include y rounded to a whole number, so bars at different heights get
        /// distinct names. The text object is kept in _feedbackText, and UpdateFeedbackText is
        /// called at the end so the bar shows its current content right away instead of starting
        /// blank.
        /// </summary>
        private static void CreateFeedbackBar(float y)
        {
            // Compact status capsule with a single Details control.
            CreatePanel("FeedbackPill_" + y.ToString("0"), new Vector2(0f, y), new Vector2(520f, 34f), DashboardTheme.Coffee, 0.72f);
            // The pill is 520 wide, so its left edge sits at -260. This places the accent dot 14
            // units inside that edge.
            CreateColorRect("FeedbackDot_" + y.ToString("0"), new Vector2(-246f, y), new Vector2(6f, 18f), DashboardTheme.Orange, 0.95f);
            _feedbackText = CreateText("ActionFeedback", new Vector2(-40f, y), new Vector2(380f, 26f), 12.5f, TextAlignmentOptions.Left, "", DashboardTheme.TextDim);
            // The Details control routes through the shared action dispatcher rather than opening
            // anything itself.
            CreateButton("FeedbackDetails", new Vector2(206f, y), new Vector2(96f, 30f), "DETAILS", 12f, delegate { DispatchSharedAction(UiAction.Of(UiActionId.OpenFeedbackDetails)); });
            UpdateFeedbackText();
        }

        /// <summary>
        /// This can be called before any feedback bar exists. In that case it returns without doing
        /// anything.
        /// </summary>
        private static void UpdateFeedbackText()
        {
            if (_feedbackText == null) return;
            // Confirming requires both an armed key and a clock still short of the deadline. An
            // expired key therefore falls back to the normal status text, even if nothing has
            // cleared it.
            bool confirming = !string.IsNullOrEmpty(_confirmActionKey) && GalriBexClock.Unscaled < _confirmActionUntil;
            // The countdown rounds up and never goes below 1. With 2.3 seconds left it shows "3s",
            // and with 0.05 left it shows "1s". When no feedback message is set, a ready
            // placeholder is shown instead.
            string value = confirming
                ? "<b>PRESS AGAIN TO CONFIRM  -  " +
                  Math.Max(1, (int)Math.Ceiling(_confirmActionUntil - GalriBexClock.Unscaled)) + "s</b>"
                : (string.IsNullOrWhiteSpace(_feedback) ? "STATUS  •  READY" : _feedback);
            _feedbackText.color = confirming ? DashboardTheme.HealthWarn : DashboardTheme.TextDim;
            // The font size is assigned directly here, so it is multiplied by _scale by hand. The
            // larger 16-point size makes the confirmation prompt stand out from the 12.5-point
            // status text.
            _feedbackText.fontSize = (confirming ? 16f : 12.5f) * _scale;
            SetAnimatedText(_feedbackText, value);
        }

        /// <summary>
        /// The active page's pill gets a bold orange label and a short orange underline 27 units
        /// below its centre. Inactive pills stay white with no underline. Clicking any pill calls
        /// ShowPage with its target.
        /// </summary>
        private static void CreateNavPill(Vector2 pos, string label, PageId target, bool active)
        {
            TextMeshProUGUI text = CreateButton("Nav_" + label, pos, new Vector2(120f, 42f), active ? "<b>" + label + "</b>" : label, 18f, delegate { ShowPage(target); }).GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null) text.color = active ? DashboardTheme.Orange : DashboardTheme.TextWhite;
            if (active) CreateDivider(new Vector2(pos.x, pos.y - 27f), new Vector2(64f, 4f), DashboardTheme.Orange, 0.9f);
        }

        /// <summary>
        /// The Home page uses a 27-point title, and every other page uses 24. The logo mark always
        /// sits at the fixed position to the left of the title.
        /// </summary>
        private static void CreatePageTitle(string title)
        {
            bool home = _currentPage == PageId.Home;
            CreateGalriBexMark(new Vector2(-220f, 326f), 30f);
            CreateText("PageTitle", new Vector2(-20f, 326f), new Vector2(342f, 44f), home ? 27f : 24f, TextAlignmentOptions.Left, "<b>" + title + "</b>", DashboardTheme.TextWhite);
        }

        /// <summary>
        /// The label text is shifted right by 90 units from pos. The divider starts past the
        /// label's width, which keeps the rule clear of the text whatever SectionLabelWidth is set
        /// to.
        /// </summary>
        private static void CreateSectionLabel(Vector2 pos, string label)
        {
            CreateText("Section_" + label, new Vector2(pos.x + 90f, pos.y), new Vector2(SectionLabelWidth, 30f), 19f, TextAlignmentOptions.Left, label, DashboardTheme.Orange);
            CreateDivider(new Vector2(pos.x + SectionLabelWidth + 77f, pos.y - 1f), new Vector2(130f, 3f), DashboardTheme.OutlineGray, 0.35f);
        }

        /// <summary>
        /// The backing panel is 28 units wider and 30 taller than the text area. Example: size
        /// (400, 100) gives a panel of (428, 130). Its accent rail sits at pos.x - 214 + 5 = pos.x
        /// - 209 and is 114 tall. All object names are keyed by the rounded position, so two status
        /// areas at different spots do not collide.
        /// </summary>
        private static void SetStatusArea(Vector2 pos, Vector2 size, Func<string> provider, float fontSize = 22f)
        {
            Vector2 panelSize = size + new Vector2(28f, 30f);
            CreatePanel("StatusPanel_" + pos.x.ToString("0") + "_" + pos.y.ToString("0"), pos, panelSize, DashboardTheme.Coffee, 0.62f);
            CreateColorRect("StatusRail_" + pos.x.ToString("0") + "_" + pos.y.ToString("0"), new Vector2(pos.x - panelSize.x * 0.5f + 5f, pos.y), new Vector2(5f, panelSize.y - 16f), DashboardTheme.Orange, 0.92f);
            CreateText("StatusEyebrow_" + pos.x.ToString("0") + "_" + pos.y.ToString("0"), new Vector2(pos.x - (size.x * 0.5f) + 40f, pos.y + size.y * 0.5f - 7f), new Vector2(80f, 18f), 9.5f, TextAlignmentOptions.Left, "LIVE STATUS", DashboardTheme.TextDim);
            _statusText = CreateText("Status", pos + new Vector2(0f, -7f), size, fontSize, TextAlignmentOptions.TopLeft, "", DashboardTheme.TextWhite);
            // Only one provider and one status text are held at a time, so a later call replaces
            // the earlier binding. The refresh timestamp is reset to zero along with the new
            // provider.
            _statusProvider = provider;
            _nextStatusRefresh = 0f;
        }

        /// <summary>
        /// The chip is 160 wide, so its left edge is at -80. The accent bar at -75 sits just inside
        /// that edge, and the label and value are offset 8 units right to clear it.
        /// </summary>
        private static void CreateMetricChip(Vector2 pos, string label, string value, Color accent)
        {
            CreatePanel("Metric_" + label, pos, new Vector2(160f, 64f), DashboardTheme.Coffee, 0.58f);
            CreateDivider(new Vector2(pos.x - 75f, pos.y), new Vector2(6f, 46f), accent, 0.95f);
            CreateText("MetricLabel_" + label, pos + new Vector2(8f, 13f), new Vector2(126f, 20f), 14f, TextAlignmentOptions.Left, label, DashboardTheme.TextDim);
            CreateText("MetricValue_" + label, pos + new Vector2(8f, -10f), new Vector2(126f, 26f), 22f, TextAlignmentOptions.Left, "<b>" + value + "</b>", DashboardTheme.TextWhite);
        }

        /// <summary>
        /// The button gets an empty caption because the title and subtitle are drawn as separate
        /// texts parented to it. Emphasized cards use a faint orange tint at 0.3 instead of the
        /// near-opaque brown at 0.94. The wide layout puts a 78-unit icon on the left at x -195
        /// with left-aligned texts at x 48. The normal layout stacks a 42-unit icon above centred
        /// texts.
        /// </summary>
        private static void CreateFeatureCard(Vector2 pos, Vector2 size, string label, string subtitle, DashIcon icon, Action onClick, bool wide = false, bool emphasized = false)
        {
            GameObject b = CreateButton("Feature_" + label, pos, size, "", wide ? 26f : 20f, onClick);
            TintButton(b, emphasized ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, emphasized ? 0.3f : 0.94f);
            GameObject iconObj = new GameObject("Icon") { layer = _page.layer };
            iconObj.transform.SetParent(b.transform, false);
            RawImage ri = iconObj.AddComponent<RawImage>();
            ri.texture = DashboardTheme.GetIconTexture(icon);
            ri.color = DashboardTheme.Orange;
            // The icon is not a raycast target, so clicks on it fall through to the button
            // underneath.
            ri.raycastTarget = false;
            RectTransform r = ri.rectTransform;
            r.sizeDelta = new Vector2(wide ? 78f : 42f, wide ? 78f : 42f) * _scale;
            r.anchoredPosition = new Vector2(wide ? -195f : 0f, wide ? 0f : 21f) * _scale;
            Vector2 titlePos = wide ? new Vector2(48f, 18f) : new Vector2(0f, -14f);
            Vector2 subPos = wide ? new Vector2(48f, -20f) : new Vector2(0f, -37f);
            TextAlignmentOptions align = wide ? TextAlignmentOptions.Left : TextAlignmentOptions.Center;
            CreateText("FeatureTitle_" + label, titlePos, new Vector2(wide ? 330f : 210f, 30f), wide ? 25f : 18f, align, "<b>" + label + "</b>", DashboardTheme.TextWhite, b.transform);
            CreateText("FeatureSub_" + label, subPos, new Vector2(wide ? 330f : 210f, 22f), wide ? 14f : 11f, align, subtitle, DashboardTheme.TextDim, b.transform);
        }

        /// <summary>
        /// This has a fixed 540x188 layout. A 108-unit icon sits on the left, the title and
        /// subtitle are stacked 24 units above and below centre at x 54, and a "&gt;" arrow sits
        /// near the right edge at x 236. The icon ignores raycasts so the whole card stays
        /// clickable.
        /// </summary>
        private static void CreateToolChoice(Vector2 pos, string title, string subtitle, DashIcon icon, Action onClick)
        {
            GameObject b = CreateButton("ToolChoice_" + title, pos, new Vector2(540f, 188f), "", 18f, onClick);

            GameObject iconObj = new GameObject("Icon") { layer = _page.layer };
            iconObj.transform.SetParent(b.transform, false);
            RawImage image = iconObj.AddComponent<RawImage>();
            image.texture = DashboardTheme.GetIconTexture(icon);
            image.color = DashboardTheme.Orange;
            image.raycastTarget = false;
            RectTransform rect = image.rectTransform;
            rect.sizeDelta = new Vector2(108f, 108f) * _scale;
            rect.anchoredPosition = new Vector2(-176f, 0f) * _scale;
            CreateText("ToolChoiceTitle_" + title, new Vector2(54f, 24f), new Vector2(330f, 42f), 28f, TextAlignmentOptions.Left, "<b>" + title + "</b>", DashboardTheme.TextWhite, b.transform);
            CreateText("ToolChoiceSubtitle_" + title, new Vector2(54f, -24f), new Vector2(330f, 42f), 16f, TextAlignmentOptions.Left, subtitle, DashboardTheme.TextDim, b.transform);
            CreateText("ToolChoiceArrow_" + title, new Vector2(236f, 0f), new Vector2(32f, 54f), 28f, TextAlignmentOptions.Center, ">", DashboardTheme.Orange, b.transform);
        }

        private static void CreateIconTile(Vector2 pos, Vector2 size, string label, DashIcon icon, Action onClick, float iconSize)
        {
            // The name combines the label, the icon and the rounded position. This keeps the name
            // unique even when tiles share a label or have a blank one.
            GameObject b = CreateButton("Tile_" + label + "_" + icon.ToString() + "_" + pos.x.ToString("0") + "_" + pos.y.ToString("0"), pos, size, "", 18f, onClick);
            TintButton(b, DashboardTheme.Coffee, 0.94f);
            GameObject iconObj = new GameObject("Icon") { layer = _page.layer };
            iconObj.transform.SetParent(b.transform, false);
            RawImage ri = iconObj.AddComponent<RawImage>();
            ri.texture = DashboardTheme.GetIconTexture(icon);
            ri.color = DashboardTheme.Orange;
            ri.raycastTarget = false;
            RectTransform r = ri.rectTransform;
            r.sizeDelta = new Vector2(iconSize, iconSize) * _scale;
            // With no label the icon is centred. Otherwise it is raised by 16% of the tile height,
            // which leaves room for the label placed at 34% below centre.
            r.anchoredPosition = string.IsNullOrWhiteSpace(label) ? Vector2.zero : new Vector2(0f, size.y * 0.16f) * _scale;
            if (!string.IsNullOrWhiteSpace(label))
            {
                // The font size shrinks as the label gets longer: more than 14 characters uses 13,
                // 12 to 14 uses 14, and anything shorter uses 16. Example: "Loadout Team" has 12
                // characters and gets 14.
                float fs = label.Length > 14 ? 13f : (label.Length > 11 ? 14f : 16f);
                // The label height is capped at 42 or 30% of the tile height, whichever is
                // smaller. A tile 120 tall gets 36. The width leaves a 9-unit margin on each side.
                CreateText("TileLabel_" + label, new Vector2(0f, -size.y * 0.34f), new Vector2(size.x - 18f, Mathf.Min(42f, size.y * 0.3f)), fs, TextAlignmentOptions.Center, "<b>" + label + "</b>", DashboardTheme.Orange, b.transform);
            }
        }

        /// <summary>
        /// The parent defaults to _content. The layer falls back to 0 when no page exists yet, so
        /// this can run before a page object is set.
        /// </summary>
        private static void CreateStaticIcon(string name, Vector2 pos, float size, DashIcon icon, Color color, Transform parent = null)
        {
            GameObject o = new GameObject(name) { layer = _page != null ? _page.layer : 0 };
            o.transform.SetParent(parent != null ? parent : _content, false);
            RawImage r = o.AddComponent<RawImage>();
            r.texture = DashboardTheme.GetIconTexture(icon);
            r.color = color;
            r.raycastTarget = false;
            r.rectTransform.sizeDelta = new Vector2(size, size) * _scale;
            r.rectTransform.anchoredPosition = pos * _scale;
        }

        /// <summary>
        /// Several pages share one icon, for example all settings and developer pages use Settings.
        /// Any page not listed, including Home, returns null.
        /// </summary>
        private static DashIcon? GetHeaderIcon(PageId page)
        {
            switch (page)
            {
                case PageId.Game: return DashIcon.Home;
                case PageId.MilsimOverview: return DashIcon.Flag;
                case PageId.MilsimSlOptions: return DashIcon.Shield;
                case PageId.AccountPairing:
                case PageId.AboutUpdates:
                case PageId.Credits: return DashIcon.Account;
                case PageId.ServerBrowser: return DashIcon.Fusion;
                case PageId.Notifications: return DashIcon.Notifications;
                case PageId.Settings:
                case PageId.SettingsCategory:
                case PageId.DeveloperBoard:
                case PageId.DeveloperLayers:
                case PageId.DeveloperTelemetry:
                case PageId.DeveloperPlatforms: return DashIcon.Settings;
                case PageId.MilsimPacks: return DashIcon.Folder;
                case PageId.HostOptions:
                case PageId.HostSettings: return DashIcon.Shield;
                case PageId.HostSetup: return DashIcon.Systems;
                case PageId.SetupContent:
                case PageId.PlayerTeamsLoadout:
                case PageId.MilsimTeams: return DashIcon.Teams;
                case PageId.MilsimMap: return DashIcon.Map;
                case PageId.Medical: return DashIcon.Medical;
                default: return null;
            }
        }

        /// <summary>
        /// The square button is turned round by swapping its fill and its "Outline" child to circle
        /// textures. Both lookups are null-checked, so a button without those parts keeps its
        /// default look.
        /// </summary>
        private static void CreateRoundIconButton(string name, Vector2 pos, DashIcon icon, Action onClick)
        {
            GameObject b = CreateButton(name, pos, new Vector2(44f, 44f), "", 10f, onClick);
            RawImage fill = b.GetComponent<RawImage>();
            if (fill != null) fill.texture = DashboardTheme.GetCircleTexture(false);
            RawImage outline = b.transform.Find("Outline")?.GetComponent<RawImage>();
            if (outline != null)
            {
                outline.texture = DashboardTheme.GetCircleTexture(true);
                outline.color = DashboardTheme.Orange;
            }
            Button button = b.GetComponent<Button>();
            if (button != null)
            {
                // ColorBlock is a struct, so this is a copy. The edited values only take effect
                // when it is assigned back to button.colors below.
                var colors = button.colors;
                colors.normalColor = new Color(DashboardTheme.Coffee.r, DashboardTheme.Coffee.g, DashboardTheme.Coffee.b, 0.86f);
                // Selected is set equal to normal, so a button that stays selected after a click
                // looks the same as an idle one instead of staying highlighted.
                colors.selectedColor = colors.normalColor;
                colors.highlightedColor = new Color(DashboardTheme.ButtonBrownHot.r, DashboardTheme.ButtonBrownHot.g, DashboardTheme.ButtonBrownHot.b, 0.94f);
                colors.pressedColor = new Color(DashboardTheme.Orange.r, DashboardTheme.Orange.g, DashboardTheme.Orange.b, 0.75f);
                button.colors = colors;
            }
            CreateStaticIcon(name + "_Icon", Vector2.zero, 25f, icon, DashboardTheme.Orange, b.transform);
        }

        /// <summary>
        /// The Home link is left out on the Home page itself. Clicking it sets
        /// _nextTransitionDirection to -1 before ShowPage so that value is in place when the page
        /// switch reads it.
        /// </summary>
        private static void CreateFooterNavigation(PageId page)
        {
            CreateDivider(new Vector2(0f, -320f), new Vector2(564f, 2f), DashboardTheme.OutlineGray, 0.62f);
            if (page != PageId.Home)
            {
                TextMeshProUGUI homeText = CreateTransparentButton("FooterHome", new Vector2(-254f, -348f), new Vector2(76f, 38f), "HOME",
                    10f, delegate { _nextTransitionDirection = -1; ShowPage(PageId.Home); })
                    .GetComponentInChildren<TextMeshProUGUI>(true);
                if (homeText != null) homeText.color = DashboardTheme.TextDim;
            }
            // The workspace shortcut appears only on milsim pages that do not already show
            // workspace navigation. Its caption is the active workspace's enum name in upper case.
            if (IsMilsimPage(page) && !ShouldShowWorkspaceNavigation(page))
            {
                TextMeshProUGUI workspaceText = CreateTransparentButton("FooterWorkspace", new Vector2(-162f, -348f), new Vector2(100f, 38f), _activeWorkspace.ToString().ToUpperInvariant(),
                    10.5f, delegate { ShowPage(GetWorkspaceLandingPage(_activeWorkspace)); })
                    .GetComponentInChildren<TextMeshProUGUI>(true);
                if (workspaceText != null) workspaceText.color = DashboardTheme.Orange;
            }
            TextMeshProUGUI updatesText = CreateTransparentButton("FooterUpdates", new Vector2(-40f, -348f), new Vector2(136f, 38f), "v" + GetDisplayedModVersion() + " • UPDATES",
                9.5f, delegate { ShowPage(PageId.AboutUpdates); })
                .GetComponentInChildren<TextMeshProUGUI>(true);
            // The version link turns orange while the updates page is open, and is dim on every
            // other page.
            if (updatesText != null) updatesText.color = page == PageId.AboutUpdates ? DashboardTheme.Orange : DashboardTheme.TextDim;
            // Right-side identity/session capsule: real local player name plus session state.
            string footerIdentity = ShortLabel(GetLocalPlayerName(), 10) +
                "  •  " + (Modules.FusionSync.FusionSyncModule.NetworkActive ? "FUSION" : "SOLO");
            CreateText("FooterIdentity", new Vector2(166f, -348f), new Vector2(236f, 28f), 10.5f, TextAlignmentOptions.Right, footerIdentity, DashboardTheme.TextDim);
        }

        private static string GetDisplayedModVersion()
        {
            try
            {
                var version = typeof(Core).Assembly.GetName().Version;
                return version == null ? "?" : version.ToString(3);
            }
            catch
            {
                return "?";
            }
        }

        /// <summary>
        /// Names are tried in order. The Fusion identity's username comes first, then the cloud
        /// account name, then the literal fallback. Blank or whitespace-only values are skipped at
        /// each step.
        /// </summary>
        private static string GetLocalPlayerName()
        {
            if (Modules.FusionSync.FusionSyncCompat.TryGetLocalIdentity(out Modules.FusionSync.FusionSyncIdentity identity) &&
                !string.IsNullOrWhiteSpace(identity.Username))
                return identity.Username;
            if (!string.IsNullOrWhiteSpace(Modules.CloudSync.GalriBexCloudSyncModule.AccountName))
                return Modules.CloudSync.GalriBexCloudSyncModule.AccountName;
            return "PlayerName";
        }

        /// <summary>
        /// The divider is the built-in white texture tinted with the colour. The alpha argument
        /// replaces the colour's own alpha, and the divider takes no clicks.
        /// </summary>
        private static void CreateDivider(Vector2 pos, Vector2 size, Color color, float alpha)
        {
            GameObject o = new GameObject("Divider") { layer = _page != null ? _page.layer : 0 };
            o.transform.SetParent(_content, false);
            RawImage r = o.AddComponent<RawImage>();
            r.texture = Texture2D.whiteTexture;
            r.color = new Color(color.r, color.g, color.b, alpha);
            r.raycastTarget = false;
            RectTransform rt = r.rectTransform;
            rt.sizeDelta = size * _scale;
            rt.anchoredPosition = pos * _scale;
        }

        /// <summary>
        /// The fill and outline textures are requested at the unscaled size rounded to whole
        /// pixels, while the rect itself is sized by _scale. The "PanelEdge" child has the same
        /// size and inherits the centre, so the outline sits exactly over the fill in gray at 0.65
        /// alpha whatever fill colour is passed.
        /// </summary>
        private static void CreatePanel(string name, Vector2 pos, Vector2 size, Color color, float alpha)
        {
            int width = Mathf.RoundToInt(size.x);
            int height = Mathf.RoundToInt(size.y);
            GameObject o = new GameObject(name); o.layer = _page != null ? _page.layer : 0; o.transform.SetParent(_content, false);
            RawImage fill = o.AddComponent<RawImage>(); fill.texture = DashboardTheme.GetFillTexture(width, height); fill.color = new Color(color.r, color.g, color.b, alpha); fill.raycastTarget = false;
            RectTransform r = fill.rectTransform; r.sizeDelta = size * _scale; r.anchoredPosition = pos * _scale;
            GameObject outline = new GameObject("PanelEdge"); outline.layer = o.layer; outline.transform.SetParent(o.transform, false);
            RawImage edge = outline.AddComponent<RawImage>(); edge.texture = DashboardTheme.GetOutlineTexture(width, height);
            edge.color = new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.65f);
            edge.raycastTarget = false; edge.rectTransform.sizeDelta = size * _scale;
        }

        /// <summary>
        /// Texture dimensions use the absolute size rounded to at least 2. Example: size (-0.4, 18)
        /// requests a 2x18 fill texture, while the rect keeps its real scaled size. A rotation is
        /// applied only when it is larger than 0.01 degrees. The object is returned so callers can
        /// adjust it further.
        /// </summary>
        private static GameObject CreateColorRect(string name, Vector2 pos, Vector2 size, Color color, float alpha = 1f, float rotation = 0f, Transform parent = null)
        {
            int width = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(size.x)));
            int height = Mathf.Max(2, Mathf.RoundToInt(Mathf.Abs(size.y)));
            GameObject o = new GameObject(name) { layer = _page != null ? _page.layer : 0 };
            o.transform.SetParent(parent != null ? parent : _content, false);
            RawImage r = o.AddComponent<RawImage>();
            r.texture = DashboardTheme.GetFillTexture(width, height);
            r.color = new Color(color.r, color.g, color.b, alpha);
            r.raycastTarget = false;
            RectTransform rt = r.rectTransform;
            rt.sizeDelta = size * _scale;
            rt.anchoredPosition = pos * _scale;
            if (Mathf.Abs(rotation) > 0.01f)
                rt.localRotation = Quaternion.Euler(0f, 0f, rotation);
            return o;
        }

        /// <summary>
        /// The card is a fixed 240x220 with a 96-unit icon raised 32 units. The button's own
        /// caption is reused as the label, moved 60 units down and widened to 220.
        /// </summary>
        private static void CreateCard(Vector2 pos, string label, DashIcon icon, Action onClick)
        {
            GameObject b = CreateButton("Card_" + label, pos, new Vector2(240f, 220f), "", 28f, onClick);

            GameObject iconObj = new GameObject("Icon") { layer = _page.layer };
            iconObj.transform.SetParent(b.transform, false);
            RawImage img = iconObj.AddComponent<RawImage>();
            img.texture = DashboardTheme.GetIconTexture(icon);
            img.color = DashboardTheme.Orange;
            img.raycastTarget = false;
            RectTransform imgRt = img.rectTransform;
            imgRt.sizeDelta = new Vector2(96f, 96f) * _scale;
            imgRt.anchoredPosition = new Vector2(0f, 32f) * _scale;

            TextMeshProUGUI text = b.GetComponentInChildren<TextMeshProUGUI>(true);
            if (text != null)
            {
                // The translated label is measured without the bold tags. A translation longer
                // than 10 characters drops the font from 28 to 24, so longer localized names still
                // fit.
                text.text = LocalizationModule.T("<b>" + label + "</b>");
                text.rectTransform.sizeDelta = new Vector2(220f, 72f) * _scale;
                text.rectTransform.anchoredPosition = new Vector2(0f, -60f) * _scale;
                text.fontSize = (LocalizationModule.T(label).Length > 10 ? 24f : 28f) * _scale;
            }
        }

        /// <summary>
        /// This is a fixed-size 480x64 button with a 26-point label and no other styling.
        /// </summary>
        private static void CreateWideButton(Vector2 pos, string label, Action onClick)
        {
            CreateButton("Button_" + label, pos, new Vector2(480f, 64f), label, 26f, onClick);
        }

        /// <summary>
        /// This is the narrower 230x64 version of the wide button, with a 24-point label.
        /// </summary>
        private static void CreateSmallButton(Vector2 pos, string label, Action onClick)
        {
            CreateButton("Button_" + label, pos, new Vector2(230f, 64f), label, 24f, onClick);
        }

        private static GameObject CreateDynamicButton(string name, Vector2 pos, Vector2 size, float fontSize, Func<string> getLabel, Action onClick)
        {
            TextMeshProUGUI label = null;
            GameObject o = CreateButton(name, pos, size, "", fontSize, delegate
            {
                onClick();
                // After the action runs, the caption is re-read from getLabel so it reflects
                // whatever state the click changed.
                if (label != null) SetAnimatedText(label, getLabel());
            });
            label = o.GetComponentInChildren<TextMeshProUGUI>(true);
            if (label != null)
            {
                label.text = LocalizationModule.T(getLabel());
                // The binding is recorded in _dynamicLabels so later refreshes can update this
                // caption from its provider, not only when the button is clicked.
                _dynamicLabels.Add(new DynamicLabelBinding { Text = label, Provider = getLabel });
            }
            return o;
        }

        /// <summary>
        /// Every button sharing a confirmationKey shares one armed state, because arming and
        /// checking go through the key. A press on any of them while the key is armed performs that
        /// button's action.
        /// </summary>
        private static GameObject CreateConfirmButton(string name, Vector2 pos, Vector2 size, string label, float fontSize, string confirmationKey, Action onConfirm)
        {
            GameObject button = CreateButton(name, pos, size, label, fontSize, delegate
            {
                // Two-step confirmation: the first press arms and explains, the second
                // performs.
                if (IsConfirmArmed(confirmationKey))
                {
                    // The armed state is cleared before onConfirm runs, so it is gone even if
                    // onConfirm throws or rebuilds the page.
                    ClearConfirm();
                    onConfirm();
                }
                else
                {
                    ArmConfirm(confirmationKey, false);
                    // After arming, the feedback capsule is refreshed right away so the "press
                    // again" countdown appears on the first press.
                    UpdateFeedbackText();
                }
            });
            // Presentation for the armed state is attached with the same key, label and size the
            // button was built with.
            AttachConfirmationPresentation(button, size, label, fontSize, confirmationKey);
            return button;
        }

    }
}
