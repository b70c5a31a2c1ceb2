/*
 * Holds one row: a folder, a destination name, an item and an odd-row flag.
 */
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	class ReplaceItem
	{
		public bool IsOdd { get; set; }
		public string Folder { get; set; }
		public string DstName { get; set; }
		public ItemModel Item { get; set; }
	}
}
