/*
 * Keeps two collections of file items for the selected tree nodes. full_list holds every
 * enumerated item, and ItemList holds the filtered, sorted subset that the view shows. SetFolder
 * enumerates shell items or virtual node entries into full_list and then calls SetFilter to build
 * ItemList; Reflesh re-enumerates on change notifications and merges new and vanished items. Most
 * operations that touch the lists run between Exclusive(true) and Exclusive(false), which take a
 * semaphore, suspend change observers and stop the thumbnail worker, then undo those steps in
 * reverse order. The worker loads saved thumbnail files, then generates thumbnails in parallel,
 * visible rows first, and SaveThumbnail writes them back into the folder.
 */
using Common;
using Reactive.Bindings;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using ThumbViewer.ViewModels;
using Win32;

namespace ThumbViewer.Models
{
	class ListModel : DisposableBase, IEnumerable<ItemModel>
	{
		/// <summary>
		/// Filtered and sorted view of full_list in ItemComparer order; SetIndex stores each item's
		/// position here in Index, and items that are not shown carry Index -1.
		/// </summary>
		public List<ItemModel> ItemList { get; } = new List<ItemModel>();

		/// <summary>
		/// 表示するファイル数
		/// </summary>
		public ReactivePropertySlim<int> ItemNum { get; } = new(0);
		/// <summary>
		/// サムネイル処理済ファイル数
		/// </summary>
		public ReactivePropertySlim<int> ProcessedNum { get; } = new(0);
		/// <summary>
		/// サブフォルダの中身も含めるか
		/// </summary>
		public ReactivePropertySlim<bool> Recursion { get; } = new(false);

		/// <summary>
		/// Raised with true when the list was emptied or every row's text changed (SetFolder,
		/// binary prefix), and with false after a filter, sort or refresh rebuild.
		/// </summary>
		public event Action<bool> ItemListChanged = _ => { };

		/// <summary>
		/// Raised at the end of SetFolder when the user declined to continue past the file count
		/// alert.
		/// </summary>
		public event Action CancelRequest = () => { };

		/// <summary>
		/// Every node whose contents are merged into the list; represent_node is the first one
		/// chosen and decides real or virtual handling, the dictionary key kind and the thumbnail
		/// location.
		/// </summary>
		private List<TreeNodeModel> sel_node		= new();

		private TreeNodeModel represent_node;
		/// <summary>
		/// Sort keys in priority order; Sort moves the chosen key to the front, so the earlier keys
		/// remain as tie-breakers.
		/// </summary>
		private List<(ListSortBy key, bool reverse)> sort_by;
		/// <summary>
		/// Every enumerated item regardless of filter, keyed by FullPath for real nodes and by
		/// TreePath for virtual nodes.
		/// </summary>
		private Dictionary<string, ItemModel> full_list = new();
		/// <summary>
		/// One-slot semaphore held from Exclusive(true) to Exclusive(false).
		/// </summary>
		private SemaphoreSlim exclusive			        = new(1, 1);
		private Func<ItemModel, bool> filter_func;
		/// <summary>
		/// Keys returned by StartObserve, one per real selected node, used to suspend, resume and
		/// stop change monitoring.
		/// </summary>
		private List<int> observe_key			      = new();
		private ThumbnailModel thumbnail			    = new();
		/// <summary>
		/// Saved thumbnail file paths, one per enumerated folder; MakeThumbnail consumes them
		/// before generating anything.
		/// </summary>
		private List<string> thumb_files			    = new();
		/// <summary>
		/// Set by SetFolder to abort a running UpdateItem enumeration, and cleared before each
		/// refresh.
		/// </summary>
		private bool enum_stop_flag 				        = false;
		/// <summary>
		/// Set when a thumbnail was generated rather than loaded, which lets auto-save overwrite an
		/// existing thumbnail file.
		/// </summary>
		private bool thumb_changed = false;
		private bool thumb_stop_flag				        = false;
		private Task thumb_task					          = null;
		/// <summary>
		/// Offset and count of the visible rows; the array is also the lock object, because the
		/// view writes it while the worker reads it.
		/// </summary>
		private int[] disp_range					          = new int[2];
		private bool disp_change				            = false;

		public ListModel()
		{
			// Default priority is extension, then name, then the remaining keys, all ascending.
			sort_by = new()
			{
				(ListSortBy.FileExt		 , false),
				(ListSortBy.FileName	 , false),
				(ListSortBy.DirPath		 , false),
				(ListSortBy.FileAttribute, false),
				(ListSortBy.FileKind	 , false),
				(ListSortBy.FileSize	 , false),
				(ListSortBy.DateCreated	 , false),
				(ListSortBy.DataModified , false),
				(ListSortBy.ImageWidth	 , false),
				(ListSortBy.ImageHeight	 , false),
			};

			// These handlers are removed again in Clearance.
			Setting.MainOption.ShowHidden.PropertyChanged += OnShowHiddenChanged;
			Setting.MainOption.SortNameByValue.PropertyChanged += OnSortByValueChanged;
			Setting.FileListOption.UseBinaryPrefix.PropertyChanged += OnUseBinaryPrefixChanged;
			Setting.FileListOption.ThumbCreateCondition.PropertyChanged += OnThumbCreateConditionChanged;

			// Disposed together with this model through DisposableBase.
			Disposables.Add(exclusive);
			Disposables.Add(thumbnail);
		}

