/*
 * Builds the milsim loadout pages of the dashboard. Admins get an editor scoped to one team, other
 * players get a selector for their own team's loadouts, and the editor's AMMO buttons lead to a
 * separate ammo page. State persists between builds in static fields shared by the partial class,
 * namely _loadoutTeamFilter, _loadoutPage, the _ammoEdit fields, _feedback and _nextStatusRefresh.
 * Button callbacks update those fields and then call ShowPage to draw a page again with the new
 * values. The ammo flow runs in order: the AMMO button copies a preset's amounts into the
 * _ammoEdit fields, BuildAmmoRow edits them, and SAVE AMMO writes them back through
 * MilsimLoadouts.SetPresetAmmo.
 */
using UnityEngine;
using BoneLib;
using DalvoRo.Modules.Milsim;
using System.Linq;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        #region Milsim Loadout Pages

        /// <summary>
        /// Lays out the loadout page in one of two forms, chosen by whether the local player is an
        /// admin. The admin branch returns early, so the player selector at the end is built only
        /// for non-admins.
        /// </summary>
        private static void BuildMilsimLoadout()
        {
            // isAdmin decides the whole layout. It picks the title, whose presets are listed (the
            // filtered team or the local team), the page size, and which branch below runs.
            bool isAdmin = MilsimLoadouts.IsLocalAdmin();
            CreatePageTitle(isAdmin ? "Edit Loadouts" : "Choose Loadout");

            // A non-admin needs a team to choose from. An admin needs at least one active team
            // they may edit. Otherwise only a hint is shown and nothing else is built.
            if ((!isAdmin && MilsimModule.GetLocalTeam() == MilsimTeam.None)
                || (isAdmin && !MilsimFactions.ActiveTeams.Any(MilsimLoadouts.CanLocalEditTeam)))
            {
                CreateText(
                    "LoadoutNeedsTeam",
                    new Vector2(0f, 40f),
                    new Vector2(520f, 70f),
                    20f,
                    Il2CppTMPro.TextAlignmentOptions.Center,
                    "Join a team before selecting or editing loadouts",
                    DashboardTheme.TextDim);
                return;
            }

            // _loadoutTeamFilter survives between builds. If the admin may not edit the remembered
            // team, it falls back to the local team before any list is read.
            if (isAdmin && !MilsimLoadouts.CanLocalEditTeam(_loadoutTeamFilter))
            {
                _loadoutTeamFilter = MilsimModule.GetLocalTeam();
            }

            // activeLoadout is the local player's current choice. Rows compare it ignoring case to
            // mark the selected row.
            string activeLoadout = MilsimModule.GetLocalLoadoutName();
            var names = MilsimLoadouts.GetPresetNames(isAdmin ? _loadoutTeamFilter : MilsimModule.GetLocalTeam()).ToList();
            // The page sizes match the row spacing. Admin rows start at y 22 and step down 40, so
            // 4 rows fit. Player rows start at 106 and step down 42, so 5 rows fit.
            int pageSize = isAdmin ? 4 : 5;
            // _loadoutPage is kept across builds and teams, so it goes through ClampPage against
            // the current name count before it is used to slice.
            _loadoutPage = ClampPage(_loadoutPage, names.Count, pageSize);
            // For example, 9 names with pageSize 4 on page 2 skip 8 names and take the single
            // remaining one.
            var pageItems = names.Skip(_loadoutPage * pageSize).Take(pageSize).ToList();

            if (isAdmin)
            {
                CreateText(
                    "LoadoutTeamLabel",
                    new Vector2(-150f, 192f),
                    new Vector2(210f, 28f),
                    16f,
                    Il2CppTMPro.TextAlignmentOptions.Left,
                    "EDIT LOADOUTS FOR",
                    DashboardTheme.Orange);

                // Only active teams the local admin may edit get a team button. This is the same
                // test that gated the page above.
                var teams = MilsimFactions.ActiveTeams.Where(MilsimLoadouts.CanLocalEditTeam).ToList();
                // The buttons are centred on x 0. Three teams give spacing 134 and start -134, so
                // x is -134, 0 and 134. One team gives spacing 0 and a single button at 0.
                float spacing = teams.Count <= 1 ? 0f : 134f;
                float start = -(teams.Count - 1) * spacing * 0.5f;
                for (int i = 0; i < teams.Count; i++)
                {
                    CreateLoadoutTeamButton(new Vector2(start + i * spacing, 150f), teams[i]);
                }

                // A filter of MilsimTeam.None is shown as ALL TEAMS. Any other team is shown by
                // its Tag().
                CreateText(
                    "LoadoutSelectedTeam",
                    new Vector2(0f, 100f),
                    new Vector2(500f, 28f),
                    15f,
                    Il2CppTMPro.TextAlignmentOptions.Center,
                    $"AVAILABLE TO <b>{(_loadoutTeamFilter == MilsimTeam.None ? "ALL TEAMS" : _loadoutTeamFilter.Tag())}</b>",
                    DashboardTheme.TextWhite);

                // canManage adds the AMMO and AVTR columns. Without them the SAVE column moves
                // from x 234 to 220, both in the header and in every row.
                bool canManage = MilsimModule.CanManage;
                CreatePanel("LoadoutDesignerTable", new Vector2(0f, -28f),
                    new Vector2(540f, 220f),
                    DashboardTheme.Coffee, 0.36f);
                CreateText("DesignerHeaderKit", new Vector2(-160f, 58f), new Vector2(140f, 24f), 15f, Il2CppTMPro.TextAlignmentOptions.Left, "LOADOUT", DashboardTheme.Orange);
                CreateText("DesignerHeaderSelect", new Vector2(-10f, 58f), new Vector2(48f, 24f), 10f, Il2CppTMPro.TextAlignmentOptions.Center, "USE", DashboardTheme.Orange);
                CreateText("DesignerHeaderName", new Vector2(48f, 58f), new Vector2(48f, 24f), 12f, Il2CppTMPro.TextAlignmentOptions.Center, "EDIT", DashboardTheme.Orange);
                CreateText("DesignerHeaderLimit", new Vector2(106f, 58f), new Vector2(48f, 24f), 12f, Il2CppTMPro.TextAlignmentOptions.Center, "SLOTS", DashboardTheme.Orange);
                if (canManage)
                {
                    CreateText("DesignerHeaderAmmo", new Vector2(146f, 58f), new Vector2(40f, 24f), 10f, Il2CppTMPro.TextAlignmentOptions.Center, "AMMO", DashboardTheme.Orange);
                }
                if (canManage)
                {
                    CreateText("DesignerHeaderAvatar", new Vector2(190f, 58f), new Vector2(40f, 24f), 9f, Il2CppTMPro.TextAlignmentOptions.Center, "AVTR", DashboardTheme.Orange);
                }
                CreateText("DesignerHeaderSave", new Vector2(canManage ? 234f : 220f, 58f), new Vector2(40f, 24f), 10f, Il2CppTMPro.TextAlignmentOptions.Center, "SAVE", DashboardTheme.Orange);

                float y = 22f;
                for (int i = 0; i < pageItems.Count; i++)
                {
                    string preset = pageItems[i];
                    // USE is only offered when the filtered team is the local player's own team,
                    // because SelectNextLoadout takes just a preset name. For the same reason a
                    // row is only marked selected in that case.
                    bool ownTeam = MilsimModule.GetLocalTeam() == _loadoutTeamFilter;
                    bool selected = ownTeam
                        && string.Equals(preset, activeLoadout, System.StringComparison.OrdinalIgnoreCase);
                    int itemCount = MilsimLoadouts.GetPresetItemCount(preset, _loadoutTeamFilter);
                    string preview = MilsimLoadouts.GetPresetItemPreview(preset, _loadoutTeamFilter, 2);
                    CreatePanel($"DesignerRow_{i}", new Vector2(0f, y), new Vector2(510f, 34f),
                        selected ? DashboardTheme.Orange : DashboardTheme.PanelDark,
                        selected ? 0.46f : 0.24f);
                    // The row text is an optional check mark, the preset name cut by ShortLabel to
                    // a limit of 10, and the preset's item count. The line under it previews up to
                    // 2 items, cut to 24.
                    CreateText($"DesignerKit_{i}", new Vector2(-146f, y), new Vector2(168f, 26f), 12f,
                        Il2CppTMPro.TextAlignmentOptions.Left,
                        $"{(selected ? "✓ " : "")}{ShortLabel(preset, 10)} · {itemCount}",
                        DashboardTheme.TextWhite);
                    CreateText($"DesignerPreview_{i}", new Vector2(-146f, y - 11f), new Vector2(168f, 14f), 8.5f,
                        Il2CppTMPro.TextAlignmentOptions.Left,
                        ShortLabel(preview, 24),
                        DashboardTheme.TextDim);

                    if (ownTeam)
                    {
                        CreateButton($"SelectPreset_{i}", new Vector2(-10f, y), new Vector2(48f, 32f), "USE", 9f,
                            () =>
                            {
                                // Selects the preset for the local player, writes the result
                                // message to _feedback and sets _nextStatusRefresh to 0.
                                MilsimModule.SelectNextLoadout(preset, out _feedback);
                                _nextStatusRefresh = 0f;
                            });
                    }
                    else
                    {
                        CreatePanel($"SelectPresetLocked_{i}", new Vector2(-10f, y), new Vector2(48f, 32f),
                            DashboardTheme.PanelDark, 0.30f);
                        CreateText($"SelectPresetLockedText_{i}", new Vector2(-10f, y), new Vector2(46f, 24f), 10f,
                            Il2CppTMPro.TextAlignmentOptions.Center, "N/A", DashboardTheme.TextDim);
                    }

                    // The preset name and team are copied into locals when EDIT is clicked. The
                    // keyboard callback runs later, so the rename still targets the row's team
                    // even if _loadoutTeamFilter changes before the name is submitted.
                    CreateButton($"RenamePreset_{i}", new Vector2(48f, y), new Vector2(48f, 28f), "EDIT", 9f, () =>
                    {
                        string oldName = preset;
                        var team = _loadoutTeamFilter;
                        OpenKeyboard("Loadout name", oldName, PageId.MilsimLoadout, 24,
                            value => MilsimLoadouts.RenamePreset(oldName, value, team, out _feedback));
                    });
                    // A limit of 0 means no player limit and is shown as UNL. Any other value is
                    // shown as the number.
                    int presetLimit = MilsimLoadouts.GetPresetPlayerLimit(preset, _loadoutTeamFilter);
                    CreateButton($"LimitPreset_{i}", new Vector2(106f, y), new Vector2(48f, 28f), presetLimit == 0 ? "UNL" : presetLimit.ToString(), 10f, () =>
                    {
                        // The numeric keyboard starts at the current limit. The submitted value is
                        // rounded to the nearest int before SetPresetPlayerLimit stores it.
                        OpenNumericKeyboard("LOADOUT PLAYER LIMIT (0 = OFF)",
                            MilsimLoadouts.GetPresetPlayerLimit(preset, _loadoutTeamFilter), PageId.MilsimLoadout, false,
                            value => MilsimLoadouts.SetPresetPlayerLimit(preset, _loadoutTeamFilter, Mathf.RoundToInt(value), out _feedback));
                    });
                    if (canManage)
                    {
                    // The ammo page reads only the _ammoEdit fields, so they are filled with this
                    // row's preset, team and three ammo amounts before the page switch. The fourth
                    // value from GetPresetAmmo is dropped here.
                    var ammoButton = CreateButton($"AmmoPreset_{i}", new Vector2(146f, y), new Vector2(40f, 28f), "AMMO", 8f, () =>
                    {
                        _ammoEditPreset = preset;
                        _ammoEditTeam = _loadoutTeamFilter;
                        (_ammoEditLight, _ammoEditMedium, _ammoEditHeavy, _) = MilsimLoadouts.GetPresetAmmo(preset, _loadoutTeamFilter);
                        ShowPage(PageId.MilsimLoadoutAmmo);
                    });
                    // The AMMO button is tinted orange when the fourth value returned by
                    // GetPresetAmmo is true.
                    if (MilsimLoadouts.GetPresetAmmo(preset, _loadoutTeamFilter).Item4)
                        TintButton(ammoButton, DashboardTheme.Orange, 0.30f);
                    }
                    if (canManage)
                    {
                        var avatarButton = CreateButton($"AvatarPreset_{i}", new Vector2(190f, y), new Vector2(40f, 28f), "AVTR", 8f, () =>
                        {
                            OpenLoadoutAvatarEditor(preset, _loadoutTeamFilter);
                        });
                        // The AVTR button is tinted orange when the preset has a non-blank avatar
                        // set.
                        if (!string.IsNullOrWhiteSpace(MilsimLoadouts.GetPresetAvatar(preset, _loadoutTeamFilter)))
                            TintButton(avatarButton, DashboardTheme.Orange, 0.30f);
                    }
                    // SAVE overwrites the row's preset with the items currently held, and it goes
                    // through a confirm button. The confirm key is built from the team and preset
                    // name, so each row and team gets its own key.
                    TintButton(CreateConfirmButton(
                        $"SavePreset_{i}",
                        new Vector2(canManage ? 234f : 220f, y),
                        new Vector2(40f, 26f),
                        "SAVE",
                        8f,
                        $"replace_loadout_{_loadoutTeamFilter}_{preset}",
                        () =>
                        {
                            MilsimLoadouts.SaveHeldItemsAsPreset(preset, _loadoutTeamFilter, out _feedback);
                            _nextStatusRefresh = 0f;
                        }), DashboardTheme.Orange, 0.24f);
                    // Moves the next row down 40 units. After four rows the lowest row sits at y
                    // -98, above the pager.
                    y -= 40f;
                }

                // The pager stores the chosen page in _loadoutPage and shows this page again,
                // which slices the list anew.
                CreatePager("DesignerLoadouts", _loadoutPage, names.Count, pageSize, -148f, page =>
                {
                    _loadoutPage = page;
                    ShowPage(PageId.MilsimLoadout);
                });

                // NEW LOADOUT opens an empty keyboard limited to 24 characters. It saves the held
                // items under the typed name for the team that was captured when the button was
                // clicked.
                CreateWideButton(new Vector2(0f, -204f), "NEW LOADOUT", () =>
                {
                    var team = _loadoutTeamFilter;
                    OpenKeyboard("New loadout", "", PageId.MilsimLoadout, 24,
                        value => MilsimLoadouts.SaveHeldItemsAsPreset(value, team, out _feedback));
                });
                CreateText("DesignerSaveHint", new Vector2(0f, -258f), new Vector2(500f, 26f),
                    13f, Il2CppTMPro.TextAlignmentOptions.Center,
                    "SELECTED LOADOUTS ARE ISSUED ONLY WHEN THE PLAYER DEPLOYS", DashboardTheme.TextDim);
                CreateFeedbackBar(-318f);
                // Ends the admin layout so that the player selector below is not built as well.
                return;
            }

            CreateText(
                "PlayerLoadoutLabel",
                new Vector2(0f, 186f),
                new Vector2(500f, 30f),
                16f,
                Il2CppTMPro.TextAlignmentOptions.Center,
                "CHOOSE A LOADOUT AVAILABLE TO YOUR TEAM",
                DashboardTheme.Orange);

            CreatePanel("LoadoutSelectorTable", new Vector2(0f, 36f),
                new Vector2(500f, 280f),
                DashboardTheme.Coffee, 0.36f);
            CreateText("SelectorHeaderKit", new Vector2(-120f, 150f), new Vector2(250f, 24f), 15f, Il2CppTMPro.TextAlignmentOptions.Left, "LOADOUT", DashboardTheme.Orange);
            CreateText("SelectorHeaderSelect", new Vector2(172f, 150f), new Vector2(86f, 24f), 15f, Il2CppTMPro.TextAlignmentOptions.Center, "SELECT", DashboardTheme.Orange);

            // Player rows start at y 106 and step down 42. Each row and its SELECT button are
            // centred on that value.
            float selectorY = 106f;
            for (int i = 0; i < pageItems.Count; i++)
            {
                string preset = pageItems[i];
                // There is no team check here, unlike the admin rows, because every name in this
                // list came from the local team.
                bool selected = string.Equals(preset, activeLoadout, System.StringComparison.OrdinalIgnoreCase);
                int count = MilsimLoadouts.GetPresetItemCount(preset, MilsimModule.GetLocalTeam());
                int limit = MilsimLoadouts.GetPresetPlayerLimit(preset, MilsimModule.GetLocalTeam());
                int users = MilsimModule.GetLoadoutUserCount(MilsimModule.GetLocalTeam(), preset);
                // A limit of 0 shows as "unlimited". Otherwise the row shows users/limit, so 3
                // users of a 4-player limit shows "3/4".
                string usage = limit == 0 ? "unlimited" : $"{users}/{limit}";
                // The player preview takes up to 3 items and is cut to 38 characters, more than
                // the admin row allows because this column is wider.
                string preview = MilsimLoadouts.GetPresetItemPreview(preset, MilsimModule.GetLocalTeam(), 3);
                CreatePanel($"SelectorRow_{i}", new Vector2(0f, selectorY), new Vector2(460f, 36f),
                    selected ? DashboardTheme.Orange : DashboardTheme.PanelDark,
                    selected ? 0.46f : 0.24f);
                CreateText($"SelectorKit_{i}", new Vector2(-95f, selectorY), new Vector2(300f, 26f), 14f,
                    Il2CppTMPro.TextAlignmentOptions.Left,
                    $"{(selected ? "✓ " : "")}{ShortLabel(preset, 17)} · {count} items · {usage}",
                    DashboardTheme.TextWhite);
                CreateText($"SelectorPreview_{i}", new Vector2(-95f, selectorY - 12f), new Vector2(300f, 14f), 9f,
                    Il2CppTMPro.TextAlignmentOptions.Left,
                    ShortLabel(preview, 38),
                    DashboardTheme.TextDim);
                // SELECT runs the same SelectNextLoadout call as the admin USE button. It only
                // chooses the kit; the hint below says the kit is issued on deploy.
                CreateButton($"PlayerPreset_{i}", new Vector2(172f, selectorY), new Vector2(86f, 34f),
                    "SELECT", 11f, () =>
                    {
                        MilsimModule.SelectNextLoadout(preset, out _feedback);
                        _nextStatusRefresh = 0f;
                    });
                selectorY -= 42f;
            }

            CreatePager("PlayerLoadouts", _loadoutPage, names.Count, pageSize, -120f, page =>
            {
                _loadoutPage = page;
                ShowPage(PageId.MilsimLoadout);
            });

            CreateText(
                "PlayerLoadoutHint",
                new Vector2(0f, -204f),
                new Vector2(500f, 52f),
                14f,
                Il2CppTMPro.TextAlignmentOptions.Center,
                "<b>SELECTION ONLY</b>\nYOUR KIT IS ISSUED WHEN YOU DEPLOY",
                DashboardTheme.TextDim);

            CreateFeedbackBar(-286f);
        }

        /// <summary>
        /// Edits the ammo for the preset and team stored in the _ammoEdit fields by the AMMO button
        /// on the loadout page. Changes stay in those fields until SAVE AMMO is pressed.
        /// </summary>
        private static void BuildMilsimLoadoutAmmo()
        {
            CreatePageTitle("Loadout Ammo");

            // Only CanManage may edit ammo. Anyone else gets a message and no controls.
            if (!MilsimModule.CanManage)
            {
                CreateText(
                    "AmmoHostOnly",
                    new Vector2(0f, 40f),
                    new Vector2(520f, 70f),
                    20f,
                    Il2CppTMPro.TextAlignmentOptions.Center,
                    "Only the host can set loadout ammo",
                    DashboardTheme.TextDim);
                return;
            }

            // Team chip + preset name.
            CreateFlagChip(
                new Vector2(-220f, 190f),
                new Vector2(52f, 32f),
                _ammoEditTeam);
            // The header shows the preset name cut to 20 characters, followed by the team Tag() of
            // the preset being edited.
            CreateText(
                "AmmoPresetName",
                new Vector2(24f, 190f),
                new Vector2(444f, 30f),
                17f,
                Il2CppTMPro.TextAlignmentOptions.Center,
                $"<b>{ShortLabel(_ammoEditPreset, 20)}</b>  •  {_ammoEditTeam.Tag()}",
                DashboardTheme.TextWhite);

            CreatePanel("AmmoTable", new Vector2(0f, 40f),
                new Vector2(500f, 240f),
                DashboardTheme.Coffee, 0.36f);

            // Each row gets a getter and setter for one of the three _ammoEdit fields, so a row's
            // buttons change only that category. A value of -1 means off.
            BuildAmmoRow("LIGHT", 110f, () => _ammoEditLight, v => _ammoEditLight = v);
            BuildAmmoRow("MEDIUM", 40f, () => _ammoEditMedium, v => _ammoEditMedium = v);
            BuildAmmoRow("HEAVY", -30f, () => _ammoEditHeavy, v => _ammoEditHeavy = v);

            // ALL OFF sets all three categories to -1 locally and draws the page again. Nothing is
            // stored until SAVE AMMO.
            CreateSmallButton(new Vector2(-135f, -130f), "ALL OFF", () =>
            {
                _ammoEditLight = -1; _ammoEditMedium = -1; _ammoEditHeavy = -1;
                ShowPage(PageId.MilsimLoadoutAmmo);
            });
            // Writes all three amounts for the stored preset and team. It then returns to the
            // loadout page through ShowPagePreservingFeedback instead of ShowPage, after
            // SetPresetAmmo has set _feedback.
            CreateSmallButton(new Vector2(135f, -130f), "SAVE AMMO", () =>
            {
                MilsimLoadouts.SetPresetAmmo(_ammoEditPreset, _ammoEditTeam, _ammoEditLight, _ammoEditMedium, _ammoEditHeavy, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimLoadout);
            });
            CreateText(
                "AmmoHint",
                new Vector2(0f, -196f),
                new Vector2(520f, 48f),
                13f,
                Il2CppTMPro.TextAlignmentOptions.Center,
                "AMMO CLEARS FIRST ON GAME START AND RESPAWN\nALL OFF = 0 ROUNDS; SET VALUES ADD AFTER CLEAR",
                DashboardTheme.TextDim);

            CreateFeedbackBar(-318f);
        }

        // One label/get/-50/-10/+10/+50/OFF/value row of the Loadout Ammo table.
        // 'get'/'set' read and write a per-category amount (-1 = off).
        private static void BuildAmmoRow(string label, float y, System.Func<int> get, System.Action<int> set)
        {
            CreatePanel($"AmmoRow_{label}", new Vector2(0f, y), new Vector2(460f, 52f),
                DashboardTheme.PanelDark, 0.24f);
            CreateText(
                $"AmmoLabel_{label}",
                new Vector2(-180f, y),
                new Vector2(110f, 30f),
                15f,
                Il2CppTMPro.TextAlignmentOptions.Left,
                label,
                DashboardTheme.Orange);
            // The current value is read once for display. The button callbacks call get() again
            // when clicked, because they act on the field's value at that moment.
            int cur = get();
            CreateText(
                $"AmmoValue_{label}",
                new Vector2(15f, y),
                new Vector2(80f, 30f),
                17f,
                Il2CppTMPro.TextAlignmentOptions.Center,
                cur < 0 ? "<color=#888888>OFF</color>" : $"<b>{cur}</b>",
                DashboardTheme.TextWhite);

            // The minus buttons never go below a positive amount. If the result is still positive
            // it is kept; otherwise a positive value turns into -1 (off). For example, 60 minus 50
            // gives 10, while 30 minus 50 gives -20 and so sets OFF. A value of -1 or 0 is left
            // unchanged.
            CreateButton($"AmmoM50_{label}", new Vector2(-100f, y), new Vector2(46f, 34f), "-50", 12f,
                () => { var n = get() - 50; if (n > 0) set(n); else if (get() > 0) set(-1); ShowPage(PageId.MilsimLoadoutAmmo); });
            CreateButton($"AmmoM10_{label}", new Vector2(-50f, y), new Vector2(44f, 34f), "-10", 12f,
                () => { var n = get() - 10; if (n > 0) set(n); else if (get() > 0) set(-1); ShowPage(PageId.MilsimLoadoutAmmo); });
            // The plus buttons treat OFF (-1) as 0 through Math.Max, so +10 from OFF gives 10
            // rather than 9.
            CreateButton($"AmmoP10_{label}", new Vector2(80f, y), new Vector2(44f, 34f), "+10", 12f,
                () => { set(System.Math.Max(0, get()) + 10); ShowPage(PageId.MilsimLoadoutAmmo); });
            CreateButton($"AmmoP50_{label}", new Vector2(130f, y), new Vector2(46f, 34f), "+50", 12f,
                () => { set(System.Math.Max(0, get()) + 50); ShowPage(PageId.MilsimLoadoutAmmo); });
            CreateButton($"AmmoOff_{label}", new Vector2(188f, y), new Vector2(54f, 34f), "OFF", 12f,
                () => { set(-1); ShowPage(PageId.MilsimLoadoutAmmo); });
        }

        #endregion
    }
}
