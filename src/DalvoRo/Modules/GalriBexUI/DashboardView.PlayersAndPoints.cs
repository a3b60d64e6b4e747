/*
 * Builds four milsim dashboard pages: loadout packs (local and website), one player's assignment,
 * the local player's squad, and the objective list with its per-objective editor. Each builder
 * lays widgets out at fixed coordinates and wires button callbacks that call a module, which
 * writes its result message into the shared _feedback field. After a callback, the page either
 * sets _nextStatusRefresh to 0 or rebuilds itself through ShowPage or ShowPagePreservingFeedback.
 * Lists are paged by clamping a static page index with ClampPage, then taking one page with Skip
 * and Take; CreatePager rebuilds the same page with the new index. Squad rows and objective rows
 * store a selection (the roster player or _selectedPointId) before opening the matching edit page.
 * That page looks its target up again and shows a notice if the target is gone.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Il2CppTMPro;
using UnityEngine;
using DalvoRo.Modules.Milsim;
using CloudSyncModule = DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule;
using FusionSyncModule = DalvoRo.Modules.FusionSync.FusionSyncModule;
using HubTeam = DalvoRo.Modules.Milsim.MilsimTeam;
using MilsimFactionsModule = DalvoRo.Modules.Milsim.MilsimFactions;
using MilsimHostAccessModule = DalvoRo.Modules.Milsim.MilsimHostAccessModule;
using MilsimLoadoutsModule = DalvoRo.Modules.Milsim.MilsimLoadouts;
using MilsimModule = DalvoRo.Modules.Milsim.MilsimModule;


namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    private static void BuildMilsimPacks()
    {
        // The status text is passed as a delegate rather than a fixed string, so it reads the
        // module's current pack state each time it is called.
        CreatePageTitle("Loadout pack");
        // The suffix is checked in order: following the host's pack wins, and otherwise a
        // networked non-manager sees the waiting line. A host or offline player gets no second
        // line.
        SetStatusArea(
            new Vector2(0f, 200f),
            new Vector2(540f, 40f),
            () => "Current loadout pack: <b>" + MilsimLoadoutsModule.ActivePackName + "</b>" +
                    (MilsimLoadoutsModule.IsFollowingHostPack ? "\nThis comes from the host - it changes when they switch packs" :
                     FusionSyncModule.NetworkActive && !MilsimModule.CanManage ? "\nWaiting for the host's pack" : string.Empty),
            13f);

        List<MilsimLoadoutsModule.PackChoice> packs = MilsimLoadoutsModule.GetPackLibrary().ToList();
        // Four packs per page, and the index is clamped in case the library shrank since the last
        // build. With 9 packs, page 2 skips 8 and shows only the ninth.
        _packsPage = ClampPage(_packsPage, packs.Count, 4);
        float rowY = 144f;
        foreach (MilsimLoadoutsModule.PackChoice pack in packs.Skip(_packsPage * 4).Take(4))
        {
            // The active pack is matched by storage key ignoring case, so keys that differ only in
            // letter case count as the same pack.
            bool selected = string.Equals(MilsimLoadoutsModule.ActivePackStorageKey, pack.StorageKey, System.StringComparison.OrdinalIgnoreCase);
            // System packs get a fixed label; any other name is cut by ShortLabel to 26
            // characters.
            string label = pack.IsSystem ? "GALRIBEX BASE  ·  SYSTEM" : ShortLabel(pack.DisplayName, 26);
            GameObject row = CreateButton(
                "PackRow_" + pack.StorageKey,
                new Vector2(0f, rowY),
                new Vector2(500f, 44f),
                (selected ? "✓ " : string.Empty) + label,
                14f,
                () =>
                {
                    // SetActivePack reports through _feedback, and the page is reopened so the
                    // check mark and orange tint move to the new selection.
                    MilsimLoadoutsModule.SetActivePack(pack.StorageKey, out _feedback);
                    ShowPagePreservingFeedback(PageId.MilsimPacks);
                });
            if (selected) TintButton(row, DashboardTheme.Orange, 0.34f);
            // Rows are 44 tall and stepped by 50, leaving a 6-unit gap. After four rows rowY is
            // 144 - 200 = -56, so the pager lands at -60.
            rowY -= 50f;
        }
        CreatePager("Packs", _packsPage, packs.Count, 4, rowY - 4f, p => { _packsPage = p; ShowPage(PageId.MilsimPacks); });

        // The website section sits at fixed positions and does not follow the local pack rows
        // above it.
        CreateSectionLabel(new Vector2(-282f, -104f), "Website packs");
        SetFeedbackAnchorText(
            "PackWebStatus",
            new Vector2(0f, -134f),
            new Vector2(540f, 30f),
            12f,
            () => CloudSyncModule.PackListStatus);

        float webY = -172f;
        // Only the first three listed website packs are shown, with no pager for the rest.
        foreach (CloudSyncModule.CloudPackInfo listed in CloudSyncModule.PackListing.Take(3))
        {
            CloudSyncModule.CloudPackInfo captured = listed;
            CreateButton(
                "WebPack_" + captured.Slug,
                new Vector2(0f, webY),
                new Vector2(500f, 40f),
                "SYNC  <b>" + ShortLabel(string.IsNullOrWhiteSpace(captured.DisplayName) ? captured.Name : captured.DisplayName, 24) + "</b>" + (captured.Mine ? "  (yours)" : string.Empty),
                12f,
                () =>
                {
                    CloudSyncModule.DownloadPack(captured.Slug, string.IsNullOrWhiteSpace(captured.DisplayName) ? captured.Name : captured.DisplayName);
                    // Downloading does not rebuild the page; only the status refresh marker is
                    // reset, like most other callbacks in this file.
                    _nextStatusRefresh = 0f;
                });
            webY -= 46f;
        }

        CreateSmallButton(
            new Vector2(0f, -310f),
            "REFRESH WEBSITE PACKS",
            () =>
            {
                // refreshBase: true is passed with the list request.
                CloudSyncModule.RequestPackList(refreshBase: true);
                _nextStatusRefresh = 0f;
            });
    }

    private static void SetFeedbackAnchorText(string name, Vector2 pos, Vector2 size, float fontSize, Func<string> provider)
    {
        // The text starts with the provider's current value. The binding is then kept in
        // _dynamicLabels so the same provider can be called again to update this label.
        TextMeshProUGUI text = CreateText(name, pos, size, fontSize, TextAlignmentOptions.Center, provider(), DashboardTheme.TextDim);
        _dynamicLabels.Add(new DynamicLabelBinding { Text = text, Provider = provider });
    }

    private static void BuildMilsimPlayerEdit()
    {
        // The selection can point to a player who has left, in which case only a notice is shown
        // and nothing else is built.
        MilsimRosterEntry? selectedPlayer = GetSelectedRosterPlayer();
        CreatePageTitle("Player Assignment");

        if (selectedPlayer == null)
        {
            CreateText(
                "PlayerEditMissing",
                new Vector2(0f, 60f),
                new Vector2(520f, 60f),
                20f,
                TextAlignmentOptions.Center,
                "Player is no longer in the lobby",
                DashboardTheme.TextDim);
            return;
        }

        // currentKit and leadership are computed once here, so the status line keeps them until
        // the page is rebuilt. Name and team inside the lambda are read from entry on each call.
        MilsimRosterEntry entry = selectedPlayer;
        string loadoutRaw = entry.LoadoutName;
        string currentKit = string.IsNullOrWhiteSpace(loadoutRaw) ? "NO LOADOUT" : loadoutRaw;
        string leadership = entry.IsSquadLeader ? " | COMMAND: SQUAD LEADER" : " | COMMAND: MEMBER";
        // Unassigned players get no flag chip, only the text status.
        if (entry.Team != HubTeam.Unassigned) CreateFlagChip(new Vector2(-230f, 190f), new Vector2(50f, 32f), entry.Team);
        SetStatusArea(
            new Vector2(20f, 190f),
            new Vector2(480f, 54f),
            () => $"<b>{entry.Name}</b>  •  {entry.Team.Tag()}{leadership}  •  {currentKit}",
            16f);

        Vector2 permissionPillPosition = new Vector2(220f, 226f);
        Vector2 permissionPillSize = new Vector2(96f, 24f);
        string permissionLabel = MilsimHostAccessModule.PermissionLabel(entry.PlatformId);
        // Host shows orange, co-host shows the good-health colour, and every other level shows dim
        // text.
        Color permissionLabelColor = MilsimHostAccessModule.GetPermissionLevel(entry.PlatformId)
                                     switch
                                     {
                                         GalriBexPermissionLevel.Host => DashboardTheme.Orange,
                                         GalriBexPermissionLevel.CoHost => DashboardTheme.HealthGood,
                                         _ => DashboardTheme.TextDim
                                     };
        CreateStatusPill(
            "PlayerEditPermission",
            permissionPillPosition,
            permissionPillSize,
            permissionLabel,
            permissionLabelColor);

        // Team assignment is server administration
        if (MilsimModule.CanEditServerSetup)
        {
            CreateSectionLabel(new Vector2(-282f, 132f), "TEAM");

            // Unassigned is always the first choice, followed by the active teams. With three
            // active teams there are 4 choices at width 126 and spacing 136. With four active
            // teams there are 5 choices, which shrink to 102 and 108.
            HubTeam[] teams = new[] { HubTeam.Unassigned }.Concat(MilsimFactionsModule.ActiveTeams).ToArray();
            float teamWidth = teams.Length <= 4 ? 126f : 102f;
            float teamSpacing = teams.Length <= 4 ? 136f : 108f;
            float[] positions = SpreadPositions(teams.Length, teamSpacing);
            for (int i = 0; i < teams.Length; i++)
            {
                HubTeam team = teams[i];
                CreateTeamFlagChoice(
                    $"AssignTeam_{team}",
                    new Vector2(positions[i], 92f),
                    new Vector2(teamWidth, 46f),
                    team,
                    string.Empty,
                    entry.Team == team,
                    () =>
                    {
                        // Confirmation is only asked when the team actually changes. The key
                        // includes both the player and the target team, so each distinct move is
                        // confirmed on its own, and clicking the current team goes straight to
                        // SetTeam.
                        if (entry.Team != team
                            && !ConfirmAdministration($"assign_team_{entry.PlatformId}_{team}"))
                            return;
                        MilsimModule.SetTeam(entry, team, out _feedback);
                        _nextStatusRefresh = 0f;
                    },
                    "FREE");
            }
        }
        else
        {
            if (entry.Team != HubTeam.Unassigned) CreateFlagChip(new Vector2(-54f, 118f), new Vector2(52f, 32f), entry.Team);
            CreateText(
                "PlayerTeamReadOnly",
                new Vector2(64f, 118f),
                new Vector2(180f, 34f),
                15f,
                TextAlignmentOptions.Left,
                $"<b>{entry.Team.Tag()} TEAM</b>",
                DashboardTheme.TextWhite);
        }

        // Without the team picker, the leadership and loadout blocks move up by 62 to fill the
        // space.
        float libraryY = MilsimModule.CanEditServerSetup ? 0f : 62f;

        CreateSectionLabel(new Vector2(-282f, libraryY + 40f), "LEADERSHIP");

        // A current squad leader gets a static coloured banner instead of a button, so leadership
        // cannot be re-assigned to the same player from here.
        if (entry.IsSquadLeader)
        {
            CreatePanel("CurrentSquadLeader", new Vector2(0f, libraryY), new Vector2(500f, 46f), entry.Team.TeamColor(), 0.34f);
            CreateText(
                "CurrentSquadLeaderText",
                new Vector2(0f, libraryY),
                new Vector2(480f, 30f),
                15f,
                TextAlignmentOptions.Center,
                "CURRENT SQUAD LEADER",
                entry.Team.TeamColor());
        }
        else
        {
            CreateButton(
                "TransferSquadLeader",
                new Vector2(0f, libraryY),
                new Vector2(500f, 46f),
                "MAKE SQUAD LEADER",
                15f,
                () =>
                {
                    MilsimModule.SetSquadLeader(entry, out _feedback);
                    _nextStatusRefresh = 0f;
                });
        }

        float loadoutHeaderY = libraryY - 58f;
        CreateSectionLabel(new Vector2(-282f, loadoutHeaderY), "LOADOUT");

        // Presets come from the player's team, three per page. The index is clamped because the
        // list changes when the team changes.
        var presets = MilsimLoadoutsModule.GetPresetNames(entry.Team).ToList();
        _playerEditLoadoutPage = ClampPage(_playerEditLoadoutPage, presets.Count, 3);
        var pagePresets = presets.Skip(_playerEditLoadoutPage * 3).Take(3).ToList();
        float loadoutRowY = loadoutHeaderY - 42f;
        for (int i = 0; i < pagePresets.Count; i++)
        {
            string preset = pagePresets[i];
            // The check mark compares the stored loadout name with each preset ignoring case.
            bool selected = string.Equals(currentKit, preset, System.StringComparison.OrdinalIgnoreCase);
            string prefix = selected ? "✓ " : string.Empty;
            // The item count is looked up per preset and team at build time, and Plural picks the
            // word form.
            int loadoutItemCount = MilsimLoadoutsModule.GetPresetItemCount(preset, entry.Team);
            string label = $"{prefix}{preset}  •  {loadoutItemCount} {Plural(loadoutItemCount, "item")}";
            CreateChoiceButton($"AssignLoadout_{i}", new Vector2(0f, loadoutRowY), new Vector2(500f, 40f), label, selected, DashboardTheme.Orange, () =>
            {
                MilsimModule.SetLoadout(entry, preset, out _feedback);
                _nextStatusRefresh = 0f;
            });
            loadoutRowY -= 44f;
        }

        CreatePager("PlayerLoadouts", _playerEditLoadoutPage, presets.Count, 3, loadoutRowY - 2f,
            page => { _playerEditLoadoutPage = page; ShowPage(PageId.MilsimPlayerEdit); });

        // Delegate / revoke host access on this player
        if (MilsimModule.CanDelegateHostAccess && !entry.IsLocal && !MilsimHostAccessModule.IsTrueHost(entry.PlatformId))
        {
            // isCoHost is fixed at build time and drives the label, the action and the confirm
            // key. Because of this, grant and remove are confirmed separately, and the page is
            // reopened afterwards so the button flips.
            bool isCoHost = MilsimHostAccessModule.IsCoHost(entry.PlatformId);
            CreateButton("PlayerEditHostAccess", new Vector2(0f, -278f), new Vector2(300f, 38f),
                isCoHost ? "REMOVE HOST ACCESS" : "GRANT HOST ACCESS", 11f,
                () =>
                {
                    if (!ConfirmAdministration($"host_access_{entry.PlatformId}_{isCoHost}")) return;
                    if (isCoHost) MilsimHostAccessModule.RemoveHostAccess(entry, out _feedback);
                    else MilsimHostAccessModule.GrantHostAccess(entry, out _feedback);
                    _nextStatusRefresh = 0f;
                    ShowPagePreservingFeedback(PageId.MilsimPlayerEdit);
                });
        }

        CreateFeedbackBar(-326f);
    }

    private static void BuildMilsimSquad()
    {
        // The team is read once when the page is built, while the member count in the status
        // lambda re-counts the roster on each call.
        HubTeam myTeam = MilsimModule.GetLocalTeam();
        CreatePageTitle("My Squad");
        if (myTeam != HubTeam.Unassigned) CreateFlagChip(new Vector2(-230f, 176f), new Vector2(50f, 32f), myTeam);
        SetStatusArea(
            new Vector2(20f, 176f),
            new Vector2(490f, 54f),
            () =>
            {
                int memberCount = MilsimModule.GetRoster().Count(r => r.Team == myTeam);
                return $"<b>{myTeam.Tag()} SQUAD</b>  •  {memberCount} {Plural(memberCount, "member")}";
            },
            17f);

        // OrderByDescending on a bool puts squad leaders first, then everyone is ordered by name.
        // When the local team is Unassigned, this lists every unassigned roster entry.
        List<MilsimRosterEntry> squad = MilsimModule.GetRoster()
            .Where(r => r.Team == myTeam)
            .OrderByDescending(r => r.IsSquadLeader)
            .ThenBy(r => r.Name)
            .ToList();
        // Five members per page, with rows stepped by 64 from 116 down to -140. The pager sits at
        // a fixed -218 below the fifth row.
        _squadPage = ClampPage(_squadPage, squad.Count, 5);
        var pageMembers = squad.Skip(_squadPage * 5).Take(5).ToList();
        float rowY = 116f;
        for (int i = 0; i < pageMembers.Count; i++)
        {
            MilsimRosterEntry member = pageMembers[i];
            // The leader's row is drawn as a non-clickable panel with a badge. Every other member
            // is a button that opens that player's assignment page.
            if (member.IsSquadLeader)
            {
                CreatePanel($"Squad_SL_Panel_{i}", new Vector2(0f, rowY), new Vector2(520f, 56f), DashboardTheme.Orange, 0.3f);
                CreateColorRect($"Squad_SL_Badge_{i}", new Vector2(-190f, rowY), new Vector2(114f, 34f), DashboardTheme.Orange, 0.96f, 0f);
                CreateText(
                    $"Squad_SL_BadgeText_{i}",
                    new Vector2(-190f, rowY),
                    new Vector2(108f, 24f),
                    12f,
                    TextAlignmentOptions.Center,
                    "<b>SQUAD LEADER</b>",
                    DashboardTheme.PanelDark);
                string leaderLabel = member.Name + (member.IsLocal ? " <i>(you)</i>" : string.Empty);
                CreateText(
                    $"Squad_SL_{i}",
                    new Vector2(60f, rowY),
                    new Vector2(370f, 52f),
                    20f,
                    TextAlignmentOptions.Left,
                    leaderLabel,
                    DashboardTheme.Orange);
            }
            else
            {
                CreateButton($"Squad_Row_{i}", new Vector2(0f, rowY), new Vector2(520f, 56f), member.Name, 21f, () =>
                {
                    // The player is stored as the roster selection before switching, because the
                    // edit page reads it through GetSelectedRosterPlayer.
                    SelectRosterPlayer(member);
                    ShowPage(PageId.MilsimPlayerEdit);
                });
            }

            rowY -= 64f;
        }

        // The hint shows when the team has zero or one entry, so a lone member still sees it
        // alongside their own row.
        if (squad.Count <= 1)
        {
            CreateText(
                "SquadEmpty",
                new Vector2(0f, -60f),
                new Vector2(540f, 60f),
                18f,
                TextAlignmentOptions.Center,
                "No soldiers on your team yet.\nThey join from their own DEPLOY screen.",
                DashboardTheme.TextDim);
        }

        CreatePager("Squad", _squadPage, squad.Count, 5, -218f, p => { _squadPage = p; ShowPage(PageId.MilsimSquad); });

        CreateWideButton(new Vector2(0f, -278f), "SET SQUAD LOADOUTS", () => OpenLoadoutSelector(PageId.MilsimSquad));

        CreateFeedbackBar(-338f);
    }

    private static void BuildMilsimPoints()
    {
        CreatePageTitle("OBJECTIVES");
        // Capture time and radius are formatted with no decimals.
        SetStatusArea(
            new Vector2(0f, 174f),
            new Vector2(540f, 58f),
            () => $"{MilsimModule.Points.Count} {Plural(MilsimModule.Points.Count, "objective")} | capture {MilsimModule.CaptureHoldSeconds:0}s | radius {MilsimModule.CaptureRadius:0}m",
            17f);

        var points = MilsimModule.Points;
        // An empty list only adds a notice; the pager and the add button below are still built.
        if (points.Count == 0)
        {
            CreateText(
                "NoPoints",
                new Vector2(0f, 112f),
                new Vector2(540f, 50f),
                22f,
                TextAlignmentOptions.Center,
                "No points placed yet",
                DashboardTheme.TextDim);
        }

        bool editable = MilsimModule.CanEditServerSetup;
        _pointsPage = ClampPage(_pointsPage, points.Count, 5);
        var pagePoints = points.Skip(_pointsPage * 5).Take(5).ToList();
        float rowY = 112f;
        for (int i = 0; i < pagePoints.Count; i++)
        {
            MilsimPoint point = pagePoints[i];
            // Editable rows are blank-labelled buttons with the name and owner text laid over
            // them. Read-only rows use a plain panel at the same size, so the layout matches.
            if (editable)
            {
                CreateButton($"Row_Point_{i}", new Vector2(0f, rowY), new Vector2(520f, 56f), string.Empty, 18f, () =>
                {
                    // Only the id is stored; the edit page finds the point again by id, so a
                    // removed point is detected there.
                    _selectedPointId = point.Id;
                    ShowPage(PageId.MilsimPointEdit);
                });
            }
            else
            {
                CreatePanel($"PointReadOnly_{i}", new Vector2(0f, rowY), new Vector2(520f, 56f), DashboardTheme.Coffee, 0.42f);
            }
            CreateText(
                $"PointName_{i}",
                new Vector2(-126f, rowY),
                new Vector2(250f, 34f),
                17f,
                TextAlignmentOptions.Left,
                $"<b>{ShortLabel(point.Name, 22)}</b>",
                DashboardTheme.TextWhite);

            // Neutral points show a text tag, and owned points show the owner's flag at the same
            // spot.
            if (point.Owner == HubTeam.Unassigned)
            {
                CreateText(
                    $"PointNeutral_{i}",
                    new Vector2(184f, rowY),
                    new Vector2(120f, 30f),
                    11f,
                    TextAlignmentOptions.Center,
                    "NEUTRAL",
                    DashboardTheme.TextDim);
            }
            else
            {
                CreateFlagChip(new Vector2(184f, rowY), new Vector2(72f, 38f), point.Owner);
            }

            rowY -= 64f;
        }

        CreatePager("Objectives", _pointsPage, points.Count, 5, -214f, p => { _pointsPage = p; ShowPage(PageId.MilsimPoints); });

        // Control point editing is server administration
        if (editable)
        {
            // Adding a point is limited to players who can edit server setup; the module places it
            // and reports through _feedback.
            CreateWideButton(new Vector2(0f, -274f), "ADD POINT HERE", () =>
            {
                MilsimModule.AddPointHere(out _feedback);
                _nextStatusRefresh = 0f;
            });
        }

        CreateFeedbackBar(-334f);
    }

    private static void BuildMilsimPointEdit()
    {
        // The point is found again by the stored id. After a removal the id is 0, and this falls
        // through to the missing notice.
        MilsimPoint? point = MilsimModule.Points.FirstOrDefault(candidate => candidate.Id == _selectedPointId);
        CreatePageTitle("OBJECTIVE");

        if (point == null)
        {
            CreateText(
                "PointEditMissing",
                new Vector2(0f, 60f),
                new Vector2(520f, 60f),
                20f,
                TextAlignmentOptions.Center,
                "Objective no longer exists",
                DashboardTheme.TextDim);
            return;
        }

        if (point.Owner != HubTeam.Unassigned) CreateFlagChip(new Vector2(-230f, 180f), new Vector2(52f, 34f), point.Owner);
        SetStatusArea(
            new Vector2(20f, 180f),
            new Vector2(480f, 64f),
            () => $"<b>{point.Name}</b>  •  {point.LevelName}\nOWNER  •  {(point.Owner == HubTeam.Unassigned ? "NEUTRAL" : point.Owner.Tag())}",
            16f);

        CreateSectionLabel(new Vector2(-282f, 112f), "OWNER");

        // The owner picker uses the same choice list and width rules as the team picker on the
        // player page.
        HubTeam[] ownerChoices = new[] { HubTeam.Unassigned }.Concat(MilsimFactionsModule.ActiveTeams).ToArray();
        float ownerWidth = ownerChoices.Length <= 4 ? 126f : 102f;
        float ownerSpacing = ownerChoices.Length <= 4 ? 136f : 108f;
        float[] positions = SpreadPositions(ownerChoices.Length, ownerSpacing);
        for (int i = 0; i < ownerChoices.Length; i++)
        {
            HubTeam owner = ownerChoices[i];
            CreateTeamFlagChoice(
                $"PointOwner_{owner}",
                new Vector2(positions[i], 70f),
                new Vector2(ownerWidth, 50f),
                owner,
                string.Empty,
                point.Owner == owner,
                () =>
                {
                    // Unlike a team assignment, changing a point's owner runs without an
                    // administration confirmation.
                    MilsimModule.SetPointOwner(point, owner, out _feedback);
                    _nextStatusRefresh = 0f;
                },
                "NEUTRAL");
        }

        string removeConfirmKey = $"remove_objective_{point.Id}";
        // The confirm key includes the point id, so confirmations are tracked per objective.
        CreateConfirmButton("RemoveObjective", new Vector2(0f, -40f), new Vector2(300f, 58f), "REMOVE OBJECTIVE", 20f, removeConfirmKey, () =>
        {
            // On success the message is copied before ShowPage and written back after it, and
            // UpdateFeedbackText is called, so the removal message stays visible on the list page.
            // On failure the page stays open with the module's message.
            if (MilsimModule.RemovePoint(point, out _feedback))
            {
                string removedLocationMessage = _feedback;
                _selectedPointId = 0;
                ShowPage(PageId.MilsimPoints);
                _feedback = removedLocationMessage;
                UpdateFeedbackText();
            }
            _nextStatusRefresh = 0f;
        });

        CreateFeedbackBar(-300f);
    }
}
