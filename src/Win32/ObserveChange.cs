using System;
using System.Collections.Generic;
using System.IO;
using System.Threading;

namespace Win32
{
    /// <summary>
    /// Folder watcher behind the automatic refresh, keyed by an int; a negative key means not
    /// watching. The first change seen starts the interval (in seconds), and all changes up to its
    /// end make one onChange call.
    /// A key is held from Start until the first Resume, and onChange is called with the key held
    /// again, so nothing is reported while the caller scans the folder or changes it itself. Changes
    /// seen while held are kept, not dropped: Resume reports them one interval later, so what
    /// happened during the scan or the caller's own work still shows up.
    /// </summary>
    static class ObserveChange
    {
        private class Entry
        {
            public FileSystemWatcher Watcher;
            public Timer Timer;
            public Action OnChange;
            // The callers change lists that WPF shows, so onChange goes back to the thread of Start.
            public SynchronizationContext Context;
            public int Interval;
            public bool Held = true;
            public bool Changed;
            public bool Waiting;
            public bool Stopped;
        }

        private static readonly Dictionary<int, Entry> entries = new Dictionary<int, Entry>();
        // Keys start at 1: a caller's int that was never given a key (0) names no watch.
        private static int last_key = 0;

        /// <summary>
        /// Watches a folder, or a single file (an archive) through its folder. A path that cannot
        /// be watched gives a negative key instead of an exception, because the callers run this
        /// where no exception may escape.
        /// </summary>
        public static void Start(string path, FILE_NOTIFY_CHANGE filter, int interval, bool recursion, Action onChange, ref int key)
        {
            key = -1;
            var entry = new Entry { OnChange = onChange, Context = SynchronizationContext.Current, Interval = interval * 1000 };
            try
            {
                // A bare drive ("C:") would mean the current folder of that drive.
                if (path.Length == 2 && path[1] == ':') path += Path.DirectorySeparatorChar;
                entry.Watcher = File.Exists(path)
                    ? new FileSystemWatcher(Path.GetDirectoryName(path), Path.GetFileName(path))
                    : new FileSystemWatcher(path);
                entry.Watcher.NotifyFilter = (NotifyFilters)filter;
                entry.Watcher.IncludeSubdirectories = recursion;
                FileSystemEventHandler handler = (s, e) => OnEvent(entry);
                entry.Watcher.Changed += handler;
                entry.Watcher.Created += handler;
                entry.Watcher.Deleted += handler;
                entry.Watcher.Renamed += (s, e) => OnEvent(entry);
                entry.Timer = new Timer(OnTimer, entry, Timeout.Infinite, Timeout.Infinite);
                entry.Watcher.EnableRaisingEvents = true;
            }
            catch (Exception)
            {
                entry.Watcher?.Dispose();
                entry.Timer?.Dispose();
                return;
            }
            lock (entries)
            {
                key = ++last_key;
                entries.Add(key, entry);
            }
        }

        /// <summary>
        /// Ends the watch and sets the key to -1. Unknown or negative keys are left alone.
        /// </summary>
        public static void Stop(ref int key)
        {
            Entry entry;
            lock (entries)
            {
                entries.Remove(key, out entry);
            }
            key = -1;
            if (entry != null) Close(entry);
        }

        public static void Suspend(int key)
        {
            var entry = Find(key);
            if (entry == null) return;
            lock (entry)
            {
                entry.Held = true;
            }
        }

        public static void Resume(int key)
        {
            var entry = Find(key);
            if (entry == null) return;
            lock (entry)
            {
                entry.Held = false;
                Arm(entry);
            }
        }

        /// <summary>
        /// Ends every watch (at exit).
        /// </summary>
        public static void Dispose()
        {
            Entry[] all;
            lock (entries)
            {
                all = new Entry[entries.Count];
                entries.Values.CopyTo(all, 0);
                entries.Clear();
            }
            foreach (var entry in all) Close(entry);
        }

        private static Entry Find(int key)
        {
            lock (entries)
            {
                entries.TryGetValue(key, out var entry);
                return entry;
            }
        }

        private static void Close(Entry entry)
        {
            lock (entry)
            {
                entry.Stopped = true;
            }
            entry.Watcher.Dispose();
            entry.Timer.Dispose();
        }

        private static void OnEvent(Entry entry)
        {
            lock (entry)
            {
                entry.Changed = true;
                Arm(entry);
            }
        }

        /// <summary>
        /// Starts the interval when a change is waiting to be reported. Called under the entry
        /// lock; a running interval is not restarted, so a steady stream of changes is still
        /// reported once per interval.
        /// </summary>
        private static void Arm(Entry entry)
        {
            if (entry.Changed && !entry.Held && !entry.Waiting && !entry.Stopped)
            {
                entry.Waiting = true;
                entry.Timer.Change(entry.Interval, Timeout.Infinite);
            }
        }

        private static void OnTimer(object state)
        {
            var entry = (Entry)state;
            lock (entry)
            {
                entry.Waiting = false;
                // Held meanwhile: the change stays, and Resume starts a new interval for it.
                if (entry.Held || entry.Stopped) return;
                entry.Changed = false;
                entry.Held = true;
            }
            if (entry.Context != null) entry.Context.Post(_ => entry.OnChange(), null);
            else entry.OnChange();
        }
    }
}
