using System;
using System.IO;
using System.Text;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Reads and writes the discovered-maps cache. A save goes through a temporary file and keeps the
/// previous good copy as "&lt;path&gt;.bak", which a load falls back to when the file is damaged.
/// </summary>
internal static class MapDiscoveryCacheStore
{
    internal static T Load<T>(string path, Func<string, T> parse, Action<string> warn) where T : class
    {
        foreach (string candidate in new[] { path, path + ".bak" })
        {
            try
            {
                if (!File.Exists(candidate)) continue;
                T value = parse(File.ReadAllText(candidate, Encoding.UTF8));
                if (value != null)
                {
                    if (!ReferenceEquals(candidate, path))
                        warn?.Invoke("Discovered map cache was unreadable; restored the previous copy");
                    return value;
                }
                warn?.Invoke("Discovered map cache " + Path.GetFileName(candidate) + " is invalid");
            }
            catch (Exception error)
            {
                warn?.Invoke("Could not read " + Path.GetFileName(candidate) + ": " + error.Message);
            }
        }
        return null;
    }

    /// <summary>
    /// Text the validator refuses is never written. The current file becomes the backup only when
    /// it still parses.
    /// </summary>
    internal static void Save(string path, string json, Func<string, bool> validate)
    {
        if (json == null || validate == null || !validate(json))
            throw new InvalidDataException("Discovered map cache failed validation; not written");
        string temporary = path + ".tmp";
        File.WriteAllText(temporary, json, Encoding.UTF8);
        try
        {
            if (File.Exists(path) && CurrentIsValid(path, validate))
                File.Copy(path, path + ".bak", true);
            File.Move(temporary, path, true);
        }
        finally
        {
            if (File.Exists(temporary)) File.Delete(temporary);
        }
    }

    private static bool CurrentIsValid(string path, Func<string, bool> validate)
    {
        try { return validate(File.ReadAllText(path, Encoding.UTF8)); }
        catch { return false; }
    }
}
