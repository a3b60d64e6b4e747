/*
 * Writes a fixed ASCII-art banner to a MelonLoader logger line by line in dark yellow. It then
 * writes a version line built from the assembly that declares Core, and one closing text line.
 */
using MelonLoader;

namespace DalvoRo.Modules;

internal static class ConsoleBranding
{
    /// <summary>
    /// Verbatim literal that begins and ends with a line break, so the first and last lines Print
    /// emits are empty.
    /// </summary>
    private const string Artwork = @"
                 SSSSSSSS     S
             SSSSS      SSSS SS
            SSS            SSSS
           SSS               SS
          SSSS               SS
          SSSSS               S
          SSSSSS     BBBBBBBBBBBBBBBB
           SSSSSSS      BBBB       BBBBB
            SSSSSSSSSS  BBBB         BBBB
              SSSSSSSSSSSSSB          BBBB
                  SSSSSSSSSSSS        BBBB
                       SSSSSSSS       BBBB
                        BBSSSSSS     BBBB
                        BBBBSSSSSBBBBBB
          S             BBBBBSSSSBBBBBBBB
         SS             BBBBSSSSS     BBBBB
         SSS            BBBBSSSS        BBBB
         SSSSS          BBSSSSS         BBBB
         SS  SSSSSSSSSSSSSSSS           BBBBB
                   SSSSSBBBB            BBBB
                        BBBB           BBBB
                        BBBB         BBBB
                     BBBBBBBBBBBBBBBBB

 SSS  PPPP  EEEEE  CCCC TTTTT RRRR  U   U M   M BBBB
S   S P   P E     C       T   R   R U   U MM MM B   B
S     P   P E     C       T   R   R U   U M M M B   B
 SSS  PPPP  EEEE  C       T   RRRR  U   U M   M BBBB
    S P     E     C       T   R R   U   U M   M B   B
S   S P     E     C       T   R  R  U   U M   M B   B
 SSS  P     EEEEE  CCCC   T   R   R  UUU  M   M BBBB
";

    internal static void Print(MelonLogger.Instance logger)
    {
        // Splitting on '\n' and trimming a trailing '\r' gives the same lines whether the source
        // was saved with LF or CRLF line endings.
        foreach (var line in Artwork.Split('\n'))
            logger.Msg(ConsoleColor.DarkYellow, line.TrimEnd('\r'));

        var version = typeof(Core).Assembly.GetName().Version?.ToString(3) ?? "";
        logger.Msg(ConsoleColor.DarkYellow, $"               MILSIM SYSTEM  v{version}");
        logger.Msg(ConsoleColor.DarkYellow, "                    galribex.org");
    }
}
