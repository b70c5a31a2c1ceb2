/*
 * Toolbar options panel whose code only loads its markup.
 */
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class ToolbarOptionControl : UserControl
	{
		public ToolbarOptionControl()
		{
			InitializeComponent();
		}
	}
}