		public IEnumerator<ItemModel> GetEnumerator() => ItemList.GetEnumerator();
		IEnumerator IEnumerable.GetEnumerator() => GetEnumerator();

		/// <summary>
		/// A null func removes filtering; as async void, the caller cannot await the moment the
		/// filter takes effect.
		/// </summary>
		public async void SetFilter(Func<ItemModel, bool> func)
		{
			await Exclusive(true);
			filter_func = func;
			SetFilter();
			await Exclusive(false);
		}

		/// <summary>
		/// Change-observer callback; clearing enum_stop_flag lets the refresh enumerate to the end
		/// unless SetFolder starts meanwhile.
		/// </summary>
		private async void OnChangeDetected()
		{
			enum_stop_flag = false;
			await Exclusive(true);
			await Reflesh();
			await Exclusive(false);
		}

		private async void OnThumbCreateConditionChanged(object sender, EventArgs e)
		{
			// Condition 0 turns thumbnails off; StartThumbThread checks the same value, so the
			// worker stays stopped.
			if(Setting.FileListOption.ThumbCreateCondition.Value == 0)
			{
				await StopThumbThread();
			}
			else
			{
				// A running worker is stopped first, and both steps run under the lock like every
				// other start, so only one worker walks the lists at a time.
				await Exclusive(true);
				await Exclusive(false);
			}
		}

		/// <summary>
		/// Resets every already processed item while the worker is stopped; the array snapshot
		/// keeps the loop independent of the dictionary, and Exclusive(false) restarts the worker.
		/// </summary>
		public async ValueTask OnThumbSettingChanged(object sender, System.ComponentModel.PropertyChangedEventArgs _)
		{
			await Exclusive(true);
			ItemModel[] processed = full_list.Values.Where(x => x.Processed).ToArray();
			foreach(var x in processed)
			{
				x.ResetThumbnail();
			}
			await Exclusive(false);
		}

		private async void OnShowHiddenChanged(object sender, EventArgs e)
		{
			await Exclusive(true);
			// Hidden items are dropped or restored by rebuilding ItemList from full_list.
			SetFilter();
			await Exclusive(false);
		}
		private async void OnUseBinaryPrefixChanged(object sender, EventArgs e)
		{
			await Exclusive(true);
			foreach(var x in full_list.Values)
			{
				x.UpdateSizeString();
			}
			await Exclusive(false);
			// Raised with true after the lock is released, since every size string may have
			// changed.
			ItemListChanged(true);
		}

		/// <summary>
		/// Mark and sweep: Flag is cleared on every item, UpdateItem sets it on surviving items and
		/// collects new or changed ones in add_list, and unflagged items are then removed and
		/// disposed. Large batches rebuild ItemList through SetFilter; small ones are inserted at
		/// their sorted positions.
		/// </summary>
		private async ValueTask Reflesh()
		{
			List<ItemModel> add_list = null;
			foreach(var x in full_list.Values)
			{
				x.Flag = false;
			}

			foreach(var x in sel_node)
			{
				switch(x)
				{
					case RealNode node:
						// Enumeration runs on a pool thread, and add_list is passed through each
						// node's call so the results accumulate across nodes.
						add_list = await Task.Run(() => UpdateItem(node, node.IsCompress, add_list));
						break;
					case VirtualNode node:
						add_list = await Task.Run(() => UpdateItem(node, add_list));
						break;
				}
			}

			// SetFolder has started meanwhile, so the partial results are released instead of
			// merged.
			if(enum_stop_flag)
			{
				add_list.AddDisposable();
				return;
			}

			// A null add_list makes the lifted comparison false. With 150 new items the list is
			// cleared and rebuilt by one sort in SetFilter; with 3 new items each is inserted
			// separately.
			bool append_mode = 100 < add_list?.Count;
			if(append_mode)
			{
				ItemList.Clear();
			}
			else
			{
				// Iterates backwards so RemoveAt does not shift entries that have not yet been
				// visited.
				for(int i = ItemList.Count - 1; 0 <= i; i--)
				{
					if(!ItemList[i].Flag)
					{
						ItemList.RemoveAt(i);
					}
				}
			}

			// The array snapshot allows removal from the dictionary during the loop. The sweep
			// runs before new items are added, so a changed item's stale entry under the same key
			// is removed, and its replacement is not swept.
			foreach(var x in full_list.Where(x => !x.Value.Flag).ToArray())
			{
				x.Value.Index = -1;
				full_list.Remove(x.Key);
				x.Value.AddDisposable();
			}

			if(append_mode)
			{
				foreach(var x in add_list)
				{
					// The key kind must match the one used during enumeration: TreePath for
					// virtual nodes, FullPath otherwise.
					full_list[represent_node.Kind == NodeKinds.Virtual ? x.TreePath : x.FullPath] = x;
				}
				SetFilter();
			}
			else
			{
				if(add_list != null)
				{
					foreach(var x in add_list)
					{
						full_list[represent_node.Kind == NodeKinds.Virtual ? x.TreePath : x.FullPath] = x;
						x.Index = -1;
						if((Setting.MainOption.ShowHidden.Value || !x.IsHidden) && (filter_func == null || filter_func(x)))
						{
							// A miss from BinarySearch returns the complement of the insertion
							// point, so ~ restores it; for example -4 becomes 3, which keeps
							// ItemList sorted.
							ItemList.Insert(~GetVirtualIndex(x), x);
						}
						else
						{
							// Filtered-out items are deselected, so a selection only ever covers
							// visible items.
							x.IsSelected.Value = false;
						}
					}
				}

				// Indices and row parity are renumbered after the inserts and removals.
				SetIndex();
				ItemNum.Value = ItemList.Count;
				ItemListChanged(false);
			}
		}

