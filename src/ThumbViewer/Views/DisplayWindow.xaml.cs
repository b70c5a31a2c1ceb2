using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ThumbViewer.Views
{
	public partial class DisplayWindow : Window
	{
		public DisplayWindow()
		{
			InitializeComponent();
		}

		public void Fix()
		{
		}
	}
}
