/*
 * Turns a string snapshot into a set of chunk lines and rebuilds it on the receiving side. Encode
 * deflate-compresses and base64-encodes the UTF-8 payload, then splits it into pipe-delimited
 * chunks that carry an epoch, revision, message id, sequence, count, decoded length and SHA-256
 * hash. TryAccept checks each chunk and buffers it in Pending under its epoch and message id. When
 * the set is complete it decompresses under a size cap, verifies length and hash, and records a
 * candidate receipt. CommitAccepted must follow to advance the committed epoch, revision and hash;
 * until then the same revision can be accepted again. Sender and receiver state are static and
 * shared, and Reset clears both.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace DalvoRo.Modules.FusionSync
{
    // Transactional snapshot wire. Encode() splits the current snapshot into
    // chunks. The receiver validates every chunk and the content hash before
    // accepting; CommitAccepted() commits the accepted candidate.
    internal static class MilsimStateTransport
    {
        /// <summary>
        /// ChunkLimit caps the base64 characters in each chunk, so the compressed text can be at
        /// most 1400 × 256 = 358,400 characters. MaxDecoded caps decoded bytes at 2 MiB.
        /// MaxBuffered caps buffered chunk text across all pending assemblies at 1 MiB.
        /// </summary>
        internal const int ChunkLimit = 1400, MaxChunks = 256, MaxDecoded = 2097152; private const int MaxAssemblies = 8, MaxBuffered = 1048576;
        /// <summary>
        /// The sending epoch starts as a random GUID and is replaced whenever Encode sees a
        /// different host.
        /// </summary>
        private static string _sendPayload = null, _sendEpoch = Guid.NewGuid().ToString("N");
        private static long _sendRevision, _messageId;
        private static ulong _sendHost, _receiveHost;
        private static string _receiveEpoch = null, _committedHash = null;
        private static long _committedRevision;
        private static Receipt _candidate;
        private static IReadOnlyList<string> _encoded = null;
        /// <summary>
        /// Holds one partly received message. Parts is indexed by chunk sequence, and Started, in
        /// Now seconds, drives the 30-second expiry.
        /// </summary>
        private sealed class Assembly { internal string[] Parts; internal string Epoch, Hash; internal long Revision; internal int Length; internal double Started; }
        private static readonly Dictionary<string, Assembly> Pending = new Dictionary<string, Assembly>();
        /// <summary>
        /// Uses monotonic seconds from Stopwatch, so expiry does not depend on the wall clock.
        /// </summary>
        private static double Now => (double)Stopwatch.GetTimestamp() / Stopwatch.Frequency;
        /// <summary>
        /// Gives 64 lowercase hex characters, which is exactly what TryAccept's hash field check
        /// allows.
        /// </summary>
        private static string Hash(byte[] bytes) => Convert.ToHexString(SHA256.HashData(bytes)).ToLowerInvariant();

        internal static IReadOnlyList<string> Encode(string payload, ulong host = 1UL)
        {
            // A new host gets a fresh epoch and restarts revisions at 1, so receivers treat its
            // snapshots as a new stream.
            if (host != _sendHost) { _sendHost = host; _sendEpoch = Guid.NewGuid().ToString("N"); _sendRevision = 0; _encoded = null; }
            // Re-encoding an unchanged payload returns the cached chunks with the same revision
            // and message id, so resending does not bump the revision.
            if (_encoded != null && _sendPayload == payload) return _encoded;
            byte[] raw = Encoding.UTF8.GetBytes(payload ?? "");
            // The size limit applies to the raw UTF-8 bytes before compression, and a null payload
            // is encoded as empty.
            if (raw.Length > MaxDecoded) throw new InvalidDataException("SNAPSHOT_SIZE");
            using MemoryStream ms = new MemoryStream(); using (DeflateStream ds = new DeflateStream(ms, CompressionLevel.Optimal, true)) ds.Write(raw, 0, raw.Length);
            string b64 = Convert.ToBase64String(ms.ToArray()); if (b64.Length > ChunkLimit * MaxChunks) throw new InvalidDataException("COMPRESSED_SIZE");
            // Uses ceiling division with a floor of one chunk. For example, 3,000 base64
            // characters give (3000 + 1399) / 1400 = 3 chunks of 1400, 1400 and 200. Each new
            // encode increments both the revision and the message id.
            int count = Math.Max(1, (b64.Length + ChunkLimit - 1) / ChunkLimit); long revision = ++_sendRevision, id = ++_messageId; string hash = Hash(raw); List<string> parts = new List<string>();
            // Formats with the invariant culture so numbers have no separators and still parse
            // under TryAccept's NumberStyles.None. Base64 never contains '|', so the nine fields
            // always split cleanly.
            for (int i = 0; i < count; i++) { string c = b64.Substring(i * ChunkLimit, Math.Min(ChunkLimit, b64.Length - i * ChunkLimit)); parts.Add(FormattableString.Invariant($"SBM2|{_sendEpoch}|{revision}|{id}|{i}|{count}|{raw.Length}|{hash}|{c}")); }
            _sendPayload = payload; _encoded = parts; return parts;
        }

        internal static bool TryAccept(ulong host, string wire, out string payload, out string error)
        {
            payload = ""; error = "";
            // Rejects null or over-long lines before doing any splitting work.
            if (wire == null || wire.Length > 1656) { error = "ENVELOPE_SIZE"; return false; }
            // NumberStyles.None rejects signs, whitespace and separators. Host 0, a sequence
            // outside 0..total-1, a length above MaxDecoded, or a chunk longer than ChunkLimit all
            // fail here.
            string[] fields = wire.Split('|'); if (host == 0 || fields.Length != 9 || fields[0] != "SBM2" || !Guid.TryParseExact(fields[1], "N", out _) || !long.TryParse(fields[2], NumberStyles.None, CultureInfo.InvariantCulture, out long revision) || revision <= 0 || !long.TryParse(fields[3], NumberStyles.None, CultureInfo.InvariantCulture, out long messageId) || messageId <= 0 || !int.TryParse(fields[4], NumberStyles.None, CultureInfo.InvariantCulture, out int seq) || !int.TryParse(fields[5], NumberStyles.None, CultureInfo.InvariantCulture, out int total) || total < 1 || total > MaxChunks || seq < 0 || seq >= total || !int.TryParse(fields[6], NumberStyles.None, CultureInfo.InvariantCulture, out int len) || len < 0 || len > MaxDecoded || fields[7].Length != 64 || fields[7].Any(c => (c < '0' || c > '9') && (c < 'a' || c > 'f')) || fields[8].Length > ChunkLimit) { error = "ENVELOPE_INVALID"; return false; }
            // A different host discards all pending and committed receive state.
            if (_receiveHost != host) { Pending.Clear(); _receiveHost = host; _receiveEpoch = null; _committedRevision = 0; _committedHash = null; }
            // Before the first commit any epoch passes. After that, only the committed epoch is
            // accepted until the host changes or Reset runs.
            if (_receiveEpoch != null && _receiveEpoch != fields[1]) { error = "EPOCH_STALE"; return false; }
            if (revision < _committedRevision) { error = "REVISION_STALE"; return false; }
            // A repeat of the committed revision returns false with an empty error when the hash
            // matches, so it counts as a harmless duplicate. Only a different hash is reported as
            // a conflict.
            if (revision == _committedRevision) { if (fields[7] != _committedHash) error = "REVISION_CONFLICT"; return false; }
            // Drops assemblies older than 30 seconds before the limit check, so stale ones free
            // their slots.
            foreach (string key in Pending.Where(x => Now - x.Value.Started >= 30.0).Select(x => x.Key).ToArray()) Pending.Remove(key);
            string assemblyKey = fields[1] + ":" + fields[3]; Assembly assembly;
            // A new assembly takes its total, hash, revision and length from its first chunk. No
            // more than eight assemblies can exist at once.
            if (!Pending.TryGetValue(assemblyKey, out assembly)) { if (Pending.Count >= MaxAssemblies) { error = "ASSEMBLY_LIMIT"; return false; } assembly = new Assembly { Parts = new string[total], Epoch = fields[1], Hash = fields[7], Revision = revision, Length = len, Started = Now }; Pending.Add(assemblyKey, assembly); }
            // Later chunks must agree with those values. Resending the same sequence with
            // identical text is tolerated, but any mismatch discards the whole assembly.
            if (assembly.Parts.Length != total || assembly.Hash != fields[7] || assembly.Revision != revision || assembly.Length != len || (assembly.Parts[seq] != null && assembly.Parts[seq] != fields[8])) { Pending.Remove(assemblyKey); error = "CHUNK_CONFLICT"; return false; }
            // The total counts every buffered chunk, including this assembly's. Only a chunk not
            // yet stored adds to it, and exceeding the limit drops this assembly.
            int buffered = Pending.Values.Sum(pending => pending.Parts.Sum(c => c?.Length ?? 0)); if (assembly.Parts[seq] == null && buffered + fields[8].Length > MaxBuffered) { Pending.Remove(assemblyKey); error = "BUFFER_LIMIT"; return false; }
            // An incomplete set returns false with an empty error, which means keep waiting. A
            // complete set leaves Pending before decoding, so a decode failure does not leave it
            // buffered.
            assembly.Parts[seq] = fields[8]; if (assembly.Parts.Any(x => x == null)) return false; Pending.Remove(assemblyKey);
            try
            {
                using MemoryStream ms = new MemoryStream(Convert.FromBase64String(string.Concat(assembly.Parts)), false); using DeflateStream ds = new DeflateStream(ms, CompressionMode.Decompress); using MemoryStream outp = new MemoryStream(); byte[] chunk = new byte[8192]; int read;
                // Stops as soon as output would pass the declared length, so oversized
                // decompressed data is never fully expanded.
                while ((read = ds.Read(chunk, 0, chunk.Length)) > 0) { if (outp.Length + read > len) throw new InvalidDataException("DECODED_SIZE"); outp.Write(chunk, 0, read); }
                // Requires the exact declared length and the hash taken from the first chunk.
                byte[] bytes = outp.ToArray(); if (bytes.Length != len || Hash(bytes) != assembly.Hash) throw new InvalidDataException("CONTENT_HASH_OR_SIZE");
                // The strict UTF-8 decoder throws on invalid byte sequences. The receipt only
                // becomes a candidate here; CommitAccepted makes it committed.
                payload = new UTF8Encoding(false, true).GetString(bytes); _candidate = new Receipt(host, assembly.Epoch, revision, assembly.Hash); return true;
            }
            catch (Exception ex) when (ex is FormatException || ex is InvalidDataException || ex is DecoderFallbackException || ex is IOException) { error = "CONTENT_INVALID"; return false; }
        }
        internal static void CommitAccepted()
        {
            // Ignores a candidate from another host or one that is not newer. The default
            // candidate after Reset has revision 0 and therefore never commits.
            if (_candidate.Host != _receiveHost || _candidate.Revision <= _committedRevision) return;
            _receiveEpoch = _candidate.Epoch; _committedRevision = _candidate.Revision; _committedHash = _candidate.Hash;
            // Drops pending assemblies for revisions that can no longer be accepted.
            foreach (string key in Pending.Where(p => p.Value.Revision <= _committedRevision).Select(p => p.Key).ToArray()) Pending.Remove(key);
        }
        /// <summary>
        /// Zeroing _sendHost makes the next Encode with any nonzero host generate a fresh epoch.
        /// _messageId keeps counting across resets.
        /// </summary>
        internal static void Reset() { Pending.Clear(); _sendHost = _receiveHost = 0; _committedHash = _sendPayload = _receiveEpoch = null; _committedRevision = _sendRevision = 0; _encoded = null; _candidate = default; }
        internal static bool SelfTest(out string error)
        {
            Reset();
            try
            {
                Random r = new Random(72501); byte[] raw = new byte[32768]; r.NextBytes(raw); string payload = Convert.ToBase64String(raw); string result = "";
                // Feeds the chunks in reverse to exercise out-of-order assembly. An empty error
                // means still waiting, and any other error fails the test. Nothing is committed.
                foreach (string wire in Encode(payload).Reverse()) if (TryAccept(1, wire, out string decoded, out error)) result = decoded; else if (error != "") return false;
                // The seeded 32 KiB of random bytes becomes about 43,700 base64 characters, which
                // compress poorly and so span many chunks.
                error = result == payload ? "" : "ROUND_TRIP"; return error == "";
            }
            catch (Exception ex) { error = ex.GetType().Name; return false; }
            finally { Reset(); }
        }
        internal readonly record struct Receipt(ulong Host, string Epoch, long Revision, string Hash);
    }
}
