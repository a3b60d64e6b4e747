/*
 * Sorts asset-install exceptions into a fixed set of category strings, decides which categories
 * are worth retrying, and keeps a per-package attempt count in a mutable state object. Record is
 * called once per failure and marks the state terminal after a non-retryable category or the
 * attempt limit. ResetForStartup and ResetForBuild reopen a terminal state when a new process
 * starts or the mod version changes. PublicMessage turns a category into user-facing text.
 * AssetDestinationException carries destination details and copies selected Data entries from its
 * inner exception.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Text.Json;

namespace DalvoRo.Modules.CloudSync;

/// <summary>Bounded recovery state for one package and version.</summary>
internal sealed class AssetFailureState
{
    public string Package { get; set; } = "";
    public string Version { get; set; } = "";
    public int Attempts { get; set; }
    /// <summary>
    /// Set by Record, and cleared by either reset method.
    /// </summary>
    public bool Terminal { get; set; }
    public string Category { get; set; } = "";
    /// <summary>
    /// ResetForBuild compares this with the running mod version to detect a new build.
    /// </summary>
    public string ModVersion { get; set; } = "";
}

/// <summary>Stable, machine-independent asset install failure categories.</summary>
internal static class AssetFailurePolicy
{
    internal const int MaxAttempts = 3;

    internal static string Category(Exception error)
    {
        if (error is AggregateException aggregate)
        {
            // Each inner exception is classified recursively. The priority is unsafe_destination,
            // then permissions, then disk_space, otherwise the first inner's category. With no
            // inner exceptions, First throws.
            var categories = aggregate.InnerExceptions.Select(Category).ToArray();
            if (categories.Contains("unsafe_destination")) return "unsafe_destination";
            if (categories.Contains("permissions")) return "permissions";
            if (categories.Contains("disk_space")) return "disk_space";
            return categories.First();
        }
        // This is tested before the generic IOException branches because the class derives from
        // IOException.
        if (error is AssetDestinationException destination)
        {
            // Only target-access failures with other inner errors reach the recursive
            // classification below.
            if (!destination.TargetAccessFailure || destination.InnerException is InvalidDataException || destination.InnerException is ArgumentException) return "unsafe_destination";
            if (destination.InnerException is FileNotFoundException or DirectoryNotFoundException) return "destination_unavailable";
            // For example, a target-access failure wrapping UnauthorizedAccessException yields
            // "permissions".
            return destination.InnerException is null ? "unsafe_destination" : Category(destination.InnerException);
        }
        if (error is PlatformNotSupportedException) return "unsafe_destination";
        if (error is UnauthorizedAccessException) return "permissions";
        if (error is InvalidDataException || error is JsonException) return "invalid_package";
        // TaskCanceledException also lands here because it derives from
        // OperationCanceledException.
        if (error is HttpRequestException || error is OperationCanceledException) return "download";
        // Both not-found types derive from IOException, so they must be matched before the
        // IOException checks.
        if (error is DirectoryNotFoundException) return "destination_unavailable";
        if (error is FileNotFoundException fileNotFound)
        {
            // A missing "operation" entry casts to null and falls to "missing_package".
            var operation = (string)fileNotFound.Data["operation"];
            return operation == "open volume root" || operation == "open directory child" || operation == "query opened directory name"
                ? "destination_unavailable" : "missing_package";
        }
        if (error is IOException io)
        {
            // A "win32" Data entry wins. Otherwise the low 16 bits of HResult are used, so
            // 0x80070070 gives 0x70, which is 112, which gives "disk_space".
            int win32 = io.Data["win32"] is int value ? value : io.HResult & 0xFFFF;
            if (win32 == 112 || win32 == 39) return "disk_space";
            if (win32 == 15 || win32 == 21 || win32 == 55 || win32 == 1117 || win32 == 1167) return "destination_unavailable";
        }
        // This covers IOExceptions whose code matched neither list.
        if (error is IOException) return "filesystem";
        // "verification" is not retryable, so Record makes it terminal at once.
        return "verification";
    }

    internal static bool Retryable(Exception error)
    {
        var category = Category(error);
        // "permissions", "disk_space", "invalid_package", "unsafe_destination" and "verification"
        // stop retries immediately.
        return category == "download" ||
            category == "filesystem" ||
            category == "missing_package" ||
            category == "destination_unavailable";
    }

    internal static bool ResetForStartup(AssetFailureState state)
    {
        // After a new process, the user may have recovered the link, media, or network.
        if (state == null ||
            !state.Terminal ||
            (state.Category != "destination_unavailable" && state.Category != "download"))
            return false;
        // Category is kept, so PublicMessage still reflects the last failure.
        state.Attempts = 0;
        state.Terminal = false;
        return true;
    }

    internal static bool ResetForBuild(AssetFailureState state, string modVersion)
    {
        // A state that never recorded a package is left alone. A null modVersion is treated as "".
        if (state == null || string.IsNullOrEmpty(state.Package) || state.ModVersion == (modVersion ?? "")) return false;
        state.Attempts = 0;
        state.Terminal = false;
        state.ModVersion = modVersion ?? "";
        return true;
    }

    internal static bool Record(AssetFailureState state, string package, string version, Exception error)
    {
        // A new package restarts the count, but a new version of the same package does not.
        if (state.Package != package)
        {
            state.Package = package;
            state.Attempts = 0;
        }
        state.Version = version ?? "";
        state.Category = Category(error);
        state.Attempts++;
        // For example, three download failures return true, true, then false.
        state.Terminal = !Retryable(error) || state.Attempts >= MaxAttempts;
        return !state.Terminal;
    }

    internal static string PublicMessage(string category) => category switch
    {
        "unsafe_destination" => "GalriBex assets could not be installed safely. See the local GalriBexAssets log for the component and reason.",
        "permissions" => "GalriBex assets need write permission. Check folder permissions, then use Check now and restart BONELAB.",
        "destination_unavailable" => "GalriBex cannot access the Mods destination. Reconnect the drive or restore the link target, then restart BONELAB to retry safely.",
        "disk_space" => "GalriBex assets need disk space. Free space, then use Check now and restart BONELAB.",
        "invalid_package" => "The GalriBex asset package is invalid or incompatible. Use Check now after updating GalriBex.",
        "download" => "GalriBex assets could not finish downloading. Check your connection, then use Check now or restart BONELAB to retry.",
        _ => "Required GalriBex assets could not be installed after automatic recovery. See the local GalriBexAssets log.",
    };
}

internal sealed class AssetDestinationException : IOException
{
    internal string Root { get; }
    internal string Destination { get; }
    internal string Component { get; }
    internal string LinkType { get; }
    internal string Target { get; }
    internal bool TargetAccessFailure { get; }

    internal AssetDestinationException(string reason, string root, string destination, string component,
        string type = "none", string target = "", Exception innerException = null, bool targetAccessFailure = false)
        : base(reason, innerException)
    {
        Root = root;
        Destination = destination;
        Component = component;
        LinkType = type;
        Target = target;
        TargetAccessFailure = targetAccessFailure;
        // Keys absent from the inner exception stay unset on this one.
        if (innerException != null)
            foreach (var key in new[] { "win32", "component", "operation" })
                if (innerException.Data.Contains(key)) Data[key] = innerException.Data[key];
    }
}
