/*
 * Filters items by creation or modification timestamp within an inclusive range. Apply turns the
 * Min and Max bounds into text, using fixed sentinel texts for unused bounds, and rejects a lower
 * bound after the upper. IsFiltered compares the item text chosen by DateKind against that stored
 * text, so Apply must run first.
 */
using System;
using Common;
using ThumbViewer.Models;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// タイムスタンプのフィルターリング。
	/// </summary>
	internal class DateFilterViewModel : FilterBase
	{
		private string min_str;
		private string max_str;

		public static Array DateKindList { get; } = Enum.GetValues(typeof(DateKinds));

		public DateFilterModel Min { get; }
		public DateFilterModel Max { get; }
		public ReactivePropertySlim<DateKinds> DateKind { get; } = new ReactivePropertySlim<DateKinds>(DateKinds.作成日時);

		public DateFilterViewModel()
			: base()
		{
			Kind = FilterKinds.日時;
			// By default the range runs from the start of the current year to midnight starting
			// tomorrow, so items from today fall inside. Tomorrow's own year, month and day carry
			// over month and year ends.
			var tomorrow = DateTime.Today.AddDays(1.0);
			Min = new DateFilterModel($"{DateTime.Today.Year}/01/01 00:00:00");
			Max = new DateFilterModel($"{tomorrow.Year}/{tomorrow.Month:D2}/{tomorrow.Day:D2} 00:00:00");
		}

		public override bool Apply()
		{
			min_str = Min.Valid.Value ? Min.ToString() : "0000/00/00 00:00:00";
			max_str = Max.Valid.Value ? Max.ToString() : "9999/99/99 99:99:99";
			if(0 < min_str.CompareTo(max_str)) {
				Function.Information($"{Kind}：上限は下限以後で指定して下さい。");
				return false;
			}
			return true;
		}

		/// <summary>
		/// 指定されたアイテムがフィルタリングされる対象かどうかを判定する。
		/// </summary>
		/// <param name="item">判定対象。</param>
		/// <returns>フィルタリング対象なら true 。</returns>
		public override bool IsFiltered(ItemModel item)
		{
			var date = (DateKind.Value == DateKinds.作成日時) ? item.DateCreatedString : item.DateModifiedString;
			if(date.CompareTo(min_str) < 0) { return false; }
			if(0 < date.CompareTo(max_str)) { return false; }
			return true;
		}
	}
}
