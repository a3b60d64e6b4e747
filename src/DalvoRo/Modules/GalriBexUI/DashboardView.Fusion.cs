/*
 * Builds four dashboard pages: match content setup, map setup, the player's loadout chooser and
 * the server player list. Each Build method lays out widgets at fixed coordinates with the shared
 * Create helpers and reads live state from the Milsim, FusionSync and CloudSync modules. Button
 * callbacks change that state and then rebuild a page through ShowPage or
 * ShowPagePreservingFeedback. The static fields _loadoutPage, _teamBrowserPage and _feedback carry
 * paging and status text from one rebuild to the next. A callback that sets _feedback rebuilds
 * with the preserving variant so that its message appears on the new page.
 */
using MelonLoader;
using Il2CppTMPro;
using DalvoRo;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Milsim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        private static void BuildSetupContent()
{
    // The three numbered cards follow the order given in the hint: pack, then teams, then
    // loadouts. Each card opens its editor with SetupContent as the second argument, alongside the
    // target page.
    CreatePageTitle("Teams & Loadouts");
    CreateText("ContentSetupHint", new Vector2(0f, 216f), new Vector2(540f, 30f), 12f, TextAlignmentOptions.Center,
        "Choose the match Pack, then choose active teams.", DashboardTheme.TextDim);

    // The pack status line is passed through ShortLabel with a limit of 48 so it fits the card.
    CreateFeatureCard(new Vector2(0f, 133f), new Vector2(540f, 92f), "1. LOADOUT PACK",
        ShortLabel(MilsimLoadouts.GetActivePackStatusLine(), 48), DashIcon.Cloud, () => OpenWorkflowEditor(PageId.MilsimPacks, PageId.SetupContent));
    CreateFeatureCard(new Vector2(0f, 27f), new Vector2(540f, 92f), "2. TEAMS",
        $"{MilsimFactions.ActiveTeams.Count} {Plural(MilsimFactions.ActiveTeams.Count, "team", null)} available to players", DashIcon.Teams,
        () => OpenWorkflowEditor(PageId.MilsimFactionsPage, PageId.SetupContent));
    // Adds up the preset counts of every active team. For example, two teams with 3 and 4 presets
    // make 7 loadouts. With no active teams the sum is 0 and the label uses the plural form that
    // Plural chooses.
    int loadoutCount = MilsimFactions.ActiveTeams.Sum(team => MilsimLoadouts.GetPresetNames(team).Count);
    CreateFeatureCard(new Vector2(0f, -79f), new Vector2(540f, 92f), "3. VIEW LOADOUTS",
        $"{loadoutCount} {Plural(loadoutCount, "loadout", null)}  •  gear, ammo and player limits", DashIcon.Loadout,
        () => OpenWorkflowEditor(PageId.MilsimLoadout, PageId.SetupContent));
    CreateFeatureCard(new Vector2(0f, -185f), new Vector2(540f, 76f), "AVATARS & VEHICLES",
        "optional extras per team", DashIcon.Overview, () => OpenWorkflowEditor(PageId.MilsimTeams, PageId.SetupContent));
}

