// Stands in for the rest of the game that the mod touches: the time manager's slow motion, the
// flying gun's no-clip, decal projectors, and the avatar (Il2CppSLZ.Marrow, Il2CppSLZ.VFX,
// Il2CppSLZ.VRMK).
using System.Runtime.CompilerServices;
using UnityEngine;

namespace Il2CppSLZ.Marrow
{
    public static class TimeManager
    {
        public static bool slowMoEnabled = true;
    }

    /// <summary>The flying gun: held by its trigger grip, it can let its holder fly through walls.</summary>
    public class FlyingGun : MonoBehaviour
    {
        public Grip triggerGrip;
        public FlyingGunSFX sfx;
        public bool noClip;
        public Hand noClipHand;

        public void EnableNoClip() => noClip = true;

        public void DisableNoClip(Hand hand)
        {
            noClip = false;
            noClipHand = hand;
        }
    }

    /// <summary>The flying gun's grab and release sounds (only counted).</summary>
    public class FlyingGunSFX : MonoBehaviour
    {
        public int grabs, releases;

        public void Grab() => grabs++;
        public void Release() => releases++;
    }
}

namespace Il2CppSLZ.VFX
{
    /// <summary>The texture atlas a decal is cut from.</summary>
    public class DecalAtlasData : ScriptableObject { }

    public class DecalProjector : MonoBehaviour
    {
        public Material decalMaterial;
        public DecalAtlasData atlasData;
        public int decalsApplied;

        /// <summary>Projects the decal onto what lies under it (only counted).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ApplyDecal() => decalsApplied++;
    }
}

namespace Il2CppSLZ.VRMK
{
    public class Avatar : MonoBehaviour
    {
        public Animator animator;
    }
}
