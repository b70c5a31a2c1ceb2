/*
 * Writes the empty IEND chunk that ends a PNG stream: zero length, the type, and a CRC over the
 * type alone.
 */
using System.Collections.Generic;
using System.IO;

namespace Png
{
    public static class IEND
    {
        public const uint IntChunk = 'I' | ('E' << 8) | ('N' << 16) | ('D' << 24);
        public static readonly byte[] Chunk = { (byte)('I'), (byte)('E'), (byte)('N'), (byte)('D') };

        public static void Write(BinaryWriter writer)
        {
            // Zero reads the same in either byte order, so no swap is needed.
            writer.Write(0u);
            writer.Write(Chunk);
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                Chunk,
            })));
        }
    }
}
