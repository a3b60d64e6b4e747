/*
 * Scores holster receivers for a loadout item, higher being better, and gates proximity-based
 * spawn claims. Score adds receiver-type bits read as hip (1), shoulder (2) and on-body (4) to
 * keyword hints found in the receiver's lower-cased path. It also rewards item and receiver types
 * that share a bit. CanClaimByProximity allows a claim only outside network play, before expiry,
 * and within a finite, non-negative distance limit.
 */
using System;

namespace DalvoRo.Modules.Milsim;

internal static class LoadoutSlotPreference
{
    internal static int Score(LoadoutSlotIntent intent, int itemType, int receiverType, string path)
    {
        var text = (path ?? "").ToLowerInvariant();
        var shoulder = (receiverType & 2) != 0;
        var hip = (receiverType & 1) != 0;
        var onBody = (receiverType & 4) != 0;
        // Any path containing "back" counts unless it also contains "lower", which feeds lowerBack
        // instead.
        var backReceiver = Has(text, "shoulder", "rifle", "long") || (text.Contains("back") && !text.Contains("lower"));
        var sideReceiver = Has(text, "hip", "sidearm", "pistol", "belt");
        // The "sidearm" exclusion is needed because "sidearm" contains "arm".
        var wristReceiver = Has(text, "wrist", "arm") && !text.Contains("sidearm");
        var lowerBack = Has(text, "lower", "grenade", "item");
        var matchingType = itemType != 0 && (itemType & receiverType) != 0;
        int score;
        switch (intent)
        {
            case LoadoutSlotIntent.LongGunShoulder:
                score = shoulder ? 600 : onBody ? 200 : hip ? 100 : 0;
                score += backReceiver ? 1000 : 0;
                break;
            case LoadoutSlotIntent.Sidearm:
                score = hip ? 600 : onBody ? 200 : 0;
                // Example: a hip receiver at path "belt_holster" scores 600 + 2200 = 2800. A
                // shoulder-only receiver at a "back" path scores 0 - 1000.
                score += sideReceiver ? 2200 : wristReceiver ? 1200 : backReceiver ? -1000 : 0;
                break;
            case LoadoutSlotIntent.GrenadeLowerBack:
            case LoadoutSlotIntent.SmallItem:
                score = onBody ? 600 : hip ? 300 : 0;
                score += lowerBack ? 1000 : wristReceiver || sideReceiver ? 100 : 0;
                break;
            default:
                score = matchingType ? 1500 : onBody ? 600 : hip ? 300 : 0;
                score += lowerBack ? 150 : 0;
                break;
        }
        // Receivers with none of the three low bits lose 10000 unless the item type matches, which
        // ranks them far below receivers with a bit set.
        return score + (matchingType ? 80 : 0) - ((receiverType & 7) == 0 && !matchingType ? 10000 : 0);
    }

    private static bool Has(string text, params string[] hints)
    {
        foreach (var hint in hints)
            if (text.Contains(hint, StringComparison.Ordinal)) return true;
        return false;
    }
}

internal static class LoadoutSpawnClaimPolicy
{
    internal static bool CanClaimByProximity(bool requestedInNetworkSession, bool networkActive, float now,
        float expiresAt, float distanceSquared, float maximumDistanceSquared)
    {
        // NaN or infinite times and distances fail float.IsFinite, so they refuse the claim
        // instead of comparing unpredictably.
        return !requestedInNetworkSession && !networkActive && IsCurrent(now, expiresAt)
            && float.IsFinite(distanceSquared) && distanceSquared >= 0f
            && float.IsFinite(maximumDistanceSquared) && maximumDistanceSquared >= 0f
            && distanceSquared <= maximumDistanceSquared;
    }

    internal static bool IsCurrent(float now, float expiresAt)
    {
        return float.IsFinite(now) && float.IsFinite(expiresAt) && now <= expiresAt;
    }
}
