// Stand-in for the loader's extension on Harmony instances: UnpatchSelf removes every patch the
// instance made (by its id), leaving other instances' patches in place. It has no namespace:
// callers reach it with neither a MelonLoader nor a HarmonyLib using line.
using HarmonyLib;

public static class HarmonyExtensions
{
    public static void UnpatchSelf(this Harmony harmony) => harmony.UnpatchAll(harmony.Id);
}
