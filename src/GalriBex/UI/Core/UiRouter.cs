/*
 * Routing rules over a UiSnapshot: each workspace's landing page, how legacy page ids map to
 * current ones, which pages the host, squad-leader, developer and mod-enabled flags allow, each
 * page's parent for going up, and which workspaces are offered. Resolve rewrites the request,
 * applies permission redirects in a fixed order, rewrites again, then picks the workspace owning
 * the result. No method keeps state.
 */
namespace GalriBex.UI.Core
{
    public static class UiRouter
    {
        /// <summary>
        /// Redirected can be true with empty Feedback, as in the mod-disabled redirect.
        /// </summary>
        public sealed class RouteDecision
        {
            public UiPageId Page;
            public UiWorkspace Workspace;
            public bool Redirected;
            public string Feedback = "";
        }

        /// <summary>
        /// ParentPage uses this to send the loadout page back to the late-join page.
        /// </summary>
        public static bool IsLateJoinFlowActive(UiSnapshot state)
            => state.Session.ModEnabled
               && state.Session.SessionActive
               && state.Local.LateJoinPending;

        /// <summary>
        /// Readiness only counts on a networked session; offline, team and a non-empty named
        /// loadout are enough.
        /// </summary>
        public static bool PlayerSetupIncomplete(UiSnapshot state)
            => !state.Local.HasTeam
               || string.IsNullOrWhiteSpace(state.Local.LoadoutName)
               || state.Local.LoadoutItemCount <= 0
               || (state.Session.NetworkActive && !state.Local.Ready);

        public static UiPageId PlayerLanding(UiSnapshot state)
            => UiPageId.PlayerField;

        public static UiPageId SquadLanding(UiSnapshot state)
            => state.Session.SessionActive ? UiPageId.SquadCommand : UiPageId.SquadAssembly;

        public static UiPageId HostLanding(UiSnapshot state)
            => state.Session.SessionActive ? UiPageId.HostLiveControl : UiPageId.HostSetupOverview;

        /// <summary>
        /// Falls back to the player landing when the user lacks the rights for Host or Squad, so a
        /// non-leader asking for Squad gets PlayerField.
        /// </summary>
        public static UiPageId WorkspaceLanding(UiSnapshot state, UiWorkspace workspace)
        {
            if (workspace == UiWorkspace.Host && state.Session.CanManage) return HostLanding(state);
            if (workspace == UiWorkspace.Squad && state.Session.IsSquadLeader) return SquadLanding(state);
            return PlayerLanding(state);
        }

        /// <summary>
        /// A resumed page still passes through Resolve, but the out workspace stays the active one
        /// rather than Resolve's; otherwise the player goes Home in the Player workspace.
        /// </summary>
        public static UiPageId OpenLandingPage(UiSnapshot state, bool allowResume, out UiWorkspace workspace)
        {
            workspace = state.View.ActiveWorkspace;
            if (allowResume && IsValidLiveResumePage(state, state.View.CurrentPage))
                return Resolve(state, state.View.CurrentPage).Page;
            workspace = UiWorkspace.Player;
            return UiPageId.Home;
        }

        /// <summary>
        /// The map is never resumed, and host or squad pages fail once the matching permission is
        /// gone; any other page, Missing included, passes.
        /// </summary>
        public static bool IsValidLiveResumePage(UiSnapshot state, UiPageId page)
        {
            if (page == UiPageId.MilsimMap) return false;
            if (UiPageIds.IsHostWorkspacePage(page) && !state.Session.CanManage) return false;
            if (UiPageIds.IsSquadWorkspacePage(page) && !state.Session.IsSquadLeader) return false;
            return true;
        }

        /// <summary>Host game controls are one mode-aware workspace. Redirect all
        /// legacy top-level and setup entry points before any fallback/editor parent.</summary>
        public static UiPageId ResolveWorkspaceRoute(UiSnapshot state, UiPageId page)
        {
            // No target here is itself a case, so one pass settles a page. Example: HostSetup
            // becomes HostLiveControl during a session and HostSetupOverview before it.
            switch (page)
            {
                case UiPageId.Game:
                case UiPageId.PlayerReadyLobby:
                case UiPageId.PlayerReadyLive:
                case UiPageId.MilsimLateJoin:
                    return PlayerLanding(state);
                case UiPageId.HostSetup:
                case UiPageId.HostOptions:
                    return HostLanding(state);
                case UiPageId.SetupWorld:
                    return UiPageId.HostWorld;
                case UiPageId.TeamControl:
                    return PlayerLanding(state);
                case UiPageId.HostInitialVehicles:
                    return UiPageId.InitialVehicles;
                case UiPageId.HostLiveVehicles:
                    return UiPageId.MilsimFactionVehicles;
                default:
                    return page;
            }
        }

