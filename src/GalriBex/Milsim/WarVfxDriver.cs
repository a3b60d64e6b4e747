/*
 * Drives battlefield particle effects. Bind reads a chunked JSON manifest under each scene object
 * named RootName into a Map: nine particle channels, an x/z surface grid, and 8 m spatial buckets
 * of trench anchors, ceiling points and, from a separate scene root, bushes. The host reports
 * explosions, impacts, shots, movement and snow through the Notify methods. Each one is gated by
 * the enabled features, the distance to the listener, the map bounds and, for explosions, impacts
 * and shots, by Event's dedupe and per-second limits. Every particle then goes through Emit, which
 * enforces per-frame, total and per-channel budgets. OnUpdate must run every frame with the head
 * position: it sets the listener (until it has, nothing is drawn), releases the delayed Pending
 * and Later bursts, settles props felled by KnockOver, and spawns ambient dust. All state is
 * static and shared across maps, and OnLevelUnloaded/OnLevelLoaded reset it.
 */
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using UnityEngine;
using UnityEngine.SceneManagement;
using GalriBex.Content;

namespace GalriBex.Milsim
{
    /// <summary>
    /// Holds every binding and queue in static fields, so one effect state serves all bound maps at
    /// once.
    /// </summary>
    public static class WarVfxDriver
    {
        /// <summary>
        /// Bind and OnLevelLoaded compare object names to this exactly; an object with any other
        /// name is never bound.
        /// </summary>
        public const string RootName = "NML_VfxSystem";
        /// <summary>
        /// Bind rejects any manifest whose schema field differs from this value.
        /// </summary>
        public const int Schema = 1;
        /// <summary>
        /// BindBushes looks for a top-level object with this name, in the same scene as the effect
        /// root, that carries the BushIndex child.
        /// </summary>
        public const string BushRootName = "NML_Undergrowth";
        /// <summary>
        /// Trench cross-section in the map root's local space. The mean y of left and right is the
        /// deck height, forward is the trench axis, and the two half extents bound the box
        /// ScheduleFallout tests; Bind accepts half extents only in (0, 8].
        /// </summary>
        [Serializable]
        public sealed class Anchor
        {
            public Vector3 floor, left, right, forward;
            public float halfWidth, halfLength, wet;
        }

        [Serializable]
        public sealed class Manifest
        {
            public int schema = Schema;
            /// <summary>
            /// Bind requires columns and rows in 1..64 and surfaces to hold exactly columns*rows
            /// entries, read row-major as z * columns + x.
            /// </summary>
            public int seed, columns, rows;
            public string map;
            /// <summary>
            /// min and size describe the map box in root-local space, used by At and Ground. wind
            /// is a local direction that is converted with TransformDirection before use.
            /// </summary>
            public Vector3 min, size, wind;
            /// <summary>
            /// Emit clamps intensity to 0..2 and multiplies every count for this map by it. Callers
            /// clamp wet to 0..1 or scale by it, and it thins and darkens dust.
            /// </summary>
            public float intensity = 1f, wet;
            public int[] surfaces;
            public Anchor[] trenches;
            /// <summary>
            /// Flat x,y,z triples of ceiling points in root-local space. Bind uses them only when
            /// the length is a multiple of 3 and holds at most 8192 points, and a null array simply
            /// binds no ceilings.
            /// </summary>
            [OptionalField] public float[] ceil;
        }

        [Serializable]
        public sealed class BushIndex
        {
            public int schema = 1;
            /// <summary>
            /// BindBushes clamps look to 0..3. 0 gives green leaves, 1 brown, 2 and 3 bare twigs,
            /// and 3 also adds the snow channel.
            /// </summary>
            public int look;
            public float[] b;
            // b = (x, y, z, r, h) per bush
        }

        /// <summary>
        /// One shrub in bush-root local space: c is the base centre, r the horizontal radius in (0,
        /// 6] and h the height in (0, 8]. Tests treat it as an ellipsoid centred h/2 above c.
        /// </summary>
        internal sealed class Bush
        {
            public Vector3 c; public float r, h;
            /// <summary>
            /// Per-bush cooldown that BushHit and BrushBush consult before shedding particles; the
            /// BushShaken callback runs without it.
            /// </summary>
            readonly VegetationShedCooldown shedding = new VegetationShedCooldown();
            internal bool TryShed(float now) => shedding.TryShed(now);
        }

        /// <summary>
        /// One bound effect root. The anchor and ceiling buckets use root-local coordinates, while
        /// the bush buckets use bush-root coordinates.
        /// </summary>
        sealed class Map
        {
            /// <summary>
            /// Indexed like Names. Slots 0..6 are always filled after a successful Bind; slots 7
            /// and 8 may stay null.
            /// </summary>
            public readonly ParticleSystem[] channels = new ParticleSystem[9];
            public readonly Dictionary<Vector2Int, List<Anchor>> anchors = new Dictionary<Vector2Int, List<Anchor>>();
            public readonly Dictionary<Vector2Int, List<Bush>> bushes = new Dictionary<Vector2Int, List<Bush>>();
            public readonly Dictionary<Vector2Int, List<Vector3>> ceilings = new Dictionary<Vector2Int, List<Vector3>>();
            public Transform root, bushRoot;
            public Manifest data;
            public int bushLook;
        }

        /// <summary>
        /// pos and rot hold the world pose captured at bind time, which RestoreKnocked puts back.
        /// down marks a felled prop, lean accumulates degrees, and at is the time of the fall.
        /// </summary>
        sealed class Knock
        {
            public Transform t;
            public Vector3 pos;
            public Quaternion rot;
            public Rigidbody rb;
            public bool canFall, down;
            public float lean, at;
        }

        /// <summary>
        /// Bit i enables channel i. Allowed folds channel 8 onto bit 7, so BushHits covers both
        /// bush channels, and All sets exactly the eight bits.
        /// </summary>
        [Flags]
        public enum Feature
        {
            None = 0, ExplosionDust = 1 << 0, Smoke = 1 << 1, Debris = 1 << 2,
            TrenchFallout = 1 << 3, ImpactDust = 1 << 4, MovementDust = 1 << 5,
            AmbientDust = 1 << 6, BushHits = 1 << 7, All = 255
        }
        public enum Quality { Low, Balanced, High }
        /// <summary>
        /// Auto asks Ground to read the manifest grid; the other values match the 0..5 codes stored
        /// in Manifest.surfaces.
        /// </summary>
        public enum Surface { Auto = -1, Soil, Gravel, Snow, Water, Concrete, Metal }

        /// <summary>
        /// Channel order used by every Emit call: 0 blast dust, 1 smoke, 2 clods, 3 trench and
        /// ceiling dust, 4 impact haze, 5 footstep dust, 6 ambient, 7 leaf bits, 8 bush snow.
        /// </summary>
        static readonly string[] Names = { "BlastDust", "Smoke", "DirtClods", "TrenchDust", "ImpactDust", "MovementDust", "AmbientDust", "BushBits", "BushSnow" };
        /// <summary>
        /// Bind fails if any of the first seven channels is missing; only the two bush channels are
        /// optional.
        /// </summary>
        const int Required = 7;
        /// <summary>
        /// Never holds more than 8 maps, because Bind and OnLevelLoaded both stop at that count.
        /// </summary>
        static readonly List<Map> maps = new List<Map>();
        public static int KnockableCount => knockables.Count;
        public static int BoundMaps => maps.Count;
        /// <summary>
        /// Walks every bush bucket on each read, so its cost grows with the number of bound bushes.
        /// </summary>
        public static int BoundBushes { get { int n = 0; foreach (Map m in maps) foreach (List<Bush> l in m.bushes.Values) n += l.Count; return n; } }
        public static int PendingCount => pending.Count;
        public static Feature Features => features;
        public static Quality CurrentQuality => quality;
        /// <summary>
        /// Ring of the last 128 accepted nonzero event ids. recentNext only grows and is reduced
        /// modulo the length when written.
        /// </summary>
        static readonly ulong[] recent = new ulong[128];
        static int recentNext;
        /// <summary>
        /// frame/frameEmitted count particles emitted in the current rendered frame.
        /// events/impactEvents count accepted events inside the one-second window that starts at
        /// eventWindow.
        /// </summary>
        static int frame = -1, frameEmitted, events, impactEvents;
        static float eventWindow;
        /// <summary>
        /// Last finite head position passed to OnUpdate. Visible requires hasListener, so every
        /// effect is silent before the first update and after an invalidation or unload.
        /// </summary>
        static Vector3 listener;
        static bool hasListener;
        /// <summary>
        /// Trench fallout queued by ScheduleFallout (at most 32) and released by OnUpdate once Now
        /// reaches at.
        /// </summary>
        struct Pending { public Map map; public Vector3 p, velocity; public float at, strength, wet; }
        static readonly List<Pending> pending = new List<Pending>(32);
        /// <summary>
        /// Generic delayed burst. OnUpdate replays it through Emit unchanged, so features,
        /// visibility and budgets are checked at release time, not when it is queued.
        /// </summary>
        struct Later { public Map map; public int channel, count; public Vector3 p, velocity; public float at, size, life; public Color colour; }
        static readonly List<Later> later = new List<Later>(64);
        /// <summary>(centre, radius, intensity, direction) - raised when a bush is hit or brushed.
        /// Subscribers need not exist.</summary>
        public static Action<Vector3, float, float, Vector3> BushShaken;

