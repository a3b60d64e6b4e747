/*
 * Keeps a JSON journal of a pending statistics reset under the GalriBex user-data directory and
 * carries the reset out. Apply writes the journal, runs the two callbacks, deletes the Matches
 * tree and removes the journal last, all under Sync. A journal still on disk therefore marks a
 * reset that did not finish, which IsPending and ReadPending report.
 */
using System;
using System.IO;
using System.Text.Json;

namespace DalvoRo.Modules.Diagnostics;

internal static class StatisticsResetStorage
{
    /// <summary>
    /// Apply holds this lock for its whole sequence. Because it is internal, other code can take
    /// the same lock so that its work never interleaves with a reset.
    /// </summary>
    internal static readonly object Sync = new();
    internal static long WriteGeneration { get; private set; }

    internal static string PendingPath(string userData) =>
        Path.Combine(userData, "GalriBex", "statistics-reset.pending.json");

    internal static bool IsPending(string userData) => File.Exists(PendingPath(userData));

    internal sealed class PendingReset
    {
        public int Epoch { get; set; }
        public string ServiceUrl { get; set; } = "";
    }

    internal static PendingReset? ReadPending(string userData)
    {
        if (!IsPending(userData)) return null;
        // Malformed JSON makes the deserializer throw. A null result, an epoch of zero or less, or
        // a blank service URL throws InvalidDataException instead of returning a value.
        var value = JsonSerializer.Deserialize<PendingReset>(File.ReadAllText(PendingPath(userData)));
        if (value == null || value.Epoch <= 0 || string.IsNullOrWhiteSpace(value.ServiceUrl))
            throw new InvalidDataException("Invalid statistics reset journal");
        return value;
    }

    /// <summary>
    /// Example: remote epoch 3 against local 2 needs a reset. Equal epochs need one only when the
    /// service URLs differ beyond letter case. A remote epoch of 0 or less never needs one.
    /// </summary>
    internal static bool NeedsReset(int remoteEpoch, string? service, int localEpoch, string? localService) =>
        remoteEpoch > 0 && (remoteEpoch > localEpoch ||
            !string.Equals(service, localService, StringComparison.OrdinalIgnoreCase));

    internal static void Apply(string userData, PendingReset reset, Action cancelRecording, Action resetAndSaveCounters)
    {
        if (reset == null || reset.Epoch <= 0 || string.IsNullOrWhiteSpace(reset.ServiceUrl))
            throw new InvalidDataException("Invalid statistics reset");
        lock (Sync)
        {
            var directory = Path.GetFullPath(Path.Combine(userData, "GalriBex"));
            // A linked GalriBex directory is refused before anything is written or deleted through
            // it.
            if (Directory.Exists(directory) && (File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Statistics directory must not be linked");
            Directory.CreateDirectory(directory);
            var journal = PendingPath(userData);
            var temporary = journal + ".tmp";
            // The record goes to a temporary file, is flushed to disk and is then moved over the
            // journal. The journal path therefore holds either the old file or a complete record.
            using (var output = new FileStream(temporary, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                JsonSerializer.Serialize(output, reset);
                output.Flush(flushToDisk: true);
            }
            File.Move(temporary, journal, overwrite: true);
            WriteGeneration++;
            // If either callback throws, the lock is released with the journal still present, so
            // IsPending stays true.
            cancelRecording();
            resetAndSaveCounters();
            var root = Path.GetFullPath(Path.Combine(directory, "Matches"));
            // Matches must resolve directly under the GalriBex directory before the recursive
            // delete starts.
            if (!string.Equals(Path.GetDirectoryName(root), directory, StringComparison.OrdinalIgnoreCase))
                throw new IOException("Statistics cleanup escaped its owned directory");
            if (Directory.Exists(root))
                DeleteOwnedTree(root);
            File.Delete(journal);
        }
    }

    /// <summary>
    /// Deletes depth-first and throws at the first linked file or subdirectory; whatever was
    /// deleted before that point stays deleted.
    /// </summary>
    private static void DeleteOwnedTree(string directory)
    {
        if ((File.GetAttributes(directory) & FileAttributes.ReparsePoint) != 0)
            throw new IOException("Statistics cleanup refuses linked directories");
        foreach (var file in Directory.GetFiles(directory))
        {
            if ((File.GetAttributes(file) & FileAttributes.ReparsePoint) != 0)
                throw new IOException("Statistics cleanup refuses linked files");
            File.Delete(file);
        }
        foreach (var child in Directory.GetDirectories(directory))
            DeleteOwnedTree(child);
        Directory.Delete(directory);
    }
}
