using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Ink;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using Common;
using ThumbViewer.ViewModels;
using Timer = System.Timers.Timer;

namespace ThumbViewer.Views
{
	/// <summary>
	/// Shows what DisplayViewModel.ImageChanged hands it. It is shown and hidden through
	/// Setting.ShowDisplay, until Fix() locks its picture; a locked window really closes.
	/// </summary>
	public partial class DisplayWindow : Window
	{
		#region フィールド
		DisplayViewModel context;
		// Set when the view model clears its captions, that is before every new picture.
		bool new_picture = true;
		#endregion

		#region ショートカット
		Timer shortcut_timer = new Timer { AutoReset = false, Interval = 1000 };
		Key lead_temp = Key.None;
		#endregion

		#region マウス
		static readonly GestureRecognizer recognizer = new GestureRecognizer(ShortcutViewModel<DisplayKeyAction>.GestureList);
		Point origin;
		Point offset;
		bool moved;
		bool rocker;
		DisplayDragAction drag;
		StylusPointCollection stroke;
		#endregion

		public DisplayWindow()
		{
			InitializeComponent();

			shortcut_timer.Elapsed += (s, e) => lead_temp = Key.None;

			Closing += OnClosing;
			DataContextChanged += OnDataContextChanged;
			PreviewKeyDown += OnPreviewKeyDown;
			PreviewKeyUp += OnPreviewKeyUp;
			MouseDown += OnMouseDown;
			MouseMove += OnMouseMove;
			MouseUp += OnMouseUp;
			PreviewMouseWheel += OnPreviewMouseWheel;
			LostMouseCapture += (s, e) => Lupe.Visibility = Visibility.Collapsed;

			// 表示フラグ変更時のイベント。
			Setting.ShowDisplay.PropertyChanged += OnShowDisplayChanged;
		}

		/// <summary>
		/// The window stops following the view model and keeps its picture and captions until the
		/// user closes it; MainWindow then creates a new window for later pictures.
		/// </summary>
		public void Fix()
		{
			Setting.ShowDisplay.PropertyChanged -= OnShowDisplayChanged;
			context.ImageChanged -= OnImageChanged;
			context.ImageText1.PropertyChanged -= OnImageTextChanged;
			context = null;
			// A local value replaces a one-way binding, so the captions stay as they are now.
			Text1.Text = Text1.Text;
			Text2.Text = Text2.Text;
			Text3.Text = Text3.Text;
		}

		#region 表示
		void OnDataContextChanged(object sender, DependencyPropertyChangedEventArgs e)
		{
			context = DataContext as DisplayViewModel;
			context.ImageChanged += OnImageChanged;
			context.ImageText1.PropertyChanged += OnImageTextChanged;
		}

		// Clear() in the view model empties the caption before each new picture; animation frames,
		// rotations and flips keep it.
		void OnImageTextChanged(object sender, PropertyChangedEventArgs e) => new_picture |= string.IsNullOrEmpty(context.ImageText1.Value);

		/// <summary>
		/// Raised from the animation timers as well, so it goes through this window's dispatcher.
		/// </summary>
		void OnImageChanged(BitmapSource first, BitmapSource second) => Dispatcher.Invoke(() =>
		{
			SetSource(Image1, first);
			SetSource(Image2, second);
			// The first picture sits on the side the spread is read from.
			DockPanel.SetDock(Image1, Setting.DisplayOption.Spread.Value switch {
				SpreadDisplay.右から読む => Dock.Right,
				SpreadDisplay.上から読む => Dock.Top,
				SpreadDisplay.下から読む => Dock.Bottom,
				_ => Dock.Left,
			});
			if (first == null) return;

			var option = Setting.DisplayOption;
			var mode = option.SizingMode.Value;
			View.Stretch = mode == DisplayMode.何もしない ? Stretch.None : Stretch.Uniform;
			View.StretchDirection = mode == DisplayMode.画像サイズに合わせる ? StretchDirection.DownOnly : StretchDirection.Both;
			// Only at its own size can the picture be larger than the window and be scrolled; the
			// scroll bars then mark which part is in view.
			Scroll.HorizontalScrollBarVisibility = Scroll.VerticalScrollBarVisibility = mode != DisplayMode.何もしない ? ScrollBarVisibility.Disabled
				: option.ShowViewRange.Value ? ScrollBarVisibility.Auto : ScrollBarVisibility.Hidden;
			SizeToContent = mode == DisplayMode.画像サイズに合わせる ? SizeToContent.WidthAndHeight : SizeToContent.Manual;

			// Screen 0 is the screen of the main window, i the AllScreens[i - 1]. The window stays
			// within its working area.
			var screens = System.Windows.Forms.Screen.AllScreens;
			var screen = 0 < option.Screen.Value && option.Screen.Value <= screens.Length ? screens[option.Screen.Value - 1]
				: System.Windows.Forms.Screen.FromHandle(new WindowInteropHelper(Application.Current.MainWindow).Handle);
			var dpi = Setting.Dpi.Value;
			var area = new Rect(screen.WorkingArea.X / dpi, screen.WorkingArea.Y / dpi, screen.WorkingArea.Width / dpi, screen.WorkingArea.Height / dpi);
			MaxWidth = area.Width;
			MaxHeight = area.Height;

			// 非表示中に画像が届いたら表示する
			if (!Setting.ShowDisplay.Value) Setting.ShowDisplay.Value = true;

			UpdateLayout();
			Left = Math.Max(area.Left, Math.Min(double.IsNaN(Left) ? area.Left : Left, area.Right - ActualWidth));
			Top = Math.Max(area.Top, Math.Min(double.IsNaN(Top) ? area.Top : Top, area.Bottom - ActualHeight));

			if (!new_picture) return;
			new_picture = false;
			// A new picture starts at the top, on the side it is read from.
			Scroll.ScrollToTop();
			if (option.Direction.Value == AdvanceDirection.左に進む) Scroll.ScrollToRightEnd();
			else Scroll.ScrollToLeftEnd();
			// FadingDelay is in tenths of a second.
			if (option.UseFading.Value && 0 < option.FadingDelay.Value)
				Pages.BeginAnimation(OpacityProperty, new DoubleAnimation(0, 1, TimeSpan.FromMilliseconds(option.FadingDelay.Value * 100)));
		});

