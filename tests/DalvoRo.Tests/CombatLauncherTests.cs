/*
 * Checks that returning to the team spawn with a loadout reissues a shoulder launcher only if the
 * player fired it, while an unfired launcher and the rifle come back as the same pooled objects.
 * Pool spawn counts are recorded after spawning, then compared after firing or not, dropping the
 * tube, moving away and returning.
 */
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class CombatLauncherTests : MilsimTestBase
{
    [Theory]
    [InlineData(true)]   // fired from the hand: spent, so a fresh one is issued at the spawn
    [InlineData(false)]  // never fired: brought back like the rifle
    public void ALauncherOnlyTheFallbackNamesKnowIsReplacedAtTheSpawnOnceThePlayerFiresIt(bool fired)
    {
        // Unknown to the weapon classifier, so only the shot marks it as a spent launcher.
        string barcode = "Test.MissileTube" + fired;
        GameWorld.InstallCrate(barcode, "Missile Tube", () =>
        {
            var cartridge = GameWorld.CreateCartridge("66mm", 145f, 1f);
            Gun tube = GameWorld.BuildGun("Missile Tube", cartridge, SlotType.SHOULDER);
            // A one-round magazine plus SlidePull chambers the round, so the "fire" command has
            // something to shoot.
            GameWorld.InsertMagazine(tube, GameWorld.BuildMagazine(cartridge, 1));
            tube.SlidePull();
            return tube.gameObject;
        });
        Assert.True(MilsimLoadouts.StorePreset("Standard", MilsimTeam.Team1, new List<string> { "Test.Rifle", barcode }));
        // Guns already in the scene are recorded so Issued matches only the copies this spawn
        // created.
        var earlier = UnityEngine.Object.FindObjectsOfType<Gun>().ToHashSet();
        JoinWithKitAndSpawn();
        Start();
        Poolee Issued(string name) => UnityEngine.Object.FindObjectsOfType<Gun>().Single(g => g.name == name && !earlier.Contains(g)).GetComponent<Poolee>();
        Poolee rifle = Issued("Test Rifle"), tube = Issued("Missile Tube");
        // A reissue raises spawnCount, so the fired case expects one more and the rifle none.
        int rifleSpawns = rifle.spawnCount, tubeSpawns = tube.spawnCount;
        GameWorld.LocalRig.physicsRig.rightHand.AttachObject(tube.GetComponent<Gun>().triggerGrip.gameObject);
        if (fired) Host.Program.Run("fire");
        Host.Program.Run("release");
        MoveTo(20f, 0f, 20f);
        Assert.True(MilsimModule.ReturnToTeamSpawnWithLoadout(out var result), result);
        // Runs 180 frames so the return finishes before the counts are checked.
        Host.Program.RunFrames(90 * 2);
        Assert.Equal(rifleSpawns, rifle.spawnCount);
        Assert.Equal(tubeSpawns + (fired ? 1 : 0), tube.spawnCount);
        // In both cases the tube must end up active within 4 units of the rig.
        Assert.True(tube.gameObject.activeInHierarchy && (tube.transform.position - RigAt).magnitude < 4f, tube.transform.position.ToString());
    }
}
