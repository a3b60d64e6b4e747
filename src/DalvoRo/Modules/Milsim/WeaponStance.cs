using UnityEngine;
using Il2CppSLZ.Marrow;
using DalvoRo.Modules.Combat;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Weapon-holding stance + a movement-speed factor for the local player, never networked.
    /// Stance comes from the gun held in the hands: aiming when the gun is raised to the head and
    /// lined up with the view, ready when held low or pointed well up, carry otherwise. The factor
    /// is exactly 1.0 when no gun is held.
    /// </summary>
    internal static class WeaponStance
    {
        internal enum Stance { None, Ready, Carry, Aiming }

        internal static Stance Current { get; private set; } = Stance.None;

        internal static string Label
        {
            get
            {
                switch (Current)
                {
                    case Stance.Aiming: return "aiming";
                    case Stance.Carry: return "carry";
                    case Stance.Ready: return "ready";
                    default: return "no gun";
                }
            }
        }

        /// <summary>Multiplier on the player's movement speed (≤ 1, no gun = 1).</summary>
        internal static float SpeedFactor { get; private set; } = 1f;

        /// <summary>Aim score 0-1 for camera sway strength (0 when not armed).</summary>
        internal static float AimScore01 { get; private set; } = 0f;
        private static float _target = 1f;
        private static int _gunId;
        private static GalriBexWeaponType _type = GalriBexWeaponType.Unknown;

        internal static void Update()
        {
            // dt is capped at 0.1 s so a frame hitch cannot jump the factor straight to its
            // target.
            float dt = Mathf.Clamp(Time.deltaTime, 0f, 0.1f);
            // Any error while reading the rig leaves the player at full speed.
            try { Evaluate(); } catch { Current = Stance.None; _target = 1f; }
            // Easing the movement-speed factor (0.12 s slow, 0.30 s recover).
            float tau = _target < SpeedFactor ? 0.12f : 0.30f;
            // This is frame-rate independent. At 72 fps (dt ≈ 0.0139) with tau 0.12, each frame
            // closes about 11% of the gap.
            SpeedFactor = Mathf.Lerp(SpeedFactor, _target, 1f - Mathf.Exp(-dt / tau));
            // Snap once inside a tolerant band (±0.2 %) so the factor reaches the target exactly.
            if (Mathf.Abs(SpeedFactor - _target) < 0.002f) SpeedFactor = _target;
        }

        internal static void Reset()
        {
            // Clearing _gunId forces the next gun held to be classified again.
            Current = Stance.None; SpeedFactor = 1f; _target = 1f; AimScore01 = 0f; _gunId = 0;
        }

        private static void Evaluate()
        {
            var rig = BoneLib.Player.PhysicsRig;
            var head = BoneLib.Player.Head;
            if (rig == null || head == null) { Current = Stance.None; _target = 1f; return; }
            var lh = Held(rig.leftHand);
            var rh = Held(rig.rightHand);
            // The right hand wins when only one hand holds a gun.
            var aimGun = rh != null ? rh : lh;
            if (aimGun == null) { Current = Stance.None; _target = 1f; AimScore01 = 0f; return; }
            // Both hands on the SAME gun is the two-handed grip (aiming vs carrying)
            bool twoHanded = lh != null && rh != null && lh == rh;
            // With two different guns, use the one that scores higher for aiming.
            if (lh != null && rh != null && lh != rh)
                aimGun = Score(lh, head, false) > Score(rh, head, false) ? lh : rh;

            // Classification runs only when the aimed gun changes, and a failure counts as
            // Unknown.
            if (aimGun.GetInstanceID() != _gunId)
            {
                _gunId = aimGun.GetInstanceID();
                try { _type = WeaponClassifier.Classify(aimGun); } catch { _type = GalriBexWeaponType.Unknown; }
            }

            // `fwd` is the gun's aim direction; the drop is measured from the head to the trigger grip.
            Vector3 fwd = (aimGun.firePointTransform ? aimGun.firePointTransform : aimGun.transform).forward;
            Vector3 hp = head.position;
            Vector3 trigger = aimGun.triggerGrip ? aimGun.triggerGrip.transform.position : aimGun.transform.position;
            float gripDrop = hp.y - trigger.y;
            float gripFwd = fwd.y;
            float score = Score(aimGun, head, twoHanded);
            AimScore01 = score;
            // A gun pointing down past -0.42 or a grip more than 0.62 m below the head is low. A
            // gun pointing up past 0.55 with the grip within 0.45 m of head height is raised. Both
            // count as Ready.
            bool gripLow = gripFwd < -0.42f || gripDrop > 0.62f;
            bool carrySig = gripFwd > 0.55f && gripDrop < 0.45f;
            Stance raw = score >= 0.62f ? Stance.Aiming : gripLow || carrySig ? Stance.Ready : Stance.Carry;
            // Aiming holds down to a score of 0.48 unless the gun is low or raised, so a score
            // hovering near 0.62 does not flicker.
            if (Current == Stance.Aiming && raw != Stance.Aiming && score > 0.48f && !gripLow && !carrySig) raw = Stance.Aiming;
            Current = raw;

            // Speed factor per weapon class while aiming.
            float baseSt;
            switch (_type)
            {
                case GalriBexWeaponType.Handgun:              baseSt = 0.78f; break;
                case GalriBexWeaponType.SubmachineGun:        baseSt = 0.72f; break;
                case GalriBexWeaponType.MachineGun:
                case GalriBexWeaponType.HeavyRifle:           baseSt = 0.58f; break;
                case GalriBexWeaponType.SniperRifle:          baseSt = 0.55f; break;
                case GalriBexWeaponType.GrenadeLauncher:
                case GalriBexWeaponType.AntiTankLauncher:     baseSt = 0.50f; break;
                default:                                       baseSt = 0.65f; break;
            }
            // Carry slows by score: 0.30 or less gives 0.92, and 0.62 gives baseSt + 0.12 (0.90
            // for a handgun). Ready and None give 1.
            _target = Current == Stance.Carry ? Mathf.Lerp(0.92f, baseSt + 0.12f, Mathf.InverseLerp(0.30f, 0.62f, score))
                : Current == Stance.Aiming ? baseSt : 1f;
        }

        /// <summary>
        /// The score is the minimum of alignment, mount and level, so any one at 0 zeroes it. Mount
        /// weights sum to 1, so a one-handed grip caps at 0.92, still above the 0.62 aim threshold.
        /// </summary>
        private static float Score(Gun gun, Transform head, bool twoHanded)
        {
            Transform fp = gun.firePointTransform ? gun.firePointTransform : gun.transform;
            Vector3 grip = gun.triggerGrip ? gun.triggerGrip.transform.position : gun.transform.position;
            Vector3 fwd = head.forward;
            Vector3 toGrip = grip - head.position;
            float gd = toGrip.magnitude;
            Vector3 toGripDir = gd > 0.001f ? toGrip / gd : fwd;
            float aimAlign = Mathf.InverseLerp(0.55f, 0.9f, Vector3.Dot(fp.forward, fwd));
            // 0 when the grip is 0.48 m or more below the eyes, 1 at 0.16 m below or higher.
            float belowEye = Mathf.InverseLerp(head.position.y - 0.48f, head.position.y - 0.16f, grip.y);
            float towardGaze = Mathf.InverseLerp(-0.1f, 0.45f, Vector3.Dot(toGripDir, fwd));
            float close = 1f - Mathf.InverseLerp(0.4f, 0.85f, gd);
            float level = 1f - Mathf.InverseLerp(0.55f, 0.85f, Mathf.Abs(fp.forward.y));
            float mount = belowEye * 0.45f + towardGaze * 0.2f + close * 0.35f;
            if (!twoHanded) mount *= 0.92f;
            return Mathf.Clamp01(Mathf.Min(aimAlign, mount, level));
        }

        /// <summary>The held Gun on a hand, else null: the Gun above the attached object, else the
        /// single Gun under the attached object's pooled root.</summary>
        private static Gun Held(Il2CppSLZ.Marrow.Hand hand)
        {
            if (hand == null || !hand.HasAttachedObject() || hand.m_CurrentAttachedGO == null) return null;
            var att = hand.m_CurrentAttachedGO;
            var g = att.GetComponentInParent<Gun>();
            if (g != null) return g;
            var po = att.GetComponentInParent<Il2CppSLZ.Marrow.Pool.Poolee>();
            if (po == null) return null;
            // This includes inactive children. Zero or several guns give null.
            var guns = po.GetComponentsInChildren<Gun>(true);
            return guns.Length == 1 ? guns[0] : null;              // prefab part: exactly one Gun child
        }
    }
}
