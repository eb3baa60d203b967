using System.Windows;
using System.Windows.Media.Imaging;

namespace MelsaRa.Defrag.Tray.WinApp;

/// <summary>
/// The status window: the tray's state icon, what the agent does and how far it got, and a link
/// that opens the main application. It opens at the bottom right of the work area.
/// </summary>
public partial class TrayStatusWindow : Window
{
    public event EventHandler? OpenApplicationRequested;

    public TrayStatusWindow()
    {
        InitializeComponent();
        Title = Properties.Resources.TrayIconText_Defrag;
        OpenApplicationText.Text = Properties.Resources.StartDefrag;
        Loaded += (_, _) =>
        {
            Rect area = SystemParameters.WorkArea;
            Left = area.Right - ActualWidth;
            Top = area.Bottom - ActualHeight;
        };
    }

    public string StatusText
    {
        get => StatusBlock.Text;
        set => StatusBlock.Text = value;
    }

    public string SubStatusText
    {
        get => SubStatusBlock.Text;
        set => SubStatusBlock.Text = value;
    }

    public void SetStateIcon(Uri iconUri)
    {
        StateIcon.Source = BitmapFrame.Create(iconUri);
    }

    private void OpenApplication_Click(object sender, RoutedEventArgs e)
    {
        OpenApplicationRequested?.Invoke(this, EventArgs.Empty);
    }
}
