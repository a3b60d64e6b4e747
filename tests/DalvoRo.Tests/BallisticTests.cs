/*
 * Each test gets a fresh gun in the local right hand from the host's "gun" line. Dispose detaches
 * and destroys the gun and any props, then runs 300 frames so the next test starts clear. Shoot
 * fires once and takes the projectile that shot made as the one not present before.
 */
using DalvoRo.Modules.Ballistics;
using GameHost;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class BallisticTests : IDisposable
{
    readonly Gun _gun;
    readonly List<GameObject> _props = new();

    public BallisticTests()
    {
        HostFixture.BeginBehindTheLock();
        Host.Program.Run("gun");
        Host.Program.RunFrames(2);
        _gun = GameWorld.LocalRig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Gun>();
    }

    public void Dispose()
    {
        GameWorld.LocalRig.physicsRig.rightHand.DetachObject();
        UnityEngine.Object.Destroy(_gun.gameObject);
        foreach (var prop in _props) UnityEngine.Object.Destroy(prop);
        Host.Program.RunFrames(300);
    }

    Projectile Shoot()
    {
        var before = UnityEngine.Object.FindObjectsOfType<Projectile>().ToHashSet();
        _gun.Fire();
        // Single throws when the shot spawned no new projectile or more than one.
        return UnityEngine.Object.FindObjectsOfType<Projectile>().Single(p => !before.Contains(p));
    }

    [Fact]
    public void ExtraDropBendsTheFlightAndEveryFourthShotIsATracer()
    {
        Projectile first = Shoot();
        Vector3 launch = first._direction * first.currentSpeed;
        // 10 frames of 1/90 s each, so the expected change in vertical velocity is -9.81 × 0.5 ×
        // 10 / 90 ≈ -0.545 m/s, compared to 2 decimals.
        Host.Program.RunFrames(10);
        // Half a g more than the game's own drop, for 10 frames of 1/90 s.
        Assert.Equal(-9.81f * 0.5f * 10f / 90f, (first._direction * first.currentSpeed - launch).y, 2);
        var shots = new List<Projectile> { first };
        for (int i = 0; i < 3; i++) { shots.Add(Shoot()); Host.Program.RunFrames(1); }
        // Of four shots in a row, exactly one carries a tracer child.
        Assert.Single(shots, shot => shot.transform.Find("GalriBex_Tracer"));
    }

    [Fact]
    public void ATracerHittingAWallThrowsEmbers()
    {
        var wall = new GameObject("Wall");
        // A 20 × 20 m wall 30 m ahead of the muzzle, turned square to the barrel.
        wall.transform.position = _gun.firePointTransform.position + _gun.firePointTransform.forward * 30f;
        wall.transform.rotation = _gun.firePointTransform.rotation;
        wall.AddComponent<BoxCollider>().size = new Vector3(20f, 20f, 1f);
        _props.Add(wall);
        // Four shots, so one of them is a tracer.
        for (int i = 0; i < 4; i++) { Shoot(); Host.Program.RunFrames(1); }
        Host.Program.RunFrames(10);
        Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.name == "GalriBex_TracerEmber");
    }
}
