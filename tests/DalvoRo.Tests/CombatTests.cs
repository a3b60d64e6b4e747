/*
 * Drives a hosted game instance through console commands, frame stepping and direct calls, and
 * checks the combat behaviour: weapon classification and recoil, jams, magazine rounds, arm
 * stamina, ammo normalization, grass pulses in shader globals, the session recoil rule and grip
 * pose repair. Most tests take a gun with HoldGun and release it with Drop in a finally block, so
 * the right hand ends empty and the gun is destroyed. Tests that change static module state or
 * scene objects undo those changes in their finally blocks, so later tests start from the same
 * world.
 */
using DalvoRo.Modules.Combat;
using DalvoRo.Modules;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>
/// xUnit runs tests in one named collection one after another, so tests here never drive the shared
/// host and its static modules at the same time.
/// </summary>
[Collection("host")]
public sealed class CombatTests
{
    /// <summary>
    /// Enters the host through HostFixture.BeginBehindTheLock, spawns a gun by command, and runs
    /// ten frames so it ends up attached to the right hand. The Gun is then found by searching the
    /// held object and its parents.
    /// </summary>
    static Gun HoldGun(string name = "")
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.Run("gun " + name);
        Host.Program.RunFrames(10);
        return GameWorld.LocalRig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
    }

    /// <summary>
    /// The hand lets go before Destroy. Unity only carries out Destroy at the end of a frame, so
    /// the ten frames make sure the gun is gone before the next test runs.
    /// </summary>
    static void Drop(Gun gun)
    {
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        UnityEngine.Object.Destroy(gun.gameObject);
        Host.Program.RunFrames(10);
    }

    /// <summary>
    /// Two Fire calls must count as a single shot. The recoil module reports the class and ammo,
    /// starts with zero heat, and pushes the gun's rigidbody along -z.
    /// </summary>
    [Fact]
    public void AHeldRifleShotIsClassifiedAndKicksTheGunOnce()
    {
        Gun gun = HoldGun();
        try
        {
            var body = gun.GetComponent<Rigidbody>();
            gun.Fire();
            gun.Fire(); // the same shot seen again within the dedupe window
            // Six frames give the recoil module time to handle the shot before its static results
            // are read.
            Host.Program.RunFrames(6);
            Assert.Equal(GalriBexWeaponType.Rifle, RecoilDynamicsModule.LastWeaponType);
            Assert.Equal(GalriBexAmmoClass.Medium, RecoilDynamicsModule.LastAmmoClass);
            Assert.True(RecoilDynamicsModule.StatusLine.StartsWith("M4 Rifle | Rifle/Medium ammo"), RecoilDynamicsModule.StatusLine);
            Assert.Contains("heat 0.00", RecoilDynamicsModule.StatusLine);
            Assert.True(body.velocity.z < 0f, body.velocity.ToString());
        }
        finally { Drop(gun); }
    }

    /// <summary>
    /// A name containing M249 must come out as a machine gun, even though it fires medium rifle
    /// rounds.
    /// </summary>
    [Fact]
    public void AnM249FiringRifleRoundsIsAMachineGunOnMediumAmmo()
    {
        Gun gun = HoldGun("M249");
        try
        {
            Host.Program.Run("fire");
            Host.Program.RunFrames(6);
            Assert.Equal((GalriBexWeaponType.MachineGun, GalriBexAmmoClass.Medium), (RecoilDynamicsModule.LastWeaponType, RecoilDynamicsModule.LastAmmoClass));
        }
        finally { Drop(gun); }
    }

    /// <summary>
    /// The classes are compared through ToString so that InlineData can hold plain strings. The
    /// cases fix the check order: "M24 sniper rifle" contains "rifle" but must give SniperRifle,
    /// "M249 SAW" must give MachineGun, and a name with no match gives Unknown.
    /// </summary>
    [Theory]
    [InlineData("M320 grenade launcher", "GrenadeLauncher")]
    [InlineData("M72 LAW", "AntiTankLauncher")]
    [InlineData("lawnmower", "Unknown")]
    [InlineData("M24 sniper rifle", "SniperRifle")]
    [InlineData("M1911", "Handgun")]
    [InlineData("MP5", "SubmachineGun")]
    [InlineData("M249 SAW", "MachineGun")]
    [InlineData("Mossberg 500 shotgun", "Shotgun")]
    [InlineData("M4 Rifle", "Rifle")]
    [InlineData("G36", "Rifle")]
    public void TheClassifierTakesTheFirstMatchingClass(string name, string expected)
        => Assert.Equal(expected, WeaponClassifier.Classify(name).ToString());

    /// <summary>
    /// The precision arguments compare values rounded to 3 and 2 decimals. For example, any
    /// RearVelocity that rounds to 0.341 passes.
    /// </summary>
    [Fact]
    public void ALightHandgunProfileHasItsTunedNumbers()
    {
        RecoilProfile profile = RecoilProfileResolver.Resolve(GalriBexWeaponType.Handgun, "Glock 9mm");
        Assert.Equal(0.341f, profile.RearVelocity, 3);
        Assert.Equal(6.38f, profile.SnapDegrees, 2);
        Assert.InRange(profile.ShoveTicks, 1, 8);
    }

    /// <summary>
    /// The forced jam turns the very next Fire into a dry fire, giving (0 shots, 1 dry fire).
    /// Twenty frames alone do not clear it. Only SlidePull followed by two frames lets the next
    /// Fire count as a shot.
    /// </summary>
    [Fact]
    public void ASimpleJamDryFiresUntilTheSlideIsPulled()
    {
        Gun gun = HoldGun();
        try
        {
            WeaponJammingModule.ForceNextSimpleJam = true;
            gun.Fire();
            Assert.Equal((0, 1), (gun.shotsFired, gun.dryFires));
            Host.Program.RunFrames(20);
            gun.Fire();
            Assert.Equal(0, gun.shotsFired);
            gun.SlidePull();
            Host.Program.RunFrames(2);
            gun.Fire();
            Assert.Equal(1, gun.shotsFired);
        }
        finally { Drop(gun); }
    }

    /// <summary>
    /// The first command run ends with two dry fires and no shots, because racking with the
    /// magazine still in leaves the jam in place. The second run clears it in the required order:
    /// eject, rack, insert, and a second rack before the shot that finally counts.
    /// </summary>
    [Fact]
    public void AMajorJamNeedsTheMagazineOutTheActionCycledAndAMagazineIn()
    {
        Gun gun = HoldGun();
        try
        {
            WeaponJammingModule.ForceNextMajorJam = true;
            MedicalTests.Run("fire", "frames 2", "rack", "frames 20", "fire"); // the rack with the magazine still in is ignored
            Assert.Equal((0, 2), (gun.shotsFired, gun.dryFires));
            MedicalTests.Run("eject", "frames 2", "rack", "insert", "frames 2", "rack", "fire");
            Assert.Equal(1, gun.shotsFired);
        }
        finally { Drop(gun); }
    }

    /// <summary>
    /// Both reports must show the same 29 rounds, so ejecting and inserting neither loses nor adds
    /// rounds.
    /// </summary>
    [Fact]
    public void AMagazineKeepsItsRoundsAcrossEjectAndInsert()
    {
        Gun gun = HoldGun();
        try
        {
            Assert.Contains("magazine with 29 rounds out", MedicalTests.Run("eject"));
            Assert.Contains("magazine with 29 rounds in", MedicalTests.Run("insert"));
        }
        finally { Drop(gun); }
    }

    /// <summary>
    /// Holds the right hand in one pose for 90 frames, setting it again before every frame. Raised
    /// puts the hand 0.3 ahead of and 0.2 below the camera, facing where the camera faces. Lowered
    /// puts it 0.7 below the camera, pointing down.
    /// </summary>
    static void Aim(bool raised)
    {
        Transform head = GalriBexPlayer.MainCamera.transform;
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        for (int i = 0; i < 90; i++)
        {
            if (raised) hand.transform.SetPositionAndRotation(head.position + head.forward * 0.3f - Vector3.up * 0.2f, head.rotation);
            else hand.transform.SetPositionAndRotation(head.position - Vector3.up * 0.7f, Quaternion.LookRotation(Vector3.down));
            Host.Program.RunFrames(1);
        }
    }

    /// <summary>
    /// This test goes through a full milsim spawn, so that the player holds a shoulder-slot rifle
    /// from a loadout, with arm stamina turned on.
    /// </summary>
    [Fact]
    public void ArmsDrainWhileTheRifleIsRaisedAndRecoverWhenLowered()
    {
        HostFixture.BeginBehindTheLock();
        ArmsStaminaModule.SetEnabled(true);
        // The box is 1 unit tall and centred at y = -0.5, so its top is at y = 0, where the rig is
        // placed.
        var ground = new GameObject("Ground");
        ground.transform.position = new Vector3(0f, -0.5f, 0f);
        ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        GameWorld.LocalRig.transform.position = Vector3.zero;
        GameWorld.InstallCrate("Test.Rifle", "Test Rifle", () => GameWorld.BuildGun("Test Rifle",
            GameWorld.CreateCartridge("5.56mm", 900f, 1f), SlotType.SHOULDER).gameObject);
        Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string> { "Test.Rifle" }));
        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out var result), result);
        Assert.True(MilsimModule.SetOwnLoadout("Standard", out result), result);
        Assert.True(MilsimModule.AddRespawnHere(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.SetSessionActive(true, out result), result);
        // The 300 frames leave time for the session to spawn the player with the loadout.
        Host.Program.RunFrames(300);
        Gun gun = HoldGun();
        Transform hand = GameWorld.LocalRig.physicsRig.rightHand.transform;
        (Vector3 handAt, Quaternion handTurn) = (hand.localPosition, hand.localRotation);
        try
        {
            // Nine calls to Aim(true) make 810 frames with the rifle raised. After that, stamina
            // must be in the 0.30 to 0.45 range and the state must be Fatigued.
            for (int second = 0; second < 9; second++) Aim(true);
            Assert.Equal(ArmsStaminaModule.ArmsStaminaState.Fatigued, ArmsStaminaModule.State);
            float raised = ArmsStaminaModule.ArmStamina01;
            Assert.InRange(raised, 0.30f, 0.45f);
            Assert.StartsWith("Rifle | ADS | Arms", ArmsStaminaModule.StatusLine);
            Aim(false);
            // Lowering the weapon must make stamina rise above the value it had while raised.
            Assert.True(ArmsStaminaModule.ArmStamina01 > raised);
            Assert.Equal(ArmsStaminaModule.ArmsStaminaState.WeaponLowered, ArmsStaminaModule.State);
            gun.Fire(); // ends spawn protection
            // The hit on the chest must then show up in the stamina status line.
            Host.Program.Run("hit CHEST 40");
            Host.Program.RunFrames(2);
            Assert.Contains("| hit ", ArmsStaminaModule.StatusLine);
        }
        finally
        {
            Drop(gun);
            hand.localPosition = handAt;
            hand.localRotation = handTurn;
            MilsimModule.SetSessionActive(false, out _);
            // ToArray takes a copy first, because RemoveRespawn changes the Respawns collection
            // during the loop.
            foreach (var spawn in MilsimModule.Respawns.ToArray()) MilsimModule.RemoveRespawn(spawn, out _);
            MilsimModule.LeaveTeam(out _);
            MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string>());
            ArmsStaminaModule.SetEnabled(false);
            MedicalModule.ResetLocalProfile("test end");
            UnityEngine.Object.Destroy(ground);
            Host.Program.RunFrames(2);
        }
    }

    /// <summary>
    /// A stronger 7.62mm round is added to the medium class next to the gun's default cartridge.
    /// The normalizer must then give every cartridge in that class the strongest round's speed,
    /// mass and damage, and the gun must fire at that speed.
    /// </summary>
    [Fact]
    public void OneAmmoClassTakesItsStrongestRoundsFlightAndTheGunItsVelocity()
    {
        Gun gun = HoldGun();
        AmmoInventory inventory = AmmoInventory.Instance;
        AmmoGroup medium = inventory.mediumAmmoGroup;
        try
        {
            CartridgeData strong = GameWorld.CreateCartridge("7.62mm", 700f, 1.5f);
            strong.projectile.mass = 0.02f;
            // The original group is kept in medium and put back in finally. Running the normalizer
            // again there brings back the original numbers for later tests.
            inventory.mediumAmmoGroup = ScriptableObject.CreateInstance<AmmoGroup>();
            inventory.mediumAmmoGroup.cartridges = new[] { gun.defaultCartridge, strong };
            WeaponNormalizerModule.OnSceneReady("test");
            Host.Program.RunFrames(100);
            Assert.Equal("4 cartridge(s) normalized across ammo classes", WeaponNormalizerModule.StatusLine); // with the pouch's light and heavy rounds
            ProjectileData round = gun.defaultCartridge.projectile;
            Assert.Equal((700f, 0.02f, 1.5f), (round.startVelocity, round.mass, round.damageMultiplier));
            gun.Fire();
            Assert.Equal(700f, gun.muzzleVelocity);
        }
        finally
        {
            inventory.mediumAmmoGroup = medium;
            WeaponNormalizerModule.OnSceneReady("test");
            Host.Program.RunFrames(100);
            Drop(gun);
        }
    }

    /// <summary>
    /// The grass reads pulses from the "_NmlHitInfo" shader global. Entries with y &gt; 0 count as
    /// active.
    /// </summary>
    [Fact]
    public void AShotAndABlastPushTheGrassThroughTheShaderGlobals()
    {
        Gun gun = HoldGun();
        try
        {
            Vector4[] Pulses() => ((Vector4[])Shader.Globals["_NmlHitInfo"]).Where(info => info.y > 0f).ToArray();
            // The count before the test is 0 when the global has never been set, because Pulses
            // would throw on a missing key.
            int before = Shader.Globals.ContainsKey("_NmlHitInfo") ? Pulses().Length : 0;
            gun.Fire();
            Host.Program.RunFrames(2);
            Vector3 at = gun.firePointTransform.position + Vector3.forward * 10f;
            // Invariant formatting writes the decimals with '.', whatever the culture, so the
            // command parser gets numbers it can read.
            Host.Program.Run(FormattableString.Invariant($"explode {at.x} {at.y} {at.z} 20"));
            Host.Program.RunFrames(2);
            Vector4[] pulses = Pulses();
            Assert.Contains(new Vector4(2f, 0.6f, 1f, 0f), pulses); // the muzzle blast, once
            Assert.Contains(pulses, info => info.x == 8f && info.z == 2f); // the explosion, its radius capped
            // At most 16 pulses stay active. For example, if 15 were already active, two new ones
            // still leave 16.
            Assert.Equal(Math.Min(16, before + 2), pulses.Length);
        }
        finally
        {
            Drop(gun);
            // The local medical profile is reset after the blast.
            MedicalModule.ResetLocalProfile("test end");
            Host.Program.RunFrames(2);
        }
    }

    /// <summary>
    /// The gun should kick only when the rule is enabled and the host's model version is the same
    /// as the local one.
    /// </summary>
    [Theory]
    [InlineData(true, RecoilDynamicsModule.RecoilModelVersion, true)]
    [InlineData(true, RecoilDynamicsModule.RecoilModelVersion - 1, false)] // a host on another model
    [InlineData(false, RecoilDynamicsModule.RecoilModelVersion, false)]
    public void TheHostsRecoilRuleDecidesWhetherTheGunKicks(bool enabled, int modelVersion, bool kicks)
    {
        Gun gun = HoldGun();
        try
        {
            RecoilDynamicsModule.ApplySessionRule(enabled, 1f, modelVersion);
            var body = gun.GetComponent<Rigidbody>();
            gun.Fire();
            Host.Program.RunFrames(6);
            // A squared speed above 0.0001 means a speed above 0.01, which counts as a kick.
            Assert.Equal(kicks, body.velocity.sqrMagnitude > 0.0001f);
        }
        finally
        {
            // Putting the local rule back keeps the session rule from carrying over into later
            // tests.
            RecoilDynamicsModule.RestoreLocalRule();
            Drop(gun);
        }
    }

    [Theory]
    [InlineData(true)]   // a grip with its own pose fills its missing poses from it
    [InlineData(false)]  // a grip with none takes the hand's default pose
    public void AGripMissingItsPosesIsRepairedBeforeTheGameScoresIt(bool ownPose)
    {
        // The hand gets a fresh default pose, so the test can check by reference which HandPose
        // the grip ends up with.
        HostFixture.BeginBehindTheLock();
        Hand hand = GameWorld.LocalRig.physicsRig.rightHand;
        HandPose previous = hand.Animator.defaultHandPose, handDefault = new HandPose(), gripPose = new HandPose();
        hand.Animator.defaultHandPose = handDefault;
        var grip = new GameObject("Grip").AddComponent<TargetGrip>();
        grip.transform.position = hand.transform.position;
        // The grip sits at the hand's position, with a grip distance and priority set, so that its
        // score comes out above zero.
        grip.defaultGripDistance = 0.2f;
        grip.priority = 1f;
        if (ownPose) grip.handPose = gripPose;
        try
        {
            Assert.True(grip.ValidateGripScore(hand) > 0f);
            HandPose expected = ownPose ? gripPose : handDefault;
            // All three pose fields must be the very same object: the grip's own pose if it has
            // one, and otherwise the hand's default.
            Assert.Same(expected, grip.handPose);
            Assert.Same(expected, grip._normalHandPose);
            Assert.Same(expected, grip.handPoseOnFlippedPrimaryAxis);
        }
        finally
        {
            // The previous default pose is restored and the grip destroyed, so later tests see the
            // hand unchanged.
            hand.Animator.defaultHandPose = previous;
            UnityEngine.Object.Destroy(grip.gameObject);
        }
    }
}
