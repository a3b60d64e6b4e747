/*
 * Draws every quick-menu texture in code, pixel by pixel, as white with varying alpha so the
 * caller can tint it. GetRing and GetWedge shade an annulus on a 512px square, using BandCoverage
 * for one-pixel anti-aliased edges, and the wedge is also masked to an angular range around the
 * positive x axis. GetDisc shades a filled circle. GetIcon fills a 96px square by asking
 * IsIconPixel whether each pixel centre lies inside a hand-placed shape. Rings and wedges are
 * cached under a quantized key, icons under their enum value, and the disc in one field; a cached
 * texture that Unity has destroyed compares equal to null and is redrawn.
 */
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.Medical
{
    /// <summary>
    /// Programmatic art for the quick menu. Zero image dependencies: every texture is DRAWN, so the whole
    /// mod still builds and ships from a clean checkout without anyone authoring sprite files. Textures are
    /// cached, so each shape/icon is computed once and then just sampled.
    /// </summary>
    internal static class MedicalQuickMenuArt
    {
        /// <summary>
        /// Side of the ring, wedge and disc textures. Radii are passed as fractions of half this
        /// size, so an outerFrac of 1 reaches the texture edge at 256px.
        /// </summary>
        private const int RingSize = 512;
        /// <summary>
        /// Side of the icon textures. IsIconPixel's coordinates are laid out for this 96px grid,
        /// centred on (48, 48), so changing this size alone would misplace every icon.
        /// </summary>
        private const int IconSize = 96;

        /// <summary>
        /// One shared disc, built on the first GetDisc call and reused after that.
        /// </summary>
        private static Texture2D _disc;

        internal static Texture2D GetRing(float outerFrac, float innerFrac)
        {
            // The third key part is 0, so ring keys use the same format as wedge keys; rings live
            // in their own dictionary, so they never collide with a zero-angle wedge.
            long key = QuantizeKey(outerFrac, innerFrac, 0f);
            // The cached != null test catches textures Unity has destroyed: the dictionary still
            // holds the reference, but it compares equal to null, so the texture is redrawn and
            // the entry overwritten.
            if (_rings.TryGetValue(key, out Texture2D cached) && cached != null)
                return cached;

            var tex = NewTexture(RingSize);
            float half = RingSize / 2f;
            float outerR = outerFrac * half;
            float innerR = innerFrac * half;
            for (int y = 0; y < RingSize; y++)
            {
                for (int x = 0; x < RingSize; x++)
                {
                    // Distances are measured from each pixel centre (the +.5 offsets) to the
                    // texture centre, which keeps the shape symmetric: columns 255 and 256 give dx
                    // of -0.5 and 0.5.
                    float dx = (x + .5f) - half;
                    float dy = (y + .5f) - half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    tex.SetPixel(x, y, White(BandCoverage(dist, innerR, outerR)));
                }
            }

            // Apply uploads the SetPixel writes to the GPU; without it the texture would sample
            // with its initial contents.
            tex.Apply();
            _rings[key] = tex;
            return tex;
        }

        /// <summary>Annular sector centred on the positive x axis, <paramref name="halfAngleDegrees"/> to each side.</summary>
        internal static Texture2D GetWedge(float outerFrac, float innerFrac, float halfAngleDegrees)
        {
            long key = QuantizeKey(outerFrac, innerFrac, halfAngleDegrees);
            if (_wedges.TryGetValue(key, out Texture2D cached) && cached != null)
                return cached;

            var tex = NewTexture(RingSize);
            float half = RingSize / 2f;
            float outerR = outerFrac * half;
            float innerR = innerFrac * half;
            // 1.2 degrees short of each boundary so slices leave a clean matte gap between them.
            float inside = Mathf.Max(1f, halfAngleDegrees - 1.2f);
            for (int y = 0; y < RingSize; y++)
            {
                for (int x = 0; x < RingSize; x++)
                {
                    float dx = (x + .5f) - half;
                    float dy = (y + .5f) - half;
                    float alpha = BandCoverage(Mathf.Sqrt(dx * dx + dy * dy), innerR, outerR);
                    // The angle test is skipped for pixels already fully transparent, so Atan2
                    // only runs inside the band.
                    if (alpha > 0f)
                    {
                        float degrees = Mathf.Atan2(dy, dx) * Mathf.Rad2Deg;
                        // Atan2 gives -180..180 degrees, and DeltaAngle wraps the difference, so
                        // the test is symmetric about the axis: pixels at +10 and -10 degrees are
                        // both 10 away.
                        if (Mathf.Abs(Mathf.DeltaAngle(degrees, 0f)) > inside)
                            alpha = 0f;
                    }
                    tex.SetPixel(x, y, White(alpha));
                }
            }

            tex.Apply();
            _wedges[key] = tex;
            return tex;
        }

        internal static Texture2D GetDisc()
        {
            if (_disc != null) return _disc;
            _disc = NewTexture(RingSize);
            float half = RingSize / 2f;
            // One pixel inside half the size, so the anti-aliased rim finishes inside the texture
            // instead of being cut off at its border.
            float radius = half - 1f;
            for (int y = 0; y < RingSize; y++)
            {
                for (int x = 0; x < RingSize; x++)
                {
                    float dx = (x + .5f) - half;
                    float dy = (y + .5f) - half;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Coverage fades linearly across one pixel. With radius 255, a pixel centre at
                    // distance 254.5 gets alpha 0.5, anything at 254 or nearer is opaque, and
                    // anything at 255 or beyond is transparent.
                    _disc.SetPixel(x, y, White(Mathf.Clamp01(radius - dist)));
                }
            }

            _disc.Apply();
            return _disc;
        }

        internal static Texture2D GetIcon(MedIcon icon)
        {
            if (_icons.TryGetValue(icon, out Texture2D cached) && cached != null)
                return cached;

            var tex = NewTexture(IconSize);
            for (int y = 0; y < IconSize; y++)
                for (int x = 0; x < IconSize; x++)
                    tex.SetPixel(x, y, White(IsIconPixel(icon, x + .5f, y + .5f) ? 1f : 0f));
            tex.Apply();
            _icons[icon] = tex;
            return tex;
        }

        /// <summary>
        /// A one-pixel ramp at each boundary of the band around <paramref name="dist"/>, so both the rim and the
        /// centre hole are anti-aliased rather than aliased staircase circles.
        /// </summary>
        private static float BandCoverage(float dist, float inner, float outer)
        {
            // Example with inner 200 and outer 250: dist 249.5 gives min(0.5, 1) = 0.5, dist 225
            // gives 1, and dist 200.3 gives 0.3. Inside the hole or beyond the rim one term is 0,
            // and when inner is not below outer no pixel gets coverage.
            float edgeOuter = Mathf.Clamp01(outer - dist);
            float edgeInner = Mathf.Clamp01(dist - inner);
            return Mathf.Min(edgeOuter, edgeInner);
        }

        /// <summary>
        /// The colour is always white, so the caller sets the hue by tinting; alpha is clamped to
        /// 0..1.
        /// </summary>
        private static Color White(float alpha) => new Color(1f, 1f, 1f, Mathf.Clamp01(alpha));

        private static Texture2D NewTexture(int size)
        {
            // RGBA32 with no mipmaps. DontUnloadUnusedAsset stops Resources.UnloadUnusedAssets
            // from freeing these textures, which are referenced only from static fields here.
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false)
            {
                hideFlags = HideFlags.DontUnloadUnusedAsset,
            };
            // Clamp stops filtered sampling at one edge from pulling in pixels from the opposite
            // edge.
            tex.wrapMode = TextureWrapMode.Clamp;
            return tex;
        }

        private static long QuantizeKey(float a, float b, float c)
        {
            // Fractions are kept to thousandths and the angle to hundredths of a degree, then
            // packed into slots 20 bits apart. Example: outer 0.9, inner 0.6 and angle 30 give
            // (900 << 40) | (600 << 20) | 3000. Inputs that round to the same numbers share one
            // texture.
            long qa = Mathf.RoundToInt(a * 1000f);
            long qb = Mathf.RoundToInt(b * 1000f);
            long qc = Mathf.RoundToInt(c * 100f);
            return (qa << 40) | (qb << 20) | qc;
        }

        // Icon geometry in pixel coordinates on a 96px grid, drawn white on transparency.
        private static bool IsIconPixel(MedIcon icon, float x, float y)
        {
            // u and v are offsets from the icon centre (48, 48), used by the symmetric shapes.
            // Unity texture rows start at the bottom, so a larger y is higher on screen: the
            // medkit handle at y 72-80 sits above its body.
            float u = x - 48f, v = y - 48f;
            switch (icon)
            {
                case MedIcon.Bandage:
                {
                    // A diagonal bandage strip with four small holes punched around its centre.
                    var p = new Vector2(x, y);
                    var from = new Vector2(20f, 28f);
                    var to = new Vector2(76f, 68f);
                    // Pixels more than 13 from the segment lie outside the strip. The rounded ends
                    // come from DistanceToSegment clamping to the endpoints.
                    if (DistanceToSegment(p, from, to) > 13f)
                        return false;
                    var roll = new Vector2(48f, 48f);
                    if ((p - roll).magnitude <= 17f)
                    {
                        // Four holes of radius 3.2 centred at (41,41), (41,55), (55,41) and
                        // (55,55).
                        float[] offsets = { -7f, 7f };
                        foreach (float ox in offsets)
                            foreach (float oy in offsets)
                                if ((p - (roll + new Vector2(ox, oy))).magnitude <= 3.2f)
                                    return false;
                        return true;
                    }

                    return true;
                }

                case MedIcon.Splint:
                {
                    // Two rigid bars joined by two straps.
                    bool leftBar = x >= 24f && x <= 33f && y >= 16f && y <= 80f;
                    bool rightBar = x >= 63f && x <= 72f && y >= 16f && y <= 80f;
                    bool stripBottom = y >= 30f && y <= 38f && x >= 20f && x <= 76f;
                    bool stripTop = y >= 58f && y <= 66f && x >= 20f && x <= 76f;
                    return leftBar || rightBar || stripTop || stripBottom;
                }

                case MedIcon.Medkit:
                {
                    // Kit body with the cross cut out around (48, 44), a handle on top and two clasps.
                    bool handle = y >= 72f && y <= 80f && Mathf.Abs(u) <= 13f;
                    // Two clasps 6px wide, centred at x 37 and 59 (|u| = 11), between the body top
                    // and the handle.
                    bool clasp = y >= 66f && y < 72f && Mathf.Abs(Mathf.Abs(u) - 11f) <= 3f;
                    bool body = x >= 14f && x <= 82f && y >= 20f && y <= 68f;
                    bool vertical = Mathf.Abs(u) <= 6f && Mathf.Abs(y - 44f) <= 17f;
                    bool horizontal = Mathf.Abs(y - 44f) <= 6f && Mathf.Abs(u) <= 17f;
                    // The cross is subtracted only from the body, so it shows as a transparent
                    // opening.
                    return handle || clasp || (body && !(vertical || horizontal));
                }

                case MedIcon.Syringe:
                {
                    // Barrel, flange, plunger head, needle and three dose marks.
                    var p = new Vector2(x, y);
                    var plungerEnd = new Vector2(32f, 34f);
                    var barrelEnd = new Vector2(64f, 66f);
                    bool barrel = DistanceToSegment(p, plungerEnd, barrelEnd) <= 10f;
                    var flangeA = new Vector2(22f, 24f);
                    bool flange = DistanceToSegment(p, flangeA, plungerEnd) <= 3.5f
                        || DistanceToSegment(p, flangeA + new Vector2(-6f, 6f), flangeA + new Vector2(6f, -6f)) <= 3.5f;
                    bool plungerHead = DistanceToSegment(p, plungerEnd + new Vector2(-8f, 8f), plungerEnd + new Vector2(8f, -8f)) <= 3.5f;
                    bool needle = DistanceToSegment(p, barrelEnd, new Vector2(80f, 82f)) <= 2.5f;
                    bool dose = false;
                    for (int i = 1; i <= 3; i++)
                    {
                        // Marks sit a quarter, half and three quarters of the way along the
                        // barrel, each a short tick offset to one side.
                        var mid = Vector2.Lerp(plungerEnd, barrelEnd, i * 0.25f);
                        if (DistanceToSegment(p, mid + new Vector2(3f, -3f), mid + new Vector2(8f, -8f)) <= 1.6f)
                            dose = true;
                    }

                    return barrel || flange || plungerHead || needle || dose;
                }

                case MedIcon.IvBag:
                {
                    // A bag hanging from a ring, with a drip line and tip below it.
                    var p = new Vector2(x, y);
                    float ring = (p - new Vector2(48f, 84f)).magnitude;
                    bool hanger = ring >= 4f && ring <= 8f;
                    bool fromRing = Mathf.Abs(u) <= 3f && y >= 74f && y <= 80f;
                    bool outline = x >= 27f && x <= 69f && y >= 34f && y <= 76f;
                    bool liquid = y >= 46f && y <= 50f && x >= 27f && x <= 69f;
                    // bag keeps only a border of the outline rectangle. fill covers it solidly up
                    // to y 46 and liquid adds a band just above that, leaving the interior between
                    // y 50 and 70 transparent.
                    bool bag = outline && (x <= 33f || x >= 63f || y >= 70f || y <= 40f);
                    bool fill = outline && y <= 46f;
                    bool tubing = Mathf.Abs(u) <= 2.5f && y >= 12f && y <= 34f;
                    bool tip = (p - new Vector2(48f, 20f)).magnitude <= 5f;
                    return hanger || fromRing || bag || fill || liquid || tubing || tip;
                }

                case MedIcon.Cpr:
                {
                    // The heart is the solid base; the pulse polyline is then carved out of it.
                    if (!IsHeartPixel(x, y))
                        return false;

                    // A pulse trace cut out of the heart.
                    var p = new Vector2(x, y);
                    var a = new Vector2(12f, 50f);
                    var b = new Vector2(34f, 50f);
                    var c = new Vector2(39f, 62f);
                    var d = new Vector2(46f, 32f);
                    var e = new Vector2(53f, 58f);
                    var f = new Vector2(58f, 50f);
                    var g = new Vector2(84f, 50f);
                    var points = new[] { a, b, c, d, e, f, g };
                    // Six segments join the seven points, and any pixel within 3.6 of a segment
                    // becomes transparent.
                    for (int i = 0; i < points.Length - 1; i++)
                        if (DistanceToSegment(p, points[i], points[i + 1]) <= 3.6f)
                            return false;
                    return true;
                }

                case MedIcon.Close:
                {
                    // d1 and d2 are each √2 times the distance to one of the two diagonals, so 8
                    // gives strokes about 5.7px to each side. The 28 box crops the X to a square.
                    float d1 = Mathf.Abs(u - v), d2 = Mathf.Abs(u + v);
                    return Mathf.Abs(u) <= 28f && Mathf.Abs(v) <= 28f && (d1 <= 8f || d2 <= 8f);
                }

                case MedIcon.Check:
                {
                    var p = new Vector2(x, y);
                    // Both strokes meet at (41, 30), the low point of the check because y grows
                    // upward.
                    bool stem = DistanceToSegment(p, new Vector2(24f, 48f), new Vector2(41f, 30f)) <= 7f;
                    bool bar = DistanceToSegment(p, new Vector2(41f, 30f), new Vector2(74f, 68f)) <= 7f;
                    return stem || bar;
                }

                default:
                    // An unrecognised icon produces a fully transparent texture.
                    return false;
            }
        }

        /// <summary>Implicit heart curve, scaled and centred in the icon square.</summary>
        private static bool IsHeartPixel(float x, float y)
        {
            // Maps the pixel into the heart curve (x²+y²-1)³ - x²y³ ≤ 0, scaled by 34px and
            // centred at (48, 50). With y pointing up the lobes are at the top, and the centre (nx
            // = ny = 0) evaluates to -1, so it is inside.
            float nx = (x - 48f) / 34f;
            float ny = (y - 50f) / 34f;
            float a = nx * nx + ny * ny - 1f;
            return a * a * a - nx * nx * ny * ny * ny <= 0f;
        }

        private static float DistanceToSegment(Vector2 point, Vector2 a, Vector2 b)
        {
            var ab = b - a;
            // t is the projection of point onto ab, clamped to the segment. The .001 floor avoids
            // dividing by zero when a and b coincide; t is then 0 and the result is the plain
            // distance to a.
            float t = Mathf.Clamp01(Vector2.Dot(point - a, ab) / Mathf.Max(ab.sqrMagnitude, .001f));
            return (point - (a + ab * t)).magnitude;
        }

        /// <summary>
        /// Caches keyed by QuantizeKey. Nothing here removes entries, so every distinct size or
        /// angle combination keeps its texture.
        /// </summary>
        private static readonly Dictionary<long, Texture2D> _rings = new Dictionary<long, Texture2D>();
        private static readonly Dictionary<long, Texture2D> _wedges = new Dictionary<long, Texture2D>();
        private static readonly Dictionary<MedIcon, Texture2D> _icons = new Dictionary<MedIcon, Texture2D>();
    }
}
