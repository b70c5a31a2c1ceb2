/*
 * Holds the state of a preview window that shows one image, or two in spread mode, where each
 * image may have several frames. SetDisplay clears the old state and opens each path with
 * OpenItem, which fills raw frame and delay lists. ModFrames then builds the displayed frames from
 * them by applying Exif and user rotation and flipping, and can join frames into one strip.
 * AdvanceFrame moves the frame indices, updates the captions and raises ImageChanged. Key and
 * click actions either ask the owner to move through files (AdvanceRequest, FixRequest) or step
 * frames, and two one-shot timers drive animation. Setting changes reload from the stored paths,
 * and hiding the window clears everything.
 */
using Reactive.Bindings;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;


namespace ThumbViewer.ViewModels
{
    /// <summary>
    /// Pair 1 fields describe the main image and pair 2 fields the second page of a spread; user
    /// rotation and flip are shared by both.
    /// </summary>
    class DisplayViewModel : Common.DisposableBase
    {
        /**************************************************************************/
        // Font プロパティ用
        /**************************************************************************/

        public FontModel Font { get { return Setting.FontOption[FontKind.プレビューウィンドウ]; } }

        /**************************************************************************/
        // Event
        /**************************************************************************/

        // ページ・ファイル送り要求
        public event Action<int> AdvanceRequest = delegate { };

        /// <summary>
        /// Carries the current frame of image 1 and image 2; either can be null when its list is
        /// empty.
        /// </summary>
        public event Action<BitmapSource, BitmapSource> ImageChanged = delegate { };

        /// <summary>
        /// Raised by the image lock action with no data; what locking means is left to the
        /// subscriber.
        /// </summary>
        public event Action FixRequest = delegate { };

        /**************************************************************************/
        // バインディング用プロパティ
        /**************************************************************************/

        /// <summary>
        /// ファイル名表示
        /// </summary>
        public ReactivePropertySlim<string> ImageText1 { get; } = new ReactivePropertySlim<string>();

        /// <summary>
        /// Caption for the second image, built the same way as ImageText1.
        /// </summary>
        public ReactivePropertySlim<string> ImageText2 { get; } = new ReactivePropertySlim<string>();

        /// <summary>
        /// 回転情報
        /// </summary>
        public ReactivePropertySlim<string> RotateText { get; } = new ReactivePropertySlim<string>();

        /**************************************************************************/
        // 作業用バッファ
        /**************************************************************************/

        static byte[] buf;

        /**************************************************************************/
        // キー・クリック操作
        /**************************************************************************/

        /// <summary>
        /// キー操作
        /// </summary>
        /// <param name="act"></param>
        public void ExecuteKeyAction(DisplayKeyAction act)
        {
            // Set by the rotate and flip actions so the frames are rebuilt once after the switch.
            bool change = false;

            switch (act)
            {
                case DisplayKeyAction.次ページ:
                    // In spread mode one page step moves two files so both shown pages are
                    // replaced, e.g. next page sends +2.
                    AdvanceRequest((Setting.DisplayOption.Spread.Value == SpreadDisplay.しない) ? 1 : 2);
                    break;

                case DisplayKeyAction.前ページ:
                    AdvanceRequest((Setting.DisplayOption.Spread.Value == SpreadDisplay.しない) ? -1 : -2);
                    break;

                case DisplayKeyAction.次ファイル:
                    AdvanceRequest(1);
                    break;

                case DisplayKeyAction.前ファイル:
                    AdvanceRequest(-1);
                    break;

                case DisplayKeyAction.次フレーム: AdvanceFrame(1, 1); break;
                case DisplayKeyAction.前フレーム: AdvanceFrame(-1, -1); break;
                case DisplayKeyAction.アニメーション切替: SetAnimationState(); break;

                // Left rotation adds 270 instead of subtracting 90 so the angle stays in 0..359: 0
                // becomes 270, and 270 plus 90 wraps to 0.
                case DisplayKeyAction.画像右回転: user_angle = (user_angle + 90) % 360; change = true; break;
                case DisplayKeyAction.画像左回転: user_angle = (user_angle + 270) % 360; change = true; break;
                case DisplayKeyAction.画像水平反転: user_horz_reverse = !user_horz_reverse; change = true; break;
                case DisplayKeyAction.画像垂直反転: user_vert_reverse = !user_vert_reverse; change = true; break;
                case DisplayKeyAction.回転と反転をリセット: user_angle = 0; user_horz_reverse = user_vert_reverse = false; change = true; break;
                // Passing the negated indices brings each index to 0, e.g. index 3 of 5 frames
                // gives (3 - 3 + 5) % 5 = 0.
                case DisplayKeyAction.先頭フレーム: AdvanceFrame(-index_1, -index_2); break;
                case DisplayKeyAction.画像のロック: FixRequest(); break;
            }
            if (change)
            {
                // Animation is stopped before ModFrames clears and refills the frame lists;
                // AdvanceFrame(0, 0) then re-shows the current indices, and its modulo pulls an
                // index back into range if a list shrank to one stitched frame, e.g. (3 + 0 + 1) %
                // 1 = 0.
                SetAnimationState(false);
                ModFrames();
                AdvanceFrame(0, 0);
            }
        }

