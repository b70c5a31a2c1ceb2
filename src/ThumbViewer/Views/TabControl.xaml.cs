/*
 * Sets the padding and margins around the Thumb, List and Tree parts to the reciprocal of the
 * shared DPI setting, and recomputes them whenever that setting changes.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using ThumbViewer.ViewModels;

namespace ThumbViewer.Views
{
    /// <summary>
    /// TabControl.xaml の相互作用ロジック
    /// </summary>
    public partial class TabControl : UserControl
    {
        private double dot;

        public TabControl()
        {
            InitializeComponent();

            // Called once directly so the sizes are set before any change notification arrives.
            OnDpiChanged(this, EventArgs.Empty);
            Setting.Dpi.PropertyChanged += OnDpiChanged;
        }

        private void OnDpiChanged(object sender, EventArgs e)
        {
            // With Dpi.Value at 1.25, dot is 0.8.
            dot = 1d / Setting.Dpi.Value;
            Thumb.Padding = new Thickness(0, 0, 0, dot);
            List.Margin = new Thickness(0, dot, 0, dot);
            Tree.Margin = new Thickness(0, dot, dot, dot);
        }
    }
}
