/*
 * Holds the application's settings as static state. The static constructor builds one SettingModel
 * by merging defaults from an embedded resource with the startup set saved under
 * "Setting\\Option", which falls back to the defaults when absent. User settings are loaded
 * separately, and Save writes both back under the same names. A disable counter drives IsEnabled
 * and the wait cursor, so IncrementDisable and DecrementDisable calls are meant to be paired.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Windows.Input;
using Common;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	static class Setting
	{
		/// <summary>
		/// Assigned once in the static constructor; every option accessor below reads through it.
		/// </summary>
		static SettingModel Current;

		static Setting()
		{
			User = Function.JsonDeserialize<UserSetting>("Setting\\User") ?? new UserSetting();
			SettingModel Default, Startup;
			{
				var asm = Assembly.GetExecutingAssembly();
				using( Stream stream = asm.GetManifestResourceStream("ThumbViewer.DefaultSetting") )
				{
					// A null result from deserializing the embedded stream gives a freshly
					// constructed SettingModel.
					Default = Function.JsonDeserialize<SettingModel>(stream) ?? new SettingModel();
				}

				// 対応する拡張子を列挙
				Default.FileListOption.PermitExt.Value = Function.GetAvailableExt();


				// ユーザ設定を探して無かったらデフォルト値を利用する。
				Startup = Function.JsonDeserialize<SettingModel>("Setting\\Option") ?? Default;
			}

			// When no saved option file exists, the default and startup arguments are the same
			// object.
			Current = new SettingModel(Default,Startup);
			// The lambda reads ThumbSettingChanged each time it runs, so handlers attached to that
			// event after this point still receive the changes.
			Current.MainOption.ShowThumbnail.PropertyChanged +=
				(s, e) => ThumbSettingChanged(s, e);

			Current.FileListOption.ThumbSettingChanged +=
				(s, e) => ThumbSettingChanged(s, e);

			// True only while no IncrementDisable call is outstanding; for example, two increments
			// and one decrement leave it false.
			IsEnabled = DisableCount
				.Select(x => (x == 0))
				.ToReadOnlyReactivePropertySlim();

			// Takes the larger line spacing of the two tree-view font families, times the size,
			// rounded up, minus one: spacings 1.2 and 1.3 at size 12 give Ceiling(15.6) - 1 = 15.
			TreeIconHeight = Observable.CombineLatest(
					Current.FontOption[FontKind.ツリービュー].JpnFamily,
					Current.FontOption[FontKind.ツリービュー].EngFamily,
					Current.FontOption[FontKind.ツリービュー].Size,
					(j, e, s) => Math.Ceiling(Math.Max(j.LineSpacing,e.LineSpacing) * s) - 1 )
				.ToReadOnlyReactivePropertySlim();

			DisableCount.PropertyChanged += ( _, __ ) =>
			{
				// A null override restores the normal cursor once the counter returns to zero.
				Mouse.OverrideCursor = DisableCount.Value == 0 ? null : Cursors.AppStarting;
			};

			// A new value is generated on every run of the program.
			VirtualDragId = Guid.NewGuid().ToString();
		}

		public static void IncrementDisable()
		{
			// Locking on the property object makes the read-modify-write of the counter atomic
			// among these three methods.
			lock( DisableCount )
			{
				DisableCount.Value++;
			}
		}
		public static void DecrementDisable()
		{
			lock( DisableCount )
			{
				// The counter never goes below zero, so an unpaired decrement is ignored.
				if( DisableCount.Value > 0 )
				{
					DisableCount.Value--;
				}
			}
		}
		public static void ClearDisable()
		{
			lock( DisableCount )
			{
				// Resets the counter regardless of how many increments are outstanding.
				DisableCount.Value = 0;
			}
		}

		public static MainOptionViewModel MainOption => Current.MainOption;

		public static ToolbarOptionViewModel ToolbarOption => Current.ToolbarOption;

		public static TreeOptionViewModel TreeOption => Current.TreeOption;

		public static FileListOptionViewModel FileListOption => Current.FileListOption;

		public static DisplayOptionViewModel DisplayOption => Current.DisplayOption;

		public static FontOptionViewModel FontOption => Current.FontOption;

		public static ColorOptionViewModel ColorOption => Current.ColorOption;

		public static ShortcutViewModel<FileKeyAction> FileShortcutOption => Current.FileShortcutOption;

		public static ShortcutViewModel<DisplayKeyAction> DisplayShortcutOption => Current.DisplayShortcutOption;

		public static MainMouseOptionViewModel MainMouseOption => Current.MainMouseOption;

		public static DisplayMouseOptionViewModel DisplayMouseOption => Current.DisplayMouseOption;

		public static ExternalToolViewModel ExternalTool => Current.ExternalTool;

		public static UserSetting User { get; }

		public static FileDragAction DragAct {
			get; set;
		}
		public static string VirtualDragId { get; }

		/// <summary>
		/// Starts with an empty handler, so raising it never needs a null check.
		/// </summary>
		public static event Action<object, System.ComponentModel.PropertyChangedEventArgs> ThumbSettingChanged = (b,c) => { };

		public static ReadOnlyReactivePropertySlim<bool> IsEnabled { get; }
		public static ReadOnlyReactivePropertySlim<double> TreeIconHeight { get; }

		public static void Save()
		{
			// 設定を記憶する。
			Function.JsonSerialize("Setting\\Option", Current);
			Function.JsonSerialize("Setting\\User", User);
		}

		/// <summary>
		/// Static property initializers run before the static constructor body, so this counter
		/// already exists when the constructor subscribes to it.
		/// </summary>
		private static ReactivePropertySlim<int> DisableCount { get; } = new ReactivePropertySlim<int>(0);

		public static  ReactivePropertySlim<double> Dpi { get; } = new ReactivePropertySlim<double>( 1 );

		public static ReactivePropertySlim<bool> ShowOption { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowOperate { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowFilter { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowExif { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowTool { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowDisplay { get; } = new ReactivePropertySlim<bool>(false);
		public static ReactivePropertySlim<bool> ShowPreSet { get; } = new ReactivePropertySlim<bool>(false);
	}

	/// <summary>
	/// Groups every option view model into one unit that can be serialized and restored as a whole.
	/// </summary>
	class SettingModel
	{
		public MainOptionViewModel MainOption { get; }

		public ToolbarOptionViewModel ToolbarOption { get; }


		public TreeOptionViewModel TreeOption { get; }
		public FileListOptionViewModel FileListOption { get; }
		public DisplayOptionViewModel DisplayOption { get; }

		public FontOptionViewModel FontOption { get; }

		public ColorOptionViewModel ColorOption { get; }

		public ShortcutViewModel<FileKeyAction> FileShortcutOption { get; }

		public ShortcutViewModel<DisplayKeyAction> DisplayShortcutOption { get; }

		public MainMouseOptionViewModel MainMouseOption { get; }
		public DisplayMouseOptionViewModel DisplayMouseOption { get; }
		public ExternalToolViewModel ExternalTool { get; }

		/// <summary>
		/// 任意の文字列を入力する場合に、最後に入力された履歴を保存する。
		/// </summary>
		public Dictionary<string,string[]> UserInput { get; }

		public SettingModel()
		{
			MainOption = new MainOptionViewModel();
			ToolbarOption = new ToolbarOptionViewModel();
			FileListOption = new FileListOptionViewModel();
			TreeOption = new TreeOptionViewModel();
			DisplayOption = new DisplayOptionViewModel();
			FontOption = new FontOptionViewModel();
			ColorOption = new ColorOptionViewModel();
			FileShortcutOption = new ShortcutViewModel<FileKeyAction>();
			DisplayShortcutOption = new ShortcutViewModel<DisplayKeyAction>();
			MainMouseOption = new MainMouseOptionViewModel();
			DisplayMouseOption = new DisplayMouseOptionViewModel();
			ExternalTool = new ExternalToolViewModel();
			UserInput = new Dictionary<string,string[]>();
		}

		public SettingModel( SettingModel def, SettingModel startup )
		{
			// These group labels are passed only to the toolbar and file-shortcut view models.
			var grps = new[]{ "[ファイルシステム]", "[リストビュー]", "[サムネイルビュー]",
				"[フォルダツリー]", "[ダイアログ]", "[ブックマーク]", "[タブ]", "[外部ツール]", "[その他]"};

			MainOption = new MainOptionViewModel(def.MainOption, startup.MainOption);
			ToolbarOption = new ToolbarOptionViewModel(def.ToolbarOption, startup.ToolbarOption, grps);
			FileListOption = new FileListOptionViewModel(def.FileListOption, startup.FileListOption);
			TreeOption = new TreeOptionViewModel(def.TreeOption, startup.TreeOption);
			DisplayOption = new DisplayOptionViewModel(def.DisplayOption, startup.DisplayOption);
			FontOption = new FontOptionViewModel(def.FontOption, startup.FontOption);
			ColorOption = new ColorOptionViewModel(def.ColorOption, startup.ColorOption);
			FileShortcutOption = new ShortcutViewModel<FileKeyAction>(def.FileShortcutOption, startup.FileShortcutOption, grps);
			DisplayShortcutOption = new ShortcutViewModel<DisplayKeyAction>( def.DisplayShortcutOption, startup.DisplayShortcutOption );
			MainMouseOption = new MainMouseOptionViewModel(def.MainMouseOption,startup.MainMouseOption);
			DisplayMouseOption = new DisplayMouseOptionViewModel(def.DisplayMouseOption,startup.DisplayMouseOption);
			ExternalTool = new ExternalToolViewModel(def.ExternalTool,startup.ExternalTool);
			// UserInput is taken only from the startup set, not merged with the defaults, and an
			// empty dictionary is used when the startup set has none.
			UserInput = startup?.UserInput ?? new Dictionary<string, string[]>();
		}
	}
}
