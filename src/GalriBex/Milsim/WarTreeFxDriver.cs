using System;
using System.Collections.Generic;
using UnityEngine;

namespace GalriBex.Milsim
{
    /// <summary>
    /// Breakable trees authored in the level.
    ///
    /// A tree is any object whose name starts with <see cref="Prefix"/>. Its child named
    /// <see cref="TrunkName"/> is the trunk (the tree root itself when there is none), descendants
    /// whose names start with <see cref="BranchPrefix"/> are branches, and an optional child
    /// named <see cref="CrownName"/> marks the crown.
    ///
    /// Bullets (as segments) and explosions wear branches down until they snap off and fall as
    /// physics debris; bullets on the trunk only chip bark. Explosions also wear the trunk, and a
    /// trunk at zero topples the whole tree away from the last blast. ResetDamage puts every
    /// tree back as it was bound.
    /// </summary>
    public static class WarTreeFxDriver
    {
        public const string Prefix = "NML_Tree_";
        public const string TrunkName = "Trunk";
        public const string BranchPrefix = "Branch";
        public const string CrownName = "Crown";

        public enum PuffKind { Break, Ground, CrownSnow }

        public static Action<string> Log;
        /// <summary>Arguments are position and loudness (about 0.5 for a branch, 1 for a tree).</summary>
        public static Action<Vector3, float> Sound;
        /// <summary>Arguments are effect kind, world position, direction and size.</summary>
        public static Action<PuffKind, Vector3, Vector3, float> Puff;

        public static bool Enabled = true;
        public static bool Felling = true;
        public static bool BulletDamage = true;
        /// <summary>Broken branches falling at once; more are hidden at once instead of falling.</summary>
        public static int MaxFalling = 40;
        /// <summary>Bark chips and splinter puffs alive at once.</summary>
        public static int MaxSplinters = 220;
        public static int MaxFellingAtOnce = 6;
        public static int MaxFelledPerRound = 60;
        public static int DebrisLayer;
        public static int WorldMask = ~0;
        public static float DebrisLifetime = 20f;
        public static int BoundTrees { get { return trees.Count; } }

        private const float FallSeconds = 2.4f;
        private const float FallAngle = 84f;
        private const float SplinterSeconds = 1.5f;

        private sealed class Branch
        {
            public Tree tree;
            public Transform tr;
            public Transform parent;
            public Vector3 localPos;
            public Quaternion localRot;
            public Bounds bounds;
            public float hp, maxHp;
            public bool broken;
            public Rigidbody body;
            public float fellAt;
            public bool falling;
        }
        private sealed class Tree
        {
            public Transform root;
            public Vector3 pos;
            public Quaternion rot;
            public Bounds trunk;
            public Transform crown;
            public float hp, maxHp;
            public readonly List<Branch> branches = new List<Branch>();
            public bool down;
            public float fallStart = -1f;
            public Vector3 pivot, axis;
            public bool landed;
        }

        private static readonly List<Tree> trees = new List<Tree>();
        private static readonly List<Branch> fallingBranches = new List<Branch>();
        private static readonly Queue<float> splinters = new Queue<float>();
        private static readonly ulong[] recent = new ulong[32];
        private static int recentNext;
        private static int felledThisRound;
        private static int fellingNow;

        private static float Now { get { return Time.time; } }

        // ---- lifecycle ----------------------------------------------------

