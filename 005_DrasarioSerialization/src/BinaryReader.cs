/*
 * Reads doubles and floats as little-endian bytes whatever the machine's byte order, overriding
 * the framework reader's versions and inheriting all other reads. Bytes are first copied into a
 * private buffer, then assembled into an integer whose bits are reinterpreted as the
 * floating-point value.
 */
using System;
using System.Text;
using System.IO;

namespace Drasario.Serialization {
    [Serializable]
    public class BinaryReader : System.IO.BinaryReader {
        byte [] _buffer;

        public BinaryReader(Stream input) : base(input) {
            _buffer = new byte[16];
        }

        public BinaryReader(Stream input, Encoding encoding) : base(input, encoding) {
            _buffer = new byte[16];
        }

        void _FillBuffer(int numBytes) {
            int bytesRead = 0;
            // Stream.Read may return fewer bytes than asked for, so this loops until numBytes have
            // arrived; a zero return means the stream ended partway through a value.
            while (bytesRead < numBytes) {
                int n = BaseStream.Read(_buffer, bytesRead, numBytes - bytesRead);
                if (n == 0) {
                    throw new EndOfStreamException();
                }
                bytesRead += n;
            }
        }

        public override unsafe double ReadDouble() {
            _FillBuffer(8);
            uint lo = (uint)(_buffer[0] | _buffer[1] << 8 | _buffer[2] << 16 | _buffer[3] << 24);
            uint hi = (uint)(_buffer[4] | _buffer[5] << 8 | _buffer[6] << 16 | _buffer[7] << 24);
            // The high word goes above the low word, so bytes 00 00 00 00 00 00 F0 3F give
            // 0x3FF0000000000000, the bit pattern of 1.0.
            ulong tmpBuffer = ((ulong)hi) << 32 | lo;
            return *((double*)&tmpBuffer);
        }

        public override unsafe float ReadSingle() {
            _FillBuffer(4);
            uint tmpBuffer = (uint)(_buffer[0] | _buffer[1] << 8 | _buffer[2] << 16 | _buffer[3] << 24);
            return *((float*)&tmpBuffer);
        }

    }

}