		/// <summary>
		/// One pixel of the picture takes one pixel of the screen.
		/// </summary>
		static void SetSource(Image image, BitmapSource source)
		{
			image.Source = source;
			image.Width = (source?.PixelWidth ?? 0) / Setting.Dpi.Value;
			image.Height = (source?.PixelHeight ?? 0) / Setting.Dpi.Value;
		}

		void OnShowDisplayChanged(object sender, EventArgs e)
		{
			// Owner is set only while the window is visible, as for the Exif and tool windows.
			if (Setting.ShowDisplay.Value)
			{
				Owner = Application.Current.MainWindow;
				Visibility = Visibility.Visible;
				Focus();
			}
			else
			{
				// The view model has dropped its frames; the window lets go of them too.
				Image1.Source = Image2.Source = null;
				Owner = null;
				Application.Current?.MainWindow?.Focus();
				Visibility = Visibility.Hidden;
			}
		}

		void OnClosing(object sender, CancelEventArgs e)
		{
			// A fixed window really closes. Otherwise closing only clears ShowDisplay, which hides
			// the window and clears the view model.
			if (context == null) return;
			e.Cancel = true;
			Setting.ShowDisplay.Value = false;
		}
		#endregion

		#region キー
		/// <summary>
		/// One key or a two-key sequence of DisplayShortcutOption, with the second key awaited for
		/// 1 s, as MainWindow does for FileShortcutOption.
		/// </summary>
		void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			e.Handled = true;

			if (Setting.IsEnabled.Value == false) return;

			shortcut_timer.Stop();

			var key = (e.Key == Key.System ? e.SystemKey :
						(e.Key == Key.ImeProcessed ? e.ImeProcessedKey : e.Key));

			// 修飾キーのみの場合は先行持ちを消す
			if (Key.LeftShift <= key && key <= Key.RightAlt)
			{
				lead_temp = Key.None;
				return;
			}

			var mod = e.KeyboardDevice.Modifiers;

			// Escape hides the window, or closes a fixed one.
			if (key == Key.Escape && lead_temp == Key.None && mod == ModifierKeys.None)
			{
				if (context == null) Close();
				else Setting.ShowDisplay.Value = false;
				return;
			}
			if (context == null) return;

			bool? is_match;
			DisplayKeyAction action;
			if (lead_temp == Key.None)
				is_match = Setting.DisplayShortcutOption.TryQuery(key, mod, out action);
			else
				is_match = Setting.DisplayShortcutOption.TryQuery(lead_temp, key, mod, out action);

			// 先行持ち受付中ならキーを覚えてタイマー再始動
			lead_temp = is_match == null ? key : Key.None;
			if (is_match == true) context.ExecuteKeyAction(action);
			shortcut_timer.Start();
		}

		void OnPreviewKeyUp(object sender, KeyEventArgs e)
		{
			e.Handled = true;

			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			// 修飾キーを離したら先行持ちを消す
			if (Key.LeftShift <= key && key <= Key.RightAlt)
			{
				lead_temp = Key.None;
				shortcut_timer.Stop();
			}
		}
		#endregion

		#region マウス
		/// <summary>
		/// A press while another button is held is a rocker click. Otherwise the press starts what
		/// the release decides: a click, a drag of DisplayMouseOption.Drag, or a gesture when the
		/// button has no drag.
		/// </summary>
		void OnMouseDown(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;

			if (Setting.IsEnabled.Value == false) return;

			if (e.GetMouseState() == MouseState.Invalid)
			{
				rocker = true;
				if (context != null && Setting.DisplayMouseOption.Rocker.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var act))
					context.ExecuteClickAction(act);
				return;
			}

