/*
 * Decides feature access and admin membership from plain flags and strings, with no stored state.
 * The launch policy turns release stage, blacklist, developer and lease flags into yes or no
 * answers. The permission helpers reduce account IDs to canonical decimal text. EncodeAdmins and
 * ParseAdmins round-trip one admin list that mixes bare Steam IDs with prefixed account grants:
 * encoding writes Steam IDs first, and parsing sorts each item back by its prefix.
 */
using System.Collections.Generic;
using System.Linq;

namespace DalvoRo.Modules.Admin
{
    internal static class AccessLaunchPolicy
    {
        /// <summary>
        /// The stage comparison is ordinal, so "Public" does not match, and a null stage can count
        /// only through the legacy flag.
        /// </summary>
        internal static bool IsPublicRelease(bool legacyReleased, string stage)
            => legacyReleased || string.Equals(stage, "public", System.StringComparison.Ordinal);
        /// <summary>
        /// Identity and not being blacklisted gate everything, so a blacklisted developer is still
        /// refused. Early access also needs a valid premium lease: earlyAccess=true,
        /// validPremiumLease=false, developer=false, released=false gives false.
        /// </summary>
        internal static bool AllowsFeatures(bool hasIdentity, bool blacklisted, bool developer,
            bool released, bool earlyAccess, bool validPremiumLease,
            bool validAccountDevLease = false)
            => hasIdentity && !blacklisted
                && (developer || released || validAccountDevLease
                    || (earlyAccess && validPremiumLease));
        /// <summary>
        /// The result depends only on blocked and listLoaded.
        /// </summary>
        internal static bool AllowsPairing(bool blocked, bool listLoaded, bool hasIdentity)
            => blocked && listLoaded;
    }

    /// <summary>
    /// Normalizes proved accounts and unions legacy Steam admins with account
    /// grants. Steam IDs stay separate from account IDs.
    /// </summary>
    internal static class AccountPermissionSubjects
    {
        /// <summary>
        /// Tags account grants in the encoded list so they stay distinct from bare Steam IDs.
        /// </summary>
        private const string AccountPrefix = "account:";
        /// <summary>
        /// Passes only when the ID part is already canonical. "account:42" and "42" pass, while
        /// "042", " 42" or "account:" fail, because normalizing would change them or give empty.
        /// </summary>
        internal static bool IsWireAdmin(string value)
        {
            var id = value?.StartsWith(AccountPrefix,
                System.StringComparison.Ordinal) == true ? value[AccountPrefix.Length..] : value;
            return !string.IsNullOrEmpty(id) && NormalizeAccountId(id) == id;
        }
        /// <summary>
        /// Signs and inner separators are rejected, as are zero and values past ulong. Every
        /// failure, including null, returns "", which callers treat as invalid. For example, " 0077
        /// " becomes "77".
        /// </summary>
        internal static string NormalizeAccountId(string value)
            => ulong.TryParse(value?.Trim(), System.Globalization.NumberStyles.None,
                   System.Globalization.CultureInfo.InvariantCulture, out var id) && id > 0
                ? id.ToString(System.Globalization.CultureInfo.InvariantCulture) : "";
        /// <summary>
        /// Null gives an empty list. Invalid entries are dropped, and duplicates collapse after
        /// normalizing, so "7" and "007" become one entry.
        /// </summary>
        internal static List<string> NormalizeAccounts(IEnumerable<string> accounts)
            => (accounts?.Select(NormalizeAccountId).Where(id => id.Length > 0)
                .Distinct(System.StringComparer.Ordinal).ToList()) ?? new List<string>();
        internal static bool HasAccountGrant(
            IEnumerable<string> accounts, string verifiedAccountId)
        {
            var id = NormalizeAccountId(verifiedAccountId);
            // Only the verified ID is normalized, so a match requires the stored list to already
            // hold canonical IDs.
            return id.Length > 0 && accounts != null
                && accounts.Contains(id, System.StringComparer.Ordinal);
        }
        /// <summary>
        /// Only the exact lowercase roles "owner" and "admin" count.
        /// </summary>
        internal static bool IsAdministrativeRole(string verifiedRole)
            => string.Equals(verifiedRole, "owner", System.StringComparison.Ordinal)
               || string.Equals(verifiedRole, "admin", System.StringComparison.Ordinal);
        /// <summary>
        /// Zero and repeated Steam IDs are skipped. For example, legacy {5,0,5} with accounts
        /// {"09"} and ';' encodes as "5;account:9".
        /// </summary>
        internal static string EncodeAdmins(
            IEnumerable<ulong> legacy, IEnumerable<string> accounts, char separator)
            => string.Join(separator.ToString(), (legacy ?? Enumerable.Empty<ulong>())
                   .Where(id => id != 0UL).Distinct()
                   .Select(id => id.ToString(System.Globalization.CultureInfo.InvariantCulture))
                   .Concat(NormalizeAccounts(accounts)
                       .Select(id => AccountPrefix + id)));
        internal static (List<ulong> Legacy, List<string> Accounts) ParseAdmins(
            string section, char separator)
        {
            var legacy = new List<ulong>();
            var accounts = new List<string>();
            // A null section gives two empty lists. Empty items from doubled separators fail both
            // branches and are skipped.
            foreach (var item in (section ?? "").Split(separator))
            {
                // Prefixed items are never tried as Steam IDs, so a bad account entry is just
                // dropped.
                if (item.StartsWith(AccountPrefix, System.StringComparison.Ordinal))
                {
                    var id = NormalizeAccountId(item[AccountPrefix.Length..]);
                    if (id.Length > 0 && !accounts.Contains(id))
                        accounts.Add(id);
                }
                else if (ulong.TryParse(item,
                      System.Globalization.NumberStyles.None,
                      System.Globalization.CultureInfo.InvariantCulture, out var steamId)
                   && steamId != 0 && !legacy.Contains(steamId))
                    legacy.Add(steamId);
            }
            return (legacy, accounts);
        }
    }
}
