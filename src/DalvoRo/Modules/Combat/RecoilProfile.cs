using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.Combat;

internal readonly struct RecoilProfile
{
    internal RecoilProfile(
        GalriBexAmmoClass ammoClass,
        GalriBexWeaponType weaponType,
        float rearVelocity,
        float snapDegrees,
        float climbDegrees,
        float yawDegrees,
        float rollDegrees,
        float recoverySeconds,
        float heatGain,
        float heatDecay,
        int shoveTicks,
        float supportBenefit,
        float hapticStrength,
        string character)
    {
        AmmoClass = ammoClass;
        WeaponType = weaponType;
        RearVelocity = rearVelocity;
        SnapDegrees = snapDegrees;
        ClimbDegrees = climbDegrees;
        YawDegrees = yawDegrees;
        RollDegrees = rollDegrees;
        RecoverySeconds = recoverySeconds;
        HeatGain = heatGain;
        HeatDecay = heatDecay;
        ShoveTicks = shoveTicks;
        SupportBenefit = supportBenefit;
        HapticStrength = hapticStrength;
        // A null label becomes "", so Character is never null.
        Character = character ?? "";
    }

    internal readonly GalriBexAmmoClass AmmoClass;
    internal readonly GalriBexWeaponType WeaponType;
    internal readonly float RearVelocity;
    internal readonly float SnapDegrees;
    internal readonly float ClimbDegrees;
    internal readonly float YawDegrees;
    internal readonly float RollDegrees;
    internal readonly float RecoverySeconds;
    internal readonly float HeatGain;
    internal readonly float HeatDecay;
    internal readonly int ShoveTicks;
    internal readonly float SupportBenefit;
    internal readonly float HapticStrength;
    internal readonly string Character;
}

/// <summary>
/// Turns a weapon component into a recoil profile. It tries the chambered or default cartridge
/// first, then name keywords, then the weapon type. Results are cached per live component.
/// </summary>
internal static class RecoilProfileResolver
{
    private const int MaxCachedWeapons = 192;
    private static readonly Dictionary<int, CacheEntry> Cache = new();

    internal static RecoilProfile Resolve(Component source)
    {
        if (source == null)
        {
            return GenericFirearm();
        }

        try
        {
            int instanceId = source.GetInstanceID();
            // Instance IDs only find the entry. The stored reference must still be alive and be
            // this exact component. Unity's overloaded null check treats a destroyed weapon as
            // null, so its stale entry is rebuilt and overwritten here.
            if (Cache.TryGetValue(instanceId, out CacheEntry entry)
                && entry.Source != null
                && ReferenceEquals(entry.Source, source))
            {
                RecoilDynamicsModule.RecordProfileCacheHit();
                return entry.Profile;
            }

            string identity = WeaponClassifier.BuildIdentity(source);
            GalriBexWeaponType type = WeaponClassifier.Classify(identity);
            RecoilProfile profile = Resolve(source, type, identity);

            // The whole cache is dropped once it reaches 192 weapons, so the new entry below
            // starts a fresh cache of one.
            if (Cache.Count >= MaxCachedWeapons)
            {
                Cache.Clear();
            }

            Cache[instanceId] = new CacheEntry(source, profile);
            return profile;
        }
        catch
        {
            RecoilDynamicsModule.RecordProfileFallback();
            return GenericFirearm();
        }
    }

    internal static void ResetCache()
    {
        Cache.Clear();
    }

    /// <summary>
    /// Resolves from the name and type alone, without cartridge data and without the cache.
    /// </summary>
    internal static RecoilProfile Resolve(GalriBexWeaponType type, string identity)
    {
        string text = Normalize(identity);
        GalriBexAmmoClass ammoClass = ResolveAmmoClass(type, text);
        return Profile(ammoClass, type);
    }

    private static RecoilProfile Resolve(Component source, GalriBexWeaponType type, string identity)
    {
        // Cartridge data on the gun wins over anything guessed from the name. Name keywords and
        // the weapon type are used only when it gives no class.
        if (TryResolveAmmoClassFromGun(source, out GalriBexAmmoClass ammoClass))
        {
            return Profile(ammoClass, type);
        }

        return Resolve(type, identity);
    }

