/*
 * Tool window whose visibility follows the shared Setting.ShowTool flag and which accepts drops on
 * four targets. Closing is cancelled and turned into clearing that flag. The flag's change handler
 * shows or hides the window, using the main window as owner. Drops are passed to the ToolViewModel
 * data context with a target number from 1 to 4, and drag over allows a move only when the data
 * carries shell item IDs.
 */
using System;
using System.Windows;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ToolWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ToolWindow : Window
    {
        public ToolWindow()
        {
            // WPFコンポーネントを初期化する。
            InitializeComponent();

            // ドラッグ移動できるようにする。
            MouseLeftButtonDown += (sender, e) => DragMove();

            // ウィンドウ終了イベント
            Closing += this.OnClosing;

            // ロードイベント。
            Loaded += this.OnLoaded;

            // ツール表示フラグ変更時のイベント。
            Setting.ShowTool.PropertyChanged += this.OnShowToolChanged;
        }

        /// <summary>
        /// ウィンドウ終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Cancelling keeps the window for reuse. Clearing the flag then hides it through
            // OnShowToolChanged.
            e.Cancel = true;
            Setting.ShowTool.Value = false;
        }

        /// <summary>
        /// DragOver/DragEnter回りをあれこれするイベント。
        /// ableをつけないとドロップできなくなる。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDragOver(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // "Shell IDList Array" is the Windows clipboard format for lists of shell items. Data
            // without it leaves e.Effects unchanged.
            if (e.Data.GetDataPresent("Shell IDList Array"))
            {
                e.Effects = DragDropEffects.Move;
            }
        }
        
        /// <summary>
        /// ロードイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnLoaded(object sender, EventArgs e) => SizeToContent = SizeToContent.Manual;

        /// <summary>
        /// ツール表示フラグ変更時のイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnShowToolChanged(object sender, EventArgs e)
        {
            if (Setting.ShowTool.Value)
            {
                // 枠表示オブジェクトに本ウインドウを指定し、常に前面に表示する。
                Owner = Application.Current.MainWindow;
                // Setting Owner before showing keeps this window above the main window.
                Visibility = Visibility.Visible;
                Focus();
            }
            else
            {
                // 本ウインドウの表示を無効とし、枠変更オブジェクトをフォーカスする。
                Owner = null;
                // Focus moves to the main window before this window is hidden.
                Application.Current?.MainWindow?.Focus();
                Visibility = Visibility.Hidden;
            }
        }



        /// <summary>
        /// ドロップイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDrop_1(object sender, DragEventArgs e)
        {
            // Each drop handler passes its own target number to the same view model method, and
            // this one passes 1. A data context that is not a ToolViewModel ignores the drop.
            e.Handled = true;
            (DataContext as ToolViewModel)?.OnDrop(sender, e, 1);
        }

        /// <summary>
        /// ドロップイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDrop_2(object sender, DragEventArgs e)
        {
            // Same as OnDrop_1, with target number 2.
            e.Handled = true;
            (DataContext as ToolViewModel)?.OnDrop(sender, e, 2);
        }

        /// <summary>
        /// ドロップイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDrop_3(object sender, DragEventArgs e)
        {
            // Same as OnDrop_1, with target number 3.
            e.Handled = true;
            (DataContext as ToolViewModel)?.OnDrop(sender, e, 3);
        }

        /// <summary>
        /// ドロップイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnDrop_4(object sender, DragEventArgs e)
        {
            // Same as OnDrop_1, with target number 4, the last of the four drop targets.
            e.Handled = true;
            (DataContext as ToolViewModel)?.OnDrop(sender, e, 4);
        }
    }
}
