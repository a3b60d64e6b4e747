using System;
using System.Collections.Generic;
using System.Linq;
using GalriBex.Content;
#nullable enable
namespace GalriBex.UI.Core
{
/// <summary>
/// Translates rich-text UI strings through the catalog table of one language. Each Translate call
/// builds a new instance that holds one language and that language's table.
/// </summary>
public sealed class UiTranslation
{
    private readonly global::DalvoRo.Modules.Localization.GalriBexLanguage Language;
    private readonly Dictionary<string, string> _table;

    /// <summary>Separators recognised between segments of one authored
    /// line. Longer variants come first.</summary>
    private static readonly string[] Separators =
        {
            "  •  ", "  ·  ", "  |  ", "  /  ", "  >  ",
            " • ", " · ", " | ", " / ", " > ",
            " — ", " – ", " - ", ", ", ": ", ";  ", "; "
        };

    /// <summary>
    /// The code is resolved before the empty check. A null source returns "" and an empty source is
    /// returned as is.
    /// </summary>
    public static string Translate(string source, string code)
    {
        var language = global::DalvoRo.Modules.Localization.GalriBexLanguages.FromCode(code);
        if (string.IsNullOrEmpty(source)) return source ?? "";
        // The tables are indexed by (int)language, so each language's numeric value must be a
        // valid index into the array that CreateTables builds.
        return new UiTranslation(language, CatalogData.Tables[(int)language]).TranslateDocument(source);
    }

    /// <summary>
    /// There is one slot per entry of GalriBexLanguages.All, and Build fills them. A slot left null
    /// or empty makes TranslateDocument return its input untouched.
    /// </summary>
    private static Dictionary<string, string>[] CreateTables()
    {
        var tables = new Dictionary<string, string>[DalvoRo.Modules.Localization.GalriBexLanguages.All.Length];
        global::DalvoRo.Modules.Localization.LocalizationCatalog.Build(tables);
        return tables;
    }

    private UiTranslation(global::DalvoRo.Modules.Localization.GalriBexLanguage language, Dictionary<string, string> table)
    {
        Language = language;
        _table = table;
    }

    /// <summary>Rewrites a rich-text document, translating every
    /// translatable run in place and leaving tags, digits, punctuation
    /// and untranslated text verbatim.</summary>
    private string TranslateDocument(string source)
    {
        var table = _table;
        if (table == null || table.Count == 0) return source;

        // The spare capacity is for translations that run longer than the source.
        var sb = new System.Text.StringBuilder(source.Length + 24);
        int copyStart = 0;
        int cursor = 0;
        while (cursor < source.Length)
        {
            // A rich-text tag is only honoured when it reads like one; a
            // bare numeric entry "<0 (FACTION BALANCE MODE), ..." must
            // fall through so its run still translates.
            if (source[cursor] == '<')
            {
                // IndexOf starts after the '<', so any '>' it finds lies past cursor. The check
                // only rejects -1, which is an unclosed '<' that stays plain text.
                int close = source.IndexOf('>', cursor + 1);
                if (close > cursor && IsRichTextTag(source, cursor, close))
                {
                    // Pending plain text is flushed before the tag, so no run ever spans a tag.
                    AppendTranslatedRun(sb, source.Substring(copyStart, cursor - copyStart), table);
                    sb.Append(source, cursor, close - cursor + 1);
                    cursor = close + 1;
                    copyStart = cursor;
                    continue;
                }
            }
            cursor++;
        }
        AppendTranslatedRun(sb, source.Substring(copyStart), table);
        return sb.ToString();
    }

