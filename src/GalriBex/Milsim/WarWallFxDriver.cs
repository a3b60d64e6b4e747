/*
 * Turns specially named scene objects into destructible walls made of box-collider cells, and
 * keeps their damage in step across a network. Loading scans the scene, builds each wall's cell
 * grid and neighbour links, then sorts the walls so each cell gets a fixed bit index and the whole
 * layout gets a hash key. Explosions, bullet hits and sweeps of heavy rigidbodies lower cell hit
 * points. Cells at zero break, unsupported cells collapse after them, and the wall is queued for a
 * mesh rebuild. OnUpdate drains that queue a few walls per frame and ages debris. OnLevelLoaded
 * must run before any damage call.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalriBex.Milsim
{
    public static class WarWallFxDriver
    {
        /// <summary>
        /// A wall root's name starts with this prefix and has child objects named by the next three
        /// constants. The Chunks child holds the readable cell-tagged mesh, and the Cells child
        /// holds one BoxCollider per cell.
        /// </summary>
        public const string Prefix = "DW_";
        public const string IntactName = "Intact";
        public const string ChunksName = "Chunks";
        public const string CellsName = "Cells";

        /// <summary>
        /// Optional sink for status messages; every use checks it for null first.
        /// </summary>
        public static Action<string> Log;

        /// <summary>
        /// Optional effect hook, called with the puff kind, world position, facing direction, size
        /// and wall material.
        /// </summary>
        public static Action<PuffKind, Vector3, Vector3, float, Kind> Puff;

        /// <summary>
        /// Maps one network bit index back to a wall and a cell slot within it.
        /// </summary>
        private sealed class CellAddress
        {
            public Wall Wall;
            public int Index;
        }

        /// <summary>
        /// Its order defines the bit layout used by CaptureDamage and ApplyDamage. It is filled
        /// only by BindNetworkCells after the walls are sorted.
        /// </summary>
        private static readonly List<CellAddress> networkCells = new List<CellAddress>();

        /// <summary>
        /// Goes up on every unload, and so on every load too, because OnLevelLoaded unloads first.
        /// </summary>
        public static int BindingGeneration { get; private set; }
        /// <summary>
        /// Goes up on every ResetDamage and on every Break that kills at least one cell.
        /// ApplyDamage changes it only through ResetDamage.
        /// </summary>
        public static long StateRevision { get; private set; }
        /// <summary>
        /// Lowercase hex SHA-256 of the sorted layout. It stays empty when there are no cells or
        /// when two walls share an identity, and then ApplyDamage rejects every frame.
        /// </summary>
        public static string LayoutKey { get; private set; } = "";
        public static int CellCount { get { return networkCells.Count; } }
        public static bool Enabled = true;
        public static bool BulletDamage = true;
        public static bool VehicleDamage = true;
        /// <summary>
        /// Gates explosion, bullet and vehicle damage. ApplyDamage ignores it, so a peer without
        /// authority can still mirror received state.
        /// </summary>
        public static bool DamageAuthority = true;
        public static float VehicleMinMass = 350f;
        public static float VehicleMinSpeed = 2.5f;
        /// <summary>
        /// Divides vehicle kinetic energy into hit points. For example, 1000 kg at 5 m/s gives
        /// 0.5*1000*25 = 12500 J, which is 6.25 hp.
        /// </summary>
        public static float JoulesPerHp = 2000f;
        public static int DebrisLayer;
        /// <summary>
        /// When this many debris pieces are alive, broken cells still die but spawn no chunk.
        /// </summary>
        public static int MaxDebris = 120;
        public static int BoundWalls { get { return walls.Count; } }
        public static int MaxRebuildsPerFrame = 4;
        public static int BrokenChunks { get; private set; }
        /// <summary>
        /// Seconds before a chunk starts shrinking. It then shrinks to nothing over a further 1.5 s
        /// and is destroyed.
        /// </summary>
        public static float DebrisLifetime = 25f;
        public static int LiveDebris { get { return debris.Count; } }
        public enum Kind { Brick, Plaster, Sheet, Concrete }
        public enum PuffKind { Hit, Break }

        /// <summary>
        /// c and s are the collider's centre and size in the Cells transform's local space. below,
        /// side and above hold indices into the wall's cell array, and all joins them in that
        /// order.
        /// </summary>
        private sealed class Cell
        {
            public BoxCollider col;
            public Vector3 c, s;
            public float hp, maxHp;
            public bool dead, ground;
            public int[] below, side, above, all;
        }
        /// <summary>
        /// The mesh in original stays untouched. own is an instantiated copy whose triangles
        /// Rebuild edits. damaged means the chunk renderer replaces the intact one, and queued
        /// means the wall is already in the rebuild queue.
        /// </summary>
        private sealed class Wall
        {
            public Transform root, cells, chunkTr;
            public Kind kind;
            public Renderer intact;
            public MeshRenderer chunkRenderer;
            public MeshFilter chunkFilter;
            public Mesh original, own;
            public Cell[] cell;
            public Bounds bounds;
            public bool damaged, queued;

            /// <summary>
            /// Vertex data copied out of the original mesh once by Source. Spawn reads it for every
            /// chunk it builds.
            /// </summary>
            public Vector3[] v, n;
            public Vector4[] tan;
            public Vector2[] uv;
            /// <summary>
            /// byCell[cell][submesh] holds the triangles tagged to one cell. rest[submesh] holds
            /// untagged triangles, which Rebuild always keeps.
            /// </summary>
            public int[][][] byCell;
            public int[][] rest;
            public Material[] mats;
        }
        private sealed class Debris
        {
            public GameObject go;
            public Mesh mesh;
            public float born;
            public Vector3 scale;
        }

        private static readonly List<Wall> walls = new List<Wall>();
        /// <summary>
        /// Keyed by cell collider instance id, so a physics hit leads straight to its wall and
        /// cell.
        /// </summary>
        private static readonly Dictionary<int, KeyValuePair<Wall, int>> byCollider =
            new Dictionary<int, KeyValuePair<Wall, int>>();
        private static readonly Queue<Wall> rebuild = new Queue<Wall>();
        private static readonly List<Debris> debris = new List<Debris>();
        /// <summary>
        /// Ring buffer of the last 32 explosion event ids, so a repeated event id does no damage
        /// twice.
        /// </summary>
        private static readonly ulong[] recent = new ulong[32];
        private static readonly List<Rigidbody> vehicles = new List<Rigidbody>();
        /// <summary>
        /// Time of the next rigidbody rescan. Negative infinity forces a scan on the next call.
        /// </summary>
        private static float vehiclesAt = float.NegativeInfinity;
        private static int recentNext;
        /// <summary>
        /// Union of all wall bounds, valid only when haveArea is set. Vehicles uses it as a coarse
        /// filter.
        /// </summary>
        private static Bounds area;
        private static bool haveArea;

        /// <summary>
        /// Sheet falls to the default of 3. OnLevelLoaded scales the value by cell area.
        /// </summary>
        private static float BaseHp(Kind k)
        {
            switch (k)
            {
                case Kind.Brick: return 12f;
                case Kind.Concrete: return 16f;
                case Kind.Plaster: return 4f;
                default: return 3f;
            }
        }
        /// <summary>
        /// Used only for the mass of debris chunks; Sheet falls to the default.
        /// </summary>
        private static float Density(Kind k)
        {
            switch (k)
            {
                case Kind.Brick: return 1700f;
                case Kind.Concrete: return 2300f;
                case Kind.Plaster: return 900f;
                default: return 400f;
            }
        }
        /// <summary>
        /// Outside play mode, Time.time does not advance, so wall-clock seconds are used instead.
        /// The modulo keeps the value small enough for float precision.
        /// </summary>
        private static float Now { get { return Application.isPlaying ? Time.time : (float)(DateTime.UtcNow.Ticks / 10000000.0 % 100000.0); } }

        // ---- lifecycle ----------------------------------------------------

        private static void Kill(UnityEngine.Object o)
        {
            // Destroy is deferred and only allowed in play mode, so edit mode has to destroy
            // immediately.
            if (o == null) return;
            if (Application.isPlaying) UnityEngine.Object.Destroy(o);
            else UnityEngine.Object.DestroyImmediate(o);
        }

        /// <summary>
        /// ResetDamage runs first so that debris is destroyed and each chunk filter points back at
        /// its shared mesh before the owned copies are destroyed.
        /// </summary>
        public static void OnLevelUnloaded()
        {
            ResetDamage();
            foreach (Wall w in walls)
            {
                if (w.own != null) { Kill(w.own); w.own = null; }
            }
            walls.Clear();
            byCollider.Clear();
            rebuild.Clear();
            vehicles.Clear();
            vehiclesAt = float.NegativeInfinity;
            haveArea = false;
            networkCells.Clear();
            LayoutKey = "";
            BindingGeneration += 1;
            Array.Clear(recent, 0, recent.Length);
            recentNext = 0;
        }

        public static int OnLevelLoaded()
        {
            // Clears any previous binding, so calling this again rebinds from scratch.
            OnLevelUnloaded();
            int skippedUnreadable = 0;
            int cells = 0;
            // Collider instance ids are only stable for the scene they were created in,
            // so the wire identity is assigned fresh after binding and never persisted.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || !t.name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                Transform intact = t.Find(IntactName);
                Transform chunks = t.Find(ChunksName);
                Transform groups = t.Find(CellsName);
                if (intact == null || chunks == null || groups == null) continue;

                MeshFilter mf = chunks.GetComponent<MeshFilter>();
                MeshRenderer mr = chunks.GetComponent<MeshRenderer>();
                Renderer intactRend = intact.GetComponent<Renderer>();
                if (mf == null || mr == null || intactRend == null || mf.sharedMesh == null) continue;
                // A mesh without CPU read access can't supply vertices or triangles for splitting,
                // so the wall is counted and left intact.
                if (!mf.sharedMesh.isReadable) { skippedUnreadable += 1; continue; }

                Wall w = new Wall();
                w.root = t;
                w.cells = groups;
                w.chunkTr = chunks;
                w.intact = intactRend;
                w.chunkRenderer = mr;
                w.chunkFilter = mf;
                w.original = mf.sharedMesh;
                w.kind = ParseKind(t.name);

                BoxCollider[] bcs = groups.GetComponents<BoxCollider>();
                w.cell = new Cell[bcs.Length];
                float baseHp = BaseHp(w.kind);
                for (int i = 0; i < bcs.Length; i++)
                {
                    BoxCollider bc = bcs[i];
                    Cell c = new Cell { col = bc, c = bc.center, s = bc.size };
                    // Hit points scale with face area divided by 0.5, clamped to 0.5..1.8. A 0.5
                    // by 0.5 brick cell gets 12*0.5 = 6 hp, and a 1 by 1 cell gets 12*1.8 = 21.6
                    // hp.
                    c.maxHp = c.hp = baseHp * Mathf.Clamp(c.s.x * c.s.y / 0.5f, 0.5f, 1.8f);
                    w.cell[i] = c;
                    byCollider[bc.GetInstanceID()] = new KeyValuePair<Wall, int>(w, i);
                }
                // A wall with no cell colliders is never added, so it never takes damage.
                if (w.cell.Length == 0) continue;
                Links(w);

                // Expand grows the size by 0.5, so the bounds reach 0.25 past each face.
                // Explosions and the vehicle area test both use these bounds.
                w.bounds = intactRend.bounds;
                w.bounds.Expand(0.5f);
                // The chunk mesh stays hidden until the first damage swaps it in.
                mr.enabled = false;
                intactRend.enabled = true;

                walls.Add(w);
                cells += w.cell.Length;
                if (!haveArea) { area = w.bounds; haveArea = true; }
                else area.Encapsulate(w.bounds);
            }
            if (Log != null && (walls.Count > 0 || skippedUnreadable > 0))
                Log(string.Format("bound {0} walls, {1} chunks{2}",
                    walls.Count, cells,
                    skippedUnreadable > 0 ? ", " + skippedUnreadable + " with unreadable meshes skipped" : ""));
            BindNetworkCells();
            return walls.Count;
        }

        /// <summary>
        /// Joins the hierarchy path with round-trip formatted position, rotation and lossy scale.
        /// Walls with identical paths but different placement therefore get different keys, and the
        /// key does not depend on the machine's culture.
        /// </summary>
        private static string StablePath(Transform transform)
        {
            string path = transform.name;
            for (Transform p = transform.parent; p != null; p = p.parent)
                path = p.name + "/" + path;

            Vector3 position = transform.position;
            Quaternion rotation = transform.rotation;
            Vector3 scale = transform.lossyScale;
            foreach (float value in new[] { position.x, position.y, position.z, rotation.x, rotation.y, rotation.z, rotation.w, scale.x, scale.y, scale.z })
                path += "|" + value.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
            return path;
        }

        private static void BindNetworkCells()
        {
            // Ordinal sorting gives every peer the same wall order, whatever order
            // FindObjectsOfType returned.
            walls.Sort((a, b) => string.CompareOrdinal(StablePath(a.root), StablePath(b.root)));
            System.Text.StringBuilder layout = new System.Text.StringBuilder();
            string previous = null;
            foreach (Wall w in walls)
            {
                string path = StablePath(w.root);
                // Sorting places equal paths next to each other, so comparing with the previous
                // path finds every duplicate.
                if (path == previous)
                {
                    // A wire bit must not be able to target two different objects.
                    networkCells.Clear();
                    LayoutKey = "";
                    if (Log != null) Log("ambiguous overlapping wall identities; multiplayer damage disabled");
                    return;
                }
                previous = path;
                // Records each path, its cell count and every cell's centre and size. Two peers
                // get the same hash only when all of these match.
                layout.Append(path).Append('|').Append(w.cell.Length).Append('|');
                for (int i = 0; i < w.cell.Length; i++)
                {
                    Cell c = w.cell[i];
                    networkCells.Add(new CellAddress { Wall = w, Index = i });
                    foreach (float value in new[] { c.c.x, c.c.y, c.c.z, c.s.x, c.s.y, c.s.z })
                        layout.Append(value.ToString("R", System.Globalization.CultureInfo.InvariantCulture)).Append(',');
                }
            }
            // With no cells, LayoutKey keeps the empty value set during unload.
            if (networkCells.Count == 0) return;
            using (System.Security.Cryptography.SHA256 sha = System.Security.Cryptography.SHA256.Create())
            {
                byte[] hash = sha.ComputeHash(System.Text.Encoding.UTF8.GetBytes(layout.ToString()));
                LayoutKey = BitConverter.ToString(hash).Replace("-", "").ToLowerInvariant();
            }
        }

        public static byte[] CaptureDamage()
        {
            // Bit i sits in byte i>>3 at position i&7, least significant bit first. With 10 cells
            // this makes 2 bytes, and cell 9 is byte 1, bit 1.
            byte[] bits = new byte[(networkCells.Count + 7) / 8];
            for (int i = 0; i < networkCells.Count; i++)
            {
                Cell c = networkCells[i].Wall.cell[networkCells[i].Index];
                if (c.dead) bits[i >> 3] |= (byte)(1 << (i & 7));
            }
            return bits;
        }

        /// <summary>
        /// Returns false and changes nothing unless the layout key, cell count and byte length all
        /// match. Bits only add deaths, so when a locally dead cell is clear in the frame, the
        /// whole scene is reset and the frame applied fresh.
        /// </summary>
        public static bool ApplyDamage(string layout, int count, byte[] bits, bool showNewDebris)
        {
            if (layout != LayoutKey || count != networkCells.Count || bits == null || bits.Length != (count + 7) / 8)
                return false;
            // Unused high bits are not damage anyone asked for. Reject them before
            // allowing a healing frame to reset the local scene.
            if (count % 8 != 0 && bits[bits.Length - 1] >> (count % 8) != 0)
                return false;
            // Finding one cell dead here but alive in the frame is enough to require a full reset.
            bool repair = false;
            for (int i = 0; i < count; i++)
                if ((bits[i >> 3] & (1 << (i & 7))) == 0 && networkCells[i].Wall.cell[networkCells[i].Index].dead)
                {
                    repair = true;
                    break;
                }
            if (repair) ResetDamage();
            for (int i = 0; i < count; i++)
            {
                if ((bits[i >> 3] & (1 << (i & 7))) == 0) continue;
                CellAddress address = networkCells[i];
                Wall w = address.Wall;
                Cell c = w.cell[address.Index];
                if (c.dead) continue;
                // Swaps in the editable chunk mesh and fills the triangle split before any cell is
                // killed.
                if (!w.damaged) Damage(w);
                // After a reset, cells die silently, so a resync does not throw a burst of debris.
                // Otherwise Kill runs with collapsed set, giving puffs and slow-moving chunks.
                // Neither path runs Collapse, so the result matches the bits exactly.
                if (showNewDebris && !repair)
                    Kill(w, address.Index, w.cells.TransformPoint(c.c), 0.4f, true);
                else
                {
                    c.dead = true;
                    c.hp = 0f;
                    if (c.col != null) c.col.enabled = false;
                }
                BrokenChunks += 1;
                // The mesh update is deferred to OnUpdate. The queued flag keeps a wall from
                // entering the queue twice.
                if (!w.queued)
                {
                    w.queued = true;
                    rebuild.Enqueue(w);
                }
            }
            return true;
        }

        /// <summary>
        /// Enum.IsDefined with a string matches only exact, case-sensitive names, so numeric
        /// segments such as "2" never parse as a kind.
        /// </summary>
        private static Kind ParseKind(string name)
        {
            // Kind comes from the first name segment after the prefix that names an enum
            // value, so DW_Concrete_3 gives Concrete. Otherwise it is Brick.
            string[] parts = name.Split('_');
            for (int i = 1; i < parts.Length; i++)
            {
                Kind k;
                if (Enum.IsDefined(typeof(Kind), parts[i]) && Enum.TryParse(parts[i], out k)) return k;
            }
            return Kind.Brick;
        }

        /// <summary>
        /// Links cells whose rectangles in the X/Y plane touch; Z is ignored. Gaps up to 0.04 count
        /// as touching, but the larger overlap must reach 0.1, so cells meeting only at a corner
        /// are not linked.
        /// </summary>
        private static void Links(Wall w)
        {
            int n = w.cell.Length;
            List<int>[] lo = new List<int>[n], side = new List<int>[n], hi = new List<int>[n];
            for (int i = 0; i < n; i++) { lo[i] = new List<int>(); side[i] = new List<int>(); hi[i] = new List<int>(); }
            float gy = float.MaxValue;
            foreach (Cell c in w.cell) gy = Mathf.Min(gy, c.c.y - c.s.y * 0.5f);
            for (int i = 0; i < n; i++)
            {
                Cell a = w.cell[i];
                // Any cell whose bottom lies within 0.08 of the wall's lowest cell bottom counts
                // as resting on the floor.
                a.ground = a.c.y - a.s.y * 0.5f <= gy + 0.08f;
                for (int j = i + 1; j < n; j++)
                {
                    Cell b = w.cell[j];
                    float ox = Mathf.Min(a.c.x + a.s.x * 0.5f, b.c.x + b.s.x * 0.5f) - Mathf.Max(a.c.x - a.s.x * 0.5f, b.c.x - b.s.x * 0.5f);
                    float oy = Mathf.Min(a.c.y + a.s.y * 0.5f, b.c.y + b.s.y * 0.5f) - Mathf.Max(a.c.y - a.s.y * 0.5f, b.c.y - b.s.y * 0.5f);
                    if (ox < -0.04f || oy < -0.04f || Mathf.Max(ox, oy) < 0.1f) continue;
                    // Overlapping more along Y than X means the two cells sit side by side.
                    // Otherwise they are stacked. For example, two 1 by 0.5 cells centred at y
                    // 0.25 and 0.75 give ox = 1 and oy = 0, so the lower cell lists the upper one
                    // as above it.
                    if (oy >= ox) { side[i].Add(j); side[j].Add(i); }
                    else if (a.c.y < b.c.y) { hi[i].Add(j); lo[j].Add(i); }
                    else { lo[i].Add(j); hi[j].Add(i); }
                }
            }
            for (int i = 0; i < n; i++)
            {
                Cell c = w.cell[i];
                c.below = lo[i].ToArray();
                c.side = side[i].ToArray();
                c.above = hi[i].ToArray();
                List<int> all = new List<int>(c.below);
                all.AddRange(c.side);
                all.AddRange(c.above);
                c.all = all.ToArray();
            }
        }

        /// <summary>
        /// Revives every cell on every bound wall and puts the shared mesh back on damaged walls.
        /// The owned copy is kept, and Damage reuses it next time.
        /// </summary>
        public static void ResetDamage()
        {
            foreach (Debris d in debris) { Kill(d.go); Kill(d.mesh); }
            debris.Clear();
            rebuild.Clear();
            foreach (Wall w in walls)
            {
                // Walls whose root has been destroyed are left as they are.
                if (w.root == null) continue;
                foreach (Cell c in w.cell)
                {
                    c.dead = false;
                    c.hp = c.maxHp;
                    if (c.col != null) c.col.enabled = true;
                }
                if (w.damaged)
                {
                    if (w.chunkFilter != null) w.chunkFilter.sharedMesh = w.original;
                    if (w.chunkRenderer != null) w.chunkRenderer.enabled = false;
                    if (w.intact != null) w.intact.enabled = true;
                }
                w.damaged = false;
                w.queued = false;
            }
            BrokenChunks = 0;
            StateRevision += 1;
        }

        public static int NotifyExplosion(Vector3 at, float strength, ulong eventId = 0UL)
        {
            if (!DamageAuthority || !Enabled || walls.Count == 0 || strength <= 0f || !Finite(at)) return 0;
            if (eventId != 0UL)
            {
                // An event id of zero skips this check. Once 32 newer ids have been stored, an old
                // id is overwritten and can apply again.
                foreach (ulong seen in recent) if (seen == eventId) return 0;
                recent[recentNext] = eventId;
                recentNext = (recentNext + 1) % recent.Length;
            }
            // Radius grows with the square root of strength: strength 1 gives 3.1, and strength 4
            // gives 4.7.
            float radius = 1.5f + 1.6f * Mathf.Sqrt(strength);
            int broken = 0;
            foreach (Wall w in walls)
            {
                // The expanded wall bounds reject far walls cheaply before any per-cell work.
                if (w.root == null || w.bounds.SqrDistance(at) > radius * radius) continue;
                Vector3 local = w.cells.InverseTransformPoint(at);
                List<int> first = null;
                for (int i = 0; i < w.cell.Length; i++)
                {
                    Cell c = w.cell[i];
                    if (c.dead) continue;
                    Vector3 d = local - c.c;
                    // Clamping each axis at zero gives the distance from the point to the surface
                    // of the cell box, which is zero inside it.
                    d.x = Mathf.Max(0f, Mathf.Abs(d.x) - c.s.x * 0.5f);
                    d.y = Mathf.Max(0f, Mathf.Abs(d.y) - c.s.y * 0.5f);
                    d.z = Mathf.Max(0f, Mathf.Abs(d.z) - c.s.z * 0.5f);
                    float dist = d.magnitude;
                    if (dist >= radius) continue;
                    float f = 1f - dist / radius;
                    // Damage is 30*strength*f^1.5. At strength 1, a cell touching the blast loses
                    // 30 hp, and one at half the radius loses about 10.6.
                    c.hp -= 30f * strength * f * Mathf.Sqrt(f);
                    if (c.hp <= 0f) (first ?? (first = new List<int>())).Add(i);
                }
                if (first != null) broken += Break(w, first, at, strength);
            }
            return broken;
        }

        /// <summary>
        /// Returns false only when damage is off or the collider isn't a wall cell. Hits on a dead
        /// cell still return true, so a caller can treat the collider as part of a wall.
        /// </summary>
        public static bool NotifyBullet(Collider collider, Vector3 point, Vector3 direction, float strength)
        {
            if (!DamageAuthority || !Enabled || !BulletDamage || collider == null) return false;
            KeyValuePair<Wall, int> kv;
            if (!byCollider.TryGetValue(collider.GetInstanceID(), out kv)) return false;
            Wall w = kv.Key;
            Cell c = w.cell[kv.Value];
            if (c.dead || w.root == null) return true;
            // The puff faces back against the shot. A zero direction falls back to the wall's
            // forward axis.
            Vector3 puffDir = direction.sqrMagnitude > 1e-6f ? -direction.normalized : w.cells.forward;
            if (Puff != null) Puff(PuffKind.Hit, point, puffDir, Mathf.Clamp(strength, 0.3f, 2f), w.kind);
            c.hp -= strength;
            List<int> first = null;
            if (c.hp <= 0f) (first = new List<int>()).Add(kv.Value);
            foreach (int j in c.all)
            {
                Cell k = w.cell[j];
                if (k.dead) continue;
                // Each living neighbour takes a quarter of the hit, so a strong shot can break a
                // cell next to a damaged one.
                k.hp -= strength * 0.25f;
                if (k.hp <= 0f) (first ?? (first = new List<int>())).Add(j);
            }
            // The blast point lies half a unit past the hit along the bullet's path. Spawn
            // therefore pushes chunks back toward the shooter's side.
            if (first != null) Break(w, first, point - puffDir * 0.5f, Mathf.Max(0.3f, strength * 0.3f));
            return true;
        }

        /// <summary>
        /// Damage must come first, because Spawn needs the triangle split that Source builds. Cells
        /// already dead are skipped, so listing a cell twice counts it once. Collapse then drops
        /// whatever lost its support.
        /// </summary>
        private static int Break(Wall w, List<int> first, Vector3 blast, float strength)
        {
            if (!w.damaged) Damage(w);
            int n = 0;
            foreach (int i in first)
                if (!w.cell[i].dead) { Kill(w, i, blast, strength, false); n += 1; }
            n += Collapse(w, blast);
            if (!w.queued) { w.queued = true; rebuild.Enqueue(w); }
            BrokenChunks += n;
            if (n > 0) StateRevision += 1;
            return n;
        }

        private static void Damage(Wall w)
        {
            w.damaged = true;
            // Source runs before the copy is made, and it caches only once.
            Source(w);
            if (w.own == null)
            {
                w.own = UnityEngine.Object.Instantiate(w.original);
                w.own.name = w.original.name + "_Damaged";
            }
            w.chunkFilter.sharedMesh = w.own;
            // Copying the lightmap slot lets the chunk mesh use the same baked lighting as the
            // intact renderer it replaces.
            w.chunkRenderer.lightmapIndex = w.intact.lightmapIndex;
            w.chunkRenderer.lightmapScaleOffset = w.intact.lightmapScaleOffset;
            w.chunkRenderer.enabled = true;
            w.intact.enabled = false;
        }

        private static void Kill(Wall w, int i, Vector3 blast, float strength, bool collapsed)
        {
            // Marks the cell dead, disables its collider, fires a break puff at its world centre
            // and spawns a chunk if under the debris cap.
            Cell c = w.cell[i];
            c.dead = true; c.hp = 0f;
            if (c.col != null) c.col.enabled = false;
            Vector3 centre = w.cells.TransformPoint(c.c);
            if (Puff != null) Puff(PuffKind.Break, centre,
                w.cells.forward * (Vector3.Dot(blast - centre, w.cells.forward) > 0f ? 1f : -1f),
                Mathf.Clamp(c.s.x * c.s.y * 3f, 0.4f, 3f), w.kind);
            if (debris.Count < MaxDebris) Spawn(w, i, centre, blast, strength, collapsed);
        }

        // A cell is held only by chains resting on the floor or by two lateral side
        // ties. A single support falls with the whole stranded chain, instead of
        // leaving a line of cells floating one brick above the ruin.
        private static int Collapse(Wall w, Vector3 blast)
        {
            // Each pass flood-fills from living floor cells through all links, and every cell it
            // misses falls. A cell it reaches with no living cell below falls unless at least two
            // side neighbours are alive. Deaths can strand more cells, so this repeats up to 32
            // times or until a pass kills nothing.
            int n = w.cell.Length, total = 0;
            bool[] done = new bool[n];
            Queue<int> q = new Queue<int>();
            for (int cascade = 0; cascade < 32; cascade++)
            {
                Array.Clear(done, 0, n);
                q.Clear();
                for (int i = 0; i < n; i++)
                    if (!w.cell[i].dead && w.cell[i].ground) { done[i] = true; q.Enqueue(i); }
                while (q.Count > 0)
                {
                    int i = q.Dequeue();
                    foreach (int j in w.cell[i].all) if (!done[j] && !w.cell[j].dead) { done[j] = true; q.Enqueue(j); }
                }
                bool any = false;
                for (int i = 0; i < n; i++)
                {
                    Cell c = w.cell[i];
                    if (c.dead) continue;
                    bool falls = !done[i];
                    // Floor cells and cells with no listed cells below skip the support test; only
                    // reachability holds them.
                    if (!falls && !c.ground && c.below.Length > 0)
                    {
                        bool support = false;
                        foreach (int j in c.below) if (!w.cell[j].dead) { support = true; break; }
                        if (!support)
                        {
                            int lateral = 0;
                            foreach (int j in c.side) if (!w.cell[j].dead) lateral += 1;
                            falls = lateral < 2;
                        }
                    }
                    if (!falls) continue;
                    Kill(w, i, blast, 0.3f, true);
                    total += 1;
                    any = true;
                }
                if (!any) break;
            }
            return total;
        }

        private static void Source(Wall w)
        {
            if (w.byCell != null) return;
            Mesh m = w.original;
            w.v = m.vertices; w.n = m.normals; w.tan = m.tangents; w.uv = m.uv;
            // The rounded X of the third UV channel tags each vertex with its cell index. If the
            // channel is missing or the wrong length, every triangle goes to rest.
            Vector2[] ids = m.uv3;
            bool tagged = ids != null && ids.Length == w.v.Length;
            int sub = m.subMeshCount, cells = w.cell.Length;
            // The extra row, at index cells, counts rest triangles. A counting pass sizes the
            // arrays exactly before the fill pass below copies triangles in.
            int[,] count = new int[cells + 1, sub];
            int[][] src = new int[sub][];
            for (int s = 0; s < sub; s++)
            {
                // Read each submesh once. The Il2Cpp accessor can copy both vertices
                // and triangles on every call, so both construction passes use src[s].
                src[s] = m.GetTriangles(s);
                int[] t = src[s];
                // Only the first vertex's tag decides where a triangle goes.
                for (int i = 0; i + 2 < t.Length; i += 3) count[Id(ids, tagged, t[i], cells), s] += 3;
            }
            w.byCell = new int[cells][][];
            w.rest = new int[sub][];
            for (int i = 0; i < cells; i++)
            {
                w.byCell[i] = new int[sub][];
                for (int s = 0; s < sub; s++) w.byCell[i][s] = new int[count[i, s]];
            }
            for (int s = 0; s < sub; s++) w.rest[s] = new int[count[cells, s]];
            int[,] at = new int[cells + 1, sub];
            for (int s = 0; s < sub; s++)
            {
                int[] t = src[s];
                for (int i = 0; i + 2 < t.Length; i += 3)
                {
                    int c = Id(ids, tagged, t[i], cells);
                    int[] dst = c < cells ? w.byCell[c][s] : w.rest[s];
                    int p = at[c, s];
                    dst[p] = t[i]; dst[p + 1] = t[i + 1]; dst[p + 2] = t[i + 2];
                    at[c, s] = p + 3;
                }
            }
            // Keeps a copy of the renderer's materials, one per submesh, for debris.
            Material[] mats = w.chunkRenderer.sharedMaterials;
            w.mats = new Material[mats.Length];
            for (int s = 0; s < mats.Length; s++) w.mats[s] = mats[s];
        }

        private static int Id(Vector2[] ids, bool has, int vertex, int cells)
        {
            if (!has) return cells;
            // Adding 0.5 before the int cast rounds a tag like 2.4 or 1.6 to the nearest index.
            // Any result outside 0..cells-1 sends the triangle to rest.
            int id = (int)(ids[vertex].x + 0.5f);
            return id >= 0 && id < cells ? id : cells;
        }

        // ---- frame --------------------------------------------------------

        public static void OnUpdate()
        {
            // Work runs in this order: vehicle impacts, then at most MaxRebuildsPerFrame mesh
            // rebuilds, then debris ageing. Walls left in the queue wait for later frames.
            if (DamageAuthority && Enabled && VehicleDamage && walls.Count > 0) Vehicles();
            for (int i = 0; i < MaxRebuildsPerFrame && rebuild.Count > 0; i++)
            {
                Wall w = rebuild.Dequeue();
                // Clearing the flag on dequeue lets a later break queue the wall again.
                w.queued = false;
                if (w.root != null && w.damaged) Rebuild(w);
            }
            float now = Now;
            // Iterates backwards so RemoveAt doesn't skip entries.
            for (int i = debris.Count - 1; i >= 0; i--)
            {
                Debris d = debris[i];
                float age = now - d.born;
                // If the chunk object was destroyed elsewhere, its mesh is still freed here.
                if (d.go == null) { Kill(d.mesh); debris.RemoveAt(i); continue; }
                if (age > DebrisLifetime + 1.5f)
                {
                    Kill(d.go); Kill(d.mesh); debris.RemoveAt(i);
                    continue;
                }
                if (age > DebrisLifetime)
                    d.go.transform.localScale = d.scale * Mathf.Clamp01(1f - (age - DebrisLifetime) / 1.5f);
            }
        }

        private static void Vehicles()
        {
            float now = Now;
            // Rescans for non-kinematic rigidbodies at or above VehicleMinMass every 1.5 s.
            // Between rescans, the cached list is used.
            if (now >= vehiclesAt)
            {
                vehiclesAt = now + 1.5f;
                vehicles.Clear();
                foreach (Rigidbody r in UnityEngine.Object.FindObjectsOfType<Rigidbody>())
                    if (r != null && !r.isKinematic && r.mass >= VehicleMinMass) vehicles.Add(r);
            }
            if (vehicles.Count == 0 || !haveArea) return;
            // Clamping the frame time keeps the sweep length reasonable at very high or low frame
            // rates. Edit mode uses 1/30.
            float dt = Application.isPlaying ? Mathf.Clamp(Time.deltaTime, 1f / 120f, 1f / 20f) : 1f / 30f;
            Bounds b = area;
            b.Expand(8f);
            for (int v = 0; v < vehicles.Count; v++)
            {
                Rigidbody r = vehicles[v];
                if (r == null || r.isKinematic) continue;
                Vector3 vel = r.velocity;
                float sp = vel.magnitude;
                if (sp < VehicleMinSpeed || !Finite(vel)) continue;
                Vector3 com = r.worldCenterOfMass;
                if (!b.Contains(com)) continue;
                Vector3 dir = vel / sp;
                // The sweep reaches three frames ahead plus 0.3. At 10 m/s and 1/60 s, that is 0.5
                // + 0.3 = 0.8.
                RaycastHit[] hits = r.SweepTestAll(dir, sp * dt * 3f + 0.3f, QueryTriggerInteraction.Ignore);
                if (hits == null || hits.Length == 0) continue;
                float dmg = 0.5f * r.mass * sp * sp / JoulesPerHp;
                Dictionary<Wall, List<int>> per = null;
                foreach (RaycastHit h in hits)
                {
                    if (h.collider == null) continue;
                    KeyValuePair<Wall, int> kv;
                    if (!byCollider.TryGetValue(h.collider.GetInstanceID(), out kv)) continue;
                    Wall w = kv.Key;
                    Cell c = w.cell[kv.Value];
                    if (c.dead || w.root == null) continue;
                    if (per == null) per = new Dictionary<Wall, List<int>>();
                    List<int> first;
                    if (!per.TryGetValue(w, out first)) per[w] = first = new List<int>();
                    c.hp -= dmg;
                    // Contains keeps a cell from being listed twice when several hits damage it.
                    // The hit cell takes the full kinetic damage, and its neighbours take 40
                    // percent.
                    if (c.hp <= 0f && !first.Contains(kv.Value)) first.Add(kv.Value);
                    foreach (int j in c.all)
                    {
                        Cell k = w.cell[j];
                        if (k.dead) continue;
                        k.hp -= dmg * 0.4f;
                        if (k.hp <= 0f && !first.Contains(j)) first.Add(j);
                    }
                }
                if (per == null) continue;
                int total = 0;
                foreach (KeyValuePair<Wall, List<int>> kv in per)
                    if (kv.Value.Count > 0) total += Break(kv.Key, kv.Value, com - dir * 1.5f, Mathf.Clamp(sp / 4f, 0.5f, 4f));
                // Each broken cell removes 4 percent of speed, down to a floor of 60 percent. Five
                // cells leave 80 percent.
                if (total > 0) r.velocity = vel * Mathf.Max(0.6f, 1f - 0.04f * total);
            }
        }

        /// <summary>
        /// Only triangle lists change: rest triangles first, then those of each living cell.
        /// Vertices are never touched. Passing false keeps the mesh bounds as they were.
        /// </summary>
        private static void Rebuild(Wall w)
        {
            Mesh m = w.own;
            if (m == null) return;
            int sub = w.rest.Length;
            for (int s = 0; s < sub; s++)
            {
                List<int> tri = new List<int>(w.rest[s]);
                for (int i = 0; i < w.cell.Length; i++)
                    if (!w.cell[i].dead) tri.AddRange(w.byCell[i][s]);
                m.SetTriangles(tri.ToArray(), s, false);
            }
        }

        /// <summary>
        /// Builds a chunk mesh from one cell's triangles. A dictionary copies each shared vertex
        /// once and renumbers the indices. Positions move from Chunks space into Cells space and
        /// are offset by the cell centre, so the chunk pivots on its centre.
        /// </summary>
        private static void Spawn(Wall w, int i, Vector3 centre, Vector3 blast, float strength, bool collapsed)
        {
            if (w.byCell == null) return;
            Cell c = w.cell[i];
            int[][] mine = w.byCell[i];
            Dictionary<int, int> map = new Dictionary<int, int>();
            List<Vector3> vs = new List<Vector3>(), ns = new List<Vector3>();
            List<Vector4> ts = new List<Vector4>();
            List<Vector2> uv = new List<Vector2>();
            List<int[]> subs = new List<int[]>();
            List<Material> mats = new List<Material>();
            bool hasN = w.n != null && w.n.Length == w.v.Length, hasT = w.tan != null && w.tan.Length == w.v.Length, hasUv = w.uv != null && w.uv.Length == w.v.Length;
            for (int s = 0; s < mine.Length; s++)
            {
                int[] src = mine[s];
                if (src.Length == 0) continue;
                int[] t = new int[src.Length];
                for (int j = 0; j < src.Length; j++)
                {
                    int src_i = src[j];
                    int dst;
                    if (!map.TryGetValue(src_i, out dst))
                    {
                        dst = vs.Count;
                        map[src_i] = dst;
                        vs.Add(w.cells.InverseTransformPoint(w.chunkTr.TransformPoint(w.v[src_i])) - c.c);
                        ns.Add(hasN ? w.cells.InverseTransformDirection(w.chunkTr.TransformDirection(w.n[src_i])) : Vector3.forward);
                        if (hasT)
                        {
                            Vector3 rt = w.cells.InverseTransformDirection(w.chunkTr.TransformDirection(new Vector3(w.tan[src_i].x, w.tan[src_i].y, w.tan[src_i].z)));
                            ts.Add(new Vector4(rt.x, rt.y, rt.z, w.tan[src_i].w));
                        }
                        uv.Add(hasUv ? w.uv[src_i] : Vector2.zero);
                    }
                    t[j] = dst;
                }
                subs.Add(t);
                mats.Add(s < w.mats.Length ? w.mats[s] : null);
            }
            // A chunk with fewer than three vertices can't form a triangle, so no object is made.
            if (vs.Count < 3) return;
            Mesh m = new Mesh { name = "NML_WallChunk" };
            m.vertices = vs.ToArray();
            m.normals = ns.ToArray();
            m.uv = uv.ToArray();
            if (hasT) m.tangents = ts.ToArray();
            m.subMeshCount = subs.Count;
            for (int s = 0; s < subs.Count; s++) m.SetTriangles(subs[s], s, false);
            m.RecalculateBounds();
            GameObject go = new GameObject("NML_WallChunk");
            go.layer = DebrisLayer;
            Transform tr = go.transform;
            tr.position = centre;
            tr.rotation = w.cells.rotation;
            go.AddComponent<MeshFilter>().sharedMesh = m;
            go.AddComponent<MeshRenderer>().sharedMaterials = mats.ToArray();
            BoxCollider bc = go.AddComponent<BoxCollider>();
            // The box is 80 percent of the cell, at least 0.05 per axis. Collisions with the
            // living neighbour cells are ignored, so the chunk doesn't catch on them.
            bc.size = new Vector3(Mathf.Max(0.05f, c.s.x * 0.8f), Mathf.Max(0.05f, c.s.y * 0.8f), Mathf.Max(0.05f, c.s.z * 0.8f));
            foreach (int j in c.all)
            {
                BoxCollider o = w.cell[j].col;
                if (o != null && o.enabled) Physics.IgnoreCollision(bc, o, true);
            }
            // The chunk is registered before the play-mode check, so edit-mode chunks also age out
            // and get destroyed.
            debris.Add(new Debris { go = go, mesh = m, born = Now, scale = tr.localScale });
            if (!Application.isPlaying) return;
            Rigidbody rb = go.AddComponent<Rigidbody>();
            float v = c.s.x * c.s.y * c.s.z;
            // Mass is volume times density times 0.15, clamped to 3..60. A 0.5 by 0.25 by 0.2
            // brick gives 0.025*1700*0.15, about 6.4.
            rb.mass = Mathf.Clamp(v * Density(w.kind) * 0.15f, 3f, 60f);
            rb.drag = 0.05f;
            rb.angularDrag = 0.3f;
            rb.interpolation = RigidbodyInterpolation.Interpolate;
            rb.collisionDetectionMode = CollisionDetectionMode.ContinuousSpeculative;
            if (collapsed)
            {
                rb.velocity = UnityEngine.Random.insideUnitSphere * 0.4f;
                return;
            }
            Vector3 dir = centre - blast;
            float dist = Mathf.Max(0.4f, dir.magnitude);
            dir /= dist;
            // The push falls with distance and with the root of mass. Strength 1 at distance 1 on
            // that brick gives 14/(1*2.52), about 5.5, within the 0.3..14 clamp.
            float push = Mathf.Clamp(strength * 14f / (dist * Mathf.Sqrt(rb.mass)), 0.3f, 14f);
            rb.velocity = dir * push + Vector3.up * UnityEngine.Random.Range(0.3f, 1.5f);
            rb.angularVelocity = UnityEngine.Random.insideUnitSphere * (6f / Mathf.Sqrt(rb.mass + 1f));
        }

        /// <summary>
        /// Rejects NaN and infinite components; damage entry points use it to check positions and
        /// velocities.
        /// </summary>
        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z)
                && !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
