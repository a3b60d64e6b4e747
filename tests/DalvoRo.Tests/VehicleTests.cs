/*
 * Exercises faction vehicles and drones end to end: a test installs a crate whose factory builds a
 * box body, spawns it directly or by a faction request, then runs frames, blasts or attacks it and
 * checks the counts, wrecks and status text the modules report. The constructor lays a ground slab
 * and puts the local rig at the origin. Dispose runs after every test and undoes shared state in a
 * set order: it leaves the seat, clears wrecks, destroys Test. bodies, restores the earlier pack
 * and lets effects fade, then resets suppression and the medical profile.
 */
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Combat;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using Il2CppSLZ.Vehicle;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Faction vehicles and drones spawned through the game stand-in's warehouse.</summary>
[Collection("host")]
public sealed class VehicleTests : IDisposable
{
    /// <summary>
    /// Read when each test instance is built, before any test switches packs, so Dispose can put
    /// the user's selection back.
    /// </summary>
    readonly string _previous = MilsimLoadouts.GetLocalPackChoice().StorageKey;
    readonly GameObject _ground;
    Seat _seat;

    public VehicleTests()
    {
        // Called before the world is touched; the host collection already keeps xUnit from running
        // these classes in parallel.
        HostFixture.BeginBehindTheLock();
        _ground = new GameObject("Ground");
        // A centre at y -0.5 and a height of 1 put the slab's top face at y 0, the height the rig
        // is moved to.
        _ground.transform.position = new Vector3(0f, -0.5f, 0f);
        _ground.AddComponent<BoxCollider>().size = new Vector3(400f, 1f, 400f);
        GameWorld.LocalRig.transform.position = Vector3.zero;
    }

    /// <summary>Spawns the crate through the game's warehouse, as the game spawns one; the object made.</summary>
    internal static GameObject Spawn(string barcode, Vector3 at)
    {
        // Stays null unless the callback runs inside AssetSpawner.Spawn, so a spawn that completes
        // later makes this method return null.
        GameObject spawned = null;
        var spawnable = new Spawnable { crateRef = new SpawnableCrateReference(barcode) };
        AssetSpawner.Register(spawnable);
        AssetSpawner.Spawn(spawnable, at, Quaternion.identity, null, null, true, null, (Il2CppSystem.Action<GameObject>)(go => spawned = go), null);
        return spawned;
    }

    /// <summary>
    /// The smallest vehicle the tests need: a Rigidbody, a box collider of the given size and the
    /// ObjectDestructible that the drone test reads back from the spawned root.
    /// </summary>
    internal static GameObject Body(string name, Vector3 size)
    {
        var root = new GameObject(name);
        root.AddComponent<Rigidbody>();
        root.AddComponent<BoxCollider>().size = size;
        root.AddComponent<ObjectDestructible>();
        return root;
    }

    /// <summary>Saves and selects a pack whose Ukraine side fields one free vehicle, one at a time on the field; returns it.</summary>
    internal static MilsimLoadouts.VehicleDefinition UseVehiclePack(string barcode, string name, string vehicleClass, int hull, bool explodes = false)
    {
        // Side ua fields one vehicle with maxSpawns 1 and ticketCost 0, and the explodesOnDestroy
        // flag is added only when asked. Side ru is active but has no vehicles. Name, barcode and
        // class are spliced in unescaped, so they must not contain quotes.
        string pack = "{\"schemaVersion\":3,\"factionRegistry\":{\"pool\":{\"ua\":{\"id\":\"ua\",\"name\":\"Ukraine\",\"vehicles\":[" +
            $"{{\"name\":\"{name}\",\"barcode\":\"{barcode}\",\"class\":\"{vehicleClass}\",\"maxSpawns\":1,\"ticketCost\":0,\"hullHealth\":{hull}" + (explodes ? ",\"explodesOnDestroy\":true" : "") + "}]}," +
            "\"ru\":{\"id\":\"ru\",\"name\":\"Russia\"}},\"active\":[\"ua\",\"ru\"],\"sideOneCount\":1},\"presets\":[]}";
        // The result text serves as the failure message, so a rejected save or selection reports
        // why.
        Assert.True(MilsimLoadouts.SaveDownloadedPack("Vehicle Test", pack, out var result), result);
        Assert.True(MilsimLoadouts.SetActivePack("Vehicle Test", out result), result);
        return MilsimLoadouts.GetFactionVehicles(MilsimTeam.Team1).Single();
    }

