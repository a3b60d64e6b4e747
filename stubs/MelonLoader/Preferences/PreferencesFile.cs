// Stand-in for the loader's preferences storage: reads and writes UserData/MelonPreferences.json.
// Categories of the file that no code has made yet are kept as they were.
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using MelonLoader.Utils;

namespace MelonLoader.Preferences;

internal static class PreferencesFile
{
    internal static readonly JsonSerializerOptions Options = new()
    {
        WriteIndented = true,
        NumberHandling = JsonNumberHandling.AllowNamedFloatingPointLiterals,
    };

    private static readonly object Gate = new();
    private static JsonObject _document;

    /// <summary>
    /// This stub keeps preferences as JSON in MelonPreferences.json, while MelonLoader itself
    /// stores them as TOML in UserData/MelonPreferences.cfg, so a file from a real install cannot
    /// be read here.
    /// </summary>
    internal static string FilePath => Path.Combine(MelonEnvironment.UserDataDirectory, "MelonPreferences.json");

    internal static void EnsureLoaded()
    {
        lock (Gate)
        {
            if (_document != null) return;
            try
            {
                _document = File.Exists(FilePath) ? JsonNode.Parse(File.ReadAllText(FilePath)) as JsonObject : null;
            }
            catch (Exception e) when (e is JsonException or IOException)
            {
                MelonLogger.Warning("Could not read " + FilePath + ": " + e.Message + "; using defaults");
            }
            _document ??= new JsonObject();
        }
    }

    internal static bool TryGetStored(string category, string entry, out JsonNode node)
    {
        lock (Gate)
        {
            node = (_document?[category] as JsonObject)?[entry];
            return node != null;
        }
    }

    internal static void Write()
    {
        EnsureLoaded();
        lock (Gate)
        {
            foreach (var category in MelonPreferences.Categories)
            {
                if (_document[category.Identifier] is not JsonObject values)
                    _document[category.Identifier] = values = new JsonObject();
                foreach (var entry in category.Entries)
                    values[entry.Identifier] = entry.ToNode();
            }
            Directory.CreateDirectory(Path.GetDirectoryName(FilePath));
            var temporary = FilePath + ".tmp";
            File.WriteAllText(temporary, _document.ToJsonString(Options));
            File.Move(temporary, FilePath, true);
        }
    }
}
