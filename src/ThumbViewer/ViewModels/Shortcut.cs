using System;
using System.Windows.Input;
using System.Windows.Ink;
using Newtonsoft.Json;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// One registered shortcut: a key (with an optional second key and modifiers) or a gesture.
	/// A key entry keeps the default gesture, and a gesture entry keeps Key.None as its lead, so
	/// neither is ever found by the other kind of query.
	/// </summary>
	class Shortcut<T> where T : struct, Enum
	{
		public T Act { get; }
		public Key Lead { get; }
		/// <summary>
		/// Key.None for a single key.
		/// </summary>
		public Key Follow { get; }
		public Modifiers Modifier { get; }
		public ApplicationGesture Gesture { get; }

		/// <summary>
		/// Takes the key names, which the caller has already checked to parse.
		/// </summary>
		public Shortcut(T act, string leadKey, string followKey, Modifiers modifier)
			: this(act, Enum.Parse<Key>(leadKey), Enum.Parse<Key>(followKey), modifier, default)
		{
		}

		public Shortcut(T act, ApplicationGesture gesture)
			: this(act, Key.None, Key.None, Modifiers.なし, gesture)
		{
		}

		[JsonConstructor]
		Shortcut(T act, Key lead, Key follow, Modifiers modifier, ApplicationGesture gesture)
		{
			Act = act;
			Lead = lead;
			Follow = follow;
			Modifier = modifier;
			Gesture = gesture;
		}
	}
}
