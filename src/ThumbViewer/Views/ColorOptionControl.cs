/*
 * Options panel whose code only loads its markup-defined content.
 */
using System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class ColorOptionControl : UserControl
	{
		public ColorOptionControl()
		{
			InitializeComponent();
		}
	}
}
