// Stand-in for the engine's textures: Texture, Texture2D, RenderTexture and ImageConversion.
// Textures keep their pixels (row 0 is the bottom row, as in the engine): 8-bit colours for the
// 8-bit four-channel formats (RGBA32 and ARGB32 textures, ARGB32 and Default render textures),
// float colours for the others. Graphics.Blit copies pixels between textures (resampled, the
// material is not run); ReadPixels reads the active render texture; Camera.Render clears its
// target and draws plainly into it (see Rendering.cs). ImageConversion reads and writes real PNG
// files (8-bit grey, grey+alpha, RGB, RGBA and palette images, not interlaced).
using System.IO.Compression;
using System.Runtime.InteropServices;
using Il2CppInterop.Runtime.InteropTypes.Arrays;

namespace UnityEngine
{
    public enum TextureFormat { Alpha8 = 1, RGB24 = 3, RGBA32 = 4, ARGB32 = 5, RFloat = 18, RGBAHalf = 17, RGBAFloat = 20 }
    public enum RenderTextureFormat { ARGB32 = 0, Depth = 1, ARGBHalf = 2, Default = 7, RFloat = 14 }
    public enum FilterMode { Point, Bilinear, Trilinear }
    public enum TextureWrapMode { Repeat, Clamp, Mirror, MirrorOnce }

    public class Texture : Object
    {
        // One of the two holds the pixels: Pixels32 for the 8-bit formats (EightBit), Pixels otherwise.
        internal Color[] Pixels = new Color[0];
        internal Color32[] Pixels32;
        internal int W, H;
        public virtual int width { get => W; set => Resize(value, H); }
        public virtual int height { get => H; set => Resize(W, value); }
        public FilterMode filterMode { get; set; } = FilterMode.Bilinear;
        public TextureWrapMode wrapMode { get; set; }
        public int anisoLevel { get; set; } = 1;
        public virtual bool isReadable => true;
        internal virtual bool EightBit => false;
        // A destroyed texture lets its pixels go (destroyed objects stay listed until they are many).
        internal override void OnDestroyNow() { Pixels = new Color[0]; Pixels32 = null; W = H = 0; }
        internal Color Get(int i) => Pixels32 != null ? Pixels32[i] : Pixels[i];
        internal void Set(int i, Color c) { if (Pixels32 != null) Pixels32[i] = c; else Pixels[i] = c; }
        internal void Resize(int w, int h)
        {
            Color[] pixels = Pixels; Color32[] pixels32 = Pixels32; int oldW = W, oldH = H, n = Math.Max(0, w) * Math.Max(0, h);
            Pixels = EightBit ? new Color[0] : new Color[n];
            Pixels32 = EightBit ? new Color32[n] : null;
            W = w; H = h;
            for (int y = 0; y < Math.Min(h, oldH); y++)
                for (int x = 0; x < Math.Min(w, oldW); x++) Set(y * w + x, pixels32 != null ? pixels32[y * oldW + x] : pixels[y * oldW + x]);
        }
        /// <summary>Copies count pixels of src from index from to this texture at index to.</summary>
        internal void CopyRow(Texture src, int from, int to, int count)
        {
            if (src.Pixels32 != null && Pixels32 != null) Array.Copy(src.Pixels32, from, Pixels32, to, count);
            else if (src.Pixels32 == null && Pixels32 == null) Array.Copy(src.Pixels, from, Pixels, to, count);
            else for (int i = 0; i < count; i++) Set(to + i, src.Get(from + i));
        }
        /// <summary>Fills the pixels x0..x1-1 of the rows y0..y1-1 with the colour.</summary>
        internal void Fill(int x0, int y0, int x1, int y1, Color c)
        {
            for (int y = y0; y < y1; y++)
                if (Pixels32 != null) Pixels32.AsSpan(y * W + x0, x1 - x0).Fill(c);
                else Pixels.AsSpan(y * W + x0, x1 - x0).Fill(c);
        }
        internal Color Sample(float u, float v)
        {
            if (W == 0 || H == 0) return Color.clear;
            int x = Math.Clamp((int)(u * W), 0, W - 1), y = Math.Clamp((int)(v * H), 0, H - 1);
            return Get(y * W + x);
        }
        // Each pixel takes the source at its UV times scale plus offset (nearest pixel).
        internal void CopyFrom(Texture src) => CopyFrom(src, Vector2.one, Vector2.zero);
        internal void CopyFrom(Texture src, Vector2 scale, Vector2 offset)
        {
            for (int y = 0; y < H; y++)
                for (int x = 0; x < W; x++)
                    Set(y * W + x, src.Sample((x + 0.5f) / W * scale.x + offset.x, (y + 0.5f) / H * scale.y + offset.y));
        }
    }

