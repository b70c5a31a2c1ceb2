/*
 * Holds the state of one folder tree view: a flat NodeList built from the VirtualNode Root, a
 * primary selected node plus extra selected nodes, and a back/forward history of tree paths. Key,
 * click, wheel, mouse and drag input is turned into expand/collapse calls and selection changes.
 * Selection changes funnel through SetSelNode, which updates the drive status line and the history
 * and then awaits Selected. Drive change notices arrive through a static shell registration on the
 * main window and are raised as static events. Each instance subscribes to those events in its
 * constructor and unsubscribes in Clearance.
 */
#nullable enable

using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Timers;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Interop;

using Common;

using Reactive.Bindings;

using Win32;

namespace ThumbViewer.ViewModels
{
    using Models;

    internal class TreeViewModel : DisposableBase
    {
        /// <summary>
        /// Flag value passed to SHGetKnownFolderItem by both AddSpecialFolder and
        /// RemoveSpecialFolder, so both resolve the same shell item for a folder.
        /// </summary>
        private const uint KF_FLAG_NO_ALIAS = 0x1000;
        /// <summary>
        /// 0x8000 is WM_APP, so this is the first application-defined message. The shell posts
        /// drive notices to the main window with this id, and WndProc ignores every other message.
        /// </summary>
        private const uint WM_DRIVE_NOTIFY = 0x8000 + 1;

        /// <summary>
        /// Static events are shared by every instance and start as empty delegates, so raising them
        /// needs no null check.
        /// </summary>
        public static event Action DriveChanged = () => { };
        public static event Action FreeSpaceChanged = () => { };
        /// <summary>
        /// These requests are raised with the node a menu was opened on, either from the
        /// virtual-folder commands or from a shell context menu result.
        /// </summary>
        public static event Action<IItem?> NewFolderRequest = _ => { };
        public static event Action<IItem> RenameFolderRequest = _ => { };
        public static event Action<IItem?> NewTabRequest = _ => { };
        /// <summary>
        /// Set once by BeginDriveObserve. A register_id of 0 means registration failed, and no hook
        /// is then added.
        /// </summary>
        private static HwndSource? hwnd = null;
        private static uint register_id = 0;
#nullable disable
        /// <summary>
        /// Raised with a node the view should scroll into view.
        /// </summary>
        public event Action<TreeNodeModel> EnsureVisible = _ => { };
#nullable enable
        /// <summary>
        /// SetSelNode awaits Selected after every successful selection change. AddSelNode awaits
        /// Addition or Removal when the extra selection grows or shrinks.
        /// </summary>
        public event Func<TreeNodeModel?, ValueTask>? Selected;
        public event Func<TreeNodeModel?, ValueTask>? Addition;
        public event Func<TreeNodeModel?, ValueTask>? Removal;
#nullable disable
        /// <summary>
        /// DropRequest receives the node's ArchiveRoot for real nodes and an empty string for
        /// virtual nodes. DragRequest receives the dragged items and their parent's ArchiveRoot.
        /// </summary>
        public event Action<DragEventArgs, string, IItem> DropRequest = (_, _, _) => { };
        public event Action<IItem[], string> DragRequest = (_, _) => { };
#nullable enable
        public FontModel Font => Setting.FontOption[FontKind.ツリービュー];
        public FontModel SelectedFont => Setting.FontOption[FontKind.ツリービュー_選択アイテム];
        /// <summary>
        /// Key navigation uses indexes and IndentCount in this flat list to find neighbours and
        /// siblings. The list is handed to Root at construction.
        /// </summary>
        public ObservableCollection<TreeNodeModel> NodeList { get; } = new();
        /// <summary>
        /// Holds one direction per sortable column, indexed by column DisplayIndex, which OnSort
        /// casts to TreeSortBy. Null means that column is not the active sort.
        /// </summary>
        public ReactivePropertySlim<ListSortDirection?>[] SortDirection { get; }
        /// <summary>
        /// Holds "drive name 【free / total】" for a selected drive-letter node and an empty string
        /// otherwise.
        /// </summary>
        public ReactivePropertySlim<string?> DriveStatus { get; } = new(string.Empty);
        /// <summary>
        /// Set to true to open the view's own menu for a virtual node. menu_target is always
        /// assigned first.
        /// </summary>
        public ReactivePropertySlim<bool> IsMenuOpen { get; } = new(false);
        public ReactiveCommand RenameCommand { get; } = new();
        public ReactiveCommand NewItemCommand { get; } = new();
        public ReactiveCommand NewTabCommand { get; } = new();
        public ReactiveCommand DeleteCommand { get; } = new();

