using Win32;

namespace ThumbViewer.Models
{
	/// <summary>
	/// The face that a list item and a tree node share.
	/// </summary>
	interface IItem
	{
		NodeKinds Kind { get; }
		IShellItem2 Shell { get; }
		string FullPath { get; }
		string TreePath { get; }
		string FullName { get; }
	}

	/// <summary>
	/// Tree siblings are sorted by kind first, in this order.
	/// </summary>
	enum NodeKinds
	{
		Desktop,
		Virtual,
		Normal,
		Drive,
		NotExists,
	}

	enum ExpandState
	{
		Leaf,
		Collapsed,
		Expanded,
	}

	/// <summary>
	/// The values are the column indexes of the detail list.
	/// </summary>
	enum ListSortBy
	{
		DirPath,
		FileName,
		FileExt,
		FileAttribute,
		FileKind,
		FileSize,
		DateCreated,
		DataModified,
		ImageWidth,
		ImageHeight,
	}
}
