/*
 * Checks the crew-served platforms. A developer-only debug mortar is aimed, loaded, fired and
 * resupplied. Without developer access it is not spawned. A level object missing a marker is
 * refused. The shipped definition parses, and single edits to it are refused. Tests drive the
 * scene through host console commands and read the sight's TextMesh, and each one restores what it
 * changed in finally.
 */
using DalvoRo.Modules.Developer;
using DalvoRo.Modules.Platforms;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class PlatformTests(HostFixture host)
{
    /// <summary>The developer's coded platform id, signed in on the Steam stand-in.</summary>
    internal const ulong CodedDeveloperId = 76561198827148087UL;

    /// <summary>
    /// Reads the text on the first sight display, which holds the azimuth, elevation, stock and
    /// range readouts.
    /// </summary>
    static string Sight() => GameObject.Find("SBP_Sight_0").GetComponent<TextMesh>().text;

    static void Run(params string[] lines) { foreach (var line in lines) Host.Program.Run(line); }

    [Fact]
    public void TheReferenceMortarIsSpawnedSatAtAimedLoadedFiredAndResupplied()
    {
        HostFixture.BeginBehindTheLock();
        // The developer id must be set before spawning, because spawning needs developer access.
        Steamworks.SteamSignIn.Id = CodedDeveloperId;
        try
        {
            Run("floor 0", "frames 60");
            DeveloperSimulationModule.SetModeEnabled(true);
            Assert.StartsWith("Debug mortar spawned", PlatformDebug.Spawn());
            // Away from the gunner's seat the wheels turn nothing.
            Run("grab SBP_Wheel_Traverse", "turn 100 90 SBP_Wheel_Traverse", "release", "frames 30");
            Assert.StartsWith("AZ 0  EL 1067 mils", Sight());
            // Moving to the gunner's position lets the wheels work. Elevation now reads 1511 mils
            // and azimuth reads a non-zero value.
            Run("move -0.45 -0.1 1.9", "frames 60",
                "grab SBP_Wheel_Elevation", "turn 800 450 SBP_Wheel_Elevation",
                "grab SBP_Wheel_Traverse", "turn 100 90 SBP_Wheel_Traverse", "release", "frames 30");
            Assert.Matches(@"^AZ [1-9][0-9]*  EL 1511 mils", Sight());
            Assert.Contains("STOCK 16", Sight());

            Assert.StartsWith("Round spawned", PlatformDebug.Round());
            // Loading one round takes it from the stock, so 16 becomes 15.
            Run("put SBP_Loader_0 Debug 82mm round", "frames 60");
            Assert.Contains("STOCK 15", Sight());
            // 1500 frames give the round time to fly and land. The event line then reports an 8 m
            // explosion, and the sight shows a non-zero range.
            Run("frames 1500");
            Assert.Contains("EXPLOSION  REFERENCE 82MM MORTAR  radius 8.0 m", DeveloperSimulationModule.GetLastEventLine());
            Assert.Matches(@"RNG [1-9]\d*m", Sight());

            PlatformDebug.Round();
            // A round put on the baseplate returns to the stock, taking it back to 16.
            Run("put Baseplate Debug 82mm round", "frames 30");
            Assert.Contains("STOCK 16", Sight());
        }
        finally
        {
            PlatformDebug.RemoveAll();
            DeveloperSimulationModule.SetModeEnabled(false);
            UnityEngine.Object.Destroy(GameObject.Find("Floor"));
            // A different id is signed in, so later tests, such as the one that expects developer
            // access to be unavailable, do not keep developer access.
            Steamworks.SteamSignIn.Id = 76561198000000001UL;
            Run("move 0 0 0", "frames 2");
        }
    }

    [Fact]
    public void WithoutDeveloperAccessNoMortarIsSpawned()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.RunFrames(60);
        Assert.Equal("Platforms/developer access is unavailable", PlatformDebug.Spawn());
        Assert.Null(GameObject.Find("SB debug crew-served platform"));
    }

    [Fact]
    public void ALevelPlatformNamedByItsDefinitionMarkerIsRefusedWhenAMarkerIsMissing()
    {
        HostFixture.BeginBehindTheLock();
        // The object only has its definition marker as a child, so the gunner-seat marker the
        // definition needs is missing.
        var root = new GameObject("Level mortar");
        new GameObject("SBP_Definition_reference_mortar").transform.SetParent(root.transform, false);
        var output = new StringWriter();
        var previous = Console.Out;
        // Console output is captured while frames run, because the refusal is only reported there.
        // The original writer is restored even if frames throw.
        Console.SetOut(output);
        try { Host.Program.RunFrames(1000); }
        finally { Console.SetOut(previous); UnityEngine.Object.Destroy(root); }
        Assert.Contains("Level mortar | MARKER_MISSING: component 'gunner_seat' requires 'SBP_Seat_Gunner'", output.ToString());
        // The refused object is not registered.
        Assert.Equal(0, PlatformRegistry.Count);
    }

    [Theory]
    [InlineData("\"fuze\": \"impact\"", "\"fuze\": \"timed\"", "PROFILE:")]
    [InlineData("\"charge\": 1,", "\"charge\": 3,", "CHARGE:")]
    [InlineData("{ \"id\": \"breech\", \"type\": \"loader\"", "{ \"id\": \"breech\", \"type\": \"indirect\"", "DUPLICATE:")]
    [InlineData("\"units\": \"mils\"", "\"units\": \"mils\", \"colour\": 1", "FIELD:")]
    [InlineData("\"role\": \"gunner\", \"radius\": 0.9", "\"role\": \"loader\", \"radius\": 0.9", "BINDING:")]
    public void TheShippedDefinitionParsesAndBrokenOnesAreRefused(string from, string to, string error)
    {
        string json;
        using (var stream = typeof(PlatformRegistry).Assembly.GetManifestResourceStream("DalvoRo.Resources.Platforms.json"))
        using (var reader = new StreamReader(stream!))
            json = System.Text.Json.JsonDocument.Parse(reader.ReadToEnd()).RootElement[0].GetRawText();
        Assert.True(PlatformDefinitions.TryParse(json, out _, out var none), none);
        // The text being replaced must be present; otherwise Replace would change nothing and the
        // refusal would be checked on the unchanged definition.
        Assert.Contains(from, json);
        Assert.False(PlatformDefinitions.TryParse(json.Replace(from, to), out _, out var refused));
        // Each edit names its own error prefix. A charge of 3 gives CHARGE:, a reused id gives
        // DUPLICATE:, and an extra colour field gives FIELD:.
        Assert.StartsWith(error, refused);
    }
}
