/*
 * Holds the main screen's behaviour options as reactive properties: panel visibility, cursor
 * scrolling and auto-expand, the drag guard, item-count warnings, hidden files, name sorting and
 * the number of loading threads. The initializer values apply to any instance built by the empty
 * constructor. The two-argument constructor keeps a defaults snapshot and a startup snapshot, both
 * left out of JSON, and loads the startup one. Reset and Restore push a snapshot back through Set,
 * which assigns Value on the existing property objects, so anything bound to them sees the new
 * values.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// メイン画面動作設定
	/// </summary>
	internal class MainOptionViewModel : DisposableBase
	{
		/// <summary>初期設定値</summary>
		[JsonIgnore]
		private MainOptionViewModel Default;

		/// <summary>起動時の値</summary>
		[JsonIgnore]
		private MainOptionViewModel Startup;

		/// <summary>ブックマークを表示するかどうか</summary>
		public ReactivePropertySlim<bool> ShowBookmark { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>パンくずリストを表示するかどうか</summary>
		public ReactivePropertySlim<bool> ShowBreadCrumb { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>ステータスバーを表示するかどうか</summary>
		public ReactivePropertySlim<bool> ShowStatusBar { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>サムネイルを表示するかどうか</summary>
		public ReactivePropertySlim<bool> ShowThumbnail { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>カーソルスクロールを行うかどうか</summary>
		public ReactivePropertySlim<bool> CanScroll { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>カーソルスクロールの速さ</summary>
		public ReactivePropertySlim<int> ScrollSpeed { get; } = new ReactivePropertySlim<int>(5);

		/// <summary>カーソルによりドラッグ操作を行うかどうか</summary>
		public ReactivePropertySlim<bool> CanExpand { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>自動操作を行うまでのカーソル停止時間</summary>
		public ReactivePropertySlim<int> ExpandTime { get; } = new ReactivePropertySlim<int>(1000);

		/// <summary>ドラッグ中に発生するイベントフィルタを行うかどうか</summary>
		public ReactivePropertySlim<bool> UseDragGuard { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>ガードを解除するまでのドラッグ保留時間</summary>
		public ReactivePropertySlim<int> DragGuardTimer { get; } = new ReactivePropertySlim<int>(100);

		/// <summary>ガードを解除するまでのドラッグ距離</summary>
		public ReactivePropertySlim<int> DragGuardDistance { get; } = new ReactivePropertySlim<int>(10);


		/// <summary>フォルダツリーと項目リストの位置を入れ替えるかどうか</summary>
		public ReactivePropertySlim<bool> TabInLeft { get; } = new ReactivePropertySlim<bool>(false);

		/// <summary>フォルダに対する項目数の警告を表示するかどうか</summary>
		public ReactivePropertySlim<bool> AlertManyFiles { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>注意を促す項目数のしきい値</summary>
		public ReactivePropertySlim<int> AlertNumber { get; } = new ReactivePropertySlim<int>(10000);

		/// <summary>隠しファイル・フォルダを表示するかどうか</summary>
		public ReactivePropertySlim<bool> ShowHidden { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>ファイル名をいい感じに並べ替えるかどうか</summary>
		public ReactivePropertySlim<bool> SortNameByValue { get; } = new ReactivePropertySlim<bool>(true);

		/// <summary>データを読み込むスレッドの最大個数</summary>
		public ReactivePropertySlim<int> MaxThreadNum { get; } = new ReactivePropertySlim<int>(4);

		/// <summary>
		/// 空のインスタンスを生成する。
		/// </summary>
		public MainOptionViewModel()
		{
		}

		/// <summary>
		/// 値を指定してインスタンスを生成する。
		/// </summary>
		/// <param name="def">初期設定値</param>
		/// <param name="startup">起動時の設定値</param>
		public MainOptionViewModel(MainOptionViewModel def, MainOptionViewModel startup)
		{
			Default = def;
			Startup = startup;

			// Edits made later start from this snapshot, and Restore brings them back to it.
			Set(startup);
		}

		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		public void Reset()
		{
			// The defaults snapshot is null on an instance built by the empty constructor, so
			// there Reset changes nothing.
			Set(Default);
		}

		/// <summary>
		/// インスタンスを復元する。
		/// </summary>
		public void Restore()
		{
			Set(Startup);
		}

		/// <summary>
		/// プロパティを設定する。
		/// </summary>
		/// <param name="source">コピー元</param>
		private void Set(MainOptionViewModel source)
		{
			// A null snapshot leaves all seventeen values as they are.
			if (source == null)
			{
				return;
			}

			// Each assignment that changes a value notifies on its own, so observers see the
			// settings change one at a time rather than as a single update.
			ShowBookmark.Value = source.ShowBookmark.Value;
			ShowBreadCrumb.Value = source.ShowBreadCrumb.Value;
			ShowStatusBar.Value = source.ShowStatusBar.Value;
			ShowThumbnail.Value = source.ShowThumbnail.Value;

			// Numbers are copied without range checks: ScrollSpeed, ExpandTime, DragGuardTimer,
			// DragGuardDistance, AlertNumber and MaxThreadNum take whatever the snapshot holds.
			CanScroll.Value = source.CanScroll.Value;
			ScrollSpeed.Value = source.ScrollSpeed.Value;

			CanExpand.Value = source.CanExpand.Value;
			ExpandTime.Value = source.ExpandTime.Value;

			UseDragGuard.Value = source.UseDragGuard.Value;
			DragGuardTimer.Value = source.DragGuardTimer.Value;
			DragGuardDistance.Value = source.DragGuardDistance.Value;

			// TabInLeft is the only one of these whose initializer default is false.
			TabInLeft.Value = source.TabInLeft.Value;
			AlertManyFiles.Value = source.AlertManyFiles.Value;
			AlertNumber.Value = source.AlertNumber.Value;
			ShowHidden.Value = source.ShowHidden.Value;
			SortNameByValue.Value = source.SortNameByValue.Value;
			// A property added to the class must also be copied in this list, or Reset and Restore
			// will leave it untouched.
			MaxThreadNum.Value = source.MaxThreadNum.Value;
		}
	}
}
