/*
 * Holds one file size bound as a count, a binary prefix and a Valid switch. Value converts the
 * bound to bytes, and CopyTo copies all three settings into another bound.
 */
using System;
using Common;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	internal class FileSizeFilterModel : DisposableBase
	{
		public static Array BinaryPrefixList { get; } = Enum.GetValues(typeof(BinaryPrefix));

		public Reactive.Bindings.ReactivePropertySlim<bool> Valid { get; } = new Reactive.Bindings.ReactivePropertySlim<bool>(true);
		public Reactive.Bindings.ReactivePropertySlim<int> Size { get; } = new Reactive.Bindings.ReactivePropertySlim<int>();
		public Reactive.Bindings.ReactivePropertySlim<BinaryPrefix> Prefix { get; } =
			new Reactive.Bindings.ReactivePropertySlim<BinaryPrefix>(BinaryPrefix.KiByte);

		public FileSizeFilterModel()
			: base()
		{
		}

		public void CopyTo(FileSizeFilterModel dst)
		{
			dst.Valid.Value = Valid.Value;
			dst.Size.Value = Size.Value;
			dst.Prefix.Value = Prefix.Value;
		}

		/// <summary>
		/// 指定された単位でのファイルのサイズを返す。
		/// 負値：無効
		/// ∞：最大値
		/// </summary>
		/// <returns>指定された単位でのファイルのサイズ。</returns>
		public long Value()
		{
			if(Size.Value < 0) {
				return -1;
			}
			if((Prefix.Value == BinaryPrefix.PiByte) && (8192 <= Size.Value)) {
				return long.MaxValue;
			}
			// Each prefix step multiplies by 1024 through a 10-bit shift. For example, a prefix
			// whose numeric value is 2 turns Size 3 into 3 << 20 = 3145728.
			return (long)Size.Value << ((int)Prefix.Value * 10);
		}
	}
}
