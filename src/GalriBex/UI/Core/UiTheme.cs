/*
 * Holds the interface's colors, its design size and its page transition times. TeamColor maps a
 * team to its marker color. Tokens lists every color under a stable name in a fixed order.
 */
using System.Collections.Generic;

namespace GalriBex.UI.Core;

/// <summary>
/// Visual tokens. Values are sRGB floats 0..1.
/// </summary>
public static class UiTheme
{
    // ---- Panel (pixel-panel) ----
    public static readonly UiColor Orange = new UiColor(0.914f, 0.635f, 0.231f, 1f);
    /// <summary>
    /// PanelDark is the darkest panel tone, with Coffee one step lighter.
    /// </summary>
    public static readonly UiColor PanelDark = new UiColor(0.043f, 0.055f, 0.067f, 1f);
    public static readonly UiColor Coffee = new UiColor(0.078f, 0.098f, 0.118f, 1f);
    /// <summary>
    /// ButtonBrown has the same values as SurfaceGray. ButtonBrownHot is the slightly lighter hover
    /// tone.
    /// </summary>
    public static readonly UiColor ButtonBrown = new UiColor(0.106f, 0.133f, 0.157f, 1f);
    public static readonly UiColor ButtonBrownHot = new UiColor(0.137f, 0.169f, 0.196f, 1f);

    // ---- Flat single-world surfaces ----
    public static readonly UiColor SurfaceGray = new UiColor(0.106f, 0.133f, 0.157f, 1f);
    /// <summary>
    /// OutlineGray is also the TeamColor fallback.
    /// </summary>
    public static readonly UiColor OutlineGray = new UiColor(0.188f, 0.224f, 0.251f, 1f);

    // ---- Flat single-world text ----
    public static readonly UiColor TextWhite = new UiColor(0.949f, 0.961f, 0.965f, 1f);
    /// <summary>
    /// TextDim is the muted grey beside TextWhite.
    /// </summary>
    public static readonly UiColor TextDim = new UiColor(0.659f, 0.694f, 0.718f, 1f);
    /// <summary>
    /// TextBlack is a near-black text tone.
    /// </summary>
    public static readonly UiColor TextBlack = new UiColor(0.09f, 0.067f, 0.035f, 1f);

    // ---- Status ----
    public static readonly UiColor ToggleOn = new UiColor(0.333f, 0.745f, 0.541f, 1f);
    /// <summary>
    /// HealthGood has the same values as ToggleOn.
    /// </summary>
    public static readonly UiColor HealthGood = new UiColor(0.333f, 0.745f, 0.541f, 1f);
    /// <summary>
    /// HealthWarn is a yellow-orange.
    /// </summary>
    public static readonly UiColor HealthWarn = new UiColor(0.886f, 0.714f, 0.353f, 1f);
    /// <summary>
    /// HealthCrit and HealthBleed share the same red.
    /// </summary>
    public static readonly UiColor HealthCrit = new UiColor(0.843f, 0.396f, 0.396f, 1f);
    public static readonly UiColor HealthBleed = new UiColor(0.843f, 0.396f, 0.396f, 1f);
    /// <summary>
    /// HealthUnknown is a neutral grey.
    /// </summary>
    public static readonly UiColor HealthUnknown = new UiColor(0.357f, 0.396f, 0.42f, 1f);

    // ---- Team marker palette ----
    public static readonly UiColor Team1 = new UiColor(0.357f, 0.588f, 0.855f, 1f);
    /// <summary>
    /// Team2 is a red tone, distinct from the health reds.
    /// </summary>
    public static readonly UiColor Team2 = new UiColor(0.855f, 0.404f, 0.365f, 1f);
    /// <summary>
    /// Team3 is a green.
    /// </summary>
    public static readonly UiColor Team3 = new UiColor(0.549f, 0.784f, 0.427f, 1f);
    /// <summary>
    /// Team4 is a violet.
    /// </summary>
    public static readonly UiColor Team4 = new UiColor(0.792f, 0.588f, 0.855f, 1f);

    /// <summary>
    /// Any value other than Team1 to Team4 falls to the default arm.
    /// </summary>
    public static UiColor TeamColor(UiTeam team)
    {
        // The switch returns the shared static instances.
        return team switch
        {
            UiTeam.Team1 => Team1,
            UiTeam.Team2 => Team2,
            UiTeam.Team3 => Team3,
            UiTeam.Team4 => Team4,
            _ => OutlineGray, // Unassigned wears the neutral rule color
        };
    }

    /// <summary>Authored panel size.</summary>
    public const float DesignWidth = 620f;

    /// <summary>
    /// The authored panel is portrait, 620 by 780.
    /// </summary>
    public const float DesignHeight = 780f;

    /// <summary>Page transition durations in seconds.</summary>
    public const float PageTransitionForward = 0.16f;

    /// <summary>
    /// Going back is slightly quicker than going forward.
    /// </summary>
    public const float PageTransitionBack = 0.15f;
    /// <summary>
    /// Swapping is the slowest of the three transitions.
    /// </summary>
    public const float PageTransitionSwap = 0.18f;

    /// <summary>Stable token to color map.</summary>
    public static IEnumerable<KeyValuePair<string, UiColor>> Tokens()
    {
        // Names are lowercase and hyphenated. Each call enumerates afresh in this fixed order.
        yield return New("orange", Orange);
        // Each color field appears under exactly one name.
        yield return New("panel-dark", PanelDark);
        yield return New("coffee", Coffee);
        yield return New("button-brown", ButtonBrown);
        yield return New("button-brown-hot", ButtonBrownHot);
        // The surface and outline greys follow the panel tones.
        yield return New("surface-gray", SurfaceGray);
        yield return New("outline-gray", OutlineGray);
        // The three text colors follow.
        yield return New("text-white", TextWhite);
        yield return New("text-dim", TextDim);
        yield return New("text-black", TextBlack);
        // toggle-on is listed separately even though it matches health-good.
        yield return New("toggle-on", ToggleOn);
        // The five health colors come next.
        yield return New("health-good", HealthGood);
        yield return New("health-warn", HealthWarn);
        yield return New("health-crit", HealthCrit);
        yield return New("health-bleed", HealthBleed);
        yield return New("health-unknown", HealthUnknown);
        // The team colors come last, team1 to team4.
        yield return New("team1", Team1);
        yield return New("team2", Team2);
        yield return New("team3", Team3);
        // team4 ends the list of 20 entries.
        yield return New("team4", Team4);
    }

    /// <summary>
    /// New only pairs a name with its color to keep the list above short.
    /// </summary>
    private static KeyValuePair<string, UiColor> New(string name, UiColor color)
    {
        // A new pair is built on every enumeration.
        return new KeyValuePair<string, UiColor>(name, color);
    }
}