			rocker = moved = false;
			origin = e.GetPosition(this);
			offset = new Point(Scroll.HorizontalOffset, Scroll.VerticalOffset);
			stroke = new StylusPointCollection { new StylusPoint(origin.X, origin.Y) };
			// Drags are set for the left, right and middle buttons only.
			drag = DisplayDragAction.なし;
			if (e.ChangedButton <= MouseButton.Right)
				Setting.DisplayMouseOption.Drag.TryQuery(e.ChangedButton == MouseButton.Left ? DragDropKeyStates.LeftMouseButton
					: e.ChangedButton == MouseButton.Right ? DragDropKeyStates.RightMouseButton : DragDropKeyStates.MiddleMouseButton,
					Keyboard.PrimaryDevice.Modifiers, out drag);
			CaptureMouse();
			if (drag == DisplayDragAction.ルーペ) ShowLupe(origin);
		}

		void OnMouseMove(object sender, MouseEventArgs e)
		{
			if (!IsMouseCaptured) return;

			var pos = e.GetPosition(this);
			moved |= SystemParameters.MinimumHorizontalDragDistance < Math.Abs(pos.X - origin.X)
				|| SystemParameters.MinimumVerticalDragDistance < Math.Abs(pos.Y - origin.Y);
			switch (drag)
			{
			case DisplayDragAction.ルーペ:
				ShowLupe(pos);
				break;
			case DisplayDragAction.画像移動:
				// The picture follows the mouse ScrollAccel percent as far; ReverseScroll moves the
				// view instead.
				var ratio = Setting.DisplayOption.ScrollAccel.Value / 100d * (Setting.DisplayOption.ReverseScroll.Value ? -1 : 1);
				Scroll.ScrollToHorizontalOffset(offset.X - (pos.X - origin.X) * ratio);
				Scroll.ScrollToVerticalOffset(offset.Y - (pos.Y - origin.Y) * ratio);
				break;
			default:
				stroke.Add(new StylusPoint(pos.X, pos.Y));
				break;
			}
		}

		void OnMouseUp(object sender, MouseButtonEventArgs e)
		{
			e.Handled = true;

			// The last button released ends the press.
			if (!IsMouseCaptured || e.GetMouseState() != MouseState.Up) return;
			ReleaseMouseCapture();

			// A rocker click or a fixed window does nothing more.
			if (rocker || context == null) return;

			if (!moved)
			{
				if (Setting.DisplayMouseOption.Click.TryQuery(e.ChangedButton, Keyboard.PrimaryDevice.Modifiers, out var act))
					context.ExecuteClickAction(act);
			}
			else if (drag == DisplayDragAction.なし && recognizer.IsRecognizerAvailable)
			{
				var result = recognizer.Recognize(new StrokeCollection { new Stroke(stroke) });
				if (0 < result.Count && Setting.DisplayShortcutOption.TryQuery(result[0].ApplicationGesture, out var action))
					context.ExecuteKeyAction(action);
			}
		}

		void OnPreviewMouseWheel(object sender, MouseWheelEventArgs e)
		{
			e.Handled = true;

			if (context != null && Setting.DisplayMouseOption.Wheel.TryQuery(e, Keyboard.PrimaryDevice.Modifiers, out var act))
			{
				context.ExecuteClickAction(act);
				return;
			}

			// A wheel with no action scrolls DotPerWheel per notch, down the picture or, when it is
			// only wider than the window, the way Direction reads.
			var dot = e.Delta / 120d * Setting.DisplayOption.DotPerWheel.Value * (Setting.DisplayOption.ReverseScroll.Value ? -1 : 1);
			if (0 < Scroll.ScrollableHeight)
				Scroll.ScrollToVerticalOffset(Scroll.VerticalOffset - dot);
			else if (Setting.DisplayOption.Direction.Value == AdvanceDirection.左に進む)
				Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset + dot);
			else
				Scroll.ScrollToHorizontalOffset(Scroll.HorizontalOffset - dot);
		}

		/// <summary>
		/// A circle of LupeRadius at pos showing the picture LupeRatio percent as large as on screen.
		/// </summary>
		void ShowLupe(Point pos)
		{
			var radius = Setting.DisplayOption.LupeRadius.Value;
			var scale = Pages.TransformToVisual(this).TransformBounds(new Rect(0, 0, 1, 1)).Width * Setting.DisplayOption.LupeRatio.Value / 100d;
			var center = TranslatePoint(pos, Pages);
			(Lupe.Fill as VisualBrush).Viewbox = new Rect(center.X - radius / scale, center.Y - radius / scale, radius * 2 / scale, radius * 2 / scale);
			Lupe.Width = Lupe.Height = radius * 2;
			Canvas.SetLeft(Lupe, pos.X - radius);
			Canvas.SetTop(Lupe, pos.Y - radius);
			Lupe.Visibility = Visibility.Visible;
		}
		#endregion
	}
}
