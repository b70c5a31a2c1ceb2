/*
 * Gives the options dialog one bindable object: static getters pass through to the shared option
 * view models held by Setting, and commands act on them. The four Show commands only set a
 * matching Setting flag to true. RestoreCommand and ResetCommand read SelectedTab, and for the
 * shortcut and mouse pages also ShortcutSelectedTab or MouseSelectedTab. They ask for
 * confirmation, then call Restore or Reset on the single option view model that matches. These tab
 * properties must track the dialog's current page before either command runs, or the wrong
 * settings group is affected.
 */
using System;
using Common;
using Reactive.Bindings;
using System.ComponentModel;
using System.Windows;

namespace ThumbViewer.ViewModels
{
	internal class OptionViewModel : DisposableBase
	{
		#region static プロパティ

		/// <summary>
		/// Each getter reads Setting on every access and caches nothing, so bindings always see
		/// whatever instance Setting holds at that moment.
		/// </summary>
		public static MainOptionViewModel     MainOption { get { return Setting.MainOption; } }
		public static ToolbarOptionViewModel  ToolbarOption { get { return Setting.ToolbarOption; } }
		public static TreeOptionViewModel     TreeOption { get { return Setting.TreeOption; } }
		public static FileListOptionViewModel FileListOption { get { return Setting.FileListOption; } }
		public static DisplayOptionViewModel  DisplayOption { get { return Setting.DisplayOption; } }
		public static FontOptionViewModel     FontOption { get { return Setting.FontOption; } }
		public static ColorOptionViewModel    ColorOption { get { return Setting.ColorOption; } }

		/// <summary>
		/// Shortcut settings are split into two groups, keyed by different action types: one for
		/// the main screen and one for the preview screen.
		/// </summary>
		public static ShortcutViewModel<FileKeyAction> FileShortcutOption { get { return Setting.FileShortcutOption; } }
		public static ShortcutViewModel<DisplayKeyAction> DisplayShortcutOption { get { return Setting.DisplayShortcutOption; } }

		public static MainMouseOptionViewModel    MainMouseOption { get { return Setting.MainMouseOption; } }
		public static DisplayMouseOptionViewModel DisplayMouseOption { get { return Setting.DisplayMouseOption; } }
	
		public static ExternalToolViewModel ExternalTool { get { return Setting.ExternalTool; } }

		#endregion
	
		#region Command プロパティ
		// Command
		public ReactiveCommand ShowExifCommand { get; }
		public ReactiveCommand ShowFilterCommand { get; }
		public ReactiveCommand ShowOperateCommand { get; }
		public ReactiveCommand ShowToolCommand { get; }
		
		public ReactiveCommand RestoreCommand { get; }
		public ReactiveCommand ResetCommand { get; }

		#endregion

		#region プロパティ

		/// <summary>
		/// SelectedTab picks the top-level page, 0 to 9, in the order the Reset and Restore
		/// switches use. Any value outside that range makes both commands do nothing. The shortcut
		/// and mouse sub-tab indices start at 0, which means the main-screen group.
		/// </summary>
		public ReactivePropertySlim<int> SelectedTab { get; } = new ReactivePropertySlim<int>(0);

		// ショートカット用
		public ReactivePropertySlim<int> ShortcutSelectedTab { get; } = new ReactivePropertySlim<int>(0);
		
		// マウス用
		public ReactivePropertySlim<int> MouseSelectedTab { get; } = new ReactivePropertySlim<int>(0);
		
		#endregion

		#region イベント
		/// <summary>
		/// Starts with an empty handler, so the event can be raised without a null check even when
		/// no one has subscribed.
		/// </summary>
		public event Action<object, PropertyChangedEventArgs> ThumbSettingChanged = (b,c) => {};
		#endregion

		// コンストラクタ
		public OptionViewModel()
		{
			// コマンド
			this.ShowExifCommand = new ReactiveCommand();
			// Sets only the shared flag. Opening the matching window is left to whatever observes
			// Setting.ShowExif, and the same holds for the other Show commands.
			this.ShowExifCommand.Subscribe(()=>{ Setting.ShowExif.Value = true;});
			
			this.ShowFilterCommand = new ReactiveCommand();
			this.ShowFilterCommand.Subscribe(()=>{ Setting.ShowFilter.Value = true; });
			
			this.ShowOperateCommand = new ReactiveCommand();
			this.ShowOperateCommand.Subscribe(()=>{ Setting.ShowOperate.Value = true; });
			
			this.ShowToolCommand = new ReactiveCommand();
			this.ShowToolCommand.Subscribe(()=>{ Setting.ShowTool.Value = true; });
			
			
			this.RestoreCommand = new ReactiveCommand();
			// Restore and Reset are passed as method groups, so a command's parameter is ignored
			// and only the selected tab indices decide what happens.
			this.RestoreCommand.Subscribe(Restore);
			
			this.ResetCommand = new ReactiveCommand();
			this.ResetCommand.Subscribe(Reset);
		}
	