        /// <summary>Host-supplied collider filter and surface lookup used by the world raycasts.</summary>
        public static Func<Collider, bool> WorldColliderFilter;
        /// <summary>
        /// Consulted only when a surface must be found from a hit collider. A returned Auto falls
        /// back to the manifest grid inside Ground.
        /// </summary>
        public static Func<Collider, Surface> SurfaceResolver;
        /// <summary>
        /// Every layer except built-in layer 2 (Ignore Raycast).
        /// </summary>
        public static int WorldMask = ~(1 << 2);

        /// <summary>
        /// RaycastAll returns hits in no guaranteed order, so the loop keeps the closest hit that
        /// passes the filter. A rejected nearer collider therefore does not hide an accepted one
        /// behind it.
        /// </summary>
        public static bool RaycastWorld(Vector3 origin, Vector3 direction, out RaycastHit hit, float distance)
        {
            hit = default(RaycastHit);
            bool any = false;
            var nearest = distance;
            var hits = Physics.RaycastAll(origin, direction, distance, WorldMask, QueryTriggerInteraction.Ignore);
            foreach (RaycastHit h in hits)
            {
                if (h.collider == null || (WorldColliderFilter != null && !WorldColliderFilter(h.collider))) continue;
                if (h.distance > nearest) continue;
                hit = h; nearest = h.distance; any = true;
            }
            return any;
        }

        /// <summary>
        /// True when any accepted world collider lies within distance along the direction.
        /// </summary>
        static bool WorldBlocked(Vector3 origin, Vector3 direction, float distance)
        {
            RaycastHit unused;
            return RaycastWorld(origin, direction, out unused, distance);
        }

        static bool WorldLinecast(Vector3 start, Vector3 end) => WorldBlocked(start, (end - start).normalized, (end - start).magnitude);

        /// <summary>
        /// Checks a 0.25 m sphere so that NotifyImpact ignores points that are not on accepted
        /// world geometry.
        /// </summary>
        static bool WorldSurfaceNear(Vector3 point)
        {
            foreach (Collider c in Physics.OverlapSphere(point, 0.25f, WorldMask, QueryTriggerInteraction.Ignore)) if (c && (WorldColliderFilter == null || WorldColliderFilter(c))) return true;
            return false;
        }

        /// <summary>Let the listener rediscover its own body after a room load instead of trusting a coordinate.</summary>
        public static void InvalidateListener() { hasListener = false; pending.Clear(); later.Clear(); }
        /// <summary>
        /// Set through Configure and read by Allowed, Event and the Notify methods before any work
        /// is done.
        /// </summary>
        static Feature features = Feature.All;
        static Quality quality = Quality.Balanced;
        static float intensity = 1f;
        /// <summary>
        /// Fixed seed, so the same sequence of calls produces the same offsets, sizes and rotations
        /// from run to run.
        /// </summary>
        static readonly System.Random random = new System.Random(1917);
        /// <summary>
        /// Unscaled real time, so cooldowns and delayed bursts keep advancing while Time.timeScale
        /// is zero.
        /// </summary>
        static float Now => Time.realtimeSinceStartup;

        /// <summary>
        /// Drops all queued bursts and resizes every channel to the new budget. Example: with
        /// Balanced (800), smoke gets 800/3 = 266 particles and every other channel 800/6 = 133;
        /// with Low (280), 93 and 46.
        /// </summary>
        public static void Configure(Feature enabled, Quality detail = Quality.Balanced, float amount = 1f)
        {
            // The clamp maps any out-of-range enum value onto Low or High.
            int q = Mathf.Clamp((int)detail, 0, 2);
            // Compares against the previous quality before it is overwritten, so lowering the
            // detail clears existing particles.
            bool lowered = q < (int)quality;
            features = enabled & Feature.All;
            quality = (Quality)q;
            // A NaN or infinite amount falls back to 1; any other value is clamped to 0..2.
            intensity = Finite(amount) ? Mathf.Clamp(amount, 0f, 2f) : 1f;
            pending.Clear();
            later.Clear();
            foreach (Map m in maps)
                for (int i = 0; i < m.channels.Length; i++)
                    if (m.channels[i] != null)
                    {
                        // Clears a channel when its feature is now off, when intensity is zero, or
                        // when quality was lowered, so stale particles don't outlive the setting.
                        if (!Allowed(i) || intensity <= 0f || lowered) m.channels[i].Clear(true);
                        var main = m.channels[i].main;
                        main.maxParticles = Mathf.Max(8, ParticleBudget / (i == 1 ? 3 : 6));
                        // Noise stays off for the clod channel and everywhere at Low quality.
                        var noise = m.channels[i].noise; noise.enabled = i != 2 && quality != Quality.Low;
                        // Also clears a channel whose current particle count already exceeds its
                        // new cap.
                        if (m.channels[i].particleCount > main.maxParticles) m.channels[i].Clear(true);
                    }
        }

        /// <summary>
        /// Channel index to feature bit, with indices above 7 mapped onto bit 7. Example:
        /// Allowed(8) tests 1 &lt;&lt; 7, the BushHits flag.
        /// </summary>
        static bool Allowed(int i) => (((int)features) & (1 << Math.Min(i, 7))) != 0;

        /// <summary>
        /// Resets only the queues, the dedupe ring and the rate counters. Bindings, live particles,
        /// knocked props and the listener are kept.
        /// </summary>
        public static void ResetTransientEvents()
        {
            pending.Clear(); later.Clear(); Array.Clear(recent, 0, recent.Length); recentNext = 0; frame = -1; impactEvents = events = frameEmitted = 0; eventWindow = 0;
        }

        /// <summary>
        /// Stops and clears all particles, then restores knocked props before the lists are
        /// dropped. RestoreKnocked needs the knockables list to find them.
        /// </summary>
        public static void OnLevelUnloaded()
        {
            foreach (Map m in maps) foreach (ParticleSystem p in m.channels) if (p != null) p.Stop(true, ParticleSystemStopBehavior.StopEmittingAndClear);
            RestoreKnocked();
            // The brushed map is cleared here too, so brush cooldowns never carry into a new
            // level.
            maps.Clear(); pending.Clear(); later.Clear(); brushed.Clear();
            Array.Clear(recent, 0, recent.Length); recentNext = 0; hasListener = false;
            frame = -1; impactEvents = events = frameEmitted = 0; nextFallout = nextAmbient = eventWindow = 0;
        }

        /// <summary>Clears all state, then binds every effect root present in the loaded scenes.</summary>
        public static void OnLevelLoaded()
        {
            // Starting with a full unload lets this be called repeatedly without binding a root
            // twice.
            OnLevelUnloaded();
            // FindObjectsOfType returns only active objects, so an inactive effect root is not
            // bound here; Bind can still be called directly.
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
                if (t.name == RootName && maps.Count < 8) Bind(t.gameObject);
            // Reapplies the current settings so the newly bound channels get their particle caps
            // and noise state.
            Configure(features, quality, intensity);
        }