        public static int OnLevelLoaded()
        {
            OnLevelUnloaded();
            int branches = 0;
            foreach (Transform t in UnityEngine.Object.FindObjectsOfType<Transform>())
            {
                if (t == null || !t.name.StartsWith(Prefix, StringComparison.Ordinal)) continue;
                Transform trunk = t.Find(TrunkName);
                Bounds trunkBounds;
                if (!TryBounds(trunk != null ? trunk : t, trunk == null, out trunkBounds)) continue;
                Tree tree = new Tree { root = t, pos = t.position, rot = t.rotation, trunk = trunkBounds, crown = t.Find(CrownName) };
                // A 10 m trunk takes about 18 points of blast damage.
                tree.maxHp = tree.hp = 6f + trunkBounds.size.y * 1.2f;
                foreach (Transform child in t.GetComponentsInChildren<Transform>(true))
                {
                    Bounds b;
                    if (child == t || !child.name.StartsWith(BranchPrefix, StringComparison.Ordinal) || !TryBounds(child, false, out b)) continue;
                    Branch branch = new Branch { tree = tree, tr = child, parent = child.parent, localPos = child.localPosition, localRot = child.localRotation, bounds = b };
                    // A thin 1 m branch snaps after about three rifle hits; thick ones need blasts.
                    branch.maxHp = branch.hp = Mathf.Clamp(1.5f + b.size.magnitude * 1.5f, 1.5f, 12f);
                    tree.branches.Add(branch);
                }
                trees.Add(tree);
                branches += tree.branches.Count;
            }
            if (Log != null && trees.Count > 0) Log(string.Format("bound {0} trees, {1} branches", trees.Count, branches));
            return trees.Count;
        }

        public static void OnLevelUnloaded()
        {
            ResetDamage();
            trees.Clear();
            Array.Clear(recent, 0, recent.Length);
            recentNext = 0;
        }

        /// <summary>Puts every broken branch and fallen tree back, with full health.</summary>
        public static void ResetDamage()
        {
            foreach (Tree tree in trees)
            {
                if (tree.root == null) continue;
                tree.root.position = tree.pos;
                tree.root.rotation = tree.rot;
                tree.hp = tree.maxHp;
                tree.down = tree.landed = false;
                tree.fallStart = -1f;
                foreach (Branch b in tree.branches)
                {
                    b.hp = b.maxHp;
                    if (!b.broken || b.tr == null) { b.broken = false; continue; }
                    if (b.body != null) UnityEngine.Object.Destroy(b.body);
                    b.body = null;
                    b.tr.SetParent(b.parent, false);
                    b.tr.localPosition = b.localPos;
                    b.tr.localRotation = b.localRot;
                    b.tr.gameObject.SetActive(true);
                    b.broken = b.falling = false;
                }
            }
            fallingBranches.Clear();
            splinters.Clear();
            felledThisRound = 0;
            fellingNow = 0;
        }

        // ---- damage -------------------------------------------------------

        /// <summary>Returns the number of branches broken. A repeated non-zero event id does nothing.</summary>
        public static int NotifyExplosion(Vector3 at, float strength, ulong eventId = 0UL)
        {
            if (!Enabled || trees.Count == 0 || strength <= 0f || !Finite(at)) return 0;
            if (eventId != 0UL)
            {
                foreach (ulong seen in recent) if (seen == eventId) return 0;
                recent[recentNext] = eventId;
                recentNext = (recentNext + 1) % recent.Length;
            }
            // Same reach as the walls: strength 1 reaches 3.1 m, strength 4 reaches 4.7 m.
            float radius = 1.5f + 1.6f * Mathf.Sqrt(strength);
            int broken = 0;
            foreach (Tree tree in trees)
            {
                if (tree.root == null || tree.down) continue;
                float trunkDistance = Mathf.Sqrt(tree.trunk.SqrDistance(at));
                if (trunkDistance < radius)
                {
                    float f = 1f - trunkDistance / radius;
                    tree.hp -= 6f * strength * f * Mathf.Sqrt(f);
                }
                foreach (Branch b in tree.branches)
                {
                    if (b.broken) continue;
                    float d = Mathf.Sqrt(b.bounds.SqrDistance(at));
                    if (d >= radius) continue;
                    float f = 1f - d / radius;
                    b.hp -= 6f * strength * f * Mathf.Sqrt(f);
                    if (b.hp <= 0f && Break(b, b.bounds.center, (b.bounds.center - at).normalized)) broken++;
                }
                if (tree.hp <= 0f && Felling) Fell(tree, at);
            }
            return broken;
        }

