/*
 * Checks level-authored war terrain: trees whose branches snap and that fall, walls broken one
 * cell at a time, a level effect area that emits smoke and dust, and curtains holed by bullets.
 * Each test builds objects named as a level would author them and calls the matching OnLevelLoaded
 * to bind them. It then drives blasts or shots over frames. Finally it destroys the objects and
 * calls OnLevelLoaded again, so the next test binds without them.
 */
using DalvoRo.Modules.Milsim;
using GameHost;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Level-authored war terrain, bound the way the level-loaded step binds it.</summary>
[Collection("host")]
public sealed class WarTerrainTests
{
    public WarTerrainTests()
    {
        HostFixture.BeginBehindTheLock();
        GameWorld.LocalRig.transform.position = Vector3.zero;
    }

    /// <summary>
    /// Parenting happens before localPosition is set, so at is relative to the parent when one is
    /// given and is world space otherwise.
    /// </summary>
    static GameObject Part(string name, Transform parent, Vector3 at, Vector3 size)
    {
        var part = new GameObject(name);
        if (parent) part.transform.SetParent(parent, false);
        part.transform.localPosition = at;
        part.AddComponent<BoxCollider>().size = size;
        return part;
    }

    /// <summary>An authored wall of two cells there: intact and chunk meshes, and a collider for each cell.</summary>
    internal static (GameObject Wall, BoxCollider Left, BoxCollider Right) Wall(Vector3 at)
    {
        // Two 1 by 2 quads side by side, spanning x -1 to 0 and 0 to 1, one per cell. Intact and
        // Chunks share the mesh, and the two box colliders on Cells cover the same spans: centred
        // at x -0.5 and 0.5, 0.3 deep.
        var wall = new GameObject("DW_Brick_Test");
        wall.transform.position = at;
        var mesh = new Mesh { name = "Wall" };
        mesh.vertices = new[]
        {
            new Vector3(-1f, 0f, 0f), new Vector3(0f, 0f, 0f), new Vector3(0f, 2f, 0f), new Vector3(-1f, 2f, 0f),
            new Vector3(0f, 0f, 0f), new Vector3(1f, 0f, 0f), new Vector3(1f, 2f, 0f), new Vector3(0f, 2f, 0f),
        };
        // Each quad is two triangles wound 0,2,1 and 0,3,2, with the second quad's indices offset
        // by 4.
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2, 4, 6, 5, 4, 7, 6 };
        mesh.RecalculateBounds();
        foreach (var part in new[] { "Intact", "Chunks" })
        {
            var go = new GameObject(part);
            go.transform.SetParent(wall.transform, false);
            go.AddComponent<MeshFilter>().sharedMesh = mesh;
            go.AddComponent<MeshRenderer>();
        }
        var cells = new GameObject("Cells");
        cells.transform.SetParent(wall.transform, false);
        var left = cells.AddComponent<BoxCollider>();
        left.center = new Vector3(-0.5f, 1f, 0f);
        left.size = new Vector3(1f, 2f, 0.3f);
        var right = cells.AddComponent<BoxCollider>();
        right.center = new Vector3(0.5f, 1f, 0f);
        right.size = new Vector3(1f, 2f, 0.3f);
        return (wall, left, right);
    }

    /// <summary>A level's authored effect area (manifest and particle channels) and a wide floor below it.</summary>
    internal static GameObject[] EffectArea()
    {
        var root = new GameObject("NML_VfxSystem");
        root.transform.position = new Vector3(-50f, -10f, -50f);
        var manifest = new GameObject("Manifest");
        manifest.transform.SetParent(root.transform, false);
        var chunk = new GameObject("0000");
        chunk.transform.SetParent(manifest.transform, false);
        // The manifest is JSON text on a TextMesh in child 0000, describing a 1 by 1 grid of size
        // 100 by 40 by 100 with no wind and no trenches.
        chunk.AddComponent<TextMesh>().text = "{\"schema\":1,\"seed\":1,\"columns\":1,\"rows\":1,\"map\":\"test\"," +
            "\"min\":{\"x\":0,\"y\":0,\"z\":0},\"size\":{\"x\":100,\"y\":40,\"z\":100},\"wind\":{\"x\":0,\"y\":0,\"z\":0}," +
            "\"intensity\":1,\"wet\":0,\"surfaces\":[1],\"trenches\":[]}";
        var channels = new GameObject("Channels");
        channels.transform.SetParent(root.transform, false);
        // Child order fixes the indices the effect test reads: systems[0] is BlastDust and
        // systems[1] is Smoke, since the manifest carries no ParticleSystem.
        foreach (var name in new[] { "BlastDust", "Smoke", "DirtClods", "TrenchDust", "ImpactDust", "MovementDust", "AmbientDust", "BushBits", "BushSnow" })
            new GameObject(name).AddComponent<ParticleSystem>().transform.SetParent(channels.transform, false);
        // The floor is returned as the second element so the caller destroys it with the area.
        return new[] { root, Part("Ground", null, new Vector3(0f, -0.5f, 0f), new Vector3(200f, 1f, 200f)) };
    }

    /// <summary>
    /// Two blasts beside the branch, 30 frames apart, are followed by 270 frames for the fall. The
    /// branch must no longer be parented to the tree, and the tree must lean more than 60 degrees
    /// from upright.
    /// </summary>
    [Fact]
    public void BlastsNextToAnAuthoredTreeSnapItsBranchAndFellIt()
    {
        var tree = new GameObject("NML_Tree_Pine");
        tree.transform.position = new Vector3(30f, 0f, 30f);
        Part("Trunk", tree.transform, new Vector3(0f, 4f, 0f), new Vector3(0.4f, 8f, 0.4f));
        var branch = Part("Branch_1", tree.transform, new Vector3(0.8f, 5f, 0f), new Vector3(1.2f, 0.1f, 0.1f));
        try
        {
            WarTerrainTrees.OnLevelLoaded();
            Host.Program.RunFrames(2);
            for (int i = 0; i < 2; i++)
            {
                GameWorld.Explode(new Vector3(31f, 5f, 30f), 5f, 2000f, 50f);
                Host.Program.RunFrames(30);
            }
            Host.Program.RunFrames(90 * 3);
            Assert.NotSame(tree.transform, branch.transform.parent);
            Assert.True(Vector3.Angle(tree.transform.up, Vector3.up) > 60f, tree.transform.up.ToString());
        }
        finally
        {
            UnityEngine.Object.Destroy(tree);
            // The branch is destroyed on its own, since a snapped branch is no longer a child of
            // the tree.
            UnityEngine.Object.Destroy(branch);
            Host.Program.RunFrames(1);
            WarTerrainTrees.OnLevelLoaded();
        }
    }

    [Fact]
    public void FiveRifleHitsSnapAThinBranchOfAnAuthoredTreeAtEveryRange()
    {
        // The gun command leaves a gun attached to the right hand, found as the Gun above the
        // attached object.
        Host.Program.Run("gun");
        var hand = GameWorld.LocalRig.physicsRig.rightHand;
        var gun = hand.m_CurrentAttachedGO.GetComponentInParent<Il2CppSLZ.Marrow.Gun>();
        var ranges = new[] { 5.5f, 8.5f, 10.5f, 12.5f, 14.5f, 19.5f };
        var snapped = new List<float>();
        try
        {
            foreach (float range in ranges)
            {
                var tree = new GameObject("NML_Tree_Birch");
                // A fresh tree per range, with the branch at the tree's origin on the gun's line
                // and the trunk off to one side at (1, 0, 0.5); rebinding after each new tree
                // makes the branch a bound target for the five shots.
                tree.transform.position = gun.firePointTransform.position + gun.firePointTransform.forward * range;
                Part("Trunk", tree.transform, new Vector3(1f, 0f, 0.5f), new Vector3(0.3f, 8f, 0.3f));
                var branch = Part("Branch_1", tree.transform, Vector3.zero, new Vector3(1.2f, 0.1f, 0.1f));
                WarTerrainTrees.OnLevelLoaded();
                Host.Program.Run("fire 5");
                Host.Program.RunFrames(10);
                // A changed parent marks a snap. Assert.Equal then requires every range, 5.5 to
                // 19.5, to appear in order.
                if (branch.transform.parent != tree.transform) snapped.Add(range);
                UnityEngine.Object.Destroy(tree);
                UnityEngine.Object.Destroy(branch);
                Host.Program.RunFrames(1);
            }
            Assert.Equal(ranges, snapped);
        }
        finally
        {
            hand.DetachObject();
            UnityEngine.Object.Destroy(gun.gameObject);
            Host.Program.RunFrames(1);
            WarTerrainTrees.OnLevelLoaded();
        }
    }

    [Fact]
    public void ABlastAtOneCellOfAnAuthoredWallBreaksThatCellAndLeavesTheOther()
    {
        var (wall, left, right) = Wall(new Vector3(-30f, 0f, 30f));
        try
        {
            WarTerrainWalls.OnLevelLoaded();
            // The blast at x -31.2 is 0.7 from the left cell's centre at -30.5 and 1.7 from the
            // right's at -29.5. Only the left collider may end up disabled.
            GameWorld.Explode(new Vector3(-31.2f, 1f, 30f), 1f, 300f, 10f);
            Host.Program.RunFrames(10);
            Assert.False(left.enabled);
            Assert.True(right.enabled);
        }
        finally
        {
            UnityEngine.Object.Destroy(wall);
            Host.Program.RunFrames(1);
            WarTerrainWalls.OnLevelLoaded();
        }
    }

    [Fact]
    public void ABlastInsideTheLevelsAuthoredEffectAreaRaisesSmokeAndGroundDust()
    {
        var area = EffectArea();
        var systems = area[0].GetComponentsInChildren<ParticleSystem>();
        try
        {
            WarTerrainVfx.OnLevelLoaded();
            Host.Program.RunFrames(5);
            // The blast at (20, 0.2, 20) lies inside the manifest box whether its min is read from
            // the root at (-50, -10, -50), giving x -50 to 50 and y -10 to 30, or in world space,
            // giving x 0 to 100 and y 0 to 40.
            GameWorld.Explode(new Vector3(20f, 0.2f, 20f), 4f, 1500f, 10f);
            Host.Program.RunFrames(5);
            // Smoke, then BlastDust, must both have emitted.
            Assert.NotEmpty(systems[1].Emitted);
            Assert.NotEmpty(systems[0].Emitted);
        }
        finally
        {
            foreach (var go in area) UnityEngine.Object.Destroy(go);
            Host.Program.RunFrames(1);
            WarTerrainVfx.OnLevelLoaded();
        }
    }

    [Fact]
    public void ABulletStrikingAnAuthoredCurtainPunchesAHoleButOneBesideItDoesNot()
    {
        // The 2 by 2 curtain quad at z -40 spans x -1 to 1 and y 0 to 2 in world space, and the
        // struck wall sits half a unit behind it. A hit with origin at x 2.5 falls outside the
        // quad and must add no hole. A hit at (0.2, 1.1) falls inside and must add exactly one.
        var curtain = new GameObject("Curtain");
        curtain.transform.position = new Vector3(0f, 1f, -40f);
        var mesh = new Mesh { name = "Curtain" };
        mesh.vertices = new[] { new Vector3(-1f, -1f, 0f), new Vector3(1f, -1f, 0f), new Vector3(1f, 1f, 0f), new Vector3(-1f, 1f, 0f) };
        mesh.triangles = new[] { 0, 2, 1, 0, 3, 2 };
        mesh.RecalculateBounds();
        curtain.AddComponent<MeshFilter>().sharedMesh = mesh;
        curtain.AddComponent<MeshRenderer>().sharedMaterial = new Material(Shader.Find("GalriBex/Curtain"));
        var surface = Part("Wall", null, new Vector3(0f, 1f, -40.5f), new Vector3(6f, 3f, 0.2f)).AddComponent<Il2CppSLZ.Marrow.ImpactProperties>();
        try
        {
            WarTerrainCloth.OnLevelLoaded();
            Host.Program.RunFrames(2);
            // The hole counter is static and cumulative, so the checks compare against the value
            // read before the hits.
            int before = GalriBex.Milsim.CurtainDriver.BulletHoleWrites;
            surface.ReceiveAttack(new Il2CppSLZ.Marrow.Combat.Attack { attackType = Il2CppSLZ.Marrow.Data.AttackType.Piercing, damage = 1f,
                origin = new Vector3(2.5f, 1f, -40f), direction = Vector3.back });
            Host.Program.RunFrames(1);
            Assert.Equal(before, GalriBex.Milsim.CurtainDriver.BulletHoleWrites);
            surface.ReceiveAttack(new Il2CppSLZ.Marrow.Combat.Attack { attackType = Il2CppSLZ.Marrow.Data.AttackType.Piercing, damage = 1f,
                origin = new Vector3(0.2f, 1.1f, -40f), direction = Vector3.back });
            Host.Program.RunFrames(1);
            Assert.Equal(before + 1, GalriBex.Milsim.CurtainDriver.BulletHoleWrites);
        }
        finally
        {
            UnityEngine.Object.Destroy(curtain);
            UnityEngine.Object.Destroy(surface.gameObject);
            Host.Program.RunFrames(1);
            WarTerrainCloth.OnLevelLoaded();
        }
    }
}
