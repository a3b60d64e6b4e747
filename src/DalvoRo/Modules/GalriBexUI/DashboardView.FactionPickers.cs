/*
 * Builds the dashboard's faction pool, faction picker, flag picker and language pages, plus the
 * faction cards and language button, out of Unity UI widgets. Tile callbacks change MilsimFactions
 * or PlayerFlags state, write any result message into _feedback, then re-show a page, so new state
 * appears by rebuilding the page rather than by editing widgets in place. The builders share
 * static fields: _factionEditSlot names the team being edited, the *Page fields hold each pager's
 * position, and the *Open fields and return-page fields decide where a page goes when it closes.
 * The three pickers share one tile grid (PickerTilePos, PickerPageSize, ClampPage, CreatePager).
 */
using Il2CppTMPro;
using DalvoRo.Modules.Localization;
using DalvoRo.Modules.Milsim;
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;

namespace DalvoRo.Modules.GalriBexUI;

internal static partial class DashboardView
{
    /// <summary>
    /// Draws one 264x76 matchup card for a team; players is the caller's head count, and edit
    /// decides whether the card is clickable and can show as selected.
    /// </summary>
    private static void CreateFactionCard(MilsimTeam team, Vector2 pos, int players, bool edit)
    {
        // A card is highlighted only in edit mode and only for the team currently chosen as
        // _factionEditSlot.
        bool selected = edit && team == _factionEditSlot;
        GameObject card = CreateButton($"FactionCard_{team}", pos, new Vector2(264f, 76f), "", 10f, () =>
        {
            // Outside edit mode the card is display only, so a click does nothing.
            if (!edit) return;
            _factionEditSlot = team;
            ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
        });
        TintButton(card, selected ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, selected ? 0.3f : 0.72f);
        SetOutline(card, selected);
        CreateColorRect($"FactionRail_{team}", new Vector2(-126f, 0f), new Vector2(5f, 62f), team.TeamColor(), 0.95f, 0f, card.transform);
        // The flag chip is placed in page coordinates (card position shifted 80 left) rather than
        // parented to the card, unlike the rail and texts.
        CreateFlagChip(pos + new Vector2(-80f, 0f), new Vector2(70f, 44f), team);
        CreateText($"FactionCardName_{team}", new Vector2(44f, 12f), new Vector2(160f, 24f), 14f, TextAlignmentOptions.Left,
            "<b>" + ShortLabel(MilsimFactions.GetDisplayName(team), 16) + "</b>", DashboardTheme.TextWhite, card.transform);
        // A limit of 0 means no cap. Example: 3 players with limit 8 gives "TAG  •  3/8 PLAYERS";
        // 1 player with limit 0 gives "1 PLAYER". With a cap the word stays "PLAYERS" even for one
        // player.
        int limit = MilsimFactions.GetTeamLimit(team);
        CreateText($"FactionCardMeta_{team}", new Vector2(44f, -13f), new Vector2(160f, 20f), 10f, TextAlignmentOptions.Left,
            $"{team.Tag()}  •  {players}{(limit > 0 ? $"/{limit}" : "")} {(players == 1 && limit == 0 ? "PLAYER" : "PLAYERS")}",
            selected ? DashboardTheme.TextWhite : DashboardTheme.TextDim, card.transform);
    }
    /// <summary>
    /// Recolours the child named "Outline" on a button, orange when highlighted and translucent
    /// grey otherwise; a missing button or a missing Outline child leaves things unchanged.
    /// </summary>
    private static void SetOutline(GameObject button, bool highlighted)
    {
        RawImage outline = button ? button.transform.Find("Outline")?.GetComponent<RawImage>() : null;
        if (outline != null)
            outline.color = highlighted
                ? DashboardTheme.Orange
                : new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.38f);
    }
    /// <summary>
    /// Turns a stored hex string into a Color. Both "ff8800" and " #ff8800 " become "#ff8800"
    /// before parsing; empty, blank or unparseable input returns the fallback.
    /// </summary>
    private static Color HexColor(string hex, Color fallback)
    {
        if (string.IsNullOrWhiteSpace(hex))
            return fallback;
        return ColorUtility.TryParseHtmlString("#" + hex.Trim().TrimStart('#'), out Color c) ? c : fallback;
    }
    /// <summary>
    /// Lets the user add factions to the match or remove them, up to 4 active factions, with at
    /// least 2 needed; the last tile opens the keyboard to create a new faction.
    /// </summary>
    private static void BuildFactionPool()
    {
        CreatePageTitle("Choose Factions");
        // Faction ids in ActiveTeams order; this order drives both the tile sorting and the
        // inMatch tests below.
        List<string> activeIds = MilsimFactions.ActiveTeams.Select(MilsimFactions.GetId).ToList();
        int active = activeIds.Count;
        bool poolFull = active >= 4;

        // Example: with 1 active faction the line reads "1/4 playing  •  pick at least 2" in the
        // warning colour; with 4 it ends in "  •  full".
        CreateText("FactionPoolIntro", new Vector2(0f, 262f), new Vector2(548f, 26f), 11.5f, TextAlignmentOptions.Center,
            $"Tap a faction to add it or take it out.  <b>{active}/{4}</b> playing"
            + (active < 2 ? $"  •  pick at least {2}" : poolFull ? "  •  full" : ""),
            active < 2 ? DashboardTheme.HealthWarn : DashboardTheme.TextDim);

        // Three join buttons set _factionPoolSide to 0, 1 or 2, the side passed to
        // AddFactionToMatch when a faction is added.
        string[] sideLabels = { "JOIN: AUTO", "JOIN: SIDE 1", "JOIN: SIDE 2" };
        for (int s = 0; s < sideLabels.Length; s++)
        {
            // Copied so each button's lambda keeps its own index instead of sharing the loop
            // variable.
            int side = s;
            GameObject sideBtn = CreateButton($"FactionPoolSide_{s}", new Vector2(-180f + s * 180f, 236f), new Vector2(170f, 24f), sideLabels[s], 10f, () =>
            {
                _factionPoolSide = side;
                ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
            });
            bool sel = _factionPoolSide == side;
            TintButton(sideBtn, sel ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, sel ? 0.45f : 0.6f);
            SetOutline(sideBtn, sel);
        }

        // Active factions come first in match order, and all other factions sort after them (key
        // 99) by name. Example: active ids [b, a] with pool {a, b, c, d} gives b, a, c, d.
        var entries = MilsimFactions.GetPool()
            .OrderBy(f =>
            {
                int i = activeIds.FindIndex(id => string.Equals(id, f.Id, StringComparison.OrdinalIgnoreCase));
                return i >= 0 ? i : 99;
            })
            .ThenBy(f => f.Name, StringComparer.OrdinalIgnoreCase)
            .ToList();
        // The extra item is the NEW FACTION tile, which always takes index entries.Count, the last
        // position of the last page.
        int total = entries.Count + 1; // + NEW FACTION
        // The stored page is clamped against the current item count before use, since adds and
        // removals change the total between rebuilds.
        _factionPoolPage = ClampPage(_factionPoolPage, total, PickerPageSize);
        int start = _factionPoolPage * PickerPageSize;
        // Fills at most PickerPageSize tiles and stops early on the last page; slot is the
        // on-screen position, index the position in the full list.
        for (int slot = 0; slot < PickerPageSize && start + slot < total; slot++)
        {
            Vector2 pos = PickerTilePos(slot);
            int index = start + slot;
            if (index == entries.Count)
            {
                // The keyboard returns to the factions page, and AddFaction's message lands in
                // _feedback for the feedback bar.
                TintButton(CreateButton("FactionPoolNew", pos, new Vector2(PickerTileW, PickerTileH), "+\nNEW\nFACTION", 11f,
                    () => OpenKeyboard("New faction name", "", PageId.MilsimFactionsPage, 24,
                        value => MilsimFactions.AddFaction(value, out _feedback))), DashboardTheme.ButtonBrown, 0.45f);
                continue;
            }
            MilsimFaction faction = entries[index];
            string id = faction.Id;
            // Ids compare case-insensitively, matching the comparison used when sorting.
            bool inMatch = activeIds.Any(a => string.Equals(a, id, StringComparison.OrdinalIgnoreCase));
            // Side 0 for factions outside the match; it is only displayed when inMatch is true.
            int sideOfFaction = inMatch ? MilsimFactions.GetSide(MilsimFactions.GetTeam(id)) : 0;
            // A tile toggles membership, removing an active faction or adding an inactive one on
            // the chosen join side. When the pool is full the add is still attempted, so
            // MilsimFactions decides and reports through _feedback.
            GameObject tile = CreateButton($"FactionPool_{index}", pos, new Vector2(PickerTileW, PickerTileH), "", 10f, () =>
            {
                if (inMatch)
                    MilsimFactions.RemoveFactionFromMatch(id, out _feedback);
                else
                    MilsimFactions.AddFactionToMatch(id, _factionPoolSide, out _feedback);
                ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
            });
            // Active tiles show orange; inactive tiles fade further (0.3 instead of 0.72) once the
            // pool is full, to hint that adding will not fit.
            TintButton(tile, inMatch ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, inMatch ? 0.38f : poolFull ? 0.3f : 0.72f);
            SetOutline(tile, inMatch);
            // The faction's own colour tints the flag chip, with outline grey when ColorHex is
            // missing or invalid.
            Color sideColor = HexColor(faction.ColorHex, DashboardTheme.OutlineGray);
            CreateFlagChipRaw(pos + new Vector2(0f, 20f), new Vector2(72f, 46f), faction.FlagCode,
                string.IsNullOrWhiteSpace(faction.Tag) ? "?" : faction.Tag, sideColor);
            CreateText($"FactionPoolName_{index}", new Vector2(0f, -22f), new Vector2(94f, 22f), 10f, TextAlignmentOptions.Center,
                "<b>" + ShortLabel(faction.Name, 14) + "</b>", inMatch || !poolFull ? DashboardTheme.TextWhite : DashboardTheme.TextDim, tile.transform);
            CreateText($"FactionPoolState_{index}", new Vector2(0f, -40f), new Vector2(94f, 16f), 8.5f, TextAlignmentOptions.Center,
                inMatch ? $"<b>SIDE {sideOfFaction}</b>" : poolFull ? "FULL" : "TAP TO ADD", inMatch ? DashboardTheme.TextWhite : DashboardTheme.TextDim, tile.transform);
        }
        // Paging uses ShowPage rather than ShowPagePreservingFeedback.
        CreatePager("FactionPool", _factionPoolPage, total, PickerPageSize, -160f,
            page => { _factionPoolPage = page; ShowPage(PageId.MilsimFactionsPage); });
        CreateButton("FactionPoolDone", new Vector2(0f, -214f), new Vector2(220f, 38f), "DONE", 12f, () =>
        {
            // Clearing _factionPoolOpen before re-showing the factions page is what leaves the
            // pool view.
            _factionPoolOpen = false;
            ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
        });
        CreateText("FactionPoolHint", new Vector2(0f, -258f), new Vector2(540f, 24f), 10.5f, TextAlignmentOptions.Center,
            "Sides, names, flags and caps are set on the matchup after DONE.", DashboardTheme.TextDim);
        CreateFeedbackBar(-330f);
    }
    /// <summary>
    /// Chooses which pool faction fills the matchup slot _factionEditSlot; other factions in the
    /// match are shown but refused, and unused ones can be deleted.
    /// </summary>
    private static void BuildFactionPicker()
    {
        MilsimTeam slot = _factionEditSlot;
        CreatePageTitle("Choose Faction");
        CreateText("FactionPickerIntro", new Vector2(0f, 262f), new Vector2(548f, 26f), 11.5f, TextAlignmentOptions.Center,
            $"For side {MilsimFactions.GetSide(slot)}, replacing {ShortLabel(MilsimFactions.GetDisplayName(slot), 20)}. Factions already fighting are marked.", DashboardTheme.TextDim);
        string currentId = MilsimFactions.GetId(slot);
        List<string> activeIds = MilsimFactions.ActiveTeams.Select(MilsimFactions.GetId).ToList();
        // Unlike the pool page, tiles here are purely alphabetical, with NEW FACTION appended
        // last.
        List<MilsimFaction> entries = MilsimFactions.GetPool().OrderBy(f => f.Name, StringComparer.OrdinalIgnoreCase).ToList();
        int total = entries.Count + 1; // + NEW FACTION
        _factionPickerPage = ClampPage(_factionPickerPage, total, PickerPageSize);
        int start = _factionPickerPage * PickerPageSize;
        for (int slot2 = 0; slot2 < PickerPageSize && start + slot2 < total; slot2++)
        {
            Vector2 pos = PickerTilePos(slot2);
            int index = start + slot2;
            if (index == entries.Count)
            {
                TintButton(CreateButton("FactionPickerNew", pos, new Vector2(PickerTileW, PickerTileH), "+\nNEW\nFACTION", 11f,
                    () => OpenKeyboard("New faction name", "", PageId.MilsimFactionsPage, 24,
                        value => MilsimFactions.AddFaction(value, out _feedback))), DashboardTheme.ButtonBrown, 0.45f);
                continue;
            }
            MilsimFaction faction = entries[index];
            bool isCurrent = string.Equals(faction.Id, currentId, StringComparison.OrdinalIgnoreCase);
            // The slot's current faction is never counted as in the match, so it gets the CURRENT
            // state instead of IN MATCH.
            bool inMatch = !isCurrent && activeIds.Any(id => string.Equals(id, faction.Id, StringComparison.OrdinalIgnoreCase));
            GameObject tile = CreateButton($"FactionPick_{index}", pos, new Vector2(PickerTileW, PickerTileH), "", 10f, () =>
            {
                // Picking the faction already in the slot just closes the picker without changing
                // anything.
                if (isCurrent)
                {
                    _factionPickerOpen = false;
                    ShowPage(PageId.MilsimFactionsPage);
                    return;
                }
                // A faction active in another slot is refused; only the feedback text is refreshed
                // and the page is not rebuilt.
                if (inMatch)
                {
                    _feedback = faction.Name + " is already fighting in this match";
                    UpdateFeedbackText();
                    return;
                }
                // The picker closes only when SetActiveFaction reports success; on failure it
                // stays open and shows the message.
                if (MilsimFactions.SetActiveFaction(slot, faction.Id, out _feedback))
                    _factionPickerOpen = false;
                ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
            });
            TintButton(tile, isCurrent ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, isCurrent ? 0.3f : inMatch ? 0.3f : 0.72f);
            SetOutline(tile, isCurrent);
            Color sideColor = HexColor(faction.ColorHex, DashboardTheme.OutlineGray);
            CreateFlagChipRaw(pos + new Vector2(0f, 20f), new Vector2(72f, 46f), faction.FlagCode,
                string.IsNullOrWhiteSpace(faction.Tag) ? "?" : faction.Tag, sideColor);
            CreateText($"FactionPickName_{index}", new Vector2(0f, -22f), new Vector2(94f, 22f), 10f, TextAlignmentOptions.Center,
                "<b>" + ShortLabel(faction.Name, 14) + "</b>", inMatch ? DashboardTheme.TextDim : DashboardTheme.TextWhite, tile.transform);
            CreateText($"FactionPickState_{index}", new Vector2(0f, -40f), new Vector2(94f, 16f), 8.5f, TextAlignmentOptions.Center,
                isCurrent ? "CURRENT" : inMatch ? "IN MATCH" : faction.Tag, isCurrent ? DashboardTheme.Orange : DashboardTheme.TextDim, tile.transform);
            // The delete button appears only on factions that are neither current nor in the
            // match, so an active faction cannot be deleted from here.
            if (!isCurrent && !inMatch)
            {
                string removeId = faction.Id;
                GameObject remove = CreateButton($"FactionPickRemove_{index}", pos + new Vector2(38f, 42f), new Vector2(20f, 20f), "X", 11f, () =>
                {
                    // Confirmation is keyed per faction id; the hint tells the user to tap twice,
                    // and the first tap returns without deleting.
                    if (!ConfirmAdministration("remove_faction_" + removeId)) return;
                    MilsimFactions.RemoveFaction(removeId, out _feedback);
                    ShowPagePreservingFeedback(PageId.MilsimFactionsPage);
                });
                TintButton(remove, DashboardTheme.HealthCrit, 0.3f);
            }
        }
        CreatePager("FactionPicker", _factionPickerPage, total, PickerPageSize, -160f,
            page => { _factionPickerPage = page; ShowPage(PageId.MilsimFactionsPage); });
        CreateButton("FactionPickerBack", new Vector2(0f, -214f), new Vector2(220f, 38f), "BACK", 12f, () => { _factionPickerOpen = false; ShowPage(PageId.MilsimFactionsPage); });
        CreateText("FactionPickerHint", new Vector2(0f, -258f), new Vector2(540f, 24f), 10.5f, TextAlignmentOptions.Center,
            "X deletes an unused faction and its loadouts (tap twice).", DashboardTheme.TextDim);
        CreateFeedbackBar(-330f);
    }
    /// <summary>
    /// Picks a flag code either for the local player (_flagPickerForPlayer) or for the faction in
    /// _factionEditSlot; the header, tile tags, tint and where a choice returns all depend on that
    /// mode.
    /// </summary>
    private static void BuildMilsimFlagPicker()
    {
        bool player = _flagPickerForPlayer;
        MilsimTeam slot = _factionEditSlot;
        // An empty code stands for no flag; the header then shows "YOU" in player mode.
        string current = player ? PlayerFlags.LocalFlagCode : MilsimFactions.GetFlagCode(slot);
        CreatePageTitle(player ? "Your Flag" : "Team Flag");
        if (player)
        {
            CreateFlagChipRaw(new Vector2(-220f, 252f), new Vector2(48f, 30f), current, current.Length == 0 ? "YOU" : current.ToUpperInvariant(), DashboardTheme.Orange);
            CreateText("FlagPickerWho", new Vector2(-40f, 252f), new Vector2(300f, 26f), 12f, TextAlignmentOptions.Left, "<b>" + PlayerFlags.DescribeLoadState(current).ToUpperInvariant() + "</b>", DashboardTheme.TextWhite);
        }
        else
        {
            CreateFlagChip(new Vector2(-220f, 252f), new Vector2(48f, 30f), slot);
            CreateText("FlagPickerWho", new Vector2(-40f, 252f), new Vector2(300f, 26f), 12f, TextAlignmentOptions.Left, "<b>" + ShortLabel(MilsimFactions.GetDisplayName(slot), 22) + "</b>  •  " + slot.Tag(), DashboardTheme.TextWhite);
        }
        (string Code, string Label)[] flags = MilsimFlags.Catalog;
        // Flag pages count only catalog entries, with no extra create tile, so end is capped at
        // the catalog length.
        _flagPickerPage = ClampPage(_flagPickerPage, flags.Length, PickerPageSize);
        int start = _flagPickerPage * PickerPageSize;
        int end = Math.Min(flags.Length, start + PickerPageSize);
        for (int i = start; i < end; i++)
        {
            (string Code, string Label) entry = flags[i];
            int slotIndex = i - start;
            Vector2 pos = PickerTilePos(slotIndex);
            // The tile whose code matches the current flag, compared case-insensitively, is drawn
            // highlighted.
            bool active = string.Equals(current, entry.Code, StringComparison.OrdinalIgnoreCase);
            GameObject tile = CreateButton($"FlagPick_{entry.Code}_{i}", pos, new Vector2(PickerTileW, PickerTileH), "", 10f, () =>
            {
                // In player mode the picker stays open after a pick so the user sees the new
                // selection and feedback.
                if (player)
                {
                    PlayerFlags.SetLocalFlag(entry.Code, out _feedback);
                    ShowPagePreservingFeedback(PageId.MilsimFlagPicker);
                    return;
                }
                MilsimFactions.SetFactionFlag(slot, entry.Code, out _feedback);
                // In team mode the pick drops one history step and returns to
                // _flagPickerReturnPage.
                StepBackInHistory();
                ShowPagePreservingFeedback(_flagPickerReturnPage);
            });
            TintButton(tile, active ? DashboardTheme.Orange : DashboardTheme.ButtonBrown, active ? 0.3f : 0.72f);
            SetOutline(tile, active);
            // An entry with an empty code is labelled "NONE" for the player and with the team tag
            // for a faction; other codes show in upper case.
            string tag = entry.Code.Length == 0 ? (player ? "NONE" : slot.Tag()) : entry.Code.ToUpperInvariant();
            CreateFlagChipRaw(pos + new Vector2(0f, 16f), new Vector2(76f, 48f), entry.Code, tag, player ? DashboardTheme.Orange : slot.TeamColor());
            CreateText($"FlagPickName_{i}", new Vector2(0f, -32f), new Vector2(94f, 34f), 9f, TextAlignmentOptions.Center, active ? "<b>" + entry.Label + "</b>" : entry.Label, active ? DashboardTheme.Orange : DashboardTheme.TextWhite, tile.transform);
        }
        CreatePager("FlagPicker", _flagPickerPage, flags.Length, PickerPageSize, -160f, page => { _flagPickerPage = page; ShowPage(PageId.MilsimFlagPicker); });
        // Back returns to _flagPickerReturnPage in player mode but always to the factions page in
        // team mode.
        CreateButton("FlagPickerBack", new Vector2(0f, -214f), new Vector2(220f, 38f), "BACK", 12f, () => { StepBackInHistory(); ShowPage(player ? _flagPickerReturnPage : PageId.MilsimFactionsPage); });
        CreateText("FlagHint", new Vector2(0f, -258f), new Vector2(540f, 24f), 10.5f, TextAlignmentOptions.Center, player ? "Picture for your grabbable flag and roster. Changes apply to the next flag you spawn." : "Country and community flags download once and stay cached. Upload community flags on flaghub.example.", DashboardTheme.TextDim);
        CreateFeedbackBar(-330f);
    }
    /// <summary>
    /// Adds the round globe button that opens the language page, with the current language code
    /// printed under it; it does nothing when there is no _content root.
    /// </summary>
    private static void CreateLanguageButton(PageId page)
    {
        if (_content == null) return;
        GameObject button = CreateButton("LanguageGlobe", LanguageButtonPos, new Vector2(40f, 40f), "", 10f, () =>
        {
            // The return page is remembered only when leaving another page, so pressing the globe
            // on the language page does not make the page its own return target.
            if (_currentPage != PageId.Language) _languageReturnPage = _currentPage;
            ShowPage(PageId.Language);
        });
        RawImage image = button.GetComponent<RawImage>();
        // Circle textures replace both the fill and the Outline child so the button draws as a
        // round badge.
        if (image != null) image.texture = DashboardTheme.GetCircleTexture(false);
        RawImage outline = button.transform.Find("Outline")?.GetComponent<RawImage>();
        if (outline != null)
        {
            outline.texture = DashboardTheme.GetCircleTexture(true);
            outline.color = page == PageId.Language
                ? DashboardTheme.Orange
                : new Color(DashboardTheme.OutlineGray.r, DashboardTheme.OutlineGray.g, DashboardTheme.OutlineGray.b, 0.55f);
        }
        Button component = button.GetComponent<Button>();
        if (component != null)
        {
            // ColorBlock is a struct, so it is edited on a copy and assigned back; changes to the
            // copy alone would not reach the button.
            ColorBlock colors = component.colors;
            colors.normalColor = new Color(DashboardTheme.Coffee.r, DashboardTheme.Coffee.g, DashboardTheme.Coffee.b, 0.8f);
            colors.selectedColor = colors.normalColor;
            colors.highlightedColor = new Color(DashboardTheme.ButtonBrownHot.r, DashboardTheme.ButtonBrownHot.g, DashboardTheme.ButtonBrownHot.b, 0.94f);
            colors.pressedColor = new Color(DashboardTheme.Orange.r, DashboardTheme.Orange.g, DashboardTheme.Orange.b, 0.75f);
            component.colors = colors;
        }
        CreateStaticIcon("LanguageGlobe_Icon", Vector2.zero, 24f, DashIcon.Globe, page == PageId.Language ? DashboardTheme.Orange : DashboardTheme.TextWhite, button.transform);
        // The code label sits 27 units below the button in page coordinates and is not parented to
        // it.
        CreateText("LanguageGlobe_Code", LanguageButtonPos + new Vector2(0f, -27f), new Vector2(52f, 16f), 9f, TextAlignmentOptions.Center,
            GalriBexLanguages.Code(LocalizationModule.Language).ToUpperInvariant(), DashboardTheme.TextDim);
    }
    /// <summary>
    /// Lists every available interface language as a row, then a divider, a note and a font
    /// diagnostic line placed under the list.
    /// </summary>
    private static void BuildLanguage()
    {
        // The fallback font is set up and both the dashboard font and the theme font are prepared
        // before any text on this page is created.
        LocalizationFont.EnsureFallback();
        LocalizationFont.Prepare(_font);
        LocalizationFont.Prepare(DashboardTheme.GetFont());
        CreatePageTitle("Interface Language");
        CreateText("LanguageIntro", new Vector2(0f, 268f), new Vector2(540f, 26f), 13f, TextAlignmentOptions.Center,
            "Choose the language for every GalriBex screen.", DashboardTheme.TextDim);

        GalriBexLanguage[] languages = GalriBexLanguages.All;
        for (int i = 0; i < languages.Length; i++)
        {
            GalriBexLanguage language = languages[i];
            // Rows are 74 units apart, starting at y = 208 and stepping down.
            CreateLanguageRow(new Vector2(0f, 208f - i * 74f), language);
        }

        // Example: 3 languages give 208 - 222 - 18 = -32, so the divider sits at -6, the note at
        // -36 and the diagnostic at -78.
        float afterList = 208f - languages.Length * 74f - 18f;
        CreateDivider(new Vector2(0f, afterList + 26f), new Vector2(520f, 3f), DashboardTheme.OutlineGray, 0.35f);
        CreateText("LanguageNote", new Vector2(0f, afterList - 4f), new Vector2(540f, 40f), 11f, TextAlignmentOptions.Center,
            "Names, maps and mod titles stay as their authors wrote them.", DashboardTheme.TextDim);
        // The diagnostic turns to the warning colour unless the localization font is available and
        // reports no failure reason.
        bool latinFontReady = LocalizationFont.Available && string.IsNullOrEmpty(LocalizationFont.FailureReason);
        CreateText("LanguageFontDiagnostic", new Vector2(0f, afterList - 46f), new Vector2(540f, 40f), 11f, TextAlignmentOptions.Center,
            LocalizationFont.DiagnosticLine(),
            latinFontReady ? DashboardTheme.TextDim : DashboardTheme.HealthWarn);
    }
}
