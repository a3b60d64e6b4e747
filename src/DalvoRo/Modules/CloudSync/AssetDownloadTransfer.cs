using System;
using System.IO;
using System.Net.Http;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace DalvoRo.Modules.CloudSync
{
    /// <summary>
    /// Keeps response-stream reads bounded. HttpClient.Timeout does not make
    /// ReadAsync consistently honor cancellation on every MelonLoader/.NET
    /// runtime combination once the connection has become idle.
    /// </summary>
    internal static class AssetDownloadTransfer
    {
        internal static async Task<int> ReadAsync(
            Stream source,
            byte[] buffer,
            TimeSpan idleTimeout,
            CancellationToken transfer)
        {
            // A new linked source for each read restarts the idle timer per chunk, while
            // cancelling the transfer still cancels this read.
            using var idle = CancellationTokenSource.CreateLinkedTokenSource(transfer);
            idle.CancelAfter(idleTimeout);
            try
            {
                // WaitAsync ends the await even if the stream ignores the token. A timeout
                // surfaces as OperationCanceledException, not HttpRequestException.
                return await source.ReadAsync(buffer, 0, buffer.Length, idle.Token)
                    .WaitAsync(idle.Token)
                    .ConfigureAwait(false);
            }
            catch (IOException ex)
            {
                throw new HttpRequestException("Download connection was interrupted", ex);
            }
        }

        internal static async Task<string> ReadAuthErrorAsync(
            HttpContent content,
            TimeSpan idleTimeout,
            CancellationToken transfer)
        {
            using var source = await content.ReadAsStreamAsync(transfer).ConfigureAwait(false);
            using var output = new MemoryStream();
            var buffer = new byte[4096];
            int n;
            while ((n = await ReadAsync(source, buffer, idleTimeout, transfer).ConfigureAwait(false)) > 0)
            {
                // Auth errors are tiny JSON documents; this cap protects RAM if a
                // proxy or server returns an unexpectedly broad non-streaming body.
                if (output.Length + n > 64 * 1024)
                    throw new HttpRequestException("HTTP JSON response exceeded its size limit");
                output.Write(buffer, 0, n);
            }
            return Encoding.UTF8.GetString(output.ToArray());
        }
    }
}
