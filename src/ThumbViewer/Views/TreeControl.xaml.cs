/*
 * Code-behind for a tree view. It passes mouse, drop and sort events to the TreeViewModel taken
 * from DataContext, and adds drag-time behaviour of its own. During a drag, entering the top or
 * bottom region starts a repeating timer that scrolls Items one small step per tick. Hovering over
 * an expander button starts a one-shot timer that asks the view model to expand that node. All
 * scrolling goes through the IScrollProvider taken from Items' automation peer on Loaded. The
 * System.Timers timers fire on pool threads, so each tick posts its work to the UI dispatcher.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Automation.Provider;
using System.Windows.Controls;
using System.Windows.Input;
using System.Timers;
using Common;
using ThumbViewer.Models;
using ThumbViewer.ViewModels;
using static ThumbViewer.ViewModels.Setting;
using WPF = System.Windows.Controls;

namespace ThumbViewer.Views
{
	public partial class TreeControl : UserControl
	{
		/// <summary>
		/// Each timer handler is attached once here; after that the timers are only started and
		/// stopped.
		/// </summary>
		public TreeControl()
		{
			InitializeComponent();

			DataContextChanged += OnDataContextChanged;
			Drop += OnDrop_Blank;
			Loaded += OnLoaded;
			PreviewMouseWheel += OnPreviewMouseWheel;

			up_scroll_timer.Elapsed += OnUpScrollTimer;
			down_scroll_timer.Elapsed += OnDownScrollTimer;
			expand_timer.Elapsed += OnExpandTimer;
		}

		/// <summary>
		/// Unsubscribes from the old view model's EnsureVisible before subscribing to the new one,
		/// so a replaced view model stops scrolling this control. A DataContext that is not a
		/// TreeViewModel leaves context null, and every forwarding handler then does nothing.
		/// </summary>
		private void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			if (context != null)
				context.EnsureVisible -= OnEnsureVisible;
			context = DataContext as TreeViewModel;
			if (context != null)
				context.EnsureVisible += OnEnsureVisible;
		}

		/// <summary>
		/// Any drop ends all drag feedback: both scroll timers and any pending expand are cancelled
		/// before the view model handles the drop.
		/// </summary>
		private void OnDrop_Item(object sender, DragEventArgs e)
		{
			e.Handled = true;
			down_scroll_timer.Stop();
			up_scroll_timer.Stop();
			expand_timer.Stop();
			expand_target = null;

			context?.OnDrop(sender, e);
		}

		/// <summary>
		/// A drop on empty space only clears drag state; the view model is not told.
		/// </summary>
		private void OnDrop_Blank(object sender, DragEventArgs e)
		{
			e.Handled = true;
			down_scroll_timer.Stop();
			up_scroll_timer.Stop();
			expand_timer.Stop();
			expand_target = null;
		}

		private void OnEnsureVisible(TreeNodeModel node)
		{
			Items.ScrollIntoView(node);
		}

		private void OnLoaded(object sender, EventArgs e)
		{
			var peer = UIElementAutomationPeer.CreatePeerForElement(Items);
			provider = peer.GetPattern(PatternInterface.Scroll) as IScrollProvider;
		}

		/// <summary>
		/// The third argument tells the view model what was hit: 0 for the blank area (sent with no
		/// sender), 1 for an expander button and 2 for an item row. The up handlers use the same
		/// codes.
		/// </summary>
		private void OnMouseDown_Blank(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseDown(null, e, 0);
		}

		private void OnMouseDown_Button(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseDown(sender, e, 1);
		}

		private void OnMouseDown_Item(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseDown(sender, e, 2);
		}

		private void OnMouseMove_Item(object sender, MouseEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseMove(sender, e);
		}

		private void OnMouseUp_Blank(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseUp(sender, e, 0);
		}

		private void OnMouseUp_Button(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseUp(sender, e, 1);
		}

		private void OnMouseUp_Item(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;
			context?.OnMouseUp(sender, e, 2);
		}

		/// <summary>
		/// Places FocusRect over the hovered item by mapping the item's top-left corner through
		/// screen coordinates into Items' space. The right margin grows by the system scroll bar
		/// width when the list can scroll vertically. An item 40 pixels below Items' top, with a
		/// 17-pixel bar, gives a margin of (3, 40, 20, 0).
		/// </summary>
		private void OnEnter_Item(object sender, RoutedEventArgs e)
		{
			if (!(sender is FrameworkElement item))
			{
				FocusRect.Visibility = Visibility.Collapsed;
				return;
			}

			var point = new Point(0.0F, 0.0F);
			point = item.PointToScreen(point);
			point = Items.PointFromScreen(point);
			FocusRect.Margin = new Thickness(3.0F, point.Y, 3.0F + (provider.VerticallyScrollable ? SystemParameters.VerticalScrollBarWidth : 0.0F), 0.0F);
			FocusRect.Height = item.ActualHeight;
			FocusRect.Visibility = Visibility.Visible;
		}

		private void OnLeave_Item(object sender, RoutedEventArgs e)
		{
			FocusRect.Visibility = Visibility.Collapsed;
		}

		/// <summary>
		/// Each button entered restarts the countdown, so only the last button hovered gets
		/// expanded. The interval is kept at 1 ms or more because System.Timers.Timer rejects an
		/// interval of zero.
		/// </summary>
		private void OnDragEnter_Button(object sender, RoutedEventArgs e)
		{
			expand_timer.Stop();
			expand_target = sender as FrameworkElement;

			if (MainOption.CanExpand.Value)
			{
				expand_timer.Interval = Math.Max(MainOption.ExpandTime.Value, 1);
				expand_timer.Start();
			}
		}

		private void OnDragLeave_Button(object sender, RoutedEventArgs e)
		{
			expand_target = null;
			expand_timer.Stop();
		}

		/// <summary>
		/// Entering the top cancels downward scrolling. The interval shrinks as ScrollSpeed rises,
		/// before it is passed to Function.Range with bounds 1 and 100. For example, speed 6 gives
		/// 100 - 60 = 40.
		/// </summary>
		private void OnDragEnter_Top(object sender, EventArgs e)
		{
			down_scroll_timer.Stop();

			if (MainOption.CanScroll.Value)
			{
				up_scroll_timer.Interval = Function.Range(100 - MainOption.ScrollSpeed.Value * 10, 1, 100);
				up_scroll_timer.Start();
			}
		}

		private void OnDragLeave_Top(object sender, EventArgs e)
		{
			up_scroll_timer.Stop();
		}

		/// <summary>
		/// Only the bottom strip, one horizontal scroll bar tall, starts downward scrolling;
		/// anywhere else on the element stops it. With a height of 300 and a 17-pixel bar, a Y
		/// above 283 scrolls. The Enabled check keeps repeated events from resetting the running
		/// timer's interval.
		/// </summary>
		private void OnDragEnter_Bottom(object sender, DragEventArgs e)
		{
			if (!MainOption.CanScroll.Value)
				return;

			var source = sender as FrameworkElement;
			var point = e.GetPosition(source);

			if (source.ActualHeight < point.Y + SystemParameters.HorizontalScrollBarHeight)
			{
				up_scroll_timer.Stop();

				if (!down_scroll_timer.Enabled)
				{
					down_scroll_timer.Interval = Function.Range(100 - MainOption.ScrollSpeed.Value * 10, 1, 100);
					down_scroll_timer.Start();
				}
			}
			else
			{
				down_scroll_timer.Stop();
			}
		}

		private void OnDragLeave_Bottom(object sender, DragEventArgs e)
		{
			down_scroll_timer.Stop();
		}

		/// <summary>
		/// Fires once per hover because AutoReset is false. The null check skips the dispatch when
		/// the hover has already ended.
		/// </summary>
		private void OnExpandTimer(object sender, EventArgs e)
		{
			if (expand_target == null)
				return;

			// The target is read again on the UI thread, where a leave or drop may have cleared it.
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				context?.OnExpandTimer(expand_target?.DataContext);
			}));
		}

		/// <summary>
		/// The event is always marked handled, so the list never scrolls on the wheel by itself.
		/// Only an action returned by FolderWheel.TryQuery for this input and these modifiers runs.
		/// </summary>
		private void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			e.Handled = true;

			if (MainMouseOption.FolderWheel.TryQuery(e, Keyboard.PrimaryDevice.Modifiers, out var res))
				ExecuteWheelAction(res);
		}

		/// <summary>
		/// Each tick scrolls one small step up on the UI thread, where the automation provider must
		/// be used.
		/// </summary>
		private void OnUpScrollTimer(object sender, ElapsedEventArgs e)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (provider.VerticallyScrollable)
					provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
			}));
		}

		private void OnDownScrollTimer(object sender, EventArgs e)
		{
			Application.Current.Dispatcher.BeginInvoke(new Action(() =>
			{
				if (provider.VerticallyScrollable)
					provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
			}));
		}

		private void OnSort(object sender, DataGridSortingEventArgs e)
		{
			e.Handled = true;
			context?.OnSort(sender, e);
		}

		/// <summary>
		/// A scroll action does nothing when its axis cannot scroll. The middle-sized steps repeat
		/// the small step five times. Jumping to the start or end keeps the horizontal percent.
		/// Left and right move 20 percent, clamped to 0–100, so a right step at 90 gives 100. Any
		/// other action goes to the view model.
		/// </summary>
		private void ExecuteWheelAction(FolderWheelAction act)
		{
			switch (act)
			{
				case FolderWheelAction.スクロール_上小:
					if (provider.VerticallyScrollable)
						provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
					break;

				case FolderWheelAction.スクロール_下小:
					if (provider.VerticallyScrollable)
						provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
					break;

				case FolderWheelAction.スクロール_上中:
					if (provider.VerticallyScrollable)
					{
						for (var i = 0; i < 5; i++)
							provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallDecrement);
					}
					break;

				case FolderWheelAction.スクロール_下中:
					if (provider.VerticallyScrollable)
					{
						for (var i = 0; i < 5; i++)
							provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.SmallIncrement);
					}
					break;

				case FolderWheelAction.スクロール_上大:
					if (provider.VerticallyScrollable)
						provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.LargeDecrement);
					break;

				case FolderWheelAction.スクロール_下大:
					if (provider.VerticallyScrollable)
						provider.Scroll(ScrollAmount.NoAmount, ScrollAmount.LargeIncrement);
					break;

				case FolderWheelAction.スクロール_先頭:
					if (provider.VerticallyScrollable)
						provider.SetScrollPercent(provider.HorizontalScrollPercent, 0.0);
					break;

				case FolderWheelAction.スクロール_末尾:
					if (provider.VerticallyScrollable)
						provider.SetScrollPercent(provider.HorizontalScrollPercent, 100.0);
					break;

				case FolderWheelAction.スクロール_左:
					if (provider.HorizontallyScrollable)
						provider.SetScrollPercent(Math.Max(0.0, provider.HorizontalScrollPercent - 20.0), provider.VerticalScrollPercent);
					break;

				case FolderWheelAction.スクロール_右:
					if (provider.HorizontallyScrollable)
						provider.SetScrollPercent(Math.Min(100.0, provider.HorizontalScrollPercent + 20.0), provider.VerticalScrollPercent);
					break;

				default:
					if (DataContext is TreeViewModel vm)
						vm.ExecuteWheelAction(act);
					break;
			}
		}

		private TreeViewModel context;
		/// <summary>
		/// Null until Loaded runs.
		/// </summary>
		private IScrollProvider provider;
		/// <summary>
		/// The expander button under the drag, or null once the drag leaves it or drops.
		/// </summary>
		private FrameworkElement expand_target;

		/// <summary>
		/// Both scroll timers start at 40 ms, but their interval is set from ScrollSpeed before
		/// each start. The expand timer fires once; its 600 ms is replaced by ExpandTime.
		/// </summary>
		private Timer down_scroll_timer = new Timer() { Interval = 40, AutoReset = true };
		private Timer up_scroll_timer = new Timer() { Interval = 40, AutoReset = true };
		private Timer expand_timer = new Timer() { Interval = 600, AutoReset = false };
	}
}