		/// <summary>
		/// Resets the settings group on the current page to its initial defaults, but only after
		/// the user presses OK. If the user cancels, the switch is left and no setting changes.
		/// </summary>
		private void Reset()
		{
			switch(this.SelectedTab.Value)
			{
				case 0 /* 画面 */:
					// The break on anything other than OK is what makes Cancel or closing the box
					// a no-op. Moving the Reset call above this check would skip the confirmation.
					if(MessageBox.Show("「メイン画面」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					MainOption.Reset();
					break;

				case 1 /* ツールバー */:
					if(MessageBox.Show("「ツールバー」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ToolbarOption.Reset();
					break;

				case 2 /* ディレクトリツリー */:
					if(MessageBox.Show("「フォルダツリー」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					TreeOption.Reset();
					break;

				case 3 /* ファイルリスト */:
					if(MessageBox.Show("「ファイルリスト」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					FileListOption.Reset();
					break;

				case 4 /* 表示画像 */:
					if(MessageBox.Show("「画像プレビュー」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					DisplayOption.Reset();
					break;

				case 5 /* ショートカット */:
					// For example, with SelectedTab 5 and ShortcutSelectedTab 1, the default
					// branch runs and DisplayShortcutOption.Reset is called after OK. Any sub-tab
					// value other than 0 is treated as the preview screen.
					switch(this.ShortcutSelectedTab.Value)
					{
						case 0: /* メイン画面 */
							// A break here leaves only the inner switch, so control falls to the
							// outer break at the end of case 5. That is why case 5 needs both
							// breaks.
							if(MessageBox.Show("「ショートカット」の「メイン画面」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							FileShortcutOption.Reset();
							break;
						
						default: /* プレビュー画面 */
							if(MessageBox.Show("「ショートカット」の「プレビュー画面」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							DisplayShortcutOption.Reset();
							break;
					}
					break;

				case 6 /* マウス */:
					// Same two-level choice as the shortcut page: MouseSelectedTab 0 resets the
					// main-screen mouse settings, and every other value resets the preview-screen
					// ones.
					switch(this.MouseSelectedTab.Value)
					{
						case 0: /* メイン画面 */
							if(MessageBox.Show("「マウス」の「メイン画面」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							MainMouseOption.Reset();
							break;

						default: /* プレビュー画面 */
							if(MessageBox.Show("「マウス」の「プレビュー画面」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							DisplayMouseOption.Reset();
							break;
					}
					break;

				case 7 /* フォント */:
					if(MessageBox.Show("「フォント」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					FontOption.Reset();
					break;

				case 8 /* カラー */:
					if(MessageBox.Show("「カラー」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ColorOption.Reset();
					break;
				
				// Last page index handled. Adding a page means adding a case here and a matching
				// case in Restore, or that page will silently ignore both commands.
				case 9	/* 外部ツール */:
					if(MessageBox.Show("「外部ツール」を初期設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ExternalTool.Reset();
					break;
			}
		}

		/// <summary>
		/// Same dispatch as Reset, but each branch calls Restore, and the prompt asks to return the
		/// group to its settings as of startup rather than to defaults. Keep the two switches' case
		/// numbers in step.
		/// </summary>
		private void Restore()
		{
			switch(this.SelectedTab.Value)
			{
				case 0 /* 画面の表示 */:
					if(MessageBox.Show("「メイン画面」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
				
					MainOption.Restore();
					break;

				case 1 /* ツールバー */:
					if(MessageBox.Show("「ツールバー」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ToolbarOption.Restore();
					break;

				case 2 /* ディレクトリツリー */:
					if(MessageBox.Show("「フォルダツリー」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					TreeOption.Restore();
					break;

				case 3 /* ファイルリスト */:
					if(MessageBox.Show("「ファイルリスト」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					FileListOption.Restore();
					break;

				case 4 /* 表示 */:
					if(MessageBox.Show("「画像プレビュー」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					DisplayOption.Restore();
					break;

				// The sub-tab index is read only when the top-level page is the shortcut page.
				// ShortcutSelectedTab has no effect on any other page.
				case 5 /* ショートカット */:
					switch(this.ShortcutSelectedTab.Value)
					{
						case 0: /* メイン画面 */
							if(MessageBox.Show("「ショートカット」の「メイン画面」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							FileShortcutOption.Restore();
							break;
						
						default: /* プレビュー画面 */
							if(MessageBox.Show("「ショートカット」の「プレビュー画面」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							DisplayShortcutOption.Restore();
							break;
					}
					break;

				case 6 /* マウス */:
					switch(this.MouseSelectedTab.Value)
					{
						case 0: /* メイン画面 */
							if(MessageBox.Show("「マウス」の「メイン画面」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							MainMouseOption.Restore();
							break;

						default: /* プレビュー画面 */
							if(MessageBox.Show("「マウス」の「プレビュー画面」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
								break;
							
							DisplayMouseOption.Restore();
							break;
					}
					break;

				case 7 /* フォント */:
					if(MessageBox.Show("「フォント」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					FontOption.Restore();
					break;

				case 8 /* カラー */:
					if(MessageBox.Show("「カラー」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ColorOption.Restore();
					break;
				
				case 9	/* 外部ツール */:
					// Cancelling the prompt leaves the external tool settings exactly as they are.
					// Confirming calls ExternalTool.Restore, which is the last branch of the
					// switch.
					if(MessageBox.Show("「外部ツール」を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK)
						break;
					
					ExternalTool.Restore();
					break;
			}
		}
	}
}
