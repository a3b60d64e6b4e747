// Stands in for the multiplayer library's message serialisation: INetSerializable data written
// to and read back from a byte buffer by one INetSerializer (a writer or a reader), so that
// ReceivedMessage.ReadData<T>() on the receiving side gives back the fields that were sent.
// Little-endian numbers; strings and arrays carry an int length (-1 for null).
using System.Text;

namespace LabFusion.Network.Serialization
{
    public interface INetSerializable
    {
        /// <summary>Fixed size in bytes, or null when the size varies.</summary>
        int? GetSize();
        void Serialize(INetSerializer serializer);
    }

    public interface INetSerializer
    {
        bool IsReader { get; }
        void SerializeValue(ref byte value);
        void SerializeValue(ref bool value);
        void SerializeValue(ref short value);
        void SerializeValue(ref ushort value);
        void SerializeValue(ref int value);
        void SerializeValue(ref uint value);
        void SerializeValue(ref long value);
        void SerializeValue(ref ulong value);
        void SerializeValue(ref float value);
        void SerializeValue(ref string value);
        void SerializeValue(ref string[] value);
        void SerializeValue(ref byte[] value);
    }

    /// <summary>Writes values into a growing buffer.</summary>
    public sealed class NetWriter : INetSerializer
    {
        private readonly MemoryStream _stream = new();
        private readonly BinaryWriter _writer;
        public NetWriter() { _writer = new BinaryWriter(_stream, Encoding.UTF8); }
        public bool IsReader => false;
        public byte[] ToArray() { _writer.Flush(); return _stream.ToArray(); }

        public static byte[] Write<T>(T data) where T : INetSerializable
        {
            var writer = new NetWriter();
            data.Serialize(writer);
            return writer.ToArray();
        }

        public void SerializeValue(ref byte value) => _writer.Write(value);
        public void SerializeValue(ref bool value) => _writer.Write(value);
        public void SerializeValue(ref short value) => _writer.Write(value);
        public void SerializeValue(ref ushort value) => _writer.Write(value);
        public void SerializeValue(ref int value) => _writer.Write(value);
        public void SerializeValue(ref uint value) => _writer.Write(value);
        public void SerializeValue(ref long value) => _writer.Write(value);
        public void SerializeValue(ref ulong value) => _writer.Write(value);
        public void SerializeValue(ref float value) => _writer.Write(value);

        public void SerializeValue(ref string value)
        {
            if (value == null) { _writer.Write(-1); return; }
            byte[] bytes = Encoding.UTF8.GetBytes(value);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        public void SerializeValue(ref string[] value)
        {
            _writer.Write(value?.Length ?? -1);
            if (value == null) return;
            for (int i = 0; i < value.Length; i++) SerializeValue(ref value[i]);
        }

        public void SerializeValue(ref byte[] value)
        {
            _writer.Write(value?.Length ?? -1);
            if (value != null) _writer.Write(value);
        }
    }

    /// <summary>Reads values back in the order they were written; a short buffer throws.</summary>
    public sealed class NetReader : INetSerializer
    {
        private readonly BinaryReader _reader;
        public NetReader(byte[] buffer, int offset = 0)
        {
            _reader = new BinaryReader(new MemoryStream(buffer ?? Array.Empty<byte>(), offset, (buffer?.Length ?? 0) - offset, false), Encoding.UTF8);
        }
        public bool IsReader => true;

        public static T Read<T>(byte[] buffer) where T : INetSerializable, new()
        {
            T data = new T();
            data.Serialize(new NetReader(buffer));
            return data;
        }

        public void SerializeValue(ref byte value) => value = _reader.ReadByte();
        public void SerializeValue(ref bool value) => value = _reader.ReadBoolean();
        public void SerializeValue(ref short value) => value = _reader.ReadInt16();
        public void SerializeValue(ref ushort value) => value = _reader.ReadUInt16();
        public void SerializeValue(ref int value) => value = _reader.ReadInt32();
        public void SerializeValue(ref uint value) => value = _reader.ReadUInt32();
        public void SerializeValue(ref long value) => value = _reader.ReadInt64();
        public void SerializeValue(ref ulong value) => value = _reader.ReadUInt64();
        public void SerializeValue(ref float value) => value = _reader.ReadSingle();

        public void SerializeValue(ref string value)
        {
            int length = Length();
            value = length < 0 ? null : Encoding.UTF8.GetString(Exactly(length));
        }

        public void SerializeValue(ref string[] value)
        {
            int length = Length();
            if (length < 0) { value = null; return; }
            value = new string[length];
            for (int i = 0; i < length; i++) SerializeValue(ref value[i]);
        }

        public void SerializeValue(ref byte[] value)
        {
            int length = Length();
            value = length < 0 ? null : Exactly(length);
        }

        private int Length()
        {
            int length = _reader.ReadInt32();
            if (length < -1 || length > _reader.BaseStream.Length - _reader.BaseStream.Position && length > 0)
                throw new EndOfStreamException("Length " + length + " runs past the message");
            return length;
        }

        private byte[] Exactly(int length)
        {
            byte[] bytes = _reader.ReadBytes(length);
            if (bytes.Length != length) throw new EndOfStreamException();
            return bytes;
        }
    }
}
