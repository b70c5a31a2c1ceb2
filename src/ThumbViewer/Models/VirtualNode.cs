/*
 * A virtual folder node in the navigation tree. It holds user-registered real paths in Items and
 * child virtual folders in SubNode, and it turns directory or archive paths into RealNode children
 * only while expanded. The tree is shown through the shared flat collection master: expanding
 * inserts SubNode after this node, and collapsing removes the following rows that have a larger
 * IndentCount. The root instance also lists the drives. Save and Load use one flattened sequence
 * of indent and name pairs, where indent 0 marks a registered path.
 */
namespace ThumbViewer.Models
{
	using System;
	using System.Linq;
	using System.Collections.Generic;
	using System.Collections.ObjectModel;
	using System.Threading.Tasks;
	using System.IO;
	using Common;
	using Win32;
	using ThumbViewer.ViewModels;

	class VirtualNode : TreeNodeModel
	{
		public List<string> Items { get; private set; }

		/// <summary>
		/// Root constructor: it has empty names, starts Expanded, keeps SubNode sorted by the given
		/// comparer and fills it with drives at once.
		/// </summary>
		public VirtualNode( ObservableCollection<TreeNodeModel> master_, TreeNodeModelComparer compare_ ) :base( null )
		{
			Kind = NodeKinds.Virtual;
			compare = compare_;
			master = master_;
			SubNode = new SortedSet<TreeNodeModel>( compare );
			FullName = DispName = FullPath = TreePath = string.Empty;
			State.Value = ExpandState.Expanded;
			UpdateDrives();
		}

		public VirtualNode( TreeNodeModel parent_, string name_ ) : base( parent_ )
		{
			Kind = NodeKinds.Virtual;
			FullName = name_;
			DispName = "<" + FullName + ">";
			// Example: the name Work under a parent whose FullPath is <Fav> gives <Fav>\<Work>;
			// under the root, whose FullPath is empty, it gives <Work>.
			if( string.IsNullOrEmpty( Parent.FullPath ) )
			{
				FullPath = TreePath = DispName;
			}
			else
			{
				FullPath = TreePath = Parent.FullPath + '\\' + DispName;
			}
			Icon = IconManager.VirtualFolderIcon.Item2;
		}

		public VirtualNode( TreeNodeModel parent_, VirtualNode src ) : base( parent_ )
		{
			Kind = NodeKinds.Virtual;
			FullName = src.FullName;
			DispName = src.DispName;
			FullPath = src.FullPath;
			TreePath = src.TreePath;
			Icon = IconManager.VirtualFolderIcon.Item2;
			// Copies the registered paths and, recursively, the virtual subfolders; RealNode
			// children are not copied and are built again from the copied paths.
			if( src.Items != null )
			{
				RegisterRealItems( src.Items.ToArray() );
			}
			if( src.SubNode != null )
			{
				foreach( var sub in src.SubNode.OfType<VirtualNode>() )
				{
					AddNode( new VirtualNode( this, sub ) );
				}
			}
		}

		public void AddVirtualNode( string name )
		{
			if( SubNode != null && SubNode.OfType<VirtualNode>().Any( x => x.FullName == name ) )
			{
				Function.Information( "同じ名前の仮想フォルダは追加できません。" );
				return;
			}
			AddNode( new VirtualNode( this, name ) );
		}

		public void Load( List<(int Indent, string FullPath)> node_list )
		{
			var current = this;
			// Consumes node_list from the front. Indent-0 entries are paths registered on this
			// node, and each deeper entry becomes a child that loads the entries after it. An
			// entry that is not deeper than IndentCount ends this loop, so the caller takes it as
			// a sibling higher up.
			while( node_list.Any() && node_list[0].Indent == 0 )
			{
				RegisterRealItems( node_list[0].FullPath );
				node_list.RemoveAt( 0 );
			}
			while( node_list.Any() && IndentCount < node_list[0].Indent )
			{
				current = new VirtualNode( this, node_list[0].FullPath );
				AddNode( current );
				node_list.RemoveAt( 0 );
				current.Load( node_list );
			}
		}

		public async ValueTask PopNode( TreeNodeModel node )
		{
			SubNode.Remove( node );
			// While this node is expanded the child is also a row in master, so an expanded child
			// is collapsed first to drop its descendant rows.
			if( State.Value == ExpandState.Expanded )
			{
				if( node.State.Value == ExpandState.Expanded )
				{
					await node.SetState( ExpandState.Collapsed );
				}
				lock( master )
				{
					master.Remove( node );
				}
			}
			TestSubDirectory();
		}
		
