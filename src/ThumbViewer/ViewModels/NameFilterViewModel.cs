/*
 * Filters items by a search pattern, as plain text or as a regular expression, applied to the
 * name, extension, full name or kind. It keeps a history of recent patterns in user settings.
 * ErrorMessage checks the regex live while it is edited, and Apply rejects a bad pattern, builds
 * the Regex and updates the history. IsFiltered then matches with that Regex or, without one, by
 * plain substring search.
 */
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Text.RegularExpressions;
using Common;
using ThumbViewer.Models;
using Reactive.Bindings;
using System.Reactive.Linq;
using Newtonsoft.Json;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 名前フィルターの ViewModel 。
	/// </summary>
	internal class NameFilterViewModel : FilterBase
	{
		/// <summary>
		/// Built by Apply and cleared by Reset; null means plain text matching. Its case option is
		/// fixed when it is built, so a CaseTreat change takes effect only at the next Apply.
		/// </summary>
		private Regex regex;

		public static Array CaseTreatList { get; } = Enum.GetValues(typeof(CaseTreats));
		public static Array TargetList { get; } = Enum.GetValues(typeof(TargetParts));
		/// <summary>
		/// Shared by all instances. It is filled from user settings when the type is first used if
		/// loading succeeds, and saved back by each Apply with a non-empty pattern.
		/// </summary>
		public static ObservableCollection<string> History { get; } = new ObservableCollection<string>();

		public ReactivePropertySlim<string> SearchStr { get; } = new ReactivePropertySlim<string>();
		public ReactivePropertySlim<bool> UseRegex { get; } = new ReactivePropertySlim<bool>();
		public ReactivePropertySlim<CaseTreats> CaseTreat { get; } = new ReactivePropertySlim<CaseTreats>(CaseTreats.無視する);
		public ReactivePropertySlim<TargetParts> Target { get; } = new ReactivePropertySlim<TargetParts>(TargetParts.名前);
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<string> ErrorMessage { get; }

		static NameFilterViewModel()
		{
			if(Setting.User.TryLoadArray("フィルター_Name", out string[] tmp)) {
				foreach(var item in tmp) {
					History.Add(item);
				}
			}
		}

		public NameFilterViewModel()
			: base()
		{
			Kind = FilterKinds.ファイル名;
			ErrorMessage = SearchStr.CombineLatest(UseRegex, (x, b) => {
				// Only a non-empty pattern with UseRegex on is checked. Constructing the Regex
				// serves as a probe, and its exception text becomes the message; an empty message
				// means no error.
				if(b == false || string.IsNullOrEmpty(x)) { return string.Empty; }
				try {
					new Regex(x);
				} catch(Exception e) {
					return e.Message;
				}
				return string.Empty;
			}).ToReadOnlyReactivePropertySlim();
		}

		/// <summary>
		/// フィルタ条件を適用する。
		/// </summary>
		/// <returns>条件に矛盾が無ければ true 。</returns>
		public override bool Apply()
		{
			if(string.IsNullOrEmpty(ErrorMessage.Value) == false) {
				Function.Information($"{Kind}：検索パターンにエラーがあります。");
				return false;
			}
			if(UseRegex.Value && string.IsNullOrEmpty(SearchStr.Value) == false) {
				try {
					regex = new Regex(SearchStr.Value
						, (CaseTreat.Value == CaseTreats.区別する) ? RegexOptions.None : RegexOptions.IgnoreCase);
				} catch(Exception e) {
					Function.DisplayException("フィルタの正規表現が不正です。", e, -1);
					return false;
				}
			} else {
				regex = null;
			}

			if(string.IsNullOrEmpty(SearchStr.Value) == false) {
				// Most recent first: a new pattern goes to the front and an existing one moves
				// there, so applying c to [a, b, c] gives [c, a, b]. Once the list passes 20
				// entries, the last one is dropped.
				var index = History.IndexOf(SearchStr.Value);
				if(index < 0) {
					History.Insert(0, SearchStr.Value);
				} else if(0 < index) {
					History.Move(index, 0);
				}
				if(20 < History.Count) { History.RemoveAt(History.Count - 1); }
				Setting.User.StoreArray("フィルター_Name", History.ToArray());
			}
			return true;
		}

		public void Reset()
		{
			// UseRegex is left as it is.
			regex = null;
			SearchStr.Value = string.Empty;
			Target.Value = TargetParts.名前;
			CaseTreat.Value = CaseTreats.無視する;
		}

		/// <summary>
		/// 指定されたアイテムがフィルタリング対象かどうかを判定する。
		/// </summary>
		/// <param name="item">フィルタリング検査対象アイテム。</param>
		/// <returns>フィルタリング対象なら true 、そうでもなければ false なお、次の場合も trueを返す。
		/// ・名前フィルタが正規表現ではなく、SearchStr が空文字列。</returns>
		public override bool IsFiltered(ItemModel item)
		{
			// Starts true, so an empty plain pattern, or a Target value that no case handles, lets
			// every item pass.
			var result = true;
			if(regex != null) {
				// 正規表現でフィルターリング。
				switch(Target.Value) {
					case TargetParts.名前:
						result = regex.IsMatch(item.Name);
						break;

					case TargetParts.拡張子:
						// Folders never pass when the extension is the target, in both modes.
						if(item.IsFolder) { return false; }
						result = regex.IsMatch(item.Ext);
						break;

					case TargetParts.全体:
						result = regex.IsMatch(item.FullName);
						break;

					case TargetParts.種類:
						result = regex.IsMatch(item.FileKind);
						break;
				}
			} else {
				// 単純文字列でフィルタリング。
				if(string.IsNullOrEmpty(SearchStr.Value) == false) {
					switch(Target.Value) {
						case TargetParts.名前:
							if(CaseTreat.Value == CaseTreats.無視する) {
								// Plain mode reads SearchStr and CaseTreat at call time. Ignoring
								// case uses an ordinal case-insensitive search, while respecting
								// case uses Contains.
								result = (0 <= item.Name.IndexOf(SearchStr.Value, StringComparison.OrdinalIgnoreCase));
							} else {
								result = item.Name.Contains(SearchStr.Value);
							}
							break;

						case TargetParts.拡張子:
							if(item.IsFolder) { return false; }
							if(CaseTreat.Value == CaseTreats.無視する) {
								result = (0 <= item.Ext.IndexOf(SearchStr.Value, StringComparison.OrdinalIgnoreCase));
							} else {
								result = item.Ext.Contains(SearchStr.Value);
							}
							break;

						case TargetParts.全体:
							if(CaseTreat.Value == CaseTreats.無視する) {
								result = (0 <= item.FullName.IndexOf(SearchStr.Value, StringComparison.OrdinalIgnoreCase));
							} else {
								result = item.FullName.Contains(SearchStr.Value);
							}
							break;

						case TargetParts.種類:
							if(CaseTreat.Value == CaseTreats.無視する) {
								result = (0 <= item.FileKind.IndexOf(SearchStr.Value, StringComparison.OrdinalIgnoreCase));
							} else {
								result = item.FileKind.Contains(SearchStr.Value);
							}
							break;
					}
				}
			}
			return result;
		}
	}
}