    private static bool TryResolveAmmoClassFromGun(Component source, out GalriBexAmmoClass ammoClass)
    {
        // Medium is preset so the out value is set even on a false return. Callers must still
        // check the result.
        ammoClass = GalriBexAmmoClass.Medium;

        try
        {
            Il2CppSLZ.Marrow.Gun gun = source as Il2CppSLZ.Marrow.Gun;
            // The first check covers a failed cast; the second covers a destroyed gun. Either one
            // leads to a search up the parent chain.
            if (gun == null || !gun)
            {
                gun = source.GetComponentInParent<Il2CppSLZ.Marrow.Gun>();
            }

            if (gun == null || !gun)
            {
                return false;
            }

            Il2CppSLZ.Marrow.Data.CartridgeData cartridge = gun.chamberedCartridge;
            // An empty chamber falls back to the gun's default cartridge.
            if (!cartridge)
            {
                cartridge = gun.defaultCartridge;
            }

            return WeaponNormalizerModule.TryResolveAmmoClass(cartridge, out ammoClass);
        }
        catch
        {
            return false;
        }
    }

    private static GalriBexAmmoClass ResolveAmmoClass(GalriBexWeaponType type, string text)
    {
        // Order matters because keys are plain substrings. "m4" sits inside "m40" and "556" inside
        // "sg550", so the heavy list must run before the medium one, and medium before light. A
        // key added to a later list never wins over an earlier one. "m24" is matched as a whole
        // word, as in WeaponClassifier, so "m249" and "m240" do not hit it.
        if (ContainsAny(
            text,
            "50 bmg", "50bmg", "12 7", "12 7x99", "338", "lapua", "barrett", "m82", "m107",
            "shotgun", "12 gauge", "12gauge", "buckshot",
            "40mm", "40 mm", "grenade launcher", "grenadelauncher", "rocket launcher",
            "rocketlauncher", "missile launcher", "missilelauncher", "rpg", "at4", "at 4",
            "m72", "javelin", "bazooka", "recoilless", "smaw", "nlaw", "maaws", "anti tank",
            "antitank", "7 62x51", "762x51", "7 62 nato", "308", "scar h", "scarh",
            "g3", "fal", "m14", "battle rifle", "battlerifle", "dmr", "marksman",
            "sniper", "dragunov", "svd", "m40", "l96", "awm", "awp")
            || WeaponClassifier.ContainsToken(text, "m24"))
        {
            return GalriBexAmmoClass.Heavy;
        }

        if (ContainsAny(
            text,
            "7 62x39", "762x39", "7 62 39", "357", "44 mag", "44mag", "magnum", "deagle",
            "desert eagle", "5 56", "556", "223", "5 45", "545", "ak47", "ak 47", "akm", "ak103", "ak 103", "ak104", "ak 104", "ak74", "ak 74", "ak12", "ak 12", "ak101", "ak 101", "ak102", "ak 102", "m4", "m16",
            "ar15", "ar 15", "uar15", "mk18", "hk416", "m27", "g36", "carbine", "famas",
            "aug", "sg550", "sg 550", "galil", "rifle", "assault"))
        {
            return GalriBexAmmoClass.Medium;
        }

        if (ContainsAny(
            text,
            "9mm", "9 mm", "45 acp", "45acp", "pistol", "handgun", "smg", "submachine",
            "pdw", "mp5", "mp7", "vector", "p90"))
        {
            return GalriBexAmmoClass.Light;
        }

        // Reached when no keyword matched, including an empty or blank identity, which Normalize
        // turns into "".
        switch (type)
        {
            case GalriBexWeaponType.Handgun:
            case GalriBexWeaponType.SubmachineGun:
                return GalriBexAmmoClass.Light;
            case GalriBexWeaponType.Rifle:
            case GalriBexWeaponType.MachineGun:
                return GalriBexAmmoClass.Medium;
            case GalriBexWeaponType.HeavyRifle:
            case GalriBexWeaponType.SniperRifle:
            case GalriBexWeaponType.Shotgun:
            case GalriBexWeaponType.GrenadeLauncher:
            case GalriBexWeaponType.AntiTankLauncher:
                return GalriBexAmmoClass.Heavy;
            default:
                // Only an unknown type counts as a fallback here. Keyword hits and known types do
                // not.
                RecoilDynamicsModule.RecordProfileFallback();
                return GalriBexAmmoClass.Medium;
        }
    }

