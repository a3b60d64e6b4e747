/*
 * Just before a pooled object despawns, passes its GameObject to PlatformRegistry.Despawn and
 * swallows any exception so the despawn itself still runs.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow.Pool;

namespace DalvoRo.Modules.Platforms
{
    [HarmonyPatch(typeof(Poolee), nameof(Poolee.OnDespawnEvent))]
    internal static class PlatformPoolReturn
    {
        private static void Prefix(Poolee __instance)
        {
            try
            {
                if (__instance) PlatformRegistry.Despawn(__instance.gameObject);
            }
            catch { }
        }
    }
}
