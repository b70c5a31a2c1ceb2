/*
 * Abstract base for the rows of a tree view. All nodes of one tree share a flat
 * ObservableCollection master, which holds the visible rows in display order, and a comparer; both
 * are copied from the parent in the constructor. SubNode holds the children sorted by that
 * comparer whether or not they are shown, and an expanded node's visible descendants follow it in
 * master with greater IndentCount. AddNodeRange and RemoveNode edit master under lock(master) to
 * keep this layout, and ResetMaster rebuilds it from scratch.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Media.Imaging;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Models
{
	abstract class TreeNodeModel : Common.DisposableBase, IItem
	{
		public static FontModel Font => Setting.FontOption[FontKind.ツリービュー];
		protected ObservableCollection<TreeNodeModel> master;
		protected TreeNodeModelComparer compare;

		public Win32.IShellItem2 Shell { get; set; } = null;
		public int IndentCount { get; protected set; }
		public ReadOnlyReactivePropertySlim<int> Indent { get; protected set; }
		public NodeKinds Kind { get; set; } = NodeKinds.Normal;
		public ReactivePropertySlim<bool> IsSelected { get; } = new ReactivePropertySlim<bool>(false);
		public ReactivePropertySlim<ExpandState> State { get; } = new ReactivePropertySlim<ExpandState>(ExpandState.Leaf);
		public ReadOnlyReactivePropertySlim<string> StateMark { get; }
		public TreeNodeModel Parent { get; protected set; }
		public bool IsCompress { get; protected set; } = false;
		public string ArchiveRoot { get; protected set; } = null;
		public string FullPath { get; protected set; }
		public string TreePath { get; protected set; }
		public string FullName { get; protected set; }
		public string DispName { get; protected set; }
		public BitmapSource Icon { get; protected set; }
		public long DateCreatedValue { get; protected set; }
		public long DateModifiedValue { get; protected set; }
		public SortedSet<TreeNodeModel> SubNode { get; protected set; }
		/// <summary>
		/// Scratch mark used during a refresh to tell kept children from vanished ones.
		/// </summary>
		public bool Flag { get; set; }
		public abstract System.Threading.Tasks.ValueTask<bool> SetState(ExpandState how);

		static string collapse_mark = "▷";
		static string expand_mark = "◢";

		protected TreeNodeModel(TreeNodeModel parent_)
		{
			Parent = parent_;
			master = Parent?.master;
			compare = Parent?.compare;
			// Collapsed maps to "▷", Leaf to an empty string, and Expanded or any other state to
			// "◢".
			StateMark = State.Select(x => x switch {
				ExpandState.Collapsed => collapse_mark,
				ExpandState.Leaf => string.Empty,
				_ => expand_mark
				}).ToReadOnlyReactivePropertySlim();
			IndentCount = (Parent == null) ? 0 : Parent.IndentCount + 1;
			// Indent in pixels is the font size times the depth plus 5; for example, size 12 at
			// depth 2 gives 29. It is recomputed whenever the font size changes.
			Indent = Font.Size.Select(x => x * IndentCount + 5).ToReadOnlyReactivePropertySlim();
		}

		public void AddNode(TreeNodeModel node)
		{
			if (node == null) return;
			AddNodeRange(new SortedSet<TreeNodeModel>(compare) { node });
		}

		/// <summary>
		/// When this node is expanded, each new node is placed at its sorted position among the
		/// visible rows; otherwise only the mark changes to Collapsed.
		/// </summary>
		protected void AddNodeRange(SortedSet<TreeNodeModel> node_list)
		{
			if (node_list == null) return;

			// 展開状態のリスト内にノードを登録
			if (State.Value == ExpandState.Expanded) {
				lock (master) {
					var idx = master.IndexOf(this) + 1;// 子に挿入する
					foreach (var node in node_list) {
						// Skips rows deeper than this node that are either deeper descendants or
						// direct children sorting before the new node; for example, with this node
						// at depth 1 and rows A(2), A1(3), C(2), inserting B skips A and A1 and
						// stops before C. Because the input is sorted, idx carries over to the
						// next node.
						for(; idx < master.Count && (IndentCount<master[idx].IndentCount && (master[idx].IndentCount != IndentCount+1 || compare.Compare(master[idx], node) < 0)); idx++) ;
						master.Insert(idx, node);
						idx++;
					}
				}
			} else {
				State.Value = ExpandState.Collapsed;
			}

			// An empty SubNode takes the passed set itself as its children.
			if (SubNode == null) SubNode = node_list;
			else SubNode.UnionWith(node_list);
		}
		public bool RemoveNode(Win32.IShellItem2 shell)
		{
			// Finds the child whose shell item compares equal (result 0) to the given one.
			var removeTarget = SubNode.OfType<RealNode>().FirstOrDefault(x => shell.Compare(x.Shell, 0U) == 0);
			if (removeTarget == null) return false;
			SubNode.Remove(removeTarget);
			lock (master) {
				return RemoveNode(removeTarget, false);
			}
		}
		protected bool RemoveNode(TreeNodeModel[] nodes)
		{
			var res = false;
			lock (master) {
				foreach (var child in nodes) {
					res |= RemoveNode(child, false);
				}
			}
			return res;
		}

		/// <summary>
		/// Removes the node together with the contiguous run of deeper rows after it; for example,
		/// in X(1), X1(2), X2(3), Y(1), removing X gives len 3. With skip_self, only that run is
		/// removed. Removed nodes are passed to AddDisposable, and the result tells whether any
		/// removed row was selected.
		/// </summary>
		protected bool RemoveNode(TreeNodeModel node, bool skip_self)
		{
			var res = false;
			var indent = node.IndentCount;
			var idx = master.IndexOf(node);
			var len = 1;
			// A node that is not shown in master is neither removed nor disposed here.
			if (idx < 0) return false;
			while (idx + len < master.Count && indent < master[idx + len].IndentCount) len++;
			if (skip_self) {
				idx++;
				len--;
			}
			for (int i = 0; i < len; i++) {
				node = master[idx];
				master.RemoveAt(idx);
				res |= node.IsSelected.Value;
				Common.Function.AddDisposable(node);
			}
			return res;
		}

		/// <summary>
		/// Adds nodes to master depth-first by appending, so it must run on an emptied master.
		/// Only children of expanded nodes are shown; collapsed ones are re-sorted but not added.
		/// </summary>
		private void ReorderNode(TreeNodeModelComparer compare_)
		{
			compare = compare_;
			if (SubNode == null) return;
			var tmp = new SortedSet<TreeNodeModel>(compare);
			foreach (var x in SubNode) tmp.Add(x);
			SubNode = tmp;
			foreach (var node in SubNode) {
				if (State.Value == ExpandState.Expanded) master.Add(node);
				node.ReorderNode(compare);
			}
		}
		public void ResetMaster(TreeNodeModelComparer compare_ = null)
		{
			if (compare_ != null) compare = compare_;
			// Clears the visible rows and then re-sorts and re-adds them recursively through
			// ReorderNode.
			master.Clear();
			ReorderNode(compare);
		}

		// ツリーパスの更新
		protected void UpdateTreePath()
		{
			// Recomputes TreePath and depth for this node and then recursively for every
			// descendant; Virtual nodes also rebuild FullPath from the parent's path.
			if (Parent == null) TreePath = string.Empty;
			else {
				// 自身のパスと名前を更新する
				switch (Kind) {
					case NodeKinds.Drive:
						TreePath = FullPath;
						break;
					case NodeKinds.Normal:
						if (string.IsNullOrEmpty(Parent.TreePath)) TreePath = FullName;       // ルートノードの場合
						else if (Parent.Kind == NodeKinds.Virtual
						  || Parent.FullPath != Parent.TreePath) TreePath = Parent.TreePath + "\\" + FullName;  // 親が実ディレクトリではないか、親ディレクトリと表示パスが違っていたとき
						else TreePath = FullPath;
						break;
					case NodeKinds.Virtual:
						if (string.IsNullOrEmpty(Parent.FullPath))
							FullPath = TreePath = DispName;
						else
							FullPath = TreePath = Parent.FullPath + "\\" + DispName;
						break;
				}
			}
			IndentCount = Parent.IndentCount + 1;
			if (SubNode != null) foreach (var a in SubNode) a.UpdateTreePath();
		}

		protected void NotifySelChanged()
		{
			SelChanged(this);
		}

		/// <summary>
		/// The default no-op handler lets SelChanged be invoked without a null check.
		/// </summary>
		public static event Action<TreeNodeModel> SelChanged = b => { };

		protected override void Clearance(bool disposing)
		{
			if (disposing) {
				// Disposes the reactive projections built in the constructor.
				Indent.Dispose();
				StateMark.Dispose();
			}
		}
	}
}