    /// <summary>Selects the pack chosen before again and deletes the one UseVehiclePack saved.</summary>
    internal static void DropVehiclePack(string previous)
    {
        // The restore result is ignored, and File.Delete does not throw for a missing file, so
        // this also runs after a failed save.
        MilsimLoadouts.SetActivePack(previous, out _);
        string packs = Path.Combine(HostFixture.Root, "UserData", "GalriBex", "Milsim", "Packs");
        File.Delete(Path.Combine(packs, "Vehicle Test.json"));
        File.Delete(Path.Combine(packs, "Vehicle Test.meta.json"));
    }

    /// <summary>
    /// Defines the truck, saves a held jeep as a second Team1 vehicle and spawns the truck once. It
    /// then checks that the cap of 1 refuses a second spawn, blasts the truck until none is live
    /// and clears its single wreck.
    /// </summary>
    [Fact]
    public void AFactionVehicleSpawnsWithinItsFieldCapAndBlastsWreckItUntilTheWreckIsCleared()
    {
        GameWorld.InstallCrate("Test.Truck", "Test Truck", () => Body("Test Truck", new Vector3(2f, 2f, 4f)));
        var truck = UseVehiclePack("Test.Truck", "Test Truck", "Truck", 100);

        GameWorld.InstallCrate("Test.Jeep", "Test Jeep", () => Body("Test Jeep", new Vector3(2f, 2f, 3f)));
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        hand.AttachObject(Spawn("Test.Jeep", new Vector3(-6f, 1f, 0f)));
        // The save runs while the jeep is attached to the right hand. The reply names it as
        // unlimited and free, and Team1 then lists two vehicles.
        Assert.True(MilsimLoadouts.SaveGrabbedVehicle(MilsimTeam.Team1, out var result), result);
        hand.DetachObject();
        Assert.StartsWith("Saved Test Jeep to ", result);
        Assert.EndsWith(" (unlimited, free)", result);
        Assert.Equal(2, MilsimLoadouts.GetFactionVehicles(MilsimTeam.Team1).Count);

        Assert.True(MilsimLoadouts.SpawnFactionVehicleForRequester(MilsimTeam.Team1, truck, MilsimModule.GetLocalPlatformId(), out result), result);
        Assert.StartsWith("Spawned Test Truck for ", result);
        Host.Program.RunFrames(5);
        Assert.Equal(1, VehicleDamageModule.CountLiveVehicles(MilsimTeam.Team1, "Test.Truck"));
        // With one truck live against maxSpawns 1, a second request must fail and report 1/1 on
        // the field.
        Assert.False(MilsimLoadouts.SpawnFactionVehicleForRequester(MilsimTeam.Team1, truck, MilsimModule.GetLocalPlatformId(), out result));
        Assert.Contains("1/1 Test Truck on the field", result);

        // Only an active Poolee carrying the truck barcode is taken.
        var spawned = UnityEngine.Object.FindObjectsOfType<Poolee>().Single(p => p.SpawnableCrate?.Barcode?.ID == "Test.Truck" && p.gameObject.activeInHierarchy);
        // At most 12 blasts one unit above the hull, 90 frames apart, stopping once the live count
        // reaches 0; the hull health of 100 must be spent within that budget.
        for (int i = 0; i < 12 && VehicleDamageModule.CountLiveVehicles(MilsimTeam.Team1, "Test.Truck") > 0; i++)
        {
            GameWorld.Explode(spawned.transform.position + Vector3.up, 4f, 2500f, 50f);
            Host.Program.RunFrames(90);
        }
        Assert.Equal(0, VehicleDamageModule.CountLiveVehicles(MilsimTeam.Team1, "Test.Truck"));
        // Exactly one wreck must remain, the one left by the destroyed truck.
        Assert.True(VehicleDamageModule.ClearAllWrecks(out result), result);
        Assert.Equal("Cleared 1 vehicle wreck(s)", result);
    }