    /// <summary>Tags we author and frozen rows carry: "&lt;b&gt;",
    /// "&lt;color=#FFD36A&gt;", "&lt;/color&gt;", "&lt;#FFB86C&gt;".</summary>
    private bool IsRichTextTag(string source, int open, int close)
    {
        int contentLength = close - open - 1;
        // The content must be 1 to 64 characters long, so "<>" is not a tag.
        if (contentLength <= 0 || contentLength > 64) return false;   // "<-56 to 100..." and similar
        char first = source[open + 1];
        // "<3 players>" fails here because '3' is not a letter, '/' or '#'.
        if (first != '/' && !char.IsLetter(first) && first != '#') return false;
        // A crossing '<' means this '<' opened an unclosed tag.
        for (int i = open + 1; i < close; i++)
            if (source[i] == '<') return false;
        return true;
    }

    /// <summary>Translates one stretch of plain text. Outer whitespace
    /// passes through verbatim; the core between it is translated.</summary>
    private void AppendTranslatedRun(System.Text.StringBuilder sb, string run, Dictionary<string, string> table)
    {
        if (run.Length == 0) return;
        int first = 0;
        while (first < run.Length && char.IsWhiteSpace(run[first])) first++;
        // A run made only of whitespace is copied unchanged.
        if (first == run.Length) { sb.Append(run); return; }
        int last = run.Length;
        while (last > first && char.IsWhiteSpace(run[last - 1])) last--;
        sb.Append(run, 0, first);
        // Example: "  Ready Room " keeps its two leading spaces and its one trailing space, and
        // only "Ready Room" is looked up.
        AppendTranslatedCore(sb, run.Substring(first, last - first), table, splitOnSeparators: true);
        sb.Append(run, last, run.Length - last);
    }

    /// <summary>Exact chunk lookup, then separator splitting, then
    /// phrase substitution.</summary>
    private void AppendTranslatedCore(System.Text.StringBuilder sb, string core, Dictionary<string, string> table, bool splitOnSeparators)
    {
        // The whole core is tried first, so a catalog row that itself contains ": " or " / " wins
        // over splitting.
        if (TryLookup(core, table, out var whole)) { sb.Append(whole); return; }
        if (splitOnSeparators && TrySplitOnSeparator(sb, core, table)) return;
        AppendPhraseSubstituted(sb, core, table);
    }

    /// <summary>If the core contains a separator, translates each segment
    /// independently and rejoins using the separator that actually
    /// appeared in the source. Returns false when no separator is present
    /// so the caller falls through to phrase substitution.</summary>
    private bool TrySplitOnSeparator(System.Text.StringBuilder sb, string core, Dictionary<string, string> table)
    {
        int segmentStart = 0;
        bool sawSeparator = false;
        int index = 0;
        while (index < core.Length)
        {
            string? sep = MatchSeparator(core, index);
            if (sep == null) { index++; continue; }
            sawSeparator = true;
            // Each segment goes back through AppendTranslatedRun and is strictly shorter than the
            // core, so the recursion ends. A segment can be empty, for example when ", " opens the
            // core.
            AppendChunk(sb, core.Substring(segmentStart, index - segmentStart), table);
            sb.Append(sep);
            index += sep.Length;
            segmentStart = index;
        }
        // Nothing has been appended when this returns false, so the caller can still emit the
        // whole core another way.
        if (!sawSeparator) return false;
        AppendChunk(sb, core.Substring(segmentStart), table);
        return true;
    }

    /// <summary>Translates a single chunk. Empty chunks pass through.</summary>
    private void AppendChunk(System.Text.StringBuilder sb, string chunk, Dictionary<string, string> table)
    {
        if (chunk.Length == 0) return;
        AppendTranslatedRun(sb, chunk, table);
    }

    /// <summary>Returns the separator at <paramref name="index"/>,
    /// or null. Longer variants come first so "  •  " wins over " • ".</summary>
    private string? MatchSeparator(string core, int index)
    {
        // The first match in array order wins, so a longer variant must stay ahead of any shorter
        // variant it contains.
        for (int variant = 0; variant < Separators.Length; variant++)
        {
            string separator = Separators[variant];
            if (index + separator.Length > core.Length) continue;
            if (string.CompareOrdinal(core, index, separator, 0, separator.Length) == 0)
                return separator;
        }
        return null;
    }