    private static RecoilProfile AmmoBase(GalriBexAmmoClass ammoClass, GalriBexWeaponType weaponType)
    {
        // These are base values before role shaping. Support benefit is 1.0 for every class, so
        // only the role factor changes it.
        switch (ammoClass)
        {
            case GalriBexAmmoClass.Light:
                return new RecoilProfile(
                    GalriBexAmmoClass.Light,
                    weaponType,
                    rearVelocity: 0.62f,
                    snapDegrees: 4.40f,
                    climbDegrees: 1.50f,
                    yawDegrees: 0.90f,
                    rollDegrees: 0.60f,
                    recoverySeconds: 0.16f,
                    heatGain: 0.15f,
                    heatDecay: 1.30f,
                    shoveTicks: 3,
                    supportBenefit: 1.00f,
                    hapticStrength: 0.62f,
                    character: "sharp light snap");
            case GalriBexAmmoClass.Heavy:
                return new RecoilProfile(
                    GalriBexAmmoClass.Heavy,
                    weaponType,
                    rearVelocity: 1.55f,
                    snapDegrees: 7.40f,
                    climbDegrees: 3.40f,
                    yawDegrees: 1.70f,
                    rollDegrees: 1.20f,
                    recoverySeconds: 0.36f,
                    heatGain: 0.26f,
                    heatDecay: 1.00f,
                    shoveTicks: 5,
                    supportBenefit: 1.00f,
                    hapticStrength: 1.00f,
                    character: "deep heavy shove");
            // Medium and any other class value share this branch.
            default:
                return new RecoilProfile(
                    GalriBexAmmoClass.Medium,
                    weaponType,
                    rearVelocity: 1.05f,
                    snapDegrees: 6.20f,
                    climbDegrees: 2.60f,
                    yawDegrees: 1.30f,
                    rollDegrees: 0.90f,
                    recoverySeconds: 0.24f,
                    heatGain: 0.20f,
                    heatDecay: 1.20f,
                    shoveTicks: 4,
                    supportBenefit: 1.00f,
                    hapticStrength: 0.86f,
                    character: "hard medium punch");
        }
    }

    private static RoleShape Shape(GalriBexWeaponType type)
    {
        switch (type)
        {
            case GalriBexWeaponType.Handgun:
                return new RoleShape(
                    kick: 0.55f, snap: 1.45f, climb: 0.90f, yaw: 0.90f, roll: 1.25f,
                    recovery: 0.75f, heatGain: 0.90f, heatDecay: 1.10f, support: 0.85f,
                    extraShoveTicks: 0, character: "pistol snap");
            case GalriBexWeaponType.SubmachineGun:
                return new RoleShape(
                    kick: 0.60f, snap: 0.80f, climb: 0.75f, yaw: 0.90f, roll: 0.90f,
                    recovery: 0.80f, heatGain: 0.85f, heatDecay: 1.00f, support: 1.00f,
                    extraShoveTicks: 0, character: "smg chatter");
            case GalriBexWeaponType.MachineGun:
                return new RoleShape(
                    kick: 1.15f, snap: 1.05f, climb: 0.80f, yaw: 0.85f, roll: 0.80f,
                    recovery: 0.95f, heatGain: 0.70f, heatDecay: 1.00f, support: 1.45f,
                    extraShoveTicks: 1, character: "machine gun hammer");
            case GalriBexWeaponType.HeavyRifle:
                return new RoleShape(
                    kick: 1.30f, snap: 1.10f, climb: 1.20f, yaw: 1.00f, roll: 1.00f,
                    recovery: 1.30f, heatGain: 1.30f, heatDecay: 0.85f, support: 1.10f,
                    extraShoveTicks: 1, character: "battle rifle shove");
            case GalriBexWeaponType.SniperRifle:
                return new RoleShape(
                    kick: 1.35f, snap: 1.15f, climb: 1.10f, yaw: 0.90f, roll: 0.90f,
                    recovery: 1.35f, heatGain: 0.80f, heatDecay: 1.00f, support: 1.20f,
                    extraShoveTicks: 1, character: "sniper shove");
            case GalriBexWeaponType.Shotgun:
                return new RoleShape(
                    kick: 1.45f, snap: 1.00f, climb: 1.00f, yaw: 1.00f, roll: 1.00f,
                    recovery: 1.20f, heatGain: 1.00f, heatDecay: 1.00f, support: 1.05f,
                    extraShoveTicks: 1, character: "shotgun slam");
            case GalriBexWeaponType.GrenadeLauncher:
                return new RoleShape(
                    kick: 1.30f, snap: 0.90f, climb: 0.70f, yaw: 0.80f, roll: 0.80f,
                    recovery: 1.30f, heatGain: 0.50f, heatDecay: 1.00f, support: 1.10f,
                    extraShoveTicks: 2, character: "launcher thump");
            case GalriBexWeaponType.AntiTankLauncher:
                return new RoleShape(
                    kick: 1.50f, snap: 0.80f, climb: 0.50f, yaw: 0.70f, roll: 0.70f,
                    recovery: 1.50f, heatGain: 0.30f, heatDecay: 1.00f, support: 1.10f,
                    extraShoveTicks: 3, character: "launcher shove");
            // Rifle and Unknown land here. Every factor is 1.0 and no ticks are added, so the ammo
            // base passes through unchanged.
            default:
                return new RoleShape(
                    kick: 1.00f, snap: 1.00f, climb: 1.00f, yaw: 1.00f, roll: 1.00f,
                    recovery: 1.00f, heatGain: 1.00f, heatDecay: 1.00f, support: 1.00f,
                    extraShoveTicks: 0, character: "rifle punch");
        }
    }

