// Stand-in for the loader's MelonEnvironment: the folders the loader gives a mod.
// Host hook: MelonEnvironment.SetRoot(folder) before the mod starts; the game root is that folder,
// UserData, Mods and the loader's MelonLoader folder lie under it. Without a call the root is the current directory.
namespace MelonLoader.Utils;

public static class MelonEnvironment
{
    private static string _root = Directory.GetCurrentDirectory();

    /// <summary>Sets the game root folder (the host's hook); UserData and Mods are made under it.</summary>
    public static void SetRoot(string folder)
    {
        _root = Path.GetFullPath(folder);
        Directory.CreateDirectory(UserDataDirectory);
        Directory.CreateDirectory(ModsDirectory);
        Directory.CreateDirectory(Path.Combine(_root, "MelonLoader"));
    }

    public static string GameRootDirectory => _root;
    public static string UserDataDirectory => Path.Combine(_root, "UserData");
    public static string ModsDirectory => Path.Combine(_root, "Mods");
}
