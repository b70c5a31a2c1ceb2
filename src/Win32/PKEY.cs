using System;

namespace Win32
{
    /// <summary>
    /// Field order must stay Guid then Int32. The layout matches the native PROPERTYKEY, so a PKEY
    /// can be handed to shell property calls as is.
    /// </summary>
    public struct PKEY
    {
        public Guid fmtid;
        public Int32 pid;
        /// <summary>
        /// Private, so the keys declared below are the only non-default instances.
        /// </summary>
        PKEY(Guid fmtid_, Int32 pid_) { fmtid = fmtid_; pid = pid_; }

        // Use with IShellItem2.GetString
        public static PKEY ItemTypeText = new PKEY(new Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 4);

        // Use with IShellItem2.GetFileTime
        public static PKEY DateModified = new PKEY(new Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 14);
        public static PKEY DateCreated = new PKEY(new Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 15);

        // For FOLDERS, this gives "bytes in folder", some of which may not visible in your explorer UI settings.
        // Use with IShellItem2.GetUInt64
        public static PKEY Size = new PKEY(new Guid("b725f130-47ef-101a-a5f1-02608c9eebac"), 12);

        // Unique 64bit identifier used by NTFS.
        public static PKEY ID = new PKEY(new Guid("a26f4afc-7346-4299-be47-eb1ae613139f"), 100);
    }
}
