/*
 * Checks the diagnostics output under the user-data GalriBex Diagnostics folder. Telemetry is
 * written with secrets redacted and exported as a zip bug bundle, repeated warnings are collapsed
 * into a summary, and rig bounds, memory reclaim, weapon-visibility capture and shot statistics
 * each leave their own event. The files are written on a background thread, so Pump runs single
 * frames in real time until a condition holds, for at most ten seconds, and the files are read
 * only after it returns.
 */
using System.IO.Compression;
using DalvoRo.Modules.Diagnostics;
using MelonLoader.Utils;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class DiagnosticsTests
{
    /// <summary>
    /// Computed once from MelonLoader's user-data directory and shared by all the facts.
    /// </summary>
    static readonly string Folder = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Diagnostics");

    public DiagnosticsTests(HostFixture host) => HostFixture.BeginBehindTheLock();

    /// <summary>Runs frames in real time until the condition holds (the telemetry writer is a background thread).</summary>
    static void Pump(Func<bool> done)
    {
        // Sleeping 20 ms between frames gives the background writer wall-clock time. The deadline
        // assert fails the test instead of letting the loop run forever.
        for (var until = DateTime.UtcNow.AddSeconds(10); !done(); Thread.Sleep(20))
        {
            Assert.True(DateTime.UtcNow < until, "timed out");
            Host.Program.RunFrames(1);
        }
    }

    static string Events() => File.ReadAllText(Path.Combine(Folder, "events.jsonl"));

    [Fact]
    public void TelemetryFilesAreWrittenRedactedAndExportedAsABugBundle()
    {
        // The detail carries an authorization token and a password value. The password must appear
        // neither in events.jsonl nor in the exported copy.
        DiagnosticsTelemetry.Event("test", "credential_probe", "info", "authorization=Bearer abc.def password=hunter2");
        Pump(() => new[] { "events.jsonl", "snapshot.json", "environment.json", "performance.jsonl" }.All(f => File.Exists(Path.Combine(Folder, f))) && Events().Contains("credential_probe"));
        Assert.DoesNotContain("hunter2", Events());
        Assert.Contains("RUNTIME_ENVIRONMENT", Events());

        string bundles = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "BugBundles");
        // Zips already present are counted so the new export shows up as exactly one more.
        int before = Directory.Exists(bundles) ? Directory.GetFiles(bundles, "GalriBex-*.zip").Length : 0;
        DiagnosticBundleExport.Request();
        Pump(() => DiagnosticBundleExport.Status.StartsWith("ZIP saved") && Directory.GetFiles(bundles, "GalriBex-*.zip").Length == before + 1);
        // The newest zip by last write time is taken as the one just exported.
        using var zip = ZipFile.OpenRead(Directory.GetFiles(bundles, "GalriBex-*.zip").OrderBy(File.GetLastWriteTimeUtc).Last());
        // Entry names are sorted, so the bundle must contain exactly these six files, whatever
        // order they were written in.
        Assert.Equal(new[] { "environment.json", "events.jsonl", "log-noise.json", "manifest.json", "performance.jsonl", "snapshot.json" }, zip.Entries.Select(e => e.FullName).Order());
        using var events = new StreamReader(zip.GetEntry("events.jsonl").Open());
        string exported = events.ReadToEnd();
        Assert.Contains("credential_probe", exported);
        Assert.DoesNotContain("hunter2", exported);
    }

    [Fact]
    public void RepeatsOfOneEventWithinTheWindowAreSuppressedAndCountedAtTheFlush()
    {
        // A random eight-character suffix keeps this test's lines apart from older lines in the
        // same events file.
        string code = "DIAGNOSTIC_TEST_" + Guid.NewGuid().ToString("N")[..8].ToUpperInvariant();
        for (int i = 0; i < 3; i++) DiagnosticLog.Warning("Test", "repeat", code, "attempt=" + i);
        // Shutdown flushes the log. Three identical warnings must become two lines: the first
        // attempt, then a summary with suppressed=2 total=3.
        DiagnosticLog.Shutdown();
        Pump(() => Events().Contains("DIAGNOSTIC_REPEATS") && Events().Contains("event=Test|repeat|" + code));
        var lines = File.ReadAllLines(Path.Combine(Folder, "events.jsonl")).Where(l => l.Contains(code)).ToList();
        Assert.Equal(2, lines.Count);
        Assert.Contains("attempt=0", lines[0]);
        Assert.Contains("suppressed=2 total=3", lines[1]);
    }

    [Fact]
    public void AnExtremeRigPositionIsReportedAsOutOfBounds()
    {
        try
        {
            // Moves the rig 5000 m along x. The finally block moves it back to the origin even if
            // the event never arrives.
            Host.Program.Run("move 5000 0 0");
            Pump(() => Events().Contains("rig_out_of_bounds_signal"));
        }
        finally { Host.Program.Run("move 0 0 0"); }
    }

    [Fact]
    public void AManualMemoryReclaimRunsAPassAndReportsIt()
    {
        MemoryReclaimModule.ForceReclaim("manual_test");
        Pump(() => MemoryReclaimModule.LastResult.StartsWith("manual_test:"));
        Assert.Contains("memory_reclaimed", Events());
    }

    [Fact]
    public void AWeaponVisibilityIncidentStartsAnAutomaticCapture()
    {
        WeaponVisibilityDiagnostics.EnableForIncident("test_incident");
        Pump(() => Events().Contains("test_incident"));
        // The capture must also have installed a Harmony prefix on NetworkAssetSpawner.Spawn under
        // the weapon-visibility owner id.
        Assert.Contains(HarmonyLib.Harmony.GetPatchInfo(typeof(LabFusion.RPC.NetworkAssetSpawner).GetMethod("Spawn")).Prefixes, p => p.owner == "GalriBex.Diagnostics.WeaponVisibility");
    }

    [Fact]
    public void ShotsFiredInAMatchOnATeamAreCountedAndSaved()
    {
        // Leaving any team first means the next shots are fired in an active match without a team.
        DalvoRo.Modules.Milsim.MilsimModule.LeaveTeam(out _);
        Assert.True(DalvoRo.Modules.Milsim.MilsimModule.SetSessionActive(true, out string started), started);
        try
        {
            int before = GameplayStatisticsModule.ShotsFired;
            Host.Program.Run("gun");
            Host.Program.Run("fire 2");
            // Without a team, shots must not be counted.
            Assert.Equal(before, GameplayStatisticsModule.ShotsFired);

            var team = DalvoRo.Modules.Milsim.MilsimFactions.ActiveTeams.First();
            Assert.True(DalvoRo.Modules.Milsim.MilsimModule.JoinTeam(team, out string joined), joined);
            Host.Program.Run("fire 3");
            // Once joined to the first active team, three shots must add exactly three.
            Assert.Equal(before + 3, GameplayStatisticsModule.ShotsFired);
            // The totals are saved on the 30-second interval and at shutdown.
            GameplayStatisticsModule.Shutdown();
            // The preferences file must hold the new total as a JSON field right after Shutdown.
            Assert.Contains("\"ShotsFired\": " + (before + 3), File.ReadAllText(Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.json")));
        }
        finally
        {
            DalvoRo.Modules.Milsim.MilsimModule.SetSessionActive(false, out _);
            DalvoRo.Modules.Milsim.MilsimModule.LeaveTeam(out _);
        }
    }
}
