/*
 * Filters items by pixel size. The eight reactive properties hold the dialog's check boxes and
 * bounds. Apply turns them into four private limits and checks them, and IsFiltered tests an
 * item's Width and Height against those limits. Apply must run before IsFiltered, because
 * IsFiltered reads only the stored limits. Until then all four are 0, so only a 0 x 0 item passes,
 * and later edits to the properties take effect only at the next Apply.
 */
using Common;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 画像サイズ絞込み条件
	/// </summary>
	internal class ImageSizeFilterViewModel : FilterBase
	{
		/// <summary>最小幅指定の有効/無効</summary>
		public ReactivePropertySlim<bool> MinWidthValid { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>最小高さ指定の有効/無効</summary>
		public ReactivePropertySlim<bool> MinHeightValid { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>最大幅指定の有効/無効</summary>
		public ReactivePropertySlim<bool> MaxWidthValid { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>最大高さ指定の有効/無効</summary>
		public ReactivePropertySlim<bool> MaxHeightValid { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>最小幅</summary>
		public ReactivePropertySlim<int> MinWidth { get; } = new ReactivePropertySlim<int>(0);

		/// <summary>最小高さ</summary>
		public ReactivePropertySlim<int> MinHeight { get; } = new ReactivePropertySlim<int>(0);

		/// <summary>最大幅</summary>
		public ReactivePropertySlim<int> MaxWidth { get; } = new ReactivePropertySlim<int>(0);

		/// <summary>最大高さ</summary>
		public ReactivePropertySlim<int> MaxHeight { get; } = new ReactivePropertySlim<int>(0);

		/// <summary>
		/// 空のインスタンスを生成する。
		/// </summary>
		public ImageSizeFilterViewModel() : base()
		{
			Kind = FilterKinds.画像サイズ;
		}

		// 設定値
		private int min_w, min_h, max_w, max_h;

		/// <summary>
		/// 条件設定する場合の前処理を行う。
		/// </summary>
		/// <returns>条件設定出来るかどうか</returns>
		public override bool Apply()
		{
			// 値
			this.min_w = MinWidthValid.Value ? MinWidth.Value : 0;
			this.min_h = MinHeightValid.Value ? MinHeight.Value : 0;
			// An unchecked maximum becomes int.MaxValue, just as an unchecked minimum becomes 0,
			// so that side excludes nothing.
			this.max_w = MaxWidthValid.Value ? MaxWidth.Value : int.MaxValue;
			this.max_h = MaxHeightValid.Value ? MaxHeight.Value : int.MaxValue;

			// チェック
			if (this.max_w < this.min_w)
			{
				// Equal bounds are accepted, so 640 to 640 keeps only width 640. The message names
				// the filter through Kind.
				Function.Information($"{Kind}：最大幅は最小幅以上で指定して下さい。");
				return false;
			}
			if (max_h < min_h)
			{
				Function.Information($"{Kind}：最大高さは最小高さ以上で指定して下さい。");
				return false;
			}
			return true;
		}

		/// <summary>
		/// 条件を満たしているかどうかを取得する。
		/// </summary>
		/// <param name="item">対象の項目</param>
		/// <returns>条件を満たしているかどうか</returns>
		public override bool IsFiltered(ItemModel item)
		{
			int w = item.Width;
			int h = item.Height;
			// Both bounds are inclusive: with limits 100 to 200, widths 100 and 200 pass and 99 or
			// 201 fail.
			if (w < this.min_w)
			{
				return false;
			}
			if (h < this.min_h)
			{
				return false;
			}
			if (this.max_w < w)
			{
				return false;
			}
			if (this.max_h < h)
			{
				return false;
			}
			return true;
		}
	}
}
