/*
 * Maps a weapon component, or a free-form name string, to a GalriBexWeaponType by searching
 * lowercased name text for known family, model and caliber tokens. For a component, it first
 * builds an identity string from the transform chain, pool crate and cartridge names, then runs
 * the string classifier and caches the result per instance ID. Families are tested in a fixed
 * order and the first match wins, so the order of the if blocks settles ambiguous names.
 * IsSniperCartridge applies the same normalization to cartridge and projectile names on its own.
 */
using System.Collections.Generic;
using Il2CppSLZ.Marrow;
using Il2CppSLZ.Marrow.Data;
using Il2CppSLZ.Marrow.Pool;
using Il2CppSLZ.Marrow.Warehouse;
using UnityEngine;

namespace DalvoRo.Modules.Combat;

internal static class WeaponClassifier
{
    /// <summary>
    /// Pairs a cached type with the component it was computed for, so a reused instance ID can be
    /// told apart from the original object.
    /// </summary>
    private readonly struct CacheEntry
    {
        internal readonly Component Source;
        internal readonly GalriBexWeaponType Type;

        internal CacheEntry(Component source, GalriBexWeaponType type)
        {
            Source = source;
            Type = type;
        }
    }

    private const int MaxCachedWeapons = 256;
    /// <summary>
    /// Keyed by Unity instance ID. Once it holds 256 entries it is emptied entirely before the next
    /// insert, rather than evicting single entries.
    /// </summary>
    private static readonly Dictionary<int, CacheEntry> Cache = new();

    /// <summary>
    /// Returns the cached type when the ID's entry still points at this exact live component;
    /// otherwise it classifies afresh. If GetInstanceID throws, the result is computed but not
    /// cached.
    /// </summary>
    internal static GalriBexWeaponType Classify(Component source)
    {
        if (source == null) return GalriBexWeaponType.Unknown;

        int instanceId;
        try { instanceId = source.GetInstanceID(); }
        catch { return Classify(BuildIdentity(source)); }
        // The Source != null test goes through Unity's object comparison, so an entry whose
        // component has been destroyed misses and is recomputed.
        if (Cache.TryGetValue(instanceId, out CacheEntry entry) &&
            entry.Source != null && ReferenceEquals(entry.Source, source))
            return entry.Type;

        GalriBexWeaponType type = Classify(BuildIdentity(source));
        if (Cache.Count >= MaxCachedWeapons)
            Cache.Clear();
        Cache[instanceId] = new CacheEntry(source, type);
        return type;
    }

    internal static void ResetCache() => Cache.Clear();

    /// <summary>
    /// Normalizes the text, then tests families in this order: grenade launcher, anti-tank
    /// launcher, sniper, shotgun, machine gun, SMG, handgun, heavy rifle, rifle. Substring tests
    /// match anywhere, so "m203 carbine" returns GrenadeLauncher before any rifle token is tried.
    /// Empty or whitespace input returns Unknown.
    /// </summary>
    internal static GalriBexWeaponType Classify(string identity)
    {
        string text = Normalize(identity);
        if (string.IsNullOrEmpty(text))
            return GalriBexWeaponType.Unknown;

        if (ContainsAny(text,
            "grenade launcher", "grenadelauncher", "underbarrel", "m203", "m320", "m79", "gl06"))
        {
            return GalriBexWeaponType.GrenadeLauncher;
        }

        // Keep anti-tank launchers above general sniper/rifle tokens: launcher
        // names can contain caliber tokens before the weapon family.
        if (ContainsAny(text,
            "rocket launcher", "rocketlauncher", "missile launcher", "missilelauncher",
            "rocketlaunch", "rpg", "at4", "at 4", "m72", "javelin", "panzerfaust",
            "panzerschreck", "bazooka", "recoilless", "smaw", "nlaw", "maaws",
            "carl gustaf", "carlgustaf", "carl gustav", "rpg7", "rpg 7", "rpg29", "m136", "m3e1",
            "anti tank", "antitank")
            || ContainsToken(text, "law"))
        {
            // "law" counts only as a whole word: "m72 law" reaches this return, while "claw" fails
            // the token check because of the letter before it.
            return GalriBexWeaponType.AntiTankLauncher;
        }

        if (ContainsAny(text,
            "sniper", "marksman", "dmr", "anti materiel", "antimateriel", "lapua", "barrett",
            "dragunov", "m82", "m107", "m40", "l96", "awm", "awp", "svd", "50 bmg",
            "50bmg", "338")
            || ContainsToken(text, "m24"))
        {
            return GalriBexWeaponType.SniperRifle;
        }

        if (ContainsAny(text, "shotgun", "12 gauge", "12gauge", "buckshot", "870", "mossberg"))
            return GalriBexWeaponType.Shotgun;

        if (ContainsAny(text,
            "machine gun", "machinegun", "light machine", "belt fed", "beltfed", "m249", "m240",
            "m60", "pkm", "rpk", "minimi", "saw", "lmg")
            || ContainsToken(text, "mg"))
        {
            // The bare "mg" is taken only as a whole word, so "mg 42" matches and "img" does not.
            return GalriBexWeaponType.MachineGun;
        }

        if (ContainsAny(text, "smg", "submachine", "pdw", "mp5", "mp7", "vector", "p90"))
            return GalriBexWeaponType.SubmachineGun;

        if (ContainsAny(text, "pistol", "handgun", "sidearm", "revolver", "glock", "1911"))
            return GalriBexWeaponType.Handgun;

        // Kept above Rifle because "battle rifle" contains "rifle" and "scar h" contains "scar".
        // "g3" is not taken inside "g36", which is an assault rifle.
        if (ContainsAny(text,
            "battle rifle", "battlerifle", "heavy rifle", "scar h", "scarh", "fal",
            "m14", "hk417", "sr25", "sr 25")
            || (ContainsAny(text, "g3") && !ContainsAny(text, "g36")))
        {
            return GalriBexWeaponType.HeavyRifle;
        }

        // Broad assault rifle family tokens. Do not match bare "ar" because game
        // paths contain unrelated substrings such as "art" or "arm".
        if (ContainsAny(text,
            "rifle", "carbine", "assault", "m4", "m16", "ar15", "ar 15", "uar15", "mk18",
            "hk416", "m27", "ak47", "ak 47", "ak74", "ak 74", "ak12", "ak 12",
            "akm", "ak101", "ak 101", "ak102", "ak 102", "ak103", "ak 103", "ak104",
            "ak 104", "scar", "g36", "famas", "aug", "sg550", "sg 550", "galil"))
        {
            return GalriBexWeaponType.Rifle;
        }

        return GalriBexWeaponType.Unknown;
    }

