/*
 * Options panel code that does nothing beyond loading its markup.
 */
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class DisplayOptionControl : UserControl
	{
		public DisplayOptionControl()
		{
			InitializeComponent();
		}
	}
}