		public async ValueTask ExecuteKeyAction(FileKeyAction act)
		{
			// With no node selected, none of the actions apply.
			if(represent_node == null) return;

			switch(act)
			{
				case FileKeyAction.シンボリックリンク作成:
				case FileKeyAction.ジャンクション作成:
				case FileKeyAction.ハードリンク作成:
					// Links are created only for items in real, uncompressed folders.
					if(represent_node.Kind != NodeKinds.Virtual && !represent_node.IsCompress)
					{
						Setting.IncrementDisable();
						await MakeLink(act);
						Setting.DecrementDisable();
					}
					break;

				case FileKeyAction.サムネイルを保存:
					if(represent_node.Kind == NodeKinds.Virtual) break;

					Setting.IncrementDisable();
					await Exclusive(true);
					// Passing false skips the auto-save setting and threshold checks; clearing
					// thumb_changed stops the next auto-save from rewriting unchanged thumbnails.
					await SaveThumbnail(false);
					thumb_changed = false;
					await Exclusive(false);
					Setting.DecrementDisable();
					break;

				case FileKeyAction.保存したサムネイルを削除:
					if(represent_node.Kind != NodeKinds.Virtual)
					{
						await Exclusive(true);
						foreach(var x in sel_node)
						{
							// Deletes the thumbnail file from each selected node's folder or
							// archive.
							Function.RemoveSubItem(x.ArchiveRoot, Path.Combine(x.FullPath, Setting.FileListOption.ThumbName.Value));
						}
						await Exclusive(false);
					}
					break;

				case FileKeyAction.サブフォルダ内の表示:
					// Only a single, uncompressed selection can switch modes; SetFolder then
					// re-enumerates represent_node alone with the recursion flag inverted.
					if(2 <= sel_node.Count || represent_node.IsCompress) break;
					await SetFolder(represent_node, null, !Recursion.Value);
					break;

				case FileKeyAction.ファイルリスト更新:
					enum_stop_flag = false;
					await Exclusive(true);
					await Reflesh();
					await Exclusive(false);
					break;

				case FileKeyAction.サムネイル拡大_横:
					// Each step changes the thumbnail width or height by 10 through
					// ThumbSizeChange.
					Setting.FileListOption.ThumbSizeChange(10, 0);
					break;

				case FileKeyAction.サムネイル拡大_縦:
					Setting.FileListOption.ThumbSizeChange(0, 10);
					break;

				case FileKeyAction.サムネイル縮小_横:
					Setting.FileListOption.ThumbSizeChange(-10, 0);
					break;

				case FileKeyAction.サムネイル縮小_縦:
					Setting.FileListOption.ThumbSizeChange(0, -10);
					break;
			}
		}

		/// <summary>
		/// Entering takes the semaphore, suspends observers and stops the worker, which reads
		/// ItemList and full_list. Leaving restarts the worker, resumes observers and releases the
		/// semaphore. Every enter must be paired with exactly one leave, or later callers wait
		/// forever.
		/// </summary>
		private async ValueTask Exclusive(bool enter)
		{
			if(enter)
			{
				await exclusive.WaitAsync();
				foreach(var x in observe_key) ObserveChange.Suspend(x);
				// ここから先は例外が発生しない
				await StopThumbThread();
			}
			else
			{
				// ここに来るまでは例外が発生しない
				StartThumbThread();
				foreach(var x in observe_key) ObserveChange.Resume(x);
				exclusive.Release();
			}
		}

		// 戻りが正なら期待するIndex、負ならアイテムが無さそうな場所
		public int GetVirtualIndex(ItemModel item)
		{
			// Correct only while ItemList is sorted by the same sort_by.
			return ItemList.BinarySearch(item, new ItemComparer(sort_by));
		}

		/// <summary>
		/// Doubling % stops cmd from treating it as a variable reference inside the batch file.
		/// </summary>
		private static string EscapeBatch(string text) => text?.Replace("%", "%%");

