/*
 * Checks the faction registry and the community flag service end to end. The first test adds,
 * edits, moves and removes a faction and checks the saved JSON; in finally it restores the
 * captured local state and saves again. The second test serves a flag image and name from a
 * replacement cloud directory and polls until both reach the client and the on-disk cache. It then
 * picks that flag as the local one and restores the previous flag and service URL afterwards.
 */
using DalvoRo.Modules.Milsim;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimFactionTests : MilsimTestBase
{
    /// <summary>
    /// Finds the saved JSON under the GalriBex user data folder that mentions the test faction.
    /// DefaultIfEmpty together with the length pattern turns "no match" into a
    /// FileNotFoundException.
    /// </summary>
    static string Registry => File.ReadAllText(Directory.GetFiles(Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex"), "*.json", SearchOption.AllDirectories)
        .Where(f => File.ReadAllText(f).Contains("\"Night Owls\"")).DefaultIfEmpty("").First() is { Length: > 0 } path ? path : throw new FileNotFoundException("no saved faction registry"));

    [Fact]
    public void AFactionIsAddedEditedPlayedOnASideAndSavedWithThePack()
    {
        var rollback = MilsimFactions.CaptureLocalRollback();
        try
        {
            Assert.True(MilsimFactions.AddFaction("Night Owls", out var result), result);
            // Names are compared without regard to case, so the lower-case duplicate is refused.
            Assert.False(MilsimFactions.AddFaction("night owls", out result));
            var id = MilsimFactions.MakeSlug("Night Owls");
            Assert.True(MilsimFactions.AddFactionToMatch(id, 2, out result), result);
            var team = MilsimFactions.GetTeam(id);
            Assert.Equal(2, MilsimFactions.GetSide(team));
            // A faction placed in the match cannot be removed until it is taken out of the match
            // again.
            Assert.False(MilsimFactions.RemoveFaction(id, out result));
            // The tag is trimmed and upper-cased, so " owl " becomes OWL, while seven characters
            // are too many.
            Assert.True(MilsimFactions.SetFactionTag(team, " owl ", out result), result);
            Assert.False(MilsimFactions.SetFactionTag(team, "TOOLONG", out result));
            Assert.True(MilsimFactions.SetTeamLimit(team, 100, out result), result);
            // A limit of 100 is clamped to 64.
            Assert.Equal(64, MilsimFactions.GetTeamLimit(team));
            Assert.True(MilsimFactions.SetFactionFlag(team, "UA", out result), result);
            Assert.True(MilsimFactions.MoveToOtherSide(team, out result), result);
            Assert.Equal(1, MilsimFactions.GetSide(MilsimFactions.GetTeam(id)));
            Assert.True(MilsimFactions.RenameFaction(MilsimFactions.GetTeam(id), "Night Owls", out result), result);
            // The flag code is stored in lower case, UA becoming ua.
            Assert.Equal(("OWL", "ua"), (MilsimFactions.GetTag(MilsimFactions.GetTeam(id)), MilsimFactions.GetFlagCode(MilsimFactions.GetTeam(id))));
            Assert.Contains("\"OWL\"", Registry);

            Assert.True(MilsimFactions.RemoveFactionFromMatch(id, out result), result);
            Assert.True(MilsimFactions.RemoveFaction(id, out result), result);
            Assert.Null(MilsimFactions.GetById(id));
        }
        finally { rollback(); MilsimLoadouts.SaveFactionRegistry(); }
    }

    [Fact]
    public void ACommunityFlagIsFetchedFromTheServiceCachedAndChosenAsThePlayersFlag()
    {
        const string code = "f0a1b2c3";
        using var cloud = new CloudReplacement();
        var data = cloud.Data;
        Directory.CreateDirectory(Path.Combine(data, "flags"));
        var image = new Texture2D(64, 32);
        image.SetPixels(Enumerable.Repeat(new Color(1f, 0f, 0f, 1f), 64 * 32).ToArray());
        File.WriteAllBytes(Path.Combine(data, "flags", code + ".png"), ImageConversion.EncodeToPNG(image).ToArray());
        File.WriteAllText(Path.Combine(data, "flags", code + ".txt"), "Test Banner");
        string previous = PlayerFlags.LocalFlagCode;
        try
        {
            MilsimFlags.ConfigureCommunityService(cloud.Url);
            // Polls up to 400 times at 25 ms each, about 10 s in all, stepping one frame each
            // time.
            for (int i = 0; i < 400 && MilsimFlags.GetFlagName(code) != "Test Banner"; i++) { Thread.Sleep(25); Host.Program.RunFrames(1); }
            Assert.Equal("Test Banner", MilsimFlags.GetFlagName(code));
            // The name arrives before the image, so the texture is still null at this point.
            Assert.Null(MilsimFlags.GetTexture(code));
            Texture2D texture = null;
            for (int i = 0; i < 400 && (texture = MilsimFlags.GetTexture(code)) == null; i++) { Thread.Sleep(25); Host.Program.RunFrames(1); }
            Assert.Equal((64, 32), (texture.width, texture.height));
            var cache = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "Flags");
            Assert.True(File.Exists(Path.Combine(cache, code + ".png")));
            Assert.Contains(code, File.ReadAllText(Path.Combine(cache, "community-catalog.json")));

            Assert.False(PlayerFlags.SetLocalFlag("zz-unknown", out var result));
            Assert.True(PlayerFlags.SetLocalFlag(code, out result), result);
            Assert.Equal("Your flag: Test Banner", result);
        }
        finally
        {
            PlayerFlags.SetLocalFlag(previous, out _);
            // Points the flag service back at the cloud sync module's URL.
            MilsimFlags.ConfigureCommunityService(DalvoRo.Modules.CloudSync.GalriBexCloudSyncModule.ServiceUrl);
        }
    }
}
