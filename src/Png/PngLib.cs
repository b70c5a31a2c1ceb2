/*
 * Reverses byte order between host little-endian values and PNG's big-endian fields; e.g.
 * 0x0000000D becomes 0x0D000000.
 */
namespace Png
{
    internal static class PngLib
    {
        public static int ChangeEndian(int val)
        {
            return (val << 24) | ((val & 0xff00) << 8) | ((val & 0xff0000) >> 8) | (val >> 24);
        }

        public static uint ChangeEndian(uint val)
        {
            return (val << 24) | ((val & 0xff00u) << 8) | ((val & 0xff0000u) >> 8) | (val >> 24);
        }

        public static ushort ChangeEndian(ushort val)
        {
            // Swaps the two bytes; e.g. 0x0064 becomes 0x6400.
            return (ushort)((val << 8) | (val >> 8));
        }
    }
}
