/*
 * Caches encoded thumbnails read from a thumbnail file, returns them as frozen WPF bitmaps, makes
 * new thumbnails from image streams and writes the cache back in the same layout. The file holds
 * an eight-byte header, then the encoded thumbnail bytes back to back, then one index record per
 * thumbnail, then an Int64 giving where the index starts. LoadThumbEntries runs on a pool thread,
 * packs the data into 4 MiB buffers and registers each entry under its directory-combined path;
 * GetThumb and SaveThumbnail then read those entries. The static count of running loads makes
 * lookup, save, clear and dispose spin until loads end, and get_sem guards the dictionary and both
 * buffer lists.
 */
using Common;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reactive.Disposables;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using static ThumbViewer.ViewModels.Setting;

namespace ThumbViewer.Models
{
    class ThumbnailModel : DisposableBase
    {
        #region 変数

        // 管理
        private Dictionary<string, ThumbInfo> thumb_entries = new Dictionary<string, ThumbInfo>();
        /// <summary>
        /// Buffers handed back by ClearThumbEntries and waiting for reuse; a load takes from the
        /// end of this list, and OptimizeBuffer drops them all.
        /// </summary>
        private LinkedList<byte[]> buffer_stock = new LinkedList<byte[]>();
        /// <summary>
        /// Buffers that back the current entries; each ThumbInfo.data points at one of them, and
        /// one buffer holds every thumbnail of a group.
        /// </summary>
        private LinkedList<byte[]> buffer_inuse = new LinkedList<byte[]>();
        /// <summary>
        /// Guards thumb_entries, buffer_stock and buffer_inuse: lookups and saves take the read
        /// lock, while loads, removals, clears and OptimizeBuffer take the write lock.
        /// </summary>
        private ReaderWriterLockSlim get_sem = new ReaderWriterLockSlim();

        #endregion

        #region 定数

        // ヘッダ
        private const ulong MAGIC = 0x1a2b3c4d5e6f7890;
        /// <summary>
        /// Written first by SaveThumbnail; a load reads the first eight bytes as a UInt64 and stops
        /// unless they equal MAGIC.
        /// </summary>
        private static readonly byte[] MAGIC_ARRAY = new byte[] { 0x90, 0x78, 0x6f, 0x5e, 0x4d, 0x3c, 0x2b, 0x1a };

        // 読込中の件数
        private static int count = 0;

        // サムネイルの日時がファイルの日時に対して許容する誤差 2sec
        private const long TIME_ALLOWANCE_100ns = 20000000;

        // バッファ長 4MByte
        private const int BUFFER_LENGTH = 0x400000;

        #endregion

        #region プロパティ

        /// <summary>
        /// サムネイルエントリをクリアする
        /// </summary>
        public void ClearThumbEntries()
        {
            // Spins in 20 ms steps while any load runs; count is static, so loads on every
            // instance of this class are waited for.
            while (0 < count)
                Thread.Sleep(20);

            // A load that starts after the wait above takes the same lock, so it cannot run
            // while the entries and buffers are moved.
            get_sem.EnterWriteLock();
            thumb_entries.Clear();

            // Once the dictionary is empty no entry points into these buffers, so moving them to
            // the stock lets the next load overwrite them instead of allocating new 4 MiB arrays.
            foreach (byte[] buffer in buffer_inuse)
            {
                buffer_stock.AddLast(buffer);
            }
            buffer_inuse.Clear();
            get_sem.ExitWriteLock();
        }