private static void BuildSetupWorld()
{
    CreatePageTitle("Map Setup");
    // The current scene name is shortened to 36 through ShortLabel and wrapped in rich-text bold
    // tags for the TMP label.
    CreateText("WorldScene", new Vector2(0f, 211f), new Vector2(540f, 30f), 13f, TextAlignmentOptions.Center,
        $"Setting up <b>{ShortLabel(MilsimModule.CurrentSceneName, 36)}</b>", DashboardTheme.TextDim);
    // The counts on both cards are read from the Points and Respawns collections each time the
    // page is built. They only change after a rebuild.
    CreateFeatureCard(new Vector2(0f, 95f), new Vector2(540f, 150f), "OBJECTIVES",
        $"{MilsimModule.Points.Count} placed  •  stand somewhere and add one", DashIcon.Objective,
        () => OpenWorkflowEditor(PageId.MilsimPoints, PageId.SetupWorld));
    CreateFeatureCard(new Vector2(0f, -83f), new Vector2(540f, 150f), "TEAM SPAWNS",
        $"{MilsimModule.Respawns.Count} placed  •  every team needs one", DashIcon.Spawn,
        () => OpenWorkflowEditor(PageId.MilsimRespawns, PageId.SetupWorld));
    CreateText("WorldHint", new Vector2(0f, -207f), new Vector2(520f, 48f), 12f, TextAlignmentOptions.Center,
        "Stand in the exact spot before pressing ADD on the next screen.", DashboardTheme.TextDim);
}

        private static void BuildMilsimLoadoutSelector()
        {
            // The title reads "Your Loadout" only while a session is active and no late join is
            // pending. In every other case it invites the player to choose.
            CreatePageTitle(MilsimModule.SessionActive && !MilsimModule.LateJoinPending
                ? "Your Loadout"
                : "Choose Loadout");
            MilsimTeam team = MilsimModule.GetSelectedTeam();
            // Without a team there are no presets to list, so the page shows only a prompt and
            // returns early. No pager or feedback bar is built.
            if (team == MilsimTeam.Unassigned)
            {
                CreateText("SelectKitNeedsTeam", new Vector2(0f, 40f), new Vector2(520f, 80f), 20f,
                    TextAlignmentOptions.Center, "Go back and pick a team first.", DashboardTheme.TextDim);
                return;
            }

            string selected = MilsimModule.GetSelectedLoadout();
            List<string> presets = MilsimLoadouts.GetPresetNames(team).ToList();
            const int pageSize = 5;
            // The stored page index is passed through ClampPage with the preset count and page
            // size before slicing. Skip/Take then yields at most five names, so page 1 shows
            // presets 5 to 9.
            _loadoutPage = ClampPage(_loadoutPage, presets.Count, pageSize);
            List<string> visible = presets.Skip(_loadoutPage * pageSize).Take(pageSize).ToList();
            bool locked = team == MilsimTeam.Unassigned;
            CreateFlagChip(new Vector2(-76f, 210f), new Vector2(56f, 34f), team);
            CreateText("SelectKitTeam", new Vector2(64f, 210f), new Vector2(220f, 32f), 13f,
                TextAlignmentOptions.Left, $"<b>{team.Tag()} LOADOUTS</b>", DashboardTheme.TextWhite);

            if (visible.Count == 0)
            {
                CreateText("NoKits", new Vector2(0f, 30f), new Vector2(520f, 80f), 19f,
                    TextAlignmentOptions.Center, "This team has no loadouts yet.\nTell the host.", DashboardTheme.HealthWarn);
            }

            float y = 145f;
            for (int visibleIndex = 0; visibleIndex < visible.Count; visibleIndex++)
            {
                string preset = visible[visibleIndex];
                // A preset is active when its name matches the selected loadout, ignoring case.
                bool active = string.Equals(preset, selected, StringComparison.OrdinalIgnoreCase);
                int itemCount = MilsimLoadouts.GetPresetItemCount(preset, team);
                int playerLimit = MilsimLoadouts.GetPresetPlayerLimit(preset, team);
                int userCount = MilsimModule.GetLoadoutUserCount(team, preset);
                // A preset counts as full only when it has a positive limit, its user count has
                // reached that limit, and it is not the player's own choice. With limit 2 and 2
                // users it is FULL for others but stays selectable for the player already on it.
                bool full = playerLimit > 0 && userCount >= playerLimit && !active;
                string itemPreview = MilsimLoadouts.GetPresetItemPreview(preset, team, 3);
                // A limit of zero or below means no cap, so "UNLIMITED" is shown instead of a
                // user/limit fraction.
                string limitText = playerLimit <= 0 ? "UNLIMITED" : $"{userCount}/{playerLimit} PLAYERS";
                // The action label is chosen in priority order: selected, then locked, then full,
                // then select.
                string action = active ? "SELECTED  ✓" : locked ? "LOCKED" : full ? "FULL" : "SELECT";
                // The button is created with empty text; the name, item line and action label are
                // added as separate children below. The callback captures the preset and flags
                // declared inside this iteration, so each button acts on its own row.
                GameObject button = CreateButton($"SimpleKit_{visibleIndex}", new Vector2(0f, y), new Vector2(540f, 58f), string.Empty, 13f,
                    () =>
                    {
                        if (locked)
                        { _feedback = "Choose a team first"; UpdateFeedbackText(); return; }
                        if (full)
                        { _feedback = "That loadout has no free player slots"; UpdateFeedbackText(); return; }
                        // SelectNextLoadout reports success and writes its message into _feedback.
                        // On success the current page is rebuilt with that message kept. On
                        // failure only the feedback text is refreshed, leaving the rows as they
                        // are.
                        if (MilsimModule.SelectNextLoadout(preset, out _feedback)) ShowPagePreservingFeedback(_currentPage); else UpdateFeedbackText();
                    });
                // Row tint shows state: green for the active preset, a faint gray for full or
                // locked rows, and the default look otherwise.
                if (active) TintButton(button, DashboardTheme.HealthGood, 0.34f);
                else if (full || locked) TintButton(button, DashboardTheme.OutlineGray, 0.12f);
                CreateText($"SimpleKitName_{visibleIndex}", new Vector2(-145f, 10f), new Vector2(230f, 24f), 15f,
                    TextAlignmentOptions.Left, $"<b>{ShortLabel(preset, 20)}</b>", DashboardTheme.TextWhite, button.transform);
                CreateText($"SimpleKitItems_{visibleIndex}", new Vector2(-105f, -12f), new Vector2(310f, 20f), 9.5f,
                    TextAlignmentOptions.Left, $"{itemCount} {Plural(itemCount, "ITEM", "ITEMS")}  •  {limitText}  •  {ShortLabel(itemPreview, 28)}", DashboardTheme.TextDim, button.transform);
                CreateText($"SimpleKitAction_{visibleIndex}", new Vector2(190f, 0f), new Vector2(120f, 26f), 11f,
                    TextAlignmentOptions.Center, action, active ? DashboardTheme.HealthGood : full || locked ? DashboardTheme.TextDim : DashboardTheme.Orange, button.transform);
                // Rows are spaced 66 units apart, starting at 145. Five rows therefore sit at 145,
                // 79, 13, -53 and -119, above the pager at -196.
                y -= 66f;
            }

            // The pager callback stores the chosen page and rebuilds this same page; the clamp
            // above keeps that page index in range.
            CreatePager("SimpleKits", _loadoutPage, presets.Count, 5, -196f, page => { _loadoutPage = page; ShowPage(PageId.MilsimLoadoutSelect); });
            CreateText("SimpleKitHint", new Vector2(0f, -242f), new Vector2(520f, 34f), 12f,
                TextAlignmentOptions.Center, locked ? "The game's already started, so you can't change your loadout now." : "Picking a loadout doesn't spawn it. You get it when you deploy.", DashboardTheme.TextDim);
            CreateFeedbackBar(-292f);
        }

        /// <summary>
        /// Draws a tinted panel at 0.22 alpha with bold text of the same accent colour on top. The
        /// text box is 10 units narrower and 4 units shorter than the panel, so the label sits
        /// inside its border.
        /// </summary>
        private static void CreateStatusPill(string name, Vector2 pos, Vector2 size, string label, Color accent)
        {
            CreatePanel(name, pos, size, accent, 0.22f);
            CreateText(name + "_Text", pos, new Vector2(size.x - 10f, size.y - 4f), 9.5f, TextAlignmentOptions.Center, $"<b>{label}</b>", accent);
        }

        private static ulong GetDashboardLocalPlatformId()
        {
            // Prefers the platform id of the roster entry marked local. If there is no such entry
            // or its id is zero, it asks FusionSync. The result is zero when neither source has an
            // id.
            MilsimRosterEntry? localEntry = MilsimModule.GetRoster().FirstOrDefault(entry => entry.IsLocal);
            if (localEntry != null && localEntry.PlatformId != 0UL)
                return localEntry.PlatformId;
            return FusionSyncModule.TryGetLocalPlatformId(out ulong localPlatformId) ? localPlatformId : 0UL;
        }

        private static string GetDashboardLocalPermissionLabel()
        {
            ulong localPlatformId = GetDashboardLocalPlatformId();
            // With no known id and no Fusion network, the local player is labelled HOST. Otherwise
            // PermissionLabel decides, even when the id is zero.
            return localPlatformId == 0UL && !FusionSyncModule.NetworkActive
                ? "HOST"
                : MilsimHostAccessModule.PermissionLabel(localPlatformId);
        }

        private static void BuildFusion()
        {
            CreatePageTitle("Server Player Options");
            // The subtitle is dynamic text, so its getter is read again after the page is built
            // rather than fixed at build time.
            CreateDynamicText("FusionSubtitle", new Vector2(0f, 286f), new Vector2(540f, 24f), 11.5f,
                TextAlignmentOptions.Left, () => MilsimModule.RequireGalriBexStatus, DashboardTheme.TextDim);

            // The three pills show session mode, local permission and Fusion connection state.
            // Their values are read once, at build time.
            CreateStatusPill("SessionModePill", new Vector2(-176f, 236f), new Vector2(138f, 30f),
                GalriBexRuntime.IsMultiplayerMode ? "MULTIPLAYER" : "SINGLEPLAYER",
                GalriBexRuntime.IsMultiplayerMode ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
            CreateStatusPill("LocalPermissionPill", new Vector2(-26f, 236f), new Vector2(126f, 30f),
                GetDashboardLocalPermissionLabel(), DashboardTheme.Orange);
            CreateStatusPill("NetworkPill", new Vector2(126f, 236f), new Vector2(152f, 30f),
                FusionSyncModule.NetworkActive ? "FUSION CONNECTED" : "FUSION OFFLINE",
                FusionSyncModule.NetworkActive ? DashboardTheme.HealthGood : DashboardTheme.TextDim);

            // In singleplayer mode only the notice and a switch button are drawn. The early return
            // skips the join banner, the roster and the bottom buttons.
            if (GalriBexRuntime.IsSingleplayerMode)
            {
                CreatePanel("SingleplayerPlayersPanel", new Vector2(0f, 42f), new Vector2(540f, 270f), DashboardTheme.Coffee, 0.46f);
                CreateDivider(new Vector2(-260f, 42f), new Vector2(6f, 226f), DashboardTheme.HealthWarn, 0.9f);
                CreateText("SingleplayerPlayersTitle", new Vector2(0f, 94f), new Vector2(500f, 44f), 18f,
                    TextAlignmentOptions.Center, "<b>Player management is off in Singleplayer</b>", DashboardTheme.TextWhite);
                CreateText("SingleplayerPlayersBody", new Vector2(0f, 34f), new Vector2(470f, 76f), 13f,
                    TextAlignmentOptions.Center, "Fusion, remote player selection, Host Access and network-only setup stay disabled so solo play keeps the useful local systems without lobby noise.", DashboardTheme.TextDim);
                CreateButton("SwitchPlayersToMulti", new Vector2(0f, -82f), new Vector2(300f, 46f), "SWITCH TO MULTIPLAYER", 12f, () =>
                {
                    // After the mode switch, the Fusion page is rebuilt and takes the multiplayer
                    // path below.
                    GalriBexRuntime.SetSessionMode(GalriBexSessionMode.Multiplayer);
                    _feedback = "Session Mode changed to Multiplayer";
                    ShowPagePreservingFeedback(PageId.Fusion);
                });
                CreateFeedbackBar(-286f);
                return;
            }

            // A pending website join request adds a banner with accept and dismiss buttons. Both
            // buttons rebuild the page so the banner disappears once the request has been handled.
            if (GalriBexCloudSyncModule.HasPendingJoin)
            {
                CreatePanel("WebJoinPanel", new Vector2(0f, 189f), new Vector2(540f, 48f), DashboardTheme.Orange, 0.18f);
                CreateText("WebJoinText", new Vector2(-82f, 189f), new Vector2(330f, 24f), 11f, TextAlignmentOptions.Left,
                    $"Website request: <b>{ShortLabel(GalriBexCloudSyncModule.PendingJoinServerName, 26)}</b>", DashboardTheme.Orange);
                CreateButton("WebJoinAccept", new Vector2(126f, 189f), new Vector2(114f, 30f), "JOIN", 10.5f, () =>
                {
                    // AcceptPendingJoin writes its own outcome into _feedback, which the
                    // preserving rebuild then displays.
                    GalriBexCloudSyncModule.AcceptPendingJoin(out _feedback);
                    ShowPagePreservingFeedback(PageId.Fusion);
                });
                CreateButton("WebJoinDismiss", new Vector2(242f, 189f), new Vector2(84f, 30f), "X", 12f, () =>
                {
                    GalriBexCloudSyncModule.DismissPendingJoin();
                    _feedback = "Join request dismissed";
                    ShowPagePreservingFeedback(PageId.Fusion);
                });
            }

            CreatePanel("PlayerListPanel", new Vector2(-144f, 32f), new Vector2(274f, 350f), DashboardTheme.Coffee, 0.46f);
            CreatePanel("SelectedPlayerPanel", new Vector2(158f, 32f), new Vector2(266f, 350f), DashboardTheme.Coffee, 0.42f);
            CreateSectionLabel(new Vector2(-274f, 176f), "PLAYERS");
            CreateSectionLabel(new Vector2(32f, 176f), "SELECTED PLAYER");

            // Descending order on the booleans puts the local player first and then the true host.
            // The rest are sorted by name.
            List<MilsimRosterEntry> roster = MilsimModule.GetRoster()
                .OrderByDescending(entry => entry.IsLocal)
                .ThenByDescending(entry => MilsimHostAccessModule.IsTrueHost(entry.PlatformId))
                .ThenBy(entry => entry.Name)
                .ToList();
            // When players exist but none is selected, the first sorted entry (usually the local
            // player) is selected. The right-hand panel is then never empty while the list has
            // rows.
            if (roster.Count > 0 && GetSelectedRosterPlayer() == null)
                SelectRosterPlayer(roster[0]);
            MilsimRosterEntry? selected = GetSelectedRosterPlayer();

            if (roster.Count == 0)
            {
                CreateText("NoRosterText", new Vector2(-144f, 20f), new Vector2(230f, 76f), 13f, TextAlignmentOptions.Center,
                    FusionSyncModule.NetworkActive ? "No GalriBex players are visible yet." : "Start or join a Fusion lobby. Players appear here automatically.", DashboardTheme.TextDim);
            }
            else
            {
                // The roster uses the same clamp-then-slice paging as the loadout list, five rows
                // per page.
                _teamBrowserPage = ClampPage(_teamBrowserPage, roster.Count, 5);
                List<MilsimRosterEntry> visibleRoster = roster.Skip(_teamBrowserPage * 5).Take(5).ToList();
                for (int i = 0; i < visibleRoster.Count; i++)
                {
                    MilsimRosterEntry entry = visibleRoster[i];
                    // Selection is matched by platform id, not by object identity, so it survives
                    // the roster being rebuilt on each refresh.
                    bool isSelected = selected != null && entry.PlatformId == selected.PlatformId;
                    // Row centres step down by 58 from 130, giving 130, 72, 14, -44 and -102 for a
                    // full page.
                    float rowY = 130f - (i * 58f);
                    GameObject row = CreateButton($"ServerPlayerRow_{i}", new Vector2(-144f, rowY), new Vector2(252f, 50f), string.Empty, 11f, () =>
                    {
                        // Each row's callback captures its own entry, selects it and rebuilds the
                        // page so the right panel follows the selection.
                        SelectRosterPlayer(entry);
                        ShowPage(PageId.Fusion);
                    });
                    // The selected row takes its team colour at lower alpha, plus a coloured bar
                    // at its left edge. Other rows use the plain button colour.
                    TintButton(row, isSelected ? MilsimExtensions.TeamColor(entry.Team) : DashboardTheme.ButtonBrown, isSelected ? 0.34f : 0.62f);
                    if (isSelected)
                        CreateDivider(new Vector2(-266f, rowY), new Vector2(5f, 38f), MilsimExtensions.TeamColor(entry.Team), 0.95f);

                    CreateText($"ServerPlayerName_{i}", new Vector2(-188f, rowY + 11f), new Vector2(150f, 20f), 12f, TextAlignmentOptions.Left,
                        $"<b>{ShortLabel(entry.Name, 18)}</b>", DashboardTheme.TextWhite);
                    string rowLoadoutLabel = string.IsNullOrWhiteSpace(entry.LoadoutName) ? "NO LOADOUT" : ShortLabel(entry.LoadoutName, 16);
                    CreateText($"ServerPlayerMeta_{i}", new Vector2(-188f, rowY - 10f), new Vector2(150f, 18f), 8.5f, TextAlignmentOptions.Left,
                        $"{entry.Team.Tag()} | {rowLoadoutLabel}", DashboardTheme.TextDim);
                    // Co-hosts get a green pill and hosts an orange one. Any other permission
                    // level falls back to dim text colour.
                    Color permissionColor = MilsimHostAccessModule.GetPermissionLevel(entry.PlatformId) switch
                    {
                        GalriBexPermissionLevel.CoHost => DashboardTheme.HealthGood,
                        GalriBexPermissionLevel.Host => DashboardTheme.Orange,
                        _ => DashboardTheme.TextDim
                    };
                    CreateStatusPill($"ServerPlayerPerm_{i}", new Vector2(-50f, rowY + 11f), new Vector2(72f, 20f),
                        MilsimHostAccessModule.PermissionLabel(entry.PlatformId), permissionColor);
                    // At most one lower status pill is shown per row, in priority order: LOCAL,
                    // then READY, then NO TEAM. A row matching none of these has no lower pill.
                    if (entry.IsLocal)
                        CreateStatusPill($"ServerPlayerLocal_{i}", new Vector2(-50f, rowY - 12f), new Vector2(72f, 20f), "LOCAL", DashboardTheme.HealthGood);
                    else if (entry.IsReady)
                        CreateStatusPill($"ServerPlayerReady_{i}", new Vector2(-50f, rowY - 12f), new Vector2(72f, 20f), "READY", DashboardTheme.HealthGood);
                    else if (entry.Team == MilsimTeam.Unassigned)
                        CreateStatusPill($"ServerPlayerNoTeam_{i}", new Vector2(-50f, rowY - 12f), new Vector2(72f, 20f), "NO TEAM", DashboardTheme.HealthWarn);
                }

                CreatePager("ServerPlayerRoster", _teamBrowserPage, roster.Count, 5, -170f, page =>
                {
                    _teamBrowserPage = page;
                    ShowPage(PageId.Fusion);
                });
            }

            // Detailed controls for the selected player are built by
            // BuildFusionSelectedPlayerPanel. A placeholder is shown only when the roster was
            // empty and nothing could be selected.
            if (selected == null)
            {
                CreateText("SelectedPlayerMissing", new Vector2(158f, 48f), new Vector2(220f, 70f), 14f, TextAlignmentOptions.Center,
                    "Select a player to view setup and permission controls.", DashboardTheme.TextDim);
            }
            else
            {
                BuildFusionSelectedPlayerPanel(selected);
            }

            CreateButton("RefreshFusion", new Vector2(-140f, -224f), new Vector2(168f, 40f), "REFRESH PLAYERS", 10.5f, () =>
            {
                // After the heartbeat request, _nextStatusRefresh is zeroed and the page is
                // rebuilt with the feedback message kept. The list on screen still reflects the
                // current roster until replies arrive.
                FusionSyncModule.RequestHeartbeat();
                _feedback = "Refreshing the player list";
                _nextStatusRefresh = 0f;
                ShowPagePreservingFeedback(PageId.Fusion);
            });
            // The same button reads "TEAM BOARD" for players who can edit server setup and "MY
            // TEAM" for others. Both open the teams page.
            CreateButton("OpenTeamsFromPlayers", new Vector2(38f, -224f), new Vector2(168f, 40f), MilsimModule.CanEditServerSetup ? "TEAM BOARD" : "MY TEAM", 10.5f, () => ShowPage(PageId.MilsimTeams));
            CreateButton("RefreshServers", new Vector2(216f, -224f), new Vector2(138f, 40f), "SERVERS", 10.5f, () =>
            {
                // Asks CloudSync for the server list and rebuilds this page with the feedback
                // message kept.
                GalriBexCloudSyncModule.RequestServerList();
                _feedback = "Refreshing GalriBex server browser";
                _nextStatusRefresh = 0f;
                ShowPagePreservingFeedback(PageId.Fusion);
            });

            CreateFeedbackBar(-286f);
        }
    }
}
