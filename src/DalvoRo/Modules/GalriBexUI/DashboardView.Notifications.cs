/*
 * Builds two dashboard pages from live module state: a notifications page and a loadout pack
 * browser. The notifications page lists team-join or vehicle requests that the local player can
 * approve or deny, or else a pending lobby invite, and always ends with an update/changelog
 * section. Every button callback calls into the milsim, cloud-sync, loadout or auto-update module,
 * stores that module's message in the shared _feedback field, then re-shows the page so it is
 * rebuilt from current state. The pack browser lists installed packs four per page, with the page
 * index kept in the shared _packsPage field.
 */
using System;
using System.Linq;
using MelonLoader;
using DalvoRo.Modules.CloudSync;
using DalvoRo.Modules.FusionSync;
using Il2CppTMPro;
using UnityEngine;
using SBCloud = DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule;
using MilsimModule = DalvoRo.Modules.Milsim.MilsimModule;
using DalvoRo.Modules.Milsim;
#nullable disable
namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Only one kind of review is listed at a time, in the priority team joins, then vehicle
    /// requests, then lobby invite. Lower-priority items only get a one-line hint under the list.
    /// </summary>
    private static void BuildNotifications()
    {
        CreatePageTitle("Notifications");
        var teamReviews = MilsimModule.GetTeamJoinRequestsForLocalReviewer();
        var vehicleReviews = MilsimModule.GetVehicleRequestsForLocalReviewer();
        // The heading counts whichever category is being listed. For example, 0 team requests and
        // 3 vehicle requests give "VEHICLE REQUESTS (3)". With neither kind, it falls back to a
        // plain label, even when an invite is showing.
        CreateSectionLabel(new Vector2(-282f, 224f),
            teamReviews.Count > 0 ? $"TEAM JOIN REQUESTS ({teamReviews.Count})"
            : vehicleReviews.Count > 0 ? $"VEHICLE REQUESTS ({vehicleReviews.Count})"
            : "NOTIFICATIONS:");
        CreatePanel("NotificationWell", new Vector2(0f, 110f), new Vector2(520f, 204f), DashboardTheme.Coffee, 0.98f);

        if (teamReviews.Count > 0)
        {
            float y = 158f;
            // At most two requests are drawn. y starts at 158 and drops 76 per row, so the rows
            // sit at 158 and 82, both inside the well panel centred at 110.
            foreach (var pending in teamReviews.Take(2))
            {
                CreatePanel($"TeamJoinRequest_{pending.Id}", new Vector2(0f, y), new Vector2(496f, 68f), DashboardTheme.ButtonBrown, 0.66f);
                CreateDivider(new Vector2(-244f, y), new Vector2(5f, 54f), DashboardTheme.Orange, 0.96f);
                CreateFlagChip(new Vector2(-210f, y), new Vector2(48f, 30f), pending.Team);
                CreateText($"TeamJoinRequestText_{pending.Id}", new Vector2(-62f, y + 8f), new Vector2(230f, 24f), 11.5f, TextAlignmentOptions.Left,
                    $"<b>{ShortLabel(pending.RequesterName, 18)}</b>", DashboardTheme.TextWhite);
                CreateText($"TeamJoinRequestTeam_{pending.Id}", new Vector2(-62f, y - 13f), new Vector2(230f, 22f), 9.5f, TextAlignmentOptions.Left,
                    $"REQUESTS {ShortLabel(pending.Team.DisplayName(), 26)}", DashboardTheme.TextDim);
                // Each foreach iteration has its own pending variable, so each button's lambda
                // resolves its own request Id. Rebuilding the page afterwards re-reads the request
                // lists, so a resolved request drops out and the next queued one moves up.
                CreateButton($"ApproveTeamJoinRequest_{pending.Id}", new Vector2(140f, y), new Vector2(92f, 38f), "APPROVE", 9f, () =>
                {
                    MilsimModule.ResolveTeamJoinRequest(pending.Id, true, out _feedback);
                    ShowPagePreservingFeedback(PageId.Notifications);
                });
                CreateButton($"DenyTeamJoinRequest_{pending.Id}", new Vector2(218f, y), new Vector2(58f, 38f), "DENY", 7.5f, () =>
                {
                    MilsimModule.ResolveTeamJoinRequest(pending.Id, false, out _feedback);
                    ShowPagePreservingFeedback(PageId.Notifications);
                });
                y -= 76f;
            }

            // Only one hint line is drawn at y 30, chosen in this order. For example, 5 team
            // requests gives "+ 3 MORE REQUESTS AFTER THESE ARE REVIEWED", and Plural picks the
            // singular form when exactly one is left over.
            if (teamReviews.Count > 2)
                CreateText("MoreTeamJoinRequests", new Vector2(0f, 30f), new Vector2(460f, 20f), 9f, TextAlignmentOptions.Center,
                    $"+ {teamReviews.Count - 2} MORE {Plural(teamReviews.Count - 2, "REQUEST", "REQUESTS")} AFTER THESE ARE REVIEWED", DashboardTheme.Orange);
            else if (vehicleReviews.Count > 0)
                CreateText("VehicleAlsoWaiting", new Vector2(0f, 30f), new Vector2(460f, 20f), 9f, TextAlignmentOptions.Center,
                    "A VEHICLE REQUEST IS ALSO WAITING", DashboardTheme.TextDim);
            else if (GalriBexCloudSyncModule.HasPendingJoin)
                CreateText("InviteAlsoWaiting", new Vector2(0f, 30f), new Vector2(460f, 20f), 9f, TextAlignmentOptions.Center,
                    "A LOBBY INVITE IS ALSO WAITING", DashboardTheme.TextDim);
        }
        else if (vehicleReviews.Count > 0)
        {
            float y = 158f;
            // This has the same two-row layout as the team branch, but the second text line shows
            // the vehicle name instead of the team.
            foreach (var pending in vehicleReviews.Take(2))
            {
                CreatePanel($"VehicleRequest_{pending.Id}", new Vector2(0f, y), new Vector2(496f, 68f), DashboardTheme.ButtonBrown, 0.66f);
                CreateDivider(new Vector2(-244f, y), new Vector2(5f, 54f), DashboardTheme.Orange, 0.96f);
                CreateFlagChip(new Vector2(-210f, y), new Vector2(48f, 30f), pending.Team);
                CreateText($"VehicleRequestText_{pending.Id}", new Vector2(-62f, y + 8f), new Vector2(230f, 24f), 11.5f, TextAlignmentOptions.Left,
                    $"<b>{ShortLabel(pending.RequesterName, 18)}</b>", DashboardTheme.TextWhite);
                CreateText($"VehicleRequestVehicle_{pending.Id}", new Vector2(-62f, y - 13f), new Vector2(230f, 22f), 9.5f, TextAlignmentOptions.Left,
                    ShortLabel(pending.VehicleName, 26), DashboardTheme.TextDim);
                CreateButton($"ApproveVehicleRequest_{pending.Id}", new Vector2(140f, y), new Vector2(92f, 38f), "APPROVE", 9f, () =>
                {
                    MilsimModule.ResolveVehicleRequest(pending.Id, true, out _feedback);
                    ShowPagePreservingFeedback(PageId.Notifications);
                });
                CreateButton($"DenyVehicleRequest_{pending.Id}", new Vector2(218f, y), new Vector2(58f, 38f), "DENY", 7.5f, () =>
                {
                    MilsimModule.ResolveVehicleRequest(pending.Id, false, out _feedback);
                    ShowPagePreservingFeedback(PageId.Notifications);
                });
                y -= 76f;
            }

            // No team-request hint is needed here, because this branch only runs when there are no
            // team requests.
            if (vehicleReviews.Count > 2)
                CreateText("MoreVehicleRequests", new Vector2(0f, 30f), new Vector2(460f, 20f), 9f, TextAlignmentOptions.Center,
                    $"+ {vehicleReviews.Count - 2} MORE {Plural(vehicleReviews.Count - 2, "REQUEST", "REQUESTS")} AFTER THESE ARE REVIEWED", DashboardTheme.Orange);
            else if (GalriBexCloudSyncModule.HasPendingJoin)
                CreateText("InviteAlsoWaiting", new Vector2(0f, 30f), new Vector2(460f, 20f), 9f, TextAlignmentOptions.Center,
                    "A LOBBY INVITE IS ALSO WAITING", DashboardTheme.TextDim);
        }
        else if (GalriBexCloudSyncModule.HasPendingJoin)
        {
            // The player count adds one to the FusionSync peer count to include the local player.
            // For example, 3 peers shows "Players: 4".
            CreateText("LobbyInvite", new Vector2(-142f, 164f), new Vector2(260f, 54f), 12f, TextAlignmentOptions.Left,
                $"Lobby Invite: {ShortLabel(GalriBexCloudSyncModule.PendingJoinServerName, 24)}\n" +
                $"Players: {FusionSyncModule.Peers.Count + 1}", DashboardTheme.Orange);
            CreateButton("JoinLobbyInvite", new Vector2(198f, 82f), new Vector2(112f, 40f), "JOIN", 12f, () =>
            {
                GalriBexCloudSyncModule.AcceptPendingJoin(out _feedback);
                ShowPagePreservingFeedback(PageId.Notifications);
            });
            // DismissPendingJoin has no out message, so the feedback text is set here before the
            // rebuild.
            CreateButton("DismissLobbyInvite", new Vector2(70f, 82f), new Vector2(126f, 40f), "DISMISS", 10f, () =>
            {
                GalriBexCloudSyncModule.DismissPendingJoin();
                _feedback = "Lobby invite dismissed";
                ShowPagePreservingFeedback(PageId.Notifications);
            });
        }
        else
        {
            CreateText("NoNotifications", new Vector2(0f, 110f), new Vector2(470f, 64f), 14f, TextAlignmentOptions.Center,
                "No notifications are waiting.", DashboardTheme.TextDim);
        }

        // The update section and feedback bar are drawn after every branch, so they appear
        // whatever the notification state.
        BuildUpdateSection();
        CreateFeedbackBar(-286f);
    }

    private static void BuildUpdateSection()
    {
        // The four values are read once per build. A status change from an update check only shows
        // after the page is rebuilt.
        bool restartPending = ModAutoUpdateModule.RestartPending;
        string installed = ModAutoUpdateModule.InstalledVersion;
        string latest = ModAutoUpdateModule.LatestVersion;
        string notes = ModAutoUpdateModule.LatestNotes;

        // When a restart is pending, a banner shows both the newly installed latest version and
        // the installed version still running. Otherwise only the installed version and the
        // module's status line are shown.
        CreateSectionLabel(new Vector2(-282f, -28f), restartPending ? "UPDATE READY:" : "UPDATE / CHANGELOG:");

        if (restartPending)
        {
            CreatePanel("UpdateRestartPanel", new Vector2(0f, -74f), new Vector2(520f, 56f), DashboardTheme.Orange, 0.30f);
            CreateDivider(new Vector2(-255f, -74f), new Vector2(5f, 44f), DashboardTheme.Orange, 0.98f);
            CreateText("UpdateRestartTitle", new Vector2(-72f, -62f), new Vector2(340f, 24f), 13f, TextAlignmentOptions.Left,
                $"<b>GALRIBEX {latest} INSTALLED</b>", DashboardTheme.HealthGood);
            CreateText("UpdateRestartHint", new Vector2(-67f, -86f), new Vector2(350f, 22f), 10f, TextAlignmentOptions.Left,
                $"RESTART BONELAB TO FINISH  •  RUNNING {installed}", DashboardTheme.TextWhite);
        }
        else
        {
            CreateText("ChangelogVersion", new Vector2(-100f, -68f), new Vector2(320f, 28f), 13f, TextAlignmentOptions.Left,
                $"GalriBex Milsim System v{installed}", DashboardTheme.Orange);
            CreateText("ChangelogStatus", new Vector2(-80f, -92f), new Vector2(360f, 22f), 9.5f, TextAlignmentOptions.Left,
                ModAutoUpdateModule.StatusLine.ToUpperInvariant(), DashboardTheme.TextDim);
        }

        // Missing or whitespace-only notes are replaced by a fallback, and the restart state
        // decides which wording is used.
        string changelogItems = string.IsNullOrWhiteSpace(notes)
            ? (restartPending ? "No release notes were published for this build." : "You are on the current build. Release notes appear here\nwhen a new version is published.")
            : notes;
        CreateText("ChangelogItems", new Vector2(-66f, -152f), new Vector2(388f, 96f), 10f, TextAlignmentOptions.TopLeft,
            changelogItems, DashboardTheme.TextWhite);
        // The check only starts here. Its outcome appears through StatusLine or RestartPending
        // when the page is rebuilt later.
        CreateButton("CheckForUpdateNow", new Vector2(196f, -152f), new Vector2(120f, 38f), "CHECK NOW", 10f, () =>
        {
            ModAutoUpdateModule.RequestManualCheck();
            _feedback = "Checking updates.example for a GalriBex update";
            ShowPagePreservingFeedback(PageId.Notifications);
        });
    }

    /// <summary>
    /// The current-pack card at the top reflects the active pack choice. Below it, the installed
    /// system and website packs are paged four at a time.
    /// </summary>
    private static void BuildPackBrowserBoard()
    {
        CreatePageTitle("Choose a loadout pack");
        // ToList makes a single snapshot of the library, so the filters below all work from the
        // same set.
        var choices = MilsimLoadouts.GetPackLibrary().ToList();
        var current = MilsimLoadouts.GetActivePackChoice();

        CreatePanel("CurrentPackCard", new Vector2(0f, 188f), new Vector2(540f, 98f), DashboardTheme.Coffee, 0.78f);
        CreateText("CurrentPackLabel", new Vector2(-184f, 216f), new Vector2(160f, 22f), 9f, TextAlignmentOptions.Left,
            "Current match pack", DashboardTheme.TextDim);
        CreateText("CurrentPackName", new Vector2(-98f, 192f), new Vector2(330f, 30f), 16f, TextAlignmentOptions.Left,
            $"<b>{ShortLabel(current.DisplayName, 30)}</b>", DashboardTheme.TextWhite);
        bool followingHost = MilsimLoadouts.IsFollowingHostPack;
        // Following the host's pack takes precedence in the meta line. Otherwise system packs get
        // a fixed label and other packs show their counts and installed revision.
        CreateText("CurrentPackMeta", new Vector2(-98f, 166f), new Vector2(330f, 22f), 9.5f, TextAlignmentOptions.Left,
            followingHost ? $"From the host · {current.FactionCount} teams · {current.LoadoutCount} loadouts"
            : current.IsSystem ? "Official GalriBex default · SYSTEM"
            : $"{current.FactionCount} teams · {current.LoadoutCount} loadouts · revision {current.InstalledRevision}", DashboardTheme.TextDim);
        CreateText("CurrentPackState", new Vector2(194f, 190f), new Vector2(118f, 28f), 10f, TextAlignmentOptions.Center, current.SyncState,
            current.HasPendingUpdate ? DashboardTheme.HealthWarn : current.IsSystem ? DashboardTheme.HealthGood : DashboardTheme.HealthGood);
        if (current.HasPendingUpdate)
            CreateButton("ApplyCurrentPackUpdate", new Vector2(194f, 160f), new Vector2(126f, 28f), "Update", 8.5f, () =>
            {
                MilsimLoadouts.ApplyWebsitePackUpdate(current.StorageKey, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimPacks);
            });

        // System packs come first, then non-system packs whose SourceType is exactly "Website". A
        // non-system pack with any other source type is left out of the list and the page count.
        var builtIns = choices.Where(choice => choice.IsSystem).ToList();
        var downloaded = choices.Where(choice => choice.SourceType == "Website" && !choice.IsSystem).ToList();
        var installed = builtIns.Concat(downloaded).ToList();
        // Clamping with 4 per page keeps _packsPage valid when the list shrinks, for example after
        // packs are removed between rebuilds.
        _packsPage = ClampPage(_packsPage, installed.Count, 4);

        CreateSectionLabel(new Vector2(-282f, 112f), "Pack library");
        // followingHost is captured at build time, while PackListStatus is read again each time
        // the dynamic text evaluates the delegate.
        CreateDynamicText("WebsitePackStatus", new Vector2(122f, 112f), new Vector2(320f, 24f), 8f, TextAlignmentOptions.Right,
            () => followingHost ? "The host picks the pack for everyone" : SBCloud.PackListStatus, DashboardTheme.Orange);

        float y = 72f;
        // The page index selects a window of four. Page 1 shows entries 4 to 7 at y 72, 14, -44
        // and -102, stepping 58 per row.
        foreach (var pack in installed.Skip(_packsPage * 4).Take(4))
        {
            // The active pack is matched to ActivePackStorageKey ignoring case, so keys that
            // differ only in letter case count as the same pack.
            bool active = string.Equals(pack.StorageKey, MilsimLoadouts.ActivePackStorageKey, StringComparison.OrdinalIgnoreCase);
            // The group label is tested in order: system, subscribed, owned, then website. A pack
            // that is both subscribed and owned is labelled SUBSCRIBED.
            string group = pack.IsSystem ? "SYSTEM" : pack.IsSubscribed ? "SUBSCRIBED" : pack.IsOwned ? "MY PACKS" : pack.SourceType == "Website" ? "WEBSITE PACK" : "WEBSITE PACK";
            string action = active ? "Selected" : pack.HasPendingUpdate ? "Update" : "Use";
            string detail = pack.IsSystem ? $"Official GalriBex default · {pack.SyncState}" : $"{pack.FactionCount} teams · {pack.LoadoutCount} loadouts · {pack.SyncState}";
            // The row itself is the clickable button with an empty label. The texts below are
            // parented to row.transform, so their positions are relative to the row's centre.
            var row = CreateButton("InstalledPack_" + pack.StorageKey, new Vector2(0f, y), new Vector2(540f, 52f), "", 11f, () =>
            {
                // A pending update takes the place of selection on click. Calling SetActivePack on
                // the already selected pack is not prevented here.
                if (pack.HasPendingUpdate)
                    MilsimLoadouts.ApplyWebsitePackUpdate(pack.StorageKey, out _feedback);
                else
                    MilsimLoadouts.SetActivePack(pack.StorageKey, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimPacks);
            });
            // The active row gets a faint orange tint, and the other rows a stronger brown.
            TintButton(row, active ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, active ? 0.30f : 0.72f);
            CreateText("PackGroup_" + pack.StorageKey, new Vector2(-202f, 11f), new Vector2(110f, 18f), 7.5f, TextAlignmentOptions.Left,
                group, DashboardTheme.TextDim, row.transform);
            CreateText("PackName_" + pack.StorageKey, new Vector2(-92f, 8f), new Vector2(305f, 22f), 12f, TextAlignmentOptions.Left,
                $"<b>{ShortLabel(pack.DisplayName, 30)}</b>", DashboardTheme.TextWhite, row.transform);
            CreateText("PackDetail_" + pack.StorageKey, new Vector2(-92f, -12f), new Vector2(305f, 18f), 8f, TextAlignmentOptions.Left,
                detail, DashboardTheme.TextDim, row.transform);
            CreateText("PackAction_" + pack.StorageKey, new Vector2(202f, 0f), new Vector2(96f, 24f), 9f, TextAlignmentOptions.Center, action,
                active ? DashboardTheme.HealthGood : pack.HasPendingUpdate ? DashboardTheme.HealthWarn : DashboardTheme.Orange, row.transform);
            y -= 58f;
        }
        // Changing page stores the new index and calls ShowPage directly, without the
        // feedback-preserving variant the other actions use.
        CreatePager("InstalledPacks", _packsPage, installed.Count, 4, -170f,
            page => { _packsPage = page; ShowPage(PageId.MilsimPacks); });

        // The pairing hint appears when at most one pack is installed and the account is not
        // paired. One pack means only the built-in default is present.
        if (installed.Count <= 1 && !SBCloud.IsPaired)
            CreateText("NoWebsitePacks", new Vector2(0f, -96f), new Vector2(500f, 48f), 11f, TextAlignmentOptions.Center,
                "Pair your GalriBex account to use website Packs.\nGalriBex Base remains available without pairing.", DashboardTheme.TextDim);

        // The button's label and action follow the pairing state. Either way it zeroes
        // _nextStatusRefresh.
        CreateButton("RefreshPacks", new Vector2(0f, -238f), new Vector2(320f, 38f),
            SBCloud.IsPaired ? "REFRESH WEBSITE PACKS" : "OPEN ACCOUNT PAIRING", 10f, () =>
            {
                if (SBCloud.IsPaired) GalriBexCloudSyncModule.RequestPackList(refreshBase: true);
                else ShowPage(PageId.AccountPairing);
                _nextStatusRefresh = 0f;
            });
        CreateFeedbackBar(-292f);
        // The automatic fetch runs only while the status still reads exactly "Website packs not
        // loaded yet". Once the cloud module changes that text, later rebuilds stop triggering it
        // even if the listing stays empty.
        if (SBCloud.IsPaired && SBCloud.PackListing.Count == 0 && !SBCloud.IsPackBusy && SBCloud.PackListStatus == "Website packs not loaded yet")
            GalriBexCloudSyncModule.RequestPackList(refreshBase: true);
    }
}
