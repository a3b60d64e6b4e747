/*
 * Operates the dashboard the way a player does: open the game's quick menu, pick a radial item,
 * then press buttons and read TextMeshPro texts by their object names. PressRadial, Press and Text
 * are internal helpers that other test classes can reuse, and every press is followed by 30 frames
 * so the UI can update. Dispose closes the pop-up menu after each test. Tests that change settings
 * restore them in finally blocks, and destructive or joining actions need a second press to
 * confirm.
 */
using System.Reflection;
using DalvoRo.Modules.GalriBexUI;
using DalvoRo.Modules.Milsim;
using GalriBex.UI.Core;
using Il2CppSLZ.Bonelab;
using Il2CppTMPro;
using UnityEngine.UI;
using Xunit;
using Object = UnityEngine.Object;

namespace DalvoRo.Tests;

/// <summary>The dashboard as a player reaches it: the quick menu's items, then its buttons by name.</summary>
[Collection("host")]
public sealed class DashboardTests : IDisposable
{
    /// <summary>Closes the game's menu, as the player would, so no test leaves the dashboard open.</summary>
    public void Dispose() { Il2CppSLZ.Bonelab.UIRig.Instance.popUpMenu.Deactivate(); Host.Program.RunFrames(5); }

    /// <summary>
    /// Finds the radial home item by name and sends the console "radial" command with that item's
    /// direction. A missing item fails at the NotNull check instead of pressing some other
    /// direction.
    /// </summary>
    internal static void PressRadial(string item)
    {
        var entry = UIRig.Instance.popUpMenu.radialPageView.m_HomePage.items.Find(i => i?.name == item);
        Assert.NotNull(entry);
        Host.Program.Run("radial " + entry.direction);
        Host.Program.RunFrames(30);
    }

    internal static void Press(string name)
    {
        // Requires an active button with that exact name before sending the console "button"
        // command. A hidden or renamed button therefore fails here.
        Assert.Contains(Object.FindObjectsOfType<Button>(), b => b.gameObject.activeInHierarchy && b.gameObject.name == name);
        Host.Program.Run("button " + name);
        Host.Program.RunFrames(30);
    }

    /// <summary>
    /// Returns the text of the first active TMP_Text with the name, or null when none is shown.
    /// Callers use null to tell that a page is not open.
    /// </summary>
    internal static string Text(string name) =>
        Object.FindObjectsOfType<TMP_Text>().FirstOrDefault(t => t.gameObject.activeInHierarchy && t.gameObject.name == name)?.text;

    /// <summary>Opens the dashboard from the quick menu and goes to its home page.</summary>
    internal static void OpenHome()
    {
        HostFixture.BeginBehindTheLock();
        PressRadial("GalriBex");
        // If the home page's title is not shown, the footer's home button brings the dashboard
        // there before the title is checked.
        if (Text("HomeContinue_Title") == null) Press("FooterHome");
        Assert.Equal("<b>Main Menu</b>", Text("PageTitle"));
    }

    [Fact]
    public void TheMapItemOpensTheDashboardOnTheTacticalMap()
    {
        HostFixture.BeginBehindTheLock();
        PressRadial("Map");
        Assert.True(UIRig.Instance.popUpMenu.preferencesPanelView.gameObject.activeInHierarchy);
        Assert.Equal("<b>Map</b>", Text("PageTitle"));
    }

    [Fact]
    public void NavigationMovesBetweenWorkspacesAndBackAlongTheHistory()
    {
        OpenHome();
        Press("Workspace_Host");
        Press("SetupWorld");
        // The breadcrumb shows the path taken: Host workspace, then SETUP, then World.
        Assert.Equal("Host > SETUP > World", Text("HostBreadcrumb"));
        Press("WorldVehicles");
        Assert.Equal("<b>Initial vehicles</b>", Text("PageTitle"));
        // The two Backs undo the Vehicles and World steps in history order, ending on the SETUP
        // page.
        Press("Back");
        Press("Back");
        Assert.Equal("Host > SETUP", Text("HostBreadcrumb"));
        Press("Workspace_Player");
        Assert.Equal("<b>Game</b>", Text("PageTitle"));
    }

