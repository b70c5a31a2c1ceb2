/*
 * Keeps the tab rename window reusable: its close is cancelled and it is only hidden, so the same
 * instance can be shown again.
 */
using System.ComponentModel;
using System.Windows;

namespace ThumbViewer.Views
{
    /// <summary>
    /// TabRenameWindow.xaml の相互作用ロジック
    /// </summary>
    public partial class TabRenameWindow : Window
    {
        public TabRenameWindow()
        {
            InitializeComponent();

            Closing += OnClosing;
        }

        private void OnClosing(object sender, CancelEventArgs e)
        {
            e.Cancel = true;
            Visibility = Visibility.Hidden;
        }
    }
}
