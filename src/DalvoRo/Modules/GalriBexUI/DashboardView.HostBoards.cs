/*
 * Builds five dashboard pages by placing panels, text, dividers and buttons at fixed coordinates
 * through helpers elsewhere in the partial class: host setup, teams and loadouts, a game overview,
 * account pairing, and credits. Each builder reads the Milsim, Fusion and cloud sync module state
 * once when it runs, so ordinary labels, colours and counts reflect that moment. Only
 * CreateDynamicText receives a delegate in place of a fixed string. Buttons move between pages
 * through OpenWorkflowEditor, which takes a target page and a second page, or through ShowPage.
 * Messages go into the shared _feedback field and are shown by UpdateFeedbackText or the feedback
 * bar that most boards add last.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using Il2CppTMPro;
using UnityEngine;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Draws one label/value row on a 404×38 panel. Each child element is named by suffixing the
    /// row name. With alternate true the panel is ButtonBrown at 0.72 alpha, otherwise
    /// ButtonBrownHot at 0.54, so rows given alternating flags come out striped. The value is cut
    /// by ShortLabel to 18.
    /// </summary>
    private static void CreateHostSummaryRow(string name, float y, string label, string value, bool alternate)
    {
        CreatePanel(name, new Vector2(0f, y), new Vector2(404f, 38f),
            alternate ? DashboardTheme.ButtonBrown : DashboardTheme.ButtonBrownHot, alternate ? 0.72f : 0.54f);
        CreateText(name + "_Label", new Vector2(-104f, y), new Vector2(180f, 26f), 10.5f,
            TextAlignmentOptions.Left, label, DashboardTheme.TextWhite);
        CreateText(name + "_Value", new Vector2(119f, y), new Vector2(150f, 26f), 10.5f,
            TextAlignmentOptions.Right, ShortLabel(value, 18), DashboardTheme.TextDim);
    }
    private static void BuildHostSetupBoard()
    {
        CreatePageTitle("SETUP");
        // The denial replaces the board only when setup editing is not allowed and a network
        // session is active. Offline, the full board is built whatever CanEditServerSetup says.
        // The early return also skips the feedback bar.
        if (!MilsimModule.CanEditServerSetup && FusionSyncModule.NetworkActive)
        {
            CreateText("HostSetupDenied", new Vector2(0f, 32f), new Vector2(510f, 90f), 18f,
                TextAlignmentOptions.Center, "Only the Fusion lobby host or a co-host can run setup.",
                DashboardTheme.HealthWarn);
            return;
        }
        // Each editor opened from this board passes HostSetup as its second page. The content
        // board passes SetupContent, and the account page passes AccountPairing.
        CreateBoardButton("HostSetSpawns", new Vector2(-132f, 106f), new Vector2(238f, 154f),
            "SET SPAWNS", DashIcon.Spawn,
            () => OpenWorkflowEditor(PageId.MilsimRespawns, PageId.HostSetup), 16f);
        CreateBoardButton("HostSetObjectives", new Vector2(132f, 106f), new Vector2(238f, 154f),
            "SET OBJECTIVE", DashIcon.Objective,
            () => OpenWorkflowEditor(PageId.MilsimPoints, PageId.HostSetup), 15f);
        CreateBoardButton("HostTeamsBrowser", new Vector2(-132f, -78f), new Vector2(238f, 154f),
            "TEAMS BROWSER", DashIcon.Teams,
            () => OpenWorkflowEditor(PageId.MilsimTeams, PageId.HostSetup), 15f);
        // Readiness is checked once, at build time. The message is shown only when the game is not
        // ready.
        bool ready = MilsimModule.GetStartReadiness(out string readinessMessage);
        // Starting a game is gated by CanManage, a separate check from the CanEditServerSetup gate
        // on the board. The lambda captures this local, so a change in host rights after the build
        // is not seen until the board is rebuilt.
        bool trueHost = MilsimModule.CanManage;
        // If a session is running, the label is always GAME RUNNING. The tint is brown when ready
        // or running, and grey otherwise. Alpha follows only readiness, so a running session that
        // is not ready shows brown at 0.38 while a ready one shows 0.95.
        TintButton(CreateBoardButton(
            "HostStartGameBoard", new Vector2(132f, -78f), new Vector2(238f, 154f),
            MilsimModule.SessionActive ? "GAME RUNNING" : trueHost ? "START GAME" : "HOST STARTS GAME", DashIcon.Play,
            () =>
            {
                // SessionActive is read again at click time, so a game started after the build
                // sends the player to the overview editor.
                if (MilsimModule.SessionActive)
                {
                    OpenWorkflowEditor(PageId.MilsimOverview, PageId.HostSetup);
                    return;
                }
                if (!trueHost)
                {
                    // Without host rights, the click only writes feedback and the page stays as it
                    // is.
                    _feedback = "Only the real Fusion host can start the game";
                    UpdateFeedbackText();
                    return;
                }
                // SetSessionActive writes its message straight into _feedback through the out
                // parameter. The page then switches to Game through ShowPagePreservingFeedback,
                // not the ShowPage used elsewhere.
                MilsimModule.SetSessionActive(true, out _feedback);
                ShowPagePreservingFeedback(PageId.Game);
            },
            17f),
            ready || MilsimModule.SessionActive ? DashboardTheme.ButtonBrown : DashboardTheme.OutlineGray,
            ready ? 0.95f : 0.38f);
        CreateText("HostSetupNotes", new Vector2(0f, -218f), new Vector2(510f, 58f), 11f,
            TextAlignmentOptions.Center,
            ready ? "SETUP COMPLETE — THE GAME CAN START" : readinessMessage.ToUpperInvariant(),
            ready ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
        // The feedback bar sits below the notes text, which is centred at -218.
        CreateFeedbackBar(-292f);
    }
    /// <summary>
    /// Stacks four 450×82 buttons 100 units apart, from 154 down to -146. Each opens an editor with
    /// SetupContent as its second page. The players button opens the same MilsimTeams page as the
    /// setup board's teams browser.
    /// </summary>
    private static void BuildTeamsLoadoutHostBoard()
    {
        CreatePageTitle("Teams & Loadouts");
        // The pack name is cut to 20 characters. The team count is read at build time.
        CreateBoardButton("ContentPacks", new Vector2(0f, 154f), new Vector2(450f, 82f),
            "LOADOUT PACK  |  " + ShortLabel(MilsimLoadouts.ActivePackName, 20), DashIcon.Folder,
            () => OpenWorkflowEditor(PageId.MilsimPacks, PageId.SetupContent), 15f);
        CreateBoardButton("ContentTeams", new Vector2(0f, 54f), new Vector2(450f, 82f),
            $"EDIT TEAMS  |  {MilsimFactions.ActiveTeams.Count} ACTIVE", DashIcon.Teams,
            () => OpenWorkflowEditor(PageId.MilsimFactionsPage, PageId.SetupContent), 15f);
        CreateBoardButton("ContentLoadouts", new Vector2(0f, -46f), new Vector2(450f, 82f),
            "EDIT LOADOUTS", DashIcon.Loadout,
            () => OpenWorkflowEditor(PageId.MilsimLoadout, PageId.SetupContent), 17f);
        CreateBoardButton("ContentPlayers", new Vector2(0f, -146f), new Vector2(450f, 82f),
            "PLAYERS & TEAM ROLES", DashIcon.Account,
            () => OpenWorkflowEditor(PageId.MilsimTeams, PageId.SetupContent), 16f);
        CreateFeedbackBar(-282f);
    }
    private static void BuildGameOverviewBoard()
    {
        CreatePageTitle("Game Overview");
        // The teams are copied into an array once. The ticket loop, the row-count choice and the
        // progress check all use this one snapshot.
        MilsimTeam[] teams = MilsimFactions.ActiveTeams.ToArray();
        IReadOnlyList<MilsimPoint> points = MilsimModule.Points;
        float ticketY = 222f;
        // At most four ticket rows are drawn, 40 apart: at 222, 182, 142 and 102.
        for (int i = 0; i < teams.Length && i < 4; i++)
        {
            MilsimTeam team = teams[i]; float y = ticketY - i * 40f;
            CreateFlagChip(new Vector2(-236f, y), new Vector2(66f, 30f), team);
            // When respawn tokens are off, the infinity sign is shown in place of a count.
            string tickets = MilsimRules.RespawnTokensEnabled ? MilsimModule.GetTeamTokens(team).ToString() : "∞";
            CreateText("OverviewTickets_" + team, new Vector2(36f, y), new Vector2(430f, 26f), 11f, TextAlignmentOptions.Left,
                "Tickets left: <b>" + tickets + "</b>", DashboardTheme.Orange);
        }
        // With two or fewer teams, only two ticket rows are drawn, and the objective block sits at
        // 116. With three or four teams it moves down to 74 to clear the extra rows.
        float objectiveY = teams.Length <= 2 ? 116f : 74f;
        // The well is centred 82 below the header and is 178 tall. With objectiveY 116 it spans
        // 123 to -55. With objectiveY 74 it spans 81 to -97, so both layouts stay above the
        // progress section.
        CreatePanel("OverviewObjectiveWell", new Vector2(0f, objectiveY - 82f), new Vector2(520f, 178f), DashboardTheme.Coffee, 0.96f);
        CreateText("OverviewObjectivesHeader", new Vector2(-160f, objectiveY), new Vector2(SectionLabelWidth, 28f), 13f,
            TextAlignmentOptions.Left, "<u>Objectives</u>", DashboardTheme.Orange);
        CreateText("OverviewOwnerHeader", new Vector2(158f, objectiveY), new Vector2(160f, 28f), 13f,
            TextAlignmentOptions.Center, "<u>owned by</u>", DashboardTheme.Orange);
        CreateDivider(new Vector2(0f, objectiveY - 20f), new Vector2(500f, 2f), DashboardTheme.Orange, 0.75f);
        // With no objectives, a single placeholder is centred in the well and no rows are made.
        if (points.Count == 0) CreateText("OverviewNoObjectives", new Vector2(0f, objectiveY - 84f), new Vector2(470f, 48f), 13f,
            TextAlignmentOptions.Center, "No objectives have been placed.", DashboardTheme.TextDim);
        else
        {
            // The first row sits 48 below the header, and each later row 38 lower. At objectiveY
            // 116 that gives 68, 30 and -8. Objectives past the third are not listed.
            float rowY = objectiveY - 48f;
            for (int i = 0; i < points.Count && i < 3; i++)
            {
                MilsimPoint point = points[i];
                CreateText("OverviewObjective_" + i, new Vector2(-150f, rowY), new Vector2(200f, 24f), 12f,
                    TextAlignmentOptions.Left, ShortLabel(point.Name, 22), DashboardTheme.Orange);
                CreateFlagChip(new Vector2(158f, rowY), new Vector2(82f, 28f), point.Owner);
                rowY -= 38f;
            }
        }
        // The progress section is fixed at -160 and does not move with objectiveY.
        float progressY = -160f;
        CreateText("OverviewProgressTitle", new Vector2(-122f, progressY), new Vector2(280f, 26f), 12f,
            TextAlignmentOptions.Left, "<u>Overall Progress to Victory</u>", DashboardTheme.Orange);
        CreateDivider(new Vector2(0f, progressY - 22f), new Vector2(520f, 2f), DashboardTheme.Orange, 0.75f);
        // The guard counts active teams, but the bars use whichever team is first on side 1 and
        // side 2, found by a separate lookup.
        if (teams.Length >= 2)
        {
            MilsimTeam left = MilsimFactions.GetFirstTeamOnSide(1);
            MilsimTeam right = MilsimFactions.GetFirstTeamOnSide(2);
            float leftValue;
            float rightValue;
            // In token mode, the sides are compared by remaining tokens, with negatives clamped to
            // zero. Otherwise each side's objectives are counted by owner side. Points owned by
            // any other side count for neither.
            if (MilsimRules.RespawnTokensEnabled)
            {
                leftValue = Mathf.Max(0f, MilsimModule.GetTeamTokens(left));
                rightValue = Mathf.Max(0f, MilsimModule.GetTeamTokens(right));
            }
            else
            {
                leftValue = points.Count(point => MilsimFactions.GetSide(point.Owner) == 1);
                rightValue = points.Count(point => MilsimFactions.GetSide(point.Owner) == 2);
            }
            float total = leftValue + rightValue;
            // If both values are zero, the split falls back to 50/50 instead of dividing by zero.
            // For example, tokens of 30 and 10 give a total of 40 and a leftShare of 0.75. That
            // makes leftWidth 375 and rightWidth 125.
            float leftShare = total <= 0.001f ? .5f : leftValue / total;
            float leftWidth = 500f * leftShare;
            float rightWidth = 500f - leftWidth;
            CreateColorRect("VictoryTrack", new Vector2(0f, progressY - 62f), new Vector2(500f, 22f), DashboardTheme.Coffee);
            // The left bar is centred at -250 plus half its width, so its left edge stays at -250.
            // The right bar mirrors this from +250, and together they fill the 500-wide track
            // exactly. With leftWidth 375, the centres are -62.5 and 187.5.
            CreateColorRect("VictoryLeft", new Vector2(-250f + leftWidth * .5f, progressY - 62f),
                new Vector2(leftWidth, 18f), left.TeamColor(), .95f);
            CreateColorRect("VictoryRight", new Vector2(250f - rightWidth * .5f, progressY - 62f),
                new Vector2(rightWidth, 18f), right.TeamColor(), .95f);
            // Percentages are formatted with no decimals. A 2:1 split reads 67% on the left and
            // 33% on the right.
            CreateText("VictoryLeftLabel", new Vector2(-170f, progressY - 62f), new Vector2(160f, 18f), 8f,
                TextAlignmentOptions.Center, ShortLabel(MilsimFactions.GetSideDisplayName(1, true), 16) + " " + (leftShare * 100f).ToString("0") + "%",
                DashboardTheme.TextWhite);
            CreateText("VictoryRightLabel", new Vector2(170f, progressY - 62f), new Vector2(160f, 18f), 8f,
                TextAlignmentOptions.Center, ShortLabel(MilsimFactions.GetSideDisplayName(2, true), 16) + " " + ((1f - leftShare) * 100f).ToString("0") + "%",
                DashboardTheme.TextWhite);
        }
        else
            CreateText("OverviewNeedsTeams", new Vector2(0f, progressY - 62f), new Vector2(500f, 34f), 12f,
                TextAlignmentOptions.Center, "Configure at least two teams to show victory progress.", DashboardTheme.TextDim);
        // The text comes from a delegate. The colour is a value picked once at build time, from
        // SessionActive at that moment.
        CreateDynamicText("OverviewState", new Vector2(0f, -268f), new Vector2(500f, 34f), 11f,
            TextAlignmentOptions.Center, () => MilsimModule.SessionActive ? "GAME RUNNING" : "GAME NOT STARTED",
            MilsimModule.SessionActive ? DashboardTheme.HealthGood : DashboardTheme.TextDim);
    }
    /// <summary>
    /// Builds one of three layouts: sync disabled, enabled but unpaired, or paired.
    /// </summary>
    private static void BuildAccountPairing()
    {
        CreatePageTitle("Account / Online");
        // The disabled branch returns early, so it adds its own ABOUT & UPDATES button at -190 and
        // no feedback bar. The other two layouts share the button at -252 and the bar at the end.
        if (!GalriBexCloudSyncModule.Enabled)
        {
            CreateText("PairingDisabled", new Vector2(0f, 64f), new Vector2(510f, 76f), 18f,
                TextAlignmentOptions.Center, "Website sync is disabled.\nEnable it under General settings.",
                DashboardTheme.HealthWarn);
            // This button opens the System settings category.
            CreateButton("OpenGeneralSettings", new Vector2(0f, -36f), new Vector2(360f, 54f),
                "OPEN GENERAL SETTINGS", 14f, () => OpenSettingsCategory(SettingsCategory.System));
            CreateBoardButton("AccountServerBrowserDisabled", new Vector2(0f, -112f), new Vector2(450f, 58f),
                "OPEN GALRIBEX SERVER BROWSER", DashIcon.Fusion,
                () => ShowPage(PageId.ServerBrowser), 12.5f);
            CreateButton("OpenCredits", new Vector2(0f, -190f), new Vector2(300f, 44f), "ABOUT & UPDATES", 13f,
                () => ShowPage(PageId.AboutUpdates));
            return;
        }
        if (!GalriBexCloudSyncModule.IsPaired)
        {
            CreatePanel("PairingIntroPanel", new Vector2(0f, 168f), new Vector2(500f, 116f),
                DashboardTheme.Coffee, 0.52f);
            // A red accent bar along the panel's left edge marks the offline state. The paired
            // layout uses the same spot in green.
            CreateDivider(new Vector2(-244f, 168f), new Vector2(4f, 90f), DashboardTheme.HealthCrit, 0.9f);
            CreateText("PairingState", new Vector2(-202f, 190f), new Vector2(76f, 30f), 13f,
                TextAlignmentOptions.Left, "<b>OFFLINE</b>", DashboardTheme.HealthCrit);
            CreateText("PairingSteps", new Vector2(40f, 164f), new Vector2(380f, 76f), 11f,
                TextAlignmentOptions.Left,
                "PAIR A GALRIBEX ACCOUNT\nOpen milsim-hub.example/account/register\nand choose Pair a Device.",
                DashboardTheme.Orange);
            // Each pairing request or check on this page resets the shared _nextStatusRefresh
            // field to 0 right after the call.
            CreateButton("PairAccount", new Vector2(0f, 70f), new Vector2(300f, 56f),
                "PAIR ACCOUNT", 18f, () =>
                {
                    GalriBexCloudSyncModule.BeginPairing();
                    _nextStatusRefresh = 0f;
                });
            CreatePanel("PairingCodePanel", new Vector2(0f, 2f), new Vector2(300f, 48f),
                DashboardTheme.ButtonBrown, 0.94f);
            // While no pairing code is set, or it is only whitespace, the quoted word CODE is
            // shown as a placeholder.
            CreateDynamicText("PairingCode", new Vector2(0f, 2f), new Vector2(300f, 48f), 21f,
                TextAlignmentOptions.Center,
                () => string.IsNullOrWhiteSpace(GalriBexCloudSyncModule.PairingCode) ? "\"CODE\"" : GalriBexCloudSyncModule.PairingCode,
                DashboardTheme.TextWhite);
            CreateButton("CheckPairing", new Vector2(0f, -62f), new Vector2(300f, 52f),
                "CHECK PAIRING", 15f, () =>
                {
                    GalriBexCloudSyncModule.CheckPairing();
                    _nextStatusRefresh = 0f;
                });
            CreateBoardButton("AccountServerBrowserUnpaired", new Vector2(0f, -122f), new Vector2(450f, 58f),
                "OPEN GALRIBEX SERVER BROWSER", DashIcon.Fusion,
                () => ShowPage(PageId.ServerBrowser), 12.5f);
            CreatePanel("PairingStatusPanel", new Vector2(0f, -192f), new Vector2(500f, 84f),
                DashboardTheme.Coffee, 0.38f);
            // GetStatusLine is passed as a method group, so CreateDynamicText receives the method
            // itself instead of a string read now.
            CreateDynamicText("PairingStatus", new Vector2(0f, -192f), new Vector2(468f, 72f), 9.5f,
                TextAlignmentOptions.Center, GalriBexCloudSyncModule.GetStatusLine, DashboardTheme.TextDim);
        }
        else
        {
            CreatePanel("PairedAccountPanel", new Vector2(0f, 166f), new Vector2(500f, 116f),
                DashboardTheme.Coffee, 0.52f);
            CreateDivider(new Vector2(-244f, 166f), new Vector2(4f, 90f), DashboardTheme.HealthGood, 0.9f);
            CreateText("PairedState", new Vector2(-202f, 190f), new Vector2(78f, 30f), 13f,
                TextAlignmentOptions.Left, "<b>PAIRED</b>", DashboardTheme.HealthGood);
            // The account name is cut to 24 characters and shown bold, in quotes.
            CreateText("PairedAccount", new Vector2(40f, 164f), new Vector2(380f, 76f), 14f,
                TextAlignmentOptions.Left,
                "ACCOUNT\n<b>\"" + ShortLabel(GalriBexCloudSyncModule.AccountName, 24) +
                "\"</b>\n<size=10>Loadouts sync automatically</size>",
                DashboardTheme.TextWhite);
            CreateBoardButton("AccountPacks", new Vector2(0f, 74f), new Vector2(450f, 64f),
                "OPEN TEAM PRESET / PACK BROWSER", DashIcon.Folder,
                () => OpenWorkflowEditor(PageId.MilsimPacks, PageId.AccountPairing), 13f);
            CreateBoardButton("AccountServerBrowser", new Vector2(0f, 4f), new Vector2(450f, 64f),
                "OPEN GALRIBEX SERVER BROWSER", DashIcon.Fusion,
                () => ShowPage(PageId.ServerBrowser), 13f);
            // During a profile conflict, the sync and unpair buttons are replaced by two confirm
            // buttons. True keeps the local profile and false takes the website one. The page is
            // then rebuilt to show the new state.
            if (GalriBexCloudSyncModule.HasProfileConflict)
            {
                CreateConfirmButton("KeepLocalProfile", new Vector2(-120f, -70f), new Vector2(220f, 50f),
                    "KEEP LOCAL", 15f, "keep_local_profile", () =>
                {
                    GalriBexCloudSyncModule.ResolveProfileConflict(true);
                    ShowPage(PageId.AccountPairing);
                });
                CreateConfirmButton("UseWebsiteProfile", new Vector2(120f, -70f), new Vector2(220f, 50f),
                    "USE WEBSITE", 15f, "use_website_profile", () =>
                {
                    GalriBexCloudSyncModule.ResolveProfileConflict(false);
                    ShowPage(PageId.AccountPairing);
                });
            }
            else
            {
                CreateButton("AccountPull", new Vector2(-120f, -70f), new Vector2(220f, 50f),
                    "SYNC NOW", 15f, () =>
                    {
                        // The feedback message is set straight after the pull call returns,
                        // without reference to any outcome.
                        GalriBexCloudSyncModule.PullLoadouts(true);
                        _feedback = "Checking website loadouts";
                        UpdateFeedbackText();
                    });
                CreateConfirmButton("AccountUnpair", new Vector2(120f, -70f), new Vector2(220f, 50f),
                    "UNPAIR", 15f, "unpair_account", () =>
                {
                    // After unpairing, the page is rebuilt. If IsPaired is now false, the unpaired
                    // layout with its pairing button appears.
                    GalriBexCloudSyncModule.Unpair();
                    ShowPage(PageId.AccountPairing);
                });
            }
            CreateButton("RecheckPairedAccount", new Vector2(0f, -126f), new Vector2(300f, 40f),
                "CHECK PAIRING", 13f, () =>
                {
                    GalriBexCloudSyncModule.CheckPairing();
                    _nextStatusRefresh = 0f;
                });
            CreatePanel("PairedStatusPanel", new Vector2(0f, -189f), new Vector2(500f, 76f),
                DashboardTheme.Coffee, 0.38f);
            CreateDynamicText("PairedStatus", new Vector2(0f, -189f), new Vector2(468f, 64f), 10.5f,
                TextAlignmentOptions.Center, GalriBexCloudSyncModule.GetStatusLine, DashboardTheme.TextDim);
        }
        // This button and the feedback bar are shared by the unpaired and paired layouts only.
        CreateButton("OpenCredits", new Vector2(0f, -252f), new Vector2(300f, 44f),
            "ABOUT & UPDATES", 13f, () => ShowPage(PageId.AboutUpdates));
        CreateFeedbackBar(-286f);
    }
    /// <summary>
    /// Lays out a single 520×436 panel holding the mark, the wordmark, a subtitle and the credit
    /// rows. Unlike the other boards, it adds no feedback bar.
    /// </summary>
    private static void BuildCredits()
    {
        CreatePageTitle("Credits");
        CreatePanel("CreditsPanel", new Vector2(0f, 20f), new Vector2(520f, 436f), DashboardTheme.Coffee, 0.9f);
        CreateGalriBexMark(new Vector2(0f, 199f), 48f);
        // If the wordmark cannot be made, a bold text title is drawn in its place at the same
        // position.
        if (!CreateGalriBexWordmark(new Vector2(0f, 150f), 230f))
            CreateText("CreditsWordmark", new Vector2(0f, 150f), new Vector2(470f, 44f), 30f,
                TextAlignmentOptions.Center, "<b>GALRIBEX</b>", DashboardTheme.TextWhite);
        CreateText("CreditsSubtitle", new Vector2(0f, 121f), new Vector2(470f, 26f), 13f,
            TextAlignmentOptions.Center, "MILSIM SYSTEM", DashboardTheme.Orange);
        CreateDivider(new Vector2(0f, 97f), new Vector2(360f, 4f), DashboardTheme.Orange, 0.7f);
        // Credit rows are spaced 44 units apart, from 64 down to -68.
        CreateCreditRow(64f, "Owner and Solo Developer", "GalriBex", DashboardTheme.Orange);
        CreateCreditRow(20f, "Community Management", "Ashen_fox, Wrenlow", DashboardTheme.TextWhite);
        CreateCreditRow(-24f, "Content Creators", "Vantor, Milo", DashboardTheme.TextWhite);
        CreateCreditRow(-68f, "Ideas", "Rook_NOR, byPixella, Tallcat, Ombrix", DashboardTheme.TextWhite);
        // The tester list is built by hand, not through CreateCreditRow, because it needs a
        // taller, multi-line name block (86 high). It keeps the same CreditsRole_ and CreditsName_
        // naming.
        CreateText("CreditsRole_Tester Team", new Vector2(0f, -101f), new Vector2(470f, 20f), 10.5f,
            TextAlignmentOptions.Center, "TESTER TEAM", DashboardTheme.TextDim);
        CreateText("CreditsName_Tester Team", new Vector2(0f, -151f), new Vector2(470f, 86f), 14f,
            TextAlignmentOptions.Center,
            "<b>Quillon, Mossback, Veyra, TrooperNine82,\nMaple crumb, Dovrik, Ember, zentalune,\nTidewalker, Orrin, Keshav, Pravo,\nBrennan, Havoc, 3074, mirra,\nBobble, K7vey, RGtheMc, nearlyround</b>",
            DashboardTheme.TextWhite);
    }
    /// <summary>
    /// Puts the upper-cased role 11 above y and the bold name 9 below it. Both element names embed
    /// the role, so two rows with the same role would get identical names.
    /// </summary>
    private static void CreateCreditRow(float y, string role, string name, Color nameColor)
    {
        CreateText("CreditsRole_" + role, new Vector2(0f, y + 11f), new Vector2(470f, 20f), 10.5f,
            TextAlignmentOptions.Center, role.ToUpperInvariant(), DashboardTheme.TextDim);
        CreateText("CreditsName_" + role, new Vector2(0f, y - 9f), new Vector2(470f, 24f), 16f,
            TextAlignmentOptions.Center, "<b>" + name + "</b>", nameColor);
    }
}
