/*
 * Preset window whose visibility follows the shared ShowPreSet setting. Closing only clears the
 * setting, and the change handler then either shows the window owned by the main window or hides
 * it and returns focus there.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class ThumbPreSetWindow : Window
	{
		public ThumbPreSetWindow()
		{
			InitializeComponent();

			// イベント
			Closing						+= OnClosing;
			ViewModels.Setting.ShowPreSet.PropertyChanged	+= OnShowPreSetChanged;
		}

		private void OnClosing(object sender, CancelEventArgs e)
		{
			e.Cancel						= true;
			ViewModels.Setting.ShowPreSet.Value			= false;
		}

		private void OnShowPreSetChanged(object sender, EventArgs e)
		{
			if (ViewModels.Setting.ShowPreSet.Value)
			{
				Owner					= Application.Current.MainWindow;
				Visibility				= Visibility.Visible;
				Focus();
			}
			else
			{
				Owner					= null;
				Application.Current?.MainWindow?.Focus();
				Visibility				= Visibility.Hidden;
			}
		}
	}
}