        /// <summary>
        /// Holds nodes added to the selection by AddSelNode on top of RepresentNode. Every
        /// SetSelNode call deselects and clears them.
        /// </summary>
        private List<TreeNodeModel> additional_node = new();
        /// <summary>
        /// The last entry in backward is the current tree path, and the list is capped at 20
        /// entries. forward holds the paths undone by going back, with the next one first.
        /// </summary>
        private List<string> backward = new();
        private List<string> forward = new();
        private TreeOptionViewModel option = Setting.TreeOption;
        public VirtualNode Root { get; }
        public TreeNodeModel? RepresentNode { get; private set; } = null;
        /// <summary>
        /// AutoReset is false, so the timer runs once after a button press. While it is Enabled,
        /// OnMouseMove will not start a drag.
        /// </summary>
        private Timer guard_timer = new() { AutoReset = false };
        /// <summary>
        /// Is true only while OnMouseDown calls Mouse.Capture, so a move handled during that call
        /// cannot start a drag.
        /// </summary>
        private bool guard_flag = false;
        /// <summary>
        /// Stores the pointer position at button press. OnMouseMove measures drag distance from it.
        /// </summary>
        private Point origin;
        /// <summary>
        /// Holds the virtual node whose menu is open. The Rename, NewItem, NewTab and Delete
        /// commands act on it.
        /// </summary>
        private VirtualNode? menu_target = null;

        public TreeViewModel()
        {
            // These commands only appear in the virtual-node menu, which ExecuteClickAction opens
            // after setting menu_target. That is why they dereference it without a check.
            RenameCommand.Subscribe(_ =>
            {
                RenameFolderRequest(menu_target!);
            });
            NewItemCommand.Subscribe(_ =>
            {
                NewFolderRequest(menu_target!);
            });
            NewTabCommand.Subscribe(_ =>
            {
                NewTabRequest(menu_target!);
            });
            DeleteCommand.Subscribe(OnDelete);

            // Three columns; only the first starts with a direction.
            SortDirection = new ReactivePropertySlim<ListSortDirection?>[]
            {
                new(ListSortDirection.Ascending),
                new(),
                new(),
            };
            SortDirection[0].Value = ListSortDirection.Ascending;

            // Root starts ordered by folder name, not descending.
            Root = new(NodeList, new TreeNodeModelComparer(TreeSortBy.FolderName, false));
            // Special folders are added as top-level nodes in option order. Ones that fail are
            // reported and skipped by AddSpecialFolder.
            foreach (var f in option.FolderList)
                AddSpecialFolder(f);

            // Clearance removes this same set of handlers. A handler added here needs a matching
            // removal there, because the static events would otherwise keep this instance alive.
            TreeNodeModel.SelChanged += OnSelNodeChanged;
            option.AddSpecislRequest += AddSpecialFolder;
            option.RemoveSpecislRequest += RemoveSpecialFolder;
            option.UpdateDriveRequest += OnDriveChanged;

            DriveChanged += OnDriveChanged;
            FreeSpaceChanged += OnFreeSpaceChanged;
            Setting.MainOption.SortNameByValue.PropertyChanged += OnSortByValueChanged;
        }

        /// <summary>
        /// GetNode may expand nodes along the path to reach it. The name is added only when the
        /// resolved node is virtual; otherwise nothing happens.
        /// </summary>
        public async void AddVirtualNode(string dest_tree_path, string name)
        {
            if (await GetNode(Root, dest_tree_path) is VirtualNode v_node)
                v_node.AddVirtualNode(name);
        }

        /// <summary>
        /// Copies each virtual folder under the source tab's first virtual top-level node into this
        /// tab's, as new VirtualNode copies. It does nothing if either tab lacks such a node or the
        /// source one has no children.
        /// </summary>
        public void Duplicate(TreeViewModel src)
        {
            var src_vroot = src.Root.SubNode.OfType<VirtualNode>().FirstOrDefault();
            if (Root.SubNode.OfType<VirtualNode>().FirstOrDefault() is not VirtualNode vroot) return;
            if (src_vroot == null) return;
            if (src_vroot.SubNode == null) return;

            foreach (var node in src_vroot.SubNode.OfType<VirtualNode>())
                vroot.AddNode(new VirtualNode(vroot, node));
        }