    public class Texture2D : Texture
    {
        static Texture2D _white;
        public static Texture2D whiteTexture => _white ??= Filled(Color.white);
        static Texture2D Filled(Color c) { var t = new Texture2D(4, 4); t.Fill(0, 0, 4, 4, c); return t; }

        bool _readable = true;
        public TextureFormat format { get; private set; }
        public override bool isReadable => _readable;
        internal override bool EightBit => format is TextureFormat.RGBA32 or TextureFormat.ARGB32;
        public int ApplyCount { get; private set; }

        public Texture2D(int width, int height) : this(width, height, TextureFormat.RGBA32, true) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain) : this(width, height, format, mipChain, false) { }
        public Texture2D(int width, int height, TextureFormat format, bool mipChain, bool linear)
        {
            this.format = format;
            Resize(width, height);
        }

        public Color GetPixel(int x, int y) => Get(Wrap(y, H) * W + Wrap(x, W));
        int Wrap(int v, int n) => wrapMode == TextureWrapMode.Repeat ? ((v % n) + n) % n : Math.Clamp(v, 0, n - 1);
        public Color GetPixelBilinear(float u, float v)
        {
            float fx = u * W - 0.5f, fy = v * H - 0.5f;
            int x = (int)MathF.Floor(fx), y = (int)MathF.Floor(fy); float tx = fx - x, ty = fy - y;
            return Color.Lerp(Color.Lerp(GetPixel(x, y), GetPixel(x + 1, y), tx), Color.Lerp(GetPixel(x, y + 1), GetPixel(x + 1, y + 1), tx), ty);
        }
        public void SetPixel(int x, int y, Color c) { if (x >= 0 && y >= 0 && x < W && y < H) Set(y * W + x, c); }
        /// <summary>
        /// A texture made unreadable by Apply still returns its pixels here, where Unity throws for
        /// a texture that is not readable.
        /// </summary>
        public Il2CppStructArray<Color> GetPixels() => Pixels32?.Select(c => (Color)c).ToArray() ?? (Color[])Pixels.Clone();
        public void SetPixels(Il2CppStructArray<Color> colors) { for (int i = 0; i < W * H && i < colors.Length; i++) Set(i, colors[i]); }
        public Il2CppStructArray<Color32> GetPixels32() => (Color32[])Pixels32?.Clone() ?? Pixels.Select(c => (Color32)c).ToArray();
        public void SetPixels32(Il2CppStructArray<Color32> colors) { for (int i = 0; i < W * H && i < colors.Length; i++) Set(i, colors[i]); }
        public void Apply() => Apply(true, false);
        public void Apply(bool updateMipmaps) => Apply(updateMipmaps, false);
        /// <summary>
        /// Only counts the call and may clear the readable flag, unlike Unity, which uploads the
        /// pixels to the GPU and can rebuild mipmaps.
        /// </summary>
        public void Apply(bool updateMipmaps, bool makeNoLongerReadable) { ApplyCount++; if (makeNoLongerReadable) _readable = false; }

