/*
 * Edits and looks up bindings from key presses, two-key sequences and mouse gestures to values of
 * the action enum T. A settings view fills LeadKey, FollowKey, the modifier checkboxes and
 * SelGesture, either directly or by routing key events through OnKeyDown and OnKeyUp, then runs
 * the add commands, which check ShortcutList before appending. At run time the TryQuery overloads
 * search the same list: the caller asks first with the lead key, and a null answer means it should
 * wait for a second key. Reset and Restore refill the list from the instances passed in as
 * defaults and startup state.
 */
using System.Linq;
using System.Linq.Expressions;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Windows.Input;
using System.Windows.Controls;
using Reactive.Bindings;
using System.Reactive.Linq;
using System;
using Common;
using System.Windows;
using Newtonsoft.Json;
using System.Windows.Ink;

namespace ThumbViewer.ViewModels
{
	class ShortcutViewModel<T> : DisposableBase where T:struct, Enum
	{
		/// <summary>
		/// Sources for Reset and Restore; either may be null, and then Set leaves the list
		/// untouched.
		/// </summary>
		[JsonIgnore]
		ShortcutViewModel<T> Default = null;
		[JsonIgnore]
		ShortcutViewModel<T> Startup = null;

		/// <summary>
		/// First key of a two-key sequence captured by OnKeyDown; Key.None means the next
		/// non-modifier key starts a new sequence. Modifier presses and the add and remove commands
		/// clear it.
		/// </summary>
		Key temp_lead = Key.None;
		/// <summary>
		/// Modifier state recorded at the last modifier key press or release; OnKeyDown copies it
		/// into the checkboxes.
		/// </summary>
		ModifierKeys temp_modifier;

		/// <summary>
		/// 登録済みショートカット
		/// </summary>
		public ObservableCollection<Shortcut<T>> ShortcutList { get; private set; } = new ObservableCollection<Shortcut<T>>();

		/// <summary>
		/// 1個目のキー選択肢
		/// </summary>
		public static string[] LeadKeyList { get; } = Enum.GetNames(typeof(Key)).Skip(1).ToArray();

		/// <summary>
		/// 2個目のキー選択肢
		/// </summary>
		public static string[] FollowKeyList { get; } = Enum.GetNames(typeof(Key)).ToArray();

		/// <summary>
		/// ジェスチャー選択肢
		/// </summary>
		public static ApplicationGesture[] GestureList { get; } = new ApplicationGesture[]
		{
		ApplicationGesture.Left,
		ApplicationGesture.LeftUp,
		ApplicationGesture.LeftRight,
		ApplicationGesture.LeftDown,
		ApplicationGesture.Up,
		ApplicationGesture.UpLeft,
		ApplicationGesture.UpRight,
		ApplicationGesture.UpDown,
		ApplicationGesture.Right,
		ApplicationGesture.RightLeft,
		ApplicationGesture.RightUp,
		ApplicationGesture.RightDown,
		ApplicationGesture.Down,
		ApplicationGesture.DownLeft,
		ApplicationGesture.DownUp,
		ApplicationGesture.DownRight,
		ApplicationGesture.ChevronLeft,
		ApplicationGesture.ChevronUp,
		ApplicationGesture.ChevronRight,
		ApplicationGesture.ChevronDown,
		ApplicationGesture.Circle,
		ApplicationGesture.DoubleCircle,
		ApplicationGesture.ScratchOut,
		ApplicationGesture.SemicircleLeft,
		ApplicationGesture.SemicircleRight,
		ApplicationGesture.Square,
		ApplicationGesture.Star,
		ApplicationGesture.Triangle,
		};