        public async ValueTask ExecuteKeyAction(FileKeyAction act)
        {
            // Every action works relative to the primary selection, so nothing happens without
            // one.
            if (RepresentNode == null) return;

            int i;
            switch (act)
            {
                case FileKeyAction.コピー_ツリービュー:
                    // Shell operations need a real shell item, so virtual nodes are skipped for
                    // copy, cut, paste and properties.
                    if (RepresentNode.Kind != NodeKinds.Virtual)
                        ContextMenuManager.ExecMenuOperation("copy", RepresentNode.Shell);
                    break;
                case FileKeyAction.切り取り_ツリービュー:
                    if (RepresentNode.Kind != NodeKinds.Virtual)
                        ContextMenuManager.ExecMenuOperation("cut", RepresentNode.Shell);
                    break;
                case FileKeyAction.貼り付け:
#nullable disable
                    if (RepresentNode.Kind != NodeKinds.Virtual)
#nullable enable
                    {
                        // Paste runs on a thread-pool task so the UI thread stays free. The
                        // Increment/Decrement pair brackets it.
                        Setting.IncrementDisable();
                        await Task.Run(() =>
                        {
                            ContextMenuManager.ExecMenuOperation("paste", RepresentNode.Shell);
                        });
                        Setting.DecrementDisable();
                    }
                    break;
                case FileKeyAction.削除_ツリービュー:
                    // A child of a real folder goes to the shell delete. A virtual child is
                    // removed from the virtual tree, except top-level virtual nodes, which can
                    // only be removed through the options. After removal the parent is selected,
                    // or the first top-level node if that fails.
                    var parent = RepresentNode.Parent;
                    if (parent != null)
                    {
                        switch (parent)
                        {
                            case RealNode:
                                ContextMenuManager.ExecDelete(RepresentNode.Shell);
                                break;
                            case VirtualNode v_parent:
                                if (RepresentNode.Parent == Root)
                                {
                                    Function.Information("仮想フォルダのルートは\n「オプション・フォルダツリー・特殊フォルダ」\nから削除してください。");
                                }
                                else
                                {
                                    v_parent.RemoveItemsAndNodes(false, RepresentNode);
                                    if (!await SetSelNode(RepresentNode.Parent))
                                        await SetSelNode(Root.SubNode!.First());
                                }
                                break;
                        }
                    }
                    break;
                case FileKeyAction.プロパティ_ツリービュー:
#nullable disable
                    if (RepresentNode.Kind != NodeKinds.Virtual)
#nullable enable
                    {
                        ContextMenuManager.ExecMenuOperation("properties", RepresentNode.Shell);
                    }
                    break;
                case FileKeyAction.戻る:
                    if (RepresentNode == null)
                    {
                        if (backward.Count <= 0) break;
                    }
                    else
                    {
                        // Example: backward [A,B,C] and forward [] become forward [C] and backward
                        // [A,B], then B is selected. SetSelNode sees B already last, so it neither
                        // adds it again nor clears forward.
                        if (backward.Count <= 1) break;
                        forward.Insert(0, backward.Last());
                        backward.RemoveAt(backward.Count - 1);
                    }
                    await SetSelNode(backward.Last());
                    break;
                case FileKeyAction.進む:
                    // Moves the next path from forward to the end of backward before selecting it.
                    // SetSelNode then finds it already last and leaves forward intact.
                    if (0 < forward.Count)
                    {
                        backward.Add(forward.First());
                        forward.RemoveAt(0);
                        await SetSelNode(backward.Last());
                    }
                    break;
                case FileKeyAction.親フォルダに移動:
                    await SetSelNode(RepresentNode.Parent);
                    break;
                case FileKeyAction.子フォルダに移動:
                    // Expands first and selects the first child only if the expansion succeeded.
                    await SetNodeState(RepresentNode, ExpandState.Expanded);
                    if (RepresentNode.State.Value == ExpandState.Expanded)
                        await SetSelNode(RepresentNode.SubNode!.First());
                    break;
                case FileKeyAction.フォルダを展開or格納:
                    // Passing Leaf asks SetNodeState to toggle between expanded and collapsed.
                    await SetNodeState(RepresentNode, ExpandState.Leaf);
                    break;
                case FileKeyAction.上方向のフォルダに移動:
                    // Moves to the previous row of the flat list, whatever its depth.
                    if (1 <= (i = NodeList.IndexOf(RepresentNode)))
                        await SetSelNode(NodeList[i - 1]);
                    break;
                case FileKeyAction.下方向のフォルダに移動:
                    if ((i = NodeList.IndexOf(RepresentNode)) + 1 < NodeList.Count)
                        await SetSelNode(NodeList[i + 1]);
                    break;
                case FileKeyAction.上の兄弟フォルダに移動:
                    i = NodeList.IndexOf(RepresentNode);
                    // Walks upward in the flat list. A smaller indent means the parent was
                    // reached, so there is no previous sibling. Example: indents [0,1,2,2,1] from
                    // index 4 skip the 2s and stop at index 1, which has the same indent.
                    while (0 <= (i = i - 1))
                    {
                        if (NodeList[i].IndentCount < RepresentNode.IndentCount) break;
                        if (NodeList[i].IndentCount == RepresentNode.IndentCount)
                        {
                            await SetSelNode(NodeList[i]);
                            break;
                        }
                    }
                    break;
                case FileKeyAction.下の兄弟フォルダに移動:
                    i = NodeList.IndexOf(RepresentNode);
                    // Walks downward the same way. A smaller indent means the parent's level ended
                    // before any sibling was found.
                    while ((i = i + 1) < NodeList.Count)
                    {
                        if (NodeList[i].IndentCount < RepresentNode.IndentCount) break;
                        if (NodeList[i].IndentCount == RepresentNode.IndentCount)
                        {
                            await SetSelNode(NodeList[i]);
                            break;
                        }
                    }
                    break;
                case FileKeyAction.ファイルリスト更新:
                    // Only an expanded real node is refreshed.
                    if (RepresentNode.State.Value == ExpandState.Expanded)
                    {
                        switch (RepresentNode)
                        {
                            case RealNode r_node: r_node.Reflash(); break;
                        }
                    }
                    break;
                case FileKeyAction.クリップボード画像保存:
#nullable disable
                    // Saves only into real folders outside an archive.
                    if (RepresentNode != null &&
                        RepresentNode.Kind != NodeKinds.Virtual &&
                        string.IsNullOrEmpty(RepresentNode.ArchiveRoot))
#nullable enable
                    {
                        var folder = RepresentNode.FullPath;
                        var name = "";
                        i = 1;
                        // Finds the first unused name. If Image_0001.png and Image_0002.png exist,
                        // the image goes to Image_0003.png. D4 pads to four digits; past 9999 the
                        // number just grows.
                        while (true)
                        {
                            name = Path.Combine(folder,$"Image_{i:D4}.png");
                            if (!File.Exists(name) && !Directory.Exists(name)) break;
                            ++i;
                        }
                        Function.SaveClipboardImage(name);
                    }
                    break;
            }
        }

