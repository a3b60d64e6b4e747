using MelonLoader;
using DalvoRo.Modules.Admin;

namespace DalvoRo.Modules;

/// <summary>
/// Session-level mod state.
///
/// ModEnabled is the master functionality switch; the session mode is a
/// development setting choosing between Multiplayer and Singleplayer; the
/// cinematic mode is a production toggle. All three persist in preferences.
/// </summary>
internal static class GalriBexRuntime
{
    private static MelonPreferences_Category? _prefs;
    private static MelonPreferences_Entry<bool>? _pModEnabled;
    private static MelonPreferences_Entry<int>? _pSessionMode;
    private static MelonPreferences_Entry<bool>? _pCinematicMode;

    /// <summary>
    /// This default applies until Init reads the stored preference.
    /// </summary>
    private static bool _modEnabled = true;

    /// <summary>
    /// Master functionality switch, further vetoed by enforced restrictions.
    /// </summary>
    internal static bool ModEnabled => _modEnabled && !AccessControlModule.LocalBlocked;

    internal static GalriBexSessionMode SessionMode { get; private set; } =
        GalriBexSessionMode.Multiplayer;

    internal static bool IsMultiplayerMode => SessionMode == GalriBexSessionMode.Multiplayer;

    internal static bool IsSingleplayerMode => SessionMode == GalriBexSessionMode.Singleplayer;

    /// <summary>Cinematic production mode.</summary>
    internal static bool CinematicMode { get; private set; }

    /// <summary>Monotonic counter bumped on every runtime state change.</summary>
    internal static int StateVersion { get; private set; }

    /// <summary>The stored preference, independent of the enforced access veto.</summary>
    internal static bool ModEnabledPreference => _modEnabled;

    internal static void Init()
    {
        _prefs = MelonPreferences.CreateCategory("GalriBex_Runtime");
        _pModEnabled = _prefs.CreateEntry("ModEnabled", true);
        _pSessionMode = _prefs.CreateEntry("SessionMode", (int)GalriBexSessionMode.Multiplayer);
        _pCinematicMode = _prefs.CreateEntry("CinematicMode", false);

        _modEnabled = _pModEnabled.Value;

        // Stored integers outside the enum fall back to Multiplayer.
        SessionMode = Enum.IsDefined(typeof(GalriBexSessionMode), _pSessionMode.Value)
            ? (GalriBexSessionMode)_pSessionMode.Value
            : GalriBexSessionMode.Multiplayer;

        CinematicMode = _pCinematicMode.Value;

        // This writes the corrected value back, so an invalid stored mode is not read again on the
        // next launch.
        if ((int)SessionMode != _pSessionMode.Value)
        {
            _pSessionMode.Value = (int)GalriBexSessionMode.Multiplayer;
            _prefs.SaveToFile(false);
        }

        // The master switch resets every game launch so a persisted off state
        // cannot leave the mod disabled for the new session.
        if (!_modEnabled)
        {
            _modEnabled = true;
            _pModEnabled.Value = true;
            _prefs.SaveToFile(false);
            MelonLogger.Msg("[GalriBex] Master switch was off at launch; forced on for the active game session");
        }

        // Bumped on Init so any version captured before loading differs from the loaded state.
        StateVersion++;

        MelonLogger.Msg(
            $"[GalriBex] Runtime: enabled {_modEnabled} | mode {SessionMode} | cinematic {CinematicMode}");
    }

    /// <summary>
    /// Setting an equal value is a no-op, with no save and no version bump. The entries are set
    /// only by Init, so setters called before Init throw.
    /// </summary>
    internal static void SetModEnabled(bool value)
    {
        if (_modEnabled == value)
            return;

        _modEnabled = value;
        _pModEnabled!.Value = value;
        _prefs!.SaveToFile(false);
        StateVersion++;

        MelonLogger.Msg($"[GalriBex] Mod functionality {(value ? "enabled" : "disabled")}");
    }

    internal static void SetSessionMode(GalriBexSessionMode value)
    {
        // Undefined casts such as (GalriBexSessionMode)7 are treated as Multiplayer.
        if (!Enum.IsDefined(typeof(GalriBexSessionMode), value))
            value = GalriBexSessionMode.Multiplayer;

        if (SessionMode == value)
            return;

        var previous = SessionMode;
        SessionMode = value;
        _pSessionMode!.Value = (int)value;
        _prefs!.SaveToFile(false);
        StateVersion++;

        MelonLogger.Msg($"[GalriBex] Session Mode changed: {previous} -> {SessionMode}");

        // This only logs. Systems read SessionMode themselves to switch off.
        if (SessionMode == GalriBexSessionMode.Singleplayer)
            MelonLogger.Msg("[GalriBex] Disabled multiplayer-only systems for Singleplayer mode.");
    }

    internal static void ToggleSessionMode()
    {
        SetSessionMode(IsMultiplayerMode
            ? GalriBexSessionMode.Singleplayer
            : GalriBexSessionMode.Multiplayer);
    }

    /// <summary>
    /// An access change alters ModEnabled without touching the stored preference, so only the
    /// version moves.
    /// </summary>
    internal static void NotifyAccessChanged()
    {
        StateVersion++;
    }

    internal static void SetCinematicMode(bool value)
    {
        if (CinematicMode == value)
            return;

        CinematicMode = value;
        _pCinematicMode!.Value = value;
        _prefs!.SaveToFile(false);
        StateVersion++;

        MelonLogger.Msg($"[GalriBex] Cinematic mode {(value ? "enabled" : "disabled")}");
    }
}
