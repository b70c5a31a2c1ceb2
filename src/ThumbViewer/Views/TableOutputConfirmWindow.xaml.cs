/*
 * Confirmation window for table output, whose visibility and grid columns are driven by a
 * TableOutputViewModel. When a data context is set, the window subscribes to its ConfirmShow flag
 * and its ColumnChanged event. The flag shows or hides the window, and the event rebuilds the
 * grid's columns. Closing is cancelled and handed to the view model's OnClosing.
 */
using System.Windows;
using System.ComponentModel;
using System.Windows.Data;
using System.Windows.Controls;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// TableOutputConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TableOutputConfirmWindow : Window
    {
        public TableOutputConfirmWindow()
        {
            // WPFコンポーネントを初期化する。
            InitializeComponent();

            Closing += this.OnClosing;

            MouseLeftButtonDown += (s, e) => DragMove();

            this.DataContextChanged += this.OnDataContextChanged;
        }

        #region イベント

        /// <summary>
        /// データコンテキスト変更イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            // A null data context, as when it is cleared, subscribes nothing.
            if (DataContext != null)
            {
                (DataContext as TableOutputViewModel).ConfirmShow.PropertyChanged += this.OnComfirmShowChanged;
                (DataContext as TableOutputViewModel).ColumnChanged += this.OnColumnChanged;
            }
        }

        /// <summary>
        /// 確認表示フラグ変更時のイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnComfirmShowChanged(object sender, System.EventArgs e)
        {
            if ((DataContext as TableOutputViewModel).ConfirmShow.Value)
            {
                // 枠表示オブジェクトに本ウインドウを指定し、常に前面に表示する。
                Owner = Application.Current.MainWindow;
                // Setting Owner before showing keeps this window above the main window while it is
                // visible.
                Visibility = Visibility.Visible;
                Focus();
            }
            else
            {
                // 本ウインドウの表示を無効とし、枠変更オブジェクトをフォーカスする。
                Owner = null;
                Application.Current?.MainWindow?.Focus();
                Visibility = Visibility.Hidden;
            }
        }
        #endregion

        /// <summary>
        /// ウィンドウ終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnClosing(object sender, CancelEventArgs e)
        {
            // The window is never closed here; the view model receives the cancelled event and
            // decides what happens next.
            e.Cancel = true;
            (DataContext as TableOutputViewModel).OnClosing(sender, e);
        }

        /// <summary>
        /// 列数が変更された時のイベント
        /// </summary>
        /// <param name="column_count">何列になったか。</param>
        private void OnColumnChanged(int column_count)
        {
            grid.Columns.Clear();
            // Columns are rebuilt from scratch. With column_count 3, the headers become 列1, 列2 and
            // 列3, bound to the row indexer at [0], [1] and [2]. A count of 0 or less leaves the
            // grid with no columns.
            for (int i = 0; i < column_count; ++i)
            {
                var textColumn = new DataGridTextColumn();
                textColumn.Header = $"列{i + 1}";
                textColumn.Binding = new Binding($"[{i}]");
                // Columns size to their cell contents but are never narrower than 100 pixels.
                textColumn.Width = new DataGridLength(0, DataGridLengthUnitType.SizeToCells);
                textColumn.MinWidth = 100;
                grid.Columns.Add(textColumn);
            }

        }
    }
}
