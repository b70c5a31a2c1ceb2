/*
 * Decodes an animated PNG stream into composed frames and delays in milliseconds. OpenRawFrame
 * reads chunks into the static lists. RawFrameThread rebuilds each frame as a standalone PNG from
 * the shared IHDR and that frame's data, then decodes it into raw_frames. Open draws the decoded
 * frames in order onto the previous canvas, and all three share the lists under the exclusive
 * lock. The state is static, so it serves one decode at a time, and Open's finally clears it.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Png;

namespace Apng
{
	static class ApngRead
	{
		private const ulong SIGNATURE			= 0x0A1A0A0D474E5089UL;

		/// <summary>
		/// Apngのデコードを行う
		/// </summary>
		/// <param name="reader"></param>
		/// <param name="thread_num">並列デコードスレッド数</param>
		/// <param name="frames"></param>
		/// <param name="delay"></param>
		/// <returns></returns>
		public static bool Open(BinaryReader reader, int thread_num, List<BitmapSource> frames, List<int> delay)
		{
			// Canvas the next frame is drawn on; it is left unchanged after a frame whose dispose
			// op is Previous, so the frame after that builds on the older canvas.
			BitmapSource	prev		= null;
			RenderTargetBitmap	rtb;
			Rect			rect		= new Rect();
			DrawingVisual	dv			= new DrawingVisual();

			try
			{
				// Both tasks start under the lock, so the decoder never sees read_task unassigned.
				lock (exclusive)
				{
					// フレーム生成
					read_task	= Task.Run(() => OpenRawFrame(reader));
					// フレーム生成時に同時にデコード
					decode_task	= Task.Run(() => RawFrameThread(thread_num));
				}

				// Frames must be composed strictly in order since each draws on the last, so the
				// loop waits on slot i even when later frames are already decoded.
				int i = 0;
				for (;;)
				{
					lock (exclusive)
					{
						if (raw_frames.ElementAtOrDefault(i) == null)
						{
							// フレーム生成+ デコード完了チェック
							if (decode_task.IsCompleted)
							{
								// Reached only once the decoder has stopped: either every frame
								// was composed or a slot stayed empty because decoding failed,
								// which the result check after the loop tells apart.
								break;
							}
							Thread.Sleep(10);
							continue;
						}
					}

					// 1フレーム描画
					using (DrawingContext dc = dv.RenderOpen())
					{
						// Regions cleared to transparent black are left out when the previous
						// canvas is drawn.
						Geometry	clear	= Geometry.Empty;
						if (1 <= i)
						{
							// A Back dispose on the previous frame turns its region transparent,
							// so that region is cut from the old canvas before this frame is
							// drawn.
							if (fctl_list[i - 1].dispose_op == DisposeOp.Back)
							{
								clear	= Geometry.Combine(clear, new RectangleGeometry(fctl_list[i - 1].rc), GeometryCombineMode.Union, null);
							}
						}

						// Source blend replaces the pixels under this frame instead of blending
						// over them, so its region is cut out as well.
						if (fctl_list[i].blend_op == BlendOp.Source)
						{
							clear	= Geometry.Combine(clear, new RectangleGeometry(fctl_list[i].rc), GeometryCombineMode.Union, null);
						}

						// 歪み対策(最初に書くとアンチエイリアスが残る?)
						if (prev != null)
						{
							rect.X		= rect.Y	= 0;
							rect.Width	= prev.PixelWidth;
							rect.Height	= prev.PixelHeight;
							// For example, a 100x100 canvas with clear covering 10,10 to 30,30
							// draws the old canvas everywhere but that square, which then shows
							// only the new frame.
							dc.PushClip(Geometry.Combine(new RectangleGeometry(rect), clear, GeometryCombineMode.Exclude, null));
							dc.DrawImage(prev, rect);
							dc.Pop();
						}
						
						dc.DrawImage(raw_frames[i], fctl_list[i].rc);
					}

					// ビットマップ化
					rtb	= new RenderTargetBitmap(raw_frames[0].PixelWidth, raw_frames[0].PixelHeight, 0, 0, PixelFormats.Pbgra32);
					rtb.Render(dv);
					rtb.Freeze();

					// 登録
					frames.Add(rtb);
					// A zero denominator treats the numerator as hundredths of a second: 5/0 gives
					// 50 ms, while 1/30 gives 1000/30, truncated to 33 ms.
					if (fctl_list[i].delay_den == 0)
					{
						delay.Add(fctl_list[i].delay_num * 10);
					}
					else
					{
						delay.Add((fctl_list[i].delay_num * 1000) / fctl_list[i].delay_den);
					}

					// 保存(次フレームへ)
					if (fctl_list[i].dispose_op != DisposeOp.Previous)
					{
						prev	= rtb;
					}
					++i;
				}

				// 完了チェック
				if (read_task.IsCompleted && read_task.Result && decode_task.IsCompleted && decode_task.Result)
				{
					return true;
				}
				else
				{
					frames.Clear();
					delay.Clear();
					return false;
				}
			}
			catch (Exception e)
			{
				MessageBox.Show("Apngオープン処理中にエラーが発生しました\n\n" + e.Message + "\n\n" + ModifyStackTrace(e.StackTrace), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
				frames.Clear();
				delay.Clear();
				return false;
			}
			finally
			{
				// The reader and decoder may still run after an exception, so both are waited for
				// before the shared state is reset for the next Open.
				Task.WaitAll(read_task, decode_task);
				ihdr	= null;
				idat_list.Clear();
				fdat_list.Clear();
				fctl_list.Clear();
				raw_frames.Clear();

				read_task.Dispose();
				decode_task.Dispose();
				read_task	= null;
				decode_task	= null;
			}
		}

		/// <summary>
		/// 1フレームずつPngデータを抽出する
		/// </summary>
		/// <param name="reader"></param>
		/// <returns></returns>
		private static bool OpenRawFrame(BinaryReader reader)
		{
			uint	length, type;
			bool	actl_chunk	= false;

			try
			{
				// シグネチャ確認
				if (SIGNATURE != reader.ReadUInt64())
				{
					return false;
				}

				for (;;)
				{
					// ファイル終端確認
					if (12 > reader.BaseStream.Length - reader.BaseStream.Position)
					{
						break;
					}
					length	= PngLib.ChangeEndian(reader.ReadUInt32());
					// After the length, the rest must hold type, data and CRC, so length 13 needs
					// 21 bytes; a truncated chunk, like a tail under 12 bytes, ends reading as
					// IEND would.
					if (length + 8u > reader.BaseStream.Length - reader.BaseStream.Position)
					{
						break;
					}

					// 解析
					type	= reader.ReadUInt32();
					if (type == IEND.IntChunk)
					{
						break;
					}

					switch (type)
					{
					case acTL.IntChunk:
						// acTLがあるファイルのみApngと判定
						actl_chunk	= true;
						reader.BaseStream.Position	+= length + 4;
						break;
					case IHDR.IntChunk:
						// Png用
						ihdr	= new IHDR(reader);
						break;
					case IDAT.IntChunk:
						// Png用
						if (!actl_chunk)
						{
							return false;
						}
						// IDAT data is kept only when an fcTL came before it, making the default
						// image a frame; otherwise it is skipped.
						if (fctl_list.Any())
						{
							// 最初のフレームはスキップ
							idat_list.Add(new IDAT(reader, length));
						}
						else
						{
							reader.BaseStream.Position	+= length + 4;
						}
						break;
					case fcTL.IntChunk:
						// Both lists grow together under the lock so the decoder finds a data list
						// for every fcTL it sees.
						lock (exclusive)
						{
							fdat_list.Add(new List<fdAT>());
							fctl_list.Add(new fcTL(reader));
						}
						break;
					case fdAT.IntChunk:
						fdat_list.Last().Add(new fdAT(reader, length));
						break;
					default:
						// チャンク読み飛ばし
						reader.BaseStream.Position	+= length + 4;
						break;
					}
				}

				return true;
			}
			catch (Exception e)
			{
				MessageBox.Show("Apngオープン処理中にエラーが発生しました\n\n" + e.Message + "\n\n" + ModifyStackTrace(e.StackTrace), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			return false;
		}

		/// <summary>
		/// データDecode部(複数スレッド)
		/// </summary>
		/// <param name="thread_num"></param>
		/// <returns></returns>
		private static bool RawFrameThread(int thread_num)
		{
			// Next frame index to claim, shared by all workers and advanced only under the lock,
			// so each frame is decoded by exactly one worker.
			int		master_index	= 0;

			try
			{
				// 並列処理
				Parallel.For(0, Math.Min(thread_num, Environment.ProcessorCount), (id) =>
				{
					int	index;
					using (var ms = new MemoryStream(1048576))
					using (var writer = new BinaryWriter(ms))
					{
						writer.Write(SIGNATURE);
						for (;;)
						{
							lock (exclusive)
							{
								// フレーム生成完了チェック
								if (read_task.IsCompleted)
								{
									if (fctl_list.Count <= master_index)
									{
										break;
									}
								}
								else
								{
									// While reading goes on, the newest fcTL is not claimed since
									// its fdAT chunks may still be arriving: with 3 fcTLs read,
									// only indexes 0 and 1 can be taken.
									if ((fctl_list.Count - 1) <= master_index)
									{
										Thread.Sleep(10);
										continue;
									}
								}
								index				= master_index++;

								// データ作成
								ms.Position			= 8;
								// The single shared IHDR is resized to this frame and written
								// inside the lock, since other workers change it too.
								ihdr.w				= (uint) fctl_list[index].rc.Width;
								ihdr.h				= (uint) fctl_list[index].rc.Height;
								ihdr.Write(writer);
							}
							
							// A frame without fdAT chunks is the default image, so the IDAT chunks
							// serve as its data.
							if (fdat_list[index].Any())
							{
								fdat_list[index].ForEach(x => x.WriteAsIDAT(writer));
							}
							else
							{
								idat_list.ForEach(x => x.Write(writer));
							}
							IEND.Write(writer);

							// 生成(ほぼCPUで動いてるはず)
							ms.Position		= 0;
							var		decoder	= new PngBitmapDecoder(ms, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
							decoder.Frames[0].Freeze();

							lock (exclusive)
							{
								// Workers can finish out of order, so the list is padded with
								// nulls up to this index; Open treats a null slot as not yet
								// ready.
								while (raw_frames.Count <= index)
								{
									raw_frames.Add(null);
								}
								raw_frames[index]	= decoder.Frames[0];
							}
						}
					}
				});

				return true;
			}
			catch (AggregateException e)
			{
				// 複数エラーを表示(並列処理の場合のみ)
				StringBuilder		str		= new StringBuilder("Apngオープン処理中にエラーが発生しました");
				foreach (Exception ex in e.InnerExceptions)
				{
					str.Append("\n\n" + ex.Message + "\n" + ModifyStackTrace(ex.StackTrace));
				}
				MessageBox.Show(str.ToString(), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			catch (Exception e)
			{
				MessageBox.Show("Apngオープン処理中にエラーが発生しました\n\n" + e.Message + "\n\n" + ModifyStackTrace(e.StackTrace), "Error", MessageBoxButton.OK, MessageBoxImage.Hand);
			}
			return false;
		}

		/// <summary>
		/// スタックトレースのパス調整を行う
		/// </summary>
		/// <param name="stack_trace"></param>
		/// <returns></returns>
		static private string ModifyStackTrace(string stack_trace)
		{
			// エラー箇所のパスを省略するのみ
			return Regex.Replace(stack_trace, @"[A-Z]:[^:]+", x => Path.GetFileName(x.Groups[0].Value));
		}

		private static object				exclusive	= new object();
		private static Task<bool>			read_task	= null;
		private static Task<bool>			decode_task	= null;
		private static List<fcTL>			fctl_list	= new List<fcTL>();
		private static List<IDAT>			idat_list	= new List<IDAT>();
		private static List<List<fdAT>>		fdat_list	= new List<List<fdAT>>();
		private static IHDR					ihdr		= null;
		private static List<BitmapSource>	raw_frames	= new List<BitmapSource>();
	}
}
