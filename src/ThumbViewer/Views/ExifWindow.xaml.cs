/*
 * Hosts the Exif window, whose visibility follows the shared Setting.ShowExif flag instead of
 * being opened and closed directly. Closing the window, pressing Escape and changing the flag
 * elsewhere all end at that flag, and its change handler is the only place that shows or hides the
 * window. When a data context is set, its tag refresh event is hooked so that the first tab is
 * reselected.
 */
using System;
using System.Windows;
using System.Windows.Input;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ExifWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ExifWindow : Window
    {
        public ExifWindow()
        {
            // WPFコンポーネントを初期化する。
            InitializeComponent();

            // ウィンドウ終了イベント
            Closing += this.OnClosing;

            // データコンテキスト変更イベント。
            DataContextChanged += this.OnDataContextChanged;

            // キーダウンイベント。
            KeyDown += this.OnKeyDown;

            // ドラッグ移動できるようにする。
            MouseLeftButtonDown += (s, e) => DragMove();

            // Exif表示フラグ変更時のイベント。
            Setting.ShowExif.PropertyChanged += this.OnShowExifChanged;

        }

        /// <summary>
        /// データコンテキスト変更イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">引数。</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            (DataContext as ExifViewModel).TagRefleshed += this.OnTagRefleshed;
        }

        /// <summary>
        /// ウィンドウ終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window object alive for reuse. Clearing the flag then hides it
            // through OnShowExifChanged.
            e.Cancel = true;
            Setting.ShowExif.Value = false;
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
                Setting.ShowExif.Value = false;
            }
        }

        /// <summary>
        /// Exif表示フラグ変更時のイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnShowExifChanged(object sender, EventArgs e)
        {
            if (Setting.ShowExif.Value)
            {
                // 枠表示オブジェクトに本ウインドウを指定し、常に前面に表示する。
                Owner = Application.Current.MainWindow;
                // An owned window stays above its owner, so setting Owner before showing keeps
                // this window in front of the main window.
                Visibility = Visibility.Visible;
                Focus();
            }
            else
            {
                // 本ウインドウの表示を無効とし、枠変更オブジェクトをフォーカスする。
                Owner = null;
                // Owner is cleared and the main window is focused before hiding, so focus moves to
                // the main window as this one disappears.
                Application.Current?.MainWindow?.Focus();
                Visibility = Visibility.Hidden;
            }
        }


        /// <summary>
        /// タグが更新された時のイベント。
        /// </summary>
        private void OnTagRefleshed()
        {
            // A tab control with no items has nothing to select at index 0, hence the count check.
            if(Tab.Items.Count != 0)
            {
                Tab.SelectedIndex = 0;
            }
        }

    }

}
