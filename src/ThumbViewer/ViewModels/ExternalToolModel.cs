/*
 * Describes one external tool entry as plain settable properties for saving. No is a reactive
 * value kept out of JSON and left for binding.
 */
using ThumbViewer.Models;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 「外部連携アプリ」ダイアログのリストビュー用Model。
	/// </summary>
	internal class ExternalToolModel
	{
		public string Title { get; set; }
		public string Path { get; set; }
		public string Name { get; set; }
		public string Argument { get; set; }
		public string Folder { get; set; }
		public bool AsAdmin { get; set; }
		public MultiFileMethods MultiFileMethod { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public ReactivePropertySlim<int> No { get; } = new ReactivePropertySlim<int>();
	}
}
