using System;
using System.Windows;
using System.Windows.Input;
using System.Windows.Threading;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// FileOperateWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class FileOperateWindow : Window
    {
        /// <summary>
        /// 一括リネームの確認ウインドウ。
        /// </summary>
        ReplaceConfirmWindow replace_confirm_wnd;

        /// <summary>
        /// テーブル出力の確認ウインドウ。
        /// </summary>
        TableOutputConfirmWindow table_confirm_wnd;

        /// <summary>
        /// Like the Exif and tool windows, this window is hidden and shown through
        /// Setting.ShowOperate and is not recreated.
        /// </summary>
        public FileOperateWindow()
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

            // 操作ウィンドウ表示フラグ変更時のイベント。
            Setting.ShowOperate.PropertyChanged += this.OnShowOperateChanged;
        }

        /// <summary>
        /// データコンテキスト変更イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">引数。</param>
        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            var vm = DataContext as FileOperateViewModel;
            vm.FocusRequest += this.OnFocusRequest;

            // The confirmation windows show and hide themselves from their view model's
            // ConfirmShow, so they are only created here, once.
            replace_confirm_wnd = new ReplaceConfirmWindow { DataContext = vm.Replace };
            table_confirm_wnd = new TableOutputConfirmWindow { DataContext = vm.TableOutput };
        }

        /// <summary>
        /// ウィンドウ終了イベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnClosing(object sender, System.ComponentModel.CancelEventArgs e)
        {
            // Closing is cancelled so the window survives. Clearing ShowOperate makes
            // OnShowOperateChanged hide it.
            e.Cancel = true;
            Setting.ShowOperate.Value = false;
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
                Setting.ShowOperate.Value = false;
            }
        }

        /// <summary>
        /// 操作ウィンドウ表示フラグ変更時のイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void OnShowOperateChanged(object sender, EventArgs e)
        {
            // Owner is set only while the window is visible, so it stays above the main window and
            // is released when hidden.
            if (Setting.ShowOperate.Value)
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

        /// <summary>
        /// フォーカス要求時のイベント。
        /// </summary>
        private void OnFocusRequest()
        {
            // The page of the tab just selected is laid out later, so the focus moves to its first
            // input once loading is done.
            Dispatcher.BeginInvoke(DispatcherPriority.Loaded, new Action(() =>
                (Tab.SelectedContent as UIElement)?.MoveFocus(new TraversalRequest(FocusNavigationDirection.First))));
        }
    }
}
