/*
 * Tests helpers of Function. They check natural-order name comparison, byte-size text in binary
 * units, and JSON settings that round-trip get-only reactive members and return null on bad input.
 * They also check image sizes read from bare headers, and file and folder names of tree paths that
 * include virtual folders.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Text;
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using Xunit;

namespace ThumbViewer.Tests
{
    public class FunctionTests
    {
        [Fact]
        public void DecimalCompareOrdersNumbersByValue()
        {
            // Digit runs are compared by value, so 2 comes before 10.
            Assert.True(Function.DecimalCompare("a2", "a10") < 0);
            Assert.True(Function.DecimalCompare("img10.png", "img9.png") > 0);
            // Equal values with different leading zeros still do not compare as equal.
            Assert.True(Function.DecimalCompare("a007", "a7") != 0);
            // Outside numbers: plain ordinal, character by character.
            Assert.True(Function.DecimalCompare("apple", "Banana") > 0);
            // When one name is a prefix of the other, the shorter comes first.
            Assert.True(Function.DecimalCompare("ab", "abc") < 0);
            Assert.Equal(0, Function.DecimalCompare("x1y", "x1y"));
        }

        [Fact]
        public void ToByteStringChangesUnitAt1024()
        {
            var culture = CultureInfo.CurrentCulture;
            // Fixed so that the decimal separator is "." whatever the machine's culture; restored
            // in finally.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                Assert.Equal("1023 B", Function.ToByteString(1023));
                Assert.Equal("1 KiB", Function.ToByteString(1024));
                // Also usable as an extension method on ulong.
                Assert.Equal("1.5 KiB", ((ulong)1536).ToByteString());
                // Cut, not rounded: one byte short of 1 MiB is not "1024 KiB".
                Assert.Equal("1023.99 KiB", Function.ToByteString(1024 * 1024 - 1));
                Assert.Equal("1 MiB", Function.ToByteString(1024 * 1024));
                // ulong.MaxValue is one byte short of 16 EiB, and cutting instead of rounding
                // gives 15.99.
                Assert.Equal("15.99 EiB", Function.ToByteString(ulong.MaxValue));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        // Built like the option view models: get-only members are filled in place.
        public class Options
        {
            /// <summary>
            /// The initial values differ from those written, so the assertions show the file was
            /// read.
            /// </summary>
            public ReactivePropertySlim<int> Count { get; } = new ReactivePropertySlim<int>(5);
            public ReactivePropertySlim<string> Name { get; } = new ReactivePropertySlim<string>(string.Empty);
            public ObservableCollection<Tuple<string, int>> List { get; } = new ObservableCollection<Tuple<string, int>>();
            public Dictionary<int, string> Map { get; } = new Dictionary<int, string>();
            public string Text { get; set; }
            /// <summary>
            /// Ignored members are not written, so after reading, Index keeps its initial -1
            /// instead of 9.
            /// </summary>
            [JsonIgnore]
            public ReactivePropertySlim<int> Index { get; } = new ReactivePropertySlim<int>(-1);
        }

        [Fact]
        public void JsonSettingsRoundTripAndFailToNull()
        {
            // A name like "Setting\\Option" is relative to the program folder, on Linux too.
            var folder = Path.Combine(AppContext.BaseDirectory, "JsonTest");
            // Removed in finally, so a failed assertion leaves nothing behind in the program
            // folder.
            Directory.CreateDirectory(folder);
            try
            {
                var src = new Options { Text = "t" };
                src.Count.Value = 42;
                src.Name.Value = "名前";
                src.List.Add(Tuple.Create("a", 1));
                src.List.Add(Tuple.Create("b", 2));
                src.Map[3] = "c";
                src.Index.Value = 9;
                // The name has no extension; ".json" is added under the program folder.
                Function.JsonSerialize("JsonTest\\Option", src);
                Assert.True(File.Exists(Path.Combine(folder, "Option.json")));

                var back = Function.JsonDeserialize<Options>("JsonTest\\Option");
                Assert.Equal((42, "名前", "t"), (back.Count.Value, back.Name.Value, back.Text));
                // The get-only collection is filled in place with both tuples in their order.
                Assert.Equal(new[] { Tuple.Create("a", 1), Tuple.Create("b", 2) }, back.List);
                Assert.Equal("c", back.Map[3]);
                Assert.Equal(-1, back.Index.Value);

                using (var stream = File.OpenRead(Path.Combine(folder, "Option.json")))
                {
                    // The stream overload reads the same file format.
                    Assert.Equal(42, Function.JsonDeserialize<Options>(stream).Count.Value);
                }

                // Cut in the middle of a value, so parsing fails.
                File.WriteAllText(Path.Combine(folder, "Broken.json"), "{ \"Count\": { \"Value\": ");
                Assert.Null(Function.JsonDeserialize<Options>("JsonTest\\Broken"));
                Assert.Null(Function.JsonDeserialize<Options>("JsonTest\\Missing"));
                Assert.Null(Function.JsonDeserialize<Options>(new MemoryStream(Encoding.UTF8.GetBytes("[1,"))));
                // Every failure, including a missing file and a null stream, gives null instead of
                // an exception.
                Assert.Null(Function.JsonDeserialize<Options>((Stream)null));
            }
            finally
            {
                Directory.Delete(folder, true);
            }
        }

        private static (int, int) Size(byte[] header, string ext)
        {
            // The size comes from the header bytes alone; these arrays hold nothing beyond them.
            Function.GetImageSize(new MemoryStream(header), ext, out int w, out int h);
            return (w, h);
        }

        [Fact]
        public void GetImageSizeReadsTheHeader()
        {
            byte[] png = { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, 0, 0, 0, 13, 0x49, 0x48, 0x44, 0x52, 0, 0, 0x01, 0x40, 0, 0, 0, 0xF0, 8, 6, 0, 0, 0 };
            // The extension is given in capitals and still chooses the PNG reader.
            Assert.Equal((320, 240), Size(png, ".PNG"));

            byte[] gif = { 0x47, 0x49, 0x46, 0x38, 0x39, 0x61, 0x2C, 0x01, 0xC8, 0x00, 0xF7, 0, 0 };
            Assert.Equal((300, 200), Size(gif, ".gif"));

            // BITMAPINFOHEADER with a negative (top-down) height.
            var bmp = new byte[54];
            bmp[0] = 0x42; bmp[1] = 0x4D;
            BitConverter.GetBytes(40).CopyTo(bmp, 14);
            BitConverter.GetBytes(640).CopyTo(bmp, 18);
            // A negative height at offset 22 must come out as the positive 480.
            BitConverter.GetBytes(-480).CopyTo(bmp, 22);
            Assert.Equal((640, 480), Size(bmp, ".bmp"));

            // SOI, an APP0 segment to skip, fill bytes, then SOF2 (progressive).
            byte[] jpeg = { 0xFF, 0xD8, 0xFF, 0xE0, 0, 6, 0x4A, 0x46, 0x49, 0x46, 0xFF, 0xFF, 0xC2, 0, 11, 8, 0x03, 0x00, 0x04, 0x00, 1, 1, 0x11, 0 };
            Assert.Equal((1024, 768), Size(jpeg, ".jpg"));
        }

        [Fact]
        public void FileAndDirectoryNamesOfTreePaths()
        {
            // A real folder registered in a nested virtual folder, as VirtualNode builds tree paths.
            Assert.Equal("Pictures", Function.GetFileName(@"<Fav>\<Sub>\Pictures"));
            // The directory of a tree path can itself be a virtual folder path.
            Assert.Equal(@"<Fav>\<Sub>", Function.GetDirectoryName(@"<Fav>\<Sub>\Pictures"));
            Assert.Equal("<Sub>", Function.GetFileName(@"<Fav>\<Sub>"));
            // A top-level virtual folder lies under the root, whose tree path is empty.
            Assert.Equal(string.Empty, Function.GetDirectoryName("<Fav>"));
            // Items on a drive lie under its tree path "C:".
            Assert.Equal("C:", Function.GetDirectoryName(@"C:\a.jpg"));
            // A path inside a zip is split like a folder path.
            Assert.Equal(@"C:\a.zip\img", Function.GetDirectoryName(@"C:\a.zip\img\x.png"));
            // No focused item: the display window asks for the name of a null path.
            Assert.Null(Function.GetFileName(null));
            // Both return null, not an empty string, for a null path.
            Assert.Null(Function.GetDirectoryName(null));
        }
    }
}
