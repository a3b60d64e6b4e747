/*
 * ClothGripSurface lets a 17×25-vertex cloth be grabbed across its surface. Its constructor adds
 * disabled trigger probes for a sampled set of vertex indices to two corner grips, registers them
 * in Grip.Cache and HandReciever.Cache, and widens the grip reach. Update moves the probes onto
 * the cloth's current vertices and enables only those with a finite position. Dispose undoes the
 * registration and restores each grip's original colliders and distances. HandheldAssetVerifier
 * hashes each file listed in a JSON manifest, rejects paths that resolve outside the folder, and
 * returns the manifest's assetDigest.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text.Json;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using Il2CppSLZ.Marrow;
using UnityEngine;
using Object = UnityEngine.Object;

namespace DalvoRo.Modules.Milsim
{
    // Adds trigger spheres that follow a sample of the cloth's vertices and registers
    // them with the two corner grips, so the fabric can be grabbed anywhere.
    internal sealed class ClothGripSurface : IDisposable
    {
        private readonly Cloth _cloth;
        private readonly Grip[] _grips;
        /// <summary>
        /// _original and _distances keep each grip's values from before construction so Dispose can
        /// restore them.
        /// </summary>
        private readonly Il2CppReferenceArray<Collider>[] _original;
        private readonly float[] _distances;
        /// <summary>
        /// Each sample holds the probe collider, the grip that owns it, and a vertex index into the
        /// flattened 17×25 grid.
        /// </summary>
        private readonly List<(SphereCollider Add, Grip Grip, int Index)> _samples = new List<(SphereCollider, Grip, int)>();

        /// <summary>
        /// corners needs at least two entries, each with a Grip somewhere in its children. The
        /// constructor ends with Update so the probes start in place.
        /// </summary>
        internal ClothGripSurface(Cloth cloth, Transform[] corners, float scale)
        {
            _cloth = cloth;
            _grips = new Grip[]
            {
                corners[0].GetComponentInChildren<Grip>(true),
                corners[1].GetComponentInChildren<Grip>(true)
            };
            _original = new Il2CppReferenceArray<Collider>[2];
            _distances = new float[2];
            for (int gripIndex = 0; gripIndex < 2; gripIndex++)
            {
                Grip grip = _grips[gripIndex];
                _original[gripIndex] = grip.gripColliders;
                _distances[gripIndex] = grip.gripDistance;
                List<Collider> colliders = new List<Collider>();
                foreach (Collider collider in grip.gripColliders) colliders.Add(collider);
                // Rows 0–16 and columns 0–24 in steps of 4 give 5×7 = 35 points. Grip 0 gets
                // columns 0–12 (20 probes) and grip 1 gets columns 16–24 (15 probes).
                for (int row = 0; row < 17; row += 4)
                {
                    for (int column = 0; column < 25; column += 4)
                    {
                        // Each grip takes its own half of the cloth's columns.
                        if ((column > 12) != (gripIndex == 1)) continue;
                        GameObject probe = new GameObject("GalriBex fabric grab surface");
                        probe.layer = grip.gameObject.layer;
                        probe.transform.SetParent(grip.transform, false);
                        SphereCollider surface = probe.AddComponent<SphereCollider>();
                        surface.isTrigger = true;
                        // Stays disabled until Update finds a finite position for it.
                        surface.enabled = false;
                        surface.radius = 0.115f;
                        // The flattened index is row*25+column: row 8, column 16 gives 216, within
                        // 0–424.
                        _samples.Add((surface, grip, row * 25 + column));
                        colliders.Add(surface);
                        // Register the probe so hands resolve it to this grip.
                        Grip.Cache.Add(probe, grip);
                        HandReciever.Cache.Add(probe, grip);
                    }
                }
                grip.gripColliders = colliders.ToArray();
                // Widen the grab reach with the asset's scale.
                grip.gripDistance = 1.4f * scale;
                grip.gripDistanceSqr = grip.gripDistance * grip.gripDistance;
            }
            Update();
        }

        internal void Update()
        {
            // The cloth is a 17 x 25 vertex grid.
            Il2CppStructArray<Vector3> vertices = _cloth.vertices;
            // If the vertex array is missing or not exactly 425 long, every probe is disabled for
            // this call.
            bool available = vertices != null && vertices.Length == 425;
            foreach ((SphereCollider surface, Grip _, int index) in _samples)
            {
                Vector3 world = available
                    ? _cloth.transform.TransformPoint(vertices[index])
                    : Vector3.zero;
                bool finite = available && MilsimHandheldFlags.Finite(world);
                surface.enabled = finite;
                if (finite) surface.transform.position = world;
            }
        }

        /// <summary>
        /// Probes whose collider is already destroyed are skipped, and so are grips that no longer
        /// exist. Because the sample list is cleared, calling Dispose again only repeats the grip
        /// restore.
        /// </summary>
        public void Dispose()
        {
            foreach ((SphereCollider surface, Grip grip, int _) in _samples)
            {
                if (!surface) continue;
                GameObject probe = surface.gameObject;
                surface.enabled = false;
                Grip.Cache.Remove(probe, grip);
                HandReciever.Cache.Remove(probe, grip);
                Object.Destroy(probe);
            }
            _samples.Clear();
            for (int gripIndex = 0; gripIndex < _grips.Length; gripIndex++)
            {
                if (!_grips[gripIndex]) continue;
                _grips[gripIndex].gripColliders = _original[gripIndex];
                _grips[gripIndex].gripDistance = _distances[gripIndex];
                _grips[gripIndex].gripDistanceSqr = _distances[gripIndex] * _distances[gripIndex];
            }
        }
    }

    internal static class HandheldAssetVerifier
    {
        // Checks every file listed in the manifest against its SHA-256 and returns the
        // manifest's aggregate asset digest.
        internal static string Verify(string folder, Stream manifest)
        {
            if (manifest == null) throw new IOException("Missing flag manifest in mod");
            folder = Path.GetFullPath(folder);
            // The trailing separator stops a sibling folder whose name begins with the same text
            // from passing the containment check.
            string prefix = folder.TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar) +
                            Path.DirectorySeparatorChar;
            using (JsonDocument document = JsonDocument.Parse(manifest))
            {
                foreach (JsonElement entry in document.RootElement.GetProperty("files").EnumerateArray())
                {
                    string relative = entry.GetProperty("path").GetString();
                    string local = Path.GetFullPath(Path.Combine(folder, relative));
                    // Applied after GetFullPath, so a relative path with ".." that resolves
                    // outside the folder is rejected.
                    if (!local.StartsWith(prefix, StringComparison.OrdinalIgnoreCase))
                        throw new IOException("Invalid flag path");
                    using (FileStream stream = File.OpenRead(local))
                    using (SHA256 sha = SHA256.Create())
                    {
                        // ToHexString returns uppercase hex, so the manifest value is compared
                        // ignoring case.
                        string actual = Convert.ToHexString(sha.ComputeHash(stream));
                        if (!actual.Equals(entry.GetProperty("sha256").GetString(), StringComparison.OrdinalIgnoreCase))
                            throw new IOException("Flag content version differs");
                    }
                }
                // The aggregate digest is not recomputed from the file hashes; it is only checked
                // for being non-blank and returned as the manifest states it.
                string aggregate = document.RootElement.GetProperty("assetDigest").GetString();
                if (string.IsNullOrWhiteSpace(aggregate))
                    throw new IOException("Missing flag asset digest");
                return aggregate;
            }
        }
    }

}
