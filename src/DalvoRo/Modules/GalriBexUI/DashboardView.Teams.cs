/*
 * Builds three dashboard pages for managing milsim teams: a roster browser, a per-team avatar
 * whitelist editor and a faction vehicle garage. It also has helpers that draw team flag chips.
 * All three pages read and write shared static state: the filters _teamBrowserFilter,
 * _avatarTeamFilter and _vehicleTeamFilter, the page indexes _teamBrowserPage and _vehiclePage,
 * and _feedback and _nextStatusRefresh. Buttons change that state and then call ShowPage or
 * ShowPagePreservingFeedback, which rebuilds the page from scratch. The team browser copies its
 * selected team into the avatar and vehicle filters before it navigates to those pages.
 */
using System;
using System.Linq;
using Il2CppInterop.Runtime;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using UnityEngine;
using UnityEngine.SceneManagement;
using UnityEngine.UI;
using DalvoRo.Modules.Milsim;
namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    private static void BuildMilsimTeams()
    {
        CreatePageTitle("Team Browser");
        // NONE is appended last so unassigned players get their own tab, and it guarantees
        // teams[0] exists. If the remembered filter is no longer an active team, the view falls
        // back to the first tab.
        var teams = MilsimFactions.ActiveTeams.Concat([MilsimTeam.NONE]).ToArray();
        if (!teams.Contains(_teamBrowserFilter))
            _teamBrowserFilter = teams[0];

        // Tabs are spread with narrower spacing once there are more than four of them.
        var xPositions = SpreadPositions(teams.Length, teams.Length <= 4 ? 132f : 108f);
        for (int i = 0; i < teams.Length; i++)
            CreateTeamFilterButton(new Vector2(xPositions[i], 190f), teams[i]);

        CreatePanel("TeamTable", new(0f, 14f), new(524f, 300f), DashboardTheme.Coffee, 0.36f);
        // The unassigned view has no flag chip, only the UNASSIGNED header text.
        if (_teamBrowserFilter != MilsimTeam.NONE)
            CreateFlagChip(new(-232f, 136f), new(40f, 26f), _teamBrowserFilter);

        CreateText(
            "TeamHeaderName",
            new(-138f, 136f),
            new(200f, 26f),
            17f,
            TextAlignmentOptions.Left,
            _teamBrowserFilter == MilsimTeam.NONE ? "UNASSIGNED" : _teamBrowserFilter.Tag() + " ROSTER",
            DashboardTheme.TextWhite
        );
        CreateText("TeamHeaderKit", new(94f, 136f), new(110f, 26f), 16f, TextAlignmentOptions.Center, "LOADOUT", DashboardTheme.TextDim);
        CreateText("TeamHeaderStatus", new(216f, 136f), new(100f, 26f), 16f, TextAlignmentOptions.Center, "STATUS", DashboardTheme.TextDim);

        // OrderByDescending on a bool puts squad leaders (true) before everyone else, and ThenBy
        // sorts each group alphabetically by name.
        var allRoster = MilsimModule.GetRoster()
            .Where(r => r.Team == _teamBrowserFilter)
            .OrderByDescending(r => r.IsSquadLeader)
            .ThenBy(r => r.Name)
            .ToList();

        // The page index is clamped against the full count before slicing. For example, with 7
        // players on page 1, Skip(5).Take(5) yields the 6th and 7th players.
        _teamBrowserPage = ClampPage(_teamBrowserPage, allRoster.Count, 5);
        var roster = allRoster.Skip(_teamBrowserPage * 5).Take(5).ToList();

        // Rows start at y 96 and step down 52 each, so five rows span from 96 to -112, above the
        // pager at -180.
        float ty = 96f;
        for (int i = 0; i < roster.Count; i++)
        {
            var r = roster[i];
            var tag = r.IsLocal ? " (you)" : "";
            // The lambda captures the loop-local r, so each row selects its own player before
            // opening the edit page.
            var rowObj = CreateButton($"TeamRow_{i}", new(0f, ty), new(500f, 48f), "", 15f, () =>
            {
                SelectRosterPlayer(r);
                ShowPage(PageId.MilsimPlayerEdit);
            });

            // The null-forgiving operator is used because IsNullOrWhiteSpace has already excluded
            // null.
            var kit = string.IsNullOrWhiteSpace(r.LoadoutName) ? "NO LOADOUT" : r.LoadoutName!;

            // The leader badge takes the left of the row. The name then shifts right, narrows from
            // 232 to 138 and truncates at 15 characters instead of 17.
            if (r.IsSquadLeader)
            {
                CreateColorRect($"TeamRowSLBadge_{i}", new(-202f, ty), new(90f, 28f), DashboardTheme.Orange, 0.94f, 0f);
                CreateText($"TeamRowSLBadgeText_{i}", new(-202f, ty), new(84f, 20f), 10.5f,
                    TextAlignmentOptions.Center, "<b>SQUAD LEADER</b>", DashboardTheme.PanelDark);
            }

            CreateText($"TeamRowName_{i}", new(r.IsSquadLeader ? -82f : -128f, ty),
                new(r.IsSquadLeader ? 138f : 232f, 34f), 15f, TextAlignmentOptions.Left,
                $"<b>{ShortLabel(r.Name, r.IsSquadLeader ? 15 : 17)}</b>{tag}", r.IsSquadLeader ? DashboardTheme.Orange : DashboardTheme.TextWhite);
            CreateText($"TeamRowKit_{i}", new(90f, ty), new(116f, 34f), 14f, TextAlignmentOptions.Center, ShortLabel(kit, 11), DashboardTheme.TextWhite);
            // The NONE team check wins over the leader and ready states. For colour, ready is
            // green even without a team; otherwise no team is critical and anything else is a
            // warning.
            CreateText($"TeamRowStatus_{i}", new(218f, ty), new(104f, 34f), 11f, TextAlignmentOptions.Center,
                r.Team == MilsimTeam.NONE ? "NEEDS TEAM" : r.IsSquadLeader
                    ? (r.IsReady ? "LEADER • READY" : "LEADER • WAIT")
                    : r.IsReady ? "READY" : "WAITING",
                r.IsReady ? DashboardTheme.HealthGood : r.Team == MilsimTeam.NONE ? DashboardTheme.HealthCrit : DashboardTheme.HealthWarn);

            // The selected player gets the stronger 0.32 tint, and this beats the 0.18 leader tint
            // when both apply.
            if (r.PlatformId == _selectedRosterPlayerId)
                TintButton(rowObj, r.Team.TeamColor(), 0.32f);
            else if (r.IsSquadLeader)
                TintButton(rowObj, r.Team.TeamColor(), 0.18f);

            ty -= 52f;
        }

        // The empty message tests allRoster, not the current page slice.
        if (allRoster.Count == 0)
        {
            CreateText("TeamEmpty", new(0f, -40f), new(520f, 42f), 18f, TextAlignmentOptions.Center,
                "No players in this view yet", DashboardTheme.TextDim);
        }

        // The pager callback stores the chosen page and rebuilds this page so the new slice is
        // drawn.
        CreatePager("TeamBrowser", _teamBrowserPage, allRoster.Count, 5, -180f, page =>
        {
            _teamBrowserPage = page;
            ShowPage(PageId.MilsimTeams);
        });

        CreateButton("AutoAssignTeams", new(-220f, -252f), new(100f, 58f), "AUTO ASSIGN", 12f, () =>
        {
            // Auto assign runs only after ConfirmAdministration passes for this action key.
            // _nextStatusRefresh is then zeroed, as the other state-changing actions in this file
            // also do.
            if (!ConfirmAdministration("auto_assign_teams")) return;
            MilsimModule.AutoAssignTeams(out _feedback);
            _nextStatusRefresh = 0f;
        });

        CreateButton("RenameTeam", new(-110f, -252f), new(100f, 58f), "RENAME", 12f, () =>
        {
            // The team is read at click time. Renaming NONE is refused with a feedback message
            // instead of opening the keyboard.
            var team = _teamBrowserFilter;
            if (team == MilsimTeam.NONE)
            {
                _feedback = "Select a team before renaming";
                UpdateFeedbackText();
                return;
            }

            // The keyboard callback captures team, so the rename applies to the team chosen when
            // the keyboard opened, with a 16-character limit.
            OpenKeyboard("Team name", team.DisplayName(), PageId.MilsimTeams, 16, value =>
                MilsimModule.SetTeamName(team, value, out _feedback));
        });

        CreateButton("TeamAvatars", new(0f, -252f), new(100f, 58f), "AVATARS", 12f, () =>
        {
            // When NONE is selected, the avatar page keeps whatever team filter it already had.
            if (_teamBrowserFilter != MilsimTeam.NONE)
                _avatarTeamFilter = _teamBrowserFilter;
            ShowPage(PageId.MilsimTeamAvatars);
        });

        CreateButton("TeamLoadouts", new(110f, -252f), new(100f, 58f), "LOADOUTS", 12f, () =>
        {
            ShowPage(PageId.MilsimLoadout);
        });

        CreateButton("FactionVehicles", new(220f, -252f), new(100f, 58f), "VEHICLES", 12f, () =>
        {
            if (_teamBrowserFilter != MilsimTeam.NONE)
                _vehicleTeamFilter = _teamBrowserFilter;
            ShowPage(PageId.MilsimFactionVehicles);
        });

        CreateFeedbackBar(-322f);
    }

    /// <summary>
    /// Only managers see this page's controls. Everyone else gets the host-only message and an
    /// early return.
    /// </summary>
    private static void BuildMilsimTeamAvatars()
    {
        CreatePageTitle("Team Avatars");
        if (!MilsimModule.CanManage)
        {
            CreateText("AvatarHostOnly", new(0f, 40f), new(520f, 70f), 20f, TextAlignmentOptions.Center,
                "Only the host can set team avatars", DashboardTheme.TextDim);
            return;
        }

        var teams = MilsimFactions.ActiveTeams.ToArray();
        if (!teams.Contains(_avatarTeamFilter))
            _avatarTeamFilter = teams.Length > 0 ? teams[0] : MilsimTeam.Team1;

        var xPositions = SpreadPositions(teams.Length, teams.Length <= 3 ? 160f : 134f);
        for (int i = 0; i < teams.Length; i++)
            CreateAvatarTeamButton(new(xPositions[i], 176f), teams[i]);

        // Count, preview and current avatar are read once per build. The status lambda only
        // formats these captured values, so they change only when the page is rebuilt.
        var team = _avatarTeamFilter;
        var count = MilsimLoadouts.GetTeamAvatarWhitelistCount(team);
        var preview = MilsimLoadouts.GetTeamAvatarWhitelistPreview(team, 5);
        var current = MilsimAvatarWhitelist.GetCurrentAvatarLabel();
        CreateFlagChip(new(-236f, 108f), new(52f, 34f), team);
        SetStatusArea(new(20f, 94f), new(492f, 100f),
            () => $"<b>{team.Tag()}</b> allows <b>{count}</b> {Plural(count, "avatar", null)}\n" +
                  $"{preview}\n" +
                  $"Current: <b>{current}</b>", 15f);

        // The page is rebuilt with ShowPagePreservingFeedback so the message written by
        // AddCurrentAvatarToTeam survives the rebuild.
        CreateWideButton(new(0f, -38f), "ADD CURRENT AVATAR", () =>
        {
            MilsimAvatarWhitelist.AddCurrentAvatarToTeam(team, out _feedback);
            _nextStatusRefresh = 0f;
            ShowPagePreservingFeedback(PageId.MilsimTeamAvatars);
        });

        // TEST NOW sets a fixed feedback message and does not rebuild the page.
        CreateSmallButton(new(-135f, -122f), "TEST NOW", () =>
        {
            MilsimAvatarWhitelist.EnforceNow("manual");
            _feedback = "Avatar whitelist checked";
            _nextStatusRefresh = 0f;
        });

        // The confirm key includes the team, so a confirmation armed for one team does not clear
        // another team's list.
        CreateConfirmButton($"ClearTeamAvatars", new(135f, -122f), new(230f, 64f), "CLEAR TEAM", 20f, $"clear_avatars_{team}", () =>
        {
            MilsimLoadouts.ClearTeamAvatars(team, out _feedback);
            _nextStatusRefresh = 0f;
            ShowPagePreservingFeedback(PageId.MilsimTeamAvatars);
        });

        CreateText("AvatarHint", new(0f, -214f), new(520f, 64f), 13f, TextAlignmentOptions.Center,
            "Equip the avatar you want in BONELAB, then add it here. Empty whitelist means no avatar lock.", DashboardTheme.TextDim);
        CreateFeedbackBar(-318f);
    }

    private static void BuildMilsimFactionVehicles()
    {
        // Hosts see every active team as a tab. Other players see only their own team, or no tabs
        // at all if unassigned.
        var isHost = MilsimModule.CanManage;
        CreatePageTitle(isHost ? "Team Vehicles" : "Vehicle Spawn");
        var localTeam = MilsimModule.GetLocalTeam();
        var teams = isHost
            ? MilsimFactions.ActiveTeams.ToArray()
            : localTeam != MilsimTeam.NONE ? [localTeam] : [];
        // An unassigned non-host has an empty tab list, so the filter becomes NONE.
        if (!teams.Contains(_vehicleTeamFilter)) _vehicleTeamFilter = teams.Length > 0 ? teams[0] : MilsimTeam.NONE;
        // With more than three tabs, the chips narrow from 158 to 126 and their spacing tightens.
        var chipWidth = teams.Length <= 3 ? 158f : 126f;
        var xPositions = SpreadPositions(teams.Length, teams.Length <= 3 ? 174f : 134f);
        for (int i = 0; i < teams.Length; i++)
        {
            var slotTeam = teams[i];
            // Picking a team resets _vehiclePage to 0, so a page index from another team's list is
            // never reused.
            CreateTeamFlagChoice($"VehicleTeam_{slotTeam}", new(xPositions[i], 190f), new(chipWidth, 46f), slotTeam, "",
                _vehicleTeamFilter == slotTeam, () =>
                {
                    _vehicleTeamFilter = slotTeam;
                    _vehiclePage = 0;
                    ShowPage(PageId.MilsimFactionVehicles);
                }, "UNASSIGNED");
        }

        var team = _vehicleTeamFilter;
        var tracked = MilsimLoadouts.GetFactionVehicles(team).ToList();
        // The hint has three cases: host save instructions, a note for the local squad leader, or
        // the team's squad leader status line.
        var status = isHost
            ? "Grab a spawned vehicle part, then SAVE GRABBED"
            : MilsimModule.IsLocalSquadLeaderOf(team)
                ? "YOU ARE SL - APPROVE VEHICLE REQUESTS IN THE SQUAD TAB"
                : MilsimModule.GetSquadLeaderStatusLine(team) + " - REQUESTS NEED APPROVAL";
        CreatePanel("VehicleGarageContext", new(0f, 126f), new(500f, 58f), DashboardTheme.Coffee, 0.48f);
        CreateDivider(new(-245f, 126f), new(5f, 42f), DashboardTheme.Orange, 0.88f);
        CreateText("VehicleGarageCount", new(-118f, 137f), new(240f, 24f), 12f, TextAlignmentOptions.Left,
            isHost
                ? $"<b>{tracked.Count} SAVED VEHICLES</b>"
                : $"<b>{team.Tag()} VEHICLES</b> | {tracked.Count} SAVED", DashboardTheme.TextWhite);
        CreateText("VehicleGarageHint", new(-18f, 114f), new(438f, 22f), 10f, TextAlignmentOptions.Left, status, DashboardTheme.TextDim);

        // A non-host without a team sees only the header and a prompt; the vehicle list and pager
        // are skipped.
        if (!isHost && localTeam == MilsimTeam.NONE)
        {
            CreateText("VehicleNeedsTeam", new(0f, 10f), new(520f, 70f), 18f, TextAlignmentOptions.Center,
                "Choose a team and loadout before requesting a vehicle.", DashboardTheme.TextDim);
            CreateFeedbackBar(-286f);
            return;
        }

        // The garage shows three vehicles per page, in the order returned by GetFactionVehicles.
        _vehiclePage = ClampPage(_vehiclePage, tracked.Count, 3);
        var visible = tracked.Skip(_vehiclePage * 3).Take(3).ToList();
        float vy = 50f;
        for (int i = 0; i < visible.Count; i++)
        {
            var vehicle = visible[i];
            var count = MilsimLoadouts.GetVehicleSpawnCount(team, vehicle);
            var total = MilsimLoadouts.GetVehicleMatchSpawnTotal(team, vehicle);
            var capText = vehicle.MaxSpawns <= 0 ? "ON FIELD" : "ON FIELD";
            var statusText = vehicle.MaxSpawns <= 0
                ? $"{count} {capText}"
                : $"{count}/{vehicle.MaxSpawns} {capText}";
            // The match total is appended only when positive. For example, count 1, MaxSpawns 3
            // and total 4 give "1/3 ON FIELD (4 THIS MATCH)".
            if (total > 0) statusText += $" ({total} THIS MATCH)";
            // A ticket cost of zero or below displays FREE; any other cost shows the number with a
            // singular or plural word.
            var cost = vehicle.TicketCost <= 0 ? "FREE" : $"{vehicle.TicketCost} {Plural(vehicle.TicketCost, "TICKET", "TICKETS")}";
            var rowObj = CreateButton($"FactionVehicle_{i}", new(0f, vy), new(500f, 64f), "", 12f, () =>
            {
                // Requests go through only for the local player's own team. This also applies to a
                // host browsing another team's garage.
                if (team != MilsimModule.GetLocalTeam()) _feedback = "Request vehicles from your own team";
                else MilsimModule.RequestVehicleSpawn(vehicle, out _feedback);
                _nextStatusRefresh = 0f;
                ShowPagePreservingFeedback(PageId.MilsimFactionVehicles);
            });
            // Host rows use a strong brown tint, while player rows get a light orange tint that
            // marks them as requestable.
            TintButton(rowObj, isHost ? DashboardTheme.ButtonBrown : DashboardTheme.Orange, isHost ? 0.74f : 0.24f);
            // The row texts are parented to rowObj.transform, so their positions are relative to
            // the row centre, not to the page.
            CreateText($"FactionVehicleName_{i}", new(-82f, 13f), new(300f, 24f), 13f,
                TextAlignmentOptions.Left, $"<b>{ShortLabel(vehicle.Name, 28)}</b>", DashboardTheme.TextWhite, rowObj.transform);
            CreateText($"FactionVehicleClass_{i}", new(157f, 13f), new(150f, 22f), 10f,
                TextAlignmentOptions.Right, ShortLabel(vehicle.VehicleClass, 16), DashboardTheme.Orange, rowObj.transform);
            CreateText($"FactionVehicleMeta_{i}", new(-27f, -14f), new(410f, 22f), 10f,
                TextAlignmentOptions.Left, $"CREW {vehicle.CrewRequirement}  /  {statusText}  /  {cost}" +  "  /  REQUEST", DashboardTheme.TextDim, rowObj.transform);
            vy -= 72f;
        }

        if (tracked.Count == 0)
        {
            CreateText("FactionVehicleEmpty", new(0f, -30f), new(520f, 90f), 18f, TextAlignmentOptions.Center,
                isHost
                    ? "No vehicles saved for this faction yet.\nGrab a spawned vehicle part and save it below."
                    : "Your faction has no requestable vehicles.\nAsk the host to configure the team vehicle pool.",
                DashboardTheme.TextDim);
        }

        CreatePager("FactionVehicles", _vehiclePage, tracked.Count, 3, -166f, page =>
        {
            _vehiclePage = page;
            ShowPage(PageId.MilsimFactionVehicles);
        });

        // Hosts get the save and reset controls. Players get a hint whose text and colour depend
        // on whether a session is active.
        if (isHost)
        {
            var saveObj = CreateButton("SaveGrabbedVehicle", new(-128f, -226f), new(240f, 50f), "SAVE GRABBED", 14f, () =>
            {
                MilsimLoadouts.SaveGrabbedVehicle(team, out _feedback);
                _nextStatusRefresh = 0f;
                ShowPagePreservingFeedback(PageId.MilsimFactionVehicles);
            });
            // Save gets the orange accent tint, which keeps it apart from the reset button next to
            // it.
            TintButton(saveObj, DashboardTheme.Orange, 0.24f);

            CreateButton("ResetVehicleCounts", new(128f, -226f), new(240f, 50f), "RESET COUNTS", 14f, () =>
            {
                // Resetting clears the counters and rebuilds the page with a fixed feedback
                // message.
                MilsimLoadouts.ResetVehicleSpawnCounts();
                _feedback = "Vehicle spawn counters reset";
                ShowPagePreservingFeedback(PageId.MilsimFactionVehicles);
            });
        }
        else
        {
            CreatePanel("VehicleRequestHintPanel", new(0f, -226f), new(500f, 50f), DashboardTheme.Coffee, 0.48f);
            CreateText("VehicleRequestHint", new(0f, -226f), new(466f, 36f), 10f, TextAlignmentOptions.Center,
                MilsimModule.SessionActive ? "APPROVED VEHICLES SPAWN NEAR THE REQUESTING PLAYER" : "THE HOST MUST START THE MATCH BEFORE REQUESTS OPEN",
                MilsimModule.SessionActive ? DashboardTheme.HealthGood : DashboardTheme.HealthWarn);
        }
        CreateFeedbackBar(-286f);
    }

    /// <summary>
    /// Resolves the team's flag code, tag and colour, then hands off to CreateFlagChipRaw.
    /// </summary>
    private static void CreateFlagChip(Vector2 pos, Vector2 size, MilsimTeam team)
        => CreateFlagChipRaw(pos, size, MilsimFactions.GetFlagCode(team), team.Tag(), team.TeamColor());

    private static void CreateFlagChipRaw(Vector2 pos, Vector2 size, string flagCode, string tag, Color color)
    {
        // If a flag texture exists, a RawImage is drawn. Otherwise a tinted panel with the bold
        // tag text stands in.
        var texture = MilsimFlags.GetTexture(flagCode);
        if (texture != null)
        {
            // The rounded position is part of the name, so chips for the same flag at different
            // spots get distinct names. The layer is copied from _page so the chip renders with
            // the page, or 0 without one.
            var chip = new GameObject($"FlagChip_{flagCode}_{pos.x:0}_{pos.y:0}")
            {
                layer = _page != null ? _page.layer : 0
            };
            chip.transform.SetParent(_content, false);
            var raw = chip.AddComponent<RawImage>();
            raw.texture = texture;
            // Disabling raycastTarget keeps the image from catching pointer events meant for
            // buttons under it.
            raw.raycastTarget = false;
            var rect = raw.rectTransform;
            // The texture path multiplies size and position by _scale itself.
            rect.sizeDelta = size * _scale;
            rect.anchoredPosition = pos * _scale;
            return;
        }

        CreatePanel($"FlagPanel_{tag}_{pos.x:0}_{pos.y:0}", pos, size, color, 0.34f);
        // Font size is 42% of the chip height, capped at 15. A 26-high chip gives 10.92, and a
        // 40-high chip hits the cap at 15.
        CreateText($"FlagTag_{tag}_{pos.x:0}_{pos.y:0}", pos, size, Mathf.Min(size.y * 0.42f, 15f), TextAlignmentOptions.Center,
            "<b>" + tag + "</b>", DashboardTheme.TextWhite);
    }
}
