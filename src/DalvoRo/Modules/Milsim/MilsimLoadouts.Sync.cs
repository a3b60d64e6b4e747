using System.Globalization;
using System.Text;
using System.Text.Json;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Host-to-client snapshot sections for the faction registry and the active pack's identity, the
/// pack library as the cloud sync sees it, and the faction avatar lists.
/// </summary>
internal static partial class MilsimLoadouts
{
    /// <summary>Storage key of the built-in base pack, as PackChoice.Id reports it.</summary>
    internal const string SystemBasePackId = SystemBaseStorageKey;
    private const int MaxTeamAvatars = 64;
    private const int MaxPackIdentityFieldLength = 512;

    internal static IReadOnlyList<PackChoice> PackChoices => GetPackLibrary();

    /// <summary>
    /// The host's faction registry (pool, active slots, side split) as Base64 of its UTF-8 JSON.
    /// Clients read it back as MilsimFactions.RegistryState.
    /// </summary>
    internal static string EncodeFactionsSection()
    {
        EnsureLoaded();
        string json = JsonSerializer.Serialize(MilsimFactions.Export());
        return Convert.ToBase64String(new UTF8Encoding(false).GetBytes(json));
    }

    /// <summary>
    /// The host's active pack in ten fields: 0 storage key, 1 display name, 2 owner, 3 source
    /// type, 4 pack id, 5 slug, 6 revision, 7 faction count, 8 loadout count, 9 system flag
    /// (1/0). ApplySyncedPackIdentity reads the same order.
    /// </summary>
    internal static string EncodePackIdentitySection(char recordSep, char fieldSep)
    {
        PackChoice choice = GetLocalPackChoice();
        CultureInfo inv = CultureInfo.InvariantCulture;
        long revision = choice.InstalledRevision > 0 ? choice.InstalledRevision : choice.Revision;
        string[] fields =
        {
            choice.StorageKey,
            choice.DisplayName,
            choice.OwnerName,
            choice.SourceType,
            Math.Max(0L, choice.PackId).ToString(inv),
            choice.Slug,
            Math.Max(0L, revision).ToString(inv),
            Math.Max(0, choice.FactionCount).ToString(inv),
            Math.Max(0, choice.LoadoutCount).ToString(inv),
            choice.IsSystem ? "1" : "0"
        };
        return string.Join(fieldSep.ToString(), fields.Select(value =>
        {
            string clean = Sanitize(value, recordSep, fieldSep);
            return clean.Length <= MaxPackIdentityFieldLength ? clean : clean.Substring(0, MaxPackIdentityFieldLength);
        }));
    }

    /// <summary>
    /// Takes the host's pack identity from its snapshot section. True only when it differs from
    /// the one held; a malformed section leaves the held identity unchanged.
    /// </summary>
    internal static bool ApplySyncedPackIdentity(string section, char fieldSep)
    {
        string[] fields = (section ?? "").Split(fieldSep);
        if (fields.Length < 10 || string.IsNullOrWhiteSpace(fields[0])) return false;
        if (_syncedPack != null && string.Equals(section, _syncedPackToken, StringComparison.Ordinal)) return false;
        CultureInfo inv = CultureInfo.InvariantCulture;
        long.TryParse(fields[4], NumberStyles.Integer, inv, out long packId);
        long.TryParse(fields[6], NumberStyles.Integer, inv, out long revision);
        int.TryParse(fields[7], NumberStyles.Integer, inv, out int factionCount);
        int.TryParse(fields[8], NumberStyles.Integer, inv, out int loadoutCount);
        bool isSystem = fields[9] == "1";
        _syncedPack = new PackChoice
        {
            StorageKey = fields[0].Trim(),
            DisplayName = string.IsNullOrWhiteSpace(fields[1]) ? fields[0].Trim() : fields[1].Trim(),
            OwnerName = fields[2].Trim(),
            SourceType = string.IsNullOrWhiteSpace(fields[3]) ? "Website" : fields[3].Trim(),
            PackId = Math.Max(0L, packId),
            Slug = fields[5].Trim(),
            Revision = Math.Max(0L, revision),
            InstalledRevision = Math.Max(0L, revision),
            FactionCount = Math.Max(0, factionCount),
            LoadoutCount = Math.Max(0, loadoutCount),
            IsSystem = isSystem,
            SystemKey = isSystem ? SystemBaseKey : ""
        };
        _syncedPackToken = section;
        LibraryRevision++;
        return true;
    }

