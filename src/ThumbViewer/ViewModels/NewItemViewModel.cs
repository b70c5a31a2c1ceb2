using System;
using Common;
using System.Reactive.Linq;
using Reactive.Bindings;
using ThumbViewer.Models;
using Win32;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// The new item page. It follows the tab's folder; the context menu's 新規作成 on a folder sets a
	/// temporary target until the page is left or the item is made.
	/// </summary>
	class NewItemViewModel : DisposableBase, IOperate
	{
		public event Action ExecuteRequest = () => { };

		public OperateKind Kind { get; } = OperateKind.新規作成;

		public ReactivePropertySlim<string> Name { get; } = new ReactivePropertySlim<string>(Setting.User.NewItem_Name);

		/// <summary>
		/// NewItem_Kind 0 is a folder, 1 a file.
		/// </summary>
		public bool IsFolder { get; set; } = Setting.User.NewItem_Kind == 0;

		/// <summary>
		/// The shell item of the real folder to create in; null in a virtual folder, where a
		/// virtual folder is made under ParentPath instead.
		/// </summary>
		public IShellItem2 Destination
		{
			get
			{
				var target = use_temporary ? temporary : actual;
				return (target == null || target.Kind == NodeKinds.Virtual) ? null : target.Shell;
			}
		}

		/// <summary>
		/// The tree path of the folder to create in.
		/// </summary>
		public ReactivePropertySlim<string> ParentPath { get; } = new ReactivePropertySlim<string>();

		public ReactiveCommand ExecuteCommand { get; }

		private IItem actual;
		private IItem temporary;
		private bool use_temporary;

		public NewItemViewModel()
		{
			ExecuteCommand = ParentPath.Select(x => !string.IsNullOrEmpty(x)).ToReactiveCommand();
			ExecuteCommand.Subscribe(Execute);
		}

		public void SetCurrentNode(TreeNodeModel node)
		{
			actual = node;
			if (!use_temporary)
			{
				ParentPath.Value = node?.TreePath;
			}
		}

		public void SetCurrentNodeTemporary(IItem target)
		{
			if (target == null)
			{
				return;
			}
			temporary = target;
			use_temporary = true;
			ParentPath.Value = target.TreePath;
		}

		public void ReleaseTemporary()
		{
			if (use_temporary)
			{
				use_temporary = false;
				temporary = null;
				ParentPath.Value = actual?.TreePath;
			}
		}

		private void Execute()
		{
			// Handlers run before the temporary target is released, so they still see it.
			ExecuteRequest();
			ReleaseTemporary();
		}

		protected override void Clearance(bool disposing)
		{
			if (disposing)
			{
				Setting.User.NewItem_Name = Name.Value;
				Setting.User.NewItem_Kind = IsFolder ? 0 : 1;
			}
		}
	}
}
