/*
 * Tests the loadout pack library on website packs saved into the Packs folder. It covers saving
 * and selecting a pack, queuing and applying an update, reloading an edited file, refusing broken
 * JSON, and recovering an interrupted write from its journal. Dispose selects the pack that was
 * active before, deletes every file except the base pack's, and runs two frames.
 */
using DalvoRo.Modules.Milsim;
using Xunit;

namespace DalvoRo.Tests;

/// <summary>Pack library jobs on website packs saved beside the base pack; the base pack is selected again at the end.</summary>
[Collection("host")]
public sealed class PackTests : IDisposable
{
    static readonly string Packs = Path.Combine(HostFixture.Root, "UserData", "GalriBex", "Milsim", "Packs");
    /// <summary>
    /// The active pack's storage key is read when the test class is built, before any test changes
    /// it.
    /// </summary>
    readonly string _previous = MilsimLoadouts.GetLocalPackChoice().StorageKey;

    public PackTests() => HostFixture.BeginBehindTheLock();

    /// <summary>
    /// Builds pack JSON with schemaVersion 3 and one team-1 preset per name, each holding the
    /// single item Test.Rifle. For example, Pack("Rifleman", "Medic") gives two presets.
    /// </summary>
    static string Pack(params string[] names) => "{\"schemaVersion\":3,\"presets\":[" + string.Join(",", names.Select(n =>
        $"{{\"name\":\"{n}\",\"faction\":\"ua\",\"team\":1,\"items\":[\"Test.Rifle\"]}}")) + "]}";

    /// <summary>
    /// Every website save uses the same slug, title and owner, so only the id, revision and JSON
    /// change between calls.
    /// </summary>
    static bool Save(long id, long revision, string json, out string result) => MilsimLoadouts.SaveDownloadedWebsitePack(
        id, "field-kit", "Field Kit", "Owner", revision, false, true, 1, 1, "", json, out result);

    [Fact]
    public void ADownloadedPackIsSelectedItsQueuedUpdateAppliedAndItsEditedFileReloaded()
    {
        // The first save wraps the pack in a "loadouts" object and the second passes it bare, so
        // both shapes are accepted. The pack is stored under the key website-42.
        Assert.True(Save(42, 1, "{\"loadouts\":" + Pack("Rifleman") + "}", out var result), result);
        Assert.Contains(MilsimLoadouts.GetPackLibrary(), p => p.StorageKey == "website-42" && p.DisplayName == "Field Kit");
        Assert.True(MilsimLoadouts.SetActivePack("Field Kit", out result), result);
        Assert.Equal("Using Pack Field Kit (1 loadout(s))", result);
        Assert.StartsWith("Field Kit · ", MilsimLoadouts.GetActivePackStatusLine());
        Assert.Contains("· SYNCED", MilsimLoadouts.GetActivePackStatusLine());

        // Revision 2 of the active pack is not applied at once. It is written beside the pack as a
        // .pending.json file until frames run, so Medic only appears after 200 frames.
        Assert.True(Save(42, 2, Pack("Rifleman", "Medic"), out result), result);
        Assert.EndsWith("automatic update queued", result);
        Assert.True(File.Exists(Path.Combine(Packs, "website-42.pending.json")));
        Assert.Contains("UPDATE AVAILABLE", MilsimLoadouts.GetActivePackStatusLine());
        Assert.False(MilsimLoadouts.HasPreset("Medic", MilsimTeam.Team1));
        Host.Program.RunFrames(200);
        Assert.True(MilsimLoadouts.HasPreset("Medic", MilsimTeam.Team1));
        Assert.False(File.Exists(Path.Combine(Packs, "website-42.pending.json")));

        // Rewriting the pack file on disk is picked up within 200 frames.
        File.WriteAllText(Path.Combine(Packs, "website-42.json"), Pack("Rifleman", "Medic", "Marksman"));
        Host.Program.RunFrames(200);
        Assert.True(MilsimLoadouts.HasPreset("Marksman", MilsimTeam.Team1));
    }

    [Fact]
    public void ABrokenPackIsRefusedAndTheCurrentPackStaysSelected()
    {
        // The file is cut off mid-JSON, so selecting it fails and the earlier choice stays active.
        File.WriteAllText(Path.Combine(Packs, "Broken.json"), "{\"presets\":");
        Assert.False(MilsimLoadouts.SetActivePack("Broken", out var result));
        Assert.StartsWith("Couldn't open the pack: ", result);
        Assert.Equal(_previous, MilsimLoadouts.GetLocalPackChoice().StorageKey);
        // A download with invalid JSON is refused before any file is written.
        Assert.False(MilsimLoadouts.SaveDownloadedPack("Broken2", "not json", out result));
        Assert.False(File.Exists(Path.Combine(Packs, "Broken2.json")));
    }

    [Theory]
    [InlineData(false, "old pack")]
    [InlineData(true, "new pack")]
    public void AnInterruptedWriteIsRolledBackFromItsJournalUnlessItWasCommitted(bool committed, string expected)
    {
        string pack = Path.Combine(Packs, "journal-test.json"), meta = Path.Combine(Packs, "journal-test.meta.json");
        File.WriteAllText(pack, "new pack");
        File.WriteAllText(meta, "new meta");
        // The journal holds the old pack text, a commit flag and null metadata. Without a commit,
        // Recover writes back "old pack" and deletes the metadata file. With a commit, the new
        // files stay. Either way the journal is removed.
        File.WriteAllText(pack + ".transaction",
            $"{{\"Version\":1,\"Committed\":{(committed ? "true" : "false")},\"Pack\":\"old pack\",\"Metadata\":null}}");
        PackFileTransaction.Recover(pack, meta);
        Assert.Equal(expected, File.ReadAllText(pack));
        Assert.Equal(committed, File.Exists(meta));
        Assert.False(File.Exists(pack + ".transaction"));
    }

    public void Dispose()
    {
        MilsimLoadouts.SetActivePack(_previous, out _);
        // Files whose names start with the base pack prefix are kept, so the base pack can be
        // selected again.
        foreach (var file in Directory.GetFiles(Packs).Where(f => !Path.GetFileName(f).StartsWith("system-galribex-base")))
            File.Delete(file);
        Host.Program.RunFrames(2);
    }
}