        /// <summary>
        /// サムネイル取得
        /// </summary>
        /// <param name="path">取得キー 無ければ false を返す</param>
        /// <param name="date">日時</param>
        /// <param name="bitmap">取得先 BitmapSource</param>
        /// <param name="w">オリジナルサイズ 横幅</param>
        /// <param name="h">オリジナルサイズ 高さ</param>
        /// <returns></returns>
        public bool GetThumb(string path, long date, out BitmapSource bitmap, out int w, out int h)
        {
            // Waits for running loads, so a lookup made just after a load started sees that load's
            // entries instead of reporting a miss.
            while (0 < count)
                Thread.Sleep(20);

            // 出力初期化
            bitmap = null;
            w = h = 0;

            // キーが無ければ false
            get_sem.EnterReadLock();
            bool found = thumb_entries.TryGetValue(path, out ThumbInfo thumb);
            get_sem.ExitReadLock();

            // A miss leaves bitmap null and w and h zero.
            if (!found)
                return false;

            // 日時が異なる場合は除去して false
            if (TIME_ALLOWANCE_100ns < Math.Abs(thumb.date - date))
            {
                // Dates are compared in 100 ns units, so a difference up to 20,000,000 (2 s) still
                // matches; e.g. 15,000,000 apart keeps the entry, 25,000,000 apart removes it.
                get_sem.EnterWriteLock();
                thumb_entries.Remove(path);
                get_sem.ExitWriteLock();
                return false;
            }

            // 縦横比が異なる場合は除去して false
            if (0 < thumb.thumb_width && 0 < thumb.thumb_height)
            {
                // An entry is kept if it fits the configured box touching one edge: width equal
                // and height not larger, or height equal and width not larger. With a 160x120 box,
                // 160x90 and 100x120 are kept, while 200x120 fails both tests and is removed.
                if (FileListOption.ThumbWidth.Value != thumb.thumb_width
                    || FileListOption.ThumbHeight.Value < thumb.thumb_height)
                {
                    if (FileListOption.ThumbWidth.Value < thumb.thumb_width
                        || FileListOption.ThumbHeight.Value != thumb.thumb_height)
                    {
                        get_sem.EnterWriteLock();
                        thumb_entries.Remove(path);
                        get_sem.ExitWriteLock();
                        return false;
                    }
                }
            }

            // Decodes only this entry's slice of the shared group buffer, from offset for length
            // bytes; OnLoad decodes during EndInit so the stream may be disposed when the using
            // block ends, and Freeze lets the bitmap be used from other threads.
            using (var s = new WrappingStream(new MemoryStream(thumb.data, (int)thumb.offset, (int)thumb.length)))
            {
                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = s;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmp.EndInit();
                bmp.Freeze();

                // 縦横比が異なる場合は除去して false
                if (thumb.thumb_width == 0 || thumb.thumb_height == 0)
                {
                    // When either stored thumbnail dimension is zero, the same box test is applied
                    // to the decoded pixel size instead.
                    if (FileListOption.ThumbWidth.Value != bmp.PixelWidth
                        || FileListOption.ThumbHeight.Value < bmp.PixelHeight)
                    {
                        if (FileListOption.ThumbWidth.Value < bmp.PixelWidth
                            || FileListOption.ThumbHeight.Value != bmp.PixelHeight)
                        {
                            get_sem.EnterWriteLock();
                            thumb_entries.Remove(path);
                            get_sem.ExitWriteLock();
                            return false;
                        }
                    }
                }

                bitmap = bmp;
            }

            // w and h return the size of the original picture, not of the thumbnail.
            w = thumb.pic_width;
            h = thumb.pic_height;

            return true;
        }