        /// <summary>
        /// Returns false without adding a map if any check fails. Duplicates, a full list of 8, and
        /// a wrongly named object are rejected first.
        /// </summary>
        public static bool Bind(GameObject root)
        {
            if (root == null || root.name != RootName || maps.Count >= 8 || maps.Exists(m => m.root == root.transform)) return false;
            string json; string error;
            // ChunkedJson.TryRead assembles the manifest text from the Manifest child; if it
            // reports failure, the root is not bound.
            if (!ChunkedJson.TryRead(new UnityJsonChunks(root.transform.Find("Manifest")), out json, out error, 4096)) return false;
            Manifest m;
            // Malformed JSON surfaces as SerializationException or ArgumentException, and both
            // reject the root.
            try { using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json))) m = (Manifest)new DataContractJsonSerializer(typeof(Manifest)).ReadObject(ms); }
            catch (SerializationException) { return false; }
            catch (ArgumentException) { return false; }
            // Bounds the grid to 64x64 and requires surfaces.Length == columns*rows, for example
            // 10x20 needs 200 entries. Every vector and scalar must be finite, and trenches must
            // exist with at most 8192 entries.
            if (m == null || m.schema != Schema || m.columns < 1 || m.rows < 1 || m.columns > 64 || m.rows > 64 || m.surfaces == null ||
                m.surfaces.Length != m.columns * m.rows || !Finite(m.min) || !Finite(m.size) || m.size.x <= 0 || m.size.z <= 0 || !Finite(m.wind) || !Finite(m.intensity) || !Finite(m.wet) ||
                m.trenches == null || m.trenches.Length > 8192) return false;
            Map map = new Map { root = root.transform, data = m };
            for (int i = 0; i < Names.Length; i++)
            {
                // Each channel is searched as Channels/<name>. The assignment inside the condition
                // leaves the slot null when the component is absent.
                Transform t = root.transform.Find("Channels/" + Names[i]);
                if (t == null || (map.channels[i] = t.GetComponent<ParticleSystem>()) == null) { if (i < Required) return false; }
            }
            // Bush binding never rejects the map; any problem there just leaves the map without
            // bushes.
            BindBushes(map, root);
            // Ceiling points are filtered one by one: a non-finite triple is skipped, not fatal.
            if (m.ceil != null && m.ceil.Length % 3 == 0 && m.ceil.Length <= 8192 * 3)
                for (int i = 0; i < m.ceil.Length; i += 3)
                {
                    var p = new Vector3(m.ceil[i], m.ceil[i + 1], m.ceil[i + 2]);
                    if (!Finite(p)) continue;
                    var key = Key(p);
                    if (!map.ceilings.TryGetValue(key, out var list)) map.ceilings.Add(key, list = new List<Vector3>());
                    list.Add(p);
                }
            // Collects knockable props from the root's scene. This runs for each bound root, and
            // BindKnockables skips props it already holds.
            BindKnockables(root);
            // Unlike ceiling points and bushes, a single invalid anchor rejects the whole root.
            foreach (Anchor a in m.trenches)
            {
                if (a == null || !Finite(a.floor) || !Finite(a.left) || !Finite(a.right) || !Finite(a.forward) || !Finite(a.halfWidth) || !Finite(a.halfLength) ||
                    a.halfWidth <= 0 || a.halfWidth > 8 || a.halfLength <= 0 || a.halfLength > 8 || !Finite(a.wet)) return false;
                Vector2Int key = Key(a.floor);
                if (!map.anchors.TryGetValue(key, out var list)) map.anchors.Add(key, list = new List<Anchor>());
                list.Add(a);
            }
            maps.Add(map); return true;
        }

        /// <summary>Read the host-deposited shrub list. Absent index is harmless: bush effects
        /// are then simply not bound.</summary>
        static void BindBushes(Map m, GameObject root)
        {
            // The bush root must be a top-level object in the same scene as the effect root.
            if (!root.scene.IsValid()) return;
            Transform bushRoot = null;
            foreach (var top in root.scene.GetRootGameObjects())
                if (top.name == BushRootName) { bushRoot = top.transform; break; }
            string json; string error;
            // When no bush root exists, null is passed on; whatever TryRead treats as failure
            // leaves the map without bushes.
            if (!ChunkedJson.TryRead(
                new UnityJsonChunks(bushRoot != null ? bushRoot.Find("BushIndex") : null), out json, out error, 4096)) return;
            BushIndex d;
            try
            {
                using (MemoryStream ms = new MemoryStream(Encoding.UTF8.GetBytes(json)))
                    d = (BushIndex)new DataContractJsonSerializer(typeof(BushIndex)).ReadObject(ms);
            }
            catch (SerializationException) { return; }
            catch (ArgumentException) { return; }
            // Requires schema 1 and a flat array whose length is a multiple of 5, holding at most
            // 200000 bushes.
            if (d == null || d.schema != 1 || d.b == null || d.b.Length % 5 != 0 || d.b.Length > 200000 * 5) return;
            for (int i = 0; i < d.b.Length; i += 5)
            {
                var c = new Vector3(d.b[i], d.b[i + 1], d.b[i + 2]);
                float r = d.b[i + 3], h = d.b[i + 4];
                // Drops single bushes with non-finite values, a radius outside (0, 6] or a height
                // outside (0, 8]; the rest of the index is still used.
                if (!Finite(c) || !Finite(r) || !Finite(h) || r <= 0 || r > 6 || h <= 0 || h > 8) continue;
                var key = Key(c);
                if (!m.bushes.TryGetValue(key, out var l)) m.bushes.Add(key, l = new List<Bush>());
                l.Add(new Bush { c = c, r = r, h = h });
            }
            // bushRoot is set only after a successful read. NotifyShot and NotifyBodyMove skip
            // maps where it is null.
            m.bushRoot = bushRoot;
            m.bushLook = Mathf.Clamp(d.look, 0, 3);
        }

        /// <summary>
        /// 8 m x/z buckets. FloorToInt keeps negative coordinates in their own cells: (13, y, -3)
        /// maps to (1, -1). Two points less than 8 m apart on an axis differ by at most one cell,
        /// which is why lookups scan a 3x3 block.
        /// </summary>
        static Vector2Int Key(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / 8), Mathf.FloorToInt(p.z / 8));
        static bool Finite(float f) => !float.IsNaN(f) && !float.IsInfinity(f);
        static bool Finite(Vector3 p) => Finite(p.x) && Finite(p.y) && Finite(p.z);
        /// <summary>
        /// Uniform value in [a, b) from the shared seeded generator.
        /// </summary>
        static float R(float a, float b) => Mathf.Lerp(a, b, (float)random.NextDouble());
        /// <summary>
        /// Taking the square root of the radius spreads points evenly over the unit x/z disk
        /// instead of crowding the centre.
        /// </summary>
        static Vector3 Disk() { float a = R(0, 6.2831855f), r = Mathf.Sqrt(R(0, 1)); return new Vector3(Mathf.Cos(a) * r, 0, Mathf.Sin(a) * r); }

        /// <summary>
        /// Returns the first active map whose root-local box (from min, extending by size) contains
        /// the point. Bounds are inclusive at the low end and exclusive at the high end on all
        /// three axes.
        /// </summary>
        static Map At(Vector3 p)
        {
            foreach (Map m in maps)
            {
                if (m.root == null || !m.root.gameObject.activeInHierarchy) continue;
                Vector3 local = m.root.InverseTransformPoint(p) - m.data.min;
                if (local.x >= 0f && local.z >= 0f && local.x < m.data.size.x && local.z < m.data.size.z && local.y >= 0f && local.y < m.data.size.y) return m;
            }
            return null;
        }

        /// <summary>
        /// A caller-supplied surface wins. Otherwise the point's share of the map width picks a
        /// grid cell. Example: size.x 200, columns 50, local.x 130 gives 32.5, so column 32.
        /// Clamping maps points on or past the edges onto the border cells.
        /// </summary>
        static Surface Ground(Map m, Vector3 p, Surface supplied)
        {
            if (supplied != Surface.Auto) return supplied;
            Vector3 local = m.root.InverseTransformPoint(p) - m.data.min;
            int x = Mathf.Clamp((int)(local.x / m.data.size.x * m.data.columns), 0, m.data.columns - 1);
            int z = Mathf.Clamp((int)(local.z / m.data.size.z * m.data.rows), 0, m.data.rows - 1);
            // Stored codes outside 0..5 are clamped onto Soil or Metal rather than rejected.
            return (Surface)Mathf.Clamp(m.data.surfaces[z * m.data.columns + x], 0, (int)Surface.Metal);
        }

        /// <summary>
        /// Compares squared distances, so no square root is taken per call.
        /// </summary>
        static bool Visible(Vector3 p) => hasListener && (listener - p).sqrMagnitude < DistanceLimit * DistanceLimit;
        static float DistanceLimit => quality == Quality.Low ? 45 : quality == Quality.High ? 130 : 85;
        /// <summary>
        /// ParticleBudget caps live particles summed over every channel of every map; FrameBudget
        /// caps particles emitted in one frame.
        /// </summary>
        static int ParticleBudget => quality == Quality.Low ? 280 : quality == Quality.High ? 1600 : 800;
        static int FrameBudget => quality == Quality.Low ? 64 : quality == Quality.High ? 220 : 128;

        /// <summary>Drops events already seen under the same id and rate-limits the rest per second,
        /// so one hit reported by several publishers is drawn once.</summary>
        static bool Event(ulong id, bool impact = false)
        {
            // Bails out when nothing could be drawn, so such calls take no rate budget and no
            // dedupe slot.
            if (features == Feature.None || intensity <= 0 || !hasListener) return false;
            // An id of 0 means "no id" and is never deduplicated.
            if (id != 0)
                for (int i = 0; i < recent.Length; i++) if (recent[i] == id) return false;
            // A fixed window: once a full second has passed since it opened, both counters
            // restart, rather than sliding.
            if (Now - eventWindow >= 1) { eventWindow = Now; events = impactEvents = 0; }
            // Non-impact events (explosions) allow 24 per second; impacts and bush hits from shots
            // allow 120.
            if (impact ? impactEvents >= 120 : events >= 24) return false;
            if (impact) impactEvents++; else events++;
            // Only accepted ids are recorded, overwriting the oldest of the 128 slots.
            if (id != 0) recent[recentNext++ % recent.Length] = id;
            return true;
        }

        /// <summary>
        /// Scales the requested count by the global and map intensity, then takes the smallest of
        /// that, the frame budget left, the total budget left and the channel's headroom. Example:
        /// 26 requested, map intensity 0.5 gives 13; with 120 of 128 already emitted this frame,
        /// only 8 are spawned.
        /// </summary>
        static void Emit(Map m, int channel, Vector3 p, Vector3 v, int count, float size, float life, Color colour)
        {
            if (!Allowed(channel) || m == null || m.root == null || !Visible(p)) return;
            ParticleSystem sys = m.channels[channel];
            if (sys == null) return;
            // The per-frame counter resets the first time Emit runs in a new frame.
            if (frame != Time.frameCount) { frame = Time.frameCount; frameEmitted = 0; }
            // Sums live particles across all maps on every call, so the shared budget counts other
            // maps too.
            int total = 0; foreach (Map item in maps) foreach (ParticleSystem one in item.channels) if (one != null) total += one.particleCount;
            count = Math.Min(Math.Min(Mathf.RoundToInt(count * intensity * Mathf.Clamp(m.data.intensity, 0f, 2f)), FrameBudget - frameEmitted), Math.Min(ParticleBudget - total, sys.main.maxParticles - sys.particleCount));
            if (count <= 0) return;
            // Starts a stopped system first, so that the emitted particles are simulated.
            if (!sys.isPlaying) sys.Play(true);
            for (int i = 0; i < count; i++)
            {
                Vector3 off = Disk();
                ParticleSystem.EmitParams e = new ParticleSystem.EmitParams { position = p + off * size * 0.25f, velocity = v + off * R(0.2f, 1.2f), startSize = size * R(0.65f, 1.3f), startLifetime = life * R(0.75f, 1.25f), startColor = colour };
                // Writes a random z rotation and a seed in 1..int.MaxValue-1 into the underlying
                // particle, and raises the matching set flags so Emit applies them.
                var particle = e.m_Particle; particle.rotation3D = new Vector3(0f, 0f, R(0, 360)); particle.randomSeed = (uint)random.Next(1, int.MaxValue); e.m_Particle = particle; e.m_RotationSet = true; e.m_RandomSeedSet = true;
                sys.Emit(e, 1);
            }
            frameEmitted += count;
        }

        /// <summary>
        /// Snow, water and concrete/gravel have fixed colours. Every other surface blends from dry
        /// to wet soil as wet goes from 0 to 1, with alpha falling from .32 to .23.
        /// </summary>
        static Color Dust(Surface s, float wet)
        {
            if (s == Surface.Snow) return new Color(.78f, .82f, .85f, .30f);
            if (s == Surface.Water) return new Color(.52f, .56f, .57f, .20f);
            if (s == Surface.Concrete || s == Surface.Gravel) return new Color(.48f, .46f, .40f, .28f);
            return Color.Lerp(new Color(.39f, .31f, .22f, .32f), new Color(.23f, .20f, .16f, .23f), Mathf.Clamp01(wet));
        }

        /// <summary>Host-reported weapon, grenade and physics explosions.</summary>
        public static void NotifyExplosion(Vector3 position, float strength, ulong sourceEventId = 0, Surface surface = Surface.Auto)
        {
            // Rejects non-finite input and non-positive strength before anything else.
            if (!Finite(position) || !Finite(strength) || strength <= 0) return;
            // Props are knocked over before the visibility check, so they react even when the
            // listener is far away or absent.
            if (features != Feature.None && intensity > 0) KnockOver(position, Mathf.Clamp(strength, .1f, 8f));
            if (!Visible(position)) return;
            Map m = At(position);
            // The rate and dedupe check comes after the map lookup, so blasts outside any map
            // consume no budget.
            if (m == null || !Event(sourceEventId)) return;
            strength = Mathf.Clamp(strength, .1f, 8f);
            // Example: strength 4 gives a fallout reach of 16 m.
            float reach = 8f * Mathf.Sqrt(strength);
            RaycastHit h;
            // Casts 4 m down from 0.4 m above the blast to find the ground; the hit point is
            // lifted 8 cm off the surface along its normal.
            bool grounded = RaycastWorld(position + Vector3.up * .4f, Vector3.down, out h, 4f);
            Vector3 at = grounded ? h.point + h.normal * .08f : position;
            // The resolver is asked only when the caller passed Auto and the ground ray hit
            // something.
            Surface ground = Ground(m, at, surface == Surface.Auto && grounded && SurfaceResolver != null ? SurfaceResolver(h.collider) : surface);
            float wet = Mathf.Clamp01(m.data.wet);
            Color dust = Dust(ground, wet);
            Vector3 wind = m.root.TransformDirection(m.data.wind);
            // Smoke is emitted even for airborne blasts. Example: strength 4 gives 24 particles of
            // size 4 with a 10 s life.
            Emit(m, 1, position, wind * .5f + Vector3.up * .6f, Mathf.RoundToInt(12 * Mathf.Sqrt(strength)), 2 + Mathf.Sqrt(strength), 10, new Color(.18f, .18f, .17f, .28f));
            // Ground dust and clods need a ground hit and a non-metal surface.
            if (grounded && ground != Surface.Metal)
            {
                // Wet ground suppresses dust: at wet 1 only 30% of the count remains.
                Emit(m, 0, at, wind * .35f + Vector3.up * 1.8f, Mathf.RoundToInt(26 * Mathf.Sqrt(strength) * (1f - .7f * wet)), 1.2f + Mathf.Sqrt(strength), 4.5f, dust);
                if (Allowed(0) && ground != Surface.Water)
                {
                    // Ring of ground samples around the blast, each raycast against the real terrain.
                    for (int i = 0; i < 6; i++)
                    {
                        // Six samples 60 degrees apart. Only near-flat hits (normal.y > .4) within
                        // 1.2 m of the blast height emit, so walls and drops stay clean.
                        float a = i * Mathf.PI / 3f; Vector3 dir = new Vector3(Mathf.Cos(a), 0, Mathf.Sin(a));
                        RaycastHit hit; if (RaycastWorld(at + dir * (.5f + Mathf.Sqrt(strength) * .35f) + Vector3.up * 1.5f, Vector3.down, out hit, 3f) && hit.normal.y > .4f && Mathf.Abs(hit.point.y - at.y) < 1.2f)
                            Emit(m, 0, hit.point + Vector3.up * .1f, dir * (1.5f + Mathf.Sqrt(strength)) + wind * .2f + Vector3.up * .3f, Mathf.RoundToInt(3 * Mathf.Sqrt(strength) * (1f - .7f * wet)), .7f + Mathf.Sqrt(strength) * .4f, 3f, dust);
                    }
                }
                // Clods are skipped on water and concrete. Dust(ground, 1) gives them the darkest,
                // fully wet shade of the surface.
                if (ground != Surface.Water && ground != Surface.Concrete)
                    Emit(m, 2, at, Vector3.up * R(3, 6) * Mathf.Sqrt(strength), Mathf.RoundToInt(12 * Mathf.Sqrt(strength)), .045f, 1.6f, Dust(ground, 1));
            }
            // Trench fallout needs the listener within reach of the blast, and at least 0.35 s
            // since the last scheduled one.
            if (Allowed(3) && Now >= nextFallout && (listener - position).sqrMagnitude < reach * reach) ScheduleFallout(m, position, reach, strength);
            CeilingDirt(m, position, strength);
        }

        /// <summary>
        /// Cooldown deadlines against Now for trench fallout and ambient dust, cleared on unload.
        /// </summary>
        static float nextFallout, nextAmbient;

        /// <summary>
        /// Searches the 3x3 anchor cells around the listener for a trench box that contains the
        /// listener: across within halfWidth, along within halfLength, and height between floor+.25
        /// and deck+.15. It keeps the horizontally nearest one.
        /// </summary>
        static void ScheduleFallout(Map m, Vector3 blast, float reach, float strength)
        {
            Vector3 local = m.root.InverseTransformPoint(listener);
            Vector2Int key = Key(local); Anchor best = null; float bestD = float.MaxValue;
            for (int z = -1; z <= 1; z++) for (int x = -1; x <= 1; x++) if (m.anchors.TryGetValue(key + new Vector2Int(x, z), out var list))
                    foreach (Anchor a in list)
                    {
                        Vector3 dx = local - a.floor; Vector3 side = Vector3.Cross(Vector3.up, a.forward);
                        float deck = (a.left.y + a.right.y) * .5f;
                        if (Mathf.Abs(Vector3.Dot(dx, side)) > a.halfWidth || Mathf.Abs(Vector3.Dot(dx, a.forward)) > a.halfLength || local.y < a.floor.y + .25f || local.y > deck + .15f) continue;
                        float d = dx.x * dx.x + dx.z * dx.z; if (d < bestD) { best = a; bestD = d; }
                    }
            // Nothing is queued when the listener has cover within 3 m overhead.
            if (best == null || WorldBlocked(listener, Vector3.up, 3f)) return;
            Vector3 world = m.root.TransformPoint(best.left), other = m.root.TransformPoint(best.right);
            // Uses the parapet edge nearer the blast. The blast must not be more than 0.7 m below
            // it, must lie within reach, and must have a clear line to the edge.
            Vector3 edge = (world - blast).sqrMagnitude < (other - blast).sqrMagnitude ? world : other;
            if (blast.y < edge.y - .7f || (edge - blast).sqrMagnitude > reach * reach || pending.Count >= 32) return;
            if (WorldLinecast(blast + Vector3.up * .2f, edge + Vector3.up * .25f)) return;
            Vector3 eye = listener + Vector3.up * .65f;
            // Delay is sound travel at 343 m/s plus 0.12 s; a blast 34.3 m from the edge fires
            // 0.22 s later. The velocity throws the dirt toward a point 0.65 m above the head.
            pending.Add(new Pending { map = m, p = edge + Vector3.up * .25f, velocity = (eye - edge) * 1.6f + Vector3.up * 1.5f, at = Now + Vector3.Distance(blast, edge) / 343f + .12f, strength = strength, wet = Mathf.Max(m.data.wet, best.wet) });
            // Sets the cooldown only when something is actually queued; all earlier returns leave
            // it untouched.
            nextFallout = Now + .35f;
        }

        public static void NotifyImpact(Vector3 point, Vector3 normal, float strength = 1, Surface surface = Surface.Auto, ulong sourceEventId = 0)
        {
            // Gated on the ImpactDust bit and on visibility before any map lookup.
            if (!Allowed(4) || !Finite(point) || !Finite(normal) || !Finite(strength) || !Visible(point)) return;
            Map m = At(point);
            // Drops impacts that are not on accepted world geometry within 0.25 m, and applies the
            // impact rate limit.
            if (m == null || !WorldSurfaceNear(point) || !Event(sourceEventId, true)) return;
            Surface s = Ground(m, point, surface);
            if (s == Surface.Metal) return;
            // Surfaces that face sideways throw faster: a vertical wall uses 1.4, while a floor
            // facing straight up uses 1.4 x .45 = .63.
            Vector3 n = normal.normalized; float up = 1.4f * (1f - .55f * Mathf.Max(0f, n.y));
            // Example: strength 1, dry map gives 7 particles. At wet 1 it is 7 x .35 = 2.45,
            // rounded to 2.
            Emit(m, 4, point + n * .05f, n * up + m.root.TransformDirection(m.data.wind) * .15f, Mathf.RoundToInt(7 * Mathf.Clamp(strength, .2f, 3f) * (1f - .65f * m.data.wet)), s == Surface.Water ? .25f : .35f, 1.5f, Dust(s, m.data.wet));
        }

        public static void NotifyShot(Vector3 origin, Vector3 direction, float distance, ulong sourceEventId = 0)
        {
            // Shots through bushes are gated on the BushHits bit and need a listener, not a
            // visible origin.
            if (!Allowed(7) || !Finite(origin) || !Finite(direction) || !Finite(distance) || distance <= 0 || direction.sqrMagnitude < .000001f || !hasListener) return;
            // The tested path is capped at twice the view distance, for example 170 m at Balanced.
            distance = Mathf.Min(distance, DistanceLimit * 2f); Vector3 d = direction.normalized; int emitted = 0;
            foreach (Map m in maps)
            {
                // The path is walked in 4 m steps only to collect grid cells; each bush in them gets
                // an exact ray/ellipsoid test.
                if (m.root == null || m.bushRoot == null || m.bushes.Count == 0 || !m.root.gameObject.activeInHierarchy) continue;
                Vector3 lo = m.bushRoot.InverseTransformPoint(origin), ld = m.bushRoot.InverseTransformDirection(d);
                HashSet<Vector2Int> seen = new HashSet<Vector2Int>();
                // Sampling runs 8 m past the end with the point clamped to distance. Together with
                // the 3x3 scan, cells near both ends are covered; the seen set tests each cell
                // only once.
                for (float t = 0; t <= distance + 8 && emitted < 6; t += 4)
                {
                    Vector2Int key = Key(lo + ld * Mathf.Min(t, distance));
                    for (int z = -1; z <= 1; z++) for (int x = -1; x <= 1; x++)
                    {
                        Vector2Int k = key + new Vector2Int(x, z);
                        if (!seen.Add(k) || !m.bushes.TryGetValue(k, out var list)) continue;
                        foreach (Bush b in list)
                        {
                            if (!ThroughBush(lo, ld, b, out float tin, out float tout)) continue;
                            // Account for the volume, not merely when its entry point is crossed.
                            if (tin > distance || tout < 0) continue;
                            if (!Visible(m.bushRoot.TransformPoint(lo + ld * Mathf.Max(tin, 0f)))) continue;
                            // Each bush hit in one shot gets its own derived id (id*31 + n), so a
                            // repeat report of the same shot is deduplicated per bush. A refusal
                            // ends the whole shot.
                            if (!Event(sourceEventId == 0 ? 0 : unchecked(sourceEventId * 31u) + (uint)emitted + 1, true)) return;
                            // through is true when the exit lies within the shot's distance,
                            // meaning the round left the bush; otherwise the exit is cut at the
                            // shot's end.
                            BushHit(m, b, m.bushRoot.TransformPoint(lo + ld * Mathf.Max(tin, 0f)), m.bushRoot.TransformPoint(lo + ld * Mathf.Min(tout, distance)), d, tout <= distance);
                            // The six-hit limit is shared across all maps for one shot.
                            if (++emitted >= 6) return;
                        }
                    }
                }
            }
        }

        // Exact ray/ellipsoid quadratic, scaled so the bush becomes a unit sphere.
        static bool ThroughBush(Vector3 o, Vector3 d, Bush b, out float tin, out float tout)
        {
            // Outputs are zeroed so every early return leaves defined values.
            tin = tout = 0;
            float hv = b.h * .5f;
            // The ellipsoid is centred halfway up the bush, with semi-axes r horizontally and h/2
            // vertically.
            Vector3 c = b.c + Vector3.up * hv;
            Vector3 oo = new Vector3((o.x - c.x) / b.r, (o.y - c.y) / hv, (o.z - c.z) / b.r);
            Vector3 dd = new Vector3(d.x / b.r, d.y / hv, d.z / b.r);
            // Uses the half-B form of A t² + 2B t + C = 0. Example: r 1, h 2, base at the origin,
            // ray from (-5,1,0) along +x gives A 1, B -5, C 24, disc 1, so tin 4 and tout 6.
            float A = Vector3.Dot(dd, dd), B = Vector3.Dot(oo, dd), C = Vector3.Dot(oo, oo) - 1f;
            float disc = B * B - A * C;
            // Tangent rays (disc 0) and degenerate directions are rejected.
            if (A < 1e-8f || disc <= 0) return false;
            float s = Mathf.Sqrt(disc);
            tin = (-B - s) / A;
            tout = (-B + s) / A;
            // The chord must be long enough and its midpoint must clear the bottom of the bush,
            // so a round skimming the ground at its base is not counted.
            return tout - tin > .15f && o.y + d.y * (tin + tout) * .5f > b.c.y + b.h * .15f;
        }

        /// <summary>
        /// traversal scales the effect by chord length and bush size. Example: a 1.2 m chord
        /// through an r .7 bush gives (1.5 clamped to .6..1.6) x 1 = 1.5.
        /// </summary>
        static void BushHit(Map m, Bush b, Vector3 enter, Vector3 exit, Vector3 dir, bool through)
        {
            Vector3 up = Vector3.up;
            float traversal = Mathf.Clamp((exit - enter).magnitude / .8f, .6f, 1.6f) * Mathf.Clamp(b.r / .7f, 0.75f, 1.35f);
            // Native bend first; subscribers own that response.
            var shaken = BushShaken;
            // The shake callback runs on every hit, before the shed cooldown. Exceptions from
            // subscribers are swallowed so the particles still follow.
            if (shaken != null) try { shaken((enter + exit) * .5f, Mathf.Clamp(b.r * 1.6f, .8f, 2.2f), Mathf.Clamp(.55f + .25f * traversal, .6f, 1f), dir); } catch (Exception) { }
            // Particles are shed only when the bush's cooldown allows; otherwise the hit ends
            // after the shake.
            if (!b.TryShed(Now)) return;
            // Native leaf bundles are lit and hue-varied per instance, so a uniform particle colour
            // only needs to stay inside their range.
            bool bare = m.bushLook >= 2;
            // Palette by look: bare for 2 and 3, brown for 1, green otherwise. Bare bushes shed
            // 60% as many bits.
            Color leaf = bare ? new Color(.42f, .37f, .32f, 1) : m.bushLook == 1 ? new Color(.55f, .38f, .2f, 1) : new Color(.33f, .42f, .2f, 1);
            float mass = bare ? .6f : 1;
            // A horizontal direction perpendicular to the shot spreads the bits sideways; a
            // vertical shot falls back to world right.
            Vector3 side = Vector3.Cross(dir, up); if (side.sqrMagnitude < .0001f) side = Vector3.right; side.Normalize();
            // Enter: a short patter carried back along the round's path.
            Emit(m, 7, enter, -dir * R(.4f, 1.2f) + up * R(.3f, .9f), Mathf.RoundToInt(6 * mass * traversal), .10f, R(1.6f, 2.4f), leaf);
            // A pass-through adds a forward spray and a burst of smaller, faster, slightly darker
            // fragments at the exit.
            if (through)
            {
                Emit(m, 7, exit, dir * R(2, 4.5f) + side * R(-.9f, .9f) + up * R(.2f, 1f), Mathf.RoundToInt(13 * mass * traversal), .11f, R(1.8f, 2.8f), leaf);
                Emit(m, 7, exit, dir * R(5, 8) + up * R(0, .5f), Mathf.RoundToInt(5 * traversal), .05f, R(.7f, 1.1f), leaf * new Color(.85f, .85f, .85f, 1));
            }
            // Late, thinner reaction scattered through the volume (rustle tail).
            for (int i = 0; i < 2 && later.Count < 48; i++) later.Add(new Later { map = m, channel = 7, p = Vector3.Lerp(enter, exit, R(.2f, .8f)) + side * R(-.2f, .2f), velocity = up * R(-.2f, .15f) + side * R(-.3f, .3f), count = Mathf.RoundToInt(3 * mass * traversal), size = .10f, life = R(2f, 3f), colour = leaf, at = Now + R(.08f, .35f) });
            // This haze uses the impact channel, so it follows the ImpactDust flag, not BushHits.
            Emit(m, 4, (enter + exit) * .5f, dir * .6f + up * .3f, 2, .3f, 1.2f, bare ? new Color(.6f, .58f, .55f, .18f) : new Color(.45f, .42f, .30f, .16f));
            // Under snow the brash is hidden by its own load; only the displaced snow shows.
            if (m.bushLook == 3)
            {
                // Snow bursts use channel 8, which Allowed gates on the BushHits bit.
                Color snow = new Color(.90f, .93f, .96f, .8f);
                Emit(m, 8, enter, -dir * .6f + up * .4f, 6, .4f, 1.6f, snow);
                if (through) Emit(m, 8, exit, dir * 1.8f + up * .3f, 9, .5f, 2.0f, snow);
                // A load slides off crown-first rather than as a cloud from the trunk.
                Vector3 crown = m.bushRoot.TransformPoint(b.c + Vector3.up * b.h * .85f);
                Vector3 track = (enter + exit) * .5f;
                // The shoulder is at least as high as the crown, so the slide starts from the
                // upper part of the bush.
                Vector3 shoulder = new Vector3(track.x, Mathf.Max(crown.y, track.y), track.z);
                Emit(m, 8, Vector3.Lerp(crown, shoulder, .6f), up * .15f, 10, .55f, 2.6f, snow * new Color(1,1,1,.85f));
                // Two delayed drifts at 0.25 s and 0.6 s, added only while fewer than 48 bursts
                // are queued.
                for (int i = 0; i < 2 && later.Count < 48; i++) later.Add(new Later { map = m, channel = 8, p = Vector3.Lerp(crown, shoulder, R(.3f, .8f)) + side * R(-.35f, .35f), velocity = up * .05f, count = 6, size = .28f, life = 2.4f, colour = snow * new Color(1,1,1,.6f), at = Now + .25f + i * .35f });
            }
        }

        /// <summary>Dust kicked up by a body moving over loose ground.</summary>
        public static void NotifyMovement(Vector3 contact, Vector3 velocity, float weight = 1, Surface surface = Surface.Auto)
        {
            // Gated on the MovementDust bit and on visibility, but not on Event, so it is limited
            // only by Emit's budgets.
            if (!Allowed(5) || !Finite(contact) || !Finite(velocity) || !Finite(weight) || !Visible(contact)) return;
            Map m = At(contact); if (m == null) return;
            velocity = Vector3.ClampMagnitude(velocity, 30f);
            Surface s = Ground(m, contact, surface);
            // No dust on metal, water or concrete; gravel, snow and soil still emit.
            if (s == Surface.Metal || s == Surface.Water || s == Surface.Concrete) return;
            // Example: speed 4, weight 1, dry map gives effort 2 x 1 x 1 = 2, so 8 particles. At
            // wet 1 only 15% remains.
            float effort = Mathf.Clamp(velocity.magnitude * .5f, 0, 2) * Mathf.Clamp(weight, 0, 3) * (1f - .85f * m.data.wet);
            Emit(m, 5, contact + Vector3.up * .08f, -velocity * .08f + Vector3.up * .15f, Mathf.RoundToInt(4 * effort), .35f, 1.8f, Dust(s, m.data.wet));
        }

        public static void OnUpdate(Vector3 headPosition)
        {
            // A non-finite head position turns the listener off, which silences every effect until
            // a finite one arrives.
            if (!Finite(headPosition)) { hasListener = false; return; }
            listener = headPosition; hasListener = true;
            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = pending.Count - 1; i >= 0; i--)
            {
                if (Now < pending[i].at) continue;
                Pending e = pending[i]; pending.RemoveAt(i);
                // A due fallout is removed even when it cannot be drawn; it is never retried.
                if (e.map.root == null || !Allowed(3) || !Visible(e.p)) continue;
                // Example: strength 4, wet 0 gives 36 dust particles and 20 clods.
                Emit(e.map, 3, e.p, e.velocity, Mathf.RoundToInt(18 * Mathf.Sqrt(e.strength) * (1 - .5f * e.wet)), .55f, 2.2f, Dust(Surface.Soil, e.wet));
                Emit(e.map, 2, e.p, e.velocity, Mathf.RoundToInt(10 * Mathf.Sqrt(e.strength)), .025f, 1.2f, Dust(Surface.Soil, 1));
            }
            // Deferred bursts fire once their time has come.
            for (int i = later.Count - 1; i >= 0; i--)
                if (Now >= later[i].at)
                {
                    Later e = later[i]; later.RemoveAt(i);
                    // Bursts for maps whose root was destroyed are dropped; all other checks
                    // happen inside Emit.
                    if (e.map.root != null) Emit(e.map, e.channel, e.p, e.velocity, e.count, e.size, e.life, e.colour);
                }
            for (int i = falling.Count - 1; i >= 0; i--)
            {
                Knock k = falling[i];
                if (k.t == null || k.rb == null) { falling.RemoveAt(i); continue; }
                // A felled prop is frozen once it has rested for 5 s, or after 12 s regardless of
                // motion. It stays down until RestoreKnocked.
                if ((Now - k.at > 5f && k.rb.velocity.sqrMagnitude < .01f) || Now - k.at > 12f) { k.rb.isKinematic = true; falling.RemoveAt(i); }
            }
            // Ambient dust is tried at most every 0.65 s.
            if (!Allowed(6) || Now < nextAmbient || intensity <= 0) return; nextAmbient = Now + .65f;
            // Skipped on wet maps (above .65) and when cover lies within 5 m above the listener.
            Map m2 = At(listener); if (m2 == null || m2.data.wet > .65f || WorldBlocked(listener, Vector3.up, 5f)) return;
            // Drops a ray from 1.2 to 2.3 m above head height at a point up to 8 m away
            // horizontally.
            RaycastHit hit; if (!RaycastWorld(listener + Disk() * R(3, 8) + Vector3.up * R(-.8f, .3f) + Vector3.up * 2f, Vector3.down, out hit, 5f)) return;
            Surface s = Ground(m2, hit.point, SurfaceResolver != null ? SurfaceResolver(hit.collider) : Surface.Auto);
            // Ambient dust appears only over soil and gravel.
            if (s != Surface.Soil && s != Surface.Gravel) return;
            Emit(m2, 6, hit.point + Vector3.up * .15f, m2.root.TransformDirection(m2.data.wind) * .4f + Vector3.up * .1f, 2, .8f, 3f, Dust(s, m2.data.wet) * new Color(1, 1, 1, .35f));
        }

        /// <summary>
        /// Clears queued bursts, brush cooldowns and live particles, but keeps bindings, knocked
        /// props and the dedupe ring.
        /// </summary>
        public static void Clear()
        {
            pending.Clear(); later.Clear(); brushed.Clear();
            foreach (Map m in maps) foreach (ParticleSystem p in m.channels) if (p != null) p.Clear(true);
        }

        /// <summary>
        /// Maps a bush's hashed position to the time it was last brushed.
        /// </summary>
        static readonly Dictionary<long, float> brushed = new Dictionary<long, float>(256);

        /// <summary>A body merely walking through foliage. Gated on real horizontal speed,
        /// which is zero standing still regardless of stance, so leaning costs nothing.</summary>
        public static void NotifyBodyMove(Vector3 position, Vector3 velocity, float radius = .3f)
        {
            // Brushing shares the BushHits bit with shots.
            if (!Allowed(7) || !Finite(position) || !Finite(velocity) || !Finite(radius) || !Visible(position)) return;
            float speed = new Vector2(velocity.x, velocity.z).magnitude;
            // Below 0.45 m/s of horizontal speed nothing happens, however the body is posed.
            if (speed < .45f) return;
            radius = Mathf.Clamp(radius, .05f, 1f);
            foreach (Map m in maps)
            {
                if (m.root == null || m.bushRoot == null || m.bushes.Count == 0 || !m.root.gameObject.activeInHierarchy) continue;
                // The test runs in bush-root space, because the buckets are keyed there.
                Vector3 lo = m.bushRoot.InverseTransformPoint(position);
                // Test the body point against each bush's ellipsoid inflated by the body radius.
                Vector2Int key = Key(lo);
                for (int z = -1; z <= 1; z++) for (int x = -1; x <= 1; x++)
                    {
                        if (!m.bushes.TryGetValue(key + new Vector2Int(x, z), out var list)) continue;
                        foreach (Bush b in list)
                        {
                            float hv = b.h * .5f, rr = b.r + radius;
                            // The ellipsoid is inflated by the body radius. Example: r .8, h 1.6,
                            // body .3 gives semi-axes 1.1 all round; a point 1 m out at mid height
                            // scores .83 and counts as contact.
                            float gx = (lo.x - b.c.x) / rr, gh = (lo.y - (b.c.y + hv)) / (hv + radius), gz = (lo.z - b.c.z) / rr;
                            if (gx * gx + gh * gh + gz * gz > 1f) continue;
                            // The id mixes the bush's position, rounded to 1/8 m, with three large
                            // multipliers, so it needs no reference to the bush object.
                            long id = Mathf.RoundToInt(b.c.x * 8) * 73856093L ^ Mathf.RoundToInt(b.c.z * 8) * 19349663L ^ Mathf.RoundToInt(b.c.y * 8) * 83492791L;
                            // The same bush is not brushed again within 0.7 s.
                            if (brushed.TryGetValue(id, out float last) && Now - last < .7f) continue;
                            // The map is emptied wholesale when it reaches 2048 entries, which
                            // also resets every cooldown.
                            if (brushed.Count >= 2048) brushed.Clear();
                            brushed[id] = Now;
                            BrushBush(m, b, position, velocity, speed);
                        }
                    }
            }
        }

        static void BrushBush(Map m, Bush b, Vector3 at, Vector3 velocity, float speed)
        {
            Vector3 up = Vector3.up;
            // Example: 1.5 m/s gives effort .5. The shake intensity is then .5, and a leafy bush
            // sheds round(3.5) = 4 bits.
            float effort = Mathf.Clamp01(speed / 3f);
            Vector3 flat = new Vector3(velocity.x, 0, velocity.z);
            if (flat.sqrMagnitude < .0001f) flat = Vector3.forward; flat.Normalize();
            var shaken = BushShaken;
            if (shaken != null) try { shaken(at, Mathf.Clamp(b.r * 1.3f, .6f, 1.8f), Mathf.Clamp(.35f + .3f * effort, .35f, .7f), flat); } catch (Exception) { }
            // As in BushHit, the shake is sent even when the bush's cooldown blocks particles.
            if (!b.TryShed(Now)) return;
            bool bare = m.bushLook >= 2;
            Color leaf = bare ? new Color(.42f, .37f, .32f, 1) : m.bushLook == 1 ? new Color(.55f, .38f, .2f, 1) : new Color(.33f, .42f, .2f, 1);
            Emit(m, 7, at + up * .15f, flat * R(.3f, 1f) + up * R(.4f, 1f), Mathf.RoundToInt((2 + 3 * effort) * (bare ? .6f : 1f)), .09f, R(1.6f, 2.4f), leaf);
            if (m.bushLook == 3)
            {
                Vector3 crown = m.bushRoot.TransformPoint(b.c + up * b.h * .85f);
                Color snow = new Color(.9f, .93f, .96f, .75f);
                Emit(m, 8, Vector3.Lerp(crown, at, .4f), flat * .4f + up * .25f, Mathf.RoundToInt(4 + 6 * effort), .4f, 2.2f, snow);
                // One delayed crown drift, capped at 64 queued bursts.
                if (later.Count < 64) later.Add(new Later { map = m, channel = 8, p = crown, velocity = up * .05f, count = 4, size = .28f, life = 2.4f, colour = snow * new Color(1, 1, 1, .6f), at = Now + R(.2f, .4f) });
            }
        }

        /// <summary>Snow shaken loose from above, drifting down with the wind.</summary>
        public static void NotifySnowShower(Vector3 at, float radius, float amount)
        {
            // The snow channel follows the BushHits bit through Allowed, and it also needs a map
            // whose snow channel exists.
            if (!Allowed(8) || !Finite(at) || !Finite(radius) || !Finite(amount) || amount <= 0 || !Visible(at)) return;
            Map m = At(at); if (m == null || m.channels[8] == null) return;
            radius = Mathf.Clamp(radius, .3f, 6f);
            amount = Mathf.Clamp(amount, .2f, 4f);
            Color snow = new Color(.9f, .93f, .96f, .8f);
            Vector3 wind = m.root.TransformDirection(m.data.wind);
            // Three bursts inside 70% of the radius. Example: amount 2 gives 8 particles each.
            for (int i = 0; i < 3; i++)
                Emit(m, 8, at + Disk() * radius * .7f + Vector3.up * R(-.3f, .3f) * radius, Vector3.down * R(.2f, .6f) + wind * .15f, Mathf.RoundToInt(2 + 3 * amount), .45f, R(2.6f, 3.6f), snow);
            // Amounts above 1.2 add a third delayed tail, at 0.25, 0.6 and 0.95 s.
            int tail = amount > 1.2f ? 3 : 2;
            for (int i = 0; i < tail && later.Count < 64; i++) later.Add(new Later { map = m, channel = 8, p = at + Disk() * radius * .6f, velocity = Vector3.down * .3f + wind * .1f, count = Mathf.RoundToInt(2 + 2 * amount), size = .32f, life = 3f, colour = snow * new Color(1, 1, 1, .6f), at = Now + .25f + i * .35f });
        }

        /// <summary>
        /// knockables holds at most 2048 props across all maps; falling lists up to 32 felled props
        /// for OnUpdate to settle.
        /// </summary>
        static readonly List<Knock> knockables = new List<Knock>(128);
        static readonly List<Knock> falling = new List<Knock>(16);

        /// <summary>Scene roots whose children may be knocked over or leaned by blasts.</summary>
        public static string[] KnockRoots = { "NML_Boundary", "NML_RoadDetails", "NML_TrenchDetails" };
        /// <summary>
        /// Public and mutable, so changes take effect only on the next BindKnockables.
        /// </summary>
        public static string[] FallPrefixes = { "UAR_Sign" };
        public static string[] LeanPrefixes = { "Prop_Stake" };

        /// <summary>
        /// Ordinal prefix match; null or empty prefixes are ignored.
        /// </summary>
        static bool Prefixed(string name, string[] prefixes)
        {
            if (prefixes == null || name == null) return false;
            foreach (string p in prefixes) if (!String.IsNullOrEmpty(p) && name.StartsWith(p, StringComparison.Ordinal)) return true;
            return false;
        }

        /// <summary>Falls are collected in a first pass, leans in a second.</summary>
        static void BindKnockables(GameObject root)
        {
            // Does nothing when the root's scene is invalid or the 2048 limit is already reached.
            if (!root.scene.IsValid() || knockables.Count >= 2048) return;
            List<GameObject> roots = new List<GameObject>();
            foreach (GameObject top in root.scene.GetRootGameObjects())
                foreach (string n in KnockRoots) if (top.name == n) roots.Add(top);
            // Falls are collected in the first pass, so when the 2048 limit cuts in, fall
            // candidates have already been taken before any lean.
            for (int pass = 0; pass < 2; pass++)
                foreach (GameObject host in roots)
                foreach (Transform t in host.GetComponentsInChildren<Transform>(true))
                {
                    if (knockables.Count >= 2048) return;
                    bool isFall = Prefixed(t.name, FallPrefixes);
                    // Pass 0 keeps only fall names. Pass 1 keeps lean names that are not also fall
                    // names.
                    if (pass == 0 ? !isFall : (isFall || !Prefixed(t.name, LeanPrefixes))) continue;
                    // A child whose direct parent matches is skipped, since moving the parent
                    // carries it along.
                    Transform parent = t.parent; if (parent != null && (Prefixed(parent.name, FallPrefixes) || Prefixed(parent.name, LeanPrefixes))) continue;
                    // A linear scan avoids duplicates, which matter because each root bound in the
                    // same scene rescans it.
                    bool seen = false; foreach (Knock k in knockables) if (k.t == t) { seen = true; break; }
                    if (!seen) knockables.Add(new Knock { t = t, pos = t.position, rot = t.rotation, canFall = isFall });
                }
        }

        /// <summary>Pieces that can fall get a rigidbody and are pushed over when in reach;
        /// the others lean away from the blast up to a fixed limit.</summary>
        static void KnockOver(Vector3 blast, float strength)
        {
            if (knockables.Count == 0) return;
            // Example: strength 4 gives a fall reach of 6.9 m, and leaning continues out to 12.42
            // m.
            float reach = 2.5f + 2.2f * Mathf.Sqrt(strength), falloff = reach * 1.8f;
            int falls = 0;
            foreach (Knock k in knockables)
            {
                if (k.t == null || k.down) continue;
                // Vertical distance counts half, so props above or below the blast are still
                // reached.
                Vector3 p = k.t.position; Vector3 away0 = p - blast; away0.y *= .5f;
                float d = away0.magnitude; if (d > falloff) continue;
                Vector3 flat = new Vector3(away0.x, 0, away0.z); if (flat.sqrMagnitude < .0001f) flat = Vector3.forward; flat.Normalize();
                // At most 12 props fall per blast; fallable props beyond reach or past that limit
                // lean instead.
                if (k.canFall && d <= reach && falls < 12)
                {
                    GameObject body = k.t.gameObject; Rigidbody rb = body.GetComponent<Rigidbody>();
                    if (rb == null) rb = body.AddComponent<Rigidbody>();
                    if (rb == null) continue;
                    // Mass 7 and low drag; isKinematic is cleared so physics moves the prop.
                    rb.mass = 7; rb.drag = .2f; rb.angularDrag = .4f; rb.isKinematic = false; rb.WakeUp();
                    float power = 1f - d / reach;
                    // The impulse lands 1.2 m above the prop's position so it tips over. Scaling
                    // by mass gives a horizontal speed change of 2.2 to 5.5 m/s.
                    rb.AddForceAtPosition((flat * (2.2f + 3.3f * power) + Vector3.up * (.6f + 1.2f * power)) * rb.mass, p + Vector3.up * 1.2f, ForceMode.Impulse);
                    k.rb = rb; k.down = true; k.at = Now; falls++;
                    // Only props in the falling list are later frozen by OnUpdate.
                    if (falling.Count < 32) falling.Add(k);
                }
                else if (k.lean < 22)
                {
                    // Lean shrinks with distance and never exceeds 22 degrees in total.
                    float amount = Mathf.Min(22 - k.lean, Mathf.Lerp(14, 3, Mathf.InverseLerp(reach * .6f, falloff, d)) * R(.7f, 1.2f));
                    // Tilts the prop about a horizontal axis perpendicular to the push direction,
                    // pivoting on its current position.
                    k.t.RotateAround(p, Vector3.Cross(Vector3.up, flat), amount);
                    k.lean += amount;
                }
            }
        }

        /// <summary>
        /// Props neither felled nor leaned keep their pose untouched.
        /// </summary>
        static void RestoreKnocked()
        {
            foreach (Knock k in knockables)
            {
                if (k.t == null || (!k.down && k.lean <= 0f)) continue;
                if (k.rb != null)
                {
                    // Destroy is for play mode; outside play mode DestroyImmediate is used
                    // instead.
                    if (Application.isPlaying) UnityEngine.Object.Destroy(k.rb); else UnityEngine.Object.DestroyImmediate(k.rb);
                    k.rb = null;
                }
                // Restores the world pose captured when the prop was bound.
                k.t.SetPositionAndRotation(k.pos, k.rot);
                k.down = false; k.lean = 0f;
            }
            // Both lists are emptied, so props are tracked again only after a new Bind.
            knockables.Clear(); falling.Clear();
        }

        static void CeilingDirt(Map m, Vector3 blast, float strength)
        {
            // Ceiling dirt follows the TrenchFallout bit.
            if (m.ceilings.Count == 0 || !Allowed(3)) return;
            // Example: strength 4 gives a 16 m reach. The listener must then be within 32 m of the
            // blast.
            float reach = 6f + 5f * Mathf.Sqrt(strength);
            Vector3 local = m.root.InverseTransformPoint(listener), blastLocal = m.root.InverseTransformPoint(blast);
            if ((local - blastLocal).sqrMagnitude > (reach + 16f) * (reach + 16f)) return;
            // Shedding points per blast: 3 at Low, 5 at Balanced, 8 at High.
            int max = quality == Quality.Low ? 3 : quality == Quality.High ? 8 : 5; int emitted = 0;
            Vector2Int key = Key(local);
            Color dust = Dust(Surface.Soil, m.data.wet); dust.a = .4f;
            // Scans a 5x5 block of cells, enough to hold every point within the 16 m radius around
            // the listener.
            for (int z = -2; z <= 2 && emitted < max; z++) for (int x = -2; x <= 2 && emitted < max; x++)
                    if (m.ceilings.TryGetValue(key + new Vector2Int(x, z), out var list))
                        foreach (Vector3 p in list)
                        {
                            // Stops once more than 61 bursts are queued; each point adds three, so
                            // the queue tops out at 64.
                            if (emitted >= max || later.Count > 61) break;
                            // A point must be within 16 m of the listener and within reach of the
                            // blast; 40% of points are skipped at random.
                            if ((p - local).sqrMagnitude > 256f || (p - blastLocal).sqrMagnitude > reach * reach || R(0, 1) > .6f) continue;
                            // Each point sheds after the blast's travel time; nearer points shed more.
                            Vector3 w = m.root.TransformPoint(p);
                            // near runs from 1 at the blast down to .3 at reach. Example: 8 m out
                            // with reach 16 gives .65, so 8 dust, 3 clods and 4 trickle particles,
                            // after 8/343 = .023 s.
                            float travel = Vector3.Distance(w, blast), at = travel / 343f, near = Mathf.Clamp01(1 - travel / reach) * .7f + .3f;
                            later.Add(new Later { map = m, channel = 3, p = w, velocity = Vector3.down * R(.3f, .7f), count = Mathf.RoundToInt(4f + 6f * near), size = .18f, life = 2.2f, colour = dust, at = Now + at + R(.03f, .2f) });
                            later.Add(new Later { map = m, channel = 2, p = w, velocity = Vector3.down * .5f, count = Mathf.RoundToInt(1f + 3f * near), size = .022f, life = 1.3f, colour = Dust(Surface.Soil, 1), at = Now + at + R(.05f, .25f) });
                            // A second, smaller trickle follows 0.6 to 1.3 s later, scattered
                            // within 0.3 m.
                            later.Add(new Later { map = m, channel = 3, p = w + Disk() * .3f, velocity = Vector3.down * .25f, count = Mathf.RoundToInt(2f + 3f * near), size = .12f, life = 2.5f, colour = dust, at = Now + at + R(.6f, 1.3f) });
                            emitted++;
                        }
        }

    }
}
