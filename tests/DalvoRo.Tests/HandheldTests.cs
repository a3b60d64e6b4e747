/*
 * Tests the handheld flag feature end to end. FlagPallet writes or removes the pallet files named
 * in an embedded JSON resource and reruns the private installation check, so each test finds the
 * pallet installed. The tests press BoneMenu entries, host a loopback Fusion lobby and spawn
 * through AssetSpawner. They confirm that spawns are refused outside a lobby, that a spawned
 * object without the bound layout is despawned, and that the cloth from BuildBlankFlag appears at
 * the chosen size and can be deleted. FlagRegistryTests drives the registry with a fake entity, a
 * fake spawner and a clock the test sets. HandheldWorldFlagTests checks that capture-point poles
 * follow the match.
 */
using BoneLib.BoneMenu;
using DalvoRo.Modules.Milsim;
using GameHost;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Interaction;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using LabFusion.Network;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class HandheldTests : IDisposable
{
    public HandheldTests()
    {
        HostFixture.BeginBehindTheLock();
        // The pallet has to be present before any test, because the check at the end of FlagPallet
        // decides whether the page may spawn.
        FlagPallet(true);
    }

    /// <summary>
    /// Removing the files and rechecking leaves the installation absent for later tests.
    /// </summary>
    public void Dispose() => FlagPallet(false);

    /// <summary>
    /// Puts the flag pallet's blank placeholder files (the embedded handheld list) where an asset
    /// install puts them, or removes them, and runs the flag page's check of them as the mod's start does.
    /// </summary>
    internal static void FlagPallet(bool present)
    {
        // Each "files" entry gives a relative "path" and a "bytes" length, and a zero-filled file
        // of that length is written under the pallet folder.
        using var list = System.Text.Json.JsonDocument.Parse(typeof(Core).Assembly.GetManifestResourceStream("DalvoRo.Resources.handheld-assets.json"));
        foreach (var file in list.RootElement.GetProperty("files").EnumerateArray())
        {
            string path = Path.Combine(DalvoRo.Modules.CloudSync.GalriBexAssetModule.ContentModsDirectory, MilsimHandheldFlags.Pallet, file.GetProperty("path").GetString());
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            if (present) File.WriteAllBytes(path, new byte[file.GetProperty("bytes").GetInt32()]);
            else File.Delete(path);
        }
        // The private static check is called through reflection with no arguments.
        typeof(MilsimHandheldFlags).GetMethod("VerifyInstallation", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)!.Invoke(null, null);
    }

    [Fact]
    public void TheFlagPageCyclesTheSizeRefusesOutsideALobbyAndDespawnsAFlagThatIsNotTheAuthoredCloth()
    {
        float scale = MilsimHandheldFlags.SpawnScale;
        GameObject built = null;
        // The builder returns a bare GameObject with none of the corners, pins or cloth the mod
        // binds, so the spawned object is not accepted as the flag.
        GameWorld.InstallCrate(MilsimHandheldFlags.Barcode, "Faction Cloth", () => built = new GameObject("Faction Cloth"));
        try
        {
            Host.Program.RunFrames(2);
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Spawn size: " + scale.ToString("0.00") + "x"));
            // The size button steps by 0.25 and wraps past 2 to 0.5: 1.75 becomes 2.0, and 2.0
            // becomes 0.5.
            Assert.Equal(scale + 0.25f > 2f ? 0.5f : scale + 0.25f, MilsimHandheldFlags.SpawnScale);
            Assert.False(MilsimHandheldFlags.Request(false, out var result));
            Assert.Equal("Join a Fusion lobby to spawn a grabbable flag", result);

            // Hosting a loopback lobby lets the page spawn; the 30 frames give the module time to
            // see the lobby.
            LoopbackLobby.Host(0);
            Host.Program.RunFrames(30);
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Spawn Your Flag"));
            Host.Program.RunFrames(180);
            Assert.NotNull(built);
            // The wrong object was spawned and then deactivated, and the creator's slot fell back
            // to Absent.
            Assert.False(built.activeInHierarchy);
            Assert.Equal("Absent", MilsimHandheldFlags.Snapshot().Phase);
        }
        finally
        {
            MilsimHandheldFlags.SetSpawnScale(scale);
            LoopbackLobby.Leave();
            Host.Program.RunFrames(2);
        }
    }

    /// <summary>
    /// A blank stand-in for the flag pallet's authored cloth, whose art is not here: the layout the
    /// mod binds (two corners with a body and a grip each, two skin pins, a 17 x 25 cloth).
    /// </summary>
    internal static GameObject BuildBlankFlag()
    {
        var root = new GameObject("Faction Cloth");
        root.AddComponent<MarrowEntity>();
        var pins = new Transform[2];
        for (int i = 0; i < 2; i++)
        {
            string side = i == 0 ? "Left" : "Right";
            var corner = new GameObject(side + "Corner");
            corner.transform.SetParent(root.transform, false);
            corner.transform.localPosition = new Vector3(i - 0.5f, 0f, 0f);
            corner.AddComponent<Rigidbody>();
            corner.AddComponent<BoxCollider>().size = Vector3.one * 0.05f;
            var grip = new GameObject("Grip");
            grip.transform.SetParent(corner.transform, false);
            grip.AddComponent<Grip>();
            pins[i] = new GameObject("Cloth" + side + "Pin").transform;
            pins[i].SetParent(root.transform, false);
        }
        var fabric = new GameObject("Fabric");
        fabric.transform.SetParent(root.transform, false);
        var vertices = new Vector3[17 * 25];
        // Vertex v sits at column v % 25 and row v / 25. For example, v = 26 is column 1, row 1,
        // at (1/24 - 0.5, -0.04, 0): columns span -0.5 to 0.5 and rows hang down 0.04 apart.
        for (int v = 0; v < vertices.Length; v++) vertices[v] = new Vector3(v % 25 / 24f - 0.5f, -(v / 25) * 0.04f, 0f);
        var skin = fabric.AddComponent<SkinnedMeshRenderer>();
        skin.sharedMesh = new Mesh { name = "Faction Cloth", vertices = vertices };
        // The two pins are the skin's only bones, one for each corner side.
        skin.bones = pins;
        skin.sharedMaterial = new Material(Shader.Find("Universal Render Pipeline/Lit"));
        fabric.AddComponent<Cloth>().vertices = vertices;
        return root;
    }

    /// <summary>
    /// The object search includes inactive objects only when active is false, so pooled, despawned
    /// flags can be found. The filter keeps poolees whose crate has the flag barcode and whose
    /// active state matches.
    /// </summary>
    static Poolee[] Flags(bool active) => UnityEngine.Object.FindObjectsOfType<Poolee>(!active)
        .Where(p => p.SpawnableCrate?.Barcode?.ID == MilsimHandheldFlags.Barcode && p.gameObject.activeInHierarchy == active).ToArray();

    [Fact]
    public void TheGuardsRefuseStrayFlagSpawnsAndInALobbyThePageSpawnsTheAuthoredClothAtTheChosenSizeAndDeletesIt()
    {
        float scale = MilsimHandheldFlags.SpawnScale;
        // Clears pooled flags left from earlier runs, so Single below sees only this test's flag.
        foreach (var pooled in Flags(false)) UnityEngine.Object.Destroy(pooled.gameObject);
        GameWorld.InstallCrate(MilsimHandheldFlags.Barcode, "Faction Cloth", BuildBlankFlag);
        try
        {
            MilsimHandheldFlags.SetSpawnScale(1.5f);
            var stray = new Spawnable { crateRef = new SpawnableCrateReference(MilsimHandheldFlags.Barcode) };
            AssetSpawner.Register(stray);
            GameObject offline = null;
            // A direct spawn without a lobby: the callback records the object, and two frames
            // later it must be inactive.
            AssetSpawner.Spawn(stray, Vector3.up, Quaternion.identity, null, null, false, null, (Il2CppSystem.Action<GameObject>)(go => offline = go), null);
            Host.Program.RunFrames(2);
            Assert.False(offline.activeInHierarchy);

            LoopbackLobby.Host(0);
            Host.Program.RunFrames(30);
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Spawn Your Flag"));
            Host.Program.RunFrames(90);
            Assert.Equal("Present", MilsimHandheldFlags.Snapshot().Phase);
            var flag = Assert.Single(Flags(true)).gameObject;
            Assert.Equal(Vector3.one * 1.5f, flag.transform.localScale);
            // The spawned skin's material carries a base map texture, asserted to be 384 wide.
            Assert.Equal(384, flag.GetComponentInChildren<SkinnedMeshRenderer>().sharedMaterial.GetTexture("_BaseMap").width);

            // A network spawn of the same barcode while a flag is present still leaves exactly one
            // active flag.
            LabFusion.RPC.NetworkAssetSpawner.Spawn(new LabFusion.RPC.NetworkAssetSpawner.SpawnRequestInfo { Spawnable = stray, Position = Vector3.up });
            Host.Program.RunFrames(30);
            Assert.Single(Flags(true));

            // The page's labels follow the flag on the module's quarter-second sweep.
            Assert.True(TwoPlayerTests.OtherPlayer.WaitFor(() => Menu.List().Any(line => line.EndsWith("- Delete Flag")), 3));
            Assert.True(Menu.Press("GalriBex/Milsim/Handheld Flag/Delete Flag"));
            Host.Program.RunFrames(90);
            Assert.Equal("Absent", MilsimHandheldFlags.Snapshot().Phase);
            Assert.False(flag.activeInHierarchy);
        }
        finally
        {
            MilsimHandheldFlags.SetSpawnScale(scale);
            // Refreshes the page so its labels stop showing the deleted flag.
            HandheldBoneMenu.Refresh();
            LoopbackLobby.Leave();
            foreach (var pooled in Flags(false)) UnityEngine.Object.Destroy(pooled.gameObject);
            Host.Program.RunFrames(2);
        }
    }
}

