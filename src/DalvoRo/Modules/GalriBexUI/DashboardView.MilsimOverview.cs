/*
 * Builds the game's dashboard pages and widgets: the status overview, team summary rows, a capture
 * progress bar, several team choice buttons and the host rules page. Each widget reads live values
 * from MilsimModule, MilsimFactions, MedicalModule and MilsimRules. The setters on those modules
 * report their result through the shared _feedback string, and the click handlers then set
 * _nextStatusRefresh to zero. Team buttons store the chosen team in static filter fields and then
 * call ShowPage, which draws the target page from those fields. Layout uses fixed coordinates on a
 * page about 540 units wide, with y decreasing downward.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using Il2CppSLZ.Marrow.Data;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Draws the status overview from top to bottom: a title, a status line, up to four point
        /// rows, one summary row per active team and a capture bar placed below the last team row.
        /// </summary>
        private static void BuildMilsimOverview()
        {
            // A user who can edit the server setup gets the setup review page instead, but only
            // while no session is running; the method returns so the two pages are never drawn
            // together.
            if (MilsimModule.CanEditServerSetup && !MilsimModule.SessionActive) { BuildSetupReview(); return; }
            CreatePageTitle("Game Status");
            // The status string is built inside a delegate, so the counts, the running state and
            // _feedback are read each time it is invoked rather than once at build time.
            SetStatusArea(new Vector2(0f, 192f), new Vector2(540f, 66f), () => $"{(MilsimModule.SessionActive ? "Game <b>RUNNING</b>" : "No game running")} | {MilsimModule.Points.Count} {Plural(MilsimModule.Points.Count, "point")} | {MilsimModule.Respawns.Count} {Plural(MilsimModule.Respawns.Count, "spawn")}\n<color=#FF6B05>{_feedback}</color>", 17f);
            CreateSectionLabel(new Vector2(-282f, 132f), "POINTS");
            var points = MilsimModule.Points;
            // With no points, a placeholder sits where the first row would go, and the loop below
            // adds nothing.
            if (points.Count == 0) CreateText("OverviewNoPoints", new Vector2(0f, 84f), new Vector2(540f, 36f), 19f, TextAlignmentOptions.Center, "No objective points placed yet", DashboardTheme.TextDim);
            float pointY = 82f;
            // Only the first four points fit. Rows step 50 down from y 82, giving 82, 32, -18 and
            // -68; each 46-high row leaves a 4-unit gap, and the last row clears the TEAMS label
            // at -142.
            for (int i = 0; i < points.Count && i < 4; i++)
            {
                var point = points[i];
                // Builds the owner text, for example "held by" plus the team tag, with " | last"
                // and the capturer's name added when CapturedBy is not blank; the text takes the
                // owner's team colour.
                string owner = point.Owner == MilsimTeam.Neutral ? "neutral" : "held by " + point.Owner.Tag();
                if (!string.IsNullOrWhiteSpace(point.CapturedBy)) owner += " | last " + point.CapturedBy;
                CreatePanel($"PointRow_{i}", new Vector2(0f, pointY), new Vector2(524f, 46f), DashboardTheme.Coffee, 0.42f);
                CreateText($"PointName_{i}", new Vector2(-188f, pointY + 1f), new Vector2(150f, 32f), 19f, TextAlignmentOptions.Left, "<b>" + point.Name + "</b>", DashboardTheme.TextWhite);
                CreateText($"PointStatus_{i}", new Vector2(58f, pointY + 1f), new Vector2(330f, 32f), 18f, TextAlignmentOptions.Left, owner, point.Owner.TeamColor());
                pointY -= 50f;
            }
            CreateSectionLabel(new Vector2(-282f, -142f), "TEAMS");
            var roster = MilsimModule.GetRoster();
            var activeTeams = MilsimFactions.ActiveTeams.ToArray();
            // Four or more teams tighten row spacing from 50 to 44, so four teams sit at -186,
            // -230, -274 and -318.
            float teamRowHeight = activeTeams.Length >= 4 ? 44f : 50f;
            for (int teamIndex = 0; teamIndex < activeTeams.Length; teamIndex++)
            {
                var team = activeTeams[teamIndex];
                CreateTeamSummaryRow(new Vector2(0f, -186f - teamIndex * teamRowHeight), team, roster);
            }
            // The bar goes 14 below the slot after the last row. For example, two teams at spacing
            // 50 give -186 - 100 - 14 = -300.
            CreateCaptureStatusBar(new Vector2(0f, -186f - activeTeams.Length * teamRowHeight - 14f));
        }

        /// <summary>
        /// Builds a full-width setup step button that opens the target page. The number, title and
        /// status texts are parented to the button's transform, so their positions are relative to
        /// the button. The button name includes both number and title.
        /// </summary>
        private static void CreateSetupStep(int number, float y, string title, string status, Color accent, PageId target)
        {
            var step = CreateButton($"SetupStep_{number}_{title}", new Vector2(0f, y), new Vector2(540f, 50f), "", 14f, () => ShowPage(target));
            TintButton(step, accent, 0.16f);
            CreateText($"SetupNumber_{number}", new Vector2(-232f, 0f), new Vector2(38f, 32f), 18f, TextAlignmentOptions.Center, $"<b>{number}</b>", accent, step.transform);
            CreateText($"SetupTitle_{number}", new Vector2(-108f, 0f), new Vector2(190f, 30f), 15f, TextAlignmentOptions.Left, "<b>" + title + "</b>", DashboardTheme.TextWhite, step.transform);
            CreateText($"SetupStatus_{number}", new Vector2(135f, 0f), new Vector2(230f, 30f), 12f, TextAlignmentOptions.Right, status, accent, step.transform);
        }

        /// <summary>
        /// Builds one summary row for a team, counting its roster entries and its respawn points
        /// separately.
        /// </summary>
        private static void CreateTeamSummaryRow(Vector2 pos, MilsimTeam team, List<MilsimRosterEntry> roster)
        {
            int players = roster.Count(r => r.Team == team);
            int spawns = MilsimModule.Respawns.Count(r => r.Team == team);
            // FirstOrDefault yields null when the team has no squad leader, so the
            // null-conditional and ?? fall back to "none". If several entries are flagged as
            // leader, the first one in roster order is shown.
            string squadLeader = roster.FirstOrDefault(r => r.Team == team && r.IsSquadLeader)?.Name ?? "none";
            CreatePanel($"TeamSummary_{team}", pos, new Vector2(524f, 42f), DashboardTheme.Coffee, 0.35f);
            // The colour strip sits 252 left of centre, just inside the 524-wide panel, whose left
            // edge is 262 from centre.
            CreateDivider(new Vector2(pos.x - 252f, pos.y), new Vector2(6f, 32f), team.TeamColor(), 0.95f);
            CreateColorRect($"TeamSummarySLBadge_{team}", pos + new Vector2(-186f, 0f), new Vector2(92f, 26f), DashboardTheme.Orange, 0.92f);
            CreateText($"TeamSummarySLText_{team}", pos + new Vector2(-186f, 0f), new Vector2(86f, 20f), 10.5f, TextAlignmentOptions.Center, "<b>SQUAD LEADER</b>", DashboardTheme.PanelDark);
            CreateText($"TeamSummaryText_{team}", pos + new Vector2(62f, 0f), new Vector2(382f, 28f), 15f, TextAlignmentOptions.Left,
                $"{team.Tag()} TEAM   players {players}   leader {ShortLabel(squadLeader, 18)}   spawns {spawns}", DashboardTheme.TextWhite);
        }

        private static void CreateCaptureStatusBar(Vector2 pos)
        {
            float progress = MilsimModule.CaptureProgress01;
            // A blank CaptureLabel means nothing is being captured, and the text then depends on
            // whether a session is running. Otherwise it shows the label followed by the capture
            // verb.
            string statusText = string.IsNullOrWhiteSpace(MilsimModule.CaptureLabel)
                ? (MilsimModule.SessionActive ? "No active capture" : "No game running")
                : $"{MilsimModule.CaptureLabel}: {MilsimModule.CaptureVerb}";
            CreateText("CaptureStatusLabel", pos + new Vector2(0f, 24f), new Vector2(500f, 24f), 14f, TextAlignmentOptions.Center,
                $"Status: <b>{statusText}</b>", DashboardTheme.TextDim);
            CreateDivider(pos + new Vector2(0f, 0f), new Vector2(420f, 10f), DashboardTheme.OutlineGray, 0.45f);
            // The fill is skipped at 1% progress or less. Values above 1 are clamped, so the fill
            // never exceeds the 420-wide track.
            if (progress > 0.01f)
            {
                float fillW = Mathf.Clamp01(progress) * 420f;
                // The fill's centre is shifted left by half its missing width to keep it flush
                // with the track's left edge. At progress 0.5, fillW is 210 and the offset is
                // -105, so the fill spans -210 to 0.
                CreateDivider(pos + new Vector2((fillW - 420f) * 0.5f, 0f), new Vector2(fillW, 10f), DashboardTheme.Orange, 0.95f);
            }
        }

        /// <summary>
        /// Builds a team filter button whose badge shows how many roster entries are on that team.
        /// </summary>
        private static void CreateTeamFilterButton(Vector2 pos, MilsimTeam team)
        {
            bool selected = _teamBrowserFilter == team;
            int players = MilsimModule.GetRoster().Count(entry => entry.Team == team);
            CreateTeamFlagChoice($"TeamFilter_{team}", pos, new Vector2(102f, 46f), team, players.ToString(), selected, () =>
            {
                _teamBrowserFilter = team;
                // The browser page index is reset on every pick, so the teams page opens from its
                // first page for the newly chosen team.
                _teamBrowserPage = 0;
                ShowPage(PageId.MilsimTeams);
            }, "FREE");
        }

        /// <summary>
        /// Selecting a team here stores it as the loadout filter and redraws the loadout page; the
        /// final string argument goes to CreateTeamFlagChoice as given.
        /// </summary>
        private static void CreateLoadoutTeamButton(Vector2 pos, MilsimTeam team)
        {
            bool selected = _loadoutTeamFilter == team;
            CreateTeamFlagChoice($"LoadoutTeam_{team}", pos, new Vector2(112f, 44f), team, "",
                selected, () =>
                {
                    _loadoutTeamFilter = team;
                    ShowPage(PageId.MilsimLoadout);
                }, "UNASSIGNED");
        }

        /// <summary>
        /// Works like the loadout button but stores the avatar filter and redraws the team avatars
        /// page.
        /// </summary>
        private static void CreateAvatarTeamButton(Vector2 pos, MilsimTeam team)
        {
            bool selected = _avatarTeamFilter == team;
            CreateTeamFlagChoice($"AvatarTeam_{team}", pos, new Vector2(140f, 46f), team,
                "", selected, () =>
                {
                    _avatarTeamFilter = team;
                    ShowPage(PageId.MilsimTeamAvatars);
                }, "UNASSIGNED");
        }

        /// <summary>
        /// Returns count positions centred on zero at the given spacing; a count of zero or less
        /// still yields one slot at 0. For example, count 3 with spacing 176 gives start -176, so
        /// the positions are -176, 0 and 176.
        /// </summary>
        private static float[] SpreadPositions(int count, float spacing)
        {
            float[] positions = new float[Mathf.Max(count, 1)];
            float start = -(positions.Length - 1) * spacing * 0.5f;
            for (int i = 0; i < positions.Length; i++)
                positions[i] = start + i * spacing;
            return positions;
        }

        private static void CreatePlayerTeamPicker(float y)
        {
            var roster = MilsimModule.GetRoster();
            var selected = MilsimModule.GetLocalTeam();
            var teams = MilsimFactions.ActiveTeams.ToArray();
            // Up to three teams get 164-wide buttons spaced 176 apart, leaving a 12-unit gap; more
            // teams shrink to 126 wide at 134 apart, leaving an 8-unit gap.
            float teamWidth = teams.Length <= 3 ? 164f : 126f;
            float[] teamPositions = SpreadPositions(teams.Length, teams.Length <= 3 ? 176f : 134f);
            for (int teamIndex = 0; teamIndex < teams.Length; teamIndex++)
            {
                var team = teams[teamIndex];
                bool teamSelected = selected == team;
                int count = roster.Count(entry => entry.Team == team);
                int limit = MilsimFactions.GetTeamLimit(team);
                // With a positive team limit the badge reads count/limit, for example "3/8"; a
                // limit of zero or less shows only the count.
                string badge = limit > 0 ? $"{count}/{limit}" : $"{count}";
                CreateTeamFlagChoice($"PlayerTeam_{team}", new Vector2(teamPositions[teamIndex], y), new Vector2(teamWidth, 60f), team, badge,
                    teamSelected, () =>
                    {
                        bool changed;
                        // The handler re-reads the local team when clicked rather than using the
                        // value captured at build time. Clicking the current team clears the
                        // choice by selecting Unassigned.
                        if (MilsimModule.GetLocalTeam() == team)
                        {
                            // During a running session, users without manage rights cannot clear
                            // their team. They get a message instead, and nothing is sent to the
                            // module.
                            if (MilsimModule.SessionActive && !MilsimModule.CanManage)
                            {
                                _feedback = "Choose a team for next deployment";
                                _nextStatusRefresh = 0f;
                                return;
                            }
                            changed = MilsimModule.SelectNextTeam(MilsimTeam.Unassigned, out _feedback);
                        }
                        else
                        {
                            changed = MilsimModule.SelectNextTeam(team, out _feedback);
                        }
                        _nextStatusRefresh = 0f;
                        // Only the loadout and avatar pages are redrawn after a successful change,
                        // and the helper keeps the feedback that the selection just wrote.
                        if (changed && (_currentPage == PageId.MilsimLoadout || _currentPage == PageId.MilsimTeamAvatars))
                            ShowPagePreservingFeedback(_currentPage);
                    }, "UNASSIGNED");
            }
        }

        /// <summary>
        /// Builds the host rules page as a two-column grid of cards at x -124 and 124, with rows 58
        /// apart. Each number card shows its live value and opens a numeric keyboard that returns
        /// to this page and passes the typed value to a module setter.
        /// </summary>
        private static void BuildHostSettings()
        {
            CreatePageTitle("Game Rules");
            Vector2 card = new Vector2(232f, 52f);
            CreateSectionLabel(new Vector2(-282f, 216f), "SIDE LIVES & RESPAWN");
            CreateToggleSized(new Vector2(-124f, 178f), card, 14f, "SIDE LIVES",
                () => MilsimModule.RespawnTokensEnabled,
                value => { MilsimModule.SetRespawnTokensEnabled(value, out _feedback); _nextStatusRefresh = 0f; });
            // Lives per team are rounded to a whole number before being set, so 4.6 becomes 5.
            CreateDynamicButton("RuleTickets", new Vector2(124f, 178f), card, 13f,
                () => $"LIVES / TEAM\n<b>{MilsimModule.RespawnTokensPerTeam}</b>",
                () => OpenNumericKeyboard("SIDE LIVES", MilsimModule.RespawnTokensPerTeam, PageId.HostSettings, false,
                    value => MilsimModule.SetRespawnTokens(Mathf.RoundToInt(value), out _feedback)));
            CreateDynamicButton("RuleRespawnDelay", new Vector2(-124f, 120f), card, 13f,
                () => $"RESPAWN DELAY\n<b>{MilsimRules.RespawnDelaySeconds:0.##}s</b>",
                () => OpenNumericKeyboard("RESPAWN DELAY", MilsimRules.RespawnDelaySeconds, PageId.HostSettings, true,
                    value => MilsimModule.SetRespawnDelay(value, out _feedback)));
            // A wave length of zero or less is shown as OFF instead of a number of seconds.
            CreateDynamicButton("RuleRespawnWave", new Vector2(124f, 120f), card, 13f,
                () => MilsimRules.RespawnWaveSeconds <= 0f ? "RESPAWN WAVE\n<b>OFF</b>" : $"RESPAWN WAVE\n<b>{MilsimRules.RespawnWaveSeconds:0.##}s</b>",
                () => OpenNumericKeyboard("RESPAWN WAVE", MilsimRules.RespawnWaveSeconds, PageId.HostSettings, true,
                    value => MilsimModule.SetRespawnWave(value, out _feedback)));
            CreateSectionLabel(new Vector2(-282f, 74f), "OBJECTIVE CAPTURE");
            CreateDynamicButton("RuleHold", new Vector2(-124f, 36f), card, 13f,
                () => $"CAPTURE TIME\n<b>{MilsimModule.CaptureHoldSeconds:0.##}s</b>",
                () => OpenNumericKeyboard("CAPTURE TIME", MilsimModule.CaptureHoldSeconds, PageId.HostSettings, true,
                    value => MilsimModule.SetCaptureHold(value, out _feedback)));
            CreateDynamicButton("RuleRadius", new Vector2(124f, 36f), card, 13f,
                () => $"CAPTURE RADIUS\n<b>{MilsimModule.CaptureRadius:0.##}m</b>",
                () => OpenNumericKeyboard("CAPTURE RADIUS", MilsimModule.CaptureRadius, PageId.HostSettings, true,
                    value => MilsimModule.SetCaptureRadius(value, out _feedback)));
            CreateSectionLabel(new Vector2(-282f, -10f), "COMBAT & MEDICAL");
            CreateDynamicButton("RuleIncap", new Vector2(-124f, -48f), card, 13f,
                () => $"INCAP TIME\n<b>{MedicalModule.IncapacitatedSeconds:0.##}s</b>",
                () => OpenNumericKeyboard("INCAP TIME", MedicalModule.IncapacitatedSeconds, PageId.HostSettings, true,
                    value => MilsimModule.SetIncapacitationTime(value, out _feedback)));
            CreateDynamicButton("RuleDeath", new Vector2(124f, -48f), card, 13f,
                () => $"DEATH TIME\n<b>{MedicalModule.DeadSeconds:0.##}s</b>",
                () => OpenNumericKeyboard("DEATH TIME", MedicalModule.DeadSeconds, PageId.HostSettings, true,
                    value => MilsimModule.SetDeathTime(value, out _feedback)));
            CreateDynamicButton("RuleBleed", new Vector2(-124f, -106f), card, 13f,
                () => $"BLEED SPEED\n<b>{MedicalModule.BleedoutScale:0.##}x</b>",
                () => OpenNumericKeyboard("BLEED SPEED", MedicalModule.BleedoutScale, PageId.HostSettings, true,
                    value => MilsimModule.SetBleedSpeed(value, out _feedback)));
            CreateToggleSized(new Vector2(124f, -106f), card, 13f, "FRIENDLY FIRE",
                () => MilsimModule.FriendlyFireEnabled,
                value => { MilsimModule.SetFriendlyFireEnabled(value, out _feedback); _nextStatusRefresh = 0f; });
            CreateToggleSized(new Vector2(-124f, -164f), card, 13f, "DEAD BODIES",
                () => MilsimModule.DeadBodiesEnabled,
                value => { MilsimModule.SetDeadBodiesEnabled(value, out _feedback); _nextStatusRefresh = 0f; });
            // The label comes from the module's ready-made text, but the keyboard starts from the
            // raw DeadBodyLifetime value.
            CreateDynamicButton("RuleBodyTime", new Vector2(124f, -164f), card, 13f,
                () => "BODY TIME\n<b>" + MilsimModule.DeadBodyLifetimeLabel + "</b>",
                () => OpenNumericKeyboard("BODY TIME", MilsimModule.DeadBodyLifetime, PageId.HostSettings, true,
                    value => MilsimModule.SetDeadBodyLifetime(value, out _feedback)));

            // The action row uses four smaller 118-wide cards spaced 132 apart, at -198, -66, 66
            // and 198.
            Vector2 actionCard = new Vector2(118f, 52f);
            CreateToggleSized(new Vector2(-198f, -266f), actionCard, 10.5f, "CLEAR MAP\nON START",
                () => MilsimRules.CleanupOnGameStart,
                value => { MilsimModule.SetCleanupOnGameStart(value, out _feedback); _nextStatusRefresh = 0f; });
            CreateButton("CleanupNow", new Vector2(-66f, -266f), actionCard, "CLEAN UP\nNOW", 10.5f, () =>
            {
                MilsimModule.CleanupSpawnedItemsNow(out _feedback);
                _nextStatusRefresh = 0f;
            });
            CreateButton("ClearBodies", new Vector2(66f, -266f), actionCard, "CLEAR\nBODIES", 10.5f, () =>
            {
                MilsimModule.ClearAllCorpses(out _feedback);
                _nextStatusRefresh = 0f;
            });
            CreateButton("BoneMenuWhitelist", new Vector2(198f, -266f), actionCard, "BONEMENU\nWHITELIST", 10.5f,
                () => ShowPage(PageId.MilsimBoneMenuWhitelist));
            // A non-blank _feedback replaces the footer summary. Otherwise the footer lists lives
            // for sides 1 and 2, each read from the first team on that side, or says side lives
            // are disabled, and then adds the cleanup mode line.
            CreateDynamicText("RuleFooter", new Vector2(0f, -314f), new Vector2(540f, 28f), 11f, TextAlignmentOptions.Center,
                () => !string.IsNullOrWhiteSpace(_feedback) ? "<color=#FF6B05>" + _feedback + "</color>" :
                    ((MilsimModule.RespawnTokensEnabled ? "Side lives: " + string.Join(" | ", new[] { 1, 2 }.Select(side => $"{MilsimFactions.GetSideDisplayName(side, true)} {MilsimModule.GetTeamTokens(MilsimFactions.GetFirstTeamOnSide(side))}")) : "Side lives disabled") + "   •   Cleanup: " + MilsimModule.GetCleanupModeLine()),
                DashboardTheme.TextDim);
        }
    }
}
