/*
 * Shows Exif data in a six-column grid whose column widths are recalculated whenever the list view
 * font size changes. The constructor subscribes to that font size event. The handler then
 * collapses every column, lets the first four size to their headers, and gives the last two
 * proportional shares of the width that remains.
 */
using System.Windows.Controls;
using ThumbViewer.ViewModels;
using Common;

namespace ThumbViewer.Views
{
    /// <summary>
    /// ExifControl.xaml の相互作用ロジック
    /// </summary>
    public partial class ExifControl : UserControl
    {
        public ExifControl()
        {
            InitializeComponent();

            // フォントサイズ変更時イベント
            Setting.FontOption[FontKind.リストビュー].FontSizeChanged += this.OnFontSizeChanged;

        }

        /// <summary>
        ///  フォントサイズ変更時イベント。
        /// </summary>
        private async void OnFontSizeChanged()
        {
            // Paired with DecrementDisable at the end, which runs only after both awaits finish,
            // so every resize stage happens between the two calls.
            Setting.IncrementDisable();
            // Shrinking all columns to 1 pixel first makes the header-based sizing below start
            // from a minimum instead of from the widths left by the old font size.
            Grid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            Grid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            Grid.Columns[2].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            Grid.Columns[3].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            Grid.Columns[4].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            Grid.Columns[5].Width = new DataGridLength(1, DataGridLengthUnitType.Pixel);
            await Function.Sleep(1);
            Grid.Columns[0].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            Grid.Columns[1].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            Grid.Columns[2].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            Grid.Columns[3].Width = new DataGridLength(1, DataGridLengthUnitType.SizeToHeader);
            await Function.Sleep(300);
            // Star widths split what the first four columns leave. With 500 pixels left, column 4
            // gets 0.4 of it, which is 200 pixels, and column 5 gets 0.6, which is 300.
            Grid.Columns[4].Width = new DataGridLength(0.4, DataGridLengthUnitType.Star);
            Grid.Columns[5].Width = new DataGridLength(0.6, DataGridLengthUnitType.Star);
            Setting.DecrementDisable();
        }

    }
}