    /// <summary>Longest-first phrase (run) substitution.</summary>
    private void AppendPhraseSubstituted(System.Text.StringBuilder sb, string chunk, Dictionary<string, string> table)
    {
        var words = SplitWords(chunk);
        // A chunk with no letters, such as "12/40", is copied verbatim.
        if (words.Count == 0) { sb.Append(chunk); return; }
        int emitted = 0;
        int index = 0;
        while (index < words.Count)
        {
            // A candidate has at most MaxPhraseWords words. Longer rows only translate through
            // whole-run or segment lookup.
            int maxRun = Math.Min(MaxPhraseWords, words.Count - index);
            bool matched = false;
            // Example: in "Respawn Delay 15", the run "Respawn Delay" is tried before "Respawn"
            // alone. A candidate includes everything between its words, digits included, so "Grid
            // 3 North" matches only as that whole row.
            for (int run = maxRun; run >= 1; run--)
            {
                int start = words[index].Start;
                int end = words[index + run - 1].End;
                string candidate = chunk.Substring(start, end - start);
                bool substitutable = IsSubstitutable(candidate, run, words.Count);
                if (substitutable && TryLookup(candidate, table, out var translated))
                {
                    // Text between matches, including unmatched words, is copied verbatim.
                    sb.Append(chunk, emitted, start - emitted);
                    sb.Append(translated);
                    emitted = end;
                    index += run;
                    matched = true;
                    break;
                }
            }
            if (!matched) index++;
        }
        sb.Append(chunk, emitted, chunk.Length - emitted);
    }

    /// <summary>A word is a maximal run of letters, with apostrophes
    /// allowed inside or at the following boundary ("Player's",
    /// "team's"). Digits and symbols are never word characters, so
    /// "Eligible/Total" splits into "Eligible" and "Total" (joined by
    /// "/" verbatim) and "Grid 3" keeps its number.</summary>
    private System.Collections.Generic.List<WordSpan> SplitWords(string chunk)
    {
        var words = new System.Collections.Generic.List<WordSpan>();
        int index = 0;
        while (index < chunk.Length)
        {
            // A word must start with a letter, so a leading apostrophe stays outside it.
            if (!char.IsLetter(chunk[index])) { index++; continue; }
            int start = index;
            while (index < chunk.Length && (char.IsLetter(chunk[index]) || chunk[index] == '\'' || chunk[index] == '\u2019')) index++;
            words.Add(new WordSpan(start, index));
        }
        return words;
    }

    /// <summary>Catalog lookup with trailing-punctuation tolerance.</summary>
    private bool TryLookup(string source, Dictionary<string, string> table, out string translated)
    {
        translated = null!;
        if (string.IsNullOrEmpty(source)) return false;
        string key = Normalize(source);
        if (key.Length == 0) return false;
        if (table.TryGetValue(key, out var exact)) { translated = ApplyCasing(source, exact); return true; }
        int end = key.Length;
        while (end > 0 && IsTrailingPunctuation(key[end - 1])) end--;
        // If nothing was stripped, the exact lookup has already failed. If everything was
        // stripped, no words are left to look up. Example: "Ready:" misses, "ready" hits, and the
        // colon is re-appended after the translation.
        if (end == key.Length || end == 0) return false;
        if (!table.TryGetValue(key.Substring(0, end), out var bare)) return false;
        int sourceEnd = source.Length;
        while (sourceEnd > 0 && IsTrailingPunctuation(source[sourceEnd - 1])) sourceEnd--;
        translated = ApplyCasing(source.Substring(0, sourceEnd), bare) + source.Substring(sourceEnd);
        return true;
    }

    /// <summary>Punctuation a quick row may carry after its words: a
    /// header colon, sentence-final dot/comma, or a question/exclamation
    /// mark. These are stripped to find the exact row, then re-added
    /// after the translated words.</summary>
    private bool IsTrailingPunctuation(char c)
    {
        return c == ':' || c == ';' || c == '.' || c == ',' || c == '!' || c == '?';
    }

