/*
 * Options panel for external tools that handles double-clicks and drag-and-drop itself and passes
 * results to the ExternalToolViewModel in its DataContext. Dropped files fill the executable path,
 * and dropped folders fill the working folder or become bookmarks.
 */
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
	public partial class ExternalToolOptionControl : UserControl
	{
		public ExternalToolOptionControl()
		{
			// 初期化
			InitializeComponent();
		}


		private void OnItemDoubleClick(object sender, MouseButtonEventArgs e)
		{
			// イベントをリストボックスに渡さない
			e.Handled								= true;

			(DataContext as ExternalToolViewModel)?.OnItemDoubleClick(sender, e);
		}

		private void OnDragOver(object sender, DragEventArgs e)
		{
			// イベントを親のDragDropWindowに渡さない
			e.Handled								= true;

			// Only drags carrying shell item lists are offered the Move effect.
			if (e.Data.GetDataPresent("Shell IDList Array"))
			{
				e.Effects								= DragDropEffects.Move;
			}
		}

		private void OnToolDrop(object sender, DragEventArgs e)
		{
			// ドラッグされたものが存在しないか、ファイル以外は無視
			if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths))
			{
				return;
			}

			// せっかくのイベントを他のウィジットに渡さない
			e.Handled								= true;


			// ファイルが1つでも存在しているか？
			string		tmp;
			// With several dropped paths, the first existing file and the first existing folder
			// are used; if none exists, the box keeps its text.
			tmp										= paths.FirstOrDefault(x => File.Exists(x));
			if (!string.IsNullOrEmpty(tmp))
			{
				ExePath.Text						= tmp;
			}

			// フォルダが1つでも存在しているか？
			tmp										= paths.FirstOrDefault(x => Directory.Exists(x));
			if (!string.IsNullOrEmpty(tmp))
			{
				WorkFolder.Text						= tmp;
			}
		}

		private void OnBookmarkDrop(object sender, DragEventArgs e)
		{
			// ドラッグされたものが存在しないか、ファイル以外は無視
			if (!(e.Data.GetData(DataFormats.FileDrop) is string[] paths))
			{
				return;
			}

			// イベントを他のウィジットに渡さない
			e.Handled								= true;


			// フォルダが1つでも存在しているか？
			foreach (var dir in paths.Where(x => Directory.Exists(x)))
			{
				(DataContext as ExternalToolViewModel).AddBookmark(dir);
			}
		}


	}
}
