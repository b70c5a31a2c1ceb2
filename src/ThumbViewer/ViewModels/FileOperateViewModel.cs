/*
 * Collects the file-operation dialog's sub view models and turns each one's execute request into a
 * single OperateRequest that names the operation to run. Show opens the panel through the shared
 * setting, selects the tab for the requested kind and asks the view for focus. New-item and rename
 * targets set through the temporary methods are released whenever the selected tab changes, so
 * they last only while the tab they were set on stays selected.
 */
using System;
using System.ComponentModel;
using Reactive.Bindings;
using ThumbViewer.Models;
using Common;

namespace ThumbViewer.ViewModels
{
    class FileOperateViewModel : DisposableBase
    {
        public FontModel Font => Setting.FontOption[FontKind.ダイアログ];

        /// <summary>
        /// Both events start with empty handlers, so they can be raised without a null check even
        /// when the view has not subscribed.
        /// </summary>
        public event Action<OperateKind> OperateRequest = b => { };
        public event Action FocusRequest = () => { };

        public RenameViewModel Rename { get; } = new RenameViewModel();
        public NewItemViewModel NewItem { get; } = new NewItemViewModel();
        public SelectionViewModel RegexSelection { get; } = new SelectionViewModel();
        public ReplaceViewModel Replace { get; } = new ReplaceViewModel();
        public TableOutputViewModel TableOutput { get; } = new TableOutputViewModel();
        public SetDateViewModel SetDate { get; } = new SetDateViewModel();

        public ReactivePropertySlim<int> SelectedIndex { get; } = new ReactivePropertySlim<int>();

        public FileOperateViewModel()
        {
            Rename.ExecuteRequest += ()
                => OperateRequest(OperateKind.リネーム);
            Replace.ExecuteRequest += ()
                => OperateRequest(OperateKind.一括リネーム);
            TableOutput.ExecuteRequest += ()
                => OperateRequest(OperateKind.テーブル出力);
            SetDate.ExecuteRequest += ()
                => OperateRequest(OperateKind.時刻書き換え);
            NewItem.ExecuteRequest += ()
                => OperateRequest(OperateKind.新規作成);
            RegexSelection.ExecuteRequest += ()
                => OperateRequest(OperateKind.パターン選択);

            // The sub view models are disposed together with this one.
            Disposables.Add(Rename);
            Disposables.Add(NewItem);
            Disposables.Add(RegexSelection);
            Disposables.Add(Replace);
            Disposables.Add(TableOutput);
            Disposables.Add(SetDate);
            SelectedIndex.PropertyChanged += OnTabChanged;
        }
        public void Show(OperateKind kind)
        {
            Setting.ShowOperate.Value = true;
            // The tab index is the numeric value of the kind, so the tab order in the view must
            // follow the OperateKind order.
            SelectedIndex.Value = (int)kind;
            FocusRequest();
        }
        public void SetCurrentNode(TreeNodeModel node)
        {
            NewItem.SetCurrentNode(node);
            // A null node passes null on as the table-output path.
            TableOutput.SetCurrentNode(node?.FullPath);
        }
        public void SetNewItemTemporary(IItem target)
        {
            // Show runs first because changing the tab raises OnTabChanged, which releases
            // temporaries; setting the target before Show would drop it at once.
            Show(OperateKind.新規作成);
            NewItem.SetCurrentNodeTemporary(target);
        }
        public void SetRenameTemporary(IItem item, bool is_folder)
        {
            Show(OperateKind.リネーム);
            Rename.SetTargetTemporary(item, is_folder);
        }
        private void OnTabChanged(object? sender, PropertyChangedEventArgs e)
        {
            NewItem.ReleaseTemporary();
            Rename.ReleaseTemporary();
        }
    }
}
