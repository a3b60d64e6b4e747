using System;
using System.Collections.Generic;
using System.Linq;

namespace GalriBex.UI.Core
{
    /// <summary>One entry in an already materialized ordered pack library.</summary>
    public sealed class PackLibraryIdentity
    {
        public long PackId { get; set; }
        public string StorageKey { get; set; } = string.Empty;
        public string DisplayName { get; set; } = string.Empty;
        public string Slug { get; set; } = string.Empty;
        public bool IsSystem { get; set; }
    }

    /// <summary>
    /// Pure, read-only compatibility logic for pack library keys.
    /// </summary>
    public static class PackLibraryIdentityResolver
    {
        /// <summary>
        /// Maps an older name/slug-only key to one stable pack key only when exactly one
        /// stable non-system pack matches it by display name or slug. Ambiguous, missing,
        /// or system targets receive no alias.
        /// </summary>
        public static IReadOnlyDictionary<string, string> FindUnambiguousLegacyAliases(
            IEnumerable<PackLibraryIdentity> identities)
        {
            // A null list, null entries and entries with a blank storage key are dropped before
            // any matching.
            var all = (identities ?? Enumerable.Empty<PackLibraryIdentity>())
                .Where(pack => pack != null && !string.IsNullOrWhiteSpace(pack.StorageKey))
                .ToList();
            var stable = all.Where(IsStableWebsitePack).ToList();
            // Legacy keys that differ only in case normalise alike and reach the same targets, so
            // a later write stores the same alias.
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (PackLibraryIdentity legacy in all.Where(IsLegacyPack))
            {
                string legacyKey = NormalizeAliasToken(legacy.StorageKey);
                // A key with no letters or digits gets no alias.
                if (legacyKey.Length == 0) continue;
                var targets = stable
                    .Where(pack => legacyKey == NormalizeAliasToken(pack.DisplayName)
                                   || legacyKey == NormalizeAliasToken(pack.Slug))
                    .Select(pack => pack.StorageKey)
                    .Distinct(StringComparer.OrdinalIgnoreCase)
                    .Take(2)
                    .ToList();
                if (targets.Count == 1) result[legacy.StorageKey] = targets[0];
            }
            return result;
        }

        private static bool IsStableWebsitePack(PackLibraryIdentity pack)
            => !pack.IsSystem && (pack.PackId > 0
               || pack.StorageKey.StartsWith("website-", StringComparison.OrdinalIgnoreCase));

        /// <summary>
        /// A pack cannot be both legacy and stable: legacy needs a non-positive id, no slug and no
        /// "website-" prefix.
        /// </summary>
        private static bool IsLegacyPack(PackLibraryIdentity pack)
            => !pack.IsSystem && pack.PackId <= 0 && string.IsNullOrWhiteSpace(pack.Slug)
               && !pack.StorageKey.StartsWith("website-", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// Keeps only letters and digits, lowercased. For example, "Desert Ops-2" becomes
        /// "desertops2", so spacing, punctuation and case never block a match.
        /// </summary>
        private static string NormalizeAliasToken(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            return new string(value.Where(char.IsLetterOrDigit)
                .Select(char.ToLowerInvariant).ToArray());
        }
    }
}