        /// <summary>Dependency-free route resolution.</summary>
        public static RouteDecision Resolve(UiSnapshot state, UiPageId requested)
        {
            var decision = new RouteDecision { Workspace = state.View.ActiveWorkspace };
            // Aliases are rewritten first so an old id is checked as the page it now stands for.
            UiPageId page = ResolveWorkspaceRoute(state, requested);
            // Host pages are blocked only on a networked session; offline they open without
            // CanManage.
            if (UiPageIds.IsHostWorkspacePage(page) && state.Session.NetworkActive && !state.Session.CanManage)
            {
                page = PlayerLanding(state);
                decision.Feedback = "Host access is no longer available";
                decision.Redirected = true;
            }
            // Checks run in order and each may overwrite page and Feedback, so the last matching
            // rule's message wins.
            if (UiPageIds.IsSquadWorkspacePage(page) && !state.Session.IsSquadLeader)
            {
                page = PlayerLanding(state);
                decision.Feedback = "Squad command is available only to the active squad leader";
                decision.Redirected = true;
            }
            // SL options falls to Game, which the final alias pass turns into PlayerField.
            if (page == UiPageId.MilsimSlOptions && !state.Session.IsSquadLeader)
            {
                page = UiPageId.Game;
                decision.Feedback = "Only the current squad leader can open SL options";
                decision.Redirected = true;
            }
            if ((page == UiPageId.DeveloperBoard || UiPageIds.IsDeveloperPage(page))
                && !state.Session.DeveloperToolsAvailable)
            {
                page = UiPageId.Settings;
                decision.Feedback = "Developer Board is restricted to dev builds and developer accounts";
                decision.Redirected = true;
            }
            // With the mod off only Missing, Misc, AboutUpdates, Credits, Language and settings
            // pages stay; everything else goes to Settings, keeping any earlier Feedback.
            if (!state.Session.ModEnabled
                && page != UiPageId.Missing && page != UiPageId.Misc
                && page != UiPageId.AboutUpdates && page != UiPageId.Credits
                && page != UiPageId.Language && !UiPageIds.IsSettingsPage(page))
            {
                page = UiPageId.Settings;
                decision.Redirected = true;
            }
            decision.Page = ResolveWorkspaceRoute(state, page);
            // Pages owned by no workspace keep the current one.
            decision.Workspace = WorkspaceForPage(decision.Page, state.View.ActiveWorkspace);
            return decision;
        }

        public static UiWorkspace WorkspaceForPage(UiPageId page, UiWorkspace current)
        {
            if (UiPageIds.IsHostWorkspacePage(page)) return UiWorkspace.Host;
            if (UiPageIds.IsSquadWorkspacePage(page)) return UiWorkspace.Squad;
            if (UiPageIds.IsPlayerWorkspacePage(page)) return UiWorkspace.Player;
            return current;
        }

        /// <summary>
        /// Gives the page one level up, not the previous page in history: some parents come from
        /// stored return pages, some from the session via the landing helpers, shared editors from
        /// WorkflowEditorParent, and unlisted pages go Home.
        /// </summary>
        public static UiPageId ParentPage(UiSnapshot state, UiPageId page)
        {
            // Checked before the switch, which would otherwise give MilsimLoadout the SetupContent
            // parent.
            if (page == UiPageId.MilsimLoadout && IsLateJoinFlowActive(state))
                return UiPageId.MilsimLateJoin;
            switch (page)
            {
                case UiPageId.FeedbackDetails: return state.View.FeedbackReturnPage;
                case UiPageId.Medical: return state.View.MedicalReturnPage;
                case UiPageId.Misc: case UiPageId.Notifications: return UiPageId.Home;
                case UiPageId.AccountPairing: case UiPageId.AboutUpdates: return UiPageId.Home;
                case UiPageId.Credits: return UiPageId.AboutUpdates;
                case UiPageId.ServerBrowser: return UiPageId.AccountPairing;
                case UiPageId.Game: case UiPageId.MilsimLateJoin: return UiPageId.Home;
                case UiPageId.PlayerReadyLobby: case UiPageId.PlayerReadyLive: return UiPageId.Home;
                case UiPageId.PlayerField: case UiPageId.SquadAssembly: return UiPageId.Home;
                case UiPageId.SquadCommand: case UiPageId.HostSetupOverview: case UiPageId.HostLiveControl: return UiPageId.Home;
                case UiPageId.PlayerBrief: case UiPageId.PlayerRoster: case UiPageId.PlayerKitSupplies:
                case UiPageId.PlayerVehicleRequest: case UiPageId.PlayerTeamsLoadout:
                    return PlayerLanding(state);
                case UiPageId.SquadQueue: case UiPageId.SquadRoster: case UiPageId.SquadPolicy:
                case UiPageId.MilsimSlOptions:
                    return SquadLanding(state);
                case UiPageId.HostWorld: case UiPageId.HostPreflight: case UiPageId.HostLiveActions: case UiPageId.SetupWorld: case UiPageId.HostOptions:
                    return HostLanding(state);
                case UiPageId.Settings: case UiPageId.Fusion:
                    return UiPageId.Home;
                case UiPageId.SettingsCategory: case UiPageId.DeveloperBoard:
                    return UiPageId.Settings;
                case UiPageId.DeveloperLayers: case UiPageId.DeveloperTelemetry: case UiPageId.DeveloperPlatforms:
                    return UiPageId.DeveloperBoard;
                case UiPageId.MilsimMap: return WorkspaceLanding(state, state.View.ActiveWorkspace);
                case UiPageId.SetupTemplates: return UiPageId.HostSetupOverview;
                case UiPageId.SetupContent:
                    return WorkflowEditorParent(state, page);
                case UiPageId.HostSetup: return UiPageId.HostOptions;
                case UiPageId.MilsimPlayerEdit:
                    return state.View.ActiveWorkspace == UiWorkspace.Squad ? UiPageId.SquadRoster : UiPageId.MilsimTeams;
                case UiPageId.MilsimPointEdit: return UiPageId.MilsimPoints;
                case UiPageId.MilsimLoadoutAmmo: case UiPageId.MilsimLoadoutAvatar: return UiPageId.MilsimLoadout;
                case UiPageId.MilsimBoneMenuWhitelist: return UiPageId.HostSettings;
                case UiPageId.MilsimLoadoutSelect: return state.View.LoadoutSelectorReturnPage;
                case UiPageId.MilsimTeamAvatars: return UiPageId.MilsimTeams;
                case UiPageId.MilsimFactionVehicles: return WorkflowEditorParent(state, page);
                case UiPageId.MilsimFlagPicker: return state.View.FlagPickerReturnPage;
                case UiPageId.PlayerSpawns: return PlayerLanding(state);
                case UiPageId.InitialVehicles: return UiPageId.HostWorld;
                case UiPageId.MilsimRespawnEdit: case UiPageId.MilsimSpawnRules: return UiPageId.MilsimRespawns;
                case UiPageId.MilsimSpawnProtection: return UiPageId.MilsimSpawnRules;
                case UiPageId.MilsimKeyboard: return state.View.KeyboardReturnPage;
                case UiPageId.Language: return state.View.LanguageReturnPage;
                case UiPageId.HostSettings: case UiPageId.MilsimOverview:
                case UiPageId.MilsimTeams: case UiPageId.MilsimSquad:
                case UiPageId.MilsimPoints: case UiPageId.MilsimRespawns:
                case UiPageId.MilsimLoadout: case UiPageId.MilsimFactionsPage:
                    return WorkflowEditorParent(state, page);
                case UiPageId.MilsimPacks:
                    return HostLanding(state);
                default: return UiPageId.Home;
            }
        }