		/// <summary>
		/// Returns early when no selected item fits the link type. Otherwise it writes one mklink
		/// line per matching item into a temporary Shift-JIS batch file, runs it, waits and deletes
		/// it. Each link is created in the item's DirPath, named with a symlink_, junction_ or
		/// hardlink_ prefix before FullName.
		/// </summary>
		private async ValueTask MakeLink(FileKeyAction act)
		{
			switch(act)
			{
				case FileKeyAction.シンボリックリンク作成:
					if(!ItemList.Any(x => x.IsSelected.Value)) return;
					break;
				case FileKeyAction.ジャンクション作成:
					if(!ItemList.Any(x => x.IsFolder && x.IsSelected.Value)) return;
					break;
				case FileKeyAction.ハードリンク作成:
					if(!ItemList.Any(x => !x.IsFolder && x.IsSelected.Value)) return;
					break;
			}

			Setting.IncrementDisable();
			await Exclusive(true);
			string bat_path = Function.GetTempFilePath("bat");

			try
			{
				// ファイルを作成する
				using(StreamWriter writer = new(bat_path, false, Encoding.GetEncoding("Shift-JIS")))
				{
					switch(act)
					{
						case FileKeyAction.シンボリックリンク作成:
							foreach(var x in ItemList.Where(x => x.IsSelected.Value))
							{
								if(x.IsFolder)
								{
									writer.WriteLine("mklink /D \"" + EscapeBatch(x.DirPath) + "\\symlink_" + EscapeBatch(x.FullName) + "\" \"" + EscapeBatch(x.FullPath) + "\"");
								}
								else
								{
									writer.WriteLine("mklink \"" + EscapeBatch(x.DirPath) + "\\symlink_" + EscapeBatch(x.FullName) + "\" \"" + EscapeBatch(x.FullPath) + "\"");
								}
							}
							break;

						case FileKeyAction.ジャンクション作成:
							foreach(var x in ItemList.Where(x => x.IsFolder && x.IsSelected.Value))
							{
								writer.WriteLine("mklink /J \"" + EscapeBatch(x.DirPath) + "\\junction_" + EscapeBatch(x.FullName) + "\" \"" + EscapeBatch(x.FullPath) + "\"");
							}
							break;

						case FileKeyAction.ハードリンク作成:
							foreach(var x in ItemList.Where(x => !x.IsFolder && x.IsSelected.Value))
							{
								writer.WriteLine("mklink /H \"" + EscapeBatch(x.DirPath) + "\\hardlink_" + EscapeBatch(x.FullName) + "\" \"" + EscapeBatch(x.FullPath) + "\"");
							}
							break;
					}
				}

				// バッチファイルを実行
				var process = new Process();
				process.StartInfo.FileName = bat_path;
				process.StartInfo.UseShellExecute = true;
				process.StartInfo.CreateNoWindow = true;
				// Only symbolic links request elevation, through the runas verb, which needs
				// UseShellExecute.
				if(act == FileKeyAction.シンボリックリンク作成) process.StartInfo.Verb = "runas";
				process.Start();
				process.WaitForExit();
				process.Dispose();
			}
			catch(Exception ex)
			{
				Function.Error("リンク作成中にエラーが発生しました。\n\n" + ex.Message);
			}

			// The catch does not rethrow, so the batch file is deleted and the lock released after
			// an error too.
			if(File.Exists(bat_path)) File.Delete(bat_path);
			await Exclusive(false);
			Setting.DecrementDisable();
		}

		/// <summary>
		/// Runs on a pool thread started by StartThumbThread. Saved thumbnail files are read first;
		/// then workers pick items under walk_lock and build thumbnails outside it. It ends when
		/// every phase is exhausted or thumb_stop_flag is set.
		/// </summary>
		private void MakeThumbnail()
		{
			// キャンセルされない限り、保存済みのサムネイルファイルを読み込む
			while(thumb_files.Any() && !thumb_stop_flag)
			{
				thumbnail.LoadThumbEntries(Path.GetDirectoryName(thumb_files[0]), Function.OpenSubFile(represent_node.ArchiveRoot, thumb_files[0]));
				thumb_files.RemoveAt(0);
			}
			if(thumb_stop_flag) return;

			int phase = 0;
			object walk_lock = new();

			// Slot 0 walks the visible range and is created lazily, slot 1 walks all of ItemList,
			// and slot 2 walks full_list values only when some items are filtered out.
			IEnumerator<ItemModel>[] itr = ItemList.Count != full_list.Count ? new IEnumerator<ItemModel>[] { null, ItemList.GetEnumerator(), full_list.Values.GetEnumerator() } : new IEnumerator<ItemModel>[] { null, ItemList.GetEnumerator() };

			//情報を取得
			ProcessedNum.Value = 0;
			// Flag is reused here to mark items already counted, so an item reached again in a
			// later phase adds nothing to ProcessedNum.
			ItemList.ForEach(x => x.Flag = false);
			bool complete = false;
			// Worker count is the smaller of the setting and the core count; for example, a
			// setting of 8 on 4 cores gives 4.
			Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), _ =>
			{
				byte[] buf = null;
				for(ItemModel entry = null; ; )
				{
					lock(walk_lock)
					{
						if(thumb_stop_flag) return;
						// After a scroll, phase 0 restarts on the new range so visible rows are
						// served first; offset 200 with num 30 covers items 200 to 229.
						if(disp_change || itr[0] == null)
						{
							phase = 0;
							itr[0]?.Dispose();
							lock(disp_range)
							{
								itr[0] = ItemList.Skip(disp_range[0]).Take(disp_range[1]).GetEnumerator();
								disp_change = false;
							}
						}
						do
						{
							if(thumb_stop_flag) return;
							// An exhausted phase passes to the next; past the last one,
							// thumb_stop_flag stops the other workers as well and complete is set.
							while(!itr[phase].MoveNext())
							{
								if(itr.Length <= ++phase)
								{
									thumb_stop_flag = true;
									complete = true;
									return;
								}
							}
							entry = itr[phase].Current;
							// Only items currently shown (Index 0 or more) and not yet counted
							// raise the progress count.
							if(0 <= entry.Index && !entry.Flag) ProcessedNum.Value++;
							entry.Flag = true;
						}
						while(entry.IsFolder || entry.Processed);
						entry.Processed = true;
					}

					// A saved thumbnail is matched by path and modification date.
					if(thumbnail.GetThumb(entry.FullPath, entry.DateModifiedValue, out var bitmap, out int width, out int height))
					{
						// 保存されていたため、サムネイルが作成されていた
						entry.SetThumbnail(bitmap, width, height);
					}
					else
					{
						// For shortcuts, the target's extension is used, and the target is opened
						// instead of the link.
						string ext = entry.IsShortcut ? Path.GetExtension(entry.ShortcutTarget) : entry.Ext;
						// Condition 1 limits generation to permitted extensions; a skipped item is
						// already marked Processed, so it is not retried.
						if(Setting.FileListOption.ThumbCreateCondition.Value == 1)
						{
							if(string.IsNullOrEmpty(ext)) continue;
							if(!Setting.FileListOption.PermitExtList.Contains(ext)) continue;
						}

						using Stream stream = Function.OpenSubFile(represent_node.ArchiveRoot, entry.IsShortcut ? entry.ShortcutTarget : entry.FullPath);

						// buf belongs to this worker and is reused across its items.
						if(thumbnail.MakeThumbnail(stream, ext, out bitmap, out width, out height, ref buf))
						{
							entry.SetThumbnail(bitmap, width, height);
							thumb_changed = true;
						}
					}
				}
			});

