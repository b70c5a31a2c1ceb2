/*
 * Keeps a named list of saved values of type T, loaded from a JSON store named by the constructor
 * argument and written back to it after every change. The selected entry enables the call and
 * remove commands, which are usable only while something is selected. The name property enables
 * the save command only while it is non-empty. Saving under a name already in the list asks before
 * replacing that entry.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.Linq;
using System.Reactive.Linq;
using System.Windows;
using Common;
using Reactive.Bindings;

namespace ThumbViewer.ViewModels
{
	class MemoryManager<T> : DisposableBase
	{
		string save_name;
		public ObservableCollection<Tuple<string,T>>	MemoryList { get; }
		public ReactivePropertySlim<string>				MemoryName { get; } = new ReactivePropertySlim<string>();
		public ReactivePropertySlim<Tuple<string,T>>	SelectedMemory { get; }
		public ReactiveCommand CallMemoryCommand { get; }
		public ReactiveCommand RemoveMemoryCommand { get; }
		public ReactiveCommand SaveMemoryCommand { get; }

		public MemoryManager( string save_name_ )
		{
			this.save_name = save_name_;
			// A null result from deserializing the store gives an empty list, and the first entry
			// (or null) becomes the initial selection.
			this.MemoryList = Function.JsonDeserialize<ObservableCollection<Tuple<string,T>>>( this.save_name ) ?? new ObservableCollection<Tuple<string, T>>();
			this.SelectedMemory = new ReactivePropertySlim<Tuple<string, T>>( this.MemoryList.FirstOrDefault() );

			this.CallMemoryCommand = this.SelectedMemory.Select( x => ( x != null ) ).ToReactiveCommand();
			this.CallMemoryCommand.Subscribe( this.CallMemory );
			this.RemoveMemoryCommand = this.SelectedMemory.Select( x => ( x != null ) ).ToReactiveCommand();
			this.RemoveMemoryCommand.Subscribe( this.RemoveMemory );
			this.SaveMemoryCommand = this.MemoryName.Select( x => (!string.IsNullOrEmpty(x)) ).ToReactiveCommand();
		}

		/// <summary>
		/// Runs when the call command fires and does nothing here; derived classes override it to
		/// apply the selected entry.
		/// </summary>
		protected virtual void CallMemory()
		{
		}

		void RemoveMemory()
		{
			this.MemoryList.Remove(this.SelectedMemory.Value);
			// The selection falls back to the first remaining entry, or to null when the list is
			// now empty, which disables both selection commands.
			this.SelectedMemory.Value = this.MemoryList.FirstOrDefault();

			Function.JsonSerialize( this.save_name, this.MemoryList );
		}
		protected void SaveMemory( T ob )
		{
			// Names are matched with ordinal string equality, so "a" and "A" are different
			// entries; only the first match is considered.
			var tpl = this.MemoryList.FirstOrDefault( x => x.Item1 == this.MemoryName.Value );
			if( tpl != null )
			{
				if( MessageBox.Show( $"\"{this.MemoryName.Value}\"の名前は既に使用されています。\n上書きしますか？",
					"Comfirmation", MessageBoxButton.YesNo, MessageBoxImage.Question )
					!= MessageBoxResult.Yes )
				{
					return;
				}

				// A replaced entry is removed and the new one appended, so overwriting moves that
				// name to the end of the list.
				this.MemoryList.Remove( tpl );
			}

			this.MemoryList.Add( Tuple.Create( this.MemoryName.Value, ob ) );
			// The current selection is kept. Only an empty selection, or one on the replaced
			// entry, is moved to the new entry.
			if( this.SelectedMemory.Value == null || this.SelectedMemory.Value == tpl )
			{
				// Last() is the entry added just above.
				this.SelectedMemory.Value = this.MemoryList.Last();
			}
			Function.JsonSerialize( save_name, this.MemoryList );
		}
	}
}