        /// <summary>
        /// クリック操作
        /// </summary>
        /// <param name="act"></param>
        public void ExecuteClickAction(DisplayClickAction act)
        {
            // Mirrors the page, file and frame key actions; rotation, flip and lock have no click
            // form here.
            switch (act)
            {
                case DisplayClickAction.次ページ: AdvanceRequest((Setting.DisplayOption.Spread.Value == SpreadDisplay.しない) ? 1 : 2); return;
                case DisplayClickAction.前ページ: AdvanceRequest((Setting.DisplayOption.Spread.Value == SpreadDisplay.しない) ? -1 : -2); return;
                case DisplayClickAction.次ファイル: AdvanceRequest(1); return;
                case DisplayClickAction.前ファイル: AdvanceRequest(-1); return;
                case DisplayClickAction.次フレーム: AdvanceFrame(1, 1); return;
                case DisplayClickAction.前フレーム: AdvanceFrame(-1, -1); return;
                case DisplayClickAction.アニメ切替: SetAnimationState(); return;
                case DisplayClickAction.先頭フレーム: AdvanceFrame(-index_1, -index_2); return;
            }
        }

        /// <summary>
        /// 画像(フレーム)を現在位置から指定数だけ移動
        /// </summary>
        /// <param name="count1"></param>
        /// <param name="count2"></param>
        public void AdvanceFrame(int count1, int count2)
        {
            // Adding Count before the modulo keeps the result non-negative: index 0, step -1, 4
            // frames gives (0 - 1 + 4) % 4 = 3. An empty list leaves its index unchanged.
            if (frames_1.Count != 0) index_1 = (index_1 + count1 + frames_1.Count) % frames_1.Count;
            if (frames_2.Count != 0) index_2 = (index_2 + count2 + frames_2.Count) % frames_2.Count;

            // No name gives an empty caption, one frame gives the bare name, and several frames
            // give e.g. "name <2/5>" with a one-based index.
            if (string.IsNullOrEmpty(name_1)) ImageText1.Value = string.Empty;
            else if (frames_1.Count < 2) ImageText1.Value = name_1;
            else ImageText1.Value = string.Format("{0} <{1}/{2}>", name_1, index_1 + 1, frames_1.Count);
            if (string.IsNullOrEmpty(name_2)) ImageText2.Value = string.Empty;
            else if (frames_2.Count < 2) ImageText2.Value = name_2;
            else ImageText2.Value = string.Format("{0} <{1}/{2}>", name_2, index_2 + 1, frames_2.Count);

            // ElementAtOrDefault yields null for an empty list or an index out of range instead of
            // throwing.
            ImageChanged(
                frames_1.ElementAtOrDefault(index_1),
                frames_2.ElementAtOrDefault(index_2)
            );
        }

        /**************************************************************************/
        // アニメーション関連
        /**************************************************************************/


        public DisplayViewModel()
        {
            // AutoReset is off so each timer fires once; its handler sets the next frame's delay
            // and restarts it, which allows a different delay per frame.
            timer_1 = new System.Timers.Timer() { AutoReset = false };
            timer_1.Elapsed += OnTimer_1;
            timer_2 = new System.Timers.Timer() { AutoReset = false };
            timer_2.Elapsed += OnTimer_2;

            // Hiding the window clears the state; spread, expand and Exif options trigger a
            // reload.
            Setting.ShowDisplay.PropertyChanged += OnDisplayShowChanged;

            Setting.DisplayOption.Spread.PropertyChanged += OnRedrawNeeded;
            Setting.DisplayOption.Expand.PropertyChanged += OnRedrawNeeded;
            Setting.DisplayOption.EnableExifOrientation.PropertyChanged += OnRedrawNeeded;
        }

