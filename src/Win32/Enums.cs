using System;

namespace Win32
{
    /// <summary>
    /// Shell item attributes (SFGAO_*). CANMONIKER and STREAM share one bit in the SDK.
    /// </summary>
    [Flags]
    public enum SFGAOF : uint
    {
        LINK = 0x00010000,
        READONLY = 0x00040000,
        HIDDEN = 0x00080000,
        CANMONIKER = 0x00400000,
        STREAM = 0x00400000,
        FOLDER = 0x20000000,
        FILESYSTEM = 0x40000000,
    }

    public enum SIGDN : uint
    {
        PARENTRELATIVEPARSING = 0x80018001,
        DESKTOPABSOLUTEPARSING = 0x80028000,
        PARENTRELATIVEEDITING = 0x80031001,
    }

    [Flags]
    public enum SEM : uint
    {
        FAILCRITICALERRORS = 0x0001,
    }

    public enum HResult : int
    {
        S_OK = 0,
    }

    /// <summary>
    /// The same values as System.IO.NotifyFilters, so one converts to the other by a cast.
    /// </summary>
    [Flags]
    public enum FILE_NOTIFY_CHANGE : uint
    {
        FILE_NAME = 0x00000001,
        DIR_NAME = 0x00000002,
        SIZE = 0x00000008,
        LAST_WRITE = 0x00000010,
    }

    [Flags]
    public enum CMF : uint
    {
        EXPLORE = 0x00000004,
        EXTENDEDVERBS = 0x00000100,
    }

    [Flags]
    public enum MIIM : uint
    {
        ID = 0x00000002,
        STRING = 0x00000040,
        FTYPE = 0x00000100,
    }

    [Flags]
    public enum MFT : uint
    {
        SEPARATOR = 0x00000800,
    }

    [Flags]
    public enum TPM : uint
    {
        LEFTALIGN = 0x0000,
        LEFTBUTTON = 0x0000,
        RETURNCMD = 0x0100,
    }

    [Flags]
    public enum CMIC : uint
    {
        UNICODE = 0x00004000,
    }

    public enum SW : int
    {
        SHOWNORMAL = 1,
    }

    [Flags]
    public enum SWP : uint
    {
        NOZORDER = 0x0004,
    }

    /// <summary>
    /// Operation flags for IFileOperation.SetOperationFlags; KEEPNEWERFILE is FOFX_KEEPNEWERFILE.
    /// </summary>
    [Flags]
    public enum FOF : uint
    {
        NOCONFIRMATION = 0x0010,
        ALLOWUNDO = 0x0040,
        NOCONFIRMMKDIR = 0x0200,
        KEEPNEWERFILE = 0x00400000,
    }

    [Flags]
    public enum SHCNRF : int
    {
        ShellLevel = 0x0002,
    }

    [Flags]
    public enum SHCNE : uint
    {
        MEDIAINSERTED = 0x00000020,
        MEDIAREMOVED = 0x00000040,
        DRIVEREMOVED = 0x00000080,
        DRIVEADD = 0x00000100,
        FREESPACE = 0x00040000,
    }

    /// <summary>
    /// CSIDL numbers of the special folders. UNAVAILABLE is no CSIDL: a folder without one, which
    /// gets the icon of its path.
    /// </summary>
    public enum CSIDL : int
    {
        UNAVAILABLE = -1,
        DESKTOP = 0x0000,
        MYDOCUMENTS = 0x0005,
        FAVORITES = 0x0006,
        RECENT = 0x0008,
        MYMUSIC = 0x000d,
        MYVIDEO = 0x000e,
        DRIVES = 0x0011,
        FONTS = 0x0014,
        APPDATA = 0x001a,
        LOCAL_APPDATA = 0x001c,
        COMMON_APPDATA = 0x0023,
        WINDOWS = 0x0024,
        SYSTEM = 0x0025,
        PROGRAM_FILES = 0x0026,
        MYPICTURES = 0x0027,
        PROFILE = 0x0028,
        SYSTEMX86 = 0x0029,
        PROGRAM_FILESX86 = 0x002a,
    }

    /// <summary>
    /// What ContextMenuManager.ExecContextMenu leaves to its caller. None: the shell ran the
    /// command, or nothing was chosen.
    /// </summary>
    public enum MenuResult
    {
        None,
        RenameFolder,
        CreateFolder,
        NewTab,
        CopyAsPath,
    }
}
