/*
 * Hooks RemapRig.ApplyMovement with Harmony so that the local player's speed cap can be changed
 * for the length of one native movement call. Init finds the (Vector2, bool, float) overload by
 * reflection and installs a prefix, postfix and finalizer. It sets
 * MovementController.HookAvailable only if patching succeeds. The prefix asks
 * MovementController.ApplyMovement for a Scope and carries it in Harmony's __state. The postfix
 * and finalizer both pass that Scope to Restore, so the original cap is written back whether or
 * not the native call throws.
 */
using MelonLoader;

namespace DalvoRo.Modules.Milsim
{
    internal static class MovementBoundary
    {
        internal static void Init()
        {
            // Non-public instance methods are searched too. A null result leaves native movement
            // untouched and only logs a warning.
            var method = typeof(Il2CppSLZ.Marrow.RemapRig).GetMethod("ApplyMovement",
                System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance,
                null,
                new[] { typeof(UnityEngine.Vector2), typeof(bool), typeof(float) },
                null);
            if (method == null)
            {
                MelonLogger.Warning("[Movement] ApplyMovement unavailable; native movement retained, standing safety hook unavailable");
                return;
            }

            try
            {
                new HarmonyLib.Harmony("GalriBex.Milsim.Movement").Patch(method,
                    prefix: new HarmonyLib.HarmonyMethod(typeof(MovementBoundary), nameof(Prefix)),
                    postfix: new HarmonyLib.HarmonyMethod(typeof(MovementBoundary), nameof(Postfix)),
                    finalizer: new HarmonyLib.HarmonyMethod(typeof(MovementBoundary), nameof(Finalizer)));
                MovementController.HookAvailable = true;
                MelonLogger.Msg("[Movement] Native speed scaling ready; native input, traversal and collision retained");
            }
            catch (System.Exception ex)
            {
                MelonLogger.Warning($"[Movement] Hook unavailable; native retained: {ex.Message}");
            }
        }

        /// <summary>
        /// __0 to __2 are the native call's arguments by position. Returning false skips native
        /// movement for the local rig while SafetyBlocked is true. Other rigs, a disabled mod and
        /// any exception all let the native call run with a default scope that has nothing to
        /// restore.
        /// </summary>
        static bool Prefix(Il2CppSLZ.Marrow.RemapRig __instance,
            UnityEngine.Vector2 __0,
            bool __1,
            float __2,
            out MovementController.Scope __state)
        {
            __state = default;
            if (!GalriBexRuntime.ModEnabled)
                return true;
            try
            {
                var rig = BoneLib.Player.RigManager;
                if (rig == null || __instance == null || !MovementController.IsLocal(__instance, rig))
                    return true;
                if (MovementController.SafetyBlocked)
                    return false;
                __state = MovementController.ApplyMovement(__instance, __0, __1, __2);
            }
            catch { }
            return true;
        }

        /// <summary>
        /// Samples the solver result after the cap has been put back.
        /// </summary>
        static void Postfix(Il2CppSLZ.Marrow.RemapRig __instance, ref MovementController.Scope __state)
        {
            MovementController.Restore(ref __state);
            MovementController.ObserveResult(__instance);
        }

        /// <summary>
        /// Returns the exception unchanged, so it is still thrown. The finalizer runs only to
        /// restore the cap. A second Restore after the postfix does nothing, because the first one
        /// cleared Lease.Applied inside the shared __state.
        /// </summary>
        static System.Exception Finalizer(System.Exception __exception, ref MovementController.Scope __state)
        {
            MovementController.Restore(ref __state);
            return __exception;
        }
    }
}
