/*
 * Checks what the start left in the host fixture's output: every module initialised, no update
 * failed, the test level loaded, and the lock was still on after the start. The second test runs
 * the shared BeginBehindTheLock helper on its own.
 */
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class StartTests(HostFixture host)
{
    [Fact]
    public void TheStartInitialisesEveryModuleAndRunsFramesBehindTheAccessLock()
    {
        Assert.Contains("MOD_INITIALIZATION_COMPLETED", host.StartOutput);
        Assert.DoesNotContain("INITIALIZATION_FAILED", host.StartOutput);
        Assert.DoesNotContain("UPDATE_FAILED", host.StartOutput);
        Assert.Contains("[Host] level loaded: Test Range", host.StartOutput);
        Assert.True(host.LockedAfterStart);
    }

    [Fact]
    public void AnAppliedReleasedListWithASignedInPlayerLiftsTheLock()
    {
        HostFixture.BeginBehindTheLock();
    }
}
