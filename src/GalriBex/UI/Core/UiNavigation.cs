/*
 * Derives navigation chrome from a UiSnapshot: a badge count of items needing attention, the
 * section tabs for the current workspace and page, and a text breadcrumb for host pages. Each
 * method reads only the snapshot and page and keeps no state.
 */
using System;
using System.Linq;

namespace GalriBex.UI.Core
{
    public static class UiNavigation
    {
        public sealed class Section
        {
            public string Label;
            public UiPageId Page;

            public Section(string label, UiPageId page)
            {
                Label = label;
                Page = page;
            }
        }

        /// <summary>
        /// JOIN and VEHICLE notifications are left out and the request lists are counted in their
        /// place, plus one for a pending cloud join. Example: three actionable notices with one
        /// JOIN, two join requests, none for vehicles and a pending cloud join give 2 + 2 + 0 + 1 =
        /// 5.
        /// </summary>
        public static int ActionableNotificationCount(UiSnapshot s)
            => s.Notifications.Count(n => n.Actionable && n.Kind != "JOIN" && n.Kind != "VEHICLE")
               + s.JoinRequests.Count + s.VehicleRequests.Count
               + (s.Session.HasPendingCloudJoin ? 1 : 0);

        public static Section[] Sections(UiSnapshot s, UiPageId page)
        {
            if (page == UiPageId.MilsimMap || page == UiPageId.Missing || UiPageIds.IsSettingsPage(page))
                return new Section[0];
            // Host tabs need both the Host workspace and manage rights; without rights this falls
            // through to the player check, which fails because the workspace is not Player, so no
            // tabs show.
            if (s.View.ActiveWorkspace == UiWorkspace.Host && s.Session.CanManage)
            {
                if (!s.Session.SessionActive)
                    return new[] { new Section("SETUP", UiPageId.HostSetupOverview) };
                return new[]
                {
                    new Section("CONTROL", UiPageId.HostLiveControl),
                    new Section("PLAYERS", UiPageId.MilsimTeams),
                    new Section("WORLD", UiPageId.HostWorld),
                    new Section("RULES", UiPageId.HostSettings)
                };
            }
            // Player tabs appear only on player workspace pages or Medical.
            if (s.View.ActiveWorkspace == UiWorkspace.Player
                && (UiPageIds.IsPlayerWorkspacePage(page) || page == UiPageId.Medical))
                return new[]
                {
                    new Section("GAME", UiPageId.PlayerField),
                    new Section("TEAM", UiPageId.PlayerRoster)
                };
            return new Section[0];
        }

        public static string Breadcrumb(UiSnapshot s, UiPageId page)
        {
            // Only the workspace is checked here, not CanManage as in Sections.
            if (s.View.ActiveWorkspace != UiWorkspace.Host
                || page == UiPageId.Missing || page == UiPageId.MilsimMap || UiPageIds.IsSettingsPage(page))
                return "";
            // Prefix for most host pages, so MilsimPoints reads HOST > SETUP > WORLD > OBJECTIVES
            // before the session and HOST > WORLD > OBJECTIVES during it.
            string host = s.Session.SessionActive ? "HOST" : "HOST > SETUP";
            switch (page)
            {
                // Landing pages replace the prefix instead of extending it.
                case UiPageId.HostSetupOverview: case UiPageId.HostLiveControl: case UiPageId.HostPreflight:
                    return s.Session.SessionActive ? "HOST > CONTROL" : "HOST > SETUP";
                case UiPageId.MilsimPoints: return host + " > WORLD > OBJECTIVES";
                case UiPageId.MilsimPointEdit: return host + " > WORLD > OBJECTIVES > EDIT";
                case UiPageId.MilsimRespawns: return host + " > WORLD > SPAWNS";
                case UiPageId.MilsimRespawnEdit: return host + " > WORLD > SPAWNS > EDIT";
                case UiPageId.HostSettings: return host + " > RULES";
                case UiPageId.SetupContent: return host + " > TEAMS & LOADOUTS";
                case UiPageId.MilsimLoadout: return host + " > TEAMS > LOADOUTS";
                case UiPageId.MilsimLoadoutAmmo: return host + " > TEAMS > LOADOUTS > AMMO";
                case UiPageId.MilsimTeamAvatars: return host + " > TEAMS > AVATARS";
                case UiPageId.MilsimFactionVehicles: return host + " > TEAMS > VEHICLES";
                case UiPageId.MilsimFlagPicker: return host + " > TEAMS > FLAG";
                case UiPageId.HostLiveActions: return host + " > ADVANCED";
                case UiPageId.MilsimTeams: return host + " > PLAYERS";
                case UiPageId.MilsimPlayerEdit: return host + " > PLAYERS > EDIT";
                case UiPageId.HostWorld: return host + " > WORLD";
                default: return host;
            }
        }
    }
}
