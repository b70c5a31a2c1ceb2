/*
 * Options panel for file lists that only loads its markup.
 */
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class FileListOptionControl : UserControl
	{
		public FileListOptionControl()
		{
			InitializeComponent();
		}

	}
}