		public void RegisterRealItems( params string[] real_paths )
		{
			SortedSet<TreeNodeModel> new_nodes = null;
			IShellItem2 shell = null;
			TreeNodeModel node;
			if( Items == null )
			{
				Items = new List<string>();
			}
			else 
			{
				// The batch is checked by Function.GetFileName against the paths already
				// registered; a single clash rejects the whole call.
				var names = Items.Select( x => Function.GetFileName( x ) ).ToArray();
				var name = real_paths.FirstOrDefault( x => names.Contains( Function.GetFileName( x ) ) );
				if( name != null )
				{
					Function.Information( "同じ名前のアイテムは複数登録できません。\n\n・" + name );
					return;
				}
			}
			foreach( var path in real_paths.Where( x => !Items.Contains( x ) ) )
			{
				Items.Add( path );
				// A Collapsed node only stores the path, and SearchSubDirectory builds the
				// RealNode on the next expansion. A Leaf that gains a directory or archive becomes
				// Collapsed so it can be expanded.
				if( State.Value != ExpandState.Collapsed )
				{
					if( Directory.Exists( path ) || ArchiveLib.IsArchive( path ) )
					{
						if( State.Value == ExpandState.Expanded )
						{
							try
							{
								shell = Win32API.SHCreateItemFromParsingName( path, IntPtr.Zero, Guids.IID_IShellItem2 ) as IShellItem2;
								if( shell == null ){ continue; }
								node = new RealNode( this, shell );
								// The node owns the item now, so a later failure must not release it.
								shell = null;
								new_nodes ??= new( compare );
								new_nodes.Add( node );
							}
							catch
							{
								Function.SafeRelease( ref shell );
							}
						}
						else
						{
							State.Value = ExpandState.Collapsed;
						}
					}
				}
			}
			if( new_nodes != null )
			{
				AddNodeRange( new_nodes );
			}
		}
		
		public bool RemoveItemsAndNodes( bool recursion, params IItem[] items )
		{
			TreeNodeModel node;
			bool ret = false;
			// Without subnodes there are no rows to remove, so only the registered paths are
			// dropped.
			if( SubNode == null )
			{
				if( Items != null )
				{
					foreach( var item in items )
					{
						Items.Remove( item.FullPath );
					}
				}
				TestSubDirectory();
				return false;
			}
			foreach( var sub in SubNode ){ sub.Flag = true; }
			foreach( var item in items )
			{
				Items?.Remove( item.FullPath );
				if( item.Kind == NodeKinds.Virtual )
				{
					node = SubNode.OfType<VirtualNode>().FirstOrDefault( x => x.FullPath == item.FullPath );
				}
				else
				{
					// A real node matches only when the item's tree parent path equals this
					// TreePath, so the same file under another virtual folder stays there.
					node = SubNode.OfType<RealNode>().FirstOrDefault( x => Function.GetDirectoryName( item.TreePath ) == TreePath && x.FullPath == item.FullPath );
				}
				if( node != null )
				{
					if( State.Value == ExpandState.Expanded )
					{
						// The collapse runs synchronously through Result so the child's rows leave
						// master before its own row; it yields true when a removed row was
						// selected.
						if( node.State.Value == ExpandState.Expanded && node is VirtualNode )
						{
							ret |= node.SetState( ExpandState.Collapsed ).Result;
						}
						lock( master )
						{
							ret |= RemoveNode( node, false );
						}
					}
					else
					{
						// A node that is not shown in master is queued for later disposal instead
						// of being removed from the view.
						Function.AddDisposable( node );
					}
					SubNode.Remove( node );
				}
			}
			if( SubNode.Any() )
			{
				if( recursion )
				{
					foreach( var sub in SubNode.OfType<VirtualNode>() )
					{
						ret |= sub.RemoveItemsAndNodes( recursion, items );
					}
				}
			}
			TestSubDirectory();
			return ret;
		}

