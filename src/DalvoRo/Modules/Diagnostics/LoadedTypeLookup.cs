using System;
using System.Reflection;

namespace DalvoRo.Modules.Diagnostics;

/// <summary>
/// Finds a type by full name among the assemblies already loaded, without loading any. Returns
/// null while the owning assembly is absent, so callers can retry later.
/// </summary>
internal static class LoadedTypeLookup
{
    internal static Type Find(string fullName)
    {
        if (string.IsNullOrWhiteSpace(fullName)) return null;
        foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
        {
            try
            {
                Type type = assembly.GetType(fullName, false);
                if (type != null) return type;
            }
            // An assembly whose types cannot be read does not stop the search.
            catch (Exception error) when (error is TypeLoadException or ReflectionTypeLoadException or System.IO.FileNotFoundException or System.IO.FileLoadException or BadImageFormatException)
            {
            }
        }
        return null;
    }
}
