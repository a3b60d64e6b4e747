using UnityEngine;

namespace DalvoRo.Modules.Slings;

// Procedurally woven sling textures: a 64x1024 map made of a per-pattern print multiplied by a
// plain-weave modulation. Every pattern shares the same weave.
internal static class SlingPatterns
{
    internal const int Width = 64;
    internal const int Length = 1024;
    internal const float TileMetres = 0.128f;

    private static Color C(float r, float g, float b) => new(r, g, b, 1f);

    internal static Color32[] Build(int pattern)
    {
        Color32[] p = new Color32[Width * Length];
        for (int y = 0; y < Length; y++)
        {
            for (int x = 0; x < Width; x++)
            {
                // Texel to pattern units: u spans 0 to 31.5 across the strap and v spans 0 to
                // 127.875 along it, so a full length of v is 128 units.
                float u = x * 0.5f;
                float v = y * 0.125f;
                Color rgb = Print(pattern, u, v) * Weave(x, y);
                // Weave can lift a channel by up to about 6.6%, so each channel is clamped to 0..1
                // before the byte conversion.
                p[y * Width + x] = (Color32)new Color(Mathf.Clamp01(rgb.r), Mathf.Clamp01(rgb.g), Mathf.Clamp01(rgb.b), 1f);
            }
        }
        return p;
    }

    // Weave modulation: checkered 2x2 thread cells, alternating weft passes, per-texel fray noise
    // and darkened edges.
    private static float Weave(int x, int y)
    {
        // Integer halving makes 2x2 texel cells; two of every four diagonal cell bands stay full
        // bright and the rest drop to 86%.
        float twillCell = ((x / 2 + y / 2) % 4) < 2 ? 1f : 0.86f;
        float passAlt = (y & 1) == 0 ? 1f : 0.95f;                  // weft passes alternate
        // The hash is per texel, so the fray pattern is identical for every colour pattern.
        uint h = (uint)(x * 73856093 ^ y * 19349663);
        h ^= h >> 13;
        h *= 1540483477u;
        h ^= h >> 15;
        // The low hash byte maps to a brightness change of ±3.5%.
        float fray = 1f + (((h & 0xFFu) / 255f) - 0.5f) * 0.07f;
        // The outer three texels on each side are darkened to 74% and the next two to 88%, so five
        // texels per edge read as the strap border.
        float edge = x < 3 || x > Width - 4 ? 0.74f : (x < 5 || x > Width - 6 ? 0.88f : 1f);
        return 1.03f * twillCell * passAlt * fray * edge;
    }

    // Base print colour for each pattern; shaded patches are layered on top by thresholding
    // seeded noise.
    private static Color Print(int pattern, float x, float y)
    {
        // Within each camouflage case, later threshold tests overwrite earlier ones, so the last
        // matching layer is the one drawn on top.
        switch (pattern)
        {
            // ---- solid colours
            case 0:  // BLACK
                return C(0.200f, 0.205f, 0.215f);
            case 1:  // RANGER GREEN
                return C(0.330f, 0.350f, 0.265f);
            case 2:  // COYOTE
                return C(0.630f, 0.530f, 0.400f);
            case 3:  // OLIVE DRAB
                return C(0.360f, 0.370f, 0.250f);
            case 4:  // DESERT TAN
                return C(0.740f, 0.660f, 0.520f);
            case 5:  // WOLF GREY
                return C(0.450f, 0.460f, 0.470f);

            // ---- camouflage: layered noise patches with hard edges
            case 6:  // SNOW CAMO: light ground, grey patches, dark greyish-green shade
            {
                Color c = C(0.86f, 0.87f, 0.88f);
                if (Fbm(x, y, 16f, 11) > 0.58f) c = C(0.70f, 0.720f, 0.74f);
                if (Fbm(x, y, 8f, 12) > 0.74f) c = C(0.47f, 0.50f, 0.47f);
                return c;
            }
            case 7:  // WOODLAND: soft green ground with brown and dark-green patches and black flecks
            {
                Color c = C(0.43f, 0.46f, 0.31f);                          // soft green base
                if (Fbm(x, y, 16f, 21) > 0.53f) c = C(0.39f, 0.29f, 0.19f);  // brown shade
                if (Fbm(x, y, 16f, 22) > 0.56f) c = C(0.18f, 0.24f, 0.16f);  // dark-green shade
                if (Fbm(x, y, 8f, 23) > 0.70f) c = C(0.09f, 0.09f, 0.08f);   // black fleck
                return c;
            }
            case 8:  // MULTI-TERRAIN: tan ground, brown + olive blooms, dark veins, light tan on top
            {
                Color c = Color.Lerp(C(0.630f, 0.560f, 0.430f), C(0.50f, 0.50f, 0.38f), Fbm(x, y, 32f, 31));
                if (Fbm(x, y, 16f, 32) > 0.60f) c = C(0.46f, 0.36f, 0.25f);   // brown bloom
                if (Fbm(x, y, 16f, 33) > 0.62f) c = C(0.40f, 0.43f, 0.30f);   // olive bloom
                if (Ridge(x, y, 8f, 34) > 0.94f) c = C(0.27f, 0.22f, 0.16f);  // dark vein
                if (Fbm(x, y, 4f, 35) > 0.80f) c = C(0.790f, 0.750f, 0.630f); // light tan
                return c;
            }
            case 9:  // DOT CAMO: olive ground, darker green patches, brown and black dots
            {
                Color c = C(0.50f, 0.52f, 0.37f);
                if (Fbm(x, y, 8f, 41) > 0.62f) c = C(0.38f, 0.42f, 0.28f);
                if (Noise(x, y, 4f, 42) > 0.80f) c = C(0.25f, 0.31f, 0.20f);
                if (Noise(x, y, 4f, 43) > 0.82f) c = C(0.41f, 0.31f, 0.22f);        // brown dot
                if (Noise(x, y, 4f, 44) > 0.88f) c = C(0.10f, 0.10f, 0.09f);        // black dot
                return c;
            }
            case 10:  // DESERT 3-COLOUR: tan ground, darker tan patches, dark-brown patches
            {
                Color c = C(0.770f, 0.670f, 0.510f);
                if (Fbm(x, y, 16f, 51) > 0.50f) c = C(0.630f, 0.510f, 0.370f);
                if (Fbm(x, y, 16f, 52) > 0.63f) c = C(0.49f, 0.39f, 0.28f);
                return c;
            }
            case 11:  // DIGITAL: noise sampled on a coarse grid, so every cell is one flat colour
            {
                // Snapping to 2-unit steps gives flat cells 4 texels wide and 16 texels long,
                // because u advances 0.5 and v 0.125 per texel.
                float cx = Mathf.Floor(x / 2f) * 2f;
                float cy = Mathf.Floor(y / 2f) * 2f;
                Color c = C(0.52f, 0.49f, 0.39f);     // dark-khaki ground
                if (Fbm(cx, cy, 16f, 61) > 0.52f) c = C(0.36f, 0.39f, 0.27f);  // green flat
                if (Fbm(cx, cy, 16f, 62) > 0.58f) c = C(0.31f, 0.26f, 0.19f);  // brown flat
                if (Fbm(cx, cy, 8f, 63) > 0.74f) c = C(0.15f, 0.15f, 0.13f);   // black shade
                return c;
            }
            case 12:  // URBAN: light-grey ground, mid-grey and dark-grey blobs, small black dots
            {
                Color c = C(0.63f, 0.64f, 0.65f);
                if (Fbm(x, y, 16f, 71) > 0.52f) c = C(0.46f, 0.47f, 0.49f);    // mid-grey blob
                if (Fbm(x, y, 16f, 72) > 0.60f) c = C(0.26f, 0.27f, 0.29f);    // dark-grey blob
                if (Fbm(x, y, 8f, 73) > 0.72f) c = C(0.12f, 0.12f, 0.13f);     // scattered dot
                return c;
            }
            // Any pattern index outside 0..12 renders the same as BLACK.
            default:
                return C(0.200f, 0.205f, 0.215f);
        }
    }

