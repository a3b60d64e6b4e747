/*
 * Builds several dashboard pages: a sling pattern picker, the main menu, squad leader options,
 * team and loadout selection, and a host menu. Each Build method places widgets at fixed page
 * coordinates through shared helpers such as CreateButton, CreateText and CreatePanel, reading
 * module state once while the page is built. Button callbacks change state in MilsimModule or the
 * sling module, write a message into the shared _feedback field, and then rebuild a page through
 * ShowPage or ShowPagePreservingFeedback so the new state appears. Dynamic buttons and texts are
 * given functions instead of fixed strings, and state such as _loadoutPage and _slingPickerOpen
 * persists between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using DalvoRo.Modules.Milsim;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Lays out one tile per sling colour name in a grid of five columns, marking the tile whose
    /// index equals the current colour, then adds a back button and the feedback bar.
    /// </summary>
    private static void BuildSlingPatternPicker()
    {
        CreatePageTitle("Sling Pattern");

        CreateText("SlingPickerIntro", new Vector2(0f, 262f), new Vector2(540f, 26f),
            12.5f, TextAlignmentOptions.Center,
            "Pick the webbing for all your slings. Other players see the same pattern.",
            DashboardTheme.TextDim);

        var names = Slings.SlingLook.ColourNames;
        int current = Slings.GunSlingModule.Colour;
        for (int i = 0; i < names.Length; i++)
        {
            // The lambda must capture this per-iteration copy, because the for loop variable i is
            // shared by every iteration and each click would otherwise see its final value.
            int pattern = i;
            int col = i % 5;
            int row = i / 5;
            // Subtracting 2 centres the five columns on x = 0, and rows step down 122 from 186.
            // For example, i = 7 gives col 2 and row 1, so the tile sits at (0, 64).
            Vector2 pos = new((col - 2f) * 108f, 186f - row * 122f);
            bool selected = pattern == current;

            GameObject tile = CreateButton(
                $"SlingPattern_{i}", pos, new Vector2(PickerTileW, 112f),
                "",
                10f,
                () =>
                {
                    // Applies the pattern, reports its name through _feedback, returns to the
                    // settings category page and then refreshes the feedback text.
                    Slings.GunSlingModule.SetPattern(pattern);
                    _feedback = "Sling pattern: " + Slings.SlingLook.ColourNames[pattern];
                    ShowPage(PageId.SettingsCategory);
                    UpdateFeedbackText();
                });

            // The outline is looked up as a child named "Outline". If it is missing, the null
            // checks skip the tint. The selected tile is orange, and the others use the outline
            // gray at 0.38 alpha.
            var outline = tile.transform.Find("Outline")?.GetComponent<RawImage>();
            if (outline != null)
                outline.color = selected
                    ? DashboardTheme.Orange
                    : new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g,
                        DashboardTheme.OutlineGray.b, 0.38f);

            var swatch = Slings.SlingLook.PreviewTexture(pattern);
            // Uses Unity's object truth test, so a null or destroyed preview texture simply leaves
            // the tile without a swatch.
            if (swatch)
            {
                // The swatch takes the page's layer so it renders together with the rest of the
                // page.
                var swatchObj = new GameObject($"SlingPatternSwatch_{i}") { layer = _page.layer };
                swatchObj.transform.SetParent(tile.transform, false);
                var swatchImage = swatchObj.AddComponent<RawImage>();
                swatchImage.texture = swatch;
                // Shows only the lower 48% of the texture's height. The 44 by 84 rect is then
                // turned 90 degrees, so it reads as a horizontal strip above the name. Size and
                // offset are multiplied by _scale.
                swatchImage.uvRect = new Rect(0f, 0f, 1f, 0.48f);
                swatchImage.raycastTarget = false;
                var rect = swatchImage.rectTransform;
                rect.sizeDelta = new Vector2(44f, 84f) * _scale;
                rect.anchoredPosition = new Vector2(0f, 14f) * _scale;
                rect.localRotation = Quaternion.Euler(0f, 0f, 90f);
            }
            // Names longer than 12 characters drop to 8.5 point so they fit the 94 wide label. The
            // selected name is bold and orange.
            CreateText($"SlingPatternName_{i}", new Vector2(0f, -36f), new Vector2(94f, 30f),
                names[i].Length > 12 ? 8.5f : 9.5f, TextAlignmentOptions.Center,
                selected ? "<b>" + names[i] + "</b>" : names[i],
                selected ? DashboardTheme.Orange : DashboardTheme.TextWhite,
                tile.transform);
        }

        CreateButton("SlingPickerBack", new Vector2(0f, -212f), new Vector2(220f, 38f),
            "BACK", 12f,
            () =>
            {
                // Clears the picker flag before leaving, so the settings page is rebuilt without
                // the picker.
                _slingPickerOpen = false;
                ShowPage(PageId.SettingsCategory);
            });

        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Creates a button with an empty caption, tints it brown, then parents its own bold label on
    /// the left and an orange icon on the right. For a 430 by 76 button, the label area is 318 by
    /// 60, and the icon sits at x = 169 with size min(48, 56) = 48.
    /// </summary>
    private static GameObject CreateBoardButton(string name, Vector2 pos, Vector2 size,
        string label, DashIcon icon, Action onClick, float fontSize = 20f)
    {
        GameObject button = CreateButton(name, pos, size, "", fontSize, onClick);
        TintButton(button, DashboardTheme.ButtonBrown, 0.95f);

        CreateText(name + "_Label",
            new Vector2(-34f, 0f), new Vector2(size.x - 112f, size.y - 16f), fontSize,
            TextAlignmentOptions.Center, "<b>" + label + "</b>", DashboardTheme.TextWhite, button.transform);
        CreateStaticIcon(name + "_Icon",
            new Vector2(size.x * 0.5f - 46f, 0f), Mathf.Min(48f, size.y - 20f), icon,
            DashboardTheme.Orange, button.transform);
        return button;
    }

    /// <summary>
    /// Picks one of four button stacks depending on whether the local player is host and whether
    /// they are squad leader. The status button, summary line and squad leader line are then placed
    /// relative to the lowest stack.
    /// </summary>
    private static void BuildMilsimDashboard(bool host)
    {
        CreatePageTitle("Main Menu");

        bool sl = MilsimModule.IsLocalSquadLeader();

        // The host with squad leader stack fits four buttons 88 apart at height 76. With fewer
        // buttons, the spacing and height grow (102 and 86, 100 and 82, 114 and 94).
        if (host)
        {
            if (sl)
            {
                CreateBoardButton("DashboardHost", new Vector2(0f, 174f),
                    new Vector2(430f, 76f), "HOST SETUP AND SETTINGS", DashIcon.Shield,
                    () => ShowPage(PageId.HostOptions), 16f);
                CreateBoardButton("DashboardSlOptions", new Vector2(0f, 86f),
                    new Vector2(430f, 76f), "SL OPTIONS", DashIcon.Shield,
                    () => ShowPage(PageId.MilsimSlOptions), 20f);
                CreateBoardButton("DashboardTeams", new Vector2(0f, -2f),
                    new Vector2(430f, 76f), "TEAMS & LOADOUT", DashIcon.Teams,
                    () => ShowPage(PageId.PlayerTeamsLoadout), 18f);
                CreateBoardButton("DashboardOverview", new Vector2(0f, -90f),
                    new Vector2(430f, 76f), "GAME OVERVIEW", DashIcon.Flag,
                    () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game), 18f);
            }
            else
            {
                CreateBoardButton("DashboardHost", new Vector2(0f, 156f),
                    new Vector2(430f, 86f), "HOST SETUP AND SETTINGS", DashIcon.Shield,
                    () => ShowPage(PageId.HostOptions), 18f);
                CreateBoardButton("DashboardTeams", new Vector2(0f, 54f),
                    new Vector2(430f, 86f), "TEAMS & LOADOUT", DashIcon.Teams,
                    () => ShowPage(PageId.PlayerTeamsLoadout), 20f);
                CreateBoardButton("DashboardOverview", new Vector2(0f, -48f),
                    new Vector2(430f, 86f), "GAME OVERVIEW", DashIcon.Flag,
                    () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game), 20f);
            }
        }
        else if (sl)
        {
            CreateBoardButton("DashboardSlOptions", new Vector2(0f, 150f),
                new Vector2(430f, 82f), "SL OPTIONS", DashIcon.Shield,
                () => ShowPage(PageId.MilsimSlOptions), 21f);
            CreateBoardButton("DashboardTeams", new Vector2(0f, 50f),
                new Vector2(430f, 82f), "TEAMS & LOADOUT", DashIcon.Teams,
                () => ShowPage(PageId.PlayerTeamsLoadout), 18f);
            CreateBoardButton("DashboardOverview", new Vector2(0f, -50f),
                new Vector2(430f, 82f), "GAME OVERVIEW", DashIcon.Flag,
                () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game), 18f);
        }
        else
        {
            CreateBoardButton("DashboardTeams", new Vector2(0f, 118f),
                new Vector2(430f, 94f), "TEAMS & LOADOUT", DashIcon.Teams,
                () => ShowPage(PageId.PlayerTeamsLoadout), 20f);
            CreateBoardButton("DashboardOverview", new Vector2(0f, 4f),
                new Vector2(430f, 94f), "GAME OVERVIEW", DashIcon.Flag,
                () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game), 20f);
        }

        // Places the status button just below the last board button of the chosen stack. For host
        // and squad leader, the last button is at -90 with height 76, so its bottom is at -128 and
        // the 48 high button at -178 starts 26 lower.
        float actionY = host ? (sl ? -178f : -160f) : (sl ? -150f : -122f);

        // The label is recomputed from live state. While no session is active, the host sees a
        // configure prompt and others see a ready or unready prompt. Once a session runs, everyone
        // sees "GAME RUNNING".
        GameObject matchState = CreateDynamicButton("DashboardMatchState",
            new Vector2(0f, actionY), new Vector2(430f, 48f),
            14f,
            () => !MilsimModule.SessionActive ? (host ? "READY TO CONFIGURE / START" : (MilsimModule.IsLocalReady() ? "READY - PRESS TO UNREADY" : "PRESS TO READY UP")) : "GAME RUNNING",
            () =>
            {
                // Click order matters: a running session always opens the overview, the host goes
                // to setup, and only a non-host player toggles readiness. SetLocalReady writes its
                // own message into _feedback, which the rebuild keeps.
                if (MilsimModule.SessionActive) { OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game); return; }
                if (host) { ShowPage(PageId.HostSetup); return; }
                MilsimModule.SetLocalReady(!MilsimModule.IsLocalReady(), out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            });
        TintButton(matchState, DashboardTheme.HealthGood, 0.34f);
        // Searches inactive children as well, then forces the caption white over the green tint. A
        // button without text is left as it is.
        var matchStateText = matchState.GetComponentInChildren<TextMeshProUGUI>(true);
        if (matchStateText != null) matchStateText.color = DashboardTheme.TextWhite;

        string role = host ? "HOST VIEW" : "USER VIEW";
        MilsimTeam localTeam = MilsimModule.GetLocalTeam();
        // The team flag and the summary share a row 54 below the status button. The flag is drawn
        // only for an assigned team, and it is drawn once at build time.
        float roleY = actionY - 54f;
        if (localTeam != MilsimTeam.Unassigned)
            CreateFlagChip(new Vector2(-188f, roleY),
                new Vector2(46f, 28f), localTeam);
        // The role word is fixed when the page is built, while the team tag and loadout name are
        // read again each time the function runs. Empty or whitespace loadout names show "NO
        // LOADOUT", and other names are shortened to 20.
        CreateDynamicText("DashboardSummary", new Vector2(0f, roleY), new Vector2(510f, 46f),
            11f, TextAlignmentOptions.Center, () =>
            {
                MilsimTeam team = MilsimModule.GetLocalTeam();
                string teamText = team == MilsimTeam.Unassigned ? "NO TEAM" : team.Tag();
                string loadoutText = string.IsNullOrWhiteSpace(MilsimModule.GetLocalLoadoutName())
                    ? "NO LOADOUT"
                    : ShortLabel(MilsimModule.GetLocalLoadoutName(), 20);
                return $"{role}  •  {teamText}  •  {loadoutText}";
            }, DashboardTheme.TextDim);

        // The text is a function, but its colour is chosen once from the squad leader check made
        // during the build.
        CreateDynamicText("DashboardSquadLeader", new Vector2(0f, actionY - 86f),
            new Vector2(510f, 24f), 11f, TextAlignmentOptions.Center,
            () => MilsimModule.GetSquadLeaderStatusLine(MilsimModule.GetLocalTeam()).ToUpperInvariant(),
            MilsimModule.IsLocalSquadLeader() ? DashboardTheme.Orange : DashboardTheme.TextDim);

        CreateFeedbackBar(-318f);
    }

    /// <summary>
    /// Builds the squad settings page from the local team and the pending join and vehicle
    /// requests. All three are read once, so counts shown here reflect the moment the page was
    /// built.
    /// </summary>
    private static void BuildMilsimSlOptions()
    {
        CreatePageTitle("Squad Settings");

        MilsimTeam team = MilsimModule.GetLocalTeam();
        List<MilsimTeamJoinRequest> joinRequests = MilsimModule.GetTeamJoinRequestsForLocalReviewer();
        List<MilsimVehicleRequest> vehicleRequests = MilsimModule.GetVehicleRequestsForLocalReviewer();

        CreatePanel("SlStatusPanel", new Vector2(0f, 158f), new Vector2(500f, 92f),
            DashboardTheme.Coffee, 0.98f);
        // The flag chip is placed to the left of the status titles, at the same height as the
        // panel, and only when a team is assigned.
        if (team != MilsimTeam.Unassigned)
            CreateFlagChip(new Vector2(-208f, 158f), new Vector2(54f, 34f), team);
        CreateText("SlStatusTitle", new Vector2(20f, 176f), new Vector2(390f, 30f), 15f,
            TextAlignmentOptions.Left,
            "<b>" + MilsimModule.GetSquadLeaderStatusLine(team).ToUpperInvariant() + "</b>", DashboardTheme.Orange);
        CreateText("SlStatusMeta", new Vector2(20f, 145f), new Vector2(390f, 34f), 10.5f,
            TextAlignmentOptions.Left,
            team == MilsimTeam.Unassigned
                ? "CHOOSE A TEAM BEFORE SL OPTIONS CAN APPLY"
                : $"{team.DisplayName().ToUpperInvariant()} COMMAND SLOT", DashboardTheme.TextDim);

        CreateSectionLabel(new Vector2(-282f, 82f), "SL DOES:");
        CreatePanel("SlRolePanel", new Vector2(0f, -2f), new Vector2(500f, 134f),
            DashboardTheme.ButtonBrown, 0.58f);
        CreateText("SlRoleText", new Vector2(0f, 4f), new Vector2(452f, 104f), 13f,
            TextAlignmentOptions.Left,
            "LOCK OR UNLOCK YOUR TEAM\nAPPROVE TEAM JOIN REQUESTS\nAPPROVE VEHICLE REQUESTS\nMANAGE SQUAD MEMBERS AND LOADOUTS",
            DashboardTheme.TextWhite);

        // Join and vehicle requests are summed into one badge. For example, 2 joins and 1 vehicle
        // request give "REQUESTS (3)", and zero gives the plain label.
        string requestLabel = joinRequests.Count + vehicleRequests.Count > 0
            ? $"REQUESTS ({joinRequests.Count + vehicleRequests.Count})"
            : "REQUESTS";
        // Opens the squad editor with this page as the second argument, the same pattern the other
        // pages use when they open an editor from themselves.
        CreateBoardButton("SlOpenSquad", new Vector2(-132f, -128f), new Vector2(238f, 76f),
            "MY SQUAD", DashIcon.Teams, () => OpenWorkflowEditor(PageId.MilsimSquad, PageId.MilsimSlOptions), 15f);
        CreateBoardButton("SlOpenRequests", new Vector2(132f, -128f), new Vector2(238f, 76f),
            requestLabel, DashIcon.Notifications, () => ShowPage(PageId.Notifications), 14f);

        CreateText("SlPlaceholder", new Vector2(0f, -214f), new Vector2(500f, 34f), 11f,
            TextAlignmentOptions.Center,
            "MORE SL COMMANDS CAN LIVE HERE LATER.", DashboardTheme.TextDim);

        CreateFeedbackBar(-282f);
    }

    /// <summary>
    /// Builds team choice tiles, an optional lock toggle for the squad leader, then a five-per-page
    /// list of the current team's loadouts with capacity and a pager.
    /// </summary>
    private static void BuildPlayerTeamsLoadout()
    {
        CreatePageTitle("Teams & Loadout");
        // Copies the active teams into an array so the count used for sizing and the indices used
        // in the loop come from the same snapshot.
        MilsimTeam[] factions = MilsimFactions.ActiveTeams.ToArray();
        MilsimTeam playerTeam = MilsimModule.GetLocalTeam();

        CreateSectionLabel(new Vector2(-282f, 226f), "SELECT A TEAM");
        bool teamLocked = false;
        if (factions.Length == 0)
        {
            CreateText("NoTeamsAvailable", new Vector2(0f, 154f), new Vector2(510f, 54f), 16f,
                TextAlignmentOptions.Center,
                "The host has not configured any teams.", DashboardTheme.HealthWarn);
        }
        else
        {
            // Tiles shrink as teams are added: one or two teams get 216, three get 154, and four
            // or more get 112. The spacing passed on is the width plus a 14 gap, for example 168
            // for three teams.
            float tileWidth = factions.Length <= 2 ? 216f : factions.Length == 3 ? 154f : 112f;
            float[] choiceXs = SpreadPositions(factions.Length, tileWidth + 14f);
            for (int i = 0; i < factions.Length; i++)
            {
                MilsimTeam team = factions[i];
                bool selected = playerTeam == team;
                // Locked teams show "LOCKED" on a second line under their tag.
                string label = MilsimModule.IsTeamLocked(team)
                    ? $"{team.Tag()}\nLOCKED"
                    : team.Tag();
                GameObject choice = CreateChoiceButton($"BoardTeam_{team}", new Vector2(choiceXs[i], 172f),
                    new Vector2(tileWidth, 62f), label, selected,
                    team.TeamColor(), () =>
                {
                    if (teamLocked && MilsimModule.GetLocalTeam() == team)
                    {
                        _feedback = "Choose a team for next deployment";
                        UpdateFeedbackText();
                        return;
                    }
                    // Clicking your own team unassigns you, clicking a locked team sends a join
                    // request, and any other team is selected directly. Each path writes its
                    // result into _feedback.
                    if (MilsimModule.GetLocalTeam() == team)
                        MilsimModule.SelectNextTeam(MilsimTeam.Unassigned, out _feedback);
                    else if (MilsimModule.IsTeamLocked(team))
                        MilsimModule.RequestJoinTeam(team, out _feedback);
                    else
                        MilsimModule.SelectNextTeam(team, out _feedback);
                    // The loadout page is reset because the newly chosen team has a different
                    // preset list, and an old page index could point past it.
                    _loadoutPage = 0;
                    ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
                });
                if (selected) TintButton(choice, DashboardTheme.Orange, 0.30f);
            }
        }

        // The lock toggle appears only when the local player is squad leader of their assigned
        // team. When clicked, it reads the team and its lock state again instead of using the
        // values captured here.
        if (playerTeam != MilsimTeam.Unassigned && MilsimModule.IsLocalSquadLeaderOf(playerTeam))
        {
            bool teamIsLocked = MilsimModule.IsTeamLocked(playerTeam);
            CreateButton("ToggleTeamLock", new Vector2(176f, 112f), new Vector2(168f, 34f),
                teamIsLocked ? "UNLOCK TEAM" : "LOCK TEAM", 9f,
                () =>
                {
                    MilsimModule.SetLocalTeamLock(MilsimModule.GetLocalTeam(),
                        !MilsimModule.IsTeamLocked(MilsimModule.GetLocalTeam()), out _feedback);
                    ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
                });
        }

        CreateSectionLabel(new Vector2(-282f, 112f), "SELECT A LOADOUT");
        playerTeam = MilsimModule.GetLocalTeam();
        if (playerTeam == MilsimTeam.Unassigned)
        {
            CreateText("LoadoutsNeedTeam", new Vector2(0f, 12f), new Vector2(510f, 76f),
                17f, TextAlignmentOptions.Center,
                "Choose a team to see its available loadouts.", DashboardTheme.TextDim);
        }
        else
        {
            // The preset list is paged five at a time. The stored page goes through ClampPage
            // first, then Skip and Take slice the list. For example, page 2 of 12 presets skips 10
            // and shows 2 rows.
            List<string> presets = MilsimLoadouts.GetPresetNames(playerTeam).ToList();
            _loadoutPage = ClampPage(_loadoutPage, presets.Count, 5);
            List<string> visible = presets.Skip(_loadoutPage * 5).Take(5).ToList();
            string currentPreset = MilsimModule.GetLocalLoadoutName();
            float y = 68f;
            for (int row = 0; row < visible.Count; row++)
            {
                string preset = visible[row];
                // The current loadout is matched case-insensitively, so a stored name that differs
                // only in case still counts as selected.
                bool selected = string.Equals(preset, currentPreset, StringComparison.OrdinalIgnoreCase);
                int limit = MilsimLoadouts.GetPresetPlayerLimit(preset, playerTeam);
                int used = MilsimModule.GetLoadoutUserCount(playerTeam, preset);
                // A limit of zero or less means unlimited. A tile is full only when the limit is
                // reached and it is not the player's own selection. For example, a limit of 4 with
                // 4 users shows "4/4 PLAYERS" and refuses the click, unless the player already
                // holds it.
                bool full = limit > 0 && used >= limit && !selected;
                bool locked = false;
                string items = MilsimLoadouts.GetPresetItemPreview(preset, playerTeam, 3);
                string capacity = limit > 0 ? $"{used}/{limit} PLAYERS" : "UNLIMITED";
                GameObject tile = CreateButton($"BoardLoadout_{row}", new Vector2(0f, y),
                    new Vector2(506f, 50f), "", 13f, () =>
                {
                    // Refusals only update the feedback text without a rebuild. A successful
                    // selection writes feedback and rebuilds the page so counts and highlights
                    // refresh.
                    if (locked) { _feedback = "Choose a loadout for next deployment"; UpdateFeedbackText(); return; }
                    if (full) { _feedback = "That loadout is full"; UpdateFeedbackText(); return; }
                    MilsimModule.SelectNextLoadout(preset, out _feedback);
                    ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
                });
                TintButton(tile, selected ? DashboardTheme.Orange : DashboardTheme.ButtonBrown,
                    selected ? 0.25f : 0.72f);
                CreateText($"BoardLoadoutName_{row}", new Vector2(-122f, 9f), new Vector2(230f, 22f),
                    13f, TextAlignmentOptions.Left, "<b>" + ShortLabel(preset, 20) + "</b>", DashboardTheme.Orange, tile.transform);
                CreateText($"BoardLoadoutMeta_{row}", new Vector2(-87f, -11f), new Vector2(300f, 18f),
                    8.5f, TextAlignmentOptions.Left, ShortLabel(items, 32) + "  •  " + capacity, DashboardTheme.TextDim, tile.transform);
                CreateText($"BoardLoadoutAction_{row}", new Vector2(194f, 0f), new Vector2(96f, 22f),
                    9f, TextAlignmentOptions.Center,
                    selected ? "SELECTED" : locked ? "LOCKED" : full ? "FULL" : "SELECT",
                    selected ? DashboardTheme.TextWhite : (locked || full ? DashboardTheme.TextDim : DashboardTheme.Orange), tile.transform);
                // Rows step down 56 from 68, so five rows sit at 68, 12, -44, -100 and -156, above
                // the pager at -222.
                y -= 56f;
            }
            // When the team has no presets, the empty slice leaves no rows, and this warning fills
            // the space instead.
            if (visible.Count == 0)
                CreateText("NoTeamLoadouts", new Vector2(0f, 16f), new Vector2(500f, 72f), 16f,
                    TextAlignmentOptions.Center, "This team has no loadouts. Ask the host to configure one.", DashboardTheme.HealthWarn);
            // The pager stores the chosen page and rebuilds with ShowPage, and the page is clamped
            // again on the next build.
            CreatePager("BoardLoadouts", _loadoutPage, presets.Count, 5, -222f,
                page => { _loadoutPage = page; ShowPage(PageId.PlayerTeamsLoadout); });
        }

        // The confirm button only navigates back to the game page. Selections were already applied
        // when each tile was clicked.
        CreateButton("ConfirmTeamLoadout", new Vector2(0f, -278f), new Vector2(360f, 42f),
            "CONFIRM & BACK TO DASHBOARD", 12f, () => ShowPage(PageId.Game));

        CreateFeedbackBar(-318f);
    }

    /// <summary>
    /// Builds the host menu: a setup button, three tabs, a summary table of current rules, and
    /// either a stop control or live counts depending on whether a session is running.
    /// </summary>
    private static void BuildHostOptions()
    {
        CreatePageTitle("Host Menu");

        // Access is denied only when the player cannot edit the setup and networking is active, so
        // offline play always shows the menu. The early return also leaves out the feedback bar.
        if (!MilsimModule.CanEditServerSetup && DalvoRo.Modules.FusionSync.FusionSyncModule.NetworkActive)
        {
            CreateText("HostOptionsDenied", new Vector2(0f, 32f), new Vector2(510f, 90f), 18f,
                TextAlignmentOptions.Center,
                "Only the Fusion lobby host or a co-host can change host options.",
                DashboardTheme.HealthWarn);
            return;
        }

        CreateBoardButton("OpenHostSetup", new Vector2(0f, 144f), new Vector2(430f, 94f),
            "HOST SETUP", DashIcon.Shield, () => ShowPage(PageId.HostSetup), 25f);

        // Each tab passes HostOptions as its second argument, the same pattern used on the other
        // pages.
        GameObject setupTab = CreateButton("HostSavedTab", new Vector2(-144f, 60f),
            new Vector2(132f, 36f), "SAVED SETUPS", 9f,
            () => OpenSetupTemplates(PageId.HostOptions));
        GameObject rulesTab = CreateButton("HostRulesTab", new Vector2(0f, 60f),
            new Vector2(132f, 36f), "GAME RULES", 9f,
            () => OpenWorkflowEditor(PageId.HostSettings, PageId.HostOptions));
        GameObject contentTab = CreateButton("HostContentTab", new Vector2(144f, 60f),
            new Vector2(132f, 36f), "TEAMS & LOADOUTS", 9f,
            () => OpenWorkflowEditor(PageId.SetupContent, PageId.HostOptions));
        TintButton(setupTab, DashboardTheme.Orange, 0.25f);
        TintButton(rulesTab, DashboardTheme.ButtonBrown, 0.92f);
        TintButton(contentTab, DashboardTheme.Orange, 0.25f);

        CreatePanel("HostOptionsTable", new Vector2(0f, -66f), new Vector2(430f, 222f),
            DashboardTheme.Coffee, 0.98f);
        // The four summary rows sit 44 apart from 12 down to -120, inside the table panel that
        // spans from 45 to -177 around its centre of -66.
        CreateHostSummaryRow("HostSummarySetup", 12f, "ACTIVE SETUP",
            ShortLabel(MilsimModule.ActiveMatchTemplateName, 20), true);
        // Shows the per-team respawn token count only when tokens are enabled, and "OFF"
        // otherwise.
        CreateHostSummaryRow("HostSummaryLives", -32f, "SIDE LIVES",
            MilsimModule.RespawnTokensEnabled ? MilsimModule.RespawnTokensPerTeam.ToString() : "OFF", false);
        // The "0.##" format drops trailing zeros, so 30 prints as "30s" and 12.5 as "12.5s".
        CreateHostSummaryRow("HostSummaryCapture", -76f, "CAPTURE TIME",
            $"{MilsimModule.CaptureHoldSeconds:0.##}s", true);
        CreateHostSummaryRow("HostSummaryProtection", -120f, "SPAWN PROTECTION",
            $"{MilsimRules.SpawnProtectionSeconds:0.##}s", false);

        // A running session gets a stop button that goes through CreateConfirmButton with its own
        // key. Otherwise, a live line counts teams, objectives and spawns each time it is
        // evaluated.
        if (MilsimModule.SessionActive)
        {
            CreateConfirmButton("HostStopGame", new Vector2(0f, -222f), new Vector2(280f, 38f),
                "STOP GAME", 11f, "stop_game_from_host_options", () =>
            {
                MilsimModule.SetSessionActive(false, out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            });
        }
        else
        {
            CreateDynamicText("HostOptionsState", new Vector2(0f, -222f), new Vector2(500f, 42f),
                11f, TextAlignmentOptions.Center,
                () => $"{MilsimFactions.ActiveTeams.Count} TEAMS  •  {MilsimModule.Points.Count} OBJECTIVES  •  {MilsimModule.Respawns.Count} SPAWNS",
                DashboardTheme.TextDim);
        }

        CreateFeedbackBar(-282f);
    }
}
