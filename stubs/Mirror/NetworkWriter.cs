// Stand-in for Mirror.NetworkWriter (Mirror networking), written for this project's callers: a growing byte buffer
// with little-endian writers for the primitive, string and Unity vector types, and a generic Write<T> that uses
// a project extension method Write…(this NetworkWriter, T) when one exists, else serializes public fields.
using System;
using System.Buffers.Binary;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public class NetworkWriter
    {
        private byte[] _buffer = new byte[64];
        private int _position;

        /// <summary>A copy of the bytes written so far.</summary>
        public byte[] ToArray()
        {
            var result = new byte[_position];
            Buffer.BlockCopy(_buffer, 0, result, 0, _position);
            return result;
        }

        private Span<byte> Grow(int count)
        {
            int needed = _position + count;
            if (needed > _buffer.Length)
            {
                int size = _buffer.Length * 2;
                while (size < needed) size *= 2;
                Array.Resize(ref _buffer, size);
            }
            var span = new Span<byte>(_buffer, _position, count);
            _position = needed;
            return span;
        }

        public void WriteByte(byte value) => Grow(1)[0] = value;
        public void WriteSByte(sbyte value) => Grow(1)[0] = (byte)value;
        public void WriteBool(bool value) => Grow(1)[0] = value ? (byte)1 : (byte)0;
        public void WriteChar(char value) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value);
        public void WriteShort(short value) => BinaryPrimitives.WriteInt16LittleEndian(Grow(2), value);
        public void WriteUShort(ushort value) => BinaryPrimitives.WriteUInt16LittleEndian(Grow(2), value);
        public void WriteInt(int value) => BinaryPrimitives.WriteInt32LittleEndian(Grow(4), value);
        public void WriteUInt(uint value) => BinaryPrimitives.WriteUInt32LittleEndian(Grow(4), value);
        public void WriteLong(long value) => BinaryPrimitives.WriteInt64LittleEndian(Grow(8), value);
        public void WriteULong(ulong value) => BinaryPrimitives.WriteUInt64LittleEndian(Grow(8), value);
        public void WriteFloat(float value) => BinaryPrimitives.WriteSingleLittleEndian(Grow(4), value);
        public void WriteDouble(double value) => BinaryPrimitives.WriteDoubleLittleEndian(Grow(8), value);

        /// <summary>Writes a string as its UTF-8 byte count + 1 (0 means null), then the bytes.</summary>
        public void WriteString(string value)
        {
            if (value == null) { WriteUInt(0); return; }
            int count = Encoding.UTF8.GetByteCount(value);
            WriteUInt((uint)count + 1);
            Encoding.UTF8.GetBytes(value, Grow(count));
        }

        /// <summary>Writes raw bytes without a length.</summary>
        public void WriteBytes(byte[] buffer, int offset, int count)
        {
            new ReadOnlySpan<byte>(buffer, offset, count).CopyTo(Grow(count));
        }

        /// <summary>Writes a byte array as its length + 1 (0 means null), then the bytes.</summary>
        public void WriteBytesAndSize(byte[] buffer)
        {
            if (buffer == null) { WriteUInt(0); return; }
            WriteUInt((uint)buffer.Length + 1);
            WriteBytes(buffer, 0, buffer.Length);
        }

        public void WriteVector2(Vector2 value) { WriteFloat(value.x); WriteFloat(value.y); }
        public void WriteVector3(Vector3 value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); }
        public void WriteVector2Int(Vector2Int value) { WriteInt(value.x); WriteInt(value.y); }
        public void WriteVector3Int(Vector3Int value) { WriteInt(value.x); WriteInt(value.y); WriteInt(value.z); }
        public void WriteQuaternion(Quaternion value) { WriteFloat(value.x); WriteFloat(value.y); WriteFloat(value.z); WriteFloat(value.w); }
        public void WriteColor(Color value) { WriteFloat(value.r); WriteFloat(value.g); WriteFloat(value.b); WriteFloat(value.a); }

        /// <summary>A spawned object by its netId (0 for null).</summary>
        public void WriteNetworkIdentity(NetworkIdentity value) => WriteUInt(value == null ? 0u : value.netId);

        /// <summary>Writes any supported type: primitives, string, enums, Unity vectors, arrays, lists, spawned objects,
        /// types with a project writer extension, or structs/classes by their public fields.</summary>
        public void Write<T>(T value) => Serialization.Writer<T>.Write(this, value);
    }
}
