/*
 * Checks that SetExif reads the same rows from a little-endian TIFF block inside a JPEG and from a
 * big-endian TIFF file. It also checks that a file without Exif, or with a truncated block, gives
 * no rows. The test builds a minimal TIFF block by hand, wraps it in a JPEG when needed and writes
 * it to a temporary file. The view model then reads it, and its rows are compared as joined
 * strings.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using ThumbViewer.ViewModels;
using Xunit;

namespace ThumbViewer.Tests
{
    public class ExifTests
    {
        // TIFF block: IFD0 (LONG ImageWidth, ASCII Make, SHORT Orientation, Exif pointer) at 8,
        // "Maker\0" at 62, Exif IFD (RATIONAL ExposureTime, an unknown SHORT tag) at 68, 1/125 at 98.
        private static byte[] Tiff(bool big)
        {
            var ms = new MemoryStream();
            void W(uint v, int n)
            {
                // Writes the low n bytes of v in the byte order of the block being built.
                for (int i = 0; i < n; i++) ms.WriteByte((byte)(v >> 8 * (big ? n - 1 - i : i)));
            }
            void Entry(uint tag, uint type, uint count, uint value, int n = 4)
            {
                // A value shorter than four bytes sits at the start of the 4-byte field and is
                // padded with zeros, which is where ReadIfd looks for an inline SHORT.
                W(tag, 2); W(type, 2); W(count, 4); W(value, n); W(0, 4 - n);
            }
            ms.Write(Encoding.ASCII.GetBytes(big ? "MM" : "II")); W(42, 2); W(8, 4);
            // IFD0 takes 2 + 4 × 12 + 4 = 54 bytes from offset 8, so the text follows at 62, and
            // the Exif IFD at 62 + 6 = 68.
            W(4, 2);
            Entry(0x0100, 4, 1, 640);
            Entry(0x010F, 2, 6, 62);
            Entry(0x0112, 3, 1, 6, 2);
            Entry(0x8769, 4, 1, 68);
            // A next-IFD offset of 0, so no IFD1 group appears.
            W(0, 4);
            ms.Write(Encoding.ASCII.GetBytes("Maker\0"));
            W(2, 2);
            Entry(0x829A, 5, 1, 98);
            Entry(0xC000, 3, 1, 5, 2);
            W(0, 4);
            // The Exif IFD ends at 68 + 2 + 2 × 12 + 4 = 98, where the ExposureTime rational 1/125
            // is written.
            W(1, 4); W(125, 4);
            return ms.ToArray();
        }

        private static byte[] Jpeg(byte[] app1)
        {
            // Starts the JPEG with an APP0 segment of length 7, so the segment walk has to skip
            // one segment before the APP1.
            var head = new byte[] { 0xFF, 0xD8, 0xFF, 0xE0, 0x00, 0x07, (byte)'J', (byte)'F', (byte)'I', (byte)'F', 0 };
            if (app1 != null)
            {
                // The length counts its own 2 bytes and the 6 bytes of "Exif\0\0", plus the TIFF
                // block.
                int len = 8 + app1.Length;
                head = head.Concat(new byte[] { 0xFF, 0xE1, (byte)(len >> 8), (byte)len }).Concat(Encoding.ASCII.GetBytes("Exif\0\0")).Concat(app1).ToArray();
            }
            // Ends with the markers that stop the segment walk.
            return head.Concat(new byte[] { 0xFF, 0xDA, 0x00, 0x02, 0xFF, 0xD9 }).ToArray();
        }

        // Runs the file through SetExif and returns the rows as "group|ID|Name|JpnName|Type|Value|RawValue|IsOdd".
        private static string[] Rows(byte[] file, string ext, out int refreshed)
        {
            // A new name per call, and the extension makes the content plain for each case.
            string path = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ext);
            File.WriteAllBytes(path, file);
            try
            {
                using (var vm = new ExifViewModel())
                {
                    int count = 0;
                    vm.TagRefleshed += () => count++;
                    // No archive root: the path is an ordinary file.
                    vm.SetExif(path, null);
                    refreshed = count;
                    return vm.Tags.SelectMany(g => g.Items.Select(x =>
                        $"{g.Name}|{x.ID}|{x.Name}|{x.JpnName}|{x.Type}|{x.Value}|{x.RawValue}|{x.IsOdd}")).ToArray();
                }
            }
            finally
            {
                File.Delete(path);
            }
        }

        [Fact]
        public void ReadsLittleEndianJpegAndBigEndianTiff()
        {
            var expected = new[]
            {
                "IFD0|0x0100|ImageWidth|画像の幅|LONG|640|640|False",
                "IFD0|0x010F|Make|画像入力機器のメーカー名|ASCII|Maker|Maker|True",
                "IFD0|0x0112|Orientation|画像方向|SHORT|時計回りに90度回転|6|False",
                "IFD0|0x8769|ExifIFDPointer|Exifタグ|LONG|68|68|True",
                "Exif|0x829A|ExposureTime|露出時間|RATIONAL|1/125秒|1/125|False",
                "Exif|0xC000|||SHORT|5|5|True",
            };
            // Both byte orders must give the same rows, including the unknown tag with empty
            // names.
            Assert.Equal(expected, Rows(Jpeg(Tiff(false)), ".jpg", out int refreshed));
            Assert.Equal(1, refreshed);
            Assert.Equal(expected, Rows(Tiff(true), ".tif", out _));
        }

        [Fact]
        public void NoOrBrokenExifGivesNoRows()
        {
            // Without APP1, the segment walk reaches the stop marker and returns with no groups.
            Assert.Empty(Rows(Jpeg(null), ".jpg", out int refreshed));
            Assert.Equal(1, refreshed);
            var truncated = Jpeg(Tiff(false));
            // With 20 bytes cut, IFD0 is still read but the Exif IFD runs past the end of the
            // file. The empty result shows that the rows read before the failure are dropped too.
            Assert.Empty(Rows(truncated.Take(truncated.Length - 20).ToArray(), ".jpg", out refreshed));
            Assert.Equal(1, refreshed);
        }
    }
}
