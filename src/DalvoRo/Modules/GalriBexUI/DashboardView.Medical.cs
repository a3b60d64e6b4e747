/*
 * Builds parts of a static dashboard UI: page titles, a back button, the Medical page with its
 * live body diagram, and the page for joining a running game. The Medical page is built in order:
 * selectors first, then BuildBodyDiagram, which fills _regionWidgets and sets _bodyDiagramBuilt,
 * then status and quick-menu widgets. UpdateBodyDiagram reads those widgets and does nothing
 * unless the diagram is built and _currentPage is Medical. Click handlers share _feedback for
 * their message and set _nextStatusRefresh to zero. Sizes and positions are given in unscaled
 * units and multiplied by _scale when applied.
 */
using System;
using System.Collections.Generic;
using Il2Cpp;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Some pages share a title, such as the LOBBY and GAME variants. Any page not listed falls
        /// back to "GALRIBEX". The settings category title is computed when asked for.
        /// </summary>
        private static string GetPageTitle(PageId page)
        {
            switch (page)
            {
                case PageId.Home: return "HOME";
                case PageId.Medical: return "MEDICAL";
                case PageId.Misc: return "MISC";
                case PageId.Notifications: return "NOTIFICATIONS";
                case PageId.AccountPairing: return "ACCOUNT AND PAIRING";
                case PageId.AboutUpdates: return "ABOUT & UPDATES";
                case PageId.Credits: return "CREDITS";
                case PageId.Game: return "GAME";
                case PageId.Settings: return "SETTINGS";
                case PageId.SettingsCategory: return GetSettingsCategoryTitle();
                case PageId.DeveloperBoard: return "DEVELOPER BOARD";
                case PageId.DeveloperPlatforms: return "PLATFORMS";
                case PageId.DeveloperLayers: return "VISUALIZATION LAYERS";
                case PageId.DeveloperTelemetry: return "LIVE TELEMETRY";
                case PageId.Fusion: return "PLAYERS";
                case PageId.ServerBrowser: return "SERVER BROWSER";
                case PageId.PlayerReadyLobby: return "LOBBY";
                case PageId.PlayerReadyLive: return "LOBBY";
                case PageId.PlayerField: return "GAME";
                case PageId.PlayerBrief: return "MATCH BRIEF";
                case PageId.PlayerRoster: return "TEAM ROSTER";
                case PageId.PlayerKitSupplies: return "KIT & SUPPLIES";
                case PageId.PlayerVehicleRequest: return "VEHICLE REQUEST";
                case PageId.SquadAssembly: return "SQUAD ASSEMBLY";
                case PageId.SquadCommand: return "SQUAD COMMAND";
                case PageId.SquadQueue: return "COMMAND QUEUE";
                case PageId.SquadRoster: return "SQUAD STATUS";
                case PageId.SquadPolicy: return "TEAM POLICY";
                case PageId.HostSetupOverview: return "SETUP";
                case PageId.HostLiveControl: return "CONTROL";
                case PageId.HostWorld: return "WORLD";
                case PageId.HostPreflight: return "PREFLIGHT";
                case PageId.HostLiveActions: return "LIVE ACTIONS";
                case PageId.SetupTemplates: return "SAVED SETUPS";
                case PageId.SetupContent: return "TEAMS & LOADOUTS";
                case PageId.SetupWorld: return "MAP SETUP";
                case PageId.HostOptions: return "HOST MENU";
                case PageId.HostSetup: return "MATCH SETUP";
                case PageId.HostSettings: return "GAME RULES";
                case PageId.PlayerTeamsLoadout: return "TEAMS & LOADOUT";
                // The late-join and overview pages share the "GAME" title with PlayerField, so the
                // header does not tell these three pages apart.
                case PageId.MilsimLateJoin: return "GAME";
                case PageId.MilsimOverview: return "GAME";
                case PageId.MilsimSlOptions: return "SQUAD SETTINGS";
                case PageId.MilsimTeams: return "PLAYERS & TEAMS";
                case PageId.MilsimPlayerEdit: return "PLAYER";
                case PageId.MilsimSquad: return "MY SQUAD";
                case PageId.MilsimPoints: return "OBJECTIVES";
                case PageId.MilsimPointEdit: return "CAPTURE POINT";
                case PageId.MilsimRespawns: return "TEAM SPAWNS";
                case PageId.MilsimRespawnEdit: return "TEAM SPAWN";
                case PageId.MilsimSpawnRules: return "SPAWN RULES";
                case PageId.MilsimSpawnProtection: return "SPAWN PROTECTION";
                case PageId.MilsimKeyboard: return "ENTER VALUE";
                case PageId.MilsimLoadout: return "EDIT LOADOUTS";
                case PageId.MilsimLoadoutSelect: return "CHOOSE LOADOUT";
                case PageId.MilsimLoadoutAmmo: return "LOADOUT AMMO";
                case PageId.MilsimLoadoutAvatar: return "LOADOUT AVATAR";
                case PageId.MilsimTeamAvatars: return "TEAM AVATARS";
                case PageId.MilsimFactionVehicles: return "TEAM VEHICLES";
                case PageId.MilsimFactionsPage: return "EDIT TEAMS";
                case PageId.MilsimFlagPicker: return "CHOOSE FLAG";
                case PageId.MilsimPacks: return "LOADOUT PACK";
                case PageId.MilsimBoneMenuWhitelist: return "BONEMENU UI ALLOWLIST";
                case PageId.MilsimMap: return "MAP";
                default: return "GALRIBEX";
            }
        }

        private static void CreateTopNavigation(PageId page)
        {
            // Home is the root page, so it gets no back button; nothing is created for it.
            if (page == PageId.Home)
            {
                return;
            }

            // The button is created at a fixed top-left spot, and its child label is looked up
            // with includeInactive set to true, so an inactive label is still found and recolored.
            TextMeshProUGUI backLabel = CreateTransparentButton(
                "Back",
                new Vector2(-274f, 326f),
                new Vector2(44f, 44f),
                "<-",
                18f,
                delegate
                {
                    // The page comes from StepBackInHistory, converted by FromUiPage and then
                    // shown, so each press moves one step back through the stored history.
                    ShowPage(FromUiPage(StepBackInHistory()));
                }).GetComponentInChildren<TextMeshProUGUI>(true);
            // If the button has no TextMeshProUGUI child, the arrow keeps its default color
            // instead of throwing.
            if (backLabel != null)
            {
                backLabel.color = DashboardTheme.Orange;
            }
        }

        /// <summary>
        /// Medical page: patient and region selectors, a body diagram, and a
        /// hint box pointing to the medical quick menu and its binding.
        /// </summary>
        private static void BuildMedical()
        {
            CreatePageTitle("Medical");
            // Clamp runs before any selector is created, so their label delegates are first
            // evaluated after it.
            MedicalTargeting.Clamp();

            // The label is passed as a delegate rather than a fixed string, so its text comes from
            // MedicalTargeting when it is evaluated, not when the page is built.
            _patientCycleLabel = CreateDynamicButton("PatientSelect",
                new Vector2(-150f, 224f), new Vector2(214f, 48f), 15f,
                () => "patient\n<b>" + MedicalTargeting.GetPatientLabel() + "</b>",
                delegate
                {
                    // CyclePatient returns the message shown to the user, and zeroing
                    // _nextStatusRefresh moves the next status refresh time to zero; every handler
                    // in this file does both after changing state.
                    _feedback = MedicalTargeting.CyclePatient();
                    _nextStatusRefresh = 0f;
                }).GetComponentInChildren<TextMeshProUGUI>(true);

            CreateDynamicButton("OpenQuickMenu",
                new Vector2(150f, 224f), new Vector2(214f, 48f), 14f,
                () => "quick menu\n<b>" + MedicalQuickMenuBinding.DescribeBinding() + "</b>",
                delegate
                {
                    MedicalQuickMenu.Open();
                    _feedback = "Medical Quick Menu opened";
                    _nextStatusRefresh = 0f;
                });

            // The diagram sits between the top buttons (y 224) and the region selector (y -96);
            // its background panel is centered at y 66.
            BuildBodyDiagram();

            // The label is kept in _regionCycleLabel so UpdateBodyDiagram can rewrite it when a
            // region is picked from a body tag instead of this button.
            _regionCycleLabel = CreateDynamicButton("RegionSelect",
                new Vector2(-150f, -96f), new Vector2(214f, 54f), 15f,
                () => "region\n<b>" + MedicalTargeting.SelectedRegion.DisplayName() + "</b>",
                CycleMedicalRegion).GetComponentInChildren<TextMeshProUGUI>(true);

            // The status area sits to the right of the region selector at the same height, with
            // its text supplied by BuildMedicalStatus.
            SetStatusArea(new Vector2(140f, -96f), new Vector2(300f, 54f),
                BuildMedicalStatus, 14f);

            // The box is 184 tall and centered at -228, so it spans y -320 to -136; the label at
            // -150, hint at -198 and binding button at -284 all fall inside it.
            CreatePanel("TreatmentBox", new Vector2(0f, -228f),
                new Vector2(556f, 184f), DashboardTheme.Coffee, 0.38f);
            CreateText("TreatmentBoxLabel", new Vector2(0f, -150f),
                new Vector2(500f, 22f), 15f,
                TextAlignmentOptions.Center, "<b>treatments moved to the medical quick menu</b>",
                DashboardTheme.Orange);
            CreateDynamicText("TreatmentBoxHint", new Vector2(0f, -198f),
                new Vector2(516f, 70f), 14f, TextAlignmentOptions.Center,
                BuildQuickMenuHint, DashboardTheme.TextDim);
            CreateDynamicButton("QuickMenuBinding", new Vector2(0f, -284f),
                new Vector2(460f, 48f), 14f,
                () => "open with <b>" + MedicalQuickMenuBinding.DescribeBinding() + "</b>  ·  tap to change",
                delegate
                {
                    // The binding is cycled before DescribeBinding is called, so the feedback
                    // names the new binding rather than the old one.
                    MedicalQuickMenuBinding.CycleBinding();
                    _feedback = "Quick menu binding: " +
                                MedicalQuickMenuBinding.DescribeBinding();
                    _nextStatusRefresh = 0f;
                });
        }

        /// <summary>
        /// Builds two lines: detected controller family plus live button test, then one entry per
        /// catalog option joined by "   |   ". With options A and B the second line reads "A
        /// &lt;b&gt;sa&lt;/b&gt;   |   B &lt;b&gt;sb&lt;/b&gt;"; with no options string.Join yields
        /// an empty second line.
        /// </summary>
        private static string BuildQuickMenuHint()
        {
            var parts = new List<string>();
            foreach (MedicalTreatmentOption option in MedicalTreatmentCatalog.Options)
            {
                parts.Add(option.Label + " <b>" +
                          MedicalTreatmentCatalog.FormatSupply(option) + "</b>");
            }

            return "detected controllers: <b>" + MedicalQuickMenuBinding.DescribeFamily() +
                   "</b>   ·   " +
                   "press test  " + MedicalQuickMenuBinding.DescribeLiveButtons() + "\n" +
                   string.Join("   |   ", parts.ToArray());
        }

        /// <summary>
        /// Builds the body diagram: a tinted shape per region plus a tag
        /// button with name, value and health bar that selects the region.
        /// </summary>
        private static void BuildBodyDiagram()
        {
            // Old entries are cleared so widgets from a previous build of the page are not kept
            // alongside the new ones.
            _regionWidgets.Clear();

            CreatePanel("BodyDiagramBg", new Vector2(0f, 66f),
                new Vector2(556f, 244f), DashboardTheme.PanelDark, 0.30f);
            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                Vector2 partOffset;
                Vector2 partSize;
                float rot;
                Vector2 tagPos;
                // The part offset is relative to BodyFigureCenter, while tagPos is used as the
                // tag's own position and is not added to the center.
                GetPartLayout(region, out partOffset, out partSize, out rot, out tagPos);

                // BarTrack 112 matches the 112-wide track built in BuildRegionTag;
                // UpdateBodyDiagram scales the fill against this value.
                var widget = new RegionWidget { Region = region, BarTrack = 112f };
                Vector2 partPos = BodyFigureCenter + partOffset;

                // Selection glow (orange, slightly larger, drawn behind).
                GameObject selGo = CreateColorRect(
                    "PartSel_" + region,
                    partPos,
                    partSize + new Vector2(10f, 10f),
                    DashboardTheme.Orange,
                    0.55f,
                    rot,
                    null);
                // The glow stays hidden until UpdateBodyDiagram activates it for the selected
                // region; it is created before the part rect so the part, a later sibling, draws
                // over it.
                selGo.SetActive(false);
                widget.PartSel = selGo;

                // Parts start in the unknown health color at 0.5 alpha, the same look
                // UpdateBodyDiagram gives a region with no known vital.
                GameObject partGo = CreateColorRect(
                    "Part_" + region,
                    partPos,
                    partSize,
                    DashboardTheme.HealthUnknown,
                    0.5f,
                    rot,
                    null);
                widget.PartImg = partGo.GetComponent<RawImage>();

                // Tag button on the right.
                BuildRegionTag(widget, tagPos, region);

                // The indexer overwrites any earlier entry, so if a region were listed twice only
                // its last widget would be updated.
                _regionWidgets[region] = widget;
            }

            // The flag must be set before UpdateBodyDiagram, which returns early while it is
            // false.
            _bodyDiagramBuilt = true;
            UpdateBodyDiagram();
        }

        private static void GetPartLayout(
            MedicalBodyRegion region,
            out Vector2 partOffset,
            out Vector2 partSize,
            out float rot,
            out Vector2 tagPos)
        {
            // Mirrored pairs differ only in the sign of x and rotation: RightArm sits at -45 and
            // is tilted -10, LeftArm at 45 and is tilted 10. Right-side regions are placed on the
            // screen's left. Any other region gets a 20x20 part at the center with its tag at the
            // origin.
            switch (region)
            {
                case MedicalBodyRegion.Head:
                    partOffset = new Vector2(0f, 94f);   partSize = new Vector2(40f, 36f); rot = 0f;
                    tagPos = new Vector2(0f, 180f);
                    break;
                case MedicalBodyRegion.Chest:
                    partOffset = new Vector2(0f, 50f);   partSize = new Vector2(58f, 50f); rot = 0f;
                    tagPos = new Vector2(-180f, 120f);
                    break;
                case MedicalBodyRegion.Abdomen:
                    partOffset = new Vector2(0f, 6f);    partSize = new Vector2(48f, 42f); rot = 0f;
                    tagPos = new Vector2(180f, 120f);
                    break;
                case MedicalBodyRegion.RightArm:
                    partOffset = new Vector2(-45f, 50f); partSize = new Vector2(17f, 68f); rot = -10f;
                    tagPos = new Vector2(-186f, 58f);
                    break;
                case MedicalBodyRegion.LeftArm:
                    partOffset = new Vector2(45f, 50f);  partSize = new Vector2(17f, 68f); rot = 10f;
                    tagPos = new Vector2(186f, 58f);
                    break;
                case MedicalBodyRegion.RightLeg:
                    partOffset = new Vector2(-15f, -58f); partSize = new Vector2(19f, 82f); rot = 0f;
                    tagPos = new Vector2(-162f, -6f);
                    break;
                case MedicalBodyRegion.LeftLeg:
                    partOffset = new Vector2(15f, -58f);  partSize = new Vector2(19f, 82f); rot = 0f;
                    tagPos = new Vector2(162f, -6f);
                    break;
                default:
                    partOffset = Vector2.zero; partSize = new Vector2(20f, 20f); rot = 0f;
                    tagPos = Vector2.zero;
                    break;
            }
        }

        private static void BuildRegionTag(RegionWidget widget, Vector2 pos, MedicalBodyRegion region)
        {
            Vector2 size = new Vector2(132f, 30f);
            // The button is 132x30 and its click handler selects this region through SelectRegion.
            GameObject tag = CreateButton("MedTag_" + region, pos, size,
                "", 12f, delegate { SelectRegion(region); });

            // The outline child is found by name; if it is missing, TagOutline stays null and
            // UpdateBodyDiagram skips the outline tint.
            Transform outline = tag.transform.Find("Outline");
            if (outline != null)
            {
                widget.TagOutline = outline.GetComponent<RawImage>();
            }

            // Hide the button's stock label and compose the visuals directly.
            Transform label = tag.transform.Find("Label");
            if (label != null)
            {
                var stockLabel = label.GetComponent<TextMeshProUGUI>();
                if (stockLabel != null)
                {
                    // The stock label is blanked so only the name, value and bar drawn below show
                    // on the tag.
                    stockLabel.text = "";
                }
            }

            // Children are parented to the tag, so their positions are relative to its center: the
            // name is left-aligned at x 6 and the value right-aligned at x -6, both 118 wide
            // inside the 132-wide button.
            Transform parent = tag.transform;
            widget.NameText = CreateText("TagName_" + region,
                new Vector2(6f, 7f), new Vector2(118f, 16f), 12f,
                TextAlignmentOptions.Left,
                ShortRegion(region),
                DashboardTheme.TextWhite, parent);
            widget.ValueText = CreateText("TagVal_" + region,
                new Vector2(-6f, 7f), new Vector2(118f, 16f), 12f,
                TextAlignmentOptions.Right,
                "--",
                DashboardTheme.TextDim, parent);

            // Health bar (full track + proportional fill), shared tokens.
            CreateColorRectSharp("TagTrack_" + region,
                new Vector2(0f, -8f), new Vector2(112f, 7f),
                new Color(0f, 0f, 0f), 0.4f, parent);
            // The fill starts 2 wide and disabled; UpdateBodyDiagram sets its real width and
            // visibility.
            GameObject fill = CreateColorRectSharp("TagFill_" + region,
                new Vector2(0f, -8f), new Vector2(2f, 7f),
                DashboardTheme.HealthGood, 0.95f, parent);
            widget.BarFillImg = fill.GetComponent<RawImage>();
            widget.BarFillRect = widget.BarFillImg.rectTransform;
            widget.BarFillImg.enabled = false;
        }

        /// <summary>
        /// Tints the built-in white texture and uses alpha in place of the color's own alpha.
        /// raycastTarget is off so these rects do not block clicks meant for the tag button
        /// beneath. The layer is copied from _page, or 0 if there is none. The parent falls back to
        /// _content. Size and position are multiplied by _scale; with a scale of 2, a 112x7 track
        /// becomes 224x14.
        /// </summary>
        private static GameObject CreateColorRectSharp(string name, Vector2 pos,
            Vector2 size, Color color, float alpha, Transform parent)
        {
            var go = new GameObject(name) { layer = _page != null ? _page.layer : 0 };
            go.transform.SetParent(parent != null ? parent : _content, false);
            var img = go.AddComponent<RawImage>();
            img.texture = Texture2D.whiteTexture;
            img.color = new Color(color.r, color.g, color.b, alpha);
            img.raycastTarget = false;
            RectTransform rt = img.rectTransform;
            rt.sizeDelta = size * _scale;
            rt.anchoredPosition = pos * _scale;
            return go;
        }

        private static void SelectRegion(MedicalBodyRegion region)
        {
            // Targeting is updated first, then the diagram is redrawn at once so the highlight and
            // tags follow the click without waiting for any other refresh.
            MedicalTargeting.SelectRegion(region);
            _feedback = "Selected " + region.DisplayName();
            _nextStatusRefresh = 0f;
            UpdateBodyDiagram();
        }

        /// <summary>
        /// Refreshes body tags, health bars and selection highlight from the
        /// selected patient's region vitals.
        /// </summary>
        private static void UpdateBodyDiagram()
        {
            // Does nothing off the Medical page or before BuildBodyDiagram has filled the widget
            // table.
            if (_currentPage != PageId.Medical || !_bodyDiagramBuilt)
            {
                return;
            }

            FusionSyncPeer patient = MedicalTargeting.GetSelectedRemotePatient();
            MedicalBodyRegion selected = MedicalTargeting.SelectedRegion;

            foreach (MedicalBodyRegion region in MedicalRules.BodyRegions)
            {
                RegionWidget widget;
                // Regions without a widget are skipped instead of failing the whole refresh.
                if (!_regionWidgets.TryGetValue(region, out widget))
                {
                    continue;
                }

                MedicalRegionVital vital = MedicalTargeting.GetRegionVital(patient, region);
                // A region with no known vital uses the unknown color whatever its integrity field
                // holds.
                Color hp = vital.Known ? HealthColor(vital.Integrity)
                                       : DashboardTheme.HealthUnknown;
                bool isSelected = region == selected;

                // Each widget part is null-checked with Unity's implicit bool, so a destroyed or
                // missing part is skipped and the rest still update.
                if (widget.PartImg)
                {
                    // Known regions are drawn at 0.9 alpha and unknown ones at 0.5, so missing
                    // data looks faded.
                    widget.PartImg.color = new Color(hp.r, hp.g, hp.b, vital.Known ? 0.9f : 0.5f);
                }
                if (widget.PartSel)
                {
                    widget.PartSel.SetActive(isSelected);
                }
                if (widget.TagOutline)
                {
                    widget.TagOutline.color = isSelected ? DashboardTheme.Orange
                                                         : DashboardTheme.OutlineGray;
                }
                if (widget.NameText)
                {
                    widget.NameText.color = isSelected ? DashboardTheme.Orange
                                                       : DashboardTheme.TextWhite;
                }
                if (widget.ValueText)
                {
                    // Integrity 0.634 gives RoundToInt(63.4) = 63, shown as "63%", or "63%*" while
                    // bleeding; an unknown region shows "--".
                    widget.ValueText.text = vital.Known
                        ? Mathf.RoundToInt(vital.Integrity * 100f) + "%" + (vital.Bleeding ? "*" : "")
                        : "--";
                    // Bleeding takes precedence over the health color, and unknown non-bleeding
                    // regions use the dim text color.
                    widget.ValueText.color = vital.Bleeding ? DashboardTheme.HealthBleed
                                            : vital.Known ? hp : DashboardTheme.TextDim;
                }

                // The fill is the track width times integrity clamped to 0..1; integrity 0.5 gives
                // 56, and unknown gives 0.
                float fillWidth = widget.BarTrack * (vital.Known
                    ? Mathf.Clamp01(vital.Integrity) : 0f);
                if (widget.BarFillImg)
                {
                    // Widths of 1 or less hide the fill, so integrity 0.005 (width 0.56) shows an
                    // empty track.
                    widget.BarFillImg.enabled = fillWidth > 1f;
                    Color bc = vital.Bleeding ? DashboardTheme.HealthBleed : hp;
                    widget.BarFillImg.color = new Color(bc.r, bc.g, bc.b, 0.95f);
                }
                if (widget.BarFillRect)
                {
                    widget.BarFillRect.sizeDelta = new Vector2(fillWidth, 7f) * _scale;
                    // Shifting the center left by half of the unfilled part keeps the fill's left
                    // edge on the track's left edge: width 56 gives x -28, spanning -56 to 0,
                    // while the track spans -56 to 56.
                    widget.BarFillRect.anchoredPosition = new Vector2(
                        -(widget.BarTrack - fillWidth) / 2f, -8f) * _scale;
                }
            }

            if (_regionCycleLabel)
            {
                // The selector text is set here directly so it matches a region chosen from a body
                // tag right away.
                _regionCycleLabel.text = LocalizationModule.T("region\n<b>" +
                    selected.DisplayName() + "</b>");
            }
        }

        /// <summary>
        /// Fixed short names fit the 118-wide tag text; any other region falls back to its display
        /// name in upper case, using invariant-culture rules.
        /// </summary>
        private static string ShortRegion(MedicalBodyRegion region)
        {
            switch (region)
            {
                case MedicalBodyRegion.Head: return "HEAD";
                case MedicalBodyRegion.Chest: return "THORAX";
                case MedicalBodyRegion.Abdomen: return "ABDOMEN";
                case MedicalBodyRegion.LeftArm: return "L ARM";
                case MedicalBodyRegion.RightArm: return "R ARM";
                case MedicalBodyRegion.LeftLeg: return "L LEG";
                case MedicalBodyRegion.RightLeg: return "R LEG";
                default: return region.DisplayName().ToUpperInvariant();
            }
        }

        /// <summary>
        /// Bands are inclusive at the bottom: 0.75 is good, 0.74 and 0.40 are warn, 0.39 is
        /// critical. NaN fails both comparisons and lands in critical.
        /// </summary>
        private static Color HealthColor(float integrity)
        {
            if (integrity >= 0.75f)
            {
                return DashboardTheme.HealthGood;
            }

            if (integrity >= 0.40f)
            {
                return DashboardTheme.HealthWarn;
            }

            return DashboardTheme.HealthCrit;
        }

        /// <summary>
        /// Page for a player joining a running game: choose a team and a
        /// loadout, then deploy to the team spawn.
        /// </summary>
        private static void BuildMilsimLateJoin()
        {
            CreatePageTitle("Join Running Game");
            // A blank or whitespace loadout name is shown as "NO LOADOUT" so the line never ends
            // with an empty bold field.
            SetStatusArea(new Vector2(0f, 198f), new Vector2(520f, 54f), delegate
            {
                var team = MilsimModule.GetLocalTeam();
                string kit = MilsimModule.GetLocalLoadoutName();
                if (string.IsNullOrWhiteSpace(kit)) kit = "NO LOADOUT";
                return "Team <b>" + team.Tag() + "</b> | <b>" +
                       MilsimModule.GetSquadLeaderStatusLine(team) + "</b> | loadout <b>" +
                       kit + "</b>";
            }, 14f);

            CreateSectionLabel(new Vector2(-282f, 142f), "1. TEAM");
            // The team picker is placed just under the "1. TEAM" label at y 98.
            CreatePlayerTeamPicker(98f);
            CreateDynamicButton("LateJoinLoadout", new Vector2(0f, 10f),
                new Vector2(480f, 54f), 15f, delegate
                {
                    string kit = MilsimModule.GetLocalLoadoutName();
                    if (string.IsNullOrWhiteSpace(kit)) kit = "NO LOADOUT";
                    return "2. CHOOSE KIT  |  <b>" + kit + "</b>  >";
                }, delegate
                {
                    // The selector is opened with this page's id, MilsimLateJoin.
                    OpenLoadoutSelector(PageId.MilsimLateJoin);
                });
            CreatePanel("LateJoinSpawnStatus", new Vector2(-122f, -48f),
                new Vector2(236f, 42f), DashboardTheme.Coffee, 0.34f);
            // The spawn name is read once when the page is built and passed as plain text, not as
            // a delegate.
            CreateText("LateJoinSpawnStatusText", new Vector2(-122f, -48f),
                new Vector2(220f, 34f), 11f, TextAlignmentOptions.Center,
                "SPAWN | <b>" + MilsimModule.GetLateJoinSpawnName() + "</b>",
                DashboardTheme.TextWhite);
            CreatePanel("LateJoinTicketStatus", new Vector2(122f, -48f),
                new Vector2(236f, 42f), DashboardTheme.Coffee, 0.34f);
            // The disabled check comes first. A player with no team yet is asked to choose one, so no
            // lives count is read for it.
            string liveStatus = !MilsimRules.RespawnTokensEnabled ? "SIDE LIVES OFF" :
                MilsimModule.GetLocalTeam() == MilsimTeam.Unassigned
                    ? "CHOOSE A TEAM"
                    : MilsimModule.GetTeamTokens(MilsimModule.GetLocalTeam()) + " SIDE LIVES LEFT";
            // The lives text is also fixed at build time, from the value computed just above.
            CreateText("LateJoinTicketStatusText", new Vector2(122f, -48f),
                new Vector2(220f, 34f), 11f, TextAlignmentOptions.Center,
                liveStatus, DashboardTheme.TextWhite);
            // Readiness and its reason are read once here; they set the deploy button's tint and
            // the hint below for as long as this build of the page is shown.
            bool lateJoinReady =
                MilsimModule.GetLateJoinDeploymentReadiness(out string lateJoinReason);
            GameObject deployGo = CreateDynamicButton("LateJoinReady",
                new Vector2(0f, -114f), new Vector2(360f, 58f), 17f,
                delegate
                {
                    // During the countdown the remaining time is rounded up, so 2.1 seconds shows
                    // "DEPLOYING IN 3".
                    return MilsimModule.LateJoinCountdownActive
                        ? "DEPLOYING IN " + Mathf.CeilToInt(
                            MilsimModule.LateJoinCountdownRemaining)
                        : "<b>3. DEPLOY</b>";
                },
                delegate
                {
                    // The first press marks the player ready; a press while already ready calls
                    // DeploySelected. Both write their message into _feedback through the out
                    // parameter.
                    if (MilsimModule.IsLocalReady())
                    {
                        MilsimModule.DeploySelected(out _feedback);
                    }
                    else
                    {
                        MilsimModule.SetLocalReady(true, out _feedback);
                    }

                    _nextStatusRefresh = 0f;
                });
            // A ready state gets an orange tint at 0.38 alpha; otherwise the button is gray at
            // 0.18.
            TintButton(deployGo, lateJoinReady
                    ? DashboardTheme.Orange : DashboardTheme.OutlineGray,
                lateJoinReady ? 0.38f : 0.18f);

            // Only the exact reason "Ready to deploy" gives the dim instruction text; any other
            // reason is shown upper-cased in the warning color.
            CreateText("LateJoinTicketHint", new Vector2(0f, -174f),
                new Vector2(520f, 42f), 12f, TextAlignmentOptions.Center,
                lateJoinReason == "Ready to deploy"
                    ? "DEPLOY TO YOUR TEAM SPAWN WITH THE SELECTED KIT"
                    : lateJoinReason.ToUpperInvariant(),
                lateJoinReason == "Ready to deploy"
                    ? DashboardTheme.TextDim : DashboardTheme.HealthWarn);

            // The feedback bar sits at the bottom of the page at y -304.
            CreateFeedbackBar(-304f);
        }
    }
}
