/*
 * Represents a real shell folder (a drive, the desktop, an ordinary folder or a folder inside an
 * archive) as a tree node and keeps its children in step with the file system. The constructor
 * derives the paths, archive membership, dates and icon from the shell item, then calls
 * TestSubDirectory to set the initial expand mark without building any children.
 * SetState(Expanded) starts a change watch, runs SearchSubDirectory on a worker thread and splices
 * the new SubNode into the shared master list right after this node; collapsing removes every
 * descendant row. When the watch fires, OnChangeDetected calls Reflash, which runs Update under
 * lock(this) to drop vanished children, add new ones and resume the watch.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Runtime.InteropServices.ComTypes;
using System.Threading.Tasks;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Models
{
	/*************************************************************************
	 * RealNode
	 * 
	 * コンストラクタ
	 *   RealNode(TreeNodeModel, Win32.IShellItem2, int)
	 * プロパティ
	 *   RealNode.Shell          : シェル名前空間オブジェクト
	 *   RealNode.IsCompress      : 圧縮書庫の中かどうかの判定
	 *   RealNode.ArchiveRoot     : 圧縮書庫の根ノード（最後の'\'の手前まで記載）
	 *   RealNode.FullName        : '\'がついていないパス（ドライブ名のみの記載もあり）
	 *   RealNode.FullPath        : '\'がついているフルパス（ドライブ名のみのパスを含む）
	 *   RealNode.DispName        : 表示名
	 *   RealNode.DateModifiedValue : 最終更新
	 *   RealNode.DateCreatedValue  : 作成日時
	 *   RealNode.IsDrive         : ドライブ名であるか？
	 *   RealNode.IsSelected      : 選択されているか？
	 *   RealNode.State           : 子ノードを持っているか？
	 *   RealNode.StateMark       : 状態記号
	 *   RealNode.Indent          : ツリー表示用の左端からの距離（ピクセル単位）
	 *   RealNode.IndentCount     : インデントのレベル(非表示)
	 * メソッド
	 *   RealNode.AddNode(TreeNodeModel)
	 *   RealNode.SetState(ExpandState)
	 *   RealNode.RemoveNode(Win32.IShellItem2)
	 *   RealNode.ResetMaster(TreeNodeModelComparer)
	 ************************************************************************/
	class RealNode : TreeNodeModel
	{
		// フォルダ監視識別子
		int observe_key = -1;


		/// <summary>
		/// Throws Common.UnsupportException when the item can be monikered but ArchiveLib does not
		/// recognise it as an archive; Update and SearchSubDirectory catch this and skip the child.
		/// A csidl of 0 marks the desktop, any non-negative csidl selects a special-folder icon,
		/// and a negative one uses the path's own folder icon.
		/// </summary>
		public RealNode(TreeNodeModel parent_, Win32.IShellItem2 shell_, int csidl = -1) : base(parent_)
		{
			Shell = shell_;
			FullPath = Shell.GetDisplayName(Win32.SIGDN.DESKTOPABSOLUTEPARSING);
			// A path equal to its own root, such as "C:\", is a drive.
			if (Path.GetPathRoot(FullPath) == FullPath) {
				//ドライブ
				Kind = NodeKinds.Drive;
				// Keeps only the first two characters, so "C:\" becomes "C:" in FullName, TreePath
				// and FullPath.
				TreePath = FullName = FullPath.Substring(0, 2);
				FullPath = FullName;
				DispName = Shell.GetDisplayName(Win32.SIGDN.PARENTRELATIVEEDITING);
				var di = new DriveInfo(FullPath);
				// A drive that is not ready keeps the base class's initial Leaf state and is not
				// enumerated.
				if (di.IsReady) TestSubDirectory();

			} else {
				if (csidl == 0) Kind = NodeKinds.Desktop;
				else Kind = NodeKinds.Normal;
				FullName = DispName = Common.Function.GetFileName(FullPath);
				if (string.IsNullOrEmpty(Parent.TreePath)) TreePath = FullName;       // ルートノードの場合
				else if (Parent.Kind == NodeKinds.Virtual
					|| Parent.FullPath != Parent.TreePath) TreePath = Parent.TreePath + "\\" + FullName;  // 親が実ディレクトリではないか、親ディレクトリと表示パスが違っていたとき
				else TreePath = FullPath;
				// 圧縮書庫の判定
				if (Parent.IsCompress) {
					// Every node below an archive inherits the same archive root.
					IsCompress = true;
					ArchiveRoot = Parent.ArchiveRoot;
				} else if (Shell.GetAttributes(Win32.SFGAOF.CANMONIKER) == Win32.SFGAOF.CANMONIKER) {
					// A monikerable item is taken to be an archive, and this node becomes the root
					// that its descendants inherit.
					if (!Common.ArchiveLib.IsArchive(FullPath)) throw new Common.UnsupportException();
					IsCompress = true;
					ArchiveRoot = FullPath;
				}
				TestSubDirectory();
			}
			// 日付の取得
			try {
				if (IsCompress) {
					//【シェルから項目のデータを取得】データ更新日時
					var time = Shell.GetFileTime(ref Win32.PKEY.DateModified);
					// The FILETIME halves are joined as high << 32 plus low, and the low half is
					// cast to uint so that a value with its top bit set is not sign-extended; the
					// result is stored in DateTime.ToBinary form, where 0 means unknown.
					DateModifiedValue = System.DateTime.FromFileTime(((long)time.dwHighDateTime << 32) + (uint)time.dwLowDateTime).ToBinary();
					//(作成日時はなし) 
					DateCreatedValue = 0;
				} else {
					DateModifiedValue = File.GetLastWriteTime(FullPath).ToBinary();
					DateCreatedValue = File.GetCreationTime(FullPath).ToBinary();
				}
			} catch {
				// Any failure while reading dates leaves both values at 0.
				DateCreatedValue = DateModifiedValue = 0;
			}
			if (csidl < 0) {
				Icon = Win32.IconManager.GetFolderIcon(FullPath).Item2;
			} else {
				Icon = Win32.IconManager.GetSpecialFolderIcon(csidl).Item2;
			}
			
		}

		private void OnChangeDetected()
		{
			// Notifications that arrive while observe_key is negative are ignored; otherwise the
			// watch is resumed only after the refresh has finished.
			if(observe_key < 0) return;
			Reflash();
			Win32.ObserveChange.Resume(observe_key);
		}
		public void Reflash()
		{
			// lock(this) serialises refreshes with each other and with SearchSubDirectory, which
			// adds children under the same lock.
			lock (this) Update();
		}
		private void Update()
		{
			uint acquired = 0;
			SortedSet<TreeNodeModel> add_list = null;
			var selected = false;

			// Flags are cleared here; enumeration sets Flag again on every child that still
			// exists, and the children left unflagged are removed afterwards.
			foreach (var kv in SubNode) kv.Flag = false;

			// FAILCRITICALERRORS stops the system from showing critical-error message boxes, for
			// example for an empty removable drive, while the folder is enumerated.
			Win32.SEM save_err = Win32.Win32API.SetErrorMode(Win32.SEM.FAILCRITICALERRORS);
			var bhid = Win32.Guids.BHID_StorageEnum;
			Win32.IEnumShellItems enum_items = Shell.BindToHandler(IntPtr.Zero, ref bhid, ref Win32.Guids.IID_IEnumShellItems) as Win32.IEnumShellItems;
			var mask = Win32.SFGAOF.FOLDER;
			if (!Setting.TreeOption.ZipAsFolder.Value) mask |= Win32.SFGAOF.STREAM;
			if(!Setting.MainOption.ShowHidden.Value) mask |= Win32.SFGAOF.HIDDEN;
			// Uses the smaller of the configured thread maximum and the processor count; each
			// worker takes one item at a time from the shared enumerator under its lock.
			Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), (id) => {
				while (true) {
					Win32.IShellItem2 child;
					lock (enum_items) {
						if (enum_items.Next(1, out child, ref acquired) != (int)Win32.HResult.S_OK) break;
					}
					// Only items whose masked attributes equal exactly FOLDER pass; for example,
					// with ZipAsFolder off a zip file reports FOLDER|STREAM and is skipped.
					if (child.GetAttributes(mask) != Win32.SFGAOF.FOLDER) {
						Common.Function.SafeRelease(ref child);
						continue;
					}
					var name = child.GetDisplayName(Win32.SIGDN.PARENTRELATIVEPARSING);
					// Children are matched by parsing name against FullName; when a child is
					// already present it is flagged as kept and the new shell item is released.
					var existing = SubNode.FirstOrDefault(x => x.FullName == name);
					if (existing != null) {
						existing.Flag = true;
						Common.Function.SafeRelease(ref child);
						continue;
					}
					try {
						lock (SubNode) {
							// add_list is created lazily, so it stays null when nothing new
							// appears and AddNodeRange then does nothing; because the constructor
							// runs inside this lock, new children are built one at a time.
							if (add_list == null) add_list = new SortedSet<TreeNodeModel>(compare);
							add_list.Add(new RealNode(this, child));
						}
					} catch (Exception) {
						Common.Function.SafeRelease(ref child);
					}
				}
			});
			Common.Function.SafeRelease(ref enum_items);
			Win32.Win32API.SetErrorMode(save_err);


			// Unflagged children and their visible descendants are removed from master first, and
			// the result records whether a removed row was selected; only then are they dropped
			// from SubNode.
			selected = RemoveNode(SubNode.Where(x => !x.Flag).ToArray());
			SubNode.RemoveWhere(x => !x.Flag);

			AddNodeRange(add_list);
			if (SubNode.Any()) {
				var par_opt = new ParallelOptions() { MaxDegreeOfParallelism = Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount) };
				// Rechecks the subfolder mark of every child that is not expanded.
				Parallel.ForEach(SubNode.OfType<RealNode>().Where(x => x.State.Value != ExpandState.Expanded), par_opt, (child) => {
					child.TestSubDirectory();
				});
			} else {
				// With no children left, the node becomes a leaf and stops its watch.
				SubNode = null;
				Win32.ObserveChange.Stop(ref observe_key);
				State.Value = ExpandState.Leaf;
			}
			// Raises SelChanged when a selected row has disappeared.
			if (selected) NotifySelChanged();
		}

		/// <summary>
		/// Builds SubNode from scratch, using the same filter as Update; when no child qualifies,
		/// SubNode stays null, and SetState treats that as a leaf.
		/// </summary>
		private void SearchSubDirectory()
		{
			uint acquired = 0;
			var mask = Win32.SFGAOF.FOLDER;
			if (!Setting.TreeOption.ZipAsFolder.Value) mask |= Win32.SFGAOF.STREAM;
			if (!Setting.MainOption.ShowHidden.Value) mask |= Win32.SFGAOF.HIDDEN;
			Win32.SEM save_err = Win32.Win32API.SetErrorMode(Win32.SEM.FAILCRITICALERRORS);
			var bhid = Win32.Guids.BHID_StorageEnum;
			Win32.IEnumShellItems enum_items = null;
			// The error mode is restored and the enumerator released even when the folder cannot
			// be enumerated, for example when access is denied.
			try {
				enum_items = Shell.BindToHandler(IntPtr.Zero, ref bhid, ref Win32.Guids.IID_IEnumShellItems) as Win32.IEnumShellItems;
				Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), (id) => {
					while (true) {
						Win32.IShellItem2 child;
						lock (enum_items) {
							if (enum_items.Next(1, out child, ref acquired) != (int)Win32.HResult.S_OK) break;
						}
						if (child.GetAttributes(mask) != Win32.SFGAOF.FOLDER) {
							Common.Function.SafeRelease(ref child);
							continue;
						}
						try {
							var node = new RealNode(this, child);
							lock (this) {
								if (SubNode == null) SubNode = new SortedSet<TreeNodeModel>(compare);
								SubNode.Add(node);
							}
						} catch (Exception) {
							Common.Function.SafeRelease(ref child);
						}
					}
				});
			} finally {
				Win32.Win32API.SetErrorMode(save_err);
				Common.Function.SafeRelease(ref enum_items);
			}
		}

		// ノードの展開と畳み込み
		public async override ValueTask<bool> SetState(ExpandState how)
		{
			// Becomes true only when collapsing removes a row that was selected.
			var ret = false;
			// Matches the DecrementDisable at the end.
			Setting.IncrementDisable();
			// Any existing watch is stopped first so that each state change starts from no watch.
			Win32.ObserveChange.Stop(ref observe_key);
			if (how == ExpandState.Expanded)
			{
				// Watches name, directory-name and last-write changes with interval 2, without
				// recursion, and uses OnChangeDetected as the callback; the watch is resumed only
				// after the children are in master.
				StartObserve(Win32.FILE_NOTIFY_CHANGE.FILE_NAME | Win32.FILE_NOTIFY_CHANGE.DIR_NAME | Win32.FILE_NOTIFY_CHANGE.LAST_WRITE, 2, false, null, ref observe_key);
				// A folder that cannot be enumerated, for example when access is denied, is handled
				// like one without subfolders: it becomes a leaf and the watch stops. The callers
				// check the state afterwards.
				try {
					await Task.Run(SearchSubDirectory);
				} catch { /*継続*/ }
				if (SubNode == null)
				{
					State.Value = ExpandState.Leaf;
					Win32.ObserveChange.Stop(ref observe_key);
				}
				else
				{
					lock (master)
					{
						// Children are inserted directly below this node in SubNode's sorted
						// order; newly built children are not expanded, so none of their
						// descendants are inserted.
						var idx = master.IndexOf(this);
						foreach (var v in SubNode)
						{
							master.Insert(++idx, v);
						}
					}
					State.Value = ExpandState.Expanded;
					Win32.ObserveChange.Resume(observe_key);
				}
			}
			else
			{
				lock (master)
				{
					// skip_self removes only the descendant rows and keeps this node's own row.
					ret |= RemoveNode(this, true);
				}
				State.Value = ExpandState.Collapsed;
				SubNode = null;
			}
			Setting.DecrementDisable();
			return ret;
		}
		public void StartObserve(Win32.FILE_NOTIFY_CHANGE fnt, int interval, bool recursion, Action func, ref int key)
		{
			// Only paths that begin with a drive letter are watched; for an archive node, the
			// archive file itself is watched.
			if (!char.IsLetter(FullPath[0])) return;
			Win32.ObserveChange.Start(
				IsCompress ? ArchiveRoot : FullPath, fnt,
				interval, recursion,
				(func != null) ? func : OnChangeDetected,
				ref key
			);
		}

		/************************/

		// 初期状態の判定
		private void TestSubDirectory()
		{
			// When CheckSubFolder is off, every node is shown as expandable without enumerating
			// it.
			if (!Setting.TreeOption.CheckSubFolder.Value)
			{
				State.Value = ExpandState.Collapsed;
				return;
			}
			// The state stays Leaf unless a qualifying child is found, so enumeration errors also
			// produce Leaf.
			var state = ExpandState.Leaf;
			// Declared here so the finally below restores and releases them after an error too.
			Win32.SEM? save_err = null;
			Win32.IEnumShellItems enum_items = null;
			Win32.IShellItem2 child = null;
			try {
				if (IsCompress) {
					if (Common.ArchiveLib.HasSubFolder(ArchiveRoot, FullPath)) state = ExpandState.Collapsed;
				} else {
					save_err = Win32.Win32API.SetErrorMode(Win32.SEM.FAILCRITICALERRORS);
					var bhid = Win32.Guids.BHID_StorageEnum;
					enum_items = Shell.BindToHandler(IntPtr.Zero, ref bhid, ref Win32.Guids.IID_IEnumShellItems) as Win32.IEnumShellItems;
					uint acquired = 0;
					const Win32.SFGAOF mask = Win32.SFGAOF.FOLDER | Win32.SFGAOF.STREAM | Win32.SFGAOF.HIDDEN | Win32.SFGAOF.CANMONIKER;
					var no_hidden_mask = mask & ~Win32.SFGAOF.HIDDEN;
					// When hidden items are shown, HIDDEN is not queried and so never excludes a
					// child.
					var select_mask = Setting.MainOption.ShowHidden.Value ? no_hidden_mask : mask;
					var found = false;
					while (enum_items.Next(1, out child, ref acquired) == (int)Win32.HResult.S_OK) {
						var attributes = child.GetAttributes(select_mask);
						// Skips anything that is hidden or is not a folder; for example,
						// FOLDER|HIDDEN fails this check.
						if ((attributes & (Win32.SFGAOF.HIDDEN | Win32.SFGAOF.FOLDER)) != Win32.SFGAOF.FOLDER) {
							Common.Function.SafeRelease(ref child);
							continue;
						}
						// A plain folder that cannot be monikered is enough to make the node
						// expandable.
						if ((attributes & Win32.SFGAOF.CANMONIKER) == 0) {
							found = true;
							break;
						}
						// Archive-like children count only when ZipAsFolder is on and ArchiveLib
						// recognises the path.
						if (Setting.TreeOption.ZipAsFolder.Value == false) {
							// フォルダとして扱わない圧縮書庫は除く
							Common.Function.SafeRelease(ref child);
							continue;
						}
						var path = child.GetDisplayName(Win32.SIGDN.DESKTOPABSOLUTEPARSING);
						if (Common.ArchiveLib.IsArchive(path)) {
							found = true;
							break;
						}
						Common.Function.SafeRelease(ref child);
					}
					if (found) {
						Common.Function.SafeRelease(ref child);
						state = ExpandState.Collapsed;
					}
				}
			}
			catch { /*継続*/ }
			finally {
				if (save_err != null) Win32.Win32API.SetErrorMode(save_err.Value);
				Common.Function.SafeRelease(ref child);
				Common.Function.SafeRelease(ref enum_items);
				// Assigned in finally so that the state is set on every path, including after an
				// exception.
				State.Value = state;
			}
		}

		// 処理の終了
		protected override void Clearance(bool disposing)
		{
			if (disposing) {
				// Stops the folder watch so that no callbacks reach a disposed node.
				Win32.ObserveChange.Stop(ref observe_key);
			}
			base.Clearance(disposing);
		}
	}
}
