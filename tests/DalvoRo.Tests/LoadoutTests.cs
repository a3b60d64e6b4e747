/*
 * Edits loadout presets in a scratch pack and issues kit from it. The constructor installs a
 * shoulder-slot rifle crate with a mesh and renderer, saves an empty "Preset Test" pack and makes
 * it active. The test saves held gear as a preset, renames it, sets its ammo and player limit,
 * then joins a team and equips. It checks the ammo count and that the issued rifle is holstered.
 * Dispose leaves the team, destroys rifles, clears ammo, reselects the pack stored in _previous
 * and deletes both scratch pack files.
 */
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Preset editing and kit issue on a scratch pack; the pack selected before is selected again at the end.</summary>
[Collection("host")]
public sealed class LoadoutTests : IDisposable
{
    /// <summary>
    /// Read in the field initialiser, before the constructor makes the scratch pack active.
    /// </summary>
    readonly string _previous = MilsimLoadouts.GetLocalPackChoice().StorageKey;
    /// <summary>
    /// One cartridge object per test instance, passed to every rifle the crate builds.
    /// </summary>
    readonly CartridgeData _cartridge = GameWorld.CreateCartridge("5.56mm", 900f, 1f);

    public LoadoutTests()
    {
        HostFixture.BeginBehindTheLock();
        GameWorld.InstallCrate("Test.KitRifle", "Kit Rifle", () =>
        {
            var gun = GameWorld.BuildGun("Kit Rifle", _cartridge, SlotType.SHOULDER).gameObject;
            gun.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = "Kit Rifle" };
            gun.AddComponent<MeshRenderer>();
            return gun;
        });
        Assert.True(MilsimLoadouts.SaveDownloadedPack("Preset Test", "{\"presets\":[]}", out var result), result);
        Assert.True(MilsimLoadouts.SetActivePack("Preset Test", out result), result);
    }

    static GameObject SpawnRifle() => VehicleTests.Spawn("Test.KitRifle", Vector3.up);

    [Fact]
    public void HeldGearIsSavedAsAPresetRenamedGivenAmmoAndIssuedHolsteredWithThatAmmo()
    {
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        var rifle = SpawnRifle();
        hand.AttachObject(rifle.GetComponent<Gun>().triggerGrip.gameObject);
        Assert.True(MilsimLoadouts.SaveHeldItemsAsPreset("Rifleman", MilsimTeam.Team1, out var result), result);
        Assert.StartsWith("Saved 1 item(s) as ", result);
        hand.DetachObject();
        UnityEngine.Object.Destroy(rifle);

        Assert.True(MilsimLoadouts.RenamePreset("Rifleman", "Marksman", MilsimTeam.Team1, out result), result);
        // The ammo values are clamped: 60 stays, -5 becomes 0 and 12000 is capped at 9999, as the
        // result string shows.
        Assert.True(MilsimLoadouts.SetPresetAmmo("Marksman", MilsimTeam.Team1, 60, -5, 12000, out result), result);
        Assert.Equal("Marksman: ammo set to L60 / M0 / H9999", result);
        // A requested limit of 99 is stored as 64.
        Assert.True(MilsimLoadouts.SetPresetPlayerLimit("Marksman", MilsimTeam.Team1, 99, out result), result);
        Assert.Equal(64, MilsimLoadouts.GetPresetPlayerLimit("Marksman", MilsimTeam.Team1));

        Assert.True(MilsimModule.JoinTeam(MilsimTeam.Team1, out result), result);
        Assert.True(MilsimModule.SetOwnLoadout("Marksman", out result), result);
        Assert.True(MilsimLoadouts.EquipLocal(out result), result);
        // 180 frames let the kit be issued before the checks.
        Host.Program.RunFrames(180);
        // The preset's light ammo of 60 is counted on the first light cartridge.
        Assert.Equal(60, AmmoInventory.Instance.GetCartridgeCount(AmmoInventory.Instance.lightAmmoGroup.cartridges[0]));
        var issued = UnityEngine.Object.FindObjectsOfType<Gun>().Single(g => g.name == "Kit Rifle" && g.gameObject.activeInHierarchy);
        var holster = GameWorld.LocalRig.GetComponentsInChildren<InventorySlotReceiver>().Single(slot => slot._slottedWeapon && slot._slottedWeapon.GetComponentInParent<Gun>() == issued);
        // The holster slot carrying the issued rifle has a child named GalriBex_StaticWeapon.
        Assert.NotNull(holster.transform.Find("GalriBex_StaticWeapon"));
    }

    public void Dispose()
    {
        MilsimModule.LeaveTeam(out _);
        foreach (var gun in UnityEngine.Object.FindObjectsOfType<Gun>().Where(g => g.name == "Kit Rifle")) UnityEngine.Object.Destroy(gun.gameObject);
        AmmoInventory.Instance.ClearAmmo();
        MilsimLoadouts.SetActivePack(_previous, out _);
        File.Delete(Path.Combine(HostFixture.Root, "UserData", "GalriBex", "Milsim", "Packs", "Preset Test.json"));
        File.Delete(Path.Combine(HostFixture.Root, "UserData", "GalriBex", "Milsim", "Packs", "Preset Test.meta.json"));
        Host.Program.RunFrames(2);
    }
}