		/// <summary>
		/// 動作名リスト
		/// </summary>
		[JsonIgnore]
		public string[] NameList { get; }
		/// <summary>
		/// 現在選択している動作名
		/// </summary>
		[JsonIgnore]
		public string SelName { get; set; }
		/// <summary>
		/// 追加する選択肢1のキー
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> LeadKey { get; }
		/// <summary>
		/// 追加する選択肢2のキー
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<string> FollowKey { get; }
		/// <summary>
		/// 追加するジェスチャー
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<ApplicationGesture> SelGesture { get; }
		/// <summary>
		/// Ctrlチェック
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<bool> Ctrl { get; }
		/// <summary>
		/// Shiftチェック
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<bool> Shift { get; }
		/// <summary>
		/// Altチェック
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<bool> Alt { get; }
		/// <summary>
		/// 登録リストの選択位置
		/// </summary>
		[JsonIgnore]
		public ReactivePropertySlim<int> Index { get; }
		/// <summary>
		/// キー設定確定ボタン
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand AddKeyCommand { get; }
		/// <summary>
		/// ジェスチャー設定確定ボタン
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand AddGestureCommand { get; }
		/// <summary>
		/// 削除ボタン
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand RemoveCommand { get; }
		/// <summary>
		/// 上
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand UpCommand { get; }
		/// <summary>
		/// 下
		/// </summary>
		[JsonIgnore]
		public ReactiveCommand DownCommand { get; }



		public ShortcutViewModel()
		{
		}

		/// <summary>
		/// header, when given, holds group labels: the i-th label heads the actions whose numeric
		/// value is below (i+1)*100. The last enum value is never listed.
		/// </summary>
		public ShortcutViewModel(ShortcutViewModel<T> def, ShortcutViewModel<T> startup, string[] header = null)
		{
			var actList = Enum.GetValues(typeof(T)) as T[];
			if (header != null)
			{
				int index = 0;
				int array_index = 0;
				// One slot per action except the last, plus one per label.
				NameList = new string[actList.Length + header.Length - 1];
				for (int i = 0; i < header.Length; i++)
				{
					NameList[array_index++] = header[i];
					while (index < actList.Length - 1 && Convert.ToInt32(actList[index]) < (i + 1) * 100)
					{
						NameList[array_index++] = "\u3000" + actList[index].ToString();
						index++;
					}
				}
				// Actions beyond the last label's range get no prefix, so they are shown but
				// cannot be bound.
				while (index < actList.Length - 1)
				{
					NameList[array_index++] = actList[index].ToString();
					index++;
				}
			}
			else
			{
				// Without headers, every action but the last gets the prefix and is selectable.
				NameList = actList.Take(actList.Length - 1).Select(x => "\u3000" + x.ToString()).ToArray();
			}
			
			// 登録用
			LeadKey = new ReactivePropertySlim<string>(LeadKeyList.FirstOrDefault(), ReactivePropertyMode.Default);
			// Key.None has value 0 and is the first name, so FollowKeyList starts with it and a
			// new binding defaults to a single key, while LeadKeyList skips it.
			FollowKey = new ReactivePropertySlim<string>(FollowKeyList.FirstOrDefault(), ReactivePropertyMode.Default);
			SelGesture = new ReactivePropertySlim<ApplicationGesture>(GestureList.FirstOrDefault(), ReactivePropertyMode.Default);
			Ctrl = new ReactivePropertySlim<bool>(false, ReactivePropertyMode.Default);
			Shift = new ReactivePropertySlim<bool>(false, ReactivePropertyMode.Default);
			Alt = new ReactivePropertySlim<bool>(false, ReactivePropertyMode.Default);

			// -1 means no row is selected, which disables Remove, Up and Down.
			Index = new ReactivePropertySlim<int>(-1, ReactivePropertyMode.Default);

			AddKeyCommand = new ReactiveCommand();
			AddKeyCommand.Subscribe(() => AddKey());
			AddGestureCommand = new ReactiveCommand();
			AddGestureCommand.Subscribe(() => AddGesture());

			// Remove needs a selection; Up also needs a row above it.
			RemoveCommand = Index.Select(x => 0 <= x).ToReactiveCommand();
			RemoveCommand.Subscribe(() => Remove());
			UpCommand = Index.Select(x => 1 <= x).ToReactiveCommand();
			UpCommand.Subscribe(() => ShortcutList.Move(Index.Value, Index.Value - 1));
			// Also depends on the list count, since removing or adding entries changes whether the
			// selection is last. Disabled until the first list change, since nothing is selected yet.
			DownCommand = Index.CombineLatest(ShortcutList.ToCollectionChanged(), (i, _) => 0 <= i && i < ShortcutList.Count - 1).ToReactiveCommand(false);
			DownCommand.Subscribe(() => ShortcutList.Move(Index.Value, Index.Value + 1));

			Default = def;
			Startup = startup;

			// The list starts as the startup state; nothing is added if startup is null.
			Set(startup);
		}

