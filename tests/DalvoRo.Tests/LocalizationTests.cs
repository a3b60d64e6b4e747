/*
 * Switches through every language the localization module offers and checks each one's translation
 * of a single key and the code written to the preferences file. It then checks that Russian adds
 * fallback fonts carrying Cyrillic glyphs, both to a tracked text and to the global settings.
 */
using DalvoRo.Modules.Localization;
using Il2CppTMPro;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class LocalizationTests(HostFixture host)
{
    /// <summary>
    /// Reads the choice back from the host's preferences file, so each assertion sees what was
    /// written to disk.
    /// </summary>
    static string SavedLanguage() =>
        System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(HostFixture.Root, "UserData", "MelonPreferences.json")))!
            ["GalriBex_Localization"]!["Language"]!.GetValue<string>();

    [Fact]
    public void EachLanguageTranslatesAndTheSwitchIsSavedAndGivesTrackedTextsACyrillicFallback()
    {
        var text = new GameObject("LocalizationProbe").AddComponent<TextMeshProUGUI>();
        text.font = TMP_FontAsset.CreateFontAsset(new Font("Game UI"));
        LocalizationText.Prepare(text, "Ready Room");
        try
        {
            // Indexed in step with GalriBexLanguages.All, so the order of this array must match
            // that list.
            string[] expected = { "Ready Room", "Комната готовности", "Кімната готовності", "Salle de préparation", "Bereitschaftsraum" };
            for (int i = 0; i < GalriBexLanguages.All.Length; i++)
            {
                LocalizationModule.SetLanguage(GalriBexLanguages.All[i]);
                Assert.Equal(expected[i], LocalizationModule.T("Ready Room"));
                Assert.Equal(GalriBexLanguages.Code(GalriBexLanguages.All[i]), SavedLanguage());
            }
            LocalizationModule.SetLanguage(GalriBexLanguage.Russian);
            Assert.True(LocalizationFont.Available, LocalizationFont.FailureReason);
            Assert.Contains(text.font.fallbackFontAssetTable, f => f.HasCharacter('Я', false, false));
            Assert.Contains(TMP_Settings.fallbackFontAssets, f => f.HasCharacter('ї', false, false));
        }
        finally
        {
            LocalizationModule.SetLanguage(GalriBexLanguage.English);
            UnityEngine.Object.Destroy(text.gameObject);
        }
    }
}
