/*
 * Computes the PNG chunk CRC-32. A lookup table is built once in the static constructor, and Calc
 * reads several byte sequences as one continuous stream, so callers can pass the chunk type and
 * data separately.
 */
using System.Collections.Generic;

namespace Png
{
    internal static class CRC32
    {
        private static readonly uint[] Crc32Table;

        static CRC32()
        {
            Crc32Table = new uint[256];
            for (uint i = 0; i < 256; i++)
            {
                uint val = i;
                for (int n = 8; --n >= 0;)
                {
                    if ((val & 1) != 0)
                    {
                        val = 0xedb88320 ^ (val >> 1);
                    }
                    else
                    {
                        val >>= 1;
                    }
                }
                Crc32Table[i] = val;
            }
        }

        public static uint Calc(IEnumerable<IEnumerable<byte>> Datas)
        {
            // The value starts as all ones and is inverted at the end, as CRC-32 requires.
            uint val = 0xffffffff;

            foreach (var data in Datas)
            {
                foreach (var b in data)
                {
                    val = Crc32Table[(byte)val ^ b] ^ (val >> 8);
                }
            }
            return val ^= 0xffffffff;
        }
    }
}
