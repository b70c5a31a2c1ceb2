/*
 * Code-behind for a thumbnail list that forwards drop, mouse, wheel and scroll events to the
 * ListViewModel taken from its DataContext, and marks each event handled. It also keeps
 * FilePanel's right margin in step with Setting.Dpi. A template selector caches the item template
 * in a static field, and the constructor clears that cache before InitializeComponent.
 */
using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Input;
using System.Windows.Controls;
using ThumbViewer.ViewModels;
using ThumbViewer.Models;
using System.Reactive.Linq;

namespace ThumbViewer.Views
{
    public partial class ThumbControl : UserControl
    {
        /// <summary>
        /// Set only when the DataContext becomes a ListViewModel; while null, the handlers below
        /// still mark events handled but forward nothing.
        /// </summary>
        ListViewModel context;
        public ThumbControl()
        {
            // Cleared before the XAML loads so that items in this control look up ThumbTemplate
            // afresh rather than reusing the static copy found by an earlier instance.
            ThumbTemplateSelector.Reset();

            InitializeComponent();

            DataContextChanged += (s, e) =>
            {
                if (e.NewValue is ListViewModel vm) context = vm;
            };


            // Apply the margin once now, since the handler below only runs when the scale changes.
            // The handler is held weakly, so the shared setting does not keep the control alive.
            OnDpiChanged(this, EventArgs.Empty);
            PropertyChangedEventManager.AddHandler(Setting.Dpi, OnDpiChanged, string.Empty);
        }

        void OnDpiChanged(object sender, EventArgs e)
        {
            // The margin is the reciprocal of the setting; for example, a value of 1.5 gives a
            // right margin of about 0.667 units.
            FilePanel.Margin = new Thickness(0, 0, 1d / Setting.Dpi.Value, 0);
        }

        void OnDrop_Blank(object sender, DragEventArgs e)
        {
            e.Handled = true;
            // A null sender tells the view model that the drop landed on blank space rather than
            // on an item.
            context?.OnDrop(null, e);
        }

        void OnDrop_Item(object sender, DragEventArgs e)
        {
            e.Handled = true;
            context?.OnDrop(sender, e);
        }

        void OnMouseDoubleClick(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseDoubleClick(sender, e);
        }

        void OnMouseDown_Blank(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            // The final argument is 0 for blank space and 1 for an item, matching the mouse-up
            // handlers.
            context?.OnMouseDown(sender, e, 0);
        }

        void OnMouseDown_Item(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseDown(sender, e, 1);
        }

        void OnMouseMove_Item(object sender, MouseEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseMove(sender, e);
        }

        void OnMouseUp_Blank(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseUp(sender, e, 0);
        }

        void OnMouseUp_Item(object sender, MouseButtonEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseUp(sender, e, 1);
        }

        void OnMouseWheel(object sender, MouseWheelEventArgs e)
        {
            e.Handled = true;
            context?.OnMouseWheel(null, e);
        }

        void OnScroll(object sender, System.Windows.Controls.Primitives.ScrollEventArgs e)
        {
            e.Handled = true;
            context?.OnScroll(sender, e);
        }
    }

    /// <summary>
    /// アイテムのテンプレートを切り替えるクラス
    /// </summary>
    class ThumbTemplateSelector : DataTemplateSelector
    {
        static DataTemplate template;

        public static void Reset()
        {
            template = null;
        }

        public override DataTemplate SelectTemplate(object item, DependencyObject container)
        {
            if (item is ItemModel)
            {
                // Found once through the first container's resources and then shared by every
                // ItemModel; the container is assumed to be a FrameworkElement.
                if (template == null) template = (container as FrameworkElement).FindResource("ThumbTemplate") as DataTemplate;
                return template;
            }
            // Items that are not ItemModel get no template from this selector.
            return null;
        }
    }
}
