using DalvoRo.Modules.Admin;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// The mod keeps its state in statics, as it does inside the game, so one start serves every test:
/// the start's own program (stubs/Host) creates the mod, applies its patches, loads a level and runs
/// its first frames, whose output and lock state are kept for the start's test.
/// </summary>
public sealed class HostFixture
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalvoro-tests-" + Environment.ProcessId);
    public string StartOutput { get; }
    public bool LockedAfterStart { get; }

    public HostFixture()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Host.Program.SetPreference(Root, "GalriBex_CloudSync", "ServiceUrl", "https://127.0.0.1:9");
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Host.Program.Start(Root, "Test Range");
            Host.Program.RunFrames(30);
        }
        finally { Console.SetOut(previous); }
        StartOutput = output.ToString();
        LockedAfterStart = AccessControlModule.LocalBlocked;
    }

    /// <summary>
    /// Tests of gated jobs begin behind the access lock through the mod's own call: the player signs
    /// in and the test applies a released public access list, as the cloud's list would.
    /// </summary>
    public static void BeginBehindTheLock()
    {
        if (!AccessControlModule.LocalBlocked) return;
        Steamworks.SteamSignIn.Id = 76561198000000001UL;
        AccessControlModule.ApplyList(new AccessControlModule.AccessList
        {
            Version = AccessControlModule.ListVersion + 1, Released = true, ReleaseStage = "public", UpdatedAt = DateTime.UtcNow.ToString("O"),
        }, "test", false);
        Host.Program.RunFrames(120);
        Assert.False(AccessControlModule.LocalBlocked, AccessControlModule.LocalDecisionCode);
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
