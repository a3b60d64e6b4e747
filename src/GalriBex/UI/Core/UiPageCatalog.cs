/*
 * Builds each dashboard screen from a UiSnapshot by driving a UiPageBuilder. Compose adds the
 * shared navigation chrome, sends the page id through a switch to one body builder, adds the
 * footer, then lets UiOverlays add its widgets to the same screen before Build returns the
 * UiScreen. Body builders read the snapshot and place widgets at fixed coordinates, mostly in a
 * 548-wide column with a feedback bar at y -286. They attach UiAction values that carry ids,
 * pages, teams and numbers to whatever handles input. Lists are paged through
 * UiPageBuilder.ClampPage, Skip/Take and a Pager control. Pages outside the shared set are marked
 * preview-only, and ids with no builder get an explanatory placeholder.
 */
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace GalriBex.UI.Core
{
    /// <summary>
    /// Composes whole screens — the exact same code path as <see cref="UiOverlays"/>, because
    /// that is how the game shows it for real.
    ///
    /// This is also what keeps the previewer from going stale: there is no per-page model to
    /// fall out of sync. If an overlay had its own builder instead, this class would too, and
    /// the preview would have to be taught about every change by hand.
    /// </summary>
    public static class UiPageCatalog
    {
        /// <summary>
        /// Page ids whose composition also runs in the game's own renderer. Compose marks every
        /// page outside this set as preview-only, including pages that do have a body builder
        /// below, such as Settings, Medical, MilsimMap or Fusion. Adding an id here is what removes
        /// that mark. A HashSet keeps the lookup done on every compose cheap.
        /// </summary>
        static readonly HashSet<UiPageId> SharedPages = new HashSet<UiPageId>
        {
            UiPageId.PlayerSpawns,
            UiPageId.InitialVehicles,
            UiPageId.FeedbackDetails,
            UiPageId.Home,
            UiPageId.PlayerTeamsLoadout,
            UiPageId.Notifications,
            UiPageId.PlayerReadyLobby,
            UiPageId.PlayerReadyLive,
            UiPageId.PlayerField,
            UiPageId.PlayerBrief,
            UiPageId.PlayerRoster,
            UiPageId.PlayerKitSupplies,
            UiPageId.PlayerVehicleRequest,
            UiPageId.SquadAssembly,
            UiPageId.SquadCommand,
            UiPageId.SquadQueue,
            UiPageId.SquadRoster,
            UiPageId.SquadPolicy,
            UiPageId.HostSetupOverview,
            UiPageId.HostLiveControl,
            UiPageId.HostWorld,
            UiPageId.HostPreflight,
            UiPageId.HostLiveActions
        };

        /// <summary>
        /// Centre of the body figure in page coordinates. GetPartLayout part offsets are added to
        /// it, so the head at offset (0, 94) lands at (0, 144). Tag positions are used as returned
        /// and are not offset by it.
        /// </summary>
        static readonly UiVector2 BodyFigureCenter = new UiVector2(0f, 50f);

        /// <summary>True when this page also exists in the game's own renderer.</summary>
        public static bool IsSharedWithBonelabRenderer(UiPageId page)
        {
            // Membership in SharedPages is the whole test, so an id missing from the set returns
            // false even when it has a body builder.
            return SharedPages.Contains(page);
        }

        /// <summary>Every page this catalog can compose, in declaration order.</summary>
        public static IEnumerable<UiPageId> AllPages()
        {
            // Enum.GetValues returns the members sorted by their underlying values. The cast to
            // UiPageId[] and the Cast call only give the array a typed sequence shape, so the
            // order follows the numeric values of the ids.
            return ((UiPageId[])System.Enum.GetValues(typeof(UiPageId))).Cast<UiPageId>();
        }

        /// <summary>The page itself, then whatever is in front of it.</summary>
        public static UiScreen Compose(UiPageId page, UiSnapshot state)
        {
            // Only state itself is checked here. The body builders dereference state.Session,
            // state.View, state.Match and other members without further checks.
            if (state == null) throw new System.ArgumentNullException("state");

            // A new builder is created on every call and owns the screen being assembled. This
            // class caches nothing between calls, so each compose reflects only the snapshot
            // passed in.
            UiPageBuilder b = new UiPageBuilder(page, state);
            // Runs before any widget is added, so the preview-only call comes before the chrome
            // and the body.
            if (!SharedPages.Contains(page)) b.MarkPreviewOnly();
            // Chrome order: top navigation, the language button and workspace navigation come
            // before the body, and the footer comes after it. Because of this, body builders only
            // place page content and never draw navigation.
            b.TopNavigation(page);
            b.LanguageButton(page);
            b.WorkspaceNavigation(page);
            // The page id picks the body builder. Some ids also depend on session state inside
            // BuildPageBody.
            BuildPageBody(b, page, state);
            b.FooterNavigation(page);

            // Same composition the game uses — not a copy of it.
            UiOverlays.Compose(b.Screen, state);

            // Build comes last, after UiOverlays has added its widgets to b.Screen, so the overlay
            // content is part of what is returned.
            return b.Build();
        }

        /// <summary>
        /// Maps each page id to one body builder. Several ids share a builder, and some choose by
        /// session state. SquadAssembly and SquadCommand both call BuildSquadLanding with live
        /// taken from SessionActive, so the title follows the session rather than the id. Ids with
        /// no case fall to the placeholder.
        /// </summary>
        static void BuildPageBody(UiPageBuilder b, UiPageId page, UiSnapshot state)
        {
            switch (page)
            {
                case UiPageId.FeedbackDetails: BuildFeedbackDetails(b, state); return;
                case UiPageId.PlayerSpawns: BuildPlayerSpawns(b, state); return;
                case UiPageId.InitialVehicles: BuildInitialVehicles(b, state); return;
                case UiPageId.Home: BuildHome(b, state); return;
                // Both ready-room ids go through BuildPlayerReadyRoom, which draws the GAME page.
                // The lobby or live wording comes from SessionActive inside BuildPlayerField.
                case UiPageId.PlayerReadyLobby: BuildPlayerReadyRoom(b, state, false); return;
                case UiPageId.PlayerReadyLive: BuildPlayerReadyRoom(b, state, true); return;
                case UiPageId.PlayerField: BuildPlayerField(b, state); return;
                case UiPageId.PlayerBrief: BuildPlayerBrief(b, state); return;
                case UiPageId.PlayerRoster: BuildRoster(b, state, false); return;
                case UiPageId.PlayerKitSupplies: BuildPlayerKitSupplies(b, state); return;
                case UiPageId.PlayerVehicleRequest: BuildPlayerVehicleRequest(b, state); return;
                case UiPageId.SquadAssembly: BuildSquadLanding(b, state, state.Session.SessionActive); return;
                case UiPageId.SquadCommand: BuildSquadLanding(b, state, state.Session.SessionActive); return;
                case UiPageId.SquadQueue: BuildSquadCommandQueue(b, state); return;
                case UiPageId.SquadRoster: BuildSquadRoster(b, state); return;
                case UiPageId.SquadPolicy: BuildSquadPolicy(b, state); return;
                // While a match is running, setup and preflight are replaced by live control. With
                // no session, the live control id shows the setup overview instead.
                case UiPageId.HostSetupOverview: if (state.Session.SessionActive) BuildHostLiveControl(b, state); else BuildHostSetupOverview(b, state); return;
                case UiPageId.HostLiveControl: if (state.Session.SessionActive) BuildHostLiveControl(b, state); else BuildHostSetupOverview(b, state); return;
                case UiPageId.HostWorld: BuildHostWorld(b, state); return;
                case UiPageId.HostPreflight: if (state.Session.SessionActive) BuildHostLiveControl(b, state); else BuildHostPreflight(b, state); return;
                case UiPageId.HostLiveActions: BuildHostLiveActions(b, state); return;
                case UiPageId.Settings: BuildSettings(b, state); return;
                case UiPageId.SettingsCategory: BuildSettingsCategory(b, state); return;
                case UiPageId.Notifications: BuildNotifications(b, state); return;
                case UiPageId.Medical: BuildMedical(b, state); return;
                case UiPageId.MilsimMap: BuildMap(b, state); return;
                case UiPageId.PlayerTeamsLoadout: BuildTeamSelection(b, state); return;
                case UiPageId.Language: BuildLanguage(b, state); return;
                case UiPageId.AboutUpdates: BuildAboutUpdates(b, state); return;
                case UiPageId.MilsimLoadoutSelect: BuildLoadoutSelect(b, state); return;
                case UiPageId.MilsimOverview: BuildGameOverview(b, state); return;
                case UiPageId.Fusion: BuildFusion(b, state); return;
                // Every other id lands here, for example AccountPairing, ServerBrowser, Credits or
                // DeveloperBoard, which other pages navigate to.
                default: BuildLegacyPlaceholder(b, page, state); return;
            }
        }

        /// <summary>
        /// For pages that don't have a shared builder yet. Says so instead of inventing one —
        /// guessing would reintroduce the exact drift this component exists to prevent.
        /// </summary>
        static void BuildLegacyPlaceholder(UiPageBuilder b, UiPageId page, UiSnapshot state)
        {
            // The title is the enum name split at case changes, so ServerBrowser becomes "Server
            // Browser".
            b.PageTitle(SplitPascal(page.ToString()));

            b.Panel("LegacyBox", UiPageBuilder.V(0f, 60f), UiPageBuilder.V(548f, 260f),
                UiTheme.Coffee, 0.6f, null);
            b.Text("LegacyTitle", UiPageBuilder.V(0f, 150f), UiPageBuilder.V(500f, 30f),
                16f, UiAlignment.Center, "<b>LEGACY UNITY PAGE</b>", UiTheme.HealthWarn, null);
            b.Text("LegacyBody", UiPageBuilder.V(0f, 70f), UiPageBuilder.V(500f, 120f),
                12.5f, UiAlignment.Center,
                "This page is still drawn by DashboardView's own builder in BONELAB.\n" +
                "It has no shared composition yet, so the previewer will not\n" +
                "invent one - that is how a second UI starts.\n\n" +
                "Route and state below are real and are shared with the game.",
                UiTheme.TextDim, null);
            // Shows where the back action leads for this page, from UiRouter.ParentPage with the
            // live snapshot. The next row shows the workspace that UiRouter.WorkspaceForPage picks
            // given the active one. Its badge reads MILSIM or SHELL according to
            // UiPageIds.IsMilsimPage.
            b.InfoRow("LegacyRoute", UiPageBuilder.V(0f, -60f), UiPageBuilder.V(548f, 56f),
                "Back goes to", SplitPascal(UiRouter.ParentPage(state, page).ToString()), "ROUTE", null);
            b.InfoRow("LegacyWorkspace", UiPageBuilder.V(0f, -124f), UiPageBuilder.V(548f, 56f),
                "Workspace", UiRouter.WorkspaceForPage(page, state.View.ActiveWorkspace).ToString(),
                UiPageIds.IsMilsimPage(page) ? "MILSIM" : "SHELL", null);
        }

        /// <summary>
        /// Inserts a space before each uppercase letter that follows a non-uppercase one.
        /// "HostLiveControl" becomes "Host Live Control" and "RightArm" becomes "Right Arm". Runs
        /// of capitals stay together, so "ABCDef" is unchanged. Null or empty input gives an empty
        /// string. The builder starts with eight spare characters of capacity for the inserted
        /// spaces.
        /// </summary>
        internal static string SplitPascal(string value)
        {
            if (string.IsNullOrEmpty(value)) return "";
            StringBuilder sb = new StringBuilder(value.Length + 8);
            for (int i = 0; i < value.Length; i++)
            {
                // The i > 0 guard keeps a leading capital from getting a space. Checking the
                // previous character keeps consecutive capitals joined.
                if (i > 0 && char.IsUpper(value[i]) && !char.IsUpper(value[i - 1])) sb.Append(' ');
                sb.Append(value[i]);
            }
            return sb.ToString();
        }

        /// <summary>
        /// Lists only eligible spawns, four per page, each as a row whose badge and enabled state
        /// come from its flags. A pager, an automatic-spawn button and the feedback bar follow.
        /// </summary>
        static void BuildPlayerSpawns(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Choose spawn");
            b.Text("SelectedSpawn", V(0f, 220f), V(540f, 40f), 13f, UiAlignment.Center,
                s.SpawnSelectionStatus, UiTheme.TextDim, null);

            // Filtering happens before paging, so the page count and the empty message are based
            // on eligible spawns only. Ineligible spawns are never shown.
            List<UiSpawnSnapshot> choices = s.Match.Spawns.Where(p => p.Eligible).ToList();
            // With 9 eligible spawns and 4 per page, page 2 skips 8 and shows only the ninth. The
            // same page index is passed to the pager below, so rows and pager stay in step.
            int page = UiPageBuilder.ClampPage(s.View.SpawnPage, choices.Count, 4);
            // Rows start at y 150 and step down 74, giving 150, 76, 2 and -72 for a full page, all
            // above the pager at -166.
            float y = 150f;
            foreach (UiSpawnSnapshot spawn in choices.Skip(page * 4).Take(4))
            {
                // Badge priority is DISABLED for damaged, then SELECTED (with "!" when also
                // threatened), then THREAT, otherwise SELECT. The detail says Rally for rally
                // points, else the team tag, and appends the damage or threat note. The action
                // carries the spawn id in Number. The trailing flags pass Selected and
                // threatened-or-damaged.
                UiButton button = b.ActionRow("ChooseSpawn_" + spawn.Id, V(0f, y), V(548f, 64f),
                    UiFormat.Literal(spawn.Name), (spawn.IsRally ? "Rally" : UiFormat.TeamTag(s, spawn.Team))
                        + (spawn.Damaged ? " · Damaged — unavailable" : spawn.Threatened ? " · Enemy nearby" : ""),
                    spawn.Damaged ? "DISABLED" : spawn.Selected ? spawn.Threatened ? "SELECTED !" : "SELECTED" : spawn.Threatened ? "THREAT" : "SELECT",
                    new UiAction { Id = UiActionId.SelectSpawn, Number = spawn.Id }, spawn.Selected, spawn.Threatened || spawn.Damaged);
                // A damaged or threatened spawn is drawn but cannot be clicked, even when it is
                // the selected one.
                button.Enabled = !spawn.Damaged && !spawn.Threatened;
                y -= 74f;
            }
            // The empty message is drawn in addition to the pager, which still receives a count of
            // zero.
            if (choices.Count == 0)
                b.Text("NoSpawnChoices", V(0f, 60f), V(540f, 60f), 16f,
                    UiAlignment.Center, "No respawn points yet", UiTheme.TextDim, null);
            b.Pager("PlayerSpawns", page, choices.Count, 4, -166f, UiActionId.SetPageIndex);
            // The automatic-spawn button sits below the pager at -222 and does not depend on the
            // list.
            b.Button("AutomaticSpawn", V(0f, -222f), V(420f, 46f), "AUTOMATIC", 14f,
                UiAction.Of(UiActionId.SelectAutomaticSpawn));
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Host editor for how many of each team vehicle exist at match start and which spawn they
        /// use, three rows per page. Without manage rights only a denial line is drawn. While a
        /// match runs, every control is still shown but disabled.
        /// </summary>
        static void BuildInitialVehicles(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Initial vehicles");
            // Returns before the pager and feedback bar, so a player without host access sees only
            // the title and this line.
            if (!s.Session.CanManage)
            {
                b.Text("InitialVehiclesDenied", V(0f, 60f), V(540f, 60f), 16f,
                    UiAlignment.Center, "Host Access required", UiTheme.TextDim, null);
                return;
            }
            // During a match, the status line tells the host to stop the match instead of showing
            // InitialVehicleStatus.
            b.Text("InitialVehiclesStatus", V(0f, 218f), V(540f, 42f), 12f,
                UiAlignment.Center, s.Session.SessionActive ? "Stop the match to edit initial vehicles" : s.InitialVehicleStatus,
                UiTheme.TextDim, null);
            var rows = s.InitialVehicleOptions;
            int page = UiPageBuilder.ClampPage(s.View.InitialVehiclePage, rows.Count, 3);
            float y = 150f;
            foreach (var row in rows.Skip(page * 3).Take(3))
            {
                // The name joins the team number with the row's index in the full option list, not
                // the page. This keeps widgets on different pages with different names.
                string id = "Initial_" + (int)row.Team + "_" + rows.IndexOf(row);
                // A SpawnId that matches no spawn leaves spawn null, and the button then reads
                // TEAM SPAWN.
                var spawn = s.Match.Spawns.FirstOrDefault(p => p.Id == row.SpawnId);
                b.Text(id + "Name", V(-40f, y), V(450f, 32f), 14f, UiAlignment.Left,
                    UiFormat.TeamTag(s, row.Team) + "  ·  " + UiFormat.Short(row.Name, 28), UiTheme.TextWhite, null);
                // Minus and plus send the same action id with Number -1 or 1, identified by team
                // and barcode.
                var minus = b.Button(id + "Minus", V(152f, y - 36f), V(48f, 38f), "−", 18f,
                    new UiAction { Id = UiActionId.ChangeInitialVehicleCount, Team = row.Team, Text = row.Barcode, Number = -1 });
                var plus = b.Button(id + "Plus", V(238f, y - 36f), V(48f, 38f), "+", 18f,
                    new UiAction { Id = UiActionId.ChangeInitialVehicleCount, Team = row.Team, Text = row.Barcode, Number = 1 });
                minus.Enabled = !s.Session.SessionActive && row.Count > 0;
                // Plus stops at 16 and at a positive Limit. A Limit of zero or less means only the
                // 16 cap applies. Count 3 with Limit 3 disables plus, while Count 15 with Limit 0
                // leaves it enabled.
                plus.Enabled = !s.Session.SessionActive && row.Count < 16 && (row.Limit <= 0 || row.Count < row.Limit);
                b.Text(id + "Count", V(195f, y - 36f), V(38f, 34f), 15f,
                    UiAlignment.Center, row.Count.ToString(), UiTheme.TextWhite, null);
                var spawnButton = b.Button(id + "Spawn", V(-74f, y - 36f), V(376f, 38f),
                    spawn == null ? "TEAM SPAWN" : UiFormat.Short(spawn.Name, 30), 12f,
                    new UiAction { Id = UiActionId.CycleInitialVehicleSpawn, Team = row.Team, Text = row.Barcode });
                // The spawn choice follows the same Count > 0 rule as minus, so it is only
                // clickable when at least one vehicle is set.
                spawnButton.Enabled = !s.Session.SessionActive && row.Count > 0;
                // Each row is 106 tall, with the name at y and the controls at y - 36. Rows sit at
                // 150, 44 and -62, all above the pager at -208.
                y -= 106f;
            }
            if (rows.Count == 0)
                b.Text("InitialVehiclesEmpty", V(0f, 40f), V(540f, 60f), 16f,
                    UiAlignment.Center, "No team vehicles configured", UiTheme.TextDim, null);
            b.Pager("InitialVehicles", page, rows.Count, 3, -208f, UiActionId.SetPageIndex);
            b.FeedbackBar(-286f);
        }


        /// <summary>
        /// Pre-match hub for the host. An identity strip shows the active setup name with a READY
        /// or INCOMPLETE tag, a two-column grid links into the setup editors, and a full-width
        /// preflight row sits below. Readiness text and state come straight from the snapshot's
        /// Match fields.
        /// </summary>
        static void BuildHostSetupOverview(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("SETUP");
            bool ready = s.Match.StartReady;
            string summary = s.Match.StartReadinessSummary;
            b.Panel("SetupIdentity", V(0f,202f), V(548f,44f), UiTheme.Coffee, 0.72f, null);
            b.Text("SetupTemplate", V(-58f,202f), V(410f,26f), 11f, UiAlignment.Left, "ACTIVE  •  " + UiFormat.Short(s.Match.ActiveTemplateName,30), UiTheme.TextWhite, null);
            b.Text("SetupState", V(220f,202f), V(96f,26f), 10f, UiAlignment.Right, ready ? "READY" : "INCOMPLETE", ready ? UiTheme.HealthGood : UiTheme.HealthWarn, null);

            int factions = s.Setup.ActiveFactionCount;
            b.ActionRow("SetupTemplates", V(-138f,148f), V(264f,62f), "SAVED SETUPS", "Load or save setup", "", new UiAction { Id=UiActionId.OpenSetupTemplates, Page=UiPageId.HostSetupOverview });
            // With fewer than two active teams, both trailing flags of the teams row are true.
            // Preflight uses the same two-team threshold for its teams check.
            b.ActionRow("SetupTeams", V(138f,148f), V(264f,62f), "TEAMS & LOADOUTS",
                factions + " active teams", "", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.SetupContent },
                factions < 2, factions < 2);
            b.ActionRow("SetupWorld", V(-138f,76f), V(264f,62f), "World",
                s.Match.Objectives.Count + " objectives  •  " + s.Match.Spawns.Count + " spawns", "", UiAction.Navigate(UiPageId.HostWorld));
            b.ActionRow("SetupRules", V(138f,76f), V(264f,62f), "Rules", "Flow, combat, medical, spawn", "", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.HostSettings });
            // Counted once and used both in the detail text and to decide whether the players row
            // shows CHECK.
            int incomplete = UiDerive.IncompleteRosterCount(s);
            b.ActionRow("SetupLobby", V(-138f,4f), V(264f,62f), "PLAYERS",
                s.Roster.Count + " " + UiFormat.Plural(s.Roster.Count, "player", null) + "  •  " + incomplete + " incomplete",
                incomplete > 0 ? "CHECK" : "", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.MilsimTeams }, false, incomplete > 0);
            b.ActionRow("SetupContent", V(138f,4f), V(264f,62f), "Loadout Pack",
                UiFormat.Short(s.Match.ActivePackStatusLine, 42), "", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.MilsimPacks });
            // The preflight row always navigates to HostPreflight. Ready only changes its title,
            // badge and flags, and with no active session that id shows the preflight checklist.
            b.ActionRow("SetupPreflight", V(0f,-82f), V(548f,70f), ready ? "Ready to start" : "Check match setup"
                , UiFormat.Short(summary,56), ready ? "START" : "REVIEW", UiAction.Navigate(UiPageId.HostPreflight), ready, !ready);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Host page while a match runs. It shows a status strip with score and player count, an
        /// objective tally, freeze and end-match controls, and links to setup and advanced cleanup.
        /// </summary>
        static void BuildHostLiveControl(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("CONTROL");
            int incomplete = UiDerive.IncompleteRosterCount(s);
            var teams = s.ActiveTeams;
            // A score is shown only when respawn tokens are enabled. Otherwise the strip reads
            // UNLIMITED LIVES.
            string score = s.Match.RespawnTokensEnabled ? UiFormat.SideScore(s) : "UNLIMITED LIVES";
            b.Panel("LiveMatchStrip", V(0f,202f), V(548f,44f), UiTheme.Coffee, 0.78f, null);
            b.Text("LiveScore", V(-70f,202f), V(390f,26f), 13f, UiAlignment.Left,
                "<b>" + score + "</b>  •  " + s.Roster.Count + " " + UiFormat.Plural(s.Roster.Count,"PLAYER","PLAYERS"), UiTheme.TextWhite, null);
            // Any roster entry that UiDerive counts as incomplete turns the right-hand tag into a
            // warning count instead of HEALTHY.
            b.Text("LiveExceptions", V(220f,202f), V(100f,26f), 10f, UiAlignment.Right,
                incomplete > 0 ? incomplete + " NEED SETUP" : "HEALTHY", incomplete > 0 ? UiTheme.HealthWarn : UiTheme.HealthGood, null);

            // Neutral is whatever neither side owns: 5 objectives with side A holding 2 and side B
            // holding 1 leaves 2 neutral.
            int sideA = s.Match.ObjectivesOwnedBySide(1), sideB = s.Match.ObjectivesOwnedBySide(2);
            b.Text("LiveObjectives", V(0f,164f), V(548f,24f), 10.5f, UiAlignment.Left,
                "OBJECTIVES  •  SIDE A " + sideA + "  /  NEUTRAL " + (s.Match.Objectives.Count - sideA - sideB) + "  /  SIDE B " + sideB, UiTheme.TextDim, null);

            // The freeze row toggles. Its title names the next action and its detail the current
            // state, so frozen players show UNFREEZE over "Players frozen".
            b.ActionRow("LiveFreeze", V(0f,108f), V(548f,60f),
                s.Session.PlayersFrozen ? "UNFREEZE" : "FREEZE",
                s.Session.PlayersFrozen ? "Players frozen" : "Players active",
                "", UiAction.Of(UiActionId.TogglePlayersFrozen), false, false, false);
            // End match goes through a confirm button keyed live_stop_match, the same key the
            // advanced page uses for its own end-match button.
            b.ConfirmButton("LiveStop", V(0f,34f), V(548f,62f), "END MATCH", 16f,
                "live_stop_match", UiAction.Of(UiActionId.StopMatch));

            b.ActionRow("LiveSetup", V(-138f,-44f), V(264f,60f), "SETUP", "Teams & loadouts", "", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.SetupContent });
            b.ActionRow("LiveAdvanced", V(138f,-44f), V(264f,60f), "ADVANCED",
                "World cleanup", "", UiAction.Navigate(UiPageId.HostLiveActions));
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Summary of placed world content, with rows linking into the objective, spawn and vehicle
        /// editors and to advanced cleanup.
        /// </summary>
        static void BuildHostWorld(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("World");
            b.Text("WorldLevel", V(0f,220f), V(548f,28f), 11f, UiAlignment.Left,
                "LEVEL  •  " + UiFormat.Short(s.Session.SceneName,42) + (s.Session.SessionActive ? "  •  LIVE EDIT" : ""),
                UiTheme.TextDim, null);
            b.ActionRow("WorldObjectives", V(0f,132f), V(548f,100f), "Objectives",
                s.Match.Objectives.Count + " placed  •  capture radius " + UiFormat.Number(s.Match.CaptureRadius,"0.#") + "m", "EDIT", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.MilsimPoints });
            b.ActionRow("WorldSpawns", V(0f,20f), V(548f,100f), "Spawns",
                s.Match.Spawns.Count + " placed  •  shared and team coverage", "EDIT", new UiAction { Id=UiActionId.OpenWorkflowEditor, Page=UiPageId.MilsimRespawns });
            // The vehicles row points to HostLiveVehicles during a match and to
            // HostInitialVehicles otherwise, and its detail text changes with it.
            b.ActionRow("WorldVehicles", V(0f,-194f), V(548f,76f), "VEHICLES",
                s.Session.SessionActive ? "Team vehicles" : "Starting vehicles by team", "EDIT", UiAction.Navigate(s.Session.SessionActive ? UiPageId.HostLiveVehicles : UiPageId.HostInitialVehicles));
            b.ActionRow("WorldAdvanced", V(0f,-92f), V(548f,76f), "ADVANCED",
                "World cleanup", "OPEN", UiAction.Navigate(UiPageId.HostLiveActions));
        }


        /// <summary>
        /// Checklist shown before starting. Each row reports one requirement and navigates to the
        /// page where it is set up. A final start row is flagged as ready only when
        /// Match.StartReady is true.
        /// </summary>
        static void BuildHostPreflight(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Preflight");
            bool ready = s.Match.StartReady;
            string summary = s.Match.StartReadinessSummary;
            var identitySummary = s.Session.CompatibilityWatchMods;
            // An empty watch list means no notice. Otherwise the list is joined with commas into
            // the detail text, and the badge reads START ALLOWED.
            bool identityClear = identitySummary.Count == 0;
            // CodeModGateClean only picks the CLEAR or NOTICE badge and its colour. The gate row
            // is informational and has no action.
            bool codeGateRemapped = s.Session.CodeModGateClean;
            // Only players who are on a team, are ready and have a non-blank loadout deploy at
            // start. Everyone else, including players with no team, counts as joining after start.
            // Six players with four deployable gives "4 DEPLOY NOW • 2 JOIN AFTER START".
            int deployableHumans = s.Roster.Where(entry => entry.Team != UiTeam.None).Count(entry => entry.IsReady && !string.IsNullOrWhiteSpace(entry.LoadoutName));
            int lateHumans = s.Roster.Count - deployableHumans;

            b.Text("PreflightState", V(0f,222f), V(548f,28f), 13f, UiAlignment.Left,
                ready ? "READY TO START" : "CONFIGURATION BLOCKED",
                ready ? UiTheme.HealthGood : UiTheme.HealthCrit, null);
            PreflightRow(b, "PreflightPack", 174f, "Loadout Pack", s.Match.ActivePackLoadoutCount > 0,
                UiFormat.Short(s.Match.ActivePackStatusLine,58), UiPageId.MilsimPacks);
            // Two active teams is the threshold for OK, matching the setup overview's warning
            // below two.
            PreflightRow(b, "PreflightTeams", 116f, "TEAMS & LOADOUTS", s.Setup.ActiveFactionCount >= 2, s.Setup.ActiveFactionCount + " ACTIVE TEAMS", UiPageId.SetupContent);
            PreflightRow(b, "PreflightSpawns", 58f, "Team spawns", s.Setup.HasRequiredSpawns, s.Match.Spawns.Count + " PLACED", UiPageId.HostWorld);
            b.InfoRow("PreflightCodeModGate", V(0f,0f), V(548f,54f), "Code Mod Gate",
                UiFormat.Short(s.Session.CodeModGateStatus,58), codeGateRemapped ? "CLEAR" : "NOTICE",
                codeGateRemapped ? UiTheme.HealthGood : UiTheme.HealthWarn);
            b.InfoRow("PreflightCompatibility", V(0f,-58f), V(548f,54f), identityClear ? "Compatibility" : "Optional compatibility notice",
                identityClear ? "NO WATCH-LIST MODS DETECTED" : string.Join(", ", identitySummary), identityClear ? "CLEAR" : "START ALLOWED",
                identityClear ? UiTheme.HealthGood : UiTheme.HealthWarn);
            // Passes true, so this row always reads OK. It only reports the deploy and late-join
            // split computed above.
            PreflightRow(b, "PreflightPlayers", -116f, "Players", true,
                deployableHumans + " DEPLOY NOW  •  " + lateHumans + " JOIN AFTER START", UiPageId.MilsimTeams);

            // The action is StartMatch whether or not the setup is ready. Ready only changes the
            // title, the badge and the two trailing flags.
            b.ActionRow("PreflightStart", V(0f,-190f), V(548f,50f),
                ready ? "Start match" : "Fix blockers before start",
                UiFormat.Short(summary,60), ready ? "START" : "BLOCKED",
                UiAction.Of(UiActionId.StartMatch), ready, !ready);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Shared shape for checklist rows: full width, 54 tall, navigating to target. When the
        /// check fails, the badge changes and the second flag is set.
        /// </summary>
        static void PreflightRow(UiPageBuilder b, string name, float y, string title, bool good, string detail, UiPageId target)
        {
            b.ActionRow(name, V(0f,y), V(548f,54f), title, detail, good ? "OK" : "FIX", UiAction.Navigate(target), false, !good);
        }

        /// <summary>
        /// World-cleanup commands, each behind its own confirm key, plus a second end-match button.
        /// Only the scope line depends on session state.
        /// </summary>
        static void BuildHostLiveActions(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("ADVANCED");
            // Without a network session, the scope line warns that ownership-aware cleanup may be
            // limited.
            b.Text("LiveActionScope", V(0f,220f), V(548f,32f), 11f,
                UiAlignment.Left, s.Session.NetworkActive ? "HOST AUTHORITY  •  ALL PLAYERS" : "SOLO  •  OWNERSHIP-AWARE CLEANUP MAY BE LIMITED",
                UiTheme.TextDim, null);
            b.ConfirmButton("LiveCleanup", V(0f,146f), V(548f,60f), "CLEAN ALL SPAWNED ITEMS",
                14f, "live_cleanup_all", UiAction.Of(UiActionId.CleanupSpawnedItems));
            b.ConfirmButton("LiveCorpses", V(0f,76f), V(548f,60f), "CLEAR ALL CORPSES",
                14f, "live_clear_corpses", UiAction.Of(UiActionId.ClearCorpses));
            b.ConfirmButton("LiveWrecks", V(0f,6f), V(548f,60f), "CLEAR ALL VEHICLE WRECKS",
                14f, "live_clear_wrecks", UiAction.Of(UiActionId.ClearWrecks));
            // The note above end match states where a stop sends players, since this button ends
            // the whole match.
            b.Text("LiveStopScope", V(0f,-70f), V(520f,30f), 10f,
                UiAlignment.Center, "STOP RETURNS PLAYERS TO THE ORIGINAL MAP SPAWN", UiTheme.TextDim, null);
            b.ConfirmButton("LiveStop", V(0f,-126f), V(548f,72f), "END MATCH",
                18f, "live_stop_match", UiAction.Of(UiActionId.StopMatch));
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Local shorthand for a UiVector2, used for every position and size in the body builders.
        /// </summary>
        static UiVector2 V(float x, float y) { return new UiVector2(x, y); }

        /// <summary>
        /// Landing page with a status strip, a primary continue row whose target comes from
        /// UiDerive.PrimaryNextPage, and links to account pairing and the server browser.
        /// </summary>
        static void BuildHome(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Main Menu");
            bool live = s.Session.SessionActive;
            int count = s.Session.PlayerCount;
            // Both strip texts use the same box. This one is left-aligned and the role text is
            // right-aligned, so they sit at opposite ends of one line.
            b.Text("HomeConnection", V(0f, 226f), V(548f, 26f), 11f,
                UiAlignment.Left, (live ? "LIVE" : "LOBBY") + "  •  " + (s.Session.NetworkActive ? "FUSION" : "SOLO") + "  •  " + count + " " + UiFormat.Plural(count, "PLAYER", "PLAYERS"),
                UiTheme.TextDim, null);
            b.Text("HomeRole", V(0f, 226f), V(548f, 26f), 11f,
                UiAlignment.Right, UiDerive.LocalRoleSummary(s), UiTheme.Orange, null);

            // The next page is derived once and reused for the title, the detail and the navigate
            // action, so all three describe the same target.
            UiPageId next = UiDerive.PrimaryNextPage(s);
            b.ActionRow("HomeContinue", V(0f, 164f), V(548f, 74f), UiDerive.PrimaryNextTitle(next),
                UiDerive.PrimaryNextDetail(next), "OPEN", UiAction.Navigate(next), true);
            b.ActionRow("HomeAccount", V(0f, 60f), V(548f, 66f), "ACCOUNT / ONLINE",
                "Pairing and servers", "", UiAction.Navigate(UiPageId.AccountPairing));
            b.ActionRow("HomeServerBrowser", V(0f, -20f), V(548f, 66f), "GALRIBEX SERVER BROWSER",
                "Browse and join servers", "OPEN", UiAction.Navigate(UiPageId.ServerBrowser));
        }

        static void BuildPlayerReadyRoom(UiPageBuilder b, UiSnapshot s, bool live)
        {
            BuildPlayerField(b, s);
        }

        /// <summary>
        /// Team choice page: a hint that depends on whether a match is running, then the shared
        /// team picker at y 140.
        /// </summary>
        static void BuildTeamSelection(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("TEAM");
            b.Text("TeamHint", V(0f, 218f), V(548f, 28f), 11f, UiAlignment.Left,
                s.Session.SessionActive ? "Applies on next deployment" : "Choose team",
                UiTheme.TextDim, null);
            TeamPicker(b, s, 140f);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Places one button per active team plus a LEAVE button when the local player has a team.
        /// Exactly four teams use a fixed 2×2 grid, and any other count uses a single row laid out
        /// by UiPageBuilder.SpreadPositions.
        /// </summary>
        static void TeamPicker(UiPageBuilder b, UiSnapshot s, float y)
        {
            var teams = s.ActiveTeams;
            if (teams.Count == 0)
            {
                b.Text("TeamPickerEmpty", V(0f, y), V(520f, 40f), 14f,
                    UiAlignment.Center, "NO TEAMS CONFIGURED", UiTheme.TextDim, null);
                return;
            }

            bool twoByTwo = teams.Count == 4;
            // In row mode the leave button takes a slot, so two teams plus a current team give
            // three controls. In grid mode the count stays at four and leave gets its own fixed
            // spot.
            int controlCount = twoByTwo ? 4 : teams.Count + (s.Local.HasTeam ? 1 : 0);
            // Slot width shrinks as controls are added: up to two controls get 264, three get 174,
            // and four or more get 130. Spacing adds 8, so three controls are spread 182 apart.
            float gap = controlCount <= 2 ? 264f : controlCount == 3 ? 174f : 130f;
            float width = twoByTwo ? 264f : gap;
            float[] positions = UiPageBuilder.SpreadPositions(controlCount, gap + 8f);
            for (int i = 0; i < teams.Count; i++)
            {
                UiTeamSnapshot team = teams[i];
                // The chosen team's button gets an empty confirm key and the others get "team_"
                // plus the team. Below, the chosen button is also tinted with the team colour and
                // given an orange rail.
                bool chosen = s.Local.Team == team.Team;
                bool requestOnly = false;
                // Grid buttons alternate between columns at x -138 and 138 on two rows offset +15
                // and -23 from y. Labels prefer DisplayName over Tag and are shortened to 26
                // characters in the grid, 14 with four or more row controls, and 22 otherwise.
                UiButton button = b.Button("TeamPick_" + team.Team,
                    twoByTwo ? V(i % 2 == 0 ? -138f : 138f, y + (i < 2 ? 15f : -23f)) : V(positions[i], y),
                    V(width, twoByTwo ? 32f : 56f),
                    UiFormat.Short(string.IsNullOrWhiteSpace(team.DisplayName) ? team.Tag : team.DisplayName,
                        twoByTwo ? 26 : controlCount >= 4 ? 14 : 22) + (requestOnly ? (twoByTwo ? " · REQUEST" : "\nREQUEST") : ""),
                    twoByTwo ? 12f : 14f,
                    new UiAction { Id = UiActionId.SelectTeam, Team = team.Team }.Confirm(chosen ? "" : "team_" + team.Team));
                button.Tint = chosen ? team.Color : UiTheme.ButtonBrown;
                button.TintAlpha = chosen ? 0.56f : 0.62f;
                button.TextColor = chosen ? UiTheme.TextWhite : UiTheme.TextDim;
                // The rail is parented to the button, so its offset is relative to it: 14 below
                // centre in the grid, 24 in the row.
                if (chosen)
                    b.Rect("TeamPickRail_" + team.Team,
                        V(0f, twoByTwo ? -14f : -24f), V(width - 18f, 3f), UiTheme.Orange, 1f, 0f, button);
            }
            if (s.Local.HasTeam)
            {
                // In row mode leave uses the last spread position. That slot exists because
                // controlCount already counted the leave button.
                var leave = b.Button("TeamLeave", twoByTwo ? V(205f, 184f) : V(positions[controlCount - 1], y),
                    twoByTwo ? V(130f, 24f) : V(width, 56f), "LEAVE", controlCount >= 4 ? 11f : 12f,
                    UiAction.Of(UiActionId.LeaveTeam).Confirm("leave_team"));
                leave.Tint = UiTheme.HealthCrit;
                leave.TintAlpha = 0.22f;
            }
        }

        /// <summary>
        /// Main player page. It shows status, team and loadout rows, a spawn row while live, and a
        /// pending-deployment note. A primary button toggles readiness before a match and deploys
        /// during one, followed by shortcuts to related pages.
        /// </summary>
        static void BuildPlayerField(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("GAME");
            bool live = s.Session.SessionActive;
            bool dead = s.Medical.State == UiMedicalState.Dead ||
                s.Medical.State == UiMedicalState.Respawning;
            // Outside a match the status is READY or NOT READY. A dead or respawning player sees
            // the remaining time rounded up, so 3.2 seconds reads "RESPAWN  4s". Otherwise it
            // reads DEPLOYING during a late-join countdown, or LIVE.
            string state = !live ? (s.Local.Ready ? "READY" : "NOT READY")
                : dead ? "RESPAWN  " + System.Math.Ceiling((double)s.Local.RespawnRemaining) + "s"
                : s.Local.LateJoinCountdownActive ? "DEPLOYING" : "LIVE";
            b.Text("GameStatus", V(0f,220f), V(548f,26f), 11f,
                UiAlignment.Left, state, UiTheme.Orange, null);
            b.ActionRow("GameTeam", V(0f,158f), V(548f,62f), "TEAM", s.Local.HasTeam ? UiFormat.TeamName(s, s.Local.Team) : "Choose Team",
                "", UiAction.Navigate(UiPageId.PlayerTeamsLoadout), !s.Local.HasTeam);
            // Loadout is disabled until a team is chosen, and highlighted when there is a team but
            // no loadout. Its action opens the loadout selector with PlayerField as the page.
            b.ActionRow("GameLoadout", V(0f,86f), V(548f,62f), "LOADOUT",
                !s.Local.HasTeam ? "Unavailable until team selected" : s.Local.HasLoadout ? s.Local.LoadoutName : "Choose Loadout",
                "", new UiAction { Id = UiActionId.OpenLoadoutSelector, Page = UiPageId.PlayerField }, s.Local.HasTeam && !s.Local.HasLoadout, !s.Local.HasTeam).Enabled = s.Local.HasTeam;
            if (live)
                b.ActionRow("GameSpawn", V(0f,14f), V(548f,62f), "SPAWN",
                    s.SpawnSelectionStatus, "", UiAction.Navigate(UiPageId.PlayerSpawns));
            // When a deployment is pending, shows the current team and loadout beside the ones the
            // next deployment will use.
            if (live && s.Local.HasPendingDeployment)
                b.Text("GamePending", V(0f,-56f), V(548f,48f), 10.5f, UiAlignment.Left,
                    "CURRENT  " + UiFormat.TeamName(s, s.Local.CurrentTeam) + " / " + s.Local.CurrentLoadoutName
                    + "\nNEXT DEPLOYMENT  " + UiFormat.TeamName(s, s.Local.Team) + " / " + s.Local.LoadoutName, UiTheme.TextDim, null);
            bool identityComplete = s.Local.HasTeam && s.Local.HasLoadout;
            // Redeploy applies to a living player in a match with no late join pending. Immediate
            // deployment also needs a team, a loadout, CanDeploy, and no running countdown.
            bool redeploy = live && !dead && !s.Local.LateJoinPending;
            bool immediate = identityComplete && s.Local.CanDeploy && !s.Local.LateJoinCountdownActive;
            // Before a match the label names the opposite of the current ready state, so a ready
            // player sees NOT READY. During a match it reads REDEPLOY, DEPLOY WHEN READY while
            // dead, and DEPLOY otherwise.
            string primary = !live ? s.Local.Ready ? "NOT READY" : "READY" : redeploy ? "REDEPLOY" : dead ? "DEPLOY WHEN READY" : "DEPLOY";
            UiAction primaryAction = UiAction.Of(live ? UiActionId.Deploy : UiActionId.ToggleReady);
            if (redeploy) primaryAction.Confirm("game_redeploy");
            // During a match the button is enabled by immediate, and before it by
            // identityComplete. When live deployment is blocked, the detail shows
            // DeployBlockReason.
            b.ActionRow("GamePrimary", V(0f,-128f), V(548f,64f), primary,
                live && !immediate ? s.Local.DeployBlockReason : "", "", primaryAction,
                true, live ? !immediate : !identityComplete).Enabled = live ? immediate : identityComplete;

            b.Button("GameBrief", V(-138f,-192f), V(264f,38f), "OBJECTIVES",
                11f, UiAction.Navigate(UiPageId.PlayerBrief));
            b.Button("GameSupplies", V(138f,-192f), V(264f,38f), "SUPPLIES",
                11f, UiAction.Navigate(UiPageId.PlayerKitSupplies));
            b.Button("GameOverview", V(-138f,-238f), V(264f,38f), "GAME OVERVIEW",
                11f, UiAction.Navigate(UiPageId.MilsimOverview));
            b.Button("GameVehicles", V(138f,-238f), V(264f,38f), "VEHICLE REQUEST",
                11f, UiAction.Navigate(UiPageId.PlayerVehicleRequest));
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Read-only objective list under the side score, five per page, each with its owner or
        /// NEUTRAL and a contested badge.
        /// </summary>
        static void BuildPlayerBrief(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("OBJECTIVES");
            b.Text("ObjectiveScore", V(0f,220f), V(548f,26f), 12f,
                UiAlignment.Left, UiFormat.SideScore(s), UiTheme.Orange, null);
            int page = UiPageBuilder.ClampPage(s.View.ObjectivePage, s.Match.Objectives.Count, 5);
            float y = 166f;
            // Rows start at y 166 and step down 64, so a full page ends at -90, above the pager at
            // -206.
            foreach (UiObjectiveSnapshot objective in s.Match.Objectives.Skip(page * 5).Take(5))
            {
                b.InfoRow("Objective_" + objective.Id, V(0f,y), V(548f,56f), objective.Name,
                    objective.Owner == UiTeam.None ? "NEUTRAL" : UiFormat.TeamName(s, objective.Owner), objective.Contested ? "CONTESTED" : "", null);
                y -= 64f;
            }
            if (s.Match.Objectives.Count == 0)
                b.Text("NoObjectives", V(0f,40f), V(520f,42f), 14f,
                    UiAlignment.Center, "NO OBJECTIVES", UiTheme.TextDim, null);
            b.Pager("Objectives", page, s.Match.Objectives.Count, 5, -206f, UiActionId.SetPageIndex);
        }

        /// <summary>
        /// Lists the members of one team, five per page, with a squad-leader line and per-member
        /// state. A vehicle request shortcut is added unless squadOnly is set.
        /// </summary>
        static void BuildRoster(UiPageBuilder b, UiSnapshot s, bool squadOnly)
        {
            b.PageTitle(squadOnly ? "SQUAD" : "TEAM");
            // While a deployment is pending, the roster shows the team the player is on now, not
            // the one chosen for next time. The supplies, vehicle and squad pages use the same
            // rule.
            UiTeam team = s.Local.HasPendingDeployment ? s.Local.CurrentTeam : s.Local.Team;
            // A player with no team gets an empty list. Squad leaders sort first, then names
            // ignoring case.
            List<UiPlayerSnapshot> players = s.Roster.Where(entry => entry.Team == team && team != UiTeam.None)
                .OrderBy(entry => entry.Team == team ? 0 : 1).ThenByDescending(entry => entry.IsSquadLeader).ThenBy(entry => entry.Name, System.StringComparer.OrdinalIgnoreCase).ToList();
            int page = UiPageBuilder.ClampPage(s.View.RosterPage, players.Count, 5);
            var rows = players.Skip(page * 5).Take(5).ToList();
            UiTeamSnapshot readyTeam = s.Team(team);
            string leader = readyTeam != null ? readyTeam.SquadLeaderName : "";
            // With no team the summary reads "0 PLAYERS • NO SQUAD". Otherwise it names the team's
            // squad leader, or NOT ASSIGNED when the name is blank or s.Team returns null.
            string compact = team == UiTeam.None ? players.Count + " " + UiFormat.Plural(players.Count, "PLAYER", "PLAYERS") + "  •  NO SQUAD"
                : "SQUAD LEADER: " + (string.IsNullOrWhiteSpace(leader) ? "NOT ASSIGNED" : UiFormat.Short(leader, 28));
            b.Text("RosterSummary", V(0f,222f), V(548f,26f), 11f, UiAlignment.Left,
                "<b>" + compact + "</b>", UiTheme.Orange, null);
            float y = 170f;
            for (int row = 0; row < rows.Count; row++)
            {
                UiPlayerSnapshot player = rows[row];
                string marker = UiDerive.MemberState(s, player);
                // Rail colour priority: a member with a problem gets the warning colour even when
                // leader, leaders get orange, and others gray. The state text uses the accent only
                // in those first two cases.
                UiColor accent = UiDerive.MemberHasProblem(s, player) ? UiTheme.HealthWarn : player.IsSquadLeader ? UiTheme.Orange : UiTheme.OutlineGray;
                b.Panel("PlayerRoster_" + row, V(0f,y), V(548f,52f), UiTheme.Coffee, 0.68f, null);
                b.Rect("PlayerRosterRail_" + row, V(-270f,y), V(4f,38f), accent, 0.96f, 0f, null);
                b.Text("PlayerRosterName_" + row, V(-118f,y + 8f), V(270f,22f), 13f, UiAlignment.Left,
                    "<b>" + UiFormat.Short(player.Name,22) + "</b>" + (player.IsSquadLeader ? "  •  SL" : ""), UiTheme.TextWhite, null);
                b.Text("PlayerRosterKit_" + row, V(-118f,y - 12f), V(300f,20f), 11f, UiAlignment.Left,
                    UiFormat.TeamTag(s, player.Team) + "  •  " + UiFormat.Short(player.LoadoutName, 22), UiTheme.TextDim, null);
                b.Text("PlayerRosterState_" + row, V(198f,y), V(120f,24f), 10f, UiAlignment.Right,
                    marker, UiDerive.MemberHasProblem(s, player) || player.IsSquadLeader ? accent : UiTheme.TextDim, null);
                // Rows start at y 170 and step down 60, so five rows end at -70, above the pager
                // at -158.
                y -= 60f;
            }
            if (rows.Count == 0)
                b.Text("RosterEmpty", V(0f,40f), V(520f,54f), 16f,
                    UiAlignment.Center, "NO PLAYERS IN THIS VIEW", UiTheme.TextDim, null);
            b.Pager("WorkspaceRoster", page, players.Count, 5, -158f, UiActionId.SetPageIndex);
            if (!squadOnly) b.Button("TeamVehicleRequest", V(0f,-222f), V(420f,38f), "VEHICLE REQUEST",
                11f, UiAction.Navigate(UiPageId.PlayerVehicleRequest));
        }

        /// <summary>
        /// Read-only summary of the active loadout: name and team, issued items, ammunition rule,
        /// medical supplies and carried weight. The loadout itself is changed on the GAME page.
        /// </summary>
        static void BuildPlayerKitSupplies(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Loadout & Supplies");
            string activeName = s.Local.HasPendingDeployment ? s.Local.CurrentLoadoutName : s.Local.LoadoutName;
            b.Panel("KitIdentity", V(0f,208f), V(548f,68f), UiTheme.Coffee, 0.82f, null);
            b.Text("KitName", V(-74f,221f), V(390f,28f), 17f, UiAlignment.Left,
                "<b>" + UiFormat.Short(string.IsNullOrWhiteSpace(activeName) ? "NO LOADOUT" : activeName, 30) + "</b>", UiTheme.TextWhite, null);
            b.Text("KitFaction", V(-74f,194f), V(390f,22f), 10f, UiAlignment.Left,
                s.Local.HasTeam ? UiFormat.TeamName(s, s.Local.HasPendingDeployment ? s.Local.CurrentTeam : s.Local.Team) : "UNASSIGNED", UiTheme.TextDim, null);

            b.InfoRow("KitItems", V(0f,122f), V(548f,62f), "Issued items",
                s.Local.ItemPreview, s.Local.LoadoutItemCount + " " + UiFormat.Plural(s.Local.LoadoutItemCount, "ITEM", "ITEMS"), null);
            // Shows the three ammunition supply counts only when the loadout sets its own rule.
            // Otherwise it says the pack's rule applies.
            string ammo = s.Local.AmmoRuleSet
                ? "LIGHT " + UiFormat.Supply(s.Local.AmmoLight)
                    + "  •  MED " + UiFormat.Supply(s.Local.AmmoMedium)
                    + "  •  HEAVY " + UiFormat.Supply(s.Local.AmmoHeavy)
                : "INHERITED FROM PACK";
            b.InfoRow("KitAmmo", V(0f,50f), V(548f,62f), "Ammunition", ammo, "", null);
            b.InfoRow("KitMedical", V(0f,-22f), V(548f,62f), "Medical supplies",
                s.Local.MedicalSupplyLine, "", null);
            // The movement scalar is multiplied by 100 before formatting, so 0.85 is passed as 85
            // and followed by "%". The weight tier is shown in capitals as the badge.
            b.InfoRow("KitWeight", V(0f,-94f), V(548f,62f), "Carried weight",
                UiFormat.Number(s.Local.CarriedMassKg, "0.0") + " kg  •  movement " + UiFormat.Number(s.Local.MovementScalar * 100f, "0") + "%",
                s.Local.WeightTier.ToUpperInvariant(), null);
            b.Text("KitReadOnly", V(0f,-166f), V(520f,30f), 10f,
                UiAlignment.Center, "Change loadout on GAME", UiTheme.TextDim, null);
        }

        /// <summary>
        /// Vehicle list for the player's current team, five per page, each row requesting by name.
        /// The header shows the local pending request, if any.
        /// </summary>
        static void BuildPlayerVehicleRequest(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Vehicle Request");
            UiTeam team = s.Local.HasPendingDeployment ? s.Local.CurrentTeam : s.Local.Team;
            // A player with no team gets an empty list instead of a filter, so vehicles tagged
            // with no team are not offered.
            List<UiVehicleSnapshot> vehicles = team == UiTeam.None
                ? new List<UiVehicleSnapshot>() : s.AvailableVehicles.Where(vehicle => vehicle.Team == team).ToList();
            int page = UiPageBuilder.ClampPage(s.View.VehiclePage, vehicles.Count, 5);
            var rows = vehicles.Skip(page * 5).Take(5).ToList();
            UiVehicleRequestSnapshot pending = UiDerive.LocalPendingVehicleRequest(s);
            b.Text("VehicleRequestState", V(0f,222f), V(548f,28f), 11f, UiAlignment.Left,
                pending == null ? "SELECT A VEHICLE" : "PENDING  •  " + UiFormat.Short(pending.VehicleName,28),
                pending == null ? UiTheme.TextDim : UiTheme.HealthWarn, null);
            float y = 170f;
            for (int i = 0; i < rows.Count; i++)
            {
                UiVehicleSnapshot v = rows[i];
                // Shows the active count over the cap. A cap of zero or less is shown as
                // unlimited, so 2 active with MaxSpawns 0 reads "2/∞".
                string uses = v.MaxSpawns <= 0 ? v.ActiveSpawns + "/∞" : v.ActiveSpawns + "/" + v.MaxSpawns;
                // Cost badge: FREE at zero or below, "1 LIFE" for one, otherwise the count
                // followed by LIVES. The request action identifies the vehicle by Name only.
                b.ActionRow("RequestVehicle_" + i, V(0f, y), V(548f,52f), UiFormat.Literal(v.Name),
                    v.VehicleClass + "  •  CREW " + v.CrewRequirement + "  •  ACTIVE " + uses,
                    v.TicketCost <= 0 ? "FREE" : v.TicketCost + (v.TicketCost == 1 ? " LIFE" : " LIVES"),
                    new UiAction { Id = UiActionId.RequestVehicle, Text = v.Name });
                y -= 58f;
            }
            // The empty text checks HasTeam, while the list above used the pending-aware team.
            if (rows.Count == 0)
                b.Text("VehicleEmpty", V(0f,40f), V(520f,70f), 16f, UiAlignment.Center,
                    s.Local.HasTeam ? "NO VEHICLES CONFIGURED FOR YOUR TEAM" : "CHOOSE A TEAM BEFORE REQUESTING A VEHICLE", UiTheme.TextDim, null);
            b.Pager("PlayerVehicles", page, vehicles.Count, 5, -150f, UiActionId.SetPageIndex);
            b.FeedbackBar(-286f);
        }


        /// <summary>
        /// Squad hub. It shows a strip with team, member count and lives, a summary of waiting
        /// decisions, up to three members needing attention, links to roster and policy, and rally
        /// controls during a match.
        /// </summary>
        static void BuildSquadLanding(UiPageBuilder b, UiSnapshot s, bool live)
        {
            b.PageTitle(live ? "Squad Command" : "Squad Assembly");
            UiTeam team = s.Local.HasPendingDeployment ? s.Local.CurrentTeam : s.Local.Team;
            var myTeam = s.Team(team); var squad = UiDerive.LocalSquad(s);
            // Every join and vehicle request in the snapshot counts as a waiting decision. The row
            // links to SquadQueue and is highlighted while any are waiting.
            int decisions = s.JoinRequests.Count + s.VehicleRequests.Count;
            int problems = squad.Count(entry => UiDerive.MemberHasProblem(s, entry));
            bool squadLocked = myTeam != null && myTeam.Locked;
            b.Panel("SquadStrip", V(0f,218f), V(548f,50f), UiTheme.Coffee, 0.78f, null);
            // Lives are appended only during a match with respawn tokens enabled and a known team
            // snapshot.
            b.Text("SquadStripText", V(-34f,218f), V(430f,28f), 11f, UiAlignment.Left,
                UiFormat.TeamTag(s, team) + "  •  " + squad.Count + " MEMBERS"
                    + (live && s.Match.RespawnTokensEnabled && myTeam != null ? "  •  " + myTeam.Tokens + " LIVES" : ""),
                UiTheme.TextWhite, null);
            b.Text("SquadProblemCount", V(220f,218f), V(86f,28f), 10f, UiAlignment.Right,
                problems > 0 ? problems + " " + UiFormat.Plural(problems,"ISSUE","ISSUES") : "READY",
                problems > 0 ? UiTheme.HealthWarn : UiTheme.HealthGood, null);
            int activeDecisions = decisions;
            b.ActionRow("SquadDecision", V(0f,146f), V(548f,66f),
                activeDecisions > 0 ? activeDecisions + " " + UiFormat.Plural(activeDecisions, "decision", null) + " waiting" : "Command queue clear",
                s.JoinRequests.Count + " JOIN  •  " + s.VehicleRequests.Count + " VEHICLE",
                activeDecisions > 0 ? "REVIEW" : "CLEAR", UiAction.Navigate(UiPageId.SquadQueue), activeDecisions > 0);
            // At most three problem members are listed, at y 72, 14 and -44. When none need
            // attention, a single SQUAD READY panel fills that space instead.
            var attention = squad.Where(entry => UiDerive.MemberHasProblem(s, entry)).Take(3).ToList();
            float memberY = 72f;
            for (int i = 0; i < attention.Count; i++)
            {
                var member = attention[i];
                // Selecting a member opens MilsimPlayerEdit with the platform id formatted in the
                // invariant culture, so the id text does not change with locale. The local flag
                // and name are passed as well.
                b.ActionRow("SquadProblem_" + i, V(0f,memberY), V(548f,52f), UiFormat.Literal(member.Name),
                    UiFormat.Short(member.LoadoutName,22), UiDerive.MemberState(s,member),
                    new UiAction { Id = UiActionId.SelectRosterPlayer, PlayerId = member.PlatformId.ToString(System.Globalization.CultureInfo.InvariantCulture), Flag = member.IsLocal, Text = member.Name, Page = UiPageId.MilsimPlayerEdit }, false, true);
                memberY -= 58f;
            }
            if (attention.Count == 0)
            {
                b.Panel("SquadReady", V(0f,22f), V(548f,94f), UiTheme.Coffee, 0.5f, null);
                b.Text("SquadReadyText", V(0f,22f), V(510f,48f), 15f, UiAlignment.Center,
                    "SQUAD READY\nNO PLAYERS NEED HELP",
                    UiTheme.HealthGood, null);
            }
            b.ActionRow("SquadRosterOpen", V(-138f,-142f), V(264f,58f), live ? "Squad status" : "Squad roster", "Members and loadouts", "", UiAction.Navigate(UiPageId.SquadRoster),
                false, false, false);
            b.ActionRow("SquadPolicyOpen", V(138f,-142f), V(264f,58f), "Team policy", "Capacity and requests", "", UiAction.Navigate(UiPageId.SquadPolicy),
                false, false, false);
            if (live)
            {
                b.Text("RallyStatus", V(0f,-184f), V(540f,24f), 12f, UiAlignment.Center, s.Local.RallyStatus, UiTheme.TextDim, null);
                // Rally buttons appear only in a live match, and their enabled state comes from
                // the snapshot. Removal sits behind the remove_rally confirm key.
                b.Button("PlaceRally", V(-138f,-222f), V(264f,46f), "PLACE RALLY", 13f, UiAction.Of(UiActionId.PlaceRally)).Enabled = s.Local.CanPlaceRally;
                b.ConfirmButton("RemoveRally", V(138f,-222f), V(264f,46f), "REMOVE RALLY", 13f, "remove_rally", UiAction.Of(UiActionId.RemoveRally)).Enabled = s.Local.CanRemoveRally;
            }
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Flattened queue entry so join and vehicle requests can be paged as one list. Join
        /// selects which approve and deny action ids a row sends.
        /// </summary>
        sealed class QueueRow { public bool Join; public int Id; public string Name = ""; public string Detail = ""; }

        static void BuildSquadCommandQueue(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Command Queue");
            var joins = s.JoinRequests;
            var vehicles = s.VehicleRequests;
            UiSquadQueueFilter filter = s.View.SquadQueueFilter;
            // The count for each filter matches the row list built below, so the pager and the
            // rows agree.
            int activeCount = filter == UiSquadQueueFilter.Join ? joins.Count
                : filter == UiSquadQueueFilter.Vehicle ? vehicles.Count : joins.Count + vehicles.Count;
            // Each press sends the next of three filter values, wrapping from 2 back to 0. The
            // label shows the current filter name in capitals.
            b.Button("QueueFilter", V(0f,222f), V(300f,38f), "FILTER  •  " + filter.ToString().ToUpperInvariant(), 11f,
                new UiAction { Id = UiActionId.SetSquadQueueFilter, Number = ((int)filter + 1) % 3 });
            int page = UiPageBuilder.ClampPage(s.View.SquadQueuePage, activeCount, 4);
            int start = page * 4;
            List<QueueRow> rows = new List<QueueRow>();
            // Joins are added before vehicle requests. With three joins, two vehicle requests, the
            // combined filter and four rows per page, page 1 shows only the second vehicle
            // request.
            if (filter != UiSquadQueueFilter.Vehicle) rows.AddRange(joins.Select(request => new QueueRow { Join = true, Id = request.Id, Name = request.RequesterName, Detail = "JOIN " + UiFormat.TeamTag(s, request.Team) }));
            if (filter != UiSquadQueueFilter.Join) rows.AddRange(vehicles.Select(request => new QueueRow { Join = false, Id = request.Id, Name = request.RequesterName, Detail = request.VehicleName }));
            var visible = rows.Skip(start).Take(4).ToList();
            float y = 164f;
            for (int i = 0; i < visible.Count; i++)
            {
                var row = visible[i];
                b.Panel("QueueRow_" + i, V(0f,y), V(548f,72f), UiTheme.Coffee, 0.78f, null);
                b.Rect("QueueRail_" + i, V(-270f,y), V(4f,56f), UiTheme.HealthWarn, 0.96f, 0f, null);
                b.Text("QueueName_" + i, V(-130f,y + 13f), V(260f,24f), 13f, UiAlignment.Left, "<b>" + UiFormat.Short(row.Name,20) + "</b>", UiTheme.TextWhite, null);
                b.Text("QueueDetail_" + i, V(-130f,y - 13f), V(280f,22f), 12f, UiAlignment.Left, (row.Join ? "JOIN" : "VEHICLE") + "  •  " + UiFormat.Short(row.Detail,24), UiTheme.TextDim, null);
                // Approve and deny send the request id in Number, with the join or vehicle action
                // pair chosen by row.Join. The deny button is tinted red.
                b.Button("QueueApprove_" + i, V(136f,y), V(106f,40f), "APPROVE", 12f, new UiAction { Id = row.Join ? UiActionId.ApproveJoinRequest : UiActionId.ApproveVehicleRequest, Number = row.Id });
                var deny = b.Button("QueueDeny_" + i, V(230f,y), V(74f,40f), "DENY", 12f, new UiAction { Id = row.Join ? UiActionId.DenyJoinRequest : UiActionId.DenyVehicleRequest, Number = row.Id });
                deny.Tint = UiTheme.HealthCrit; deny.TintAlpha = 0.2f;
                // Rows are 80 apart at 164, 84, 4 and -76, above the pager at -174.
                y -= 80f;
            }
            if (visible.Count == 0)
                b.Text("QueueEmpty", V(0f,40f), V(520f,72f), 16f, UiAlignment.Center, "NO COMMAND DECISIONS WAITING", UiTheme.HealthGood, null);
            b.Pager("SquadQueue", page, activeCount, 4, -174f, UiActionId.SetPageIndex);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Full squad list, five per page, with a count of members needing setup. Each row opens
        /// the player editor in the same way as the landing page's attention rows.
        /// </summary>
        static void BuildSquadRoster(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Squad Status");
            var squad = UiDerive.LocalSquad(s);
            int page = UiPageBuilder.ClampPage(s.View.RosterPage, squad.Count, 5);
            var rows = squad.Skip(page * 5).Take(5).ToList();
            int incomplete = squad.Count(entry => UiDerive.MemberHasProblem(s, entry));
            // The summary is green when nobody needs setup and warning-coloured otherwise.
            b.Text("SquadRosterSummary", V(0f,222f), V(548f,28f), 11f, UiAlignment.Left,
                squad.Count + " " + UiFormat.Plural(squad.Count,"MEMBER","MEMBERS") + "  •  " + incomplete + " " + UiFormat.Plural(incomplete,"PLAYER NEEDS SETUP","PLAYERS NEED SETUP"),
                incomplete > 0 ? UiTheme.HealthWarn : UiTheme.HealthGood, null);
            float y = 170f;
            for (int i = 0; i < rows.Count; i++)
            {
                var member = rows[i];
                b.ActionRow("SquadRoster_" + i, V(0f,y), V(548f,52f), UiFormat.Literal(member.Name), UiFormat.Short(member.LoadoutName,24),
                    UiDerive.MemberState(s,member), new UiAction { Id = UiActionId.SelectRosterPlayer, PlayerId = member.PlatformId.ToString(System.Globalization.CultureInfo.InvariantCulture), Flag = member.IsLocal, Text = member.Name, Page = UiPageId.MilsimPlayerEdit }, false, UiDerive.MemberHasProblem(s, member));
                y -= 60f;
            }
            b.Pager("SquadRoster", page, squad.Count, 5, -158f, UiActionId.SetPageIndex);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Team policy summary: member count against the team's limit, the join mode text, and a
        /// shortcut to pending join requests.
        /// </summary>
        static void BuildSquadPolicy(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Team Policy");
            UiTeam team = s.Local.HasPendingDeployment ? s.Local.CurrentTeam : s.Local.Team;
            var myTeam = s.Team(team);
            var squad = UiDerive.LocalSquad(s);
            // A missing team snapshot gives capacity 0, which is shown like an unset limit, for
            // example "3/∞ MEMBERS".
            int capacity = myTeam != null ? myTeam.MemberLimit : 0;
            b.Panel("PolicyState", V(0f,190f), V(548f,92f), UiTheme.Coffee, 0.78f, null);
            b.Text("PolicyName", V(0f,207f), V(510f,28f), 17f, UiAlignment.Center,
                "<b>" + UiFormat.TeamName(s, team) + "</b>", UiTheme.TextWhite, null);
            bool squadLocked = myTeam != null && myTeam.Locked;
            b.Text("PolicyCapacity", V(0f,174f), V(510f,22f), 10.5f, UiAlignment.Center,
                squad.Count + "/" + (capacity <= 0 ? "∞" : capacity.ToString())
                    + " MEMBERS  •  DIRECT JOIN", UiTheme.TextDim, null);
            b.InfoRow("PolicyJoin", V(0f,72f), V(500f,68f), "TEAM", "Players choose their team directly", "", null);
            int joins = s.JoinRequests.Count;
            // The row sends SetSquadQueueFilter with Number 1 and Flag set instead of plain
            // navigation. It is highlighted while any join request is waiting.
            b.ActionRow("PolicyRequests", V(0f,-76f), V(500f,62f), "Pending join requests", "Review membership decisions",
                joins.ToString(), new UiAction { Id = UiActionId.SetSquadQueueFilter, Number = 1, Flag = true }, joins > 0);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Root settings page: a master on/off row, four category rows, a language row, and a
        /// developer entry.
        /// </summary>
        static void BuildSettings(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Settings");
            bool enabled = s.Session.ModEnabled;
            // The master row's title and detail describe the current state. The three trailing
            // flags are !enabled, false and enabled, so the first and last swap with the state.
            b.ActionRow("SettingsMaster", V(0f,200f), V(548f,72f),
                enabled ? "GalriBex is on" : "GalriBex is off",
                enabled ? "Turning it off stops Milsim, Medical and Fusion sync" : "Everything else stays locked until this is back on",
                enabled ? "ON" : "OFF",
                UiAction.Of(UiActionId.ToggleModEnabled), !enabled, false, enabled);
            // All four categories navigate to the same SettingsCategory page, and only Number, 0
            // to 3, tells them apart.
            b.ActionRow("SettingsGameplay", V(-138f,108f), V(264f,62f), "Gameplay", "Movement, recoil, stamina", "",
                new UiAction { Id=UiActionId.Navigate, Page=UiPageId.SettingsCategory, Number=0 });
            b.ActionRow("SettingsAudio", V(138f,108f), V(264f,62f), "Audio & haptics", "Feedback volume and rumble", "",
                new UiAction { Id=UiActionId.Navigate, Page=UiPageId.SettingsCategory, Number=1 });
            b.ActionRow("SettingsInterface", V(-138f,36f), V(264f,62f), "Interface", "Cursor, overlays, motion", "",
                new UiAction { Id=UiActionId.Navigate, Page=UiPageId.SettingsCategory, Number=2 });
            b.ActionRow("SettingsGeneral", V(138f,36f), V(264f,62f), "General", "Medical menu button and diagnostics", "",
                new UiAction { Id=UiActionId.Navigate, Page=UiPageId.SettingsCategory, Number=3 });
            b.ActionRow("SettingsLanguage", V(0f,-46f), V(548f,58f), "Language", UiStrings.Language(s.View.Language).NativeName, "CHANGE",
                new UiAction { Id=UiActionId.OpenLanguage, Page=UiPageId.Settings });
            // Developer tool availability decides between an action row to DeveloperBoard and a
            // locked info row at the same position.
            if (s.Session.DeveloperToolsAvailable)
                b.ActionRow("SettingsDeveloper", V(0f,-114f), V(548f,58f), "Developer Board", "Simulation and diagnostics", "DEV",
                    UiAction.Navigate(UiPageId.DeveloperBoard), false, true);
            else b.InfoRow("SettingsDeveloperLocked", V(0f,-114f), V(548f,58f), "Developer Board", "Restricted to dev builds and developer accounts", "LOCKED", null);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Shared category page. It shows the real handheld-flag row from the snapshot, then three
        /// fixed sample rows with no actions.
        /// </summary>
        static void BuildSettingsCategory(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Settings");
            b.Text("CategoryHint", V(0f,222f), V(548f,26f), 11f, UiAlignment.Left,
                "CATEGORY DETAIL IS STILL DRAWN BY THE LEGACY BUILDER IN GAME", UiTheme.TextDim, null);
            b.ActionRow("HandheldFlag", V(0f,150f), V(548f,58f), "Handheld Flag",
                s.HandheldFlag.Status, s.HandheldFlag.Button, s.HandheldFlag.Action);
            // Sample rows show the three control shapes the real categories are built from.
            b.InfoRow("CategoryToggleSample", V(0f,84f), V(548f,58f), "Realistic recoil", "Per-weapon recoil curve", "ON", null);
            b.InfoRow("CategoryStepperSample", V(0f,18f), V(548f,58f), "Recoil strength", "0.85", "STEP", null);
            b.InfoRow("CategoryCycleSample", V(0f,-48f), V(548f,58f), "Arms stamina", "Moderate", "CYCLE", null);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Inbox page. A pending invite block with accept and decline comes first when present,
        /// then paged notices: three per page beside an invite, five otherwise.
        /// </summary>
        static void BuildNotifications(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("NOTIFICATIONS");
            b.Text("InboxScope", V(0f,222f), V(548f,28f), 11f, UiAlignment.Left,
                "INVITES AND SYSTEM NOTICES", UiTheme.TextDim, null);
            float y = 154f;
            // The invite block takes 150 units (84 after the row, 66 after the buttons), moving
            // the first notice from 154 down to 4. That is why only three notices fit on the page.
            if (s.Session.HasPendingCloudJoin)
            {
                b.ActionRow("InboxInvite", V(0f,y), V(548f,76f), UiFormat.Short(s.Session.PendingJoinServerName,30),
                    "Website lobby invitation", "INVITE", UiAction.None, true);
                y -= 84f;
                b.Button("InboxAccept", V(-88f,y), V(156f,42f), "ACCEPT", 12f,
                    UiAction.Of(UiActionId.AcceptCloudInvite));
                var decline = b.Button("InboxDecline", V(88f,y), V(156f,42f), "DECLINE", 12f,
                    UiAction.Of(UiActionId.DeclineCloudInvite));
                decline.Tint = UiTheme.HealthCrit; decline.TintAlpha = 0.2f;
                y -= 66f;
            }
            int rowsPerPage = s.Session.HasPendingCloudJoin ? 3 : 5;
            int page = UiPageBuilder.ClampPage(s.View.NotificationPage, s.Notifications.Count, rowsPerPage);
            var visible = s.Notifications.Skip(page * rowsPerPage).Take(rowsPerPage).ToList();
            for (int i = 0; i < visible.Count; i++)
            {
                var notice = visible[i];
                // Colour by Kind string: VEHICLE orange, JOIN warning, anything else gray. It is
                // used only for notices without an action, which become info rows.
                UiColor color = notice.Kind == "VEHICLE" ? UiTheme.Orange : notice.Kind == "JOIN" ? UiTheme.HealthWarn : UiTheme.OutlineGray;
                if (!notice.Action.IsNone)
                    b.ActionRow("InboxNotice_" + i, V(0f,y), V(548f,60f), notice.Title, notice.Detail, notice.Kind, notice.Action);
                else b.InfoRow("InboxNotice_" + i, V(0f,y), V(548f,60f), notice.Title, notice.Detail, notice.Kind, color);
                y -= 64f;
            }
            b.Pager("Notifications", page, s.Notifications.Count, rowsPerPage, -224f, UiActionId.SetPageIndex);
            // The empty text is held back while an invite is shown, since the page is not empty
            // then.
            if (!s.Session.HasPendingCloudJoin && visible.Count == 0)
                b.Text("InboxEmpty", V(0f,40f), V(520f,60f), 16f, UiAlignment.Center,
                    "NOTHING WAITING", UiTheme.TextDim, null);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Medical page: patient and quick-menu rows on top, the body diagram, a region selector
        /// with overall condition, and a box listing supplies and the quick-menu binding.
        /// </summary>
        static void BuildMedical(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Medical");

            // Patient switcher across the top, quick-menu button on the other side.
            b.ActionRow("PatientSelect", V(-150f,224f), V(214f,48f), "patient", s.Medical.PatientLabel,
                "", UiAction.Of(UiActionId.CyclePatient));
            b.ActionRow("OpenQuickMenu", V(150f,224f), V(214f,48f), "quick menu", s.Medical.QuickMenuBinding,
                "OPEN", UiAction.Of(UiActionId.OpenMedicalQuickMenu));

            BuildBodyDiagram(b, s);

            // Selectable region panel under the diagram.
            string cond; UiColor condColor;
            // Condition text and colour come back through out parameters. The text passes through
            // UiFormat.Strip before it is displayed.
            UiDerive.DescribeCondition(s.Medical, out cond, out condColor);
            // Each press selects the next of the seven diagram regions, wrapping from 6 back to 0.
            b.ActionRow("RegionSelect", V(-150f,-96f), V(214f,54f), "region",
                SplitPascal(s.Medical.SelectedRegion.ToString()), "", new UiAction { Id = UiActionId.SelectBodyRegion, Number = ((int)s.Medical.SelectedRegion + 1) % 7 });
            b.InfoRow("MedicalStatus", V(140f,-96f), V(300f,54f), UiFormat.Strip(cond),
                UiFormat.Number(s.Medical.Overall01 * 100f,"0") + "% INTEGRITY", s.Medical.Bleeding ? "BLEED" : "", condColor);

            // Medical has no in-built treatment submenu. Field-use medicine belongs to the
            // medical quick menu, opened by the shortcut shown on this page.
            b.Panel("TreatmentBox", V(0f,-228f), V(556f,184f), UiTheme.Coffee, 0.38f, null);
            b.Text("TreatmentBoxLabel", V(0f,-150f), V(500f,22f), 15f, UiAlignment.Center, "<b>treatments moved to the medical quick menu</b>", UiTheme.Orange, null);
            // Each supply reads its label and then its value in bold, joined with a padded " | ".
            // With no supplies the string is empty and the box shows NO SUPPLY DATA.
            string supplyLine = string.Join("   |   ", s.Medical.Supplies.Select(supply =>
                supply.Label + " <b>" + supply.Display + "</b>").ToArray());
            b.Text("TreatmentBoxHint", V(0f,-198f), V(516f,70f), 14f, UiAlignment.Center,
                supplyLine.Length == 0 ? "NO SUPPLY DATA" : supplyLine, UiTheme.TextDim, null);
            b.Text("QuickMenuBinding", V(0f,-284f), V(460f,48f), 14f, UiAlignment.Center,
                "open with <b>" + s.Medical.QuickMenuBinding + "</b>", UiTheme.TextDim, null);
        }

        /// <summary>
        /// Draws each of the seven body regions as a tinted part plus a clickable tag showing name,
        /// percentage and bar. Parts are placed at GetPartLayout offsets from BodyFigureCenter, and
        /// tags at the returned position directly.
        /// </summary>
        static void BuildBodyDiagram(UiPageBuilder b, UiSnapshot s)
        {
            b.Panel("BodyDiagramBg", V(0f,66f), V(556f,244f), UiTheme.PanelDark, 0.30f, null);

            foreach (UiBodyRegion region in new[] { UiBodyRegion.Head, UiBodyRegion.Chest, UiBodyRegion.Abdomen, UiBodyRegion.RightArm, UiBodyRegion.LeftArm, UiBodyRegion.RightLeg, UiBodyRegion.LeftLeg })
            {
                UiVector2 partOffset, partSize, tagPos;
                float rot;
                GetPartLayout(region, out partOffset, out partSize, out rot, out tagPos);

                UiBodyRegionSnapshot snap = s.Medical.Region(region);
                // A region missing from the snapshot uses the unknown colour, "--" text and a full
                // bar, since integrity defaults to 1. Bleeding overrides the integrity colour.
                float integrity = snap != null ? snap.Integrity01 : 1f;
                bool bleeding = snap != null && snap.Bleeding;
                UiColor zone = snap == null ? UiTheme.HealthUnknown
                            : bleeding ? UiTheme.HealthBleed : UiDerive.HealthColor(integrity);

                UiVector2 partPos = BodyFigureCenter + partOffset;

                // Selected zone gets an orange rim, drawn as a slightly larger part behind it.
                if (s.Medical.SelectedRegion == region)
                    b.Rect("PartSel_" + region, partPos, partSize + new UiVector2(10f, 10f), UiTheme.Orange, 0.55f, rot, null);
                b.Rect("Part_" + region, partPos, partSize, zone, 0.50f, rot, null);

                // Each tag selects its own region by enum value. Its name, value, track and fill
                // are children of the tile, so their positions are relative to it.
                UiButton tile = b.Button("MedTag_" + region, tagPos, V(132f,30f), "",
                    12f, new UiAction { Id = UiActionId.SelectBodyRegion, Number = (int)region });
                b.Text("TagName_" + region, V(6f,7f), V(118f,16f), 12f,
                    UiAlignment.Left, ShortRegion(region), UiTheme.TextWhite, tile);
                b.Text("TagVal_" + region, V(-6f,7f), V(118f,16f), 12f,
                    UiAlignment.Right, snap == null ? "--" : UiFormat.Number(integrity * 100f, "0"),
                    UiTheme.TextDim, tile);
                b.SharpRect("TagTrack_" + region, V(0f,-8f), V(112f,7f), new UiColor(0f,0f,0f,1f), 0.4f, tile);
                b.Progress("TagFill_" + region, V(0f,-8f), V(112f,7f), integrity, zone, tile);
            }
        }

        /// <summary>
        /// Fixed geometry per region: offset from the figure centre, size, rotation in degrees, and
        /// tag position. Arms tilt ±10 degrees and sit 45 either side, and left and right tags
        /// mirror each other around x 0. Any other value gets a 20×20 part at the centre.
        /// </summary>
        static void GetPartLayout(UiBodyRegion region, out UiVector2 partOffset, out UiVector2 partSize, out float rot, out UiVector2 tagPos)
        {
            // Coordinates are relative to BodyFigureCenter.
            switch (region)
            {
                case UiBodyRegion.Head:     partOffset = V(0f, 94f);   partSize = V(40f, 36f); rot = 0f;  tagPos = V(0f, 180f); break;
                case UiBodyRegion.Chest:    partOffset = V(0f, 50f);   partSize = V(58f, 50f); rot = 0f;  tagPos = V(-180f, 120f); break;
                case UiBodyRegion.Abdomen:  partOffset = V(0f, 6f);    partSize = V(48f, 42f); rot = 0f;  tagPos = V(180f, 120f); break;
                case UiBodyRegion.RightArm: partOffset = V(-45f, 50f); partSize = V(17f, 68f); rot = -10f; tagPos = V(-186f, 58f); break;
                case UiBodyRegion.LeftArm:  partOffset = V(45f, 50f);  partSize = V(17f, 68f); rot = 10f;  tagPos = V(186f, 58f); break;
                case UiBodyRegion.RightLeg: partOffset = V(-15f, -58f); partSize = V(19f, 82f); rot = 0f;   tagPos = V(-162f, -6f); break;
                case UiBodyRegion.LeftLeg:  partOffset = V(15f, -58f);  partSize = V(19f, 82f); rot = 0f;   tagPos = V(162f, -6f); break;
                default: partOffset = UiVector2.Zero; partSize = V(20f, 20f); rot = 0f; tagPos = UiVector2.Zero; break;
            }
        }


        /// <summary>
        /// Compact labels for the tag tiles. Anything outside the seven regions shows "?".
        /// </summary>
        static string ShortRegion(UiBodyRegion region)
        {
            switch (region)
            {
                case UiBodyRegion.Head: return "HEAD";
                case UiBodyRegion.Chest: return "CHEST";
                case UiBodyRegion.Abdomen: return "ABDOMEN";
                case UiBodyRegion.LeftArm: return "L ARM";
                case UiBodyRegion.RightArm: return "R ARM";
                case UiBodyRegion.LeftLeg: return "L LEG";
                case UiBodyRegion.RightLeg: return "R LEG";
                default: return "?";
            }
        }

        /// <summary>
        /// Top-down map: a 500×500 panel, an optional grid, a marker for each unit in the snapshot,
        /// the level name, and the score of the first two active teams.
        /// </summary>
        static void BuildMap(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Map & Score");

            // 500 units of world span mapped onto the panel.
            UiVector2 origin = V(0f, 40f), span = V(500f, 500f);
            b.Panel("MapBg", origin, span, UiTheme.PanelDark, 0.92f, null);

            if (s.Map.BackgroundKind == "grid")
            {
                // Grid fallback when no track map image is bound.
                float step = span.X / 8f;
                for (int i = 1; i < 8; i++)
                {
                    float off = -span.X * 0.5f + i * step;
                    b.SharpRect("MapGridV_" + i, origin + V(off, 0f), V(1f, span.Y), UiTheme.OutlineGray, 0.35f, null);
                    b.SharpRect("MapGridH_" + i, origin + V(0f, off), V(span.X, 1f), UiTheme.OutlineGray, 0.35f, null);
                }
            }
            // The frame is added after the grid, so its outline is drawn over the ends of the grid
            // lines.
            b.Rect("MapFrame", origin, span, UiTheme.OutlineGray, 0.9f, 0f, null);

            foreach (UiMapUnitSnapshot u in s.Map.Units)
            {
                // Unit positions are scaled by the 500 span and offset from the panel origin, so
                // (0.25, -0.1) lands at (125, -10).
                UiVector2 p = origin + V(u.Position.X * span.X, u.Position.Y * span.Y);
                // Marker colours: explosions critical red, objectives orange, spawns dim, and
                // every other marker its team colour, or dim with no team.
                UiColor c = u.Kind == UiMapMarkerKind.Explosion ? UiTheme.HealthCrit
                          : u.Kind == UiMapMarkerKind.Objective ? UiTheme.Orange
                          : u.Kind == UiMapMarkerKind.Spawn ? UiTheme.TextDim
                          : u.Team != UiTeam.None ? UiTheme.TeamColor(u.Team) : UiTheme.TextDim;

                switch (u.Kind)
                {
                    case UiMapMarkerKind.Objective:
                        b.Rect("MapObj_" + u.Label, p, V(22f,22f), c, 0.9f, 45f, null); // letter chip = rotated square
                        // A negative progress value means no capture bar is drawn.
                        if (u.Progress01 >= 0f)
                            b.Progress("MapObjProgress_" + u.Label, p + V(0f,-20f), V(40f,5f), u.Progress01, UiTheme.Orange, null);
                        break;
                    case UiMapMarkerKind.Spawn:
                        b.Rect("MapSpawn_" + u.Label, p, V(16f,16f), c, 0.75f, 0f, null);
                        break;
                    case UiMapMarkerKind.Vehicle:
                        b.Rect("MapVeh_" + u.Label, p, V(20f,12f), c, 0.9f, u.HeadingDegrees, null);
                        break;
                    case UiMapMarkerKind.Explosion:
                        b.Rect("MapBoom_" + u.Label, p, V(26f,26f), c, 0.55f, 45f, null);
                        break;
                    case UiMapMarkerKind.Wounded:
                        b.SharpRect("MapWoundH_" + u.Label, p, V(18f,5f), UiTheme.HealthCrit, 1f, null);
                        b.SharpRect("MapWoundV_" + u.Label, p, V(5f,18f), UiTheme.HealthCrit, 1f, null);
                        break;
                    // Players and any other kind: the local unit is larger and orange. A faint
                    // cone along the heading is added only when vision cones are on and the unit
                    // is not wounded.
                    default:
                        float size = u.IsLocal ? 16f : 12f;
                        // Vision cone: a translucent wedge along the heading (toggleable).
                        if (s.Map.VisionConesEnabled && !u.Wounded)
                            b.Rect("MapCone_" + u.Label, p, V(10f,34f), c, 0.16f, u.HeadingDegrees, null);
                        b.Rect("MapUnit_" + u.Label, p, V(size,size), u.IsLocal ? UiTheme.Orange : c, 0.95f, 0f, null);
                        break;
                }
                // A label is printed under every marker except players. Widget names also use the
                // label.
                if (!string.IsNullOrEmpty(u.Label) && u.Kind != UiMapMarkerKind.Player)
                    b.Text("MapLabel_" + u.Label, p + V(0f,18f), V(90f,16f), 8.5f, UiAlignment.Center, u.Label.ToUpperInvariant(), UiTheme.TextDim, null);
            }

            b.Text("MapLevel", V(0f,288f), V(548f,24f), 10.5f, UiAlignment.Left,
                "LEVEL  •  " + UiFormat.Short(s.Map.LevelName,40), UiTheme.TextDim, null);
            var teams = s.ActiveTeams;
            // Only the first two active teams appear in the score, and only with respawn tokens
            // on. Fewer teams, or tokens off, reads UNLIMITED LIVES.
            string score = teams.Count >= 2 && s.Match.RespawnTokensEnabled
                ? teams[0].Tag + " " + teams[0].Tokens + "  —  " + teams[1].Tokens + " " + teams[1].Tag
                : "UNLIMITED LIVES";
            b.Text("MapScore", V(0f,-246f), V(548f,28f), 14f, UiAlignment.Center,
                "<b>" + score + "</b>", UiTheme.TextWhite, null);
            b.FeedbackBar(-286f);
        }

        static void BuildTeamsLoadout(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Teams & Loadout");
            b.Text("TeamsHint", V(0f,224f), V(548f,26f), 11f, UiAlignment.Left,
                s.Local.HasTeam ? "TEAM " + UiFormat.TeamTag(s, s.Local.Team) + "  •  " + UiFormat.Short(string.IsNullOrWhiteSpace(s.Local.LoadoutName) ? "NO LOADOUT" : s.Local.LoadoutName,26)
                                : "CHOOSE A TEAM FIRST",
                s.Local.HasTeam ? UiTheme.TextDim : UiTheme.Orange, null);
            TeamPicker(b, s, 170f);

            float y = 92f;
            var loadouts = s.Setup.LoadoutNames.Take(4).ToList();
            for (int i = 0; i < loadouts.Count; i++)
            {
                bool chosen = string.Equals(loadouts[i], s.Local.LoadoutName, System.StringComparison.OrdinalIgnoreCase);
                b.ActionRow("LoadoutPick_" + i, V(0f,y), V(548f,56f), loadouts[i],
                    chosen ? "Issued to you" : "Tap to select",
                    chosen ? "SELECTED" : "",
                    new UiAction { Id = UiActionId.SelectLoadout, Text = loadouts[i] }, chosen);
                y -= 64f;
            }
            if (loadouts.Count == 0)
                b.Text("LoadoutEmpty", V(0f,40f), V(520f,60f), 15f, UiAlignment.Center,
                    s.Local.HasTeam ? "NO LOADOUTS IN THE ACTIVE PACK" : "CHOOSE A TEAM TO SEE ITS LOADOUTS", UiTheme.TextDim, null);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Loadout chooser with up to five names from the setup, each selecting by name. The
        /// current one is matched ignoring case and marked SELECTED.
        /// </summary>
        static void BuildLoadoutSelect(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Choose Loadout");
            b.Text("SelectHint", V(0f,224f), V(548f,26f), 11f, UiAlignment.Left,
                "TEAM " + UiFormat.TeamTag(s, s.Local.Team), UiTheme.TextDim, null);
            float y = 168f;
            var loadouts = s.Setup.LoadoutNames.Take(5).ToList();
            for (int i = 0; i < loadouts.Count; i++)
            {
                bool chosen = string.Equals(loadouts[i], s.Local.LoadoutName, System.StringComparison.OrdinalIgnoreCase);
                b.ActionRow("Select_" + i, V(0f,y), V(548f,56f), loadouts[i],
                    chosen ? "Currently issued" : "",
                    chosen ? "SELECTED" : "SELECT",
                    new UiAction { Id = UiActionId.SelectLoadout, Text = loadouts[i] }, chosen);
                y -= 64f;
            }
            if (loadouts.Count == 0)
                b.Text("SelectEmpty", V(0f,40f), V(520f,60f), 15f, UiAlignment.Center,
                    "NO LOADOUTS IN THE ACTIVE PACK", UiTheme.TextDim, null);
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// Team cards with lives and member counts, the first four objectives with owner and
        /// capture percentage, and a link to the tactical map.
        /// </summary>
        static void BuildGameOverview(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Game Overview");

            var teams = s.ActiveTeams;
            // Max with 1 keeps SpreadPositions from being asked for zero positions when no team is
            // active. The loop then draws no cards.
            float[] xs = UiPageBuilder.SpreadPositions(System.Math.Max(1, teams.Count), 180f);
            for (int i = 0; i < teams.Count; i++)
            {
                var f = teams[i];
                b.Panel("OverviewTeam_" + i, V(xs[i], 190f), V(172f, 96f), UiTheme.Coffee, 0.78f, null);
                b.Rect("OverviewRail_" + i, V(xs[i] - 82f, 190f), V(4f, 78f), f.Color, 0.96f, 0f, null);
                b.Text("OverviewTag_" + i, V(xs[i], 214f), V(150f,26f), 15f, UiAlignment.Center, "<b>" + f.Tag + "</b>", UiTheme.TextWhite, null);
                b.Text("OverviewLives_" + i, V(xs[i], 182f), V(150f,26f), 20f, UiAlignment.Center,
                    s.Match.RespawnTokensEnabled ? f.Tokens.ToString() : "∞", UiTheme.Orange, null);
                // Member counts come from RosterOf for each card's team.
                b.Text("OverviewMembers_" + i, V(xs[i], 156f), V(150f,20f), 9.5f, UiAlignment.Center,
                    s.RosterOf(f.Team).Count() + " PLAYERS", UiTheme.TextDim, null);
            }

            // Objective standing.
            b.SectionLabel(V(0f,118f), "Objectives");
            float y = 78f;
            foreach (UiObjectiveSnapshot o in s.Match.Objectives.Take(4))
            {
                // Contested overrides ownership for both colour and text. Unowned objectives are
                // gray and read NEUTRAL.
                UiColor c = o.Contested ? UiTheme.HealthWarn : o.Owner == UiTeam.None ? UiTheme.OutlineGray : UiTheme.TeamColor(o.Owner);
                b.InfoRow("Objective_" + o.Id, V(0f,y), V(548f,56f), o.Name,
                    o.Contested ? "CONTESTED" : o.Owner == UiTeam.None ? "NEUTRAL" : "HELD BY " + UiFormat.TeamTag(s, o.Owner),
                    UiFormat.Number(o.CaptureProgress01 * 100f, "0") + "%", c);
                y -= 64f;
            }
            if (s.Match.Objectives.Count == 0)
                b.Text("ObjectiveEmpty", V(0f,20f), V(520f,50f), 15f, UiAlignment.Center,
                    "NO OBJECTIVES PLACED", UiTheme.TextDim, null);

            b.ActionRow("OverviewMap", V(0f,-186f), V(548f,56f), "Tactical map", "Positions and control", "OPEN", UiAction.Navigate(UiPageId.MilsimMap), true);
        }

        /// <summary>
        /// Network status, the require-mod status line, and up to four roster entries, each with
        /// its install status or team and loadout plus its medical state.
        /// </summary>
        static void BuildFusion(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Fusion");

            b.InfoRow("FusionState", V(0f,210f), V(548f,62f), "Network",
                s.Session.NetworkActive
                    ? "Connected  •  host " + UiFormat.Short(s.Session.HostName, 24)
                    : "No Fusion lobby",
                s.Session.NetworkActive ? "ONLINE" : "SOLO",
                s.Session.NetworkActive ? UiTheme.HealthGood : UiTheme.OutlineGray);
            b.Text("FusionPlayers", V(0f,158f), V(548f,26f), 11f, UiAlignment.Left,
                "Require GalriBex: " + s.Session.RequireGalriBexStatus, UiTheme.TextDim, null);
            float y = 108f;
            foreach (UiPlayerSnapshot p in s.Roster.Take(4))
            {
                // Multi-line install status is flattened with " | " to fit one detail line.
                // Without it, the team tag and loadout are shown. Unknown medical state is gray
                // and any other state warning-coloured.
                b.InfoRow("FusionPeer_" + p.Name, V(0f,y), V(548f,56f), p.Name,
                    string.IsNullOrEmpty(p.GalriBexInstallStatus) ? UiFormat.TeamTag(s, p.Team) + "  •  " + UiFormat.Short(p.LoadoutName,20) : p.GalriBexInstallStatus.Replace("\n", " | "),
                    p.MedicalState.ToString().ToUpperInvariant(),
                    p.MedicalState == UiMedicalState.Unknown ? UiTheme.OutlineGray : UiTheme.HealthWarn);
                y -= 64f;
            }
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// One row per entry in UiStrings.Languages. The row whose code equals the view language is
        /// marked ACTIVE, and each row sends its own code.
        /// </summary>
        static void BuildLanguage(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Language");
            b.Text("LanguageHint", V(0f,224f), V(548f,26f), 11f, UiAlignment.Left, "INTERFACE LANGUAGE", UiTheme.TextDim, null);
            float y = 168f;
            foreach (UiStrings.LanguageOption o in UiStrings.Languages)
            {
                bool chosen = o.Code == s.View.Language;
                b.ActionRow("Language_" + o.Code, V(0f,y), V(548f,56f), o.NativeName,
                    o.EnglishName, chosen ? "ACTIVE" : "",
                    new UiAction { Id = UiActionId.SetLanguage, Text = o.Code }, chosen);
                y -= 64f;
            }
            b.FeedbackBar(-286f);
        }

        /// <summary>
        /// About panel with the version from the session, the session kind, a credits link, and the
        /// current level.
        /// </summary>
        static void BuildAboutUpdates(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("About");
            b.Panel("AboutBox", V(0f,170f), V(548f,120f), UiTheme.Coffee, 0.72f, null);
            b.Text("AboutName", V(0f,198f), V(500f,32f), 20f, UiAlignment.Center, "<b>GALRIBEX MILSIM SYSTEM</b>", UiTheme.TextWhite, null);
            b.Text("AboutVersion", V(0f,164f), V(500f,24f), 12f, UiAlignment.Center, "v" + s.Session.ModVersion, UiTheme.Orange, null);
            b.Text("AboutRuntime", V(0f,138f), V(500f,22f), 10f, UiAlignment.Center,
                s.Session.NetworkActive ? "FUSION SESSION" : "SOLO SESSION", UiTheme.TextDim, null);
            b.ActionRow("AboutCredits", V(0f,76f), V(548f,58f), "Credits", "Everyone who built this", "OPEN", UiAction.Navigate(UiPageId.Credits));
            b.InfoRow("AboutScene", V(0f,8f), V(548f,58f), "Level", UiFormat.Short(s.Session.SceneName,42), "", null);
        }
        /// <summary>
        /// Shows the full feedback text split by UiTextPages, with one chunk per screen and a pager
        /// using a page size of 1.
        /// </summary>
        static void BuildFeedbackDetails(UiPageBuilder b, UiSnapshot s)
        {
            b.PageTitle("Action details");
            var pages = UiTextPages.Split(s.View.FeedbackDetails);
            int page = UiPageBuilder.ClampPage(s.View.FeedbackPage, pages.Count, 1);
            b.Text("FullFeedback", V(0f,30f), V(530f,400f), 18f, UiAlignment.Left, UiFormat.Literal(pages[page]), UiTheme.TextWhite, null);
            b.Pager("FeedbackDetails", page, pages.Count, 1, -222f, UiActionId.SetPageIndex);
        }


    }
}
