/*
 * Drives the local player's medical model through host script lines such as hit, explode, move,
 * press and frames, then reads the profile and the status lines. Each test ends in ResetProfile,
 * which clears the profile and runs 45 frames so that the next test starts outside a blast's guard
 * window. Tests that change the bleedout scale set it back to 1 first. Frames run at 90 a second,
 * and the bleeding timings depend on that.
 */
using DalvoRo.Modules.Medical;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MedicalTests
{
    /// <summary>Runs script lines of the start and returns what the mod printed meanwhile.</summary>
    internal static string Run(params string[] lines)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Output is redirected only while the lines run and is restored in finally, so a line that
        // throws does not leave this writer installed.
        Console.SetOut(output);
        try { foreach (string line in lines) Host.Program.Run(line); }
        finally { Console.SetOut(previous); }
        return output.ToString();
    }

    /// <summary>Ends a test with a healthy profile and an idle lifecycle, past any blast's guard window.</summary>
    internal static void ResetProfile()
    {
        MedicalModule.ResetLocalProfile("test end");
        // 45 frames is half a second, the same wait that lets a native hit through after a blast
        // in the guard-window test.
        Host.Program.RunFrames(45);
    }

    /// <summary>
    /// The explosive rows match the projectile curve. STOMACH raw 1 logs med 33.0 and becomes 29.74
    /// trauma at ×0.9, and LEFTLOWERLEG raw 20 logs 23.6 and becomes 18.41 at ×0.78. HEAD raw 2
    /// logs 4.4 and becomes 5.94 at ×1.35, which is already Dead.
    /// </summary>
    [Theory]
    [InlineData("CHEST 2", "Chest", 4.4f, "Injured", "CHEST -> Chest | raw 2.00 | med 4.4 | Piercing")]
    [InlineData("CHEST 80 Blunt", "Chest", 75f, "Critical", "CHEST -> Chest | raw 80.00 | med 75.0 | Blunt")]
    [InlineData("STOMACH 1 Explosive", "Abdomen", 29.74f, "Injured", "STOMACH -> Abdomen | raw 1.00 | med 33.0 | Explosive")]
    [InlineData("LEFTLOWERLEG 20 Explosive", "LeftLeg", 18.41f, "Injured", "LEFTLOWERLEG -> Left Leg | raw 20.00 | med 23.6 | Explosive")]
    [InlineData("HEAD 2", "Head", 5.94f, "Dead", "HEAD -> Head | raw 2.00 | med 4.4")]
    public void AHitOnABodyPartBecomesTheInjuryOfItsRegion(string hit, string regionName, float trauma, string stateName, string logged)
    {
        var region = Enum.Parse<MedicalBodyRegion>(regionName);
        var state = Enum.Parse<MedicalState>(stateName);
        HostFixture.BeginBehindTheLock();
        try
        {
            string output = Run("hit " + hit, "frames 2");
            MedicalProfile profile = MedicalModule.LocalProfile;
            Assert.Equal(trauma, profile.GetTrauma(region), 1);
            Assert.Equal(trauma, profile.TotalTrauma, 1);
            Assert.Equal(state, profile.State);
            Assert.Contains("[Medical] Real damage intake: #", output);
            Assert.Contains(logged, output);
            // The status line rounds trauma to a whole number, so 29.74 shows as 30.
            Assert.Contains($"| {state.DisplayName()} | trauma {trauma:0} |", MedicalModule.GetStatusLine());
        }
        finally { ResetProfile(); }
    }

    [Theory]
    [InlineData("Sniper Rifle", AttackType.Explosive, "Dead")]
    [InlineData("Sniper Rifle", AttackType.Piercing, "Critical")]
    [InlineData("Pistol", AttackType.Explosive, "Critical")]
    public void ASniperProjectileToTheTorsoKills(string weapon, AttackType type, string state)
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            // The hit goes in through the chest receiver's own ReceiveAttack rather than through a
            // script line.
            PlayerDamageReceiver chest = GameHost.GameWorld.LocalRig.GetComponentsInChildren<PlayerDamageReceiver>()
                .First(r => r.bodyPart == PlayerDamageReceiver.BodyPart.CHEST);
            // The rows differ only in the collider's GameObject name and the attack type. An
            // explosive attack from a source named Sniper Rifle kills at 60 damage, and the other
            // two stop at Critical.
            var source = new GameObject(weapon);
            chest.ReceiveAttack(new Attack { damage = 60f, attackType = type, collider = source.AddComponent<BoxCollider>() });
            UnityEngine.Object.Destroy(source);
            Assert.Equal(state, MedicalModule.LocalState.ToString());
        }
        finally { ResetProfile(); }
    }

    [Fact]
    public void ANativeHitWithinTheGuardWindowOfAModelledBlastIsVetoed()
    {
        HostFixture.BeginBehindTheLock();
        try
        {
            int count = MedicalModule.RealDamageCount;
            // A native explosive hit straight after the modelled blast, with no frames between, is
            // not counted; after 45 frames a second one is.
            Run("explode 0 1.7 6 1", "hit CHEST 5 Explosive");
            Assert.Equal(count, MedicalModule.RealDamageCount);
            Run("frames 45", "hit CHEST 5 Explosive");
            Assert.Equal(count + 1, MedicalModule.RealDamageCount);
        }
        finally { ResetProfile(); }
    }

    [Fact]
    public void LegWoundsSlowMovementAndArmWoundsHandlingUntilMorphine()
    {
        HostFixture.BeginBehindTheLock();
        MedicalProfile profile = MedicalModule.LocalProfile;
        try
        {
            Run("hit RIGHTHAND 20 Explosive", "hit LEFTLOWERLEG 40 Blunt", "frames 2");
            // The leg wound gives movement 0.777 and the right-hand wound gives handling 0.843,
            // which the control line shows as R 0.84 while L stays 1.00.
            Assert.Equal(0.777f, profile.MovementScalar, 3);
            Assert.Equal(0.843f, profile.HandlingScalar, 3);
            Assert.StartsWith("Arm-trauma handling scale L 1.00 / R 0.84", MedicalModule.GetHandlingControlLine());
            Assert.True(MedicalModule.ApplyTreatment(MedicalTreatmentType.Morphine, null, out _));
            // One morphine dose lifts both scales back to 1 and shows 90 s remaining.
            Assert.Equal((1f, 1f), (profile.MovementScalar, profile.HandlingScalar));
            Assert.Contains("| morphine 90s", MedicalModule.GetStatusLine());
        }
        finally { ResetProfile(); }
    }

    [Fact]
    public void BleedingDrainsBloodOverFramesThroughCriticalAndIncapacitatedToDeath()
    {
        HostFixture.BeginBehindTheLock();
        MedicalProfile profile = MedicalModule.LocalProfile;
        try
        {
            // A severe projectile wound to the belly bleeds 0.504/s and a moderate blunt leg wound 0.12/s;
            // the dashboard's bleedout scale 5 makes it 3.12/s together.
            MedicalModule.SetBleedoutScale(5f);
            Run("hit STOMACH 10 Explosive", "hit RIGHTLOWERLEG 40 Blunt");
            Assert.True(profile.MovementScalar < 1f);
            Assert.False(MedicalModule.LocalMovementHardBlocked);
            Host.Program.RunFrames(90 * 10);
            // 3.12/s for 10 s is 31.2. At 16 s the loss is about 50 and the state is Critical, and
            // at 26 s it is about 81 and the state is Incapacitated.
            Assert.InRange(profile.BloodLoss, 30.5f, 32f);
            Assert.Equal(MedicalState.Injured, profile.State);
            Host.Program.RunFrames(90 * 6);
            Assert.Equal(MedicalState.Critical, profile.State);
            Host.Program.RunFrames(90 * 10);
            Assert.Equal(MedicalState.Incapacitated, profile.State);
            Assert.True(MedicalModule.LocalMovementHardBlocked);
            Assert.StartsWith("Incapacitated: ", MedicalModule.GetTimerLine());
            // Once the player is incapacitated, the direct call and the quick-menu runner both
            // refuse self-treatment with the same message.
            Assert.False(MedicalModule.ApplyTreatment(MedicalTreatmentType.Bandage, MedicalBodyRegion.Abdomen, out string refusal));
            Assert.Equal("You are incapacitated and need a teammate to treat you", refusal);
            Assert.False(MedicalTreatmentRunner.Start(MedicalTreatmentCatalog.Options[0], out string menuRefusal));
            Assert.Equal(refusal, menuRefusal);
            // Blood loss reaches 100 about six seconds later and kills long before the 60 s timer.
            Host.Program.RunFrames(90 * 7);
            Assert.Equal(MedicalState.Dead, profile.State);
            Assert.Equal("Blood loss", profile.LastEvent);
        }
        finally
        {
            MedicalModule.SetBleedoutScale(1f);
            ResetProfile();
        }
    }

    [Fact]
    public void TheIncapacitationTimerKillsAndTheDeathTimerRespawns()
    {
        HostFixture.BeginBehindTheLock();
        MedicalProfile profile = MedicalModule.LocalProfile;
        try
        {
            // Zero bleedout means blood loss cannot cause this death.
            MedicalModule.SetBleedoutScale(0f);
            // The 40 frames between the hits keep them outside the merge window, and together the
            // two hits reach Incapacitated.
            Run("hit CHEST 10 Explosive", "frames 40", "hit CHEST 2 Explosive");
            Assert.Equal(MedicalState.Incapacitated, profile.State);
            Host.Program.RunFrames(90 * 59);
            Assert.Equal(MedicalState.Incapacitated, profile.State);
            // The 60 s default timer expires between 59 and 61 s. The 21 s that follow pass the 20
            // s death timer and bring a respawn.
            Host.Program.RunFrames(90 * 2);
            Assert.Equal(MedicalState.Dead, profile.State);
            Assert.Equal("Incapacitated timer expired", profile.LastEvent);
            Host.Program.RunFrames(90 * 21);
            Assert.NotEqual(MedicalState.Dead, profile.State);
        }
        finally
        {
            MedicalModule.SetBleedoutScale(1f);
            ResetProfile();
        }
    }

    [Fact]
    public void SessionMedicalRulesStayInMemoryAndHostRulesAreSaved()
    {
        try
        {
            MedicalModule.ApplySessionMedicalRules(true, 1f, 500f, 9f, false, 0f, 99f);
            // The session values are clamped: incapacitation 1 rises to 5, death 500 drops to 120,
            // bleedout 9 drops to 5, range 0 rises to 1 and move cancel 99 drops to 6.
            Assert.Equal((5f, 120f, 5f, false, 1f, 6f), (MedicalModule.IncapacitatedSeconds, MedicalModule.DeadSeconds,
                MedicalModule.BleedoutScale, MedicalModule.AllowTreatAnyone, MedicalModule.TreatmentRangeMeters, MedicalModule.TreatmentMoveCancelMeters));
            MedicalModule.RestoreLocalMedicalRules();
            // Restoring returns the saved host values, which the session rules did not overwrite.
            Assert.Equal((60f, 20f, 1f, true), (MedicalModule.IncapacitatedSeconds, MedicalModule.DeadSeconds, MedicalModule.BleedoutScale, MedicalModule.AllowTreatAnyone));
            MedicalModule.SetHostMedicalRules(true, 30f, 10f, 2f, true, 3f, 1f);
            MedicalModule.RestoreLocalMedicalRules();
            Assert.Equal((30f, 10f, 2f), (MedicalModule.IncapacitatedSeconds, MedicalModule.DeadSeconds, MedicalModule.BleedoutScale));
        }
        finally { MedicalModule.SetHostMedicalRules(true, 60f, 20f, 1f, true, 4f, 1.4f); }
    }

    [Fact]
    public void TheSlowMotionSuppressorTurnsTheGamesSlowMotionOff()
    {
        HostFixture.BeginBehindTheLock();
        // Nothing in the test restores these, so the suppressor itself must turn slow motion off
        // and set the time scale back to 1 within two frames.
        TimeManager.slowMoEnabled = true;
        Time.timeScale = 0.25f;
        Host.Program.RunFrames(2);
        Assert.False(TimeManager.slowMoEnabled);
        Assert.Equal(1f, Time.timeScale);
    }
}
