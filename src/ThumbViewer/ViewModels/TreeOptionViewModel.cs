/*
 * Holds the options for the folder tree (subfolder checks, zip handling, a tiled background image,
 * per-drive exclusion and a list of special folders) as reactive properties that a view can bind
 * to. Members marked JsonIgnore stay out of JSON serialization. The parameterless constructor only
 * creates an empty ExcludeList; the two-argument one builds the brush, drive list and commands,
 * then copies the startup snapshot in through Set. Reset and Restore copy the stored default or
 * startup snapshot the same way. Every folder add or remove goes through the Add/Remove request
 * events, so the owner can react to it, and can refuse an add.
 */
using Common;
using Newtonsoft.Json;
using Reactive.Bindings;
using System.Windows.Media.Imaging;
using System.Windows.Media;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using System.Collections.ObjectModel;

namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// Snapshots are copied into an instance through Set.
    /// </summary>
    class TreeOptionViewModel : DisposableBase
    {
        /// <summary>
        /// Snapshot that Reset copies from; it is not serialized.
        /// </summary>
        [JsonIgnore]
        private readonly TreeOptionViewModel Default;

        /// <summary>
        /// Snapshot that Restore copies from.
        /// </summary>
        [JsonIgnore]
        private readonly TreeOptionViewModel Startup;

        /// <summary>
        /// Every ExcludeType value, filled once by the static constructor.
        /// </summary>
        public static Array ExcludeTypeList { get; }

        public static Array SortKindList { get; }

        /// <summary>
        /// The names come in the same order as CandidateList, so one CandidateIndex selects in
        /// both.
        /// </summary>
        public static string[] CandidateNameList => CandidateList.Select(x => x.Name).ToArray();

        /// <summary>
        /// Shared by all instances; entry 0 is a placeholder that means nothing is chosen.
        /// </summary>
        public static List<SpecialFolder> CandidateList { get; } = new List<SpecialFolder>();

        public ReactivePropertySlim<bool> CheckSubFolder { get; } = new ReactivePropertySlim<bool>(true);

        public ReactivePropertySlim<bool> ZipAsFolder { get; } = new ReactivePropertySlim<bool>(true);

        public ReactivePropertySlim<bool> ExecuteZipToMove { get; } = new ReactivePropertySlim<bool>();

        public ReactivePropertySlim<bool> UseBackgroundImage { get; } = new ReactivePropertySlim<bool>();

        public ReactivePropertySlim<string> BackgroundImageName { get; } = new ReactivePropertySlim<string>(string.Empty);

        /// <summary>
        /// Inverted transparency: the brush opacity is (255 - value) / 255, so 0 is fully opaque
        /// and 255 is invisible.
        /// </summary>
        public ReactivePropertySlim<int> BackgroundImageAlpha { get; } = new ReactivePropertySlim<int>();

        /// <summary>
        /// A value above 0 triggers adding that candidate; it is then reset to 0.
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<int> CandidateIndex { get; }

        [JsonIgnore]
        public ReadOnlyReactivePropertySlim<Brush> BackgroundBrush { get; }

        /// <summary>
        /// Entries are matched by Name, never by reference, when checking for duplicates and
        /// syncing.
        /// </summary>
        public ObservableCollection<SpecialFolder> FolderList { get; } = new ObservableCollection<SpecialFolder>();

        public ReactivePropertySlim<ExcludeType> Exclude { get; } = new ReactivePropertySlim<ExcludeType>(ExcludeType.除外しない);

        /// <summary>
        /// Holds 26 drive entries (A: to Z:) in the full constructor and is empty in the
        /// parameterless one.
        /// </summary>
        public List<ExcludeSetting> ExcludeList { get; }

        /// <summary>
        /// Selected row in FolderList; -1 means no selection and disables Remove, Up and Down.
        /// </summary>
        [JsonIgnore]
        public ReactivePropertySlim<int> Index { get; }

        [JsonIgnore]
        public ReactiveCommand BackImageRefCommand { get; }

        [JsonIgnore]
        public ReactiveCommand UpdateDriveCommand { get; }

        [JsonIgnore]
        public ReactiveCommand RemoveCommand { get; }

        [JsonIgnore]
        public ReactiveCommand UpCommand { get; }

        [JsonIgnore]
        public ReactiveCommand DownCommand { get; }

        /// <summary>
        /// These events start with no-op delegates, so raising them never hits null;
        /// AddSpecislRequest returns true unless a handler says otherwise.
        /// </summary>
        public event Action UpdateDriveRequest = delegate { };

        public event Func<SpecialFolder,bool> AddSpecislRequest = delegate { return true; };

        public event Action<SpecialFolder> RemoveSpecislRequest = delegate { };

        static TreeOptionViewModel()
        {
            ExcludeTypeList = Enum.GetValues(typeof(ExcludeType));
            SortKindList = Enum.GetValues(typeof(TreeSortBy));

            // Placeholder with an empty Guid; OnIndexChanged ignores index 0.
            CandidateList.Add(new SpecialFolder(" ー選択して下さいー", Guid.Empty, Win32.CSIDL.UNAVAILABLE));
            CandidateList.Add(new SpecialFolder("デスクトップ", Win32.Guids.FOLDERID_Desktop, Win32.CSIDL.DESKTOP));
            CandidateList.Add(new SpecialFolder("ユーザーフォルダ", Win32.Guids.FOLDERID_Profile, Win32.CSIDL.PROFILE));
            CandidateList.Add(new SpecialFolder("アプリケーションデータ(Local)", Win32.Guids.FOLDERID_LocalAppData, Win32.CSIDL.LOCAL_APPDATA));
            CandidateList.Add(new SpecialFolder("アプリケーションデータ(LocalLow)", Win32.Guids.FOLDERID_LocalAppDataLow, Win32.CSIDL.LOCAL_APPDATA));
            CandidateList.Add(new SpecialFolder("アプリケーションデータ(Roaming)", Win32.Guids.FOLDERID_RoamingAppData, Win32.CSIDL.APPDATA));
            CandidateList.Add(new SpecialFolder("マイドキュメント", Win32.Guids.FOLDERID_Documents, Win32.CSIDL.MYDOCUMENTS));
            CandidateList.Add(new SpecialFolder("マイピクチャ", Win32.Guids.FOLDERID_Pictures, Win32.CSIDL.MYPICTURES));
            CandidateList.Add(new SpecialFolder("マイミュージック", Win32.Guids.FOLDERID_Music, Win32.CSIDL.MYMUSIC));
            CandidateList.Add(new SpecialFolder("マイビデオ", Win32.Guids.FOLDERID_Videos, Win32.CSIDL.MYVIDEO));
            CandidateList.Add(new SpecialFolder("お気に入り", Win32.Guids.FOLDERID_Favorites, Win32.CSIDL.FAVORITES));
            CandidateList.Add(new SpecialFolder("ダウンロード", Win32.Guids.FOLDERID_Downloads, Win32.CSIDL.UNAVAILABLE));
            CandidateList.Add(new SpecialFolder("最近使った項目", Win32.Guids.FOLDERID_Recent, Win32.CSIDL.RECENT));
            CandidateList.Add(new SpecialFolder("Windows", Win32.Guids.FOLDERID_Windows, Win32.CSIDL.WINDOWS));
            CandidateList.Add(new SpecialFolder("System", Win32.Guids.FOLDERID_System, Win32.CSIDL.SYSTEM));
            // The x86 entries are added only on a 64-bit OS, so the positions of the later entries
            // differ between systems.
            if (Environment.Is64BitOperatingSystem == true) CandidateList.Add(new SpecialFolder("System(x86)", Win32.Guids.FOLDERID_SystemX86, Win32.CSIDL.SYSTEMX86));
            CandidateList.Add(new SpecialFolder("フォント", Win32.Guids.FOLDERID_Fonts, Win32.CSIDL.FONTS));
            CandidateList.Add(new SpecialFolder("プログラムファイル", Win32.Guids.FOLDERID_ProgramFiles, Win32.CSIDL.PROGRAM_FILES));
            if (Environment.Is64BitOperatingSystem == true) CandidateList.Add(new SpecialFolder("プログラムファイル(x86)", Win32.Guids.FOLDERID_ProgramFilesX86, Win32.CSIDL.PROGRAM_FILESX86));
            CandidateList.Add(new SpecialFolder("プログラムデータ", Win32.Guids.FOLDERID_ProgramData, Win32.CSIDL.COMMON_APPDATA));
            CandidateList.Add(new SpecialFolder("OneDrive", Win32.Guids.FOLDERID_SkyDrive, Win32.CSIDL.UNAVAILABLE));
            CandidateList.Add(new SpecialFolder("仮想フォルダ", Win32.Guids.FOLDERID_VirtualFolder, Win32.CSIDL.FAVORITES));
        }

        public TreeOptionViewModel()
        {
            this.ExcludeList = new List<ExcludeSetting>();
        }

        /// <summary>
        /// No outside handler can be attached yet when Set(startup) runs at the end, so the default
        /// AddSpecislRequest accepts every startup folder.
        /// </summary>
        public TreeOptionViewModel(TreeOptionViewModel def, TreeOptionViewModel startup)
        {
            this.CandidateIndex = new ReactivePropertySlim<int>(0);
            this.Index = new ReactivePropertySlim<int>(-1);

            // The brush is rebuilt whenever any of the three values changes.
            this.BackgroundBrush = this.UseBackgroundImage.CombineLatest(this.BackgroundImageName, this.BackgroundImageAlpha, (b, s, o) =>
            {
                if (b == false)
                {
                    return (Brush)Brushes.Transparent;
                }
                try
                {
                    var bitmap = new BitmapImage();

                    // A null stream, meaning the file could not be opened, yields a transparent
                    // brush.
                    using (var stream = Function.OpenStream(Function.ToAbsolutePath(s)))
                    {
                        if (stream == null)
                        {
                            return (Brush)Brushes.Transparent;
                        }

                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        // OnLoad decodes the whole image during EndInit, so the stream can be
                        // disposed when the using block ends; Freeze makes the bitmap immutable.
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bitmap.EndInit();
                        bitmap.Freeze();

                        // The image is drawn at its pixel size and tiled: a 200x100 image repeats
                        // every 200x100 units. With alpha 64, opacity is 191/255, about 0.75.
                        return new ImageBrush(bitmap)
                        {
                            Opacity = (255 - o) / 255.0,
                            Stretch = Stretch.None, // 伸縮しない
                            TileMode = TileMode.Tile, // 並べる
                            Viewport = new Rect(0, 0, bitmap.PixelWidth, bitmap.PixelHeight),
                            ViewportUnits = BrushMappingMode.Absolute,
                        };
                    }
                }
                catch
                {
                    // Any load or decode failure falls back to transparent instead of throwing.
                    return (Brush)Brushes.Transparent;
                }
            }).ToReadOnlyReactivePropertySlim();

            // Drive headers come from offsets of 'A': for x = 2 the header is "C:".
            this.ExcludeList = Enumerable.Range(0, 26)
                .Select(x => new ExcludeSetting(){ Header = ((char)('A' + x)) + ":" })
                .ToList();

            this.RemoveCommand = this.Index.Select(x => 0 <= x).ToReactiveCommand();
            this.RemoveCommand.Subscribe(RemoveSpecialFolder);

            // Moves the item at i up to i - 1, so row 0 cannot move.
            this.UpCommand = this.Index.Select(x => 1 <= x).ToReactiveCommand();
            this.UpCommand.Subscribe(() => this.FolderList.Move(this.Index.Value, this.Index.Value - 1));

            // Down also watches collection changes, because the last valid index moves when the
            // list grows or shrinks. With 3 items, only indexes 0 and 1 can move down. It starts
            // disabled, since nothing is selected before the first list change.
            this.DownCommand = this.Index.CombineLatest(this.FolderList.ToCollectionChanged()
                , (i, _) => (0 <= i && i < this.FolderList.Count - 1))
                .ToReactiveCommand(false);
            this.DownCommand.Subscribe(() => this.FolderList.Move(this.Index.Value, this.Index.Value + 1));

            this.BackImageRefCommand = new ReactiveCommand();
            this.BackImageRefCommand.Subscribe(BackImageRef);

            this.UpdateDriveCommand = new ReactiveCommand();
            this.UpdateDriveCommand.Subscribe(() => this.UpdateDriveRequest());

            // Special folders are added by choosing from the candidate list, not by a command.
            this.CandidateIndex.PropertyChanged += this.OnIndexChanged;

            this.Default = def;
            this.Startup = startup;
            this.Set(startup);
        }

        /// <summary>
        /// The dialog opens at the current image path; cancelling returns an empty result and keeps
        /// the old name.
        /// </summary>
        private void BackImageRef()
        {
            var file = Function.FileRef(Function.ToAbsolutePath(this.BackgroundImageName.Value)
                , "画像ファイル|*.bmp;*.png;*.jpg;*.gif|すべてのファイル|*.*");
            if (!string.IsNullOrEmpty(file))
            {
                this.BackgroundImageName.Value = file;
            }
        }

        /// <summary>
        /// The early return also handles the reset to 0 at the end, which raises this handler
        /// again.
        /// </summary>
        private async void OnIndexChanged(object sender, System.ComponentModel.PropertyChangedEventArgs e)
        {
            if (this.CandidateIndex.Value <= 0) return;

            await Function.Sleep(100); // ListBox の CellEditEnding が終わるまで待つ

            // Positive indexes always point into CandidateList, because both lists share the same
            // order.
            var folder = CandidateList[this.CandidateIndex.Value];

            // A second add of the same Name only shows a message.
            if (this.FolderList.Any(x => (x.Name == folder.Name)))
            {
                Function.Information("\"" + folder.Name + "\"は既に追加されています。");
            }
            else
            {
                // A handler that returns false vetoes the add.
                if (this.AddSpecislRequest(folder))
                {
                    this.FolderList.Add(folder);
                }
            }

            // Returning to the placeholder lets the same entry be picked again later.
            this.CandidateIndex.Value = 0;
        }

        private void RemoveSpecialFolder()
        {
            // Kept so the selection can be clamped after removal.
            var index = this.Index.Value;

            // For the virtual folder, answering anything but Yes leaves the list untouched.
            if (this.FolderList[this.Index.Value].Guid == Win32.Guids.FOLDERID_VirtualFolder)
            {
                // 仮想フォルダを削除するときは注意を促す
                var result = MessageBox.Show("仮想フォルダの全情報が削除されます。\n削除を続行しますか？"
                    , "確認", MessageBoxButton.YesNo, MessageBoxImage.Question);
                if (result != MessageBoxResult.Yes) return;
            }

            // The handler is notified while the item is still in the list.
            this.RemoveSpecislRequest(this.FolderList[this.Index.Value]);
            this.FolderList.RemoveAt(this.Index.Value);
            // With 3 items, removing row 2 gives min(2, 1) = 1; removing the only item gives
            // min(0, -1) = -1, which clears the selection.
            this.Index.Value = Math.Min(index, this.FolderList.Count - 1);
        }

        /// <summary>
        /// デフォルトに戻す
        /// </summary>
        public void Reset() => this.Set(this.Default);

        /// <summary>
        /// 起動時に戻す
        /// </summary>
        public void Restore() => this.Set(this.Startup);

        /// <summary>
        /// Copies every bound value from source; a null source (such as a missing default) leaves
        /// everything as it is.
        /// </summary>
        private void Set(TreeOptionViewModel source)
        {
            if (source == null) return;

            this.CheckSubFolder.Value = source.CheckSubFolder.Value;
            this.ZipAsFolder.Value = source.ZipAsFolder.Value;
            this.ExecuteZipToMove.Value = source.ExecuteZipToMove.Value;

            this.UseBackgroundImage.Value = source.UseBackgroundImage.Value;
            this.BackgroundImageName.Value = source.BackgroundImageName.Value;
            this.BackgroundImageAlpha.Value = source.BackgroundImageAlpha.Value;

            this.Exclude.Value = source.Exclude.Value;
            // Loops over this list's length; drives missing from a shorter source list become
            // false.
            for (int i = 0; i < this.ExcludeList.Count; i++)
            {
                this.ExcludeList[i].Setting.Value = source.ExcludeList.ElementAtOrDefault(i)?.Setting.Value ?? false;
            }

            // Collected into an array first so FolderList is not changed while it is being
            // enumerated.
            var remove = this.FolderList.Where(x => source.FolderList.Any(y => (y.Name == x.Name)) == false).ToArray();
            foreach (var folder in remove)
            {
                this.RemoveSpecislRequest(folder);
                this.FolderList.Remove(folder);
            }

            // Only names that are in CandidateList are accepted. The query is evaluated lazily, so
            // a second copy of a Name in source is skipped once the first copy has been added.
            var add = source.FolderList.Where(x => (this.FolderList.Any(y => (y.Name == x.Name)) == false) && CandidateList.Any(y => (x.Name == y.Name)));
            foreach (var folder in add)
            {
                // A veto from the handler leaves that folder out.
                if (this.AddSpecislRequest(folder)) this.FolderList.Add(folder);
            }
        }
    }
}
