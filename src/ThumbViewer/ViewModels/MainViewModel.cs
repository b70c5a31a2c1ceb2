/*
 * Acts as the main window's view model. It owns the tab list, keeps the selected tab in cur_tab,
 * and sends work to that tab from several sources: tool buttons, key actions, the display,
 * operation and filter panels, and the static events of every tab. Bookmarks and a 20-entry
 * history open folders through the current tab's SetSelNode. Drag-and-drop has three parts:
 * OnDragRequest records the dragged items in fields while DoDragDrop runs, OnDragOver picks the
 * action into Setting.DragAct, and OnDropRequest carries it out with the shell file operation, zip
 * updates or a generated mklink batch. OnLoaded restores tabs and must run before any handler that
 * reads cur_tab, and Clearance writes them back to the same settings path.
 */
using Common;

using System;
using System.Collections.ObjectModel;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;

using Reactive.Bindings;
using Reactive.Bindings.Extensions;

using System.Reactive;
using System.Reactive.Linq;

using static Common.Function;
using static Win32.Win32API;

namespace ThumbViewer.ViewModels
{
	using Win32;
	using Models;
	using System.Threading.Tasks;
	using System.Windows;
	using System.Windows.Input;

	internal class MainViewModel : DisposableBase
	{
		/// <summary>
		/// A non-negative value starts navigation to that bookmark in OnBookmark_Async, which then
		/// resets it to -1; -1 means nothing is selected.
		/// </summary>
		public ReactivePropertySlim<int> BookmarkIndex { get; } = new ReactivePropertySlim<int>(-1);
		/// <summary>
		/// Works like BookmarkIndex: a non-negative value opens that History entry in
		/// OnHistory_Async and is reset to -1 afterwards.
		/// </summary>
		public ReactivePropertySlim<int> HistoryIndex { get; } = new ReactivePropertySlim<int>(-1);

		public ObservableCollection<TabViewModel> TabList { get; } = new ObservableCollection<TabViewModel>();
		/// <summary>
		/// Index into TabList. OnTabChanged reads it to set cur_tab and ignores -1.
		/// </summary>
		public ReactivePropertySlim<int> TabIndex { get; } = new ReactivePropertySlim<int>(-1);
		/// <summary>
		/// Edit box for renaming the current tab. It is refilled from the tab's name on each tab
		/// switch and applied by TabRenameCommand.
		/// </summary>
		public ReactivePropertySlim<string> TabName { get; } = new ReactivePropertySlim<string>();
		/// <summary>
		/// Made visible by the タブを追加 key action and collapsed again once AddTab has added the tab.
		/// </summary>
		public ReactivePropertySlim<Visibility> NewTabVisibility { get; } = new ReactivePropertySlim<Visibility>(Visibility.Collapsed);
		public ReactivePropertySlim<string> NewTabName { get; } = new ReactivePropertySlim<string>();
		/// <summary>
		/// Same pattern for duplication: shown by the タブをコピー key action and collapsed by
		/// DuplicateTab.
		/// </summary>
		public ReactivePropertySlim<Visibility> DuplicateTabVisibility { get; } = new ReactivePropertySlim<Visibility>(Visibility.Collapsed);
		public ReactivePropertySlim<string> DuplicateTabName { get; } = new ReactivePropertySlim<string>();

		public DisplayViewModel Display { get; } = new DisplayViewModel();
		public FileOperateViewModel Operate { get; } = new FileOperateViewModel();
		public FilterViewModel Filter { get; } = new FilterViewModel();
		public ExifViewModel Exif { get; } = new ExifViewModel();
		public ToolViewModel Tool { get; } = new ToolViewModel();
		public OptionViewModel Option { get; } = new OptionViewModel();

		public ReactivePropertySlim<string> TitleString { get; } = new ReactivePropertySlim<string>(string.Empty);
		/// <summary>
		/// Toolbar font looked up in the shared settings on every read.
		/// </summary>
		public FontModel Font => Setting.FontOption[FontKind.ツールバー];
		/// <summary>
		/// Most recent first, with at most 20 entries. It is loaded in the constructor and updated
		/// by OnFolderSelChange.
		/// </summary>
		public ObservableCollection<string> History { get; }
		/// <summary>
		/// Follows Setting.MainOption.ShowBookmark: Visible when it is true, Collapsed when it is
		/// false.
		/// </summary>
		public ReadOnlyReactivePropertySlim<Visibility> BoolmarkVisible { get; }
		public ReactiveCommand TabRenameCommand { get; }
		public ReactiveCommand NewTabCommand { get; }
		public ReactiveCommand DuplicateTabCommand { get; }

		public ReactiveCommand<FileKeyAction> ToolButtonCommand { get; } = new ReactiveCommand<FileKeyAction>();
		/// <summary>
		/// Raised whenever Display raises its own FixRequest. The empty default handler lets it be
		/// invoked without a null check.
		/// </summary>
		public event Action FixRequest = () => { };

		/// <summary>
		/// Drag state. OnDragRequest sets it just before DoDragDrop and clears it right after that
		/// call returns, so a drop that this window handles during the call can see its source
		/// items and archive root.
		/// </summary>
		private bool is_self_drag;
		private IItem[] drag_item_array;
		private string drag_archive_root;
		/// <summary>
		/// The tab that all forwarded requests act on. It stays null until OnLoaded sets TabIndex
		/// and OnTabChanged assigns it.
		/// </summary>
		private TabViewModel cur_tab;

