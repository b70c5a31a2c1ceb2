using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// ブックマークの1個分を表す Model 。
	/// XAML バインドのために Reactive 対応している。
	/// </summary>
	internal class BookmarkModel
	{
		public string Path { get; set; }
		[Newtonsoft.Json.JsonIgnore]
		public ReactivePropertySlim<int> No { get; } = new ReactivePropertySlim<int>();
	}
}
