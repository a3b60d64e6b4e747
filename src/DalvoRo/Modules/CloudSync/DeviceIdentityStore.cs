using System;
using System.IO;
using System.Text;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Keeps the device id in its own file beside the preferences, so a reset preferences file does
/// not turn this game into a new device.
/// </summary>
internal static class DeviceIdentityStore
{
    /// <summary>
    /// The id in the file wins. Otherwise the preference value is adopted, and when neither is
    /// usable a new id is made. An adopted or new id is written to the file; a failed write is
    /// reported and the id is still used for this session.
    /// </summary>
    internal static string Resolve(string path, string preferenceValue, Action<string> warn)
    {
        string stored = null;
        try
        {
            if (File.Exists(path)) stored = File.ReadAllText(path, Encoding.UTF8).Trim();
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            warn?.Invoke("Could not read the device id file: " + error.Message);
        }
        if (Usable(stored)) return stored;

        string id = Usable(preferenceValue?.Trim()) ? preferenceValue.Trim() : Guid.NewGuid().ToString("N");
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(path)!);
            string temporary = path + ".tmp";
            File.WriteAllText(temporary, id, Encoding.UTF8);
            File.Move(temporary, path, true);
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            warn?.Invoke("Could not save the device id file: " + error.Message);
        }
        return id;
    }

    /// <summary>
    /// 8 to 128 characters of ASCII letters, digits, '-' and '_'.
    /// </summary>
    private static bool Usable(string id)
    {
        if (string.IsNullOrEmpty(id) || id.Length < 8 || id.Length > 128) return false;
        foreach (char c in id)
            if (c > 127 || !(char.IsLetterOrDigit(c) || c == '-' || c == '_')) return false;
        return true;
    }
}