        /// <summary>
        /// A bullet flying from a to b. Every branch it passes through is worn down; the trunk it
        /// passes through sheds a bark chip. Returns the number of branches broken.
        /// </summary>
        public static int NotifyBullet(Vector3 a, Vector3 b, float strength)
        {
            if (!Enabled || !BulletDamage || trees.Count == 0 || strength <= 0f || !Finite(a) || !Finite(b)) return 0;
            Vector3 dir = b - a;
            if (dir.sqrMagnitude < 1e-6f) return 0;
            Vector3 back = -dir.normalized;
            int broken = 0;
            foreach (Tree tree in trees)
            {
                if (tree.root == null || tree.down) continue;
                float t;
                foreach (Branch branch in tree.branches)
                {
                    // A scored segment ends on the branch surface, so the box gets the curtain's
                    // round tolerance at the edges.
                    Bounds box = branch.bounds;
                    box.Expand(0.12f);
                    if (branch.broken || !Segment(a, b, box, out t)) continue;
                    Vector3 hit = a + (b - a) * t;
                    Splinter(hit, back, strength);
                    branch.hp -= strength;
                    if (branch.hp <= 0f && Break(branch, hit, -back)) broken++;
                }
                if (Segment(a, b, tree.trunk, out t)) Splinter(a + (b - a) * t, back, strength);
            }
            return broken;
        }

        private static bool Break(Branch b, Vector3 at, Vector3 push)
        {
            if (b.tr == null) return false;
            b.broken = true;
            if (Puff != null) Puff(PuffKind.Break, at, -push, Mathf.Clamp(b.bounds.size.magnitude * 0.5f, 0.5f, 3f));
            if (Sound != null) Sound(at, 0.5f);
            b.tr.SetParent(null, true);
            // Over the falling budget the branch is gone at once rather than falling.
            if (fallingBranches.Count >= MaxFalling)
            {
                b.tr.gameObject.SetActive(false);
                return true;
            }
            b.tr.gameObject.layer = DebrisLayer;
            b.body = b.tr.gameObject.GetComponent<Rigidbody>();
            if (b.body == null) b.body = b.tr.gameObject.AddComponent<Rigidbody>();
            if (b.body != null)
            {
                Vector3 s = b.bounds.size;
                b.body.mass = Mathf.Clamp(s.x * s.y * s.z * 60f, 2f, 200f);
                b.body.isKinematic = false;
                b.body.velocity = push * 1.5f;
            }
            b.falling = true;
            b.fellAt = Now;
            fallingBranches.Add(b);
            return true;
        }

        private static void Fell(Tree tree, Vector3 blast)
        {
            if (fellingNow >= MaxFellingAtOnce || felledThisRound >= MaxFelledPerRound) return;
            tree.down = true;
            tree.fallStart = Now;
            fellingNow++;
            felledThisRound++;
            Vector3 away = tree.trunk.center - blast;
            away.y = 0f;
            if (away.sqrMagnitude < 1e-4f) away = tree.root.forward;
            away.Normalize();
            tree.pivot = new Vector3(tree.trunk.center.x, tree.trunk.min.y, tree.trunk.center.z);
            tree.axis = Vector3.Cross(Vector3.up, away).normalized;
            if (Sound != null) Sound(tree.pivot, 1f);
            if (Puff != null && tree.crown != null)
                Puff(PuffKind.CrownSnow, tree.crown.position, Vector3.down, Mathf.Clamp(tree.trunk.size.y * 0.25f, 1f, 4f));
            if (Log != null) Log(string.Format("{0} felled ({1}/{2} this round)", tree.root.name, felledThisRound, MaxFelledPerRound));
        }

