/*
 * Builds a zip bundle of the diagnostics folder for a user to inspect and share. Create writes
 * each source file's bounded tail into its own entry after DiagnosticPrivacy.RedactStructured has
 * redacted it. It adds line counts taken from the MelonLoader log and ends with a manifest.
 * ReadTail supplies the bounded text, and Write stores each entry. Sources that fail with IO or
 * access errors do not stop the export: each failure becomes a note in the manifest's files list.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace DalvoRo.Modules.Diagnostics;

internal static class DiagnosticBundleWriter {
    /// <summary>
    /// Cap of 1,048,576 bytes, applied separately to each source read.
    /// </summary>
    internal const int TailBytes = 1024 * 1024;

    internal static string Create(string diagnosticsDirectory, string loaderLog, string outputDirectory, string version, string scene, string session) {
        Directory.CreateDirectory(outputDirectory);
        // The UTC timestamp plus an N-format GUID keeps names distinct, and CreateNew throws
        // rather than overwrite an existing path.
        string path = Path.Combine(outputDirectory, $"GalriBex-{DateTime.UtcNow:yyyyMMdd-HHmmss}-{Guid.NewGuid():N}.zip");
        var limitations = new List<string>();
        using var stream = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None);
        using var zip = new ZipArchive(stream, ZipArchiveMode.Create);
        // Each source keeps its own name inside the zip. IOException (including a missing file) or
        // access denial only adds a note; other exception types escape Create.
        foreach (string name in new[] { "snapshot.json", "environment.json", "events.jsonl", "performance.jsonl" }) {
            try {
                string source = Path.Combine(diagnosticsDirectory, name);
                string redacted = Redact(ReadTail(source, TailBytes, out bool tail));
                Write(zip, name, redacted);
                limitations.Add($"{name}: {(tail ? "last 1 MiB; partial first line discarded" : "complete at read time")}; source UTC {File.GetLastWriteTimeUtc(source):O}");
            } catch (IOException ex) { limitations.Add(name + ": unavailable or changing; retry export if needed | " + DiagnosticPrivacy.Redact(ex.ToString())); } catch (UnauthorizedAccessException ex) { limitations.Add(name + ": access denied | " + DiagnosticPrivacy.Redact(ex.ToString())); }
        }
        try {
            // Only pattern counts from the loader log reach the bundle, never its text. The skid
            // pattern ignores case; the other three are case-sensitive.
            string log = ReadTail(loaderLog, TailBytes, out bool tail);
            Write(zip, "log-noise.json", JsonSerializer.Serialize(new {
                scope = "bounded MelonLoader tail only; not whole-session totals or causal attribution",
                truncated = tail,
                playingLines = Regex.Matches(log, @"(?m)^.*Playing "".*$").Count,
                gunTriggerLines = Regex.Matches(log, @"(?m)^.*GunTrigger.*$").Count,
                skidLines = Regex.Matches(log, @"(?im)^.*skid.*$").Count,
                exceptionLines = Regex.Matches(log, @"(?m)^.*Exception.*$").Count
            }));
        } catch (IOException ex) { limitations.Add("MelonLoader log: unavailable | " + DiagnosticPrivacy.Redact(ex.ToString())); } catch (UnauthorizedAccessException ex) { limitations.Add("MelonLoader log: access denied | " + DiagnosticPrivacy.Redact(ex.ToString())); }
        // Written last so that files carries the note gathered for every source and for the log.
        Write(zip, "manifest.json", JsonSerializer.Serialize(new { createdUtc = DateTime.UtcNow, version, scene, session, limitations = "Local diagnostic export. Buffered writes may lag. Inspect before sharing; player names/IDs and diagnostic details may remain. No settings/account files or raw third-party logs included. Does not prove live acceptance.", files = limitations }, new JsonSerializerOptions { WriteIndented = true }));
        return path;
    }

    /// <summary>
    /// Returns at most maximumBytes from the end of path, decoded as UTF-8. Example: a
    /// 1,500,000-byte file with the 1 MiB cap seeks to 451,424, reads 1,048,576 bytes and sets
    /// truncated to true.
    /// </summary>
    internal static string ReadTail(string path, int maximumBytes, out bool truncated) {
        if (maximumBytes < 1) throw new ArgumentOutOfRangeException(nameof(maximumBytes));
        // Shared read/write/delete access lets the game keep appending to or replacing the file
        // during the read.
        using var source = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
        long length = source.Length;
        truncated = length > maximumBytes;
        source.Seek(Math.Max(0, length - maximumBytes), SeekOrigin.Begin);
        byte[] data = new byte[(int)Math.Min(length, maximumBytes)];
        // Read may return fewer bytes than asked, so it loops. If the file shrank, count ends
        // below the buffer size and only count bytes are decoded.
        int count = 0, read;
        while (count < data.Length && (read = source.Read(data, count, data.Length - count)) > 0) count += read;
        int start = 0;
        // A truncated tail is cut through its first newline so the text starts on a whole line. A
        // tail with no newline becomes an empty string.
        if (truncated) {
            while (start < count && data[start] != '\n') start++;
            if (start < count) start++;
        }
        return Encoding.UTF8.GetString(data, start, count - start);
    }

    internal static string Redact(string text) => DiagnosticPrivacy.RedactStructured(text);

    private static void Write(ZipArchive zip, string name, string contents) {
        // In Create mode only one entry may be open at a time, so disposing the writer closes this
        // entry before the next CreateEntry. The encoding omits the BOM.
        using var writer = new StreamWriter(zip.CreateEntry(name, CompressionLevel.Fastest).Open(), new UTF8Encoding(false));
        writer.Write(contents);
    }
}
