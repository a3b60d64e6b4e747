namespace GalriBex.UI.Core.Statistics;

using System;
using System.Globalization;

/// <summary>
/// Resolves the name shown for a player in team lists and statistics. A usable display
/// name is shown as is; otherwise a short label derived from the platform ID is used.
/// </summary>
public static class PlayerLabel
{
    public const string Unknown = "Unknown player";

    /// <summary>
    /// Whether a reported name is worth presenting over a raw identifier. Placeholder
    /// strings are treated as absent.
    /// </summary>
    public static bool IsUsableName(string? name)
    {
        if (string.IsNullOrWhiteSpace(name))
            return false;

        string trimmed = name.Trim();
        // Placeholders are compared after trimming and ignore case, so " player " is rejected too.
        if (string.Equals(trimmed, "Player", StringComparison.OrdinalIgnoreCase))
            return false;
        if (string.Equals(trimmed, "Local player", StringComparison.OrdinalIgnoreCase))
            return false;

        // A long name that is nothing but digits is treated like a raw platform id.
        return !IsAllDigits(trimmed) || trimmed.Length < 6;
    }

    public static string Resolve(string? displayName, ulong platformId)
    {
        if (IsUsableName(displayName))
            return displayName!.Trim();
        return Obfuscate(platformId);
    }

    /// <summary>Short, stable label derived from the platform ID.</summary>
    public static string Obfuscate(ulong platformId)
    {
        // Zero means no id, so no suffix label is made.
        if (platformId == 0)
            return Unknown;

        string digits = platformId.ToString(CultureInfo.InvariantCulture);
        // 987654321 becomes "Player ••4321" and 42 becomes "Player ••42"; ids sharing the last
        // four digits get the same label.
        string suffix = digits.Length <= 4 ? digits : digits.Substring(digits.Length - 4);
        return "Player ••" + suffix;
    }

    private static bool IsAllDigits(string value)
    {
        for (int i = 0; i < value.Length; i++)
        {
            if (value[i] < '0' || value[i] > '9')
                return false;
        }

        // An empty string is not all digits.
        return value.Length > 0;
    }
}
