namespace Common {
	using System;
	using System.IO;
	using System.IO.Compression;
	using System.Linq;
	using System.Windows;

	/// <summary>
	/// Zip files through System.IO.Compression. Paths inside an archive are full paths that start
	/// with the archive's own path (its ArchiveRoot), e.g. "C:\a.zip\img" for the entry "img/".
	/// </summary>
	internal static class ArchiveLib {
		/// <summary>
		/// Whether path is a zip file, the only kind of archive the tree and list can open.
		/// </summary>
		public static bool IsArchive(string path) {
			return string.Compare(Path.GetExtension(path), ".zip", StringComparison.OrdinalIgnoreCase) == 0 && File.Exists(path);
		}
		/// <summary>
		/// Whether the folder path inside the zip archiveRoot (the archive itself when path equals
		/// archiveRoot) holds a subfolder, either as a folder entry or as a part of an entry name.
		/// </summary>
		public static bool HasSubFolder(string archiveRoot, string path) {
			var prefix = Function.EntryName(archiveRoot, path);
			if(prefix.Length != 0) { prefix += "/"; }
			using(var archive = ZipFile.OpenRead(archiveRoot)) {
				return archive.Entries.Any(x => x.FullName.Length > prefix.Length
					&& x.FullName.StartsWith(prefix, StringComparison.Ordinal)
					&& x.FullName.IndexOf('/', prefix.Length) >= 0);
			}
		}
		/// <summary>
		/// Writes src to the entry innerFolder + entryName ('\' or '/' separated; innerFolder is ""
		/// or ends with a separator). An existing entry is replaced only if the user agrees: OK
		/// means go on, anything else stop.
		/// </summary>
		public static MessageBoxResult AddStreamToArchive(ZipArchive dst, string innerFolder, string entryName, Stream src) {
			var name = (innerFolder + entryName).Replace('\\', '/');
			if(!PrepareEntry(dst, name)) {
				return MessageBoxResult.Cancel;
			}
			using(var s = dst.CreateEntry(name).Open()) {
				src.CopyTo(s);
			}
			return MessageBoxResult.OK;
		}
		/// <summary>
		/// Adds files and folders (with everything under them) from the file system under
		/// innerFolder. Stops when the user declines to replace an existing entry.
		/// </summary>
		public static void AddFilesToArchive(ZipArchive dst, string innerFolder, string[] files) {
			foreach(var path in files) {
				var parent = Path.GetDirectoryName(path);
				var items = Directory.Exists(path)
					? Directory.EnumerateFileSystemEntries(path, "*", SearchOption.AllDirectories).Prepend(path)
					: new[] { path };
				foreach(var item in items) {
					var name = (innerFolder + item.Substring(parent.Length).TrimStart('\\', '/')).Replace('\\', '/');
					if(Directory.Exists(item)) {
						// Folders get their own entry, so empty ones are kept.
						name += "/";
						if(dst.GetEntry(name) == null) {
							dst.CreateEntry(name).LastWriteTime = Directory.GetLastWriteTime(item);
						}
						continue;
					}
					if(!PrepareEntry(dst, name)) {
						return;
					}
					dst.CreateEntryFromFile(item, name);
				}
			}
		}
		/// <summary>
		/// Makes room for the entry name: true when it does not exist or the user let it be
		/// replaced (it is then deleted), false when the user declined.
		/// </summary>
		private static bool PrepareEntry(ZipArchive dst, string name) {
			var entry = dst.GetEntry(name);
			if(entry == null) {
				return true;
			}
			if(!ConfirmReplace(name)) {
				return false;
			}
			entry.Delete();
			return true;
		}
		private static bool ConfirmReplace(string name) {
			return MessageBox.Show($"\"{name}\"は既に存在します。\n上書きしますか？", "Confirmation",
				MessageBoxButton.OKCancel, MessageBoxImage.Question) == MessageBoxResult.OK;
		}
	}
}
