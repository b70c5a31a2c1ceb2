using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ThumbViewer.Views
{
	public partial class FileOperateWindow : Window
	{
		public FileOperateWindow()
		{
			InitializeComponent();
		}
	}
}
