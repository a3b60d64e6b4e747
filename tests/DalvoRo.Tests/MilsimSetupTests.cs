/*
 * Covers team map markers and saved match setups. Markers are visible only to the placer's team,
 * are rate-limited, can be cleared by their owner and expire by themselves. Setups are saved,
 * autosaved as "Last Setup", loaded, deleted and imported from cloud JSON, all kept in one
 * match-setups.json file under the user data directory.
 */
using DalvoRo.Modules.Milsim;
using MelonLoader.Utils;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimSetupTests : MilsimTestBase
{
    [Fact]
    public void MarkersAreTeamOnlyLimitedInRateClearedByTheirOwnerAndExpire()
    {
        // A marker needs a team first.
        Assert.False(MilsimModule.PlaceMapMarker(MilsimMarkerKind.Attack, out var result));
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.PlaceMapMarker(MilsimMarkerKind.Attack, out result), result);
        var marker = Assert.Single(MilsimModule.MapMarkers);
        Assert.Equal(MilsimMarkerKind.Attack, marker.Kind);
        Assert.True(MilsimModule.CanSeeMapMarker(marker, MilsimTeam.Team1));
        Assert.False(MilsimModule.CanSeeMapMarker(marker, MilsimTeam.Team2));
        // A second marker within about 3 seconds is refused.
        Assert.False(MilsimModule.PlaceMapMarker(MilsimMarkerKind.Defend, new Vector3(5f, 0f, 5f), out result));
        Assert.Equal("Marker placed too recently", result);
        // The Caution kind is refused for its type even though the rate limit is still in force.
        // So the type check comes before the rate check.
        Assert.False(MilsimModule.PlaceMapMarker(MilsimMarkerKind.Caution, new Vector3(5f, 0f, 5f), out result));
        Assert.Equal("Choose a valid marker type", result);
        // Waiting 3 seconds and 5 frames clears the rate limit but not the marker, which is then
        // removed by its owner.
        Host.Program.RunFrames(90 * 3 + 5);
        Assert.True(MilsimModule.ClearOwnMapMarkers(out result), result);
        Assert.Empty(MilsimModule.MapMarkers);

        Assert.True(MilsimModule.PlaceMapMarker(MilsimMarkerKind.Enemy, new Vector3(5f, 0f, 5f), out result), result);
        // A marker left alone is gone within 301 seconds.
        Host.Program.RunFrames(90 * 301);
        Assert.Empty(MilsimModule.MapMarkers);
    }

    [Fact]
    public void ASetupIsSavedLoadedAutoSavedAndImportedFromTheCloudIntoTheSetupsFile()
    {
        var file = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim", "match-setups.json");
        MoveTo(12f, 0f, 0f);
        Assert.True(MilsimModule.AddPointHere(out var result), result);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.SaveMatchTemplate("Test Setup", out result), result);
        // After 200 frames an autosave called "Last Setup" exists and has the one objective.
        Host.Program.RunFrames(200);
        Assert.Contains(MilsimModule.GetMatchTemplateSummaries(), s => s.Name == "Last Setup" && s.Objectives == 1);
        Assert.Contains("Test Setup", File.ReadAllText(file));

        MilsimModule.RemovePoint(MilsimModule.Points[0], out _);
        MilsimModule.RemoveRespawn(MilsimModule.Respawns[0], out _);
        // The lower-case name still loads "Test Setup", so name lookup ignores case. Loading
        // brings back the point at X 12 and its respawn.
        Assert.True(MilsimModule.LoadMatchTemplate("test setup", out result), result);
        var point = Assert.Single(MilsimModule.Points);
        Assert.Equal(12f, point.X);
        Assert.Single(MilsimModule.Respawns);
        Assert.False(MilsimModule.LoadMatchTemplate("Missing", out result));
        // The autosave entry cannot be deleted by name.
        Assert.False(MilsimModule.DeleteMatchTemplate("Last Setup", out result));

        // A cloud payload with version 2 is refused. Version 1 is accepted, and each template is
        // stored with "Cloud - " before its name.
        Assert.False(MilsimModule.ImportCloudMatchTemplates("{\"version\":2,\"templates\":[]}", out result));
        Assert.True(MilsimModule.ImportCloudMatchTemplates(
            "{\"version\":1,\"templates\":[{\"name\":\"Hill\",\"scene\":\"Test Range\",\"objectives\":[{\"name\":\"Top\",\"x\":1,\"y\":0,\"z\":2,\"levelName\":\"Test Range\"}]}]}", out result), result);
        Assert.Equal("1 cloud game(s) ready", result);
        Assert.Contains(MilsimModule.GetMatchTemplateSummaries(), s => s.Name == "Cloud - Hill" && s.Objectives == 1);
        Assert.Contains("Cloud - Hill", File.ReadAllText(file));
        Assert.True(MilsimModule.DeleteMatchTemplate("Test Setup", out result), result);
        Assert.True(MilsimModule.DeleteMatchTemplate("Cloud - Hill", out result), result);
        // Deleting the saved setups removes them from the file as well as from the list.
        Assert.DoesNotContain("Test Setup", File.ReadAllText(file));
    }
}
