using System;
using MelonLoader;

namespace DalvoRo.Modules;

/// <summary>
/// Stops the mod's start on a .NET runtime older than the one its code is written for, with one
/// clear message, before any module can fail later on a missing runtime method (the cloud and
/// asset downloads use Task.WaitAsync, new in .NET 6).
/// </summary>
internal static class RuntimeCompatibilityGuard
{
    private const int MinimumRuntimeMajor = 6;

    internal static void Init()
    {
        Version runtime = Environment.Version;
        if (runtime.Major < MinimumRuntimeMajor)
            throw new PlatformNotSupportedException(
                $"GalriBex needs .NET {MinimumRuntimeMajor} or newer; this loader runs .NET {runtime}. Update the mod loader.");
        MelonLogger.Msg($"[GalriBex] Runtime check passed: .NET {runtime}, {(Environment.Is64BitProcess ? "64" : "32")}-bit process");
    }
}
