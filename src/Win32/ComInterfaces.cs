using System;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;

namespace Win32
{
    /// <summary>
    /// IShellItem2, declared with the five IShellItem methods first so the vtable matches. Being a
    /// COM import, its ref Guid arguments may be passed without ref.
    /// </summary>
    [ComImport]
    [Guid("7e9fb0d3-919f-4307-ab2e-9b1860310c93")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItem2
    {
        // IShellItem
        [return: MarshalAs(UnmanagedType.Interface)]
        object BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid);
        IShellItem2 GetParent();
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetDisplayName(SIGDN sigdnName);
        /// <summary>
        /// Only the bits in the mask are reported; S_FALSE (not all of them set) is no error.
        /// </summary>
        SFGAOF GetAttributes(SFGAOF sfgaoMask);
        /// <summary>
        /// Zero when both are the same item.
        /// </summary>
        int Compare(IShellItem2 psi, uint hint);

        // IShellItem2
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyStore(uint flags, ref Guid riid);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyStoreWithCreateObject(uint flags, [MarshalAs(UnmanagedType.IUnknown)] object punkCreateObject, ref Guid riid);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyStoreForKeys([In, MarshalAs(UnmanagedType.LPArray, SizeParamIndex = 1)] PKEY[] rgKeys, uint cKeys, uint flags, ref Guid riid);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyDescriptionList(ref PKEY keyType, ref Guid riid);
        void Update(IBindCtx pbc);
        /// <summary>
        /// ppropvar points to a PROPVARIANT the caller allocated and clears.
        /// </summary>
        void GetProperty(ref PKEY key, IntPtr ppropvar);
        Guid GetCLSID(ref PKEY key);
        FILETIME GetFileTime(ref PKEY key);
        int GetInt32(ref PKEY key);
        [return: MarshalAs(UnmanagedType.LPWStr)]
        string GetString(ref PKEY key);
        uint GetUInt32(ref PKEY key);
        ulong GetUInt64(ref PKEY key);
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetBool(ref PKEY key);
    }

    [ComImport]
    [Guid("B63EA76D-1F85-456F-A19C-48159EFA858B")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IShellItemArray
    {
        [return: MarshalAs(UnmanagedType.Interface)]
        object BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyStore(uint flags, ref Guid riid);
        [return: MarshalAs(UnmanagedType.Interface)]
        object GetPropertyDescriptionList(ref PKEY keyType, ref Guid riid);
        SFGAOF GetAttributes(uint attribFlags, SFGAOF sfgaoMask);
        uint GetCount();
        IShellItem2 GetItemAt(uint dwIndex);
        IEnumShellItems EnumItems();
    }

    [ComImport]
    [Guid("70629033-e363-4a28-a567-0db78006e6d7")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IEnumShellItems
    {
        /// <summary>
        /// S_OK while an item comes back; S_FALSE at the end.
        /// </summary>
        [PreserveSig]
        int Next(uint celt, out IShellItem2 rgelt, ref uint pceltFetched);
        void Skip(uint celt);
        void Reset();
        IEnumShellItems Clone();
    }

    [ComImport]
    [Guid("000214e4-0000-0000-c000-000000000046")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IContextMenu
    {
        /// <summary>
        /// On success the code part of the result is the largest command offset used, plus one.
        /// </summary>
        [PreserveSig]
        int QueryContextMenu(IntPtr hmenu, uint indexMenu, uint idCmdFirst, uint idCmdLast, CMF uFlags);
        void InvokeCommand(ref CMINVOKECOMMANDINFOEX pici);
        [PreserveSig]
        int GetCommandString(UIntPtr idCmd, uint uType, IntPtr pReserved, IntPtr pszName, uint cchMax);
    }

    /// <summary>
    /// IFileOperation. Progress sinks, dialogs and property arrays are passed as raw interface
    /// pointers, the sinks of the item methods as objects (null for none).
    /// </summary>
    [ComImport]
    [Guid("947aab5f-0a5c-4c13-b4d6-4bf7836fc9f8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    public interface IFileOperation
    {
        uint Advise(IntPtr pfops);
        void Unadvise(uint dwCookie);
        void SetOperationFlags(FOF dwOperationFlags);
        void SetProgressMessage([MarshalAs(UnmanagedType.LPWStr)] string pszMessage);
        void SetProgressDialog(IntPtr popd);
        void SetProperties(IntPtr pproparray);
        void SetOwnerWindow(IntPtr hwndOwner);
        void ApplyPropertiesToItem(IShellItem2 psiItem);
        void ApplyPropertiesToItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
        void RenameItem(IShellItem2 psiItem, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, [MarshalAs(UnmanagedType.IUnknown)] object pfopsItem);
        void RenameItems([MarshalAs(UnmanagedType.IUnknown)] object pUnkItems, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName);
        void MoveItem(IShellItem2 psiItem, IShellItem2 psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszNewName, [MarshalAs(UnmanagedType.IUnknown)] object pfopsItem);
        void MoveItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem2 psiDestinationFolder);
        void CopyItem(IShellItem2 psiItem, IShellItem2 psiDestinationFolder, [MarshalAs(UnmanagedType.LPWStr)] string pszCopyName, [MarshalAs(UnmanagedType.IUnknown)] object pfopsItem);
        void CopyItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems, IShellItem2 psiDestinationFolder);
        void DeleteItem(IShellItem2 psiItem, [MarshalAs(UnmanagedType.IUnknown)] object pfopsItem);
        void DeleteItems([MarshalAs(UnmanagedType.IUnknown)] object punkItems);
        void NewItem(IShellItem2 psiDestinationFolder, uint dwFileAttributes, [MarshalAs(UnmanagedType.LPWStr)] string pszName, [MarshalAs(UnmanagedType.LPWStr)] string pszTemplateName, [MarshalAs(UnmanagedType.IUnknown)] object pfopsItem);
        void PerformOperations();
        [return: MarshalAs(UnmanagedType.Bool)]
        bool GetAnyOperationsAborted();
    }
}
