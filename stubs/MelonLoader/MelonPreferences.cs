// Stand-in for the loader's MelonPreferences: categories of typed entries whose values are kept in
// UserData/MelonPreferences.json ({ "Category": { "Entry": value } }). The file is read when the
// first category is made; values are written by Save() and a category's SaveToFile(). The loader
// also saves at quit: the host calls MelonPreferences.Save() after the quit callbacks.
using System.Text.Json;
using System.Text.Json.Nodes;
using MelonLoader.Preferences;

namespace MelonLoader;

public static class MelonPreferences
{
    internal static readonly List<MelonPreferences_Category> Categories = new();

    /// <summary>Returns the category with that identifier, making it if needed.</summary>
    public static MelonPreferences_Category CreateCategory(string identifier)
    {
        PreferencesFile.EnsureLoaded();
        var existing = Categories.Find(c => c.Identifier == identifier);
        if (existing != null) return existing;
        var category = new MelonPreferences_Category(identifier);
        Categories.Add(category);
        return category;
    }

    /// <summary>Writes every category's values to the file.</summary>
    public static void Save() => PreferencesFile.Write();
}

public sealed class MelonPreferences_Category
{
    private readonly List<MelonPreferences_Entry> _entries = new();

    internal MelonPreferences_Category(string identifier) { Identifier = identifier; }

    public string Identifier { get; }
    internal IReadOnlyList<MelonPreferences_Entry> Entries => _entries;

    /// <summary>Returns the entry with that identifier, making it with the stored value or the default.</summary>
    public MelonPreferences_Entry<T> CreateEntry<T>(string identifier, T default_value, string display_name = null, string description = null)
    {
        if (_entries.Find(e => e.Identifier == identifier) is MelonPreferences_Entry<T> existing) return existing;
        var entry = new MelonPreferences_Entry<T>(this, identifier, default_value, display_name ?? identifier, description);
        if (PreferencesFile.TryGetStored(Identifier, identifier, out var node))
        {
            try { entry.Value = node.Deserialize<T>(PreferencesFile.Options); }
            catch (Exception e) when (e is JsonException or InvalidOperationException or NotSupportedException) { }
        }
        _entries.RemoveAll(e => e.Identifier == identifier);
        _entries.Add(entry);
        return entry;
    }

    /// <summary>Writes the preferences file; a failed write is reported unless dontWarn is set.</summary>
    public void SaveToFile(bool dontWarn = false)
    {
        try { PreferencesFile.Write(); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            if (!dontWarn) MelonLogger.Warning("Could not save preferences " + Identifier + ": " + e.Message);
        }
    }
}

public abstract class MelonPreferences_Entry
{
    internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, string displayName, string description)
    {
        Category = category; Identifier = identifier; DisplayName = displayName; Description = description;
    }

    public MelonPreferences_Category Category { get; }
    public string Identifier { get; }
    public string DisplayName { get; }
    public string Description { get; }
    internal abstract JsonNode ToNode();
}

public sealed class MelonPreferences_Entry<T> : MelonPreferences_Entry
{
    internal MelonPreferences_Entry(MelonPreferences_Category category, string identifier, T defaultValue, string displayName, string description)
        : base(category, identifier, displayName, description)
    {
        DefaultValue = defaultValue; Value = defaultValue;
    }

    public T Value { get; set; }
    public T DefaultValue { get; }
    internal override JsonNode ToNode() => JsonSerializer.SerializeToNode(Value, PreferencesFile.Options);
}