        private static void Splinter(Vector3 at, Vector3 direction, float strength)
        {
            float now = Now;
            while (splinters.Count > 0 && now - splinters.Peek() > SplinterSeconds) splinters.Dequeue();
            if (splinters.Count >= MaxSplinters) return;
            splinters.Enqueue(now);
            if (Puff != null) Puff(PuffKind.Break, at, direction, Mathf.Clamp(strength * 0.5f, 0.3f, 1f));
        }

        // ---- frame --------------------------------------------------------

        public static void OnUpdate()
        {
            float now = Now;
            foreach (Tree tree in trees)
            {
                if (!tree.down || tree.landed || tree.root == null) continue;
                // Eased in, as a toppling trunk speeds up.
                float k = Mathf.Clamp01((now - tree.fallStart) / FallSeconds);
                Quaternion turn = Quaternion.AngleAxis(FallAngle * k * k, tree.axis);
                tree.root.position = tree.pivot + turn * (tree.pos - tree.pivot);
                tree.root.rotation = turn * tree.rot;
                if (k < 1f) continue;
                tree.landed = true;
                fellingNow = Mathf.Max(0, fellingNow - 1);
                Vector3 tip = tree.pivot + turn * (Vector3.up * tree.trunk.size.y);
                if (Puff != null) Puff(PuffKind.Ground, tip, Vector3.up, Mathf.Clamp(tree.trunk.size.y * 0.3f, 1f, 3f));
            }
            for (int i = fallingBranches.Count - 1; i >= 0; i--)
            {
                Branch b = fallingBranches[i];
                if (b.tr == null) { fallingBranches.RemoveAt(i); continue; }
                if (now - b.fellAt < DebrisLifetime) continue;
                // Kept for ResetDamage, just no longer in the world.
                b.tr.gameObject.SetActive(false);
                b.falling = false;
                fallingBranches.RemoveAt(i);
            }
        }

        // ---- helpers ------------------------------------------------------

        private static bool TryBounds(Transform t, bool includeChildren, out Bounds bounds)
        {
            bounds = default(Bounds);
            bool found = false;
            Renderer[] renderers = includeChildren ? t.GetComponentsInChildren<Renderer>(true) : t.GetComponents<Renderer>();
            foreach (Renderer r in renderers)
            {
                if (r == null) continue;
                if (!found) { bounds = r.bounds; found = true; }
                else bounds.Encapsulate(r.bounds);
            }
            if (found) return true;
            Collider c = t.GetComponent<Collider>();
            if (c == null) return false;
            bounds = c.bounds;
            return true;
        }

        /// <summary>Slab test of the segment a-b against a box; t is the entry point from 0 to 1.</summary>
        private static bool Segment(Vector3 a, Vector3 b, Bounds box, out float t)
        {
            t = 0f;
            float enter = 0f, exit = 1f;
            Vector3 d = b - a, min = box.min, max = box.max;
            for (int axis = 0; axis < 3; axis++)
            {
                float o = Axis(a, axis), v = Axis(d, axis), lo = Axis(min, axis), hi = Axis(max, axis);
                if (Mathf.Abs(v) < 1e-8f)
                {
                    if (o < lo || o > hi) return false;
                    continue;
                }
                float t1 = (lo - o) / v, t2 = (hi - o) / v;
                if (t1 > t2) { float s = t1; t1 = t2; t2 = s; }
                enter = Mathf.Max(enter, t1);
                exit = Mathf.Min(exit, t2);
                if (enter > exit) return false;
            }
            t = enter;
            return true;
        }

        private static float Axis(Vector3 v, int axis)
        {
            return axis == 0 ? v.x : axis == 1 ? v.y : v.z;
        }

        private static bool Finite(Vector3 v)
        {
            return !float.IsNaN(v.x) && !float.IsNaN(v.y) && !float.IsNaN(v.z) &&
                   !float.IsInfinity(v.x) && !float.IsInfinity(v.y) && !float.IsInfinity(v.z);
        }
    }
}
