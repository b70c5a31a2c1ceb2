/*
 * Hosts the main window. It turns key presses, mouse buttons and a configurable context menu into
 * FileKeyAction values, handles the window-level ones itself and passes the rest to
 * ViewModel.ExecuteKeyAction. For two-key shortcuts, the first key is held in lead_temp until a
 * second key, a lone modifier or the one-second shortcut_timer clears it. Maximizing is emulated
 * by VirtualMaximize, which removes the border and sizes the window to the monitor work area
 * through SetWindowPos, saving and restoring the normal rect in Setting.User. The helper windows
 * are created in OnLoaded, once the window handle and DPI are known.
 */
using System;
using System.Windows;
using System.Windows.Input;
using Win32;
using System.Runtime.InteropServices;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Controls;
using System.IO.Compression;
using Reactive.Bindings.Extensions;
using System.Windows.Forms;
using Application = System.Windows.Application;
using DragDrop = System.Windows.DragDrop;
using DragEventArgs = System.Windows.DragEventArgs;
using UserControl = System.Windows.Controls.UserControl;
using KeyEventArgs = System.Windows.Input.KeyEventArgs;
using MenuItem = System.Windows.Controls.MenuItem;
using Timer = System.Timers.Timer;
using DragAction = System.Windows.DragAction;
using QueryContinueDragEventArgs = System.Windows.QueryContinueDragEventArgs;
using System.Windows.Media.Animation;
using ThumbViewer.ViewModels;
using System.Timers;
using System.Windows.Controls.Primitives;

namespace ThumbViewer.Views
{
	public partial class MainWindow : Window
	{
		#region フィールド
		/// <summary>
		/// Native window handle. It stays zero until OnLoaded, and VirtualMaximize passes it to
		/// Screen.FromHandle and SetWindowPos.
		/// </summary>
		IntPtr handle = IntPtr.Zero;
		DisplayWindow disp_wnd;
		ExifWindow exif_wnd;
		FileOperateWindow operate_wnd;
		FilterWindow filter_wnd;
		OptionWindow option_wnd;
		ToolWindow tool_wnd;
		TabRenameWindow tab_rename_wnd;
		NewTabWindow new_tab_window;
		DuplicateTabWindow duplicate_tab_window; 
		ThumbPreSetWindow preset;
		#endregion

		#region ショートカット
		/// <summary>
		/// One-shot timer (AutoReset false). One second after the last handled key press it clears
		/// a pending lead key and the status text; every key down stops it and starts it again.
		/// </summary>
		Timer shortcut_timer;
		/// <summary>
		/// First key of a two-key shortcut that is waiting for its second key; Key.None when
		/// nothing is pending.
		/// </summary>
		Key lead_temp = Key.None;
		#endregion

		public MainWindow()
		{
			InitializeComponent();

			shortcut_timer = new Timer { AutoReset = false, Interval = 1000 };
			shortcut_timer.Elapsed += OnShortcutTimer;

			Loaded += OnLoaded;
			ContentRendered += (s, e) => Focus();
			Closing += OnClosing;
			DragEnter += OnDragOver;
			DragOver += OnDragOver;
			MouseDown += OnMouseDown;
			MouseUp += OnMouseUp;
			PreviewKeyDown += OnPreviewKeyDown;
			PreviewKeyUp += OnPreviewKeyUp;
			StateChanged += OnStateChanged;

			// VMから通知される処理
			ViewModel.FixRequest += FixDisplay;

			// メニュー作成
			CreateMenu();
			
			// メニュー登録状態に応じて再作成
			Setting.ToolbarOption.MenuList.CollectionChanged += (_, __) => CreateMenu();
		}

		#region コールバック
		/// <summary>
		/// Wraps around in both directions. Adding Items.Count before the modulo keeps the result
		/// non-negative: with 3 tabs at index 0, count -1 gives (0 - 1 + 3) % 3 = 2, the last tab.
		/// </summary>
		void AdvanceTab(int count) => Tab.SelectedIndex = (Tab.SelectedIndex + count + Tab.Items.Count) % Tab.Items.Count;

