/*
 * Drives the match record through its own start, trace and end calls and reads back the JSON it
 * writes, checking that each traced projectile becomes a shot with a shooter, a weapon, a hit flag
 * and a thinned path. RecordShots wraps one match around an action and parses the written shots
 * array, so a test sees only the traces begun inside that match. The first test fires a real gun
 * through the host program's commands; the others call the trace methods directly with chosen ids
 * and points. All tests share the host's static state through the host collection, and the base
 * class undoes session, teams and kit after each.
 */
using System.Text.Json.Nodes;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.Milsim;
using GameHost;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class MatchRecordTests : MilsimTestBase
{
    /// <summary>
    /// The local player's platform id as text, the form the record stores in shooterPlayerId; a
    /// shot that is nobody's stores the empty string instead.
    /// </summary>
    static string LocalId => MilsimModule.GetLocalPlatformId().ToString();

    /// <summary>
    /// Reads a path point or position written as an object with x, y and z fields; a missing field
    /// throws through the null-forgiving indexers and fails the test.
    /// </summary>
    static Vector3 At(JsonNode point) => new(point["x"]!.GetValue<float>(), point["y"]!.GetValue<float>(), point["z"]!.GetValue<float>());

    /// <summary>Records one match through the module's own start and end and returns its written shots.</summary>
    static JsonArray RecordShots(Action during)
    {
        MatchRecordModule.OnMatchStarted();
        try { during(); }
        finally { MatchRecordModule.OnMatchEnded("stopped"); }
        // LastWrittenPath is the file the end call just wrote; the shots array lists traces in the
        // order they were begun, which the cap test relies on.
        return JsonNode.Parse(File.ReadAllText(MatchRecordModule.LastWrittenPath))!["shots"]!.AsArray();
    }

    [Theory]
    [InlineData(true)]
    [InlineData(false)] // with the bullet feedback off the flight is still traced
    public void ShotsFromAGunFiredInAMatchAreTracedToTheWallTheyHitInTheMatchRecord(bool feedback)
    {
        JoinWithKitAndSpawn();
        Start();
        // Read after Start so that it names the match the session opened, whose folder the record
        // is written to.
        string id = MatchRecordModule.CurrentMatchId;
        // A wall 50 by 50 m and 0.5 m thick, 20 m ahead of the rig; its near face lies 0.25 m
        // before its centre, the z the last path point is checked against.
        var wall = new GameObject("Wall");
        wall.transform.position = RigAt + Vector3.forward * 20f;
        wall.AddComponent<BoxCollider>().size = new Vector3(50f, 50f, 0.5f);
        wall.AddComponent<Il2CppSLZ.Marrow.ImpactProperties>();
        // Each case runs with the bullet feedback on or off; it is put back in finally because the
        // setting is static and shared by later tests.
        BulletFXModule.Enabled = feedback;
        Vector3 muzzle;
        try
        {
            Host.Program.Run("gun Carbine");
            // The muzzle is read from the gun in the right hand before firing, to compare with
            // each shot's first path point.
            muzzle = GameWorld.LocalRig.physicsRig.rightHand.m_CurrentAttachedGO.GetComponentInParent<Il2CppSLZ.Marrow.Gun>().firePointTransform.position;
            Host.Program.Run("fire 3");
            // Frames for the three projectiles to fly the 20 m and hit before the session is
            // stopped.
            Host.Program.RunFrames(30);
        }
        finally
        {
            BulletFXModule.Enabled = true;
            UnityEngine.Object.Destroy(wall);
            // Stopping the session ends the match and writes the record checked below; if the
            // module refuses, its reason becomes the assertion message.
            Assert.True(MilsimModule.SetSessionActive(false, out var stopped), stopped);
        }
        Assert.EndsWith(Path.Combine(id, "match.json"), MatchRecordModule.LastWrittenPath);
        var shots = JsonNode.Parse(File.ReadAllText(MatchRecordModule.LastWrittenPath))!["shots"]!.AsArray();
        Assert.Equal(3, shots.Count);
        foreach (var shot in shots)
        {
            Assert.True(shot!["hit"]!.GetValue<bool>());
            Assert.Equal(LocalId, shot["shooterPlayerId"]!.GetValue<string>());
            Assert.Equal("Carbine", shot["weapon"]!.GetValue<string>());
            var path = shot["path"]!.AsArray();
            Assert.Equal(3, path.Count); // the muzzle, where the first frame took it, the wall
            Assert.Equal(At(shot["startPosition"]!), At(path[0]!));
            Assert.Equal(At(shot["endPosition"]!), At(path[^1]!));
            Assert.Equal(muzzle, At(path[0]!));
            // The wall centre minus its half thickness of 0.25 gives the face where the hit lands,
            // compared to two decimals.
            Assert.Equal(wall.transform.position.z - 0.25f, At(path[^1]!).z, 2);
        }
    }

    /// <summary>
    /// Points alternate between x = bend and x = 0 while z grows by step, so every point zigzags
    /// off the straight line by bend. With 10 points and a 0.015 m zigzag each middle point lies
    /// within the 2 cm tolerance and only start and latest remain; at 0.05 m the start and all 10
    /// points stay, 11 in all. With step 0 and no bend every point equals the start, so the path is
    /// that one point.
    /// </summary>
    [Theory]
    [InlineData(10, 1f, 0f, 2)]       // a straight flight keeps only its start and latest point
    [InlineData(10, 1f, 0.015f, 2)]   // bends within 2 cm of the line are merged away
    [InlineData(10, 1f, 0.05f, 11)]   // bends past 2 cm are kept
    [InlineData(200, 1f, 0.05f, 96)]  // past 96 points the last one moves to the latest
    [InlineData(10, 0f, 0f, 1)]       // a point within 1 mm of the last adds nothing
    public void ATracePathKeepsItsStartItsBendsUpTo96PointsAndItsLatestEnd(int points, float step, float bend, int kept)
    {
        var start = new Vector3(0f, 1f, 0f);
        var last = start;
        var shot = RecordShots(() =>
        {
            // The third argument flags the projectile as fired by the local player.
            MatchRecordModule.BeginProjectileTrace(7001, start, true);
            for (int i = 1; i <= points; i++)
                MatchRecordModule.RecordProjectilePoint(7001, last = new Vector3(i % 2 == 1 ? bend : 0f, 1f, i * step));
        }).Single()!;
        var path = shot["path"]!.AsArray();
        Assert.Equal(kept, path.Count);
        Assert.Equal(start, At(path[0]!));
        Assert.Equal(last, At(path[^1]!));
        Assert.Equal(last, At(shot["endPosition"]!));
        // No Complete call was made, so the trace stays unhit and its end position is its latest
        // point.
        Assert.False(shot["hit"]!.GetValue<bool>());
    }

    [Fact]
    public void TracesAreSkippedOutsideAMatchOrWithoutAnIdOrPositionAndAReusedIdClosesTheOldOne()
    {
        Vector3 a = new(1f, 1f, 1f), b = new(1f, 1f, 9f), c = new(5f, 1f, 5f);
        MatchRecordModule.BeginProjectileTrace(7101, a, true); // no match yet
        var shots = RecordShots(() =>
        {
            // Points for a trace begun before the match are dropped: 7101 never appears among the
            // shots.
            MatchRecordModule.RecordProjectilePoint(7101, b);
            MatchRecordModule.BeginProjectileTrace(0, a, true);
            MatchRecordModule.BeginProjectileTrace(7102, new Vector3(float.NaN, 0f, 0f), true);
            MatchRecordModule.BeginProjectileTrace(7103, a, true);
            // Completing with a non-finite end still closes 7103 as a hit but keeps a as its end,
            // so shots[0] holds the single point a.
            MatchRecordModule.CompleteProjectileTrace(7103, new Vector3(float.PositiveInfinity, 0f, 0f), true);
            MatchRecordModule.RecordProjectilePoint(7103, b); // already closed
            MatchRecordModule.BeginProjectileTrace(7104, a, true);
            MatchRecordModule.RecordProjectilePoint(7104, b);
            MatchRecordModule.BeginProjectileTrace(7104, c, true); // a pooled projectile fired again
            MatchRecordModule.RecordProjectilePoint(7104, c + Vector3.up);
        });
        // Three shots remain: 7103, the first flight of 7104 and the re-fired 7104 starting at c.
        Assert.Equal(3, shots.Count);
        Assert.True(shots[0]!["hit"]!.GetValue<bool>());
        Assert.Equal(a, At(shots[0]!["endPosition"]!));
        Assert.Single(shots[0]!["path"]!.AsArray());
        Assert.Equal(new[] { a, b }, shots[1]!["path"]!.AsArray().Select(p => At(p!)));
        Assert.Equal(new[] { c, c + Vector3.up }, shots[2]!["path"]!.AsArray().Select(p => At(p!)));
    }

    /// <summary>
    /// 2049 traces against a cap of 2048. When all are finished, the 2049th begin drops every other
    /// finished trace, keeping z = 1, 3, … 2047 (1024 traces) plus the new z = 2049, 1025 in all.
    /// When all are still flying none is dropped and the 2049th is not traced, leaving z = 1 to
    /// 2048.
    /// </summary>
    [Theory]
    [InlineData(true, 1025)]   // every other finished trace goes to make room
    [InlineData(false, 2048)]  // with all 2048 still in flight the new one is not traced
    public void AtTheCapOfTracesFinishedOnesAreThinnedAndFlyingOnesKept(bool finished, int count)
    {
        var shots = RecordShots(() =>
        {
            for (int i = 1; i <= 2049; i++)
            {
                MatchRecordModule.BeginProjectileTrace(8000 + i, new Vector3(0f, 1f, i), true);
                if (finished) MatchRecordModule.CompleteProjectileTrace(8000 + i, new Vector3(1f, 1f, i), true);
            }
        });
        Assert.Equal(count, shots.Count);
        Assert.Equal(1f, At(shots[0]!["startPosition"]!).z);
        Assert.Equal(finished ? 3f : 2f, At(shots[1]!["startPosition"]!).z);
        Assert.Equal(finished ? 2049f : 2048f, At(shots[^1]!["startPosition"]!).z);
    }

    /// <summary>
    /// RecordShot notes the gun as the local player's latest shot, then frames pass before the
    /// projectile is traced. At the host's 90 frames a second, 27 frames are 0.3 s, inside the 0.45
    /// s window, and 54 are 0.6 s, outside it, so the shooter is kept but the weapon name is not.
    /// </summary>
    [Theory]
    [InlineData(27, 0f, true, true, true)]      // the player's own shot within 0.45 s takes the gun
    [InlineData(54, 0f, true, true, false)]     // a later one keeps the shooter but not the gun
    [InlineData(0, 2f, false, true, true)]      // a projectile beside the player who just fired is theirs
    [InlineData(0, 10f, false, false, false)]   // one far from everybody is nobody's
    public void ATraceIsThePlayersWithTheirGunOnlyNearAndJustAfterTheirShot(int frames, float metres, bool localShot, bool mine, bool weapon)
    {
        // The gun is built directly rather than spawned, and destroyed in finally so it does not
        // reach later tests.
        var gun = GameWorld.BuildGun("Trace Carbine", GameWorld.CreateCartridge("5.56mm", 900f, 1f), Il2CppSLZ.Marrow.SlotType.SHOULDER);
        try
        {
            var shot = RecordShots(() =>
            {
                MatchRecordModule.RecordShot(gun);
                Host.Program.RunFrames(frames);
                // The start is the head plus metres to the right, so for an unflagged projectile
                // the distance from the player decides whose it is.
                MatchRecordModule.BeginProjectileTrace(7201, BoneLib.Player.Head.position + Vector3.right * metres, localShot);
            }).Single()!;
            Assert.Equal(mine ? LocalId : "", shot["shooterPlayerId"]!.GetValue<string>());
            Assert.Equal(weapon ? "Trace Carbine" : "", shot["weapon"]!.GetValue<string>());
        }
        finally { UnityEngine.Object.Destroy(gun.gameObject); }
    }
}