    [Fact]
    public void ATeamPickRunsOnTheSecondPressWithinTheConfirmWindow()
    {
        OpenHome();
        Press("HomeContinue");
        Press("GameTeam");
        Press("TeamPick_Team1");
        // Waiting 450 frames, five seconds, lets the first press's confirm window lapse. The next
        // press only arms the pick again, so the team stays unassigned until the press right after
        // it.
        Host.Program.RunFrames(5 * 90);
        Press("TeamPick_Team1");
        Assert.Equal(MilsimTeam.Unassigned, MilsimModule.ReadyRoomTeam);
        Press("TeamPick_Team1");
        Assert.Equal(MilsimTeam.Team1, MilsimModule.ReadyRoomTeam);
        Assert.Contains("You joined", Text("ActionFeedback"));
        // Leaving a team also needs a confirming second press.
        Press("TeamLeave");
        Press("TeamLeave");
        Assert.Equal(MilsimTeam.Unassigned, MilsimModule.ReadyRoomTeam);
    }

    [Fact]
    public void ASetupNamedOnTheKeyboardIsSavedAndListed()
    {
        OpenHome();
        Press("Workspace_Host");
        Press("SetupTemplates");
        Press("SaveNamedSetup");
        // Typing A, B, backspace, C, space, 1 must give "AC 1", which shows that backspace removed
        // the B.
        foreach (var key in new[] { "Key_A", "Key_B", "KeyboardBackspace", "Key_C", "KeyboardSpace", "Key_1" }) Press(key);
        Assert.Equal("AC 1", Text("KeyboardValue"));
        Press("KeyboardSave");
        // The saved setup may land in any of the first three rows, so the row whose bold name
        // matches is looked up.
        int row = Enumerable.Range(0, 3).First(i => Text("TemplateName_" + i) == "<b>AC 1</b>");
        // The first delete press only arms it, and the second press deletes.
        Press("DeleteTemplate_" + row);
        Press("DeleteTemplate_" + row);
        Assert.Equal("Deleted match setup: AC 1", Text("ActionFeedback"));
    }

    [Fact]
    public void TheHostRenamesAFactionOnTheKeyboard()
    {
        OpenHome();
        Press("Workspace_Host");
        Press("SetupTeams");
        Press("RefinedContentTeams");
        Press("FactionEdit_NAME");
        Assert.Equal("Ukraine", Text("KeyboardValue"));
        // Clears the preset name, types BLUE and saves. The finally block renames the faction back
        // to its starting name.
        foreach (var key in new[] { "KeyboardClear", "Key_B", "Key_L", "Key_U", "Key_E", "KeyboardSave" }) Press(key);
        try
        {
            Assert.Equal("BLUE", MilsimTeam.Team1.DisplayName());
            Assert.Equal("<b>BLUE</b>", Text("FactionCardName_Team1"));
        }
        finally { MilsimFactions.RenameFaction(MilsimTeam.Team1, "Ukraine", out _); }
    }

    [Fact]
    public void TheRulesBoardTurnsTicketsOnAndSetsTheirNumberOnTheNumericKeyboard()
    {
        bool wasOn = MilsimRules.RespawnTokensEnabled;
        int tickets = MilsimRules.RespawnTokensPerTeam;
        OpenHome();
        Press("Workspace_Host");
        Press("SetupRules");
        Press("HostRuleTab_MATCH");
        try
        {
            // If tickets were already on, one press turns them off first, so the next press is
            // always an off-to-on change.
            if (wasOn) Press("RuleLives_Toggle");
            Press("RuleLives_Toggle");
            Assert.True(MilsimRules.RespawnTokensEnabled);
            Press("RuleTickets_Value");
            // Clear, then 1 and 2, then Save, which must set twelve tickets per team.
            foreach (var key in new[] { "KeyboardClear", "Key_1", "Key_2", "KeyboardSave" }) Press(key);
            Assert.Equal(12, MilsimRules.RespawnTokensPerTeam);
        }
        finally
        {
            MilsimModule.SetRespawnTokensEnabled(wasOn, out _);
            MilsimModule.SetRespawnTokens(tickets, out _);
        }
    }

    [Fact]
    public void BackAfterTheKeyboardSavesOrCancelsLeavesThePageItReturnedTo()
    {
        OpenHome();
        Press("Workspace_Host");
        Press("SetupRules");
        // The same route is run for both ways of closing the keyboard. After either Save or
        // Cancel, a single Back must land on the SETUP page rather than on the rules tab or the
        // keyboard.
        foreach (var close in new[] { "KeyboardSave", "Button_CANCEL" })
        {
            Press("HostRuleTab_MATCH");
            Press("RuleHold_Value");
            Press(close);
            Press("Back");
            Assert.Equal("<b>SETUP</b>", Text("PageTitle"));
            Press("SetupRules");
        }
    }