		/// <summary>
		/// Rebuilds the context menu from scratch whenever MenuList changes. Each entry's Item1
		/// becomes the header and Item2 the action, which is stored in Tag for OnMenuClick to read.
		/// </summary>
		void CreateMenu()
		{
			// 現状を消す
			Menu.Items.Clear();
			// 登録状態に従ってメニューを作成
			foreach (var item in Setting.ToolbarOption.MenuList) {
				// An entry whose action is なし becomes a separator rather than a clickable item.
				if (item.Item2 == FileKeyAction.なし)
				{
					Menu.Items.Add(new Separator { Tag = item.Item2 } );
					continue;
				}
				var mi = new MenuItem { Header = item.Item1, Tag = item.Item2 };
				mi.Click += OnMenuClick;
				Menu.Items.Add(mi);
			}
		}

		/// <summary>
		/// Actions on the window itself or its tabs are handled here; every other action falls
		/// through to the view model.
		/// </summary>
		void ExecuteKeyAction(FileKeyAction act) {
			switch (act)
			{
			case FileKeyAction.最大化の切り替え: VirtualMaximize(Setting.User.Maximized == false); break;
			case FileKeyAction.最小化: WindowState = WindowState.Minimized; break;
			case FileKeyAction.アプリケーション終了: Close(); break;
			case FileKeyAction.次のタブに移動: AdvanceTab(1); break;
			case FileKeyAction.前のタブに移動: AdvanceTab(-1); break;
			case FileKeyAction.タブ1に移動: case FileKeyAction.タブ2に移動: case FileKeyAction.タブ3に移動:
			case FileKeyAction.タブ4に移動: case FileKeyAction.タブ5に移動: case FileKeyAction.タブ6に移動:
			case FileKeyAction.タブ7に移動: case FileKeyAction.タブ8に移動: case FileKeyAction.タブ9に移動:
				// The tab actions are used as a contiguous run, so the distance from タブ1に移動 gives
				// a zero-based index: タブ3に移動 maps to 2. Indexes beyond the last tab are ignored.
				var tabindex = act - FileKeyAction.タブ1に移動;
				if (0 <= tabindex && tabindex < Tab.Items.Count) Tab.SelectedIndex = tabindex; break;
			default: ViewModel.ExecuteKeyAction(act); break;
			}
		}

		/// <summary>
		/// Runs when the view model raises FixRequest. It fixes the current display window, turns
		/// the display flag off, and creates a new DisplayWindow bound to the same view model to
		/// take its place.
		/// </summary>
		void FixDisplay()
		{
			disp_wnd.Fix();
			Setting.ShowDisplay.Value = false;
			disp_wnd = new DisplayWindow { Owner = this, DataContext = ViewModel.Display };
		}
		#endregion

		#region イベント
		/// <summary>
		/// Saves the rect only while the border is shown. A virtually maximized window therefore
		/// keeps the rect that VirtualMaximize stored before maximizing.
		/// </summary>
		void OnClosing(object sender, EventArgs e)
		{
			ViewModel.Dispose();
			// The rect is kept in whole device pixels, as VirtualMaximize saves it and SetWindowPos
			// reads it.
			var dpi = Setting.Dpi.Value;
			if (WindowStyle != WindowStyle.None)
				Setting.User.WindowRect = new Rect(Math.Round(Left * dpi), Math.Round(Top * dpi), Math.Round(Width * dpi), Math.Round(Height * dpi));
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged -= OnDisplaySettingChanged;
		}

		/// <summary>
		/// Reads the DPI scale from the composition target's device transform, falling back to 1
		/// when there is no target. It then reapplies the current maximize state so the size fits
		/// the changed display.
		/// </summary>
		void OnDisplaySettingChanged(object sender, EventArgs e)
		{
			Setting.Dpi.Value = PresentationSource.FromVisual(this).CompositionTarget?.TransformToDevice.M11 ?? 1d;
			// 再度リサイズをかける
			VirtualMaximize(Setting.User.Maximized);
		}

