/*
 * Appends each value through a BinaryWriter to a growing MemoryStream, in the formats
 * NetworkReader reads back. ToArray returns everything written since construction or the last
 * Reset.
 */
using System.IO;
using UnityEngine;

namespace WelbeVel.Networking
{
    /// Writes a message to send over the network.
    public class NetworkWriter
    {
        private readonly MemoryStream stream;
        private readonly BinaryWriter writer;

        public NetworkWriter(int capacity)
        {
            // Only the starting size; the stream grows as needed.
            stream = new MemoryStream(capacity);
            writer = new BinaryWriter(stream);
        }

        public void Write(byte value) { writer.Write(value); }
        public void Write(int value) { writer.Write(value); }
        public void Write(float value) { writer.Write(value); }
        public void Write(bool value) { writer.Write(value); }
        /// A null string goes as an empty one.
        public void Write(string value) { writer.Write(value ?? ""); }

        public void Write(Vector3 value)
        {
            writer.Write(value.x);
            writer.Write(value.y);
            writer.Write(value.z);
        }

        /// Starts a new message.
        public void Reset()
        {
            writer.Flush();
            // Truncating also moves the position back to 0, so the next write starts the new
            // message.
            stream.SetLength(0);
        }

        public byte[] ToArray()
        {
            writer.Flush();
            // A copy, so later writes do not change an array already returned.
            return stream.ToArray();
        }
    }
}
