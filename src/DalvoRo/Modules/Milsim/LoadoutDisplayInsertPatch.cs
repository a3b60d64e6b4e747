/*
 * After a native slot insert, it forwards the slot and the inserted host to the loadout tracker,
 * but only when the insert succeeded and the mod is on.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;

namespace DalvoRo.Modules.Milsim
{
    [HarmonyPatch(typeof(InventorySlotReceiver), nameof(InventorySlotReceiver.InsertInSlot))]
    internal static class LoadoutDisplayInsertPatch
    {
        private static void Postfix(InventorySlotReceiver __instance,
            InteractableHost __0, bool __result)
        {
            // `__result` is the original InsertInSlot return value, and `__0` is its first
            // argument. A rejected insert is never reported.
            if (GalriBexRuntime.ModEnabled && __result)
                MilsimLoadouts.NotifyNativeHolsterInsertion(__instance, __0);
        }
    }
}
