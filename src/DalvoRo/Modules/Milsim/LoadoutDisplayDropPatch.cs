/*
 * Hooks the native inventory-slot drop. Before the weapon leaves the slot, it reports the holster
 * removal and strips the static loadout visuals from the weapon's pooled root object.
 */
using HarmonyLib;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Pool;

namespace DalvoRo.Modules.Milsim
{
    [HarmonyPatch(typeof(InventorySlotReceiver), nameof(InventorySlotReceiver.DropWeapon))]
    internal static class LoadoutDisplayDropPatch
    {
        private static void Prefix(InventorySlotReceiver __instance)
        {
            try
            {
                // This is a Prefix, so `_slottedWeapon` still holds the outgoing weapon. After the
                // original DropWeapon runs, that reference would no longer describe what was
                // dropped.
                MilsimLoadouts.NotifyNativeHolsterRemoval(__instance);
                var weapon = __instance ? __instance._slottedWeapon : null;
                // The weapon may be a child of its pooled object, so the Poolee is found by
                // searching up the parent chain.
                var poolee = weapon ? weapon.GetComponentInParent<Poolee>() : null;
                if (poolee)
                    LoadoutStaticWeaponVisuals.Remove(poolee.gameObject, "slot_drop");
            }
            catch
            {
            }
        }
    }
}
