/*
 * Maps component type strings to a builder and an optional validator. Initialize registers the
 * eight built-in types once, Validate reports problems in a data entry, and Build creates the
 * component.
 */
using System;
using System.Collections.Generic;
using DalvoRo.Modules.Diagnostics;
using UnityEngine;

namespace DalvoRo.Modules.Platforms
{
    internal static class PlatformComponents
    {
        private sealed record Factory(
            Func<PlatformInstance, PlatformComponentData, IPlatformComponent> Build,
            Func<PlatformComponentData, string> Validate);

        /// <summary>
        /// Ordinal comparison makes type names case-sensitive.
        /// </summary>
        private static readonly Dictionary<string, Factory> Factories = new Dictionary<string, Factory>(StringComparer.Ordinal);

        internal static void Register(string key, Func<PlatformInstance, PlatformComponentData, IPlatformComponent> factory, Func<PlatformComponentData, string> validate = null)
        {
            // Empty keys, null factories and duplicate keys throw, so no type can be registered
            // twice.
            if (string.IsNullOrEmpty(key) || factory == null || !Factories.TryAdd(key, new Factory(factory, validate)))
                throw new ArgumentException("Duplicate/invalid platform component: " + key);
        }

        /// <summary>
        /// Returns an empty string when the type is known and has no validator or passes it;
        /// unknown types get a message and are not looked up again.
        /// </summary>
        internal static string Validate(PlatformComponentData data) => Factories.TryGetValue(data.type, out var f) ? f.Validate?.Invoke(data) ?? "" : "FACTORY: unknown component type '" + data.type + "'";
        /// <summary>
        /// The indexer throws for unregistered types, so entries should pass Validate first.
        /// </summary>
        internal static IPlatformComponent Build(PlatformInstance instance, PlatformComponentData data) => Factories[data.type].Build(instance, data);

        internal static void Initialize()
        {
            // Checking for "axis" makes any later call return at once without registering again.
            if (Factories.ContainsKey("axis")) return;
            Register("axis", (p, d) => new PlatformAxis(p, d));
            Register("seat", (p, d) => new PlatformSeat(p, d));
            Register("weapon", (p, d) => new PlatformWeapon(p, d));
            Register("loader", (p, d) => new PlatformLoader(p, d));
            Register("indirect", (p, d) => new PlatformIndirect(p, d));
            Register("sight", (p, d) => new PlatformSight(p, d));
            Register("ammo", (p, d) => new PlatformAmmoStore(p, d));
            Register("damage", (p, d) => new PlatformDamageLink(p, d));
        }
    }
}
