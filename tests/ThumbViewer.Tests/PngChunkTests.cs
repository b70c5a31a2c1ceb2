/*
 * Checks the PNG chunk types in the Png namespace by writing them to a byte array and reading them
 * back. CheckFrame verifies the outer frame of a chunk on its own terms: a big-endian length, four
 * ASCII type bytes, and a CRC-32 computed here bit by bit. It then hands the chunk's readers a
 * stream placed past the type. The tests cover IHDR and acTL round trips, the fixed IEND bytes,
 * and converting image data between IDAT and fdAT.
 */
using System;
using System.IO;
using System.Linq;
using System.Text;
using Png;
using Xunit;

namespace ThumbViewer.Tests
{
    public class PngChunkTests
    {
        // Bitwise CRC-32 (reflected 0xEDB88320), computed without the program's table.
        private static uint Crc(byte[] bytes)
        {
            // Starts from all ones and inverts at the end, as the PNG CRC does; for an empty array
            // it returns 0.
            uint crc = 0xffffffff;
            foreach (var b in bytes)
            {
                crc ^= b;
                for (int i = 0; i < 8; i++)
                {
                    // Shifting right and XORing the reflected polynomial when the low bit falls
                    // out processes one bit per step, eight steps per byte.
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xedb88320 : crc >> 1;
                }
            }
            return ~crc;
        }

        private static uint BigEndian(byte[] b, int pos)
        {
            // Most significant byte first; bytes 00 00 02 80 read as 640.
            return (uint)(b[pos] << 24 | b[pos + 1] << 16 | b[pos + 2] << 8 | b[pos + 3]);
        }

        private static byte[] Written(Action<BinaryWriter> write)
        {
            var ms = new MemoryStream();
            using (var writer = new BinaryWriter(ms))
            {
                write(writer);
            }
            // ToArray still works after the writer has closed the MemoryStream, and disposing the
            // writer flushes everything into it.
            return ms.ToArray();
        }

        /// <summary>
        /// Checks the frame of one chunk (length, type, CRC over type and data) and returns a reader
        /// placed just past its type, where the reader constructors expect it.
        /// </summary>
        private static BinaryReader CheckFrame(byte[] chunk, string type)
        {
            uint length = BigEndian(chunk, 0);
            // Four length bytes, four type bytes, the data, and four CRC bytes give 12 plus the
            // length; an IHDR has 13 data bytes, so 25 in all.
            Assert.Equal(12 + length, (uint)chunk.Length);
            Assert.Equal(type, Encoding.ASCII.GetString(chunk, 4, 4));
            // The CRC skips the length field and covers the type and data only, and is stored
            // big-endian in the last four bytes.
            Assert.Equal(Crc(chunk.Skip(4).Take(4 + (int)length).ToArray()), BigEndian(chunk, chunk.Length - 4));
            var reader = new BinaryReader(new MemoryStream(chunk));
            // Position 8 skips the length and the type, leaving the data and the CRC for the
            // constructor to read.
            reader.BaseStream.Position = 8;
            return reader;
        }

        [Fact]
        public void IhdrAndActlRoundTrip()
        {
            // A height with four different bytes makes any byte-order mistake change the value
            // read back.
            var ihdr = new IHDR { w = 640, h = 0x01020304, bit_depth = 8, color_type = 6, comp_type = 0, filter_type = 0, interlace_type = 1 };
            var reader = CheckFrame(Written(ihdr.Write), "IHDR");
            var back = new IHDR(reader);
            Assert.Equal((640u, 0x01020304u, (byte)8, (byte)6, (byte)1), (back.w, back.h, back.bit_depth, back.color_type, back.interlace_type));
            // The reader ends at the stream's end, so the constructor consumed the data and the
            // CRC and nothing more.
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            var actl = new acTL { frame_num = 12, repeat_num = 3 };
            reader = CheckFrame(Written(actl.Write), "acTL");
            var actlBack = new acTL(reader);
            Assert.Equal((12u, 3u), (actlBack.frame_num, actlBack.repeat_num));
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);
        }

        [Fact]
        public void IendIsTheFixedChunk()
        {
            var iend = Written(IEND.Write);
            CheckFrame(iend, "IEND");
            // Zero length, the type, and the CRC bytes that CheckFrame just verified, so IEND is
            // always these 12 bytes.
            Assert.Equal(new byte[] { 0, 0, 0, 0, 0x49, 0x45, 0x4E, 0x44, 0xAE, 0x42, 0x60, 0x82 }, iend);
        }

        [Fact]
        public void ImageDataConvertsBetweenIdatAndFdat()
        {
            byte[] payload = { 0x78, 0x9c, 1, 2, 3, 4, 5 };
            var idatChunk = Written(w =>
            {
                // BinaryWriter writes little-endian, so the length and CRC go through ChangeEndian
                // to get the big-endian order PNG uses.
                w.Write(PngLib.ChangeEndian((uint)payload.Length));
                w.Write(IDAT.Chunk);
                w.Write(payload);
                w.Write(PngLib.ChangeEndian(Crc(IDAT.Chunk.Concat(payload).ToArray())));
            });
            // The IDAT constructor is given the data length because the stream alone does not say
            // where the payload stops.
            var idat = new IDAT(CheckFrame(idatChunk, "IDAT"), (uint)payload.Length);

            // Written back unchanged.
            Assert.Equal(idatChunk, Written(idat.Write));

            // As a frame chunk: sequence number first, then the same payload.
            var fdatChunk = Written(w => idat.WriteAsfdAT(w, 7));
            var reader = CheckFrame(fdatChunk, "fdAT");
            // The length read from the frame counts the four-byte sequence number as well; the
            // 7-byte payload gives 11.
            var fdat = new fdAT(reader, BigEndian(fdatChunk, 0));
            Assert.Equal(7u, fdat.seq_no);
            Assert.Equal(payload, fdat.data);
            Assert.Equal(reader.BaseStream.Length, reader.BaseStream.Position);

            // fdAT written by itself keeps its sequence number, and back as IDAT gives the original.
            Assert.Equal(fdatChunk, Written(fdat.Write));
            // Dropping the sequence number and renaming the type rebuilds the IDAT bytes exactly,
            // including a recomputed CRC.
            Assert.Equal(idatChunk, Written(fdat.WriteAsIDAT));
        }
    }
}
