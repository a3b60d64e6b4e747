// Stand-in for the audio importer's WAV decoding: PCM 8/16/24/32-bit and 32/64-bit float,
// plain or extensible headers, to interleaved samples in [-1, 1].
using System.Buffers.Binary;

namespace AudioImportLib.Converters;

internal static class WavConverter
{
    internal readonly record struct Wav(float[] Samples, int Channels, int Frequency);

    internal static Wav Read(byte[] data)
    {
        if (data.Length < 12 || ReadTag(data, 0) != "RIFF" || ReadTag(data, 8) != "WAVE")
            throw new InvalidDataException("Not a RIFF/WAVE file");
        int format = 0, channels = 0, frequency = 0, bits = 0;
        for (int at = 12; at + 8 <= data.Length;)
        {
            string tag = ReadTag(data, at);
            int size = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(at + 4));
            int body = at + 8;
            if (size < 0 || body + size > data.Length) size = data.Length - body;
            if (tag == "fmt " && size >= 16)
            {
                format = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body));
                channels = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body + 2));
                frequency = BinaryPrimitives.ReadInt32LittleEndian(data.AsSpan(body + 4));
                bits = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body + 14));
                // Extensible header: the real format code is the first two bytes of the sub-format.
                if (format == 0xFFFE && size >= 26) format = BinaryPrimitives.ReadUInt16LittleEndian(data.AsSpan(body + 24));
            }
            else if (tag == "data")
            {
                if (channels <= 0 || frequency <= 0 || bits <= 0) throw new InvalidDataException("WAV data before its format");
                return new Wav(Decode(data.AsSpan(body, size), format, bits), channels, frequency);
            }
            at = body + size + (size & 1);
        }
        throw new InvalidDataException("WAV file has no data");
    }

    private static float[] Decode(ReadOnlySpan<byte> raw, int format, int bits)
    {
        int width = bits / 8;
        if (width == 0 || (format != 1 && format != 3) || (format == 3 && width != 4 && width != 8) || width > 4 && format == 1)
            throw new NotSupportedException($"WAV format {format} with {bits} bits");
        var samples = new float[raw.Length / width];
        for (int i = 0; i < samples.Length; i++)
        {
            var s = raw.Slice(i * width, width);
            samples[i] = (format, width) switch
            {
                (3, 4) => BinaryPrimitives.ReadSingleLittleEndian(s),
                (3, _) => (float)BinaryPrimitives.ReadDoubleLittleEndian(s),
                (_, 1) => (s[0] - 128) / 128f,
                (_, 2) => BinaryPrimitives.ReadInt16LittleEndian(s) / 32768f,
                (_, 3) => ((s[0] | s[1] << 8 | (sbyte)s[2] << 16)) / 8388608f,
                _ => BinaryPrimitives.ReadInt32LittleEndian(s) / 2147483648f,
            };
        }
        return samples;
    }

    private static string ReadTag(byte[] data, int at) => System.Text.Encoding.ASCII.GetString(data, at, 4);
}