        /// <summary>
        /// サムネイル読込
        /// </summary>
        /// <param name="dir">サムネイルファイルが格納されているディレクトリ</param>
        /// <param name="stream">サムネイルファイルを読み込むストリーム</param>
        public async void LoadThumbEntries(string dir, Stream stream)
        {
            // A null stream returns before count is raised, so no wait is affected.
            if (stream == null)
                return;

            // 読込中はカウントを上げて他の処理を待たせる
            Interlocked.Increment(ref count);

            // 表示負荷を下げるために非同期読込
            await Task.Run(() =>
            {
                // 読込単位 格納数は前後して良い
                var groups = new List<List<(ThumbInfo, string)>>();

                // Any read or format error is caught below and reported; entries already added in
                // the storing phase stay registered, and count is still lowered after the task.
                try
                {
                    // Disposing the BinaryReader also disposes the stream by default, so the
                    // stream passed in is closed when this block ends.
                    using (var reader = new BinaryReader(stream))
                    {
                        // A file shorter than 32 bytes is ignored; returning from the lambda still
                        // lets the decrement after the await run.
                        if (stream.Length < 32)
                            return;

                        if (reader.ReadUInt64() != MAGIC)
                            return;

                        // サムネイル情報位置
                        {
                            // The last eight bytes hold the index position SaveThumbnail appended;
                            // a value outside 0 to Length ends the load without storing anything.
                            stream.Position = stream.Length - 8;
                            long index_pos = reader.ReadInt64();

                            if (index_pos < 0 || stream.Length < index_pos)
                                return;

                            stream.Position = index_pos;

                            // 初期化
                            groups.Add(new List<(ThumbInfo, string)>());
                            long length = 0;
                            // Records are read in the order SaveThumbnail wrote them: name, date,
                            // original width and height, thumbnail width and height, data length.
                            // Reading stops when 32 or fewer bytes remain, which leaves the
                            // trailing index position unread.
                            while (stream.Position + 32 < stream.Length)
                            {
                                var thumb = new ThumbInfo();

                                string entry = reader.ReadString();
                                thumb.date = reader.ReadInt64();
                                thumb.pic_width = reader.ReadInt32();
                                thumb.pic_height = reader.ReadInt32();
                                thumb.thumb_width = reader.ReadInt32();
                                thumb.thumb_height = reader.ReadInt32();
                                // A negative length or one above 4 MiB aborts the whole load
                                // before any entry is stored, since groups are only registered
                                // after the index is read.
                                thumb.length = reader.ReadInt64();

                                // 1件がバッファ長に収まらない場合は読込中止
                                if (thumb.length < 0 || BUFFER_LENGTH < thumb.length)
                                    return;

                                // 規定サイズ超えた場合は次の読込単位に
                                if (BUFFER_LENGTH < length + thumb.length)
                                {
                                    // Records are packed into groups whose data total stays within
                                    // 4 MiB; e.g. with lengths of 3 MiB then 2 MiB, the sum of 5
                                    // MiB exceeds the limit, so the second record starts a new
                                    // group.
                                    groups.Add(new List<(ThumbInfo, string)>());
                                    length = 0;
                                }
                                length += thumb.length;

                                groups.Last().Add((thumb, entry));
                            }
                        }

                        // 実データ開始位置
                        stream.Position = 8;

                        // 格納時ロック
                        // The lookups take get_sem as well, so they never see the dictionary or
                        // the buffer lists while this changes them.
                        get_sem.EnterWriteLock();
                        try
                        {
                            // Data is read group by group from offset 8 on, so it must lie in the
                            // file in the same order as the index records; each group is read with
                            // one Read call into the start of its buffer.
                            foreach (var group in groups)
                            {
                                byte[] buffer;

                                // ストックがあれば再利用
                                if (buffer_stock.Any())
                                {
                                    // Takes the most recently stocked buffer; every buffer is
                                    // BUFFER_LENGTH bytes, so any group fits.
                                    buffer = buffer_stock.Last.Value;
                                    buffer_stock.RemoveLast();
                                }
                                else
                                {
                                    // 新規確保
                                    buffer = new byte[BUFFER_LENGTH];
                                }
                                // Recorded as in use so ClearThumbEntries can later return it to
                                // the stock; a path already in thumb_entries makes Add throw,
                                // which the catch reports, leaving earlier entries registered.
                                buffer_inuse.AddLast(buffer);

                                // 読込サイズ
                                long length = 0;

                                // 各サムネイルのバッファ位置を設定
                                foreach (var (thumb, entry) in group)
                                {
                                    // サムネイル本体格納先バッファ
                                    thumb.data = buffer;

                                    // バッファ内の位置
                                    thumb.offset = length;

                                    // サムネイル情報をリストに登録
                                    thumb_entries.Add(Path.Combine(dir, entry), thumb);

                                    // データ位置移動
                                    length += thumb.length;
                                }

                                // サムネイル本体読込
                                stream.Read(buffer, 0, (int)length);
                            }
                        }
                        finally
                        {
                            get_sem.ExitWriteLock();
                        }
                    }
                }
                catch (Exception e)
                {
                    Function.DisplayException("サムネイル読込中にエラーが発生しました。", e, -1);
                    return;
                }
            }).ConfigureAwait(false);

            // This runs on a pool thread after the background work finishes, which releases the
            // waits in the other methods. It must not need the caller's thread, which may be
            // sleeping in one of those waits.
            Interlocked.Decrement(ref count);
        }

        #endregion
        #region メソッド