    /// <summary>Case- and whitespace-insensitive key: lower-case, single
    /// spaces.</summary>
    public static string Normalize(string source)
    {
        // Example: "  Ready   ROOM\t" becomes "ready room". Leading and trailing whitespace is
        // dropped, and each inner run of whitespace collapses to one space.
        var sb = new System.Text.StringBuilder(source.Length);
        bool pendingSpace = false;
        bool started = false;
        for (int index = 0; index < source.Length; index++)
        {
            char c = source[index];
            if (char.IsWhiteSpace(c))
            {
                if (started) pendingSpace = true;
                continue;
            }
            if (pendingSpace)
            {
                sb.Append(' ');
                pendingSpace = false;
            }
            sb.Append(char.ToLowerInvariant(c));
            started = true;
        }
        return sb.ToString();
    }

    private string ApplyCasing(string source, string translated)
    {
        // In English, a source that is not all caps returns its own text, so the authored casing
        // survives.
        if (Language == global::DalvoRo.Modules.Localization.GalriBexLanguage.English && !IsAllCaps(source)) return source;
        // An all-caps source takes the catalog text as stored, without upper-casing it.
        if (IsAllCaps(source)) return translated;
        // An all-lower-case source lowers the translation, except in German, which keeps the
        // catalog casing.
        if (Language != global::DalvoRo.Modules.Localization.GalriBexLanguage.German && HasLetter(source) && !HasUpper(source)) return translated.ToLowerInvariant();
        return translated;
    }

    private bool HasLetter(string source)
    {
        foreach (var character in source) if (char.IsLetter(character)) return true;
        return false;
    }
    private bool HasUpper(string source)
    {
        foreach (var character in source) if (char.IsUpper(character)) return true;
        return false;
    }

    private bool IsAllCaps(string source)
    {
        bool sawWord = false, sawLetters = false;
        int index = 0;
        while (index < source.Length)
        {
            if (!char.IsLetter(source[index])) { index++; continue; }
            sawLetters = true;
            int start = index;
            bool mixedWord = false;
            while (index < source.Length && char.IsLetter(source[index]))
            {
                if (char.IsLower(source[index])) mixedWord = true;
                index++;
            }
            // Only words of two or more letters decide. Example: "GRID a" counts as all caps,
            // while "Grid A" does not.
            if (index - start >= 2)
            {
                sawWord = true;
                if (mixedWord) return false;
            }
        }
        // With no word of two letters, the source counts as all caps only if it has letters and
        // none are lower case. So "A" is all caps, and "a" and "3" are not.
        return sawWord || (sawLetters && !HasLower(source));
    }

    private bool HasLower(string source)
    {
        foreach (var character in source) if (char.IsLower(character)) return true;
        return false;
    }

    /// <summary>Multi-word phrases always qualify; a single word
    /// qualifies when it is the whole chunk or at least four characters
    /// long.</summary>
    private bool IsSubstitutable(string candidate, int wordCount, int chunkWordCount)
    {
        if (wordCount > 1) return true;
        // Example: in "Set to ON" the lone "ON" is never looked up, but a chunk that is just "ON"
        // is.
        return chunkWordCount == 1 || candidate.Length >= 4;
    }

    private static class CatalogData
    {
        /// <summary>
        /// The tables are built once and shared by every Translate call.
        /// </summary>
        internal static readonly Dictionary<string, string>[] Tables = CreateTables();
    }

    /// <summary>A span is the half-open character range [Start, End) of
    /// one run.</summary>
    private readonly struct WordSpan
    {
        internal WordSpan(int start, int end) { Start = start; End = end; }
        internal int Start { get; }
        internal int End { get; }
    }

    /// <summary>Runs are longest-matching first, and this bounds the
    /// window so a long unknown sentence does not scan from every
    /// start.</summary>
    private const int MaxPhraseWords = 9;
}
}
