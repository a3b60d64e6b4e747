namespace DalvoRo.Modules.Developer
{
    /// <summary>
    /// A 3D development rendering language: the channel colors used for the bullet corridor, the
    /// impact source, performance ramps, grid, and body rig. Drawing code asks the palette for a
    /// color rather than hard-coding one, so a different rendering language can be selected without
    /// changing any drawing logic.
    /// </summary>
    internal readonly struct DeveloperPalette
    {
        internal readonly string Name;
        internal readonly UnityEngine.Color Trace, Impact, Hot, Warm, Cool, Grid, Rig, Text;

        /// <summary>
        /// Every palette below passes its colors by position, so changing this parameter order
        /// would silently move colors onto the wrong channels.
        /// </summary>
        internal DeveloperPalette(string name, UnityEngine.Color trace, UnityEngine.Color impact,
            UnityEngine.Color hot, UnityEngine.Color warm, UnityEngine.Color cool,
            UnityEngine.Color grid, UnityEngine.Color rig, UnityEngine.Color text)
        {
            Name = name; Trace = trace; Impact = impact;
            Hot = hot; Warm = warm; Cool = cool; Grid = grid; Rig = rig; Text = text;
        }
    }

    /// <summary>
    /// Each palette is built once and Get returns it by value, so callers receive their own copy of
    /// the struct.
    /// </summary>
    internal static class DeveloperPalettes
    {
        // All five languages share one channel catalog so the tuning stays comparable; each
        // language reinterprets the channels through its own hues rather than changing meaning.
        private static readonly DeveloperPalette Spectrum = new DeveloperPalette("SPECTRUM",
            new UnityEngine.Color(0.25f, 0.88f, 1f, 0.96f),     // trace: hologram cyan
            new UnityEngine.Color(1f, 0.82f, 0.22f, 0.96f),     // impact: gold source
            new UnityEngine.Color(1f, 0.16f, 0.12f, 0.98f),     // hot: red
            new UnityEngine.Color(1f, 0.55f, 0.12f, 0.94f),     // warm: orange
            new UnityEngine.Color(0.18f, 0.9f, 1f, 0.88f),      // cool: electric cyan
            new UnityEngine.Color(0.3f, 0.58f, 0.82f, 0.42f),   // grid: muted slate blue
            new UnityEngine.Color(0.62f, 0.92f, 1f, 0.82f),     // rig: ice
            new UnityEngine.Color(0.96f, 0.98f, 1f, 1f));       // text: near white

        /// <summary>
        /// Uncommented arguments follow the same order as Spectrum: trace, impact, hot, warm, cool,
        /// grid, rig, text.
        /// </summary>
        private static readonly DeveloperPalette Blueprint = new DeveloperPalette("BLUEPRINT",
            new UnityEngine.Color(0.62f, 0.84f, 1f, 0.96f),
            new UnityEngine.Color(1f, 1f, 1f, 0.96f),
            new UnityEngine.Color(1f, 0.4f, 0.52f, 0.96f),      // hot: drafting crimson
            new UnityEngine.Color(0.8f, 0.86f, 1f, 0.92f),
            new UnityEngine.Color(0.42f, 0.66f, 1f, 0.88f),
            new UnityEngine.Color(0.34f, 0.52f, 0.92f, 0.46f),  // grid: blue graph paper
            new UnityEngine.Color(0.78f, 0.9f, 1f, 0.84f),
            new UnityEngine.Color(0.9f, 0.95f, 1f, 1f));

        private static readonly DeveloperPalette Thermal = new DeveloperPalette("THERMAL",
            new UnityEngine.Color(1f, 0.74f, 0.16f, 0.96f),     // trace: amber fins
            new UnityEngine.Color(1f, 0.98f, 0.72f, 0.96f),     // impact: white core
            new UnityEngine.Color(1f, 0.2f, 0.06f, 0.98f),      // hot: red
            new UnityEngine.Color(1f, 0.5f, 0.06f, 0.94f),      // warm: safety orange
            new UnityEngine.Color(0.36f, 0.2f, 0.72f, 0.9f),    // cool: cold violet ramp end
            new UnityEngine.Color(0.52f, 0.26f, 0.46f, 0.44f),  // grid: embered magenta
            new UnityEngine.Color(1f, 0.86f, 0.48f, 0.84f),
            new UnityEngine.Color(1f, 0.96f, 0.86f, 1f));

        private static readonly DeveloperPalette Matrix = new DeveloperPalette("MATRIX",
            new UnityEngine.Color(0.32f, 1f, 0.48f, 0.96f),     // trace: phosphor green
            new UnityEngine.Color(0.82f, 1f, 0.6f, 0.96f),
            new UnityEngine.Color(1f, 0.3f, 0.3f, 0.96f),
            new UnityEngine.Color(0.86f, 1f, 0.3f, 0.94f),
            new UnityEngine.Color(0.16f, 0.78f, 0.54f, 0.88f),  // cool: deep green
            new UnityEngine.Color(0.14f, 0.58f, 0.3f, 0.48f),
            new UnityEngine.Color(0.52f, 1f, 0.66f, 0.84f),
            new UnityEngine.Color(0.8f, 1f, 0.84f, 1f));

        private static readonly DeveloperPalette Mono = new DeveloperPalette("MONO",
            new UnityEngine.Color(0.94f, 0.94f, 0.96f, 0.96f),
            new UnityEngine.Color(1f, 1f, 1f, 0.98f),
            new UnityEngine.Color(0.36f, 0.36f, 0.38f, 0.96f),  // hot recedes: density over color
            new UnityEngine.Color(0.66f, 0.66f, 0.68f, 0.94f),
            new UnityEngine.Color(0.82f, 0.82f, 0.86f, 0.88f),
            new UnityEngine.Color(0.52f, 0.52f, 0.56f, 0.4f),
            new UnityEngine.Color(0.88f, 0.88f, 0.92f, 0.84f),
            new UnityEngine.Color(1f, 1f, 1f, 1f));

        internal static DeveloperPalette Get(DeveloperPaletteId id)
        {
            switch (id)
            {
                case DeveloperPaletteId.Blueprint: return Blueprint;
                case DeveloperPaletteId.Thermal: return Thermal;
                case DeveloperPaletteId.Matrix: return Matrix;
                case DeveloperPaletteId.Mono: return Mono;
                // Spectrum and any id not listed above, including values outside the enum, fall
                // back to Spectrum.
                default: return Spectrum;
            }
        }

        internal static DeveloperPaletteId Next(DeveloperPaletteId id)
        {
            switch (id)
            {
                case DeveloperPaletteId.Spectrum: return DeveloperPaletteId.Blueprint;
                case DeveloperPaletteId.Blueprint: return DeveloperPaletteId.Thermal;
                case DeveloperPaletteId.Thermal: return DeveloperPaletteId.Matrix;
                case DeveloperPaletteId.Matrix: return DeveloperPaletteId.Mono;
                // Mono and any unlisted id wrap to Spectrum, so repeated calls always cycle
                // Spectrum, Blueprint, Thermal, Matrix, Mono. A new palette has to be added to
                // both this switch and Get.
                default: return DeveloperPaletteId.Spectrum;
            }
        }

        // Warm shading along a t in [0, 1]: cool at the origin, hot toward the far end.
        internal static UnityEngine.Color Ramp(in DeveloperPalette palette, float t)
        {
            // Clamping first keeps any t outside [0, 1] pinned to the Cool or Hot end instead of
            // extrapolating past them.
            t = UnityEngine.Mathf.Clamp01(t);
            // The ramp is two half-ramps meeting at Warm. At t = 0.25 the color is halfway from
            // Cool to Warm; at exactly 0.5 it is Warm; at t = 0.75 it is halfway from Warm to Hot.
            return t < 0.5f
                ? UnityEngine.Color.Lerp(palette.Cool, palette.Warm, t * 2f)
                : UnityEngine.Color.Lerp(palette.Warm, palette.Hot, (t - 0.5f) * 2f);
        }
    }
}
