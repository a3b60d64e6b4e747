/*
 * Builds two dashboard pages from the milsim team list and player roster. The first is a host
 * board with one flag per team, showing loadout and player counts, plus buttons that open the
 * content editors. The second is a player browser that lists one team's roster three rows at a
 * time. Both pages read the active teams and roster again on every build and keep their view state
 * in shared static fields such as the team filters and page indexes. Click handlers change that
 * state and then show the page again, so a page is rebuilt rather than patched in place.
 */
using Il2CppTMPro;
using DalvoRo.Modules.Milsim;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using MelonLoader;
using System;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Host board. It shows one flag per active team as a shortcut into that team's loadout
        /// editor, then three buttons for the pack, team registry and player editors.
        /// </summary>
        private static void BuildTeamsLoadoutHostBoardRefined()
        {
            CreatePageTitle("Teams & Loadout");
            // The teams are copied to an array once so the same snapshot drives both the flag row
            // and the "N ACTIVE" count on the registry button.
            var teams = MilsimFactions.ActiveTeams.ToArray();
            var roster = MilsimModule.GetRoster();

            CreateSectionLabel(new Vector2(-282f, 232f), "TEAM LOADOUTS");
            // With no active teams, a warning replaces the flag row; the hint text and the content
            // buttons are still drawn below it.
            if (teams.Length == 0)
            {
                CreateText("HostNoTeams", new Vector2(0f, 172f), new Vector2(500f, 56f), 15f, TextAlignmentOptions.Center,
                    "Create a team before editing loadouts.", DashboardTheme.HealthWarn);
            }
            else
            {
                // The callback receives each team with a position and size and draws one flag
                // choice. Its caption holds the team's preset count and the number of roster
                // entries on that team, for example "4 LOADOUTS\n3 PLAYERS".
                BuildCoalitionFlagRow("HostCoalitions", 172f, 82f, (team, position, size) =>
                {
                    var presetCount = MilsimLoadouts.GetPresetNames(team).Count;
                    var playerCount = roster.Count(entry => entry.Team == team);
                    CreateTeamFlagChoice(
                        $"HostTeamKits_{team}",
                        position,
                        size,
                        team,
                        $"{presetCount} LOADOUTS\n{playerCount} PLAYERS",
                        false,
                        () =>
                        {
                            // The team filter is set and the loadout page reset to 0 before
                            // opening the editor, so the editor starts on the first page of the
                            // chosen team.
                            _loadoutTeamFilter = team;
                            _loadoutPage = 0;
                            OpenWorkflowEditor(PageId.MilsimLoadout, PageId.SetupContent);
                        },
                        "UNASSIGNED");
                });
            }
            CreateText("HostTeamFlagHint", new Vector2(0f, 116f), new Vector2(500f, 24f), 10f, TextAlignmentOptions.Center,
                "PRESS A FLAG TO EDIT ALL LOADOUTS FOR THAT TEAM", DashboardTheme.TextDim);

            CreateSectionLabel(new Vector2(-282f, 78f), "CONTENT CONTROL");

            // The active pack name is passed through ShortLabel with a limit of 22 so it fits the
            // 500-wide button beside the fixed prefix.
            CreateBoardButton("RefinedContentPacks", new Vector2(0f, 28f), new Vector2(500f, 64f),
                $"CHOOSE LOADOUT PACK  |  {ShortLabel(MilsimLoadouts.ActivePackName, 22)}",
                DashIcon.Folder, () => OpenWorkflowEditor(PageId.MilsimPacks, PageId.SetupContent), 14f);
            CreateBoardButton("RefinedContentTeams", new Vector2(0f, -52f), new Vector2(500f, 64f),
                $"TEAM REGISTRY  |  {teams.Length} ACTIVE",
                DashIcon.Teams, () => OpenWorkflowEditor(PageId.MilsimFactionsPage, PageId.SetupContent), 14f);
            CreateBoardButton("RefinedContentPlayers", new Vector2(0f, -132f), new Vector2(500f, 64f),
                "PLAYERS & TEAM ROLES",
                DashIcon.Account, () => OpenWorkflowEditor(PageId.MilsimTeams, PageId.SetupContent), 14f);

            CreateFeedbackBar(-286f);
        }

        /// <summary>
        /// Player browser. It has a row of team flags, one paged table for the selected team, and
        /// action buttons that act on that selection.
        /// </summary>
        private static void BuildTeamBrowserBoard()
        {
            CreatePageTitle("PLAYERS");
            // MilsimTeam.None is appended last so unassigned players get their own flag. Because
            // the array always has at least that entry, teams[0] is always a valid fallback.
            var teams = MilsimFactions.ActiveTeams.Concat(new[] { MilsimTeam.None }).ToArray();
            // If the remembered filter names a team that is no longer active, it falls back to the
            // first flag.
            if (!teams.Contains(_teamBrowserFilter))
                _teamBrowserFilter = teams[0];
            var roster = MilsimModule.GetRoster();

            // Up to four flags use 124-wide chips, and more use 100. The step adds an 8 gap, so
            // five flags are placed 108 apart.
            var flagWidth = teams.Length <= 4 ? 124f : 100f;
            var flagStep = flagWidth + 8f;
            var flagPositions = SpreadPositions(teams.Length, flagStep);
            for (var index = 0; index < teams.Length; index++)
            {
                var team = teams[index];
                var count = roster.Count(entry => entry.Team == team);
                CreateTeamFlagChoice(
                    $"RosterFlag_{team}",
                    new Vector2(flagPositions[index], 218f),
                    new Vector2(flagWidth, 52f),
                    team,
                    count.ToString(),
                    _teamBrowserFilter == team,
                    () =>
                    {
                        _teamBrowserFilter = team;
                        // Switching teams resets the roster page so a page index from a larger
                        // team cannot carry over.
                        _teamBrowserPage = 0;
                        ShowPage(PageId.MilsimTeams);
                    },
                    "FREE");
            }

            CreatePanel("RefinedTeamTable", new Vector2(0f, 42f), new Vector2(534f, 244f), DashboardTheme.Coffee, 0.48f);
            // The flag chip is drawn only for a real team. Without it, the title moves left to
            // -142 and widens to 250 to fill the space.
            if (_teamBrowserFilter != MilsimTeam.None)
                CreateFlagChip(new Vector2(-218f, 144f), new Vector2(58f, 34f), _teamBrowserFilter);
            CreateText(
                "RefinedRosterTitle",
                new Vector2(_teamBrowserFilter == MilsimTeam.None ? -142f : -52f, 144f),
                new Vector2(_teamBrowserFilter == MilsimTeam.None ? 250f : 238f, 28f),
                13f,
                TextAlignmentOptions.Left,
                _teamBrowserFilter == MilsimTeam.None ? "<b>UNASSIGNED PLAYERS</b>" : "<b>TEAM ROSTER</b>",
                DashboardTheme.TextWhite);

            CreateText("RefinedRosterColumnKit", new Vector2(68f, 144f), new Vector2(150f, 26f), 10f, TextAlignmentOptions.Center,
                "LOADOUT", DashboardTheme.TextDim);
            CreateText("RefinedRosterColumnRole", new Vector2(198f, 144f), new Vector2(110f, 26f), 10f, TextAlignmentOptions.Center,
                "ROLE", DashboardTheme.TextDim);

            // Descending order on the bool puts squad leaders (true) first. Names then order
            // entries within leaders and within everyone else.
            var teamMembers = roster
                .Where(entry => entry.Team == _teamBrowserFilter)
                .OrderByDescending(entry => entry.IsSquadLeader)
                .ThenBy(entry => entry.Name)
                .ToList();
            const int pageSize = 3;
            // ClampPage keeps the stored page in range after the roster shrinks. For example, with
            // 7 members page 2 skips 6 and shows the single last entry.
            _teamBrowserPage = ClampPage(_teamBrowserPage, teamMembers.Count, pageSize);
            var pageEntries = teamMembers.Skip(_teamBrowserPage * pageSize).Take(pageSize).ToList();
            // Rows sit at y 92, 34 and -24, stepping down 58 each time.
            var rowY = 92f;
            for (var rowIndex = 0; rowIndex < pageEntries.Count; rowIndex++)
            {
                var entry = pageEntries[rowIndex];
                var kit = string.IsNullOrWhiteSpace(entry.LoadoutName) ? "NO LOADOUT" : entry.LoadoutName;
                // The button has an empty label because the name, badge, flag, loadout and status
                // texts are drawn on top of it as separate elements.
                var row = CreateButton(
                    $"RefinedRosterRow_{rowIndex}",
                    new Vector2(0f, rowY),
                    new Vector2(508f, 50f),
                    "",
                    13f,
                    () =>
                    {
                        SelectRosterPlayer(entry);
                        ShowPage(PageId.MilsimPlayerEdit);
                    });
                // A selected row is tinted at 0.32. An unselected squad leader gets a lighter 0.2
                // tint below, so the selection highlight stays the stronger one.
                var rowSelected = entry.PlatformId == _selectedRosterPlayerId;
                if (rowSelected)
                    TintButton(row, entry.Team.TeamColor(), 0.32f);

                if (entry.IsSquadLeader)
                {
                    CreateColorRect(
                        $"RefinedRosterLeaderBadge_{rowIndex}",
                        new Vector2(-192f, rowY),
                        new Vector2(108f, 28f),
                        DashboardTheme.Orange,
                        0.94f);
                    CreateText(
                        $"RefinedRosterLeaderBadgeText_{rowIndex}",
                        new Vector2(-192f, rowY),
                        new Vector2(102f, 20f),
                        10.5f,
                        TextAlignmentOptions.Center,
                        "<b>SQUAD LEADER</b>",
                        DashboardTheme.PanelDark);
                    if (!rowSelected)
                    {
                        TintButton(row, entry.Team.TeamColor(), 0.2f);
                    }
                }

                // The flag chip sits right of the leader badge for leaders, or at the far left
                // otherwise.
                var hasFlag = !string.IsNullOrEmpty(entry.FlagCode);
                if (hasFlag)
                {
                    CreateFlagChipRaw(
                        new Vector2(entry.IsSquadLeader ? -122f : -236f, rowY),
                        new Vector2(28f, 18f),
                        entry.FlagCode!,
                        entry.FlagCode!.ToUpperInvariant(),
                        entry.Team.TeamColor());
                }
                // These three tables shrink the name area to make room for the badge and flag. A
                // leader with a flag gets x -55, width 96 and 10 characters, while a plain row
                // without a flag gets x -141, width 210 and 17 characters.
                var nameX = entry.IsSquadLeader
                    ? hasFlag ? -55f : -70f
                    : hasFlag ? -124f : -141f;
                var nameWidth = entry.IsSquadLeader
                    ? hasFlag ? 96f : 126f
                    : hasFlag ? 176f : 210f;
                var nameChars = entry.IsSquadLeader
                    ? hasFlag ? 10 : 12
                    : hasFlag ? 15 : 17;
                CreateText(
                    $"RefinedRosterName_{rowIndex}",
                    new Vector2(nameX, rowY),
                    new Vector2(nameWidth, 30f),
                    14f,
                    TextAlignmentOptions.Left,
                    "<b>" + ShortLabel(entry.Name, nameChars) + "</b>" + (entry.IsLocal ? "  •  YOU" : ""),
                    DashboardTheme.TextWhite);
                CreateText(
                    $"RefinedRosterKit_{rowIndex}",
                    new Vector2(68f, rowY),
                    new Vector2(150f, 30f),
                    11f,
                    TextAlignmentOptions.Center,
                    ShortLabel(kit, 14),
                    DashboardTheme.TextDim);
                // Unassigned players always read "NEEDS TEAM". Others show ready or waiting, with
                // a LEADER prefix for squad leaders.
                var status = entry.Team == MilsimTeam.None
                    ? "NEEDS TEAM"
                    : entry.IsSquadLeader
                        ? (entry.IsReady ? "LEADER • READY" : "LEADER • WAIT")
                        : (entry.IsReady ? "READY" : "WAITING");
                // Colour checks IsReady first, so a ready entry is green whatever its text.
                // Otherwise an unassigned entry is critical and any other entry is a warning.
                CreateText(
                    $"RefinedRosterStatus_{rowIndex}",
                    new Vector2(198f, rowY),
                    new Vector2(110f, 30f),
                    9f,
                    TextAlignmentOptions.Center,
                    status,
                    entry.IsReady
                        ? DashboardTheme.HealthGood
                        : entry.Team == MilsimTeam.None ? DashboardTheme.HealthCrit : DashboardTheme.HealthWarn);
                rowY -= 58f;
            }

            // The empty message is placed independently of the row loop, which draws nothing when
            // the list is empty.
            if (teamMembers.Count == 0)
            {
                CreateText("RefinedTeamEmpty", new Vector2(0f, 30f), new Vector2(500f, 50f), 15f, TextAlignmentOptions.Center,
                    "No players in this view.", DashboardTheme.TextDim);
            }
            // The pager stores the chosen page and rebuilds this page to show it.
            CreatePager("RefinedTeamBrowser", _teamBrowserPage, teamMembers.Count, pageSize, -98f, page =>
            {
                _teamBrowserPage = page;
                ShowPage(PageId.MilsimTeams);
            });

            CreateButton("RefinedAutoAssign", new Vector2(-170f, -166f), new Vector2(158f, 48f), "AUTO ASSIGN", 10.5f, () =>
            {
                // Auto assign runs only after the administration confirmation. The result message
                // goes into _feedback, and the page is shown again in a way that keeps that
                // message.
                if (!ConfirmAdministration("auto_assign_teams")) return;
                MilsimModule.AutoAssignTeams(out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimTeams);
            });
            CreateButton("RefinedTeamRegistry", new Vector2(0f, -166f), new Vector2(158f, 48f), "EDIT TEAMS", 10.5f,
                () => OpenWorkflowEditor(PageId.MilsimFactionsPage, PageId.MilsimTeams));
            CreateButton("RefinedTeamKits", new Vector2(170f, -166f), new Vector2(158f, 48f), "TEAM LOADOUTS", 10f, () =>
            {
                // Loadouts need a concrete team, so with the unassigned flag selected the button
                // only shows a message and stays on this page.
                if (_teamBrowserFilter == MilsimTeam.None)
                {
                    _feedback = "Select a team flag first";
                    UpdateFeedbackText();
                    return;
                }
                _loadoutTeamFilter = _teamBrowserFilter;
                OpenWorkflowEditor(PageId.MilsimLoadout, PageId.MilsimTeams);
            });
            CreateButton("RefinedTeamAvatars", new Vector2(-126f, -226f), new Vector2(242f, 48f), "TEAM AVATARS", 10.5f, () =>
            {
                // With the unassigned flag selected, the avatar and vehicle pages keep whatever
                // team filter they had before.
                if (_teamBrowserFilter != MilsimTeam.None)
                    _avatarTeamFilter = _teamBrowserFilter;
                ShowPage(PageId.MilsimTeamAvatars);
            });
            CreateButton("RefinedTeamVehicles", new Vector2(126f, -226f), new Vector2(242f, 48f), "TEAM VEHICLES", 10.5f, () =>
            {
                if (_teamBrowserFilter != MilsimTeam.None)
                    _vehicleTeamFilter = _teamBrowserFilter;
                OpenWorkflowEditor(PageId.MilsimFactionVehicles, PageId.MilsimTeams);
            });
            // Freezing is offered only to someone who can edit server setup, and only while no
            // session is running.
            if (MilsimModule.CanEditServerSetup && !MilsimModule.SessionActive)
            {
                var frozen = MilsimModule.PlayersFrozen;
                TintButton(CreateButton("RefinedFreezeAll", new Vector2(0f, -256f), new Vector2(420f, 34f),
                        frozen ? "<b>UNFREEZE ALL PLAYERS</b>" : "FREEZE ALL PLAYERS", 12f, () =>
                        {
                            // The handler toggles the module's current state at click time rather
                            // than the frozen value captured when the button was built.
                            MilsimModule.SetPlayersFrozen(!MilsimModule.PlayersFrozen, out _feedback);
                            ShowPagePreservingFeedback(PageId.MilsimTeams);
                        }),
                    frozen ? DashboardTheme.HealthCrit : DashboardTheme.ButtonBrown, frozen ? 0.4f : 0.74f);
            }

            // The feedback bar is placed below the freeze button position, at -292.
            CreateFeedbackBar(-292f);
        }
    }
}
