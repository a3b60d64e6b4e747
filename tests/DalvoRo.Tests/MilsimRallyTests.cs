/*
 * Covers squad rallies as respawn points: placement ahead of the leader, one per team, respawning
 * on them, removal at close range with a cooldown, and destruction by blast or gunfire. Rallies
 * appear in MilsimModule.Respawns with IsRally set, and their damage state and spawn count live on
 * that entry.
 */
using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MilsimRallyTests : MilsimTestBase
{
    [Fact]
    public void TheSquadLeaderPlacesARallyAheadRespawnsOnItAndABlastDestroysIt()
    {
        // Placing a rally is refused before the player has a team and kit.
        Assert.False(MilsimModule.PlaceRallyHere(false, out var result));
        JoinWithKitAndSpawn();
        Start();
        MoveTo(30f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(false, out result), result);
        var rally = Assert.Single(MilsimModule.Respawns, spawn => spawn.IsRally);
        // Standing at (30, 0, 0) puts the rally at X 30 and Z 1.25, offset 1.25 m along Z.
        Assert.Equal((30f, 1.25f), (rally.X, rally.Z));
        // A second rally for the same team is refused while the first one stands.
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
        Assert.Equal("Your team already has a rally", result);

        Assert.True(MilsimModule.SelectRespawn(rally, out result), result);
        int before = rally.RallySpawnsRemaining;
        // Spawn protection is waited out first, and the player is moved away. Landing within 6 m
        // afterwards then proves the respawn used the rally, which spent one of its spawns.
        Host.Program.RunFrames(90 * 16);
        MoveTo(-40f, 0f, 0f);
        Host.Program.Run("hit HEAD 1000");
        Host.Program.RunFrames(90 * 40);
        Assert.True((RigAt - new UnityEngine.Vector3(rally.X, rally.Y, rally.Z)).magnitude < 6f, RigAt.ToString());
        Assert.Equal(before - 1, rally.RallySpawnsRemaining);

        // The blast is centred 1 m from the rally along Z and destroys it at once. It also queues
        // a local notice.
        Host.Program.Run($"explode {rally.X} 0.5 {rally.Z + 1f} 4");
        Assert.Equal(RallyDamageState.Destroyed, rally.RallyState);
        Assert.True(MilsimModule.TryDequeueLocalRequestNotice(out var notice));
        Assert.Equal("Rally destroyed", notice);
        Host.Program.RunFrames(2);
        // Two frames later a new rally still cannot be placed.
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
    }

    [Fact]
    public void ARallyIsRemovedOnlyWithinFourMetresAndComesBackAfterTheCooldown()
    {
        JoinWithKitAndSpawn();
        Start();
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(false, out var result), result);
        MoveTo(10f, 0f, 0f);
        // The remove flag is refused at 10 m, with the 4 m limit named in the message.
        Assert.False(MilsimModule.PlaceRallyHere(true, out result));
        Assert.Equal("Move within 4 m of your rally to remove it", result);
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(true, out result), result);
        Assert.DoesNotContain(MilsimModule.Respawns, spawn => spawn.IsRally);
        Assert.False(MilsimModule.PlaceRallyHere(false, out result));
        // Right after removal the cooldown message begins with the remaining time. The 181 seconds
        // of frames that follow are enough to place a rally again.
        Assert.StartsWith("Rally ready in 18", result);
        Host.Program.RunFrames(90 * 181);
        Assert.True(MilsimModule.PlaceRallyHere(false, out result), result);
    }

    [Fact]
    public void ARallyShotWithTheHeldGunIsWrecked()
    {
        JoinWithKitAndSpawn();
        Start();
        MoveTo(0f, 0f, 0f);
        Assert.True(MilsimModule.PlaceRallyHere(false, out var result), result);
        var rally = Assert.Single(MilsimModule.Respawns, spawn => spawn.IsRally);
        // The shooter stands 6 m from the rally along Z.
        MoveTo(0f, 0f, -6f);
        Host.Program.Run("gun");
        var hand = GameHost.GameWorld.LocalRig.physicsRig.rightHand;
        var gun = hand.m_CurrentAttachedGO.GetComponentInParent<Il2CppSLZ.Marrow.Gun>();
        var target = new UnityEngine.Vector3(rally.X, rally.Y + 0.2f, rally.Z);
        try
        {
            // Each shot re-aims the fire point at 0.2 m above the rally's base. At most three
            // shots are fired, stopping once the rally is destroyed.
            for (int shot = 0; shot < 3 && rally.RallyState != RallyDamageState.Destroyed; shot++)
            {
                gun.firePointTransform.rotation = UnityEngine.Quaternion.LookRotation(target - gun.firePointTransform.position);
                gun.Fire();
                Host.Program.RunFrames(30);
            }
            Assert.Equal(RallyDamageState.Destroyed, rally.RallyState);
        }
        finally
        {
            // The gun is released and destroyed even if the assert fails, so later searches for
            // guns in the scene do not find it.
            hand.DetachObject();
            UnityEngine.Object.Destroy(gun.gameObject);
        }
    }
}