    /// <summary>
    /// Each ammo value is scaled by the role factor. A light handgun gets rear velocity 0.62 × 0.55
    /// = 0.341 and snap 4.40 × 1.45 = 6.38. Haptic strength is never shaped by role.
    /// </summary>
    private static RecoilProfile Profile(GalriBexAmmoClass ammoClass, GalriBexWeaponType weaponType)
    {
        RecoilProfile ammo = AmmoBase(ammoClass, weaponType);
        RoleShape role = Shape(weaponType);
        return new RecoilProfile(
            ammoClass,
            weaponType,
            rearVelocity: ammo.RearVelocity * role.Kick,
            snapDegrees: ammo.SnapDegrees * role.Snap,
            climbDegrees: ammo.ClimbDegrees * role.Climb,
            yawDegrees: ammo.YawDegrees * role.Yaw,
            rollDegrees: ammo.RollDegrees * role.Roll,
            recoverySeconds: ammo.RecoverySeconds * role.Recovery,
            heatGain: ammo.HeatGain * role.HeatGain,
            heatDecay: ammo.HeatDecay * role.HeatDecay,
            shoveTicks: Mathf.Clamp(ammo.ShoveTicks + role.ExtraShoveTicks, 1, 8),
            supportBenefit: ammo.SupportBenefit * role.Support,
            hapticStrength: ammo.HapticStrength,
            character: ammo.Character + " / " + role.Character);
    }

    private static RecoilProfile GenericFirearm()
    {
        // Because the default shape is all 1.0, this returns the medium base values unchanged,
        // labelled "hard medium punch / rifle punch".
        return Profile(GalriBexAmmoClass.Medium, GalriBexWeaponType.Unknown);
    }

    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return "";
        }

        // Separators become spaces so names and calibres meet the keys. "AK-47" becomes "ak 47"
        // and "7.62x51" becomes "7 62x51". Keys must therefore be lowercase and use spaces, never
        // '_', '-', '/', '\' or '.'.
        return value
            .ToLowerInvariant()
            .Replace('_', ' ')
            .Replace('-', ' ')
            .Replace('/', ' ')
            .Replace('\\', ' ')
            .Replace('.', ' ');
    }

    private static bool ContainsAny(string text, params string[] values)
    {
        foreach (string value in values)
        {
            // Ordinal matching is enough only because the text was lowercased in Normalize.
            if (text.Contains(value, StringComparison.Ordinal))
            {
                return true;
            }
        }

        return false;
    }

    private readonly struct CacheEntry
    {
        internal CacheEntry(Component source, RecoilProfile profile)
        {
            Source = source;
            Profile = profile;
        }

        internal readonly Component Source;
        internal readonly RecoilProfile Profile;
    }

    private readonly struct RoleShape
    {
        internal RoleShape(
            float kick,
            float snap,
            float climb,
            float yaw,
            float roll,
            float recovery,
            float heatGain,
            float heatDecay,
            float support,
            int extraShoveTicks,
            string character)
        {
            Kick = kick;
            Snap = snap;
            Climb = climb;
            Yaw = yaw;
            Roll = roll;
            Recovery = recovery;
            HeatGain = heatGain;
            HeatDecay = heatDecay;
            Support = support;
            ExtraShoveTicks = extraShoveTicks;
            Character = character;
        }

        internal readonly float Kick;
        internal readonly float Snap;
        internal readonly float Climb;
        internal readonly float Yaw;
        internal readonly float Roll;
        internal readonly float Recovery;
        internal readonly float HeatGain;
        internal readonly float HeatDecay;
        internal readonly float Support;
        internal readonly int ExtraShoveTicks;
        internal readonly string Character;
    }
}