        public void ReadPixels(Rect source, int destX, int destY, bool recalculateMipMaps) => ReadPixels(source, destX, destY);
        public void ReadPixels(Rect source, int destX, int destY)
        {
            var src = RenderTexture.active;
            // With no active render texture nothing is read here, where Unity reads from the
            // screen; parts of the rectangle outside either texture are skipped silently, without
            // the error Unity logs for out-of-bounds reads.
            if (src == null) return;
            int sx = (int)source.x, x0 = Math.Max(0, Math.Max(-sx, -destX)), x1 = Math.Min((int)source.width, Math.Min(src.W - sx, W - destX));
            for (int y = 0; y < (int)source.height && x1 > x0; y++)
            {
                int sy = (int)source.y + y, dy = destY + y;
                if (sy >= 0 && sy < src.H && dy >= 0 && dy < H) CopyRow(src, sy * src.W + sx + x0, dy * W + destX + x0, x1 - x0);
            }
        }

        public void LoadRawTextureData(IntPtr data, int size)
        {
            var bytes = new byte[size];
            Marshal.Copy(data, bytes, 0, size);
            LoadRawTextureData(bytes);
        }
        public void LoadRawTextureData(Il2CppStructArray<byte> data)
        {
            var b = data.ToArray();
            int stride = format switch { TextureFormat.Alpha8 => 1, TextureFormat.RGB24 => 3, TextureFormat.RFloat => 4, TextureFormat.RGBAHalf => 8, TextureFormat.RGBAFloat => 16, _ => 4 };
            // Short data throws ArgumentException in this stub, while Unity throws UnityException.
            if (b.Length < W * H * stride) throw new ArgumentException("Not enough data provided (" + b.Length + " bytes)");
            for (int i = 0; i < W * H; i++)
            {
                int o = i * stride;
                Set(i, format switch
                {
                    TextureFormat.Alpha8 => new Color(1, 1, 1, b[o] / 255f),
                    TextureFormat.RGB24 => new Color32(b[o], b[o + 1], b[o + 2], 255),
                    TextureFormat.ARGB32 => new Color32(b[o + 1], b[o + 2], b[o + 3], b[o]),
                    TextureFormat.RFloat => new Color(BitConverter.ToSingle(b, o), 0, 0, 1),
                    TextureFormat.RGBAHalf => new Color((float)BitConverter.ToHalf(b, o), (float)BitConverter.ToHalf(b, o + 2), (float)BitConverter.ToHalf(b, o + 4), (float)BitConverter.ToHalf(b, o + 6)),
                    TextureFormat.RGBAFloat => new Color(BitConverter.ToSingle(b, o), BitConverter.ToSingle(b, o + 4), BitConverter.ToSingle(b, o + 8), BitConverter.ToSingle(b, o + 12)),
                    _ => new Color32(b[o], b[o + 1], b[o + 2], b[o + 3]),
                });
            }
        }

