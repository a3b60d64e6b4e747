/*
 * Builds one dynamic mesh of flat quads once, in the constructor, then only rewrites the mesh's
 * vertex colours on each Refresh. Create guards the constructor and returns null when the material
 * is unusable, there are no patches, or building throws. Quad sizes, rotations, centres, UV flips
 * and per-quad pulse phase and rate all come from one xorshift stream seeded once, so the same
 * seed and patches give the same layout. SetIntensity only stores a scale that the next Refresh
 * applies, and Destroy releases the mesh and the object.
 */
using System;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Combat
{
    // ────────────────────────────────────────────────────────────────────
    // GroundDecals.cs — the ground-fire glow: a field of flat quads laid on
    // sampled surface patches around the fire, owned by a real GameObject
    // with its own MeshFilter/MeshRenderer. Vertex colours blend between a
    // low and a high colour, optionally pulsing per quad, scaled by an
    // overall intensity.
    // ────────────────────────────────────────────────────────────────────
    internal sealed class GroundDecals
    {
        /// <summary>
        /// Number of quads; quad i owns four vertices starting at i*4 and six triangle indices
        /// starting at i*6.
        /// </summary>
        private readonly int _count;
        private readonly Il2CppStructArray<Vector3> _vertices;
        private readonly Il2CppStructArray<Vector2> _uvs;
        /// <summary>
        /// Rewritten by every Refresh and uploaded whole with SetColors; all four vertices of a
        /// quad share one colour, while positions and UVs are set once.
        /// </summary>
        private readonly Il2CppStructArray<Color32> _colors;
        // Per-quad pulse phase + rate so adjacent flecks in a cluster flare
        // out of sync (each riding its own column) instead of breathing in
        // unison.
        private readonly float[] _phase;
        private readonly float[] _rate;
        private readonly Color _low;
        private readonly Color _high;
        private readonly bool _pulse;
        private GameObject _object;
        private MeshRenderer _renderer;
        private Mesh _mesh;
        /// <summary>
        /// Scale on the blended colour, alpha included; SetIntensity keeps it at zero or above but
        /// does not cap it, so values above 1 push channels toward 255.
        /// </summary>
        private float _intensity = 1f;

        private GroundDecals(string name, Transform parent, Vector3 origin,
            Material material, GroundFireSurfacePatch[] patches, int quadsPerPatch,
            float radiusFactorMin, float radiusFactorMax, Color low, Color high,
            bool pulse, float lift, uint seed)
        {
            // The quad count is the patch count times 1..4; for example, 3 patches with
            // quadsPerPatch 2 give 6 quads, 24 vertices and 36 indices, with quads 0 and 1 on
            // patch 0.
            int quadsPer = Mathf.Clamp(quadsPerPatch, 1, 4);
            _count = patches.Length * quadsPer;
            _low = low;
            _high = high;
            _pulse = pulse;
            _phase = new float[_count];
            _rate = new float[_count];
            // A zero state would make the xorshift stream return zero forever, so a fixed nonzero
            // seed replaces it.
            uint rng = seed == 0u ? 2654435769u : seed;

            _object = new GameObject(name) { hideFlags = HideFlags.DontSave };
            Transform t = _object.transform;
            if (parent != null) t.SetParent(parent, true);
            t.position = origin;
            t.rotation = Quaternion.identity;
            t.localScale = Vector3.one;

            // Every term meshed below is already in the fire's local frame,
            // so the container stays identity.
            int verts = _count * 4;
            _vertices = new Il2CppStructArray<Vector3>((long)verts);
            _uvs = new Il2CppStructArray<Vector2>((long)verts);
            _colors = new Il2CppStructArray<Color32>((long)verts);
            var tris = new Il2CppStructArray<int>((long)(_count * 6));

            Vector3 bMin = new Vector3(float.MaxValue, float.MaxValue,
                float.MaxValue);
            Vector3 bMax = new Vector3(float.MinValue, float.MinValue,
                float.MinValue);
            for (int i = 0; i < _count; i++)
            {
                GroundFireSurfacePatch surface = patches[i / quadsPer];
                Vector3 n = surface.Normal;
                Vector3 tan = surface.Tangent;
                Vector3 bitan = surface.Bitangent;
                int v0 = i * 4;
                int ti = i * 6;
                // Two triangles, (0,1,2) and (0,2,3), cover the quad with the same winding as its
                // corner order.
                tris[ti + 0] = v0; tris[ti + 1] = v0 + 1; tris[ti + 2] = v0 + 2;
                tris[ti + 3] = v0; tris[ti + 4] = v0 + 2; tris[ti + 5] = v0 + 3;

                float span = surface.Radius * Mathf.Lerp(radiusFactorMin,
                    radiusFactorMax, NextFloat(ref rng));
                float aspect = Mathf.Lerp(0.55f, 1.28f, NextFloat(ref rng));
                float rot = NextFloat(ref rng) * Mathf.PI * 2f;
                float cr = Mathf.Cos(rot), sr = Mathf.Sin(rot);
                // pu and pv are half-extents rotated by rot within the tangent plane; corners sit
                // at the centre plus or minus pu and pv, so a card is 2*span wide and
                // 2*span*aspect tall.
                Vector3 pu = (tan * cr + bitan * sr) * span;
                Vector3 pv = (tan * -sr + bitan * cr) * (span * aspect);
                // Scatter the quad centre about the sample point across the
                // patch so overlapping fire never reads as one repeated stamp.
                float thetaC = NextFloat(ref rng) * Mathf.PI * 2f;
                // The square root spreads centres evenly over a disc of radius 0.32*Radius instead
                // of bunching them near the middle.
                float radC = surface.Radius * 0.32f
                    * Mathf.Sqrt(NextFloat(ref rng));
                Vector3 centerShift = (tan * Mathf.Cos(thetaC)
                    + bitan * Mathf.Sin(thetaC)) * radC;

                // Each quad sits a little higher than the previous one so
                // overlapping cards do not z-fight.
                Vector3 quadCenter = surface.Offset + centerShift
                    + n * (lift + i * 0.0035f);

                Vector3 p0 = quadCenter - pu - pv;
                Vector3 p1 = quadCenter + pu - pv;
                Vector3 p2 = quadCenter + pu + pv;
                Vector3 p3 = quadCenter - pu + pv;
                ((Il2CppArrayBase<Vector3>)_vertices)[v0 + 0] = p0;
                ((Il2CppArrayBase<Vector3>)_vertices)[v0 + 1] = p1;
                ((Il2CppArrayBase<Vector3>)_vertices)[v0 + 2] = p2;
                ((Il2CppArrayBase<Vector3>)_vertices)[v0 + 3] = p3;
                // Per-quad random map: each card randomly flips its U axis,
                // so the gradient runs a different way on neighbouring quads.
                bool hotAtLo = NextFloat(ref rng) < 0.5f;
                float lo = hotAtLo ? 1f : 0f;
                float hi = hotAtLo ? 0f : 1f;
                ((Il2CppArrayBase<Vector2>)_uvs)[v0 + 0] = new Vector2(lo, 0f);
                ((Il2CppArrayBase<Vector2>)_uvs)[v0 + 1] = new Vector2(hi, 0f);
                ((Il2CppArrayBase<Vector2>)_uvs)[v0 + 2] = new Vector2(hi, 1f);
                ((Il2CppArrayBase<Vector2>)_uvs)[v0 + 3] = new Vector2(lo, 1f);

                // The phase offsets each quad's Perlin sample along one axis, and the rate,
                // between 0.45 and 1.6, scales time along the other.
                _phase[i] = NextFloat(ref rng) * 32f;
                _rate[i] = Mathf.Lerp(0.45f, 1.6f, NextFloat(ref rng));

                for (int v = 0; v < 4; v++)
                {
                    bMin = Vector3.Min(bMin, ((Il2CppArrayBase<Vector3>)_vertices)[v0 + v]);
                    bMax = Vector3.Max(bMax, ((Il2CppArrayBase<Vector3>)_vertices)[v0 + v]);
                }
            }

            _mesh = new Mesh();
            _mesh.name = name + "_Mesh";
            _mesh.hideFlags = HideFlags.DontSave;
            _mesh.MarkDynamic();
            _mesh.SetVertices(_vertices);
            _mesh.SetUVs(0, _uvs);
            _mesh.SetColors(_colors);
            _mesh.SetTriangles(tris, 0);
            // The bounds enclose every corner plus 0.1 on each side per axis; they are set here
            // rather than recalculated from the vertices.
            _mesh.bounds = new Bounds((bMin + bMax) * 0.5f,
                (bMax - bMin) + Vector3.one * 0.2f);

            _object.AddComponent<MeshFilter>().sharedMesh = _mesh;
            MeshRenderer mr = _object.AddComponent<MeshRenderer>();
            mr.sharedMaterial = material;
            mr.shadowCastingMode = ShadowCastingMode.Off;
            mr.receiveShadows = false;
            mr.lightProbeUsage = LightProbeUsage.Off;
            mr.reflectionProbeUsage = ReflectionProbeUsage.Off;
            _renderer = mr;
            // Fills the colour buffer, which is still all zero at this point, before the first
            // frame.
            Refresh(0f);
        }

        internal static GroundDecals Create(string name, Transform parent,
            Vector3 origin, Material material, GroundFireSurfacePatch[] patches,
            int quadsPerPatch, float radiusFactorMin, float radiusFactorMax,
            Color low, Color high, bool pulse, float lift, uint seed)
        {
            // Null signals every failure: an unusable material, null or empty patches, or any
            // exception while building.
            if (!ExplosionVisualEffects.IsUsableParticleMaterial(material)
                || patches == null || patches.Length == 0) return null;
            try
            {
                return new GroundDecals(name, parent, origin, material, patches,
                    quadsPerPatch, radiusFactorMin, radiusFactorMax, low, high,
                    pulse, lift, seed);
            }
            catch { return null; } // host unavailable: let caller fall back
        }

        internal string Describe()
        {
            // Diagnostic one-line summary; it reports only DESTROYED once either the object or the
            // mesh has been destroyed or cleared.
            if (!_object || !_mesh) return "object=DESTROYED";
            MeshRenderer mr = _object.GetComponent<MeshRenderer>();
            Material m = mr ? mr.sharedMaterial : null;
            Bounds b = _mesh.bounds;
            return $"quads={_count} verts={_mesh.vertexCount} active={_object.activeInHierarchy} renderer={(mr ? (mr.enabled ? "on" : "DISABLED") : "MISSING")} visible={(mr && mr.isVisible ? "yes" : "no")} mat={(m ? m.name : "NULL")} shader={(m && m.shader ? m.shader.name : "NULL")} queue={(m ? m.renderQueue : -1)} pos={_object.transform.position} boundsCenter={b.center} boundsSize={b.size}";
        }

        internal void SetIntensity(float intensity)
        {
            _intensity = intensity < 0f ? 0f : intensity;
        }

        internal void Refresh(float now)
        {
            MeshRenderer mr = _renderer;
            // If the material has become unusable, the renderer is switched off and the colours
            // are left untouched.
            if (mr && !ExplosionVisualEffects.IsUsableParticleMaterial(
                    mr.sharedMaterial))
            {
                mr.enabled = false; return;
            }
            if (!_mesh) return;
            // Intensity pulses in place.
            for (int i = 0; i < _count; i++)
            {
                float tQuad;
                if (_pulse)
                {
                    float flicker = Mathf.PerlinNoise(_phase[i], now * _rate[i]);
                    float flicker2 = Mathf.PerlinNoise(_phase[i] + 19.3f,
                        now * _rate[i] * 4.1f);
                    // With both noise terms at 0.5 this gives 0.30+0.26+0.09=0.65; the weights sum
                    // to 1, and Clamp01 bounds whatever the noise returns.
                    tQuad = Mathf.Clamp01(0.30f + flicker * 0.52f
                        + flicker2 * 0.18f);
                }
                else tQuad = 1f;
                // Without pulsing, every quad uses the high colour, scaled by intensity.
                Color col = Color.Lerp(_low, _high, tQuad) * _intensity;
                Color32 c = new Color32(ToByte(col.r), ToByte(col.g),
                    ToByte(col.b), ToByte(col.a));
                int v0 = i * 4;
                ((Il2CppArrayBase<Color32>)_colors)[v0 + 0] = c;
                ((Il2CppArrayBase<Color32>)_colors)[v0 + 1] = c;
                ((Il2CppArrayBase<Color32>)_colors)[v0 + 2] = c;
                ((Il2CppArrayBase<Color32>)_colors)[v0 + 3] = c;
            }
            _mesh.SetColors(_colors);
        }

        internal void Destroy()
        {
            if (_mesh) Object.Destroy(_mesh);
            if (_object) Object.Destroy(_object);
            // Clearing the fields makes later Refresh and Describe calls stop at their destroyed
            // checks.
            _mesh = null;
            _object = null;
        }

        private static byte ToByte(float v)
        {
            if (v <= 0f) return 0;
            if (v >= 1f) return 255;
            // Rounds to nearest: 0.5 gives 127.5+0.5, truncated to 128; inputs out of range clamp
            // to 0 or 255.
            return (byte)(v * 255f + 0.5f);
        }

        private static float NextFloat(ref uint s)
        {
            // Xorshift with shifts of 13, 17 and 5 advances the caller's state; the low 24 bits
            // divided by 2^24 give a value in [0,1), so 0x800000 gives 0.5.
            s ^= s << 13; s ^= s >> 17; s ^= s << 5;
            if (s == 0) s = 0x6D2B79F5u;
            return (s & 0xFFFFFF) / 16777216f;
        }
    }
}
