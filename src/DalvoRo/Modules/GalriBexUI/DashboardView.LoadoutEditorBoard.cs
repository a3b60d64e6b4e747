/*
 * Builds the admin page for editing one team's loadout presets. Players who are not local admins
 * get the ordinary loadout page instead. The page shows flag cards for each team the local player
 * may edit, a summary bar, up to two preset cards with action buttons, a pager, a create button
 * and a feedback bar. Selection lives in the static fields _loadoutTeamFilter and _loadoutPage.
 * Button callbacks write _feedback or the _ammoEdit fields and then rebuild a page through
 * ShowPage or ShowPagePreservingFeedback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Il2CppTMPro;
using DalvoRo.Modules.Milsim;

namespace DalvoRo.Modules.GalriBexUI
{
    internal static partial class DashboardView
    {
        /// <summary>
        /// Rebuilds the whole board on each call. Every button callback changes the static state
        /// and then calls ShowPage, so any edit appears on the next build.
        /// </summary>
        private static void BuildLoadoutEditorBoard()
        {
            // Non-admins never reach the editor: the regular loadout page is built in its place
            // and this method stops.
            if (!MilsimLoadouts.IsLocalAdmin())
            {
                BuildMilsimLoadout();
                return;
            }

            CreatePageTitle("Edit Loadouts");

            // Only teams that pass CanLocalEditTeam get a card. If there are none, a message is
            // shown and nothing else is built.
            List<MilsimTeam> editableTeams = MilsimFactions.ActiveTeams
                .Where(MilsimLoadouts.CanLocalEditTeam)
                .ToList();
            if (editableTeams.Count == 0)
            {
                CreateText("RefinedLoadoutNeedsTeam", new Vector2(0f, 40f), new Vector2(520f, 70f),
                    18f, TextAlignmentOptions.Center, "No editable team is available.", DashboardTheme.TextDim);
                return;
            }

            // If the stored filter is not one of the editable teams, it falls back to the first
            // one. Every lookup below then uses a team that has a card.
            if (!editableTeams.Contains(_loadoutTeamFilter))
                _loadoutTeamFilter = editableTeams[0];

            // Card width depends on the team count: 1 or 2 teams give 238, 3 give 158, 4 or more
            // give 116. Spacing is width plus 10, so three cards sit 168 apart.
            float cardWidth = editableTeams.Count <= 2 ? 238f : editableTeams.Count == 3 ? 158f : 116f;
            float[] xs = SpreadPositions(editableTeams.Count, cardWidth + 10f);
            for (int i = 0; i < editableTeams.Count; i++)
            {
                MilsimTeam team = editableTeams[i];
                int count = MilsimLoadouts.GetPresetNames(team).Count;
                // The label shows the team's preset count. Clicking a card selects that team and
                // resets the page to 0, because the old page index may be past the end of the new
                // team's list.
                CreateTeamFlagChoice($"EditorFlag_{team}", new Vector2(xs[i], 218f), new Vector2(cardWidth, 58f),
                    team, $"{count} {Plural(count, "LOADOUT", "LOADOUTS")}", _loadoutTeamFilter == team,
                    () =>
                    {
                        _loadoutTeamFilter = team;
                        _loadoutPage = 0;
                        ShowPage(PageId.MilsimLoadout);
                    }, "UNASSIGNED");
            }

            // Lambdas below capture this local, so each button acts on the team shown when the
            // board was built.
            MilsimTeam selectedTeam = _loadoutTeamFilter;
            IReadOnlyList<string> displayPresets = MilsimLoadouts.GetPresetNames(selectedTeam);
            List<string> presets = displayPresets.ToList();
            const int designerPageSize = 2;
            // The clamped result is written back to _loadoutPage and used as the page index for
            // Skip below.
            int pageCount = ClampPage(_loadoutPage, presets.Count, designerPageSize);
            _loadoutPage = pageCount;

            // Example: on page 1 with a page size of 2, this skips two presets and shows the third
            // and fourth.
            List<string> visiblePresets = presets.Skip(_loadoutPage * designerPageSize).Take(designerPageSize).ToList();
            string activePreset = MilsimModule.GetLocalLoadoutName();
            bool canEditSetup = MilsimModule.CanEditServerSetup;

            CreatePanel("RefinedLoadoutContextPanel", new Vector2(0f, 154f), new Vector2(530f, 44f),
                DashboardTheme.Coffee, 0.48f);
            CreateDivider(new Vector2(-260f, 154f), new Vector2(5f, 30f),
                DashboardTheme.Orange, 0.88f);
            CreateText("RefinedLoadoutContext", new Vector2(-138f, 154f), new Vector2(230f, 26f), 11f,
                TextAlignmentOptions.Left, $"<b>{presets.Count} {Plural(presets.Count, "LOADOUT", "LOADOUTS")}</b>",
                DashboardTheme.TextWhite);
            CreateText("RefinedLoadoutPack", new Vector2(120f, 154f), new Vector2(260f, 26f), 10f,
                TextAlignmentOptions.Right, "PACK  /  <b>" + ShortLabel(MilsimLoadouts.ActivePackName, 20) + "</b>",
                DashboardTheme.TextDim);

            float y = 76f;
            for (int i = 0; i < visiblePresets.Count; i++)
            {
                string preset = visiblePresets[i];
                // Active marking and the USE button apply only when the local player is on the
                // selected team. The name comparison ignores case, so "Rifle" matches "rifle".
                bool useMatchingVariant = MilsimModule.GetLocalTeam() == selectedTeam;
                bool isActive = useMatchingVariant && string.Equals(preset, activePreset, StringComparison.OrdinalIgnoreCase);
                int itemCount = MilsimLoadouts.GetPresetItemCount(preset, selectedTeam);
                int playerLimit = MilsimLoadouts.GetPresetPlayerLimit(preset, selectedTeam);
                string preview = MilsimLoadouts.GetPresetItemPreview(preset, selectedTeam, 4);
                bool hasAmmo = MilsimLoadouts.GetPresetAmmo(preset, selectedTeam).HasRule;
                bool hasAvatar = !string.IsNullOrWhiteSpace(MilsimLoadouts.GetPresetAvatar(preset, selectedTeam));

                // Cards are 126 tall and y steps down by 138, which leaves a gap of 12. Two cards
                // are centred at y 76 and y -62.
                CreatePanel($"RefinedDesignerCard_{i}", new Vector2(0f, y), new Vector2(530f, 126f),
                    DashboardTheme.Coffee, 0.58f);
                CreateDivider(new Vector2(-260f, y), new Vector2(6f, 106f),
                    isActive ? DashboardTheme.HealthGood : DashboardTheme.Orange, 0.95f);
                CreateText($"RefinedDesignerName_{i}", new Vector2(-120f, y + 37f), new Vector2(250f, 28f),
                    16f, TextAlignmentOptions.Left, $"<b>{ShortLabel(preset, 22)}</b>", DashboardTheme.TextWhite);
                CreateText($"RefinedDesignerItems_{i}", new Vector2(142f, y + 37f), new Vector2(220f, 24f),
                    10f, TextAlignmentOptions.Right,
                    $"{itemCount} {Plural(itemCount, "ITEM", "ITEMS")}  •  {(playerLimit <= 0 ? "NO CAP" : $"CAP {playerLimit}")}",
                    DashboardTheme.TextDim);
                CreateText($"RefinedDesignerPreview_{i}", new Vector2(0f, y + 12f), new Vector2(490f, 22f),
                    9f, TextAlignmentOptions.Left, ShortLabel(preview, 58), DashboardTheme.TextDim);

                // The action row sits 34 below the card centre. Its buttons are spaced 84 apart,
                // from x -210 to x 210.
                float buttonY = y - 34f;
                if (useMatchingVariant)
                {
                    CreateButton($"RefinedUse_{i}", new Vector2(-210f, buttonY), new Vector2(72f, 34f),
                        isActive ? "IN USE" : "USE", 9f, () =>
                        {
                            MilsimModule.SelectNextLoadout(preset, out _feedback);
                            ShowPagePreservingFeedback(PageId.MilsimLoadout);
                        });
                }
                else
                {
                    // When the player is not on this team, a plain REMOTE label takes the place of
                    // the USE button.
                    CreateText($"RefinedRemote_{i}", new Vector2(-210f, buttonY), new Vector2(72f, 28f),
                        8f, TextAlignmentOptions.Center, "REMOTE", DashboardTheme.TextDim);
                }

                CreateButton($"RefinedRename_{i}", new Vector2(-126f, buttonY), new Vector2(72f, 34f), "NAME", 9f, () =>
                {
                    // The pre-rename name is captured so RenamePreset receives the old key
                    // together with the typed value.
                    string oldName = preset;
                    OpenKeyboard("Loadout name", oldName, PageId.MilsimLoadout, 24,
                        value => MilsimLoadouts.RenamePreset(oldName, value, selectedTeam, out _feedback));
                });
                // A limit of 0 or below reads as no cap. The numeric keyboard's value is rounded
                // to an int before it is stored.
                CreateButton($"RefinedLimit_{i}", new Vector2(-42f, buttonY), new Vector2(72f, 34f),
                    playerLimit > 0 ? $"CAP {playerLimit}" : "CAP ∞", 8f,
                    () => OpenNumericKeyboard("LOADOUT PLAYER LIMIT (0 = OFF)", playerLimit, PageId.MilsimLoadout, false,
                        value => MilsimLoadouts.SetPresetPlayerLimit(preset, selectedTeam,
                            Mathf.RoundToInt(value), out _feedback)));

                // Ammo and avatar editing appear only when CanEditServerSetup is true.
                if (canEditSetup)
                {
                    GameObject ammoButton = CreateButton($"RefinedAmmo_{i}", new Vector2(42f, buttonY), new Vector2(72f, 34f),
                        hasAmmo ? "AMMO ✓" : "AMMO", 8f, () =>
                        {
                            // The ammo page works from these static fields. They are seeded with
                            // the preset's current light, medium and heavy values before the page
                            // switch.
                            _ammoEditPreset = preset;
                            _ammoEditTeam = selectedTeam;
                            var ammo = MilsimLoadouts.GetPresetAmmo(preset, selectedTeam);
                            _ammoEditLight = ammo.Light;
                            _ammoEditMedium = ammo.Medium;
                            _ammoEditHeavy = ammo.Heavy;
                            ShowPage(PageId.MilsimLoadoutAmmo);
                        });
                    // Buttons for presets that already have an ammo rule or avatar get an orange
                    // tint as well as the check mark.
                    if (hasAmmo) TintButton(ammoButton, DashboardTheme.Orange, 0.28f);

                    GameObject avatarButton = CreateButton($"RefinedAvatar_{i}", new Vector2(126f, buttonY), new Vector2(72f, 34f),
                        hasAvatar ? "AVATAR ✓" : "AVATAR", 7.5f, () =>
                        {
                            OpenLoadoutAvatarEditor(preset, selectedTeam);
                        });
                    if (hasAvatar) TintButton(avatarButton, DashboardTheme.Orange, 0.28f);
                }

                // The confirm key includes both team and preset, so each card's REPLACE
                // confirmation is tracked separately. Confirming overwrites the preset with the
                // currently held items.
                CreateConfirmButton($"RefinedReplace_{i}", new Vector2(210f, buttonY), new Vector2(72f, 34f),
                    "REPLACE", 7.5f, $"replace_refined_{selectedTeam}_{preset}", () =>
                    {
                        MilsimLoadouts.SaveHeldItemsAsPreset(preset, selectedTeam, out _feedback);
                        ShowPagePreservingFeedback(PageId.MilsimLoadout);
                    });

                y -= 138f;
            }

            // Empty state for a team with no presets. It points the player to the create button
            // below.
            if (visiblePresets.Count == 0)
            {
                CreatePanel("RefinedNoLoadoutsPanel", new Vector2(0f, 6f), new Vector2(530f, 190f),
                    DashboardTheme.Coffee, 0.45f);
                CreateText("RefinedNoLoadouts", new Vector2(0f, 6f), new Vector2(480f, 60f), 16f,
                    TextAlignmentOptions.Center, "No loadouts yet.\nGrab the items for a loadout, then create one below.",
                    DashboardTheme.TextDim);
            }

            // The pager only stores the chosen page and rebuilds; the next build clamps it.
            CreatePager("RefinedDesignerLoadouts", _loadoutPage, presets.Count, designerPageSize, -156f,
                page =>
                {
                    _loadoutPage = page;
                    ShowPage(PageId.MilsimLoadout);
                });

            // The new preset is saved under the team that was selected when the board was built,
            // using the name typed on the keyboard.
            CreateButton("RefinedNewLoadout", new Vector2(0f, -216f), new Vector2(420f, 48f), "NEW LOADOUT FROM HELD ITEMS", 12f, () =>
            {
                OpenKeyboard("New loadout", "", PageId.MilsimLoadout, 24,
                    value => MilsimLoadouts.SaveHeldItemsAsPreset(value, selectedTeam, out _feedback));
            });
            // Shows the message that the callbacks above wrote to _feedback.
            CreateFeedbackBar(-286f);
        }
    }
}
