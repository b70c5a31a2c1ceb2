using System;
using System.Linq;
using Common;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// Pattern select. The inputs are those of a table-output column: the target part, the case
	/// treatment, the extraction regex and the search pattern with its tags. The search text is
	/// what the pattern makes from the base file, and an item is selected when the pattern makes the
	/// same text from it.
	/// </summary>
	class SelectionViewModel : DisposableBase, IOperate
	{
		public event Action ExecuteRequest = () => { };

		public OperateKind Kind { get; } = OperateKind.パターン選択;

		/// <summary>
		/// Its output pattern is the search pattern.
		/// </summary>
		public TableOutputModel Pattern { get; } = new TableOutputModel();

		public ReactiveCommand ExecuteCommand { get; } = new ReactiveCommand();

		private ItemModel base_item;
		private string search_text;

		public SelectionViewModel()
		{
			Pattern.Header.Value = Kind.ToString();
			Pattern.Target.Value = (TargetParts)Setting.User.Selection_Target;
			Pattern.Treat.Value = (CaseTreats)Setting.User.Selection_Treat;
			Pattern.ExtractPattern.Value = Setting.User.Selection_ExtractPattern;
			Pattern.OutputPattern.Value = Setting.User.Selection_SearchPattern;

			// The page runs the selection with the last base file and the current inputs.
			ExecuteCommand.Subscribe(() =>
			{
				if (MakeSearchText()) ExecuteRequest();
			});
		}

		/// <summary>
		/// False when no search text can be made from the item; nothing is selected then.
		/// </summary>
		public bool SetBaseFile(ItemModel target)
		{
			base_item = target;
			return MakeSearchText();
		}

		public bool IsSelected(ItemModel item)
		{
			if (string.IsNullOrEmpty(search_text)) return false;
			var text = Pattern.Execute(new[] { item })?.FirstOrDefault();
			return string.Equals(text, search_text,
				Pattern.Treat.Value == CaseTreats.区別する ? StringComparison.Ordinal : StringComparison.OrdinalIgnoreCase);
		}

		private bool MakeSearchText()
		{
			search_text = base_item == null ? null : Pattern.Execute(new[] { base_item })?.FirstOrDefault();
			return !string.IsNullOrEmpty(search_text);
		}

		protected override void Clearance(bool disposing)
		{
			if (disposing)
			{
				Setting.User.Selection_Target = (int)Pattern.Target.Value;
				Setting.User.Selection_Treat = (int)Pattern.Treat.Value;
				Setting.User.Selection_ExtractPattern = Pattern.ExtractPattern.Value;
				Setting.User.Selection_SearchPattern = Pattern.OutputPattern.Value;
			}
		}
	}
}