        private async ValueTask ExecuteClickAction(TreeNodeModel? target, int region, FolderClickAction act)
        {
            switch (act)
            {
                case FolderClickAction.選択:
#nullable disable
                    if (target != null)
#nullable enable
                    {
                        // Region 1 toggles expansion and region 2 selects. Any other region does
                        // nothing for this action.
                        if (region == 1)
                            await SetNodeState(target, ExpandState.Leaf);
                        else if (region == 2)
                            await SetSelNode(target);
                    }
                    break;
                case FolderClickAction.追加選択:
#nullable disable
                    if (target != null)
#nullable enable
                        await AddSelNode(target);
                    break;
                case FolderClickAction.メニュー:
                case FolderClickAction.拡張メニュー:
                    if (target != null)
                    {
                        // Virtual nodes use the view's own menu through IsMenuOpen. Real nodes
                        // show the shell context menu, extended for 拡張メニュー, and its result is
                        // mapped to a request.
                        if (target is VirtualNode v_node)
                        {
                            menu_target = v_node;
                            IsMenuOpen.Value = true;
                        }
                        else
                        {
                            Setting.IncrementDisable();
                            switch (ContextMenuManager.ExecContextMenu(act == FolderClickAction.拡張メニュー, true, target.Shell))
                            {
                                case MenuResult.CreateFolder: NewFolderRequest(target); break;
                                case MenuResult.RenameFolder: RenameFolderRequest(target); break;
                                // The path is wrapped in double quotes, for example "C:\Data".
                                case MenuResult.CopyAsPath: Clipboard.SetText("\"" + target.FullPath + "\""); break;
                                case MenuResult.NewTab: NewTabRequest(target); break;
                            }
                            Setting.DecrementDisable();
                        }
                    }
                    break;
                case FolderClickAction.展開or格納:
#nullable disable
                    if (target != null)
#nullable enable
                        await SetNodeState(target, ExpandState.Leaf);
                    break;
                // Navigation click actions reuse the key actions, so both inputs behave the same.
                case FolderClickAction.上方向へ:
                    await ExecuteKeyAction(FileKeyAction.上方向のフォルダに移動);
                    break;
                case FolderClickAction.下方向へ:
                    await ExecuteKeyAction(FileKeyAction.下方向のフォルダに移動);
                    break;
                case FolderClickAction.親フォルダへ:
                    await ExecuteKeyAction(FileKeyAction.親フォルダに移動);
                    break;
                case FolderClickAction.子フォルダへ:
                    await ExecuteKeyAction(FileKeyAction.子フォルダに移動);
                    break;
                case FolderClickAction.上の兄弟へ:
                    await ExecuteKeyAction(FileKeyAction.上の兄弟フォルダに移動);
                    break;
                case FolderClickAction.下の兄弟へ:
                    await ExecuteKeyAction(FileKeyAction.下の兄弟フォルダに移動);
                    break;
            }
        }

        /// <summary>
        /// Maps wheel actions to the same key actions. It is async void, so callers cannot await
        /// it.
        /// </summary>
        public async void ExecuteWheelAction(FolderWheelAction act)
        {
            switch (act)
            {
                case FolderWheelAction.上方向へ:
                    await ExecuteKeyAction(FileKeyAction.上方向のフォルダに移動);
                    break;
                case FolderWheelAction.下方向へ:
                    await ExecuteKeyAction(FileKeyAction.下方向のフォルダに移動);
                    break;
                case FolderWheelAction.親フォルダへ:
                    await ExecuteKeyAction(FileKeyAction.親フォルダに移動);
                    break;
                case FolderWheelAction.子フォルダへ:
                    await ExecuteKeyAction(FileKeyAction.子フォルダに移動);
                    break;
            }
        }

        private async ValueTask<TreeNodeModel?> GetNode(TreeNodeModel current, string tree_path)
        {
            // Phase one walks up from current toward Root. It looks for a node whose TreePath is a
            // prefix of tree_path followed by a separator, then keeps only the rest. If Root is
            // reached, the whole path is resolved from Root.
            var found = current;
#nullable disable
            while (found != Root)
#nullable enable
            {
                if (found.TreePath == tree_path)
                    return found;
                else if (tree_path.StartsWith(found.TreePath))
                {
                    // For drive nodes the prefix length is taken from FullName instead of
                    // TreePath.
                    var i = found.Kind == NodeKinds.Drive ? found.FullName.Length : found.TreePath.Length;
                    if (tree_path[i] == Path.DirectorySeparatorChar)
                    {
                        tree_path = tree_path.Substring(i + 1);
                        break;
                    }
                }
                found = found.Parent;
            }
#nullable disable
            // Phase two expands each node in turn and picks the child whose FullName (real) or
            // DispName (virtual) matches the next segment. Example: current "X\A" and target
            // "X\A\B\C" leave "B\C"; A is expanded to find B, then B to find C. It returns null
            // when an expansion fails or a segment is not found.
            var split = tree_path.Split(new[] { Path.DirectorySeparatorChar }, StringSplitOptions.RemoveEmptyEntries);
            for (int i = 0; i < split.Length; ++i)
            {
                var name = split[i];
                if (found == null) break;
                await SetNodeState(found, ExpandState.Expanded);
                if (found.State.Value != ExpandState.Expanded) return null;
                found = found.SubNode?.
                    FirstOrDefault(x => (x.Kind != NodeKinds.Virtual && x.FullName == name) || 
                                        (x.Kind == NodeKinds.Virtual && x.DispName == name));
            }
            return found;
#nullable enable
        }

