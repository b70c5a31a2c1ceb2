/*
 * Holds the click, drag, wheel and rocker mouse options for a display page, with two snapshots:
 * defaults and startup values. The two-argument constructor copies the startup snapshot in. Reset
 * copies the defaults and Restore the startup values, each through Set.
 */
using System.Reactive.Linq;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// マウスオプションのうち、表示ページによって時により異なるもの。
	/// </summary>
	internal class DisplayMouseOptionViewModel : Common.DisposableBase
	{
		[Newtonsoft.Json.JsonIgnore]
		private DisplayMouseOptionViewModel Default;
		[Newtonsoft.Json.JsonIgnore]
		private DisplayMouseOptionViewModel Startup;

		public MouseOptionViewModel<DisplayClickAction> Click { get; } = new MouseOptionViewModel<DisplayClickAction>();
		public MouseOptionViewModel<DisplayDragAction> Drag { get; } = new MouseOptionViewModel<DisplayDragAction>();
		public MouseOptionViewModel<DisplayClickAction> Wheel { get; } = new MouseOptionViewModel<DisplayClickAction>();
		public MouseOptionViewModel<DisplayClickAction> Rocker { get; } = new MouseOptionViewModel<DisplayClickAction>();

		/// <summary>
		/// Built this way, both snapshots stay null, so Reset and Restore change nothing.
		/// </summary>
		public DisplayMouseOptionViewModel()
			: base()
		{
		}

		public DisplayMouseOptionViewModel(DisplayMouseOptionViewModel def
			, DisplayMouseOptionViewModel startup)
			: this()
		{
			Default = def;
			Startup = startup;
			Set(startup);
		}

		public void Reset()
		{
			Set(Default);
		}

		public void Restore()
		{
			Set(Startup);
		}

		private void Set(DisplayMouseOptionViewModel source)
		{
			if(source == null) { return; }

			// Each option copies itself from its counterpart in source through its own Reset.
			Click.Reset(source.Click);
			Drag.Reset(source.Drag);
			Wheel.Reset(source.Wheel);
			Rocker.Reset(source.Rocker);
		}
	}
}
