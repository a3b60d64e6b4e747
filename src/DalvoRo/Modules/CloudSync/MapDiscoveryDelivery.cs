using System;
using System.Threading.Tasks;

namespace DalvoRo.Modules.CloudSync;

/// <summary>
/// Sends one map discovery and then its overview image. Preview problems are returned in the
/// result, so the discovery still counts as delivered; only the discovery itself may throw.
/// </summary>
internal static class MapDiscoveryDelivery
{
    internal sealed class Result
    {
        internal bool PreviewUploaded;
        /// <summary>Null when the preview went up; otherwise a short reason code.</summary>
        internal string PreviewIssue;
        internal Exception Error;
    }

    /// <param name="hasMetadata">Whether a capture package exists for the map.</param>
    /// <param name="captureSucceeded">Whether that package holds a usable overview image.</param>
    /// <param name="send">Posts the discovery, with or without the package.</param>
    /// <param name="png">Reads the overview PNG; null or empty when it is gone.</param>
    /// <param name="upload">Uploads the PNG.</param>
    /// <param name="permanent">Whether an error is a permanent rejection rather than a transient fault.</param>
    internal static async Task<Result> SendAsync(bool hasMetadata, bool captureSucceeded,
        Func<bool, Task> send, Func<byte[]> png, Func<byte[], Task> upload, Func<Exception, bool> permanent)
    {
        var result = new Result();
        if (hasMetadata)
        {
            try
            {
                await send(true);
            }
            catch (Exception error) when (permanent(error))
            {
                // The package was refused: the discovery is sent on its own and the preview waits
                // for a new capture.
                await send(false);
                result.PreviewIssue = "metadata_rejected";
                result.Error = error;
                return result;
            }
        }
        else
        {
            await send(false);
            result.PreviewIssue = "capture_missing";
            return result;
        }

        if (!captureSucceeded)
        {
            result.PreviewIssue = "capture_failed";
            return result;
        }
        byte[] image;
        try
        {
            image = png();
        }
        catch (Exception error)
        {
            result.PreviewIssue = "overview_unreadable";
            result.Error = error;
            return result;
        }
        if (image == null || image.Length == 0)
        {
            result.PreviewIssue = "overview_missing";
            return result;
        }
        try
        {
            await upload(image);
            result.PreviewUploaded = true;
        }
        catch (Exception error) when (permanent(error))
        {
            result.PreviewIssue = "overview_rejected";
            result.Error = error;
        }
        return result;
    }
}
