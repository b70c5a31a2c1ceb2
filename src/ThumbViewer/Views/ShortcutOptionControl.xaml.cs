using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ThumbViewer.Views
{
	public partial class ShortcutOptionControl : UserControl
	{
		public ShortcutOptionControl()
		{
			InitializeComponent();
		}

		public void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
		}

		public void OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
		}
	}
}
