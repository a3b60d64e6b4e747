/*
 * Reads a loadout pack as text and checks that its root is a JSON object holding a "presets"
 * array. It writes pack text to a uniquely named temporary file first, then swaps that file into
 * place over the target or moves it there.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;

namespace DalvoRo.Modules.Milsim;

internal static class LoadoutPackReader
{
    internal static string ReadValidated(string path)
    {
        var json = File.ReadAllText(path);
        Validate(json);
        return json;
    }

    internal static void Validate(string json)
    {
        // Malformed JSON makes Parse throw, so both bad syntax and a wrong shape end the call with
        // an exception.
        using var doc = JsonDocument.Parse(json);
        if (doc.RootElement.ValueKind != JsonValueKind.Object
            || !doc.RootElement.TryGetProperty("presets", out var presets)
            || presets.ValueKind != JsonValueKind.Array)
            throw new InvalidDataException("Pack contains no loadout list");
    }

    internal static void WriteAtomic(string path, string json)
    {
        var temp = path + ".tmp." + Guid.NewGuid().ToString("N");
        try
        {
            using (var stream = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None))
            {
                var bytes = Encoding.UTF8.GetBytes(json);
                stream.Write(bytes);
                // Flush(true) pushes the bytes through to the disk before the temp file replaces
                // the target.
                stream.Flush(true);
            }
            if (File.Exists(path))
                File.Replace(temp, path, null);
            else
                File.Move(temp, path);
        }
        finally
        {
            // Reached after a failed write or swap; after a successful Replace or Move the temp
            // name is gone.
            if (File.Exists(temp)) File.Delete(temp);
        }
    }
}