        System.Timers.Timer timer_1;
        System.Timers.Timer timer_2;

        /// <summary>
        /// Current animation on/off state, toggled or forced by SetAnimationState.
        /// </summary>
        bool animation;

        /// <summary>
        /// User rotation in degrees; the key actions only ever set 0, 90, 180 or 270.
        /// </summary>
        int user_angle;

        bool user_horz_reverse;

        bool user_vert_reverse;

        /// <summary>
        /// Exif rotation per image as set by ParseOrientation: 0, 90, 180 or 270.
        /// </summary>
        int exif_angle_1;
        int exif_angle_2;

        bool exif_horz_reverse_1;
        bool exif_horz_reverse_2;

        /// <summary>
        /// Taken by both timer handlers so their dispatcher calls to AdvanceFrame do not overlap.
        /// </summary>
        object exclude = new object();

        /// <summary>
        /// アニメーションの有効・無効を設定する
        /// </summary>
        /// <param name="how"></param>
        public void SetAnimationState(bool? how = null)
        {
            // With no multi-frame image, nothing happens and the animation flag keeps its value.
            if (frames_1.Count <= 1 && frames_2.Count <= 1) return;

            // null toggles the state; true or false forces it.
            animation = how ?? !animation;

            if (animation)
            {
                if (2 <= frames_1.Count)
                {
                    // The delay of the current frame is used in milliseconds, raised to at least 1
                    // because a timer interval must be positive. The interval falls back to 1000
                    // when delay has no entry, as for frames from the decoder paths, which add no
                    // delays.
                    if (index_1 < delay_1.Count) timer_1.Interval = Math.Max(delay_1[index_1], 1);
                    else timer_1.Interval = 1000d;
                    timer_1.Start();
                }
                if (2 <= frames_2.Count)
                {
                    if (index_2 < delay_2.Count) timer_2.Interval = Math.Max(delay_2[index_2], 1);
                    else timer_2.Interval = 1000d;
                    timer_2.Start();
                }
            }
            else
            {
                timer_1.Stop();
                timer_2.Stop();
            }
        }

        /// <summary>
        /// 表示ウィンドウの表示状態の変更
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnDisplayShowChanged(object sender, EventArgs e)
        {
            // Only hiding acts here; showing again waits for the next SetDisplay.
            if (!Setting.ShowDisplay.Value) Clear();
        }

        /// <summary>
        /// 表示内容をクリアする
        /// </summary>
        void Clear()
        {
            // User rotation and flip are not reset here, so they carry over to the next image.
            timer_1.Stop();
            timer_2.Stop();
            animation = false;
            org_frames_1.Clear();
            org_frames_2.Clear();
            frames_1.Clear();
            frames_2.Clear();
            delay_1.Clear();
            delay_2.Clear();
            index_1 = index_2 = 0;
            // Clearing the paths means a later OnRedrawNeeded reloads nothing until SetDisplay is
            // called again.
            path1 = path2 = archive_root = string.Empty;
            name_1 = name_2 = string.Empty;
            ImageText1.Value = ImageText2.Value = string.Empty;
            exif_angle_1 = exif_angle_2 = 0;
            exif_horz_reverse_1 = exif_horz_reverse_2 = false;
        }

        string path1;
        string path2;
        string name_1;
        string name_2;
        string archive_root;

        int index_1;
        int index_2;

