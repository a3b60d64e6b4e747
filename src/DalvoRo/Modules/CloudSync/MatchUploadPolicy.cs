namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Decides whether a local match record must be (re)uploaded.
/// </summary>
internal static class MatchUploadPolicy
{
    /// <summary>
    /// A record with no upload marker, or changed since its marker, is sent. When the website's
    /// state is known, a finished local record always replaces an unfinished remote one, and an
    /// unfinished local record never replaces a finished remote one.
    /// </summary>
    internal static bool NeedsRecord(bool hasRecord, bool markerExists, bool changed, bool finished,
        bool remoteKnown, bool remoteFinished)
    {
        if (!hasRecord) return false;
        if (remoteKnown)
        {
            if (remoteFinished && !finished) return false;
            if (finished && !remoteFinished) return true;
        }
        return !markerExists || changed;
    }
}
