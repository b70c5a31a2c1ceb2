/*
 * Manages one browser tab, pairing a folder tree (Folders) with a file list (Files) and relaying
 * their events to the tab's owner through static events. When a node is selected in the tree, the
 * file list loads that folder and the title and breadcrumb list are rebuilt. Most relays fire only
 * while IsSelected is true, so only the visible tab reaches the owner. Virtual-folder drags and
 * drops are handled here; real items go out through DragRequest and DropRequest. A tab's name,
 * selected path, lock flag and tree are written by Save and read back, in the same order, by the
 * BinaryReader constructor.
 */
using Common;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Reflection;
using System.Threading.Tasks;
using System.Windows;
using ThumbViewer.Models;
using Win32;

namespace ThumbViewer.ViewModels
{
	/////////////////////////////////////////////////////////////////////////////////////////////////////////////////////
	//	タブ情報

	internal class TabViewModel : DisposableBase
	{
		#region プロパティ

		public TreeViewModel Folders { get; }
		public ListViewModel Files { get; }

		public bool IsSelected { get; set; } = false;		// UIスレッドからだけアクセス

		#endregion

		#region 参照アクセサ

		/// <summary>
		/// The node the tree reports as current. It is null when nothing is selected, and then
		/// ArchiveRoot is null as well.
		/// </summary>
		public TreeNodeModel SelNode { get => Folders.RepresentNode; }
		public string ArchiveRoot { get => SelNode?.ArchiveRoot; }
		public ItemModel FocusItem1 { get => Files.FocusItem1; }
		public ItemModel FocusItem2 { get => Files.FocusItem2; }

		#endregion

		#region 登録イベント

		/// <summary>
		/// These events are static and shared by every tab. Each starts with an empty delegate, so
		/// raising one with no subscribers does not throw.
		/// </summary>
		public static event Action<ItemModel, ItemModel, bool> Executed = delegate { };
		public static event Action<ItemModel, ItemModel> FocusChanged = delegate { };
		public static event Action FolderSelected = delegate { };
		public static event Action<DragEventArgs, string, IItem> DropRequest = delegate { };
		public static event Action<IItem[], string> DragRequest = delegate { };

		public static event Action<ItemModel> RegexSelRequest = delegate { };
		public static event Action<object> CloseRequest = delegate { };

		public static event Action<IItem> NewFolderRequest = delegate { };
		public static event Action<IItem> RenameFolderRequest = delegate { };
		public static event Action<IItem> NewTabRequest = delegate { };

		/// <summary>
		/// Raised by ExecuteRename and NotifyRenamed. Every live tab subscribes to it in its
		/// constructor and unsubscribes in Clearance.
		/// </summary>
		public static event Action<IItem, string> RenamedNotify = delegate { };
		/// <summary>
		/// Tells every tab of a rename made outside a tab, as a single rename does.
		/// </summary>
		public static void NotifyRenamed(IItem item, string dst_path) => RenamedNotify(item, dst_path);

		#endregion

		#region コマンド&プロパティ

		public ReactivePropertySlim<bool> Locked { get; } = new ReactivePropertySlim<bool>(false);

		public ReadOnlyReactivePropertySlim<Visibility> BreadCrumbVisible { get; }
		public ReadOnlyReactivePropertySlim<Visibility> StatusBarVisible { get; }

		/// <summary>
		/// Starts as ver_info. The static constructor runs before any instance initializer, so the
		/// value is already set.
		/// </summary>
		public ReactivePropertySlim<string> TitleString { get; } = new ReactivePropertySlim<string>(ver_info);
		public ReactivePropertySlim<string> Name { get; } = new ReactivePropertySlim<string>();
		public ObservableCollection<Tuple<string, string>> BreadCrumbList { get; } = new ObservableCollection<Tuple<string, string>>();

		/// <summary>
		/// The three slots are filled in the private constructor with the same property objects
		/// that Folders and Files expose, so updates from those models show through directly.
		/// </summary>
		public ReactivePropertySlim<string>[] StatusString { get; } = new ReactivePropertySlim<string>[3];		// 3画面
		public ReactivePropertySlim<bool> SubFolderStatus { get => Files.SubFolderStatus; }
		public ReactivePropertySlim<bool> FilterStatus { get; } = new ReactivePropertySlim<bool>(false);
		public ReactivePropertySlim<string> ShortcutState { get; } = new ReactivePropertySlim<string>();

