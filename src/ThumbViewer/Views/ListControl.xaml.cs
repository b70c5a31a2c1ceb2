/*
 * Code-behind for the file list grid. It forwards mouse, drop, sort and scroll events to a
 * ListViewModel and resizes the grid's columns itself. The view model is cached in context when
 * the data context changes, and each forwarder calls it only once it has been set. Blank-area and
 * item handlers call the same view model methods and tell the two apart by passing 0 or 1. Column
 * widths are recomputed when the list view font size, the column settings or the DPI setting
 * change, and once more on load.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using System.Linq;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ListControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ListControl : UserControl
    {
        /// <summary>
        /// Holds the last ListViewModel set as data context. It stays null until one arrives, which
        /// is why every forwarder calls it with ?.
        /// </summary>
        private ListViewModel context = null;

        public ListControl()
        {
            // WPFコンポーネントを初期化する。
            InitializeComponent();

            DataContextChanged += (s, e) =>
            {
                // A data context of any other type leaves the previously cached view model in
                // place.
                if (e.NewValue is ListViewModel vm)
                {
                    context = vm;
                }
            };

            Loaded += OnLoaded;

            MouseDown += this.OnMouseDown_Blank;
            MouseUp += this.OnMouseUp_Blank;
            PreviewMouseWheel += this.OnMouseWheel;

            // フォントサイズ変更時イベント。
            Setting.FontOption[FontKind.リストビュー].FontSizeChanged += this.OnColumnSizeChanged;

            // ファイルリスト設定の列設定が変更された時のイベント
            Setting.FileListOption.ColumnOptionChanged += this.OnColumnSizeChanged;

            // DPI変更時イベント。
            OnDpiChanged(this, EventArgs.Empty);
            // The handler has already run once just above, so the margin and columns are set
            // before any DPI change arrives.
            Setting.Dpi.PropertyChanged += this.OnDpiChanged;

        }

        #region イベント

        /// <summary>
        /// DPI変更時イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDpiChanged(object sender, EventArgs e)
        {
            // Only the left margin of Scroll follows the DPI setting value, and the other sides
            // stay at zero; the column widths are then redone.
            Scroll.Margin = new Thickness(Setting.Dpi.Value, 0, 0, 0);
            OnColumnSizeChanged();
        }

        /// <summary>
        /// ドロップイベント(空白エリア)
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">ドラッグイベント。</param>
        private void OnDrop_Blank(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // Passes null as sender, so the view model can tell a drop on empty space from a drop
            // on an item, which passes the item as sender.
            context?.OnDrop(null, e);
        }

        /// <summary>
        /// ドロップイベント(アイテム)
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">ドラッグイベント。</param>
        private void OnDrop_Item(object sender, DragEventArgs e)
        {
            e.Handled = true;
            context?.OnDrop(sender, e);
        }

        /// <summary>
        /// ロードイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnLoaded(object sender, RoutedEventArgs e)
        {
            // Runs the same margin and column sizing again once the control has loaded.
            OnDpiChanged(this, EventArgs.Empty);
        }

        /// <summary>
        /// マウスダブルクリックイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseDoubleClick(sender, e);
        }

        /// <summary>
        /// マウス押下イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスボタンイベント。</param>
        private void OnMouseDown_Blank(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The third argument is 0 for the blank area and 1 for an item; the mouse up handlers
            // use the same convention.
            context?.OnMouseDown(sender, e, 0);
        }

        /// <summary>
        /// マウス押下イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスボタンイベント。</param>
        private void OnMouseDown_Item(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseDown(sender, e, 1);
        }

        /// <summary>
        /// マウス移動イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスイベント。</param>
        private void OnMouseMove_Item(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseMove(sender, e);
        }

        /// <summary>
        /// マウス押下終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスボタンイベント。</param>
        private void OnMouseUp_Blank(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseUp(sender, e, 0);
        }

        /// <summary>
        /// マウス押下終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスボタンイベント。</param>
        private void OnMouseUp_Item(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseUp(sender, e, 1);
        }

        /// <summary>
        /// マウスホイールイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">マウスボタンイベント。</param>
        private void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            // This handler is attached to the preview event, so marking it handled also stops the
            // bubbling MouseWheel event that follows, leaving the view model in charge of
            // scrolling. Null is passed as sender.
            context?.OnMouseWheel(null, e);
        }

        /// <summary>
        /// ソートイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param> 
        private void OnSort(object sender, DataGridSortingEventArgs e)
        {
            e.Handled = true;
            context?.OnSort(sender, e);
        }

        /// <summary>
        /// スクロールイベント
        /// </summary>
        private void OnScroll(object sender, ScrollEventArgs e)
        {
            // Unlike the other forwarders, this one leaves e.Handled unchanged.
            context?.OnScroll(sender, e);
        }

        #endregion

        /// <summary>
        /// 列のサイズを全体で調整するイベント。
        /// </summary>
        private async void OnColumnSizeChanged()
        {
            // Paired with DecrementDisable at the end, which runs only after both awaits finish.
            Setting.IncrementDisable();

            foreach (DataGridColumn col in grid.Columns)
            {
                // Every column is collapsed to 1 pixel first, so the header sizing that follows
                // starts from the smallest width.
                col.Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            }
            await Common.Function.Sleep(1);

            // Columns from index 2 onward size to their headers. Columns 0 and 1 are decided by
            // the ShowDirPath setting below.
            foreach (var col in grid.Columns.Skip(2))
            {
                col.Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            }

            if (!Setting.FileListOption.ShowDirPath.Value)
            {
                grid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            }

            await Common.Function.Sleep(300);

            // With ShowDirPath on, columns 0 and 1 both take Star 1 and split the remaining width
            // evenly, for example 300 pixels each out of 600. With it off, column 0 keeps its
            // header width and column 1 takes all the rest.
            if (Setting.FileListOption.ShowDirPath.Value)
            {
                grid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            }
            grid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Star);
            Setting.DecrementDisable();
        }

    }
}
