/*
 * Swaps materials whose shader is named GalriBex/Curtain for copies, one per source material
 * shared by every renderer that uses it. Track saves a renderer's materials the first time it is
 * seen, and Bind does the same before substituting. Reset writes the saved materials back,
 * destroys every copy and empties both caches, so only renderers passed through Track or Bind are
 * restored.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;

namespace GalriBex.Milsim
{
    internal static class ClothRenderingCompatibility
    {
        /// <summary>
        /// Source material to its copy; ContainsValue is how the code recognises a copy already in
        /// place.
        /// </summary>
        private static readonly Dictionary<Material, Material> Copies = new Dictionary<Material, Material>();
        private static readonly Dictionary<Renderer, Material[]> Originals = new Dictionary<Renderer, Material[]>();

        internal static void Track(Renderer renderer)
        {
            if (renderer && !Originals.ContainsKey(renderer))
                Originals.Add(renderer, renderer.sharedMaterials.ToArray());
        }

        // Curtain materials are swapped for copies with the depth-only and depth/normals passes disabled.
        internal static void Bind(Renderer renderer)
        {
            if (!renderer) return;
            Track(renderer);
            var materials = renderer.sharedMaterials.ToArray();
            bool changed = false;
            for (int i = 0; i < materials.Length; i++)
            {
                var source = materials[i];
                // Slots already holding a copy are skipped, so repeated Bind calls never copy a
                // copy.
                if (!source || !source.shader || source.shader.name != "GalriBex/Curtain" || Copies.ContainsValue(source)) continue;
                if (!Copies.TryGetValue(source, out var copy))
                {
                    // Queue 2501 is just above 2500, so Unity sorts the copy with transparent
                    // geometry; DontSave keeps it out of saved scenes.
                    copy = new Material(source) { name = source.name + "_GalriBexForwardCloth", hideFlags = HideFlags.DontSave, renderQueue = 2501 };
                    copy.SetShaderPassEnabled("DepthOnly", false);
                    copy.SetShaderPassEnabled("DepthNormals", false);
                    Copies.Add(source, copy);
                }
                materials[i] = copy; changed = true;
            }
            if (changed) renderer.sharedMaterials = materials;
        }

        internal static void Reset()
        {
            foreach (var pair in Originals)
            {
                if (pair.Key)
                {
                    var current = pair.Key.sharedMaterials.ToArray();
                    // If every current material is a copy, the whole saved array is restored,
                    // length included. Otherwise each copy is replaced by the saved material at
                    // its index, or the last saved one past the end.
                    if (current.Length > 0 && current.All(material => Copies.ContainsValue(material)))
                    {
                        pair.Key.sharedMaterials = pair.Value;
                        continue;
                    }
                    bool changed = false;
                    for (int i = 0; i < current.Length; i++)
                        if (Copies.ContainsValue(current[i])) { current[i] = i < pair.Value.Length ? pair.Value[i] : pair.Value.LastOrDefault(); changed = true; }
                    if (changed) pair.Key.sharedMaterials = current;
                }
            }
            Originals.Clear();
            foreach (var copy in Copies.Values)
                if (copy)
                {
                    // Unity requires Destroy during play and DestroyImmediate in edit mode.
                    if (Application.isPlaying) Object.Destroy(copy);
                    else Object.DestroyImmediate(copy);
                }
            Copies.Clear();
        }
    }
}