        /// <summary>
        /// Returns true when the first image produced at least one frame. The second image is
        /// opened only if the first opened and spread mode is on.
        /// </summary>
        public bool SetDisplay(string path1_, string path2_, string archive_root_)
        {
            // Clearing first keeps frames and delays of the previous image out of the lists that
            // OpenItem appends to.
            Clear();

            this.path1 = path1_;
            this.path2 = path2_;
            this.archive_root = archive_root_;

            // The name is set even if opening fails, so the caption still shows the file name.
            name_1 = Common.Function.GetFileName(path1);

            if (OpenItem(path1, archive_root, org_frames_1, delay_1, out exif_angle_1, out exif_horz_reverse_1))
            {
                if (Setting.DisplayOption.Spread.Value != SpreadDisplay.しない)
                {
                    name_2 = Common.Function.GetFileName(path2);
                    OpenItem(path2, archive_root, org_frames_2, delay_2, out exif_angle_2, out exif_horz_reverse_2);
                }
            }
            // ModFrames must run before AdvanceFrame, which reads the displayed lists, not the raw
            // ones.
            ModFrames();
            AdvanceFrame(0, 0);
            return frames_1.Any();
        }

        /// <summary>
        /// 再描画イベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnRedrawNeeded(object sender, EventArgs e)
        {
            if (Setting.ShowDisplay.Value)
            {
                // Reopens from the stored paths because the Exif setting only takes effect in
                // ParseOrientation while opening.
                SetDisplay(path1, path2, archive_root);
            }
        }

        /// <summary>
        /// Exif の方向情報を解析する
        /// </summary>
        /// <param name="bitmap"></param>
        /// <param name="angle"></param>
        /// <param name="horz_reverse"></param>
        void ParseOrientation( BitmapSource bitmap, out int angle, out bool horz_reverse)
        {
            // These defaults are returned when Exif handling is off, metadata is missing, or the
            // tag is absent or not a ushort.
            angle = 0;
            horz_reverse = false;

            if (!Setting.DisplayOption.EnableExifOrientation.Value) return;
            if (!(bitmap.Metadata is BitmapMetadata metadata)) return;

            // Reads the Exif Orientation tag (274) from the APP1 block.
            if (!(metadata.GetQuery("/app1/{ushort=0}/{ushort=274}") is ushort orientation)) return;

            // Maps the standard Exif orientation values to a rotation in degrees, applied first in
            // ModFrames, plus a mirror applied after it; e.g. 6 gives 90 with no mirror. Unknown
            // values keep the defaults.
            switch (orientation)
            {
                default: break;

                case 1: angle = 0; horz_reverse = false; break;

                case 2: angle = 0; horz_reverse = true; break;

                case 3: angle = 180; horz_reverse = false; break;

                case 4: angle = 180; horz_reverse = true; break;

                case 5: angle = 90; horz_reverse = true; break;

                case 6: angle = 90; horz_reverse = false; break;

                case 7: angle = 270; horz_reverse = true; break;

                case 8: angle = 270; horz_reverse = false; break;
            }
        }

