/*
 * Rewrites the creation time and last-write time of files and folders from two date inputs, each
 * of which can be switched on or off. The inputs start from the user settings, can be saved and
 * recalled as named memories through the base class, and are written back to the settings on
 * disposal. Execute checks every enabled input and stores the parsed values in private fields,
 * then raises ExecuteRequest. SetDate uses those stored fields, so it applies the values from the
 * last successful Execute and not the inputs as they stand now.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using Common;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// The memory tuple holds the created text, the created switch, the modified text and the
    /// modified switch, written by SaveMemory and read back by CallMemory.
    /// </summary>
    class SetDateViewModel : MemoryManager<(string, bool, string, bool)>, IOperate
    {
        /// <summary>
        /// 処理区分
        /// </summary>
        public OperateKind Kind { get; } = OperateKind.時刻書き換え;

        /// <summary>
        /// 操作要求
        /// </summary>
        public event Action ExecuteRequest = new Action(() => { });

        /// <summary>
        /// 作成日時
        /// </summary>
        public DateFilterModel Created { get; }

        /// <summary>
        /// 変更日時
        /// </summary>
        public DateFilterModel Modified { get; }

        /// <summary>
        /// ユーザが入力した作成日時
        /// </summary>
        DateTime created;

        /// <summary>
        /// ユーザが入力した変更日時
        /// </summary>
        DateTime modifyed;

        /// <summary>
        /// 指定した日時に設定する
        /// </summary>
        public ReactiveCommand ExecuteCommand { get; }

        /// <summary>
        /// 現在日時を設定する
        /// </summary>
        public ReactiveCommand SetNowCommand { get; }

        //=============================================================================================

        /// <summary>
        /// コンストラクタ
        /// </summary>
        public SetDateViewModel() : base("Setting\\SetDate")
        {
            // Restores the last used inputs and switches; Clearance writes them back on disposal.
            this.Created = new DateFilterModel(Setting.User.SetDate_Created);
            this.Created.Valid.Value = Setting.User.SetDate_CreatedValid;
            this.Modified = new DateFilterModel(Setting.User.SetDate_Modified);
            this.Modified.Valid.Value = Setting.User.SetDate_ModifiedValid;

            // Execution is allowed while at least one input is switched on; the true argument
            // enables the command before either source has reported.
            this.ExecuteCommand = this.Created.Valid.CombineLatest(this.Modified.Valid, (b1, b2) => b1 | b2).ToReactiveCommand(true);
            this.ExecuteCommand.Subscribe(this.Execute);

            this.SetNowCommand = new ReactiveCommand();
            this.SetNowCommand.Subscribe(_ => this.SetNow());

            // 保存時に引数を生成する
            this.SaveMemoryCommand.Subscribe(() =>
            {
                // Dates are stored as DateFilterModel text, which CallMemory parses back with
                // DateTime.TryParse.
                this.SaveMemory((this.Created.ToString(), this.Created.Valid.Value, this.Modified.ToString(), this.Modified.Valid.Value));
            });
        }

        /// <summary>
        /// 保存データの呼出し
        /// </summary>
        protected override void CallMemory()
        {
            // Item1 is the memory's name and Item2 its tuple of saved values.
            this.MemoryName.Value = this.SelectedMemory.Value.Item1;
            DateTime result;
            var (created_string, created_valid, modifyed_string, modifyed_valid) = (this.SelectedMemory.Value.Item2);
            // Text that does not parse leaves the current date input as it was, but the saved
            // switch below is still applied.
            if (DateTime.TryParse(created_string, out result))
            {
                this.Created.SetDate(result);
            }
            this.Created.Valid.Value = created_valid;
            if (DateTime.TryParse(modifyed_string, out result))
            {
                this.Modified.SetDate(result);
            }
            this.Modified.Valid.Value = modifyed_valid;
        }

        /// <summary>
        /// 指定した項目に今の設定の日時を適用する
        /// </summary>
        /// <param name="item">項目</param>
        public void SetDate(ItemModel item)
        {
            // Writes this.created from the last Execute, even if the inputs have been edited since
            // then.
            if (this.Created.Valid.Value)
            {
                // ユーザが入力した作成日時へ上書き
                if (item.IsFolder)
                {
                    // Folders need the Directory API and files the File API; exceptions from
                    // either, such as a missing path, are not caught here.
                    System.IO.Directory.SetCreationTime(item.FullPath, this.created);
                }
                else
                {
                    System.IO.File.SetCreationTime(item.FullPath, this.created);
                }
            }
            if (this.Modified.Valid.Value)
            {
                // ユーザが入力した更新日時へ上書き
                if (item.IsFolder)
                {
                    System.IO.Directory.SetLastWriteTime(item.FullPath, this.modifyed);
                }
                else
                {
                    System.IO.File.SetLastWriteTime(item.FullPath, this.modifyed);
                }
            }
        }

        /// <summary>
        /// 日時入力の初期値を上書き
        /// </summary>
        void SetNow()
        {
            // One DateTime.Now reading is used so both inputs receive exactly the same time.
            var set = DateTime.Now;
            this.Created.SetDate(set);
            this.Modified.SetDate(set);
        }
        
        /// <summary>
        /// 実行が押された場合の処理
        /// </summary>
        void Execute()
        {
            // ユーザ入力の時刻判別
            if (this.Created.Valid.Value)
            {
                // The out argument writes the field directly. If the created date parses but the
                // modified date then fails, the created field is already updated.
                if (!this.Created.ToDateTime(out this.created))
                {
                    Function.Warning("作成日時の指定が不正です。");
                    return;
                }
            }
            if (this.Modified.Valid.Value)
            {
                if (!this.Modified.ToDateTime(out this.modifyed))
                {
                    Function.Warning("更新日時の指定が不正です。");
                    return;
                }
            }
            // Reached only when every enabled input parsed, so the stored fields are ready for
            // SetDate.
            this.ExecuteRequest();
        }

        /// <summary>
        /// 開放処理
        /// </summary>
        protected override void Clearance(bool disposing)
        {
            // Saves the inputs whatever the disposing flag is, so the next instance starts from
            // these values.
            Setting.User.SetDate_Created = this.Created.ToString();
            Setting.User.SetDate_CreatedValid = this.Created.Valid.Value;
            Setting.User.SetDate_Modified = this.Modified.ToString();
            Setting.User.SetDate_ModifiedValid = this.Modified.Valid.Value;
        }
    }
}
