/*
 * Maps mouse gestures to actions of enum T through an integer index. Each TryQuery overload
 * encodes a wheel turn, button click or drag as a base value for the button plus an offset for the
 * modifier, then looks that index up in SettingMap. Only the first of Control, Shift and Alt that
 * is held counts. Storing default(T) removes the entry, so default(T) always means unassigned.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using Newtonsoft.Json;

namespace ThumbViewer.ViewModels {
	class MouseOptionViewModel<T> : INotifyPropertyChanged where T : Enum
	{
		[JsonIgnore] public T this [int index] {
			get => SettingMap.TryGetValue(index, out T act) ? act : default;
			set {
				// Assigning default(T) deletes the mapping instead of storing it.
				if (value.CompareTo(default(T)) == 0) {
					SettingMap.Remove(index);
					return;
				}
				SettingMap[index] = value;
			}
		}

		public bool TryQuery(System.Windows.Input.MouseWheelEventArgs e, System.Windows.Input.ModifierKeys modifier, out T act) {
			// Bases are 0 for no button, 1 Control, 2 Shift, 3 Alt, 4 left button and 5 right
			// button, plus 6 when Delta is negative; for example, Shift with the wheel turned down
			// gives 8.
			var buttonIdx = 0;
			if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Control)) {
				buttonIdx = 1;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Shift)) {
				buttonIdx = 2;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Alt)) {
				buttonIdx = 3;
			} else if (e.LeftButton == System.Windows.Input.MouseButtonState.Pressed) {
				buttonIdx = 4;
			} else if (e.RightButton == System.Windows.Input.MouseButtonState.Pressed) {
				buttonIdx = 5;
			}
			buttonIdx += e.Delta < 0 ? 6 : 0;
			return SettingMap.TryGetValue(buttonIdx, out act);
		}

		public bool TryQuery(System.Windows.Input.MouseButton button, System.Windows.Input.ModifierKeys modifier, out T act) {
			// Left is 0, Right 4, Middle 8, XButton1 12 and XButton2 16, plus 1, 2 or 3 for
			// Control, Shift or Alt; for example, Control with Middle gives 9.
			int buttonIdx;
			switch (button) {
				case System.Windows.Input.MouseButton.Right: buttonIdx = 4; break;
				case System.Windows.Input.MouseButton.Middle: buttonIdx = 8; break;
				case System.Windows.Input.MouseButton.XButton1: buttonIdx = 12; break;
				case System.Windows.Input.MouseButton.XButton2: buttonIdx = 16; break;
				default: buttonIdx = 0; break;
			}
			if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Control)) {
				buttonIdx++;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Shift)) {
				buttonIdx += 2;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Alt)) {
				buttonIdx += 3;
			}
			return SettingMap.TryGetValue(buttonIdx, out act);
		}

		public bool TryQuery(DragDropKeyStates states, System.Windows.Input.ModifierKeys modifier, out T act) {
			int buttonIdx;
			// The right button takes precedence over the middle button when both are held during a
			// drag.
			if (states.HasFlag(DragDropKeyStates.RightMouseButton)) {
				buttonIdx = 4;
			} else if (states.HasFlag(DragDropKeyStates.MiddleMouseButton)) {
				buttonIdx = 8;
			} else {
				buttonIdx = 0;
			}
			if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Control)) {
				buttonIdx++;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Shift)) {
				buttonIdx += 2;
			} else if (modifier.HasFlag(System.Windows.Input.ModifierKeys.Alt)) {
				buttonIdx += 3;
			}
			return SettingMap.TryGetValue(buttonIdx, out act);
		}

		public void Reset(MouseOptionViewModel<T> def) {
			if (def == null) return;
			SettingMap.Clear();
			foreach (var a in def.SettingMap) {
				SettingMap.Add(a.Key, a.Value);
			}
			// "Item[]" tells WPF bindings that every indexer value may have changed.
			PropertyChanged(this, new PropertyChangedEventArgs("Item[]"));
		}

		public Dictionary<int, T> SettingMap { get; } = new Dictionary<int,T>();
		/// <summary>
		/// Holds every value of T, for example for listing the available commands.
		/// </summary>
		public static Array CommandList { get; } = Enum.GetValues(typeof(T));
		public event PropertyChangedEventHandler PropertyChanged = (object sender, PropertyChangedEventArgs e) => { };
	}
}
