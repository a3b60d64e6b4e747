/*
 * Drives the gun sling module with the local rig's right hand. Each test starts behind the lock,
 * grabs spawned guns, presses the add or remove action and reads the status text. Dispose clears
 * the slings, empties the hand and destroys every gun that was grabbed.
 */
using DalvoRo.Modules.Slings;
using GameHost;
using Il2CppSLZ.Marrow;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class SlingTests : IDisposable
{
    readonly List<Gun> _guns = new();

    public SlingTests() => HostFixture.BeginBehindTheLock();

    public void Dispose()
    {
        // Slings are cleared before their guns are destroyed, and frames then run so the
        // destruction takes effect before the next test.
        GunSlingModule.ClearLocal();
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        foreach (Gun gun in _guns) UnityEngine.Object.Destroy(gun.gameObject);
        Host.Program.RunFrames(30);
    }

    Gun Grab()
    {
        Host.Program.Run("gun");
        // The host's gun command leaves the gun in the right hand, so the attached object leads
        // back to its Gun.
        Gun gun = GameWorld.LocalRig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
        _guns.Add(gun);
        return gun;
    }

    static string Press(bool add)
    {
        Host.Program.RunFrames(30); // presses closer than a quarter second apart are ignored
        GunSlingModule.HeldAction(add);
        Host.Program.RunFrames(2);
        return GunSlingModule.Status;
    }

    [Fact]
    public void SlingsGoOnHeldGunsUpToFourAndComeOff()
    {
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        Assert.Equal("No gun in hand. Grab a gun first.", Press(true));
        Grab();
        Assert.Equal("Sling added", Press(true));
        Assert.Equal("This gun already has a sling", Press(true));
        // Three more guns bring the count of slung guns to four.
        for (int i = 0; i < 3; i++) { Grab(); Assert.Equal("Sling added", Press(true)); }
        Grab();
        // A fifth gun is refused while four slings are in use, and it has no sling to remove.
        Assert.Equal("4 slings already in use. Remove one first.", Press(true));
        Assert.Equal("This gun has no sling", Press(false));
        // Putting the first gun back in hand lets its sling be removed.
        GameWorld.LocalRig.physicsRig.rightHand.AttachObject(_guns[0].triggerGrip.gameObject);
        Assert.Equal("Sling removed", Press(false));
    }

    [Fact]
    public void AnIssuedLoadoutGunIsSlungAfterAMoment()
    {
        GunSlingModule.SetAutoLoadout(true);
        try
        {
            Gun gun = Grab();
            GunSlingModule.OnLoadoutGunIssued(gun.gameObject);
            Host.Program.RunFrames(90);
            // The sling comes between 90 and 210 frames after the gun is issued, not at once.
            Assert.NotEqual("Sling added to loadout gun", GunSlingModule.Status);
            Host.Program.RunFrames(120);
            Assert.Equal("Sling added to loadout gun", GunSlingModule.Status);
        }
        finally { GunSlingModule.SetAutoLoadout(false); }
    }
}
