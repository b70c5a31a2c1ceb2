/*
 * Backs a rename dialog for one item. It shows the item's current directory, name and extension,
 * checks the proposed name and extension as they change, and enables the commands only when a
 * directory is set. Execute raises ExecuteRequest so that a subscriber can perform the rename,
 * then drops any temporary target and pushes the used values into most-recent-first histories
 * capped at ten. SetTargetTemporary previews another item without losing the target snapshot kept
 * by SetTarget. Histories and the last entered values go to user settings on dispose.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using Common;
using ThumbViewer.Models;
using Reactive.Bindings;


namespace ThumbViewer.ViewModels
{
	class RenameViewModel : MemoryManager<(string Name, string Ext, bool Modify_Ext)>, IOperate
	{
		public event Action ExecuteRequest = ( () => { } );

		private bool use_temporary;
		/// <summary>
		/// Snapshot of the target from SetTarget, kept so that ReleaseTemporary can restore the
		/// displayed fields after a temporary preview.
		/// </summary>
		private (bool Is_Folder, string Dir, string Name, string Ext, IItem Item) actual;
		private IItem temporary;

		public OperateKind Kind { get; }

		/// <summary>
		/// While a temporary target is active this returns it; otherwise it returns the SetTarget
		/// item, which is null after SetTarget(null).
		/// </summary>
		public IItem Target {
			get {
				if (!use_temporary)
				{
					return actual.Item;
				}
				return temporary;
			}
		}

		public ReactivePropertySlim<string> CurDir { get; } = new ReactivePropertySlim<string>();
		public ReactivePropertySlim<string> CurName { get; } = new ReactivePropertySlim<string>();
		public ReactivePropertySlim<string> CurExt { get; } = new ReactivePropertySlim<string>();

		public ReactivePropertySlim<string> NextName { get; } = new ReactivePropertySlim<string>(Setting.User.Rename_Name);
		public ReactivePropertySlim<string> NextExt { get; } = new ReactivePropertySlim<string>(Setting.User.Rename_Ext);

		public ObservableCollection<string> NameHistory { get; } = new ObservableCollection<string>();
		public ObservableCollection<string> ExtHistory { get; } = new ObservableCollection<string>();

		public ReactivePropertySlim<bool> IsFolder { get; } = new ReactivePropertySlim<bool>();
		public ReactivePropertySlim<bool> ExtModify { get; } = new ReactivePropertySlim<bool>(Setting.User.Rename_ModExt);

		public ReadOnlyReactivePropertySlim<string> ErrorMessage { get; }

		public ReadOnlyReactivePropertySlim<bool> ExtEnabled { get; }

		public ReactiveCommand CopyCommand { get; }
		public ReactiveCommand ClearCommand { get; } = new ReactiveCommand();
		public ReactiveCommand ExecuteCommand { get; }
		public ReactiveCommand CorrectEncodeCommand { get; }

		private Regex encode_regex = new Regex("%([0-9A-F]{2})", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		public RenameViewModel() : base("Setting\\Rename")
		{
			// A folder never gets an editable extension; a file gets one only while ExtModify is
			// on.
			ExtEnabled = IsFolder
				.CombineLatest(ExtModify, ( b1, b2 ) => !b1 && b2)
				.ToReadOnlyReactivePropertySlim();

			ClearCommand.Subscribe(Clear);

			// An empty string means valid. The name is checked first and the extension only while
			// it is editable. FirstOrDefault yields '\0' when nothing matches, and the reported
			// character is the first one in GetInvalidFileNameChars order that occurs in the text.
			ErrorMessage = NextName
				.CombineLatest(NextExt, ExtEnabled, ( n, e, b ) =>
				{
					char c = System.IO.Path.GetInvalidFileNameChars().FirstOrDefault(x => n.Contains(x));
					if (c != '\0')
					{
						return $"ファイル名に使用できない文字'{ c }'が含まれています。";
					}
					else if (b)
					{
						c = System.IO.Path.GetInvalidFileNameChars().FirstOrDefault(x => e.Contains(x));
						if (c != '\0')
						{
							return $"拡張子に使用できない文字'{ c }'が含まれています。";
						}
					}
					return string.Empty;
				})
				.ToReadOnlyReactivePropertySlim();

			// Executing needs both a current directory and no validation message.
			ExecuteCommand = CurDir
				.CombineLatest(ErrorMessage, ( s, e ) => !string.IsNullOrEmpty(s) && string.IsNullOrEmpty(e))
				.ToReactiveCommand();

			ExecuteCommand.Subscribe(Execute);

			CorrectEncodeCommand = CurDir
				.Select(x => !string.IsNullOrEmpty(x))
				.ToReactiveCommand();

			CorrectEncodeCommand.Subscribe(CorrectEncode);

			CopyCommand = CurDir
				.Select(x => !string.IsNullOrEmpty(x))
				.ToReactiveCommand();

			CopyCommand.Subscribe(Copy);

			SaveMemoryCommand.Subscribe(() => SaveMemory((NextName.Value, NextExt.Value, ExtModify.Value)));

			// When extension editing turns off, NextExt snaps back to the current extension so
			// that the rename keeps it.
			ExtEnabled.PropertyChanged += ExtEnabledChanged;

			// The keys are the class name plus a suffix, the same keys that Clearance stores
			// under.
			if (Setting.User.TryLoadArray(GetType().Name + "_Name", out string[] name_array))
			{
				foreach (var str in name_array) { NameHistory.Add(str); }
			}
			if (Setting.User.TryLoadArray(GetType().Name + "_Ext", out string[] ext_array))
			{
				foreach (var str in ext_array) { ExtHistory.Add(str); }
			}
		}

		private void Clear()
		{
			NextName.Value = string.Empty;
			// With ExtModify off, NextExt mirrors the current extension and is left alone.
			if (ExtModify.Value)
			{
				NextExt.Value = string.Empty;
			}
		}

		protected override void CallMemory()
		{
			// Item2 is the (name, ext, flag) tuple that SaveMemory stored.
			MemoryName.Value = SelectedMemory.Value.Item1;
			( NextName.Value, NextExt.Value, ExtModify.Value ) = SelectedMemory.Value.Item2;

			// A recalled extension is replaced by the current one when the extension cannot be
			// edited.
			if (!ExtEnabled.Value)
			{
				NextExt.Value = CurExt.Value;
			}
		}

		private void CorrectEncode()
		{
			// Decodes percent escapes in the current name, e.g. "a%20b" becomes "a b".
			NextName.Value = Uri.UnescapeDataString(this.CurName.Value);
		}

		public static string CorrectEvaluator(Match match)
		{
			byte byteValue = byte.Parse(match.Groups[ 1 ].Value, System.Globalization.NumberStyles.HexNumber);
			return $"{ Convert.ToChar(byteValue) }";
		}

		private void Copy()
		{
			// A name that begins with an invalid file-name character loses its first and last
			// characters, e.g. "<x>" becomes "x".
			if (!string.IsNullOrEmpty(CurName.Value) && Path.GetInvalidFileNameChars().Contains(CurName.Value[ 0 ]))
			{
				NextName.Value = CurName.Value.Substring(1, CurName.Value.Length - 2);
			}
			else
			{
				NextName.Value = CurName.Value;
			}
			NextExt.Value = CurExt.Value;
		}

		private void Execute()
		{
			// Subscribers run while any temporary target is still active, so they see it through
			// Target; only afterwards is the snapshot restored.
			this.ExecuteRequest();
			ReleaseTemporary();

			// The history is kept most recent first. A new name is inserted at the front, an
			// existing one is moved there, and index 0 stays put. An eleventh entry drops the
			// oldest.
			int index = NameHistory.IndexOf(NextName.Value);
			if (index < 0)
			{
				NameHistory.Insert(0, NextName.Value);
			}
			else if (1 <= index)
			{
				NameHistory.Move(index, 0);
			}
			if (10 < NameHistory.Count)
			{
				NameHistory.RemoveAt(NameHistory.Count - 1);
			}

			// Only an editable, non-empty extension enters the history.
			if (ExtEnabled.Value && !string.IsNullOrEmpty(NextExt.Value))
			{
				index = ExtHistory.IndexOf(NextExt.Value);
				if (index < 0)
				{
					ExtHistory.Insert(0, NextExt.Value);
				}
				else if (1 <= index)
				{
					ExtHistory.Move(index, 0);
				}
				if (10 < ExtHistory.Count)
				{
					ExtHistory.RemoveAt(ExtHistory.Count - 1);
				}
			}
		}

		private void ExtEnabledChanged(object sender, PropertyChangedEventArgs e)
		{
			if (!ExtEnabled.Value)
			{
				NextExt.Value = CurExt.Value;
			}
		}

		public void SetTarget(IItem item, bool is_folder)
		{
			// A permanent target replaces any temporary preview.
			use_temporary = false;
			temporary = null;

			if (item == null)
			{
				CurDir.Value = CurName.Value = CurExt.Value = string.Empty;
				IsFolder.Value = false;
			}
			else
			{
				IsFolder.Value = is_folder;
				// A folder's full last segment becomes its name, so a folder named "a.b" keeps the
				// dot.
				CurDir.Value = Function.GetDirectoryName(item.FullPath);
				if (IsFolder.Value)
				{
					CurName.Value = Function.GetFileName(item.FullPath);
					CurExt.Value = string.Empty;
				}
				else
				{
					CurName.Value = System.IO.Path.GetFileNameWithoutExtension(item.FullPath);
					var ext = System.IO.Path.GetExtension(item.FullPath);
					// GetExtension includes the leading dot, which is stripped: "photo.jpg" gives
					// "jpg".
					CurExt.Value = string.IsNullOrEmpty(ext) ? string.Empty : ext.Substring(1);
				}
			}

			actual = ( IsFolder.Value, CurDir.Value, CurName.Value, CurExt.Value, item );
			if (!ExtModify.Value)
			{
				NextExt.Value = CurExt.Value;
			}
		}

		public void SetTargetTemporary(IItem item, bool is_folder)
		{
			// A null item leaves the current target shown unchanged.
			if (item == null)
			{
				return;
			}

			IsFolder.Value = is_folder;
			CurDir.Value = Function.GetDirectoryName(item.FullPath);
			if (IsFolder.Value)
			{
				CurName.Value = Function.GetFileName(item.FullPath);
				CurExt.Value = string.Empty;
			}
			else
			{
				CurName.Value = System.IO.Path.GetFileNameWithoutExtension(item.FullPath);
				var ext = System.IO.Path.GetExtension(item.FullPath);
				CurExt.Value = string.IsNullOrEmpty(ext) ? string.Empty : ext.Substring(1);
			}
			// The actual field is left untouched so that the earlier target can be restored.
			use_temporary = true;
			temporary = item;
			if (!ExtModify.Value)
			{
				NextExt.Value = CurExt.Value;
			}
		}

		public void ReleaseTemporary()
		{
			// When no temporary target is active, the fields are left as they are.
			if (use_temporary)
			{
				use_temporary = false;
				temporary = null;
				( IsFolder.Value, CurDir.Value, CurName.Value, CurExt.Value, _ ) = actual;
			}
		}

		protected override void Clearance(bool disposing)
		{
			// Settings are written only on an explicit dispose.
			if (disposing)
			{
				Setting.User.StoreArray(GetType().Name + "_Name", NameHistory.ToArray());
				Setting.User.StoreArray(GetType().Name + "_Ext", ExtHistory.ToArray());

				Setting.User.Rename_Name = NextName.Value;
				Setting.User.Rename_Ext = NextExt.Value;
				Setting.User.Rename_ModExt = ExtModify.Value;
			}
		}
	}
}
