/*
 * Declares the managed layouts of Win32 shell structures passed through P/Invoke. Sequential
 * layout keeps the fields in the native order, and CharSet.Unicode marshals the strings as UTF-16
 * for the wide API versions. As usual in Win32, structures with a cbSize field need it set to
 * their marshalled size before the call.
 */
using System;
using System.Runtime.InteropServices;

namespace Win32
{
    /// <summary>
    /// An absolute ID list allocated by the shell; free Ptr with Marshal.FreeCoTaskMem.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct PIDLIST_ABSOLUTE
    {
        /// <summary>
        /// The memory it points to belongs to the caller once the shell returns it.
        /// </summary>
        public IntPtr Ptr;
    }

    /// <summary>
    /// MENUITEMINFOW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct MENUITEMINFO
    {
        public uint cbSize;
        /// <summary>
        /// Selects which of the following fields the call reads or fills.
        /// </summary>
        public MIIM fMask;
        public MFT fType;
        public uint fState;
        public uint wID;
        public IntPtr hSubMenu;
        public IntPtr hbmpChecked;
        public IntPtr hbmpUnchecked;
        public IntPtr dwItemData;
        /// <summary>
        /// Marshalled as a UTF-16 string pointer. When text is read back, cch gives the buffer
        /// length in characters.
        /// </summary>
        public string dwTypeData;
        public uint cch;
        public IntPtr hbmpItem;
    }

    /// <summary>
    /// CMINVOKECOMMANDINFOEX. The strings are pointers, because a small integer in a verb stands
    /// for a command offset instead of a string.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CMINVOKECOMMANDINFOEX
    {
        public int cbSize;
        public CMIC fMask;
        public IntPtr hwnd;
        /// <summary>
        /// Holds either a string pointer or a small integer command offset, which is why it is not
        /// a string field.
        /// </summary>
        public IntPtr lpVerb;
        public IntPtr lpParameters;
        public IntPtr lpDirectory;
        public SW nShow;
        public uint dwHotKey;
        public IntPtr hIcon;
        public IntPtr lpTitle;
        public IntPtr lpVerbW;
        public IntPtr lpParametersW;
        public IntPtr lpDirectoryW;
        public IntPtr lpTitleW;
        /// <summary>
        /// System.Drawing.Point is two 32-bit integers, the same layout as the native POINT.
        /// </summary>
        public System.Drawing.Point ptInvoke;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct SHChangeNotifyEntry
    {
        /// <summary>
        /// Absolute ID list of the item to watch, for example a PIDLIST_ABSOLUTE's Ptr.
        /// </summary>
        public IntPtr pIdl;
        /// <summary>
        /// Marshalled as a 4-byte Win32 BOOL rather than a 1-byte bool.
        /// </summary>
        [MarshalAs(UnmanagedType.Bool)] public bool Recursively;
    }

    /// <summary>
    /// SHFILEINFOW.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHFILEINFO
    {
        public IntPtr hIcon;
        public int iIcon;
        public uint dwAttributes;
        /// <summary>
        /// An inline fixed buffer of 260 UTF-16 characters, not a pointer, so the structure size
        /// matches the native one.
        /// </summary>
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szDisplayName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 80)] public string szTypeName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    public struct SHSTOCKICONINFO
    {
        /// <summary>
        /// Must be set before the call, like MENUITEMINFO's.
        /// </summary>
        public uint cbSize;
        public IntPtr hIcon;
        public int iSysImageIndex;
        public int iIcon;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 260)] public string szPath;
    }
}
