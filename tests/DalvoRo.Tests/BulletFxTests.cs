/*
 * Tests the sound and screen effects of a shot passing near the player, and the ledger that drops
 * a second report of one impact. LoadedRifle builds a chambered 5.56 mm rifle at a given place and
 * aim. PlayedClips reads which clips the enhancer's voice sources are playing, so a test can fire,
 * run frames, then inspect sounds, listener volume and the console log. The effect test destroys
 * its objects and resets suppression in finally, so later tests start without it.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.VisualFX;
using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class BulletFxTests
{
    /// <summary>
    /// Names of the clips now playing on the enhancer's voice objects.
    /// </summary>
    static string[] PlayedClips() => UnityEngine.Object.FindObjectsOfType<AudioSource>()
        .Where(source => source.gameObject.name == "GalriBex_SoundEnhancer_Voice" && source.isPlaying)
        .Select(source => source.clip.name).ToArray();

    /// <summary>A 5.56 mm rifle with a full magazine and a round chambered, placed and aimed.</summary>
    internal static Gun LoadedRifle(string name, Vector3 at, Quaternion aim)
    {
        var cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);
        Gun gun = GameWorld.BuildGun(name, cartridge, SlotType.SHOULDER);
        GameWorld.InsertMagazine(gun, GameWorld.BuildMagazine(cartridge, 30));
        gun.SlidePull();
        gun.transform.SetPositionAndRotation(at, aim);
        return gun;
    }

    [Fact]
    public void ARemoteShotPastTheHeadWhizzesAndItsImpactBesideThePlayerSuppresses()
    {
        HostFixture.BeginBehindTheLock();
        // 121 × 90 = 10,890 frames, which is 121 s at 90 frames a second.
        Host.Program.RunFrames(121 * 90); // past the suppression cooldown of any earlier effect
        Vector3 head = GalriBexPlayer.MainCamera.transform.position;
        var wall = new GameObject("Wall");
        // Wall 1.5 m behind the head, with ImpactProperties on it.
        wall.transform.position = head + Vector3.back * 1.5f;
        wall.AddComponent<BoxCollider>().size = new Vector3(10f, 10f, 0.2f);
        wall.AddComponent<ImpactProperties>();
        // Muzzle 30.4 m ahead, 0.8 m off along x and 5 cm low, aimed back, so the bullet passes
        // just beside the head and lands on the wall behind it.
        Gun gun = LoadedRifle("Remote Rifle", head + new Vector3(-0.8f, -0.05f, 30.4f), Quaternion.LookRotation(Vector3.back));
        var output = new StringWriter();
        var previous = Console.Out;
        // The suppression message only shows in console output, so output is captured here and
        // restored in finally.
        Console.SetOut(output);
        try
        {
            gun.Fire();
            Host.Program.RunFrames(6);
            Assert.Contains("GalriBex_BulletWhiz", PlayedClips());
            Assert.Contains("GalriBex_BulletImpact", PlayedClips());
            Assert.Contains("[SoundEnhancer] Suppression triggered", output.ToString());
            // Suppression lowers the listener volume to the module's muffle level.
            Assert.Equal(BulletFXModule.MuffleLevel, AudioListener.volume, 2);
            var ring = GameObject.Find("GalriBex_SoundEnhancer_Tinnitus").GetComponent<AudioSource>();
            Assert.True(ring.isPlaying && ring.volume > 0f);
            Assert.NotEqual("none", VisualFXModule.ActiveBackendName);
            // 450 frames, 5 s, after which the volume has to be back at full.
            Host.Program.RunFrames(5 * 90);
            Assert.Equal(1f, AudioListener.volume, 2);
        }
        finally
        {
            Console.SetOut(previous);
            UnityEngine.Object.Destroy(gun.gameObject);
            UnityEngine.Object.Destroy(wall);
            SuppressionFX.Reset();
            Host.Program.RunFrames(2);
        }
    }

    [Theory]
    [InlineData(0.2f, 0.1f, 0f, true, false)]   // the same impact from the other source: dropped
    [InlineData(0.2f, 0.1f, 0f, false, true)]   // the same source twice is two impacts
    [InlineData(0.5f, 0.1f, 0f, true, true)]    // past the 0.35 s window
    [InlineData(0.2f, 0.4f, 0f, true, true)]    // more than 0.25 m away
    [InlineData(0.2f, 0.1f, 0.6f, true, true)]  // another direction
    public void TheImpactLedgerDropsOnlyTheOtherSourcesEcho(float later, float apart, float turn, bool otherSource, bool emits)
    {
        var ledger = new BulletImpactLedger();
        // The first impact, at 1 s at the origin heading +Z from the first source, always emits.
        Assert.True(ledger.ShouldEmit(1f, System.Numerics.Vector3.Zero, System.Numerics.Vector3.UnitZ, false));
        // The second comes `later` seconds after it, `apart` metres along x, with its direction
        // tipped by `turn`, e.g. (0.6, 0, 1). otherSource marks it as coming from the other
        // source.
        Assert.Equal(emits, ledger.ShouldEmit(1f + later, new System.Numerics.Vector3(apart, 0f, 0f),
            new System.Numerics.Vector3(turn, 0f, 1f), otherSource));
    }
}
