using System.Drawing;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using System.Windows.Input;
using Forms = System.Windows.Forms;

namespace MelsaRa.Shared.Lib.UI.Support;

/// <summary>
/// An icon in the shell's notification area (through Windows Forms' NotifyIcon) for a WPF
/// program: its icon from a pack URI, commands for a left click and a double click, and a WPF
/// context menu on a right click.
/// </summary>
public sealed class NativeNotifyIcon : IDisposable
{
    private readonly Forms.NotifyIcon _icon = new();

    public NativeNotifyIcon(string iconUri, string tooltip)
    {
        UpdateIcon(iconUri);
        _icon.Text = tooltip;
        _icon.MouseClick += OnMouseClick;
        _icon.MouseDoubleClick += OnMouseDoubleClick;
    }

    public Visibility Visibility
    {
        get => _icon.Visible ? Visibility.Visible : Visibility.Collapsed;
        set => _icon.Visible = value == Visibility.Visible;
    }

    public ICommand? LeftClickCommand { get; set; }

    public ICommand? DoubleClickCommand { get; set; }

    public ContextMenu? ContextMenu { get; set; }

    /// <summary>
    /// Shows the icon of a pack URI such as "pack://application:,,,/Resources/name.ico".
    /// </summary>
    public void UpdateIcon(string iconUri)
    {
        using Stream stream = Application.GetResourceStream(new Uri(iconUri, UriKind.Absolute)).Stream;
        Icon? previous = _icon.Icon;
        _icon.Icon = new Icon(stream);
        previous?.Dispose();
    }

    private void OnMouseClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left)
        {
            LeftClickCommand?.Execute(null);
        }
        else if (e.Button == Forms.MouseButtons.Right && ContextMenu is not null)
        {
            ContextMenu.Placement = PlacementMode.MousePoint;
            ContextMenu.IsOpen = true;
        }
    }

    private void OnMouseDoubleClick(object? sender, Forms.MouseEventArgs e)
    {
        if (e.Button == Forms.MouseButtons.Left)
            DoubleClickCommand?.Execute(null);
    }

    public void Dispose()
    {
        _icon.Visible = false;
        _icon.Icon?.Dispose();
        _icon.Dispose();
    }
}
