using System.Windows.Controls;
using System.Windows.Input;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
	public partial class ShortcutOptionControl : UserControl
	{
		public ShortcutOptionControl()
		{
			InitializeComponent();
		}

		/// <summary>
		/// Hands the key to the list on the shown sub-tab (0 the main window, any other the
		/// preview, as OptionViewModel reads ShortcutSelectedTab), which fills its key pickers. A
		/// key it takes goes no further.
		/// </summary>
		public void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (!(DataContext is OptionViewModel vm)) return;

			var taken = vm.ShortcutSelectedTab.Value == 0
				? OptionViewModel.FileShortcutOption.OnKeyDown(sender, e)
				: OptionViewModel.DisplayShortcutOption.OnKeyDown(sender, e);
			if (taken)
			{
				e.Handled = true;
			}
		}

		public void OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			if (!(DataContext is OptionViewModel vm)) return;

			if (vm.ShortcutSelectedTab.Value == 0)
			{
				OptionViewModel.FileShortcutOption.OnKeyUp(sender, e);
			}
			else
			{
				OptionViewModel.DisplayShortcutOption.OnKeyUp(sender, e);
			}
		}
	}
}
