/*
 * Builds text lines from a user-defined output pattern, one line per listed item. Tags such as
 * <N>, <P> or <W> are filled from each item's properties, the extract regular expression is run
 * against the chosen part of the item, and $0 to $9 are filled from its groups. A tag written as
 * <digits> is a counter: it starts at the given value, keeps that value's digit count as zero
 * padding, and counts separately for each folder. Execute drives the work and calls ReplaceTag for
 * each item before the match step. Patterns that ran successfully go into two static
 * most-recent-first histories shared by all entries, and the remove and swap commands raise static
 * events that hand the entry to its owner.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Text.RegularExpressions;
using ThumbViewer.Models;
namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// テーブル出力のモデル
    /// </summary>
    internal class TableOutputModel : DisposableBase
    {
        #region 変数群

        /// <summary>
        /// タグのシリアル1の正規表現
        /// </summary>
        private static readonly Regex SerialRegex = new Regex(@"<(\d+)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのパスの正規表現
        /// </summary>
        private static readonly Regex PathRegex = new Regex(@"<P>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの名前の正規表現
        /// </summary>
        private static readonly Regex NameRegex = new Regex(@"<N>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの名前2の正規表現
        /// </summary>
        private static readonly Regex Name2Regex = new Regex(@"<N2>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのフォルダパスの正規表現
        /// </summary>
        private static readonly Regex FolderPathRegex = new Regex(@"<FP>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのフォルダ名の正規表現
        /// </summary>
        private static readonly Regex FolderNameRegex = new Regex(@"<FN>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの拡張子の正規表現
        /// </summary>
        private static readonly Regex ExtRegex = new Regex(@"<E>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのサイズの正規表現
        /// </summary>
        private static readonly Regex SizeRegex = new Regex(@"<S>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのサイズ2の正規表現
        /// </summary>
        private static readonly Regex Size2Regex = new Regex(@"<S2>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの幅の正規表現
        /// </summary>
        private static readonly Regex WidthRegex = new Regex(@"<W>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの幅2の正規表現
        /// </summary>
        private static readonly Regex Width2Regex = new Regex(@"<W2>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの高さの正規表現
        /// </summary>
        private static readonly Regex HeightRegex = new Regex(@"<H>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの高さ2の正規表現
        /// </summary>
        private static readonly Regex Height2Regex = new Regex(@"<H2>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのファイルの種類の正規表現
        /// </summary>
        private static readonly Regex KindRegex = new Regex(@"<K>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの作成日時の正規表現
        /// </summary>
        private static readonly Regex DateCreatedRegex = new Regex(@"<D1>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの更新日時の正規表現
        /// </summary>
        private static readonly Regex DateModifiedRegex = new Regex(@"<D2>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのパスの正規表現
        /// </summary>
        private static readonly Regex PathRegex_Q = new Regex(@"<<P>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの名前の正規表現
        /// </summary>
        private static readonly Regex NameRegex_Q = new Regex(@"<<N>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの名前2の正規表現
        /// </summary>
        private static readonly Regex Name2Regex_Q = new Regex(@"<<N2>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのフォルダパスの正規表現
        /// </summary>
        private static readonly Regex FolderPathRegex_Q = new Regex(@"<<FP>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグのフォルダ名の正規表現
        /// </summary>
        private static readonly Regex FolderNameRegex_Q = new Regex(@"<<FN>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// タグの拡張子の正規表現
        /// </summary>
        private static readonly Regex ExtRegex_Q = new Regex(@"<<E>>", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        /// <summary>
        /// 対象一覧
        /// </summary>
        public static Array TargetList { get; } = Enum.GetValues(typeof(TargetParts));

        /// <summary>
        /// 大文字小文字一覧
        /// </summary>
        public static Array TreatList { get; } = Enum.GetValues(typeof(CaseTreats));

        /// <summary>
        /// 抽出パターンの履歴
        /// </summary>
        public static ObservableCollection<string> ExtractHistory { get; } = new ObservableCollection<string>();

        /// <summary>
        /// 出力パターンの履歴
        /// </summary>
        public static ObservableCollection<string> OutputHistory { get; } = new ObservableCollection<string>();

        #endregion 変数群

        /// <summary>
        /// Runs once before the first entry is used, so the histories are filled from the user
        /// settings a single time and shared by every entry.
        /// </summary>
        static TableOutputModel()
        {
            //カスタムコマンド用
            RemoveRequest = b => { };
            // Both events start with an empty handler, so the Invoke calls made by RemoveCommand
            // and SwapCommand do not throw when no owner has subscribed.
            SwapRequest = b => { };

            //履歴を登録
            if (Setting.User.TryLoadArray($"{OperateKind.テーブル出力}_Extract", out string[] extracts))
            {
                // Stored extract patterns are appended in the order they were saved; nothing is
                // added when the setting is absent.
                foreach (var item in extracts)
                {
                    ExtractHistory.Add(item);
                }
            }
            // Output patterns are restored the same way from their own key.
            if (Setting.User.TryLoadArray($"{OperateKind.テーブル出力}_Output", out string[] outputs))
            {
                foreach (var item in outputs)
                {
                    OutputHistory.Add(item);
                }
            }
        }

        /// <summary>
        /// 見出しの初期化
        /// </summary>
        public ReactivePropertySlim<string> Header { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 上部の項目かどうかの初期化
        /// </summary>
        public ReactivePropertySlim<bool> IsTop { get; } = new ReactivePropertySlim<bool>(mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 抽出パターンの初期化
        /// </summary>
        public ReactivePropertySlim<string> ExtractPattern { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 抽出パターンエラーメッセージの初期化
        /// </summary>
        public ReadOnlyReactivePropertySlim<string> ExtractErrorMessage { get; }

        /// <summary>
        /// 出力パターンの初期化
        /// </summary>
        public ReactivePropertySlim<string> OutputPattern { get; } = new ReactivePropertySlim<string>(mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 対象の初期化
        /// </summary>
        public ReactivePropertySlim<TargetParts> Target { get; } = new ReactivePropertySlim<TargetParts>(TargetParts.名前, mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 大文字小文字の初期化
        /// </summary>
        public ReactivePropertySlim<CaseTreats> Treat { get; } = new ReactivePropertySlim<CaseTreats>(CaseTreats.無視する, mode: ReactivePropertyMode.Default);

        /// <summary>
        /// 項目削除要求
        /// </summary>
        public static event Action<TableOutputModel> RemoveRequest;

        /// <summary>
        /// エントリー入れ換え要求
        /// </summary>
        public static event Action<TableOutputModel> SwapRequest;

        //--------
        //-----public-----
        //--------
        #region コマンド系

        /// <summary>
        /// 除去コマンドの初期化
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand RemoveCommand { get; } = new ReactiveCommand();

        /// <summary>
        /// 入替コマンドの初期化
        /// </summary>
        [JsonIgnore]
        public ReactiveCommand SwapCommand { get; } = new ReactiveCommand();

        #endregion コマンド系
        /// <summary>
        /// コンストラクタ
        /// </summary>
        public TableOutputModel()
        {
            //抽出パターンのエラーメッセージ
            ExtractErrorMessage = ExtractPattern.Select(x =>
            {
                // An empty pattern counts as valid because Execute then falls back to matching the
                // whole target.
                if (string.IsNullOrEmpty(x))
                {
                    return string.Empty;
                }

                try
                {
                    // The pattern is built only to test its syntax, without the case option chosen
                    // in Treat, and the instance is discarded.
                    _ = new Regex(x);
                }
                catch (Exception ex)
                {
                    // The parser's message becomes the error text for this entry, recomputed each
                    // time ExtractPattern changes.
                    return ex.Message;
                }

                return string.Empty;
            }).ToReadOnlyReactivePropertySlim();

            //除去コマンド
            RemoveCommand.Subscribe(() => RemoveRequest.Invoke(this));

            //入替コマンド
            SwapCommand.Subscribe(() => SwapRequest.Invoke(this));
        }

        /// <summary>
        /// クリアする
        /// </summary>
        public void Clear()
        {
            // Restores the same defaults the properties start with; Header and IsTop are left
            // unchanged.
            ExtractPattern.Value = string.Empty;
            OutputPattern.Value = string.Empty;
            Target.Value = TargetParts.名前;
            Treat.Value = CaseTreats.無視する;
        }

        /// <summary>
        /// 出力する
        /// </summary>
        /// <returns></returns>
        public List<string> Execute(IEnumerable<ItemModel> items)
        {
            // Holds the result of the switch for the current item.
            Match match = null;
            string line;
            List<string> output = new List<string>();
            Regex regex;

            //正規表現
            try
            {
                // An empty extract pattern becomes ^.*$, so the whole target matches and $0 holds
                // it. Only 区別する makes matching case sensitive; any other Treat value ignores case.
                regex = new Regex(string.IsNullOrEmpty(ExtractPattern.Value) ? "^.*$" : ExtractPattern.Value, Treat.Value == CaseTreats.区別する ? RegexOptions.None : RegexOptions.IgnoreCase);
            }
            catch (Exception ex)
            {
                // A bad pattern stops the run before any item is processed; the warning names the
                // entry by its Header and the caller gets null rather than an empty list, so
                // callers must check for null.
                Function.Warning(string.Format("{0}の抽出パターンの正規表現が不正です。\n{1}", Header.Value, ex.Message));
                return null;
            }

            //親要素ごとに連番の数を固定
            var serial_def = new List<int[]>();
            // Each counter tag in the output pattern is recorded as a pair of start value and
            // digit count, read once here and copied per folder below.
            if (!string.IsNullOrEmpty(OutputPattern.Value))
            {
                for (int i = 0; i < OutputPattern.Value.Length; ++i)
                {
                    // The search restarts from i, and setting i to the match index lets ++i step
                    // just past the opening bracket, so the next search finds the following tag.
                    // For example <001>_<5> yields the pairs 1,3 and 5,1.
                    match = SerialRegex.Match(OutputPattern.Value, i);
                    if (!match.Success)
                    {
                        break;
                    }

                    // The digit count keeps leading zeros, so <001> pads to three digits while <1>
                    // does not pad.
                    serial_def.Add(new int[] { int.Parse(match.Groups[1].Value), match.Groups[1].Length });
                    i = match.Index;
                }
            }

            //対象
            var serial_dic = new Dictionary<string, List<int[]>>();
            List<int[]> serial_work;
            try
            {
                // Items are processed in the order given, and one line is produced per item even
                // when the extract pattern does not match.
                foreach (var item in items)
                {
                    //親項目ごとの初期化
                    if (!serial_dic.TryGetValue(item.DirPath, out serial_work))
                    {
                        // On the first item of a folder the start values are copied, so each
                        // DirPath counts on its own from the given start and the shared
                        // definitions are never changed.
                        serial_work = new List<int[]>();
                        foreach (var serial in serial_def)
                        {
                            serial_work.Add(new int[] { serial[0], serial[1] });
                        }
                        serial_dic.Add(item.DirPath, serial_work);
                    }

                    // Tags are filled before the match step, so $n placeholders pass through
                    // ReplaceTag untouched and receive group values afterwards. ReplaceTag also
                    // advances this folder's counters.
                    line = ReplaceTag(item, OutputPattern.Value, serial_work);

                    // Chooses which part of the item the extract pattern is matched against.
                    switch (Target.Value)
                    {
                        case TargetParts.名前:
                            match = regex.Match(item.Name);
                            break;

                        case TargetParts.拡張子:
                            // Folders have no extension to match, so match is null and every $n
                            // placeholder is later removed.
                            if (item.IsFolder)
                            {
                                match = null;
                            }
                            else
                            {
                                match = regex.Match(item.Ext);
                            }
                            break;

                        case TargetParts.全体:
                            match = regex.Match(item.FullName);
                            break;

                        case TargetParts.種類:
                            match = regex.Match(item.FileKind);
                            break;
                    }

                    // Groups beyond the ninth are ignored because the placeholders are single
                    // digits.
                    if (match != null && match.Success)
                    {
                        for (int i = 0; (i < match.Groups.Count) && (i < 10); ++i)
                        {
                            // Each $i is replaced with group i, and a group that took no part in
                            // the match gives an empty string. Example: extract (\d+)x(\d+) on the
                            // name img_640x480 with output $1-$2 gives 640-480.
                            line = Regex.Replace(line, string.Format(@"\${0}", i), match.Groups[i].Value);
                        }
                    }

                    //$0から$9まで置き換えた残りのやつ
                    line = Regex.Replace(line, @"\$\d", string.Empty);
                    // Placeholders for groups that do not exist, or all of them when nothing
                    // matched, have just been removed; in the example above a name without a match
                    // gives just -.
                    output.Add(line);
                }

                //抽出履歴の保存
                if (!string.IsNullOrEmpty(ExtractPattern.Value))
                {
                    // Histories change only after every item succeeded. A new pattern goes to the
                    // front, an existing one is moved to the front, and one already at the front
                    // stays put.
                    var i = ExtractHistory.IndexOf(ExtractPattern.Value);
                    if (i < 0)
                    {
                        ExtractHistory.Insert(0, ExtractPattern.Value);
                    }
                    else if (1 <= i)
                    {
                        ExtractHistory.Move(i, 0);
                    }
                    // At most one pattern was added, so removing the oldest once keeps the list at
                    // 20 entries.
                    if (20 < ExtractHistory.Count)
                    {
                        ExtractHistory.RemoveAt(ExtractHistory.Count - 1);
                    }
                }

                //出力履歴の保存
                if (!string.IsNullOrEmpty(OutputPattern.Value))
                {
                    // Output patterns follow the same most-recent-first rule and 20-entry limit.
                    var i = OutputHistory.IndexOf(OutputPattern.Value);
                    if (i < 0)
                    {
                        OutputHistory.Insert(0, OutputPattern.Value);
                    }
                    else if (1 <= i)
                    {
                        OutputHistory.Move(i, 0);
                    }
                    if (20 < OutputHistory.Count)
                    {
                        OutputHistory.RemoveAt(OutputHistory.Count - 1);
                    }
                }
            }
            catch (Exception ex)
            {
                // Any failure while building lines discards the partial output and returns null
                // after showing the error with this entry's Header.
                Function.DisplayException(string.Format("テーブル出力中に{0}でエラーが発生しました。", Header.Value), ex);
                return null;
            }

            // One line per item, in item order.
            return output;
        }

        /// <summary>
        /// タグを置き換える
        /// </summary>
        /// <param name="item"></param>
        /// <param name="input"></param>
        /// <returns></returns>
        //--------
        //-----private-----
        //--------
        private string ReplaceTag(ItemModel item, string input, List<int[]> serial_list)
        {
            // An empty output pattern gives an empty line for every item.
            if (string.IsNullOrEmpty(input))
            {
                return string.Empty;
            }

            string output = input;

            //データベースの物は仮想フォルダのパスを見せる
            if (item.Kind == NodeKinds.Virtual)
            {
                // Quoted forms such as <<P>> must be replaced before the plain <P>, otherwise <P>
                // would match inside them and leave the value wrapped in angle brackets. Virtual
                // items show the folder path joined to FullName instead of FullPath.
                output = PathRegex_Q.Replace(output, "\"" + item.DirPath + @"\" + item.FullName + "\"");
                output = PathRegex.Replace(output, item.DirPath + @"\" + item.FullName);
            }
            else
            {
                output = PathRegex_Q.Replace(output, "\"" + item.FullPath + "\"");
                output = PathRegex.Replace(output, item.FullPath);
            }

            // <N> always uses FullName, for every kind of item.
            output = NameRegex_Q.Replace(output, "\"" + item.FullName + "\"");
            output = NameRegex.Replace(output, item.FullName);
            // For NotExists items <N2> falls back to FullName; otherwise it uses Name.
            if (item.Kind == NodeKinds.NotExists)
            {
                output = Name2Regex_Q.Replace(output, "\"" + item.FullName + "\"");
                output = Name2Regex.Replace(output, item.FullName);
            }
            else
            {
                output = Name2Regex_Q.Replace(output, "\"" + item.Name + "\"");
                output = Name2Regex.Replace(output, item.Name);
            }

            // The extension is blank for folders, NotExists items and items without an extension,
            // in both quoted and plain form.
            if (item.IsFolder || item.Kind == NodeKinds.NotExists || string.IsNullOrEmpty(item.Ext))
            {
                output = ExtRegex_Q.Replace(output, string.Empty);
                output = ExtRegex.Replace(output, string.Empty);
            }
            else
            {
                output = ExtRegex_Q.Replace(output, "\"" + item.Ext + "\"");
                output = ExtRegex.Replace(output, item.Ext);
            }

            output = FolderPathRegex_Q.Replace(output, "\"" + item.DirPath + "\"");
            output = FolderPathRegex.Replace(output, item.DirPath);
            // <FN> takes the text after the last backslash, so C:\photos\cats gives cats; a
            // DirPath with no backslash is used whole.
            var pos = item.DirPath.LastIndexOf('\\');
            if (0 <= pos)
            {
                output = FolderNameRegex_Q.Replace(output, "\"" + item.DirPath.Substring(pos + 1) + "\"");
                output = FolderNameRegex.Replace(output, item.DirPath.Substring(pos + 1));
            }
            else
            {
                output = FolderNameRegex_Q.Replace(output, "\"" + item.DirPath + "\"");
                output = FolderNameRegex.Replace(output, item.DirPath);
            }

            // Size, width and height have no quoted form. <S> is the raw size number and <S2> the
            // item's SizeString; both are blank for folders and NotExists items.
            if (item.IsFolder || item.Kind == NodeKinds.NotExists)
            {
                output = SizeRegex.Replace(output, string.Empty);
                output = Size2Regex.Replace(output, string.Empty);
            }
            else
            {
                output = SizeRegex.Replace(output, string.Format("{0}", item.Size));
                output = Size2Regex.Replace(output, item.SizeString);
            }

            // Width tags are also blank when the width is zero or less.
            if (item.IsFolder || item.Width <= 0 || item.Kind == NodeKinds.NotExists)
            {
                output = WidthRegex.Replace(output, string.Empty);
                output = Width2Regex.Replace(output, string.Empty);
            }
            else
            {
                output = WidthRegex.Replace(output, string.Format("{0}", item.Width));
                output = Width2Regex.Replace(output, item.WidthString.Value);
            }

            // Height tags follow the same rule as width, blank when the height is zero or less.
            if (item.IsFolder || item.Height <= 0 || item.Kind == NodeKinds.NotExists)
            {
                output = HeightRegex.Replace(output, string.Empty);
                output = Height2Regex.Replace(output, string.Empty);
            }
            else
            {
                output = HeightRegex.Replace(output, string.Format("{0}", item.Height));
                output = Height2Regex.Replace(output, item.HeightString.Value);
            }

            // Kind and the two date tags are filled for every item, folders included.
            output = KindRegex.Replace(output, item.FileKind);
            output = DateCreatedRegex.Replace(output, item.DateCreatedString);
            output = DateModifiedRegex.Replace(output, item.DateModifiedString);

            //連番が1種類だけだということはありえないのでレコードで構成する
            foreach (var serial in serial_list)
            {
                // Each counter replaces only the first remaining counter tag, so the n-th counter
                // fills the n-th tag in the pattern. The number is padded with zeros to the tag's
                // digit count but never cut: with <01>, counters 9, 10 and 100 give 09, 10 and
                // 100.
                output = SerialRegex.Replace(output, string.Format("{0}", serial[0]).PadLeft(serial[1], '0'), 1);
                // The counter rises by one for the next item in the same folder, since serial_list
                // is that folder's own list.
                serial[0]++;
            }

            return output;
        }
    }
}
