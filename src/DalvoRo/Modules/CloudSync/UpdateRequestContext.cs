using System;
using System.Net.Http;
using System.Net.Http.Headers;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// The service root, device token and cloud generation captured on the main thread when an update
/// or asset check starts. A background result is kept only while the context is still current.
/// </summary>
internal sealed class UpdateRequestContext
{
    internal string Root { get; }
    internal string Token { get; }
    internal long Generation { get; }

    internal UpdateRequestContext(string root, string token, long generation)
    {
        Root = (root ?? "").Trim().TrimEnd('/');
        Token = token ?? "";
        Generation = generation;
    }

    internal bool IsPaired => !string.IsNullOrWhiteSpace(Token);

    /// <summary>
    /// No invalidation, token change or service change happened since the capture.
    /// </summary>
    internal bool IsCurrent => GalriBexCloudSyncModule.IsCurrentUpdateContext(this);

    /// <summary>
    /// Adds the captured device token the same way as the other cloud requests; an unpaired
    /// context sends none.
    /// </summary>
    internal void ApplyAuth(HttpRequestMessage request)
    {
        if (request == null || !IsPaired) return;
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", Token);
        request.Headers.TryAddWithoutValidation("X-Device-Token", Token);
    }

    /// <summary>
    /// An absolute address under the captured service root.
    /// </summary>
    internal Uri Resolve(string path)
        => new Uri(new Uri(Root + "/"), (path ?? "").TrimStart('/'));
}
