/*
 * Drives a file list shown either as a paged grid of thumbnails or as a detail list, keeping a
 * scroll position measured in rows and copying only the visible window of items into two display
 * collections. Mouse, wheel and key input is looked up in the settings and turned into selection
 * changes, focus moves, scrolling, shell context menus, deletes, or events that other code
 * handles. The folder, items, filter and sort live in a ListModel; when it reports a change
 * through ItemListChanged, the scroll range is recomputed and the display lists are rebuilt.
 * SetFolder sets the current folder, and ExecuteKeyAction does nothing until one is set.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Reactive.Linq;
using System.Timers;
using System.Text;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ThumbViewer.Models;
using Win32;
using Common;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// Subscriptions made in the constructor are added to Disposables together with list_model, and
    /// the handlers attached to outside events are removed again in Clearance.
    /// </summary>
    class ListViewModel : DisposableBase
    {
        // ItemModel に依存

        #region プロパティ

        private readonly ThumbnailModel saved_thumb = new ThumbnailModel();
        /// <summary>
        /// Owns the items, filter, sort and counts; it is enumerated for selection and status work,
        /// while ItemList is indexed by position.
        /// </summary>
        private readonly ListModel list_model = new ListModel();
        /// <summary>
        /// Supplies the thumbnail width, height, columns, rows and list line count that the layout
        /// math below reads.
        /// </summary>
        private FileListOptionViewModel option = Setting.FileListOption;
        /// <summary>
        /// Position where the last drag-capable press happened, compared against mouse moves to
        /// decide when a drag starts.
        /// </summary>
        private Point origin;
        /// <summary>
        /// One-shot timer: while it is enabled, OnMouseMove ignores movement, so a drag cannot
        /// start before the guard delay. Each press replaces its Interval with the configured
        /// delay.
        /// </summary>
        private Timer guard_timer = new Timer() { Interval = 100, AutoReset = false };
        /// <summary>
        /// Folder currently shown; only SetFolder assigns it, so it stays null until then.
        /// </summary>
        private TreeNodeModel sel_node;
        /// <summary>
        /// True only while OnMouseDown is inside its Mouse.Capture call, so any OnMouseMove that
        /// runs during that call returns at once.
        /// </summary>
        private bool guard_flag;

        public FontModel ListFont => Setting.FontOption[FontKind.リストビュー];
        public FontModel ThumbFont => Setting.FontOption[FontKind.サムネイルビュー];
        public List<ItemModel> ItemList => list_model.ItemList;
        /// <summary>
        /// The focused item, or null; SetFocusItem is the only writer and keeps the item's
        /// IsFocused flag in step.
        /// </summary>
        public ItemModel FocusItem1 { get; private set; }
        /// <summary>
        /// The item right after FocusItem1, or null when there is none or nothing is focused.
        /// </summary>
        public ItemModel FocusItem2 { get; private set; }

        /// <summary>
        /// Follows the ShowThumbnail setting and starts as Visible.
        /// </summary>
        public ReadOnlyReactivePropertySlim<Visibility> ThumbnailVisible { get; }

        /// <summary>
        /// Pass-through to list_model so the view can bind to item and progress counts.
        /// </summary>
        public ReactivePropertySlim<int> ItemNum => list_model.ItemNum;
        public ReactivePropertySlim<int> ProcessedNum => list_model.ProcessedNum;
        /// <summary>
        /// Exposes the model's Recursion flag, which the virtual-node delete also reads.
        /// </summary>
        public ReactivePropertySlim<bool> SubFolderStatus => list_model.Recursion;

        /// <summary>
        /// One entry per ListSortBy value, indexed by the enum's integer value, which OnSort
        /// matches to a column's DisplayIndex; null means that column shows no sort direction.
        /// </summary>
        public ReactivePropertySlim<ListSortDirection?>[] SortDirection { get; } = Enumerable
                .Range(0, Enum.GetValues(typeof(ListSortBy)).Length)
                .Select(_ => new ReactivePropertySlim<ListSortDirection?>())
                .ToArray();

        /// <summary>
        /// Fixed set of columns times rows slots in which null marks an empty slot. An item that is
        /// already visible keeps its slot, and new items fill slots that are free or hold items
        /// outside the window.
        /// </summary>
        public ObservableCollection<ItemModel> ThumbDispList { get; } = new ObservableCollection<ItemModel>();
        /// <summary>
        /// Holds exactly the visible window of items, in ascending Index order with no gaps, once
        /// SetDispList returns.
        /// </summary>
        public ObservableCollection<ItemModel> DetailDispList { get; } = new ObservableCollection<ItemModel>();

        /// <summary>
        /// Folder and file counts text, rebuilt by SetStatusText.
        /// </summary>
        public ReactivePropertySlim<string> FolderString { get; } = new ReactivePropertySlim<string>(string.Empty);
        public ReactivePropertySlim<string> SizeString { get; } = new ReactivePropertySlim<string>(string.Empty);

        /// <summary>
        /// Shows an up arrow whenever the view is not scrolled to the top.
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> TopNotify { get; }
        /// <summary>
        /// Shows a down arrow while more rows remain below the visible ones.
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> BottomNotify { get; }

        /// <summary>
        /// Index of the first visible row, where a row holds ThumbColumns items; kept within
        /// 0..ScrollMax.
        /// </summary>
        public ReactivePropertySlim<int> ScrollPos { get; } = new ReactivePropertySlim<int>(0);
        /// <summary>
        /// Largest allowed ScrollPos, so that the last page is full whenever there are enough
        /// items.
        /// </summary>
        public ReactivePropertySlim<int> ScrollMax { get; } = new ReactivePropertySlim<int>(0);
        /// <summary>
        /// Equals 1 when thumbnails are hidden, so in list mode every row is a single item and all
        /// row math still holds.
        /// </summary>
        public ReadOnlyReactivePropertySlim<int> ThumbColumns { get; }
        /// <summary>
        /// Thumbnail rows when thumbnails are shown, otherwise the configured number of list lines.
        /// </summary>
        public ReadOnlyReactivePropertySlim<int> ThumbRows { get; }
        /// <summary>
        /// Pixel size of the thumbnail grid, derived in the constructor.
        /// </summary>
        public ReadOnlyReactivePropertySlim<double> CanvasWidth { get; }
        public ReadOnlyReactivePropertySlim<double> CanvasHeight { get; }

        /// <summary>
        /// Set to true in ContextMenu for virtual items or a virtual folder in place of a shell
        /// menu; nothing here sets it back to false.
        /// </summary>
        public ReactivePropertySlim<bool> IsMenuOpen { get; } = new ReactivePropertySlim<bool>();

        #endregion

        #region イベント

        /// <summary>
        /// Arguments are the focused item, the item after it, and whether to run as administrator.
        /// </summary>
        public event Action<ItemModel, ItemModel, bool> Executed = (b, c, d) => { };
        public event Action<ItemModel, ItemModel> FocusChanged = (b, c) => { };
        /// <summary>
        /// Arguments are the drag data, the current folder's ArchiveRoot, and the drop target (a
        /// folder item or the current folder).
        /// </summary>
        public event Action<DragEventArgs, string, IItem> DropRequest = (b, c, d) => { };
        /// <summary>
        /// Arguments are the items to drag and the current folder's ArchiveRoot.
        /// </summary>
        public event Action<IItem[], string> DragRequest = (b, c) => { };
        public event Action<ItemModel> RegexSelRequest = (b) => { };
        /// <summary>
        /// Forwarded from list_model's own CancelRequest.
        /// </summary>
        public event Action CancelRequest = () => { };
        /// <summary>
        /// Static, so any handler receives requests raised by every ListViewModel instance.
        /// </summary>
        public static event Action<IItem> NewFolderRequest = b => { };
        public static event Action<IItem> RenameFolderRequest = b => { };
        public static event Action<IItem> NewTabRequest = b => { };

        #endregion

        #region ReactiveCommand

        /// <summary>
        /// Each command below forwards to a request event or to a key action, set up in the
        /// constructor.
        /// </summary>
        public ReactiveCommand RenameCommand { get; } = new ReactiveCommand();
        public ReactiveCommand NewItemCommand { get; } = new ReactiveCommand();
        public ReactiveCommand NewTabCommand { get; } = new ReactiveCommand();
        public ReactiveCommand DeleteCommand { get; } = new ReactiveCommand();

        #endregion


        #region コンストラクタ

        public ListViewModel()
        {
            // The target is the focused item, or the current folder when nothing is focused.
            RenameCommand.Subscribe(_ => RenameFolderRequest(FocusItem1 ?? (IItem)sel_node));
            NewItemCommand.Subscribe(_ => NewFolderRequest(FocusItem1 ?? (IItem)sel_node));
            NewTabCommand.Subscribe(_ => NewTabRequest(FocusItem1 ?? (IItem)sel_node));
            // Runs the same path as the delete key, including the archive and virtual-node
            // branches.
            DeleteCommand.Subscribe(async _ => await ExecuteKeyAction(FileKeyAction.削除_ファイルビュー));

            // Maps the ShowThumbnail setting to Visible or Collapsed.
            ThumbnailVisible = Setting.MainOption.ShowThumbnail.Select(x => x ? Visibility.Visible : Visibility.Collapsed)
                .ToReadOnlyReactivePropertySlim(Visibility.Visible)
                .AddTo(Disposables);

            // Hooked up before OnThumbSettingChanged runs below, because that call ends in
            // OnItemChanged, which fills the display lists.
            list_model.ItemListChanged += OnItemChanged;

            // Example: ShowThumbnail true with 5 configured columns gives 5; false gives 1
            // whatever the setting is.
            ThumbColumns = Setting.MainOption.ShowThumbnail.CombineLatest(option.ThumbColumns, (b, i) => b ? i : 1)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);
            // Example: ShowThumbnail true with 3 thumb rows gives 3; false with ListNumber 20
            // gives 20.
            ThumbRows = Setting.MainOption.ShowThumbnail.CombineLatest(option.ThumbRows, option.ListNumber, (b, i1, i2) => b ? i1 : i2)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);
            // Thumbnail row height includes the text line, so a change to TextHeight rebuilds the
            // slots and the layout.
            ItemModel.TextHeight.PropertyChanged += OnThumbSettingChanged;
            // Columns are separated by a 1/Dpi gap with none after the last. Example: width 100, 4
            // columns, Dpi 2 gives 100.5 * 4 - 0.5 = 401.5.
            CanvasWidth = option.ThumbWidth.CombineLatest(option.ThumbColumns, Setting.Dpi, (w, c, d) => (w + 1.0 / d) * c - 1.0 / d)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);
            // Uses the option rows and columns directly, so this is the grid size even when
            // thumbnails are hidden. Example: height 100, text 20, 3 rows, Dpi 1 gives 121 * 3 - 1
            // = 362.
            CanvasHeight = option.ThumbHeight.CombineLatest(option.ThumbRows, ItemModel.TextHeight, Setting.Dpi, (h, r, t, d) => (h + t + 1.0 / d) * r - 1.0 / d)
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);

            // Position 0 means the top row is visible, so no arrow is shown.
            TopNotify = ScrollPos.Select(x => x == 0 ? string.Empty : "▲")
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);
            // Example: ScrollMax 2 shows the arrow at positions 0 and 1 but not at 2.
            BottomNotify = ScrollPos.CombineLatest(ScrollMax, (pos, max) => max <= pos ? string.Empty : "▼")
                .ToReadOnlyReactivePropertySlim()
                .AddTo(Disposables);

            // The extension column is marked as the initial ascending sort.
            SortDirection[(int)ListSortBy.FileExt].Value = ListSortDirection.Ascending;

            // Relays through the lambda so that handlers added to this class's event later are
            // still reached.
            list_model.CancelRequest += () => CancelRequest();
            // The Dpi setting changes the thumbnail placement units, so the layout is redone.
            Setting.Dpi.PropertyChanged += OnDpiChanged;
            Setting.ThumbSettingChanged += OnThumbSettingChanged;
            // Builds the initial slots and scroll range; the method is async void, so only the
            // part before its first await runs before the constructor goes on.
            OnThumbSettingChanged(null, null);

            // list_model is disposed together with this view model.
            Disposables.Add(list_model);
        }

        #endregion

        #region イベントハンドラ

        /// <summary>
        /// [イベント] 解像度変更
        /// </summary>
        private void OnDpiChanged(object sender, EventArgs e)
        {
            // Recomputes the thumbnail positions, which depend on Dpi through x_unit and y_unit.
            SetDispList();
        }

        /// <summary>
        /// [イベント] ドロップ
        /// </summary>
        public void OnDrop(object sender, DragEventArgs e)
        {
            // The drop target is whichever item is bound to the element under the pointer; drops
            // elsewhere fall through to the current folder.
            if ((sender as FrameworkElement)?.DataContext is ItemModel item)
            {
                if (item.IsFolder)
                {
                    // Dropping on a folder item makes that folder the target.
                    DropRequest(e, sel_node.ArchiveRoot, item);
                    return;
                }
                else if (!sel_node.IsCompress && string.Compare(item.Ext, ".exe", true) == 0)
                {
                    Execute(item, e.Data.GetData(DataFormats.FileDrop) as string[]);
                    return;
                }
            }
            // Any other drop targets the folder being shown.
            DropRequest(e, sel_node.ArchiveRoot, sel_node);
        }

        /// <summary>
        /// [イベント] アイテムリストが更新された
        /// </summary>
        private void OnItemChanged(bool force)
        {
            // Keeps the first visible item's row when the list changes, then clamps it. The scroll
            // range is rows minus one page: 23 items, 5 columns and 3 rows give 22 / 5 + 1 - 3 =
            // 2. With 0 items, -1 / 5 truncates to 0, and 0 + 1 - 3 = -2 is clamped to 0.
            ItemModel item;
            int pos;

            // 現在フォーカスしているアイテムの位置を求める
            item = DetailDispList.FirstOrDefault();
            // With nothing shown yet, the current scroll position is kept and only clamped.
            if (item != null)
            {
                // The first visible item may no longer be in the list, so its virtual position is
                // asked for instead of its Index.
                int index = list_model.GetVirtualIndex(item);
                // A negative result is turned into its bitwise complement; for example -4 becomes
                // 3.
                if (index < 0) index = ~index;
                // Converts an item position to a row: position 23 with 5 columns is row 4.
                pos = index / ThumbColumns.Value;
            }
            else pos = ScrollPos.Value;

            // ページ数 - 1
            ScrollMax.Value = Math.Max(0, (list_model.Count() - 1) / ThumbColumns.Value + 1 - ThumbRows.Value);

            // スクロール位置を修正
            ScrollPos.Value = Math.Min(pos, ScrollMax.Value);

            // リスト更新
            SetDispList(force);
            // ステータス表示を更新
            SetStatusText();
        }

        /// <summary>
        /// [メソッド] フィルタを設定する
        /// </summary>
        public void SetFilter(Func<ItemModel, bool> func)
        {
            // The model applies the filter and reports back through ItemListChanged, which
            // rebuilds the view.
            list_model.SetFilter(func);
        }

        /// <summary>
        /// [イベント] ダブルクリック
        /// </summary>
        public void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            // Only a focused item that is still selected and exists on disk can be opened this
            // way.
            if (FocusItem1 == null || !FocusItem1.IsSelected.Value ||
                FocusItem1.Kind == NodeKinds.NotExists) return;
            // A double click whose mouse state is reported as Invalid is ignored.
            if (e.GetMouseState() == MouseState.Invalid) return;
            // ダブルクリックでファイルに関連付けられたアプリケーションで開く
            if (sel_node.IsCompress)
            {
                // Inside an archive, the item is opened only while the archive file itself still
                // exists.
                if (File.Exists(sel_node.ArchiveRoot))
                    Executed(FocusItem1, FocusItem2, false);
            }
            else
            {
                Executed(FocusItem1, FocusItem2, false);
            }
        }

        /// <summary>
        /// [イベント] マウスボタンが押された
        /// </summary>
        public void OnMouseDown(object sender, MouseButtonEventArgs e, int region)
        {
            // Releases any earlier capture before a new press is handled.
            Mouse.Capture(null);

            if (e.GetMouseState() == MouseState.Invalid) return;

            // Looks up the action configured for this button and modifier pair; an unmapped
            // combination does nothing.
            if (!Setting.MainMouseOption.FileClick.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var action)) return;

            // Null when the press is on the empty area; the code below reads it only when region
            // is nonzero.
            var item = (sender as FrameworkElement).DataContext as ItemModel;

            switch (action)
            {
                case FileClickAction.単一選択:
                case FileClickAction.メニュー:
                case FileClickAction.拡張メニュー:
                    // Region 0 is the empty area, where a click only clears the selection.
                    if (region == 0)
                    {
                        SelectAll(false);
                    }
                    else
                    {
                        // Clicking an item that is already selected keeps the whole selection, so
                        // several selected items can be dragged together; clicking an unselected
                        // item makes it the only selection.
                        if (!item.IsSelected.Value)
                        {
                            SelectAll(false);
                            item.IsSelected.Value = true;
                        }
                        SetFocusItem(item);
                    }
                    break;

                // Focus does not move on a range click, so the anchor stays put: with focus at 2,
                // clicks on 7 and then 4 select 2..7 and then 2..4.
                case FileClickAction.範囲選択:
                    // Selects from the focused item (or the first item) to the clicked item. A
                    // click on the empty area selects to the last item, if there is one.
                    if (region != 0 || list_model.Any())
                        SelectRange(FocusItem1?.Index ?? 0, region != 0 ? item.Index : list_model.Count() - 1);
                    break;

                case FileClickAction.選択反転:
                    // Toggles only the clicked item and leaves the rest of the selection alone.
                    if (region != 0) item.IsSelected.Value = !item.IsSelected.Value;
                    break;

                case FileClickAction.パターン選択:
                    // The handler receives the clicked item, for example to build a pattern from
                    // it.
                    if (region != 0) RegexSelRequest(item);
                    break;
            }

            // Runs for every mapped action, because most of them change the selection counts.
            SetStatusText();

            // X buttons open their menu on press and never capture the mouse, so they cannot start
            // a drag.
            if (e.ChangedButton == MouseButton.XButton1 || e.ChangedButton == MouseButton.XButton2)
            {
                switch (action)
                {
                    case FileClickAction.メニュー:
                        ContextMenu(false);
                        break;
                    case FileClickAction.拡張メニュー:
                        ContextMenu(true);
                        break;
                }
            }
            else
            {
                // Screen position of the press, against which drag distance is measured.
                origin = e.GetPosition(null);
                // The timer starts only when the guard is enabled and its delay is positive;
                // otherwise dragging can begin on the first move.
                if (Setting.MainOption.UseDragGuard.Value && 0 < Setting.MainOption.DragGuardTimer.Value)
                {
                    guard_timer.Interval = Setting.MainOption.DragGuardTimer.Value;
                    guard_timer.Start();
                }
                // Brackets the capture call so OnMouseMove ignores movement while the capture is
                // being set up.
                guard_flag = true;
                Mouse.Capture(sender as IInputElement);
                guard_flag = false;
            }
        }

        /// <summary>
        /// [イベント] マウス移動
        /// </summary>
        public void OnMouseMove(object sender, MouseEventArgs e)
        {
            // A drag starts only once the press has captured the mouse, the guard delay has passed
            // and the capture has been set up.
            if (guard_flag) return;
            if (guard_timer.Enabled) return;
            if (Mouse.Captured != sender) return;

            Point point = e.GetPosition(null);
            if (Setting.MainOption.UseDragGuard.Value)
            {
                // Uses horizontal plus vertical distance: from (10,10) to (13,14) is 7, so a guard
                // distance of 8 still blocks the drag.
                if (Math.Abs(origin.X - point.X) + Math.Abs(origin.Y - point.Y) <= Setting.MainOption.DragGuardDistance.Value)
                    return;
            }
            // Releasing capture first means the drag starts once per press and the following
            // OnMouseUp is ignored.
            Mouse.Capture(null);

            // Only selected items that exist can be dragged.
            var file_list = list_model.Where(x => { return x.IsSelected.Value && x.Kind != NodeKinds.NotExists; }).ToArray();
            if (!file_list.Any()) return;
            // The drag is raised only when the selection is all virtual or all non-virtual; a mix
            // starts nothing.
            if (file_list.All(x => x.Kind == NodeKinds.Virtual))
            {
                DragRequest(file_list, sel_node.ArchiveRoot);
            }
            else if (file_list.All(x => x.Kind != NodeKinds.Virtual))
            {
                DragRequest(file_list, sel_node.ArchiveRoot);
            }
        }

        /// <summary>
        /// [イベント] マウスボタンが離された
        /// </summary>
        public void OnMouseUp(object sender, MouseButtonEventArgs e, int region)
        {
            // Ignored unless this element still holds capture, which OnMouseMove releases when a
            // drag starts.
            if (Mouse.Captured != sender) return;
            if (e.GetMouseState() != MouseState.Up) return;

            Mouse.Capture(null);
            // Ends the drag guard so a later press starts with a fresh delay.
            guard_timer.Stop();

            // For non-X buttons the menu opens on release rather than on press.
            if (!Setting.MainMouseOption.FileClick.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var action)) return;
            switch (action)
            {
                case FileClickAction.メニュー:
                    ContextMenu(false);
                    break;
                case FileClickAction.拡張メニュー:
                    ContextMenu(true);
                    break;
            }
        }

        /// <summary>
        /// [イベント] マウスのホイール操作
        /// </summary>
        public void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            // Only wheel directions and modifiers that have a configured action do anything.
            if (Setting.MainMouseOption.FileWheel.TryQuery(e, Keyboard.PrimaryDevice.Modifiers, out var action))
                ExecuteWheelAction(action);
        }

        /// <summary>
        /// [イベント] スクロールバーの操作
        /// </summary>
        public void OnScroll(object sender, ScrollEventArgs e)
        {
            // Rebuilds only when the bound scroll position no longer matches the first visible
            // row.
            if (ScrollPos.Value != DetailDispList.First().Index / ThumbColumns.Value)
                SetDispList();
        }

        /// <summary>
        /// [イベント] リストヘッダのクリック
        /// </summary>
        public void OnSort(object sender, DataGridSortingEventArgs e)
        {
            // The column's display position is used as the sort key; columns past the last
            // ListSortBy value are ignored.
            int index = e.Column.DisplayIndex;
            if (!Enum.IsDefined(typeof(ListSortBy), index))
                return;

            // Toggles this column: unsorted or descending becomes ascending, and ascending becomes
            // descending.
            switch (SortDirection[index].Value)
            {
                case null:
                case ListSortDirection.Descending:
                    SortDirection[index].Value = ListSortDirection.Ascending;
                    break;
                case ListSortDirection.Ascending:
                    SortDirection[index].Value = ListSortDirection.Descending;
                    break;
            }
            // The model re-sorts and then reports the change through ItemListChanged.
            list_model.Sort((ListSortBy)index, SortDirection[index].Value == ListSortDirection.Descending);
        }

        /// <summary>
        /// [イベント] オプション設定変更
        /// </summary>
        private async void OnThumbSettingChanged(object sender, PropertyChangedEventArgs e)
        {
            // Paired with DecrementDisable at the end, which runs only after the awaited model
            // work has finished.
            Setting.IncrementDisable();

            // Rebuilds every thumbnail slot empty, sized from the configured columns and rows;
            // SetDispList fills them again.
            ThumbDispList.Clear();
            for (int i = 0; i < option.ThumbColumns.Value * option.ThumbRows.Value; i++)
                ThumbDispList.Add(null);

            // ページ数 - 1
            ScrollMax.Value = Math.Max(0, (list_model.Count() - 1) / ThumbColumns.Value + 1 - ThumbRows.Value);
            // スクロール位置を修正
            ScrollPos.Value = Math.Min(ScrollPos.Value, ScrollMax.Value);

            // The model updates its thumbnails before the view is rebuilt from it.
            await list_model.OnThumbSettingChanged(sender, e);

            // リスト更新
            OnItemChanged(false);

            // Closes the bracket opened at the start of the method.
            Setting.DecrementDisable();
        }

        #endregion

        #region パブリックメソッド

        /// <summary>
        /// [メソッド] 外部ツールを実行する
        /// </summary>
        public void ExecuteExternalTool(int index = -1)
        {
            // Only selected items of kind Normal are passed; -1 is the index used when none is
            // given.
            string[] file_list = list_model.ItemList.Where(x => x.IsSelected.Value && x.Kind == NodeKinds.Normal)
                    .Select(x => x.FullPath).ToArray();
            // The external tool setting receives the paths and the tool index.
            Setting.ExternalTool.Execute(file_list, index);
        }

        /// <summary>
        /// [メソッド] キーに対応する機能を実行する
        /// </summary>
        public async ValueTask ExecuteKeyAction(FileKeyAction act)
        {
            // Without a current folder, no key action runs.
            if (sel_node == null)
                return;

            switch (act)
            {
                case FileKeyAction.全アイテム選択:
                    SelectAll(true);
                    SetStatusText();
                    break;

                case FileKeyAction.全アイテム選択解除:
                    SelectAll(false);
                    SetStatusText();
                    break;

                // Selects every file and clears every folder, replacing the current selection.
                case FileKeyAction.全ファイル選択:
                    foreach (var item in list_model)
                        item.IsSelected.Value = !item.IsFolder;
                    SetStatusText();
                    break;

                // Selects every folder and clears every file.
                case FileKeyAction.全フォルダ選択:
                    foreach (var item in list_model)
                        item.IsSelected.Value = item.IsFolder;
                    SetStatusText();
                    break;

                case FileKeyAction.コピー_ファイルビュー:
                case FileKeyAction.切り取り_ファイルビュー:
                    {
                        // Lazy query: each call below runs it again over the current selection.
                        var list = list_model.Where(x => x.IsSelected.Value && x.Kind == NodeKinds.Normal);
                        if (list.Any())
                        {
                            // The shell copy or cut is used only when every item shares one
                            // folder; otherwise a message is shown.
                            var dir = list.First().DirPath;
                            if (list.Any(x => x.DirPath != dir))
                                Function.Information("異なるフォルダに含まれるアイテムは同時にコピー、切り取り出来ません。");
                            else
                                ContextMenuManager
                                    .ExecMenuOperation(act == FileKeyAction.コピー_ファイルビュー ? "copy" : "cut",
                                    list.Select(x => x.Shell).ToArray());
                        }
                    }
                    break;

                case FileKeyAction.削除_ファイルビュー:
                    // Nothing happens when no item is selected.
                    if (list_model.Any(x => x.IsSelected.Value))
                    {
                        // Paired with DecrementDisable after whichever delete branch runs.
                        Setting.IncrementDisable();

                        // A virtual folder removes the items from itself, using the current
                        // recursion setting, and then refreshes the list.
                        if (sel_node is VirtualNode vnode)
                        {
                            var recursion = list_model.Recursion.Value;
                            var items = list_model.Where(x => x.IsSelected.Value).ToArray();
                            vnode.RemoveItemsAndNodes(recursion, items);
                            await list_model.ExecuteKeyAction(FileKeyAction.ファイルリスト更新);
                        }
                        else if (!sel_node.IsCompress)
                        {
                            // ディレクトリごとにシェルアイテムのリストを作る。
                            var groups = list_model.Where(item => item.IsSelected.Value)
                                .GroupBy(x => x.DirPath, x => x.Shell);
                            // Each directory's items go to a separate shell delete call.
                            foreach (var paths_per_dir in groups)
                                ContextMenuManager.ExecDelete(paths_per_dir.ToArray());
                        }
                        else
                        {
                            // Inside an archive, entries are removed from the zip directly; the
                            // using declaration disposes it, writing the changes, at the end of
                            // this block.
                            using var zip = ZipFile.Open(sel_node.ArchiveRoot, ZipArchiveMode.Update);
                            foreach (var item in list_model.Where(x => x.IsSelected.Value))
                            {
                                // Strips the archive path and its separator and uses forward
                                // slashes: C:\a.zip\dir\f.txt becomes dir/f.txt.
                                var entry_name = item.FullPath.Substring(sel_node.ArchiveRoot.Length + 1).Replace('\\', '/');
                                var entry = zip.GetEntry(entry_name);
                                // An exact entry is deleted as a file.
                                if (entry != null)
                                    entry.Delete();
                                else
                                {
                                    // With no exact entry the item is handled as a folder, and
                                    // every entry under dir/ is deleted; ToArray is needed because
                                    // deleting changes Entries during the loop.
                                    entry_name += "/";
                                    foreach (var x in zip.Entries.Where(x => x.FullName.StartsWith(entry_name)).ToArray())
                                        x.Delete();
                                }
                            }
                        }

                        Setting.DecrementDisable();
                    }
                    break;

                case FileKeyAction.プロパティ_ファイルビュー:
                    // The properties sheet is shown only for selected items of kind Normal.
                    if (list_model.Any(x => x.IsSelected.Value && x.Kind == NodeKinds.Normal))
                        ContextMenuManager.ExecMenuOperation("properties",
                                list_model.Where(x => x.IsSelected.Value && x.Kind == NodeKinds.Normal).Select(x => x.Shell).ToArray());
                    break;

                case FileKeyAction.フォーカスアイテム選択反転:
                    // Toggles the focused item's selection without moving focus.
                    if (FocusItem1 != null)
                    {
                        FocusItem1.IsSelected.Value = !FocusItem1.IsSelected.Value;
                        SetStatusText();
                    }
                    break;

                case FileKeyAction.全アイテムの選択反転:
                    // Flips the selection of every item.
                    foreach (var item in list_model)
                        item.IsSelected.Value = !item.IsSelected.Value;
                    SetStatusText();
                    break;

                // One item back in ItemList; Advance does nothing when the target is out of range.
                case FileKeyAction.フォーカス移動_左:
                    Advance(-1);
                    break;

                case FileKeyAction.フォーカス移動_上:
                    // One row up; in list mode ThumbColumns is 1, so this moves a single item.
                    Advance(-ThumbColumns.Value);
                    break;

                case FileKeyAction.フォーカス移動_右:
                    Advance(1);
                    break;

                case FileKeyAction.フォーカス移動_下:
                    // One row down, using the same column count.
                    Advance(ThumbColumns.Value);
                    break;

                case FileKeyAction.スクロール_先頭:
                    // Each scroll case rebuilds only when the position actually changes.
                    if (ScrollPos.Value != 0)
                    {
                        ScrollPos.Value = 0;
                        SetDispList();
                    }
                    break;

                case FileKeyAction.スクロール_末尾:
                    if (ScrollPos.Value != ScrollMax.Value)
                    {
                        ScrollPos.Value = ScrollMax.Value;
                        SetDispList();
                    }
                    break;

                case FileKeyAction.スクロール_1行上:
                    if (ScrollPos.Value != 0)
                    {
                        // Example: position 0 is excluded above, and position 1 becomes 0.
                        ScrollPos.Value = Math.Max(0, ScrollPos.Value - 1);
                        SetDispList();
                    }
                    break;

                case FileKeyAction.スクロール_1行下:
                    if (ScrollPos.Value != ScrollMax.Value)
                    {
                        ScrollPos.Value = Math.Min(ScrollMax.Value, ScrollPos.Value + 1);
                        SetDispList();
                    }
                    break;

                case FileKeyAction.スクロール_1ページ上:
                    if (ScrollPos.Value != 0)
                    {
                        // Moves up one page of ThumbRows rows: position 4 with 3 rows becomes 1,
                        // and position 2 stops at 0.
                        ScrollPos.Value = Math.Max(0, ScrollPos.Value - ThumbRows.Value);
                        SetDispList();
                    }
                    break;

                case FileKeyAction.スクロール_1ページ下:
                    if (ScrollPos.Value != ScrollMax.Value)
                    {
                        // Moves down one page, stopping at ScrollMax.
                        ScrollPos.Value = Math.Min(ScrollMax.Value, ScrollPos.Value + ThumbRows.Value);
                        SetDispList();
                    }
                    break;

                case FileKeyAction.プレビューor実行:
                    // Opens the focused item normally, provided it exists.
                    if (FocusItem1 != null && FocusItem1.Kind != NodeKinds.NotExists)
                        Executed(FocusItem1, FocusItem2, false);
                    break;

                case FileKeyAction.管理者として実行:
                    // Same as above, but asks for administrator rights.
                    if (FocusItem1 != null && FocusItem1.Kind != NodeKinds.NotExists)
                        Executed(FocusItem1, FocusItem2, true);
                    break;

                case FileKeyAction.右クリックメニュー:
                    ContextMenu(false);
                    break;

                case FileKeyAction.拡張右クリックメニュー:
                    ContextMenu(true);
                    break;

                case FileKeyAction.外部ツール1実行:
                case FileKeyAction.外部ツール2実行:
                case FileKeyAction.外部ツール3実行:
                case FileKeyAction.外部ツール4実行:
                case FileKeyAction.外部ツール5実行:
                case FileKeyAction.外部ツール6実行:
                case FileKeyAction.外部ツール7実行:
                case FileKeyAction.外部ツール8実行:
                case FileKeyAction.外部ツール9実行:
                    // Tool actions map to an index by their offset from the first tool action.
                    ExecuteExternalTool((int)act - (int)FileKeyAction.外部ツール1実行);
                    break;

                default:
                    // Key actions not handled above are passed to the model.
                    await list_model.ExecuteKeyAction(act);
                    break;
            }
        }

        /// <summary>
        /// [メソッド] フォルダ追加
        /// </summary>
        public async ValueTask AddFolder(TreeNodeModel node)
        {
            // Focus is cleared before the model adds the folder's items.
            SetFocusItem(null);
            await list_model.SetFolder(node, true);
        }

        /// <summary>
        /// [メソッド] フォルダ削除
        /// </summary>
        public async ValueTask RemoveFolder(TreeNodeModel node)
        {
            SetFocusItem(null);
            await list_model.SetFolder(node, false);
        }

        /// <summary>
        /// [メソッド] 選択中のフォルダの設定
        /// </summary>
        public async ValueTask SetFolder(TreeNodeModel node)
        {
            // Stores the folder before the model loads, so handlers that run during the load see
            // the new node.
            sel_node = node;
            SetFocusItem(null);
            await list_model.SetFolder(sel_node);
        }

        /// <summary>
        /// [メソッド] フォーカスの移動
        /// </summary>
        public void Advance(int num)
        {
            // With nothing focused, the first item gets focus; otherwise focus moves num positions
            // in ItemList.
            if (FocusItem1 == null)
                SetFocusItem(list_model.FirstOrDefault());
            else
            {
                // Out-of-range targets, negative ones included, give null and leave focus
                // unchanged: with 10 items, focus at 8 and num 5 there is no move.
                var next = list_model.ItemList.ElementAtOrDefault(FocusItem1.Index + num);
                if (next != null) SetFocusItem(next);
            }
        }

        #endregion

        #region プライベートメソッド

        /// <summary>
        /// [メソッド] コンテキストメニューを表示する
        /// </summary>
        private void ContextMenu(bool shift)
        {
            // Paired with DecrementDisable at the end of the method.
            MenuResult ret = MenuResult.None;
            Setting.IncrementDisable();

            var items = list_model.Where(x => x.IsSelected.Value);
            // With a selection, all-Normal items get the shell menu and all-virtual items set
            // IsMenuOpen; a mixed selection shows nothing.
            if (items.Any())
            {
                if (items.All(x => x.Kind == NodeKinds.Normal))
                {
                    // The menu is told the target is a folder only when exactly one folder is
                    // selected.
                    var is_folder = items.Count() == 1 && items.First().IsFolder;
                    ret = ContextMenuManager.ExecContextMenu(shift, is_folder, items.Select(x => x.Shell).ToArray());
                }
                else if (items.All(x => x.Kind == NodeKinds.Virtual))
                    IsMenuOpen.Value = true;
            }
            else if (sel_node is RealNode)
                ret = ContextMenuManager.ExecContextMenu(shift, false, new[] { sel_node.Shell });
            else if (sel_node is VirtualNode)
                IsMenuOpen.Value = true;

            // Actions chosen in the shell menu that have to be handled here.
            switch (ret)
            {
                case MenuResult.CopyAsPath:
                    if (items.Any())
                    {
                        // Each path is put in double quotes on its own line.
                        var sb = items.Aggregate(new StringBuilder(), (s, x) => s.AppendLine($"\"{x.FullPath}\""));
                        // Drops the final line break, so two items give "a", a newline, and "b".
                        sb.Length -= Environment.NewLine.Length;
                        Clipboard.SetText(sb.ToString());
                    }
                    else
                    {
                        // With no selection, the current folder's path is copied, in quotes.
                        Clipboard.SetText($"\"{sel_node.FullPath}\"");
                    }
                    break;

                case MenuResult.CreateFolder:
                    // The new folder, rename and new tab requests all pass the first selected
                    // item.
                    NewFolderRequest(items.First());
                    break;

                case MenuResult.RenameFolder:
                    RenameFolderRequest(items.First());
                    break;

                case MenuResult.NewTab:
                    NewTabRequest(items.First());
                    break;
            }
            // Closes the bracket opened at the start of the method.
            Setting.DecrementDisable();
        }

        /// <summary>
        /// [メソッド] アイテムを実行する
        /// </summary>
        private void Execute(ItemModel executable, string[] arg_list)
        {
            // Each argument is quoted and followed by a space: a and b c become "a" "b c" with a
            // trailing space.
            var sb = arg_list.Aggregate(new StringBuilder(), (s, x) => s.Append($"\"{x}\" "));
            // Runs with the executable's own folder as the working directory.
            Function.Execute(executable.FullPath, executable.DirPath, sb.ToString());
        }

        /// <summary>
        /// [メソッド] 正規表現選択を実行する
        /// </summary>
        public void ExecuteRegexSel(Func<ItemModel, bool> func)
        {
            // Every item's selection then becomes exactly what func returns for it.
            SelectAll(false);
            foreach (var item in list_model)
                item.IsSelected.Value = func(item);
        }

        /// <summary>
        /// [メソッド] マウスホイール操作に対応する機能を実行する
        /// </summary>
        public void ExecuteWheelAction(FileWheelAction act)
        {
            // Scroll cases below set a target position clamped to 0..ScrollMax; focus cases move
            // focus right away through Advance.
            int pos = ScrollPos.Value;
            bool flag = false;
            switch (act)
            {
                case FileWheelAction.スクロール_上小:
                    pos = Math.Max(0, ScrollPos.Value - 1);
                    flag = true;
                    break;

                case FileWheelAction.スクロール_下小:
                    pos = Math.Min(ScrollMax.Value, ScrollPos.Value + 1);
                    flag = true;
                    break;

                case FileWheelAction.スクロール_上大:
                    // Moves up one page of ThumbRows rows, stopping at 0.
                    pos = Math.Max(0, ScrollPos.Value - ThumbRows.Value);
                    flag = true;
                    break;

                case FileWheelAction.スクロール_下大:
                    pos = Math.Min(ScrollMax.Value, ScrollPos.Value + ThumbRows.Value);
                    flag = true;
                    break;

                case FileWheelAction.スクロール_先頭:
                    pos = 0;
                    flag = true;
                    break;

                case FileWheelAction.スクロール_末尾:
                    pos = ScrollMax.Value;
                    flag = true;
                    break;

                case FileWheelAction.フォーカス_前:
                    Advance(-1);
                    break;

                case FileWheelAction.フォーカス_次:
                    Advance(1);
                    break;

                case FileWheelAction.フォーカス_前行:
                    Advance(-ThumbColumns.Value);
                    break;

                case FileWheelAction.フォーカス_次行:
                    Advance(ThumbColumns.Value);
                    break;
            }

            // Only scroll actions set flag.
            if (flag && pos != ScrollPos.Value)
            {
                ScrollPos.Value = pos;
                SetDispList();
            }
        }

        /// <summary>
        /// [メソッド] すべてのアイテムを選択/解除する
        /// </summary>
        private void SelectAll(bool select)
        {
            // Sets the flag on every item in the list without updating the status text.
            foreach (var item in list_model)
                item.IsSelected.Value = select;
        }

        /// <summary>
        /// [メソッド] 指定した範囲のアイテムを選択する
        /// </summary>
        private void SelectRange(int index1, int index2)
        {
            // The order of the two arguments does not matter: (7, 2) selects positions 2..7
            // inclusive in ItemList, after clearing all others.
            var index_a = Math.Min(index1, index2);
            var index_z = Math.Max(index1, index2);

            SelectAll(false);
            for (var k = index_a; k <= index_z; ++k)
                list_model.ItemList[k].IsSelected.Value = true;
        }

        /// <summary>
        /// [メソッド] 表示リストを更新する
        /// </summary>
        private void SetDispList(bool force = false)
        {
            // 詳細ビューの表示開始位置
            int begin_index = ScrollPos.Value * ThumbColumns.Value;

            // 詳細ビューの表示終了位置
            int end_index = Math.Min(begin_index + ThumbColumns.Value * ThumbRows.Value, list_model.Count());

            // フォーカスアイテムが存在しなくなっているなら、フォーカスを解除する
            if (FocusItem1 != null && FocusItem1.Index < 0)
                SetFocusItem(null);

            // 表示リストから、表示範囲外になったアイテムを除去する。
            // アイテムが末尾側の表示範囲から除外された場合は、実質'先頭'から再設定するのと同じことになるので、全消去する。

            if (force)
            {
                // Forced rebuilds start from an empty list and re-add the whole window.
                DetailDispList.Clear();
            }
            else
            {
                // Scans from the end, removing items outside the window; if the Index values stop
                // strictly decreasing, as in [3, 7, 5] after a re-sort, the list is cleared and
                // rebuilt in full.
                var prev_index = Int32.MaxValue;
                for (int i = DetailDispList.Count - 1; 0 <= i; --i)
                {
                    if (DetailDispList[i].Index < begin_index || end_index <= DetailDispList[i].Index)
                        DetailDispList.RemoveAt(i);
                    else if (prev_index <= DetailDispList[i].Index)
                    {
                        DetailDispList.Clear();
                        break;
                    }
                    else
                        prev_index = DetailDispList[i].Index;
                }
            }

            // アイテムが表示範囲内にあるのにリストに含まれていない場合は、挿入する。
            // 表示リストは常時、ソート順とインデックスが一致する形で連続する値を含むようにするので、この処理で最終的には必ず一致する。

            int j = 0;
            // Treats each item's Index as its position in ItemList and merges the window in
            // ascending order, so items already listed are kept and missing ones are inserted.
            for (int i = begin_index; i < end_index; ++i)
            {
                var v = list_model.ItemList[i];
                // Past the end of the current list, the rest of the window is appended.
                if (DetailDispList.Count <= j)
                {
                    DetailDispList.Add(v);
                    ++j;
                    continue;
                }
                // Moves j to the first listed entry whose Index is at least that of v.
                for (; DetailDispList[j].Index < v.Index; ++j) ;
                // Example: window 3..6 with [4, 6] listed inserts 3 before 4 and 5 before 6.
                if (v.Index != DetailDispList[j].Index) DetailDispList.Insert(j, v);
                ++j;
            }

            //サムネイル表示設定が有効な場合
            if (Setting.MainOption.ShowThumbnail.Value)
            {
                // 表示リストに含まれているアイテムの表示位置を更新する

                j = 0;
                int col = 0;
                double x = 0, y = 0;
                // Placement units use the same 1/Dpi gap as CanvasWidth and CanvasHeight.
                var x_unit = option.ThumbWidth.Value + (1.0 / Setting.Dpi.Value);
                var y_unit = option.ThumbHeight.Value + ItemModel.TextHeight.Value + (1.0 / Setting.Dpi.Value);
                for (int i = begin_index; i < end_index; ++i)
                {
                    var item = list_model.ItemList[i];
                    item.X.Value = x;
                    item.Y.Value = y;
                    // Wraps after ThumbColumns items: with 3 columns, items 0, 1 and 2 fill a row
                    // and item 3 starts the next one at y_unit.
                    if (++col == ThumbColumns.Value)
                    {
                        col = 0;
                        x = 0;
                        y += y_unit;
                    }
                    else x += x_unit;

                    // Only items without a slot are placed, so visible items keep the slot they
                    // already have.
                    if (!ThumbDispList.Contains(item))
                    {
                        while (ThumbDispList[j] != null && begin_index <= ThumbDispList[j].Index && ThumbDispList[j].Index < end_index) ++j;
                        // Takes the next slot that is empty or holds an item outside the window.
                        ThumbDispList[j++] = item;
                    }
                }
                // Empties any slot after the last placed one that still holds an item outside the
                // window.
                while (j < ThumbDispList.Count)
                {
                    if (ThumbDispList[j] != null && (ThumbDispList[j].Index < begin_index || end_index <= ThumbDispList[j].Index)) ThumbDispList[j] = null;
                    ++j;
                }
            }

            // 該当するスレッドを起こす
            list_model.NotifyViewRange(begin_index, end_index - begin_index);
        }

        /// <summary>
        /// [メソッド] フォーカスをセットする
        /// </summary>
        private void SetFocusItem(ItemModel item)
        {
            // Setting the same item again changes nothing and raises no event.
            if (item == FocusItem1)
                return;

            // Clears the old item's flag before the new item's is set.
            if (FocusItem1 != null)
                FocusItem1.IsFocused.Value = false;
            FocusItem1 = item;
            if (FocusItem1 != null)
                FocusItem1.IsFocused.Value = true;

            // Clearing focus also clears the second item.
            if (FocusItem1 == null)
                FocusItem2 = null;
            else
            {
                // フォーカスアイテムが画面外にあるなら、スクロールを調整する
                if (FocusItem1.Index < DetailDispList.First().Index)
                {
                    // Scrolls so the focused row is at the top: Index 17 with 5 columns is row 3.
                    ScrollPos.Value = FocusItem1.Index / ThumbColumns.Value;
                    SetDispList();
                }
                else if (DetailDispList.Last().Index < FocusItem1.Index)
                {
                    // Scrolls so the focused row is at the bottom: Index 17, 5 columns and 3 rows
                    // give 3 - 3 + 1 = 1, so rows 1 to 3 are shown.
                    ScrollPos.Value = FocusItem1.Index / ThumbColumns.Value - ThumbRows.Value + 1;
                    SetDispList();
                }

                // The item after the focused one in list_model's order, or null at the end.
                FocusItem2 = list_model.ElementAtOrDefault(FocusItem1.Index + 1);
            }

            // Raised on every actual change, including a change to null.
            FocusChanged(FocusItem1, FocusItem2);
        }

        /// <summary>
        /// [メソッド] ステータス文字列を更新する
        /// </summary>
        private void SetStatusText()
        {
            // Counts include every kind, but sizes are summed only over Normal files; folders and
            // other kinds add nothing.
            int fc = list_model.Count(item => item.IsFolder);  // フォルダ数
            int fi = list_model.Count() - fc;                  // ファイル数
            long fs = list_model.Where(x => { return !x.IsFolder && x.Kind == NodeKinds.Normal; }).Sum(item => item.Size);   // ファイルサイズの合計

            int fi_s = list_model.Count(x => { return x.IsSelected.Value && !x.IsFolder; });     // 選択しているファイル数
            int fc_s = list_model.Count(x => { return x.IsSelected.Value && x.IsFolder; });      // 選択しているフォルダ数
            long fs_s = list_model.Where(x => { return x.IsSelected.Value && !x.IsFolder && x.Kind == NodeKinds.Normal; }).Sum(x => x.Size);    // 選択しているファイルサイズ

            // Shows selected / total for folders, files and both together, separated by EM QUAD
            // spaces: for example selected 1 of 4 folders and 2 of 10 files gives 3 / 14.
            FolderString.Value = $"フォルダ【{fc_s} / {fc}】\u2001ファイル【{fi_s} / {fi}】\u2001計【{fc_s + fi_s} / {fc + fi}】";
            // Selected and total sizes are formatted by ToByteString as unsigned values.
            SizeString.Value = $"サイズ【{((ulong)fs_s).ToByteString()} / {((ulong)fs).ToByteString()}】";
        }

        #endregion

        #region 終了処理

        /// <summary>
        /// Removes the handlers the constructor attached to Setting and ItemModel, which would
        /// otherwise still hold and call this instance after disposal.
        /// </summary>
        [SuppressMessage("CodeCracker", "CC0091")]
        protected override void Clearance(bool disposing)
        {
            // Handlers are removed only on an explicit dispose.
            if (disposing)
            {
                ItemModel.TextHeight.PropertyChanged -= OnThumbSettingChanged;
                Setting.Dpi.PropertyChanged -= OnDpiChanged;
                Setting.ThumbSettingChanged -= OnThumbSettingChanged;
                list_model.ItemListChanged -= OnItemChanged;
            }
        }

        #endregion
    }
}
