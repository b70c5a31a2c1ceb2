/*
 * Filters files by size between two bounds. Apply turns the bounds into byte counts, using 0 and
 * long.MaxValue for unused ones, and rejects a maximum below the minimum. IsFiltered compares each
 * file inclusively against those stored counts, so Apply must run first.
 */
using Common;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// ファイルサイズのフィルターリング。
	/// </summary>
	internal class FileSizeFilterViewModel : FilterBase
	{
		private long min;
		private long max;

		public FileSizeFilterModel Min { get; } = new FileSizeFilterModel();
		public FileSizeFilterModel Max { get; } = new FileSizeFilterModel();

		public FileSizeFilterViewModel()
			: base()
		{
			Kind = FilterKinds.ファイルサイズ;
		}

		public override bool Apply()
		{
			min = Min.Valid.Value ? Min.Value() : 0;
			max = Max.Valid.Value ? Max.Value() : long.MaxValue;
			if(max < min) {
				Function.Information($"{Kind}：最大サイズは最小サイズ以下で指定して下さい。");
				return false;
			}
			return true;
		}

		/// <summary>
		/// 指定されたアイテムがフィルタリングされる対象かどうかを判定する。
		/// </summary>
		/// <param name="item">判定対象。</param>
		/// <returns>フィルタリング対象なら true 。フォルダは false 。</returns>
		public override bool IsFiltered(ItemModel item)
		{
			// Folders never pass this filter.
			if(item.IsFolder) { return false; }
			var size = item.Size;
			if(size < min) { return false; }
			if(max < size) { return false; }
			return true;
		}
	}
}