        /// <summary>
        /// 指定パスの画像を開きフレーム配列に格納する
        /// </summary>
        /// <param name="path"></param>
        bool OpenItem(string path, string archive_root, List<BitmapSource> frames, List<int> delay, out int angle, out bool horz_reverse)
        {
            // Only the BitmapDecoder path sets angle and horz_reverse; the other readers leave
            // them 0 and false.
            angle = 0;
            horz_reverse = false;
            if (string.IsNullOrEmpty(path)) return false;

            using (Stream stream = Common.Function.OpenStream(path, archive_root))
            {
                // OpenStream can return null, which counts as a failed open.
                if (stream == null) return false;

                string extension = Path.GetExtension(path);
                using (BinaryReader reader = new BinaryReader(stream))
                {
                    /*** APNG ***/
                    if (string.Compare(extension, ".png", true) == 0 || string.Compare(extension, ".apng", true) == 0)
                    {
                        try
                        {
                            if (Apng.ApngRead.Open(reader, Setting.MainOption.MaxThreadNum.Value, frames, delay))
                                return true;
                        }
                        catch { }
                    }

                    /*** GIF ***/
                    if (string.Compare(extension, ".gif", true) == 0)
                    {
                        try
                        {
                            if (Common.Gif.Open(stream, frames, delay)) return true;
                        }
                        catch  { }
                    }

                    /*** BitmapDecoder ***/
                    try
                    {
                        // Earlier readers may have moved the stream, so decoding restarts from the
                        // beginning.
                        stream.Position = 0;

                        // OnLoad decodes everything at once so the frames remain usable after the
                        // stream is disposed; PreservePixelFormat keeps the file's pixel format.
                        BitmapDecoder decoder = BitmapDecoder.Create(stream, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);

                        // Frozen bitmaps can be read from threads other than the one that created
                        // them.
                        foreach (BitmapFrame f in decoder.Frames) f.Freeze();

                        foreach (var source in decoder.Frames)
                        {
                            // Called for each frame, so the returned orientation is that of the
                            // last frame.
                            ParseOrientation(source, out angle, out horz_reverse);

                            BitmapSource bitmap;
                            // Bgr32 and Bgra32 share a 4-byte layout, so the pixels are copied and
                            // read again as Bgra32. Multiplication binds before the shift, so
                            // 100x50 needs 100*50 << 2 = 20000 bytes with a stride of 400. The
                            // static buffer is shared and only ever grows.
                            if (source.Format == PixelFormats.Bgr32)
                            {
                                if (buf == null || buf.Length < (source.PixelWidth * source.PixelHeight << 2)) buf = new byte[source.PixelWidth * source.PixelHeight << 2];
                                source.CopyPixels(buf, source.PixelWidth << 2, 0);
                                bitmap = BitmapSource.Create(source.PixelWidth, source.PixelHeight, 0, 0, PixelFormats.Bgra32, null, buf, source.PixelWidth << 2);
                                bitmap.Freeze();
                            }
                            else
                            {
                                bitmap = source;
                            }
                            frames.Add(bitmap);
                        }

                        return true;
                    }
                    catch { }

                    /*** BitmapImage ***/
                    try
                    {
                        // Last fallback for streams the decoder path rejected; it yields one frame
                        // with no Exif handling.
                        stream.Position = 0;

                        BitmapImage bitmap = new BitmapImage();
                        bitmap.BeginInit();
                        bitmap.StreamSource = stream;
                        bitmap.CacheOption = BitmapCacheOption.OnLoad;
                        bitmap.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                        bitmap.EndInit();
                        bitmap.Freeze();

                        frames.Add(bitmap);
                        return true;
                    }
                    catch { }
                }
            }
            // Reached only when every reader failed or the stream was missing.
            return false;
        }

