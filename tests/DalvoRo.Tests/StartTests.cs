using DalvoRo.Modules.Admin;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class StartTests
{
    [Fact]
    public void TheStartInitialisesEveryModuleAndRunsFramesBehindTheAccessLock()
    {
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try { Host.Program.RunFrames(30); }
        finally { Console.SetOut(previous); }

        Assert.True(AccessControlModule.LocalBlocked);
        Assert.DoesNotContain("UPDATE_FAILED", output.ToString());
        Assert.True(File.Exists(Path.Combine(HostFixture.Root, "UserData", "MelonPreferences.json")));
    }
}
