using System.Collections.ObjectModel;
using System.Windows;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// The tool window: files dropped on target n run external tool n on those files.
	/// </summary>
	class ToolViewModel
	{
		/// <summary>
		/// The registered tools; each target shows the title of the tool it runs.
		/// </summary>
		public ObservableCollection<ExternalToolModel> ToolList => Setting.ExternalTool.ToolList;

		public void OnDrop(object sender, DragEventArgs e, int target)
		{
			if (e.Data.GetData(DataFormats.FileDrop) is string[] paths)
			{
				Setting.ExternalTool.Execute(paths, target - 1);
			}
		}
	}
}
