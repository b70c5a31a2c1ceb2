/*
 * Window that hides instead of closing, so the same instance can be shown again, and that moves
 * when dragged with the left button.
 */
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class DuplicateTabWindow : Window
	{
		public DuplicateTabWindow()
		{
			InitializeComponent();

			// イベント
			Closing							+= OnClosing;

			// ドラッグ移動
			MouseLeftButtonDown					+= (_, __) => DragMove();
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			e.Cancel						= true;
			Visibility						= Visibility.Hidden;
		}
	}
}
