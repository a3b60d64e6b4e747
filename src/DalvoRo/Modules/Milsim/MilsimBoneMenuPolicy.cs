/*
 * Restricts which top-level BoneMenu pages can be reached while connected to a Fusion lobby. A
 * host or manager edits a local allowlist that is saved to JSON, and EncodeSection and
 * ApplySyncedSection carry it to clients, who then use the synced copy in place of their own.
 * Update runs at most every half second: it removes page links whose top-level page is not
 * allowed, records them in `_hidden`, and puts them back whenever the policy, the network or the
 * lobby state changes. A Harmony prefix on Menu.OpenPage uses CanOpenPage to block direct
 * navigation, and the same class separately scans loaded Melon mods for a fixed watch list and
 * reports matches.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Text.Json.Serialization;
using BoneLib.BoneMenu;
using HarmonyLib;
using MelonLoader;
using MelonLoader.Utils;
using DalvoRo.Modules.Diagnostics;
using DalvoRo.Modules.FusionSync;

namespace DalvoRo.Modules.Milsim
{
    internal static class MilsimBoneMenuPolicy
    {
        private const float RefreshSeconds = 0.5f;
        private const float CompatibilityRefreshSeconds = 2f;
        /// <summary>
        /// This cap applies to the local list, the synced list and the loaded file. It limits
        /// additions only; removals always work.
        /// </summary>
        private const int MaxWhitelistEntries = 64;
        /// <summary>
        /// Longer names are cut to this length and trimmed again, so a 70-character name keeps its
        /// first 64 characters.
        /// </summary>
        private const int MaxPageNameLength = 64;

        /// <summary>
        /// Both allowlists compare names case-insensitively, so "Weapons" and "weapons" count as
        /// one entry.
        /// </summary>
        private static readonly HashSet<string> _localAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly HashSet<string> _syncedAllowed = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        private static readonly string[] CompatibilityWatchMelonNames =
        {
            "HeadOffsetFixer",
            "GunTweaker",
            "RagdollPlayer",
            "RagdollView",
            "StayDown",
            "CTragdollfix"
        };
        /// <summary>
        /// Sorted so that status lines, warnings and the change signature list names in a stable
        /// order.
        /// </summary>
        private static readonly SortedSet<string> _loadedCompatibilityWatchMods =
            new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Each entry records a link removed from a page, so it can be added back exactly where it
        /// was.
        /// </summary>
        private static readonly List<HiddenPageLink> _hidden = new List<HiddenPageLink>();

        private static string _filePath;
        private static bool _localEnabled = true;
        private static bool _syncedEnabled = true;
        private static bool _hasSyncedPolicy, _enforcing;
        private static float _nextRefreshAt;
        private static float _nextCompatibilityRefreshAt;
        private static Page _observedRoot;
        /// <summary>
        /// Pipe-joined detected watch names from the last scan. An unchanged signature skips the
        /// rebuild and the logging, so the warning only fires when the detected set changes.
        /// </summary>
        private static string _compatibilitySignature = "";

        /// <summary>
        /// Only a client that cannot manage, is on an active network, and has received at least one
        /// synced section uses the host's copy. The host always uses its own local settings.
        /// </summary>
        private static bool UseSynced => !MilsimModule.CanManage &&
                                         FusionSyncModule.NetworkActive &&
                                         _hasSyncedPolicy;

        internal static bool Enabled => UseSynced ? _syncedEnabled : _localEnabled;
        internal static bool IsEnforcing => _enforcing;

        /// <summary>
        /// Creates the folder if needed, then loads the file, which writes a default file when none
        /// exists. The compatibility scan is forced past its throttle.
        /// </summary>
        internal static void Init()
        {
            string dir = Path.Combine(MelonEnvironment.UserDataDirectory, "GalriBex", "Milsim");
            Directory.CreateDirectory(dir);
            _filePath = Path.Combine(dir, "bonemenu_policy.json");
            Load();
            RefreshIncompatibleMods(force: true);
            MelonLogger.Msg($"[Milsim] BoneMenu Fusion lobby policy ready | enabled {_localEnabled} | allowed {_localAllowed.Count}");
        }

        /// <summary>
        /// Forgets hidden-link records without re-adding them. Zeroing both timers lets the next
        /// Update enforce and rescan at once.
        /// </summary>
        internal static void OnSceneReady()
        {
            _hidden.Clear();
            _observedRoot = null;
            _enforcing = false;
            _nextRefreshAt = 0f;
            _nextCompatibilityRefreshAt = 0f;
        }

        /// <summary>
        /// After this, UseSynced is false, so enforcement falls back to the local policy. Hidden
        /// links are restored so that they can be filtered again under the local rules.
        /// </summary>
        internal static void OnNetworkLost()
        {
            _hasSyncedPolicy = false;
            _syncedAllowed.Clear();
            RestoreHiddenLinks();
            _nextRefreshAt = 0f;
            _nextCompatibilityRefreshAt = 0f;
        }

        /// <summary>
        /// Each frame it either restores everything or re-applies the lockdown, and the full scan
        /// is limited by RefreshSeconds.
        /// </summary>
        internal static void Update()
        {
            if (!GalriBexRuntime.ModEnabled ||
                !Enabled ||
                !FusionSyncCompat.IsLobbyConnected())
            {
                // Leaving the lobby, turning the mod off, or disabling the policy makes every
                // hidden link visible again.
                if (_enforcing || _hidden.Count > 0)
                    RestoreHiddenLinks();
                _enforcing = false;
                return;
            }

            RefreshIncompatibleMods();

            Page root = Page.Root;
            // Hidden records from a previous root point at pages from that menu tree, so they are
            // dropped rather than restored.
            if (_observedRoot != null && root != _observedRoot)
            {
                _hidden.Clear();
                _enforcing = false;
            }
            _observedRoot = root;
            if (root == null)
            {
                if (_hidden.Count > 0) RestoreHiddenLinks();
                _enforcing = false;
                return;
            }

            if (GalriBexClock.Now < _nextRefreshAt)
                return;
            // Example: at Now = 10.2 the next pass is scheduled for 10.7, and calls in between
            // return here.
            _nextRefreshAt = GalriBexClock.Now + RefreshSeconds;
            // This is set before CanOpenPage, which allows everything while not enforcing.
            _enforcing = true;

            // If the menu is already on a disallowed page, it is sent back to the root. The root
            // always passes CanOpenPage, so the patched OpenPage prefix lets this call through.
            if (!CanOpenPage(Menu.CurrentPage))
                Menu.OpenPage(root);
            // Links that were already removed are no longer in Elements, so repeated passes add no
            // duplicate records.
            HideDisallowedLinks(root);
        }

        /// <summary>
        /// Returns the union of the top-level pages reachable from the root and its index pages,
        /// the targets of hidden links, and the current allowlist. This lets a page be listed for
        /// allowing even while its link is hidden.
        /// </summary>
        internal static IReadOnlyList<string> GetDiscoveredPageNames()
        {
            var names = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            Page root = Page.Root;
            if (root != null)
            {
                foreach (Page page in EnumerateRootAndIndexes(root))
                    foreach (Element element in page.Elements)
                        if (element is PageLinkElement link)
                            AddTopLevelName(names, root, link.LinkedPage);
            }
            foreach (HiddenPageLink entry in _hidden)
                AddTopLevelName(names, root, entry.Target);
            foreach (string pageName in EffectiveAllowed)
                names.Add(pageName);
            return names.ToList();
        }

        /// <summary>
        /// These names pass IsAllowed whatever the allowlists contain.
        /// </summary>
        private static bool IsBuiltInAllowed(string name) =>
            string.Equals(name, "AudioReplacer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "Audio Replacer", StringComparison.OrdinalIgnoreCase) ||
            string.Equals(name, "GalriBex", StringComparison.OrdinalIgnoreCase);

        /// <summary>
        /// A name that is empty after normalisation, such as null or only whitespace, is never
        /// allowed.
        /// </summary>
        internal static bool IsAllowed(string pageName)
        {
            pageName = NormalizeName(pageName);
            return pageName.Length > 0 && (IsBuiltInAllowed(pageName) || EffectiveAllowed.Contains(pageName));
        }

        /// <summary>
        /// Only callers with manage rights may toggle the policy. A successful change is saved and
        /// then spread through PolicyChanged.
        /// </summary>
        internal static bool SetEnabled(bool value, out string result)
        {
            if (!MilsimModule.CanManage)
            {
                result = "Only the lobby host can change the BoneMenu policy";
                return false;
            }
            _localEnabled = value;
            Save();
            PolicyChanged();
            result = value
                ? "BoneMenu lockdown will run while connected to a Fusion lobby"
                : "BoneMenu UI access policy disabled";
            return true;
        }

        /// <summary>
        /// Normalises the name, rejects empty or built-in names and over-cap additions, then saves
        /// and re-applies.
        /// </summary>
        internal static bool SetAllowed(string pageName, bool allowed, out string result)
        {
            if (!MilsimModule.CanManage)
            {
                result = "Only the lobby host can edit the BoneMenu UI allowlist";
                return false;
            }
            pageName = NormalizeName(pageName);
            if (pageName.Length == 0)
            {
                result = "BoneMenu page name is empty";
                return false;
            }
            if (IsBuiltInAllowed(pageName))
            {
                result = "Audio Replacer is always available in BoneMenu";
                // Built-in pages never enter the list. The return value reports success for an
                // allow request and failure for a hide request.
                return allowed;
            }
            // Re-allowing a name that is already listed is accepted even at the cap, because it
            // adds no entry.
            if (allowed && _localAllowed.Count >= MaxWhitelistEntries && !_localAllowed.Contains(pageName))
            {
                result = $"BoneMenu UI allowlist is limited to {MaxWhitelistEntries} pages";
                return false;
            }
            if (allowed) _localAllowed.Add(pageName);
            else _localAllowed.Remove(pageName);
            Save();
            PolicyChanged();
            result = allowed ? "Allowed BoneMenu page: " + pageName : "Hidden BoneMenu page: " + pageName;
            return true;
        }

        internal static string GetStatusLine()
        {
            string mode = Enabled ? "locked in Fusion lobbies" : "off";
            string compatibility = _loadedCompatibilityWatchMods.Count == 0
                ? "compatibility clear"
                : "compatibility notice: " + string.Join(", ", _loadedCompatibilityWatchMods);
            return $"BoneMenu UI {mode} | {EffectiveAllowed.Count} allowed pages | {compatibility}";
        }

        /// <summary>
        /// The refresh is throttled, so this may report results up to two seconds old.
        /// </summary>
        internal static bool TryGetCompatibilityWarning(out string result)
        {
            RefreshIncompatibleMods();
            if (_loadedCompatibilityWatchMods.Count == 0)
            {
                result = "";
                return false;
            }

            result = "Compatibility watch: " +
                     string.Join(", ", _loadedCompatibilityWatchMods) +
                     ". Start is allowed; remove and restart BONELAB only if you see problems.";
            return true;
        }

        internal static IReadOnlyList<string> GetLoadedCompatibilityWatchMods()
        {
            RefreshIncompatibleMods();
            return _loadedCompatibilityWatchMods.ToList();
        }

        /// <summary>
        /// Scans registered Melon mods at most every CompatibilityRefreshSeconds unless forced.
        /// </summary>
        private static void RefreshIncompatibleMods(bool force = false)
        {
            if (!force && GalriBexClock.Now < _nextCompatibilityRefreshAt)
                return;
            // The next time is set before enumeration, so a failed enumeration also waits for the
            // interval and keeps the previous results.
            _nextCompatibilityRefreshAt = GalriBexClock.Now + CompatibilityRefreshSeconds;

            MelonMod[] loadedMods;
            try
            {
                loadedMods = MelonMod.RegisteredMelons.ToArray();
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Milsim] Compatibility preflight could not enumerate Melon mods: " + ex.Message);
                return;
            }

            var detectedIds = new SortedSet<string>(StringComparer.OrdinalIgnoreCase);
            foreach (MelonMod melon in loadedMods)
            {
                if (melon == null || !melon.Registered)
                    continue;

                string infoName = NormalizeModIdentity(GetMelonName(melon));
                string assemblyName = "";
                string typeName = "";
                try
                {
                    assemblyName = NormalizeModIdentity(melon.GetType().Assembly.GetName().Name);
                    typeName = NormalizeModIdentity(melon.GetType().FullName);
                }
                catch
                {
                }

                foreach (string watchedName in CompatibilityWatchMelonNames)
                {
                    string normalizedWatchedName = NormalizeModIdentity(watchedName);
                    // Identities are compared in normalised form, e.g. "Head Offset-Fixer" becomes
                    // "headoffsetfixer". The info and assembly names must match exactly, while the
                    // type's full name only needs to contain the watched name.
                    if (infoName == normalizedWatchedName ||
                        assemblyName == normalizedWatchedName ||
                        typeName.Contains(normalizedWatchedName, StringComparison.Ordinal))
                    {
                        detectedIds.Add(watchedName);
                        // Only the first matching watch name is recorded for each mod.
                        break;
                    }
                }
            }

            string signature = string.Join("|", detectedIds);
            if (string.Equals(signature, _compatibilitySignature, StringComparison.Ordinal))
                return;
            _compatibilitySignature = signature;

            _loadedCompatibilityWatchMods.Clear();
            foreach (string detected in detectedIds)
                _loadedCompatibilityWatchMods.Add(detected);

            if (_loadedCompatibilityWatchMods.Count == 0)
            {
                DiagnosticsTelemetry.Event("milsim", "compatibility_preflight_clear", "info",
                    "No known incompatible Melon mods loaded");
                return;
            }

            string csv = string.Join(", ", _loadedCompatibilityWatchMods);
            PerformanceDiagnostics.Increment("milsim.compatibility_warning");
            DiagnosticsTelemetry.Event("milsim", "compatibility_advisory", "warning", csv);
            MelonLogger.Warning("[Milsim] Compatibility watch: " + csv + ". Match start and deployment remain allowed.");
        }

        /// <summary>
        /// Falls back to the type's full name when Info is missing, blank or throws.
        /// </summary>
        private static string GetMelonName(MelonMod melon)
        {
            try
            {
                string name = melon.Info?.Name;
                if (!string.IsNullOrWhiteSpace(name))
                    return name.Trim();
            }
            catch
            {
            }

            return melon.GetType().FullName ?? "unknown MelonMod";
        }

        /// <summary>
        /// Keeps only letters and digits, lowercased invariantly, so spacing, punctuation and case
        /// differences are ignored.
        /// </summary>
        private static string NormalizeModIdentity(string value)
        {
            if (string.IsNullOrWhiteSpace(value))
                return "";
            var sb = new System.Text.StringBuilder(value.Length);
            foreach (char c in value)
            {
                if (char.IsLetterOrDigit(c))
                    sb.Append(char.ToLowerInvariant(c));
            }
            return sb.ToString();
        }

        /// <summary>
        /// Always encodes the local policy. The first field is "1" or "0", followed by the names in
        /// case-insensitive order. The separator and the 0x1D and 0x1E characters inside names
        /// become spaces so they cannot split fields. Example: enabled with "Foo" and "bar" and
        /// separator ';' gives "1;bar;Foo".
        /// </summary>
        internal static string EncodeSection(char fieldSep)
        {
            IEnumerable<string> fields = new[] { _localEnabled ? "1" : "0" }.Concat(
                _localAllowed.OrderBy(name => name, StringComparer.OrdinalIgnoreCase)
                    .Select(name => name.Replace(fieldSep, ' ').Replace('\x1d', ' ').Replace('\x1e', ' ')));
            return string.Join(fieldSep.ToString(), fields);
        }

        internal static void ApplySyncedSection(string section, char fieldSep)
        {
            string[] fields = (section ?? "").Split(fieldSep);
            // Only a literal "0" disables. A null section becomes "", which splits into one empty
            // field, so the result is enabled with no pages.
            _syncedEnabled = fields.Length == 0 || fields[0] != "0";
            _syncedAllowed.Clear();
            foreach (string field in fields.Skip(1))
            {
                string pageName = NormalizeName(field);
                if (pageName.Length > 0 && _syncedAllowed.Count < MaxWhitelistEntries)
                    _syncedAllowed.Add(pageName);
            }
            // Hidden links are restored and the timer is zeroed so the next Update re-hides links
            // under the host's list straight away.
            _hasSyncedPolicy = true;
            RestoreHiddenLinks();
            _nextRefreshAt = 0f;
        }

        /// <summary>
        /// Allows everything while not enforcing, plus the root and any page not found under the
        /// root. Otherwise the page's top-level ancestor must be allowed.
        /// </summary>
        internal static bool CanOpenPage(Page page)
        {
            if (!_enforcing || page == null || page == Page.Root)
                return true;
            Page topLevel = GetTopLevelPage(Page.Root, page);
            return topLevel == null || IsAllowed(topLevel.Name);
        }

        internal static void ReportBlockedOpen(Page page)
        {
            string name = NormalizeName(GetTopLevelPage(Page.Root, page)?.Name);
            if (name.Length == 0)
                name = "unknown page";
            PerformanceDiagnostics.Increment("bonemenu.hidden_opens");
            DiagnosticsTelemetry.Event("milsim", "bonemenu_page_hidden", "warning", name);
            MelonLogger.Warning("[Milsim] Hidden BoneMenu page in Fusion lobby: " + name);
        }

        /// <summary>
        /// UseSynced decides whether IsAllowed, status lines and discovery read the host's list or
        /// the local one.
        /// </summary>
        private static HashSet<string> EffectiveAllowed => UseSynced ? _syncedAllowed : _localAllowed;

        /// <summary>
        /// Makes every link visible first so that the next Update, with its timer zeroed, hides
        /// links again under the new rules.
        /// </summary>
        private static void PolicyChanged()
        {
            RestoreHiddenLinks();
            _nextRefreshAt = 0f;
            MilsimModule.NotifyHostRulesChanged();
            DiagnosticsTelemetry.Event("milsim", "bonemenu_policy_changed", "info", GetStatusLine());
        }

        /// <summary>
        /// Only the root and its index pages are scanned for links, so links on deeper pages are
        /// not removed here; CanOpenPage blocks those pages when they are opened.
        /// </summary>
        private static void HideDisallowedLinks(Page root)
        {
            var scannedPages = EnumerateRootAndIndexes(root).ToList();
            foreach (Page owner in scannedPages)
            {
                // The snapshot is needed because owner.Remove changes Elements while the loop is
                // running.
                foreach (PageLinkElement link in owner.Elements.OfType<PageLinkElement>().ToList())
                {
                    Page target = link.LinkedPage;
                    Page topLevel = GetTopLevelPage(root, target);
                    if (topLevel == null || IsAllowed(topLevel.Name))
                        continue;
                    owner.Remove(link);
                    _hidden.Add(new HiddenPageLink { Owner = owner, Link = link, Target = target });
                    PerformanceDiagnostics.Increment("bonemenu.links_hidden");
                }
            }
        }

        /// <summary>
        /// Each entry is restored inside its own try block, so one failed entry does not stop the
        /// others. The list and the enforcing flag are cleared even if some entries failed.
        /// </summary>
        private static void RestoreHiddenLinks()
        {
            for (int i = 0; i < _hidden.Count; i++)
            {
                HiddenPageLink e = _hidden[i];
                try
                {
                    if (e?.Owner == null || e.Link == null || e.Target == null)
                        continue;
                    e.Owner.Add(e.Link);
                    // Reattaches the saved target to the link after it is added back.
                    e.Link.AssignPage(e.Target);
                }
                catch (Exception ex)
                {
                    MelonLogger.Warning("[Milsim] Could not restore BoneMenu link: " + ex.Message);
                }
            }
            _hidden.Clear();
            _enforcing = false;
        }

        private static IEnumerable<Page> EnumerateRootAndIndexes(Page root)
        {
            if (root == null)
                yield break;
            yield return root;
            // Skips null entries and the root itself so the root is not yielded twice.
            foreach (Page index in root.IndexPages)
                if (index != null && index != root)
                    yield return index;
        }

        /// <summary>
        /// Climbs Parent links until the parent is the root and returns that child. Example: for
        /// root &gt; A &gt; B &gt; C, C moves to B, then to A, and A.Parent is the root, so A is
        /// returned. A chain that ends without reaching the root, or needs more than 32 steps,
        /// returns null.
        /// </summary>
        private static Page GetTopLevelPage(Page root, Page page)
        {
            if (root == null || page == null || page == root)
                return null;
            Page current = page;
            for (int i = 0; current.Parent != null && current.Parent != root && i++ < 32; current = current.Parent) { }
            return current.Parent == root ? current : null;
        }

        private static void AddTopLevelName(ISet<string> names, Page root, Page page)
        {
            string name = NormalizeName(GetTopLevelPage(root, page)?.Name);
            if (name.Length > 0) names.Add(name);
        }

        /// <summary>
        /// Turns the 0x1D, 0x1E and 0x1F characters into spaces so a stored name cannot break the
        /// encoded section format.
        /// </summary>
        private static string NormalizeName(string value)
        {
            string name = (value ?? "").Replace('\x1d', ' ').Replace('\x1e', ' ').Replace('\x1f', ' ').Trim();
            return name.Length <= MaxPageNameLength ? name : name.Substring(0, MaxPageNameLength).Trim();
        }

        /// <summary>
        /// A missing file is created with the defaults: enabled and an empty list. Entries are
        /// normalised, empties dropped and the list capped. A read or parse error resets to enabled
        /// with an empty list but leaves the file as it is.
        /// </summary>
        private static void Load()
        {
            try
            {
                if (string.IsNullOrWhiteSpace(_filePath) || !File.Exists(_filePath))
                {
                    Save();
                    return;
                }
                PolicyFile file = JsonSerializer.Deserialize<PolicyFile>(File.ReadAllText(_filePath));
                _localEnabled = file?.Enabled ?? true;
                _localAllowed.Clear();
                foreach (string raw in file?.AllowedPages ?? new List<string>())
                {
                    string name = NormalizeName(raw);
                    if (name.Length > 0 && _localAllowed.Count < MaxWhitelistEntries)
                        _localAllowed.Add(name);
                }
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Milsim] Could not read BoneMenu policy: " + ex.Message);
                _localEnabled = true;
                _localAllowed.Clear();
            }
        }

        /// <summary>
        /// Names are sorted so the file content does not depend on HashSet order. A write failure
        /// is only logged.
        /// </summary>
        private static void Save()
        {
            if (string.IsNullOrWhiteSpace(_filePath))
                return;
            try
            {
                var file = new PolicyFile
                {
                    Enabled = _localEnabled,
                    AllowedPages = _localAllowed.OrderBy(name => name, StringComparer.OrdinalIgnoreCase).ToList()
                };
                File.WriteAllText(_filePath,
                    JsonSerializer.Serialize(file, new JsonSerializerOptions { WriteIndented = true }));
            }
            catch (Exception ex)
            {
                MelonLogger.Warning("[Milsim] Could not save BoneMenu policy: " + ex.Message);
            }
        }

        /// <summary>
        /// The property defaults mean a file with missing fields loads as enabled with no pages.
        /// </summary>
        private sealed class PolicyFile
        {
            [JsonPropertyName("enabled")] public bool Enabled { get; set; } = true;
            [JsonPropertyName("allowedPages")] public List<string> AllowedPages { get; set; } = new List<string>();
        }
        private sealed class HiddenPageLink
        {
            internal Page Owner;
            internal PageLinkElement Link;
            internal Page Target;
        }
    }

    [HarmonyPatch(typeof(Menu), nameof(Menu.OpenPage))]
    internal static class MilsimBoneMenuOpenPatch
    {
        /// <summary>
        /// Returning false skips the original Menu.OpenPage, so a disallowed page never opens.
        /// </summary>
        private static bool Prefix(Page page)
        {
            if (MilsimBoneMenuPolicy.CanOpenPage(page))
                return true;
            MilsimBoneMenuPolicy.ReportBlockedOpen(page);
            return false;
        }
    }
}