			foreach(var x in itr) x?.Dispose();
			// The buffer is optimized only after a full pass, not after a stop.
			if(complete) thumbnail.OptimizeBuffer();
		}

		/// <summary>
		/// The view calls this; disp_change makes the worker rebuild phase 0 at its next pick.
		/// </summary>
		public void NotifyViewRange(int offset, int num)
		{
			lock(disp_range)
			{
				disp_range[0] = offset;
				disp_range[1] = num;
				disp_change = true;
			}
		}

		/// <summary>
		/// auto_save true is the folder-leave path, gated by the setting, SaveThreshold and
		/// thumb_changed. Only processed files with a positive width are saved. With recursion or
		/// several nodes, one file is written per DirPath group; otherwise one file goes into
		/// represent_node's folder or archive.
		/// </summary>
		private async ValueTask SaveThumbnail(bool auto_save)
		{
			if(represent_node == null || represent_node.Kind == NodeKinds.Virtual) return;
			if(auto_save && !Setting.FileListOption.SaveThumbAutomatically.Value) return;

			ZipArchive archive = null;
			string thumb_name = Setting.FileListOption.ThumbName.Value;
			try
			{
				if(Recursion.Value || 2 <= sel_node.Count)
				{
					foreach(var group in full_list.Values.Where(x => !x.IsFolder && x.Processed && 0 < x.Width).GroupBy(x => x.DirPath))
					{
						string path = Path.Combine(group.Key, thumb_name);
						// A directory with the thumbnail file's name prevents saving in that
						// folder.
						if(!Directory.Exists(path))
						{
							// 自動保存でない、または 閾値以上 かつ (サムネイルが変更された or 未保存) なら保存する
							if(!auto_save || (group.Count() >= Setting.FileListOption.SaveThreshold.Value && (thumb_changed || !File.Exists(path))))
							{
								bool saved;
								using(FileStream fs = new(path, FileMode.Create, FileAccess.Write, FileShare.Read | FileShare.Delete))
								{
									saved = await Task.Run(() => thumbnail.SaveThumbnail(fs, group));
								}
								// A failed save leaves no partial file behind.
								if(!saved) File.Delete(path);
							}
						}
					}
				}
				else
				{
					string path = Path.Combine(represent_node.FullPath, thumb_name);
					// Auto-save skips an existing file when nothing was generated; with a
					// threshold of 10, seven thumbnails are saved only on request.
					if(auto_save && !thumb_changed && Function.SubFileExists(represent_node.ArchiveRoot, path)) return;

					var itr = full_list.Values.Where(x => !x.IsFolder && x.Processed && 0 < x.Width);
					if(!itr.Any()) return;

					if(auto_save && itr.Count() < Setting.FileListOption.SaveThreshold.Value) return;

					bool saved;
					using(Stream fs = Function.CreateSubFile(represent_node.ArchiveRoot, path, Setting.FileListOption.SaveThumbAsHidden.Value, out archive))
					{
						saved = await Task.Run(() => thumbnail.SaveThumbnail(fs, itr));
					}
					if(!saved) Function.RemoveSubItem(represent_node.ArchiveRoot, path);
				}
			}
			catch(Exception ex)
			{
				Function.Error("サムネイル保存中にエラーが発生しました。\n\n" + ex.Message);
			}
			// The archive opened by CreateSubFile is disposed after its stream is closed, also
			// after an error.
			archive?.Dispose();
		}

		/// <summary>
		/// check is tri-state: true means the count alert is still armed, false means the user
		/// chose to continue, and null means cancelled, which stops all further enumeration. Items
		/// are enumerated in parallel, one thumbnail file path is recorded per folder, and
		/// subfolders are searched afterwards when Recursion is set.
		/// </summary>
		private bool? SearchSubItem(IItem node, bool is_compress, bool? check)
		{
			List<ItemModel> sub_dir = null;
			uint count = 0;
			if(Recursion.Value) sub_dir = new();
			thumb_files.Add(Path.Combine(node.FullPath, Setting.FileListOption.ThumbName.Value));

			// アイテムの列挙を行う(IEnumShellItems::Nextで戻り値が0で成功、1で終端だが、失敗時にエラーダイアログが出る)
			var org = Win32API.SetErrorMode(SEM.FAILCRITICALERRORS);
			var bhid = Guids.BHID_EnumItems;
			var enum_items = node.Shell.BindToHandler(IntPtr.Zero, ref bhid, ref Guids.IID_IEnumShellItems) as IEnumShellItems;
			Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), _ =>
			{
				while(check != null)
				{
					IShellItem2 shell;
					lock(enum_items)
					{
						// The shared enumerator is advanced one item at a time under its lock; any
						// result other than S_OK ends that worker.
						if(enum_items.Next(1, out shell, ref count) != (int)HResult.S_OK) break;
					}
					ItemModel model;
					try
					{
						model = new ItemModel(shell, is_compress, node);
					}
					catch
					{
						// Items the constructor rejects are released and skipped.
						Function.SafeRelease(ref shell);
						continue;
					}
					// The lock serialises dictionary and sub_dir writes, and CheckFileNum may show
					// its dialog while holding it.
					lock(full_list)
					{
						full_list.Add(model.FullPath ,model);
						if(Recursion.Value && model.IsFolder) sub_dir.Add(model);

						CheckFileNum(ref check);
					}
				}
			});
			Function.SafeRelease(ref enum_items);
			// Restores the error mode saved before enumeration.
			Win32API.SetErrorMode(org);

			if(Recursion.Value)
			{
				foreach(var x in sub_dir)
				{
					if(check == null) break;
					check = SearchSubItem(x, is_compress, check);
				}
			}
			return check;
		}

		/// <summary>
		/// Virtual nodes list plain paths: existing ones are wrapped through a shell item, and
		/// missing or unresolvable ones use the path constructor. Sub-nodes are added as folder
		/// items, and with Recursion they are searched in turn.
		/// </summary>
		private bool? SearchSubItem(VirtualNode node, bool? check)
		{
			if(node.Items != null)
			{
				foreach(var x in node.Items)
				{
					if(check == null) break;

					ItemModel item;
					if(File.Exists(x) || Directory.Exists(x))
					{
						if(Win32API.SHCreateItemFromParsingName(x, IntPtr.Zero, ref Guids.IID_IShellItem2) is IShellItem2 shell)
						{
							try
							{
								item = new ItemModel(shell, false, node);
							}
							catch
							{
								Function.SafeRelease(ref shell);
								continue;
							}
						}
						else item = new ItemModel(x, false, node);
					}
					else item = new ItemModel(x, false, node);
					full_list[item.TreePath] = item;
					CheckFileNum(ref check);
				}
			}

			if(node.SubNode != null)
			{
				foreach(var x in node.SubNode.OfType<VirtualNode>())
				{
					if(check == null) break;
					var item = new ItemModel(x.FullPath, true, node);
					full_list[item.TreePath] = item;
					CheckFileNum(ref check);
				}
			}

			if(Recursion.Value && (node.SubNode != null))
			{
				foreach(var x in node.SubNode.OfType<VirtualNode>())
				{
					if(check == null) break;
					check = SearchSubItem(x, check);
				}
			}
			return check;
		}

		/// <summary>
		/// Prompts only while check is true and the count has reached AlertNumber; with 1000, the
		/// thousandth item prompts. Yes sets false so no further prompt appears, and No sets null
		/// to cancel.
		/// </summary>
		private void CheckFileNum(ref bool? check)
		{
			if(check == true && Setting.MainOption.AlertNumber.Value <= full_list.Count)
			{
				var result = MessageBox.Show(string.Format($"ファイル数が{Setting.MainOption.AlertNumber.Value}を超えました。\n処理を継続しますか？"),
										"警告", MessageBoxButton.YesNo, MessageBoxImage.Warning);

				if(result == MessageBoxResult.Yes)
				{
					check = false;
				}
				else
				{
					check = null;
				}
			}
		}

		/// <summary>
		/// Rebuilds ItemList from full_list and applies the hidden flag and filter. The fast path
		/// copies everything when neither applies; SetIndex renumbers all items either way.
		/// </summary>
		private void SetFilter()
		{
			ItemList.Clear();
			if((filter_func == null) && Setting.MainOption.ShowHidden.Value)
			{
				ItemList.AddRange(full_list.Values);
			}
			else
			{
				foreach(var x in full_list.Values)
				{
					x.Index = -1;
					if((Setting.MainOption.ShowHidden.Value || !x.IsHidden) && (filter_func == null || filter_func(x)))
					{
						ItemList.Add(x);
					}
					else
					{
						x.IsSelected.Value = false;
					}
				}
			}

			// Sorts the whole list once, then renumbers it.
			ItemList.Sort(new ItemComparer(sort_by));
			SetIndex();
			ItemNum.Value = ItemList.Count;
			ItemListChanged(false);
		}

		/// <summary>
		/// IsOdd alternates from false at index 0: rows 0, 1 and 2 get false, true and false.
		/// </summary>
		private void SetIndex()
		{
			var flag = false;
			for(var i = 0; i < ItemList.Count; i++)
			{
				ItemList[i].Index = i;

				ItemList[i].IsOdd.Value = flag;
				flag = !flag;
			}
		}

		/// <summary>
		/// add null replaces the selection with node, true adds node, and false removes it. The
		/// previous folder is stopped, auto-saved and cleared, then each selected node is observed
		/// and enumerated and the list is rebuilt.
		/// </summary>
		public async ValueTask SetFolder(TreeNodeModel node, bool? add = null, bool recursion = false)
		{
			int key = 0;
			// Set before the lock is taken, so a running Reflesh enumeration aborts and gives up
			// the lock sooner.
			enum_stop_flag = true;
			Setting.IncrementDisable();

			// 以降は処理が例外を吐かない
			await Exclusive(true);
			for(int i = 0; i < observe_key.Count; i++)
			{
				key = observe_key[i];
				// Stop takes the key by ref, and the returned value is stored back before the list
				// is cleared.
				ObserveChange.Stop(ref key);
				observe_key[i] = key;
			}
			observe_key.Clear();
			// The previous folder's thumbnails are auto-saved before the store is cleared.
			await SaveThumbnail(true);
			thumb_changed = false;
			thumbnail.ClearThumbEntries();
			thumb_files.Clear();

			Recursion.Value = recursion;
			ItemList.Clear();
			ItemListChanged(true);
			// Old items are disposed only after the view was told the list is empty.
			full_list.Values.AddDisposable();
			full_list.Clear();

			if(add == null)
			{
				sel_node.Clear();
				represent_node = node;
				sel_node.Add(node);
			}
			else if(add == true)
			{
				// When adding, represent_node stays the first node chosen.
				if(represent_node == null) represent_node = node;
				sel_node.Add(node);
			}
			else sel_node.Remove(node);

			// check starts true only when the many-files alert is enabled.
			bool? check = Setting.MainOption.AlertManyFiles.Value;
			if(represent_node != null)
			{
				switch(represent_node)
				{
					case RealNode _:
						foreach(RealNode x in sel_node)
						{
							// Observation of each real node starts before its enumeration, and the
							// loop stops at a cancel.
							x.StartObserve(FILE_NOTIFY_CHANGE.FILE_NAME | FILE_NOTIFY_CHANGE.DIR_NAME | FILE_NOTIFY_CHANGE.SIZE | FILE_NOTIFY_CHANGE.LAST_WRITE, 1, Recursion.Value, OnChangeDetected, ref key);
							observe_key.Add(key);
							check = await Task.Run(() => SearchSubItem(x, x.IsCompress, check));
							if(check == null) break;
						}
						break;

					case VirtualNode _:
						foreach(VirtualNode x in sel_node)
						{
							check = await Task.Run(() => SearchSubItem(x, check));
							if(check == null) break;
						}
						break;
				}
				// A cancel discards the partially enumerated list.
				if(check == null)
				{
					full_list.Values.AddDisposable();
					full_list.Clear();
				}
			}

			SetFilter();
			ProcessedNum.Value = 0;
			ItemList.TrimExcess();
			await Exclusive(false);
			Setting.DecrementDisable();
			// Raised after the lock is released.
			if(check == null) CancelRequest();
		}

		public async void Sort(ListSortBy sort, bool reverse)
		{
			await Exclusive(true);
			sort_by.RemoveAll(x => x.key == sort);
			// For example, sorting by FileName descending turns the default order into (FileName,
			// true), (FileExt, false) and the rest unchanged.
			sort_by.Insert(0, (sort, reverse));
			ItemList.Sort(new ItemComparer(sort_by));
			SetIndex();
			await Exclusive(false);
			ItemListChanged(false);
		}

		private async void OnSortByValueChanged(object sender, EventArgs e)
		{
			await Exclusive(true);
			// Re-sorts with the same keys when the sort setting changes.
			ItemList.Sort(new ItemComparer(sort_by));
			SetIndex();
			await Exclusive(false);
			ItemListChanged(false);
		}

		private void StartThumbThread()
		{
			// With condition 0 no worker is started.
			if(Setting.FileListOption.ThumbCreateCondition.Value == 0) return;
			thumb_stop_flag = false;
			thumb_task = Task.Run(MakeThumbnail);
		}

		/// <summary>
		/// Sets the stop flag and waits for the worker; its exceptions are swallowed, and
		/// thumb_task is cleared so a second call does nothing.
		/// </summary>
		private async ValueTask StopThumbThread()
		{
			if(thumb_task == null) return;
			thumb_stop_flag = true;
			try
			{
				await thumb_task;
				thumb_task.Dispose();
			}
			catch
			{
			}
			thumb_task = null;
		}

		/// <summary>
		/// Matches each shell item against full_list by its desktop absolute parsing name.
		/// Unchanged items get Flag set and their shell released; new or changed items are built
		/// with Flag set and collected. Returns add_list, which stays null when nothing is new, and
		/// searches subfolders when Recursion is set.
		/// </summary>
		private List<ItemModel> UpdateItem(IItem node, bool is_compress, List<ItemModel> add_list)
		{
			List<ItemModel> sub_dir = null;
			uint count = 0;
			if(Recursion.Value) sub_dir = new();

			var org = Win32API.SetErrorMode(SEM.FAILCRITICALERRORS);
			var bhid = Guids.BHID_EnumItems;
			var enum_items = node.Shell.BindToHandler(IntPtr.Zero, ref bhid, ref Guids.IID_IEnumShellItems) as IEnumShellItems;
			Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), _ =>
			{
				while(!enum_stop_flag)
				{
					IShellItem2 shell;
					lock(enum_items)
					{
						if(enum_items.Next(1, out shell, ref count) != (int)HResult.S_OK) break;
					}

					string path = shell.GetDisplayName(SIGDN.DESKTOPABSOLUTEPARSING);
					full_list.TryGetValue(path, out ItemModel item);
					if(item == null || item.Updated())
					{
						try
						{
							item = new ItemModel(shell, is_compress, node) { Flag = true };
						}
						catch(UnsupportException)
						{
							Function.SafeRelease(ref shell);
							continue;
						}
						// add_list is created and appended by several workers, so both steps share
						// this lock.
						lock(this)
						{
							add_list ??= new();
							add_list.Add(item);
						}
					}
					else
					{
						item.Flag = true;
						Function.SafeRelease(ref shell);
					}
					if(Recursion.Value && item.IsFolder) lock(sub_dir) sub_dir.Add(item);
				}
			});
			Function.SafeRelease(ref enum_items);
			Win32API.SetErrorMode(org);
			// After an abort, the partial list is returned without searching subfolders.
			if(enum_stop_flag) return add_list;

			if(Recursion.Value)
			{
				foreach(var x in sub_dir)
				{
					if(enum_stop_flag) break;
					add_list = UpdateItem(x, is_compress, add_list);
				}
			}

			return add_list;
		}

		/// <summary>
		/// Workers share master_index under the Items lock, so each path is taken exactly once.
		/// Items are looked up under node.TreePath, a backslash and the file name; sub-nodes are
		/// handled serially afterwards.
		/// </summary>
		private List<ItemModel> UpdateItem(VirtualNode node, List<ItemModel> add_list)
		{
			if(node.Items != null)
			{
				int master_index = 0;
				Parallel.For(0, Math.Min(Setting.MainOption.MaxThreadNum.Value, Environment.ProcessorCount), _ =>
				{
					while(!enum_stop_flag)
					{
						ItemModel item;
						string path = null;

						lock(node.Items)
						{
							if(node.Items.Count <= master_index) break;
							path = node.Items[master_index++];
						}
						full_list.TryGetValue(node.TreePath + "\\" + Function.GetFileName(path), out item);

						if(item == null || item.Updated())
						{
							if((Directory.Exists(path) || File.Exists(path))
							 && Win32API.SHCreateItemFromParsingName(path, IntPtr.Zero, ref Guids.IID_IShellItem2) is IShellItem2 shell)
							{
								try
								{
									item = new ItemModel(shell, false, node);
								}
								catch
								{
									Function.SafeRelease(ref shell);
									continue;
								}
							}
							else item = new ItemModel(path, false, node);
							lock(this)
							{
								add_list ??= new();
								add_list.Add(item);
							}
						}
						else
						{
							item.Flag = true;
						}
					}
				});
			}
			if(node.SubNode != null)
			{
				foreach(var x in node.SubNode.OfType<VirtualNode>())
				{
					full_list.TryGetValue(x.FullPath, out var item);
					if(item == null || item.Updated())
					{
						item = new ItemModel(x.FullPath, true, node);
						add_list ??= new();
						add_list.Add(item);
					}
					else
					{
						item.Flag = true;
					}
				}
			}

			if(Recursion.Value && (node.SubNode != null))
			{
				foreach(var x in node.SubNode.OfType<VirtualNode>())
				{
					add_list = UpdateItem(x, add_list);
				}
			}

			return add_list;
		}

		/// <summary>
		/// Stops every observer, then the worker and auto-save, then disposes the items and
		/// unsubscribes from the settings.
		/// </summary>
		protected override void Clearance(bool disposing)
		{
			if(disposing)
			{
				for(int i = 0; i < observe_key.Count; i++)
				{
					int key = observe_key[i];
					ObserveChange.Stop(ref key);
					observe_key[i] = key;
				}
				// Disposal cannot await, so the thumbnail stop and the auto-save run on a pool
				// thread and are waited for there; the items and the thumbnail store are disposed
				// only after both have ended.
				Task.Run(async () =>
				{
					await StopThumbThread();
					await SaveThumbnail(true);
				}).Wait();
				foreach(var x in full_list.Values)
				{
					x.Dispose();
				}
				Setting.MainOption.ShowHidden.PropertyChanged -= OnShowHiddenChanged;
				Setting.MainOption.SortNameByValue.PropertyChanged -= OnSortByValueChanged;
				Setting.FileListOption.UseBinaryPrefix.PropertyChanged -= OnUseBinaryPrefixChanged;
				Setting.FileListOption.ThumbCreateCondition.PropertyChanged -= OnThumbCreateConditionChanged;
				filter_func = null;
			}
		}
	}
}
