/*
 * Tree options panel whose code only loads its markup.
 */
using System.Windows.Controls;
using Common;

namespace ThumbViewer.Views
{
	public partial class TreeOptionControl : UserControl
	{
		public TreeOptionControl()
		{
			// 初期化
			InitializeComponent();
		}
	}
}
