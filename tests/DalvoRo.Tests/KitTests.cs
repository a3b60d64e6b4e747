/*
 * Checks carried gear in a milsim match with the MilsimTestBase helpers. SpawnSidearm installs a
 * hip-slot test gun crate and spawns one. The teleport test shows that a plain TeleportToPosition
 * leaves a held gun in hand, while deploying in a match moves the rig to the chosen respawn with
 * the gun holstered. The death test separates the issued rifle and a gun held shortly before
 * death, both deactivated, from a pickup never held, which stays.
 */
using DalvoRo.Modules.Milsim;
using DalvoRo.Modules.PlayerLifecycle;
using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Carried gear in a match: a teleport takes it along, a death retires the issued weapons.</summary>
[Collection("host")]
public sealed class KitTests : MilsimTestBase
{
    static GameObject SpawnSidearm(Vector3 at)
    {
        // The crate is installed again on each call, so either test can spawn a sidearm first.
        GameWorld.InstallCrate("Test.Sidearm", "Test Sidearm", () => GameWorld.BuildGun("Test Sidearm", GameWorld.CreateCartridge("9mm", 400f, 1f), SlotType.HIP).gameObject);
        return VehicleTests.Spawn("Test.Sidearm", at);
    }

    [Fact]
    public void AHeldSidearmIsLeftInHandOnATeleportOutsideAMatchAndHolsteredAtTheDeploymentSpotInOne()
    {
        MoveTo(-30f, 0f, 30f);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out var result), result);
        var far = MilsimModule.Respawns[^1];
        MoveTo(60f, 0f, 60f);
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        var sidearm = SpawnSidearm(RigAt + Vector3.up);
        hand.AttachObject(sidearm.GetComponent<Gun>().triggerGrip.gameObject);
        LabFusion.Extensions.RigManagerExtensions.TeleportToPosition(GameWorld.LocalRig, new Vector3(80f, 0f, 60f));
        // Outside a match the teleport leaves the gun attached to the hand.
        Assert.True(hand.m_CurrentAttachedGO);

        Assert.True(MilsimModule.SetSessionActive(true, out result), result);
        Host.Program.RunFrames(30);
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.SetOwnLoadout("Standard", out result), result);
        Assert.True(MilsimModule.SelectRespawn(far, out result), result);
        Assert.True(MilsimModule.DeploySelected(out result), result);
        // After fifteen seconds of frames, at 90 a second as these tests count time, the rig must
        // stand within 8 m of the selected respawn.
        Host.Program.RunFrames(90 * 15);
        Assert.True((RigAt - new Vector3(far.X, far.Y, far.Z)).magnitude < 8f, RigAt.ToString());
        Assert.False(hand.m_CurrentAttachedGO);
        Assert.Contains(GameWorld.LocalRig.GetComponentsInChildren<InventorySlotReceiver>(), slot => slot._slottedWeapon && slot._slottedWeapon.GetComponentInParent<Gun>().gameObject == sidearm);
    }

    [Fact]
    public void ADeathRetiresTheIssuedRifleLeftOnTheGroundAndAGunDroppedJustBeforeButNotAPickupNeverHeld()
    {
        JoinWithKitAndSpawn();
        Start();
        Host.Program.RunFrames(90 * 12);
        Gun rifle = GameWorld.LocalRig.GetComponentInChildren<Gun>();
        // The issued rifle leaves its slot and is moved away, so it lies on the ground and not on
        // the rig.
        GameWorld.LocalRig.GetComponentsInChildren<InventorySlotReceiver>().Single(slot => slot._slottedWeapon && slot._slottedWeapon.GetComponentInParent<Gun>() == rifle).DropWeapon();
        rifle.transform.position = new Vector3(4f, 0.2f, 4f);
        var pickup = SpawnSidearm(new Vector3(-4f, 0.2f, 4f));
        // Past the 3 s in which the rig's recent weapons are still counted as its own.
        Host.Program.RunFrames(90 * 4);
        var dropped = SpawnSidearm(RigAt + Vector3.up);
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        hand.AttachObject(dropped.GetComponent<Gun>().triggerGrip.gameObject);
        // The sidearm is held for 45 frames before it is let go and moved off, so it counts as
        // held.
        Host.Program.RunFrames(45);
        hand.DetachObject();
        dropped.transform.position = new Vector3(0f, 0.2f, -4f);
        Host.Program.RunFrames(90);

        MedicalTests.Run("hit HEAD 2", "frames 2");
        // Steps 10 frames at a time, at most 600 times, while the lifecycle stays in DeadHold or
        // CorpseSnapshotBarrier; the guns are checked only after that.
        for (int i = 0; i < 600 && PlayerLifecycleModule.Phase is PlayerLifecyclePhase.DeadHold or PlayerLifecyclePhase.CorpseSnapshotBarrier; i++)
            Host.Program.RunFrames(10);
        Assert.False(rifle.gameObject.activeInHierarchy);
        Assert.False(dropped.activeInHierarchy);
        Assert.True(pickup.activeInHierarchy);
        // The respawn ends before the match is undone.
        Host.Program.RunFrames(90 * 6);
    }
}
