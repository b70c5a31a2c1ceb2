/*
 * Shows and hides the option window from Setting.ShowOption and never really closes it: the close
 * box, Escape and the flag all go through that one value. Key events are passed to the shortcut
 * page when it is the selected tab. Radio buttons choose tabs by the index in their Tag.
 */
using Reactive.Bindings.Extensions;
using ThumbViewer.ViewModels;
using System;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;

namespace ThumbViewer.Views
{
	public partial class OptionWindow : Window
	{
		public OptionWindow()
		{
			InitializeComponent();
			Closing += OnClosing;
			PreviewKeyDown += OnPreviewKeyDown;
			PreviewKeyUp += OnPreviewKeyUp;
			MouseLeftButtonDown += (s, e) => DragMove();
			StateChanged += OnStateChanged;

			// オプションの表示をトリガーに表示切り替え
			Setting.ShowOption.PropertyChanged += OnShowOptionChanged;
		}

		/// <summary>
		/// When shown, the window takes the main window as owner so it stays above it. When hidden,
		/// the owner is removed and focus returns to the main window.
		/// </summary>
		void OnShowOptionChanged(object sender, EventArgs e)
		{
			if (Setting.ShowOption.Value)
			{
				Owner = Application.Current.MainWindow;
				Visibility = Visibility.Visible; 
				Focus();
			}
			else // オーナーを外して前面に出さないようにする
			{
				Owner = null;
				Application.Current?.MainWindow?.Focus();
				Visibility = Visibility.Hidden;
			}
		}

		void OnClosing(object sender, CancelEventArgs e)
		{
			// Closing is cancelled so the same instance can be shown again; clearing the flag
			// hides it through OnShowOptionChanged.
			e.Cancel = true;
			Setting.ShowOption.Value = false;
		}

		void OnPreviewKeyDown(object sender, KeyEventArgs e)
		{
			if (e.Key == Key.Escape)
			{
				Setting.ShowOption.Value = false;
			}
			else if (Tab.SelectedContent is ShortcutOptionControl soc)
			{
				soc.OnPreviewKeyDown(sender, e);
			}
		}

		void OnPreviewKeyUp(object sender, KeyEventArgs e) {
			if (Tab.SelectedContent is ShortcutOptionControl soc)
			{
				soc.OnPreviewKeyUp(sender, e);
			}
		}


		void OnStateChanged(object sender, EventArgs e)
		{
			// 最大化抑える
			if (WindowState == WindowState.Maximized)
				WindowState = WindowState.Normal;
		}

		/// <summary>
		/// Tag holds a tab index as text, so "2" selects the third tab; tags that are not numbers
		/// or are out of range are ignored.
		/// </summary>
		private void RadioButton_Checked(object sender, RoutedEventArgs e)
		{
			// Windowが表示された時点では、RadioButtonがChecked状態になる可能性がある。(未実験)
			if (!IsLoaded)
			{
				// Windowが未ロード状態なら、コードによる各種プロパティの設定は全て無視することでハマりを防ぐ
				return;
			}

			var button = sender as RadioButton;
			if (!(button?.Tag is string tag)) return;
			if (!int.TryParse(tag, out var index)) return;
			if (0 <= index && index < Tab.Items.Count)
				Tab.SelectedIndex = index;
		}
	}
}
