/*
 * Code-behind for the replace user control, which only loads its XAML-defined content in the
 * constructor.
 */
using System.Windows.Controls;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ReplaceControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ReplaceControl : UserControl
    {
        public ReplaceControl()
        {
            InitializeComponent();
        }
    }
}
