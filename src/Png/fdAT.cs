/*
 * Holds one fdAT chunk, whose payload is a 4-byte sequence number followed by frame data. It
 * writes the chunk either as fdAT or as a plain IDAT without the sequence number, and computes the
 * CRC anew each time.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Png
{
    public class fdAT
    {
        public const uint IntChunk = 'f' | ('d' << 8) | ('A' << 16) | ('T' << 24);
        public static readonly byte[] Chunk = { (byte)('f'), (byte)('d'), (byte)('A'), (byte)('T') };

        public uint length;
        public uint seq_no;
        public byte[] data;

        public fdAT(BinaryReader reader, uint len)
        {
            length = len;
            seq_no = PngLib.ChangeEndian(reader.ReadUInt32());
            // length counts the sequence number, so four fewer bytes remain for data; the next
            // line then skips the unchecked CRC.
            data = reader.ReadBytes((int)length - 4);
            reader.BaseStream.Position += sizeof(uint);
        }

        public void Write(BinaryWriter writer)
        {
            var bytes = BitConverter.GetBytes(PngLib.ChangeEndian(seq_no));

            writer.Write(PngLib.ChangeEndian(length));
            writer.Write(Chunk);
            writer.Write(bytes);
            writer.Write(data);
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                Chunk,
                bytes,
                data,
            })));
        }

        public void WriteAsIDAT(BinaryWriter writer)
        {
            // Dropping the sequence number shrinks the length by four; e.g. 1004 becomes 1000.
            writer.Write(PngLib.ChangeEndian(length - sizeof(uint)));
            writer.Write(IDAT.Chunk);
            writer.Write(data);
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                IDAT.Chunk,
                data,
            })));
        }
    }
}