		public void Rename( TreeNodeModel parent, string dst_name )
		{
			Parent = parent;
			FullName = dst_name;
			DispName = "<" + dst_name + ">";
			if( string.IsNullOrEmpty( Parent.FullPath ) )
			{
				FullPath = DispName;
			}
			else
			{
				FullPath = Parent.FullPath + '\\' + DispName;
			}
			UpdateTreePath();
			TreeNodeModel.Font.Size.ForceNotify();
		}

		public void RenameRegisteredItem( IItem target, string dst_path )
		{
			// Removing the last path can make this node a Leaf, and re-registering can make it
			// Collapsed, so an expanded node is expanded again afterwards.
			var old = State.Value;
			if( Items != null && Items.Contains( target.FullPath ) )
			{
				RemoveItemsAndNodes( false, target );
				RegisterRealItems( dst_path );
			}
			if( SubNode != null )
			{
				foreach( var node in SubNode.OfType<VirtualNode>() )
				{
					node.RenameRegisteredItem( target, dst_path );
				}
			}
			if( old == ExpandState.Expanded && State.Value != ExpandState.Expanded )
			{
				_ = SetState( ExpandState.Expanded );
			}
		}

		public void Save( BinaryWriter writer, bool head )
		{
			// The head call writes only the contents. Each registered path is written as indent 0
			// plus the path, which Load reads back as an item of the enclosing node.
			if( !head )
			{
				writer.Write( IndentCount );
				writer.Write( FullName );
			}
			if( Items != null )
			{
				foreach( var path in Items )
				{
					writer.Write( 0 );
					writer.Write( path );
				}
			}
			if( SubNode != null )
			{
				foreach( var node in SubNode.OfType<VirtualNode>() )
				{
					node.Save( writer, false );
				}
			}
		}

		void SearchSubDirectory()
		{
			IShellItem2 shell = null;
			TreeNodeModel item;
			SortedSet<TreeNodeModel> new_nodes = null;
			if( Items == null ){ return; }
			foreach( var path in Items )
			{
				if( Directory.Exists( path ) || ArchiveLib.IsArchive( path ) )
				{
					try
					{
						shell = Win32API.SHCreateItemFromParsingName( path, IntPtr.Zero, Guids.IID_IShellItem2 ) as IShellItem2;
						if( shell == null ){ continue; }
						item = new RealNode( this, shell );
						// The node owns the item now, so a later failure must not release it.
						shell = null;
						new_nodes ??= new( compare );
						new_nodes.Add( item );
					}
					catch
					{
						Function.SafeRelease( ref shell );
					}
				}
			}
			AddNodeRange( new_nodes );
		}

		public override async ValueTask<bool> SetState( ExpandState how )
		{
			bool ret = false;
			if( how == ExpandState.Expanded )
			{
				SearchSubDirectory();
				if( SubNode == null )
				{
					State.Value = ExpandState.Leaf;
				}
				else
				{
					lock( master )
					{
						// Children go right after this node in SubNode's sorted order, each one
						// index further on, so the flat list reads as the tree.
						var index = master.IndexOf( this );
						foreach( var node in SubNode )
						{
							master.Insert( ++index, node );
						}
					}
					State.Value = ExpandState.Expanded;
				}
			}
			else
			{
				// Expanded virtual children collapse first, so each of them drops its own RealNode
				// children and resets its State.
				foreach( var child in SubNode.OfType<VirtualNode>().Where( x => x.State.Value == ExpandState.Expanded ) )
				{
					ret |= await child.SetState( ExpandState.Collapsed );
				}
				lock( master )
				{
					var index = master.IndexOf( this ) + 1;
					// Each following row with a larger IndentCount belongs to this subtree; ret
					// becomes true if any removed row was selected.
					while( index < master.Count && IndentCount < master[index].IndentCount )
					{
						ret |= master[index].IsSelected.Value;
						if( master[index] is RealNode )
						{
							Function.AddDisposable( master[index] );
						}
						master.RemoveAt( index );
					}
				}
				// Virtual children stay in SubNode; real ones are dropped and recreated from Items
				// on the next expansion.
				SubNode.RemoveWhere( x => x is RealNode );
				State.Value = ExpandState.Collapsed;
				TestSubDirectory();
			}
			return ret;
		}

