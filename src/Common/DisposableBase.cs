/*
 * Base class for objects that gather subscriptions in a CompositeDisposable created on first use
 * and release them through the standard dispose pattern, running the Clearance hook once from
 * either Dispose or the finalizer.
 */
namespace Common {
	using System;
	using System.Reactive.Disposables;

	internal class UnsupportException : Exception {
		public UnsupportException() {}
	}
	internal class DisposableBase : IDisposable, System.ComponentModel.INotifyPropertyChanged {
		private CompositeDisposable disposables;
		protected CompositeDisposable Disposables { get { return disposables ?? (disposables = new CompositeDisposable()); } }
		private bool disposed = false;
		~ DisposableBase() {
			Dispose(false);
		}
		public void Dispose() {
			Dispose(true);
			GC.SuppressFinalize(this);
		}
		private void Dispose(bool disposing) {
			if(disposed) { return ; }
			disposed = true;
			// Clearance runs on both paths, but the disposables are released only when disposing
			// is true.
			Clearance(disposing);
			if(disposing) {
				if(disposables != null) {
					disposables.Dispose();
				}
			}
		}
		protected virtual void Clearance(bool disposing) {
		}
		public event System.ComponentModel.PropertyChangedEventHandler PropertyChanged = delegate {};
	}
}
