using System.Windows;

namespace MelsaRa.Defrag.Tray.WinApp;

/// <summary>
/// The WPF application of the tray: its start creates the tray, its exit disposes it.
/// </summary>
public partial class App : Application
{
    private TrayApplicationContext? _tray;

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _tray = new TrayApplicationContext();
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _tray?.Dispose();
        _tray = null;
        base.OnExit(e);
    }
}
