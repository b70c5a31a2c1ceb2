/*
 * Reads and writes the 26-byte fcTL frame-control chunk: sequence number, frame size and offset,
 * delay fraction, and the dispose and blend bytes, with all multi-byte integers big-endian. Size
 * and offset are kept in a WPF Rect, so reading widens them to double and writing truncates them
 * to int.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Windows;

namespace Png
{
    public class fcTL
    {
        public const uint IntChunk = 'f' | ('c' << 8) | ('T' << 16) | ('L' << 24);
        public static readonly byte[] Chunk = { (byte)('f'), (byte)('c'), (byte)('T'), (byte)('L') };
        public const uint length = 26;

        public uint seq_no;
        public Rect rc;
        public ushort delay_num;
        public ushort delay_den;
        public DisposeOp dispose_op;
        public BlendOp blend_op;

        public fcTL()
        {
        }
        public fcTL(BinaryReader reader)
        {
            seq_no = PngLib.ChangeEndian(reader.ReadUInt32());
            // Object initializer assignments run in textual order, so these reads follow the
            // chunk's field order of width, height, x, y; reordering them would read the wrong
            // fields.
            rc = new Rect()
            {
                Width = PngLib.ChangeEndian(reader.ReadUInt32()),
                Height = PngLib.ChangeEndian(reader.ReadUInt32()),
                X = PngLib.ChangeEndian(reader.ReadUInt32()),
                Y = PngLib.ChangeEndian(reader.ReadUInt32()),
            };
            delay_num = PngLib.ChangeEndian(reader.ReadUInt16());
            delay_den = PngLib.ChangeEndian(reader.ReadUInt16());
            dispose_op = (DisposeOp)reader.ReadByte();
            blend_op = (BlendOp)reader.ReadByte();
            // Skips the trailing 4-byte CRC unchecked.
            reader.BaseStream.Position += sizeof(uint);
        }

        public void Write(BinaryWriter writer)
        {
            // Layout: seq_no 0–3, width 4–7, height 8–11, x 12–15, y 16–19, delay_num 20–21,
            // delay_den 22–23, dispose_op 24, blend_op 25.
            byte[] b = new byte[length];
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian(seq_no)), 0, b, 0, 4);
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian((int)rc.Width)), 0, b, 4, 4);
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian((int)rc.Height)), 0, b, 8, 4);
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian((int)rc.X)), 0, b, 12, 4);
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian((int)rc.Y)), 0, b, 16, 4);
            // The ushort overload swaps two bytes, so only two bytes are copied here.
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian(delay_num)), 0, b, 20, 2);
            System.Array.Copy(System.BitConverter.GetBytes(PngLib.ChangeEndian(delay_den)), 0, b, 22, 2);
            b[24] = (byte)(dispose_op);
            b[25] = (byte)(blend_op);

            writer.Write(PngLib.ChangeEndian(length));
            writer.Write(Chunk);
            writer.Write(b);
            writer.Write(PngLib.ChangeEndian(CRC32.Calc(new IEnumerable<byte>[]
            {
                Chunk,
                b
            })));
        }
    }
}
