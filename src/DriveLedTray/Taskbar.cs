/*
 * Queries the shell for the taskbar's screen rectangle and edge.
 */
using MelsaRa.Shared.Lib.Native;
using Microsoft.Win32;
using System.Runtime.InteropServices;

namespace DriveLedTray
{
    public class Taskbar
    {
        public static NativeMethods.APPBARDATA GetTaskbarPos()
        {
            NativeMethods.APPBARDATA data = new();
            // cbSize must hold the struct's size before the call, and the shell fills the rest of
            // the same struct.
            data.cbSize = (uint)Marshal.SizeOf(data);
            data.hWnd = NativeMethods.FindWindow("Shell_TrayWnd", null);

            NativeMethods.SHAppBarMessage(NativeMethods.ABM_GETTASKBARPOS, ref data);
            return data;
        }
    }
}