        public void Load(BinaryReader reader)
        {
            var list = new List<(int, string)>();
            try
            {
                int size;
                // Reads (int, string) pairs while at least five bytes remain. The -1 that Save
                // writes, or any other negative size, ends the list.
                while (reader.BaseStream.Position + 4 < reader.BaseStream.Length)
                {
                    if ((size = reader.ReadInt32()) < 0) break;
                    list.Add((size, reader.ReadString()));
                }
            }
            catch { }
            var v_node = Root.SubNode?.OfType<VirtualNode>().FirstOrDefault();
            v_node?.Load(list);
        }

        public void Save(BinaryWriter writer)
        {
            // Only the first virtual top-level node and its subtree are written.
            if (Root.SubNode?.OfType<VirtualNode>().FirstOrDefault() is VirtualNode v_node) v_node.Save(writer, true);
            // Terminator that Load treats as the end of the list, written also for a tab with no
            // virtual folders.
            writer.Write(-1);
        }
        
        private async ValueTask SetNodeState(TreeNodeModel node, ExpandState state, bool ensure = true)
        {
            // Leaf is a toggle request: an expanded node is collapsed and any other node is
            // expanded.
            if (state == ExpandState.Leaf)
                state = node.State.Value == ExpandState.Expanded ? ExpandState.Collapsed : ExpandState.Expanded;

            if (node.State.Value == state) return;
            // Whenever SetState returns true, the node also becomes the selection.
            if (await node.SetState(state))
                await SetSelNode(node);
            // The last child is scrolled into view first and the node itself after a short pause.
            // This shows as many children as fit while keeping the node visible. OnExpandTimer
            // passes ensure false to skip this.
            if (node.State.Value == ExpandState.Expanded && ensure)
            {
                EnsureVisible(node.SubNode!.Last());
                await Function.Sleep(1);
                EnsureVisible(node);
            }
        }

        public async ValueTask<bool> SetSelNode(string tree_path)
        {
            // An empty path clears the selection.
            if (string.IsNullOrEmpty(tree_path))
                return await SetSelNode((TreeNodeModel?)null);
            // Resolving from the current selection lets GetNode climb only as far as the shared
            // prefix instead of starting from Root.
            if (await GetNode(RepresentNode ?? Root, tree_path) is not TreeNodeModel node)
                return false;
            else
                await SetSelNode(node);
            return true;
        }

        private async ValueTask<bool> AddSelNode(TreeNodeModel node)
        {
            // With no primary selection, the node simply becomes the primary one.
            if (RepresentNode == null) return await SetSelNode(node);
            if (RepresentNode == node) return false;
            // Mixing archive contents, or real with virtual folders, is refused with a message and
            // returns false.
            if (RepresentNode.IsCompress || node.IsCompress)
            {
                Function.Information("zipファイル内は同時表示できません。");
                return false;
            }
            if ((RepresentNode.Kind == NodeKinds.Virtual) != (node.Kind == NodeKinds.Virtual))
            {
                Function.Information("実フォルダーと仮想フォルダーは同時表示できません。");
                return false;
            }
#nullable disable
            // A path whose first character is a letter is treated as a drive path and needs a
            // ready drive.
            if (node != null && node.Kind != NodeKinds.Virtual && char.IsLetter(node.FullPath[0]))
#nullable enable
            {
                var di = new DriveInfo(node.FullPath);
                if (!di.IsReady)
                {
                    Function.Information("ドライブ" + Path.GetPathRoot(node.FullPath) + "は現在使用できません。");
                    return false;
                }
            }
            // Adding a node that is already in the extra selection removes it instead, so repeated
            // calls toggle it.
            if (additional_node.Contains(node))
            {
                additional_node.Remove(node);
                node.IsSelected.Value = false;
                await Removal(node);
            }
            else
            {
                additional_node.Add(node);
                node.IsSelected.Value = true;
                await Addition(node);
            }
            return true;
        }

