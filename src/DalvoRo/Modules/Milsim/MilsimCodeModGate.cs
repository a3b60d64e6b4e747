using System.Security.Cryptography;
using System.Text;
using MelonLoader;
using DalvoRo.Modules.Diagnostics;

namespace DalvoRo.Modules.Milsim
{
    /// <summary>
    /// Reports which other code mods run beside GalriBex. Mods GalriBex itself depends on (the
    /// assemblies it references) are part of its install and are not counted. The state, a
    /// signature of the list and a short details line go out with presence, so the host sees
    /// each player's code mods; the gate only reports, it blocks nothing.
    /// </summary>
    internal static class MilsimCodeModGate
    {
        private const float RefreshSeconds = 5f;
        private static float _nextRefreshAt;
        private static List<string> _others = new List<string>();

        /// <summary>CLEAN, MODDED, or UNKNOWN when the mod list could not be read.</summary>
        internal static string State { get; private set; } = "UNKNOWN";
        /// <summary>"none", or a hash of the other code mods' names and versions.</summary>
        internal static string StatusSignature { get; private set; } = "none";
        internal static string DetailsLine { get; private set; } = "";
        internal static bool IsClean => State == "CLEAN";

        internal static void Init() => Refresh(true);

        internal static void OnSceneReady() => Refresh(true);

        internal static void Update() => Refresh(false);

        internal static string GetStatusLine()
        {
            if (IsClean) return "Code Mod Gate CLEAN";
            if (State == "UNKNOWN") return "Code Mod Gate NOTICE · mod list unavailable";
            return $"Code Mod Gate NOTICE · {_others.Count} other code mod(s): {string.Join(", ", _others.Take(3))}" +
                   (_others.Count > 3 ? ", …" : "");
        }

        private static void Refresh(bool force)
        {
            if (!force && GalriBexClock.Now < _nextRefreshAt) return;
            _nextRefreshAt = GalriBexClock.Now + RefreshSeconds;
            List<string> others;
            try
            {
                var own = typeof(MilsimCodeModGate).Assembly;
                var dependencies = new HashSet<string>(
                    own.GetReferencedAssemblies().Select(name => name.Name), StringComparer.OrdinalIgnoreCase);
                others = new List<string>();
                foreach (MelonMod melon in MelonMod.RegisteredMelons.ToArray())
                {
                    if (melon == null || !melon.Registered) continue;
                    var assembly = melon.GetType().Assembly;
                    if (assembly == own || dependencies.Contains(assembly.GetName().Name)) continue;
                    string name = melon.Info?.Name;
                    if (string.IsNullOrWhiteSpace(name)) name = melon.GetType().FullName ?? "unknown";
                    others.Add(name.Trim() + "@" + (melon.Info?.Version ?? "").Trim());
                }
                others.Sort(StringComparer.OrdinalIgnoreCase);
            }
            catch (Exception ex)
            {
                if (State != "UNKNOWN")
                    DiagnosticLog.Warning("Milsim", "code_mod_gate.scan", "CODE_MOD_LIST_UNAVAILABLE", ex.Message);
                State = "UNKNOWN";
                StatusSignature = "none";
                DetailsLine = "mod list unavailable";
                _others = new List<string>();
                return;
            }

            string state = others.Count == 0 ? "CLEAN" : "MODDED";
            string signature = others.Count == 0 ? "none" : Hash(string.Join("\n", others));
            if (state == State && signature == StatusSignature) return;
            _others = others;
            State = state;
            StatusSignature = signature;
            DetailsLine = others.Count == 0 ? "no other code mods" : $"{others.Count} other code mod(s)";
            DiagnosticsTelemetry.Event("milsim", "code_mod_gate", others.Count == 0 ? "info" : "warning",
                others.Count == 0 ? "no other code mods" : string.Join(", ", others));
        }

        private static string Hash(string text)
        {
            using SHA256 sha = SHA256.Create();
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(text));
            return "sha256:" + Convert.ToHexString(hash).ToLowerInvariant();
        }
    }
}