    /// <summary>
    /// Drops everything held from the host (presets, admins, pack identity, faction registry,
    /// vehicle counts) so local state applies again, and stops pending kit work of the session.
    /// </summary>
    internal static void OnNetworkLost()
    {
        _syncedPresets = null;
        _syncedPack = null;
        _syncedPackToken = "";
        _syncedAdmins = new();
        _syncedAdminAccounts = new();
        _syncedVehicleCounts.Clear();
        MilsimFactions.OnNetworkLost();
        OnHolsterSessionStopped();
        LibraryRevision++;
    }

    /// <summary>Allows an avatar for a faction slot (host only). An empty list allows any avatar.</summary>
    internal static bool AddTeamAvatar(MilsimTeam team, string barcode, out string result)
    {
        if (!TryGetEditableFaction(team, out MilsimFaction faction, out result)) return false;
        barcode = NormalizeBarcode(barcode);
        if (!MilsimAvatarWhitelist.IsUsableAvatarBarcode(barcode))
        {
            result = "That is not an avatar barcode";
            return false;
        }
        faction.Avatars = NormalizeAvatarList(faction.Avatars);
        string label = MilsimAvatarWhitelist.ShortBarcode(barcode);
        if (faction.Avatars.Contains(barcode, StringComparer.OrdinalIgnoreCase))
        {
            result = $"{label} is already allowed for {team.DisplayName()}";
            return true;
        }
        if (faction.Avatars.Count >= MaxTeamAvatars)
        {
            result = $"{team.DisplayName()} already allows the maximum {MaxTeamAvatars} avatars";
            return false;
        }
        faction.Avatars.Add(barcode);
        if (!Save())
        {
            result = _lastResult;
            return false;
        }
        MilsimModule.NotifyLoadoutsChanged();
        result = $"Added {label} to {team.DisplayName()} avatars ({faction.Avatars.Count})";
        DiagnosticsTelemetry.Event("milsim", "team_avatar_added", "info", $"{team.DisplayName()} | {barcode}");
        return true;
    }

    internal static bool ClearTeamAvatars(MilsimTeam team, out string result)
    {
        if (!TryGetEditableFaction(team, out MilsimFaction faction, out result)) return false;
        int cleared = faction.Avatars?.Count ?? 0;
        faction.Avatars = new List<string>();
        if (!Save())
        {
            result = _lastResult;
            return false;
        }
        MilsimModule.NotifyLoadoutsChanged();
        result = cleared > 0
            ? $"Cleared {cleared} avatar(s) from {team.DisplayName()}; any avatar is allowed"
            : $"{team.DisplayName()} has no avatar list; any avatar is allowed";
        DiagnosticsTelemetry.Event("milsim", "team_avatars_cleared", "info", $"{team.DisplayName()} | {cleared}");
        return true;
    }

    /// <summary>Trimmed, usable and distinct (ignoring case) avatar barcodes, in their first order.</summary>
    private static List<string> NormalizeAvatarList(IEnumerable<string> avatars)
    {
        return (avatars ?? Enumerable.Empty<string>())
            .Select(NormalizeBarcode)
            .Where(MilsimAvatarWhitelist.IsUsableAvatarBarcode)
            .Distinct(StringComparer.OrdinalIgnoreCase)
            .Take(MaxTeamAvatars)
            .ToList();
    }

    private static bool TryGetEditableFaction(MilsimTeam team, out MilsimFaction faction, out string result)
    {
        faction = null;
        if (!MilsimModule.CanManage)
        {
            result = "Only the host can set team avatars";
            return false;
        }
        EnsureLoaded();
        faction = MilsimFactions.Get(team);
        if (faction == null)
        {
            result = "No faction in that team slot";
            return false;
        }
        result = "";
        return true;
    }
}
