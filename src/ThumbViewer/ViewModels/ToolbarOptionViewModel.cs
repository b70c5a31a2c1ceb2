/*
 * Edits the toolbar layout. A flat name list of file key actions, optionally grouped under
 * headers, feeds two target lists of caption and action pairs, ButtonList and MenuList; a
 * horizontal position completes the layout. The UI binds the selected name, the caption text and
 * each list's selected index. The commands then add, remove or reorder entries, and the remove and
 * move commands are enabled according to that index. Only the two lists and SelHorzPos are left
 * for JSON. The commands, NameList and the index properties are built only in the three-argument
 * constructor.
 */
using Newtonsoft.Json;
using Reactive.Bindings;
using Reactive.Bindings.Extensions;
using System;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// ツールバーオプション設定
	/// </summary>
	internal class ToolbarOptionViewModel
	{
		/// <summary>初期設定値</summary>
		[JsonIgnore]
		private ToolbarOptionViewModel Default;

		/// <summary>起動時の値</summary>
		[JsonIgnore]
		private ToolbarOptionViewModel Startup;

		/// <summary>水平位置の列</summary>
		public static Array HorzPosList { get; } = Enum.GetValues(typeof(HorzPos));

		[JsonIgnore]
		public string[] NameList { get; }

		public ObservableCollection<Tuple<string, FileKeyAction>> ButtonList { get; } = new ObservableCollection<Tuple<string, FileKeyAction>>();

		[JsonIgnore]
		public string ButtonSelName { get; set; }

		[JsonIgnore]
		public string MenuSelName { get; set; }

		[JsonIgnore]
		public ReactivePropertySlim<int> ButtonIndex { get; }

		[JsonIgnore]
		public ReactivePropertySlim<int> MenuIndex { get; }

		/// <summary>ボタンの名前(キャプション)</summary>

		[JsonIgnore]
		public string ButtonName { get; set; }

		/// <summary>メニュー項目の名前(キャプション)</summary>

		[JsonIgnore]
		public string MenuName { get; set; }

		public ObservableCollection<Tuple<string, FileKeyAction>> MenuList { get; } = new ObservableCollection<Tuple<string, FileKeyAction>>();
		public ReactivePropertySlim<HorzPos> SelHorzPos { get; } = new ReactivePropertySlim<HorzPos>(HorzPos.左寄せ);

		[JsonIgnore]
		public ReadOnlyReactivePropertySlim<HorizontalAlignment> HorzAlignment { get; }

		[JsonIgnore]
		public ReactiveCommand AddButtonCommand { get; }

		[JsonIgnore]
		public ReactiveCommand RemoveButtonCommand { get; }

		[JsonIgnore]
		public ReactiveCommand UpButtonCommand { get; }

		[JsonIgnore]
		public ReactiveCommand DownButtonCommand { get; }

		[JsonIgnore]
		public ReactiveCommand AddMenuCommand { get; }

		[JsonIgnore]
		public ReactiveCommand SeparatorCommand { get; }

		[JsonIgnore]
		public ReactiveCommand RemoveMenuCommand { get; }

		[JsonIgnore]
		public ReactiveCommand UpMenuCommand { get; }

		[JsonIgnore]
		public ReactiveCommand DownMenuCommand { get; }

		/// <summary>
		/// 空のインスタンスを生成する。
		/// </summary>
		public ToolbarOptionViewModel()
		{
		}

		/// <summary>
		/// 値を指定してインスタンスを生成する。
		/// </summary>
		/// <param name="def">初期設定値</param>
		/// <param name="startup">起動時の設定値</param>
		/// <param name="header">0～99列へのヘッダー文字列</param>
		public ToolbarOptionViewModel(ToolbarOptionViewModel def, ToolbarOptionViewModel startup, string[] header = null)
		{
			// ファイルキー操作の種類の列
			var kinds = Enum.GetValues(typeof(FileKeyAction)) as FileKeyAction[];

			// 操作の列
			if (header != null)
			{
				// Each header is followed by the indented names of the actions not yet listed
				// whose numeric value is below (i + 1) * 100. With two headers and values 0, 5,
				// 120 and one more, the array of 4 + 2 - 1 = 5 holds header 0, then 0, 5, then
				// header 1, then 120. The last value in Enum.GetValues order is never listed.
				int k = 0, l = 0;
				this.NameList = new string[kinds.Length + header.Length - 1];
				for (int i = 0; i < header.Length; i++)
				{
					this.NameList[l++] = header[i];
					for (; k < kinds.Length - 1 && Convert.ToInt32(kinds[k]) < (i + 1) * 100; k++)
					{
						this.NameList[l++] = "　" + kinds[k].ToString();
					}
				}
				// Actions beyond the range of the last header are appended without the full-width
				// space indent.
				for (; k < kinds.Length - 1; k++)
				{
					this.NameList[l++] = kinds[k].ToString();
				}
			}
			else
			{
				// Without headers, every action except the last one is indented.
				this.NameList = kinds.Take(kinds.Length - 1).Select(x => "　" + x.ToString()).ToArray();
			}

			// 選択位置
			this.ButtonIndex = new ReactivePropertySlim<int>(-1);
			// The value -1 means no row is selected, which leaves the remove and move commands
			// disabled.
			this.MenuIndex = new ReactivePropertySlim<int>(-1);

			// 水平表示位置
			this.HorzAlignment = this.SelHorzPos
				.Select(x => x == ViewModels.HorzPos.左寄せ ? System.Windows.HorizontalAlignment.Left
						   : x == ViewModels.HorzPos.右寄せ ? System.Windows.HorizontalAlignment.Right
						   : System.Windows.HorizontalAlignment.Center)
				.ToReadOnlyReactivePropertySlim(System.Windows.HorizontalAlignment.Left);

			// ボタン追加
			this.AddButtonCommand = new ReactiveCommand();
			// Adding is always enabled; AddButton itself ignores no selection, headers and names
			// that do not parse.
			this.AddButtonCommand.Subscribe(this.AddButton);

			// 区切りの追加
			this.SeparatorCommand = new ReactiveCommand();
			// A separator is a fixed caption paired with FileKeyAction.なし. It is added at the end
			// of the menu whatever row is selected.
			this.SeparatorCommand.Subscribe(() => { this.MenuList.Add(Tuple.Create("区切り", FileKeyAction.なし)); });

			// ボタン削除
			this.RemoveButtonCommand = this.ButtonIndex
				.Select(x => 0 <= x)
				.ToReactiveCommand(true);
			// RemoveButton relies on the index being 0 or more, which the enabling condition above
			// guarantees.
			this.RemoveButtonCommand.Subscribe(this.RemoveButton);

			// ボタン上移動
			this.UpButtonCommand = this.ButtonIndex
				.Select(x => 1 <= x)
				.ToReactiveCommand(true);
			// Up requires index 1 or more so that index - 1 stays in range. ButtonIndex itself is
			// not updated after the move here.
			this.UpButtonCommand.Subscribe(() =>
			{
				this.ButtonList.Move(this.ButtonIndex.Value, this.ButtonIndex.Value - 1);
			});

			// ボタン下移動
			this.DownButtonCommand = this.ButtonIndex
				.CombineLatest(this.ButtonList.ToCollectionChanged(), (i, _) => 0 <= i && i < this.ButtonList.Count - 1)
				.ToReactiveCommand(true);
			// Down is re-evaluated on list changes as well as on index changes, since removing a
			// row can make the current index the last one. It requires the index to be below Count
			// - 1.
			this.DownButtonCommand.Subscribe(() =>
			{
				this.ButtonList.Move(this.ButtonIndex.Value, this.ButtonIndex.Value + 1);
			});

			// メニュー項目追加
			this.AddMenuCommand = new ReactiveCommand();
			this.AddMenuCommand.Subscribe(this.AddMenuItem);

			// メニュー項目削除
			this.RemoveMenuCommand = this.MenuIndex
				.Select(x => 0 <= x)
				.ToReactiveCommand(true);
			this.RemoveMenuCommand.Subscribe(this.RemoveMenuItem);

			// メニュー項目上移動
			this.UpMenuCommand = this.MenuIndex
				.Select(x => 1 <= x)
				.ToReactiveCommand(true);
			this.UpMenuCommand.Subscribe(() =>
			{
				// This works like the button list's Up, against MenuIndex and MenuList.
				this.MenuList.Move(this.MenuIndex.Value, this.MenuIndex.Value - 1);
			});

			// メニュー項目下移動
			this.DownMenuCommand = this.MenuIndex
				.CombineLatest(this.MenuList.ToCollectionChanged(), (i, _) => 0 <= i && i < this.MenuList.Count - 1)
				.ToReactiveCommand(true);
			this.DownMenuCommand.Subscribe(() =>
			{
				this.MenuList.Move(this.MenuIndex.Value, this.MenuIndex.Value + 1);
			});

			// Set reads source without a null check, so startup must not be null. Reset and
			// Restore need non-null snapshots for the same reason.
			this.Default = def; this.Startup = startup;
			this.Set(startup);
		}

		/// <summary>
		/// [＞＞]ボタンを押した時の動作
		/// </summary>
		private void AddButton()
		{
			// With no list entry selected there is no prefix, and the request is ignored.
			var prefix = this.ButtonSelName?.FirstOrDefault();
			if (prefix != '　')
			{
				// 見出しは無視
				return;
			}

			// Substring(1) drops the one-character indent so the rest parses as the enum name.
			// When the caption is empty, that enum name is used as the caption.
			if (!Enum.TryParse<FileKeyAction>(this.ButtonSelName.Substring(1), out var type))
			{
				return;
			}
			if (string.IsNullOrEmpty(this.ButtonName))
			{
				this.ButtonList.Add(Tuple.Create(type.ToString(), type));
			}
			else
			{
				this.ButtonList.Add(Tuple.Create(this.ButtonName, type));
			}
		}

		/// <summary>
		/// [＞＞]ボタンを押した時の動作
		/// </summary>
		private void AddMenuItem()
		{
			// With no list entry selected there is no prefix, and the request is ignored.
			var prefix = this.MenuSelName?.FirstOrDefault();
			if (prefix != '　')
			{
				// 見出しは無視
				return;
			}

			// These are the same steps as AddButton, applied to MenuSelName, MenuName and
			// MenuList.
			if (!Enum.TryParse<FileKeyAction>(this.MenuSelName.Substring(1), out var type))
			{
				return;
			}
			if (string.IsNullOrEmpty(this.MenuName))
			{
				this.MenuList.Add(Tuple.Create(type.ToString(), type));
			}
			else
			{
				this.MenuList.Add(Tuple.Create(this.MenuName, type));
			}
		}


		/// <summary>
		/// [＜＜]ボタンを押した時の動作
		/// </summary>
		private void RemoveButton()
		{
			int j = this.ButtonIndex.Value;
			this.ButtonList.RemoveAt(this.ButtonIndex.Value);
			// The selection stays on the same position, or moves to the new last row. Removing
			// index 2 of 3 rows leaves 2 rows and an index of Math.Min(2, 1) = 1. Removing the
			// only row gives -1, which disables remove and move.
			this.ButtonIndex.Value = Math.Min(j, this.ButtonList.Count - 1);
		}

		/// <summary>
		/// [＜＜]ボタンを押した時の動作
		/// </summary>
		private void RemoveMenuItem()
		{
			int j = this.MenuIndex.Value;
			this.MenuList.RemoveAt(this.MenuIndex.Value);
			// The menu list is clamped the same way, so an emptied list ends with MenuIndex at -1.
			this.MenuIndex.Value = Math.Min(j, this.MenuList.Count - 1);
		}


		/// <summary>
		/// インスタンスを初期化する。
		/// </summary>
		public void Reset() { this.Set(this.Default); }

		/// <summary>
		/// インスタンスを復元する。
		/// </summary>
		public void Restore() { this.Set(this.Startup); }

		/// <summary>
		/// プロパティを設定する。
		/// </summary>
		/// <param name="source">コピー元</param>
		private void Set(ToolbarOptionViewModel source)
		{

			// Tuples are immutable, so the source's entries are shared rather than copied.
			// Clearing first makes each list equal the source's list instead of a merge of the
			// two.
			this.SelHorzPos.Value = source.SelHorzPos.Value;

			// ボタン
			this.ButtonList.Clear();
			foreach (var m in source.ButtonList)
			{
				this.ButtonList.Add(m);
			}

			// メニュー項目
			this.MenuList.Clear();
			foreach (var m in source.MenuList)
			{
				this.MenuList.Add(m);
			}
		}
	}
}