		/// <summary>
		/// The handle and DPI must be captured before VirtualMaximize runs, because it needs the
		/// handle to find the monitor. Windows given this window as Owner stay above it; the
		/// unowned ones manage that themselves, as OptionWindow does when shown.
		/// </summary>
		void OnLoaded(object sender, RoutedEventArgs e)
		{
			handle = new WindowInteropHelper(this).Handle;

			// デスクトップのDPIを設定
			Setting.Dpi.Value = PresentationSource.FromVisual(this).CompositionTarget?.TransformToDevice.M11 ?? 1d;

			disp_wnd = new DisplayWindow { Owner = this, DataContext = ViewModel.Display };
			exif_wnd = new ExifWindow { DataContext = ViewModel.Exif };
			operate_wnd = new FileOperateWindow { DataContext = ViewModel.Operate };
			filter_wnd = new FilterWindow { DataContext = ViewModel.Filter };
			option_wnd = new OptionWindow { DataContext = ViewModel.Option };
			tool_wnd = new ToolWindow { DataContext = ViewModel.Tool };
			tab_rename_wnd = new TabRenameWindow { Owner = this, DataContext = ViewModel };
			new_tab_window = new NewTabWindow { Owner = this, DataContext = ViewModel };
			duplicate_tab_window = new DuplicateTabWindow { Owner = this, DataContext = ViewModel };
			preset = new ThumbPreSetWindow { Owner = this, DataContext = Setting.FileListOption };

			VirtualMaximize(Setting.User.Maximized);
			QueryContinueDrag += OnQueryContinueDrag;
			Microsoft.Win32.SystemEvents.DisplaySettingsChanged += OnDisplaySettingChanged;

			ViewModel.OnLoaded();

			// 初回起動時のみプリセットウィンドウを自動的に開く
			if (Setting.User.Initialized == false)
			{
				// The flag is set before the preset window and message box appear, so this
				// first-run prompt shows only once.
				Setting.User.Initialized = true;
				Setting.ShowPreSet.Value = true;
				System.Windows.MessageBox.Show("ウィンドウの初期設定を行います。\nお使いのディスプレイの解像度と拡大率を選択して、\n設定ボタンを押してください。\n\n※この画面は[オプション-ファイルリスト-プリセット]で\n再度表示できます。", "初期設定", MessageBoxButton.OK, MessageBoxImage.Information);
			}
		}

		/// <summary>
		/// Every key is marked handled, so key presses are not passed on to the controls inside the
		/// window.
		/// </summary>
		void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			e.Handled = true;

			if (Setting.IsEnabled.Value == false) return;

			// 一応入れておく
			shortcut_timer.Stop();

			// 有効なショートカットであることを確認
			var key = (e.Key == Key.System ? e.SystemKey :
						(e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key));

			// 修飾キーのみの場合は無視
			if (Key.LeftShift <= key && key <= Key.RightAlt)
			{
				// 先行持ち中の場合のみ修飾キーを消す
				if (lead_temp != Key.None)
				{
					// Pressing a modifier on its own cancels a pending lead key and clears the
					// status text.
					lead_temp = Key.None;
					(DataContext as MainViewModel).SetShortcutState(string.Empty);
				}
				return;
			}

			// 修飾キー
			var mod = e.KeyboardDevice.Modifiers;

			// 結果
			bool? is_match;

			// The result of TryQuery is treated as three-way: null means the key starts a two-key
			// shortcut, true means a full match with action set, and false means no registered
			// shortcut.
			FileKeyAction action;
			// Escape with no modifiers and no pending lead always maps to 設定ダイアログ, without
			// consulting the shortcut table.
			if (key == Key.Escape && lead_temp == Key.None && mod == ModifierKeys.None)
			{
				action = FileKeyAction.設定ダイアログ;
				is_match = true;
			}
			else if (lead_temp == Key.None)
			{
				is_match = Setting.FileShortcutOption.TryQuery(key, mod, out action);
			}
			else
			{
				// いずれにせよ先行持ち処理を終了
				is_match = Setting.FileShortcutOption.TryQuery(lead_temp, key, mod, out action);
			}

			string msg = string.Empty;
			if (is_match == null)
			{
				// 先行持ち受付中
				lead_temp = key;
				msg = $"[{key}] 次のキー待機中...";
			}
			else if (is_match == true)
			{
				// 一致した
				if (lead_temp == Key.None)
					msg = $"[{key}] を実行";
				else
					msg = $"[{lead_temp}] - [{key}] を実行";
				// The lead key is cleared on both a match and a mismatch, so every second key ends
				// the pending state.
				lead_temp = Key.None;
				ExecuteKeyAction(action);
			}
			else
			{
				// 不一致
				if (lead_temp == Key.None)
					msg = $"[{key}] は未登録";
				else
					msg = $"[{lead_temp}] - [{key}] は未登録";
				lead_temp = Key.None;
			}

