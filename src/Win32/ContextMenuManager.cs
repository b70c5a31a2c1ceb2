/*
 * Drives the Windows shell's context menu and file operations for sets of shell items. The menu
 * and verb paths turn the items into ID lists, wrap those in a shell item array and bind an
 * IContextMenu. They then either show the menu or invoke a named verb directly. The remaining
 * methods queue work on an IFileOperation object and run it in one PerformOperations call. Every
 * method swallows exceptions and releases what it acquired in finally blocks.
 */
using Common;
using System;
using System.Linq;
using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Interop;

namespace Win32
{
    internal static class ContextMenuManager
    {
        /// <summary>
        /// Shows the shell menu for the items at the cursor and returns a MenuResult for the app's
        /// own entries. Any other choice is carried out by the shell handler, and None is returned,
        /// as it is on cancel or failure.
        /// </summary>
        public static MenuResult ExecContextMenu(
                bool extend,
                bool is_single_folder,
                params IShellItem2[] item_list)
        {
            var menu = IntPtr.Zero;
            PIDLIST_ABSOLUTE[] pidlList = null;
            IShellItemArray items = null;
            IContextMenu context_menu = null;
            try
            {
                // SHGetIDListFromObject allocates each ID list with the COM task allocator, which
                // is why finally frees them with FreeCoTaskMem.
                pidlList = item_list.Select(x => Win32API.SHGetIDListFromObject(x)).ToArray();
                items = Win32API.SHCreateShellItemArrayFromIDLists(pidlList.Length, pidlList);

                context_menu = items.BindToHandler(IntPtr.Zero, ref Guids.BHID_SFUIObject, ref Guids.IID_IContextMenu) as IContextMenu;
                var source = PresentationSource.FromVisual(Application.Current.MainWindow) as HwndSource;

                menu = Win32API.CreatePopupMenu();
                // Shell commands get IDs 1 through 0x7FFF, so a returned ID minus one is the
                // handler's own command offset; extend adds the extended verbs.
                context_menu.QueryContextMenu(menu, 0, 1, 0x7FFF, extend ? (CMF.EXPLORE | CMF.EXTENDEDVERBS) : CMF.EXPLORE);
                // For a single folder, three app entries and a separator are inserted before the
                // menu's last item. E.g. with 10 items the entries land at positions 9, 10 and 11,
                // the separator at 12, and the former last item moves to 13.
                if (is_single_folder)
                {
                    int count = Win32API.GetMenuItemCount(menu);
                    if (0 < count)
                    {
                        MENUITEMINFO info = default(MENUITEMINFO);
                        info.cbSize = (uint)Marshal.SizeOf(info);
                        info.fMask = MIIM.STRING | MIIM.ID;
                        // IDs 42753 to 42755 lie above the 0x7FFF limit given to the shell, so
                        // they cannot clash with its commands.
                        info.wID = 42753;
                        info.dwTypeData = "名前の変更";
                        Win32API.InsertMenuItem(menu, (uint)count - 1, true, ref info);
                        info.fMask = MIIM.STRING | MIIM.ID;
                        info.wID = 42754;
                        info.dwTypeData = "新規作成";
                        Win32API.InsertMenuItem(menu, (uint)count, true, ref info);
                        info.fMask = MIIM.STRING | MIIM.ID;
                        info.wID = 42755;
                        info.dwTypeData = "新しいタブで開く";
                        Win32API.InsertMenuItem(menu, (uint)count + 1, true, ref info);
                        info.fMask = MIIM.FTYPE;
                        info.fType = MFT.SEPARATOR;
                        Win32API.InsertMenuItem(menu, (uint)count + 2, true, ref info);
                    }
                }

                // With RETURNCMD the call returns the chosen ID instead of posting a message, and
                // 0 when the menu is dismissed.
                var result = Win32API.TrackPopupMenuEx(
                    menu,
                    TPM.LEFTALIGN | TPM.LEFTBUTTON | TPM.RETURNCMD,
                    System.Windows.Forms.Cursor.Position.X,
                    System.Windows.Forms.Cursor.Position.Y,
                    source.Handle,
                    IntPtr.Zero);

                if (0 < result)
                {
                    if (result == 42753)
                    {
                        return MenuResult.RenameFolder;
                    }
                    if (result == 42754)
                    {
                        return MenuResult.CreateFolder;
                    }
                    if (result == 42755)
                    {
                        return MenuResult.NewTab;
                    }
                    // IDs 76 and 77 are reported to the caller as CopyAsPath instead of being
                    // invoked.
                    if (result == 76 ||
                        result == 77)
                    {
                        return MenuResult.CopyAsPath;
                    }

                    CMINVOKECOMMANDINFOEX info = new CMINVOKECOMMANDINFOEX();
                    info.cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFOEX));
                    info.fMask = CMIC.UNICODE;
                    info.nShow = SW.SHOWNORMAL;
                    // The offset from idCmdFirst is passed as an integer-valued pointer, a form
                    // handlers accept in place of a verb string; e.g. ID 5 invokes offset 4.
                    info.lpVerb = (IntPtr)(result - 1);
                    info.lpVerbW = (IntPtr)(result - 1);
                    context_menu.InvokeCommand(ref info);
                }
            }
            catch
            {
            }
            finally
            {
                // Runs on every exit, including the early returns for the app's own entries, so
                // the ID lists, COM objects and menu are released on those paths too.
                if (pidlList != null)
                {
                    foreach (var pidl in pidlList)
                    {
                        Marshal.FreeCoTaskMem(pidl.Ptr);
                    }
                }
                Function.SafeRelease(ref context_menu);
                Function.SafeRelease(ref items);
                if (menu != IntPtr.Zero)
                {
                    Win32API.DestroyMenu(menu);
                }
            }
            return MenuResult.None;
        }

        /// <summary>
        /// Runs the named shell verb on the items without showing a menu; errors are swallowed.
        /// </summary>
        public static void ExecMenuOperation(string command, params IShellItem2[] item_list)
        {
            PIDLIST_ABSOLUTE[] pidlList = null;
            IShellItemArray items = null;
            IContextMenu context_menu = null;
            CMINVOKECOMMANDINFOEX info = new CMINVOKECOMMANDINFOEX();
            try
            {
                pidlList = item_list.Select(x => Win32API.SHGetIDListFromObject(x)).ToArray();
                items = Win32API.SHCreateShellItemArrayFromIDLists(pidlList.Length, pidlList);
                context_menu = items.BindToHandler(IntPtr.Zero, ref Guids.BHID_SFUIObject, ref Guids.IID_IContextMenu) as IContextMenu;

                info.cbSize = Marshal.SizeOf(typeof(CMINVOKECOMMANDINFOEX));
                info.fMask = CMIC.UNICODE;
                info.nShow = SW.SHOWNORMAL;
                // CMIC.UNICODE makes the handler read lpVerbW, but both fields are filled with the
                // same verb, as ANSI and UTF-16 copies in unmanaged memory.
                info.lpVerb = Marshal.StringToHGlobalAnsi(command);
                info.lpVerbW = Marshal.StringToHGlobalUni(command);
                context_menu.InvokeCommand(ref info);
            }
            catch
            {
            }
            finally
            {
                if (pidlList != null)
                {
                    foreach (var pidl in pidlList)
                    {
                        Marshal.FreeCoTaskMem(pidl.Ptr);
                    }
                }
                Function.SafeRelease(ref items);
                Function.SafeRelease(ref context_menu);
                // Both verb copies are freed too; a pointer never set is zero, which is ignored.
                Marshal.FreeHGlobal(info.lpVerb);
                Marshal.FreeHGlobal(info.lpVerbW);
            }
        }

        /// <summary>
        /// Queues one delete per target on a single IFileOperation and carries them out together in
        /// PerformOperations; nothing happens if the object cannot be created.
        /// </summary>
        public static void ExecDelete(params IShellItem2[] targets)
        {
            IFileOperation fo = null;
            try
            {
                fo = Activator.CreateInstance(Type.GetTypeFromCLSID(Guids.CLSID_FileOperation)) as IFileOperation;
                if (fo == null)
                {
                    return;
                }

                foreach (var target in targets)
                {
                    fo.DeleteItem(target, null);
                }
                fo.PerformOperations();
            }
            catch
            {
            }
            finally
            {
                Function.SafeRelease(ref fo);
            }
        }

        /// <summary>
        /// Returns true only when PerformOperations completes without throwing and the operation
        /// reports that none were aborted. Any exception, or an IFileOperation that cannot be
        /// created, gives false.
        /// </summary>
        public static bool ExecRename(params (IShellItem2 target, string name)[] targets)
        {
            IFileOperation fo = null;
            try
            {
                fo = Activator.CreateInstance(Type.GetTypeFromCLSID(Guids.CLSID_FileOperation)) as IFileOperation;
                if (fo == null)
                {
                    return false;
                }

                foreach (var (target, name) in targets)
                {
                    fo.RenameItem(target, name, null);
                }
                fo.PerformOperations();
                return !fo.GetAnyOperationsAborted();
            }
            catch
            {
            }
            finally
            {
                Function.SafeRelease(ref fo);
            }
            return false;
        }

        /// <summary>
        /// Creates each named item under dst, as a folder when folder is true or with no attributes
        /// otherwise, in one PerformOperations batch.
        /// </summary>
        public static void ExecNewItem(
            bool folder,
            IShellItem2 dst,
            params string[] targets)
        {
            IFileOperation fo = null;
            try
            {
                fo = Activator.CreateInstance(Type.GetTypeFromCLSID(Guids.CLSID_FileOperation)) as IFileOperation;
                if (fo == null)
                {
                    return;
                }

                if (folder)
                {
                    foreach (var target in targets)
                    {
                        fo.NewItem(dst, (uint)System.IO.FileAttributes.Directory, target, null, null);
                    }
                }
                else
                {
                    foreach (var target in targets)
                    {
                        fo.NewItem(dst, 0, target, null, null);
                    }
                }
                fo.PerformOperations();
            }
            catch
            {
            }
            finally
            {
                Function.SafeRelease(ref fo);
            }
        }
    }
}