        /// <summary>
        /// Rebuilds frames_1 and frames_2 from the raw lists. The transform order is Exif rotation,
        /// Exif mirror, user rotation, then user flip, so Exif 90 plus a user right rotation gives
        /// 180. All angles are multiples of 90, which TransformedBitmap requires.
        /// </summary>
        private void ModFrames()
        {
            frames_1.Clear();
            frames_2.Clear();

            TransformGroup mod = new TransformGroup();

            mod.Children.Add(new RotateTransform(exif_angle_1));
            if (exif_horz_reverse_1) mod.Children.Add(new ScaleTransform(-1, 1));
            mod.Children.Add(new RotateTransform(user_angle));
            if (user_horz_reverse || user_vert_reverse)
                mod.Children.Add(new ScaleTransform(
                    user_horz_reverse ? -1d : 1d,
                    user_vert_reverse ? -1d : 1d
                ));
            // When the combined matrix is identity (no Exif or user change), the raw frame
            // instances are reused instead of wrapped.
            if (!mod.Value.IsIdentity) foreach (var item in org_frames_1) // 変換処理があれば
            {
                var frame = new TransformedBitmap(item, mod);
                frame.Freeze();
                frames_1.Add(frame);
            }
            else // 変換処理がなければ直にフレームを登録
            {
                frames_1.AddRange(org_frames_1);
            }

            mod = new TransformGroup();

            mod.Children.Add(new RotateTransform(exif_angle_2));
            if (exif_horz_reverse_2) mod.Children.Add(new ScaleTransform(-1, 1));

            mod.Children.Add(new RotateTransform(user_angle));
            if (user_horz_reverse || user_vert_reverse)
                mod.Children.Add(new ScaleTransform(
                    user_horz_reverse ? -1d : 1d,
                    user_vert_reverse ? -1d : 1d
                ));
            if (!mod.Value.IsIdentity) foreach (var item in org_frames_2) // 変換処理があれば
                {
                    var frame = new TransformedBitmap(item, mod);
                    frame.Freeze();
                    frames_2.Add(frame);
                }
            else // 変換処理がなければ直にフレームを登録
            {
                frames_2.AddRange(org_frames_2);
            }

            /*** リンクして表示 ***/
            if (Setting.DisplayOption.Expand.Value != SpreadDisplay.しない)
            {
                for (int i = 0; i < 2; ++i)
                {
                    var frames = i == 0 ? frames_1 : frames_2;

                    // Images with one frame or none are left as they are.
                    if (frames.Count < 2) continue;

                    Rect rect = new Rect();

                    DrawingVisual visual = new DrawingVisual();
                    using (DrawingContext dc = visual.RenderOpen())
                    {
                        // Reading from the right or bottom reverses the list in place so the last
                        // frame is drawn first; the list is replaced afterwards anyway.
                        if (Setting.DisplayOption.Expand.Value == SpreadDisplay.右から読む || Setting.DisplayOption.Expand.Value == SpreadDisplay.下から読む) frames.Reverse();

                        foreach (BitmapSource bitmap in frames)
                        {
                            // Each frame is drawn at its pixel size, and the rectangle then moves
                            // by that width or height for the next frame.
                            rect.Width = bitmap.PixelWidth;
                            rect.Height = bitmap.PixelHeight;

                            dc.DrawImage(bitmap, rect);

                            if (Setting.DisplayOption.Expand.Value == SpreadDisplay.左から読む || Setting.DisplayOption.Expand.Value == SpreadDisplay.右から読む)
                            {
                                rect.Offset(bitmap.PixelWidth, 0);
                            }
                            else
                            {
                                rect.Offset(0, bitmap.PixelHeight);
                            }
                        }
                    }
                    // The size comes from the far edges of the drawn content; 96 DPI makes one
                    // unit equal one pixel, and Pbgra32 is the format RenderTargetBitmap takes.
                    var render = new RenderTargetBitmap((int)Math.Round(visual.ContentBounds.Right), (int)Math.Round(visual.ContentBounds.Bottom), 96, 96, PixelFormats.Pbgra32);
                    render.Render(visual);
                    render.Freeze();
                    frames.Clear();
                    frames.Add(render);
                }
            }
            // Shows only the user transform, not the Exif one, separated by full-width spaces; it
            // is empty when nothing is applied.
            RotateText.Value = ((user_angle != 0) ? $"回転：{user_angle}　" : "") + ((user_horz_reverse) ? "水平反転　" : "") + ((user_vert_reverse) ? "垂直反転" : "");
        }

        /// <summary>
        /// Raw decoded frames per image; the displayed lists are rebuilt from them by ModFrames.
        /// </summary>
        List<BitmapSource> org_frames_1 = new List<BitmapSource>();
        List<BitmapSource> org_frames_2 = new List<BitmapSource>();
        List<BitmapSource> frames_1 = new List<BitmapSource>();
        List<BitmapSource> frames_2 = new List<BitmapSource>();
        /// <summary>
        /// Per-frame delays in milliseconds as used for the timer interval; only the APNG and GIF
        /// readers fill them.
        /// </summary>
        List<int> delay_1 = new List<int>();
        List<int> delay_2 = new List<int>();

        /// <summary>
        /// タイマーイベント
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void OnTimer_1(object sender, System.Timers.ElapsedEventArgs e)
        {
            // The next index picks the delay of the frame about to be shown. The timer restarts
            // before the frame advances, so the dispatcher work counts within that delay. Invoke
            // runs AdvanceFrame on the UI thread because Elapsed fires on a pool thread.
            var index = (index_1 + 1) % frames_1.Count;
            if (index < delay_1.Count) timer_1.Interval = Math.Max(delay_1[index], 1);
            else timer_1.Interval = 1000d;
     
            timer_1.Start();

            lock (exclude)
            {
                Application.Current.Dispatcher.Invoke(() => AdvanceFrame(1, 0));
            }
        }
        /// <summary>
        /// Same as OnTimer_1 for the second image, stepping only index_2.
        /// </summary>
        private void OnTimer_2(object sender, System.Timers.ElapsedEventArgs e)
        {
            var index = (index_2 + 1) % frames_2.Count;
            if (index < delay_2.Count) timer_2.Interval = Math.Max(delay_2[index], 1);
            else timer_2.Interval = 1000d;
            
            timer_2.Start();

            lock (exclude)
            {
                Application.Current.Dispatcher.Invoke(() => AdvanceFrame(0, 1));
            }
        }
    }
}