        private async ValueTask<bool> SetSelNode(TreeNodeModel? node)
        {
#nullable disable
            // An unready drive is reported and false is returned before any selection state
            // changes.
            if (node != null && node.Kind != NodeKinds.Virtual && char.IsLetter(node.FullPath[0]))
#nullable enable
            {
                var di = new DriveInfo(node.FullPath);
                if (di.IsReady)
                    DriveStatus.Value = di.Name + " 【" + Function.ToByteString((ulong)di.TotalFreeSpace) + " / " + Function.ToByteString((ulong)di.TotalSize) + "】";
                else
                {
                    Function.Information("ドライブ" + Path.GetPathRoot(node.FullPath) + "は現在使用できません。");
                    return false;
                }
            }
            else
                DriveStatus.Value = string.Empty;

            // A new primary selection always drops the extra selection.
            foreach (var n in additional_node)
                n.IsSelected.Value = false;
            additional_node.Clear();

            if (RepresentNode != null)
                RepresentNode.IsSelected.Value = false;
            RepresentNode = node;
            if (RepresentNode != null)
                RepresentNode.IsSelected.Value = true;

            if (RepresentNode != null)
            {
                // A path is pushed only if it differs from the current last entry, which keeps
                // back/forward moves from duplicating entries. A 21st entry drops the oldest one.
                // Any new navigation clears forward.
                if (!backward.Any() || backward.Last() != RepresentNode.TreePath)
                {
                    backward.Add(RepresentNode.TreePath);
                    if (20 < backward.Count)
                        backward.RemoveAt(0);
                    forward.Clear();
                }
                EnsureVisible(RepresentNode);
            }
            else
                forward.Clear();

            await Selected(RepresentNode);
            return true;
        }

        /// <summary>
        /// Expands a node when a timer fires, probably while dragging over it, without scrolling
        /// (ensure false). Senders that are not nodes are ignored.
        /// </summary>
        public async void OnExpandTimer(object sender)
        {
            if (sender is not TreeNodeModel node) return;
            await SetNodeState(node, ExpandState.Expanded, false);
        }

        private void OnFreeSpaceChanged()
        {
#nullable disable
            // Refreshes the status only for a drive-letter real selection.
            if (RepresentNode == null || RepresentNode.Kind == NodeKinds.Virtual || !char.IsLetter(RepresentNode.FullPath[0])) return;
#nullable enable
            var di = new DriveInfo(RepresentNode.FullPath);
            DriveStatus.Value = di.Name + " 【" + Function.ToByteString((ulong)di.TotalFreeSpace) + " / " + Function.ToByteString((ulong)di.TotalSize) + "】";
        }

        public async void OnMouseDown(object sender, MouseButtonEventArgs e, int region)
        {
            // Any earlier capture is released first.
            Mouse.Capture(null);
            if (Function.GetMouseState(e) == MouseState.Invalid) return;

            // X buttons act on press. Other buttons only capture the element and record where the
            // press happened; their action runs in OnMouseUp, and OnMouseMove may turn the press
            // into a drag.
            if (e.ChangedButton == MouseButton.XButton1 || e.ChangedButton == MouseButton.XButton2)
            {
                if (!Setting.MainMouseOption.FolderClick.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var act)) return;
                var node = (sender as FrameworkElement)?.DataContext as TreeNodeModel;
                await ExecuteClickAction(node, region, act);
            }
            else
            {
                origin = e.GetPosition(null);
                // A zero or negative guard interval leaves the timer stopped, so a drag can start
                // on the first move.
                if (0 < Setting.MainOption.DragGuardTimer.Value)
                {
                    guard_timer.Interval = Setting.MainOption.DragGuardTimer.Value;
                    guard_timer.Start();
                }
                guard_flag = true;
                Mouse.Capture(sender as IInputElement);
                guard_flag = false;
            }
        }

        public async void OnMouseUp(object sender, MouseButtonEventArgs e, int region)
        {
            // Acts only when this element holds the capture from OnMouseDown and the state is Up,
            // which pairs each action with its own press.
            if (!ReferenceEquals(Mouse.Captured, sender) || Function.GetMouseState(e) != MouseState.Up) return;
            Mouse.Capture(null);
            guard_timer.Stop();

            // Button plus modifier keys select the configured action; an unmapped combination does
            // nothing.
            if (!Setting.MainMouseOption.FolderClick.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var act)) return;
            var node = (sender as FrameworkElement)!.DataContext as TreeNodeModel;
            await ExecuteClickAction(node, region, act);
        }

        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            // A drag needs the capture from OnMouseDown, an expired guard timer, and a move
            // outside the Capture call itself.
            if (guard_flag || guard_timer.Enabled || !ReferenceEquals(Mouse.Captured, sender)) return;
            var pos = e.GetPosition(null);
            // Measures Manhattan distance. Example: origin (10,10) and pos (13,14) give 7, so with
            // DragGuardDistance 8 no drag starts yet.
            if (Setting.MainOption.UseDragGuard.Value &&
                (Math.Abs(origin.X - pos.X) + Math.Abs(origin.Y - pos.Y)) <= Setting.MainOption.DragGuardDistance.Value)
                return;
            Mouse.Capture(null);

            var node = (sender as FrameworkElement)!.DataContext as TreeNodeModel;
#nullable disable
            // Top-level nodes are never dragged.
            if (node.Parent == Root) return;
