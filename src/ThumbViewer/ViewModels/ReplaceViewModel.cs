using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using Common;
using Reactive.Bindings;
using ThumbViewer.Models;
using Win32;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// Batch rename. The inputs are those of a table-output column: the target part, the case
	/// treatment, the extraction regex and the replace pattern with its tags and serial numbers,
	/// which makes each item's new name. The names are shown for confirmation before any rename.
	/// </summary>
	class ReplaceViewModel : DisposableBase, IOperate
	{
		public event Action ExecuteRequest = () => { };

		public OperateKind Kind { get; } = OperateKind.一括リネーム;

		/// <summary>
		/// Its output pattern is the replace pattern.
		/// </summary>
		public TableOutputModel Pattern { get; } = new TableOutputModel();

		public ObservableCollection<ReplaceItem> ReplaceList { get; } = new ObservableCollection<ReplaceItem>();

		public ReactivePropertySlim<bool> ConfirmShow { get; } = new ReactivePropertySlim<bool>(false);

		/// <summary>
		/// Empty while every new name is valid; the confirm command needs it empty.
		/// </summary>
		public ReactivePropertySlim<string> ErrorMessage { get; } = new ReactivePropertySlim<string>(string.Empty);

		public ReactiveCommand ExecuteCommand { get; } = new ReactiveCommand();
		public ReactiveCommand ConfirmCommand { get; }
		public ReactiveCommand ConfirmCancelCommand { get; } = new ReactiveCommand();

		public ReplaceViewModel()
		{
			Pattern.Header.Value = Kind.ToString();
			Pattern.Target.Value = (TargetParts)Setting.User.Replace_Target;
			Pattern.Treat.Value = (CaseTreats)Setting.User.Replace_Treat;
			Pattern.ExtractPattern.Value = Setting.User.Replace_ExtractPattern;
			Pattern.OutputPattern.Value = Setting.User.Replace_ReplacePattern;

			ExecuteCommand.Subscribe(() => ExecuteRequest());
			ConfirmCommand = ErrorMessage.Select(string.IsNullOrEmpty).ToReactiveCommand();
			ConfirmCommand.Subscribe(Confirm);
			ConfirmCancelCommand.Subscribe(() => ConfirmShow.Value = false);
		}

		public void MakePreview(IEnumerable<ItemModel> items)
		{
			var list = items.ToList();
			var names = Pattern.Execute(list);
			// A bad extraction pattern has been reported already.
			if (names == null) return;

			ReplaceList.Clear();
			for (int i = 0; i < list.Count; i++)
			{
				ReplaceList.Add(new ReplaceItem { IsOdd = (i % 2) != 0, Folder = list[i].DirPath, DstName = names[i], Item = list[i] });
			}
			ErrorMessage.Value = Check();
			ConfirmShow.Value = true;
		}

		/// <summary>
		/// Rows whose name stays, or becomes empty, are left as they are.
		/// </summary>
		private ReplaceItem[] Renamed => ReplaceList.Where(x => !string.IsNullOrEmpty(x.DstName) && x.DstName != x.Item.FullName).ToArray();

		/// <summary>
		/// Invalid characters, and a new name that another new name or a file that keeps its name
		/// already holds in the same folder.
		/// </summary>
		private string Check()
		{
			var renamed = Renamed;
			foreach (var row in renamed)
			{
				char c = Path.GetInvalidFileNameChars().FirstOrDefault(x => row.DstName.Contains(x));
				if (c != '\0')
				{
					return $"ファイル名に使用できない文字'{ c }'が含まれています。\n{ row.DstName }";
				}
			}
			foreach (var row in renamed)
			{
				var dst_path = Path.Combine(Path.GetDirectoryName(row.Item.FullPath), row.DstName);
				bool clash = renamed.Any(x => x != row && string.Equals(Path.Combine(Path.GetDirectoryName(x.Item.FullPath), x.DstName), dst_path, StringComparison.OrdinalIgnoreCase))
					|| ((File.Exists(dst_path) || Directory.Exists(dst_path))
						&& !renamed.Any(x => string.Equals(x.Item.FullPath, dst_path, StringComparison.OrdinalIgnoreCase)));
				if (clash)
				{
					return $"ファイル名が重複しています。\n{ row.DstName }";
				}
			}
			return string.Empty;
		}

		private void Confirm()
		{
			var renamed = Renamed;
			if (renamed.Any() && ContextMenuManager.ExecRename(renamed.Select(x => (x.Item.Shell, x.DstName)).ToArray()))
			{
				foreach (var row in renamed)
				{
					TabViewModel.NotifyRenamed(row.Item, Path.Combine(Path.GetDirectoryName(row.Item.FullPath), row.DstName));
				}
			}
			ConfirmShow.Value = false;
		}

		protected override void Clearance(bool disposing)
		{
			if (disposing)
			{
				Setting.User.Replace_Target = (int)Pattern.Target.Value;
				Setting.User.Replace_Treat = (int)Pattern.Treat.Value;
				Setting.User.Replace_ExtractPattern = Pattern.ExtractPattern.Value;
				Setting.User.Replace_ReplacePattern = Pattern.OutputPattern.Value;
			}
		}
	}
}
