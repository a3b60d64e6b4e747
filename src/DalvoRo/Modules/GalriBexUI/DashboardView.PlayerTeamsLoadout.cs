/*
 * Builds three dashboard pages from shared widget helpers: the per-player admin panel on the
 * Fusion page, a developer page for platform debugging, and the player's Teams & Loadout page. It
 * also provides two ready-room helpers: a check for whether native menus have input focus, and a
 * test of where a controller ray meets a panel's plane. Button callbacks change Milsim state
 * through module calls that write a message into the shared _feedback field. Most callbacks then
 * rebuild their page with ShowPagePreservingFeedback, so the rebuilt page reflects the new state
 * and still shows that message. Admin callbacks also zero _nextStatusRefresh, and the loadout list
 * keeps its page index in _loadoutPage between rebuilds.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BoneLib;
using BoneLib.BoneMenu;
using BoneLib.BoneMenu.UI;
using Il2CppSLZ.Bonelab;
using Il2CppSLZ.Marrow;
using Il2CppTMPro;
using MelonLoader;
using DalvoRo.Modules.FusionSync;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.Platforms;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Fills the selected-player panel for one roster entry: a header, a live status line, team and
    /// loadout state, and a permission pill. Team and loadout controls appear only when the local
    /// player can edit server setup; otherwise a read-only note appears. A host-access toggle
    /// appears only when delegation is allowed and the target is neither local nor the true host.
    /// </summary>
    private static void BuildFusionSelectedPlayerPanel(MilsimRosterEntry entry)
    {
        CreateText("SelectedPlayerName", new Vector2(158f, 137f), new Vector2(220f, 28f), 15f,
            TextAlignmentOptions.Left, $"<b>{ShortLabel(entry.Name, 24)}</b>", DashboardTheme.TextWhite);
        // The text comes from a delegate rather than a fixed string. The local player shows the
        // module version plus LOCAL, and every other player shows the install status looked up by
        // platform id.
        CreateDynamicText("SelectedPlayerDebug", new Vector2(158f, 112f), new Vector2(220f, 24f), 7.5f,
            TextAlignmentOptions.Left,
            () => entry.IsLocal
                ? $"GalriBex {FusionSyncModule.ModuleVersion} | LOCAL"
                : GalriBexInstallModule.PlayerStatus(entry.PlatformId),
            DashboardTheme.TextDim);
        // Unassigned players get no flag chip, but the state line below still prints the team tag.
        if (entry.Team != MilsimTeam.Unassigned)
        {
            CreateFlagChip(new Vector2(54f, 84f), new Vector2(44f, 28f), entry.Team);
        }

        // A blank or whitespace loadout name is shown as NO LOADOUT; otherwise the name is
        // shortened to 18 characters.
        CreateText("SelectedPlayerState", new Vector2(176f, 84f), new Vector2(186f, 24f), 10f,
            TextAlignmentOptions.Left,
            $"{entry.Team.Tag()} | {(string.IsNullOrWhiteSpace(entry.LoadoutName) ? "NO LOADOUT" : ShortLabel(entry.LoadoutName, 18))}",
            DashboardTheme.TextDim);
        // Host maps to orange, CoHost to the good-health colour, and any other level to dim text.
        Color permissionColor = MilsimHostAccessModule.GetPermissionLevel(entry.PlatformId) switch
        {
            GalriBexPermissionLevel.Host => DashboardTheme.Orange,
            GalriBexPermissionLevel.CoHost => DashboardTheme.HealthGood,
            _ => DashboardTheme.TextDim
        };
        CreateStatusPill("SelectedPlayerPermission", new Vector2(236f, 137f), new Vector2(88f, 22f),
            MilsimHostAccessModule.PermissionLabel(entry.PlatformId), permissionColor);

        if (MilsimModule.CanEditServerSetup)
        {
            CreateText("SelectedTeamLabel", new Vector2(158f, 50f), new Vector2(220f, 18f), 9f,
                TextAlignmentOptions.Left, "<b>TEAM</b>", DashboardTheme.Orange);
            // Unassigned is placed first so an admin can clear a player's team. The chips run
            // three per row, so index 4 gives column 1, row 1, which puts the chip at x 158, y
            // -14.
            MilsimTeam[] teams = new[] { MilsimTeam.Unassigned }
                .Concat(MilsimFactions.ActiveTeams).ToArray();
            for (int index = 0; index < teams.Length; index++)
            {
                MilsimTeam team = teams[index];
                int column = index % 3;
                int row = index / 3;
                CreateTeamFlagChoice($"ServerAssignTeam_{team}",
                    new Vector2(82f + column * 76f, 22f - row * 36f),
                    new Vector2(68f, 30f), team, "", entry.Team == team, () =>
                    {
                        // Re-clicking the player's current team skips confirmation and calls
                        // SetTeam directly. Any other team needs ConfirmAdministration, keyed by
                        // platform id and target team; if that returns false, nothing changes.
                        if (entry.Team != team && !ConfirmAdministration($"assign_team_{entry.PlatformId}_{team}")) return;
                        MilsimModule.SetTeam(entry, team, out _feedback);
                        _nextStatusRefresh = 0f;
                        ShowPagePreservingFeedback(PageId.Fusion);
                    }, "FREE");
            }

            // Only the first three preset names for the entry's current team are offered here.
            // Matching against the player's loadout ignores case.
            List<string> loadouts = MilsimLoadouts.GetPresetNames(entry.Team)
                .Take(3).ToList();
            CreateText("SelectedLoadoutLabel", new Vector2(158f, -54f), new Vector2(220f, 18f), 9f,
                TextAlignmentOptions.Left, "<b>LOADOUT</b>", DashboardTheme.Orange);
            if (loadouts.Count == 0)
            {
                CreateText("SelectedNoLoadout", new Vector2(158f, -82f), new Vector2(220f, 34f), 10f,
                    TextAlignmentOptions.Center, "No loadouts available for this team.", DashboardTheme.TextDim);
            }
            else
            {
                for (int index = 0; index < loadouts.Count; index++)
                {
                    string preset = loadouts[index];
                    bool selected = string.Equals(entry.LoadoutName, preset, StringComparison.OrdinalIgnoreCase);
                    CreateChoiceButton($"ServerAssignLoadout_{index}", new Vector2(158f, -82f - index * 34f),
                        new Vector2(216f, 28f), ShortLabel(preset, 24), selected, DashboardTheme.Orange, () =>
                    {
                        // Unlike team changes, a loadout assignment goes straight to SetLoadout
                        // without a confirmation call.
                        MilsimModule.SetLoadout(entry, preset, out _feedback);
                        _nextStatusRefresh = 0f;
                        ShowPagePreservingFeedback(PageId.Fusion);
                    });
                }
            }
        }
        else
        {
            // Shown in place of both team and loadout controls when the local player cannot edit
            // server setup.
            CreateText("SelectedReadOnly", new Vector2(158f, -20f), new Vector2(220f, 70f), 12f,
                TextAlignmentOptions.Center, "Server setup controls are available to the host and trusted co-hosts.",
                DashboardTheme.TextDim);
        }

        if (MilsimModule.CanDelegateHostAccess
            && !entry.IsLocal
            && !MilsimHostAccessModule.IsTrueHost(entry.PlatformId))
        {
            CreateText("HostAccessDescription", new Vector2(158f, -170f), new Vector2(220f, 30f), 8.5f,
                TextAlignmentOptions.Center,
                "Host Access lets this player help configure the GalriBex session. They cannot give access to others.",
                DashboardTheme.TextDim);
            // coHost is read once at build time, so the button label, tint and click action all
            // match the state shown. The page is rebuilt after each click, so the value is read
            // again.
            bool coHost = MilsimHostAccessModule.IsCoHost(entry.PlatformId);
            TintButton(CreateButton("HostAccessToggle", new Vector2(158f, -204f), new Vector2(216f, 32f),
                coHost ? "REMOVE HOST ACCESS" : "GRANT HOST ACCESS", 10f,
                () =>
                {
                    // The confirmation key includes the captured coHost flag, so granting and
                    // removing access for the same player use different keys.
                    if (!ConfirmAdministration($"host_access_{entry.PlatformId}_{coHost}")) return;
                    if (coHost) MilsimHostAccessModule.RemoveHostAccess(entry, out _feedback);
                    else MilsimHostAccessModule.GrantHostAccess(entry, out _feedback);
                    _nextStatusRefresh = 0f;
                    ShowPagePreservingFeedback(PageId.Fusion);
                }), coHost ? DashboardTheme.HealthCrit : DashboardTheme.Orange, 0.42f);
        }
    }

    /// <summary>
    /// Developer page with three actions. Each button stores the string returned by PlatformDebug
    /// in _feedback and refreshes only the feedback text, without rebuilding the page.
    /// </summary>
    private static void BuildDeveloperPlatforms()
    {
        CreatePageTitle("Platforms");
        CreateButton("PlatformSpawn", new Vector2(0f, 150f), new Vector2(530f, 60f), "SPAWN MORTAR", 13f,
            () => { _feedback = PlatformDebug.Spawn(); UpdateFeedbackText(); });
        CreateButton("PlatformRound", new Vector2(0f, 70f), new Vector2(530f, 60f), "SPAWN ROUND", 13f,
            () => { _feedback = PlatformDebug.Round(); UpdateFeedbackText(); });
        CreateButton("PlatformRemove", new Vector2(0f, -10f), new Vector2(530f, 60f), "CLEAR MORTAR", 13f,
            () => { _feedback = PlatformDebug.RemoveAll(); UpdateFeedbackText(); });
        // The count line is a delegate, so it follows PlatformRegistry.Count as platforms are
        // spawned or cleared; the 32 is a literal in the string.
        CreateDynamicText("PlatformCount", new Vector2(0f, -100f), new Vector2(530f, 50f), 12f,
            TextAlignmentOptions.Center, () => $"Platforms: {PlatformRegistry.Count} / 32",
            DashboardTheme.TextWhite);
        CreateButton("PlatformBack", new Vector2(0f, -180f), new Vector2(530f, 46f), "DEVELOPER BOARD", 11f,
            () => ShowPage(PageId.DeveloperBoard));
        CreateFeedbackBar(-260f);
    }

    /// <summary>
    /// Gives ready-room buttons the same native hover and click feedback used by dashboard buttons.
    /// </summary>
    internal static ButtonHoverClick? ReadyRoomFeedback(GameObject button) => AttachNativeFeedback(button);

    /// <summary>
    /// True when any native UI could take the player's input: an activated popup menu, the open
    /// medical quick menu, a BoneMenu view active in the hierarchy, a UI controller on either hand
    /// with a cursor target override, or an open BoneMenu dialog. Each singleton is null-checked
    /// first, so a missing one counts as not focused.
    /// </summary>
    internal static bool NativeUiHasFocus
    {
        get
        {
            PopUpMenuView popup = GetPopUpMenu();
            GUIMenu boneMenu = GUIMenu.Instance;
            UIRig rig = UIRig.Instance;
            return (popup != null && popup.m_IsActivated)
                || MedicalQuickMenu.IsOpen
                || (boneMenu != null && boneMenu.ActiveView != null && boneMenu.ActiveView.gameObject.activeInHierarchy)
                || (rig != null && ((rig.leftUIController != null && rig.leftUIController._cursorTargetOverride)
                    || (rig.rightUIController != null && rig.rightUIController._cursorTargetOverride)))
                || Menu.ActiveDialog is not null;
        }
    }

    /// <summary>
    /// The settings, management and spawns entries open the dashboard straight onto one page.
    /// Management lands on whatever GetHostLandingPage returns.
    /// </summary>
    internal static void OpenReadyRoomSettings() => Open(PageId.Settings);

    internal static void OpenReadyRoomManagement() => Open(GetHostLandingPage());

    internal static void OpenReadyRoomSpawns() => Open(PageId.PlayerSpawns);

    /// <summary>
    /// Intersects a ray from the chosen hand with the plane through rect.position, using
    /// rect.forward as the normal. The ray starts at the UI controller's cursor target when there
    /// is one, otherwise at the controller transform, and points along its forward axis. Solving
    /// for the distance gives dot(rect.position - point, normal) / dot(direction, normal). For
    /// example, with a panel 1 m straight ahead and the ray parallel to the normal, the denominator
    /// is 1, so the distance is 1 and world lands 1 m along the ray.
    /// </summary>
    internal static bool TryControllerPanelHit(RectTransform rect, bool rightHand, out Vector3 world)
    {
        // world is zero on every false return.
        world = Vector3.zero;
        BaseController? controller = rightHand ? Player.RightController : Player.LeftController;
        if (controller == null)
        {
            return false;
        }

        UIRig? rig = UIRig.Instance;
        UIControllerInput? input = rig != null
            ? rightHand ? rig.rightUIController : rig.leftUIController
            : null;
        Transform origin = input != null && input.CursorTarget != null
            ? input.CursorTarget
            : controller.transform;
        Vector3 point = origin.position;
        Vector3 direction = origin.forward;
        float denominator = Vector3.Dot(direction, rect.forward);
        // A ray nearly parallel to the panel plane has no usable intersection, and this check also
        // avoids dividing by a value near zero.
        if (Mathf.Abs(denominator) < 0.00001f)
        {
            return false;
        }

        float distance = Vector3.Dot(rect.position - point, rect.forward) / denominator;
        // Rejects hits behind the origin (negative distance), closer than 2 cm, or farther than
        // 3.5 m.
        if (distance < 0.02f || distance > 3.5f)
        {
            return false;
        }

        world = point + direction * distance;
        return true;
    }

    /// <summary>
    /// Builds a label-less button with either a flag or the neutral label drawn over it. A selected
    /// Unassigned choice is tinted orange, a selected team uses its team colour, and unselected
    /// choices are brown; selected buttons use 0.36 instead of 0.72. With metadata, the flag or
    /// label shifts left by 22% of the width and the metadata sits 22% right. For a 104×72 button
    /// this gives a flag 47.84 wide (the 46% width, capped at 88) and 42 high (capped at 42),
    /// placed 22.88 left and 5 up.
    /// </summary>
    private static GameObject CreateTeamFlagChoice(string name, Vector2 pos, Vector2 size,
        MilsimTeam team, string metadata, bool selected, Action onClick, string neutralLabel = "UNASSIGNED")
    {
        GameObject button = CreateButton(name, pos, size, "", 12f, onClick);
        TintButton(button, selected ? (team == MilsimTeam.Unassigned ? DashboardTheme.Orange : team.TeamColor()) : DashboardTheme.ButtonBrown,
            selected ? 0.36f : 0.72f);

        if (team == MilsimTeam.Unassigned)
        {
            bool hasMeta = !string.IsNullOrWhiteSpace(metadata);
            // Without metadata, the neutral label spans the button minus 16 units. Buttons
            // narrower than 120 use the 9-point font.
            CreateText(name + "_Neutral", new Vector2(hasMeta ? pos.x - size.x * 0.22f : pos.x, pos.y),
                new Vector2(hasMeta ? size.x * 0.46f : size.x - 16f, 24f),
                size.x < 120f ? 9f : 11f, TextAlignmentOptions.Center, $"<b>{neutralLabel}</b>",
                selected ? DashboardTheme.TextWhite : DashboardTheme.TextDim);
        }
        else
        {
            bool hasMeta = !string.IsNullOrWhiteSpace(metadata);
            float flagWidth = Mathf.Min(hasMeta ? size.x * 0.46f : size.x - 18f, 88f);
            float flagHeight = Mathf.Min(size.y - 16f, 42f);
            CreateFlagChip(new Vector2(hasMeta ? pos.x - size.x * 0.22f : pos.x, pos.y + (hasMeta ? 5f : 0f)),
                new Vector2(flagWidth, flagHeight), team);
        }

        if (!string.IsNullOrWhiteSpace(metadata))
        {
            CreateText(name + "_Meta", new Vector2(pos.x + size.x * 0.22f, pos.y), new Vector2(size.x * 0.42f, size.y - 12f),
                size.x < 120f ? 9f : 11f, TextAlignmentOptions.Center,
                metadata, selected ? DashboardTheme.TextWhite : DashboardTheme.TextDim);
        }

        // A selected choice also gets an orange underline sitting 3 units above its bottom edge.
        if (selected)
        {
            CreateDivider(new Vector2(pos.x, pos.y - size.y * 0.5f + 3f), new Vector2(size.x - 12f, 4f),
                DashboardTheme.Orange, 0.95f);
        }

        return button;
    }

    /// <summary>
    /// Places the flags for sides 1 and 2 around a central VS label, centred at -142 and +142, and
    /// skips any side with no teams. The caller's buildFlag draws each flag, so this method only
    /// decides positions and sizes. One team is 224 wide and centred; two are 104 wide and 122
    /// apart; three or more are 68 wide and 86 apart. For two teams on side 1, firstX is -142 - 61
    /// = -203, so the flags sit at -203 and -81.
    /// </summary>
    private static void BuildCoalitionFlagRow(string name, float y, float height, Action<MilsimTeam, Vector2, Vector2> buildFlag)
    {
        CreateText(name + "_Vs", new Vector2(0f, y), new Vector2(42f, height), 12f,
            TextAlignmentOptions.Center, "<b>VS</b>", DashboardTheme.Orange);

        for (int side = 1; side <= 2; side++)
        {
            MilsimTeam[] teams = MilsimFactions.GetSideTeams(side).ToArray();
            if (teams.Length == 0)
            {
                continue;
            }

            float sideCenter = side == 1 ? -142f : 142f;
            float flagWidth = teams.Length == 1 ? 224f : teams.Length == 2 ? 104f : 68f;
            float step = teams.Length == 1 ? 0f : teams.Length == 2 ? 122f : 86f;
            float firstX = sideCenter - step * (teams.Length - 1) * 0.5f;
            for (int index = 0; index < teams.Length; index++)
            {
                float x = firstX + step * index;
                buildFlag(teams[index], new Vector2(x, y), new Vector2(flagWidth, height));
                // An ampersand goes at the midpoint between each pair of adjacent flags, never
                // after the last one.
                if (index + 1 < teams.Length)
                {
                    CreateText($"{name}_And_{side}_{index}", new Vector2(x + step * 0.5f, y), new Vector2(18f, height), 12f,
                        TextAlignmentOptions.Center, "<b>&</b>", DashboardTheme.TextDim);
                }
            }
        }
    }

    /// <summary>
    /// Builds the player page in three steps: pick a team from the coalition row, pick a loadout
    /// from a four-per-page list for that team, then ready up. Selections go through SelectNextTeam
    /// and SelectNextLoadout, and most actions rebuild this page while keeping the feedback
    /// message.
    /// </summary>
    private static void BuildPlayerTeamsLoadoutRefined()
    {
        CreatePageTitle("Teams & Loadout");
        MilsimTeam[] teams = MilsimFactions.ActiveTeams.ToArray();
        List<MilsimRosterEntry> roster = MilsimModule.GetRoster();
        MilsimTeam currentTeam = MilsimModule.GetLocalTeam();
        bool teamLocked = false;
        CreateSectionLabel(new Vector2(-282f, 232f), "1. SELECT A TEAM");
        if (teams.Length == 0)
        {
            CreatePanel("NoTeamPanel", new Vector2(0f, 170f), new Vector2(520f, 82f), DashboardTheme.Coffee, 0.5f);
            CreateText("NoTeamsAvailable", new Vector2(0f, 170f), new Vector2(480f, 54f), 15f,
                TextAlignmentOptions.Center, "The host has not configured any teams.", DashboardTheme.HealthWarn);
        }
        else
        {
            BuildCoalitionFlagRow("PlayerCoalitions", 174f, 72f, (team, position, size) =>
            {
                // Counts come from the roster fetched once at build time. A limit of zero or less
                // is shown as an infinite cap, for example 3/∞.
                int assigned = roster.Count(entry => entry.Team == team);
                int limit = MilsimFactions.GetTeamLimit(team);
                string meta = limit > 0 ? $"{assigned}/{limit}" : $"{assigned}/∞";
                CreateTeamFlagChoice($"BoardTeamFlag_{team}", position, size,
                    team, meta, currentTeam == team, () =>
                    {
                        if (teamLocked)
                        {
                            _feedback = "Choose a team for next deployment";
                            UpdateFeedbackText();
                            return;
                        }
                        // Compares against the live local team, so clicking the flag you already
                        // have selects Unassigned and toggles you off. The loadout page resets
                        // because each team has its own preset list.
                        if (MilsimModule.GetLocalTeam() == team)
                        {
                            MilsimModule.SelectNextTeam(MilsimTeam.Unassigned, out _feedback);
                        }
                        else
                        {
                            MilsimModule.SelectNextTeam(team, out _feedback);
                        }
                        _loadoutPage = 0;
                        ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
                    }, "UNASSIGNED");
            });
        }
        // Step 2 uses the team as the module reports it now, not the value read before the flag
        // row.
        currentTeam = MilsimModule.GetLocalTeam();
        CreateSectionLabel(new Vector2(-282f, 112f), currentTeam == MilsimTeam.Unassigned
            ? "2. SELECT A LOADOUT"
            : $"2. SELECT A LOADOUT | {MilsimModule.GetSquadLeaderStatusLine(currentTeam)}");

        if (currentTeam == MilsimTeam.Unassigned)
        {
            CreatePanel("LoadoutsNeedTeamPanel", new Vector2(0f, 10f), new Vector2(520f, 152f),
                DashboardTheme.Coffee, 0.44f);
            CreateText("LoadoutsNeedTeam", new Vector2(0f, 10f), new Vector2(470f, 64f), 16f,
                TextAlignmentOptions.Center, "Choose a flag above to see that team's loadouts.",
                DashboardTheme.TextDim);
        }
        else
        {
            CreateText("ActiveLoadoutTeamLabel", new Vector2(158f, 112f), new Vector2(54f, 22f), 9f,
                TextAlignmentOptions.Right, "TEAM", DashboardTheme.TextDim);
            CreateFlagChip(new Vector2(222f, 112f), new Vector2(50f, 28f), currentTeam);
            List<string> loadouts = MilsimLoadouts.GetPresetNames(currentTeam).ToList();
            // The list shows four presets per page. With nine presets, page 2 skips eight and
            // shows only the ninth.
            _loadoutPage = ClampPage(_loadoutPage, loadouts.Count, 4);
            List<string> pageItems = loadouts.Skip(_loadoutPage * 4).Take(4).ToList();
            string? activeLoadout = MilsimModule.GetLocalLoadoutName();
            float y = 58f;
            for (int index = 0; index < pageItems.Count; index++)
            {
                string preset = pageItems[index];
                bool selected = string.Equals(preset, activeLoadout, StringComparison.OrdinalIgnoreCase);
                int playerLimit = MilsimLoadouts.GetPresetPlayerLimit(preset, currentTeam);
                int filledSlots = MilsimModule.GetLoadoutUserCount(currentTeam, preset);
                // A row counts as full only when the limit is positive and filled slots reach it.
                // The player's own selected preset is never marked full.
                bool full = playerLimit > 0 && filledSlots >= playerLimit && !selected;
                bool locked = !MilsimModule.CanSelectOwnLoadout();
                string preview = MilsimLoadouts.GetPresetItemPreview(preset, currentTeam, 3);
                string slots = playerLimit <= 0 ? $"{filledSlots} PLAYERS" : $"{filledSlots}/{playerLimit} PLAYERS";
                TintButton(CreateButton($"RefinedLoadout_{index}", new Vector2(0f, y), new Vector2(506f, 54f), "", 13f,
                    () =>
                    {
                        // When selection is locked, the click still calls SelectNextLoadout so the
                        // module's reply appears as feedback, but the page is not rebuilt.
                        if (locked)
                        {
                            MilsimModule.SelectNextLoadout(preset, out _feedback);
                            UpdateFeedbackText();
                            return;
                        }
                        if (full)
                        {
                            _feedback = "That loadout is full";
                            UpdateFeedbackText();
                            return;
                        }

                        MilsimModule.SelectNextLoadout(preset, out _feedback);
                        ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
                    }), selected ? DashboardTheme.Orange : DashboardTheme.ButtonBrown,
                    selected ? 0.3f : 0.7f);
                CreateDivider(new Vector2(-248f, y), new Vector2(5f, 42f),
                    selected ? DashboardTheme.HealthGood : DashboardTheme.Orange, 0.95f);
                CreateText($"RefinedLoadoutName_{index}", new Vector2(-116f, y + 10f), new Vector2(250f, 23f), 13f,
                    TextAlignmentOptions.Left, $"<b>{ShortLabel(preset, 20)}</b>",
                    DashboardTheme.TextWhite);
                CreateText($"RefinedLoadoutMeta_{index}", new Vector2(-92f, y - 12f), new Vector2(298f, 18f), 9f,
                    TextAlignmentOptions.Left, $"{ShortLabel(preview, 32)}  •  {slots}", DashboardTheme.TextDim);
                // Label priority runs as follows: a selected row shows CURRENT during a live
                // session or SELECTED otherwise; then FULL; then LOCKED; then EQUIP or SELECT
                // depending on the session.
                CreateText($"RefinedLoadoutAction_{index}", new Vector2(196f, y), new Vector2(96f, 24f), 10f,
                    TextAlignmentOptions.Center, selected ? (MilsimModule.SessionActive ? "CURRENT" : "SELECTED") : full ? "FULL" : locked ? "LOCKED" : MilsimModule.SessionActive ? "EQUIP" : "SELECT",
                    selected ? DashboardTheme.HealthGood : full || locked ? DashboardTheme.TextDim : DashboardTheme.Orange);
                // Rows sit 60 units apart starting at 58, so four rows land at 58, -2, -62 and
                // -122.
                y -= 60f;
            }

            // Shown when no rows were built for the current page.
            if (pageItems.Count == 0)
            {
                CreateText("NoTeamLoadouts", new Vector2(0f, 2f), new Vector2(490f, 70f), 15f,
                    TextAlignmentOptions.Center, "This team has no loadouts.", DashboardTheme.HealthWarn);
            }

            // Changing page rebuilds through ShowPage rather than ShowPagePreservingFeedback.
            CreatePager("RefinedPlayerLoadouts", _loadoutPage, loadouts.Count, 4, -188f, page =>
            {
                _loadoutPage = page;
                ShowPage(PageId.PlayerTeamsLoadout);
            });
        }

        bool teamSelected = currentTeam != MilsimTeam.Unassigned;
        string selectedLoadout = MilsimModule.GetLocalLoadoutName() ?? string.Empty;
        // A loadout counts as chosen only when a team is set, the name is not blank, the preset
        // has at least one item for that team, and CanUseLoadout accepts it for the local platform
        // id.
        bool loadoutSelected = teamSelected
            && !string.IsNullOrWhiteSpace(selectedLoadout)
            && MilsimLoadouts.GetPresetItemCount(selectedLoadout, currentTeam) > 0
            && MilsimModule.CanUseLoadout(MilsimModule.GetLocalPlatformId(), currentTeam,
                selectedLoadout, out _);
        bool ready = MilsimModule.IsLocalReady();
        // The first matching case wins: a live session, already ready, no team, no usable loadout,
        // and finally the ready-up prompt.
        CreateText("TeamsLoadoutReadyHint", new Vector2(0f, -206f), new Vector2(520f, 26f), 11f,
            TextAlignmentOptions.Center,
            MilsimModule.SessionActive ? "Changes apply on next deployment."
            : ready ? "You're ready. The host will start the game."
            : !teamSelected ? "Step 1: pick a team above."
            : !loadoutSelected ? "Step 2: choose a loadout above."
            : "Step 3: press Ready up below.",
            MilsimModule.SessionActive || ready ? DashboardTheme.HealthGood : DashboardTheme.TextDim);

        CreateButton("OpenVehicleRequests", new Vector2(-116f, -248f), new Vector2(214f, 44f), "VEHICLE SPAWN", 11f,
            () => OpenWorkflowEditor(PageId.MilsimFactionVehicles, PageId.PlayerTeamsLoadout));
        // The label delegate reads live state. The click re-checks the session, team and preset
        // item count from live state before flipping the ready flag.
        TintButton(CreateDynamicButton("TeamsLoadoutReady", new Vector2(116f, -248f), new Vector2(214f, 44f), 11f,
            () => MilsimModule.SessionActive ? "MATCH LIVE"
                : MilsimModule.IsLocalReady() ? "READY  •  TAP TO UNREADY" : "3. READY UP",
            () =>
            {
                if (MilsimModule.SessionActive) { _feedback = "Ready status is locked while the match is live"; UpdateFeedbackText(); return; }
                if (MilsimModule.GetLocalTeam() == MilsimTeam.Unassigned) { _feedback = "Pick a team first"; UpdateFeedbackText(); return; }
                string? loadout = MilsimModule.GetLocalLoadoutName();
                if (string.IsNullOrWhiteSpace(loadout) || MilsimLoadouts.GetPresetItemCount(loadout, MilsimModule.GetLocalTeam()) <= 0)
                { _feedback = "Choose a loadout first"; UpdateFeedbackText(); return; }
                MilsimModule.SetLocalReady(!MilsimModule.IsLocalReady(), out _feedback);
                ShowPagePreservingFeedback(PageId.PlayerTeamsLoadout);
            }), ready ? DashboardTheme.HealthGood : teamSelected && loadoutSelected ? DashboardTheme.Orange : DashboardTheme.ButtonBrown,
            ready ? 0.4f : teamSelected && loadoutSelected ? 0.3f : 0.85f);
        CreateFeedbackBar(-300f);
    }
}