        /// <summary>
        /// サムネイル生成
        /// </summary>
        /// <param name="stream">ファイルストリーム</param>
        /// <param name="ext">拡張子 小文字</param>
        /// <param name="bitmap">サムネイル格納先 失敗時は null</param>
        /// <param name="w">オリジナルサイズ 横幅</param>
        /// <param name="h">オリジナルサイズ 高さ</param>
        /// <param name="buf">使い回し用バッファ</param>
        public bool MakeThumbnail(Stream stream, string ext, out BitmapSource bitmap, out int w, out int h, ref byte[] buf)
        {
            // Every false return leaves bitmap null, but w and h may already hold the size read
            // before a later failure.
            bitmap = null;
            w = h = 0;

            // Any exception from measuring, decoding or converting is swallowed and reported as
            // false.
            try
            {
                if (stream == null)
                    return false;

                // オリジナルサイズ取得
                Function.GetImageSize(stream, ext, out w, out h);

                // 不明な場合は中断
                if (w == 0 || h == 0)
                    return false;

                // Rewound because GetImageSize was given the same stream and may have moved its
                // position.
                stream.Position = 0;

                BitmapImage bmp = new BitmapImage();
                bmp.BeginInit();
                bmp.StreamSource = stream;
                // Cross-multiplying compares the picture's aspect with the box without division:
                // if w/h is below ThumbWidth/ThumbHeight the picture is relatively taller, so only
                // the height is fixed, otherwise only the width, and the other side follows the
                // aspect. E.g. 1000x2000 in a 160x120 box gives 120000 < 320000, so the height is
                // fixed.
                if (w * FileListOption.ThumbHeight.Value < h * FileListOption.ThumbWidth.Value)
                    bmp.DecodePixelHeight = FileListOption.ThumbHeight_Inner.Value;
                else
                    bmp.DecodePixelWidth = FileListOption.ThumbWidth_Inner.Value;
                bmp.CacheOption = BitmapCacheOption.OnLoad;
                bmp.CreateOptions = BitmapCreateOptions.PreservePixelFormat;
                bmp.EndInit();
                bmp.Freeze();

                // Bgr32 は Bgra32 として作り直す
                if (bmp.Format == PixelFormats.Bgr32)
                {
                    // buf is the caller's reusable array, allocated on first use at inner height
                    // times inner width times 4 bytes and passed back through ref for the next
                    // call.
                    if (buf == null)
                        buf = new byte[FileListOption.ThumbHeight_Inner.Value * FileListOption.ThumbWidth_Inner.Value * 4];

                    // Both formats use 4 bytes per pixel, so the Bgr32 bytes are copied with the
                    // same stride and reinterpreted as Bgra32, the fourth byte of each pixel
                    // becoming alpha.
                    bmp.CopyPixels(buf, bmp.PixelWidth * 4, 0);

                    bitmap = BitmapSource.Create(bmp.PixelWidth, bmp.PixelHeight, 0, 0, PixelFormats.Bgra32, null, buf, bmp.PixelWidth * 4);
                    bitmap.Freeze();
                }
                else
                {
                    bitmap = bmp;
                }

                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// バッファ最適化
        /// </summary>
        public void OptimizeBuffer()
        {
            // Drops only the stocked buffers and leaves them to the garbage collector; buffers
            // behind current entries stay in use.
            get_sem.EnterWriteLock();
            buffer_stock.Clear();
            get_sem.ExitWriteLock();
        }

        /// <summary>
        /// サムネイル保存
        /// </summary>
        /// <param name="stream">出力先ストリーム</param>
        /// <param name="item_list">対象リスト</param>
        public bool SaveThumbnail(Stream stream, IEnumerable<ItemModel> item_list)
        {
            if (stream == null)
                return false;

            // 読込完了待ち
            while (0 < count)
                Thread.Sleep(20);

            // A load that starts after the wait above waits for this lock instead.
            get_sem.EnterReadLock();
            try
            {
                // One MemoryStream is reused for every encoded thumbnail, while the index records
                // are gathered in a second in-memory stream and appended after all data.
                using (var buffer = new MemoryStream(0x10000))
                {
                    using (var writer = new BinaryWriter(new MemoryStream(item_list.Count() * 64)))
                    {
                        // Writes from position 0: header, then each item's thumbnail bytes, then
                        // the index, then the index position, the layout LoadThumbEntries reads.
                        stream.Position= 0;
                        stream.Write(MAGIC_ARRAY, 0, 8);

                        foreach (ItemModel item in item_list)
                        {
                            long buffer_length;

                            // サムネイルが格納済みならそれを使用
                            if (thumb_entries.TryGetValue(item.FullPath, out ThumbInfo thumb) && Math.Abs(thumb.date - item.DateModifiedValue) <= TIME_ALLOWANCE_100ns)
                            {
                                // A loaded entry whose date is within the 2 s allowance is copied
                                // unchanged from its group buffer, skipping re-encoding.
                                stream.Write(thumb.data, (int)thumb.offset, (int)thumb.length);
                                buffer_length = thumb.length;
                            }
                            else
                            // サムネイルが格納されていないならエンコードして使用
                            {
                                BitmapEncoder encoder;
                                // An unsupported format returns false from inside the try; the
                                // finally still releases the read lock, but bytes already written
                                // stay in the stream.
                                switch (FileListOption.ThumbFormat.Value)
                                {
                                    case ImageFormats.PNG:
                                        encoder = new PngBitmapEncoder();
                                        break;
                                    case ImageFormats.JPEG:
                                        encoder = new JpegBitmapEncoder()
                                        {
                                            QualityLevel = FileListOption.ThumbQuality.Value
                                        };
                                        break;
                                    case ImageFormats.JPEG_XR:
                                        // Quality 100 selects lossless JPEG XR; any other setting
                                        // is divided by 100, e.g. 80 gives 0.8.
                                        if (FileListOption.ThumbQuality.Value == 100)
                                        {
                                            encoder = new WmpBitmapEncoder()
                                            {
                                                Lossless = true
                                            };
                                        }
                                        else
                                        {
                                            encoder = new WmpBitmapEncoder()
                                            {
                                                ImageQualityLevel = FileListOption.ThumbQuality.Value / 100f
                                            };
                                        }
                                        break;
                                    default:
                                        return false;
                                }

                                // The encoded image is the item's LargeIcon, whose pixel size is
                                // recorded below as the thumbnail size.
                                encoder.Frames.Add(BitmapFrame.Create(item.LargeIcon.Value));
                                encoder.Save(buffer);

                                // バッファの使いまわしをしないと GC 動き回って激重
                                buffer_length = buffer.Length;
                                // Rewound to copy out the encoded bytes, then emptied so the next
                                // item's encoding starts at zero length while the stream object
                                // itself is reused.
                                buffer.Position = 0;
                                buffer.CopyTo(stream);
                                buffer.SetLength(0);
                            }

                            // Field order must match the read order in LoadThumbEntries; the name
                            // is stored as FullName and combined with the directory on load, while
                            // the lookup above uses FullPath.
                            writer.Write(item.FullName);
                            writer.Write(item.DateModifiedValue);
                            writer.Write(item.Width);
                            writer.Write(item.Height);
                            writer.Write(item.LargeIcon.Value.PixelWidth);
                            writer.Write(item.LargeIcon.Value.PixelHeight);
                            writer.Write(buffer_length);
                        }

                        // No index byte is in the output yet, so the current position is where the
                        // index will start; e.g. 8 header bytes plus thumbnails of 1000 and 2000
                        // bytes give 3008, which becomes the file's last eight bytes.
                        writer.Write(stream.Position);
                        writer.BaseStream.Position = 0;
                        writer.BaseStream.CopyTo(stream);
                    }
                }
            }
            catch (Exception e)
            {
                Function.DisplayException("サムネイル保存中にエラーが発生しました。", e, -1);
                return false;
            }
            finally
            {
                get_sem.ExitReadLock();
            }

            return true;
        }

        #endregion

        #region 操作(virtual)

        /// <summary>
        /// ファイル解放処理
        /// </summary>
        /// <param name="disposing"></param>
        protected override void Clearance(bool disposing)
        {
            // Waits for running loads before clearing the entries and disposing get_sem, which
            // those loads still take.
            if (disposing)
            {
                // A running load still uses get_sem, so it is disposed only after loads end.
                while (0 < count)
                    Thread.Sleep(20);
                thumb_entries.Clear();
                buffer_inuse.Clear();
                get_sem.Dispose();
            }
        }

        #endregion

        /// <summary>
        /// One cached thumbnail: date in 100 ns units, original picture size, stored thumbnail size
        /// (zero makes GetThumb test the decoded bitmap instead), and the offset and length of its
        /// bytes inside the group buffer data.
        /// </summary>
        private class ThumbInfo
        {
            public long date;
            public int pic_width;
            public int pic_height;
            public int thumb_width;
            public int thumb_height;
            public long offset;
            public long length;
            public byte[] data;
        }
    }
}
