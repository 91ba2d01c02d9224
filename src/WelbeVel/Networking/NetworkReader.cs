/*
 * Wraps the received bytes in a BinaryReader, so each call consumes the next bytes in the
 * little-endian, length-prefixed formats NetworkWriter produces. Reading past the end throws
 * EndOfStreamException.
 */
using System.IO;
using UnityEngine;

namespace WelbeVel.Networking
{
    /// Reads a received message from its first byte on.
    public class NetworkReader
    {
        public readonly byte[] Data;
        private readonly BinaryReader reader;

        public NetworkReader(byte[] data)
        {
            Data = data;
            reader = new BinaryReader(new MemoryStream(data));
        }

        public byte ReadByte() { return reader.ReadByte(); }
        public int ReadInt() { return reader.ReadInt32(); }
        public float ReadFloat() { return reader.ReadSingle(); }
        public bool ReadBoolean() { return reader.ReadBoolean(); }
        public string ReadString() { return reader.ReadString(); }

        public Vector3 ReadVector3()
        {
            // Floats come in x, y, z order, as NetworkWriter writes them.
            return new Vector3(reader.ReadSingle(), reader.ReadSingle(), reader.ReadSingle());
        }
    }
}
