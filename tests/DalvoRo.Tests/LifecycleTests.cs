/*
 * Checks the player lifecycle against the medical model. A head hit kills, and the lifecycle
 * passes through DeadHold and CorpseSnapshotBarrier back to Idle, with a new treatment life at the
 * checkpoint. The game's own kill and respawn are absorbed. Incapacitation and an explosion
 * knockdown ragdoll the rig, and the teleport gateway refuses moves by reason and phase.
 * MedicalTests.Run sends console commands and runs frames, and each finally resets the profile and
 * position so the shared host is left alive at the origin.
 */
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.PlayerLifecycle;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class LifecycleTests
{
    [Fact]
    public void DeathRunsThroughTheCorpseBarrierAndRecoveryToANewLifeAtTheCheckpoint()
    {
        HostFixture.BeginBehindTheLock();
        var rig = GameHost.GameWorld.LocalRig;
        try
        {
            // The respawn must place the rig at this checkpoint; finally sets it back to zero.
            rig.checkpointPosition = new Vector3(3f, 0f, 4f);
            string life = MedicalModule.TreatmentLifeId;
            int sequence = PlayerLifecycleModule.Sequence;
            MedicalTests.Run("move 10 0 10", "hit HEAD 2", "frames 1");
            Assert.Equal(MedicalState.Dead, MedicalModule.LocalState);
            Assert.Equal(PlayerLifecyclePhase.DeadHold, PlayerLifecycleModule.Phase);
            // A death advances the lifecycle sequence by exactly one.
            Assert.Equal(sequence + 1, PlayerLifecycleModule.Sequence);
            Assert.True(PlayerRigLifecycleController.IsDown);
            Assert.True(MedicalModule.LocalMovementHardBlocked);
            // Twenty seconds of dead hold end in the corpse barrier with the state Respawning;
            // three more seconds complete recovery.
            Host.Program.RunFrames(90 * 20);
            Assert.Equal(MedicalState.Respawning, MedicalModule.LocalState);
            Assert.Equal(PlayerLifecyclePhase.CorpseSnapshotBarrier, PlayerLifecycleModule.Phase);
            Host.Program.RunFrames(90 * 3);
            Assert.Equal(PlayerLifecyclePhase.Idle, PlayerLifecycleModule.Phase);
            Assert.Equal(MedicalState.Alive, MedicalModule.LocalState);
            Assert.False(PlayerRigLifecycleController.IsDown);
            // The new life gets a different treatment id from the one read before the death.
            Assert.NotEqual(life, MedicalModule.TreatmentLifeId);
            Assert.Equal(new Vector3(3f, 0f, 4f), rig.transform.position);
        }
        finally
        {
            rig.checkpointPosition = Vector3.zero;
            MedicalTests.Run("move 0 0 0");
            MedicalTests.ResetProfile();
        }
    }

    [Fact]
    public void TheGamesOwnKillIsBlockedAndItsRespawnIsAdoptedByTheLifecycle()
    {
        HostFixture.BeginBehindTheLock();
        Player_Health health = GameHost.GameWorld.LocalRig.health;
        try
        {
            // The game's health stays invincible without a level reload, so its own kill damage
            // leaves isDead false.
            Assert.Equal(Health.HealthMode.Invincible, health.healthMode);
            Assert.False(health.reloadLevelOnDeath);
            health.ApplyKillDamage();
            Assert.False(health.isDead);
            MedicalTests.Run("hit HEAD 2", "frames 1");
            int respawns = health.respawnCount;
            // After the medical death, the game's Respawn call leaves respawnCount unchanged; the
            // lifecycle finishes the respawn within three seconds.
            health.Respawn();
            Assert.Equal(respawns, health.respawnCount);
            Assert.Equal(MedicalState.Respawning, MedicalModule.LocalState);
            Host.Program.RunFrames(90 * 3);
            Assert.Equal(MedicalState.Alive, MedicalModule.LocalState);
            Assert.Equal(PlayerLifecyclePhase.Idle, PlayerLifecycleModule.Phase);
        }
        finally { MedicalTests.ResetProfile(); }
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void AnIncapacitatedPlayerLiesDownAndGetsUpOnlyWhenTheSettingAllowsIt(bool blockGetUp)
    {
        HostFixture.BeginBehindTheLock();
        var body = GameHost.GameWorld.LocalRig.physicsRig;
        try
        {
            MedicalModule.BlockManualGetUp = blockGetUp;
            // Two explosive chest hits, 40 frames apart, leave the player incapacitated.
            MedicalTests.Run("hit CHEST 10 Explosive", "frames 40", "hit CHEST 2 Explosive", "frames 2");
            Assert.Equal(PlayerLifecyclePhase.Incapacitated, PlayerLifecycleModule.Phase);
            Assert.True(body.ragdolled && body.shutdown && !body.ballLocoEnabled);
            // An attempt to stand: with blocking on, the rig is put back down and the state stays
            // Incapacitated; with it off, the player returns to Alive.
            body.UnRagdollRig();
            Host.Program.RunFrames(30);
            Assert.Equal(blockGetUp, body.ragdolled && body.shutdown);
            Assert.Equal(blockGetUp ? MedicalState.Incapacitated : MedicalState.Alive, MedicalModule.LocalState);
            // Healing resets the profile, and within 90 frames the rig is up and the lifecycle
            // Idle.
            MedicalModule.ResetLocalProfile("healed");
            Host.Program.RunFrames(90);
            Assert.Equal(PlayerLifecyclePhase.Idle, PlayerLifecycleModule.Phase);
            Assert.False(body.ragdolled || body.shutdown || PlayerRigLifecycleController.IsDown);
        }
        finally
        {
            MedicalModule.BlockManualGetUp = true;
            MedicalTests.ResetProfile();
        }
    }

    [Fact]
    public void AnExplosionKnocksThePlayerDownAndTheyGetUpAfterwards()
    {
        HostFixture.BeginBehindTheLock();
        var body = GameHost.GameWorld.LocalRig.physicsRig;
        try
        {
            // A blast 2.5 m from the head falls in the casualty band: three fragment wounds and a knockdown.
            UnityEngine.Random.InitState(3);
            // The seed set just before the command makes the fragment rolls the same on every run,
            // so the Injured result holds.
            MedicalTests.Run("explode 0 1.7 2.5 1", "frames 1");
            Assert.Equal(PlayerLifecyclePhase.Knockdown, PlayerLifecycleModule.Phase);
            Assert.Equal(MedicalState.Injured, MedicalModule.LocalState);
            Assert.True(body.ragdolled);
            Assert.True(PlayerRigLifecycleController.IsDown);
            // The knockdown ends within five seconds and the rig stands again.
            Host.Program.RunFrames(90 * 5);
            Assert.Equal(PlayerLifecyclePhase.Idle, PlayerLifecycleModule.Phase);
            Assert.False(body.ragdolled);
            Assert.False(PlayerRigLifecycleController.IsDown);
        }
        finally { MedicalTests.ResetProfile(); }
    }

    [Theory]
    [InlineData("ManualSpawn", 5f, false, true, "Player moved to 5.00, 0.00, 0.00")]
    [InlineData("ManualSpawn", 5000f, false, false, "Refused an implausible player destination")]
    [InlineData("RespawnPlacement", 5f, false, false, "Respawn move rejected in Idle")]
    [InlineData("ManualSpawn", 5f, true, false, "Player move blocked while lifecycle is Incapacitated")]
    [InlineData("RagdollRecoveryAnchor", 5f, true, false, "Ragdoll recovery anchor rejected in Incapacitated")]
    public void TheTeleportGatewayMovesThePlayerOnlyWhenTheLifecycleAllowsIt(string reason, float x, bool downed, bool moved, string result)
    {
        HostFixture.BeginBehindTheLock();
        var rig = GameHost.GameWorld.LocalRig;
        try
        {
            if (downed) MedicalTests.Run("hit CHEST 10 Explosive", "frames 40", "hit CHEST 2 Explosive", "frames 2");
            Vector3 before = rig.transform.position;
            // A manual spawn moves the player while Idle unless the target is implausible, as at x
            // = 5000. A respawn placement is refused in Idle, and in Incapacitated both manual
            // moves and recovery anchors are refused.
            Assert.Equal(moved, PlayerTeleportGateway.TryMoveLocal(new Vector3(x, 0f, 0f), Enum.Parse<PlayerTeleportReason>(reason),
                PlayerLifecycleModule.Sequence, out string outcome));
            Assert.StartsWith(result, outcome);
            // A refused move leaves the rig exactly where it stood.
            Assert.Equal(moved ? new Vector3(x, 0f, 0f) : before, rig.transform.position);
        }
        finally
        {
            MedicalTests.Run("move 0 0 0");
            MedicalTests.ResetProfile();
        }
    }
}
