/*
 * Holds one IDAT chunk's raw data as read from a stream. It writes the data back either unchanged
 * or relabelled as an fdAT chunk with a sequence number, and only the fdAT form gets a newly
 * computed length and CRC.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;

namespace Png
{
    public class IDAT
    {
        public const uint IntChunk = 'I' | ('D' << 8) | ('A' << 16) | ('T' << 24);
        public static readonly byte[] Chunk = { (byte)('I'), (byte)('D'), (byte)('A'), (byte)('T') };

        public uint length;
        private byte[] data;
        private uint Crc;

        public IDAT(BinaryReader reader, uint len)
        {
            length = len;
            data = reader.ReadBytes((int)length);
            // The CRC is read and later written back through the same little-endian reader and
            // writer, so its four bytes pass through unchanged.
            Crc = reader.ReadUInt32();
        }

        public void Write(BinaryWriter writer)
        {
            writer.Write(PngLib.ChangeEndian(length));
            writer.Write(Chunk);
            writer.Write(data);
            writer.Write(Crc);
        }

        public void WriteAsfdAT(BinaryWriter writer, uint seq_no)
        {
            var bytes = BitConverter.GetBytes(PngLib.ChangeEndian(seq_no));

            // The fdAT payload is the 4-byte sequence number followed by the data, so the length
            // grows by four; e.g. 1000 data bytes give 1004.
            writer.Write(PngLib.ChangeEndian(length+sizeof(uint)));
            writer.Write(fdAT.Chunk);
            writer.Write(bytes);
            writer.Write(data);
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                fdAT.Chunk,
                bytes,
                data,
            })));
        }
    }
}
