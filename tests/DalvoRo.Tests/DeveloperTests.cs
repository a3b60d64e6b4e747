/*
 * Checks the developer simulation end to end. With the coded developer sign-in, it draws shot
 * paths and explosion lines, cycles a palette that is saved to preferences and a retention time,
 * pauses during cinematic mode, and obeys the path switch, clearing and freezing. Without that
 * sign-in it refuses to turn on. The first test saves the palette and retention, restores them and
 * the sign-in id in its finally block, and runs 60 frames after each id change so the change takes
 * effect.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.Developer;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class DeveloperTests(HostFixture host)
{
    [Fact]
    public void TheSimulationDrawsShotsAndExplosionsCyclesItsPaletteAndRetentionAndClears()
    {
        HostFixture.BeginBehindTheLock();
        Steamworks.SteamSignIn.Id = PlatformTests.CodedDeveloperId;
        var palette = DeveloperSimulationModule.PaletteId;
        var retention = DeveloperSimulationModule.RetentionSeconds;
        try
        {
            Host.Program.RunFrames(60);
            Assert.Equal("DEV ACCOUNT", DeveloperSimulationModule.GetAccessLabel());
            DeveloperSimulationModule.SetModeEnabled(true);
            foreach (var line in new[] { "gun", "fire 3", "explode 0 0 6 5", "frames 5" }) Host.Program.Run(line);
            // Three shots fill 3 of the 96 path slots. Lines only need a count of at least one out
            // of 256.
            Assert.Matches(@"^LIVE  •  3/96 PATHS  •  [1-9]\d*/256 LINES", DeveloperSimulationModule.GetStatusLine());
            Assert.Contains("EXPLOSION  EXPLOSION  radius 5.0 m  power 100", DeveloperSimulationModule.GetLastEventLine());

            DeveloperSimulationModule.CyclePalette();
            DeveloperSimulationModule.CycleRetention();
            Assert.Equal(DeveloperPalettes.Next(palette), DeveloperSimulationModule.PaletteId);
            // The new palette must also be written to MelonPreferences.json under the module's
            // category as its integer value.
            Assert.Equal((int)DeveloperSimulationModule.PaletteId, System.Text.Json.Nodes.JsonNode.Parse(File.ReadAllText(Path.Combine(HostFixture.Root, "UserData", "MelonPreferences.json")))!
                ["GalriBex_DeveloperSimulation"]!["Palette"]!.GetValue<int>());
            // Retention steps 6 → 15 → 30 → 6 seconds, and any other starting value is expected to
            // go to 6.
            Assert.Equal(retention == 6 ? 15 : retention == 15 ? 30 : 6, DeveloperSimulationModule.RetentionSeconds);

            GalriBexRuntime.SetCinematicMode(true);
            Host.Program.RunFrames(2);
            Assert.StartsWith("PAUSED  •  CINEMATIC MODE", DeveloperSimulationModule.GetStatusLine());
            GalriBexRuntime.SetCinematicMode(false);
            Host.Program.RunFrames(2);
            // Leaving cinematic mode must show live again, with no paths and no lines left.
            Assert.StartsWith("LIVE  •  0/96 PATHS  •  0/256 LINES", DeveloperSimulationModule.GetStatusLine());

            DeveloperSimulationModule.SetProjectilePathsEnabled(false);
            foreach (var line in new[] { "fire 1", "frames 2" }) Host.Program.Run(line);
            // With paths switched off, a shot adds no path.
            Assert.StartsWith("LIVE  •  0/96 PATHS", DeveloperSimulationModule.GetStatusLine());
            DeveloperSimulationModule.SetProjectilePathsEnabled(true);
            foreach (var line in new[] { "fire 1", "frames 2" }) Host.Program.Run(line);
            DeveloperSimulationModule.ClearVisuals();
            Assert.StartsWith("LIVE  •  0/96 PATHS  •  0/256 LINES", DeveloperSimulationModule.GetStatusLine());
            Assert.Equal("Visualization cleared", DeveloperSimulationModule.GetLastEventLine());

            // Frozen, a shot draws no path; thawed, it does again.
            DeveloperSimulationModule.SetFrozen(true);
            foreach (var line in new[] { "fire 1", "frames 2" }) Host.Program.Run(line);
            Assert.StartsWith("FROZEN  •  0/96 PATHS", DeveloperSimulationModule.GetStatusLine());
            DeveloperSimulationModule.SetFrozen(false);
            foreach (var line in new[] { "fire 1", "frames 2" }) Host.Program.Run(line);
            Assert.StartsWith("LIVE  •  1/96 PATHS", DeveloperSimulationModule.GetStatusLine());
        }
        finally
        {
            // Undoes every change in turn: unfreeze, clear, leave cinematic mode and turn paths
            // back on.
            DeveloperSimulationModule.SetFrozen(false);
            DeveloperSimulationModule.ClearVisuals();
            GalriBexRuntime.SetCinematicMode(false);
            // The palette and retention are only changed by cycling, so the loops below cycle each
            // one until it is back at its saved value.
            DeveloperSimulationModule.SetProjectilePathsEnabled(true);
            while (DeveloperSimulationModule.PaletteId != palette) DeveloperSimulationModule.CyclePalette();
            while (DeveloperSimulationModule.RetentionSeconds != retention) DeveloperSimulationModule.CycleRetention();
            DeveloperSimulationModule.SetModeEnabled(false);
            GameHost.GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
            // Resets the sign-in id to a fixed value, and the 60 frames after it let the change
            // take effect.
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Host.Program.RunFrames(60);
        }
    }

    [Fact]
    public void WithoutDeveloperAccessTheModeStaysOffAndThePaletteStays()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.RunFrames(60);
        var palette = DeveloperSimulationModule.PaletteId;
        // Without developer access both calls must change nothing, and the status line must
        // explain that access is missing.
        DeveloperSimulationModule.SetModeEnabled(true);
        DeveloperSimulationModule.CyclePalette();
        Assert.False(DeveloperSimulationModule.ModeEnabled);
        Assert.Equal(palette, DeveloperSimulationModule.PaletteId);
        Assert.Equal("Developer access is not available on this client", DeveloperSimulationModule.GetStatusLine());
    }
}