		/// <summary>
		/// Builds a key binding from the selected action, the two key names and the modifier
		/// checkboxes. An exact duplicate can be replaced after confirmation; a lead-key clash with
		/// a binding of the other kind is refused.
		/// </summary>
		void AddKey()
		{
			Key lead_key;
			Key follow_key;
			Modifiers modifier = Modifiers.なし;

			// ここで変な入力してしまうので、ここで初期化をして逃げた回避（よくない）
			temp_lead = Key.None;

			// Rows without the leading ideographic space are group labels and cannot be bound.
			if (string.IsNullOrEmpty(SelName) || SelName[0] != '\u3000')
				return;
			if (!(Enum.TryParse(SelName.Substring(1), out T act)))
				return;
			// The keys are parsed only to validate and compare; the Shortcut itself is built from
			// the strings.
			if (!Enum.TryParse(LeadKey.Value, out lead_key) || !Enum.TryParse(FollowKey.Value, out follow_key))
				return;

			if (Ctrl.Value)
			{
				modifier |= Modifiers.Ctrl;
			}
			if (Shift.Value)
			{
				modifier |= Modifiers.Shift;
			}
			if (Alt.Value)
			{
				modifier |= Modifiers.Alt;
			}

			// 重複チェック
			var redef = ShortcutList.FirstOrDefault(x => x.Lead == lead_key  && x.Follow == follow_key && x.Modifier == modifier);
			// Confirming removes the other action's binding and carries on with the new one.
			if (redef != null)
			{
				var result = MessageBox.Show($"このショートカットはすでに他の動作に割り当てられています。\n以下の動作を削除しますか？\n\n・{redef.Act.ToString()}", "Comfirmation",  MessageBoxButton.OKCancel, MessageBoxImage.Question);
				if(result != MessageBoxResult.OK)
					return;
				ShortcutList.Remove(redef);
			}
			// A single-key binding and a two-key binding with the same lead and modifiers cannot
			// coexist, since TryQuery with only the lead returns the first match and one of them
			// could never fire. Example: Ctrl+G clashes with Ctrl+G then T.
			if (follow_key == Key.None)
			{
				redef = ShortcutList.FirstOrDefault(x => x.Lead == lead_key && x.Follow != Key.None && x.Modifier == modifier);
			}
			else
			{
				redef = ShortcutList.FirstOrDefault(x => x.Lead == lead_key && x.Follow == Key.None && x.Modifier == modifier);
			}
			if (redef != null)
			{
				Function.Warning($"1個目のキーが他の動作と競合しています。\n\n・{redef.Act.ToString()}");
				return;
			}


			ShortcutList.Add(new Shortcut<T>(act, LeadKey.Value, FollowKey.Value, modifier));
		}

		/// <summary>
		/// Gesture bindings ignore the key fields; a gesture already bound to any action is refused
		/// rather than replaced.
		/// </summary>
		void AddGesture()
		{
			// ここで変な入力してしまうので、ここで初期化をして逃げた回避（よくない）
			temp_lead = Key.None;

			if (string.IsNullOrEmpty(SelName) || SelName[0] != '\u3000')
				return;
			if (!(Enum.TryParse(SelName.Substring(1), out T act)))
				return;
			var gesture = SelGesture.Value;

			// 重複チェック
			var redef = ShortcutList.FirstOrDefault(x => x.Gesture == gesture);
			if (redef != null)
			{
				Function.Warning($"このジェスチャーは他の動作に割り当てられています。\n\n・{redef.Act.ToString()}");
				return;
			}
			ShortcutList.Add(new Shortcut<T>(act, gesture));
		}

		void Remove()
		{
			temp_lead = Key.None;

			var i = Index.Value;
			ShortcutList.RemoveAt(Index.Value);
			// Keeps the selection at the same position, or on the new last row; removing the only
			// row gives -1, which disables the commands.
			Index.Value = Math.Min(i, ShortcutList.Count - 1);
		}


		/// <summary>
		/// キーが登録済みならTrue 2個目のキー待ちならNull その他False
		/// </summary>
		public bool? TryQuery(Key lead_key, ModifierKeys modifier, out T act)
		{
			act = default;
			// Modifiers and ModifierKeys are compared by number, so the two enums must share flag
			// values.
			var rec = ShortcutList.FirstOrDefault(x => x.Lead == lead_key && (int)x.Modifier == (int)modifier);
			if (rec != null)
			{
				// Null tells the caller the lead key begins a two-key sequence, so it should wait
				// and call the overload with follow_key.
				if (rec.Follow == Key.None)
				{
					act = rec.Act;
					return true;
				}
				else
				{
					return null;
				}
			}
			return false;
		}
		
