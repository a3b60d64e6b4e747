using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// The mod keeps its state in statics, as it does inside the game, so one start serves every test:
/// the start's own program (stubs/Host) creates the mod, applies its patches and loads a level.
/// </summary>
public sealed class HostFixture
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "dalvoro-tests-" + Environment.ProcessId);
    public DalvoRo.Core Core { get; }

    public HostFixture()
    {
        if (Directory.Exists(Root)) Directory.Delete(Root, true);
        Host.Program.SetPreference(Root, "GalriBex_CloudSync", "ServiceUrl", "https://127.0.0.1:9");
        Core = Host.Program.Start(Root, "Test Range");
    }
}

[CollectionDefinition("host")]
public sealed class HostCollection : ICollectionFixture<HostFixture> { }
