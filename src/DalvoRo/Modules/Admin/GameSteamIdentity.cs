/*
 * Reads the current Steam user ID from the game's Steamworks assembly through reflection. TryGet
 * resolves the client type through a finder that can be swapped out; by default the finder scans
 * the loaded assemblies. Until the type is found nothing is cached, and the search repeats on the
 * next call. Once it is found, a compiled getter is cached and reused, and it returns 0 whenever
 * the client reports itself invalid.
 */
using System;
using System.Linq.Expressions;
using System.Reflection;

namespace DalvoRo.Modules.Admin
{
    /// <summary>
    /// Reads the game's Steamworks identity on demand. Reflection resolution is
    /// cached once the client type is found; an invalid Steam session yields 0
    /// and is read again on the next call.
    /// </summary>
    internal sealed class GameSteamIdentity
    {
        /// <summary>
        /// Replaceable type lookup; the default scans loaded assemblies by exact name.
        /// </summary>
        private readonly Func<Type> _findClient;
        /// <summary>
        /// Cached getter; stays null until a client type has been found.
        /// </summary>
        private Func<ulong> _read;

        internal GameSteamIdentity(Func<Type> findClient = null)
        {
            _findClient = findClient ?? FindClient;
        }

        private static Type FindClient()
        {
            foreach (var a in AppDomain.CurrentDomain.GetAssemblies())
                if (a.GetName().Name == "Il2CppFacepunch.Steamworks.Win64")
                    return a.GetType("Il2CppSteamworks.SteamClient", false);
            return null;
        }

        internal bool TryGet(out ulong id)
        {
            id = 0;
            if (_read == null)
            {
                var client = _findClient();
                if (client == null) return false;
                // A fallback reader that always returns 0 is cached too, so a member shape that
                // does not fit is never re-examined.
                _read = Reader(client);
            }
            id = _read();
            return id != 0;
        }

        private static Func<ulong> Reader(Type type)
        {
            var valid = type.GetProperty("IsValid",
                BindingFlags.Public | BindingFlags.Static);
            var identity = type.GetProperty("SteamId",
                BindingFlags.Public | BindingFlags.Static);
            // Both static properties need public, parameterless getters, and IsValid must be bool.
            // Anything else yields a reader that always gives 0.
            if (valid?.PropertyType != typeof(bool) || valid.GetMethod?.IsPublic != true
                || valid.GetIndexParameters().Length != 0 || identity == null
                || identity.GetMethod?.IsPublic != true
                || identity.GetIndexParameters().Length != 0)
                return () => 0;
            Expression idValue = Expression.Property(null, identity);
            var nested = identity.PropertyType.GetProperty("Value", BindingFlags.Public | BindingFlags.Instance);
            var field = identity.PropertyType.GetField("Value", BindingFlags.Public | BindingFlags.Instance);
            // The ID type may expose its ulong as a Value property or as a Value field; the
            // property is checked first.
            if (nested?.PropertyType == typeof(ulong) && nested.GetMethod?.IsPublic == true && nested.GetIndexParameters().Length == 0)
                idValue = Expression.Property(idValue, nested);
            else if (field?.FieldType == typeof(ulong))
                idValue = Expression.Field(idValue, field);
            else return () => 0;
            // The compiled getter acts like IsValid ? SteamId.Value : 0UL, read fresh on every
            // call.
            return Expression.Lambda<Func<ulong>>(Expression.Condition(
                Expression.Property(null, valid), idValue,
                Expression.Constant(0UL))).Compile();
        }
    }
}