		public ReactiveCommand<string> BreadCrumbCommand { get; } = new ReactiveCommand<string>();
		public ReactiveCommand CloseCommand { get; } = new ReactiveCommand();

		#endregion

		public int ID { get; }
		static string ver_info;

		/////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		static TabViewModel()
		{
			//----- DLLバージョン名
#pragma warning disable CA1416 // プラットフォームの互換性を検証
            Assembly asm = Assembly.GetExecutingAssembly();
			System.Reflection.AssemblyName asm_name = asm.GetName();
			// Minor is padded to two digits. For example, version 1.5 of an assembly named X gives
			// "X 1.05", and version 2.12 gives "X 2.12".
			ver_info = $"{asm_name.Name} {asm_name.Version.Major}.{asm_name.Version.Minor:00}";
#pragma warning restore CA1416 // プラットフォームの互換性を検証

			//----- 中継だけ
			TreeViewModel.NewFolderRequest += _ => NewFolderRequest(_);
			// The static constructor runs once, so each relay is subscribed once, however many
			// tabs exist. These relays have no IsSelected check.
			TreeViewModel.RenameFolderRequest += _ => RenameFolderRequest(_);
			TreeViewModel.NewTabRequest += _ => NewTabRequest(_);

			ListViewModel.NewFolderRequest += _ => NewFolderRequest(_);
			ListViewModel.RenameFolderRequest += _ => RenameFolderRequest(_);
			ListViewModel.NewTabRequest += _ => NewTabRequest(_);
		}
		/// <summary>
		/// Shared setup called by every public constructor. Folders and Files are added to
		/// Disposables so they are released along with the tab.
		/// </summary>
		private TabViewModel() {
			Folders = new TreeViewModel();
			Files = new ListViewModel();
			Disposables.Add(Folders);
			Disposables.Add(Files);

			//----- イベント登録
			RenamedNotify += OnRenameNotify;

			Folders.Selected += OnFolderSelected;
			Folders.Addition += OnFolderAddition;
			Folders.Removal += OnFolderRemoval;
			Folders.DragRequest += OnDragRequest;
			Folders.DropRequest += OnDropRequest;

			Files.Executed += OnExecuted;
			Files.FocusChanged += OnFocusChanged;
			Files.DragRequest += OnDragRequest;
			Files.DropRequest += OnDropRequest;
			Files.RegexSelRequest += OnRegexSelRequest;
			Files.CancelRequest += OnCancel;

			//----- 表示管理
			BreadCrumbVisible = Setting.MainOption.ShowBreadCrumb
				.Select(x => x ? Visibility.Visible : Visibility.Collapsed)
				.ToReadOnlyReactivePropertySlim()
				.AddTo(this.Disposables);
			// Both visibilities follow the global settings. The subscriptions are added to
			// Disposables so that a closed tab stops listening.
			StatusBarVisible = Setting.MainOption.ShowStatusBar
				.Select(x => x ? Visibility.Visible : Visibility.Collapsed)
				.ToReadOnlyReactivePropertySlim()
				.AddTo(this.Disposables);

			//----- コマンド
			BreadCrumbCommand.Subscribe(OnBreadCrumb);
			CloseCommand.Subscribe(() => CloseRequest(this));			// タブ閉じる

			//----- プロパティ
			StatusString[0] = Folders.DriveStatus;
			// Slot 0 shows drive status, slot 1 the folder text and slot 2 the size text.
			StatusString[1] = Files.FolderString;
			StatusString[2] = Files.SizeString;

			//----- パンくずリスト
			BreadCrumbList.Add(Tuple.Create<string, string>("None", string.Empty));
		}
		/// <summary>
		/// Creates an empty tab. No folder is selected, so the breadcrumb keeps its "None"
		/// placeholder.
		/// </summary>
		public TabViewModel(string name) : this() {
			Name.Value = name;
		}
		/// <summary>
		/// Reads fields in the order Save writes them: name, selected path, lock flag, then the
		/// tree. Changing one method without the other breaks stored tabs.
		/// </summary>
		public TabViewModel(BinaryReader reader) : this() {
			//----- 読んだ順に反映
			Name.Value = reader.ReadString();
			var sel_path = reader.ReadString();
			Locked.Value = reader.ReadBoolean();
			Folders.Load(reader);

			if(!string.IsNullOrEmpty(sel_path)) {
				// Selection is applied only after Folders.Load so the node can be found. The task
				// is discarded and not awaited. An empty path, written when nothing was selected,
				// is skipped.
				var _ = Folders.SetSelNode(sel_path);
			}
		}
		/// <summary>
		/// Copies the source tab's tree through Folders.Duplicate. This constructor sets no
		/// selection.
		/// </summary>
		public TabViewModel(string name, TabViewModel src) : this() {
			Name.Value = name;
			Folders.Duplicate(src.Folders);
		}
		public void Advance(int count) {
			//----- アイテム走査
			Files.Advance(count);
		}
		/// <summary>
		/// The tree handles the action first and the list second. Each call is awaited, so the two
		/// never overlap.
		/// </summary>
		public async ValueTask ExecuteKeyAction(FileKeyAction act) {
			await Folders.ExecuteKeyAction(act);
			await Files.ExecuteKeyAction(act);
		}
		public async ValueTask<bool> SetSelNode(string path) {
			return await Folders.SetSelNode(path);
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		async void OnBreadCrumb(string path) {
			// The "None" placeholder carries an empty path, so clicking it does nothing.
			if(string.IsNullOrEmpty(path)) { return; }
			await Folders.SetSelNode(path);
		}
		async void OnCancel() {
			// Passing null clears the tree selection. OnFolderSelected then resets the title and
			// breadcrumb.
			await Folders.SetSelNode(null);
		}

		void OnDragRequest(IItem[] items, string archive_root) {
			if(!IsSelected) { return; }

			// A drag made up only of virtual items stays inside the application. Any real item
			// sends the whole set outward. An empty array satisfies All and takes the virtual
			// branch.
			if(items.All(x => x.Kind == NodeKinds.Virtual)) {
				VirtualDrag(items);		// 仮想フォルダは自力でドラッグ
				return;
			}
			DragRequest(items, archive_root);						// 実アイテムは外部へ
		}
		/// <summary>
		/// The handler is async void, so failures are caught here and shown as a warning instead of
		/// escaping.
		/// </summary>
		async void OnDropRequest(DragEventArgs e, string archive_root, IItem node) {
			if(!IsSelected) { return; }
			try {

				//----- 仮想ドロップ
				if(e.Data.GetDataPresent(Setting.VirtualDragId)) {
					await VirtualDrop(e, node);
					return;
				}

				//----- ノード展開
				if(node.Kind == NodeKinds.Virtual) {
					//----- 仮想ドロップ先ならD&Dを展開
					if(!(node is VirtualNode v_node)) {
						// A virtual-kind item that is not itself a VirtualNode is found by walking
						// down from Folders.Root, matching each FullPath segment to a DispName.
						// For example, "A\B" goes root→A→B. Any missing segment ends the drop
						// silently.
						v_node = Folders.Root;
						string[] path_array = node.FullPath.Split(Path.DirectorySeparatorChar);
						foreach (var name in path_array) {
							var item = v_node.SubNode?.OfType<VirtualNode>().FirstOrDefault(x => x.DispName == name);
							if(item == null) { return; }
							v_node = item;
						}
					}
					//----- シェルのD&Dから来たものだけ受け入れる
					var array = e.Data.GetData(DataFormats.FileDrop) as string[];
					v_node.RegisterRealItems(array);

					//----- 見てるフォルダに居たら更新
					if(v_node == SelNode) { await ExecuteKeyAction(FileKeyAction.ファイルリスト更新); }
					// A virtual target never falls through to DropRequest.
					return;
				}
				//----- 実フォルダへ
				DropRequest(e, archive_root, node);
			} catch {
				Function.Warning("D&Dに失敗しました。");
			}
		}
	
		// 仮想フォルダのドラッグ
		void VirtualDrag(IItem[] item_array) {
			DataObject data = new DataObject(Setting.VirtualDragId, item_array);
			// The item array is stored under VirtualDragId, which VirtualDrop reads back.
			// DoDragDrop does not return until the drag ends.
			DragDrop.DoDragDrop(Application.Current.MainWindow, data, DragDropEffects.All);    // *ブロッキングされる
		}
		async ValueTask VirtualDrop(DragEventArgs e, IItem dst_node) {
			// Only the move and copy settings are acted on. Any other drag action ignores the
			// drop.
			if(Setting.DragAct != FileDragAction.移動 && Setting.DragAct != FileDragAction.コピー) { return; }
			if(dst_node.Kind != NodeKinds.Virtual) {
				Function.Information("実フォルダ以下に仮想フォルダをコピー/移動できません。");
				return;
			}
			//----- 自分または自分の下にはドロップできない
			var array = e.Data.GetData(Setting.VirtualDragId) as IItem[];
			// Every item is checked before any is moved, so one bad item cancels the whole drop.
			// An item whose parent already is the target is skipped silently. A target equal to or
			// under an item is refused: "V\A\B" under "V\A" is rejected because the character
			// after the prefix is a separator, while "V\AB" is allowed.
			foreach(var item in array) {
				//----- 同じ場所はドロップしない
				if(Function.GetDirectoryName(item.FullPath) == dst_node.TreePath) { return; }

				//----- 仮想Dragのドラッグ元ノード
				if(dst_node.TreePath == item.FullPath || (dst_node.TreePath.StartsWith(item.FullPath) && dst_node.TreePath[item.FullPath.Length] == Path.DirectorySeparatorChar)) {
					Function.Information("自身やサブフォルダへのドロップはできません。");
					return;
				}
			}
			//----- ドロップ
			foreach (var item in array) {
				// Move and copy both go through RenameVirtualNode with an empty name. Copy adds
				// the true flag.
				if(Setting.DragAct == FileDragAction.移動) {
					await Folders.RenameVirtualNode(item, dst_node, string.Empty);
				} else if(Setting.DragAct == FileDragAction.コピー) {
					await Folders.RenameVirtualNode(item, dst_node, string.Empty, true);
				}
			}
			//----- 更新したフォルダを再表示
			await ExecuteKeyAction(FileKeyAction.ファイルリスト更新);
		}

		////// 親アクセスモジュール///////////

		// ノード展開
		async ValueTask OnFolderAddition(TreeNodeModel node) { await Files.AddFolder(node); }
		async ValueTask OnFolderRemoval(TreeNodeModel node) { await Files.RemoveFolder(node); }
		/// <summary>
		/// The file list is loaded before the breadcrumb is rebuilt.
		/// </summary>
		async ValueTask OnFolderSelected(TreeNodeModel node) {
			await Files.SetFolder(node);

			//----- パンくずリスト
			BreadCrumbList.Clear();
			// The loop stops at the node whose Parent is null, so the root is never listed.
			// Insert(0) gives root-to-leaf order: for a folder F on drive D, the list becomes [D,
			// F]. Drives show FullName; other nodes show DispName.
			if(node != null) {
				TitleString.Value = ver_info + " - " + node.FullPath;

				//----- パンくずリスト再構成
				for(var p = node; p.Parent != null; p = p.Parent) {
					if(p.Kind == NodeKinds.Drive) {
						BreadCrumbList.Insert(0, Tuple.Create(p.FullName, p.TreePath));
					} else {
						BreadCrumbList.Insert(0, Tuple.Create(p.DispName, p.TreePath));
					}
				}
			} else {
				TitleString.Value = ver_info;
				BreadCrumbList.Add(Tuple.Create<string, string>("None", string.Empty));
			}

			//----- アイテム起動後のフォルダ選択なら、イメージビューのリセットを通知
			if(IsSelected) { FolderSelected(); }
		}
		/// <summary>
		/// Tried in order: a folder opens in the tree; a .zip opens as a folder when both zip
		/// options are on, falling through if selection fails; a shortcut to an existing directory
		/// opens that directory. Everything else, including shortcuts to files, is raised to the
		/// owner.
		/// </summary>
		async void OnExecuted(ItemModel item1, ItemModel item2, bool as_admin) {
			if(!IsSelected) { return; }

			//--------------------
			//----- フォルダ
			if(item1.IsFolder) {
				await SetSelNode(item1.TreePath);
				return;
			}

			//--------------------
			//----- 設定で移動実行に変更
			if(Setting.TreeOption.ZipAsFolder.Value && Setting.TreeOption.ExecuteZipToMove.Value && string.Compare(item1.Ext, ".zip", true) == 0) {
				if(await SetSelNode(item1.TreePath)) { return; }
			}

			//--------------------
			//----- ショートカット
			if(item1.IsShortcut) {
				if(Directory.Exists(item1.ShortcutTarget)) {
					await SetSelNode(item1.ShortcutTarget);
					return;
				}
			}
			//----- ファイル
			Executed(item1, item2, as_admin);               // 親アクセスモジュールへ
		}
		/// <summary>
		/// The function reaches the list only when the filter is valid. Otherwise null is passed,
		/// which removes filtering.
		/// </summary>
		public void SetFilter(bool filter_valid, Func<ItemModel, bool> func) {
			FilterStatus.Value = filter_valid;
			Files.SetFilter(FilterStatus.Value ? func : null);
		}

		////// 親アクセスモジュール///////////
		#region ファイルオペレーション

		public void ExecuteOperate(FileOperateViewModel operate, OperateKind kind) {

			// Kinds not listed here do nothing.
			switch(kind) {
			case OperateKind.リネーム:		ExecuteRename(operate); break;
			case OperateKind.新規作成:		ExecuteNewItem(operate); break;
			case OperateKind.一括リネーム:	ExecuteReplace(operate); break;
			case OperateKind.テーブル出力:	ExecuteOutput(operate); break;
			case OperateKind.時刻書き換え:	ExecuteSetDate(operate); break;
			case OperateKind.パターン選択:	Files.ExecuteRegexSel(operate.RegexSelection.IsSelected); break;
			case OperateKind.外部ツール:	Files.ExecuteExternalTool(-1); break;
			}
		}
		/// <summary>
		/// The new name is built by kind. A folder uses NextName as is; a file joins name and
		/// extension, so "a" and "txt" give "a.txt"; a file with no extension uses the bare name.
		/// An empty or unchanged name stops before any rename.
		/// </summary>
		async void ExecuteRename(FileOperateViewModel operate) {
			var new_name = string.Empty;
			var item = operate.Rename.Target;
			if(item == null) { return; }

			try {
				//----- ファイルは拡張子を結合
				if(operate.Rename.IsFolder.Value) {
					new_name = operate.Rename.NextName.Value;
				} else if(!string.IsNullOrEmpty(operate.Rename.NextExt.Value)) {
					new_name = operate.Rename.NextName.Value + "." + operate.Rename.NextExt.Value;
				} else {
					new_name = operate.Rename.NextName.Value ?? string.Empty;
				}

				//----- リネーム実行
				if(string.IsNullOrEmpty(new_name) || item.FullName == new_name) { return; }

				//--------------------
				//----- 実体リネーム
				if(item.Kind != NodeKinds.Virtual) {
					//--------------------
					//----- ファイルリネームはここだけ
					if(ContextMenuManager.ExecRename(new[] { (item.Shell, new_name) })) {
						// The renamed item stays in the same directory. RenamedNotify then reaches
						// OnRenameNotify in every tab.
						var dst_path = Path.Combine(Path.GetDirectoryName(item.FullPath), new_name);		// 移動先のパスが分かった
						RenamedNotify(item, dst_path);                                      // ListView,ショートカット,前画面/次画面通知
					}

				//--------------------
				//----- 仮想ノードのリネーム
				} else {
					// The list is refreshed only after the virtual rename completes.
					await Folders.RenameVirtualNode(item, null, new_name);
					// The list refresh is awaited after the virtual rename finishes.
					await ExecuteKeyAction(FileKeyAction.ファイルリスト更新);
				}

			} catch (Exception e) {
				Function.DisplayException($"リネーム中にエラーが発生しました。\n\u3000{operate.Rename.CurName}\n→{new_name}", e);
			}
		}
		/// <summary>
		/// Needs a current node. A real destination goes to the shell with a default name when none
		/// is given. Without a destination, one virtual folder is added under ParentPath.
		/// </summary>
		public void ExecuteNewItem(FileOperateViewModel operate) {
			var name = operate.NewItem.Name.Value;
			if(SelNode == null) { return; }

			if(operate.NewItem.Destination != null) {
				//----- 実体、複数作成できる
				if(string.IsNullOrEmpty(name)) {
					name = operate.NewItem.IsFolder ? "新しいフォルダ" : "新しいファイル.txt";
				}
				ContextMenuManager.ExecNewItem(operate.NewItem.IsFolder, operate.NewItem.Destination, new[] { name });
			} else {
				//----- 仮想フォルダなので１つしか作れない
				if(string.IsNullOrEmpty(name)) { name = "新しいフォルダ"; }
				Folders.AddVirtualNode(operate.NewItem.ParentPath.Value, name);
				// The refresh is started but not awaited.
				var _ = ExecuteKeyAction(FileKeyAction.ファイルリスト更新);			// 新規アイテムの仮表示
			}
		}
		/// <summary>
		/// Outputs the selected items if any are selected. Otherwise it outputs the whole list. An
		/// empty list does nothing.
		/// </summary>
		void ExecuteOutput(FileOperateViewModel operate) {
			var item_list = Files.ItemList;
			if(!item_list.Any()) { return; }

			if(item_list.Exists(item => item.IsSelected.Value)) {
				operate.TableOutput.ListOutExecute(item_list.Where(x => x.IsSelected.Value));
			} else {
				operate.TableOutput.ListOutExecute(item_list);
			}
		}
		/// <summary>
		/// Only Normal items are used, either the selected ones or all of them if none are
		/// selected. Compressed folders are refused.
		/// </summary>
		void ExecuteReplace(FileOperateViewModel operate) {
			var item_list = Files.ItemList;
			if(!item_list.Any(x => x.Kind == NodeKinds.Normal)) { return; }

			//----- 圧縮フォルダでは使用できない
			if(SelNode.IsCompress) {
				Function.Information("圧縮ファイル内でのリネームは出来ません。");
				return;
			}
			if(item_list.Exists(x => x.IsSelected.Value)) {
				operate.Replace.MakePreview(item_list.Where(x => x.IsSelected.Value && x.Kind == NodeKinds.Normal));
			} else {
				operate.Replace.MakePreview(item_list.Where(x => x.Kind == NodeKinds.Normal));
			}
		}
		/// <summary>
		/// Every selected item is checked for an 'R' attribute before any time is changed. The
		/// writing loop stops at the first failure, and items already processed keep their new
		/// times.
		/// </summary>
		void ExecuteSetDate(FileOperateViewModel operate) {
			//----- アーカイブでは使用できない
			if(Folders.RepresentNode == null || Folders.RepresentNode.IsCompress) { return; }

			//----- 読み取り専用アイテムが存在したら終了
			var read_only = Files.ItemList.Where(x => x.IsSelected.Value).FirstOrDefault(x => x.AttributeString.Contains('R'));
			if(read_only != null) {
				Function.Warning("読み取り専用のアイテムが含まれているため、時刻を変更できません。\n\n" + read_only.FullPath);
				return;
			}

			//----- やる
			foreach(var item in Files.ItemList.Where(x => x.IsSelected.Value)) {
				try {
					operate.SetDate.SetDate(item);
				} catch {
					Function.Warning("時刻の書き換えに失敗しました。\n\n" + item.FullPath);
					return;
				}
			}
		}
		void OnRegexSelRequest(ItemModel target) {
			if(!IsSelected) { return; }
			RegexSelRequest(target);
		}
		/// <summary>
		/// Every tab updates its registered items, but only the visible tab refreshes its list.
		/// </summary>
		void OnRenameNotify(IItem target, string dst_path) {
			Folders.RenameRegisteredItem(target, dst_path);
			if(IsSelected) { var _ = ExecuteKeyAction(FileKeyAction.ファイルリスト更新); }
		}

		#endregion
		void OnFocusChanged(ItemModel item1, ItemModel item2) {
			if(!IsSelected) { return; }
			FocusChanged(item1, item2);
		}
		async void OnUpdateRequest() {
			await ExecuteKeyAction(FileKeyAction.ファイルリスト更新);
		}

		/////////////////////////////////////////////////////////////////////////////////////////////////////////////////

		public void Save(BinaryWriter writer) {
			writer.Write(Name.Value);
			// An empty string stands for no selection; the BinaryReader constructor checks for it.
			writer.Write(SelNode?.TreePath ?? string.Empty);
			writer.Write(Locked.Value);
			Folders.Save(writer);
		}

		protected override void Clearance(bool disposing) {
			// Removes this tab from the static event so a disposed tab no longer receives rename
			// notices.
			RenamedNotify -= OnRenameNotify;
		}
	}
}
