/*
 * Builds TMP fallback font assets from system fonts on demand and attaches them wherever text
 * needs glyphs the game's fonts lack. EnsureFallback measures each candidate yielded by
 * EnumerateCandidateFonts against the cached RequiredCharacters set through TryBuild, keeps the
 * best coverer plus an optional second font for its gaps, and Adopt stores them in Fallbacks and
 * registers them on the global TMP list. Register then appends the same assets to one host asset's
 * own fallback table, and Prepare combines both steps for a single host. Shared static state
 * caches the character set, throttles builds by unscaled time and remembers which hosts were
 * already logged, and a destroyed fallback triggers a full rebuild.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using Il2CppTMPro;
using MelonLoader;

namespace DalvoRo.Modules.Localization
{
    // Builds runtime fallback font assets from installed system fonts so that characters the
    // UI fonts lack (Cyrillic and other non-Latin text) can still be drawn. The fallbacks are
    // registered on the project-wide TMP fallback list and on every font asset that needs them.
    internal static class LocalizationFont
    {
        // Installed font family names, tried in this order.
        private static readonly string[] PreferredFonts =
        {
            "Segoe UI", "Arial", "Tahoma", "Verdana", "Noto Sans", "DejaVu Sans", "Liberation Sans",
            "FreeSans",
        };

        // Direct file paths, tried after the family names when the file exists.
        private static readonly string[] PreferredFontFiles =
        {
            @"C:\Windows\Fonts\segoeui.ttf",
            @"C:\Windows\Fonts\arial.ttf",
            @"C:\Windows\Fonts\tahoma.ttf",
            @"C:\Windows\Fonts\verdana.ttf",
            @"C:\Windows\Fonts\calibri.ttf",
        };

        /// <summary>
        /// Caps how many names from the OS font list one enumeration yields; blank names and names
        /// already offered earlier in the same enumeration do not count toward it.
        /// </summary>
        private const int MaxOsFontProbes = 48;
        /// <summary>
        /// Builds allowed before giving up; the counter resets only when previously adopted
        /// fallbacks turn out destroyed, not on a language change, so four builds that find nothing
        /// stop further attempts.
        /// </summary>
        private const int MaxAttempts = 4;
        private const string MinimumProbe = "ЯжЇґÜéA";   // last-resort: at least make Cyrillic draw

        // Up to two fallback assets: the font covering the most required characters, plus a
        // second one for whatever the first could not draw.
        private static readonly List<TMP_FontAsset> Fallbacks = new List<TMP_FontAsset>();

        /// <summary>
        /// Host assets that Register has already reported in the log; it only decides whether a
        /// message is written and is cleared on a language change so hosts are reported again.
        /// </summary>
        private static readonly List<TMP_FontAsset> Patched = new List<TMP_FontAsset>();

        internal static bool Available => Fallbacks.Count > 0;
        internal static string FailureReason => _failureReason;
        internal static string SourceFontName => _sourceFontName;

        // One line for the Plugins console that says what font is in use and how complete it is.
        internal static string DiagnosticLine()
        {
            // With fallbacks present the line names the primary font, the secondary only if one
            // was adopted, the size of the measured character set (which includes the ASCII
            // characters RequiredCharacters adds) and the uncovered count only when it is nonzero.
            if (Available)
            {
                StringBuilder line = new StringBuilder();
                line.Append("Font fallback loaded from ").Append(_sourceFontName);
                if (_secondaryFontName.Length > 0)
                {
                    line.Append(" + ").Append(_secondaryFontName);
                }
                line.Append("  •  ").Append(RequiredCharacterCount).Append(" catalog glyphs checked");
                if (_uncoveredCharacters.Length > 0)
                {
                    line.Append("  •  ").Append(_uncoveredCharacters.Length).Append(" still missing");
                }
                return line.ToString();
            }

            // _attempts stays zero until a build is actually started, which separates "never
            // tried" from "tried and failed".
            if (_attempts == 0)
            {
                return "Font fallback not needed yet - it loads with the first non-Latin screen.";
            }
            return "Font fallback failed: " + (_failureReason ?? "unknown reason");
        }

        /// <summary>
        /// Unscaled clock time before which EnsureFallback will not start another build; set two
        /// seconds past each attempt.
        /// </summary>
        private static float _nextAttemptAt;
        private static int _attempts;
        private static string _failureReason;
        private static bool _globalRegistered;
        /// <summary>
        /// Computed lazily by RequiredCharacters and never invalidated, so every build and every
        /// language measures fonts against the same set.
        /// </summary>
        private static string _requiredCharacters;
        private static string _sourceFontName = "";
        private static string _secondaryFontName = "";
        /// <summary>
        /// Required characters that neither adopted font draws; empty when coverage is complete.
        /// </summary>
        private static string _uncoveredCharacters = "";

        /// <summary>
        /// Reading this runs the catalog scan on first use, since it goes through
        /// RequiredCharacters.
        /// </summary>
        internal static int RequiredCharacterCount => RequiredCharacters().Length;

        /// <summary>
        /// Forgetting the global registration and the patched hosts makes the next registrations
        /// log again; EnsureFallback then re-registers live fallbacks, or starts a build if none
        /// exist and the throttle allows.
        /// </summary>
        internal static void OnLanguageChanged(GalriBexLanguage language)
        {
            _globalRegistered = false;
            Patched.Clear();
            EnsureFallback();
        }

        /// <summary>
        /// Example: in English mode "Ü" (U+00DC) is below 0x0370 and gives false, while any
        /// Cyrillic letter gives true; whenever a non-English language is active every string, even
        /// null or empty, gives true.
        /// </summary>
        internal static bool NeedsFallback(string text)
        {
            if (LocalizationModule.Translating)
            {
                return true;
            }
            if (string.IsNullOrEmpty(text))
            {
                return false;
            }
            for (int i = 0; i < text.Length; i++)
            {
                if (text[i] >= 0x0370)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Returns true when live fallbacks exist or a build produced at least one; false while
        /// throttled, after MaxAttempts, or when no candidate drew anything.
        /// </summary>
        internal static bool EnsureFallback()
        {
            if (Fallbacks.Count > 0)
            {
                // Unity's boolean conversion is false for an asset whose native object was
                // destroyed, so one destroyed fallback fails this test.
                if (Fallbacks.TrueForAll(f => f != null && f))
                {
                    RegisterGlobal();
                    return true;
                }
            }

            // Reaching here with a non-empty list means at least one fallback was destroyed; all
            // state is reset, including the attempt counter, so the rebuild gets a fresh set of
            // attempts.
            if (Fallbacks.Count > 0)
            {
                Fallbacks.Clear();
                Patched.Clear();
                _globalRegistered = false;
                _attempts = 0;
            }

            if (GalriBexClock.Unscaled < _nextAttemptAt)
            {
                return false;
            }
            if (_attempts >= MaxAttempts)
            {
                return false;
            }

            // The attempt is counted and the next one scheduled before any font is built, so
            // builds are spaced at least two seconds apart whatever their outcome.
            _attempts++;
            _nextAttemptAt = GalriBexClock.Unscaled + 2f;

            string wanted = RequiredCharacters();

            // The font that covers the most of the catalog becomes primary; a second one
            // then catches whatever it could not draw.
            TMP_FontAsset bestFont = null;
            string bestName = "";
            // Starting from the full set means the first asset TryBuild returns always beats it,
            // since TryBuild discards fonts that draw none of the set.
            string bestMissing = wanted;

            foreach (string name in EnumerateCandidateFonts())
            {
                string missing;
                TMP_FontAsset asset = TryBuild(name, wanted, out missing);
                if (asset == null)
                {
                    continue;
                }
                // A font drawing every character is adopted alone at once, which also stops the
                // lazy enumeration before later candidates, including the OS font list, are
                // probed.
                if (missing.Length == 0)
                {
                    Destroy(bestFont);
                    Adopt(asset, name, null, "", "");
                    return true;
                }
                // Ties keep the earlier candidate, so the preference order decides between fonts
                // with equal coverage; losers are destroyed immediately so at most one spare asset
                // lives at a time.
                if (missing.Length < bestMissing.Length)
                {
                    Destroy(bestFont);
                    bestFont = asset;
                    bestName = name;
                    bestMissing = missing;
                }
                else
                {
                    Destroy(asset);
                }
            }

            // Null here means every candidate failed to load, threw, or drew none of the wanted
            // characters.
            if (bestFont == null)
            {
                _failureReason = "No installed system font could draw this language";
                MelonLogger.Warning(
                    "[Localization] " + _failureReason +
                    ". Russian and Ukrainian will render with missing glyphs.");
                return false;
            }

            // Second pass: each remaining candidate is measured only against the primary's
            // leftovers, and bestMissing now tracks what the pair still misses; e.g. 120 wanted,
            // primary misses 5, a font drawing 3 of those becomes secondary with 2 left, and only
            // a font leaving fewer than 2 replaces it.
            string stillWanted = bestMissing;
            TMP_FontAsset secondBest = null;
            string secondName = "";
            foreach (string name in EnumerateCandidateFonts())
            {
                // Only the primary's exact candidate string is skipped, ignoring case.
                if (string.Equals(name, bestName, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }
                string missing;
                TMP_FontAsset asset = TryBuild(name, stillWanted, out missing);
                if (asset == null)
                {
                    continue;
                }
                if (missing.Length < bestMissing.Length)
                {
                    Destroy(secondBest);
                    secondBest = asset;
                    secondName = name;
                    bestMissing = missing;
                    if (missing.Length == 0)
                    {
                        break;
                    }
                }
                else
                {
                    Destroy(asset);
                }
            }

            // secondBest stays null when no other font improved on the primary; Adopt then keeps
            // only the primary and records bestMissing as uncovered.
            Adopt(bestFont, bestName, secondBest, secondName, bestMissing);
            return true;
        }

        /// <summary>
        /// Replaces Fallbacks with the chosen assets, records names and uncovered characters for
        /// diagnostics and registers globally; a non-empty uncovered set leaves a failure reason
        /// even though Available becomes true.
        /// </summary>
        private static void Adopt(
            TMP_FontAsset primary, string primaryName,
            TMP_FontAsset secondary, string secondaryName, string stillMissing)
        {
            Fallbacks.Clear();
            Fallbacks.Add(primary);
            if (secondary != null)
            {
                Fallbacks.Add(secondary);
            }

            _sourceFontName = primaryName;
            _secondaryFontName = secondaryName ?? "";
            _uncoveredCharacters = stillMissing ?? "";
            _failureReason = _uncoveredCharacters.Length == 0
                ? null
                : $"{_uncoveredCharacters.Length} catalog character(s) have no glyph in any installed font";

            RegisterGlobal();

            if (_uncoveredCharacters.Length == 0)
            {
                MelonLogger.Msg(
                    "[Localization] Font fallback built from \"" + primaryName + "\"" +
                    (secondaryName.Length > 0 ? " + \"" + secondaryName + "\"" : ""));
            }
            else
            {
                MelonLogger.Warning(
                    "[Localization] Font fallback built from \"" + primaryName + "\"" +
                    (secondaryName.Length > 0 ? " + \"" + secondaryName + "\"" : "") +
                    $", still missing {_uncoveredCharacters.Length} character(s)");
            }
        }

        /// <summary>
        /// Lazy iterator, re-run from the start for each pass of EnsureFallback: family names
        /// first, then listed font files that exist on disk, then up to MaxOsFontProbes OS font
        /// names, with case-insensitive de-duplication across all three stages.
        /// </summary>
        private static IEnumerable<string> EnumerateCandidateFonts()
        {
            HashSet<string> seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

            for (int i = 0; i < PreferredFonts.Length; i++)
            {
                if (seen.Add(PreferredFonts[i]))
                {
                    yield return PreferredFonts[i];
                }
            }

            for (int i = 0; i < PreferredFontFiles.Length; i++)
            {
                string file = PreferredFontFiles[i];
                if (File.Exists(file) && seen.Add(file))
                {
                    yield return file;
                }
            }

            string[] installed;
            try
            {
                // Queried only when enumeration reaches this stage; on an exception or a null list
                // the sequence ends after the built-in candidates.
                installed = Font.GetOSInstalledFontNames();
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] OS font list unavailable: " + e.Message);
                yield break;
            }
            if (installed == null)
            {
                yield break;
            }
            int probed = 0;
            for (int i = 0; i < installed.Length && probed < MaxOsFontProbes; i++)
            {
                string candidate = installed[i];
                if (string.IsNullOrWhiteSpace(candidate) || !seen.Add(candidate))
                {
                    continue;
                }
                probed++;
                yield return candidate;
            }
        }

        // Builds a fallback asset from the font; missing receives the wanted characters it could not draw.
        private static TMP_FontAsset TryBuild(string fontName, string wanted, out string missing)
        {
            // Preset so every early null return reports all wanted characters as missing.
            missing = wanted;
            try
            {
                Font source = CreateFont(fontName);
                if (source == null)
                {
                    return null;
                }
                // Must not be destroyed: TMP references the font as its atlas source.
                source.hideFlags = HideFlags.HideAndDontSave;

                TMP_FontAsset asset = TMP_FontAsset.CreateFontAsset(source);
                if (asset == null)
                {
                    return null;
                }
                asset.name = "GalriBex Fallback (" + fontName + ")";
                asset.hideFlags = HideFlags.HideAndDontSave;
                // Dynamic, so glyphs can still be added to the atlas after it was created.
                asset.atlasPopulationMode = AtlasPopulationMode.Dynamic;
                if (asset.material) { asset.material.hideFlags = HideFlags.HideAndDontSave; }

                // The check below calls HasCharacter without searching fallbacks or adding glyphs,
                // so it counts only what this font's own atlas received here.
                asset.TryAddCharacters(wanted, false);

                // Atlas textures produced by adding characters get the same hide flags as the
                // asset and its material, keeping them out of scene saving and unloading.
                foreach (Texture2D tex in asset.atlasTextures)
                {
                    if (tex)
                    {
                        tex.hideFlags = HideFlags.HideAndDontSave;
                    }
                }

                StringBuilder stillMissing = new StringBuilder();
                for (int i = 0; i < wanted.Length; i++)
                {
                    if (!asset.HasCharacter(wanted[i], false, false))
                    {
                        stillMissing.Append(wanted[i]);
                    }
                }
                missing = stillMissing.ToString();

                // Because the required set contains ASCII characters, a font that draws only those
                // still passes here and is then ranked by how many it misses.
                if (missing.Length == wanted.Length && wanted.Length > 0)
                {
                    // The font rendered none of it; not worth registering.
                    Destroy(asset);
                    return null;
                }
                return asset;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Font \"" + fontName + "\" unusable: " + e.Message);
                return null;
            }
        }

        // A rooted path (e.g. C:\Windows\Fonts\segoeui.ttf) is loaded as a font *file*; anything
        // else is treated as an installed font *family name* and handed to the OS.
        private static Font CreateFont(string fontNameOrPath)
        {
            // A rooted path that exists loads from the file; if that throws, or the path is
            // missing or not rooted, the string goes to CreateDynamicFontFromOSFont as a family
            // name at size 48.
            try
            {
                if (Path.IsPathRooted(fontNameOrPath) && File.Exists(fontNameOrPath))
                {
                    return new Font(fontNameOrPath);
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Font file \"" + fontNameOrPath + "\" unusable: " + e.Message);
            }
            return Font.CreateDynamicFontFromOSFont(fontNameOrPath, 48);
        }

        /// <summary>
        /// Accepts null and swallows exceptions, so EnsureFallback can pass a not-yet-set bestFont
        /// or secondBest without checks.
        /// </summary>
        private static void Destroy(TMP_FontAsset asset)
        {
            try
            {
                if (asset != null)
                {
                    UnityEngine.Object.Destroy(asset);
                }
            }
            catch { }
        }

        // Appends the fallbacks to the project-wide TMP fallback list, once each.
        private static void RegisterGlobal()
        {
            // Nothing to register before a build succeeds; EnsureFallback and Adopt call this
            // after every success.
            if (Fallbacks.Count == 0)
            {
                return;
            }

            try
            {
                // Entries are matched by native pointer, so repeated calls never add the same
                // asset twice even when interop hands back a different wrapper object.
                Il2CppSystem.Collections.Generic.List<TMP_FontAsset> tmpSettings = TMP_Settings.fallbackFontAssets;
                if (tmpSettings == null)
                {
                    return;
                }

                foreach (TMP_FontAsset fallback in Fallbacks)
                {
                    bool alreadyThere = false;
                    for (int k = 0; k < tmpSettings.Count; k++)
                    {
                        TMP_FontAsset existing = tmpSettings[k];
                        if (existing != null && existing.Pointer == fallback.Pointer)
                        {
                            alreadyThere = true;
                            break;
                        }
                    }
                    if (!alreadyThere)
                    {
                        tmpSettings.Add(fallback);
                    }
                }

                // Logged once per registration cycle; OnLanguageChanged resets the flag.
                if (!_globalRegistered)
                {
                    MelonLogger.Msg("[Localization] Fallback registered on the project TMP fallback list");
                }
                _globalRegistered = true;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Project fallback list unavailable: " + e.Message);
            }
        }

        /// <summary>
        /// Adds the fallbacks to one font asset's own fallback table; does nothing when no
        /// fallbacks exist or when the host is itself a fallback, which would make it its own
        /// fallback.
        /// </summary>
        internal static void Register(TMP_FontAsset host)
        {
            if (host == null || Fallbacks.Count == 0)
            {
                return;
            }
            for (int i = 0; i < Fallbacks.Count; i++)
            {
                if (Fallbacks[i] != null && host.Pointer == Fallbacks[i].Pointer)
                {
                    return;
                }
            }

            bool wasPatched = Patched.Exists(p => p != null && p.Pointer == host.Pointer);

            // The fallback table lives on the host asset; each fallback is only added when it
            // is not already in it.
            try
            {
                // A host without a table gets a new empty one assigned before the fallbacks are
                // appended.
                Il2CppSystem.Collections.Generic.List<TMP_FontAsset> table = host.fallbackFontAssetTable;
                if (table == null)
                {
                    table = new Il2CppSystem.Collections.Generic.List<TMP_FontAsset>();
                    host.fallbackFontAssetTable = table;
                }

                foreach (TMP_FontAsset fallback in Fallbacks)
                {
                    bool alreadyThere = false;
                    for (int k = 0; k < table.Count; k++)
                    {
                        TMP_FontAsset existing = table[k];
                        if (existing != null && existing.Pointer == fallback.Pointer)
                        {
                            alreadyThere = true;
                            break;
                        }
                    }
                    if (!alreadyThere)
                    {
                        table.Add(fallback);
                    }
                }

                // Patched only controls logging; the table check above already prevents duplicate
                // entries.
                if (!wasPatched)
                {
                    Patched.Add(host);
                }
                if (!wasPatched)
                {
                    MelonLogger.Msg($"[Localization] Fallback registered on font asset \"{host.name}\"");
                }
            }
            catch (Exception e)
            {
                MelonLogger.Warning(
                    $"[Localization] Fallback registration failed on " +
                    $"\"{host.name}\": {e.Message}");
            }
        }

        /// <summary>
        /// Entry point for text that needs the fallback: builds it if required, then attaches it to
        /// the text's font asset; nothing is attached while EnsureFallback is throttled or
        /// exhausted.
        /// </summary>
        internal static void Prepare(TMP_FontAsset host)
        {
            if (host == null || !EnsureFallback())
            {
                return;
            }
            Register(host);
        }

        // The characters we can actually hope to draw: every non-ASCII character of the catalog
        // and of the language names. Kept as a single string so every font candidate is measured
        // against exactly the same set.
        internal static string RequiredCharacters()
        {
            // Cached for the process lifetime, so catalog changes after the first call are not
            // reflected.
            if (_requiredCharacters != null)
            {
                return _requiredCharacters;
            }

            try
            {
                // Relies on LocalizationModule.Init having filled the tables; an exception
                // anywhere in the scan falls back to MinimumProbe.
                string catalogCharacters = LocalizationModule.NonAsciiCatalogCharacters();
                SortedSet<char> unique = new SortedSet<char>();
                for (int i = 0; i < catalogCharacters.Length; i++)
                {
                    unique.Add(catalogCharacters[i]);
                }

                // Language names in every language menu, e.g. "Русский" and "Українська".
                foreach (GalriBexLanguage language in GalriBexLanguages.All)
                {
                    string name = GalriBexLanguages.NativeName(language);
                    for (int i = 0; i < name.Length; i++)
                    {
                        if (name[i] > 127)
                        {
                            unique.Add(name[i]);
                        }
                    }
                }

                // With two ASCII characters in front, sb.Length > 2 means at least one non-ASCII
                // character was collected; the SortedSet keeps the rest unique and in code-point
                // order.
                StringBuilder sb = new StringBuilder("A0");
                foreach (char c in unique)
                {
                    sb.Append(c);
                }
                _requiredCharacters = sb.Length > 2 ? sb.ToString() : MinimumProbe;
            }
            catch (Exception e)
            {
                MelonLogger.Warning("[Localization] Catalog glyph scan failed: " + e.Message);
                _requiredCharacters = MinimumProbe;
            }
            return _requiredCharacters;
        }
    }
}
