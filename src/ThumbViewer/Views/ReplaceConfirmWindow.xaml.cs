/*
 * Shows and hides the replace confirmation window by following the ConfirmShow flag of the
 * ReplaceViewModel set as its DataContext. Each time a non-null DataContext arrives, the window
 * subscribes to that flag's change notifications. When the flag turns true, the window is given
 * the main window as owner, shown and focused. When it turns false, the owner is cleared, focus
 * goes back to the main window and the window is hidden.
 */
using System;
using System.ComponentModel;
using System.Windows;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ReplaceConfirmWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class ReplaceConfirmWindow : Window
    {
        public ReplaceConfirmWindow()
        {
            InitializeComponent();

            MouseLeftButtonDown += (_, __) => DragMove();
            DataContextChanged += OnDataContextChanged;
        }

        private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
        {
            if (DataContext != null) (DataContext as ReplaceViewModel).ConfirmShow.PropertyChanged += OnComfirmShowChanged;
        }

        private void OnComfirmShowChanged(object sender, EventArgs e)
        {
            if ((DataContext as ReplaceViewModel).ConfirmShow.Value)
            {
                // ウインドウを閉じても元のウインドウではなく、以前のウインドウの方にフォーカスが戻るので
                Owner = Application.Current.MainWindow;
                Visibility = Visibility.Visible;
                Focus();
            }
            else
            {
                // ウインドウが隠れてもメインウインドウだけが上位にきてほしいためリードオンリーになっている所有者を削除している
                Owner = null;
                // Null-conditional access makes this a no-op when there is no current application
                // or main window.
                Application.Current?.MainWindow?.Focus();
                Visibility = Visibility.Hidden;
            }
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            (DataContext as ReplaceViewModel).ConfirmCancelCommand.Execute();
        }
    }
}
