namespace Common {
	using System;
	using System.Collections.Generic;
	using System.IO;
	using System.Windows.Media;
	using System.Windows.Media.Imaging;

	/// <summary>
	/// Animated GIF, the counterpart of Apng.ApngRead for the display window.
	/// </summary>
	internal static class Gif {
		/// <summary>
		/// Adds every frame composed on the logical screen (frame offsets, transparency and
		/// disposal applied), frozen, and its delay in milliseconds. The stream must start at the
		/// GIF header.
		/// </summary>
		public static bool Open(Stream s, List<BitmapSource> frames, List<int> delays) {
			var decoder = new GifBitmapDecoder(s, BitmapCreateOptions.PreservePixelFormat, BitmapCacheOption.OnLoad);
			if(decoder.Frames.Count == 0) { return false; }
			var width = Query(decoder.Metadata, "/logscrdesc/Width", decoder.Frames[0].PixelWidth);
			var height = Query(decoder.Metadata, "/logscrdesc/Height", decoder.Frames[0].PixelHeight);
			var canvas = new byte[width * height * 4];
			byte[] saved = null;
			foreach(var frame in decoder.Frames) {
				var metadata = frame.Metadata as BitmapMetadata;
				var left = Query(metadata, "/imgdesc/Left", 0);
				var top = Query(metadata, "/imgdesc/Top", 0);
				// 0, 1: leave the frame, 2: clear its area to the background (transparent),
				// 3: restore what was there before it.
				var disposal = Query(metadata, "/grctlext/Disposal", 0);
				var source = new FormatConvertedBitmap(frame, PixelFormats.Bgra32, null, 0);
				int fw = source.PixelWidth, fh = source.PixelHeight;
				var pixels = new byte[fw * fh * 4];
				source.CopyPixels(pixels, fw * 4, 0);
				if(disposal == 3) {
					saved = (byte[])canvas.Clone();
				}
				// The part of the frame that lies on the logical screen.
				int cw = Math.Min(fw, width - left), ch = Math.Min(fh, height - top);
				for(int y = 0; y < ch; y++) {
					for(int x = 0; x < cw; x++) {
						var p = (y * fw + x) * 4;
						// A transparent pixel keeps what lies below it.
						if(pixels[p + 3] == 0) { continue; }
						Array.Copy(pixels, p, canvas, ((top + y) * width + left + x) * 4, 4);
					}
				}
				var bitmap = BitmapSource.Create(width, height, 96, 96, PixelFormats.Bgra32, null, canvas, width * 4);
				bitmap.Freeze();
				frames.Add(bitmap);
				// The delay is stored in 1/100 s.
				delays.Add(Query(metadata, "/grctlext/Delay", 0) * 10);
				if(disposal == 2) {
					for(int y = 0; y < ch; y++) {
						Array.Clear(canvas, ((top + y) * width + left) * 4, Math.Max(cw, 0) * 4);
					}
				} else if(disposal == 3) {
					canvas = saved;
				}
			}
			return true;
		}
		private static int Query(BitmapMetadata metadata, string query, int def) {
			var value = metadata != null && metadata.ContainsQuery(query) ? metadata.GetQuery(query) : null;
			return value == null ? def : Convert.ToInt32(value);
		}
	}
}
