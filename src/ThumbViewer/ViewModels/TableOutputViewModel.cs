/*
 * Builds a table from a set of items: each column turns the items into one string per item, the
 * column lists are transposed into the rows held in Preview, and those rows are copied to the
 * clipboard or written to a text or xlsx file in the folder last given to SetCurrentNode. The
 * constructor reads column definitions, file name, format and encoding from user settings, and
 * Clearance writes them back on dispose. Adding, removing and swapping columns keeps headers
 * numbered in order and marks the first column as top. Column sets can also be stored and recalled
 * through the inherited memory entries.
 */
using System;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.IO;
using System.Linq;
using Reactive.Bindings;
using System.Drawing;
using System.Text;
using Common;
using OfficeOpenXml;
using System.Collections.Generic;
using Newtonsoft.Json;
using ThumbViewer.Models;
using System.Reactive.Linq;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// The base element type is a column set as (extract pattern, output pattern, target, treat)
    /// tuples, the shape SaveMemoryCommand stores and SetColumns reads back.
    /// </summary>
    class TableOutputViewModel : MemoryManager<(string, string, TargetParts, CaseTreats)[]>, IOperate
    {
        public Array TextEncodeList { get; } = Enum.GetValues(typeof(TextEncode));
        public Array FileFormatList { get; } = Enum.GetValues(typeof(FileFormat));
        public FontModel Font => Setting.FontOption[FontKind.ダイアログ];
        /// <summary>
        /// Destination folder for saved files; while it is null or empty, SaveToFile returns
        /// without writing.
        /// </summary>
        string folder_path;
        public OperateKind Kind { get; } = OperateKind.テーブル出力;
        public ObservableCollection<TableOutputModel> Columns { get; } = new ObservableCollection<TableOutputModel>();
        public string FileName { get; set; }
        public string Separator { get; set; }

        public ReactivePropertySlim<bool> ConfirmShow { get; } = new ReactivePropertySlim<bool>(false);
        public ObservableCollection<List<string>> Preview { get; } = new ObservableCollection<List<string>>();

        public ReactivePropertySlim<TextEncode> Encode { get; }
        public ReactivePropertySlim<FileFormat> Format { get; }
        public ReadOnlyReactivePropertySlim<bool> IsUnicode { get; }

        public ReactivePropertySlim<bool> BOM { get; }
        public ReactivePropertySlim<bool> BigEndian { get; }

        public ReactiveCommand AddColumnCommand { get; } = new ReactiveCommand();

        public ReactiveCommand PreviewCommand { get; } = new ReactiveCommand();
        public ReactiveCommand CopyCommand { get; } = new ReactiveCommand();
        public ReactiveCommand ClearCommand { get; } = new ReactiveCommand();
        public ReactiveCommand SaveToFileCommand { get; } = new ReactiveCommand();

        /// <summary>
        /// Both events start with empty handlers, so raising them needs no null check.
        /// </summary>
        public event Action ExecuteRequest = () => { };

        public event Action<int> ColumnChanged = _ => { };

        public TableOutputViewModel() : base(@"Setting\TableOutput")
        {
            FileName = Setting.User.Table_FileName;
            Encode = new ReactivePropertySlim<TextEncode>((TextEncode)Setting.User.Table_Encode);
            Format = new ReactivePropertySlim<FileFormat>((FileFormat)Setting.User.Table_Format);
            BOM = new ReactivePropertySlim<bool>(Setting.User.Table_BOM);
            BigEndian = new ReactivePropertySlim<bool>(Setting.User.Table_BigEndian);
            // True only for the text format with UTF8, UTF16 or UTF32, and recomputed whenever
            // either property changes; for example, xlsx with UTF8 gives false.
            IsUnicode = Format.CombineLatest(Encode, (f, e) => f == FileFormat.テキスト && (e == TextEncode.UTF16 || e == TextEncode.UTF8 || e == TextEncode.UTF32)).ToReadOnlyReactivePropertySlim(false);

            AddColumnCommand.Subscribe(AddColumn);
            // The command builds no rows itself; rows come from ListOutExecute, which takes the
            // items as its argument.
            PreviewCommand.Subscribe(() => ExecuteRequest());
            CopyCommand.Subscribe(CopyToClipboard);
            ClearCommand.Subscribe(Clear);
            SaveToFileCommand.Subscribe(SaveToFile);
            SaveMemoryCommand.Subscribe(() => SaveMemory(Columns.Select(x => (x.ExtractPattern.Value, x.OutputPattern.Value, x.Target.Value, x.Treat.Value)).ToArray()));
            // Removal and move requests arrive through static TableOutputModel events, with the
            // column as the argument.
            TableOutputModel.RemoveRequest += RemoveColumn;
            TableOutputModel.SwapRequest += SwapColumn;
            if (Setting.User.TryLoadArray(GetType().Name, out string[] json_array))
            {
                try
                {
                    // Each stored entry is one column serialized as JSON; a failing entry ends the
                    // loop, and the columns read before it are kept.
                    foreach (var json in json_array)
                    {
                        var column = JsonConvert.DeserializeObject<TableOutputModel>(json);
                        if (column != null) Columns.Add(column);
                    }
                }
                catch { }
            }
            // Ensures at least one column when nothing was stored or nothing could be read.
            if (!Columns.Any()) AddColumn();
        }
        private void AddColumn()
        {
            var column = new TableOutputModel();
            // The header number follows the current count, so with two columns present the new one
            // is 列3.
            column.Header.Value = $"列{Columns.Count + 1}";

            if (!Columns.Any()) column.IsTop.Value = true;
            Columns.Add(column);
        }

        public void ListOutExecute(IEnumerable<Models.ItemModel> target_items)
        {
            var ret = new List<List<string>>();
            List<string> temp;
            // Any column with an extract error blocks the whole run, and the warning names the
            // first such column's header.
            var first = Columns.FirstOrDefault(x => !string.IsNullOrEmpty(x.ExtractErrorMessage.Value));
            if (first != null)
            {
                Function.Warning($"{first.Header.Value}にエラーがあります。");
                return;
            }

            foreach (var column in Columns)
            {
                // Each column yields one list holding a string per item; a null result stops the
                // run and leaves the previous Preview untouched.
                temp = column.Execute(target_items);
                if (temp == null) return;
                ret.Add(temp);
            }
            Preview.Clear();
            // Transposes the column lists into rows: with 2 columns and 3 items, ret holds 2 lists
            // of 3 and Preview gets 3 rows of 2 cells.
            for (int i = 0; i < target_items.Count(); i++)
            {
                Preview.Add(new List<string>());
                for (int j = 0; j < ret.Count; j++)
                {
                    Preview.Last().Add(ret[j][i]);
                }
            }
            // Every row holds one cell per column, so the column count is known even with no rows.
            ColumnChanged(ret.Count);
            ConfirmShow.Value = true;
        }

        private void RemoveColumn(TableOutputModel column)
        {
            // The last remaining column cannot be removed; the survivors are then renumbered from
            // 列1.
            if (Columns.Count <= 1) return;
            Columns.Remove(column);
            for (int i = 0; i < Columns.Count; i++) Columns[i].Header.Value = $"列{i + 1}";
            Columns.First().IsTop.Value = true;
        }

        private void CopyToClipboard()
        {
            var sb = new StringBuilder();
            foreach (var row in Preview)
            {
                for (int j = 0; j < row.Count; j++)
                {
                    sb.Append(row[j]);
                    // The separator goes only between cells and is skipped when empty, so row
                    // ["a","b"] with "," gives "a,b" followed by a line break.
                    if (j != row.Count - 1 && !string.IsNullOrEmpty(Separator)) sb.Append(Separator);
                }
                sb.AppendLine();
            }
            System.Windows.Clipboard.SetText(sb.ToString());
        }

        private void SaveToFile()
        {
            // Three checks run before any path is built: the name must be present, it must contain
            // no invalid file name characters, and a folder must be set.
            if (string.IsNullOrEmpty(FileName))
            {
                Function.Information("保存ファイル名を入力して下さい。");
                return;
            }
            if (FileName.Any(x => Path.GetInvalidFileNameChars().Contains(x)))
            {
                Function.Warning("ファイル名に使用できない文字が含まれています。");
                return;
            }
            if (string.IsNullOrEmpty(folder_path)) return;

            string path;
            var name = Path.GetFileNameWithoutExtension(FileName);
            var extension = Path.GetExtension(FileName);

            // A name without an extension takes one from Format, so "report" saved as xlsx becomes
            // report.xlsx.
            if (string.IsNullOrEmpty(extension))
            {
                switch (Format.Value)
                {
                    case FileFormat.テキスト: extension = "txt"; break;
                    case FileFormat.xlsx: extension = "xlsx"; break;
                }
            }
            // Counts up until a free name is found: report.xlsx, then report(1).xlsx,
            // report(2).xlsx and so on.
            for (int i = 0; ; i++)
            {
                // The extension is appended, not swapped, so a dotted name such as "v1.2" keeps its
                // tail; "txt" and ".txt" from FileName give the same path.
                if (i == 0) path = Path.Combine(folder_path, $"{name}.{extension.TrimStart('.')}");
                else path = Path.Combine(folder_path, $"{name}({i}).{extension.TrimStart('.')}");
                // A directory with the same name also counts as taken.
                if (!File.Exists(path) && !Directory.Exists(path)) break;
            }
            switch (Format.Value)
            {
                case FileFormat.テキスト: SaveAsText(path); break;
                case FileFormat.xlsx: SaveAsXlsx(path); break;
            }
        }

        private void SaveAsText(string path)
        {
            try
            {
                Encoding encoding;
                // The BOM flag controls the preamble of the three UTF encodings, and BigEndian
                // controls the byte order of UTF16 and UTF32; Shift_JIS ignores both.
                switch (Encode.Value)
                {
                    case TextEncode.SJIS: encoding = Encoding.GetEncoding("Shift_JIS"); break;
                    case TextEncode.UTF8: encoding = new UTF8Encoding(BOM.Value); break;
                    case TextEncode.UTF16: encoding = new UnicodeEncoding(BigEndian.Value, BOM.Value); break;
                    case TextEncode.UTF32: encoding = new UTF32Encoding(BigEndian.Value, BOM.Value); break;
                    default: return;
                }
                // FileMode.Create truncates any existing file, though SaveToFile passes a path
                // that did not exist when checked.
                using (var writer = new StreamWriter(new FileStream(path, FileMode.Create), encoding))
                {
                    foreach (var row in Preview)
                    {
                        for (int j = 0; j < row.Count; j++)
                        {
                            writer.Write(row[j]);
                            if (j != row.Count - 1 && !string.IsNullOrEmpty(Separator)) writer.Write(Separator);
                        }
                        writer.WriteLine();
                    }
                }
            }
            catch (Exception ex)
            {
                Function.DisplayException("ファイル保存中にエラーが発生しました。", ex);
            }
        }

        private void SaveAsXlsx(string path)
        {
            try
            {
                var fi = new FileInfo(path);
                using (ExcelPackage pkg = new ExcelPackage(fi))
                {
                    var ws = pkg.Workbook.Worksheets.Add("Sheet1");
                    // Cells are 1-based, so Preview[0][0] lands in cell A1.
                    for (int j = 0; j < Preview.Count; j++)
                    {
                        for (int k = 0; k < Preview[j].Count; k++)
                        {
                            // setting cell value
                            ws.Cells[j + 1, k + 1].Value = Preview[j][k];
                        }
                    }

                    // The font is applied to the full sheet range, not just the filled cells, so
                    // it also covers cells typed in later.
                    ws.Cells[1, 1, ExcelPackage.MaxRows, ExcelPackage.MaxColumns].Style.Font.SetFromFont(new Font("ＭＳ ゴシック", 9));
                    pkg.Save();
                }

            }
            catch (Exception ex)
            {
                Function.DisplayException("ファイル保存中にエラーが発生しました。", ex);
            }
        }

        public void SetCurrentNode(string path)
        {
            // Null is stored as empty, which makes SaveToFile stop before saving.
            folder_path = path ?? string.Empty;
        }
        public void OnClosing(object sender, CancelEventArgs e)
        {
            // Hides the confirmation and drops the preview rows, so the next run starts from an
            // empty table.
            ConfirmShow.Value = false;
            Preview.Clear();
        }
        private void Clear()
        {
            foreach (var item in Columns)
            {
                item.Clear();
            }
        }

        protected override void CallMemory()
        {
            // Item1 of the selected entry is its name and Item2 its column tuples.
            MemoryName.Value = SelectedMemory.Value.Item1;
            SetColumns(SelectedMemory.Value.Item2);
        }
        private void SetColumns(IEnumerable<(string extract, string output, TargetParts target, CaseTreats treat)> element_array)
        {
            // Columns are rebuilt through AddColumn, so headers restart at 列1 and the first is
            // marked top; an empty set leaves no columns at all.
            Columns.Clear();

            foreach (var (extract, output, target, treat) in element_array)
            {
                AddColumn();
                var column = Columns.Last();
                (column.ExtractPattern.Value, column.OutputPattern.Value, column.Target.Value, column.Treat.Value) = (extract, output, target, treat);
            }
        }
        private void SwapColumn(TableOutputModel column_l)
        {
            var index = Columns.IndexOf(column_l);
            // The column moves one place left; -1 means it was not found and 0 means it is already
            // first, and both do nothing.
            if (index <= 0) return;
            var column_r = Columns[index - 1];

            // After the swap, column_l sits at index - 1 and takes header 列{index}, while column_r
            // takes 列{index + 1}.
            column_l.Header.Value = $"列{index}";
            column_r.Header.Value = $"列{index + 1}";
            // The top flags change only when the swap involves the first position.
            if (index == 1)
            {
                column_l.IsTop.Value = true;
                column_r.IsTop.Value = false;
            }
            Columns[index - 1] = column_l;
            Columns[index] = column_r;
        }

        protected override void Clearance(bool disposing)
        {
            if (disposing)
            {
                // Stores the shared extract and output histories, each column as JSON in the same
                // form the constructor reads, and the file options as plain values.
                Setting.User.StoreArray(Kind + "_Extract", TableOutputModel.ExtractHistory.ToArray());
                Setting.User.StoreArray(Kind + "_Output", TableOutputModel.OutputHistory.ToArray());
                Setting.User.StoreArray(GetType().Name, Columns.Select(x => JsonConvert.SerializeObject(x)).ToArray());
                Setting.User.Table_FileName = FileName;
                Setting.User.Table_Encode = (int)Encode.Value;
                Setting.User.Table_Format = (int)Format.Value;
                Setting.User.Table_BOM = BOM.Value;
                Setting.User.Table_BigEndian = BigEndian.Value;
            }
        }
    }
}
