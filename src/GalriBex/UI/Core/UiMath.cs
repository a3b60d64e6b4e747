/*
 * Small value types for UI layout: a 2D vector with basic arithmetic, a center-anchored rectangle
 * with hit testing, and a color with float channels that converts to and from hex and rgba
 * strings. All three are mutable structs, so each copy is an independent value.
 */
using System;
using System.Globalization;

namespace GalriBex.UI.Core
{
    public struct UiVector2 : IEquatable<UiVector2>
    {
        public float X;
        public float Y;

        public UiVector2(float x, float y)
        {
            X = x;
            Y = y;
        }

        public static UiVector2 Zero => new UiVector2(0f, 0f);
        public static UiVector2 One => new UiVector2(1f, 1f);

        public static UiVector2 operator +(UiVector2 a, UiVector2 b) => new UiVector2(a.X + b.X, a.Y + b.Y);
        public static UiVector2 operator -(UiVector2 a, UiVector2 b) => new UiVector2(a.X - b.X, a.Y - b.Y);
        public static UiVector2 operator *(UiVector2 a, float s) => new UiVector2(a.X * s, a.Y * s);

        public bool Equals(UiVector2 other) => X.Equals(other.X) && Y.Equals(other.Y);
        public override bool Equals(object obj) => obj is UiVector2 v && Equals(v);
        public override int GetHashCode() => (X.GetHashCode() * 397) ^ Y.GetHashCode();
        public override string ToString() => string.Format(CultureInfo.InvariantCulture, "({0:0.##}, {1:0.##})", X, Y);
    }

    public struct UiRect
    {
        public UiVector2 Position;
        public UiVector2 Size;

        public UiRect(UiVector2 position, UiVector2 size)
        {
            Position = position;
            Size = size;
        }

        /// <summary>
        /// Position is the rectangle's center, not a corner, and Top is the larger Y, so Y grows
        /// upward. Example: Position (10, 4) and Size (4, 2) give Left 8, Right 12, Bottom 3, Top
        /// 5.
        /// </summary>
        public float Left => Position.X - Size.X * 0.5f;
        public float Right => Position.X + Size.X * 0.5f;
        public float Top => Position.Y + Size.Y * 0.5f;
        public float Bottom => Position.Y - Size.Y * 0.5f;

        /// <summary>
        /// Edges are inclusive, so a point on the border counts as inside; a negative size puts
        /// Left past Right and no point matches.
        /// </summary>
        public bool Contains(UiVector2 point)
            => point.X >= Left && point.X <= Right && point.Y >= Bottom && point.Y <= Top;
    }

    public struct UiColor : IEquatable<UiColor>
    {
        public float R;
        public float G;
        public float B;
        public float A;

        public UiColor(float r, float g, float b, float a = 1f)
        {
            R = r;
            G = g;
            B = b;
            A = a;
        }

        public UiColor WithAlpha(float alpha) => new UiColor(R, G, B, alpha);

        /// <summary>
        /// Alpha is dropped and each channel is written as two lowercase digits, so (1, 0.5, 0)
        /// becomes #ff8000.
        /// </summary>
        public string ToHex()
            => "#" + Channel(R).ToString("x2", CultureInfo.InvariantCulture)
                   + Channel(G).ToString("x2", CultureInfo.InvariantCulture)
                   + Channel(B).ToString("x2", CultureInfo.InvariantCulture);

        public string ToRgba()
            => string.Format(CultureInfo.InvariantCulture, "rgba({0},{1},{2},{3:0.###})",
                             Channel(R), Channel(G), Channel(B), A);

        /// <summary>
        /// Scales a 0–1 channel to 0–255 with Math.Round, which rounds halves to even (127.5
        /// becomes 128), then clamps, so 1.2 writes as 255 and -0.1 as 0.
        /// </summary>
        private static int Channel(float value)
        {
            int c = (int)Math.Round(value * 255f);
            return c < 0 ? 0 : c > 255 ? 255 : c;
        }

        /// <summary>
        /// Accepts an optional leading '#' and exactly six or eight digits, the last pair being
        /// alpha; null, empty or any other length gives opaque black, while non-hex characters at a
        /// valid length make Convert.ToInt32 throw FormatException.
        /// </summary>
        public static UiColor FromHex(string hex)
        {
            if (string.IsNullOrEmpty(hex)) return new UiColor(0f, 0f, 0f, 1f);
            string digits = hex[0] == '#' ? hex.Substring(1) : hex;
            if (digits.Length != 6 && digits.Length != 8) return new UiColor(0f, 0f, 0f, 1f);
            float r = Convert.ToInt32(digits.Substring(0, 2), 16) / 255f;
            float g = Convert.ToInt32(digits.Substring(2, 2), 16) / 255f;
            float b = Convert.ToInt32(digits.Substring(4, 2), 16) / 255f;
            float a = digits.Length == 8 ? Convert.ToInt32(digits.Substring(6, 2), 16) / 255f : 1f;
            return new UiColor(r, g, b, a);
        }

        public bool Equals(UiColor other)
            => R.Equals(other.R) && G.Equals(other.G) && B.Equals(other.B) && A.Equals(other.A);
        public override bool Equals(object obj) => obj is UiColor c && Equals(c);
        /// <summary>
        /// Hashes the rounded hex form plus alpha, so colors equal under Equals always share a
        /// hash.
        /// </summary>
        public override int GetHashCode() => ToHex().GetHashCode() ^ A.GetHashCode();
        public override string ToString() => ToRgba();
    }
}
