/*
 * Holds the five mouse-action settings of the main screen, each a MouseOptionViewModel. It also
 * keeps two snapshots that are left out of JSON: the defaults and the values at startup. The
 * two-argument constructor loads the startup values. Reset and Restore copy one snapshot back in
 * through Set, which passes each child its counterpart, so the five child objects stay the same
 * instances.
 */
using Common;
using Newtonsoft.Json;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// メイン画面マウス操作アクション設定
	/// </summary>
	internal class MainMouseOptionViewModel : DisposableBase
	{
		/// <summary>初期設定値</summary>
		[JsonIgnore]
		private MainMouseOptionViewModel Default;

		/// <summary>起動時の値</summary>
		[JsonIgnore]
		private MainMouseOptionViewModel Startup;

		public MouseOptionViewModel<FolderClickAction> FolderClick { get; } = new MouseOptionViewModel<FolderClickAction>();

		public MouseOptionViewModel<FileClickAction> FileClick { get; } = new MouseOptionViewModel<FileClickAction>();

		public MouseOptionViewModel<FileDragAction> Drag { get; } = new MouseOptionViewModel<FileDragAction>();

		public MouseOptionViewModel<FolderWheelAction> FolderWheel { get; } = new MouseOptionViewModel<FolderWheelAction>();

		public MouseOptionViewModel<FileWheelAction> FileWheel { get; } = new MouseOptionViewModel<FileWheelAction>();

		/// <summary>
		/// 空のインスタンスを生成する。
		/// </summary>
		public MainMouseOptionViewModel()
		{
		}

		/// <summary>
		/// 値を指定してインスタンスを生成する。
		/// </summary>
		/// <param name="def">初期設定値</param>
		/// <param name="startup">起動時の値</param>
		public MainMouseOptionViewModel(MainMouseOptionViewModel def, MainMouseOptionViewModel startup)
		{
			Default = def;
			Startup = startup;

			// The instance starts from the startup snapshot, not the defaults, and Restore later
			// returns to this same state.
			Set(startup);
		}

		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		public void Reset()
		{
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
		private void Set(MainMouseOptionViewModel source)
		{
			// A null source leaves every value unchanged. This happens when Reset or Restore is
			// called on an instance built by the empty constructor, because both snapshots are
			// null there.
			if (source == null)
			{
				return;
			}

			// A member added to the class must also be copied here, or Reset and Restore will skip
			// it.
			FolderClick.Reset(source.FolderClick);
			FileClick.Reset(source.FileClick);
			Drag.Reset(source.Drag);
			FolderWheel.Reset(source.FolderWheel);
			FileWheel.Reset(source.FileWheel);
		}
	}
}
