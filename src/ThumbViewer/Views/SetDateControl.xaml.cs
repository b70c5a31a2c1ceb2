/*
 * Hosts a date picker whose key down handler marks each key event handled, so the key does not
 * reach handlers further along the event's route.
 */
using System.Windows.Controls;
using System.Windows.Input;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// SetDateControl.xaml の相互作用ロジック
    /// </summary>
    public partial class SetDateControl : UserControl
    {
        public SetDateControl()
        {
            InitializeComponent();
        }

        /// <summary>
        /// プレビューキーダウンイベント。
        /// </summary>
        /// <param name="sender">イベント発行オブジェクト。</param>
        /// <param name="e">イベント。</param>
        private void DatePicker_KeyDown(object sender, KeyEventArgs e)
        {
            e.Handled = true;
        }
    }
}
