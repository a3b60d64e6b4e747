using BoneLib;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalriBex.Milsim
{
    /// <summary>
    /// Struck-cloth gameplay for the level's curtain and net panels.
    ///
    /// Curtain panels get real holes, up to 16 per panel, from bullets and
    /// shrapnel, plus a scorch mark where a charge went off. Net panels only
    /// ripple.
    ///
    /// One frame loop feeds the player's body parts and any extra bodies to
    /// the shaders as push points. Every shot, impact and blast rings the
    /// panels it reaches. Bullet rays are tested against each panel's box.
    /// </summary>
    public static class CurtainDriver
    {
        const string ShaderName = "GalriBex/Curtain";
        const string NetShaderName = "GalriBex/Net";
        const int Shots = 16; // mirror _NmlClothShot slots
        const int Blasts = 4; // mirror _NmlClothBlast slots
        const int MaxHoles = 16; // mirror _NmlHoles[16]

        static int shotNext;
        static int blastNext;
        static bool anyCloth;

        static readonly int PushId = Shader.PropertyToID("_NmlCurtainPush");
        static readonly int PushVId = Shader.PropertyToID("_NmlCurtainPushV");
        static readonly int ShotId = Shader.PropertyToID("_NmlClothShot");
        static readonly int ShotDId = Shader.PropertyToID("_NmlClothShotD");
        static readonly int BlastId = Shader.PropertyToID("_NmlClothBlast");
        static readonly int BlastPId = Shader.PropertyToID("_NmlClothBlastP");
        static readonly int WindId = Shader.PropertyToID("_NmlCurtainWind");
        static readonly int HolesId = Shader.PropertyToID("_NmlHoles");
        static readonly int HoleCountId = Shader.PropertyToID("_NmlHoleCount");
        static readonly int ScorchId = Shader.PropertyToID("_NmlScorch");
        static readonly int ClockId = Shader.PropertyToID("_NmlClothClock");
        static readonly Vector4[] push = new Vector4[6];
        static readonly Vector4[] pushV = new Vector4[6];
        static readonly Vector4[] shot = new Vector4[Shots];
        static readonly Vector4[] shotD = new Vector4[Shots];
        static readonly Vector4[] blast = new Vector4[Blasts];
        static readonly Vector4[] blastP = new Vector4[Blasts];
        static readonly System.Collections.Generic.Dictionary<Vector4[], Il2CppStructArray<Vector4>> nativeGlobals = new();
        static readonly Vector3[] last = new Vector3[6];
        /// <summary>
        /// The fixed seed gives the same jitter sequence in every session.
        /// </summary>
        static readonly System.Random rng = new System.Random(1234);
        public static bool Holes = true;
        public static bool Shrapnel = true;
        public static bool Scorch = true;
        public static bool Particles = true;
        /// <summary>
        /// Scales only the shader ring strengths for shots and blasts, not hole sizes or particles.
        /// </summary>
        public static float MoveScale = 1.0f;

        sealed class Cloth
        {
            public Renderer r;
            public Bounds b;
            public bool curtain;
            public Renderer still;
            public Vector3 p, n, right, up, centre;
            public float halfW, halfH;
            public Color fibre;
            public float tear;
            public string path;
            public bool bodyLogged;
            public MaterialPropertyBlock mpb;
            public Il2CppStructArray<Vector4> nativeHoles;
            public Vector4[] holes;
            public int holeCount, holeNext;
            public Vector4 scorch;
        }
        static readonly System.Collections.Generic.List<Cloth> cloths = new();
        public static Vector4 Wind = Vector4.zero;

        /// <summary>
        /// Keeps one native buffer per managed array, keyed by the array instance, and copies every
        /// element into it on each call. Pass only the fixed static arrays here: a new array each
        /// time would add a new entry and buffer every call.
        /// </summary>
        static void UploadGlobal(int id, Vector4[] values)
        {
            if (!nativeGlobals.TryGetValue(values, out var native))
            {
                native = new(values.Length);
                nativeGlobals.Add(values, native);
            }

            for (int i = 0; i < values.Length; i++) native[i] = values[i];
            Shader.SetGlobalVectorArray(id, native);
        }

        public static int BulletHoleWrites { get; private set; }
        public static int BoundCount => cloths.Count; // bound panels
        public static int BodyPushes { get; private set; }
        public static System.Action<string> BindingLog; // binding and body-push log

        public static void OnLevelLoaded()
        {
            ClothRenderingCompatibility.Reset();
            crossings = 0; BulletHoleWrites = 0; BodyPushes = 0;
            cloths.Clear(); RefreshBindings();
            System.Array.Clear(shot, 0, Shots); System.Array.Clear(shotD, 0, Shots);
            System.Array.Clear(blast, 0, Blasts); System.Array.Clear(blastP, 0, Blasts);
            for (int i = 0; i < push.Length; i++) { push[i] = Vector4.zero; pushV[i] = Vector4.zero; }
            // Upload the zeroed arrays so no rings or pushes from the last level stay in the
            // shader globals.
            UploadGlobal(ShotId, shot); UploadGlobal(ShotDId, shotD);
            UploadGlobal(BlastId, blast); UploadGlobal(BlastPId, blastP);
            UploadGlobal(PushId, push); UploadGlobal(PushVId, pushV);
            Shader.SetGlobalVector(WindId, Vector4.zero);
            Shader.SetGlobalFloat(ClockId, Now);
        }

        /// <summary>Find the level's cloth renderers (prefabs materialise
        /// over time — rebind whenever the scan looks stale).</summary>
        public static void RefreshBindings()
        {
            // Unity's null check drops panels whose renderer was destroyed, for example on a level
            // change.
            cloths.RemoveAll(c => !c.r);
            foreach (var r in Object.FindObjectsOfType<MeshRenderer>())
            {
                // Still meshes are never bound on their own. A curtain picks its still mesh up as
                // its LOD partner.
                if (r.name.EndsWith("_Still", System.StringComparison.Ordinal)) continue;
                bool known = false;
                foreach (var c in cloths) if (c.r == r) { known = true; break; }
                if (known) continue;
                var mat = r.sharedMaterial;
                if (mat == null || mat.shader == null) continue;
                bool curtain = mat.shader.name == ShaderName;
                if (!curtain && mat.shader.name != NetShaderName) continue;

                var cl = new Cloth
                {
                    r = r, curtain = curtain,
                    p = r.transform.position, n = r.transform.forward,
                    right = r.transform.right, up = r.transform.up,
                };
                // The rest pose comes from the still mesh's bounds, if there is one, and not from
                // the live renderer's bounds.
                cl.b = RestBounds(r, curtain);
                cl.centre = cl.b.center;
                var ext = cl.b.extents;
                // Half the box's width along the panel's right axis is the sum of |extent·axis|
                // over the three world axes. For example, extents (1, 0.5, 0.1) with right = (0.6,
                // 0, 0.8) give 0.6 + 0 + 0.08 = 0.68.
                cl.halfW = Mathf.Abs(ext.x * cl.right.x) + Mathf.Abs(ext.y * cl.right.y) + Mathf.Abs(ext.z * cl.right.z);
                cl.halfH = Mathf.Abs(ext.x * cl.up.x) + Mathf.Abs(ext.y * cl.up.y) + Mathf.Abs(ext.z * cl.up.z);
                // Nets: the mesh's own bounds, transformed to where that
                // mesh actually sits.
                if (!curtain)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable && mf.sharedMesh.vertices.Length > 0)
                    {
                        var pv = mf.sharedMesh.vertices;
                        var lb = new Bounds(pv[0], Vector3.zero);
                        foreach (var v in pv) lb.Encapsulate(v);
                        cl.b = TransformBounds(r.transform, lb);
                        cl.centre = cl.b.center;
                    }
                }
                // Curtains take their box, centre and half sizes from their
                // own mesh, and the plane point is the mesh centre.
                if (curtain)
                {
                    var mf = r.GetComponent<MeshFilter>();
                    if (mf != null && mf.sharedMesh != null && mf.sharedMesh.isReadable && mf.sharedMesh.vertices.Length > 0)
                    {
                        var lv = mf.sharedMesh.vertices;
                        var lb = new Bounds(lv[0], Vector3.zero);
                        foreach (var v in lv) lb.Encapsulate(v);
                        cl.centre = r.transform.TransformPoint(lb.center);
                        cl.b = TransformBounds(r.transform, lb);
                        // Scale is applied, so a local half-width of 0.5 under x-scale 2 gives
                        // 1.0.
                        cl.halfW = r.transform.TransformVector(Vector3.right * lb.extents.x).magnitude;
                        cl.halfH = r.transform.TransformVector(Vector3.up * lb.extents.y).magnitude;
                    }
                    // Holes and plane tests use the mesh centre, not the pivot, so an off-centre
                    // pivot does not shift the plane point.
                    cl.p = cl.centre;
                    // The still mesh in the same LOD group gets our
                    // hole/scorch properties too, so LOD switches show the
                    // same damage.
                    var lg = r.GetComponentInParent<LODGroup>();
                    if (lg != null)
                        foreach (var lod in lg.GetLODs())
                            foreach (var lr in lod.renderers)
                                if (lr != null && lr.name.EndsWith("_Still", System.StringComparison.Ordinal))
                                    cl.still = lr;
                    ClothRenderingCompatibility.Track(cl.still);
                    ClothRenderingCompatibility.Bind(r);
                }
                cl.fibre = mat.HasProperty("_FibreColor") ? mat.GetColor("_FibreColor")
                         : (mat.HasProperty("_BaseColor") ? mat.GetColor("_BaseColor") * 0.4f : new Color(0.35f, 0.33f, 0.28f));
                cl.fibre.a = 1f;
                cl.tear = mat.HasProperty("_Tear") ? mat.GetFloat("_Tear") : 0f;
                // Bounds.Expand grows the size, so each side moves out 0.06 m. This comes after
                // halfW/halfH are set, so only the proximity and ray-box tests see the margin, not
                // InCloth.
                cl.b.Expand(0.12f); // round tolerance at the edges
                cloths.Add(cl);
                if (BindingLog != null)
                {
                    var path = r.name;
                    for (var t = r.transform.parent; t != null; t = t.parent) path = t.name + "/" + path;
                    cl.path = path;
                    BindingLog($"bind {(curtain ? "curtain" : "net")} {path} centre={cl.centre} size={cl.b.size} normal={cl.n} tear={cl.tear}");
                }
            }
            anyCloth = cloths.Count > 0;
            dustPs = null; lintPs = null; fibresPs = null;
            var fx = GameObject.Find("NML_ClothFx");
            if (fx != null)
                foreach (var ps in fx.GetComponentsInChildren<ParticleSystem>(true))
                {
                    if (ps.name == "Fibres") fibresPs = ps;
                    else if (ps.name == "Lint") lintPs = ps;
                    else if (ps.name == "Dust") dustPs = ps;
                }
        }

        /// <summary>Bounds from the rest pose: the bounds of a still mesh in
        /// the same LOD group when there is one, otherwise the renderer's
        /// own bounds.</summary>
        static Bounds RestBounds(Renderer r, bool curtain)
        {
            var lg = r.GetComponentInParent<LODGroup>();
            if (lg != null)
                foreach (var lod in lg.GetLODs())
                    if (lod.renderers != null)
                        foreach (var lr in lod.renderers)
                            if (lr != null && lr != r && lr.name.EndsWith("_Still"))
                                return lr.bounds; // the still mesh holds the rest pose
            return r.bounds; // no still mesh
        }

        /// <summary>
        /// World axis-aligned box that holds a transformed local box. Each world half-size is the
        /// sum of the absolute transformed local half-axes. At a 45° yaw, local extents (1, 0, 0.1)
        /// give a world half-size of about 0.78 on both x and z.
        /// </summary>
        static Bounds TransformBounds(Transform t, Bounds lb)
        {
            var corner = t.TransformPoint(lb.center);
            var e = lb.extents;
            var a = t.TransformVector(new Vector3(e.x, 0f, 0f));
            var b = t.TransformVector(new Vector3(0f, e.y, 0f));
            var g = t.TransformVector(new Vector3(0f, 0f, e.z));
            var half = new Vector3(
                Mathf.Abs(a.x) + Mathf.Abs(b.x) + Mathf.Abs(g.x),
                Mathf.Abs(a.y) + Mathf.Abs(b.y) + Mathf.Abs(g.y),
                Mathf.Abs(a.z) + Mathf.Abs(b.z) + Mathf.Abs(g.z));
            return new Bounds(corner, half * 2f);
        }

        public static void OnUpdate()
        {
            if (!anyCloth) return;
            Shader.SetGlobalFloat(ClockId, Now);
            // The floor keeps the velocity division finite on a zero-length frame.
            float dt = Mathf.Max(Time.deltaTime, 0.0001f);
            int n = 0;
            // Player bodies first, with an explicit running slot index.
            try
            {
                var head = Player.Head;
                if (head != null)
                {
                    // The chest and legs hang along world up at 0.38 m and 0.85 m below the head,
                    // so tilting the head does not tilt the body.
                    var up = Vector3.up;
                    // Head, chest and legs, then both hands.
                    Body(ref n, head.position, 0.16f, dt);
                    Body(ref n, head.position - up * 0.38f, 0.22f, dt);
                    Body(ref n, head.position - up * 0.85f, 0.20f, dt);
                    if (Player.LeftHand) Body(ref n, Player.LeftHand.transform.position, 0.09f, dt);
                    if (Player.RightHand) Body(ref n, Player.RightHand.transform.position, 0.09f, dt);
                }
            }
            catch { }
            if (ExtraBodies != null)
                foreach (var t in ExtraBodies())
                {
                    if (n >= push.Length) break; // no free slots left
                    if (t != null) Body(ref n, t.position, 0.2f, dt);
                }
            // Unused slots are zeroed so a body that is gone doesn't keep pushing.
            for (int i = n; i < push.Length; i++) { push[i] = Vector4.zero; pushV[i] = Vector4.zero; }

            UploadGlobal(PushId, push);
            UploadGlobal(PushVId, pushV);
            Shader.SetGlobalVector(WindId, Wind);
        }

        static void Body(ref int n, Vector3 p, float radius, float dt)
        {
            if (n >= push.Length) return;
            bool near = false;
            foreach (var c in cloths)
                if (c.r && c.r.gameObject.activeInHierarchy && c.b.SqrDistance(p) < 1f)
                {
                    near = true;
                    if (!c.bodyLogged && BindingLog != null)
                    {
                        // Log the first body that comes near each panel.
                        c.bodyLogged = true;
                        BindingLog($"body push {c.path} body={p} centre={c.centre} radius={radius:0.00}");
                    }
                }
            // The slot index stands in for body identity, so velocity is measured against whatever
            // used this slot last frame. If a hand is missing, every later body moves down a slot
            // and shows a false jump. The 10 m/s cut below hides most of these.
            var v = (p - last[n]) / dt;
            if (v.sqrMagnitude > 10f * 10f) v = Vector3.zero; // teleports and respawns
            last[n] = p;
            // The slot is used up and `last` is updated even when no panel is near. This keeps
            // slot order and velocity history steady as bodies come and go near cloth.
            push[n] = near ? new Vector4(p.x, p.y, p.z, radius) : Vector4.zero;
            // The body's velocity goes to the shader alongside its position.
            if (near) BodyPushes++;
            pushV[n] = new Vector4(v.x, v.y, v.z, 0);
            n++;
        }

        /// <summary>
        /// Never below 0.01, so a live shot or blast slot always has a positive .w timestamp, which
        /// sets it apart from a cleared all-zero slot.
        /// </summary>
        static float Now => Mathf.Max(0.01f, Time.timeSinceLevelLoad);
        static float Rnd() => (float)rng.NextDouble();
        /// <summary>
        /// A sum of three uniforms minus 1.5 has mean 0 and range ±1.5; scaled by 0.8 that is ±1.2,
        /// with a standard deviation of about 0.4. Dust placed with ±1.2 half-sizes can land just
        /// past the panel edge.
        /// </summary>
        static float Gauss() => (Rnd() + Rnd() + Rnd() - 1.5f) * 0.8f;
        static Vector3 RndDir()
        {
            var v = new Vector3(Rnd() - 0.5f, Rnd() - 0.5f, Rnd() - 0.5f);
            return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.up;
        }

        static void AddShot(Vector3 p, Vector3 dir, float strength)
        {
            shot[shotNext] = new Vector4(p.x, p.y, p.z, Now);
            var d = dir.sqrMagnitude > 1e-6f ? dir.normalized : Vector3.zero;
            // .w carries the shot strength, scaled by MoveScale, with a
            // floor of 0.05.
            shotD[shotNext] = new Vector4(d.x, d.y, d.z, Mathf.Max(0.05f, strength * MoveScale));
            shotNext = (shotNext + 1) % Shots;
            UploadGlobal(ShotId, shot);
            UploadGlobal(ShotDId, shotD);
        }

        // Upload a panel's holes and scorch to its renderer, and to the still
        // mesh when there is one.
        static void Apply(Cloth c)
        {
            c.holes ??= new Vector4[MaxHoles];
            c.mpb ??= new MaterialPropertyBlock();
            // Reads the current block first so other properties already on the renderer survive.
            // The full 16 slots are then written, and _NmlHoleCount tells the shader how many are
            // live.
            c.r.GetPropertyBlock(c.mpb);
            c.nativeHoles ??= new Il2CppStructArray<Vector4>(MaxHoles);
            for (int i = 0; i < MaxHoles; i++) c.nativeHoles[i] = c.holes[i];
            c.mpb.SetVectorArray(HolesId, c.nativeHoles);
            c.mpb.SetFloat(HoleCountId, c.holeCount);
            c.mpb.SetVector(ScorchId, c.scorch);
            c.r.SetPropertyBlock(c.mpb);
            // The still mesh gets the same materials and block, so damage looks the same at every
            // LOD.
            if (c.still) { c.still.sharedMaterials = c.r.sharedMaterials; c.still.SetPropertyBlock(c.mpb); }
        }

        /// <summary>A hole in a curtain panel. <paramref name="r"/> is the
        /// signed hole radius: negative marks a shrapnel hole. A hit within
        /// 0.9 of an existing hole's radius widens that hole (up to 0.09)
        /// instead of taking another slot; otherwise the oldest of the 16
        /// slots is reused.</summary>
        static void AddHole(Cloth c, Vector3 p, float r)
        {
            if (!Holes || !c.curtain) return;
            c.holes ??= new Vector4[MaxHoles];
            for (int j = 0; j < c.holeCount; j++)
            {
                var h = c.holes[j];
                var hr = Mathf.Abs(h.w);
                // Merges when the hit lands inside 90% of an existing hole's radius. A 0.03 hole
                // takes hits within 0.027 and grows to min(0.039 + 0.3·|r|, 0.09); with r = 0.02
                // that is 0.045. The hole stays shrapnel-signed if either radius was negative.
                if ((new Vector3(h.x, h.y, h.z) - p).sqrMagnitude >= hr * 0.9f * (hr * 0.9f) + 1e-6f) continue;
                var nr = Mathf.Min(hr * 1.3f + Mathf.Abs(r) * 0.3f, 0.09f);
                c.holes[j] = new Vector4(h.x, h.y, h.z, (h.w < 0f || r < 0f) ? -nr : nr);
                Apply(c);
                return;
            }
            // Ring buffer: once all 16 are used, the oldest hole is overwritten. holeCount stays
            // at 16 from then on.
            c.holes[c.holeNext] = new Vector4(p.x, p.y, p.z, r);
            c.holeNext = (c.holeNext + 1) % MaxHoles;
            c.holeCount = Mathf.Min(c.holeCount + 1, MaxHoles);
            Apply(c);
        }

        static Vector3 OnPlane(Cloth c, Vector3 p)
        {
            return p - c.n * Vector3.Dot(p - c.p, c.n);
        }

        static bool InCloth(Cloth c, Vector3 p)
        {
            var d = p - c.centre;
            return Mathf.Abs(Vector3.Dot(d, c.right)) <= c.halfW + 0.02f
                && Mathf.Abs(Vector3.Dot(d, c.up)) <= c.halfH + 0.02f;
        }

        static ParticleSystem.EmitParams Ep(Vector3 pos, Vector3 vel, float size, Color col, float life)
        {
            var e = new ParticleSystem.EmitParams
            {
                position = pos, velocity = vel, startSize = size, startColor = col, startLifetime = life,
            };
            var p = e.m_Particle;
            // Random roll so the quads don't all share one orientation.
            p.rotation3D = new Vector3(0f, 0f, Rnd() * 360f);
            e.m_Particle = p;
            e.m_RotationSet = true;
            return e;
        }

        static void Emit(ParticleSystem ps, Vector3 pos, Vector3 vel, float size, Color col, float life)
        {
            if (ps == null) return;
            // Play(false) starts only this system, not its children.
            if (!ps.isPlaying) ps.Play(false);
            ps.Emit(Ep(pos, vel, size, col, life), 1);
        }

        static ParticleSystem fibresPs, lintPs, dustPs;

        static void Fibres(Cloth c, Vector3 p, Vector3 dir, float strength)
        {
            if (!Particles || fibresPs == null) return;
            var col = c.fibre;
            // The count is 14·√strength on curtains and 6·√strength on nets, held to 3–28.
            // Strength 1 gives 14 on a curtain and 6 on a net; strength 4 gives 28 on a curtain.
            int n = Mathf.Clamp(Mathf.RoundToInt((c.curtain ? 14f : 6f) * Mathf.Sqrt(strength)), 3, 28);
            for (int k = 0; k < n; k++)
            {
                var v = dir * (1.2f + Rnd() * 2.8f) * (0.5f + 0.5f * strength) + RndDir() * 0.9f;
                var cc = Color.Lerp(Color.Lerp(col, Color.white, 0.3f), col * 0.7f, Rnd());
                cc.a = 1f;
                Emit(fibresPs, p + RndDir() * 0.01f, v, 0.02f + Rnd() * 0.03f, cc, 1.6f + Rnd() * 1.6f);
            }
            if (lintPs != null)
            {
                for (int k = 0, m = c.curtain ? 5 : 2; k < m; k++)
                {
                    var cc = Color.Lerp(col, Color.white, 0.55f);
                    cc.a = c.curtain ? 0.6f : 0.3f;
                    Emit(lintPs, p + dir * 0.03f, dir * (0.4f + Rnd() * 0.9f) + RndDir() * 0.25f, 0.06f + Rnd() * 0.08f, cc, 0.8f + Rnd() * 0.6f);
                }
            }
        }

        /// <summary>A bullet struck at this point. Panels within 2 m ring the
        /// shot point/direction, and a curtain the impact lies on also gets a
        /// real hole — up to 16 of them per panel.</summary>
        public static void NotifyHit(Vector3 p, Vector3 dir, float strength = 1f)
        {
            NotifyHit(p, dir, strength, null, true);
        }

        public static void NotifyHit(Vector3 p, Vector3 dir, float strength, System.Collections.Generic.ISet<int> visited, bool impactFallback)
        {
            if (!anyCloth) return;
            bool near = false;
            foreach (var c in cloths)
            {
                // 4 m² means within 2 m of the expanded box.
                if (!c.r || !c.r.gameObject.activeInHierarchy || c.b.SqrDistance(p) >= 4f) continue;
                near = true;
                // Only impacts on the curtain's plane and inside its rectangle.
                if (c.curtain && dir.sqrMagnitude > 1e-6f
                    && Mathf.Abs(Vector3.Dot(p - c.p, c.n)) < 0.06f && InCloth(c, p))
                {
                    var op = OnPlane(c, p);
                    visited ??= new System.Collections.Generic.HashSet<int>();
                    // Instance IDs in the shared set make sure each panel is holed at most once
                    // per shot, including the later ImpactPath trace that gets the same set.
                    if (visited.Add(c.r.GetInstanceID()))
                    {
                        AddHole(c, op, BulletRadius(c, strength));
                        // Counted only while holes are on, matching AddHole's early return.
                        if (Holes) BulletHoleWrites++;
                        Fibres(c, op, dir.normalized, strength);
                    }
                }
            }
            // One ring per call, and only if some panel is within 2 m.
            if (near) AddShot(p, dir, strength);
            // Runs after the loop so the trace sees the panels just credited in visited.
            if (impactFallback) ImpactPath(p, dir, strength, visited);
        }

        /// <summary>A shot fired along a ray: trace it against every
        /// panel's box.</summary>
        public static void NotifyShot(Vector3 origin, Vector3 dir, float range, float strength = 1f)
        {
            TraceShot(origin, dir, range, strength, null);
        }

        /// <summary>Impact fallback: when the impact lies on the line from
        /// the player's head along the shot direction, trace that line up to
        /// just before the impact.</summary>
        static void ImpactPath(Vector3 p, Vector3 dir, float strength, System.Collections.Generic.ISet<int> visited)
        {
            if (!Holes || dir.sqrMagnitude < 1e-6f) return;
            Vector3 head;
            try { if (Player.Head == null) return; head = Player.Head.position; } catch { return; }
            var to = p - head;
            float dist = to.magnitude;
            if (dist < 0.3f || dist > 300f || !float.IsFinite(dist)) return;
            var d = dir.normalized;
            // A cosine of 0.985 allows about 10° between the head-to-impact line and the shot
            // direction.
            if (Vector3.Dot(to / dist, d) < 0.985f) return; // impact isn't on the firing ray
            // The trace starts dist back from the impact along the shot direction, which is close
            // to the head because of the check above. It ends 2 cm short so the impact panel isn't
            // crossed a second time.
            TraceShot(p - d * dist, d, dist - 0.02f, strength, visited); // stops BEFORE the impact (already notified)
        }

        public static void NotifyHit(Vector3 p)
        {
            // A zero direction means no hole and no ImpactPath trace, only a ring if cloth is
            // near.
            NotifyHit(p, Vector3.zero, 1f);
        }

        /// <summary>Bullet hole radius: grows with strength, with some
        /// jitter.</summary>
        static float BulletRadius(Cloth c, float strength)
        {
            // Strength 1 gives 0.021 × (0.85–1.15), which is about 0.018–0.024. Strength is
            // clamped to 0.1–4, so the base tops out at 0.030.
            return (0.012f + 0.009f * Mathf.Sqrt(Mathf.Clamp(strength, 0.1f, 4f))) * (0.85f + Rnd() * 0.3f);
        }

        /// <summary>A bullet segment from start to end: trace it against the
        /// panels. Returns the number of crossings credited.</summary>
        public static int NotifySegment(Vector3 start, Vector3 end, float strength = 1f)
        {
            return NotifySegment(start, end, strength, null);
        }

        public static int NotifySegment(Vector3 start, Vector3 end, float strength, System.Collections.Generic.ISet<int> visited)
        {
            var seg = end - start;
            float range = seg.magnitude;
            if (!float.IsFinite(start.x) || !float.IsFinite(start.y) || !float.IsFinite(start.z)
                || !float.IsFinite(end.x) || !float.IsFinite(end.y) || !float.IsFinite(end.z)
                || !float.IsFinite(range) || range <= 1e-4f || range > 300f)
                return 0;
            int before = crossings;
            TraceShot(start, seg / range, range, strength, visited);
            // Counted from the change in the running total, so it covers every crossing credited
            // by this trace.
            return crossings - before;
        }

        /// <summary>A shot along a ray at default strength.</summary>
        public static void NotifyShot(Vector3 origin, Vector3 dir, float range)
        {
            NotifyShot(origin, dir, range, 1f);
        }

        /// <summary>An explosion of the given radius centred here: strength
        /// grows with the square of the radius, and the radius is the
        /// reach.</summary>
        public static void NotifyBlast(Vector3 p, float radius)
        {
            // Strength is (radius/8)², with the radius floored at 0.5. Radius 8 gives 1 and radius
            // 4 gives 0.25. Radius 0.2 gives about 0.004, which NotifyExplosion then raises to
            // 0.1.
            float strength = Mathf.Max(0.5f, radius) / 8f;
            NotifyExplosion(p, strength * strength, radius);
        }

        /// <summary>An explosion of the given strength centred here: dust
        /// within reach, the panel ripple, and — on curtains — shrapnel holes
        /// and a scorch mark near the blast. Without a <paramref name="reach"/>
        /// it follows from the strength. Ring, shrapnel and scorch all scale
        /// with strength.</summary>
        public static void NotifyExplosion(Vector3 p, float strength, float reach = 0f)
        {
            if (!anyCloth) return;
            float st = Mathf.Max(0.1f, strength);
            // With st = 1, reach is 8 m, ring/shrapnel reach is 11 m and scorch reach is 1.6 m.
            // All of them grow with √st.
            if (reach <= 0f) reach = 8f * Mathf.Sqrt(st);
            bool near = false;
            float ringR = 11f * Mathf.Sqrt(st);
            float scorchR = 1.6f * Mathf.Sqrt(st);
            foreach (var c in cloths)
            {
                if (!c.r || !c.r.gameObject.activeInHierarchy) continue;
                float dist = Mathf.Sqrt(c.b.SqrDistance(p));
                if (dist >= Mathf.Max(reach, ringR)) continue;
                // Only panels within reach mark the explosion as near. A curtain between reach and
                // ringR can take shrapnel holes with no blast ring sent.
                if (dist < reach) near = true;
                var hc = c.b.ClosestPoint(p);

                // Dust puffs, fewer the farther the panel and fewer on nets.
                if (Particles && dustPs != null && dist < reach)
                {
                    float k = 1f - dist / reach;
                    int dn = Mathf.Clamp(Mathf.RoundToInt(16f * k * Mathf.Sqrt(st) * (c.curtain ? 1f : 0.6f)), 0, 24);
                    var away = (c.centre - p).normalized;
                    for (int k2 = 0; k2 < dn; k2++)
                    {
                        var pos = c.curtain
                            ? c.centre + c.right * (Gauss() * c.halfW) + c.up * (Gauss() * c.halfH)
                            : hc + RndDir() * 0.5f;
                        var cc = new Color(0.55f, 0.5f, 0.41f, 0.3f + 0.25f * k);
                        // Even puffs blow away from the blast and odd ones blow back at half
                        // speed, so dust billows to both sides.
                        var v = (k2 % 2 == 0 ? away : -away * 0.5f) * (1f + 4f * k) + RndDir() * 0.6f + Vector3.up * 0.4f;
                        Emit(dustPs, pos, v, 0.35f + Rnd() * 0.5f, cc, 1.6f + Rnd() * 1.4f);
                    }
                }

                if (c.curtain)
                {
                    if (Shrapnel && dist < ringR)
                    {
                        float k = 1f - dist / ringR;
                        float area = Mathf.Max(0.3f, c.halfW * c.halfH * 4f);
                        // At the centre (k = 1) with st = 1 and a 2 m² panel, 7·1·2/2 = 7 plus a
                        // random [0,1) gives 7 after flooring. Fractional counts round up with
                        // matching odds. The total is capped at 8.
                        int n = Mathf.Min(8, Mathf.FloorToInt(k * k * 7f * st * area / 2f + Rnd()));
                        var pl = OnPlane(c, hc);
                        for (int k2 = 0; k2 < n; k2++)
                        {
                            var pos = pl + c.right * (Gauss() * c.halfW * 0.8f) + c.up * (Gauss() * c.halfH * 0.8f);
                            // Points outside the rectangle are dropped, not clamped, so small
                            // panels get fewer holes.
                            if (!InCloth(c, pos)) continue;
                            // Shrapnel holes carry a negative radius.
                            AddHole(c, pos, -(0.004f + Rnd() * 0.009f * Mathf.Sqrt(st)));
                            Fibres(c, pos, (pos - p).normalized, 0.6f);
                        }
                    }
                    if (Scorch && dist < scorchR)
                    {
                        float k = 1f - dist / scorchR;
                        var xy = OnPlane(c, hc);
                        // A weaker charge doesn't overwrite a stronger burn.
                        float w = (0.18f + 0.45f * k) * Mathf.Sqrt(st);
                        // The mark is replaced only by a stronger one, but the block is uploaded
                        // on every scorch hit.
                        if (c.scorch.w <= 0f || w > c.scorch.w)
                            c.scorch = new Vector4(xy.x, xy.y, xy.z, w);
                        Apply(c);
                    }
                }
            }
            if (!near) return;

            // One blast ring per explosion, when any panel is within reach.
            blast[blastNext] = new Vector4(p.x, p.y, p.z, Now);
            // x holds the reach and y holds the strength scaled by MoveScale.
            blastP[blastNext] = new Vector4(reach, st * MoveScale, 0, 0);
            blastNext = (blastNext + 1) % Blasts;
            UploadGlobal(BlastId, blast);
            UploadGlobal(BlastPId, blastP);
        }

        /// <summary>Clear holes and scorch marks — only panels that actually
        /// bear damage are touched.</summary>
        public static void ClearDamage()
        {
            foreach (var c in cloths)
            {
                // A null holes array means the panel was never holed, so panels with no holes and
                // no scorch are left alone, as are panels whose renderer is gone.
                if (!c.r || (c.holes == null && c.scorch.w <= 0f)) continue;
                if (c.holes != null) System.Array.Clear(c.holes, 0, MaxHoles);
                c.holeCount = 0;
                c.holeNext = 0;
                c.scorch = Vector4.zero;
                Apply(c);
            }
        }
        public static System.Func<System.Collections.Generic.IEnumerable<UnityEngine.Transform>> ExtraBodies; // remote players and other bodies

        const int TraceCap = 3;

        /// <summary>Trace a ray against every panel's box. A curtain the ray
        /// crosses inside its rectangle gets a ring, a hole and fibres; a
        /// curtain whose box is only grazed gets a half-strength ring; a net
        /// gets a ring and fibres at the middle of the box crossing. At most
        /// TraceCap crossings per ray.</summary>
        static void TraceShot(Vector3 origin, Vector3 dir, float range, float strength, System.Collections.Generic.ISet<int> visited)
        {
            if (!anyCloth || dir.sqrMagnitude < 1e-8f || !float.IsFinite(range) || range <= 0f) return;
            var ray = dir.normalized;
            int hits = 0;
            foreach (var c in cloths)
            {
                if (!c.r || !c.r.gameObject.activeInHierarchy) continue;
                // Panels already credited for this shot are skipped.
                if (visited != null && visited.Contains(c.r.GetInstanceID())) continue;
                var bc = c.b.center;
                var bx = c.b.extents;
                if (!ClothRayBox.Intersect(
                        origin.x, origin.y, origin.z,
                        ray.x, ray.y, ray.z,
                        bc.x, bc.y, bc.z, bx.x, bx.y, bx.z, range, out float t0, out float t1))
                    continue;
                Vector3 hit;
                float facing = Vector3.Dot(ray, c.n);
                bool onPlane = false;
                // Rays within about 3° of the plane (|cos| ≤ 0.05) skip the plane solve and are
                // treated as grazing.
                if (c.curtain && Mathf.Abs(facing) > 0.05f)
                {
                    var t = Vector3.Dot(c.p - origin, c.n) / facing;
                    // A plane crossing behind the origin or past range leaves this panel with no
                    // ring at all.
                    if (t < 0f || t > range) continue;
                    hit = origin + ray * t;
                    if (!InCloth(c, hit)) continue; // bare plane outside the panel is not the panel
                    onPlane = true;
                }
                else
                {
                    // Nets have no plane test. The ring and fibres go at the midpoint of the box
                    // entry and exit.
                    hit = origin + ray * ((t0 + t1) * 0.5f);
                }
                if (c.curtain && !onPlane)
                {
                    // A graze is not added to visited and does not count toward TraceCap.
                    AddShot(hit, ray, strength * 0.5f); // grazing ring, dampened vs a holed crossing
                    continue;
                }
                visited?.Add(c.r.GetInstanceID());
                AddShot(hit, ray, strength);
                if (onPlane)
                {
                    AddHole(c, hit, BulletRadius(c, strength));
                    if (Holes) BulletHoleWrites++;
                }
                Fibres(c, hit, ray, strength);
                crossings++;
                // Panels are checked in binding order, not along the ray. The cap therefore keeps
                // the first three credited in that order, not always the three nearest.
                if (++hits >= TraceCap) break;
            }
        }

        static int crossings;
    }
}
