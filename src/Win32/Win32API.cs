using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.InteropServices;
using System.Text;

namespace Win32
{
    /// <summary>
    /// The Windows API calls of the program. Shell calls that return an HRESULT throw on failure
    /// (PreserveSig = false); HRESULT_FROM_WIN32(ERROR_FILE_NOT_FOUND) becomes a
    /// FileNotFoundException.
    /// </summary>
    static class Win32API
    {
        // shell32

        [DllImport("shell32.dll", PreserveSig = false)]
        public static extern PIDLIST_ABSOLUTE SHGetIDListFromObject([MarshalAs(UnmanagedType.IUnknown)] object punk);

        [DllImport("shell32.dll", PreserveSig = false)]
        public static extern IShellItemArray SHCreateShellItemArrayFromIDLists(int cidl, [In] PIDLIST_ABSOLUTE[] rgpidl);

        /// <summary>
        /// Called both with ref and without it on the GUIDs; the by-value form passes its GUID by
        /// pointer all the same.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public static extern object SHCreateItemFromParsingName(string pszPath, IntPtr pbc, ref Guid riid);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public static extern object SHCreateItemFromParsingName(string pszPath, IntPtr pbc, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);

        /// <summary>
        /// A known folder that does not exist on this PC throws FileNotFoundException.
        /// </summary>
        [DllImport("shell32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public static extern object SHGetKnownFolderItem(ref Guid rfid, uint flags, IntPtr hToken, ref Guid riid);

        [DllImport("shell32.dll", PreserveSig = false)]
        [return: MarshalAs(UnmanagedType.Interface)]
        public static extern object SHGetKnownFolderItem([MarshalAs(UnmanagedType.LPStruct)] Guid rfid, uint flags, IntPtr hToken, [MarshalAs(UnmanagedType.LPStruct)] Guid riid);

        /// <summary>
        /// The returned ID list is freed with Marshal.FreeCoTaskMem.
        /// </summary>
        [DllImport("shell32.dll", PreserveSig = false)]
        public static extern IntPtr SHGetSpecialFolderLocation(IntPtr hwnd, CSIDL csidl);

        [DllImport("shell32.dll")]
        public static extern uint SHChangeNotifyRegister(IntPtr hwnd, SHCNRF fSources, SHCNE fEvents, uint wMsg, int cEntries, ref SHChangeNotifyEntry pshcne);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(string pszPath, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        public static extern IntPtr SHGetFileInfo(IntPtr pidl, uint dwFileAttributes, ref SHFILEINFO psfi, uint cbFileInfo, uint uFlags);

        [DllImport("shell32.dll", PreserveSig = false)]
        public static extern void SHGetStockIconInfo(uint siid, uint uFlags, ref SHSTOCKICONINFO psii);

        [DllImport("shell32.dll")]
        private static extern uint ILGetSize(IntPtr pidl);

        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool PathRelativePathTo(StringBuilder pszPath, string pszFrom, FileAttributes dwAttrFrom, string pszTo, FileAttributes dwAttrTo);

        // user32

        [DllImport("user32.dll")]
        public static extern IntPtr CreatePopupMenu();

        [DllImport("user32.dll")]
        public static extern int GetMenuItemCount(IntPtr hMenu);

        [DllImport("user32.dll", CharSet = CharSet.Unicode)]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool InsertMenuItem(IntPtr hmenu, uint item, [MarshalAs(UnmanagedType.Bool)] bool fByPosition, ref MENUITEMINFO lpmi);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyMenu(IntPtr hMenu);

        /// <summary>
        /// With TPM.RETURNCMD the result is the chosen command ID, 0 for none.
        /// </summary>
        [DllImport("user32.dll")]
        public static extern int TrackPopupMenuEx(IntPtr hMenu, TPM uFlags, int x, int y, IntPtr hwnd, IntPtr lptpm);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool SetWindowPos(IntPtr hWnd, IntPtr hWndInsertAfter, int X, int Y, int cx, int cy, SWP uFlags);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        public static extern bool DestroyIcon(IntPtr hIcon);

        [DllImport("user32.dll")]
        [return: MarshalAs(UnmanagedType.Bool)]
        private static extern bool PostMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

        [DllImport("user32.dll")]
        private static extern void keybd_event(byte bVk, byte bScan, uint dwFlags, UIntPtr dwExtraInfo);

        // kernel32, ole32, winmm

        /// <summary>
        /// Returns the previous mode, to be set back afterwards.
        /// </summary>
        [DllImport("kernel32.dll")]
        public static extern SEM SetErrorMode(SEM uMode);

        [DllImport("ole32.dll")]
        public static extern int OleInitialize(IntPtr pvReserved);

        [DllImport("ole32.dll")]
        public static extern void OleUninitialize();

        [DllImport("winmm.dll")]
        public static extern uint timeBeginPeriod(uint uPeriod);

        [DllImport("winmm.dll")]
        public static extern uint timeEndPeriod(uint uPeriod);

        private const uint WM_SYSCOMMAND = 0x0112;
        private const int SC_MONITORPOWER = 0xF170;
        private static readonly IntPtr HWND_BROADCAST = (IntPtr)0xFFFF;
        private const uint KEYEVENTF_KEYUP = 0x0002;

        /// <summary>
        /// Turns the monitors off (SC_MONITORPOWER with 2); they come back on with the next input.
        /// </summary>
        public static void DisplayOff()
        {
            PostMessage(HWND_BROADCAST, WM_SYSCOMMAND, (IntPtr)SC_MONITORPOWER, (IntPtr)2);
        }

        /// <summary>
        /// Presses (down) or releases one key, as if typed.
        /// </summary>
        public static void KeyInput(byte virtualKey, bool down)
        {
            keybd_event(virtualKey, 0, down ? 0 : KEYEVENTF_KEYUP, UIntPtr.Zero);
        }

        /// <summary>
        /// The "Shell IDList Array" (CIDA) of the items: the count, the offsets, then the parent
        /// ID list (the desktop, which is empty) and the absolute ID list of each item.
        /// </summary>
        public static Stream CreateIdArrayStream(IEnumerable<IShellItem2> items)
        {
            var pidl_list = new List<PIDLIST_ABSOLUTE>();
            try
            {
                foreach (var item in items)
                {
                    pidl_list.Add(SHGetIDListFromObject(item));
                }
                var stream = new MemoryStream();
                using (var writer = new BinaryWriter(stream, Encoding.Unicode, true))
                {
                    // The count, then one offset for the parent and one for each item.
                    writer.Write((uint)pidl_list.Count);
                    uint offset = (uint)(4 * (pidl_list.Count + 2));
                    writer.Write(offset);
                    // The empty ID list of the desktop is its two-byte terminator.
                    offset += 2;
                    var sizes = new List<uint>();
                    foreach (var pidl in pidl_list)
                    {
                        var size = ILGetSize(pidl.Ptr);
                        sizes.Add(size);
                        writer.Write(offset);
                        offset += size;
                    }
                    writer.Write((ushort)0);
                    for (int i = 0; i < pidl_list.Count; i++)
                    {
                        var bytes = new byte[sizes[i]];
                        Marshal.Copy(pidl_list[i].Ptr, bytes, 0, bytes.Length);
                        writer.Write(bytes);
                    }
                }
                stream.Position = 0;
                return stream;
            }
            finally
            {
                foreach (var pidl in pidl_list)
                {
                    Marshal.FreeCoTaskMem(pidl.Ptr);
                }
            }
        }
    }
}
