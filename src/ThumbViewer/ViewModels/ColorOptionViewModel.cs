/*
 * Holds an editable color scheme for the tree, list, thumbnail, toolbar and preview areas, with
 * each color kept in a ReactivePropertySlim<Color>. The public color properties are the only
 * public members not marked [JsonIgnore]. The two-argument constructor builds read-only brush
 * properties from most of those colors, keeps a default reference scheme and a startup one, and
 * then copies the startup colors in through Set. Reset and Restore copy a whole reference scheme
 * back, while the five restore commands ask for confirmation and copy only one area's colors from
 * the startup scheme. Any write to a color, whether by the user or by Set, flows straight on to
 * the brush built from it.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using Newtonsoft.Json;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// Two kinds of instance appear. One is built with the parameterless constructor and carries
	/// only the color properties. The other is built with the two-argument constructor and adds the
	/// derived brushes, the commands and the references it copies colors from.
	/// </summary>
	class ColorOptionViewModel : Common.DisposableBase
	{
		/// <summary>
		/// Reference scheme that Reset copies from. Set returns early on null, so with no default
		/// Reset changes nothing.
		/// </summary>
		[JsonIgnore]
		ColorOptionViewModel Default;
		/// <summary>
		/// Reference scheme copied in at construction and by Restore and the per-area restore
		/// commands. The per-area restore methods read it directly, with no null check, so it must
		/// be set before any restore command runs.
		/// </summary>
		[JsonIgnore]
		ColorOptionViewModel Startup;

		/// <summary>
		/// A lighter, partly transparent variant of ToolControlColor, recomputed whenever that
		/// color changes. It has no setter of its own and is not stored.
		/// </summary>
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<Color> ToolSubColor { get; }

		/// <summary>
		/// Each brush property holds a new SolidColorBrush made from the matching color property
		/// and is replaced on every change of that color. Being marked [JsonIgnore], only the
		/// colors themselves are stored.
		/// </summary>
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> TreeForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> TreeSelForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> TreeBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> TreeSelBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> TreeFocusBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListSelForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListEvenBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListOddBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListSelBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ListFocusBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbSelForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbImageBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbTextBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbSelImageBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbSelTextBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ThumbFocusBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ToolForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ToolBackBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ToolControlBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> ToolSubBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> DisplayForeBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> DisplayOutlineBrush { get; }
		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<SolidColorBrush> DisplayBackBrush { get; }

		/// <summary>
		/// Each command returns one area to the startup colors, but only after the user confirms.
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand TreeRestoreCommand { get; }
		[JsonIgnore]
		public ReactiveCommand ListRestoreCommand { get; }
		[JsonIgnore]
		public ReactiveCommand ThumbRestoreCommand { get; }
		[JsonIgnore]
		public ReactiveCommand ToolRestoreCommand { get; }
		[JsonIgnore]
		public ReactiveCommand DisplayRestoreCommand { get; }

		/// <summary>
		/// These initial values are what a parameterless instance carries. The two-argument
		/// constructor overwrites them with the startup scheme's values, so they only show through
		/// when startup is null.
		/// </summary>
		public ReactivePropertySlim<Color> TreeForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> TreeSelForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> TreeBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xEC, 0xEC, 0xF0), mode: ReactivePropertyMode.Default);
		/// <summary>
		/// An alpha of 0x80 makes this selection background half transparent, so whatever is drawn
		/// beneath it stays visible.
		/// </summary>
		public ReactivePropertySlim<Color> TreeSelBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0x80, 0x84, 0xA2, 0xD4), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> TreeFocusColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xff, 0x80, 0x80), mode: ReactivePropertyMode.Default);


		public ReactivePropertySlim<Color> ListForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ListSelForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ListEvenBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xF8, 0xF8, 0xFF), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ListOddBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0x40, 0xC6, 0xC6, 0xC2), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ListSelBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0x80, 0x84, 0xA2, 0xD4), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ListFocusColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xff, 0x80, 0x80), mode: ReactivePropertyMode.Default);

		public ReactivePropertySlim<Color> ThumbForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbSelForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x00, 0x00, 0x00), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbImageBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xD3, 0xD3, 0xD3), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbTextBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xF0, 0xF0, 0xF0), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbSelImageBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xD0, 0xD0, 0xD8), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbSelTextBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xAA, 0xB9, 0xD6), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ThumbFocusColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xff, 0x80, 0x80), mode: ReactivePropertyMode.Default);

		public ReactivePropertySlim<Color> ToolForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ToolBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xEA, 0xED, 0xF7), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> ToolControlColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x3C, 0xC8, 0x50), mode: ReactivePropertyMode.Default);

		public ReactivePropertySlim<Color> DisplayForeColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x20, 0x20, 0x20), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> DisplayOutlineColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0xE0, 0xE0, 0xE0), mode: ReactivePropertyMode.Default);
		public ReactivePropertySlim<Color> DisplayBackColor { get; } = new ReactivePropertySlim<Color>(Color.FromArgb(0xff, 0x00, 0x00, 0x00), mode: ReactivePropertyMode.Default);

		/// <summary>
		/// Leaves every brush, ToolSubColor, both commands' targets and both references null; only
		/// the color properties get values. That is still enough for a source passed to Set or used
		/// as Startup, because only color values are read from those.
		/// </summary>
		public ColorOptionViewModel()
		{
		}

		/// <summary>
		/// def and startup may be parameterless instances, since only their color properties are
		/// ever read.
		/// </summary>
		public ColorOptionViewModel(ColorOptionViewModel def, ColorOptionViewModel startup)
		{
			// Each channel moves a quarter of the way toward 255 via (3x + 255) >> 2. For the
			// initial green 0xC8 (200): 600 + 255 = 855, and 855 >> 2 = 213 (0xD5). The largest
			// input, 255, gives 1020 >> 2 = 255, so the result always fits a byte, and 0 gives 63.
			// Alpha is fixed at 0xAA whatever the source alpha is.
			ToolSubColor = ToolControlColor.Select(x => Color.FromArgb(0xAA, (byte)((x.R * 3 + 0xFF) >> 2), (byte)((x.G * 3 + 0xFF) >> 2), (byte)((x.B * 3 + 0xFF) >> 2))).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			// With ReactivePropertyMode.Default the source raises its current value on
			// subscription and skips repeated equal values. So each brush exists as soon as its
			// chain is built and is rebuilt only when the color really changes.
			TreeForeBrush = TreeForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			TreeSelForeBrush = TreeSelForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			TreeBackBrush = TreeBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			TreeSelBackBrush = TreeSelBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			TreeFocusBrush = TreeFocusColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			ListForeBrush = ListForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ListSelForeBrush = ListSelForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ListEvenBackBrush = ListEvenBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ListOddBackBrush = ListOddBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ListSelBackBrush = ListSelBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ListFocusBrush = ListFocusColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			ThumbForeBrush = ThumbForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbSelForeBrush = ThumbSelForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbBackBrush = ThumbBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbImageBackBrush = ThumbImageBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbTextBackBrush = ThumbTextBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbSelImageBackBrush = ThumbSelImageBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbSelTextBackBrush = ThumbSelTextBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ThumbFocusBrush = ThumbFocusColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			ToolForeBrush = ToolForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ToolBackBrush = ToolBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			ToolControlBrush = ToolControlColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			DisplayForeBrush = DisplayForeColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			DisplayOutlineBrush = DisplayOutlineColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);
			DisplayBackBrush = DisplayBackColor.Select(x => new SolidColorBrush(x)).ToReadOnlyReactivePropertySlim(mode: ReactivePropertyMode.Default);

			// The commands are created with no can-execute source, so they stay enabled. Each
			// handler ignores the command parameter.
			TreeRestoreCommand = new ReactiveCommand();
			TreeRestoreCommand.Subscribe(RestoreTree);

			ListRestoreCommand = new ReactiveCommand();
			ListRestoreCommand.Subscribe(RestoreList);

			ThumbRestoreCommand = new ReactiveCommand();
			ThumbRestoreCommand.Subscribe(RestoreThumb);

			ToolRestoreCommand = new ReactiveCommand();
			ToolRestoreCommand.Subscribe(RestoreTool);

			DisplayRestoreCommand = new ReactiveCommand();
			DisplayRestoreCommand.Subscribe(RestoreDisplay);

			// Both references are stored here so that later calls to Reset and Restore, and the
			// restore commands, can read them.
			Default = def;
			Startup = startup;
			// The chains above are already subscribed, so copying the startup colors through Set
			// also replaces every derived brush and ToolSubColor.
			Set(Startup);
		}


		/// <summary>
		/// Shows a modal OK/Cancel question box and returns with nothing changed unless OK is
		/// chosen. After OK it copies the five tree colors from Startup, which rebuilds their
		/// brushes.
		/// </summary>
		private void RestoreTree()
		{
			if (MessageBox.Show("ツリービューのカラー設定を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { return; }
			TreeForeColor.Value = Startup.TreeForeColor.Value;
			TreeSelForeColor.Value = Startup.TreeSelForeColor.Value;
			TreeBackColor.Value = Startup.TreeBackColor.Value;
			TreeSelBackColor.Value = Startup.TreeSelBackColor.Value;
			TreeFocusColor.Value = Startup.TreeFocusColor.Value;
		}

		/// <summary>
		/// Same confirm-then-copy pattern, here for the six list colors, including both the even
		/// and the odd row backgrounds.
		/// </summary>
		private void RestoreList()
		{
			if (MessageBox.Show("リストビューのカラー設定を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { return; }
			ListForeColor.Value = Startup.ListForeColor.Value;
			ListSelForeColor.Value = Startup.ListSelForeColor.Value;
			ListEvenBackColor.Value = Startup.ListEvenBackColor.Value;
			ListOddBackColor.Value = Startup.ListOddBackColor.Value;
			ListSelBackColor.Value = Startup.ListSelBackColor.Value;
			ListFocusColor.Value = Startup.ListFocusColor.Value;
		}

		/// <summary>
		/// Same confirm-then-copy pattern for the eight thumbnail colors. Both the normal and the
		/// selected image and text backgrounds are reset together.
		/// </summary>
		private void RestoreThumb()
		{
			if (MessageBox.Show("サムネイルビューのカラー設定を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { return; }
			ThumbForeColor.Value = Startup.ThumbForeColor.Value;
			ThumbSelForeColor.Value = Startup.ThumbSelForeColor.Value;
			ThumbBackColor.Value = Startup.ThumbBackColor.Value;
			ThumbImageBackColor.Value = Startup.ThumbImageBackColor.Value;
			ThumbTextBackColor.Value = Startup.ThumbTextBackColor.Value;
			ThumbSelImageBackColor.Value = Startup.ThumbSelImageBackColor.Value;
			ThumbSelTextBackColor.Value = Startup.ThumbSelTextBackColor.Value;
			ThumbFocusColor.Value = Startup.ThumbFocusColor.Value;
		}

		/// <summary>
		/// Same confirm-then-copy pattern for the three toolbar colors. Restoring ToolControlColor
		/// also recomputes ToolSubColor.
		/// </summary>
		private void RestoreTool()
		{
			if (MessageBox.Show("ツールバーのカラー設定を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { return; }
			ToolForeColor.Value = Startup.ToolForeColor.Value;
			ToolBackColor.Value = Startup.ToolBackColor.Value;
			ToolControlColor.Value = Startup.ToolControlColor.Value;
		}

		/// <summary>
		/// Same confirm-then-copy pattern for the three preview colors.
		/// </summary>
		private void RestoreDisplay()
		{
			if (MessageBox.Show("プレビューウィンドウのカラー設定を起動時の設定に戻します。\n続行しますか？", "Comfirmation", MessageBoxButton.OKCancel, MessageBoxImage.Question) != MessageBoxResult.OK) { return; }
			DisplayForeColor.Value = Startup.DisplayForeColor.Value;
			DisplayOutlineColor.Value = Startup.DisplayOutlineColor.Value;
			DisplayBackColor.Value = Startup.DisplayBackColor.Value;
		}

		/// <summary>
		/// Copies every color from Default at once, with no confirmation, and does nothing when
		/// Default is null.
		/// </summary>
		public void Reset()
		{
			Set(Default);
		}

		/// <summary>
		/// Copies every color from Startup with no confirmation, unlike the per-area commands. Like
		/// Reset, it does nothing when the reference is null.
		/// </summary>
		public void Restore()
		{
			Set(Startup);
		}

		/// <summary>
		/// Copies each color value one by one from source and never reads its brushes, so a
		/// parameterless instance works as a source. Equal values raise nothing, so only colors
		/// that differ rebuild their brushes.
		/// </summary>
		private void Set(ColorOptionViewModel source)
		{
			// A null source leaves all current colors as they are, which is how Reset and Restore
			// behave when a reference was not given.
			if (source == null) { return; }

			TreeForeColor.Value = source.TreeForeColor.Value;
			TreeSelForeColor.Value = source.TreeSelForeColor.Value;
			TreeBackColor.Value = source.TreeBackColor.Value;
			TreeSelBackColor.Value = source.TreeSelBackColor.Value;
			TreeFocusColor.Value = source.TreeFocusColor.Value;

			ListForeColor.Value = source.ListForeColor.Value;
			ListSelForeColor.Value = source.ListSelForeColor.Value;
			ListEvenBackColor.Value = source.ListEvenBackColor.Value;
			ListOddBackColor.Value = source.ListOddBackColor.Value;
			ListSelBackColor.Value = source.ListSelBackColor.Value;
			ListFocusColor.Value = source.ListFocusColor.Value;

			ThumbForeColor.Value = source.ThumbForeColor.Value;
			ThumbSelForeColor.Value = source.ThumbSelForeColor.Value;
			ThumbBackColor.Value = source.ThumbBackColor.Value;
			ThumbImageBackColor.Value = source.ThumbImageBackColor.Value;
			ThumbTextBackColor.Value = source.ThumbTextBackColor.Value;
			ThumbSelImageBackColor.Value = source.ThumbSelImageBackColor.Value;
			ThumbSelTextBackColor.Value = source.ThumbSelTextBackColor.Value;
			ThumbFocusColor.Value = source.ThumbFocusColor.Value;

			// ToolSubColor has no entry here because it follows from ToolControlColor.
			ToolForeColor.Value = source.ToolForeColor.Value;
			ToolBackColor.Value = source.ToolBackColor.Value;
			ToolControlColor.Value = source.ToolControlColor.Value;

			DisplayForeColor.Value = source.DisplayForeColor.Value;
			DisplayOutlineColor.Value = source.DisplayOutlineColor.Value;
			DisplayBackColor.Value = source.DisplayBackColor.Value;
		}
	}
}
