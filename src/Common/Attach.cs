/*
 * Attached boolean properties that, once set to true on a text box, either limit which keys it
 * accepts or make it select all its text on focus. Each changed callback acts only when the new
 * value is true and only on a TextBox (TextBoxBase for focus selection). It turns off the input
 * method so that typing arrives as plain key presses the filter can judge, then subscribes a
 * handler. The handler stays subscribed if the value later returns to false, and each further
 * switch to true adds another one.
 */
namespace Common {
	using System.Linq;
	using System.Windows;
	using System.Windows.Controls;
	using System.Windows.Controls.Primitives;
	using System.Windows.Input;

	public class Attach {
		/// <summary>
		/// Editing and navigation keys that every filter lets through; Dec, Hex and Bin test Shift
		/// first, so Shift+Tab or Shift+arrow is still blocked there, while Base64 tests this list
		/// before Shift.
		/// </summary>
		private static readonly Key[] permit_char = {
			Key.Delete, Key.Back, Key.Left, Key.Up, Key.Right, Key.Down, Key.Tab,
		};
		#region DecOnly
		public static readonly DependencyProperty DecOnlyProperty = DependencyProperty.RegisterAttached("DecOnly", typeof(bool), typeof(Attach), new PropertyMetadata(false, DecOnlyChanged));
		public static bool GetDecOnly(DependencyObject obj) { return (bool)obj.GetValue(DecOnlyProperty); }
		public static void SetDecOnly(DependencyObject obj, bool value) { obj.SetValue(DecOnlyProperty, value); }
		/// <summary>
		/// Decimal filter: unshifted top-row and numpad digits pass, plus the permitted keys; any
		/// key with Shift held is swallowed because Shift turns the digit row into symbols.
		/// </summary>
		public static void DecOnlyChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!(sender is TextBox c)) {
				return ;
			}
			if(!(bool)e.NewValue) {
				return ;
			}
			InputMethod.SetIsInputMethodEnabled(c, false);
			c.PreviewKeyDown += (ss, ee) => {
				// ------ false ------ //
				if((Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
					ee.Handled = true; return ;
				}
				// ------ true ------ //
				if(Key.D0 <= ee.Key && ee.Key <= Key.D9) {
					return ;
				}
				if(Key.NumPad0 <= ee.Key && ee.Key <= Key.NumPad9) {
					return ;
				}
				// ------ permit_char ------ //
				if(permit_char.Contains(ee.Key)) {
					return ;
				}
				// Setting Handled stops the key before the text box processes it, so letters,
				// punctuation and every other key are dropped.
				ee.Handled = true;
			};
		}
		#endregion
		#region HexOnly
		public static readonly DependencyProperty HexOnlyProperty = DependencyProperty.RegisterAttached("HexOnly", typeof(bool), typeof(Attach), new PropertyMetadata(false, HexOnlyChanged));
		public static bool GetHexOnly(DependencyObject obj) { return (bool)obj.GetValue(HexOnlyProperty); }
		public static void SetHexOnly(DependencyObject obj, bool value) { obj.SetValue(HexOnlyProperty, value); }
		public static void HexOnlyChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!(sender is TextBox c)) {
				return ;
			}
			if(!(bool)e.NewValue) {
				return ;
			}
			InputMethod.SetIsInputMethodEnabled(c, false);
			c.PreviewKeyDown += (ss, ee) => {
				// ------ false ------ //
				if((Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
					ee.Handled = true; return ;
				}
				// ------ true ------ //
				if(Key.D0 <= ee.Key && ee.Key <= Key.D9) {
					return ;
				}
				if(Key.NumPad0 <= ee.Key && ee.Key <= Key.NumPad9) {
					return ;
				}
				// Key.A to Key.F is a contiguous range; since Shift is rejected above, these
				// letters come out lowercase unless Caps Lock is on.
				if(Key.A <= ee.Key && ee.Key <= Key.F) {
					return ;
				}
				// ------ permit_char ------ //
				if(permit_char.Contains(ee.Key)) {
					return ;
				}
				ee.Handled = true;
			};
		}
		#endregion
		#region BinOnly
		public static readonly DependencyProperty BinOnlyProperty = DependencyProperty.RegisterAttached("BinOnly", typeof(bool), typeof(Attach), new PropertyMetadata(false, BinOnlyChanged));
		public static bool GetBinOnly(DependencyObject obj) { return (bool)obj.GetValue(BinOnlyProperty); }
		public static void SetBinOnly(DependencyObject obj, bool value) { obj.SetValue(BinOnlyProperty, value); }
		public static void BinOnlyChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!(sender is TextBox c)) {
				return ;
			}
			if(!(bool)e.NewValue) {
				return ;
			}
			InputMethod.SetIsInputMethodEnabled(c, false);
			c.PreviewKeyDown += (ss, ee) => {
				// ------ false ------ //
				if((Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
					ee.Handled = true; return ;
				}
				// ------ true ------ //
				if(Key.D0 <= ee.Key && ee.Key <= Key.D1) {
					return ;
				}
				if(Key.NumPad0 <= ee.Key && ee.Key <= Key.NumPad1) {
					return ;
				}
				// ------ permit_char ------ //
				if(permit_char.Contains(ee.Key)) {
					return ;
				}
				ee.Handled = true;
			};
		}
		#endregion
		#region Base64Only
		public static readonly DependencyProperty Base64OnlyProperty = DependencyProperty.RegisterAttached("Base64Only", typeof(bool), typeof(Attach), new PropertyMetadata(false, Base64OnlyChanged));
		public static bool GetBase64Only(DependencyObject obj) { return (bool)obj.GetValue(Base64OnlyProperty); }
		public static void SetBase64Only(DependencyObject obj, bool value) { obj.SetValue(Base64OnlyProperty, value); }
		public static void Base64OnlyChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!(sender is TextBox c)) {
				return ;
			}
			if(!(bool)e.NewValue) {
				return ;
			}
			InputMethod.SetIsInputMethodEnabled(c, false);
			c.PreviewKeyDown += (ss, ee) => {
				// ------ permit_char ------ //
				if(permit_char.Contains(ee.Key)) {
					return ;
				}
				// ------ false ------ //
				if((Keyboard.Modifiers & ModifierKeys.Shift) != 0) {
					// ------ true ------ //
					if(Key.A <= ee.Key && ee.Key <= Key.Z) {
						return ;
					}
					if(ee.Key == Key.OemPlus) {
						return ;
					}
					// The padding '=' is Shift with OemMinus on a JIS keyboard.
					if(ee.Key == Key.OemMinus) {
						return ;
					}
				} else {
					// ------ true ------ //
					if(Key.D0 <= ee.Key && ee.Key <= Key.D9) {
						return ;
					}
					if(Key.NumPad0 <= ee.Key && ee.Key <= Key.NumPad9) {
						return ;
					}
					if(Key.A <= ee.Key && ee.Key <= Key.Z) {
						return ;
					}
					// Add and Divide are the numpad plus and slash; Oem2 is the main-keyboard
					// slash key on common layouts, giving the other two Base64 symbols.
					if(ee.Key == Key.Add || ee.Key == Key.Divide || ee.Key == Key.Oem2) {
						return ;
					}
				}
				ee.Handled = true;
			};
		}
		#endregion
		#region IsFocusSel
		public static readonly DependencyProperty IsFocusSelProperty = DependencyProperty.RegisterAttached("IsFocusSel", typeof(bool), typeof(Attach), new PropertyMetadata(false, IsFocusSelChanged));
		public static bool GetIsFocusSel(DependencyObject obj) { return (bool)obj.GetValue(IsFocusSelProperty); }
		public static void SetIsFocusSel(DependencyObject obj, bool value) { obj.SetValue(IsFocusSelProperty, value); }
		public static void IsFocusSelChanged(object sender, DependencyPropertyChangedEventArgs e) {
			if(!(sender is TextBoxBase c)) {
				return ;
			}
			if(!(bool)e.NewValue) {
				return ;
			}
			// A click on an unfocused box is marked handled so it cannot place the caret and undo
			// the selection; focusing it instead raises GotFocus below.
			c.PreviewMouseLeftButtonDown += (ss, ee) => {
				var sa = ss as TextBoxBase;
				if(!sa.IsFocused) {
					ee.Handled = true;
					sa.Focus();
				}
			};
			c.GotFocus += (ss, ee) => {
				var sa = ss as TextBoxBase;
				// Runs on every focus gain, whether from the mouse or from Tab, selecting the
				// whole content.
				sa.SelectAll();
			};
		}
		#endregion
	}
}
