/*
 * Keeps the new-tab window alive and draggable: closing it only hides it, so the same instance can
 * be shown again, and a left-button press anywhere moves it.
 */
using System.ComponentModel;
using System.Windows;

namespace ThumbViewer.Views
{
    /// <summary>
    /// NewTabWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class NewTabWindow : Window
    {
        public NewTabWindow()
        {
            InitializeComponent();

            Closing += OnClosing;
            MouseLeftButtonDown += (_, __) => DragMove();
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            // Cancelling the close keeps the instance reusable; hiding stands in for closing.
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}
