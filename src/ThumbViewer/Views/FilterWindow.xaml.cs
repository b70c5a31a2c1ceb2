using System;
using System.Windows;
using System.Windows.Input;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// FilterWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FilterWindow : Window
    {
        /// <summary>
        /// Like the Exif and tool windows, this window is hidden and shown through
        /// Setting.ShowFilter and is not recreated.
        /// </summary>
        public FilterWindow()
        {
            // WPFコンポーネントを初期化する。
            InitializeComponent();

            // ウィンドウ終了イベント
            Closing += this.OnClosing;

            // キーダウンイベント。
            KeyDown += this.OnKeyDown;

            // ドラッグ移動できるようにする。
            MouseLeftButtonDown += (s, e) => DragMove();

            // フィルター表示フラグ変更時のイベント。
            Setting.ShowFilter.PropertyChanged += this.OnShowFilterChanged;
        }

        /// <summary>
        /// ウィンドウ終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled so the window survives. Clearing ShowFilter makes
            // OnShowFilterChanged hide it.
            e.Cancel = true;
            Setting.ShowFilter.Value = false;
        }

        /// <summary>
        /// キーダウンイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnKeyDown(object sender, KeyEventArgs e)
        {
            if (e.Key == Key.Escape)
            {
                Setting.ShowFilter.Value = false;
            }
        }

        /// <summary>
        /// フィルター表示フラグ変更時のイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnShowFilterChanged(object sender, EventArgs e)
        {
            // Owner is set only while the window is visible, so it stays above the main window and
            // is released when hidden.
            if (Setting.ShowFilter.Value)
            {
                // 枠表示オブジェクトに本ウインドウを指定し、常に前面に表示する。
                Owner = Application.Current.MainWindow;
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
    }
}
