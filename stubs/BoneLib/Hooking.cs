// Stand-in for the menu library's level hooks. Host hook: Hooking.RaiseLevelLoading(info) when a
// level starts loading and Hooking.RaiseLevelLoaded(info) once it is ready.
namespace BoneLib;

/// <summary>The level being loaded: its title and its barcode.</summary>
public readonly struct LevelInfo
{
    public LevelInfo(string title, string barcode) { this.title = title; this.barcode = barcode; }
    public readonly string title;
    public readonly string barcode;
}

public static class Hooking
{
    public static event Action<LevelInfo> OnLevelLoading;
    public static event Action<LevelInfo> OnLevelLoaded;

    public static void RaiseLevelLoading(LevelInfo info) => Raise(OnLevelLoading, info);
    public static void RaiseLevelLoaded(LevelInfo info) => Raise(OnLevelLoaded, info);

    // Each handler runs on its own: one that throws is reported and the others still run.
    private static void Raise(Action<LevelInfo> handlers, LevelInfo info)
    {
        if (handlers == null) return;
        foreach (Action<LevelInfo> handler in handlers.GetInvocationList())
        {
            try { handler(info); }
            catch (Exception e) { Console.Out.WriteLine("[BoneLib] Level hook " + handler.Method.Name + " failed: " + e); }
        }
    }
}
