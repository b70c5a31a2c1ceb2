/*
 * ItemModel holds what a file list shows for one entry, built either from a shell item (a real
 * file or folder, or an item inside an archive) or from a bare path (a virtual folder or a path
 * that can't be reached). The shell-item constructor reads attributes, paths, dates, size, icons,
 * type text and shortcut target once, and keeps the first large icon. Later calls refresh parts of
 * that state: SetThumbnail swaps in a thumbnail and its source dimensions, ResetThumbnail restores
 * the first icon when thumbnail settings no longer match, UpdateSizeString reformats the size, and
 * Updated compares the stored modified time. Text and icon heights are static and shared by every
 * item.
 */
using System;
using System.IO;
using System.Collections.Concurrent;
using System.Linq;
using System.Reactive.Linq;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using Win32;
using Reactive.Bindings;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Models
{
	/// <summary>
	/// ファイルの情報を表す
	/// </summary>
	class ItemModel : DisposableBase, IItem
	{
		/// <summary>
		/// HYPHEN is the placeholder for any value that can't be read; folders and path-built items
		/// all share the one static INVALID_STRING_PROPERTY below rather than each getting its own.
		/// </summary>
		private const string HYPHEN = "-";
		/// <summary>
		/// Used as FileKind for items made by the path constructor, replacing the shell's type
		/// text.
		/// </summary>
		private const string NOT_EXIST = "アクセスできないパス";         //!< ファイル種別(存在しないファイルは強制指定)
		private const string VIRTUAL_FOLDER = "仮想フォルダ";            //!< ファイル種別(仮想フォルダは強制指定)
		/// <summary>NG時の文字列を通知するやつ</summary>
		private static ReactivePropertySlim<string> INVALID_STRING_PROPERTY = new ReactivePropertySlim<string>(HYPHEN);
		/// <summary>無効な日付(存在しないファイル用)</summary>
		private const string INVALID_DATE = "0000/00/00 00:00:00";
		/// <summary>属性文字列</summary>
		private static readonly string[] Attributes = new[]{ string.Empty, "L", "R", "RL", "H", "HL", "HR", "HRL" };
		/// <summary>拡張子ごとのファイル種別</summary>
		private static ConcurrentDictionary<string, string> file_kind_map = new ConcurrentDictionary<string, string>(StringComparer.OrdinalIgnoreCase);
		/// <summary>圧縮ファイル内か/on a compressed file</summary>
		private bool is_compress;
		/// <summary>初期アイコン/initial large icon</summary>
		private BitmapSource large_icon;
		/// <summary>テキスト部の高さ</summary>
		public static ReadOnlyReactivePropertySlim<double> TextHeight
		{
			// Set once in the static constructor from the thumbnail-view font and DPI.
			get;
		}
		/// <summary>アイコンの高さ</summary>
		public static ReadOnlyReactivePropertySlim<double> IconHeight
		{
			// Set once in the static constructor from the list-view font, not from any icon size.
			get;
		}
		/// <summary>色情報(staticを避けるための）/static avoidance</summary>
		public static ColorOptionViewModel Color => Setting.ColorOption;

		/// <summary>種別など</summary>
		public NodeKinds Kind
		{
			get;
		} = NodeKinds.Normal;

		/// <summary>シェルオブジェクト/Shell obj</summary>
		public IShellItem2 Shell
		{
			get;
		}

		/// <summary>小さいアイコン</summary>
		public BitmapSource SmallIcon
		{
			get;
		}

		/// <summary>大きいアイコン</summary>
		public ReactivePropertySlim<BitmapSource> LargeIcon
		{
			get;
		} = new ReactivePropertySlim<BitmapSource>(null);

		/// <summary>所属フォルダのパス/directory path</summary>
		public string DirPath
		{
			get;
		}

		/// <summary>フルパス/Full path.</summary>
		public string FullPath
		{
			get;
		}

		/// <summary>ツリー用パス/path for tree view</summary>
		public string TreePath
		{
			get;
		}

		/// <summary>拡張子無しファイル名/File name without extension.</summary>
		public string Name
		{
			get;
		}

		/// <summary>拡張子付きファイル名/File name with extension.</summary>
		public string FullName
		{
			get;
		}

		/// <summary>拡張子/file extension</summary>
		public string Ext
		{
			get;
		}

		/// <summary>ファイル種別/File type.</summary>
		public string FileKind
		{
			get;
		}

		/// <summary>サイズ/size</summary>
		public long Size
		{
			get;
		}

		/// <summary>サイズ(表示用)/size string</summary>
		public string SizeString
		{
			get;
			private set;
		}

		/// <summary>作成日(表示用文字列)/Date created (string for DataGrid display).</summary>
		public string DateCreatedString
		{
			get;
		}

		/// <summary>更新日(表示用文字列)/Date modified (string for DataGrid display).</summary>
		public string DateModifiedString
		{
			get;
		}

		/// <summary>更新日(Long値)/Date modified ticks.</summary>
		public long DateModifiedValue
		{
			get;
		}

		/// <summary>幅/width</summary>
		public int Width
		{
			get;
			private set;
		}

		/// <summary>高さ/height</summary>
		public int Height
		{
			get;
			private set;
		}

		/// <summary>幅(表示用)/width string for display</summary>
		public ReactivePropertySlim<string> WidthString
		{
			get;
		}

		/// <summary>高さ(表示用)/height string for display</summary>
		public ReactivePropertySlim<string> HeightString
		{
			get;
		}

		/// <summary>非表示/hidden</summary>
		public bool IsHidden
		{
			get;
			private set;
		}

		/// <summary>フォルダ/is folder</summary>
		public bool IsFolder
		{
			get;
		}

		/// <summary>ショートカット/is shortcut</summary>
		public bool IsShortcut
		{
			get;
		}

		/// <summary>属性(表示用)/Attributes (string for DataGrid display).</summary>
		public string AttributeString
		{
			get;
		}

		/// <summary>ショートカットの場合のリンク先/Shortcut link target</summary>
		public string ShortcutTarget
		{
			get;
		}

		/// <summary>
		/// true/true, when the thumbnail reflect latest conditions (resize or rotation)
		/// </summary>
		public bool Processed
		{
			get;
			set;
		}

		/// <summary>flag(use by the identification of the file operation)</summary>
		public bool Flag
		{
			get;
			set;
		}

		/// <summary>通し番号（初期値値は-1)/index number</summary>
		public int Index
		{
			get;
			set;
		} = -1;

		/// <summary>選択フラグ/isSelected</summary>
		public ReactivePropertySlim<bool> IsSelected
		{
			get;
		} = new ReactivePropertySlim<bool>(false);

		/// <summary>フォーカスフラグ/isFocused</summary>
		public ReactivePropertySlim<bool> IsFocused
		{
			get;
		} = new ReactivePropertySlim<bool>(false);

		/// <summary>奇数行フラグ/isOdd</summary>
		public ReactivePropertySlim<bool> IsOdd
		{
			get;
		} = new ReactivePropertySlim<bool>(false);

		/// <summary>X位置/X</summary>
		public ReactivePropertySlim<double> X
		{
			get;
		} = new ReactivePropertySlim<double>(0.0);

		/// <summary>Y位置/Y</summary>
		public ReactivePropertySlim<double> Y
		{
			get;
		} = new ReactivePropertySlim<double>(0.0);

		/// <summary>静的初期化/static constructor</summary>
		static ItemModel()
		{
			// Each height takes the larger line spacing of the Japanese and English families,
			// scales it by font size and DPI, rounds, then divides back. Example: spacing 1.3,
			// size 12, d 1.5 gives 23.4, rounded to 23, then 23 / 1.5 ≈ 15.33.
			var thumb_font = Setting.FontOption[FontKind.サムネイルビュー];
			var list_font = Setting.FontOption[FontKind.リストビュー];
			TextHeight = Observable.CombineLatest(thumb_font.JpnFamily, thumb_font.EngFamily, thumb_font.Size, Setting.Dpi,
				(j, e, s, d) => Math.Round(Math.Max(j.LineSpacing, e.LineSpacing) * s * d) / d).ToReadOnlyReactivePropertySlim();
			IconHeight = Observable.CombineLatest(list_font.JpnFamily, list_font.EngFamily, list_font.Size, Setting.Dpi,
				(j, e, s, d) => Math.Round(Math.Max(j.LineSpacing, e.LineSpacing) * s * d) / d).ToReadOnlyReactivePropertySlim();
		}

		/// <summary>初期化/コンストラクタ/constructor/get-create</summary>
		/// <param name="shell_">シェルオブジェクト/Shell Item2</param>
		/// <param name="is_compress_">true/on a compressed file.</param>
		/// <param name="folder">所属するフォルダ/parent folder</param>
		public ItemModel(IShellItem2 shell_, bool is_compress_, IItem folder)
		{
			Kind = NodeKinds.Normal;
			Shell = shell_;
			is_compress = is_compress_;
			var attr = Shell.GetAttributes(SFGAOF.LINK | SFGAOF.READONLY | SFGAOF.HIDDEN | SFGAOF.FOLDER | SFGAOF.CANMONIKER);
			// An item reporting both FOLDER and CANMONIKER is not treated as a folder and takes
			// the file branch below.
			IsFolder = (attr & (SFGAOF.FOLDER | SFGAOF.CANMONIKER)) == SFGAOF.FOLDER;
			IsHidden = (attr & SFGAOF.HIDDEN) != 0;
			var is_readonly = (attr & SFGAOF.READONLY) != 0;
			FullPath = Shell.GetDisplayName(SIGDN.DESKTOPABSOLUTEPARSING);
			// A virtual parent's FullPath is not a directory, so the directory comes from the
			// item's own path instead.
			DirPath = folder.Kind == NodeKinds.Virtual ? Path.GetDirectoryName(FullPath) : folder.FullPath;
			FullName = Function.GetFileName(FullPath);
			// Under a virtual parent, or one whose tree path differs from its real path, the tree
			// path hangs off the parent's tree path. Example: parent TreePath "Fav", FullName
			// "a.jpg" gives "Fav\a.jpg".
			TreePath = folder.Kind == NodeKinds.Virtual || folder.FullPath != folder.TreePath ? folder.TreePath + '\\' + FullName : FullPath;
			DateTime dt;
			try
			{
				// Items in an archive have no file on disk, so the time comes from the shell
				// property, and the created date is shown as the modified date.
				if (is_compress)
				{
					var time = Shell.GetFileTime(ref PKEY.DateModified);
					// The low word is cast to uint so it isn't sign-extended. Example: high 1, low
					// -1 gives 0x1_FFFFFFFF.
					dt = DateTime.FromFileTime((long)time.dwHighDateTime << 32 | (uint)time.dwLowDateTime);
					DateModifiedString = DateCreatedString = dt.ToString("yyyy/MM/dd HH:mm:ss");
					// Updated compares against this ToBinary value, so both must convert the time
					// the same way.
					DateModifiedValue = dt.ToBinary();
				}
				else
				{
					dt = File.GetLastWriteTime(FullPath);
					DateModifiedString = dt.ToString("yyyy/MM/dd HH:mm:ss");
					DateModifiedValue = dt.ToBinary();
					dt = File.GetCreationTime(FullPath);
					DateCreatedString = dt.ToString("yyyy/MM/dd HH:mm:ss");
				}
			}
			catch
			{
				// Any failure reading times leaves hyphens and a zero value.
				DateCreatedString = DateModifiedString = HYPHEN;
				DateModifiedValue = 0;
			}
			if (IsFolder)
			{
				WidthString = HeightString = INVALID_STRING_PROPERTY;
				// Size -1 marks "no size"; UpdateSizeString leaves folders alone, so SizeString
				// stays a hyphen.
				Size = -1;
				SizeString = HYPHEN;
				Name = FullName;
				Ext = HYPHEN;
				Width = Height = -1;
				(LargeIcon.Value, SmallIcon) = IconManager.GetFolderIcon(FullPath);
			}
			else    //	file, container
			{
				WidthString = new ReactivePropertySlim<string>(HYPHEN);
				HeightString = new ReactivePropertySlim<string>(HYPHEN);
				Size = (long)Shell.GetUInt64(ref PKEY.Size);
				// This formatting must match UpdateSizeString. Example without binary prefix:
				// 1234567 gives "1,234,567" under a culture with comma separators.
				if (Setting.FileListOption.UseBinaryPrefix.Value)
				{
					SizeString = Function.ToByteString((ulong)Size);
				}
				else
				{
					SizeString = $"{Size:N0}";
				}
				Name = Path.GetFileNameWithoutExtension(FullPath);
				Ext = Path.GetExtension(FullPath);
				(LargeIcon.Value, SmallIcon) = IconManager.GetFileIcon(FullPath, Ext);
			}
			// The first icon is kept so ResetThumbnail can put it back after a thumbnail replaces
			// it.
			large_icon = LargeIcon.Value;

			// The type text is cached per extension, case-insensitively, so the first item of each
			// extension decides it for all later ones. Folders all have Ext "-" and share one
			// entry. The shell string is still read on every call because it is passed as a value.
			FileKind = file_kind_map.GetOrAdd(Ext, Shell.GetString(ref PKEY.ItemTypeText));
			// ショートカットの処理/measure for shortcut
			bool is_shortcut = false;
			// The LINK attribute is ignored inside archives. is_shortcut adds the "L" letter even
			// when no target is found, but IsShortcut is set only when a target path is read.
			if (!is_compress && (attr & SFGAOF.LINK) != 0)
			{   // is shortcut
				is_shortcut = true;
				if (String.Compare(Ext, ".lnk", true) == 0)
				{
					object link = null;
					try
					{
						link = Function.CreateShortcut(FullPath);
						// The shortcut object is late-bound COM, so TargetPath is resolved at run
						// time and any failure is swallowed by the catch.
						dynamic sc = link;
						if (!string.IsNullOrEmpty(sc.TargetPath))
						{
							IsShortcut = true;
							ShortcutTarget = sc.TargetPath;
						}
					}
					catch
					{
					}
					// The COM shortcut object is released after the catch, so it is released
					// even when reading TargetPath throws.
					Function.SafeRelease(ref link);
				}
			}
			// Bits select the letters: hidden 4, read-only 2, link 1. Example: hidden and
			// read-only gives index 6, "HR".
			AttributeString = Attributes[(IsHidden ? 4 : 0) + (is_readonly ? 2 : 0) + (is_shortcut ? 1 : 0)];
		}

		/// <summary>
		/// get-create file information
		/// </summary>
		/// <param name="path">file path</param>
		/// <param name="is_folder">is it folder ?</param>
		/// <param name="folder">parent folder</param>
		public ItemModel(string path, bool is_folder, IItem folder)
		{
			// With no shell object, every size, date and dimension is a placeholder; only paths,
			// Kind, icon and FileKind differ between the two branches.
			IsFolder = is_folder;
			FullPath = path;
			FullName = Name = Function.GetFileName(FullPath);
			Ext = HYPHEN;
			Size = -1;
			SizeString = HYPHEN;
			Width = Height = -1;
			WidthString = INVALID_STRING_PROPERTY;
			HeightString = INVALID_STRING_PROPERTY;
			DateCreatedString = DateModifiedString = HYPHEN;
			DateModifiedValue = 0;
			AttributeString = string.Empty;
			if (IsFolder)
			{
				// A virtual folder's own path is its tree path, and its DirPath is the parent's
				// tree path.
				Kind = NodeKinds.Virtual;
				DirPath = folder.TreePath;
				TreePath = FullPath;
				(LargeIcon.Value, SmallIcon) = IconManager.VirtualFolderIcon;
				FileKind = VIRTUAL_FOLDER;
			}
			else
			{
				// NotExists items are checked by Updated, which returns true once the path
				// appears.
				Kind = NodeKinds.NotExists;
				DirPath = Path.GetDirectoryName(FullPath);
				TreePath = folder.TreePath + '\\' + FullName;
				(LargeIcon.Value, SmallIcon) = IconManager.InvalidIcon;
				FileKind = NOT_EXIST;
			}
		}

		/// <summary>
		/// レベルに応じたアイコンに更新/update icon by setting
		/// </summary>
		public void ResetThumbnail()
		{
			// Reset happens when the width differs or the configured height is smaller, and also
			// the width is smaller or the height differs. Example: setting 256x256, icon 128x128
			// resets. Setting 128x128, icon 128x96 keeps the thumbnail because the width matches
			// and 128 is not below 96.
			if (Setting.FileListOption.ThumbWidth.Value != LargeIcon.Value.PixelWidth ||
				Setting.FileListOption.ThumbHeight.Value < LargeIcon.Value.PixelHeight)
			{
				if (Setting.FileListOption.ThumbWidth.Value < LargeIcon.Value.PixelWidth ||
					Setting.FileListOption.ThumbHeight.Value != LargeIcon.Value.PixelHeight)
				{
					// Clearing Processed marks the item as no longer matching the current
					// conditions.
					Processed = false;
					LargeIcon.Value = large_icon;
				}
			}
		}

		/// <summary>
		/// バイナリ接頭辞に切り替え/change size string use IEC binary prefix(KiB/MiB/GiB)
		/// </summary>
		public void UpdateSizeString()
		{
			// Folders keep the hyphen set at construction.
			if (IsFolder)
			{
				return;
			}
			if (Setting.FileListOption.UseBinaryPrefix.Value)
			{
				SizeString = Function.ToByteString((ulong)Size);
			}
			else
			{
				SizeString = $"{Size:N0}";
			}
		}

		/// <summary>
		/// 更新日に変化があったか?/need update datetime ?
		/// </summary>
		/// <returns>true/update is necessary</returns>
		public bool Updated()
		{
			DateTime dt;
			switch (Kind)
			{
			case NodeKinds.Normal:
				if (is_compress)
				{
					// Update refreshes the shell item's cached properties, so the time read below
					// is current rather than the one seen at construction.
					Shell.Update(null);
					var time = Shell.GetFileTime(ref PKEY.DateModified);
					dt = DateTime.FromFileTime((long)time.dwHighDateTime << 32 | (uint)time.dwLowDateTime);
				}
				else
				{
					// A file or folder that has vanished counts as changed.
					if (IsFolder ? !Directory.Exists(FullPath) : !File.Exists(FullPath))
					{
						return true;
					}
					dt = File.GetLastWriteTime(FullPath);
				}
				// This matches the ToBinary value stored by the constructor.
				return (DateModifiedValue != dt.ToBinary());
			case NodeKinds.NotExists:
				return (Directory.Exists(FullPath) || File.Exists(FullPath));
			}
			// Virtual folders never report a change.
			return false;
		}

		/// <summary>
		/// サムネイル更新/update_thumbnail
		/// </summary>
		/// <param name="bitmap">summary image</param>
		/// <param name="width">origina image's width</param>
		/// <param name="height">original image's height</param>
		public void SetThumbnail(BitmapSource bitmap, int width, int height)
		{
			// Width and Height record the original image size passed in, not the bitmap's pixel
			// size; Processed is left for the caller.
			LargeIcon.Value = bitmap;
			Width = width;
			Height = height;
			WidthString.Value = $"{Width:N0}";
			HeightString.Value = $"{Height:N0}";
		}

		/// <summary>
		/// release the resource
		/// </summary>
		/// <param name="disposing">whether of disposing</param>
		protected override void Clearance(bool disposing)
		{
			// Shell is a get-only property, so it is copied to a local to pass by ref to
			// SafeRelease.
			var shell = Shell;
			Function.SafeRelease(ref shell);
		}
	}
}
