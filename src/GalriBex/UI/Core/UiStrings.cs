using System.Collections.Generic;

namespace GalriBex.UI.Core
{
    /// <summary>
    /// The five shipping languages and the pseudo-localization stress transform.
    /// Stress derives from the already-resolved string instead of from a key table.
    /// </summary>
    public static class UiStrings
    {
        public sealed class LanguageOption
        {
            public string Code;
            /// <summary>English name shown under the native row.</summary>
            public string EnglishName;
            /// <summary>Native name: Русский, Українська, Français, Deutsch.</summary>
            public string NativeName;

            public LanguageOption(string code, string englishName, string nativeName)
            {
                Code = code;
                EnglishName = englishName;
                NativeName = nativeName;
            }
        }

        /// <summary>Fixed UI catalog order (en, ru, uk, fr, de).</summary>
        public static readonly IReadOnlyList<LanguageOption> Languages = new List<LanguageOption>
        {
            new LanguageOption("en", "English", "English"),
            new LanguageOption("ru", "Russian", "Русский"),
            new LanguageOption("uk", "Ukrainian", "Українська"),
            new LanguageOption("fr", "French", "Français"),
            new LanguageOption("de", "German", "Deutsch")
        };

        /// <summary>
        /// Matching is exact and case-sensitive. An unknown or null code falls back to the first
        /// entry, so English must stay first.
        /// </summary>
        public static LanguageOption Language(string code)
        {
            foreach (var entry in Languages)
            {
                if (entry.Code == code) return entry;
            }
            return Languages[0];
        }

        /// <summary>
        /// Expansion + diacritic stress transform. Some ASCII vowels gain a diacritic
        /// and every third letter doubles, so row fitting, ellipsis, and wrapping are
        /// proven against a wider string.
        /// </summary>
        public static string Stretch(string text)
        {
            // Null and empty input are returned unchanged.
            if (string.IsNullOrEmpty(text)) return text;
            // Capacity is only a size hint; output is at most about four thirds of the input.
            var output = new System.Text.StringBuilder(text.Length * 2);
            var inTag = false;
            var letters = 0;
            foreach (var c in text)
            {
                // Everything from '<' through the next '>' is copied verbatim and not counted as
                // letters. A '<' with no closing '>' leaves the rest unchanged.
                if (c == '<') inTag = true;
                if (inTag)
                {
                    // Rich-text tags stay intact.
                    output.Append(c);
                    if (c == '>') inTag = false;
                    continue;
                }

                output.Append(Accent(c));
                if (char.IsLetter(c))
                {
                    letters++;
                    // The letter counter is never reset, so doubling continues across word
                    // boundaries. Example: "Save" becomes "Sávvë".
                    if (letters % 3 == 0) output.Append(Accent(c));
                }
            }

            return output.ToString();
        }

        /// <summary>Vowel substitution used by the stress mode.</summary>
        private static char Accent(char c)
        {
            switch (c)
            {
                case 'a': return 'á';
                case 'e': return 'ë';
                case 'i': return 'í';
                case 'o': return 'ô';
                case 'u': return 'ü';
                case 'A': return 'Á';
                case 'E': return 'Ë';
                case 'O': return 'Ô';
                default: return c;
            }
        }
    }
}