		public MainViewModel()
		{
			// Paired with the DecrementDisable at the end of OnLoaded.
			Setting.IncrementDisable();
			BoolmarkVisible = Setting.MainOption.ShowBookmark.Select(x => x ? Visibility.Visible : Visibility.Collapsed)
				.ToReadOnlyReactivePropertySlim(Visibility.Visible);
			BookmarkIndex.PropertyChanged += OnBookmark_Async;
			HistoryIndex.PropertyChanged += OnHistory_Async;
			TabIndex.PropertyChanged += OnTabChanged;

			// These lambdas read cur_tab when they run, not when they are attached, so they always
			// reach whichever tab is current.
			Display.AdvanceRequest += x => cur_tab.Advance(x);
			Display.FixRequest += () => FixRequest();

			// History is restored from the user store under the class name plus "_History", the
			// same key Clearance writes; an empty list is used when nothing is stored.
			if (Setting.User.TryLoadArray(GetType().Name + "_History", out string[] his_array))
			{
				History = new ObservableCollection<string>(his_array);
			}
			else
			{
				History = new ObservableCollection<string>();
			}
			ToolButtonCommand.Subscribe(ExecuteKeyAction);

			// The rename command can execute only while TabName holds a name that is not
			// whitespace.
			TabRenameCommand = new ReactiveCommand(TabName.Select(x => !string.IsNullOrWhiteSpace(x)));
			TabRenameCommand.Subscribe(RenameTab);
			NewTabCommand = new ReactiveCommand();
			NewTabCommand.Subscribe(() => AddTab(NewTabName.Value));
			DuplicateTabCommand = new ReactiveCommand();
			DuplicateTabCommand.Subscribe(DuplicateTab);

			Setting.ShowExif.PropertyChanged += OnExifShowChanged;
			Setting.ExternalTool.ExecuteRequest += () => cur_tab.ExecuteOperate(Operate, OperateKind.外部ツール);
			Operate.OperateRequest += x => cur_tab.ExecuteOperate(Operate, x);
			Filter.FilterChanged += OnFilter;

			// These events are reached through the TabViewModel type, so they are static: requests
			// from every tab, including tabs created later, arrive at these handlers.
			TabViewModel.CloseRequest += OnTabClose;
			TabViewModel.Executed += OnExecute;
			TabViewModel.FocusChanged += OnFocusChanged;
			TabViewModel.FolderSelected += OnFolderSelChange;
			TabViewModel.DropRequest += OnDropRequest;
			TabViewModel.DragRequest += (x, y) => OnDragRequest(x, y);
			TabViewModel.RegexSelRequest += OnRegexSelRequest;
			TabViewModel.NewFolderRequest += Operate.SetNewItemTemporary;
			TabViewModel.RenameFolderRequest += x => Operate.SetRenameTemporary(x, true);
			TabViewModel.NewTabRequest += OnNewTabRequest;

			Disposables.Add(Operate);
			Disposables.Add(Filter);
			Disposables.Add(Exif);
		}

		//-------------------------------------------
		// - タブ操作
		//-------------------------------------------
		#region

		/// <summary>
		/// タブ追加ボタン
		/// </summary>
		private void AddTab(string name)
		{
			// An empty name is replaced by the first unused "タブ (n)" counting from 1. With "タブ
			// (1)" and "タブ (3)" present, the new tab gets "タブ (2)".
			if (string.IsNullOrEmpty(name))
			{
				// 指定なしの場合は自動命名
				int count = 1;
				while (true)
				{
					name = $"タブ ({count})";
					if (!TabList.Any(x => x.Name.Value == name))
						break;
					++count;
				}
			}
			// The new tab goes to the end of the list. TabIndex is not changed, so the current tab
			// stays selected.
			TabList.Add(new TabViewModel(name));
			NewTabVisibility.Value = Visibility.Collapsed;
		}

		/// <summary>
		/// 複製追加ボタン
		/// </summary>
		private async void DuplicateTab()
		{
			string name = DuplicateTabName.Value;
			if (string.IsNullOrEmpty(name))
			{
				// 指定なしの場合は自動命名
				int count = 1;
				while (true)
				{
					name = $"タブ ({count})";
					if (!TabList.Any(x => x.Name.Value == name))
						break;
					++count;
				}
			}
			// The copy is built from cur_tab and then opened at cur_tab's selected folder; a null
			// path is passed when the current tab has no selection.
			TabList.Add(new TabViewModel(name, cur_tab));
			await TabList.Last().SetSelNode(cur_tab.SelNode?.TreePath);
			DuplicateTabVisibility.Value = Visibility.Collapsed;
		}

