/*
 * Builds the Game-section dashboard pages: the host's setup checklist, the player lobby, the live
 * menus for host and player, the pre-start review and the saved-setups list. Each Build method
 * reads match state from MilsimModule, MilsimLoadouts and FusionSyncModule once, then lays widgets
 * out at fixed coordinates, so labels, counts and tints stay as they were until the page is built
 * again. Button callbacks call back into MilsimModule, write its result message into the shared
 * _feedback field, and then re-show a page so it reflects the change. _matchTemplatePage holds the
 * saved-setups list position between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using UnityEngine;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Host checklist shown before a match starts: four numbered steps that each open their own
    /// editor page, plus a start button whose label and tint follow the readiness check made at
    /// build time.
    /// </summary>
    private static void BuildGameHostSetup()
    {
        CreatePageTitle("SETUP");

        var roster = MilsimModule.GetRoster();
        // readyTeams counts players assigned to any team, not teams, and readyPlayers counts those
        // who are also ready. For example, a roster of 4 with 3 assigned and 2 of them ready gives
        // "3 ON A TEAM • 2 READY".
        int readyTeams = roster.Count(player => player.Team != MilsimTeam.Unassigned);
        int readyPlayers = roster.Count(player => player.Team != MilsimTeam.Unassigned && player.IsReady);
        // Evaluated once here. It sets the start button's label and tint and the colour of the
        // readiness text, while its message is shown as the HostReadiness line below.
        bool canStart = MilsimModule.GetStartReadiness(out string readiness);
        CreateText("HostSetupHint", new Vector2(0f, 211f), new Vector2(540f, 30f), 12f, TextAlignmentOptions.Center,
            $"Using <b>{ShortLabel(MilsimModule.ActiveMatchTemplateName, 24)}</b>. Change only what you need.",
            DashboardTheme.TextDim);

        CreateButton("SavedGame", new Vector2(0f, 168f), new Vector2(420f, 40f), "LOAD OR SAVE A SETUP",
            13f, () => OpenSetupTemplates(PageId.Game));

        // The steps sit 60 units apart (108, 48, -12, -72). Only step 4 changes colour, turning
        // HealthGood once at least one player is on a team.
        CreateSetupStep(1, 108f, "TEAMS & LOADOUTS",
            $"{MilsimFactions.ActiveTeams.Count} TEAMS  •  {ShortLabel(MilsimLoadouts.ActivePackName, 15)}", DashboardTheme.Orange, PageId.SetupContent);
        CreateSetupStep(2, 48f, "MAP SETUP",
            $"{MilsimModule.Points.Count} CAPTURE POINTS  •  {MilsimModule.Respawns.Count} TEAM SPAWNS", DashboardTheme.Orange, PageId.SetupWorld);
        CreateSetupStep(3, -12f, "GAME RULES",
            "LIVES, TIMERS, MEDICAL AND CLEANUP", DashboardTheme.Orange, PageId.HostSettings);
        CreateSetupStep(4, -72f, "PLAYERS",
            readyTeams == 0 ? "WAITING FOR PLAYERS" : $"{readyTeams} ON A TEAM  •  {readyPlayers} READY", readyTeams > 0 ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn, PageId.MilsimTeams);

        TintButton(CreateButton("HostStartGame", new Vector2(0f, -146f), new Vector2(460f, 60f),
            canStart ? "<b>START GAME</b>" : "CHECK WHAT IS MISSING", 18f, () =>
        {
            // Readiness is checked again at click time because the page's canStart was captured
            // when the page was built and may be out of date. If the match is still not ready, the
            // overview editor opens with Game as the page to return to, and the match does not
            // start.
            if (MilsimModule.GetStartReadiness(out _))
            {
                // The module's result message lands in _feedback before the Game page is shown
                // again.
                MilsimModule.SetSessionActive(true, out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            }
            else
            {
                OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game);
            }
        }), canStart ? DashboardTheme.HealthGood : DashboardTheme.HealthCrit, canStart ? 0.44f : 0.18f);
        CreateText("HostReadiness", new Vector2(0f, -200f), new Vector2(520f, 36f), 12f, TextAlignmentOptions.Center,
            readiness, canStart ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
        CreateText("HostCleanupNote", new Vector2(0f, -238f), new Vector2(520f, 28f), 11f, TextAlignmentOptions.Center,
            "Map cleanup on start: " + MilsimModule.GetCleanupModeLine(), DashboardTheme.TextDim);

        CreateFeedbackBar(-292f);
    }

    /// <summary>
    /// Non-host lobby. The player takes three steps in order: team, loadout, then ready. Each label
    /// is worked out from the local player's state when the page is built.
    /// </summary>
    private static void BuildGamePlayerLobby()
    {
        CreatePageTitle("Join Match");
        var team = MilsimModule.GetLocalTeam();
        string loadout = MilsimModule.GetLocalLoadoutName();
        bool teamReady = team != MilsimTeam.Unassigned;
        // A loadout only counts as ready when there is a team, the name is not blank, and the
        // named preset has at least one item for that team.
        bool loadoutReady = teamReady && !string.IsNullOrWhiteSpace(loadout) && MilsimLoadouts.GetPresetItemCount(loadout, team) > 0;
        CreateText("LobbyHint", new Vector2(0f, 211f), new Vector2(540f, 32f), 13f, TextAlignmentOptions.Center,
            "Pick a team and loadout. The host starts the game.", DashboardTheme.TextDim);

        CreateSectionLabel(new Vector2(-282f, 157f), teamReady ? "1. TEAM  ✓" : "1. PICK A TEAM");
        CreatePlayerTeamPicker(108f);

        // The label function reads the loadout name again each time it is called, unlike the
        // static texts on this page. The tint is still fixed from loadoutReady at build time.
        TintButton(CreateDynamicButton("LobbyLoadout", new Vector2(0f, 19f), new Vector2(540f, 56f), 15f, () =>
        {
            string selected = MilsimModule.GetLocalLoadoutName();
            return string.IsNullOrWhiteSpace(selected) ? "2. CHOOSE LOADOUT  >" : $"LOADOUT • <b>{ShortLabel(selected, 24)}</b>  >";
        }, () =>
        {
            // Without a team the selector does not open. The message is written to _feedback and
            // shown right away with UpdateFeedbackText.
            if (MilsimModule.GetLocalTeam() == MilsimTeam.Unassigned) { _feedback = "Choose a team first"; UpdateFeedbackText(); return; }
            OpenLoadoutSelector(PageId.Game);
        }), loadoutReady ? DashboardTheme.HealthGood : DashboardTheme.Orange, loadoutReady ? 0.25f : 0.18f);

        bool ready = MilsimModule.IsLocalReady();
        TintButton(CreateButton("LobbyReady", new Vector2(0f, -62f), new Vector2(420f, 62f),
            ready ? "<b>READY — WAITING FOR HOST</b>" : "3. READY UP", 19f, () =>
            {
                // Toggles from the current ready state read at click time, not from the captured
                // ready value, so a stale page still flips the real state.
                MilsimModule.SetLocalReady(!MilsimModule.IsLocalReady(), out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            }), ready ? DashboardTheme.HealthGood : DashboardTheme.Orange, ready ? 0.46f : 0.22f);
        // Message priority: the ready state wins, then a missing team, then a missing loadout, and
        // otherwise the player is prompted to ready up.
        CreateText("LobbyState", new Vector2(0f, -128f), new Vector2(520f, 48f), 13f, TextAlignmentOptions.Center,
            ready ? "You are done. Changing team or loadout makes you unready." :
            !teamReady ? "Pick a team first." : !loadoutReady ? "Now choose a loadout." : "Press READY UP and wait for the host.",
            ready ? DashboardTheme.HealthGood : DashboardTheme.TextDim);

        CreateSmallButton(new Vector2(-135f, -200f), "GAME INFO", () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game));
        CreateSmallButton(new Vector2(135f, -200f), "PLAYERS", () => ShowPage(PageId.Fusion));
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Host menu during a live match: roster, point and spawn counts, shortcut cards into the
    /// editors, each returning to Game, and a confirmed stop button.
    /// </summary>
    private static void BuildGameLiveHost()
    {
        CreatePageTitle("Host Menu");
        var roster = MilsimModule.GetRoster();
        CreateMetricChip(new Vector2(-180f, 198f), "PLAYERS", roster.Count.ToString(), DashboardTheme.Orange);
        CreateMetricChip(new Vector2(0f, 198f), "POINTS", MilsimModule.Points.Count.ToString(), DashboardTheme.HealthGood);
        CreateMetricChip(new Vector2(180f, 198f), "SPAWNS", MilsimModule.Respawns.Count.ToString(), DashboardTheme.TextWhite);

        CreateFeatureCard(new Vector2(0f, 108f), new Vector2(540f, 88f), "GAME", "capture points, teams and progress", DashIcon.Overview,
            () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game), emphasized: true);
        CreateFeatureCard(new Vector2(-137f, 2f), new Vector2(258f, 100f), "PLAYERS", "teams and squad leaders", DashIcon.Teams,
            () => OpenWorkflowEditor(PageId.MilsimTeams, PageId.Game));
        CreateFeatureCard(new Vector2(137f, 2f), new Vector2(258f, 100f), "MAP", "points and team spawns", DashIcon.Objective,
            () => OpenWorkflowEditor(PageId.SetupWorld, PageId.Game));
        CreateFeatureCard(new Vector2(-137f, -110f), new Vector2(258f, 100f), "RULES", "live match settings", DashIcon.Settings,
            () => OpenWorkflowEditor(PageId.HostSettings, PageId.Game));
        // The action runs through a confirm button keyed "stop_live_match". On confirm the session
        // is set inactive and the Game page is rebuilt.
        CreateConfirmButton("StopLiveMatch", new Vector2(137f, -110f), new Vector2(258f, 100f),
            "STOP GAME", 17f, "stop_live_match", () => { MilsimModule.SetSessionActive(false, out _feedback); ShowPagePreservingFeedback(PageId.Game); });

        CreateSmallButton(new Vector2(-135f, -196f), "MY LOADOUT", () => OpenLoadoutSelector(PageId.Game));
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Menu for a player during a live match: team, lives and loadout chips, shortcuts to the
    /// overview and loadout selector, and a button to return to the team spawn.
    /// </summary>
    private static void BuildGameLivePlayer()
    {
        CreatePageTitle("In-Game Menu");
        var team = MilsimModule.GetLocalTeam();
        string loadout = MilsimModule.GetLocalLoadoutName();
        // When respawn tokens are off, lives show as "∞". Otherwise the count is the local team's
        // token total.
        string lives = MilsimRules.RespawnTokensEnabled ? MilsimModule.GetTeamTokens(team).ToString() : "∞";

        CreateMetricChip(new Vector2(-180f, 198f), "TEAM", team == MilsimTeam.Unassigned ? "NONE" : ShortLabel(team.Tag(), 10), team.TeamColor());
        CreateMetricChip(new Vector2(0f, 198f), "LIVES", lives, DashboardTheme.HealthGood);
        // A blank loadout name is shown as "AUTO", cut down to 12 characters like any other name.
        CreateMetricChip(new Vector2(180f, 198f), "LOADOUT", ShortLabel(string.IsNullOrWhiteSpace(loadout) ? "AUTO" : loadout, 12), DashboardTheme.Orange);

        CreateFeatureCard(new Vector2(-137f, 2f), new Vector2(258f, 100f), "MAP & SCORE", "capture points and teams", DashIcon.Overview,
            () => OpenWorkflowEditor(PageId.MilsimOverview, PageId.Game));
        CreateFeatureCard(new Vector2(137f, 2f), new Vector2(258f, 100f), "MY LOADOUT", "change kit during the game", DashIcon.Loadout,
            () => OpenLoadoutSelector(PageId.Game));
        TintButton(CreateButton("LiveGoToSpawn", new Vector2(0f, -110f), new Vector2(420f, 60f),
            "<b>RETURN TO TEAM SPAWN</b>", 19f, () =>
        {
            MilsimModule.ReturnToTeamSpawnWithLoadout(out _feedback);
            _nextStatusRefresh = 0f;
        }), DashboardTheme.Orange, 0.38f);
        CreateText("LiveHint", new Vector2(0f, -172f), new Vector2(520f, 38f), 12f, TextAlignmentOptions.Center,
            "Your loadout is issued on deployment and respawn.", DashboardTheme.TextDim);
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Review page before starting. Each row reports one requirement in green (OK) or red (FIX) and
    /// opens the editor that handles it.
    /// </summary>
    private static void BuildSetupReview()
    {
        CreatePageTitle("Lobby");
        var roster = MilsimModule.GetRoster();
        var assigned = roster.Where(player => player.Team != MilsimTeam.Unassigned).ToList();
        int readyAssigned = assigned.Count(player => player.IsReady);
        int unassigned = roster.Count(player => player.Team == MilsimTeam.Unassigned);
        // Counts assigned players whose selected preset has no items for their team. Unassigned
        // players are not checked here.
        int emptyLoadouts = assigned.Count(player => MilsimLoadouts.GetPresetItemCount(player.LoadoutName, player.Team) <= 0);
        bool canStart = MilsimModule.GetStartReadiness(out string canStartReason);

        CreateText("ReviewSummary", new Vector2(0f, 208f), new Vector2(540f, 42f), 13f, TextAlignmentOptions.Center, canStartReason,
            canStart ? DashboardTheme.HealthGood : DashboardTheme.HealthCrit);
        bool network = FusionSyncModule.NetworkActive;
        // Without an active network session, PLAYERS and READY show "LOCAL TEST" and are marked
        // good whatever the counts are.
        CreateReviewRow(145f, "PLAYERS", !network ? "LOCAL TEST" : unassigned > 0 ? $"{unassigned} STILL NEED A TEAM" : $"{assigned.Count} ASSIGNED", !network || unassigned == 0, PageId.MilsimTeams);
        // With networking on, the row is green only when every assigned player is ready. For
        // example, 4 of 5 gives "4 OF 5 READY" in red, and 0 of 0 counts as green.
        CreateReviewRow(91f, "READY", network ? $"{readyAssigned} OF {assigned.Count} READY" : "LOCAL TEST", !network || readyAssigned == assigned.Count, PageId.MilsimTeams);
        CreateReviewRow(37f, "LOADOUTS", emptyLoadouts == 0 ? "ALL SELECTED LOADOUTS HAVE GEAR" : $"{emptyLoadouts} EMPTY {Plural(emptyLoadouts, "LOADOUT", "LOADOUTS")}", emptyLoadouts == 0, PageId.SetupContent);
        CreateReviewRow(-17f, "TEAM SPAWNS", $"{MilsimModule.Respawns.Count} PLACED", HasRequiredSpawns(assigned), PageId.SetupWorld);
        // Objectives are optional, so this row is always marked good, even with no points placed.
        CreateReviewRow(-71f, "OBJECTIVES", MilsimModule.Points.Count > 0 ? $"{MilsimModule.Points.Count} PLACED" : "NONE  •  OPTIONAL", true, PageId.SetupWorld);

        TintButton(CreateButton("FinalStartMatch", new Vector2(0f, -151f), new Vector2(420f, 64f),
            canStart ? "<b>START GAME</b>" : "FIX THE RED STEPS ABOVE", 18f, () =>
            {
                MilsimModule.SetSessionActive(true, out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            }), canStart ? DashboardTheme.HealthGood : DashboardTheme.HealthCrit, canStart ? 0.44f : 0.18f);
        CreateText("StartExplain", new Vector2(0f, -211f), new Vector2(520f, 40f), 12f, TextAlignmentOptions.Center,
            "Start deploys everyone and issues the loadout they selected.\nMap cleanup: " + MilsimModule.GetCleanupModeLine(), DashboardTheme.TextDim);

        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// A spawn with Team Unassigned in the current scene counts as shared and covers every team.
    /// Without one, each distinct team among assigned players needs its own spawn in the current
    /// scene. For example, with Red and Blue assigned and only a Red spawn, the result is false. An
    /// empty assigned list gives true.
    /// </summary>
    private static bool HasRequiredSpawns(List<MilsimRosterEntry> assigned)
    {
        bool shared = MilsimModule.Respawns.Any(spawn => spawn.Team == MilsimTeam.Unassigned && spawn.LevelName == MilsimModule.CurrentSceneName);
        return assigned.Select(player => player.Team).Distinct().All(team => shared || MilsimModule.Respawns.Any(spawn => spawn.Team == team && spawn.LevelName == MilsimModule.CurrentSceneName));
    }

    /// <summary>
    /// The row is an empty-text button. The label and status texts are made its children, so their
    /// positions are relative to the row. Object names are built from label, so each label on a
    /// page needs to be unique.
    /// </summary>
    private static void CreateReviewRow(float y, string label, string status, bool good, PageId target)
    {
        Color color = good ? DashboardTheme.HealthGood : DashboardTheme.HealthCrit;
        var row = CreateButton("Review_" + label, new Vector2(0f, y), new Vector2(540f, 46f), "", 13f, () => OpenWorkflowEditor(target, PageId.Game));
        TintButton(row, color, 0.13f);
        CreateText("ReviewLabel_" + label, new Vector2(-154f, 0f), new Vector2(200f, 28f), 14f, TextAlignmentOptions.Left, $"<b>{label}</b>", DashboardTheme.TextWhite, row.transform);
        CreateText("ReviewStatus_" + label, new Vector2(114f, 0f), new Vector2(280f, 28f), 11f, TextAlignmentOptions.Right, (good ? "OK" : "FIX") + "  •  " + status, color, row.transform);
    }

    /// <summary>
    /// Lists saved match templates three per page, with load and delete actions, and offers to save
    /// the current setup under a typed name.
    /// </summary>
    private static void BuildSetupTemplates()
    {
        CreatePageTitle("Saved Setups");
        CreateText("TemplateHint", new Vector2(0f, 218f), new Vector2(540f, 32f), 12f, TextAlignmentOptions.Center,
            "Load a previous setup instead of building the same game again.", DashboardTheme.TextDim);

        // Opens the keyboard with an empty start value, Setup name as its title, SetupTemplates as
        // the page to return to, and 28 as its numeric limit. The callback returns whether the
        // save succeeded.
        CreateButton("SaveNamedSetup", new Vector2(0f, 172f), new Vector2(420f, 46f), "SAVE THIS SETUP AS...", 15f, () => OpenKeyboard("Setup name", "", PageId.SetupTemplates, 28,
            value =>
            {
                bool saved = MilsimModule.SaveMatchTemplate(value, out _feedback);
                if (saved)
                {
                    // After a successful save the list returns to the first page, built anew so
                    // it lists the saved setup.
                    _matchTemplatePage = 0;
                    InvalidateCachedPage(PageId.SetupTemplates);
                }
                return saved;
            }));

        const int templatesPerPage = 3;
        var allTemplates = MilsimModule.GetMatchTemplateSummaries().ToList();
        // The stored page is clamped against the current total before slicing. For example, with 7
        // setups on page 2, the slice skips 6 and shows the seventh alone.
        _matchTemplatePage = ClampPage(_matchTemplatePage, allTemplates.Count, templatesPerPage);
        var templates = allTemplates.Skip(_matchTemplatePage * templatesPerPage).Take(templatesPerPage).ToList();
        // The placeholder appears whenever the slice is empty, which includes the case of no saved
        // setups at all.
        if (templates.Count == 0)
        {
            CreatePanel("NoTemplates", new Vector2(0f, 40f), new Vector2(540f, 150f), DashboardTheme.Coffee, 0.34f);
            CreateText("NoTemplatesText", new Vector2(0f, 40f), new Vector2(500f, 76f), 16f, TextAlignmentOptions.Center,
                "No saved setups yet.\nYour current setup is kept as Last Setup.", DashboardTheme.TextDim);
        }

        // Rows step down 82 units, so the three slots sit at y = 100, 18 and -64.
        float y = 100f;
        for (int index = 0; index < templates.Count; index++)
        {
            var template = templates[index];
            // Copied into a local for each row, so that row's load and delete closures act on that
            // row's own template.
            string name = template.Name;
            CreatePanel($"Template_{index}", new Vector2(0f, y), new Vector2(540f, 74f), DashboardTheme.Coffee, 0.48f);
            // The accent bar is green for the template whose name matches the active template,
            // ignoring case, and orange for the rest.
            CreateDivider(new Vector2(-265f, y), new Vector2(6f, 56f),
                string.Equals(name, MilsimModule.ActiveMatchTemplateName, StringComparison.OrdinalIgnoreCase) ? DashboardTheme.HealthGood : DashboardTheme.Orange, 0.95f);
            CreateText($"TemplateName_{index}", new Vector2(-126f, y + 15f), new Vector2(250f, 26f), 16f, TextAlignmentOptions.Left, $"<b>{ShortLabel(name, 22)}</b>", DashboardTheme.TextWhite);
            CreateText($"TemplateMeta_{index}", new Vector2(-126f, y - 14f), new Vector2(250f, 26f), 11f, TextAlignmentOptions.Left,
                $"{ShortLabel(template.Scene, 12)} • {template.Factions} teams • {template.Objectives} obj • {template.Spawns} spawns", DashboardTheme.TextDim);
            CreateButton($"LoadTemplate_{index}", new Vector2(100f, y), new Vector2(112f, 44f), "LOAD", 14f,
                () =>
                {
                    MilsimModule.LoadMatchTemplate(name, out _feedback);
                    ShowPagePreservingFeedback(PageId.SetupTemplates);
                });
            // The "Last Setup" entry, matched ignoring case, gets no delete button.
            if (!string.Equals(name, "Last Setup", StringComparison.OrdinalIgnoreCase))
            {
                // The confirm key includes the template name, so each row's delete has its own
                // confirmation key.
                CreateConfirmButton($"DeleteTemplate_{index}", new Vector2(215f, y), new Vector2(94f, 44f), "DELETE", 11f,
                    "delete_template_" + name, () =>
                    {
                        MilsimModule.DeleteMatchTemplate(name, out _feedback);
                        ShowPagePreservingFeedback(PageId.SetupTemplates);
                    });
            }
            y -= 82f;
        }

        CreatePager("TemplatePager", _matchTemplatePage, allTemplates.Count, templatesPerPage, -162f,
            page => { _matchTemplatePage = page; ShowPage(PageId.SetupTemplates); });
        CreateFeedbackBar(-286f);
    }
}