			// Any held modifiers are put before the message, for example "[Control] + " followed
			// by the text.
			if (mod != ModifierKeys.None)
				(DataContext as MainViewModel).SetShortcutState($"[{mod}] + {msg}");
			else
				(DataContext as MainViewModel).SetShortcutState(msg);

			// タイマー再始動
			shortcut_timer.Start();
		}

		/// <summary>
		/// Only releases of modifier keys matter here. Releasing one while a lead key is pending
		/// cancels it and stops its timer.
		/// </summary>
		void OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			e.Handled = true;

			if (Setting.IsEnabled.Value == false) return;

			var key = (e.Key == Key.System ? e.SystemKey :
						(e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key));

			// 修飾キーのみの場合は無視
			if (Key.LeftShift <= key && key <= Key.RightAlt)
			{
				// 先行持ち中の場合のみ修飾キーを消す
				if (lead_temp != Key.None)
				{
					lead_temp = Key.None;
					shortcut_timer.Stop();
					(DataContext as MainViewModel).SetShortcutState(string.Empty);
				}
				return;
			}
		}

		/// <summary>
		/// System.Timers.Timer raises Elapsed on a thread-pool thread, so the reset goes through
		/// the application dispatcher to touch the view model on the UI thread.
		/// </summary>
		void OnShortcutTimer(object sender, ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.Invoke(() => {
				lead_temp = Key.None;
				(DataContext as MainViewModel).SetShortcutState(string.Empty);
			});
		}
		void OnMenuClick(object sender, RoutedEventArgs e)
		{
			// Ignores senders that are not framework elements, those without a FileKeyAction tag,
			// and the なし action.
			if ((!(sender is FrameworkElement fe)) || (!(fe.Tag is FileKeyAction act)) || act == FileKeyAction.なし) return;
			ExecuteKeyAction(act);
		}
		/// <summary>
		/// With the left button, a window with a border is dragged. Without a border (virtually
		/// maximized), only a click on the top pixel row acts: at either top corner it closes the
		/// window, elsewhere on that row it minimizes. The right button opens the menu if it has
		/// items. The X buttons and the middle button show other windows through Setting flags.
		/// </summary>
		void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;

			if (Setting.IsEnabled.Value == false) return;

			switch (e.ChangedButton)
			{
			case MouseButton.Left:
				if (WindowStyle == WindowStyle.None)
				{
					var pos = e.GetPosition(this);
					if (pos.Y == 0)
					{
						if ((int)pos.X == 0 || (int)pos.X == Width - 1)
						{
							Close();
						}
						else
						{
							WindowState = WindowState.Minimized;
						}
					}
				}
				else
				{
					DragMove();
				}
				break;
			case MouseButton.Right:
				// メニューポップアップ
				if (0 < Menu.Items.Count) Menu.IsOpen = true;
				break;
			case MouseButton.XButton1: // 戻る
			case MouseButton.XButton2: // 進む
				// 操作ウィンドウ
				Setting.ShowOperate.Value = true;
				break;
			case MouseButton.Middle: // ホイールクリック
				// オプションウィンドウ
				Setting.ShowOption.Value = true;
				break;
			}
		}

		void OnMouseUp(object sender, MouseButtonEventArgs e) => e.Handled = true;

		void OnTabMouseDown(object sender, MouseButtonEventArgs e)
		{
			// Marking the right-click handled keeps it from reaching the window's OnMouseDown, so
			// the rename window opens instead of the context menu.
			if (e.ChangedButton == MouseButton.Right)
			{
				e.Handled = true;
				tab_rename_wnd.Visibility = Visibility.Visible;
			}
		}

		/// <summary>
		/// With two or more mouse buttons held, the drag is cancelled; with none, it drops. With
		/// exactly one, e.Action is left as it is and the drag continues.
		/// </summary>
		void OnQueryContinueDrag(object sender, QueryContinueDragEventArgs e)
		{
			// ボタン数をカウント
			int count = 0;
			if ((e.KeyStates & DragDropKeyStates.LeftMouseButton) != 0) count++;
			if ((e.KeyStates & DragDropKeyStates.RightMouseButton) != 0) count++;
			if ((e.KeyStates & DragDropKeyStates.MiddleMouseButton) != 0) count++;

			// 2個以上押されていたらキャンセル
			if (2 <= count)
			{
				e.Action = DragAction.Cancel;
			}
			// 押されていなければドロップ
			else if (count == 0)
			{
				e.Action = DragAction.Drop;
			}
		}

		void OnDragOver(object sender, DragEventArgs e)
		{
			e.Handled = true;
			ViewModel.OnDragOver(sender, e);
		}

		/// <summary>
		/// A system maximize is converted into the virtual one, which keeps minimizing working.
		/// </summary>
		void OnStateChanged(object sender, EventArgs e)
		{
			// この方法を取らないと最小化できない
			if (WindowState == WindowState.Maximized)
				VirtualMaximize(true);
		}

		/// <summary>
		/// To maximize, the current rect is saved in screen pixels only when coming from the normal
		/// state, so a second maximize cannot overwrite it. The window then covers the work area,
		/// with height capped one below the full monitor height. To restore, the saved rect is
		/// used, or, when none is saved (width 0), the work area inset by 100 on each side.
		/// </summary>
		void VirtualMaximize(bool maximize)
		{
			var screen = Screen.FromHandle(handle);

			if (maximize)
			{
				// 最大化時の挙動
				WindowState = WindowState.Normal;
				WindowStyle = WindowStyle.None;
				ResizeMode = ResizeMode.CanMinimize;
				// 現在地を保存して次のウィンドウに引き継ぐ
				if (Setting.User.Maximized == false)
				{
					var lt = new System.Windows.Point { X = 0, Y = 0 };
					var rb = new System.Windows.Point { X = Width, Y = Height };
					Setting.User.WindowRect = new Rect(PointToScreen(lt), PointToScreen(rb));
				}
				Win32API.SetWindowPos(handle, IntPtr.Zero, screen.WorkingArea.Left, screen.WorkingArea.Top, screen.WorkingArea.Width, Math.Min(screen.WorkingArea.Height, screen.Bounds.Height - 1), SWP.NOZORDER);

				Restore.Visibility = Visibility.Visible;
			}
			else
			{
				// 元に戻す
				WindowStyle = WindowStyle.SingleBorderWindow;
				ResizeMode = ResizeMode.CanResizeWithGrip;
				Rect r;
				// 未設定のとき
				if (Setting.User.WindowRect.Width == 0)
				{
					r = new Rect(screen.WorkingArea.X + 100, screen.WorkingArea.Y + 100, screen.WorkingArea.Width - 200, screen.WorkingArea.Height - 200);
				}
				else
				{
					// 問題ない範囲に再調整
					r = Setting.User.WindowRect;
					r.Width = Math.Min(r.Width, screen.WorkingArea.Width);
					r.Height = Math.Min(r.Height, Math.Min(screen.WorkingArea.Height, screen.Bounds.Height - 1));
					// Clamps the restored position on screen. For a work area 0 to 1920 wide and a
					// saved rect 800 wide at X 1500: min(max(1500, 0), 1920 - 800) = 1120.
					r.X = Math.Min(Math.Max(r.X, screen.WorkingArea.X), screen.WorkingArea.Right - r.Width);
					r.Y = Math.Min(Math.Max(r.Y, screen.WorkingArea.Y), screen.WorkingArea.Bottom - r.Height);
				}
				Setting.User.WindowRect = r;
				Win32API.SetWindowPos(handle, IntPtr.Zero, (int)r.Left, (int)r.Top, (int)r.Width, (int)r.Height, SWP.NOZORDER);

				Restore.Visibility = Visibility.Collapsed;
			}
			// Stored last, so the check above still sees the previous Maximized value.
			Setting.User.Maximized = maximize;
		}
		#endregion

		#region コマンド
		/// <summary>
		/// The Restore button is visible only while the window is virtually maximized.
		/// </summary>
		private void OnRestore(object sender, RoutedEventArgs e)
		{
			VirtualMaximize(false);
		}
		#endregion

		/// <summary>
		/// Hovering over a tab selects it.
		/// </summary>
		void OnTabMouseEnter(object sender, EventArgs e)
		{
			if (!(sender is TabItem ti)) return;
			ti.IsSelected = true;
		}
	}
}