    [Fact]
    public void ADroneAbsorbsTwoHitsAndTheThirdDestroysIt()
    {
        GameWorld.InstallCrate("Test.Drones.FpvDrone", "FPV Drone", () => Body("FPV Drone", new Vector3(0.4f, 0.1f, 0.4f)));
        var drone = Spawn("Test.Drones.FpvDrone", new Vector3(3f, 1f, 3f)).GetComponent<ObjectDestructible>();
        Assert.NotNull(drone.transform.root.GetComponentsInChildren<Collider>().FirstOrDefault(c => c.gameObject.name == "GalriBex_DroneHitbox"));
        // The drone must still be intact before each of three 500-damage piercing hits, and
        // destroyed only after the third.
        for (int hit = 1; hit <= 3; hit++)
        {
            Assert.False(drone.destroyed);
            drone.ReceiveAttack(new Attack { damage = 500f, attackType = AttackType.Piercing });
            Host.Program.RunFrames(45);
        }
        Assert.True(drone.destroyed);
    }

    /// <summary>
    /// Seats the local rig in a 5000-hull APC, sets off a blast 3 units to its side and follows it
    /// with a chest hit. From the console log it then checks for a single hull spall wound, no real
    /// damage intake and no knockdown.
    /// </summary>
    [Fact]
    public void ASeatedOccupantTakesOneHullSpallWoundInsteadOfTheBlastsFragmentsOrKnockdown()
    {
        GameWorld.InstallCrate("Test.Apc", "Test APC", () =>
        {
            var root = Body("Test APC", new Vector3(2f, 2f, 4f));
            // The Seat child lets the test find the seat after spawning, through its parent
            // Poolee's barcode.
            new GameObject("Seat").AddComponent<Seat>().transform.SetParent(root.transform, false);
            return root;
        });
        var apc = UseVehiclePack("Test.Apc", "Test APC", "Apc", 5000);
        Assert.True(MilsimLoadouts.SpawnFactionVehicleForRequester(MilsimTeam.Team1, apc, MilsimModule.GetLocalPlatformId(), out var result), result);
        Host.Program.RunFrames(5);
        _seat = UnityEngine.Object.FindObjectsOfType<Seat>().Single(s => s.GetComponentInParent<Poolee>()?.SpawnableCrate?.Barcode?.ID == "Test.Apc");
        GameWorld.LocalRig.transform.position = _seat.transform.position;
        _seat.IngressRig(GameWorld.LocalRig);

        // Console output is captured so the [Medical] lines can be read; finally puts the previous
        // writer back even if a command throws.
        var output = new StringWriter();
        var previous = Console.Out;
        Console.SetOut(output);
        try
        {
            Vector3 at = _seat.transform.position + Vector3.right * 3f;
            // Invariant formatting keeps decimal points as dots under any culture, so the command
            // parses the coordinates as written.
            Host.Program.Run(FormattableString.Invariant($"explode {at.x} {at.y + 1f} {at.z} 6"));
            Host.Program.RunFrames(3);
            Host.Program.Run("hit CHEST 30"); // within the hull's 0.4 s guard: the game's own hit is vetoed
        }
        finally { Console.SetOut(previous); }
        var medical = output.ToString().Split('\n').Where(line => line.Contains("[Medical]")).ToList();
        Assert.Equal("vehicle hull absorbed the blast", BlastCover.GetStatusLine());
        // Exactly one medical line may contain ' old from ', and that line must name hull spall.
        Assert.Contains("Vehicle hull spall", Assert.Single(medical, line => line.Contains(" old from ")));
        Assert.DoesNotContain(medical, line => line.Contains("Real damage intake"));
        Assert.False(ExplosionModule.KnockdownActive);
    }

    public void Dispose()
    {
        // Only the APC test sets the seat, so after the other tests it is null.
        _seat?.EgressRig(true);
        VehicleDamageModule.ClearAllWrecks(out _);
        // Matches by barcode prefix and a Rigidbody, which covers every body built by Body.
        foreach (var poolee in UnityEngine.Object.FindObjectsOfType<Poolee>().Where(p => p.SpawnableCrate?.Barcode?.ID?.StartsWith("Test.") == true && p.GetComponent<Rigidbody>()))
            UnityEngine.Object.Destroy(poolee.gameObject);
        DropVehiclePack(_previous);
        UnityEngine.Object.Destroy(_ground);
        Host.Program.RunFrames(9 * 90); // a blast's deafening fades
        SuppressionFX.Reset();
        MedicalModule.ResetLocalProfile("test end");
        Host.Program.RunFrames(2);
    }
}
