/*
 * Stores snow prints in a sparse map of 32 x 32 texel tiles keyed by world tile coordinates, each
 * texel holding depth, rim lift, soot, surface height and a hold timestamp. Process first
 * rasterizes the frame's stamps into tiles and marks those tiles dirty. It then maps a Slots x
 * Slots window centred on the player onto a wrapping slot grid and fills Uploads with every slot
 * whose tile changed or was stamped, where a null Tile means clear. The caller reads Uploads after
 * each Process and passes failed ones to Requeue. Least recently used tiles outside the window are
 * evicted once the map exceeds MaxTiles.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace DalvoRo.Modules.VisualFX
{
    /// <summary>
    /// Clipmapped stamp buffer for the snow-track effect: a scrolling window of
    /// 32x32 texel tiles is queued for upload to the snow heightmap as prints are
    /// stamped and recover. Plain data, no Unity engine references.
    /// </summary>
    internal sealed class SnowTrailBuffer
    {
        internal const int TileTexels = 32;

        internal readonly int Resolution;
        internal readonly int Slots;
        internal readonly float Size;
        internal readonly float Texel;
        internal readonly float TileSize;
        internal readonly int MaxTiles;

        /// <summary>
        /// Tile coordinates of the window's lower corner, set by Process.
        /// </summary>
        internal int WindowX;
        internal int WindowZ;
        internal bool Positioned;

        /// <summary>
        /// The tile key each slot last uploaded, with long.MinValue meaning none, so the first
        /// Process treats every slot as stale. _slotHasData marks slots holding non-empty data that
        /// need a clear when their tile goes away.
        /// </summary>
        private readonly long[] _slotTile;
        private readonly bool[] _slotHasData;
        private readonly Dictionary<long, Tile> _tiles = new Dictionary<long, Tile>();
        /// <summary>
        /// Keys of tiles stamped since the last Process. These are re-uploaded even when their slot
        /// did not change.
        /// </summary>
        private readonly HashSet<long> _dirty = new HashSet<long>();

        internal readonly List<Upload> Uploads = new List<Upload>();

        internal SnowTrailBuffer(int resolution, float size, int maxTiles = 3000)
        {
            // With resolution 1024 and size 64: Texel 0.0625, Slots 32, TileSize 2 world units and
            // MaxTiles max(1088, 3000) = 3000. MaxTiles is never below one full window plus 64.
            Resolution = resolution;
            Size = size;
            Texel = size / resolution;
            Slots = resolution / TileTexels;
            TileSize = Texel * TileTexels;
            MaxTiles = Math.Max(Slots * Slots + 64, maxTiles);
            _slotTile = new long[Slots * Slots];
            _slotHasData = new bool[Slots * Slots];
            for (int i = 0; i < _slotTile.Length; i++) _slotTile[i] = long.MinValue;
        }

        internal int TileCount => _tiles.Count;

        /// <summary>
        /// x fills the high 32 bits and z's bit pattern fills the low 32, so each pair gets a
        /// distinct key: Key(1, -1) is 0x1_FFFFFFFF.
        /// </summary>
        internal static long Key(int x, int z) => ((long)x << 32) ^ (uint)z;

        private static int Mod(int a, int m)
        {
            // C# % keeps the dividend's sign, and this folds negatives back into range: Mod(-3,
            // 32) = 29.
            int r = a % m;
            return r < 0 ? r + m : r;
        }

        internal Tile Find(int x, int z) => _tiles.TryGetValue(Key(x, z), out Tile t) ? t : null;

        /// <summary>1 right after the stamp, easing to 0 over recover seconds.</summary>
        internal static float Fade(float age, float recover)
        {
            if (recover <= 0f || age <= 0f) return 1f;
            // A reversed smoothstep: half the recover time gives 0.5, and the full time or more
            // gives 0. Negative ages come from hold ends still in the future and return 1.
            float f = Math.Clamp(age / recover, 0f, 1f);
            return 1f - f * f * (3f - 2f * f);
        }

        /// <summary>
        /// Applies the pending stamps and scrolls the window so the player tile sits
        /// at the slot center, queuing an upload for every slot whose tile changed
        /// (or became empty) or got dirty stamps.
        /// </summary>
        internal void Process(float x, float z, float now, float hold, float recover, Stamp[] stamps, int count)
        {
            Uploads.Clear();
            for (int i = 0; i < count; i++) ApplyStamp(stamps[i], now, hold, recover);
            // The window origin is the player's tile minus half the slots: Slots 32, TileSize 2
            // and x = 10 give tile 5 and WindowX -11.
            int wantX = (int)MathF.Floor(x / TileSize) - Slots / 2;
            int wantZ = (int)MathF.Floor(z / TileSize) - Slots / 2;
            WindowX = wantX;
            WindowZ = wantZ;
            Positioned = true;
            for (int s = 0; s < Slots; s++)
            {
                for (int w = 0; w < Slots; w++)
                {
                    // Picks the tile in the window whose coordinate equals the slot index modulo
                    // Slots, so the slot grid wraps like a ring buffer and scrolling only
                    // invalidates slots whose tile changed. With WindowX -11, slot 0 holds tile 0
                    // and slot 21 holds tile -11.
                    int tx = wantX + Mod(w - wantX, Slots);
                    int tz = wantZ + Mod(s - wantZ, Slots);
                    long key = Key(tx, tz);
                    int idx = s * Slots + w;
                    bool stale = _slotTile[idx] != key;
                    bool dirty = _dirty.Contains(key);
                    if (!stale && !dirty) continue;
                    Tile tile = Find(tx, tz);
                    // Tiles shown in the window count as recently used for eviction.
                    if (tile != null) tile.LastUse = now;
                    if (tile == null || tile.Empty)
                    {
                        _slotTile[idx] = key;
                        // A missing or empty tile needs a clear upload only if the slot still
                        // holds older data.
                        if (_slotHasData[idx])
                        {
                            Uploads.Add(new Upload { SlotX = w, SlotZ = s });
                            _slotHasData[idx] = false;
                        }
                        continue;
                    }
                    _slotTile[idx] = key;
                    _slotHasData[idx] = true;
                    Uploads.Add(new Upload { SlotX = w, SlotZ = s, Tile = tile });
                }
            }
            _dirty.Clear();
            // Eviction runs after uploads are queued and never removes tiles inside the current
            // window.
            if (_tiles.Count > MaxTiles) Evict(now);
        }

        /// <summary>Puts back an upload whose GPU write failed; it is retried next frame.</summary>
        internal void Requeue(Upload u)
        {
            int idx = u.SlotZ * Slots + u.SlotX;
            // Forgetting the slot's key makes it stale on the next Process, which re-emits the
            // tile upload. For a failed clear, _slotHasData is set so the clear is emitted again.
            _slotTile[idx] = long.MinValue;
            if (u.Tile == null) _slotHasData[idx] = true;
        }

        private bool InWindow(int tx, int tz) =>
            Positioned && tx >= WindowX && tx < WindowX + Slots && tz >= WindowZ && tz < WindowZ + Slots;

        private void Evict(float now)
        {
            List<Tile> all = new List<Tile>(_tiles.Values);
            all.Sort((a, b) => a.LastUse.CompareTo(b.LastUse));
            // Removes the excess plus a tenth of MaxTiles, oldest LastUse first, so eviction does
            // not run every frame. 3050 tiles with MaxTiles 3000 removes up to 350, and fewer when
            // window tiles are skipped.
            int toRemove = _tiles.Count - MaxTiles + MaxTiles / 10;
            foreach (Tile tile in all)
            {
                if (toRemove <= 0) break;
                if (InWindow(tile.X, tile.Z)) continue;
                _tiles.Remove(Key(tile.X, tile.Z));
                toRemove--;
            }
        }

        private Tile GetOrCreate(int tx, int tz, float now)
        {
            long key = Key(tx, tz);
            if (!_tiles.TryGetValue(key, out Tile tile))
            {
                // Each tile holds 32 x 32 = 1024 texels per channel, indexed row by row in z.
                tile = new Tile(tx, tz, TileTexels * TileTexels);
                _tiles[key] = tile;
            }
            tile.LastUse = now;
            return tile;
        }

        private static float Smooth(float t) => t * t * (3f - 2f * t);

        private void ApplyStamp(Stamp s, float now, float hold, float recover)
        {
            // halo is how far outside the shape's edge a texel can still get rim or soot. reach
            // adds it to the half-diagonal to bound the texel rectangle scanned below.
            float rim = Texel * 2.5f;
            float outer = 0.035f + rim;
            float max = Math.Max(s.HalfWidth, s.HalfLength);
            float min = Math.Min(s.HalfWidth, s.HalfLength);
            float sootReach = s.Soot > 0f ? max * 0.7f : 0f;
            float sootBack = s.Soot > 0f ? Math.Max(0.02f + rim, max * 0.35f) : 0.02f + rim;
            float halo = Math.Max(outer, Math.Max(sootReach, sootBack * 1.5f));
            float reach = MathF.Sqrt(s.HalfWidth * s.HalfWidth + s.HalfLength * s.HalfLength) + halo;
            int minX = (int)MathF.Floor((s.X - reach) / Texel);
            int maxX = (int)MathF.Ceiling((s.X + reach) / Texel);
            int minZ = (int)MathF.Floor((s.Z - reach) / Texel);
            int maxZ = (int)MathF.Ceiling((s.Z + reach) / Texel);
            // Stored timestamps are the end of the hold, so Fade returns 1 until then and recovery
            // starts afterward.
            float holdUntil = Math.Max(s.Time + hold, s.HoldUntil);
            Tile tile = null;
            // The last tile touched is cached, so the dictionary is consulted and the key marked
            // dirty only when the scan crosses a tile border.
            int tileX = int.MinValue, tileZ = int.MinValue;
            for (int gz = minZ; gz <= maxZ; gz++)
            {
                // Floor keeps negative coordinates correct: gz = -1 lands in tile -1 at local row
                // 31.
                int tz = (int)MathF.Floor(gz / (float)TileTexels);
                int lz = gz - tz * TileTexels;
                for (int gx = minX; gx <= maxX; gx++)
                {
                    float dxw = (gx + 0.5f) * Texel - s.X;
                    float dzw = (gz + 0.5f) * Texel - s.Z;
                    // For a unit forward vector these are the sideways and along-track distances
                    // from the stamp centre, folded by Abs into one quadrant.
                    float localX = Math.Abs(dxw * s.ForwardZ - dzw * s.ForwardX);
                    float localZ = Math.Abs(dxw * s.ForwardX + dzw * s.ForwardZ);
                    // Signed distance to the shape, negative inside. The rectangle uses the larger
                    // axis overshoot, and the ellipse its normalized radius minus one scaled by
                    // the smaller half-axis. With half-axes 0.1 and 0.2, a texel 0.05 sideways on
                    // the centre line gets (0.5 - 1) x 0.1 = -0.05.
                    float distance = s.Rectangle
                        ? Math.Max(localX - s.HalfWidth, localZ - s.HalfLength)
                        : (MathF.Sqrt(localX * localX / (s.HalfWidth * s.HalfWidth) + localZ * localZ / (s.HalfLength * s.HalfLength)) - 1f) * min;
                    if (distance > halo) continue;
                    float innerBand = Math.Min(Math.Max(rim, max * 0.08f), min * 0.45f);
                    // Depth ramps from 0 at the edge to full Depth over innerBand inside it.
                    float depth = s.Depth * Smooth(Math.Clamp(-distance / innerBand, 0f, 1f));
                    // Rim lift peaks 0.02 outside the edge and falls linearly to 0 at sootBack
                    // away on either side.
                    float lift = s.Rim * Math.Max(0f, 1f - Math.Abs(distance - 0.02f) / sootBack);
                    // Soot: fades out towards sootReach past the edge, broken up by an
                    // angular chop and a per-texel hash.
                    float soot = 0f;
                    if (s.Soot > 0f)
                    {
                        float angle = MathF.Atan2(dzw, dxw);
                        float chop = 0.5f + 0.5f * MathF.Abs(MathF.Sin(angle * 4.5f + s.X * 3.1f + s.Z * 1.7f));
                        // An integer hash of the texel coordinates. Only its low 10 bits are used,
                        // giving a size factor between 0.65 and 1.
                        uint h = (uint)(gx * 73856093 ^ gz * 19349663);
                        h ^= h >> 13; h *= 1540483477u; h ^= h >> 15;
                        float sizeVariation = 0.65f + 0.35f * ((h & 1023u) / 1023f);
                        soot = s.Soot
                            * Math.Clamp(1f - Math.Max(0f, distance) / Math.Max(0.01f, sootReach), 0f, 1f)
                            * chop * sizeVariation;
                    }
                    if (depth <= 0f && lift <= 0f && soot <= 0f) continue;
                    int t2x = (int)MathF.Floor(gx / (float)TileTexels);
                    int lx = gx - t2x * TileTexels;
                    if (tile == null || t2x != tileX || tz != tileZ)
                    {
                        tile = GetOrCreate(t2x, tz, now);
                        tileX = t2x;
                        tileZ = tz;
                        _dirty.Add(Key(t2x, tz));
                    }
                    int p = lz * TileTexels + lx;
                    // Existing values are faded to their current strength before merging.
                    float fade = Fade(now - tile.T[p], recover);
                    float currentDepth = tile.Depth[p] * fade;
                    float currentRim = tile.Rim[p] * fade;
                    float currentSoot = tile.Soot[p] * fade;
                    // A still-visible mark stored more than 0.15 from this stamp's height is
                    // discarded instead of merged.
                    if (!tile.Empty && Math.Abs(tile.Height[p] - s.Y) > 0.15f && (currentDepth > 0f || currentRim > 0f))
                    {
                        currentDepth = 0f;
                        currentRim = 0f;
                        currentSoot = 0f;
                    }
                    // New depth only deepens. The old rim is cut by the new depth and the new lift
                    // by the total depth, so no rim survives inside a print. The faded values are
                    // stored and T moves to holdUntil, which restarts hold and recovery for the
                    // merged texel.
                    tile.Depth[p] = Math.Max(currentDepth, depth);
                    tile.Rim[p] = Math.Max(currentRim * (1f - depth), lift * (1f - tile.Depth[p]));
                    tile.Soot[p] = Math.Max(currentSoot, soot);
                    tile.Height[p] = s.Y;
                    tile.T[p] = holdUntil;
                    tile.Empty = false;
                }
            }
        }

        /// <summary>
        /// Per-texel channels for one tile in world tile coordinates. T holds the time until which
        /// each texel stays at full strength, and Empty stays true until the first stamp writes a
        /// texel.
        /// </summary>
        internal sealed class Tile
        {
            internal readonly int X, Z;
            internal readonly float[] Depth, Rim, Height, Soot, T;
            internal float LastUse;
            internal bool Empty = true;

            internal Tile(int x, int z, int n)
            {
                X = x;
                Z = z;
                Depth = new float[n];
                Rim = new float[n];
                Height = new float[n];
                Soot = new float[n];
                T = new float[n];
            }
        }

        /// <summary>
        /// One footprint in world space: centre X and Z, surface height Y, a forward direction,
        /// half extents, strengths, the stamp time and an optional explicit hold end. Rectangle
        /// chooses a box over an ellipse.
        /// </summary>
        internal struct Stamp
        {
            internal float X, Z, Y;
            internal float ForwardX, ForwardZ;
            internal float HalfWidth, HalfLength;
            internal float Depth, Rim, Time;
            internal float HoldUntil;
            internal float Soot;
            internal bool Rectangle;
        }

        internal struct Upload
        {
            internal int SlotX, SlotZ;
            internal Tile Tile; // null = clear the slot
        }
    }
}
