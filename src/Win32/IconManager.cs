using System;
using System.Collections.Concurrent;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media.Imaging;

namespace Win32
{
    /// <summary>
    /// The shell's icons as (large, small) pairs. Every bitmap is frozen, so items built on worker
    /// threads can hand them to the UI thread. Null when the shell has no icon for the path.
    /// </summary>
    static class IconManager
    {
        private const uint SHGFI_ICON = 0x0100;
        private const uint SHGFI_LARGEICON = 0x0000;
        private const uint SHGFI_SMALLICON = 0x0001;
        private const uint SHGFI_PIDL = 0x0008;
        private const uint SHGFI_USEFILEATTRIBUTES = 0x0010;
        private const uint SHGSI_ICON = 0x0100;
        private const uint SHGSI_LARGEICON = 0x0000;
        private const uint SHGSI_SMALLICON = 0x0001;
        private const uint FILE_ATTRIBUTE_NORMAL = 0x0080;
        private const uint SIID_STACK = 55;
        private const uint SIID_ERROR = 80;

        /// <summary>
        /// Files of these types carry their own icon; every other type shares one icon per
        /// extension, read once without touching the file.
        /// </summary>
        private static readonly string[] own_icon_ext = { ".exe", ".lnk", ".ico", ".cur", ".ani", ".url" };
        private static readonly ConcurrentDictionary<string, (BitmapSource, BitmapSource)> ext_icon = new ConcurrentDictionary<string, (BitmapSource, BitmapSource)>(StringComparer.OrdinalIgnoreCase);

        // Stock icons: a stack of items for a virtual folder, the error mark for a missing item.
        public static (BitmapSource, BitmapSource) VirtualFolderIcon { get; } = GetStockIcon(SIID_STACK);
        public static (BitmapSource, BitmapSource) InvalidIcon { get; } = GetStockIcon(SIID_ERROR);

        public static (BitmapSource, BitmapSource) GetFolderIcon(string path)
        {
            return GetFileInfoIcon(path, 0, 0);
        }

        public static (BitmapSource, BitmapSource) GetFileIcon(string path, string ext)
        {
            if (string.IsNullOrEmpty(ext) || Array.IndexOf(own_icon_ext, ext.ToLowerInvariant()) >= 0)
            {
                return GetFileInfoIcon(path, 0, 0);
            }
            return ext_icon.GetOrAdd(ext, x => GetFileInfoIcon(x, FILE_ATTRIBUTE_NORMAL, SHGFI_USEFILEATTRIBUTES));
        }

        public static (BitmapSource, BitmapSource) GetSpecialFolderIcon(int csidl)
        {
            var pidl = Win32API.SHGetSpecialFolderLocation(IntPtr.Zero, (CSIDL)csidl);
            try
            {
                var info = new SHFILEINFO();
                Win32API.SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | SHGFI_ICON | SHGFI_LARGEICON);
                var large = ToBitmap(info.hIcon);
                info = new SHFILEINFO();
                Win32API.SHGetFileInfo(pidl, 0, ref info, (uint)Marshal.SizeOf(info), SHGFI_PIDL | SHGFI_ICON | SHGFI_SMALLICON);
                return (large, ToBitmap(info.hIcon));
            }
            finally
            {
                Marshal.FreeCoTaskMem(pidl);
            }
        }

        private static (BitmapSource, BitmapSource) GetFileInfoIcon(string path, uint attributes, uint flags)
        {
            var info = new SHFILEINFO();
            Win32API.SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(info), flags | SHGFI_ICON | SHGFI_LARGEICON);
            var large = ToBitmap(info.hIcon);
            info = new SHFILEINFO();
            Win32API.SHGetFileInfo(path, attributes, ref info, (uint)Marshal.SizeOf(info), flags | SHGFI_ICON | SHGFI_SMALLICON);
            return (large, ToBitmap(info.hIcon));
        }

        private static (BitmapSource, BitmapSource) GetStockIcon(uint siid)
        {
            var info = new SHSTOCKICONINFO();
            info.cbSize = (uint)Marshal.SizeOf(info);
            Win32API.SHGetStockIconInfo(siid, SHGSI_ICON | SHGSI_LARGEICON, ref info);
            var large = ToBitmap(info.hIcon);
            Win32API.SHGetStockIconInfo(siid, SHGSI_ICON | SHGSI_SMALLICON, ref info);
            return (large, ToBitmap(info.hIcon));
        }

        /// <summary>
        /// Copies the icon into a frozen bitmap and destroys the icon.
        /// </summary>
        private static BitmapSource ToBitmap(IntPtr icon)
        {
            if (icon == IntPtr.Zero)
            {
                return null;
            }
            try
            {
                var bitmap = Imaging.CreateBitmapSourceFromHIcon(icon, Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                bitmap.Freeze();
                return bitmap;
            }
            finally
            {
                Win32API.DestroyIcon(icon);
            }
        }
    }
}
