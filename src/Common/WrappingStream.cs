namespace Common {
	using System;
	using System.IO;

	/// <summary>
	/// Passes every call to the stream it wraps, and lets go of it when disposed. A BitmapImage
	/// keeps its StreamSource for its whole life; given this wrapper, it keeps only the wrapper,
	/// and the wrapped stream (with the buffer behind it) can be collected once disposed.
	/// </summary>
	internal class WrappingStream : Stream {
		private Stream inner;

		public WrappingStream(Stream inner_) {
			inner = inner_;
		}

		public override bool CanRead => inner?.CanRead ?? false;
		public override bool CanSeek => inner?.CanSeek ?? false;
		public override bool CanWrite => inner?.CanWrite ?? false;
		public override long Length => Inner.Length;
		public override long Position {
			get => Inner.Position;
			set => Inner.Position = value;
		}
		public override void Flush() {
			Inner.Flush();
		}
		public override int Read(byte[] buffer, int offset, int count) {
			return Inner.Read(buffer, offset, count);
		}
		public override long Seek(long offset, SeekOrigin origin) {
			return Inner.Seek(offset, origin);
		}
		public override void SetLength(long value) {
			Inner.SetLength(value);
		}
		public override void Write(byte[] buffer, int offset, int count) {
			Inner.Write(buffer, offset, count);
		}

		private Stream Inner {
			get {
				ObjectDisposedException.ThrowIf(inner == null, this);
				return inner;
			}
		}

		/// <summary>
		/// Disposes the wrapped stream, which the wrapper owns, and drops the reference to it.
		/// </summary>
		protected override void Dispose(bool disposing) {
			if(disposing && inner != null) {
				inner.Dispose();
				inner = null;
			}
			base.Dispose(disposing);
		}
	}
}
