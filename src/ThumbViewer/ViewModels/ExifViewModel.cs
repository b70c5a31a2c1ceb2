/*
 * Reads the Exif metadata of one image and lists it as rows, one group per IFD, for the Exif
 * window. SetExif opens the file or archive entry and hands the stream to Parse. For a JPEG, Parse
 * first walks the segments to the APP1 "Exif" block; it then reads the TIFF header, IFD0, the IFDs
 * that IFD0's pointer tags lead to, and IFD1. Each entry is decoded into numbers and into raw and
 * plain strings. The tag tables give each known tag its names and an optional ParseFunc that turns
 * the numbers or bytes into a display value. Tags is replaced only after parsing has ended, and
 * TagRefleshed fires once per call.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using Common;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// The rows of one IFD: one tab of the Exif window.
	/// </summary>
	internal class ExifGroup
	{
		public string Name { get; }
		/// <summary>
		/// Filled by ReadIfd in entry order. A group whose IFD has no entries is never added to
		/// Tags.
		/// </summary>
		public List<ExifItem> Items { get; } = new List<ExifItem>();

		public ExifGroup(string name)
		{
			Name = name;
		}
	}

	/// <summary>
	/// Exif情報ウィンドウ。フォーカス中の画像の Exif を IFD ごとに一覧にする。
	/// </summary>
	internal class ExifViewModel : DisposableBase
	{
		/// <summary>
		/// Only IFDs with rows are listed, in the order IFD0, Exif, GPS, Interoperability, IFD1.
		/// </summary>
		public ObservableCollection<ExifGroup> Tags { get; } = new ObservableCollection<ExifGroup>();

		/// <summary>
		/// タグが更新された。
		/// </summary>
		public event Action TagRefleshed;

		/// <summary>
		/// 指定パスの画像の Exif を読み込む。null なら空にする。
		/// </summary>
		public void SetExif(string path, string archiveRoot)
		{
			// Rows are collected apart from Tags, so the window never shows a half-read file and
			// the old rows stay until the new ones are ready.
			var groups = new List<ExifGroup>();
			if (path != null)
			{
				try
				{
					// archiveRoot lets path name an entry inside an archive, as the archive tests
					// open "a.zip\top.txt" with the zip as root.
					using (var stream = Function.OpenStream(path, archiveRoot))
					{
						// A null stream leaves groups empty, so the window is simply cleared.
						if (stream != null) Parse(stream, groups);
					}
				}
				catch (Exception)
				{
					// A broken file shows nothing, not the part read before the fault.
					groups.Clear();
				}
			}
			Clear();
			foreach (var group in groups) Tags.Add(group);
			// Fires once on every call, also for a null path, a file without Exif and a broken
			// file (the Exif tests count exactly one refresh in each case).
			TagRefleshed?.Invoke();
		}

		/// <summary>
		/// 一覧を空にする。
		/// </summary>
		public void Clear()
		{
			// Each old row is disposed before the collection drops it.
			foreach (var item in Tags.SelectMany(x => x.Items)) item.Dispose();
			Tags.Clear();
		}

		//-------------------------------------------
		// - 解析
		//-------------------------------------------
		#region

		/// <summary>
		/// Type names and element sizes, indexed by the TIFF type number.
		/// </summary>
		static readonly string[] TypeNames = { null, "BYTE", "ASCII", "SHORT", "LONG", "RATIONAL", "SBYTE", "UNDEFINED", "SSHORT", "SLONG", "SRATIONAL", "FLOAT", "DOUBLE" };
		/// <summary>
		/// Runs parallel to TypeNames. For example, type 5 (RATIONAL) is 8 bytes, a LONG numerator
		/// and a LONG denominator; an unknown type number gets size 0.
		/// </summary>
		static readonly int[] TypeSizes = { 0, 1, 1, 2, 4, 8, 1, 1, 2, 4, 8, 4, 8 };

		/// <summary>
		/// Longer values are cut in the list after this many elements.
		/// </summary>
		const int MaxElements = 64;

		/// <summary>
		/// Reads the TIFF structure of a JPEG's APP1 "Exif" segment or of a TIFF file. Anything
		/// outside the block or the file throws.
		/// </summary>
		static void Parse(Stream stream, List<ExifGroup> groups)
		{
			if (!stream.CanSeek)
			{
				// An archive entry cannot seek, and the IFDs point back and forth.
				var copy = new MemoryStream();
				// No rewind is needed, because Read sets Position before every read.
				stream.CopyTo(copy);
				stream = copy;
			}
			// Set from the "MM"/"II" byte-order mark of the TIFF header and used by U and by the
			// Comment formatter.
			bool big = false;
			// Stream position of the TIFF header: 0 for a TIFF file, or the first byte after
			// "Exif\0\0" in a JPEG.
			long origin = 0;
			// End of the readable block. For a JPEG it shrinks to the end of the APP1 segment, so
			// an offset can never reach the image data.
			long limit = stream.Length;
			// Pointer tag to IFD offset, filled while MainTags IFDs are read and consulted only
			// after IFD0 and the Exif IFD are done.
			var pointers = new Dictionary<uint, uint>();

			// Offsets count from the TIFF header.
			byte[] Read(long offset, long count)
			{
				// The check is relative to origin: with origin 21 and limit 127, at most offset +
				// count = 106 is allowed; anything past it throws.
				if (offset < 0 || offset + count > limit - origin) throw new EndOfStreamException();
				var buffer = new byte[count];
				stream.Position = origin + offset;
				// Throws as well when the stream itself ends before limit, for example in a
				// truncated file.
				stream.ReadExactly(buffer);
				return buffer;
			}
			ulong U(byte[] b, int pos, int size)
			{
				ulong v = 0;
				// Builds an unsigned value from size bytes in the file's byte order: bytes 01 02
				// give 0x0201 for "II" and 0x0102 for "MM".
				for (int i = 0; i < size; i++) v |= (ulong)b[pos + i] << 8 * (big ? size - 1 - i : i);
				return v;
			}

			// Reads one IFD into a group and returns the offset of the next IFD.
			uint ReadIfd(uint offset, string name, Dictionary<uint, TagDefine> table)
			{
				var group = new ExifGroup(name);
				// Each IFD starts with a 2-byte entry count, followed by count 12-byte entries and
				// a 4-byte offset of the next IFD.
				int count = (int)U(Read(offset, 2), 0, 2);
				var entries = Read(offset + 2L, count * 12 + 4);
				for (int e = 0; e < count * 12; e += 12)
				{
					uint tag = (uint)U(entries, e, 2);
					uint type = (uint)U(entries, e + 2, 2);
					uint n = (uint)U(entries, e + 4, 4);
					// An unknown type has size 0, so total is 0, no bytes are read and both
					// strings come out empty.
					int size = type < TypeSizes.Length ? TypeSizes[type] : 0;
					long total = (long)size * n;
					// A value of up to 4 bytes sits in the entry's offset field itself. A SHORT
					// with count 1 takes total 2, the bytes e+8 and e+9. Longer values are read at
					// the offset given there.
					var data = total <= 4 ? entries[(e + 8)..(e + 8 + (int)total)] : Read((uint)U(entries, e + 8, 4), total);

					// ASCII gets no numbers, so its formatters work on data. Otherwise m is the
					// element count, e.g. 16 bytes of RATIONAL give 2.
					int m = type == 2 ? 0 : (int)(total / Math.Max(size, 1));
					bool rational = type == 5 || type == 10;
					// half is the byte offset within the 8-byte element: 0 for the numerator, 4
					// for the denominator. For SRATIONAL the cast to int keeps the sign.
					double Half(int k, int half) => type == 10 ? (int)U(data, k * 8 + half, 4) : U(data, k * 8 + half, 4);
					var values = new double[m];
					for (int k = 0; k < m; k++)
					{
						values[k] = type switch
						{
							5 or 10 => Half(k, 4) == 0 ? 0 : Half(k, 0) / Half(k, 4),
							6 => (sbyte)data[k],
							8 => (short)U(data, k * 2, 2),
							9 => (int)U(data, k * 4, 4),
							11 => BitConverter.Int32BitsToSingle((int)U(data, k * 4, 4)),
							12 => BitConverter.Int64BitsToDouble((long)U(data, k * 8, 8)),
							_ => U(data, k * size, size),
						};
					}
					// Joins at most MaxElements items with spaces and marks a cut with " …".
					string Join(Func<int, string> f) => string.Join(" ", Enumerable.Range(0, Math.Min(m, MaxElements)).Select(f)) + (m > MaxElements ? " …" : "");
					// raw shows bytes as hex, rationals as "n/d" and everything else as numbers.
					// For ExposureTime 1/125, raw is "1/125" while values[0] is 0.008.
					string raw = type == 2 ? Text(data)
						: size == 1 ? Join(k => data[k].ToString("X2"))
						: rational ? Join(k => $"{Half(k, 0)}/{Half(k, 4)}")
						: Join(k => Number(values[k]));
					// plain shows rationals as decimals, but ASCII and UNDEFINED keep their raw
					// text or hex.
					string plain = type == 2 || type == 7 ? raw : Join(k => Number(values[k]));

					// An unknown tag leaves def null, and its row has empty names and the plain
					// value, as tag 0xC000 in the Exif tests.
					table.TryGetValue(tag, out var def);
					group.Items.Add(new ExifItem
					{
						ID = $"0x{tag:X4}",
						Name = def?.Name ?? string.Empty,
						JpnName = def?.JpnName ?? string.Empty,
						Type = type < TypeNames.Length && TypeNames[type] != null ? TypeNames[type] : type.ToString(),
						Value = def?.Parse?.Invoke(values, data, big) ?? plain,
						RawValue = raw,
						IsOdd = group.Items.Count % 2 == 1,
					});
					// The Exif IFD is read with MainTags too, so the Interoperability pointer it
					// holds is recorded before that lookup. A pointer tag of any other count is
					// only listed.
					if (table == MainTags && (tag == 0x8769 || tag == 0x8825 || tag == 0xA005) && m == 1)
					{
						pointers[tag] = (uint)values[0];
					}
				}
				if (group.Items.Count != 0) groups.Add(group);
				// The Exif, GPS and Interoperability IFDs also return this offset, but only IFD0's
				// is used.
				return (uint)U(entries, count * 12, 4);
			}

			var head = Read(0, 2);
			if (head[0] == 0xFF && head[1] == 0xD8)
			{
				// JPEG: the segments are walked up to the image data (SOS) for APP1 "Exif\0\0".
				for (long pos = 2; ; pos += 2 + (head[2] << 8 | head[3]))
				{
					// In the test JPEG, APP0 at 2 with length 7 leads to the next segment at 2 + 2
					// + 7 = 11. The length field counts itself but not the marker.
					head = Read(pos, 4);
					// A non-marker byte, or one of the two markers that end the walk, means the
					// file has no Exif block and yields no rows.
					if (head[0] != 0xFF || head[1] == 0xDA || head[1] == 0xD9) return;
					if (head[1] == 0xE1 && Encoding.ASCII.GetString(Read(pos + 4, 6)) == "Exif\0\0")
					{
						// Marker (2) + length (2) + "Exif\0\0" (6): with APP1 at 11, the TIFF
						// header starts at 21.
						origin = pos + 10;
						limit = pos + 2 + (head[2] << 8 | head[3]);
						break;
					}
				}
			}
			// Relative to origin, so one path serves both the JPEG block and a plain TIFF file.
			var tiff = Read(0, 8);
			if (tiff[0] == 'M' && tiff[1] == 'M') big = true;
			else if (tiff[0] != 'I' || tiff[1] != 'I') return;
			// A wrong byte-order mark or a missing 42 ends the parse with no rows, but without an
			// exception.
			if (U(tiff, 2, 2) != 42) return;

			// IFD0 is always listed first. The lookups that follow give the order Exif, GPS,
			// Interoperability, IFD1.
			uint next = ReadIfd((uint)U(tiff, 4, 4), "IFD0", MainTags);
			if (pointers.TryGetValue(0x8769, out var p)) ReadIfd(p, "Exif", MainTags);
			if (pointers.TryGetValue(0x8825, out p)) ReadIfd(p, "GPS", GpsTags);
			if (pointers.TryGetValue(0xA005, out p)) ReadIfd(p, "Interoperability", InteropTags);
			// An offset of 0 means there is no IFD1 (thumbnail IFD).
			if (next != 0) ReadIfd(next, "IFD1", MainTags);
		}

		/// <summary>
		/// Up to six decimals and never a culture-dependent separator: 0.008 gives "0.008", 1/3
		/// gives "0.333333".
		/// </summary>
		static string Number(double v) => v.ToString("0.######", CultureInfo.InvariantCulture);

		/// <summary>
		/// ASCII data up to its first NUL (UTF-8 is accepted too).
		/// </summary>
		static string Text(byte[] data)
		{
			var s = Encoding.UTF8.GetString(data);
			int end = s.IndexOf('\0');
			// Bytes after the first NUL are dropped: "Maker\0" gives "Maker".
			return end < 0 ? s : s.Substring(0, end);
		}

		#endregion

		//-------------------------------------------
		// - 表示形式
		//-------------------------------------------
		#region

		/// <summary>
		/// "値=表示,…" の対応表。先頭の値(ASCII ならその文字列)を表示にする。
		/// </summary>
		static ParseFunc Table(string pairs)
		{
			// Keys are compared as strings, so numeric keys must be written the way Number prints
			// them ("6", not "06").
			var map = pairs.Split(',').Select(x => x.Split('=')).ToDictionary(x => x[0], x => x[1]);
			// Numeric tags look up their first value. ASCII tags have no values and look up their
			// text: a GPSLatitudeRef of "N\0" gives 北緯. No match gives null, and the row falls
			// back to its plain value.
			return (v, d, b) => map.TryGetValue(v.Length != 0 ? Number(v[0]) : Text(d), out var s) ? s : null;
		}

		/// <summary>
		/// Rounds to two decimals: a FocalLength of 50/1 gives "50mm".
		/// </summary>
		static ParseFunc Unit(string unit) => (v, d, b) => v.Length == 1 ? Number(Math.Round(v[0], 2)) + unit : null;

		/// <summary>
		/// Values below one second become a fraction, 0.008 → "1/125秒"; others stay decimal, 2.5 →
		/// "2.5秒", 0 → "0秒".
		/// </summary>
		static readonly ParseFunc Seconds = (v, d, b) => v.Length != 1 ? null
			: v[0] > 0 && v[0] < 1 ? $"1/{Number(Math.Round(1 / v[0], 1))}秒" : $"{Number(Math.Round(v[0], 1))}秒";

		static readonly ParseFunc FNumber = (v, d, b) => v.Length == 1 ? "F" + Number(Math.Round(v[0], 1)) : null;

		/// <summary>
		/// APEX values: Tv = -log2(seconds), Av = 2 log2(F).
		/// </summary>
		static readonly ParseFunc ApexSeconds = (v, d, b) => v.Length == 1 ? Seconds(new[] { Math.Pow(2, -v[0]) }, d, b) : null;
		/// <summary>
		/// Av = 4 gives 2^(4/2) = 2, so "F2"; the result goes through FNumber's rounding.
		/// </summary>
		static readonly ParseFunc ApexFNumber = (v, d, b) => v.Length == 1 ? FNumber(new[] { Math.Pow(2, v[0] / 2) }, d, b) : null;

		/// <summary>
		/// 0.333 gives "+0.33EV", -1 gives "-1.0EV" and 0 gives "0EV".
		/// </summary>
		static readonly ParseFunc Bias = (v, d, b) => v.Length == 1 ? v[0].ToString("+0.0#;-0.0#;0", CultureInfo.InvariantCulture) + "EV" : null;

		/// <summary>
		/// "2019:05:01 12:34:56" → "2019/05/01 12:34:56"
		/// </summary>
		static readonly ParseFunc Date = (v, d, b) =>
		{
			var s = Text(d);
			// Only the two date colons are replaced; the time part is kept as it is. Text shorter
			// than ten characters gives null.
			return s.Length >= 10 && s[4] == ':' && s[7] == ':' ? s.Substring(0, 4) + "/" + s.Substring(5, 2) + "/" + s.Substring(8) : null;
		};

		/// <summary>
		/// "0230" → "2.30"
		/// </summary>
		static readonly ParseFunc Version = (v, d, b) =>
		{
			var s = Text(d);
			// Anything but four digits gives null, and the row shows the plain hex bytes.
			return s.Length == 4 && s.All(char.IsDigit) ? int.Parse(s.Substring(0, 2)) + "." + s.Substring(2) : null;
		};

		/// <summary>
		/// Bytes 1 to 6 are named and other bytes add nothing: 1 2 3 0 gives "YCbCr". Because it
		/// always returns a string, the plain value is never used for this tag.
		/// </summary>
		static readonly ParseFunc Components = (v, d, b) =>
			string.Concat(d.Select(x => x >= 1 && x <= 6 ? new[] { "Y", "Cb", "Cr", "R", "G", "B" }[x - 1] : ""));

		/// <summary>
		/// UserComment and the GPS names: an 8-byte character code, then the text.
		/// </summary>
		static readonly ParseFunc Comment = (v, d, b) =>
		{
			// Too short for the code field means null, and the row keeps the plain hex.
			if (d.Length < 8) return null;
			var body = d[8..];
			switch (Encoding.ASCII.GetString(d, 0, 8).TrimEnd('\0', ' '))
			{
				// UTF-16 is read in the file's byte order, which the third formatter argument
				// carries.
				case "UNICODE": return (b ? Encoding.BigEndianUnicode : Encoding.Unicode).GetString(body).TrimEnd('\0', ' ');
				// JIS X 0208 codes, read as ISO-2022-JP after the escape to JIS X 0208.
				case "JIS": return CodePagesEncodingProvider.Instance.GetEncoding(50220).GetString(new byte[] { 0x1B, 0x24, 0x42 }.Concat(body).ToArray()).TrimEnd('\0', ' ');
				// ASCII, an undefined code and any other code are all read as UTF-8.
				default: return Encoding.UTF8.GetString(body).TrimEnd('\0', ' ');
			}
		};

		static readonly ParseFunc Flash = (v, d, b) =>
		{
			if (v.Length != 1) return null;
			// Bit 0 is "fired", bits 1–2 are the return light, bits 3–4 the mode, bit 5 "no flash
			// function" and bit 6 red-eye reduction. For example, 0x19 gives 発光 and mode 3, so
			// "発光、オート".
			int f = (int)v[0];
			var parts = new[]
			{
				(f & 1) != 0 ? "発光" : "発光せず",
				new[] { null, null, "リターン光検出なし", "リターン光検出あり" }[f >> 1 & 3],
				new[] { null, "強制発光", "発光禁止", "オート" }[f >> 3 & 3],
				(f & 0x20) != 0 ? "フラッシュ機能なし" : null,
				(f & 0x40) != 0 ? "赤目軽減" : null,
			};
			// Null parts are skipped, so unused bit fields add no text.
			return string.Join("、", parts.Where(x => x != null));
		};

		/// <summary>
		/// Degrees, minutes and seconds, with only the seconds rounded: 35, 39, 29.157 gives
		/// 35°39'29.16".
		/// </summary>
		static readonly ParseFunc Degrees = (v, d, b) => v.Length == 3 ? $"{Number(v[0])}°{Number(v[1])}'{Number(Math.Round(v[2], 2))}\"" : null;

		/// <summary>
		/// Hours and minutes are padded to two digits and the seconds keep up to two decimals, e.g.
		/// 9, 5, 3.5 gives "09:05:03.5 UTC".
		/// </summary>
		static readonly ParseFunc Time = (v, d, b) => v.Length == 3 ? $"{v[0]:00}:{v[1]:00}:{v[2].ToString("00.##", CultureInfo.InvariantCulture)} UTC" : null;

		static readonly ParseFunc Dotted = (v, d, b) => string.Join(".", v.Select(Number));

		/// <summary>
		/// Shared by ResolutionUnit and FocalPlaneResolutionUnit, which use the same codes.
		/// </summary>
		static readonly ParseFunc ResolutionUnit = Table("1=なし,2=インチ,3=センチメートル");

		#endregion

		//-------------------------------------------
		// - タグ定義
		//-------------------------------------------
		#region

		static TagDefine T(uint id, string name, string jpnName, ParseFunc parse = null)
		{
			// parse may be null; the row then shows its plain value.
			return new TagDefine { ID = id, Name = name, JpnName = jpnName, Parse = parse };
		}

		/// <summary>
		/// TIFF and Exif tags (IFD0, Exif IFD, IFD1).
		/// </summary>
		static readonly Dictionary<uint, TagDefine> MainTags = new[]
		{
			T(0x0100, "ImageWidth", "画像の幅"),
			T(0x0101, "ImageLength", "画像の高さ"),
			T(0x0102, "BitsPerSample", "画像のビットの深さ"),
			T(0x0103, "Compression", "圧縮の種類", Table("1=非圧縮,5=LZW圧縮,6=JPEG圧縮,7=JPEG圧縮,8=Deflate圧縮,32773=PackBits圧縮")),
			T(0x0106, "PhotometricInterpretation", "画素構成", Table("0=白が0,1=黒が0,2=RGB,3=パレットカラー,5=CMYK,6=YCbCr")),
			T(0x010E, "ImageDescription", "画像タイトル"),
			T(0x010F, "Make", "画像入力機器のメーカー名"),
			T(0x0110, "Model", "画像入力機器のモデル名"),
			T(0x0111, "StripOffsets", "画像データのロケーション"),
			T(0x0112, "Orientation", "画像方向", Table("1=通常,2=左右反転,3=180度回転,4=上下反転,5=左右反転して反時計回りに90度回転,6=時計回りに90度回転,7=左右反転して時計回りに90度回転,8=反時計回りに90度回転")),
			T(0x0115, "SamplesPerPixel", "コンポーネント数"),
			T(0x0116, "RowsPerStrip", "ストリップ中のライン数"),
			T(0x0117, "StripByteCounts", "ストリップのデータ量"),
			T(0x011A, "XResolution", "画像の幅の解像度"),
			T(0x011B, "YResolution", "画像の高さの解像度"),
			T(0x011C, "PlanarConfiguration", "画像データの並び", Table("1=点順次,2=面順次")),
			T(0x0128, "ResolutionUnit", "画像の幅と高さの解像度の単位", ResolutionUnit),
			T(0x012D, "TransferFunction", "再生階調カーブ特性"),
			T(0x0131, "Software", "使用ソフトウェア名"),
			T(0x0132, "DateTime", "ファイル変更日時", Date),
			T(0x013B, "Artist", "作者名"),
			T(0x013E, "WhitePoint", "参照白色点の色度座標値"),
			T(0x013F, "PrimaryChromaticities", "原色の色度座標値"),
			T(0x0201, "JPEGInterchangeFormat", "JPEGのSOIへのオフセット"),
			T(0x0202, "JPEGInterchangeFormatLength", "JPEGデータのバイト数"),
			T(0x0211, "YCbCrCoefficients", "色変換マトリクス係数"),
			T(0x0212, "YCbCrSubSampling", "YCCの画素構成(Cの間引き率)"),
			T(0x0213, "YCbCrPositioning", "YCCの画素構成(YとCの位置)", Table("1=中心,2=一致")),
			T(0x0214, "ReferenceBlackWhite", "参照黒色点値と参照白色点値"),
			T(0x8298, "Copyright", "撮影著作権者/編集著作権者"),
			T(0x8769, "ExifIFDPointer", "Exifタグ"),
			T(0x8825, "GPSInfoIFDPointer", "GPSタグ"),

			T(0x829A, "ExposureTime", "露出時間", Seconds),
			T(0x829D, "FNumber", "Fナンバー", FNumber),
			T(0x8822, "ExposureProgram", "露出プログラム", Table("0=未定義,1=マニュアル,2=ノーマルプログラム,3=絞り優先,4=シャッター優先,5=クリエイティブプログラム,6=アクションプログラム,7=ポートレートモード,8=ランドスケープモード")),
			T(0x8824, "SpectralSensitivity", "スペクトル感度"),
			T(0x8827, "PhotographicSensitivity", "撮影感度"),
			T(0x8828, "OECF", "光電変換関数"),
			T(0x8830, "SensitivityType", "感度種別", Table("0=不明,1=標準出力感度,2=推奨露光指数,3=ISOスピード,4=標準出力感度と推奨露光指数,5=標準出力感度とISOスピード,6=推奨露光指数とISOスピード,7=標準出力感度と推奨露光指数とISOスピード")),
			T(0x8831, "StandardOutputSensitivity", "標準出力感度"),
			T(0x8832, "RecommendedExposureIndex", "推奨露光指数"),
			T(0x8833, "ISOSpeed", "ISOスピード"),
			T(0x8834, "ISOSpeedLatitudeyyy", "ISOスピードラチチュードyyy"),
			T(0x8835, "ISOSpeedLatitudezzz", "ISOスピードラチチュードzzz"),
			T(0x9000, "ExifVersion", "Exifバージョン", Version),
			T(0x9003, "DateTimeOriginal", "原画像データの生成日時", Date),
			T(0x9004, "DateTimeDigitized", "デジタルデータの作成日時", Date),
			T(0x9101, "ComponentsConfiguration", "各コンポーネントの意味", Components),
			T(0x9102, "CompressedBitsPerPixel", "画像圧縮モード"),
			T(0x9201, "ShutterSpeedValue", "シャッタースピード", ApexSeconds),
			T(0x9202, "ApertureValue", "絞り値", ApexFNumber),
			T(0x9203, "BrightnessValue", "輝度値"),
			T(0x9204, "ExposureBiasValue", "露光補正値", Bias),
			T(0x9205, "MaxApertureValue", "レンズ最小F値", ApexFNumber),
			T(0x9206, "SubjectDistance", "被写体距離", Unit("m")),
			T(0x9207, "MeteringMode", "測光方式", Table("0=不明,1=平均,2=中央重点,3=スポット,4=マルチスポット,5=分割測光,6=部分測光,255=その他")),
			T(0x9208, "LightSource", "光源", Table("0=不明,1=昼光,2=蛍光灯,3=タングステン(白熱灯),4=フラッシュ,9=晴天,10=曇天,11=日陰,12=昼光色蛍光灯,13=昼白色蛍光灯,14=白色蛍光灯,15=温白色蛍光灯,16=電球色蛍光灯,17=標準光A,18=標準光B,19=標準光C,20=D55,21=D65,22=D75,23=D50,24=ISOスタジオタングステン,255=その他")),
			T(0x9209, "Flash", "フラッシュ", Flash),
			T(0x920A, "FocalLength", "レンズ焦点距離", Unit("mm")),
			T(0x9214, "SubjectArea", "被写体領域"),
			T(0x927C, "MakerNote", "メーカーノート"),
			T(0x9286, "UserComment", "ユーザーコメント", Comment),
			T(0x9290, "SubSecTime", "日時のサブ秒"),
			T(0x9291, "SubSecTimeOriginal", "原画像データ生成日時のサブ秒"),
			T(0x9292, "SubSecTimeDigitized", "デジタルデータ作成日時のサブ秒"),
			T(0xA000, "FlashpixVersion", "対応フラッシュピックスバージョン", Version),
			T(0xA001, "ColorSpace", "色空間情報", Table("1=sRGB,65535=未調整")),
			T(0xA002, "PixelXDimension", "実効画像幅"),
			T(0xA003, "PixelYDimension", "実効画像高さ"),
			T(0xA004, "RelatedSoundFile", "関連音声ファイル"),
			T(0xA005, "InteroperabilityIFDPointer", "互換性IFDへのポインタ"),
			T(0xA20B, "FlashEnergy", "フラッシュ強度"),
			T(0xA20C, "SpatialFrequencyResponse", "空間周波数応答"),
			T(0xA20E, "FocalPlaneXResolution", "焦点面の幅の解像度"),
			T(0xA20F, "FocalPlaneYResolution", "焦点面の高さの解像度"),
			T(0xA210, "FocalPlaneResolutionUnit", "焦点面解像度単位", ResolutionUnit),
			T(0xA214, "SubjectLocation", "被写体位置"),
			T(0xA215, "ExposureIndex", "露出インデックス"),
			T(0xA217, "SensingMethod", "センサー方式", Table("1=未定義,2=単板カラーセンサー,3=2板カラーセンサー,4=3板カラーセンサー,5=色順次カラーセンサー,7=3線リニアセンサー,8=色順次リニアセンサー")),
			T(0xA300, "FileSource", "ファイルソース", Table("0=その他,1=透過型スキャナ,2=反射型スキャナ,3=デジタルスチルカメラ")),
			T(0xA301, "SceneType", "シーンタイプ", Table("1=直接撮影された画像")),
			T(0xA302, "CFAPattern", "CFAパターン"),
			T(0xA401, "CustomRendered", "個別画像処理", Table("0=通常処理,1=特殊処理")),
			T(0xA402, "ExposureMode", "露出モード", Table("0=露出自動,1=露出マニュアル,2=オートブラケット")),
			T(0xA403, "WhiteBalance", "ホワイトバランス", Table("0=自動,1=マニュアル")),
			T(0xA404, "DigitalZoomRatio", "デジタルズーム倍率"),
			T(0xA405, "FocalLengthIn35mmFilm", "35mm換算レンズ焦点距離", Unit("mm")),
			T(0xA406, "SceneCaptureType", "撮影シーンタイプ", Table("0=標準,1=風景,2=人物,3=夜景")),
			T(0xA407, "GainControl", "ゲイン制御", Table("0=なし,1=弱い増感,2=強い増感,3=弱い減感,4=強い減感")),
			T(0xA408, "Contrast", "撮影コントラスト", Table("0=標準,1=軟調,2=硬調")),
			T(0xA409, "Saturation", "撮影彩度", Table("0=標準,1=低彩度,2=高彩度")),
			T(0xA40A, "Sharpness", "撮影シャープネス", Table("0=標準,1=弱く,2=強く")),
			T(0xA40B, "DeviceSettingDescription", "撮影条件記述情報"),
			T(0xA40C, "SubjectDistanceRange", "被写体距離レンジ", Table("0=不明,1=マクロ,2=近景,3=遠景")),
			T(0xA420, "ImageUniqueID", "画像ユニークID"),
			T(0xA430, "CameraOwnerName", "カメラ所有者名"),
			T(0xA431, "BodySerialNumber", "カメラシリアル番号"),
			T(0xA432, "LensSpecification", "レンズの仕様情報"),
			T(0xA433, "LensMake", "レンズのメーカー名"),
			T(0xA434, "LensModel", "レンズのモデル名"),
			T(0xA435, "LensSerialNumber", "レンズシリアル番号"),
			T(0xA500, "Gamma", "再生ガンマ"),
		}.ToDictionary(x => x.ID);

		/// <summary>
		/// IDs start again at 0 here, so GPS tags need their own table; ToDictionary throws on a
		/// duplicate ID when the class is first used.
		/// </summary>
		static readonly Dictionary<uint, TagDefine> GpsTags = new[]
		{
			T(0x0000, "GPSVersionID", "GPSタグのバージョン", Dotted),
			T(0x0001, "GPSLatitudeRef", "北緯(N)/南緯(S)", Table("N=北緯,S=南緯")),
			T(0x0002, "GPSLatitude", "緯度", Degrees),
			T(0x0003, "GPSLongitudeRef", "東経(E)/西経(W)", Table("E=東経,W=西経")),
			T(0x0004, "GPSLongitude", "経度", Degrees),
			T(0x0005, "GPSAltitudeRef", "高度の基準", Table("0=海抜,1=海面下")),
			T(0x0006, "GPSAltitude", "高度", Unit("m")),
			T(0x0007, "GPSTimeStamp", "GPSの時間(原子時計)", Time),
			T(0x0008, "GPSSatellites", "測位に使用したGPS衛星"),
			T(0x0009, "GPSStatus", "GPS受信機の状態", Table("A=測位中,V=中断")),
			T(0x000A, "GPSMeasureMode", "GPSの測位方法", Table("2=2次元測位,3=3次元測位")),
			T(0x000B, "GPSDOP", "測位の信頼性"),
			T(0x000C, "GPSSpeedRef", "速度の単位", Table("K=km/h,M=マイル/h,N=ノット")),
			T(0x000D, "GPSSpeed", "速度"),
			T(0x000E, "GPSTrackRef", "進行方向の基準", Table("T=真方位,M=磁気方位")),
			T(0x000F, "GPSTrack", "進行方向", Unit("°")),
			T(0x0010, "GPSImgDirectionRef", "撮影した画像の方向の基準", Table("T=真方位,M=磁気方位")),
			T(0x0011, "GPSImgDirection", "撮影した画像の方向", Unit("°")),
			T(0x0012, "GPSMapDatum", "測位に用いた地図データ"),
			T(0x0013, "GPSDestLatitudeRef", "目的地の北緯(N)/南緯(S)", Table("N=北緯,S=南緯")),
			T(0x0014, "GPSDestLatitude", "目的地の緯度", Degrees),
			T(0x0015, "GPSDestLongitudeRef", "目的地の東経(E)/西経(W)", Table("E=東経,W=西経")),
			T(0x0016, "GPSDestLongitude", "目的地の経度", Degrees),
			T(0x0017, "GPSDestBearingRef", "目的地の方角の基準", Table("T=真方位,M=磁気方位")),
			T(0x0018, "GPSDestBearing", "目的地の方角", Unit("°")),
			T(0x0019, "GPSDestDistanceRef", "目的地への距離の単位", Table("K=km,M=マイル,N=海里")),
			T(0x001A, "GPSDestDistance", "目的地への距離"),
			T(0x001B, "GPSProcessingMethod", "測位方式の名称", Comment),
			T(0x001C, "GPSAreaInformation", "測位地点の名称", Comment),
			T(0x001D, "GPSDateStamp", "GPS日付", Date),
			T(0x001E, "GPSDifferential", "GPS補正測位", Table("0=補正なし,1=補正あり")),
			T(0x001F, "GPSHPositioningError", "水平方向測位誤差", Unit("m")),
		}.ToDictionary(x => x.ID);

		/// <summary>
		/// Used only for the IFD that the Interoperability pointer of the Exif IFD leads to.
		/// </summary>
		static readonly Dictionary<uint, TagDefine> InteropTags = new[]
		{
			T(0x0001, "InteroperabilityIndex", "互換性識別子"),
			T(0x0002, "InteroperabilityVersion", "互換性バージョン", Version),
			T(0x1000, "RelatedImageFileFormat", "関連画像ファイルフォーマット"),
			T(0x1001, "RelatedImageWidth", "関連画像の幅"),
			T(0x1002, "RelatedImageLength", "関連画像の高さ"),
		}.ToDictionary(x => x.ID);

		#endregion
	}
}
