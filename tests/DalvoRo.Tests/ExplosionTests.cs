/*
 * Fires blasts through the host's explode command at points set relative to the player's head. It
 * then checks what the explosion module reports: the distance band, the cover share, the fragment
 * wound count, deafening, knockdown and the blast-cover status. Explode captures console output
 * while the blasts run, so the medical log lines can be counted into _wounds. Wall places box
 * colliders that the cover tests stand between the head and the blast. Dispose waits out knockdown
 * and deafening before it resets suppression and the medical profile, so each test starts from an
 * unhurt player.
 */
using DalvoRo.Modules;
using DalvoRo.Modules.BulletFX;
using DalvoRo.Modules.Combat;
using DalvoRo.Modules.Medical;
using UnityEngine;
using Xunit;

namespace DalvoRo.Tests;

[Collection("host")]
public sealed class ExplosionTests : IDisposable
{
    /// <summary>
    /// Walls made by a test, kept so Dispose can destroy every one of them.
    /// </summary>
    readonly List<GameObject> _walls = new();

    public ExplosionTests() => HostFixture.BeginBehindTheLock();

    /// <summary>
    /// Blast points are offsets from the main camera, so the distance in the status line is
    /// measured from the head.
    /// </summary>
    static Vector3 Head => GalriBexPlayer.MainCamera.transform.position;

    /// <summary>Fragment wounds the medical profile logged for the last blast(s).</summary>
    int _wounds;

    /// <summary>
    /// Runs one explode command per point, each with the final argument 6, then three frames so the
    /// effects land. It returns the module's status line, which describes the blast that counted.
    /// </summary>
    string Explode(params Vector3[] blasts)
    {
        var output = new StringWriter();
        var previous = Console.Out;
        // Console output goes to the buffer and is restored in finally even if a command throws,
        // so later tests still write to the real console.
        Console.SetOut(output);
        try
        {
            foreach (Vector3 at in blasts)
                Host.Program.Run(FormattableString.Invariant($"explode {at.x} {at.y} {at.z} 6"));
            Host.Program.RunFrames(3);
        }
        finally { Console.SetOut(previous); }
        // Only lines that carry both markers count: a log with three "[Medical] ... Explosion
        // fragment" lines sets _wounds to 3.
        _wounds = output.ToString().Split('\n').Count(line => line.Contains("[Medical]") && line.Contains("Explosion fragment"));
        return ExplosionModule.GetStatusLine();
    }

    void Wall(Vector3 center, Vector3 size)
    {
        var wall = new GameObject("Wall");
        wall.transform.position = center;
        wall.AddComponent<BoxCollider>().size = size;
        _walls.Add(wall);
    }

    public void Dispose()
    {
        foreach (var wall in _walls) UnityEngine.Object.Destroy(wall);
        Host.Program.RunFrames(9 * 90); // a knockdown ends and the blast's deafening fades
        SuppressionFX.Reset();
        MedicalModule.ResetLocalProfile("test end");
        Host.Program.RunFrames(2);
    }

    [Fact]
    public void AnOpenBlastThreeMetresAwayWoundsDeafensAndKnocksDown()
    {
        string status = Explode(Head + Vector3.forward * 3f);
        Assert.Equal("casualty at 3.0m | cover 0% | 3 fragment wound(s)", status);
        Assert.InRange(_wounds, 1, 3); // wounds on one body part close together merge
        Assert.True(AudioListener.volume < 0.9f, AudioListener.volume.ToString());
        // Knocked down, unless the wounds already made the player a casualty.
        Assert.True(ExplosionModule.KnockdownActive || MedicalModule.LocalState is MedicalState.Incapacitated or MedicalState.Dead);
        Assert.StartsWith("GalriBex explosion model replaced native blast damage", BlastCover.GetStatusLine());
    }

    [Theory]
    [InlineData(0.5f, "lethal at 0.5m | cover 0% | 6 fragment wound(s)")]
    [InlineData(1.5f, "severe at 1.5m | cover 0% | 4 fragment wound(s)")]
    [InlineData(6f, "wounding at 6.0m | cover 0% | 1 fragment wound(s)")]
    [InlineData(10f, "concussion at 10.0m | cover 0% | 0 fragment wound(s)")]
    public void TheDistanceBandSetsTheFragmentWounds(float metres, string expected)
        => Assert.Equal(expected, Explode(Head + Vector3.forward * metres));

    [Theory]
    [InlineData(3f, "casualty at 3.0m | cover 100% | 0 fragment wound(s)", false)]
    [InlineData(1.7f, "casualty at 3.0m | cover 67% | 1 fragment wound(s)", false)]
    [InlineData(1.3f, "casualty at 3.0m | cover 33% | 2 fragment wound(s)", true)]
    public void CoverFromTheBodySamplesScalesWoundsAndKnockdown(float wallHeight, string expected, bool knockdown)
    {
        Vector3 head = Head;
        // The wall's bottom sits at head.y - 1.8, its height is wallHeight, and it stands halfway
        // to the blast. With wallHeight 1.7 its top is at head.y - 0.1, below the head, which
        // gives the expected 67% cover and one wound.
        Wall(new Vector3(head.x, head.y - 1.8f + wallHeight / 2f, head.z + 1.5f), new Vector3(4f, wallHeight, 0.2f));
        Assert.Equal(expected, Explode(head + Vector3.forward * 3f));
        if (!knockdown) Assert.False(ExplosionModule.KnockdownActive); // less than half exposed
    }

    [Fact]
    public void FullCoverVetoesTheGamesOwnBlastDamage()
    {
        Vector3 head = Head;
        // A 4 x 4 m wall on the line between head and blast leaves no part exposed.
        Wall(head + Vector3.forward * 1.5f, new Vector3(4f, 4f, 0.2f));
        Explode(head + Vector3.forward * 3f);
        Assert.Equal("full cover - native blast damage vetoed", BlastCover.GetStatusLine());
    }

    /// <summary>
    /// The second blast lands at 3 - nearer metres. At 1.5 m from the first it merges and the
    /// status keeps 3.0m; at 2.5 m it counts on its own, at 0.5m.
    /// </summary>
    [Theory]
    [InlineData(1.5f, "casualty at 3.0m")] // within 2 m of the first in the same moment: the same blast
    [InlineData(2.5f, "lethal at 0.5m")]
    public void ASecondReportNearTheFirstIsTheSameBlast(float nearer, string status)
        => Assert.StartsWith(status, Explode(Head + Vector3.forward * 3f, Head + Vector3.forward * (3f - nearer)));
}