    /// <summary>
    /// Joins the cartridge name with its projectile's name, when reading the projectile does not
    /// throw, and tests the normalized text for high-caliber tokens. A missing or destroyed
    /// cartridge returns false.
    /// </summary>
    internal static bool IsSniperCartridge(CartridgeData cartridge)
    {
        if (!cartridge) return false;
        string text = cartridge.name;
        try
        {
            if (cartridge.projectile) text += " " + cartridge.projectile.name;
        }
        catch { }
        string normalized = Normalize(text);
        return ContainsAny(normalized,
            "sniper", "lapua", "50 bmg", "50bmg", "338", "12 7", "12.7",
            "anti materiel", "antimateriel");
    }

    /// <summary>
    /// Appends, each after a space, the names of the component's transform and up to seven
    /// ancestors, the enclosing Poolee, its spawnable crate name and barcode ID, and the enclosing
    /// Gun's default and chambered cartridge names. An exception stops collection but keeps what
    /// was already appended. A null source gives an empty string.
    /// </summary>
    internal static string BuildIdentity(Component source)
    {
        if (source == null) return "";
        System.Text.StringBuilder sb = new();
        try
        {
            Transform t = source.transform;
            for (int i = 0; t != null && i < 8; i++, t = t.parent)
                sb.Append(' ').Append(t.name);

            Poolee poolee = source.GetComponentInParent<Poolee>();
            if (poolee)
            {
                sb.Append(' ').Append(poolee.name);
                if (poolee.SpawnableCrate)
                {
                    sb.Append(' ').Append(poolee.SpawnableCrate.name);
                    string barcode = poolee.SpawnableCrate.Barcode?.ID;
                    if (!string.IsNullOrWhiteSpace(barcode)) sb.Append(' ').Append(barcode);
                }
            }

            Gun gun = source.GetComponentInParent<Gun>();
            if (gun)
            {
                if (gun.defaultCartridge) sb.Append(' ').Append(gun.defaultCartridge.name);
                if (gun.chamberedCartridge) sb.Append(' ').Append(gun.chamberedCartridge.name);
            }
        }
        catch { }
        return sb.ToString();
    }

    /// <summary>
    /// Lowercases the text and turns _, -, /, \ and . into spaces, so "AT-4_Launcher" becomes "at 4
    /// launcher" and matches the "at 4" token. Blank input returns an empty string.
    /// </summary>
    private static string Normalize(string value)
    {
        if (string.IsNullOrWhiteSpace(value)) return "";
        return value.ToLowerInvariant()
            .Replace('_', ' ')
            .Replace('-', ' ')
            .Replace('/', ' ')
            .Replace('\\', ' ')
            .Replace('.', ' ');
    }

    /// <summary>
    /// Ordinal, case-sensitive substring test. Callers pass normalized lowercase text.
    /// </summary>
    private static bool ContainsAny(string text, params string[] values)
    {
        foreach (string value in values)
            if (text.Contains(value, System.StringComparison.Ordinal)) return true;
        return false;
    }

    /// <summary>
    /// Accepts a hit only when each neighbour is a string edge or a non-alphanumeric character.
    /// After a rejected hit, the search resumes at its end: in "claw law" the hit at index 1 fails
    /// on the leading c, and the hit at index 5 succeeds.
    /// </summary>
    internal static bool ContainsToken(string text, string token)
    {
        int index = 0;
        while ((index = text.IndexOf(token, index, System.StringComparison.Ordinal)) >= 0)
        {
            int end = index + token.Length;
            bool left = index == 0 || !char.IsLetterOrDigit(text[index - 1]);
            bool right = end >= text.Length || !char.IsLetterOrDigit(text[end]);
            if (left && right) return true;
            index = end;
        }
        return false;
    }
}
