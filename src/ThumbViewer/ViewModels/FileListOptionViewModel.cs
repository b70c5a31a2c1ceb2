/*
 * Holds the options for the file list and its thumbnails as reactive properties; members marked
 * JsonIgnore are left out of Json.NET serialization. Thumbnail layout (columns, rows, size, list
 * number) is edited through Temp working copies and goes live only when ApplyThumbParam copies
 * them and raises ThumbSettingChanged. Column visibility toggles raise ColumnOptionChanged, and
 * the permitted-extension text is parsed into PermitExtList. The two-argument constructor wires
 * derived values, commands and handlers, loads the startup instance through Set, and writes
 * screen-based layout values into the default instance that Reset copies from. A resolution and
 * zoom picker computes a preset that PreSetCommand applies.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.IO;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace ThumbViewer.ViewModels
{
    internal class FileListOptionViewModel : DisposableBase
    {
        /// <summary>
        /// Fallback thumbnail file name that ThumbName uses when ThumbName_Inner is blank or holds
        /// a character that is invalid in a file name.
        /// </summary>
        private static readonly string THUMB_NAME = "\uDBFF\uDFFFTHUMBNAIL.\uDBFF\uDFFF";
        public static Array FormatList { get; } = Enum.GetValues(typeof(ImageFormats));
        public static Array ConditionList { get; } = new[] { "作成しない", "指定の拡張子のみ作成", "全て作成　※非推奨" };
        /// <summary>
        /// Width and height pairs indexed by SelResolution in OnResolutionChanged.
        /// </summary>
        public static Tuple<int, int>[] ResolutionList { get; } =
        {
            Tuple.Create(1280, 800),
            Tuple.Create(1600, 900),
            Tuple.Create(1920, 1080),
            Tuple.Create(2560, 1440),
            Tuple.Create(3840, 2160),
        };
        /// <summary>
        /// Zoom percentages indexed by SelZoomRatio; OnResolutionChanged divides the chosen
        /// resolution by ratio/100 to get the effective size.
        /// </summary>
        public static int[] ZoomRatioList { get; } = new[] { 100, 150, 200, 300 };
        public ReactivePropertySlim<int> ThumbColumns { get; } = new ReactivePropertySlim<int>(6);
        public ReactivePropertySlim<int> ThumbRows { get; } = new ReactivePropertySlim<int>(3);
        /// <summary>
        /// Stored thumbnail size in logical units; the view reads it through ThumbWidth and
        /// ThumbHeight, which round it to whole device pixels.
        /// </summary>
        public ReactivePropertySlim<int> ThumbWidth_Inner { get; } = new ReactivePropertySlim<int>(240);
        public ReactivePropertySlim<int> ThumbHeight_Inner { get; } = new ReactivePropertySlim<int>(180);
        public ReactivePropertySlim<int> ListNumber { get; } = new ReactivePropertySlim<int>(50);
        public ReactivePropertySlim<bool> UseBinaryPrefix { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> UseBackgroundImage { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<string> BackgroundImageName { get; } = new ReactivePropertySlim<string>(string.Empty);
        public ReactivePropertySlim<int> BackgroundImageAlpha { get; } = new ReactivePropertySlim<int>(0);
        public ReactivePropertySlim<bool> ShowDirPath { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> ShowExtension { get; } = new ReactivePropertySlim<bool>(true);
        public ReactivePropertySlim<bool> ShowAttribute { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> ShowFileKind { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> ShowFileSize { get; } = new ReactivePropertySlim<bool>(true);
        public ReactivePropertySlim<bool> ShowDateCreated { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> ShowDateModified { get; } = new ReactivePropertySlim<bool>(true);
        public ReactivePropertySlim<bool> ShowImageSize { get; } = new ReactivePropertySlim<bool>(true);
        public ReactivePropertySlim<int> ThumbCreateCondition { get; } = new ReactivePropertySlim<int>(1);
        public ReactivePropertySlim<string> PermitExt { get; } = new ReactivePropertySlim<string>(string.Empty);
        /// <summary>
        /// Raw name typed by the user; ThumbName exposes it with a fallback for unusable input.
        /// </summary>
        public ReactivePropertySlim<string> ThumbName_Inner { get; } = new ReactivePropertySlim<string>(string.Empty);
        public ReactivePropertySlim<ImageFormats> ThumbFormat { get; } = new ReactivePropertySlim<ImageFormats>(ImageFormats.JPEG_XR);
        public ReactivePropertySlim<int> ThumbQuality { get; } = new ReactivePropertySlim<int>(80);
        public ReactivePropertySlim<bool> SaveThumbAsHidden { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<bool> SaveThumbAutomatically { get; } = new ReactivePropertySlim<bool>(false);
        public ReactivePropertySlim<int> SaveThreshold { get; } = new ReactivePropertySlim<int>(100);
        /// <summary>
        /// Index into ResolutionList; OnResolutionChanged indexes the array with it unchecked, so
        /// it must stay in range.
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<int> SelResolution { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<int> SelZoomRatio { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<string> EfficiencyResolution { get; } = new ReactivePropertySlim<string>();
        [JsonIgnore]
        public ReactivePropertySlim<int> PreSetThumbColumns { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<int> PreSetThumbRows { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<int> PreSetThumbWidth { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<int> PreSetThumbHeight { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReactivePropertySlim<int> PreSetListNumber { get; } = new ReactivePropertySlim<int>(0);
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<double> ThumbWidth { get; }
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<double> ThumbHeight { get; }
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<Brush> BackgroundBrush { get; }
        [JsonIgnore]
        public ReactivePropertySlim<int> TempThumbColumns { get; }
        [JsonIgnore]
        public ReactivePropertySlim<int> TempThumbRows { get; }
        [JsonIgnore]
        public ReactivePropertySlim<int> TempThumbWidth { get; }
        [JsonIgnore]
        public ReactivePropertySlim<int> TempThumbHeight { get; }
        [JsonIgnore]
        public ReactivePropertySlim<int> TempListNumber { get; }
        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<string> ThumbName { get; }
        [JsonIgnore]
        public ReactiveCommand RestoreThumbParamCommand { get; }
        [JsonIgnore]
        public ReactiveCommand ApplyThumbParamCommand { get; }
        [JsonIgnore]
        public ReactiveCommand BackImageRefCommand { get; }
        [JsonIgnore]
        public ReactiveCommand PreSetCommand { get; }
        [JsonIgnore]
        public ReactiveCommand PreSetShowCommand { get; }
        [JsonIgnore]
        public HashSet<string> PermitExtList = new HashSet<string>(StringComparer.OrdinalIgnoreCase);

        [JsonIgnore]
        private FileListOptionViewModel Default;
        [JsonIgnore]
        private FileListOptionViewModel Startup;

        /// <summary>
        /// The events start with empty handlers, so they can be invoked without a null check.
        /// </summary>
        public event Action ColumnOptionChanged = () => { };
        public event Action PermitExtChanged = () => { };
        public event Action<object, PropertyChangedEventArgs> ThumbSettingChanged = (_, __) => { };

        /// <summary>
        /// Characters that split PermitExt: "jpg, .png;gif" gives "jpg", "png" and "gif", since
        /// empty entries are dropped.
        /// </summary>
        private readonly char[] Separator = new[] { ' ', ',', '.', ';', ':' };
        /// <summary>
        /// Leaves derived properties, Temp copies and commands null; only the stored properties
        /// exist, which is all that Set reads from a source and all that AdjustScreen writes to
        /// Default.
        /// </summary>
        public FileListOptionViewModel()
        {

        }

        /// <summary>
        /// def is dereferenced by AdjustScreen without a check, so it must not be null; startup may
        /// be null, in which case Set leaves the initial values.
        /// </summary>
        public FileListOptionViewModel(FileListOptionViewModel def, FileListOptionViewModel startup)
        {
            // Rebuilt whenever the switch, the image path or the alpha changes.
            BackgroundBrush = UseBackgroundImage.CombineLatest(
                BackgroundImageName, BackgroundImageAlpha,
                (use, name, alpha) =>
                {
                    // With the background switched off no file is touched.
                    if (!use)
                    {
                        return (Brush)Brushes.Transparent;
                    }
                    else
                    {
                        try
                        {
                            var image = new BitmapImage();
                            using (var stream = Function.OpenStream(Function.ToAbsolutePath(name)))
                            {
                                // A null stream from OpenStream means the image cannot be opened,
                                // so the background stays transparent.
                                if (stream == null)
                                {
                                    return (Brush)Brushes.Transparent;
                                }
                                image.BeginInit();
                                image.StreamSource = stream;
                                // OnLoad decodes the pixels at EndInit, so the stream can be
                                // disposed when the using block ends; Freeze then makes the image
                                // immutable and usable from other threads.
                                image.CacheOption = BitmapCacheOption.OnLoad;
                                image.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                                image.EndInit();
                                image.Freeze();
                                // Alpha works as transparency on a 0–255 scale: 0 gives opacity
                                // 1.0, 255 gives 0, 128 gives 127/255 ≈ 0.498. The absolute
                                // viewport of the image's pixel size with Tile repeats the image
                                // unscaled.
                                return new ImageBrush(image)
                                {
                                    Opacity = (double)(0xFF - alpha) / 0xFF,
                                    Stretch = Stretch.None,
                                    TileMode = TileMode.Tile,
                                    Viewport = new Rect(0, 0, image.PixelWidth, image.PixelHeight),
                                    ViewportUnits = BrushMappingMode.Absolute,
                                };
                            }
                        }
                        catch
                        {
                            // Any failure while opening or decoding falls back to transparent
                            // instead of breaking the binding.
                            return Brushes.Transparent;
                        }
                    }
                }).ToReadOnlyReactivePropertySlim<Brush>();

            // Rounds to whole device pixels and converts back: width 181 at Dpi 1.25 gives 226.25,
            // rounded to 226, so 180.8 logical units.
            ThumbWidth = ThumbWidth_Inner.CombineLatest(Setting.Dpi, (w, d) => Math.Round(w * d) / d).ToReadOnlyReactivePropertySlim();
            ThumbHeight = ThumbHeight_Inner.CombineLatest(Setting.Dpi, (h, d) => Math.Round(h * d) / d).ToReadOnlyReactivePropertySlim();
            ThumbName = ThumbName_Inner.Select(x =>
            {
                if (string.IsNullOrWhiteSpace(x) || x.Any(y => Path.GetInvalidFileNameChars().Contains(y)))
                {
                    return THUMB_NAME;
                }
                return x;
            }).ToReadOnlyReactivePropertySlim();

            // These start from the current values (the initializers' defaults at this point) and
            // are overwritten when Set(startup) runs below.
            TempThumbColumns = new ReactivePropertySlim<int>(ThumbColumns.Value);
            TempThumbRows = new ReactivePropertySlim<int>(ThumbRows.Value);
            TempThumbWidth = new ReactivePropertySlim<int>(ThumbWidth_Inner.Value);
            TempThumbHeight = new ReactivePropertySlim<int>(ThumbHeight_Inner.Value);
            TempListNumber = new ReactivePropertySlim<int>(ListNumber.Value);

            RestoreThumbParamCommand = new ReactiveCommand();
            // The commands only forward to private methods, so the same steps run whether
            // triggered from the view or from code.
            RestoreThumbParamCommand.Subscribe(RestoreThumbParam);
            ApplyThumbParamCommand = new ReactiveCommand();
            ApplyThumbParamCommand.Subscribe(ApplyThumbParam);
            BackImageRefCommand = new ReactiveCommand();
            BackImageRefCommand.Subscribe(BackImageRef);

            PreSetCommand = new ReactiveCommand();
            PreSetCommand.Subscribe(ApplyPreSet);
            PreSetShowCommand = new ReactiveCommand();
            // Shows the preset panel by raising a shared flag rather than a value on this
            // instance.
            PreSetShowCommand.Subscribe(() => Setting.ShowPreSet.Value = true);

            // Each visibility toggle raises ColumnOptionChanged, with no payload.
            ShowDirPath.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowExtension.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowAttribute.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowFileKind.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowFileSize.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowDateCreated.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowDateModified.PropertyChanged += (_, __) => ColumnOptionChanged();
            ShowImageSize.PropertyChanged += (_, __) => ColumnOptionChanged();
            // Reparses the extension list whenever the text changes, so PermitExtList never lags
            // behind PermitExt.
            PermitExt.PropertyChanged += (_, __) => UpdatePermitExt();

            // Both selections feed one handler that ignores its arguments, which is why it can
            // also be called with nulls below.
            SelResolution.PropertyChanged += OnResolutionChanged;
            SelZoomRatio.PropertyChanged += OnResolutionChanged;

            // Default and Startup must be assigned before Set and AdjustScreen, which read them.
            Default = def;
            Startup = startup;
            // Runs after the handlers above are attached, so loading the startup values also
            // rebuilds PermitExtList and raises the change events.
            Set(startup);
            // Only changes the Default instance, not this one's values.
            AdjustScreen();

            Setting.Dpi.PropertyChanged += (_, __) => AdjustScreen();
            // Fills EfficiencyResolution and the preset values for the initial selections.
            OnResolutionChanged(null, null);
        }

        private void AdjustScreen()
        {
            // Primary screen width in logical units: 2560 pixels at Dpi 1.25 gives 2048, which
            // falls in the "below 2560" bracket (6×3, 240×180, list 45).
            var w = System.Windows.Forms.Screen.PrimaryScreen.Bounds.Width / Setting.Dpi.Value;
            // These brackets and values match OnResolutionChanged, so the default for the real
            // screen equals the preset for the same effective width.
            if (w < 1280)
            {
                Default.ThumbColumns.Value = 4;
                Default.ThumbRows.Value = 3;
                Default.ThumbWidth_Inner.Value = 180;
                Default.ThumbHeight_Inner.Value = 120;
                Default.ListNumber.Value = 30;
            }
            else if (w < 1600)
            {
                Default.ThumbColumns.Value = 5;
                Default.ThumbRows.Value = 3;
                Default.ThumbWidth_Inner.Value = 180;
                Default.ThumbHeight_Inner.Value = 120;
                Default.ListNumber.Value = 35;
            }
            else if (w < 1920)
            {
                Default.ThumbColumns.Value = 5;
                Default.ThumbRows.Value = 3;
                Default.ThumbWidth_Inner.Value = 240;
                Default.ThumbHeight_Inner.Value = 180;
                Default.ListNumber.Value = 40;
            }
            else if (w < 2560)
            {
                Default.ThumbColumns.Value = 6;
                Default.ThumbRows.Value = 3;
                Default.ThumbWidth_Inner.Value = 240;
                Default.ThumbHeight_Inner.Value = 180;
                Default.ListNumber.Value = 45;
            }
            else if (w < 3840)
            {
                Default.ThumbColumns.Value = 6;
                Default.ThumbRows.Value = 4;
                Default.ThumbWidth_Inner.Value = 300;
                Default.ThumbHeight_Inner.Value = 190;
                Default.ListNumber.Value = 55;
            }
            else
            {
                Default.ThumbColumns.Value = 6;
                Default.ThumbRows.Value = 4;
                Default.ThumbWidth_Inner.Value = 500;
                Default.ThumbHeight_Inner.Value = 350;
                Default.ListNumber.Value = 65;
            }
        }

        /// <summary>
        /// Adds the deltas to the working size, clamped to at least 1 (width 3 with delta -10
        /// becomes 1), then applies. This also commits any pending Temp edits to columns, rows and
        /// list number.
        /// </summary>
        public void ThumbSizeChange(int w, int h)
        {
            TempThumbWidth.Value = Math.Max(TempThumbWidth.Value + w, 1);
            TempThumbHeight.Value = Math.Max(TempThumbHeight.Value + h, 1);
            ApplyThumbParam();
        }

        /// <summary>
        /// Copies all five working values to the live ones, then raises ThumbSettingChanged once
        /// with null arguments.
        /// </summary>
        private void ApplyThumbParam()
        {
            ThumbColumns.Value = TempThumbColumns.Value;
            ThumbRows.Value = TempThumbRows.Value;
            ThumbWidth_Inner.Value = TempThumbWidth.Value;
            ThumbHeight_Inner.Value = TempThumbHeight.Value;
            ListNumber.Value = TempListNumber.Value;
            ThumbSettingChanged(null, null);
        }

        /// <summary>
        /// Applies the preset computed by OnResolutionChanged through the working values, so a
        /// later size change or apply starts from the preset.
        /// </summary>
        private void ApplyPreSet()
        {
            TempThumbColumns.Value = PreSetThumbColumns.Value;
            TempThumbRows.Value = PreSetThumbRows.Value;
            TempThumbWidth.Value = PreSetThumbWidth.Value;
            TempThumbHeight.Value = PreSetThumbHeight.Value;
            TempListNumber.Value = PreSetListNumber.Value;
            ApplyThumbParam();
        }

        /// <summary>
        /// Opens a file picker starting from the current image; an empty result (presumably cancel)
        /// keeps the old path.
        /// </summary>
        private void BackImageRef()
        {
            string path = Function.FileRef(Function.ToAbsolutePath(BackgroundImageName.Value), "画像ファイル|*.bmp;*.png;*.jpg;*.gif|すべてのファイル|*.*");
            if (!string.IsNullOrEmpty(path))
            {
                BackgroundImageName.Value = path;
            }
        }

        private void OnResolutionChanged(object sender, PropertyChangedEventArgs e)
        {
            // Integer arithmetic: 1920×1080 at 150% gives 1280×720, which falls in the "below
            // 1600" bracket (5×3, 180×120, list 35). Only the width chooses the bracket; the
            // height is just displayed.
            var w = ResolutionList[SelResolution.Value].Item1 * 100 / ZoomRatioList[SelZoomRatio.Value];
            var h = ResolutionList[SelResolution.Value].Item2 * 100 / ZoomRatioList[SelZoomRatio.Value];
            EfficiencyResolution.Value = $"{w} x {h}";

            if (w < 1280)
            {
                PreSetThumbColumns.Value = 4;
                PreSetThumbRows.Value = 3;
                PreSetThumbWidth.Value = 180;
                PreSetThumbHeight.Value = 120;
                PreSetListNumber.Value = 30;
            }
            else if (w < 1600)
            {
                PreSetThumbColumns.Value = 5;
                PreSetThumbRows.Value = 3;
                PreSetThumbWidth.Value = 180;
                PreSetThumbHeight.Value = 120;
                PreSetListNumber.Value = 35;
            }
            else if (w < 1920)
            {
                PreSetThumbColumns.Value = 5;
                PreSetThumbRows.Value = 3;
                PreSetThumbWidth.Value = 240;
                PreSetThumbHeight.Value = 180;
                PreSetListNumber.Value = 40;
            }
            else if (w < 2560)
            {
                PreSetThumbColumns.Value = 6;
                PreSetThumbRows.Value = 3;
                PreSetThumbWidth.Value = 240;
                PreSetThumbHeight.Value = 180;
                PreSetListNumber.Value = 45;
            }
            else if (w < 3840)
            {
                PreSetThumbColumns.Value = 6;
                PreSetThumbRows.Value = 4;
                PreSetThumbWidth.Value = 300;
                PreSetThumbHeight.Value = 190;
                PreSetListNumber.Value = 55;
            }
            else
            {
                PreSetThumbColumns.Value = 6;
                PreSetThumbRows.Value = 4;
                PreSetThumbWidth.Value = 500;
                PreSetThumbHeight.Value = 350;
                PreSetListNumber.Value = 65;
            }
        }

        /// <summary>
        /// Setting zero first makes every working value change twice, so a value already equal to
        /// the live one still raises a change notification when it is restored.
        /// </summary>
        private async void RestoreThumbParam()
        {
            TempThumbColumns.Value = 0;
            TempThumbRows.Value = 0;
            TempThumbWidth.Value = 0;
            TempThumbHeight.Value = 0;
            TempListNumber.Value = 0;
            // The short await lets the zero values be seen before the live values are written
            // back.
            await Function.Sleep(1);

            TempThumbColumns.Value = ThumbColumns.Value;
            TempThumbRows.Value = ThumbRows.Value;
            TempThumbWidth.Value = ThumbWidth_Inner.Value;
            TempThumbHeight.Value = ThumbHeight_Inner.Value;
            TempListNumber.Value = ListNumber.Value;
        }

        /// <summary>
        /// Copies from Default, including the screen-based layout values AdjustScreen put there.
        /// </summary>
        public void Reset()
        {
            Set(Default);
        }

        public void Restore()
        {
            Set(Startup);
        }

        /// <summary>
        /// Does nothing when source is null. Layout values go through the Temp copies and
        /// ApplyThumbParam, so ThumbSettingChanged fires once at the end.
        /// </summary>
        private void Set(FileListOptionViewModel source)
        {
            if (source == null)
            {
                return;
            }

            UseBinaryPrefix.Value = source.UseBinaryPrefix.Value;
            UseBackgroundImage.Value = source.UseBackgroundImage.Value;
            BackgroundImageName.Value = source.BackgroundImageName.Value;
            BackgroundImageAlpha.Value = source.BackgroundImageAlpha.Value;

            TempThumbColumns.Value = source.ThumbColumns.Value;
            TempThumbRows.Value = source.ThumbRows.Value;
            TempThumbWidth.Value = source.ThumbWidth_Inner.Value;
            TempThumbHeight.Value = source.ThumbHeight_Inner.Value;
            TempListNumber.Value = source.ListNumber.Value;
            ShowDirPath.Value = source.ShowDirPath.Value;
            ShowExtension.Value = source.ShowExtension.Value;
            ShowAttribute.Value = source.ShowAttribute.Value;
            ShowFileKind.Value = source.ShowFileKind.Value;
            ShowFileSize.Value = source.ShowFileSize.Value;
            ShowDateCreated.Value = source.ShowDateCreated.Value;
            ShowDateModified.Value = source.ShowDateModified.Value;
            ShowImageSize.Value = source.ShowImageSize.Value;
            ThumbCreateCondition.Value = source.ThumbCreateCondition.Value;
            // Assigning PermitExt triggers UpdatePermitExt through its PropertyChanged handler.
            PermitExt.Value = source.PermitExt.Value;
            ThumbName_Inner.Value = source.ThumbName_Inner.Value;
            ThumbFormat.Value = source.ThumbFormat.Value;
            ThumbQuality.Value = source.ThumbQuality.Value;
            SaveThumbAutomatically.Value = source.SaveThumbAutomatically.Value;
            SaveThreshold.Value = source.SaveThreshold.Value;
            SaveThumbAsHidden.Value = source.SaveThumbAsHidden.Value;
            ApplyThumbParam();
        }

        private void UpdatePermitExt()
        {
            // An empty string yields no entries and leaves the list empty; duplicates in any
            // letter case, such as "JPG jpg", collapse into one entry.
            var exts = PermitExt.Value.Split(Separator, StringSplitOptions.RemoveEmptyEntries);
            PermitExtList.Clear();
            foreach (var x in exts)
            {
                PermitExtList.Add($".{x}");
            }
            // Raised after every parse, even when the resulting set is unchanged.
            PermitExtChanged();
        }
    }
}