        internal void SetDecoded(int w, int h, Color32[] pixels)
        {
            W = w; H = h; Pixels = new Color[0]; Pixels32 = pixels;
            format = TextureFormat.RGBA32;
        }
    }

    public class RenderTexture : Texture
    {
        public static RenderTexture active { get; set; }
        public int depth { get; set; }
        public RenderTextureFormat format { get; set; }
        public int antiAliasing { get; set; } = 1;
        public bool useMipMap { get; set; }
        public bool autoGenerateMips { get; set; } = true;
        public bool Created { get; private set; }
        public RenderTexture(int width, int height, int depth) : this(width, height, depth, RenderTextureFormat.Default) { }
        public RenderTexture(int width, int height, int depth, RenderTextureFormat format) { this.format = format; Resize(width, height); this.depth = depth; }
        internal override bool EightBit => format is RenderTextureFormat.ARGB32 or RenderTextureFormat.Default;
        public RenderTexture(RenderTexture source) : this(source.width, source.height, source.depth, source.format) { antiAliasing = source.antiAliasing; }
        /// <summary>
        /// Only sets a flag and always returns true, where Unity allocates the GPU surface and can
        /// fail.
        /// </summary>
        public bool Create() => Created = true;
        public void Release() => Created = false;
        /// <summary>
        /// Every call makes a new render texture, while Unity hands back a matching pooled one;
        /// ReleaseTemporary destroys it rather than returning it to a pool.
        /// </summary>
        public static RenderTexture GetTemporary(int width, int height, int depth = 0, RenderTextureFormat format = RenderTextureFormat.Default) => new(width, height, depth, format);
        public static void ReleaseTemporary(RenderTexture rt) { rt?.Release(); Destroy(rt); }
    }

    public static class ImageConversion
    {
        /// <summary>
        /// Always writes an 8-bit RGBA PNG, alpha included, whatever the texture format, while
        /// Unity writes grayscale, RGB or RGBA depending on the format.
        /// </summary>
        public static Il2CppStructArray<byte> EncodeToPNG(Texture2D tex) => Png.Encode(tex);
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data) => LoadImage(tex, data, false);
        /// <summary>
        /// Only PNG data is decoded here, so JPG data, which Unity also reads, returns false and
        /// leaves the texture unchanged; with markNonReadable the pixels stay in memory and only
        /// isReadable turns false.
        /// </summary>
        public static bool LoadImage(Texture2D tex, Il2CppStructArray<byte> data, bool markNonReadable)
        {
            if (tex == null || data == null || !Png.TryDecode(data.ToArray(), out int w, out int h, out var px)) return false;
            tex.SetDecoded(w, h, px);
            tex.Apply(false, markNonReadable);
            return true;
        }
    }

    internal static class Png
    {
        static readonly byte[] Signature = { 137, 80, 78, 71, 13, 10, 26, 10 };
        static readonly uint[] CrcTable = Enumerable.Range(0, 256).Select(n =>
        {
            uint c = (uint)n;
            for (int k = 0; k < 8; k++) c = (c & 1) != 0 ? 0xEDB88320u ^ (c >> 1) : c >> 1;
            return c;
        }).ToArray();

        static uint Crc(byte[] type, byte[] data)
        {
            uint c = 0xFFFFFFFFu;
            foreach (var b in type) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            foreach (var b in data) c = CrcTable[(c ^ b) & 0xFF] ^ (c >> 8);
            return c ^ 0xFFFFFFFFu;
        }

        static void Chunk(Stream s, string type, byte[] data)
        {
            var t = System.Text.Encoding.ASCII.GetBytes(type);
            Span<byte> n = stackalloc byte[4];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(n, data.Length); s.Write(n);
            s.Write(t); s.Write(data);
            System.Buffers.Binary.BinaryPrimitives.WriteUInt32BigEndian(n, Crc(t, data)); s.Write(n);
        }

        internal static byte[] Encode(Texture tex)
        {
            int w = tex.W, h = tex.H;
            var ihdr = new byte[13];
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr, w);
            System.Buffers.Binary.BinaryPrimitives.WriteInt32BigEndian(ihdr.AsSpan(4), h);
            ihdr[8] = 8; ihdr[9] = 6;
            var raw = new MemoryStream();
            // Each row (filter byte 0, then RGBA bytes) goes to the deflate stream whole.
            var line = new byte[1 + w * 4];
            using (var z = new ZLibStream(raw, CompressionLevel.Optimal, true))
                for (int row = h - 1; row >= 0; row--)
                {
                    if (tex.Pixels32 != null) MemoryMarshal.AsBytes(tex.Pixels32.AsSpan(row * w, w)).CopyTo(line.AsSpan(1));
                    else for (int x = 0; x < w; x++) MemoryMarshal.Write(line.AsSpan(1 + x * 4), (Color32)tex.Pixels[row * w + x]);
                    z.Write(line);
                }
            var png = new MemoryStream();
            png.Write(Signature);
            Chunk(png, "IHDR", ihdr);
            Chunk(png, "IDAT", raw.ToArray());
            Chunk(png, "IEND", new byte[0]);
            return png.ToArray();
        }

        internal static bool TryDecode(byte[] data, out int w, out int h, out Color32[] pixels)
        {
            w = h = 0; pixels = null;
            try
            {
                if (data.Length < 8 || !data.AsSpan(0, 8).SequenceEqual(Signature)) return false;
                int depth = 0, type = 0, pos = 8; byte[] palette = null, trns = null; var idat = new MemoryStream();
                while (pos + 8 <= data.Length)
                {
                    int len = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(data.AsSpan(pos));
                    string t = System.Text.Encoding.ASCII.GetString(data, pos + 4, 4);
                    var body = data.AsSpan(pos + 8, len);
                    if (t == "IHDR")
                    {
                        w = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body);
                        h = System.Buffers.Binary.BinaryPrimitives.ReadInt32BigEndian(body[4..]);
                        depth = body[8]; type = body[9];
                        if (depth != 8 || body[12] != 0) return false;
                    }
                    else if (t == "PLTE") palette = body.ToArray();
                    else if (t == "tRNS") trns = body.ToArray();
                    else if (t == "IDAT") idat.Write(body);
                    else if (t == "IEND") break;
                    pos += 12 + len;
                }
                int bpp = type switch { 0 => 1, 2 => 3, 3 => 1, 4 => 2, 6 => 4, _ => 0 };
                if (w <= 0 || h <= 0 || bpp == 0 || (type == 3 && palette == null)) return false;
                idat.Position = 0;
                var raw = new MemoryStream();
                using (var z = new ZLibStream(idat, CompressionMode.Decompress)) z.CopyTo(raw);
                var src = raw.ToArray();
                int stride = w * bpp;
                var prev = new byte[stride]; var cur = new byte[stride];
                pixels = new Color32[w * h];
                for (int row = 0; row < h; row++)
                {
                    int o = row * (stride + 1), filter = src[o];
                    for (int i = 0; i < stride; i++)
                    {
                        int a = i >= bpp ? cur[i - bpp] : 0, b = prev[i], c = i >= bpp ? prev[i - bpp] : 0, x = src[o + 1 + i];
                        cur[i] = (byte)(filter switch { 1 => x + a, 2 => x + b, 3 => x + ((a + b) >> 1), 4 => x + Paeth(a, b, c), _ => x });
                    }
                    int dy = h - 1 - row;
                    for (int px = 0; px < w; px++)
                    {
                        int i = px * bpp;
                        pixels[dy * w + px] = type switch
                        {
                            0 => new Color32(cur[i], cur[i], cur[i], 255),
                            2 => new Color32(cur[i], cur[i + 1], cur[i + 2], 255),
                            3 => new Color32(palette[cur[i] * 3], palette[cur[i] * 3 + 1], palette[cur[i] * 3 + 2], trns != null && cur[i] < trns.Length ? trns[cur[i]] : (byte)255),
                            4 => new Color32(cur[i], cur[i], cur[i], cur[i + 1]),
                            _ => new Color32(cur[i], cur[i + 1], cur[i + 2], cur[i + 3]),
                        };
                    }
                    (prev, cur) = (cur, prev);
                }
                return true;
            }
            catch (Exception e) when (e is InvalidDataException or IndexOutOfRangeException or ArgumentOutOfRangeException or ArgumentException)
            {
                return false;
            }
        }

        static int Paeth(int a, int b, int c)
        {
            int p = a + b - c, pa = Math.Abs(p - a), pb = Math.Abs(p - b), pc = Math.Abs(p - c);
            return pa <= pb && pa <= pc ? a : pb <= pc ? b : c;
        }
    }
}
