/*
 * Plain user control for table output; the constructor only loads its XAML through
 * InitializeComponent.
 */
using System.Windows.Controls;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// TableOutputControl.xaml の相互作用ロジック
    /// </summary>
    public partial class TableOutputControl : UserControl
    {
        public TableOutputControl()
        {
            InitializeComponent();
        }
    }
}
