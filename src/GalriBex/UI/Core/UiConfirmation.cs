namespace GalriBex.UI.Core;

using System;
using System.Globalization;
using System.Text.RegularExpressions;

/// <summary>
/// Destructive-action confirmation presentation. A destructive button is specified once as
/// <c>Confirm(action)</c>; this supplies the shared, self-explanatory copy and the countdown
/// that renderers display. Compact surfaces show only the countdown, without the action
/// name or the instruction.
/// </summary>
public static class UiConfirmation
{
    public const float WindowSeconds = 4f;
    public const string Instruction = "Press this button again.";

    public static string Label(string action, float remainingSeconds, bool compact = false)
    {
        // Rounds up, then clamps to 1..4 to match WindowSeconds. For example, 3.2 shows "4s", and
        // 0.1 or a negative value shows "1s", so "0s" never appears.
        int seconds = Math.Max(1, Math.Min(4, (int)Math.Ceiling(remainingSeconds)));
        // Rich-text tags and newlines are removed so the action fits on one label line. For
        // example, "<b>Reset\nMatch</b>" becomes "RESET MATCH".
        string plain = Regex.Replace(action ?? "", "<[^>]+>", string.Empty).Replace("\n", " ").Trim();
        return "CONFIRM" + (compact || plain.Length == 0 ? "" : " " + plain.ToUpperInvariant()) +
            " · " + seconds.ToString(CultureInfo.InvariantCulture) + "s";
    }

    public static string ButtonText(string action, float remainingSeconds, bool compact = false)
    {
        // Compact surfaces also drop the instruction line.
        return Label(action, remainingSeconds, compact) + (compact ? "" : "\n<size=65%>" + Instruction + "</size>");
    }
}
