using System;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// A root of the folder tree: the known folder it opens and the CSIDL whose icon it shows.
	/// </summary>
	class SpecialFolder
	{
		public string Name { get; }
		public Guid Guid { get; }
		public Win32.CSIDL Id { get; }

		public SpecialFolder(string name, Guid guid, Win32.CSIDL id)
		{
			Name = name;
			Guid = guid;
			Id = id;
		}
	}

	/// <summary>
	/// The exclusion setting of one drive letter.
	/// </summary>
	class ExcludeSetting
	{
		public string Header { get; set; }
		public ReactivePropertySlim<bool> Setting { get; } = new ReactivePropertySlim<bool>();
	}
}
