using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Vehicle;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class CombatVehicleBlastTests : IDisposable
{
    readonly string _previous = MilsimLoadouts.GetLocalPackChoice().StorageKey;
    readonly GameObject _ground;
    Seat _seat;

    public CombatVehicleBlastTests()
    {
        HostFixture.BeginBehindTheLock();
        _ground = new GameObject("Ground");
        _ground.transform.position = new Vector3(0f, -0.5f, 0f);
        _ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        GameWorld.LocalRig.transform.position = Vector3.zero;
    }

    [Fact]
    public void ASeatedOccupantTakesOneHullSpallWoundInsteadOfTheBlastsFragmentsOrKnockdown()
    {
        GameWorld.InstallCrate("Test.Apc", "Test APC", () =>
        {
            var root = new GameObject("Test APC");
            root.AddComponent<Rigidbody>();
            root.AddComponent<BoxCollider>().size = new Vector3(2f, 2f, 4f);
            root.AddComponent<ObjectDestructible>();
            new GameObject("Seat").AddComponent<Seat>().transform.SetParent(root.transform, false);
            return root;
        });
        string pack = "{\"schemaVersion\":3,\"factionRegistry\":{\"pool\":{\"ua\":{\"id\":\"ua\",\"name\":\"Ukraine\",\"vehicles\":[" +
            "{\"name\":\"Test APC\",\"barcode\":\"Test.Apc\",\"class\":\"Apc\",\"maxSpawns\":1,\"ticketCost\":0,\"hullHealth\":5000}]}," +
            "\"ru\":{\"id\":\"ru\",\"name\":\"Russia\"}},\"active\":[\"ua\",\"ru\"],\"sideOneCount\":1},\"presets\":[]}";
        Assert.True(MilsimLoadouts.SaveDownloadedPack("Hull Test", pack, out var result), result);
        Assert.True(MilsimLoadouts.SetActivePack("Hull Test", out result), result);
        var apc = MilsimLoadouts.GetFactionVehicles(MilsimTeam.Team1).Single();
        Assert.True(MilsimLoadouts.SpawnFactionVehicleForRequester(MilsimTeam.Team1, apc, MilsimModule.GetLocalPlatformId(), out result), result);
        Host.Program.RunFrames(5);
        _seat = UnityEngine.Object.FindObjectsOfType<Seat>().Single(s => s.GetComponentInParent<Poolee>()?.SpawnableCrate?.Barcode?.ID == "Test.Apc");
        GameWorld.LocalRig.transform.position = _seat.transform.position;
        _seat.IngressRig(GameWorld.LocalRig);

        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Vector3 at = _seat.transform.position + Vector3.right * 3f;
            Host.Program.Run(FormattableString.Invariant($"explode {at.x} {at.y + 1f} {at.z} 6"));
            Host.Program.RunFrames(3);
            Host.Program.Run("hit CHEST 30"); // within the hull's 0.4 s guard: the game's own hit is vetoed
        }
        finally { Console.SetOut(previous); }
        var medical = output.ToString().Split('\n').Where(line => line.Contains("[Medical]")).ToList();
        Assert.Equal("vehicle hull absorbed the blast", BlastCover.GetStatusLine());
        Assert.Contains("Vehicle hull spall", Assert.Single(medical, line => line.Contains(" old from ")));
        Assert.DoesNotContain(medical, line => line.Contains("Real damage intake"));
        Assert.False(ExplosionModule.KnockdownActive);
    }

    public void Dispose()
    {
        _seat?.EgressRig(true);
        VehicleDamageModule.ClearAllWrecks(out _);
        foreach (var poolee in UnityEngine.Object.FindObjectsOfType<Poolee>().Where(p => p.SpawnableCrate?.Barcode?.ID == "Test.Apc"))
            UnityEngine.Object.Destroy(poolee.gameObject);
        MilsimLoadouts.SetActivePack(_previous, out _);
        string packs = Path.Combine(HostFixture.Root, "UserData", "GalriBex", "Milsim", "Packs");
        File.Delete(Path.Combine(packs, "Hull Test.json"));
        File.Delete(Path.Combine(packs, "Hull Test.meta.json"));
        UnityEngine.Object.Destroy(_ground);
        Host.Program.RunFrames(9 * 90); // the blast's deafening fades
        SuppressionFX.Reset();
        MedicalModule.ResetLocalProfile("test end");
        Host.Program.RunFrames(2);
    }
}
