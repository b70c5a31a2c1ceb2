/*
 * Reads and writes the 13-byte IHDR header chunk. Width and height are converted between the
 * file's big-endian order and host values, and the single-byte fields are copied as they are.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace Png
{
    public class IHDR
    {
        public const uint IntChunk = 'I' | ('H' << 8) | ('D' << 16) | ('R' << 24);
        public static readonly byte[] Chunk = { (byte)('I'), (byte)('H'), (byte)('D'), (byte)('R') };
        public const uint length = 13;

        public uint w;
        public uint h;
        public byte bit_depth;
        public byte color_type;
        public byte comp_type;
        public byte filter_type;
        public byte interlace_type;

        public IHDR()
        {
        }

        public IHDR(BinaryReader reader)
        {
            w = PngLib.ChangeEndian(reader.ReadUInt32());
            h = PngLib.ChangeEndian(reader.ReadUInt32());
            bit_depth = reader.ReadByte();
            color_type = reader.ReadByte();
            comp_type = reader.ReadByte();
            filter_type = reader.ReadByte();
            interlace_type = reader.ReadByte();
            // Skips the chunk's trailing 4-byte CRC without checking it, which leaves the stream
            // at the next chunk.
            reader.BaseStream.Position += sizeof(uint);
        }

        public void Write(BinaryWriter writer)
        {
            // Payload layout: width at bytes 0–3, height at 4–7, then bit depth, color type,
            // compression, filter and interlace at 8–12.
            byte[] b = new byte[length];
            Array.Copy(BitConverter.GetBytes(PngLib.ChangeEndian(w)), 0, b, 0, sizeof(int));
            Array.Copy(BitConverter.GetBytes(PngLib.ChangeEndian(h)), 0, b, sizeof(int), sizeof(int));
            b[8] = bit_depth;
            b[9] = color_type;
            b[10] = comp_type;
            b[11] = filter_type;
            b[12] = interlace_type;

            writer.Write(PngLib.ChangeEndian(length));
            writer.Write(Chunk);
            writer.Write(b);
            // The CRC covers the type and payload but not the length, and it is swapped to
            // big-endian as PNG stores it.
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                Chunk,
                b
            })));
        }
    }
}
