// Stand-in for the loader's MelonLogger: every line goes to standard output with a time stamp, and
// to the loader's log file (MelonLoader/Latest.log under the game root). Colours are accepted and
// not shown.
namespace MelonLoader;

public class MelonLogger
{
    internal static void Write(string name, string level, string text)
    {
        var prefix = "[" + DateTime.Now.ToString("HH:mm:ss.fff") + "]";
        if (!string.IsNullOrEmpty(name)) prefix += " [" + name + "]";
        if (level != null) prefix += " [" + level + "]";
        Console.Out.WriteLine(prefix + " " + text);
        lock (LogFile)
            try { File.AppendAllText(Path.Combine(Utils.MelonEnvironment.GameRootDirectory, "MelonLoader", "Latest.log"), prefix + " " + text + Environment.NewLine); }
            catch (IOException) { }
    }

    private static readonly object LogFile = new();

    public static void Msg(string text) => Write(null, null, text);
    public static void Warning(string text) => Write(null, "WARNING", text);
    public static void Error(string text) => Write(null, "ERROR", text);

    /// <summary>A logger carrying a mod's name (a mod's LoggerInstance).</summary>
    public class Instance
    {
        public Instance(string name) { Name = name; }
        public string Name { get; }
        public void Msg(string text) => Write(Name, null, text);
        public void Msg(ConsoleColor color, string text) => Write(Name, null, text);
        public void Warning(string text) => Write(Name, "WARNING", text);
        public void Error(string text) => Write(Name, "ERROR", text);
    }
}
