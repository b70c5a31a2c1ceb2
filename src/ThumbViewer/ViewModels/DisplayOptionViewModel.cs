/*
 * Holds the image display settings as reactive properties, plus option lists for the settings
 * screen and a background brush derived from three of the settings. The two-argument constructor
 * wires the brush and the reference command, stores the default and startup snapshots, and copies
 * the startup values in. Reset and Restore later copy from those snapshots through Set, which
 * copies each setting property one by one.
 */
using System;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Common;
using Reactive.Bindings;
using ThumbViewer.Models;

namespace ThumbViewer.ViewModels
{
	/// <summary>
	/// 表示オプションの ViewModel 。
	/// </summary>
	internal class DisplayOptionViewModel : DisposableBase
	{
		[Newtonsoft.Json.JsonIgnore]
		private DisplayOptionViewModel Default;
		[Newtonsoft.Json.JsonIgnore]
		private DisplayOptionViewModel Startup;

		public static Array SpreadList { get; } = Enum.GetValues(typeof(SpreadDisplay));
		/// <summary>
		/// Unlike the other lists, only these three DisplayMode values are offered, in this order.
		/// </summary>
		public static Array SizingModeList { get; } = new DisplayMode[]{
			DisplayMode.画像サイズに合わせる, DisplayMode.ウィンドウサイズに合わせる, DisplayMode.何もしない };
		public static Array AdvanceDirectionList { get; } = Enum.GetValues(typeof(AdvanceDirection));
		public static string[] ScreenList { get; }

