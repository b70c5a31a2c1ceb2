/*
 * Reads and writes the 8-byte acTL chunk, which holds frame_num and then repeat_num as big-endian
 * values.
 */
using System.Collections.Generic;
using System.IO;

namespace Png
{
    public class acTL
    {
        public const uint IntChunk = 'a' | ('c' << 8) | ('T' << 16) | ('L' << 24);
        public static readonly byte[] Chunk = { (byte)('a'), (byte)('c'), (byte)('T'), (byte)('L') };
        public const uint length = 8;
        public uint frame_num;
        public uint repeat_num;

        public acTL()
        {
        }

        public acTL(BinaryReader reader)
        {
            frame_num = PngLib.ChangeEndian(reader.ReadUInt32());
            repeat_num = PngLib.ChangeEndian(reader.ReadUInt32());
            // Skips the trailing 4-byte CRC unchecked, which leaves the stream at the next chunk.
            reader.BaseStream.Position += sizeof(uint);
        }

        public void Write(BinaryWriter writer)
        {
            // Payload: frame_num at bytes 0–3 and repeat_num at 4–7, each swapped to big-endian
            // before it is copied.
            byte[] b = new byte[length];
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian(frame_num)), 0, b, 0, sizeof(int));
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian(repeat_num)), 0, b, 4, sizeof(int));

            writer.Write(PngLib.ChangeEndian(length));
            writer.Write(Chunk);
            writer.Write(b);
            // The CRC covers the type and payload, not the length field.
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                Chunk,
                b
            })));
        }
    }
}
