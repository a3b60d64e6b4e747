/*
 * Maps a hit to a cloth damage strength using a fixed table whose first six rows cover bullets and
 * whose last six cover explosions. Resolve scans only the half chosen by the explosion flag. It
 * runs three passes in order: identity-text tokens, then exact weapon names, then exact ammo
 * names. It returns the first matching row and otherwise the last row of that half. Row order
 * therefore sets the priority within each pass.
 */
namespace DalvoRo.Modules.Milsim;

internal static class ClothStrengthTable
{
    internal static float Resolve(bool explosion,string identity,string weapon="",string ammo="",bool pellets=false)
    {
        // When explosion is true, rows 6–11 are scanned and row 11 is the fallback; otherwise rows
        // 0–5 are scanned and row 5 is the fallback, and both fallbacks give 1.
        int first=explosion?6:0,last=explosion?Rows.Length:6;
        // A pellet hit outside an explosion takes the first row's 0.3 before any text is read.
        if(!explosion&&pellets)return Rows[0].Strength;
        // Lowercasing and turning underscores and hyphens into spaces lets "AK_5-45" become "ak 5
        // 45" and match the token "5 45".
        string text=(identity??"").ToLowerInvariant().Replace('_',' ').Replace('-',' ');
        for(int i=first;i<last;i++) foreach(string token in Rows[i].Tokens) if(Matches(text,token))return Rows[i].Strength;
        // Weapon and ammo names compare case-sensitively, and rows with an empty Ammo are skipped,
        // so an empty ammo argument falls through to the fallback.
        for(int i=first;i<last;i++) foreach(string w in Rows[i].Weapons) if(w==weapon)return Rows[i].Strength;
        for(int i=first;i<last;i++) if(Rows[i].Ammo.Length>0&&Rows[i].Ammo==ammo)return Rows[i].Strength;
        return Rows[last-1].Strength;
    }

    private static bool Matches(string text,string token)
    {
        // Only tokens made entirely of digits need word boundaries; any other token, such as
        // "12.7", matches as a plain substring.
        bool numeric=true;foreach(char c in token)if(!char.IsDigit(c)){numeric=false;break;}
        if(!numeric)return text.Contains(token);
        for(int at=0;at<text.Length;)
        {
            int i=text.IndexOf(token,at,StringComparison.Ordinal); if(i<0)return false;
            // A digit token may be followed directly by "mm" or "win", so "308win" and "120mm"
            // match while "1308" does not.
            int j=i+token.Length; bool before=i==0||!char.IsLetterOrDigit(text[i-1]),after=j==text.Length||!char.IsLetterOrDigit(text[j])||text.IndexOf("mm",j,StringComparison.Ordinal)==j||text.IndexOf("win",j,StringComparison.Ordinal)==j;
            // Searching resumes one character past each rejected hit, so in "x120 120" the first
            // occurrence fails on its leading letter and the second matches.
            if(before&&after)return true; at=i+1;
        }
        return false;
    }

    /// <summary>
    /// Kind is a readable label, and Strength is the value Resolve returns.
    /// </summary>
    internal sealed record Row(string Kind,float Strength,string[] Tokens,string[] Weapons,string Ammo="");

    internal static readonly Row[] Rows=
    {
        new("pellet", 0.3f, new[]{"buckshot","pellet"}, new[]{"Shotgun"}),
        new("heavy bullet", 2f, new[]{"12.7","12 7","50bmg","50 bmg","barrett","m107","m82"}, Array.Empty<string>()),
        new("full power bullet", 1.5f, new[]{"7.62x54","7 62x54","7.62x51","7 62x51","308","pkm","m240","m60"}, new[]{"HeavyRifle","SniperRifle"},"Heavy"),
        new("intermediate bullet", 1f, new[]{"5.45","5 45","5.56","5 56","7.62x39","7 62x39"}, new[]{"Rifle","MachineGun"},"Medium"),
        new("pistol bullet", 0.5f, new[]{"9mm","9 mm","9x19","9x18","45acp","45 acp","pistol"}, new[]{"Handgun","SubmachineGun"},"Light"),
        new("unknown bullet", 1f, Array.Empty<string>(), Array.Empty<string>()),
        new("bomb", 8f, new[]{"fab","glide bomb","glidebomb"}, Array.Empty<string>()),
        new("heavy shell", 6f, new[]{"152","155"}, Array.Empty<string>()),
        new("120mm mortar", 4f, new[]{"120"}, Array.Empty<string>()),
        new("82mm mortar", 3f, new[]{"82mm","82 mm","mortar82","mortar 82"}, Array.Empty<string>()),
        new("launcher grenade", 2f, new[]{"vog","40mm","40 mm","m203","m320","gp25","gp 25"}, new[]{"GrenadeLauncher","AntiTankLauncher"}),
        new("grenade / FPV / unknown blast", 1f, Array.Empty<string>(), Array.Empty<string>())
    };
}
