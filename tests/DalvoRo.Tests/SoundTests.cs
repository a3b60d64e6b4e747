/*
 * Checks the sound framework through the host's audio log. Distant shots get extra layers
 * according to weapon class and range, a wind bed loops around the player, weapon foley under a
 * gun is made 3D or muted, and a grenade bounce is placed in the world and recorded as ground
 * contact. Each test makes its own sources or gun and destroys them afterwards.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.SoundFramework;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Audio;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class SoundTests
{
    /// <summary>Fires a gun of the name at the distance from the player's head; returns the added layers' volumes.</summary>
    static float[] ShootFrom(string name, float metres)
    {
        HostFixture.BeginBehindTheLock();
        Vector3 head = GalriBexPlayer.MainCamera.transform.position;
        // The rifle is placed the given number of metres ahead of the head along world forward,
        // pointing straight up.
        Gun gun = BulletFxTests.LoadedRifle(name, head + Vector3.forward * metres, Quaternion.LookRotation(Vector3.up));
        try
        {
            int before = Audio3dManager.Played.Count + 1; // the gun's own report comes first
            gun.Fire();
            // The layers are derived from the shot's clip off the main thread, in real time.
            for (int i = 0; i < 60 && Audio3dManager.Played.Count <= before; i++)
            {
                Host.Program.RunFrames(1);
                Thread.Sleep(5);
            }
            return Audio3dManager.PlayedVolumes.Skip(before).ToArray();
        }
        finally
        {
            UnityEngine.Object.Destroy(gun.gameObject);
            Host.Program.RunFrames(2);
        }
    }

    [Fact]
    public void ARifleShotFarAwayAddsItsMidAndFarLayers()
    {
        float[] volumes = ShootFrom("Distant M4 Rifle", 150f);
        // Only the first status line is compared.
        Assert.Equal("Rifle at 150 m | mid 0.51 | far 0.45", GunshotAcousticsModule.GetStatusLine().Split('\n')[0]);
        Assert.Equal(2, volumes.Length);
        Assert.All(volumes, volume => Assert.InRange(volume, 0.1f, 0.5f));
    }

    /// <summary>
    /// The rows bound each class's reach: a pistol gets no layers at 280 m; a rifle gets them at
    /// 280 m but not at 30 m or 350 m; a sniper rifle still gets them at 350 m.
    /// </summary>
    [Theory]
    [InlineData("Glock pistol", 280f, false)]
    [InlineData("M4 Rifle", 280f, true)]
    [InlineData("M4 Rifle", 30f, false)]
    [InlineData("M24 sniper", 350f, true)]
    [InlineData("M4 Rifle", 350f, false)]
    public void EachWeaponClassIsHeardOutToItsOwnRange(string name, float metres, bool layered)
        => Assert.Equal(layered, ShootFrom(name, metres).Length > 0);

    [Fact]
    public void TheWindBedPlaysAroundThePlayer()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.RunFrames(10);
        var bed = GameObject.Find("GalriBex_Ambience").GetComponentsInChildren<AudioSource>()
            .Single(source => source.clip && source.clip.name == "GalriBex_WindBed");
        Assert.True(bed.isPlaying && bed.loop && bed.volume > 0f);
    }

    [Theory]
    [InlineData("Magazine", "mag_insert", 1f, 0.15f)] // weapon foley is made 3D and short-ranged
    [InlineData("ShellCasing", "casing_drop", 0f, 0f)] // spent casings are muted
    public void WeaponSoundsAreLocalizedAndCasingsMuted(string part, string clip, float blend, float volume)
    {
        HostFixture.BeginBehindTheLock();
        var cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);
        Gun gun = GameWorld.BuildGun("Foley Rifle", cartridge, SlotType.SHOULDER);
        var source = new GameObject(part).AddComponent<AudioSource>();
        source.transform.SetParent(gun.transform, false);
        source.clip = AudioClip.Create(clip, 44100, 1, 44100, false);
        source.loop = true;
        // The source starts flat and looping at 0.15, so any change after 300 frames comes from
        // the module.
        source.spatialBlend = 0f;
        source.volume = 0.15f;
        source.Play();
        try
        {
            Host.Program.RunFrames(300);
            Assert.Equal((blend, volume), (source.spatialBlend, source.volume));
            // Only a localized source is checked for its 26 m range.
            if (blend > 0f) Assert.Equal(26f, source.maxDistance);
        }
        finally
        {
            UnityEngine.Object.Destroy(gun.gameObject);
            Host.Program.RunFrames(2);
        }
    }

    [Fact]
    public void AGrenadeBounceIsHeardWhereItLandsAndMarksTheGround()
    {
        HostFixture.BeginBehindTheLock();
        var player = new GameObject("AudioPlayer [7]").AddComponent<AudioSource>();
        player.transform.position = new Vector3(40f, 0f, 40f);
        // A five-second clip keeps the sound playing through the 300 frames.
        player.clip = AudioClip.Create("grenade_collision_dirt_short_02", 44100 * 5, 1, 44100, false);
        player.spatialBlend = 0f;
        player.Play();
        try
        {
            Host.Program.RunFrames(300);
            Assert.Equal(1f, player.spatialBlend);
            // Contact is matched by distance: 5 m from the sound counts, 30 m does not.
            Assert.True(DalvoRo.Modules.Combat.GrenadeAudioFixModule.HasRecentGroundContact(new Vector3(45f, 0f, 40f)));
            Assert.False(DalvoRo.Modules.Combat.GrenadeAudioFixModule.HasRecentGroundContact(new Vector3(70f, 0f, 40f)));
        }
        finally { UnityEngine.Object.Destroy(player.gameObject); }
    }
}
