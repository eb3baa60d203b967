/*
 * Hidden native window that turns close and session-end messages into one posted application
 * message. When that message comes back through the message loop, the window invokes the shutdown
 * callback. The callback therefore runs outside the session-end handlers, and at most once per
 * instance, because only the first request posts.
 */
using System.Windows.Forms;
using MelsaRa.Shared.Lib.Native;

namespace MelsaRa.Defrag.Tray.WinApp;

internal sealed class SetupShutdownListener : NativeWindow, IDisposable
{
    private const int WM_CLOSE = 0x0010;
    private const int WM_QUERYENDSESSION = 0x0011;
    private const int WM_ENDSESSION = 0x0016;
    /// <summary>
    /// Falls within the WM_APP range, so it cannot collide with system messages.
    /// </summary>
    private const int WM_APP_SHUTDOWN = 0x8001;

    private readonly Action _shutdown;
    private bool _shutdownRequested;

    public SetupShutdownListener(Action shutdown)
    {
        _shutdown = shutdown;
        CreateHandle(new CreateParams());
    }

    protected override void WndProc(ref Message m)
    {
        switch (m.Msg)
        {
            case WM_CLOSE:
                RequestShutdown();
                m.Result = IntPtr.Zero;
                break;
            case WM_QUERYENDSESSION:
                RequestShutdown();
                // Returning nonzero lets the session end go ahead.
                m.Result = new IntPtr(1);
                break;
            case WM_ENDSESSION:
                RequestShutdown();
                m.Result = IntPtr.Zero;
                break;
            case WM_APP_SHUTDOWN:
                m.Result = IntPtr.Zero;
                _shutdown();
                break;
            default:
                base.WndProc(ref m);
                break;
        }
    }

    private void RequestShutdown()
    {
        if (_shutdownRequested)
        {
            return;
        }

        _shutdownRequested = true;
        NativeMethods.PostMessage(Handle, WM_APP_SHUTDOWN, IntPtr.Zero, IntPtr.Zero);
    }

    /// <summary>
    /// The handle is destroyed only if one exists, so calling Dispose twice is harmless.
    /// </summary>
    public void Dispose()
    {
        if (Handle != IntPtr.Zero)
        {
            DestroyHandle();
        }
    }
}