    [Fact]
    public void TheGeneralSettingsCycleTheMedicalMenuBindingRoundToWhereItStarted()
    {
        OpenHome();
        Press("SettingsGear");
        Press("SettingsGeneral");
        string first = Modules.Medical.MedicalQuickMenuBinding.DescribeBinding();
        var seen = new List<string> { first };
        // Starting value plus four presses gives five readings. The first four must all differ and
        // the fifth must equal the first, so the binding cycles through exactly four choices.
        for (int i = 0; i < 4; i++)
        {
            Press("SetCycle_MEDICAL MENU BUTTON");
            seen.Add(Modules.Medical.MedicalQuickMenuBinding.DescribeBinding());
        }
        Assert.Equal(4, seen.Take(4).Distinct().Count());
        Assert.Equal(first, seen[4]);
    }

    [Fact]
    public void APlayerFlagPickedFromTheGameplaySettingsBecomesTheLocalFlag()
    {
        OpenHome();
        Press("SettingsGear");
        Press("SettingsGameplay");
        Press("ActBtn_YOUR PLAYER FLAG");
        // Picks the flag row for "ua" at index 1. The finally block picks the row at index 0, and
        // the check after it expects the local flag code to be the empty string again.
        Press("FlagPick_ua_1");
        try { Assert.Equal("ua", PlayerFlags.LocalFlagCode); }
        finally { Press("FlagPick__0"); }
        Assert.Equal("", PlayerFlags.LocalFlagCode);
    }

    [Theory]
    [InlineData("SettingsAudio", "Toggle_AMBIENT WIND", "Toggle_AMBIENT WIND")]
    [InlineData("SettingsAudio", "SetPlus_WIND VOLUME", "SetMinus_WIND VOLUME")]
    [InlineData("SettingsEnvironment", "SetMinus_CRATER SIZE x", "SetPlus_CRATER SIZE x")]
    [InlineData("SettingsGameplay", "Toggle_EXPLOSION EFFECTS", "Toggle_EXPLOSION EFFECTS")]
    [InlineData("SettingsGeneral", "Toggle_VISUAL FEEDBACK", "Toggle_VISUAL FEEDBACK")]
    [InlineData("SettingsVisual", "Toggle_Show Gun Slings", "Toggle_Show Gun Slings")]
    public void EachSettingsCategoryRowChangesItsModulesSetting(string category, string row, string undo)
    {
        // Maps each row to a reader of the module setting it should change. The value is boxed as
        // object so booleans and numbers compare the same way. For toggles the undo is a second
        // press of the same toggle; for steps it is the opposite step.
        Func<object> read = row switch
        {
            "Toggle_AMBIENT WIND" => () => Modules.SoundFramework.AmbienceModule.Enabled,
            "SetPlus_WIND VOLUME" => () => Modules.SoundFramework.AmbienceModule.Volume,
            "SetMinus_CRATER SIZE x" => () => Modules.VisualFX.SnowTrails.BlastScale,
            "Toggle_EXPLOSION EFFECTS" => () => Modules.Combat.ExplosionModule.Enabled,
            "Toggle_VISUAL FEEDBACK" => () => Modules.VisualFX.VisualFXModule.Enabled,
            _ => () => Modules.Slings.GunSlingModule.Enabled,
        };
        OpenHome();
        Press("SettingsGear");
        Press(category);
        object before = read();
        Press(row);
        Assert.NotEqual(before, read());
        Press(undo);
        Assert.Equal(before, read());
    }

    [Fact]
    public void ChoosingALanguageTranslatesTheDashboard()
    {
        OpenHome();
        Press("LanguageGlobe");
        // While German is chosen, the globe shows DE and the home title is translated. The finally
        // block switches back to English, and the check after it confirms that.
        Press("Language_DE");
        try
        {
            Assert.Equal("DE", Text("LanguageGlobe_Code"));
            Press("Back");
            Assert.Equal("<b>Spiel</b>", Text("HomeContinue_Title"));
        }
        finally
        {
            Press("LanguageGlobe");
            Press("Language_EN");
        }
        Assert.Equal("EN", Text("LanguageGlobe_Code"));
    }

    [Fact]
    public void TheDashboardPageIdsMatchTheSharedPageIdsByNameAndValue()
    {
        // Reflects over DashboardView's non-public nested PageId enum. Names must match UiPageId's
        // in the same order, and each name must have the same numeric value in both enums, so
        // casting between the two keeps the page.
        var pageId = typeof(DashboardView).GetNestedType("PageId", BindingFlags.NonPublic);
        Assert.Equal(Enum.GetNames(pageId), Enum.GetNames<UiPageId>());
        foreach (var name in Enum.GetNames<UiPageId>())
            Assert.Equal((int)Enum.Parse<UiPageId>(name), (int)Enum.Parse(pageId, name));
    }
}
