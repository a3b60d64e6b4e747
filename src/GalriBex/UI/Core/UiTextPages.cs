/*
 * Splits a message into pages of at most 14 lines, wrapping each line to at most 46 characters
 * after stripping a fixed set of rich-text tags.
 */
using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace GalriBex.UI.Core
{
    public static class UiTextPages
    {
        public static List<string> Split(string message)
        {
            var lines = new List<string>();
            // Removes opening and closing b, i, u, color, size and alpha tags, including forms
            // with values; removing carriage returns makes CRLF split like LF, and a null message
            // counts as empty.
            foreach (string part in Regex.Replace(message ?? "", "</?(?:b|i|u|color|size|alpha)(?:=[^>]*)?>", "", RegexOptions.IgnoreCase).Replace("\r", "").Split('\n'))
            {
                string remainder = part;
                while (remainder.Length > 46)
                {
                    // The search runs back from index 46 over indexes 46 to 1. For a 60-char line
                    // with its last space in that range at 40, the first line is 40 chars and the
                    // remainder, trimmed, is 19 chars. If there is no space, or the space falls
                    // before index 12, the cut is a hard one at 46.
                    int cut = remainder.LastIndexOf(' ', 46, 46);
                    if (cut < 12) cut = 46;
                    // Moves the cut back one place so a surrogate pair isn't split across lines.
                    if (char.IsHighSurrogate(remainder[cut - 1])) cut--;
                    lines.Add(remainder.Substring(0, cut));
                    remainder = remainder.Substring(cut).TrimStart();
                }
                lines.Add(remainder);
            }
            var pages = new List<string>();
            // Even an empty message yields one empty line and therefore one page.
            for (int page = 0; page < lines.Count; page += 14)
                pages.Add(string.Join('\n', lines.GetRange(page, Math.Min(14, lines.Count - page))));
            return pages;
        }
    }
}
