/*
 * Edits, stores and launches a list of external tools that run on selected files, plus a list of
 * bookmarked folders. The two ObservableCollections are the only members without JsonIgnore. The
 * reactive properties act as an edit form: AddTool copies the form into an ExternalToolModel, and
 * OnItemDoubleClick copies a model back into the form. Commands are enabled from the selected
 * indices. Execute and Check replace path tags such as <P> or <<FN>> in the argument and
 * working-folder templates, then either launch the tool or show a preview. Set, Reset and Restore
 * refill both lists from the Default or Startup instance, and SetNo renumbers them from 1. The
 * parameterless constructor initializes only the two lists and ToolEnable.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 外部ツール設定用ViewModel
	/// </summary>
	internal class ExternalToolViewModel : DisposableBase
	{
		#region フィールド

		/// <summary>
		/// Jsonに保存しないメンバのインスタンス
		/// </summary>
		[JsonIgnore]
		private ExternalToolViewModel Default;

		/// <summary>
		/// Jsonに保存しないメンバのインスタンス
		/// </summary>
		[JsonIgnore]
		private ExternalToolViewModel Startup;

		/// <summary>
		/// チェック時True
		/// </summary>
		private bool check = false;

		#endregion フィールド

		#region プロパティ

		/// <summary>
		/// タイトル
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> Title { get; }

		/// <summary>
		/// ツールのパス
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> ToolPath { get; }

		/// <summary>
		/// ツールの引数
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> Argument { get; }

		/// <summary>
		/// ツールの実行方法
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<MultiFileMethods> MultiFileMethod { get; }

		/// <summary>
		/// ツールの実行フォルダのパス
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> Folder { get; }

		/// <summary>
		/// ツールを管理者権限で実行するか
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<bool> AsAdmin { get; }

		/// <summary>
		/// ツール実行フォルダのリスト
		/// </summary>
		public ObservableCollection<BookmarkModel> BookmarkList { get; } = new ObservableCollection<BookmarkModel>();

		/// <summary>
		/// ツールリスト
		/// </summary>
		public ObservableCollection<ExternalToolModel> ToolList { get; } = new ObservableCollection<ExternalToolModel>();

		/// <summary>
		/// ブックマークリストで選択したインデックス
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<int> BookmarkIndex { get; }

		/// <summary>
		/// ツールリストで選択したインデックス
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<int> ToolIndex { get; }

		/// <summary>
		/// ブックマークリストの選択項目を上に移動
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand BookmarkUpCommand { get; }

		/// <summary>
		/// ブックマークリストの選択項目を下に移動
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand BookmarkDownCommand { get; }

		/// <summary>
		/// ブックマークリストの選択項目を削除
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand BookmarkRemoveCommand { get; }

		/// <summary>
		/// ツール実行ファイルを参照
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand ExecutableRefCommand { get; }

		/// <summary>
		/// ツール作業フォルダを参照
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand FolderRefCommand { get; }

		/// <summary>
		/// ツールを追加
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand AddCommand { get; }

		/// <summary>
		/// ツールリストの選択項目を上に移動
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand ToolUpCommand { get; }

		/// <summary>
		/// ツールリストの選択項目を下に移動
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand ToolDownCommand { get; }

		/// <summary>
		/// コマンドラインのチェック
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand CheckCommand { get; }

		/// <summary>
		/// 選択している外部ツールの実行
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand ExecuteCommand { get; }

		/// <summary>
		/// ツールの削除
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand ToolRemoveCommand { get; }

		/// <summary>
		/// ツールの操作可否制御用
		/// </summary>
		[JsonIgnore]
		public ReactiveProperty<bool> ToolEnable { get; } = new ReactiveProperty<bool>(true);

		#endregion プロパティ

		#region デリゲート

		/// <summary>
		/// 外部ツール実行発生リクエスト
		/// </summary>
		public event Action ExecuteRequest = new Action(() =>
		{
		});

		#endregion デリゲート

		#region 正規表現

		/// <summary>
		/// ファイルパスのタグ
		/// </summary>
		private static readonly Regex PathRegex = new Regex("<P>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// ファイル名のタグ
		/// </summary>
		private static readonly Regex NameRegex = new Regex("<N>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// フォルダパスのタグ
		/// </summary>
		private static readonly Regex FolderPathRegex = new Regex("<FP>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// フォルダ名のタグ
		/// </summary>
		private static readonly Regex FolderNameRegex = new Regex("<FN>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// ファイルパスのタグ(囲み文字付)
		/// </summary>
		private static readonly Regex PathRegex_Q = new Regex("<<P>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// ファイル名のタグ(囲み文字付)
		/// </summary>
		private static readonly Regex NameRegex_Q = new Regex("<<N>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// フォルダパスのタグ(囲み文字付)
		/// </summary>
		private static readonly Regex FolderPathRegex_Q = new Regex("<<FP>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		/// <summary>
		/// フォルダ名のタグ(囲み文字付)
		/// </summary>
		private static readonly Regex FolderNameRegex_Q = new Regex("<<FN>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

		#endregion 正規表現

		#region リスト

		/// <summary>
		/// 外部ツールの実行方法コンボ用リスト
		/// </summary>
		public static Array MethodList { get; } = Enum.GetValues(typeof(MultiFileMethods));

		#endregion リスト

		#region コンストラクタ

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public ExternalToolViewModel()
		{
		}

		/// <summary>
		/// コンストラクタ
		/// </summary>
		public ExternalToolViewModel(ExternalToolViewModel def, ExternalToolViewModel startup)
		{
			//プロパティ定義

			Title = new ReactivePropertySlim<string>();
			ToolPath = new ReactivePropertySlim<string>();
			Argument = new ReactivePropertySlim<string>();
			// New tools default to running once per file, each run waiting for the previous one to
			// finish.
			MultiFileMethod = new ReactivePropertySlim<MultiFileMethods>(MultiFileMethods.順番に実行する);
			Folder = new ReactivePropertySlim<string>();
			AsAdmin = new ReactivePropertySlim<bool>(false);
			// -1 means no selection, and every index-based command below is disabled at that
			// value.
			BookmarkIndex = new ReactivePropertySlim<int>(-1);
			ToolIndex = new ReactivePropertySlim<int>(-1);

			// Moving up needs index 1 or more, because the first row has nowhere to go.
			BookmarkUpCommand = BookmarkIndex.Select(x => 1 <= x).ToReactiveCommand();
			BookmarkUpCommand.Subscribe(() => BookmarkMove(true));

			// The enable state is recomputed both on selection changes and on list changes. For
			// example, with 3 rows, index 1 enables the command and index 2 disables it; removing
			// a row can disable it without the selection moving.
			BookmarkDownCommand = BookmarkIndex
				.CombineLatest(
					BookmarkList.ToCollectionChanged(), (x, _) => 0 <= x && x < BookmarkList.Count - 1
				).ToReactiveCommand();
			BookmarkDownCommand.Subscribe(() => BookmarkMove(false));

			BookmarkRemoveCommand = BookmarkIndex.Select(x => 0 <= x).ToReactiveCommand();
			BookmarkRemoveCommand.Subscribe(BookmarkRemove);

			ExecutableRefCommand = new ReactiveCommand();
			ExecutableRefCommand.Subscribe(ExecutableRef);

			FolderRefCommand = new ReactiveCommand();
			FolderRefCommand.Subscribe(FolderRef);

			// A tool can be added only once a path has been entered.
			AddCommand = ToolPath.Select(x => !string.IsNullOrEmpty(x)).ToReactiveCommand();
			AddCommand.Subscribe(AddTool);

			ToolUpCommand = ToolIndex.Select(x => 1 <= x).ToReactiveCommand();
			ToolUpCommand.Subscribe(() => ToolMove(true));

			ToolDownCommand = ToolIndex
				.CombineLatest(
					ToolList.ToCollectionChanged(), (x, _) => 0 <= x && x < ToolList.Count - 1
				).ToReactiveCommand();
			ToolDownCommand.Subscribe(() => ToolMove(false));

			CheckCommand = ToolIndex.Select(x => 0 <= x).ToReactiveCommand();
			CheckCommand.Subscribe(OnCheck);

			ExecuteCommand = ToolIndex.Select(x => 0 <= x).ToReactiveCommand();
			// The command launches nothing itself; whatever handles ExecuteRequest must gather the
			// target paths and call Execute.
			ExecuteCommand.Subscribe(new Action(() => ExecuteRequest.Invoke()));

			ToolRemoveCommand = ToolIndex.Select(x => 0 <= x).ToReactiveCommand();
			ToolRemoveCommand.Subscribe(ToolRemove);

			//データ設定
			Default = def;
			// Both sources are kept so that Reset and Restore can refill the lists later.
			Startup = startup;
			// Set runs after the commands are built, so its Clear and Add calls raise
			// collection-change events that the down commands' CombineLatest streams observe.
			// CombineLatest emits nothing until each side has produced a value.
			Set(startup);
		}

		#endregion コンストラクタ

		#region 追加

		/// <summary>
		/// ブックマークを追加
		/// </summary>
		public void AddBookmark(string path)
		{
			// Duplicates are detected by exact string equality, so paths differing only in letter
			// case are both kept.
			if(!BookmarkList.Any(x => x.Path == path))
			{
				BookmarkList.Add(new BookmarkModel { Path = path });
				SetNo();
			}
		}

		#endregion 追加

		#region ツールの編集

		/// <summary>
		/// 外部ツールを追加
		/// </summary>
		private void AddTool()
		{
			//パスに無効な文字が含まれている場合は処理を抜ける
			if(0 <= ToolPath.Value.IndexOfAny(Path.GetInvalidPathChars()))
			{
				Function.Warning("実行ファイルパスに無効な文字が含まれています。");
				return;
			}
			// The folder is checked after its tags are replaced with no items, so each tag counts
			// as an empty string during validation.
			if(0 <= ReplaceTag(Folder.Value).IndexOfAny(Path.GetInvalidPathChars()))
			{
				Function.Warning("作業フォルダパスに無効な文字が含まれています。");
				return;
			}

			//同一タイトルが存在する場合は上書き確認
			//同一タイトルが存在する場合はその位置にInsert
			//同一タイトルが存在しなければ最後尾に追加
			// A blank title falls back to the executable name without its extension, and the
			// duplicate lookup compares against that name.
			var title = string.IsNullOrWhiteSpace(Title.Value) ? Path.GetFileNameWithoutExtension(ToolPath.Value) : Title.Value;
			// Title matching is exact and case-sensitive.
			var model = ToolList.FirstOrDefault(x => x.Title == title);
			var insertIndex = -1;
			if(model != null)
			{ 
				var result = MessageBox.Show(
					$"タイトル\"{title}\"はすでに登録されています。\n\n上書きしますか？",
					"確認",
					MessageBoxButton.YesNo,
					MessageBoxImage.Question);
				if(result != MessageBoxResult.Yes)
				{ 
					return;
				}
				// No is 1-based (see SetNo), so insertIndex - 1 is the old zero-based row.
				// Replacing the third tool (No 3) puts the new model back at index 2.
				insertIndex = model.No.Value;
				ToolList.Remove(model);
				// The removed model may be shared with the startup or default list, so the
				// replacement is a new model and Restore/Reset bring back the old values.
				model = new ExternalToolModel();
			}
			else
			{
				model = new ExternalToolModel();
			}
			model.Title = title;
			// This number is provisional; SetNo at the end renumbers every row.
			model.No.Value = ToolList.Count;
			model.Path = ToolPath.Value;
			model.Name = Function.GetFileName(ToolPath.Value);
			model.Argument = Argument.Value;
			model.MultiFileMethod = MultiFileMethod.Value;
			model.Folder = Folder.Value;
			model.AsAdmin = AsAdmin.Value;
			// insertIndex stays -1 for a new title, so new tools go to the end.
			if(1 <= insertIndex)
			{
				ToolList.Insert(insertIndex - 1, model);
			}
			else
			{
				ToolList.Add(model);
			}
			SetNo();
		}

		/// <summary>
		/// 実行ファイル参照
		/// </summary>
		private void ExecutableRef()
		{
			// The current path is passed to the picker, and the form keeps its value when the
			// picker returns null or empty.
			var path = Function.FileRef(ToolPath.Value, "実行ファイル(*.exe)|*.exe|すべてのファイル|*.*");
			if(!string.IsNullOrEmpty(path))
			{
				ToolPath.Value = path;
			}
		}

		#endregion ツールの編集

		#region 実行

		/// <summary>
		/// 外部ツールの実行
		/// </summary>
		/// <param name="paths">実行対象ファイルパスのリスト</param>
		/// <param name="index">実行する外部ツールリストのインデックス</param>
		public async void Execute(string[] paths, int index)
		{
			//呼出元から指定がなければ、選択インデックスから取得
			if(index < 0)
			{
				// A negative index means the caller passed no explicit tool, so the tool comes
				// from the list selection.
				index = ToolIndex.Value;
			}

			//インデックスからツールを取得
			var tool = ToolList.ElementAtOrDefault(index);
			// ElementAtOrDefault returns null for any index outside the list, including -1 when
			// nothing is selected.
			if(tool == null)
			{
				Function.Warning("外部ツールの番号指定が範囲外です。");
				return;
			}
			//ツールの存在確認
			if(!File.Exists(tool.Path))
			{
				Function.Warning("実行ファイルが見つかりません。\n\n" + tool.Path);
				return;
			}

			//チェック時
			if(check)
			{
				// In check mode a preview is shown instead of a launch, and ToolEnable is not
				// touched.
				Check(tool, paths);
				return;
			}

			//ツールの操作を制御
			ToolEnable.Value = false;

			//UIをフリーズをしないよう非同期化
			await Task.Run(() =>
			{
				//複数ファイルから実行するが、引数にパスやファイルを含まないなら1回だけ実行
				if(paths.Any() && IsTagIncluded(tool.Argument))
				{
					//引数の指定に応じて複数実行
					switch(tool.MultiFileMethod)
					{
						//リストの先頭から順番に実行が終わるまで待機
						case MultiFileMethods.順番に実行する:
							foreach(var path in paths)
							{
								// Runs on the worker thread and waits for each process to exit
								// before starting the next. The null-conditional skips waiting
								// when Function.Execute returns null.
								Function.Execute(tool.Path, GetWorkingFolder(tool, path), ReplaceTag(tool.Argument, path), tool.AsAdmin)?.WaitForExit();
							}
							break;
						//リストにある全ファイルを同時に起動して処理はツール任せ
						case MultiFileMethods.同時に実行する:
							foreach(var path in paths)
							{
								// Starts one process per file without waiting, so all of them run
								// at once.
								Function.Execute(tool.Path, GetWorkingFolder(tool, path), ReplaceTag(tool.Argument, path), tool.AsAdmin);
							}
							break;
						//引数にリストの全ファイルパスを空白区切りにして引数に渡す
						case MultiFileMethods.引数に列挙する:
							// Starts a single process: the working folder comes from the first
							// path, and every path is substituted into the argument.
							Function.Execute(tool.Path, GetWorkingFolder(tool, paths.FirstOrDefault()), ReplaceTag(tool.Argument, paths), tool.AsAdmin);
							break;
					}
				}
				//引数にパスやファイルを含まない場合は常に1回だけ実行
				else
				{
					// Any tags in the argument become empty strings here, and the working folder
					// is resolved without a target path.
					Function.Execute(tool.Path, GetWorkingFolder(tool, string.Empty), ReplaceTag(tool.Argument), tool.AsAdmin);
				}
			});

			//ツールの操作再開
			ToolEnable.Value = true;
		}

		/// <summary>
		/// コマンドライン確認
		/// </summary>
		/// <param name="tool">ツール</param>
		/// <param name="paths">選択パス配列</param>
		private void Check(ExternalToolModel tool, params string[] paths)
		{
			//チェック結果の表示を作る
			StringBuilder message = new StringBuilder();
			message.AppendLine("・実行ファイル：");
			message.AppendLine("　　" + Function.ToAbsolutePath(tool.Path));
			// Mirrors Execute's branching so that the preview matches what a real run would do.
			if(paths.Any() && IsTagIncluded(tool.Argument))
			{
				message.AppendLine("・入力アイテム:");
				// At most the first two inputs are listed. With 5 paths it shows two lines, then a
				// line reporting the remaining 3.
				for(int i = 0; i < Math.Min(paths.Length, 2); i++)
				{
					message.AppendLine("　　" + paths[i]);
				}
				if(2 < paths.Length)
				{
					message.AppendLine($"　　…(残り{paths.Length-2}アイテム)");
				}
				switch(tool.MultiFileMethod)
				{
					case MultiFileMethods.順番に実行する:
					case MultiFileMethods.同時に実行する:
						for(int i = 0; i < Math.Min(paths.Length, 2); i++)
						{
							message.AppendLine();
							message.AppendLine($"・{i + 1}回目の実行：");
							message.AppendLine("　・作業フォルダ：");
							message.AppendLine("　　　" + GetWorkingFolder(tool, paths[i]));
							message.AppendLine("　・引数：");
							message.AppendLine("　　　" + ReplaceTag(tool.Argument, paths[i]));
							// Only sequential mode waits for each run to finish, so only that mode
							// notes the wait.
							if(tool.MultiFileMethod == MultiFileMethods.順番に実行する)
							{
								message.AppendLine("\n　完了まで待機…");
							}
						}
						if(2 < paths.Length)
						{
							message.AppendLine($"\n　…(残り{paths.Length - 2}回)");
						}
						break;
					case MultiFileMethods.引数に列挙する:
						message.AppendLine();
						message.AppendLine("・1回目の実行：");
						message.AppendLine("　・作業フォルダ：");
						message.AppendLine("　　　" + GetWorkingFolder(tool, paths.FirstOrDefault()));
						message.AppendLine("　・引数：");
						message.AppendLine("　　　" + ReplaceTag(tool.Argument, paths));
						break;
				}
			}
			else
			{
				message.AppendLine();
				message.AppendLine("・1回目の実行：");
				message.AppendLine("　・作業フォルダ：");
				message.AppendLine("　　　" + GetWorkingFolder(tool, string.Empty));
				message.AppendLine("　・引数：");
				message.AppendLine("　　　" + ReplaceTag(tool.Argument));
			}
			MessageBox.Show(message.ToString(), "動作確認結果");
		}

		/// <summary>
		/// ツールの実行先フォルダを取得
		/// </summary>
		/// <param name="tool">外部ツール</param>
		/// <param name="path">処理対象のパス</param>
		/// <returns>フォルダ</returns>
		private string GetWorkingFolder(ExternalToolModel tool, string path)
		{
			// The folder template may contain the same tags as the argument, filled from the
			// single path given.
			var folder = string.Empty;

			//ツールに指定フォルダがあるならタグを置き換え
			if(!string.IsNullOrWhiteSpace(tool.Folder))
			{
				folder = ReplaceTag(tool.Folder, path);
			}

			//ツールに指定フォルダがないなら実行ファイルパスをセット
			if(string.IsNullOrWhiteSpace(folder))
			{
				// An empty template, or one that became blank after tag replacement, falls back to
				// the executable's own directory.
				folder = Path.GetDirectoryName(tool.Path);
			}
			else
			{
				// A relative result is made absolute through Function.ToAbsolutePath.
				folder = Function.ToAbsolutePath(folder);
			}
			return folder;
		}

		/// <summary>
		/// フォルダ参照
		/// </summary>
		private void FolderRef()
		{
			var path = Function.FolderRef(Folder.Value);
			if(!string.IsNullOrEmpty(path))
			{
				Folder.Value = path;
			}
		}

		/// <summary>
		/// 引数にファイルパスなどのタグが含まれているか
		/// </summary>
		/// <param name="arg">引数</param>
		/// <returns>含まれていたらTrue</returns>
		private bool IsTagIncluded(string arg)
		{
			if(string.IsNullOrWhiteSpace(arg))
			{
				return false;
			}
			// Matching is case-insensitive. Each plain pattern also matches inside its quoted
			// form, for example <P> inside <<P>>, so the plain checks alone would already catch
			// quoted tags.
			return
				PathRegex.IsMatch(arg) ||
				NameRegex.IsMatch(arg) ||
				FolderPathRegex.IsMatch(arg) ||
				FolderNameRegex.IsMatch(arg) ||
				PathRegex_Q.IsMatch(arg) ||
				NameRegex_Q.IsMatch(arg) ||
				FolderPathRegex_Q.IsMatch(arg) ||
				FolderNameRegex_Q.IsMatch(arg);
		}

		#endregion 実行

		#region ブックマーク

		/// <summary>
		/// ブックマークを移動
		/// </summary>
		private void BookmarkMove(bool upper)
		{ 
			if(upper)
			{ 
				// Bounds come from the commands' enable conditions, which allow up only at index 1
				// or more and down only below the last row.
				BookmarkList.Move(BookmarkIndex.Value, BookmarkIndex.Value-1);
			}
			else
			{ 
				BookmarkList.Move(BookmarkIndex.Value, BookmarkIndex.Value+1);
			}
			SetNo();
		}

		/// <summary>
		/// ツールを移動
		/// </summary>
		private void ToolMove(bool upper)
		{
			if(upper)
			{
				ToolList.Move(ToolIndex.Value, ToolIndex.Value - 1);
			}
			else
			{
				ToolList.Move(ToolIndex.Value, ToolIndex.Value + 1);
			}
			SetNo();
		}

		/// <summary>
		/// 外部ツールチェック
		/// </summary>
		private void OnCheck()
		{
			// Execute reads check before its first await, so the preview happens only if the
			// ExecuteRequest handler calls Execute synchronously. ExecuteRequest starts with an
			// empty handler, so Invoke works with no subscribers.
			check = true;
			ExecuteRequest.Invoke();
			check = false;
		}
		/// <summary>
		/// 外部ツール行ダブルクリック
		/// </summary>
		/// <param name="sender">イベントソース</param>
		/// <param name="e">イベント引数</param>
		public void OnItemDoubleClick(object sender, System.Windows.Input.MouseButtonEventArgs e)
		{
			// Rows whose DataContext is not an ExternalToolModel are ignored. Otherwise the form
			// is filled so that Add with the same title overwrites that tool.
			if(!((sender as FrameworkElement)?.DataContext is ExternalToolModel model))
			{
				return;
			}
			Title.Value = model.Title;
			ToolPath.Value = model.Path;
			Argument.Value = model.Argument;
			Folder.Value = model.Folder;
			MultiFileMethod.Value = model.MultiFileMethod;
			AsAdmin.Value = model.AsAdmin;
		}

		/// <summary>
		/// ブックマーク行の削除
		/// </summary>
		private void BookmarkRemove()
		{
			var bkIndex = BookmarkIndex.Value;
			BookmarkList.RemoveAt(BookmarkIndex.Value);
			// Keeps the selection on a valid row: removing row 2 of 3 selects row 1, and removing
			// the only row sets -1, which disables the index-based commands.
			BookmarkIndex.Value = Math.Min(bkIndex, BookmarkList.Count - 1);
			SetNo();
		}

		/// <summary>
		/// ブックマークを削除
		/// </summary>
		public void RemoveBookmark(string path)
		{
			// Only the first bookmark with an exactly equal path is removed; AddBookmark prevents
			// duplicates anyway.
			var model = BookmarkList.FirstOrDefault(x => x.Path == path);
			if(model != null)
			{
				BookmarkList.Remove(model);
				SetNo();
			}
		}

		#endregion ブックマーク

		#region ツールリスト

		/// <summary>
		/// ツールリスト行の削除
		/// </summary>
		private void ToolRemove()
		{
			var index = ToolIndex.Value;
			ToolList.RemoveAt(ToolIndex.Value);
			// Same clamping as for bookmarks, so removing the last tool leaves the row above it
			// selected.
			ToolIndex.Value = Math.Min(index, ToolList.Count - 1);
			SetNo();
		}

		#endregion ツールリスト

		#region インスタンス操作

		/// <summary>
		/// 文字列のタグを置き換え
		/// </summary>
		/// <param name="input">テンプレート</param>
		/// <param name="items">選択している対象パス</param>
		/// <returns>置き換わった文字列</returns>
		private string ReplaceTag(string input, params string[] items)
		{
			// Null or empty templates become an empty string, which GetWorkingFolder then treats
			// as blank.
			if(string.IsNullOrEmpty(input))
			{
				return string.Empty;
			}
			var output = input;
			var buff = new StringBuilder();

			// Quoted tags must be replaced before plain ones: the plain <P> pattern matches inside
			// <<P>>, and replacing it first would leave "<" + paths + ">". IsMatch tests the
			// original input, but once the quoted tag is gone, the plain Replace finds nothing
			// left.
			if(PathRegex_Q.IsMatch(input))
			{
				buff.Clear();
				// Each item is quoted and followed by one space. For example, C:\a\x.jpg and
				// C:\b\y.jpg give "C:\a\x.jpg" "C:\b\y.jpg" with a trailing space. With no items
				// the tag becomes empty.
				items.Aggregate(buff, (s, x) => s.Append("\"" + x + "\" "));
				// An evaluator inserts the text as it is, so a '$' in a path is not read as a
				// substitution.
				output = PathRegex_Q.Replace(output, _ => buff.ToString());
			}
			if(PathRegex.IsMatch(input))
			{
				buff.Clear();
				items.Aggregate(buff, (s, x) => s.Append(x + " "));
				output = PathRegex.Replace(output, _ => buff.ToString());
			}
			if(NameRegex_Q.IsMatch(input))
			{
				buff.Clear();
				// Uses the name part of each path, as returned by Function.GetFileName.
				items.Aggregate(buff, (s, x) => s.Append("\"" + Function.GetFileName(x) + "\" "));
				output = NameRegex_Q.Replace(output, _ => buff.ToString());
			}
			if(NameRegex.IsMatch(input))
			{
				buff.Clear();
				items.Aggregate(buff, (s, x) => s.Append(Function.GetFileName(x) + " "));
				output = NameRegex.Replace(output, _ => buff.ToString());
			}
			if(FolderPathRegex_Q.IsMatch(input))
			{
				buff.Clear();
				// Uses the directory that contains each path.
				items.Aggregate(buff, (s, x) => s.Append("\"" + Path.GetDirectoryName(x) + "\" "));
				output = FolderPathRegex_Q.Replace(output, _ => buff.ToString());
			}
			if(FolderPathRegex.IsMatch(input))
			{
				buff.Clear();
				items.Aggregate(buff, (s, x) => s.Append(Path.GetDirectoryName(x) + " "));
				output = FolderPathRegex.Replace(output, _ => buff.ToString());
			}
			if(FolderNameRegex_Q.IsMatch(input))
			{
				buff.Clear();
				// Uses the name of the directory that contains each path.
				items.Aggregate(buff, (s, x) => s.Append("\"" + Function.GetFileName(Path.GetDirectoryName(x)) + "\" "));
				output = FolderNameRegex_Q.Replace(output, _ => buff.ToString());
			}
			if(FolderNameRegex.IsMatch(input))
			{
				buff.Clear();
				items.Aggregate(buff, (s, x) => s.Append(Function.GetFileName(Path.GetDirectoryName(x)) + " "));
				output = FolderNameRegex.Replace(output, _ => buff.ToString());
			}

			return output;
		}

		/// <summary>
		/// メモリのJsonに保存しないメンバの値をデフォルト値にリセット
		/// </summary>
		public void Reset()
		{
			// Refills both lists from the Default instance passed to the constructor.
			Set(Default);
		}

		/// <summary>
		/// メモリのJsonに保存しないメンバの値を起動時の値にリセット
		/// </summary>
		public void Restore()
		{
			// Refills both lists from the Startup instance, returning them to how they were when
			// this view model was created.
			Set(Startup);
		}

		/// <summary>
		/// Jsonに保存しないメンバにセット
		/// </summary>
		/// <param name="source">設定値元</param>
		private void Set(ExternalToolViewModel source)
		{
			// A null source leaves both lists unchanged.
			if(source == null)
			{
				return;
			}
			ToolList.Clear();
			foreach(var x in source.ToolList)
			{
				// The source's model objects are added directly, not copied, so later edits and
				// SetNo renumbering also reach the models the source holds.
				ToolList.Add(x);
			}
			BookmarkList.Clear();
			foreach(var x in source.BookmarkList)
			{
				BookmarkList.Add(x);
			}
			SetNo();
		}

		/// <summary>
		/// リスト番号をセット
		/// </summary>
		private void SetNo()
		{
			// Numbers rows from 1. The assignment's value becomes the next accumulator, so three
			// rows get 1, 2 and 3.
			_ = BookmarkList.Aggregate(0, (i, x) => x.No.Value = ++i);
			_ = ToolList.Aggregate(0, (i, x) => x.No.Value = ++i);
		}
		#endregion インスタンス操作

	}
}