		/// <summary>
		/// キーが登録済みならTrue その他False
		/// </summary>
		public bool? TryQuery(Key lead_key, Key follow_key, ModifierKeys modifier, out T act)
		{
			act = default;
			// Matches only the full sequence; never returns null despite the nullable result.
			var rec = ShortcutList.FirstOrDefault(x => x.Lead == lead_key && x.Follow == follow_key && (int)x.Modifier == (int)modifier);
			if (rec != null)
			{
				act = rec.Act;
				return true;
			}
			return false;
		}

		public bool TryQuery(ApplicationGesture gesture, out T act)
		{
			act = default;
			// Returns the first binding with this gesture; AddGesture keeps gestures unique.
			var rec = ShortcutList.FirstOrDefault(x => x.Gesture == gesture);
			if (rec != null)
			{
				act = rec.Act;
				return true;
			}
			return false;
		}

		/// <summary>
		/// デフォルト値に戻します
		/// </summary>
		public void Reset() => Set(Default);

		/// <summary>
		/// 復元する
		/// </summary>
		public void Restore() => Set(Startup);

		void Set(ShortcutViewModel<T> source)
		{
			if (source == null)
				return;
			// Entries are refilled in place rather than replacing the collection, so view bindings
			// and DownCommand's change stream stay attached to it.
			ShortcutList.Clear();
			foreach (var r in source.ShortcutList)
				ShortcutList.Add(r);
		}
		
		/// <summary>
		/// 先行キー入力で呼び出せばok そのキー入力はシステムが奪ってしまうので多分処理しなくていい Trueが返ったらキー入力をキャンセルする
		/// </summary>
		public bool OnKeyDown(object sender, KeyEventArgs e)
		{
			// Auto-repeat presses are ignored and not reported as handled, so holding a key does
			// not overwrite the captured sequence.
			if (e.IsRepeat)
				return false;

			// With Alt held, WPF reports Key.System and puts the real key in SystemKey.
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			//ModifierKeyの判定
			if(Key.LeftShift <= key && key <= Key.RightAlt)
			{
				// Modifier keys (the LeftShift to RightAlt range) only update the recorded
				// modifiers and restart the sequence; they never become lead or follow keys.
				temp_lead = Key.None;

				temp_modifier = e.KeyboardDevice.Modifiers;

				return true;
			}

			// Uses the state recorded at the last modifier press or release, not the live keyboard
			// state.
			Ctrl.Value = (temp_modifier & ModifierKeys.Control) != 0;
			Shift.Value = (temp_modifier & ModifierKeys.Shift) != 0;
			Alt.Value = (temp_modifier & ModifierKeys.Alt) != 0;
			// 先行キーが入力されていない場合 → 先行キーに設定
			if (temp_lead == Key.None)
			{
				// Example: Ctrl, then G, then T gives Ctrl checked, Lead G and Follow None after
				// G, then Lead G and Follow T; a further key starts over as a new lead.
				LeadKey.Value = key.ToString();
				FollowKey.Value = Key.None.ToString();
				temp_lead = key;
			}
			// 先行キーが入力されている場合 → 後行キーに設定
			else
			{
				LeadKey.Value = temp_lead.ToString();
				FollowKey.Value = key.ToString();
				temp_lead = Key.None;
			}
			// True tells the caller to cancel the key input.
			return true;
		}
		/// <summary>
		/// キー入力したときの挙動を検知します
		/// </summary>
		public void OnKeyUp(object sender, KeyEventArgs e)
		{
			// Releasing a modifier records the ones still held, so letting go of Ctrl before
			// pressing the key leaves Ctrl unchecked; it also restarts the sequence.
			var key = e.Key == Key.System ? e.SystemKey : e.Key;
			//ModifierKeyの判定
			if (Key.LeftShift <= key && key <= Key.RightAlt)
			{
				temp_lead = Key.None;

				temp_modifier = e.KeyboardDevice.Modifiers;

				return;
			}
		}
	}
}