#nullable enable
            DragRequest(new IItem[] { node! }, node!.Parent!.ArchiveRoot);
        }

        private async void OnDriveChanged()
        {
            // The selection is cleared only when UpdateDrives reports true.
            if (Root.UpdateDrives())
                await SetSelNode((TreeNodeModel?)null);
        }

        private async void OnDelete()
        {
            // Top-level virtual nodes can only be removed through the options.
            if (menu_target!.Parent == Root)
            {
                Function.Information("仮想フォルダーのルートは\n「オプション・フォルダツリー・特殊フォルダ」\nから削除してください。");
                return;
            }
            // After a removal the parent is selected, or the selection is cleared if that fails.
            if ((menu_target.Parent as VirtualNode).RemoveItemsAndNodes(false, menu_target))
            {
                if (!await SetSelNode(menu_target.Parent))
                    await SetSelNode((TreeNodeModel?)null);
            }
        }

        public void OnDrop(object sender, DragEventArgs e)
        {
            if ((sender as FrameworkElement)?.DataContext is RealNode r_node)
                DropRequest(e, r_node.ArchiveRoot!, r_node);
            else if ((sender as FrameworkElement)?.DataContext is VirtualNode v_node)
                DropRequest(e, string.Empty, v_node);
        }

        private async void OnSelNodeChanged(TreeNodeModel sender)
        {
            // SelChanged is static, so every instance receives each node's change and calls
            // SetSelNode with it.
            await SetSelNode(sender);
        }

        public void OnSort(object sender, DataGridSortingEventArgs e)
        {
            var column = e.Column.DisplayIndex;
            // Only columns that map to a TreeSortBy value sort. Clicking cycles through Ascending
            // and Descending, and a column with no direction starts at Ascending. The other
            // columns lose their direction.
            if (!Enum.IsDefined(typeof(TreeSortBy), column)) return;
            foreach (var other in SortDirection.Where((_, i) => i != column)) other.Value = null;

            switch (SortDirection[column].Value)
            {
                case null:
                case ListSortDirection.Descending:
                    SortDirection[column].Value = ListSortDirection.Ascending;
                    break;

                case ListSortDirection.Ascending:
                    SortDirection[column].Value = ListSortDirection.Descending;
                    break;
            }

            // Rebuilds Root's order with the chosen column's comparer, descending when that column
            // is now Descending. The selection is then scrolled back into view.
            Root.ResetMaster(new TreeNodeModelComparer((TreeSortBy)column, SortDirection[column].Value == ListSortDirection.Descending));
            if (RepresentNode != null)
                EnsureVisible(RepresentNode);
        }

        private void OnSortByValueChanged(object? sender, EventArgs e)
        {
#nullable disable
            // Every other column is reset to null in OnSort, so a value in column 0 means column 0
            // is the active sort. Only then is Root reordered.
            if (SortDirection[0].Value.HasValue)
                Root.ResetMaster(null);
#nullable enable
        }

        /// <summary>
        /// Returns true only when a new top-level node was added. A node whose FullPath is already
        /// present is not added and is handed to Function.AddDisposable instead.
        /// </summary>
        private bool AddSpecialFolder(SpecialFolder folder)
        {
            TreeNodeModel node;
            IShellItem2? shell = null;
            var added = false;

            try
            {
                var id = folder.Guid;
                if (id == Guids.FOLDERID_VirtualFolder)
                    node = new VirtualNode(Root, "仮想フォルダ");
                else
                {
                    // Resolves the known folder by Guid. A FileNotFoundException from this path is
                    // reported as the folder not existing on this PC.
                    shell = Win32API.SHGetKnownFolderItem(ref id, KF_FLAG_NO_ALIAS, IntPtr.Zero, ref Guids.IID_IShellItem2) as IShellItem2;
                    node = new RealNode(Root, shell, (int)folder.Id);
                }
                if (!Root.SubNode!.Any(x => x.FullPath == node.FullPath))
                {
                    Root.AddNode(node);
                    added = true;
                }
                else
                    Function.AddDisposable(node);
            }
            catch (FileNotFoundException)
            {
                Function.Information("このPCに特殊フォルダ\"" + folder.Name + "\"は存在しません。");
                Function.SafeRelease(ref shell);
            }
            catch (Exception e)
            {
                Function.DisplayException("特殊フォルダ\"" + folder.Name + "\"追加中にエラーが発生しました。", e);
                Function.SafeRelease(ref shell);
            }
            return added;
        }

        public void RenameRegisteredItem(IItem target, string dst)
        {
            Root.RenameRegisteredItem(target, dst);
        }

        /// <summary>
        /// Removes either the virtual top-level node or the real node matching the known folder.
        /// After a removal the first top-level node is selected.
        /// </summary>
        private async void RemoveSpecialFolder(SpecialFolder folder)
        {
            try
            {
                var id = folder.Guid;
                if (id == Guids.FOLDERID_VirtualFolder)
                {
                    if (Root.RemoveItemsAndNodes(false, Root.SubNode!.FirstOrDefault(x => x.Kind == NodeKinds.Virtual)))
                        await SetSelNode(Root.SubNode!.First());
                }
                else
                {
                    var shell = Win32API.SHGetKnownFolderItem(ref id, KF_FLAG_NO_ALIAS, IntPtr.Zero, ref Guids.IID_IShellItem2) as IShellItem2;
                    if (Root.RemoveNode(shell))
                        await SetSelNode(Root.SubNode!.First());
                }
            }
            catch (Exception e)
            {
                Function.DisplayException("特殊フォルダ\"" + folder.Name + "\"削除中にエラーが発生しました。", e);
            }
        }

        public async ValueTask RenameVirtualNode(IItem? target_item, IItem? dst_item, string dst_name, bool duplicate = false)
        {
            // When target_item is not a VirtualNode, its FullPath is walked from Root one segment
            // at a time by DispName. Example: "A\B" resolves A, then B. A missing segment ends the
            // call silently.
            var target_node = target_item as VirtualNode;
            if (target_node == null)
            {
                target_node = Root;
                foreach (var name in target_item!.FullPath.Split(Path.DirectorySeparatorChar))
                {
                    target_node = target_node.SubNode?.OfType<VirtualNode>().FirstOrDefault(x => x.DispName == name);
                    if (target_node == null) return;
                }
            }

            var dst_node = dst_item as TreeNodeModel;
            if (dst_node == null)
            {
                if (dst_item == null)
                    dst_node = target_node.Parent;
                else
                {
                    dst_node = Root;
                    foreach (var name in dst_item.FullPath.Split(Path.DirectorySeparatorChar))
                    {
                        dst_node = dst_node.SubNode?.OfType<VirtualNode>().FirstOrDefault(x => x.DispName == name);
                        if (dst_node == null) return;
                    }
                }
            }

            // An empty name keeps the target's current FullName.
            if (string.IsNullOrEmpty(dst_name))
                dst_name = target_node.FullName;
            // A virtual folder with the same name in the destination blocks the move or copy.
            if (dst_node.SubNode == null || !dst_node.SubNode.OfType<VirtualNode>().Any(x => x.FullName == dst_name))
            {
                // duplicate adds a copy and leaves the original. Otherwise the node is popped from
                // its old parent, renamed with its new parent, and added there.
                if (duplicate)
                    dst_node.AddNode(new VirtualNode(dst_node, target_node));
                else
                {
                    await (target_node.Parent as VirtualNode)!.PopNode(target_node);
                    target_node.Rename(dst_node, dst_name);
                    dst_node.AddNode(target_node);
                }
            }
            else
                Function.Information("すでに同じ名前の仮想フォルダが存在します。");
        }

        /// <summary>
        /// Registers non-recursive shell notices for the Drives folder, posted to the main window
        /// as WM_DRIVE_NOTIFY. It needs the main window to have a presentation source already. The
        /// pidl is freed after registration, and the hook is added only when the registration id is
        /// nonzero.
        /// </summary>
        public static void BeginDriveObserve()
        {
            try
            {
                var inf = new SHChangeNotifyEntry
                {
                    pIdl = Win32API.SHGetSpecialFolderLocation(IntPtr.Zero, CSIDL.DRIVES),
                    Recursively = false
                };
                hwnd = PresentationSource.FromVisual(Application.Current.MainWindow!) as HwndSource;
                register_id = Win32API.SHChangeNotifyRegister(
                    hwnd!.Handle,
                    SHCNRF.ShellLevel,
                    SHCNE.MEDIAINSERTED |
                        SHCNE.MEDIAREMOVED |
                        SHCNE.DRIVEREMOVED |
                        SHCNE.DRIVEADD |
                        SHCNE.FREESPACE,
                    WM_DRIVE_NOTIFY,
                    1,
                    ref inf);
                Marshal.FreeCoTaskMem(inf.pIdl);
                if (register_id != 0)
                    hwnd.AddHook(WndProc);
            }
            catch (Exception e)
            {
                Function.DisplayException("ドライブ監視の開始中にエラーが発生しました。", e);
            }
        }

        /// <summary>
        /// Without the new-delivery flag, lParam carries the event id, so it is cast to SHCNE. Only
        /// WM_DRIVE_NOTIFY is marked handled.
        /// </summary>
        private static IntPtr WndProc(IntPtr hwnd, int msg, IntPtr wParam, IntPtr lParam, ref bool handled)
        {
            if ((uint)msg != WM_DRIVE_NOTIFY) return IntPtr.Zero;
            handled = true;
            switch ((SHCNE)(uint)(int)lParam)
            {
                case SHCNE.MEDIAINSERTED:
                case SHCNE.MEDIAREMOVED:
                case SHCNE.DRIVEREMOVED:
                case SHCNE.DRIVEADD:
                    DriveChanged();
                    break;
                case SHCNE.FREESPACE:
                    FreeSpaceChanged();
                    break;
            }
            return IntPtr.Zero;
        }

        protected override void Clearance(bool disposing)
        {
            // Does work only when disposing: it removes the constructor's subscriptions and
            // disposes the guard timer and every node in NodeList.
            if (disposing)
            {
                DriveChanged -= OnDriveChanged;
                FreeSpaceChanged -= OnFreeSpaceChanged;
                TreeNodeModel.SelChanged -= OnSelNodeChanged;
                option.AddSpecislRequest -= AddSpecialFolder;
                option.RemoveSpecislRequest -= RemoveSpecialFolder;
                option.UpdateDriveRequest -= OnDriveChanged;
                Setting.MainOption.SortNameByValue.PropertyChanged -= OnSortByValueChanged;
                guard_timer.Dispose();
                foreach (var n in NodeList)
                    n.Dispose();
            }
        }
    }
}
