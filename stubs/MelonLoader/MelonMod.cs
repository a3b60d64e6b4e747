// Stand-in for the loader's MelonMod base class and its info.
// Host hook: construct the mod, call Register(name, version), then call the callbacks in the
// loader's order (OnInitializeMelon, OnSceneWasLoaded, OnSceneWasInitialized, then per frame
// OnUpdate / OnFixedUpdate / OnLateUpdate; at the end OnApplicationQuit, OnDeinitializeMelon and
// MelonPreferences.Save()).
namespace MelonLoader;

/// <summary>The name and version the loader shows for a mod.</summary>
public sealed class MelonInfoAttribute : Attribute
{
    public MelonInfoAttribute(string name, string version) { Name = name; Version = version; }
    public string Name { get; }
    public string Version { get; }
}

public abstract class MelonMod
{
    private static readonly List<MelonMod> _registered = new();
    private MelonLogger.Instance _logger;

    /// <summary>The mods registered with the loader, in registration order.</summary>
    public static IReadOnlyList<MelonMod> RegisteredMelons => _registered;

    public MelonInfoAttribute Info { get; private set; }
    public bool Registered { get; private set; }
    public MelonLogger.Instance LoggerInstance => _logger ??= new MelonLogger.Instance(Info?.Name ?? GetType().Assembly.GetName().Name);

    /// <summary>Registers the mod as the loader does; name and version default to its assembly's.</summary>
    public void Register(string name = null, string version = null)
    {
        var assembly = GetType().Assembly.GetName();
        Info = new MelonInfoAttribute(name ?? assembly.Name, version ?? assembly.Version?.ToString() ?? "0.0.0");
        if (!Registered) _registered.Add(this);
        Registered = true;
    }

    public virtual void OnInitializeMelon() { }
    public virtual void OnUpdate() { }
    public virtual void OnFixedUpdate() { }
    public virtual void OnLateUpdate() { }
    public virtual void OnSceneWasLoaded(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasInitialized(int buildIndex, string sceneName) { }
    public virtual void OnSceneWasUnloaded(int buildIndex, string sceneName) { }
    public virtual void OnApplicationQuit() { }
    public virtual void OnDeinitializeMelon() { }
}