		void TestSubDirectory()
		{
			// Empty collections become null. The node turns into a Leaf when it has no subnodes
			// and no registered path is a directory or archive; this method never sets it back to
			// Collapsed.
			if( SubNode?.Any() == false )
			{
				SubNode = null;
			}
			if( Items?.Any() == false )
			{
				Items = null;
			}
			if( SubNode == null )
			{
				if( Items == null || !Items.Any( x => Directory.Exists( x ) || ArchiveLib.IsArchive( x ) ) )
				{
					State.Value = ExpandState.Leaf;
				}
			}
		}

		public bool UpdateDrives()
		{
			string path;
			IShellItem2 computer = null;
			IEnumShellItems enum_items = null;
			SortedSet<TreeNodeModel> add_nodes = null;
			uint fetched = 0;
			var ret = false;
			Setting.IncrementDisable();
			try
			{
				// Non-drive children are marked to keep. Drives start unmarked and are marked only
				// if the enumeration still finds them, so drives that have vanished get removed.
				foreach( var node in SubNode ){ node.Flag = node.Kind != NodeKinds.Drive; }
				computer = Win32API.SHGetKnownFolderItem( Guids.FOLDERID_ComputerFolder, 0, IntPtr.Zero, Guids.IID_IShellItem2 ) as IShellItem2;
				{
					enum_items = computer.BindToHandler( IntPtr.Zero, Guids.BHID_StorageEnum, Guids.IID_IEnumShellItems ) as IEnumShellItems;
					while( enum_items.Next( 1, out var item, ref fetched ) == (int)HResult.S_OK )
					{
						if( item.GetAttributes( SFGAOF.FILESYSTEM ) == 0 )
						{
							Function.SafeRelease( ref item );
							continue;
						}
						path = item.GetDisplayName( SIGDN.DESKTOPABSOLUTEPARSING );
						var info = new System.IO.DriveInfo( path );
						if( info.IsReady == false )
						{
							Function.SafeRelease( ref item );
							continue;
						}
						// A drive's parsing name such as C:\ is cut to C: to match the FullName of
						// the existing drive nodes.
						path = path.Substring( 0, 2 );
						var drive = SubNode.FirstOrDefault( x => x.FullName == path );
						if( drive != null )
						{
							drive.Flag = true;
							Function.SafeRelease( ref item );
							continue;
						}
						try
						{
							add_nodes ??= new( compare );
							add_nodes.Add( new RealNode( this, item ) );
						}
						catch
						{
							Function.SafeRelease( ref item );
							continue;
						}
					}
					if( Setting.TreeOption.Exclude.Value != ExcludeType.除外しない )
					{
						foreach( var ex in Setting.TreeOption.ExcludeList )
						{
							// ExcludeType.ブラックリスト entries whose Setting is on, and
							// ExcludeType.ホワイトリスト entries whose Setting is off, hide the drive
							// whose FullPath equals Header. An existing node is unmarked, and a
							// pending new node is disposed.
							if( ( Setting.TreeOption.Exclude.Value == ExcludeType.ブラックリスト && ex.Setting.Value ) || ( Setting.TreeOption.Exclude.Value == ExcludeType.ホワイトリスト && !ex.Setting.Value ) )
							{
								var node = SubNode.FirstOrDefault( x => x.Kind == NodeKinds.Drive && x.FullPath == ex.Header );
								if( node != null )
								{
									node.Flag = false;
								}
								if( add_nodes != null )
								{
									node = add_nodes.FirstOrDefault( x => x.Kind == NodeKinds.Drive && x.FullPath == ex.Header );
									if( node != null )
									{
										add_nodes.Remove( node );
										node.Dispose();
									}
								}
							}
						}
					}
					ret |= RemoveNode( SubNode.Where( x => !x.Flag ).ToArray() );
					SubNode.RemoveWhere( x => !x.Flag );
					if( add_nodes != null )
					{
						AddNodeRange( add_nodes );
					}
				}
			}
			catch( Exception e )
			{
				Function.DisplayException( "ドライブ更新中にエラーが発生しました。", e );
			}
			// These calls run after the catch, so the items are released and DecrementDisable
			// balances IncrementDisable even after an exception is shown.
			Function.SafeRelease( ref enum_items );
			Function.SafeRelease( ref computer );
			Setting.DecrementDisable();
			return ret;
		}

		protected override void Clearance( bool disposing )
		{
			base.Clearance( disposing );
			if( disposing && SubNode != null && State.Value != ExpandState.Expanded )
			{
				foreach( var sub in SubNode ){ sub.Dispose(); }
			}
		}
	}
}
