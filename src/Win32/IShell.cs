/*
 * Exposes a get-only IShellItem2, Item, which only a constructor can assign.
 */
using System.Runtime.InteropServices.ComTypes;
using System.Windows;
using Win32;
using System.Windows.Interop;


namespace Win32
{
    public class IShell
    {
        public IShellItem2 Item { get; }

        public IShell()
        {
        }
    }

}
