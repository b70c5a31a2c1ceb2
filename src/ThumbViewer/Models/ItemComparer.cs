/*
 * Comparers that order file-list items and tree nodes. ItemComparer tries a caller-supplied list
 * of sort keys in order, and the first key that differs decides, with a reverse flag for each key.
 * TreeNodeModelComparer groups nodes by Kind, then orders them by an optional date and falls back
 * to the full name. Every name comparison reads Setting.MainOption.SortNameByValue at call time,
 * so changing that option affects the next sort without new comparers.
 */
namespace ThumbViewer.Models
{
	using System.Collections.Generic;
	using ThumbViewer.ViewModels;

	class NameComparer : IComparer<string>
	{
		public virtual int Compare( string name1, string name2 )
		{
			if( Setting.MainOption.SortNameByValue.Value )
			{
				return Common.Function.DecimalCompare( name1, name2 );
			}
			else
			{
				return string.Compare( name1, name2, true );
			}
		}
	}

	class ItemComparer : IComparer<ItemModel>
	{
		/// <summary>
		/// Sort keys, highest priority first; each bool flips that key's direction. The caller's
		/// list is kept by reference, so later edits to it change later comparisons.
		/// </summary>
		List<(ListSortBy, bool)> priority;

		private int NameCompare( string str1, string str2 )
		{
			if( Setting.MainOption.SortNameByValue.Value )
			{
				return Common.Function.DecimalCompare( str1, str2 );
			}
			else
			{
				return string.Compare( str1, str2, true );
			}
		}

		private int ExtCompare( ItemModel item1, ItemModel item2 )
		{
			if( item1.IsFolder && item2.IsFolder )
			{
				return 0;
			}
			else
			{
				var cmp = item1.IsFolder.CompareTo( item2.IsFolder ); 
				if( cmp != 0 )
				{
					// bool.CompareTo ranks false before true: a folder against a file gives 1,
					// negated to -1, so folders come ahead of files unless the key is reversed.
					return -cmp;
				}
				else
				{
					if( Setting.MainOption.SortNameByValue.Value )
					{
						return Common.Function.DecimalCompare( item1.Ext, item2.Ext );
					}
					else
					{
						return string.Compare( item1.Ext, item2.Ext, true );
					}
				}
			}
		}


		public ItemComparer( List<(ListSortBy, bool)> _priority )
		{
			priority = _priority;
		}

		public virtual int Compare( ItemModel item1, ItemModel item2 )
		{
			var cmp = 0;
			if( item1 == item2 )
			{
				return 0;
			}
			// The first nonzero key wins: with FileExt then FileName, a.txt and b.txt tie on
			// extension and are then ordered by name.
			foreach( var (sort_by_kind, reverse) in priority )
			{
				switch( sort_by_kind )
				{
					case ListSortBy.DirPath:
						cmp = NameCompare( item1.DirPath, item2.DirPath );
						break;
					case ListSortBy.FileName:
						cmp = NameCompare( item1.Name, item2.Name );
						break;
					case ListSortBy.FileExt:
						cmp = ExtCompare( item1, item2 );
						break;
					case ListSortBy.FileAttribute:
						cmp = item1.AttributeString.CompareTo( item2.AttributeString );
						break;
					case ListSortBy.FileKind:
						cmp = item1.FileKind.CompareTo( item2.FileKind );
						break;
					case ListSortBy.FileSize:
						cmp = item1.Size.CompareTo( item2.Size );
						break;
					case ListSortBy.DateCreated:
						cmp = item1.DateCreatedString.CompareTo( item2.DateCreatedString );
						break;
					case ListSortBy.DataModified:
						cmp = item1.DateModifiedString.CompareTo( item2.DateModifiedString );
						break;
					case ListSortBy.ImageWidth:
						cmp = item1.Width.CompareTo( item2.Width );
						break;
					case ListSortBy.ImageHeight:
						cmp = item1.Height.CompareTo( item2.Height );
						break;
				}
				if( cmp != 0 )
				{
					return ( reverse ) ? -cmp : cmp;
				}
			}
			// Reached only when every key ties or the list is empty, so cmp is 0 and the items
			// count as equal.
			return cmp;
		}
	}

	class TreeNodeModelComparer : IComparer<TreeNodeModel>
	{
		TreeSortBy sort_kind;
		bool reverse;

		public TreeNodeModelComparer( TreeSortBy sort_kind_, bool reverse_ )
		{
			sort_kind = sort_kind_;
			reverse = reverse_;
		}

		public virtual int Compare( TreeNodeModel node1, TreeNodeModel node2 )
		{
			// Kind is compared outside the reverse flag, so node groups keep one order in either
			// direction.
			var cmp = node1.Kind.CompareTo( node2.Kind );
			if( cmp != 0 )
			{
				return cmp;
			}
			switch( sort_kind )
			{
				case TreeSortBy.DateCreated:
					cmp = node1.DateCreatedValue.CompareTo( node2.DateCreatedValue );
					break;
				case TreeSortBy.DataModified:
					cmp = node1.DateModifiedValue.CompareTo( node2.DateModifiedValue );
					break;
			}
			// Any other sort kind leaves cmp at 0, so the name decides; nodes equal in Kind, date
			// and FullName return 0, which a SortedSet treats as one element.
			if( cmp == 0 )
			{
				if( Setting.MainOption.SortNameByValue.Value )
				{
					cmp = Common.Function.DecimalCompare( node1.FullName, node2.FullName );
				}
				else
				{
					cmp = string.Compare( node1.FullName, node2.FullName, true );
				}
			}
			return ( reverse ) ? -cmp : cmp;
		}
	}
}