        /// <summary>
        /// Team content editors go to SetupContent, objective and spawn lists to HostWorld, top
        /// host pages to the host landing, and the rest to the active workspace's landing, so
        /// MilsimLoadout climbs to SetupContent, then the host landing, then Home.
        /// </summary>
        public static UiPageId WorkflowEditorParent(UiSnapshot state, UiPageId page)
        {
            switch (page)
            {
                case UiPageId.MilsimLoadout: case UiPageId.MilsimTeamAvatars:
                case UiPageId.MilsimFactionVehicles: case UiPageId.MilsimFactionsPage:
                    return UiPageId.SetupContent;
                case UiPageId.MilsimPoints:
                case UiPageId.MilsimRespawns:
                    return UiPageId.HostWorld;
                case UiPageId.MilsimOverview: return WorkspaceLanding(state, state.View.ActiveWorkspace);
                case UiPageId.SetupContent: case UiPageId.HostSettings:
                case UiPageId.MilsimTeams:
                    return HostLanding(state);
                default: return WorkspaceLanding(state, state.View.ActiveWorkspace);
            }
        }

        /// <summary>
        /// Player is always offered first; Squad and Host follow by leader and manage rights.
        /// </summary>
        public static UiWorkspace[] AvailableWorkspaces(UiSnapshot state)
        {
            if (state.Session.CanManage && state.Session.IsSquadLeader)
                return new[] { UiWorkspace.Player, UiWorkspace.Squad, UiWorkspace.Host };
            if (state.Session.CanManage)
                return new[] { UiWorkspace.Player, UiWorkspace.Host };
            if (state.Session.IsSquadLeader)
                return new[] { UiWorkspace.Player, UiWorkspace.Squad };
            return new[] { UiWorkspace.Player };
        }

        /// <summary>
        /// Returns null while the active workspace is still allowed, so callers must check before
        /// use; otherwise it forces the Player workspace on the player landing.
        /// </summary>
        public static RouteDecision ReconcileWorkspace(UiSnapshot state)
        {
            if (state.View.ActiveWorkspace == UiWorkspace.Host && !state.Session.CanManage)
                return new RouteDecision { Page = PlayerLanding(state), Workspace = UiWorkspace.Player,
                    Feedback = "Host permission changed — returned to Player", Redirected = true };
            if (state.View.ActiveWorkspace == UiWorkspace.Squad && !state.Session.IsSquadLeader)
                return new RouteDecision { Page = PlayerLanding(state), Workspace = UiWorkspace.Player,
                    Feedback = "Squad leadership changed — returned to Player", Redirected = true };
            return null;
        }
    }
}