		/// <summary>
		/// フォルダーブックマーク実行
		/// </summary>
		private async ValueTask ExecuteBookmark(int index)
		{
			// Only the upper bound is checked. With three bookmarks, index 3 or more gives the
			// warning.
			if (Setting.ExternalTool.BookmarkList.Count <= index)
			{
				Warning("ブックマークの番号指定が範囲外です。");
				return;
			}
			string path = Setting.ExternalTool.BookmarkList.ElementAtOrDefault(index)?.Path;
			if (path == null)
				return;

			// SetSelNode reports false when the folder cannot be opened, and the user is then
			// offered removal of that bookmark.
			bool isGood = await cur_tab.SetSelNode(path);
			if (isGood == false)
			{
				var ret = MessageBox.Show($"選択されたフォルダを開けません。\nブックマークから削除しますか？\n\n・{path}"
					, "Comfirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
				if (ret == MessageBoxResult.Yes)
				{
					Setting.ExternalTool.RemoveBookmark(path);
				}
			}
			return;
		}

		/// <summary>
		/// タブ削除
		/// </summary>
		private void RemoveTab(object target)
		{
			// The last remaining tab is never removed, and a locked tab is refused with a message.
			if (TabList.Count <= 1)
				return;
			if (!(target is TabViewModel tabViewModel))
				return;
			if (tabViewModel.Locked.Value)
			{
				Information($"タブ\"{tabViewModel.Name.Value}\"はロックされています。");
				return;
			}
			// Selection moves off the tab before it is removed, to index 1 when it was first and
			// to index 0 otherwise. OnTabChanged then points cur_tab at a different tab.
			if (tabViewModel == cur_tab)
			{
				// 選択されているタブの場合は切り替える
				if (TabIndex.Value == 0)
					TabIndex.Value = 1;
				else
					TabIndex.Value = 0;
			}
			TabList.Remove(tabViewModel);
			// The removed tab is disposed here. Tabs still in the list are disposed in Clearance
			// after they are saved.
			tabViewModel.Dispose();
		}

		/// <summary>
		/// 選択インデックスが変更になった
		/// </summary>
		private async void OnBookmark_Async(object sender, PropertyChangedEventArgs e)
		{
			// Resetting the index to -1 in the finally block raises PropertyChanged again, and
			// this guard turns that second call into a no-op.
			if (BookmarkIndex.Value < 0)
				return;
			try
			{
				string path = Setting.ExternalTool.BookmarkList.ElementAtOrDefault(BookmarkIndex.Value)?.Path;
				if (path == null)
					return;

				bool isGood = await cur_tab.SetSelNode(path);
				if (isGood == false)
				{
					var ret = MessageBox.Show($"選択されたフォルダを開けません。\nブックマークから削除しますか？\n\n・{path}"
						, "Comfirmation", MessageBoxButton.YesNo, MessageBoxImage.Question);
					if (ret == MessageBoxResult.Yes)
					{
						Setting.ExternalTool.RemoveBookmark(path);
					}
				}
			}
			catch
			{ }
			finally
			{
				// After a short pause the selection is cleared, so picking the same bookmark again
				// still raises a change. Errors are swallowed, so the index is reset even when
				// navigation fails.
				await Sleep(100);
				BookmarkIndex.Value = -1;
			}
		}

		/// <summary>
		/// 表示対象が変更になった
		/// </summary>
		private void OnExifShowChanged(object sender, EventArgs e)
		{
			// Turning the Exif view on loads data for the current tab's first focused item inside
			// its archive root; turning it off clears it.
			if (Setting.ShowExif.Value)
			{
				Exif.SetExif(cur_tab.FocusItem1?.FullPath, cur_tab.ArchiveRoot);
			}
			else
			{
				Exif.Clear();
			}
		}

		/// <summary>
		/// フィルター変更があった
		/// </summary>
		private void OnFilter()
		{
			// One filter setting is applied to every tab, not only the current one.
			foreach (var tab in TabList)
			{
				tab.SetFilter(Filter.IsApplied.Value, Filter.IsFiltered);
			}
		}

		/// <summary>
		/// パターン選択クリック
		/// </summary>
		private void OnRegexSelRequest(ItemModel target)
		{
			// Stops when the clicked item is not accepted as the base file for pattern selection.
			if (Operate.RegexSelection.SetBaseFile(target) == false)
				return;
			cur_tab.ExecuteOperate(Operate, OperateKind.パターン選択);
		}

		/// <summary>
		/// タブ切り替え
		/// </summary>
		private void OnTabChanged(object sender, EventArgs e)
		{
			// -1 occurs while nothing is selected. Selecting the tab that is already current is
			// also ignored.
			if (TabIndex.Value < 0)
				return;
			var tabViewModel = TabList[TabIndex.Value];
			if (tabViewModel == cur_tab)
				return;
			cur_tab = tabViewModel;
			// Title, rename box, operation target and the Exif/display panels are refreshed from
			// the newly selected tab, as if its focus had just changed.
			TitleString.Value = cur_tab.TitleString.Value;
			TabName.Value = cur_tab.Name.Value;
			Operate.SetCurrentNode(cur_tab.SelNode);
			OnFocusChanged(cur_tab.FocusItem1, cur_tab.FocusItem2);
		}

		/// <summary>
		/// 閉じる
		/// </summary>
		private void OnTabClose(object tab)
		{
			RemoveTab(tab);
		}
		#endregion

		//-------------------------------------------
		// - ファイル処理
		//-------------------------------------------
		#region

		/// <summary>
		/// ドラッグ中に毎回呼ばれる
		/// </summary>
		public void OnDragOver(object sender, DragEventArgs e)
		{
			// Effects start as None, so every early return below refuses the drop.
			e.Effects = DragDropEffects.None;
			// ノード or zip内ファイル以外は関知しない
			if (e.Data.GetDataPresent("Shell IDList Array") == false && e.Data.GetDataPresent(Setting.VirtualDragId) == false)
				return;
			// マウス設定からアクション取得
			if (Setting.MainMouseOption.Drag.TryQuery(e.KeyStates, Keyboard.PrimaryDevice.Modifiers, out FileDragAction act) == false)
				return;

			// 要素確認
			Setting.DragAct = FileDragAction.なし;
			// The action chosen by the mouse settings is narrowed to what the source allows. 移動
			// falls back to コピー when only copying is allowed; each other action is kept only when
			// its own effect is allowed; anything else leaves なし. The result goes to
			// Setting.DragAct, which OnDropRequest reads.
			switch (act)
			{
				case FileDragAction.移動:
					if ((e.AllowedEffects & DragDropEffects.Move) != 0)
					{
						Setting.DragAct = FileDragAction.移動;
					}
					else if ((e.AllowedEffects & DragDropEffects.Copy) != 0)
					{
						Setting.DragAct = FileDragAction.コピー;
					}
					break;

				case FileDragAction.コピー:
				case FileDragAction.簡易同期:
					if ((e.AllowedEffects & DragDropEffects.Copy) != 0)
					{
						Setting.DragAct = act;
					}
					break;

				case FileDragAction.リンク:
				case FileDragAction.相対Symリンク:
				case FileDragAction.絶対Symリンク:
				case FileDragAction.ジャンクション:
				case FileDragAction.ハードリンク:
					if ((e.AllowedEffects & DragDropEffects.Link) != 0)
					{
						Setting.DragAct = act;
					}
					break;
			}

			// The cursor effect mirrors the chosen action: every link variant shows Link, and 簡易同期
			// shows Copy.
			switch (Setting.DragAct)
			{
				case FileDragAction.移動:
					e.Effects = DragDropEffects.Move;
					break;

				case FileDragAction.コピー:
				case FileDragAction.簡易同期:
					e.Effects = DragDropEffects.Copy;
					break;

				case FileDragAction.リンク:
				case FileDragAction.相対Symリンク:
				case FileDragAction.絶対Symリンク:
				case FileDragAction.ジャンクション:
				case FileDragAction.ハードリンク:
					e.Effects = DragDropEffects.Link;
					break;

				default:
					e.Effects = DragDropEffects.None;
					break;
			}
		}

		/// <summary>
		/// 要素がドラッグされた
		/// </summary>
		private void OnDragRequest(IItem[] item_array, string archive_root)
		{
			// ドロップ対象となる操作を取得
			DragDropEffects effect = DragDropEffects.Copy | DragDropEffects.Scroll;
			// Copy and Scroll are always offered. Move is added only outside an archive, and when
			// every path starts with a letter only the first item's drive is checked: items under
			// C:\ on a fixed disk get Move, while a CD-ROM drive withholds it. Paths that do not
			// start with a letter get Move without a drive check.
			if (string.IsNullOrEmpty(archive_root))
			{
				// アーカイブ内でない
				if (item_array.All(x => char.IsLetter(x.FullPath[0])))
				{
					// ドライブ項目
					var inf = new DriveInfo(item_array[0].FullPath);
					if (inf.DriveType != DriveType.CDRom)
						effect |= DragDropEffects.Move;
				}
				else
				{
					effect |= DragDropEffects.Move;
				}
			}

			// Link is also offered only outside an archive, so items inside one can only be
			// copied.
			if (string.IsNullOrEmpty(archive_root))
			{
				// アーカイブ内でない
				effect |= DragDropEffects.Link;
			}

			// 参照セットを保存
			is_self_drag = true;
			// These fields must be set before DoDragDrop, which does not return until the drag
			// ends. A drop onto this window is handled inside that call and reads them.
			drag_archive_root = archive_root;
			drag_item_array = item_array;

			// The data carries both the shell ID list built from each item's Shell and the plain
			// path list under FileDrop.
			using (var ids = CreateIdArrayStream(item_array.Select(x => x.Shell)))
			{
				var data = new DataObject("Shell IDList Array", ids);

				data.SetData(DataFormats.FileDrop, item_array.Select(x => x.FullPath).ToArray());

				try
				{
					// Exceptions raised by the drag itself are ignored, so the fields below are
					// still reset.
					DragDrop.DoDragDrop(Application.Current.MainWindow, data, effect);
				}
				catch
				{ }
			}

			// 参照セット削除
			is_self_drag = false;
			drag_archive_root = null;
			drag_item_array = null;
			return;
		}

		/// <summary>
		/// 要素が目的地にドロップされた
		/// </summary>
		private async void OnDropRequest(DragEventArgs e, string dst_archive_root, IItem dst_node)
		{
			string inner_folder;
			string entry_name;
			ZipArchiveEntry src_entry;
			// 処理実行
			if (Setting.DragAct == FileDragAction.なし)
				return;
			// 参照セットを保存
			bool is_self_drag = this.is_self_drag;
			// The drag fields are copied into locals before the first await, because OnDragRequest
			// clears them as soon as DoDragDrop returns, which can happen while this method is
			// still waiting.
			bool is_drag_from_compress = !string.IsNullOrEmpty(drag_archive_root);
			var src_item_array = drag_item_array;
			IFileOperation operation = null;
			string src_archive_root = drag_archive_root;
			string temp_path = null;

			// Paired with the DecrementDisable in the finally block, which also runs on each early
			// return inside the try.
			Setting.IncrementDisable();
			try
			{
				switch (Setting.DragAct)
				{
					case FileDragAction.リンク:
						{
							// Shortcuts cannot be placed inside an archive. Each dropped path gets
							// a shortcut in the destination folder, named after the item's file
							// name with its extension changed to .lnk: C:\pics\a.jpg dropped on
							// D:\out gives D:\out\a.lnk targeting it, with C:\pics as the working
							// directory.
							if (string.IsNullOrEmpty(dst_archive_root) == false)
							{
								Warning("zipフォルダ内へのリンク作成は出来ません。");
								break;
							}
							foreach (string path in (e.Data as DataObject)?.GetFileDropList())
							{
								// .lnkの作成は .NET API だと非対応なので COM インターフェイス
								dynamic client = CreateShortcut(Path.Combine(dst_node.FullPath, Path.ChangeExtension(GetFileName(path), ".lnk")));
								client.TargetPath = path;
								client.WorkingDirectory = Path.GetDirectoryName(path);
								client.Save();
								SafeRelease(ref client);
							}
						}
						break;
					case FileDragAction.移動:
					case FileDragAction.コピー:
					case FileDragAction.簡易同期:
						// D&Dの受付
						// ファイル一覧取得
						var file_array = e.Data.GetData(DataFormats.FileDrop) as string[];
						// The whole drop is abandoned if any path is the destination itself or
						// lies directly in it. Dropping D:\p\a.jpg onto D:\p does nothing.
						if (file_array != null)
						{
							// 送り先と送り元が同じ場合は、処理しない
							foreach (var path in file_array)
							{
								if (path == dst_node.FullPath || Path.GetDirectoryName(path) == dst_node.FullPath)
									return;
							}
						}
						await Task.Run(() =>
						{
							// For a folder destination, the shell's IFileOperation moves or copies
							// the dragged data object. 簡易同期 is a copy with the flags below set
							// before PerformOperations.
							if (string.IsNullOrEmpty(dst_archive_root))
							{
								// 送り先はフォルダ
								if (!(e.Data is System.Runtime.InteropServices.ComTypes.IDataObject iDataObject))
									return;

								operation = Activator.CreateInstance(Type.GetTypeFromCLSID(Guids.CLSID_FileOperation)) as IFileOperation;
								if (Setting.DragAct == FileDragAction.移動)
									operation.MoveItems(iDataObject, dst_node.Shell);
								else
									operation.CopyItems(iDataObject, dst_node.Shell);

								if (Setting.DragAct == FileDragAction.簡易同期)
								{
									operation.SetOperationFlags(
										FOF.NOCONFIRMATION |    // 問い合わせなし
										FOF.ALLOWUNDO |       // Undo情報保存
										FOF.NOCONFIRMMKDIR |    // フォルダ作成時に問い合わせなし
										FOF.KEEPNEWERFILE);     // 新しいファイルは上書きしない
								}
								operation.PerformOperations();
							}
							else
							{
								// inner_folder is the destination's path inside the archive with a
								// trailing backslash. Root D:\a.zip and node D:\a.zip\sub\x give
								// sub\x\; the root itself gives an empty string.
								if (dst_node.FullPath != dst_archive_root)
								{
									inner_folder = dst_node.FullPath.Substring(dst_archive_root.Length + 1) + @"\";
								}
								else
								{
									inner_folder = string.Empty;
								}

								// Only a drag that started in this window from inside an archive
								// takes this branch. Files from elsewhere go through
								// AddFilesToArchive.
								if (is_self_drag && is_drag_from_compress)
								{
									//自己参照の場合はエントリそのもの
									// Within one archive the entries are read from the archive
									// opened for update, because a second open of the file fails,
									// and a folder's entries are listed before any is added.
									using (var dstArchive = ZipFile.Open(dst_archive_root, ZipArchiveMode.Update))
									using (var srcArchive = (src_archive_root == dst_archive_root) ? dstArchive : ZipFile.Open(src_archive_root, ZipArchiveMode.Read))
									{
										foreach (var src_item in src_item_array)
										{
											// Item paths become zip entry names by cutting the
											// archive root and switching to forward slashes:
											// D:\a.zip\img\1.jpg becomes img/1.jpg.
											entry_name = src_item.FullPath.Substring(src_archive_root.Length + 1).Replace('\\', '/');
											src_entry = srcArchive.GetEntry(entry_name);
											if (src_entry != null)
											{
												//エントリのアドレスと一致すればそのままコピー
												using (var stream = src_entry.Open())
												{
													var retDialog = ArchiveLib.AddStreamToArchive(dstArchive, inner_folder, GetFileName(src_item.FullPath), stream);
													if (retDialog != MessageBoxResult.OK)
														return;
												}
											}
											else
											{
												//一致しない場合はフォルダとして中身を列挙していく
												entry_name = entry_name + '/';
												// A missing entry is taken as a folder. Every file
												// entry under the name plus "/" is added with the
												// folder name kept, so folder img with entry
												// img/1.jpg lands as img/1.jpg under inner_folder.
												// Any dialog result other than OK stops the rest of
												// the drop.
												foreach (var src_sub_entry in srcArchive.Entries.Where(x => x.FullName.StartsWith(entry_name) && (x.FullName.Last() != '/')).ToArray())
												{
													using (var stream = src_sub_entry.Open())
													{
														var inner_path = GetFileName(src_item.FullPath) + '/' + src_sub_entry.FullName.Substring(entry_name.Length);
														var retDialog = ArchiveLib.AddStreamToArchive(dstArchive, inner_folder, inner_path, stream);
														if (retDialog != MessageBoxResult.OK)
															return;    // キャンセルなら中止
													}
												}
											}
										}
									}
								}
								else
								{
									// Outside files are added only when the data carried a
									// FileDrop path list.
									if (file_array != null)
									{
										using (var dstArchive = ZipFile.Open(dst_archive_root, ZipArchiveMode.Update))
										{
											ArchiveLib.AddFilesToArchive(dstArchive, inner_folder, file_array);
										}
									}
								}
							}
						});
						break;

					case FileDragAction.相対Symリンク:
					case FileDragAction.絶対Symリンク:
					case FileDragAction.ジャンクション:
					case FileDragAction.ハードリンク:
						// Symbolic links, junctions and hard links are made only between ordinary
						// folders. With an archive at either end, the drop does nothing.
						if (string.IsNullOrEmpty(dst_archive_root) && (is_drag_from_compress == false))
						{
							await Task.Run(() =>
							{
								// コマンドで実行する
								file_array = e.Data.GetData(DataFormats.FileDrop) as string[];
								// The links are created by mklink lines in a temporary batch file
								// written in Shift-JIS. /D makes a directory symlink, /J a
								// junction and /H a hard link; no switch makes a file symlink.
								temp_path = GetTempFilePath(@"bat");
								using (var writer = new StreamWriter(temp_path, false, System.Text.Encoding.GetEncoding("Shift-JIS")))
								{
									switch (Setting.DragAct)
									{
										case FileDragAction.相対Symリンク:
											{
												// The buffer for PathRelativePathTo is sized as the
												// destination path length plus the longest source
												// path plus 256. The link stores the path relative
												// to the destination folder: D:\a\x linked from D:\b
												// gives ..\a\x.
												var work_buff = new System.Text.StringBuilder(dst_node.FullPath.Length + file_array.Max(x => x.Length) + 256);
												foreach (string path in file_array)
												{
													work_buff.Clear();
													if (Directory.Exists(path))
													{
														// Directoryの相対リンク
														Win32API.PathRelativePathTo(work_buff, dst_node.FullPath, FileAttributes.Directory, path, FileAttributes.Directory);
														writer.WriteLine(@"mklink /D " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(work_buff.ToString()));
													}
													else if (File.Exists(path))
													{
														// Fileの相対リンク
														Win32API.PathRelativePathTo(work_buff, dst_node.FullPath, FileAttributes.Directory, path, FileAttributes.Normal);
														writer.WriteLine(@"mklink " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(work_buff.ToString()));
													}
												}
											}
											break;

										case FileDragAction.絶対Symリンク:
											foreach (string path in file_array)
											{
												if (Directory.Exists(path))
												{
													writer.WriteLine(@"mklink /D " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(path));
												}
												else if (File.Exists(path))
												{
													writer.WriteLine(@"mklink " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(path));
												}
											}
											break;

										case FileDragAction.ジャンクション:
											// Junctions are made only for existing folders and
											// hard links only for existing files; other paths are
											// skipped.
											foreach (string path in file_array.Where(x => Directory.Exists(x)))
											{
												writer.WriteLine(@"mklink /J " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(path));
											}
											break;

										case FileDragAction.ハードリンク:
											foreach (string path in file_array.Where(x => File.Exists(x)))
											{
												writer.WriteLine(@"mklink /H " + ToBatchArgument(dst_node.FullPath + @"\" + GetFileName(path)) + " " + ToBatchArgument(path));
											}
											break;
									}
								}

								// 管理者権限できる処理として実行
								using (var p = new Process())
								{
									// Only the two symlink actions run the batch with the runas
									// verb, which asks for elevation. The method waits for the
									// batch to finish so that the finally block can delete the
									// file.
									p.StartInfo.FileName = temp_path;
									p.StartInfo.UseShellExecute = true;
									p.StartInfo.CreateNoWindow = true;
									if ((Setting.DragAct == FileDragAction.相対Symリンク) || (Setting.DragAct == FileDragAction.絶対Symリンク))
										p.StartInfo.Verb = @"runas";
									p.Start();
									p.WaitForExit();
								}
							});
						}
						break;
				}
			}
			catch (Exception ex)
			{ DisplayException("D&D実行中にエラーが発生しました。", ex); }
			finally
			{
				// Cleanup runs on every path out of the try: the COM operation is released, the
				// batch file is removed, and DecrementDisable balances the call made before the
				// try.
				SafeRelease(ref operation);
				if (string.IsNullOrEmpty(temp_path) == false && File.Exists(temp_path))
					File.Delete(temp_path);
				Setting.DecrementDisable();
			}
		}

		/// <summary>
		/// バッチファイル用に引数を引用符で囲み、%を展開されないようにする
		/// </summary>
		private static string ToBatchArgument(string value)
		{
			// Embedded quotes are removed and each % is doubled, because a batch file reads %% as
			// a single percent sign. For example, 50%"off becomes "50%%off".
			return "\"" + value.Replace("\"", string.Empty).Replace("%", "%%") + "\"";
		}

		/// <summary>
		/// 実行リクエスト
		/// </summary>
		public void OnExecute(ItemModel item1, ItemModel item2, bool as_admin)
		{
			// For shortcuts the preview uses the target path, while the launch below still uses
			// the shortcut's own path.
			string path1 = null;
			string path2 = null;
			if (item1 != null)
			{
				path1 = item1.IsShortcut ? item1.ShortcutTarget : item1.FullPath;
			}
			if (item2 != null)
			{
				path2 = item2.IsShortcut ? item2.ShortcutTarget : item2.FullPath;
			}

			// When the display panel accepts the item(s), nothing is launched. Otherwise the first
			// item is executed from its own folder, elevated when as_admin is set.
			if (Display.SetDisplay(path1, path2, cur_tab.ArchiveRoot))
				return;

			Execute(item1.FullPath, item1.DirPath, string.Empty, as_admin);
		}

		/// <summary>
		/// フォーカス(選択)要素が変更
		/// </summary>
		public void OnFocusChanged(ItemModel item1, ItemModel item2)
		{
			string path1 = null;
			string path2 = null;
			// The rename panel targets the focused item only outside archives. Inside one, or with
			// no focused item, its target is cleared.
			if ((item1 != null) && (string.IsNullOrEmpty(cur_tab.ArchiveRoot)))
			{
				Operate.Rename.SetTarget(item1, item1.IsFolder);
			}
			else
			{
				Operate.Rename.SetTarget(null, false);
			}

			if (item1 != null)
			{
				path1 = item1.IsShortcut ? item1.ShortcutTarget : item1.FullPath;
			}
			if (item2 != null)
			{
				path2 = item2.IsShortcut ? item2.ShortcutTarget : item2.FullPath;
			}

			// The Exif and display panels are refreshed only while they are shown.
			if (Setting.ShowExif.Value)
			{
				Exif.SetExif(path1, cur_tab.ArchiveRoot);
			}
			if (Setting.ShowDisplay.Value)
			{
				Display.SetDisplay(path1, path2, cur_tab.ArchiveRoot);
			}
		}

		/// <summary>
		/// フォルダ選択変更
		/// </summary>
		public void OnFolderSelChange()
		{
			// History stays most recent first without duplicates: the path is removed, then
			// inserted at the top. When that makes 21 entries, the one at index 20, the oldest, is
			// dropped.
			if (cur_tab.SelNode != null)
			{
				// ヒストリー登録
				History.Remove(cur_tab.SelNode.TreePath);
				History.Insert(0, cur_tab.SelNode.TreePath);
				if (20 < History.Count)
				{
					// 個数上限確認
					History.RemoveAt(20);
				}
				// 保存しておく
				JsonSerialize(@"Setting\History", History);
			}
			// Title and operation target are refreshed even when no folder is selected.
			TitleString.Value = cur_tab.TitleString.Value;
			Operate.SetCurrentNode(cur_tab.SelNode);
		}
		#endregion

		//-------------------------------------------
		// - ヒストリー
		//-------------------------------------------
		#region
		/// <summary>
		/// 選択インデックスが変更になった
		/// </summary>
		private async void OnHistory_Async(object sender, PropertyChangedEventArgs e)
		{
			// As with bookmarks, the reset to -1 below re-enters this method and stops at this
			// check. The reset waits until navigation and any message have finished.
			if (HistoryIndex.Value < 0)
				return;
			try
			{
				bool isGood = await cur_tab.SetSelNode(History[HistoryIndex.Value]);
				if (isGood == false)
				{
					Common.Function.Information($"選択されたフォルダは存在しません。\n\n・{History[HistoryIndex.Value]}");
				}
			}
			catch
			{ }
			finally
			{
				await Sleep(100);
				HistoryIndex.Value = -1;
			}
		}
		#endregion

		//-------------------------------------------
		// - ロード / セーブ
		//-------------------------------------------
		#region
		/// <summary>
		/// ウィンドウ初期化が終わり
		/// </summary>
		public void OnLoaded()
		{
			// Tabs can be restored from two layouts at one settings path. One is a folder with one
			// file per tab, whose names are all digits; these are read in string order, so 10
			// comes before 2. The other is a single file holding a tab count and then that many
			// tab records, the format Clearance writes.
			string tab_folder = ToAbsolutePath(@"Setting\Tab");
			// Tabの生成
			if (Directory.Exists(tab_folder))
			{
				foreach (var file_path in Directory.GetFiles(tab_folder).Where(x => GetFileName(x).All(y => char.IsDigit(y))).OrderBy(x => x))
				{
					// A file that fails to read is skipped, and the remaining files are still
					// loaded.
					try
					{
						using (var reader = new BinaryReader(File.OpenRead(file_path)))
						{
							TabList.Add(new TabViewModel(reader));
						}
					}
					catch
					{ }
				}
			}
			if (File.Exists(tab_folder))
			{
				// If a record fails partway, the tabs read before it are kept and the rest are
				// dropped.
				try
				{
					using (var reader = new BinaryReader(File.OpenRead(tab_folder)))
					{
						int count = reader.ReadInt32();
						for (int i = 0; i < count; i++)
						{
							TabList.Add(new TabViewModel(reader));
						}
					}
				}
				catch
				{ }
			}

			// At least one tab exists before TabIndex is set to 0, which makes OnTabChanged assign
			// cur_tab; handlers that use cur_tab depend on this step.
			if (TabList.Any() == false)
				AddTab(string.Empty);

			TabIndex.Value = 0;

			// ドライブの監視を開始
			TreeViewModel.BeginDriveObserve();
			// Balances the IncrementDisable made in the constructor.
			Setting.DecrementDisable();
		}
		/// <summary>
		/// 新しいタブのリクエストがあった
		/// </summary>
		private async void OnNewTabRequest(IItem node)
		{
			// The new tab is always auto-named with the first unused "タブ (n)". It copies the
			// current tab and opens the requested folder.
			int count = 1;
			string name;
			while (true)
			{
				name = $"タブ ({count})";
				if (!TabList.Any(x => x.Name.Value == name))
					break;
				++count;
			}
			TabList.Add(new TabViewModel(name, cur_tab));
			await TabList.Last().SetSelNode(node.TreePath);
		}

		/// <summary>
		/// ブックマーク登録削除
		/// </summary>
		private void AddBookmark(bool add)
		{
			// Adds or removes the current tab's selected folder, so the current tab needs a
			// selected folder.
			string path = cur_tab.SelNode.TreePath;
			if (add)
			{
				Setting.ExternalTool.AddBookmark(path);
			}
			else
			{
				Setting.ExternalTool.RemoveBookmark(path);
			}
		}
		#endregion
		#region
		/// <summary>
		/// キー入力動作登録
		/// </summary>
		public async void ExecuteKeyAction(FileKeyAction act)
		{
			// Window-level actions are handled here, and any action not listed goes to the current
			// tab. Setting.ClearDisable is called after every action, including the awaited ones.
			switch (act)
			{
				case FileKeyAction.元に戻す:
					Undo();
					break;

				case FileKeyAction.やり直し:
					Redo();
					break;

				case FileKeyAction.ブックマーク_追加:
					AddBookmark(true);
					break;

				case FileKeyAction.ブックマーク_削除:
					AddBookmark(false);
					break;

				case FileKeyAction.ブックマーク1に移動:
				case FileKeyAction.ブックマーク2に移動:
				case FileKeyAction.ブックマーク3に移動:
				case FileKeyAction.ブックマーク4に移動:
				case FileKeyAction.ブックマーク5に移動:
				case FileKeyAction.ブックマーク6に移動:
				case FileKeyAction.ブックマーク7に移動:
				case FileKeyAction.ブックマーク8に移動:
				case FileKeyAction.ブックマーク9に移動:
					// The bookmark-jump actions are assumed to have consecutive enum values, so
					// subtracting the first one turns it into index 0. Changing the enum numbering
					// breaks this mapping.
					await ExecuteBookmark(act - FileKeyAction.ブックマーク1に移動);
					break;

				case FileKeyAction.ディスプレイOFF:
					Win32API.DisplayOff();
					break;

				case FileKeyAction.設定ダイアログ:
					Setting.ShowOption.Value = true;
					break;

				case FileKeyAction.Exif情報ダイアログ:
					Setting.ShowExif.Value = true;
					break;

				case FileKeyAction.ツールダイアログ:
					Setting.ShowTool.Value = true;
					break;

				case FileKeyAction.タブを追加:
					NewTabVisibility.Value = Visibility.Visible;
					break;

				case FileKeyAction.タブを削除:
					RemoveTab(cur_tab);
					break;

				case FileKeyAction.タブをコピー:
					DuplicateTabVisibility.Value = Visibility.Visible;
					break;

				case FileKeyAction.タブをロック:
					// Toggles the lock that RemoveTab checks before removing a tab.
					cur_tab.Locked.Value = !cur_tab.Locked.Value;
					break;

				case FileKeyAction.タブを右に移動:
					// Moving reorders TabList without changing TabIndex. The last tab cannot move
					// right and the first cannot move left.
					if ((TabList.Count > TabIndex.Value + 1))
						TabList.Move(TabIndex.Value, TabIndex.Value + 1);
					break;

				case FileKeyAction.タブを左に移動:
					if ((TabIndex.Value > 0))
						TabList.Move(TabIndex.Value, TabIndex.Value - 1);
					break;
				case FileKeyAction.フィルターダイアログ:
					Filter.Show();
					break;
				case FileKeyAction.リネームダイアログ:
					Operate.Show(OperateKind.リネーム);
					break;
				case FileKeyAction.新規作成ダイアログ:
					Operate.Show(OperateKind.新規作成);
					break;
				case FileKeyAction.一括リネームダイアログ:
					Operate.Show(OperateKind.一括リネーム);
					break;
				case FileKeyAction.テーブル出力ダイアログ:
					Operate.Show(OperateKind.テーブル出力);
					break;
				case FileKeyAction.時刻書き換えダイアログ:
					Operate.Show(OperateKind.時刻書き換え);
					break;
				case FileKeyAction.パターン選択ダイアログ:
					Operate.Show(OperateKind.パターン選択);
					break;
				default:
					await cur_tab.ExecuteKeyAction(act);
					break;
			}
			Setting.ClearDisable();
		}
		#endregion

		/// <summary>
		/// Sends global keystrokes: Win+M minimises the open windows, Ctrl+Z is sent, Win+Shift+M
		/// restores the windows, and then this window is activated again. Key presses and releases
		/// are 10 ms apart, each chord is followed by 100 ms, and 500 ms pass before the first key.
		/// </summary>
		private async void Undo()
		{
			Setting.IncrementDisable();
			await Sleep(500);   // ちょっと待つ

			// カーソル移動
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), false);
			await Sleep(100);   // ちょっと待つ

			// 元に戻す
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftCtrl), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.Z), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftCtrl), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.Z), false);
			await Sleep(100);   // ちょっと待つ

			// カーソルを戻す
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftShift), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftShift), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), false);
			await Sleep(100);   // ちょっと待つ

			Application.Current.MainWindow.Activate();
			Setting.DecrementDisable();
		}

		/// <summary>
		/// Same key sequence and timing as Undo, with Ctrl+Y in place of Ctrl+Z.
		/// </summary>
		private async void Redo()
		{
			Setting.IncrementDisable();
			await Sleep(500);   // ちょっと待つ

			// カーソル移動
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), false);
			await Sleep(100);   // ちょっと待つ

			// やり直し
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftCtrl), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.Y), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftCtrl), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.Y), false);
			await Sleep(100);   // ちょっと待つ

			// カーソルを戻す
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftShift), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), true);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LWin), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.LeftShift), false);
			System.Threading.Thread.Sleep(10);
			KeyInput((byte)KeyInterop.VirtualKeyFromKey(Key.M), false);
			await Sleep(100);   // ちょっと待つ

			Application.Current.MainWindow.Activate();
			Setting.DecrementDisable();
		}

		/// <summary>
		/// タブ名を変更する
		/// </summary>
		private void RenameTab()
		{
			// Empty names are ignored; the command's can-execute check already rejects names that
			// are only whitespace.
			if (!string.IsNullOrEmpty(TabName.Value))
			{
				cur_tab.Name.Value = TabName.Value;
			}
		}

		/// <summary>
		/// メニュー表示
		/// </summary>
		public void SetShortcutState(string str)
		{
			// The same string is pushed to every tab.
			foreach (var tab in TabList)
			{
				tab.ShortcutState.Value = str;
			}
		}

		/// <summary>
		/// アプリ終了
		/// </summary>
		protected override void Clearance(bool disposing)
		{
			// Runs only when disposing. The per-tab folder layout read by OnLoaded is deleted and
			// replaced by a single file at the same path. The 500 ms sleep, plus up to ten
			// attempts 100 ms apart, give the file system time, so creation can wait about a
			// second before giving up.
			if (disposing)
			{
				// Shell通知終了
				ObserveChange.Dispose();

				// Written under the same key the constructor loads from.
				Setting.User.StoreArray(GetType().Name + "_History", History.ToArray());

				// タブ記録情報の更新
				var tab_path = ToAbsolutePath(@"Setting\Tab");
				// タブフォルダの削除
				if (Directory.Exists(tab_path))
				{
					Directory.Delete(tab_path, true);
					System.Threading.Thread.Sleep(500);
				}

				BinaryWriter tabWriter = null;
				for (int i = 0; i < 10; i++)
				{
					// 再生成を待つ
					try
					{
						tabWriter = new BinaryWriter(new FileStream(tab_path, FileMode.Create, FileAccess.Write, FileShare.Read));
					}
					catch
					{
						System.Threading.Thread.Sleep(100);
						continue;
					}
					break;
				}
				// If every attempt failed, nothing is written and the tabs are not disposed.
				// Otherwise the count comes first, then each tab saves its record and is disposed,
				// which matches the count-then-records read in OnLoaded.
				if (tabWriter != null)
				{
					// タブ数記録
					tabWriter.Write(TabList.Count);
					foreach (var tab in TabList)
					{
						// 記録保存
						tab.Save(tabWriter);
						// ゴミ掃除
						tab.Dispose();
					}
					tabWriter.Dispose();
				}
			}
		}
	}
}
