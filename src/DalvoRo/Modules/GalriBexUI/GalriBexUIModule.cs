/*
 * Connects the UI module to the host lifecycle. Init reads the stored enabled flag, initializes
 * the quick menu, dashboard, medical and ready-room pieces in a fixed order, and subscribes to
 * level loading. Update then runs each piece's per-frame work through UiStepGuard. Scene-ready,
 * level-loading, disable and shutdown paths all reset the ready room view.
 */
using BoneLib;
using MelonLoader;

namespace DalvoRo.Modules.GalriBexUI;

internal static class GalriBexUIModule
{
  /// <summary>
  /// Default that is written to the preference the first time; Init replaces it with the stored
  /// value.
  /// </summary>
  internal static bool Enabled = true;

  private static MelonPreferences_Category? _prefs;
  private static MelonPreferences_Entry<bool>? _pEnabled;

  internal static void Init()
  {
    _prefs    = MelonPreferences.CreateCategory("GalriBex_UI");
    _pEnabled = _prefs.CreateEntry("Enabled", Enabled);
    Enabled   = _pEnabled.Value;

    // The quick menu injector receives this module's preference category rather than creating its
    // own.
    QuickMenuInjector.Init(_prefs);
    DashboardView.InstallLanguageHook();
    DalvoRo.Modules.Medical.MedicalQuickMenu.Init();
    DalvoRo.Modules.Medical.SlowMotionSuppressor.Init();
    ReadyRoomView.Init();

    // Shutdown removes this same handler, so Init and Shutdown should be called as a pair.
    Hooking.OnLevelLoading += OnLevelLoading;

    MelonLogger.Msg("[GalriBexUI] Module initialized");
  }

  internal static void Update()
  {
    // Every step is isolated: an exception in one step must never skip the
    // steps after it. The guard keeps the loop alive and reports a failing
    // step at most once per ~10s instead of once per frame.
    UiStepGuard.Run("bonemenu_policy", () => DalvoRo.Modules.Milsim.MilsimBoneMenuPolicy.Update());
    UiStepGuard.Run("quickmenu_inject", () => QuickMenuInjector.TryInject());
    UiStepGuard.Run("quickmenu_styling", () => QuickMenuInjector.UpdateStyling());
    UiStepGuard.Run("dashboard", () => DashboardView.Update());
    UiStepGuard.Run("medical_radial", () => DalvoRo.Modules.Medical.MedicalQuickMenu.Update());
    UiStepGuard.Run("ready_room", () => ReadyRoomView.Update());
    UiStepGuard.Run("slowmo_suppressor", () => DalvoRo.Modules.Medical.SlowMotionSuppressor.Update());
  }

  internal static void OnSceneReady()
  {
    ReadyRoomView.Reset();
    QuickMenuInjector.OnSceneReady();
    DashboardView.OnSceneReady();
    DalvoRo.Modules.Medical.MedicalQuickMenu.OnSceneReady();
    DalvoRo.Modules.Medical.SlowMotionSuppressor.OnSceneReady();
  }

  internal static void SetEnabled(bool value)
  {
    Enabled = value;
    if (!value) ReadyRoomView.Reset();
    // The preference fields are dereferenced with !, so SetEnabled must only be called after Init
    // has created them.
    _pEnabled!.Value = value;
    _prefs!.SaveToFile(false);
  }

  internal static void Shutdown()
  {
    Hooking.OnLevelLoading -= OnLevelLoading;
    ReadyRoomView.Reset();
  }

  private static void OnLevelLoading(LevelInfo _)
  {
    ReadyRoomView.Reset();
  }
}