    // Blend of a smooth cell and half-scale detail, both seeded.
    private static float Fbm(float x, float y, float cell, int seed) =>
        Noise(x, y, cell, seed) * 0.65f + Noise(x, y, cell * 0.5f, seed + 101) * 0.35f;

    /// <summary>
    /// Peaks at 1 where Fbm is exactly 0.5, so a threshold of 0.94 keeps only values within 0.03 of
    /// the midpoint, which gives thin veins.
    /// </summary>
    private static float Ridge(float x, float y, float cell, int seed) => 1f - Mathf.Abs(Fbm(x, y, cell, seed) - 0.5f) * 2f;

    // Smooth value noise; the lattice wraps along the length with a whole number of cells,
    // so the map repeats seamlessly.
    private static float Noise(float x, float y, float cell, int seed)
    {
        // Lattice cells along v per tile. For example, cell 16 gives a period of 8, and 8 cells of
        // 16 units cover the 128-unit length, so the ends meet. Cell 8 gives 16, and cell 4 gives
        // 32.
        int period = Mathf.Max(1, Mathf.RoundToInt(Width / 0.5f / cell));
        float gx = x / cell, gy = y / cell;
        int ix = Mathf.FloorToInt(gx), iy = Mathf.FloorToInt(gy);
        float fx = gx - ix, fy = gy - iy;
        fx = fx * fx * (3f - 2f * fx);  // smoothstep
        fy = fy * fy * (3f - 2f * fy);
        float a = Hash(ix, iy, period, seed), b = Hash(ix + 1, iy, period, seed);
        float c = Hash(ix, iy + 1, period, seed), d = Hash(ix + 1, iy + 1, period, seed);
        return Mathf.Lerp(Mathf.Lerp(a, b, fx), Mathf.Lerp(c, d, fx), fy);
    }

    private static float Hash(int x, int y, int period, int seed)
    {
        // Positive modulo, so negative lattice rows wrap too. Only y wraps, since across the strap
        // no repeat is needed.
        y = ((y % period) + period) % period;
        int h = x * 374761393 + y * 668265263 + seed * 0x7FFFFFFF;
        unchecked
        {
            h = (h ^ (int)((uint)h >> 13)) * 1274126177;
            h ^= h >> 16;
        }
        // The low 16 bits give a lattice value in 0..1, so Noise and Fbm also stay within 0..1.
        return (h & 0xFFFF) / 65535f;
    }

    /// <summary>
    /// Index order must match the case numbers in Print.
    /// </summary>
    internal static readonly string[] Names =
    {
        "BLACK", "RANGER GREEN", "COYOTE", "OLIVE DRAB", "DESERT TAN", "WOLF GREY",
        "SNOW CAMO", "WOODLAND", "MULTI-TERRAIN", "DOT CAMO", "DESERT 3-COLOUR", "DIGITAL", "URBAN"
    };
}
