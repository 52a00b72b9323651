/*
 * Writes doubles and floats as little-endian bytes whatever the machine's byte order, overriding
 * the framework writer's versions. Each value's bit pattern is read as an integer and split lowest
 * byte first into a reused private buffer, then written in one call.
 */
using System;
using System.IO;
using System.Text;

namespace Drasario.Serialization {
    [Serializable]
    public class BinaryWriter : System.IO.BinaryWriter {
        /// <summary>
        /// Every Write call reuses this buffer, so concurrent writes on one instance can mix their
        /// bytes.
        /// </summary>
        byte [] _buffer;

        /// <summary>
        /// The parameterless base constructor gives the writer Stream.Null as its output.
        /// </summary>
        protected BinaryWriter() {
            _buffer = new byte[16];
        }

        public BinaryWriter(Stream output) : base(output) {
            _buffer = new byte[16];
        }

        public BinaryWriter(Stream output, Encoding encoding) : base(output, encoding) {
            _buffer = new byte[16];
        }

        public override unsafe void Write(double value) {
            ulong num = *((ulong*)&value);
            this._buffer[0] = (byte)num;
            this._buffer[1] = (byte)(num >> 8);
            this._buffer[2] = (byte)(num >> 0x10);
            this._buffer[3] = (byte)(num >> 0x18);
            this._buffer[4] = (byte)(num >> 0x20);
            this._buffer[5] = (byte)(num >> 40);
            this._buffer[6] = (byte)(num >> 0x30);
            this._buffer[7] = (byte)(num >> 0x38);
            OutStream.Write(_buffer, 0, 8);
        }

        public override unsafe void Write(float value) {
            // For example, 1.0f has the bits 0x3F800000 and is written as 00 00 80 3F.
            uint num = *((uint*)&value);
            this._buffer[0] = (byte)num;
            this._buffer[1] = (byte)(num >> 8);
            this._buffer[2] = (byte)(num >> 0x10);
            this._buffer[3] = (byte)(num >> 0x18);
            OutStream.Write(_buffer, 0, 4);
        }

    }

}
