/*
 * Serializes rare VFX render requests into a fixed 46-byte Base64 record and screens incoming
 * ones. Encode and TryDecode use the same field order. Decoding checks length, value ranges and
 * finiteness before it returns an event. WarVfxReplayWindow then admits each sequence of a
 * 32-character epoch at most once, within a sliding window of the 2048 most recent sequences.
 */
using System;
using System.IO;

namespace DalvoRo.Modules.Milsim;

/// <summary>
/// Rare discrete render request, sent as a fixed 46-byte record in Base64.
/// </summary>
internal sealed class WarVfxSharedEvent
{
    internal WarVfxEventKind Kind;
    internal long Sequence;
    internal ulong SourceToken;
    internal float X, Y, Z, NX, NY, NZ, Strength;
    /// <summary>
    /// Only 0 through 5 or 255 pass Valid; any other byte rejects the event.
    /// </summary>
    internal byte Surface;
    /// <summary>
    /// Keeping Sequence below 2^57 keeps Sequence &lt;&lt; 2 in RenderId clear of the
    /// 0x4000000000000000 tag bit; Shot strength may reach 2000, every other kind 16.
    /// </summary>
    internal bool Valid => Sequence is > 0 and < 0x0200000000000000
        && Kind is >= WarVfxEventKind.Shot and <= WarVfxEventKind.Grenade
        && (Surface <= 5 || Surface == 255)
        && Finite(X, 100000) && Finite(Y, 100000) && Finite(Z, 100000)
        && Finite(NX, 1.1f) && Finite(NY, 1.1f) && Finite(NZ, 1.1f)
        && float.IsFinite(Strength) && Strength >= 0 && Strength <= (Kind == WarVfxEventKind.Shot ? 2000 : 16);

    private static bool Finite(float value, float maximum)
        => float.IsFinite(value) && Math.Abs(value) <= maximum;

    internal ulong RenderId => 0x4000000000000000UL | ((ulong)Sequence << 2) | (byte)Kind;

    internal string Encode()
    {
        // Byte layout: kind 1, sequence 8, source token 8, seven floats 28, surface 1, which adds
        // up to 46 bytes.
        using var stream = new MemoryStream(46);
        using var writer = new BinaryWriter(stream);
        writer.Write((byte)Kind); writer.Write(Sequence); writer.Write(SourceToken);
        writer.Write(X); writer.Write(Y); writer.Write(Z);
        writer.Write(NX); writer.Write(NY); writer.Write(NZ);
        writer.Write(Strength); writer.Write(Surface);
        return Convert.ToBase64String(stream.ToArray());
    }

    // Base64-safe envelope budget for the exact 46 byte v3 event.
    internal static bool TryDecode(string payload, out WarVfxSharedEvent value)
    {
        value = null;
        // 46 bytes encode to 16 four-character Base64 groups, so every valid payload is exactly 64
        // characters long.
        if (payload == null || payload.Length != 64) return false;
        try
        {
            byte[] bytes = Convert.FromBase64String(payload);
            if (bytes.Length != 46) return false;
            using var reader = new BinaryReader(new MemoryStream(bytes));
            var decoded = new WarVfxSharedEvent
            {
                Kind = (WarVfxEventKind)reader.ReadByte(), Sequence = reader.ReadInt64(), SourceToken = reader.ReadUInt64(),
                X = reader.ReadSingle(), Y = reader.ReadSingle(), Z = reader.ReadSingle(), NX = reader.ReadSingle(),
                NY = reader.ReadSingle(), NZ = reader.ReadSingle(), Strength = reader.ReadSingle(), Surface = reader.ReadByte()
            };
            // The position check confirms that the reads consumed all 46 bytes.
            if (!decoded.Valid || reader.BaseStream.Position != reader.BaseStream.Length) return false;
            value = decoded;
            return true;
        }
        catch (Exception)
        {
            // Malformed Base64 throws, and that is reported as a failed decode with value left
            // null.
            return false;
        }
    }
}

/// <summary>Accepts each sequence of the current epoch once; sequences older than the 2048 most
/// recent ones are rejected.</summary>
internal sealed class WarVfxReplayWindow
{
    private const int Window = 2048;
    private readonly long[] _slots = new long[Window];
    private string _epoch = "";
    private long _highest;

    internal void Reset(string epoch = "")
    {
        // With the default empty epoch, Accept rejects everything until a 32-character epoch is
        // set.
        _epoch = epoch; _highest = 0;
        Array.Clear(_slots, 0, _slots.Length);
    }

    internal bool Accept(string epoch, long sequence)
    {
        // Example: with _highest at 5000, the oldest sequence still accepted is 5000 - 2048 + 1 =
        // 2953.
        if (_epoch.Length != 32 || epoch != _epoch || sequence <= 0 || sequence < _highest - Window + 1) return false;
        int slot = (int)(sequence % Window);
        // Two sequences share a slot only if they differ by a multiple of 2048, so inside the
        // window a matching slot means a replay.
        if (_slots[slot] == sequence) return false;
        _highest = Math.Max(_highest, sequence);
        _slots[slot] = sequence;
        return true;
    }
}
