using System;
using Common;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// Turns a tag's data into display text: values holds each element as a number (empty for ASCII,
	/// the quotient for a RATIONAL), data the bytes as stored. Null means the plain value is shown.
	/// </summary>
	internal delegate string ParseFunc(double[] values, byte[] data, bool bigEndian);

	/// <summary>
	/// Describes one known tag: its numeric ID, its names, and the function that turns its raw data
	/// into display text.
	/// </summary>
	internal class TagDefine
	{
		public uint	ID { get; set; }
		public string Name { get; set; }
		public string JpnName { get; set; }

		public ParseFunc Parse;
	}

	/// <summary>
	/// One display row of the metadata list; every text field starts empty so bindings never see
	/// null.
	/// </summary>
	internal class ExifItem : DisposableBase
	{
		public string ID { get; set; }  = string.Empty;
		public string Name { get; set; }  = string.Empty;
		public string JpnName { get; set; }  = string.Empty;
		public string Type { get; set; }  = string.Empty;
		public string Value { get; set; }  = string.Empty;
		public string RawValue { get; set; }  = string.Empty;
		/// <summary>
		/// Marks alternating rows, for example to shade them.
		/// </summary>
		public bool IsOdd { get; set; }  = false;
	}
}
