/*
 * Harmony prefix on TargetGrip.ValidateGripScore that, when the mod is enabled, fills in any of
 * the grip's three hand pose fields that are null before the original runs. It first lets the grip
 * initialize its own poses, then takes a pose from its fields or from a Hand argument's default
 * pose and writes it into each empty field. Because the prefix returns void and catches every
 * exception, the original method still runs.
 */
using HarmonyLib;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Combat
{
    [HarmonyLib.HarmonyPatch(
                     typeof(Il2CppSLZ.Marrow.TargetGrip),
                     "ValidateGripScore",
                     HarmonyLib.MethodType.Normal)]
    internal static class TargetGripPoseReliabilityPatch
    {
        /// <summary>
        /// __args holds the original call's arguments, which are searched for a Hand.
        /// </summary>
        private static void Prefix(
            Il2CppSLZ.Marrow.TargetGrip __instance,
            object[] __args)
        {
            if (!GalriBexRuntime.ModEnabled || __instance == null)
                return;

            try
            {
                // With all three poses set there is nothing to repair.
                if (__instance.handPose != null &&
                    __instance._normalHandPose != null &&
                    __instance.handPoseOnFlippedPrimaryAxis != null)
                {
                    return;
                }

                // Rebuild the grip's private pose cache when possible.
                try { __instance.InitializeHandPose(); } catch { }

                // Preference order is _normalHandPose, handPose, then the flipped pose; one pose
                // may fill all three, e.g. if only handPose is set, it is copied into the other
                // two.
                Il2CppSLZ.Marrow.HandPose pose =
                    __instance._normalHandPose ??
                    __instance.handPose ??
                    __instance.handPoseOnFlippedPrimaryAxis;

                if (pose == null && __args != null)
                {
                    // Takes the first Hand argument whose animator has a non-null default pose.
                    foreach (object arg in __args)
                    {
                        Il2CppSLZ.Marrow.Hand hand = arg as Il2CppSLZ.Marrow.Hand;
                        if (hand == null || hand.Animator == null) continue;
                        pose = hand.Animator.defaultHandPose;
                        if (pose != null) break;
                    }
                }

                // With no pose available, the grip is left unchanged.
                if (pose == null) return;

                bool repaired = false;
                if (__instance.handPose == null)
                {
                    __instance.handPose = pose;
                    repaired = true;
                }
                if (__instance._normalHandPose == null)
                {
                    __instance._normalHandPose = pose;
                    repaired = true;
                }
                if (__instance.handPoseOnFlippedPrimaryAxis == null)
                {
                    __instance.handPoseOnFlippedPrimaryAxis = pose;
                    repaired = true;
                }
                // Counted once per call, however many fields were filled.
                if (repaired)
                    PerformanceDiagnostics.Increment("grip.pose_repaired");
            }
            catch
            {
            }
        }
    }
}
