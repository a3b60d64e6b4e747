/*
 * Builds the rally radio prop from a binary model embedded as a manifest resource. The mesh and
 * texture are decoded once and cached, and the material is made through MilsimBeacons. Each Build
 * then adds a scaled child with a renderer and a solid box collider under the given root. Clear
 * drops only the material, so the next Build makes a new one while still reusing the cached mesh
 * and texture.
 */
using System.IO;
using System.Linq;
using System.Reflection;
using Il2CppInterop.Runtime.InteropTypes.Arrays;
using MelonLoader;
using UnityEngine;
using UnityEngine.Rendering;
using Object = UnityEngine.Object;
namespace DalvoRo.Modules.Milsim;

internal static class MilsimRallyVisual
{
    private static Mesh _mesh;
    private static Texture2D _texture;
    private static Material _material;

    internal static bool Build(GameObject root)
    {
        if (!_mesh || !_texture)
        {
            Assembly current = Assembly.GetExecutingAssembly();
            // Single throws unless exactly one resource name ends with the suffix.
            using (Stream stream = current.GetManifestResourceStream(current.GetManifestResourceNames().Single(n => n.EndsWith(".RallyRadio.bin", System.StringComparison.Ordinal))))
            using (var data = new BinaryReader(stream))
            {
                // Layout: a version int of 1, the vertex count and the index count, then eight
                // floats per vertex (position, normal, uv), the indices, and finally a
                // length-prefixed image. For example, 100 vertices take 3200 bytes of vertex data.
                if (data.ReadInt32() != 1) throw new InvalidDataException("Unknown rally model format");
                int vertexCount = data.ReadInt32(), triangleCount = data.ReadInt32();
                var vertices = new Vector3[vertexCount]; var normals = new Vector3[vertexCount];
                var uvs = new Vector2[vertexCount]; var triangles = new int[triangleCount];
                for (int i = 0; i < vertexCount; i++)
                {
                    vertices[i] = new Vector3(data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
                    normals[i] = new Vector3(data.ReadSingle(), data.ReadSingle(), data.ReadSingle());
                    uvs[i] = new Vector2(data.ReadSingle(), data.ReadSingle());
                }
                // triangleCount is the number of indices, not triangles, so it must be a multiple
                // of three for the mesh assignment to succeed.
                for (int i = 0; i < triangleCount; i++) triangles[i] = data.ReadInt32();
                _mesh = new Mesh { name = "GalriBex supplied radio backpack", vertices = vertices, normals = normals, uv = uvs, triangles = triangles };
                _mesh.RecalculateBounds();
                _mesh.hideFlags = HideFlags.DontUnloadUnusedAsset;

                var bytes = data.ReadBytes(data.ReadInt32());
                // The 2x2 size is a placeholder; LoadImage resizes the texture to the image's real
                // dimensions.
                _texture = new Texture2D(2, 2, TextureFormat.RGBA32, true) { hideFlags = HideFlags.DontUnloadUnusedAsset };
                if (!ImageConversion.LoadImage(_texture, bytes, false)) throw new InvalidDataException("Rally texture failed to load");
                _texture.wrapMode = TextureWrapMode.Clamp;
                _texture.filterMode = FilterMode.Bilinear;
                _texture.anisoLevel = 2;
            }
        }

        // Cached apart from the mesh so that Clear can reset the material alone.
        if (!_material)
        {
            _material = MilsimBeacons.NewTexturedSceneMaterial("GalriBex_RallyRadio", _texture, 0.025f, false);
            // If the material cannot be made, Build returns false before adding anything to root.
            if (!_material) return false;
        }

        var actualVisual = new GameObject("Radio backpack");
        actualVisual.transform.SetParent(root.transform, false);
        // The 1.15 scale applies to the collider as well, so the box's effective width is about
        // 0.448 × 1.15 ≈ 0.515.
        actualVisual.transform.localScale = Vector3.one * 1.15f;
        actualVisual.AddComponent<MeshFilter>().sharedMesh = _mesh;
        MeshRenderer actualRenderer = actualVisual.AddComponent<MeshRenderer>();
        actualRenderer.sharedMaterial = _material;
        actualRenderer.shadowCastingMode = ShadowCastingMode.Off;
        actualRenderer.receiveShadows = false;
        actualRenderer.lightProbeUsage = LightProbeUsage.Off;
        actualRenderer.reflectionProbeUsage = ReflectionProbeUsage.Off;
        BoxCollider solid = actualVisual.AddComponent<BoxCollider>();
        // A center of 0.19 is half the 0.38 height, so the box's bottom sits at the child's
        // origin.
        solid.center = new Vector3(0f, 0.19f, 0f);
        solid.size = new Vector3(0.448f, 0.38f, 0.178f);
        solid.isTrigger = false;
        return true;
    }

    internal static void Clear()
    {
        // The mesh and texture stay cached and are not destroyed here.
        _material = null;
    }
}
