/*
 * Pools up to 16 small sphere objects with short trails that act as sparks thrown off a tracer
 * impact. SpawnFromImpact finds the surface with a raycast, reflects the incoming direction off it
 * and scales the kick by how grazing the hit is. Update moves active embers under gravity, bounces
 * them off surfaces with damping and shrinks them near the end of their life. The ember objects
 * survive scene loads, so Clear must destroy them.
 */
using System.Collections.Generic;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;

namespace DalvoRo.Modules.Ballistics;

internal static class TracerEmbers
{
    private class Ember
    {
        internal GameObject GO;
        internal Transform T;
        internal MeshRenderer Rend;
        internal TrailRenderer Trail;
        internal Vector3 Vel;
        internal float Life;
        internal float MaxLife;
        internal float BaseScale;
        internal bool Active;
    }

    /// <summary>
    /// Grows lazily up to PoolSize and shrinks only in Clear; when every ember is active, new
    /// spawns are dropped.
    /// </summary>
    private static readonly List<Ember> _pool = new();
    private const int PoolSize = 16;
    /// <summary>
    /// Each bounce keeps 35% of the ember's speed.
    /// </summary>
    private const float BounceDamping = 0.35f;
    private const float MaxRicochetSpeed = 40f;   // full-speed ricochets feel fake; embers pop out gently
    /// <summary>
    /// Below this speed an ember stops moving but stays visible until its life runs out.
    /// </summary>
    private const float RestSpeed = 0.6f;

    internal static void Clear()
    {
        foreach (var e in _pool)
        {
            if (e.GO) UnityEngine.Object.Destroy(e.GO);
        }
        _pool.Clear();
    }

    /// <summary>
    /// Casts from 0.25 behind lastPos along the velocity, at least 3 units or 5% of speed (300
    /// gives 15). It does nothing if speed is under 1 or nothing is hit, and it swallows any
    /// exception.
    /// </summary>
    internal static void SpawnFromImpact(Vector3 lastPos, Vector3 vel, Material mat, Color color, float size, float lifetime)
    {
        try
        {
            float sp = vel.magnitude;
            if (sp < 1f) return;
            Vector3 fwd = vel / sp;
            float probeDist = Mathf.Max(sp * 0.05f, 3.0f);
            if (!Physics.Raycast(lastPos - fwd * 0.25f, fwd, out RaycastHit hit, probeDist, -5, QueryTriggerInteraction.Ignore)) return;

            // Starts just off the surface along its normal, so the ember does not begin inside the
            // surface it hit.
            Vector3 spawnPos = hit.point + hit.normal * 0.045f;
            float facingOut = Mathf.Clamp01(Vector3.Dot(-fwd, hit.normal));
            float speedScale = Mathf.Lerp(0.45f, 0.08f, facingOut);   // grazing -> fast kick ; head-on -> barely bounces
            // Example at 300 units per second: head-on (facingOut 1) gives 300·0.08 = 24, while
            // grazing (facingOut 0) gives 135, capped to 40.
            Vector3 kick = Vector3.Reflect(fwd, hit.normal) * Mathf.Min(sp * speedScale, MaxRicochetSpeed);
            // Adds random jitter up to 15% of the kick's magnitude in any direction.
            kick += UnityEngine.Random.insideUnitSphere * kick.magnitude * 0.15f;

            Spawn(spawnPos, kick, mat, color, size, lifetime);
        }
        catch { }
    }

    private static void Spawn(Vector3 pos, Vector3 vel, Material mat, Color color, float size, float lifetime)
    {
        Ember e = GetEmber();
        if (e == null) return;

        e.T.position = pos;
        e.T.localScale = Vector3.one * size;
        e.Vel = vel;
        e.Life = lifetime;
        // MaxLife is the divisor for the shrink in Update, so it is kept at least 0.1.
        e.MaxLife = Mathf.Max(lifetime, 0.1f);
        e.BaseScale = size;
        e.Active = true;

        if (e.Rend) { e.Rend.sharedMaterial = mat; e.Rend.enabled = true; }

        if (e.Trail)
        {
            e.Trail.sharedMaterial = mat;
            e.Trail.startWidth = size * 0.6f;
            e.Trail.endWidth = 0f;
            e.Trail.time = 0.08f;
            Color a = color; a.a = 1f; e.Trail.startColor = a;
            Color b = color; b.a = 0f; e.Trail.endColor = b;
            // Clearing before emitting keeps a reused ember from drawing a streak from where it
            // last was.
            e.Trail.Clear();
            e.Trail.emitting = true;
        }
    }