/// <summary>The flag registry's answer to each way a spawn can end, on its own clock.</summary>
[Collection("host")]
public sealed class FlagRegistryTests
{
    /// <summary>
    /// Fake entity: Alive stays true until Despawn is first called, and Despawns counts the calls.
    /// </summary>
    sealed class Entity : GalriBex.Handheld.IFlagEntity
    {
        public int? NetworkId => 1;
        public uint NativeToken => 1;
        public bool Usable { get; init; } = true;
        public bool Alive => Despawns == 0;
        public int Despawns;
        public void Despawn() => Despawns++;
    }

    /// <summary>
    /// Fake spawner: Check returns Denial, where empty allows the spawn. Spawn only stores the
    /// completion callback, so the test decides when and how the spawn ends.
    /// </summary>
    sealed class Spawner : GalriBex.Handheld.IFlagSpawner
    {
        public string Denial = "";
        public Action<GalriBex.Handheld.IFlagEntity> Completed;
        public string Check(ulong creator, GalriBex.Handheld.FlagDesign design) => Denial;
        public void Spawn(GalriBex.Handheld.FlagState reservation, Action<GalriBex.Handheld.IFlagEntity> completed) => Completed = completed;
    }

    [Theory]
    [InlineData("denied", "Absent", "Not here")]
    [InlineData("failed", "Absent", "Flag could not be spawned")]
    [InlineData("unusable", "Deleting", "Flag native components are unavailable")]
    [InlineData("late", "Absent", "Spawn timed out; late results will be retired")]
    [InlineData("spawned", "Present", "")]
    public void EachSpawnOutcomeSettlesTheCreatorsSlot(string outcome, string phase, string reason)
    {
        double now = 0;
        var spawner = new Spawner { Denial = outcome == "denied" ? "Not here" : "" };
        // The clock delegate reads the local now, so the test moves time by assigning it.
        var registry = new GalriBex.Handheld.FlagRegistry(5, "Level", spawner, () => now);
        registry.Spawn(7, 1, 5, new GalriBex.Handheld.FlagDesign());
        var entity = new Entity { Usable = outcome != "unusable" };
        // Moving the clock to 31 and ticking times the pending spawn out before the result
        // arrives. The entity that arrives late is despawned, and the slot goes back to Absent.
        if (outcome == "late") { now = 31; registry.Tick(); }
        // A null completion counts as a failed spawn; an unusable entity is despawned and leaves
        // the slot in Deleting.
        if (outcome != "denied") spawner.Completed(outcome == "failed" ? null : entity);
        // A repeated request starts nothing.
        registry.Spawn(7, 1, 5, new GalriBex.Handheld.FlagDesign());
        var state = registry.Get(7);
        Assert.Equal((phase, reason), (state.Phase.ToString(), state.Reason));
        // Only the unusable and late entities are despawned, once each. On denial the entity is
        // never handed over.
        Assert.Equal(outcome is "unusable" or "late" ? 1 : 0, entity.Despawns);
    }
}

[Collection("host")]
public sealed class HandheldWorldFlagTests : MilsimTestBase
{
    [Fact]
    public void ACapturePointGetsAFlagPoleWhileTheMatchRunsAndLosesItWhenItEnds()
    {
        // The pole is named after the newest point's id. It exists only after Start and is gone
        // five frames after the session ends.
        JoinWithKitAndSpawn();
        MoveTo(20f, 0f, 20f);
        Assert.True(MilsimModule.AddPointHere(out var result), result);
        string pole = "GalriBexFlagPole_" + MilsimModule.Points[^1].Id;
        Assert.Null(GameObject.Find(pole));
        Start();
        Assert.NotNull(GameObject.Find(pole));
        Assert.True(MilsimModule.SetSessionActive(false, out result), result);
        Host.Program.RunFrames(5);
        Assert.Null(GameObject.Find(pole));
    }
}
