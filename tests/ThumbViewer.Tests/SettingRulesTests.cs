/*
 * Checks setting rules from ThumbViewer.ViewModels. DateFilterModel parses and prints a fixed
 * year/month/day hour:minute:second layout, adds its hour field to the time, and reports failure
 * for a date that does not parse. FileSizeFilterModel shifts its size by ten bits per unit step,
 * caps overflowing pebibyte sizes, and passes negatives through. The embedded default settings
 * must name only defined key actions, and every dialog action except one must be reachable from a
 * key.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using Newtonsoft.Json.Linq;
using ThumbViewer.ViewModels;
using Xunit;

namespace ThumbViewer.Tests
{
    public class SettingRulesTests
    {
        [Fact]
        public void DateFilterParsesItsLayoutAndAddsTheTime()
        {
            var culture = CultureInfo.CurrentCulture;
            // The invariant culture keeps parsing and formatting independent of the machine; the
            // finally restores the caller's culture even when an assert fails.
            CultureInfo.CurrentCulture = CultureInfo.InvariantCulture;
            try
            {
                var date = new DateFilterModel("2024/03/05 09:08:07");
                Assert.Equal("2024/03/05 09:08:07", date.ToString());
                Assert.True(date.ToDateTime(out var dt));
                Assert.Equal(new DateTime(2024, 3, 5, 9, 8, 7), dt);

                // Hours past 23 roll over into the next day.
                date.Hour.Value = 25;
                Assert.True(date.ToDateTime(out dt));
                Assert.Equal(new DateTime(2024, 3, 6, 1, 8, 7), dt);

                // Text in another layout keeps the defaults; a date that does not parse fails.
                Assert.Equal("2000/01/01 00:00:00", new DateFilterModel("5 March 2024").ToString());
                // Month 13 cannot parse, so ToDateTime returns false instead of throwing.
                date.DateString.Value = "2024/13/01";
                Assert.False(date.ToDateTime(out _));
            }
            finally
            {
                CultureInfo.CurrentCulture = culture;
            }
        }

        [Fact]
        public void FileSizeFilterShiftsByUnitAndCapsPebibytes()
        {
            var size = new FileSizeFilterModel();
            size.Size.Value = 3;
            // With only the size set, the default unit shifts by 10: 3 becomes 3072.
            Assert.Equal(3L << 10, size.Value());
            size.Prefix.Value = BinaryPrefix.MiByte;
            Assert.Equal(3L << 20, size.Value());
            size.Prefix.Value = BinaryPrefix.Byte;
            Assert.Equal(3L, size.Value());

            size.Prefix.Value = BinaryPrefix.PiByte;
            size.Size.Value = 8191;
            // 8191 is below 2^13, so shifting by 50 stays under 2^63 and fits in a long.
            Assert.Equal(8191L << 50, size.Value());
            size.Size.Value = 8192;
            // 8192 << 50 would reach 2^63 and overflow, so the value is capped at long.MaxValue.
            Assert.Equal(long.MaxValue, size.Value());

            size.Size.Value = -1;
            // A negative size comes back unchanged, without any shift.
            Assert.Equal(-1L, size.Value());
        }

        [Fact]
        public void DefaultSettingNamesOnlyExistingActions()
        {
            JObject json;
            // The defaults are read from the resource embedded in the assembly that holds Setting,
            // the same data the program ships with.
            using (var stream = typeof(Setting).Assembly.GetManifestResourceStream("ThumbViewer.DefaultSetting"))
            using (var reader = new StreamReader(stream))
            {
                json = JObject.Parse(reader.ReadToEnd());
            }

            // File actions come from the Act field of the file shortcuts and the Item2 field of
            // the toolbar menu entries.
            var file = json["FileShortcutOption"]["ShortcutList"].Select(x => (string)x["Act"])
                .Concat(json["ToolbarOption"]["MenuList"].Select(x => (string)x["Item2"])).ToArray();
            var display = json["DisplayShortcutOption"]["ShortcutList"].Select(x => (string)x["Act"]).ToArray();
            Assert.NotEmpty(file);
            Assert.NotEmpty(display);
            // Enum.IsDefined with a string matches member names exactly, and the failing name is
            // passed as the assert message.
            Assert.All(file, x => Assert.True(Enum.IsDefined(typeof(FileKeyAction), x), x));
            Assert.All(display, x => Assert.True(Enum.IsDefined(typeof(DisplayKeyAction), x), x));

            // Every dialog can be reached from a key.
            var dialogs = Enum.GetNames(typeof(FileKeyAction)).Where(x => x.EndsWith("ダイアログ") && x != nameof(FileKeyAction.設定ダイアログ));
            Assert.All(dialogs, x => Assert.Contains(x, file));
        }
    }
}
