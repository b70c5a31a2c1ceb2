/*
 * Filters items by three file attributes, each a tri-state switch: null ignores the attribute,
 * true requires it and false forbids it. IsFiltered looks for the letters H, R and L in the item's
 * attribute string. Apply has nothing to prepare and always accepts.
 */
using System.Linq;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	internal class AttributeFilterViewModel : FilterBase
	{
		public ReactivePropertySlim<bool?> Hidden { get; } = new ReactivePropertySlim<bool?>();
		public ReactivePropertySlim<bool?> ReadOnly { get; } = new ReactivePropertySlim<bool?>();
		public ReactivePropertySlim<bool?> Link { get; } = new ReactivePropertySlim<bool?>();

		public AttributeFilterViewModel()
		{
			Kind = FilterKinds.属性;
		}

		/// <summary>
		/// フィルタ条件を適用する。
		/// </summary>
		/// <returns>条件に矛盾が無ければ true 。</returns>
		public override bool Apply()
		{
			return true;
		}

		/// <summary>
		/// 指定されたアイテムがフィルタリングされる対象かどうかを判定する。
		/// </summary>
		/// <param name="item">判定対象。</param>
		/// <returns>フィルタリング対象なら true 。</returns>
		public override bool IsFiltered(ItemModel item)
		{
			var attr = item.AttributeString;
			// An item passes only if every set switch agrees with its letter. For example, Hidden
			// true with ReadOnly false keeps an item whose string has H but no R.
			if(Hidden.Value.HasValue) { if(Hidden.Value.Value != attr.Contains('H')) { return false; } }
			if(ReadOnly.Value.HasValue) { if(ReadOnly.Value.Value != attr.Contains('R')) { return false; } }
			if(Link.Value.HasValue) { if(Link.Value.Value != attr.Contains('L')) { return false; } }
			return true;
		}
	}
}