		public Reactive.Bindings.ReactivePropertySlim<DisplayMode> SizingMode { get; } =
			new Reactive.Bindings.ReactivePropertySlim<DisplayMode>(DisplayMode.画像サイズに合わせる);
		public Reactive.Bindings.ReactivePropertySlim<int> Screen { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>();
		public Reactive.Bindings.ReactivePropertySlim<AdvanceDirection> Direction { get; } =
			new Reactive.Bindings.ReactivePropertySlim<AdvanceDirection>(AdvanceDirection.右に進む);
		public Reactive.Bindings.ReactivePropertySlim<bool> ShowImageInfo { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>(true);
		public Reactive.Bindings.ReactivePropertySlim<bool> ShowViewRange { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>();
		public Reactive.Bindings.ReactivePropertySlim<bool> EnableExifOrientation { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>();
		public Reactive.Bindings.ReactivePropertySlim<bool> UseBackgroundImage { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>();
		public Reactive.Bindings.ReactivePropertySlim<string> BackgroundImageName { get; } =
			new Reactive.Bindings.ReactivePropertySlim<string>("Check.png");
		public Reactive.Bindings.ReactivePropertySlim<int> BackgroundImageAlpha { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>();
		public Reactive.Bindings.ReactivePropertySlim<SpreadDisplay> Spread { get; } =
			new Reactive.Bindings.ReactivePropertySlim<SpreadDisplay>(SpreadDisplay.しない);
		public Reactive.Bindings.ReactivePropertySlim<SpreadDisplay> Expand { get; } =
			new Reactive.Bindings.ReactivePropertySlim<SpreadDisplay>(SpreadDisplay.しない);
		public Reactive.Bindings.ReactivePropertySlim<bool> ReverseScroll { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>();
		public Reactive.Bindings.ReactivePropertySlim<int> ScrollAccel { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>(100);
		public Reactive.Bindings.ReactivePropertySlim<int> DotPerWheel { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>(100);
		public Reactive.Bindings.ReactivePropertySlim<bool> UseFading { get; } =
			new Reactive.Bindings.ReactivePropertySlim<bool>(true);
		public Reactive.Bindings.ReactivePropertySlim<int> FadingDelay { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>(4);
		public Reactive.Bindings.ReactivePropertySlim<int> LupeRatio { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>(200);
		public Reactive.Bindings.ReactivePropertySlim<int> LupeRadius { get; } =
			new Reactive.Bindings.ReactivePropertySlim<int>(100);
		[Newtonsoft.Json.JsonIgnore]
		public Reactive.Bindings.ReadOnlyReactivePropertySlim<Brush> BackgroundBrush { get; }
		[Newtonsoft.Json.JsonIgnore]
		public Reactive.Bindings.ReactiveCommand BackImageRefCommand { get; }

		static DisplayOptionViewModel()
		{
			// Index 0 is the automatic choice, and index i names entry i - 1 of AllScreens,
			// numbered from 1. With two screens where the second is primary, the list has three
			// entries and the third carries the primary label.
			var screenCount = System.Windows.Forms.Screen.AllScreens.Length;
			ScreenList = new string[screenCount + 1];
			ScreenList[0] = "自動選択";
			for(int i = 1; i < ScreenList.Length; i++) {
				if(System.Windows.Forms.Screen.AllScreens[i - 1].Primary) {
					ScreenList[i] = $"スクリーン{i}（プライマリ）";
				} else {
					ScreenList[i] = $"スクリーン{i}";
				}
			}
		}

		/// <summary>
		/// This constructor leaves BackgroundBrush, BackImageRefCommand and both snapshots null, so
		/// Reset and Restore do nothing on such an instance.
		/// </summary>
		public DisplayOptionViewModel()
			: base()
		{
		}

		public DisplayOptionViewModel(DisplayOptionViewModel def, DisplayOptionViewModel startup)
			: this()
		{
			// The brush is rebuilt whenever the use flag, the image name or the alpha changes. It
			// is wired before Set runs, so the copied startup values flow into it.
			BackgroundBrush =
				UseBackgroundImage.CombineLatest<bool, string, int, Brush>(BackgroundImageName, BackgroundImageAlpha
				, (use, name, alpha) => {
					if(use == false) { return Brushes.Transparent; }
					try {
						var image = new BitmapImage();
						using(var stream = Function.OpenStream(Function.ToAbsolutePath(name), null)) {
							if(stream == null) { return Brushes.Transparent; }
							image.BeginInit();
							image.StreamSource = stream;
							// OnLoad reads all pixels during EndInit, so the stream can close when
							// the using block ends. Freeze then makes the image immutable.
							image.CacheOption = BitmapCacheOption.OnLoad;
							image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
							image.EndInit();
							image.Freeze();
							// Alpha works as transparency: 0 gives opacity 1.0, 51 gives 0.8 and
							// 255 gives 0. The image tiles at its own pixel size because the
							// viewport is absolute and Stretch is None.
							return new ImageBrush(image) {
								Opacity = (255 - alpha) / 255.0,
								Stretch = Stretch.None,
								TileMode = TileMode.Tile,
								Viewport = new Rect(0, 0, image.PixelWidth, image.PixelHeight),
								ViewportUnits = BrushMappingMode.Absolute
							};
						}
					} catch {
						// Any exception while opening or decoding yields a transparent brush, as a
						// disabled flag or a null stream does.
						return Brushes.Transparent;
					}
				}).ToReadOnlyReactivePropertySlim();

			BackImageRefCommand = new Reactive.Bindings.ReactiveCommand();
			BackImageRefCommand.Subscribe(BackImageRef);
			Default = def;
			Startup = startup;
			Set(startup);
		}

		private void BackImageRef()
		{
			var path = Function.FileRef(Function.ToAbsolutePath(BackgroundImageName.Value),
				"画像ファイル|*.bmp;*.png;*.jpg;*.gif|すべてのファイル|*.*");
			// A null or empty result leaves BackgroundImageName unchanged. Otherwise the returned
			// path replaces it, and the brush pipeline picks it up.
			if(string.IsNullOrEmpty(path) == false) {
				BackgroundImageName.Value = path;
			}
		}

		public void Reset()
		{
			Set(Default);
		}

		public void Restore()
		{
			Set(Startup);
		}

		public void Set(DisplayOptionViewModel source)
		{
			// A null source is ignored. Every setting property is copied here, so a new setting
			// must be added here too or Reset and Restore will not cover it.
			if(source == null) { return; }

			SizingMode.Value = source.SizingMode.Value;
			Screen.Value = source.Screen.Value;
			Direction.Value = source.Direction.Value;
			ShowImageInfo.Value = source.ShowImageInfo.Value;
			ShowViewRange.Value = source.ShowViewRange.Value;
			EnableExifOrientation.Value = source.EnableExifOrientation.Value;
			UseBackgroundImage.Value = source.UseBackgroundImage.Value;
			BackgroundImageName.Value = source.BackgroundImageName.Value;
			BackgroundImageAlpha.Value = source.BackgroundImageAlpha.Value;
			Spread.Value = source.Spread.Value;
			Expand.Value = source.Expand.Value;
			ReverseScroll.Value = source.ReverseScroll.Value;
			ScrollAccel.Value = source.ScrollAccel.Value;
			DotPerWheel.Value = source.DotPerWheel.Value;
			UseFading.Value = source.UseFading.Value;
			FadingDelay.Value = source.FadingDelay.Value;
			LupeRatio.Value = source.LupeRatio.Value;
			LupeRadius.Value = source.LupeRadius.Value;
		}
	}
}
