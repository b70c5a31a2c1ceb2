/*
 * Holds one editable timestamp bound as a date text plus separate hour, minute and second values,
 * with a Valid switch for whether the bound is used. It can be seeded from fixed-layout text,
 * copied from another bound or set from a DateTime. It converts back either to a DateTime or to
 * zero-padded text that DateFilterViewModel compares as strings.
 */
using System;
using System.Globalization;
using System.Text.RegularExpressions;
using Common;

namespace ThumbViewer.ViewModels
{
	internal class DateFilterModel : DisposableBase
	{
		private static readonly Regex date_time_regex =
			new Regex(@"\d{4}/\d{2}/\d{2} \d{2}:\d{2}:\d{2}", RegexOptions.Compiled);

		public Reactive.Bindings.ReactivePropertySlim<bool> Valid { get; } = new Reactive.Bindings.ReactivePropertySlim<bool>(true);
		public Reactive.Bindings.ReactivePropertySlim<string> DateString { get; } = new Reactive.Bindings.ReactivePropertySlim<string>("2000/01/01");
		public Reactive.Bindings.ReactivePropertySlim<int> Hour { get; } = new Reactive.Bindings.ReactivePropertySlim<int>(0);
		public Reactive.Bindings.ReactivePropertySlim<int> Min { get; } = new Reactive.Bindings.ReactivePropertySlim<int>(0);
		public Reactive.Bindings.ReactivePropertySlim<int> Sec { get; } = new Reactive.Bindings.ReactivePropertySlim<int>(0);

		public DateFilterModel(string date_time)
		{
			// Text without the pattern keeps the defaults of 2000/01/01 00:00:00. Matching text is
			// cut at fixed positions: the date is characters 0 to 9, and the hour, minute and
			// second start at 11, 14 and 17.
			if(date_time_regex.IsMatch(date_time) == false) { return; }
			DateString.Value = date_time.Substring(0, 10);
			Hour.Value = int.Parse(date_time.Substring(11, 2));
			Min.Value = int.Parse(date_time.Substring(14, 2));
			Sec.Value = int.Parse(date_time.Substring(17, 2));
		}
		public DateFilterModel(DateFilterModel source)
		{
			Valid.Value = source.Valid.Value;
			DateString.Value = source.DateString.Value;
			Hour.Value = source.Hour.Value;
			Min.Value = source.Min.Value;
			Sec.Value = source.Sec.Value;
		}

		public void SetDate(DateTime date_time)
		{
			DateString.Value = $"{date_time.Year:D4}/{date_time.Month:D2}/{date_time.Day:D2}";
			Hour.Value = date_time.Hour;
			Min.Value = date_time.Minute;
			Sec.Value = date_time.Second;
		}

		public bool ToDateTime(out DateTime date)
		{
			// A DateString that does not parse returns false. Otherwise the time parts are added,
			// and TimeSpan carries any overflow, so Hour 25 lands at 01:00 on the next day.
			if(DateTime.TryParseExact(DateString.Value, "yyyy/MM/dd", null
				, DateTimeStyles.None, out date) == false) {
				return false;
			}
			date = date.Add(new TimeSpan(Hour.Value, Min.Value, Sec.Value));
			return true;
		}

		/// <summary>
		/// フィルタリング用の文字列に変換する。
		/// </summary>
		public override string ToString()
		{
			return string.Format("{0} {1:D2}:{2:D2}:{3:D2}"
				, DateString.Value, Hour.Value, Min.Value, Sec.Value);
		}
	}
}
