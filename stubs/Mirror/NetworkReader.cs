// Stand-in for Mirror.NetworkReader (Mirror networking), written for this project's callers: reads back what
// NetworkWriter wrote, in the same order and format; reading past the end throws EndOfStreamException.
using System;
using System.Buffers.Binary;
using System.IO;
using System.Text;
using UnityEngine;

namespace Mirror
{
    public class NetworkReader
    {
        private readonly byte[] _buffer;
        private readonly int _start;
        private readonly int _end;
        private int _position;

        public NetworkReader(byte[] bytes) : this(new ArraySegment<byte>(bytes ?? Array.Empty<byte>())) { }

        public NetworkReader(ArraySegment<byte> segment)
        {
            _buffer = segment.Array ?? Array.Empty<byte>();
            _start = segment.Offset;
            _end = segment.Offset + segment.Count;
            _position = _start;
        }

        /// <summary>Bytes read so far.</summary>
        public int Position => _position - _start;
        /// <summary>Bytes left to read.</summary>
        public int Remaining => _end - _position;
        /// <summary>Total length of the data.</summary>
        public int Capacity => _end - _start;

        private ReadOnlySpan<byte> Take(int count)
        {
            if (count < 0 || _position + count > _end)
                throw new EndOfStreamException($"NetworkReader: cannot read {count} bytes, only {Remaining} left (position {Position}/{Capacity}).");
            var span = new ReadOnlySpan<byte>(_buffer, _position, count);
            _position += count;
            return span;
        }

        public byte ReadByte() => Take(1)[0];
        public sbyte ReadSByte() => (sbyte)Take(1)[0];
        public bool ReadBool() => Take(1)[0] != 0;
        public char ReadChar() => (char)BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public short ReadShort() => BinaryPrimitives.ReadInt16LittleEndian(Take(2));
        public ushort ReadUShort() => BinaryPrimitives.ReadUInt16LittleEndian(Take(2));
        public int ReadInt() => BinaryPrimitives.ReadInt32LittleEndian(Take(4));
        public uint ReadUInt() => BinaryPrimitives.ReadUInt32LittleEndian(Take(4));
        public long ReadLong() => BinaryPrimitives.ReadInt64LittleEndian(Take(8));
        public ulong ReadULong() => BinaryPrimitives.ReadUInt64LittleEndian(Take(8));
        public float ReadFloat() => BinaryPrimitives.ReadSingleLittleEndian(Take(4));
        public double ReadDouble() => BinaryPrimitives.ReadDoubleLittleEndian(Take(8));

        public string ReadString()
        {
            // The length prefix here is a four-byte uint (byte count + 1, with 0 meaning null),
            // unlike Mirror, which reads a two-byte ushort prefix and throws EndOfStreamException
            // when the length passes its maximum string length; this stub applies no length cap.
            uint size = ReadUInt();
            if (size == 0) return null;
            return Encoding.UTF8.GetString(Take(checked((int)(size - 1))));
        }

        public byte[] ReadBytes(int count) => Take(count).ToArray();

        public byte[] ReadBytesAndSize()
        {
            uint size = ReadUInt();
            if (size == 0) return null;
            return ReadBytes(checked((int)(size - 1)));
        }

        public Vector2 ReadVector2() => new Vector2(ReadFloat(), ReadFloat());
        public Vector3 ReadVector3() => new Vector3(ReadFloat(), ReadFloat(), ReadFloat());
        public Vector2Int ReadVector2Int() => new Vector2Int(ReadInt(), ReadInt());
        public Vector3Int ReadVector3Int() => new Vector3Int(ReadInt(), ReadInt(), ReadInt());
        public Quaternion ReadQuaternion() => new Quaternion(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());
        public Color ReadColor() => new Color(ReadFloat(), ReadFloat(), ReadFloat(), ReadFloat());

        /// <summary>A spawned object by netId (client's spawned objects first, then the server's); null for 0 or unknown.</summary>
        public NetworkIdentity ReadNetworkIdentity()
        {
            uint netId = ReadUInt();
            if (netId == 0) return null;
            if (NetworkClient.spawned.TryGetValue(netId, out var identity)) return identity;
            if (NetworkServer.spawned.TryGetValue(netId, out identity)) return identity;
            return null;
        }

        /// <summary>Reads any type <see cref="NetworkWriter.Write{T}"/> writes.</summary>
        public T Read<T>() => Serialization.Reader<T>.Read(this);
    }
}
