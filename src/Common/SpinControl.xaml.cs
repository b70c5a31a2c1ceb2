/*
 * Code-behind of an integer spin box whose value is changed by typing or by the mouse wheel, kept
 * within MinValue and MaxValue. Typing pushes the text to its binding source on each change unless
 * the box is empty, and leaving an empty box writes CurrentValue back as text. OnSourceUpdated
 * pulls an out-of-range value back to the nearest bound after the binding updates its source, and
 * the constructor blocks the Ctrl+V and Shift+Insert paste gestures.
 */
namespace Common {
	using System;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Data;
	using System.Windows.Input;

	public partial class SpinControl {
		public static readonly DependencyProperty CurrentValueProperty = DependencyProperty.Register("CurrentValue", typeof(int), typeof(SpinControl), new PropertyMetadata(0));
		public static readonly DependencyProperty MaxValueProperty = DependencyProperty.Register("MaxValue", typeof(int), typeof(SpinControl), new PropertyMetadata(int.MaxValue));
		public static readonly DependencyProperty MinValueProperty = DependencyProperty.Register("MinValue", typeof(int), typeof(SpinControl), new PropertyMetadata(int.MinValue));
		public static readonly DependencyProperty StepProperty = DependencyProperty.Register("Step", typeof(int), typeof(SpinControl), new PropertyMetadata(1));
		public static readonly DependencyProperty HeaderTextProperty = DependencyProperty.Register("HeaderText", typeof(string), typeof(SpinControl), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty TrailerTextProperty = DependencyProperty.Register("TrailerText", typeof(string), typeof(SpinControl), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty DummyTextProperty = DependencyProperty.Register("DummyText", typeof(string), typeof(SpinControl), new PropertyMetadata(string.Empty));
		public static readonly DependencyProperty IsReadOnlyProperty = DependencyProperty.Register("IsReadOnly", typeof(bool), typeof(SpinControl), new PropertyMetadata(false));

		public int CurrentValue {
			get { return (int)GetValue(CurrentValueProperty); }
			set { SetValue(CurrentValueProperty, value); }
		}

		public int MaxValue {
			get { return (int)GetValue(MaxValueProperty); }
			set { SetValue(MaxValueProperty, value); }
		}

		public int MinValue {
			get { return (int)GetValue(MinValueProperty); }
			set { SetValue(MinValueProperty, value); }
		}

		public int Step {
			get { return (int)GetValue(StepProperty); }
			set { SetValue(StepProperty, value); }
		}

		public string HeaderText {
			get { return (string)GetValue(HeaderTextProperty); }
			set { SetValue(HeaderTextProperty, value); }
		}

		public string TrailerText {
			get { return (string)GetValue(TrailerTextProperty); }
			set { SetValue(TrailerTextProperty, value); }
		}

		public string DummyText {
			get { return (string)GetValue(DummyTextProperty); }
			set { SetValue(DummyTextProperty, value); }
		}

		public bool IsReadOnly {
			get { return (bool)GetValue(IsReadOnlyProperty); }
			set { SetValue(IsReadOnlyProperty, value); }
		}

		public SpinControl() {
			InitializeComponent();
			Box.LostFocus += OnLostFocus;
			Box.TextChanged += OnTextChanged;
			// Binding these gestures to NotACommand consumes them, so these paste shortcuts do
			// nothing in the box.
			Box.InputBindings.Add(new KeyBinding(ApplicationCommands.NotACommand, new KeyGesture(Key.V, ModifierKeys.Control)));
			Box.InputBindings.Add(new KeyBinding(ApplicationCommands.NotACommand, new KeyGesture(Key.Insert, ModifierKeys.Shift)));
		}
		private void OnSourceUpdated(object sender, DataTransferEventArgs e) {
			// Example: with MinValue 0 and MaxValue 100, a typed 250 becomes 100 and -3 becomes 0;
			// values in range are left alone.
			if(CurrentValue < MinValue) {
				CurrentValue = MinValue;
			} else if(MaxValue < CurrentValue) {
				CurrentValue = MaxValue;
			}
		}
		private void OnMouseWheel(object sender, MouseWheelEventArgs e) {
			// Handled is set before the read-only check, so the wheel event never bubbles further
			// even when the value cannot change.
			e.Handled = true;
			if(IsReadOnly) {
				return ;
			}
			if(0 < e.Delta) {
				// A positive delta steps up: with CurrentValue 9, Step 5 and MaxValue 10, the
				// result is min(14, 10) = 10.
				CurrentValue = Math.Min(CurrentValue + Step, MaxValue);
			} else {
				CurrentValue = Math.Max(CurrentValue - Step, MinValue);
			}
		}
		private void OnLostFocus(object sender, EventArgs e) {
			// An emptied box shows the current value again, such as "42"; that assignment raises
			// TextChanged, which pushes the same value back.
			if(string.IsNullOrEmpty(Box.Text)) {
				Box.Text = string.Format("{0}", CurrentValue);
			}
		}
		private void OnTextChanged(object sender, EventArgs e) {
			// Empty text is not pushed, since it cannot convert to int; the source keeps its last
			// value until LostFocus restores the text.
			if(!string.IsNullOrEmpty(Box.Text)) {
				Box.GetBindingExpression(TextBox.TextProperty)?.UpdateSource();
			}
		}
	}
}