    internal static void Update()
    {
        if (_pool.Count == 0) return;
        float dt = GalriBexClock.Delta;
        if (dt <= 0f) return;

        foreach (var e in _pool)
        {
            if (!e.Active) continue;
            // An ember whose object was destroyed elsewhere is marked inactive but keeps its pool
            // slot, and GetEmber never returns it.
            if (!e.GO) { e.Active = false; continue; }

            e.Life -= dt;
            if (e.Life <= 0f) { Deactivate(e); continue; }

            // Move only while it still has a meaningful kick — smooth and low on raycasts.
            if (e.Vel.sqrMagnitude > RestSpeed * RestSpeed)
            {
                e.Vel += Physics.gravity * dt;
                Vector3 step = e.Vel * dt;
                float dist = step.magnitude;
                // The ray is 0.02 longer than the step, so a surface right at the end of the step
                // is still caught.
                if (dist > 0.0001f && Physics.Raycast(e.T.position, step / dist, out RaycastHit hit, dist + 0.02f, -5,
                        QueryTriggerInteraction.Ignore))
                {
                    e.T.position = hit.point + hit.normal * 0.045f;
                    // Example: speed 10 bounces to 3.5, while speed 1.5 becomes 0.525, which is
                    // under RestSpeed, so the ember stops.
                    e.Vel = Vector3.Reflect(e.Vel, hit.normal) * BounceDamping;
                    if (e.Vel.sqrMagnitude < RestSpeed * RestSpeed) e.Vel = Vector3.zero;
                }
                else
                {
                    e.T.position += step;
                }
            }

            // Quick shrink at the end of life instead of a hard pop.
            float f = Mathf.Clamp01(e.Life / (e.MaxLife * 0.4f));
            // f stays 1 for the first 60% of life, then falls linearly. With lifetime 2 and Life
            // 0.4, f is 0.5 and the scale is 0.625 of the base.
            e.T.localScale = Vector3.one * (e.BaseScale * Mathf.Lerp(0.25f, 1f, f));
        }
    }

    /// <summary>
    /// Hides the ember but keeps its object, so GetEmber can reuse it.
    /// </summary>
    private static void Deactivate(Ember e)
    {
        e.Active = false;
        if (e.Rend) e.Rend.enabled = false;
        if (e.Trail) { e.Trail.emitting = false; e.Trail.Clear(); }
    }

    /// <summary>
    /// Returns the first inactive ember with a live object. Otherwise it creates one while the pool
    /// is under PoolSize, or returns null. A failed creation is not added to the pool.
    /// </summary>
    private static Ember GetEmber()
    {
        foreach (var e in _pool)
        {
            if (!e.Active && e.GO) return e;
        }

        if (_pool.Count < PoolSize)
        {
            var ne = CreateEmber();
            if (ne != null) _pool.Add(ne);
            return ne;
        }
        return null;
    }

    /// <summary>
    /// The collider is removed so embers do not collide with the world. Each object is marked to
    /// survive scene loads, which is why Clear destroys them explicitly.
    /// </summary>
    private static Ember CreateEmber()
    {
        try
        {
            var go = GameObject.CreatePrimitive(PrimitiveType.Sphere);
            go.name = "GalriBex_TracerEmber";
            var col = go.GetComponent<SphereCollider>();
            if (col) UnityEngine.Object.Destroy(col);
            UnityEngine.Object.DontDestroyOnLoad(go);

            var r = go.GetComponent<MeshRenderer>();
            r.receiveShadows = false; r.shadowCastingMode = ShadowCastingMode.Off; r.enabled = false;

            var tr = go.AddComponent<TrailRenderer>();
            tr.autodestruct = false;
            tr.receiveShadows = false; tr.shadowCastingMode = ShadowCastingMode.Off;
            tr.minVertexDistance = 0.05f;
            tr.emitting = false;

            return new Ember { GO = go, T = go.transform, Rend = r, Trail = tr };
        }
        catch (System.Exception ex)
        {
            MelonLoader.MelonLogger.Warning("[Ballistics] Ember creation failed: " + ex.Message);
            return null;
        }
    }
}
