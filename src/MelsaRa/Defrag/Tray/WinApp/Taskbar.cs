/*
 * Finds the shell taskbar window and asks the shell, via ABM_GETTASKBARPOS, to fill an APPBARDATA
 * with its position, with cbSize preset to the marshalled struct size.
 */
using System.Runtime.InteropServices;
using MelsaRa.Shared.Lib.Native;

namespace MelsaRa.Defrag.Tray.WinApp;

public class Taskbar
{
    public static NativeMethods.APPBARDATA GetTaskbarPos()
    {
        NativeMethods.APPBARDATA pAppBar = new();
        pAppBar.cbSize = (uint)Marshal.SizeOf(pAppBar);
        pAppBar.hWnd = NativeMethods.FindWindow("Shell_TrayWnd", null);
        NativeMethods.SHAppBarMessage(NativeMethods.ABM_GETTASKBARPOS, ref pAppBar);
        return pAppBar;
    }
}
