/*
 * Shows the agent's state as two stacked lines of text. They sit in a fixed, always-on-top tool
 * window without a taskbar button, placed at the bottom right of the primary screen's working
 * area. Callers change the lines through StatusText and SubStatusText.
 */
using System.Drawing;
using System.Windows.Forms;

namespace DriveLedTray
{
    /// <summary>
    /// The status window: what the agent does, and how far it got.
    /// </summary>
    public class TrayStatus : Form
    {
        private readonly Label statusLabel = new Label { Dock = DockStyle.Top, Height = 28, TextAlign = ContentAlignment.MiddleLeft };
        private readonly Label subStatusLabel = new Label { Dock = DockStyle.Top, Height = 24, TextAlign = ContentAlignment.MiddleLeft };

        public TrayStatus()
        {
            Text = Properties.Resources.TrayIconText_Defrag;
            FormBorderStyle = FormBorderStyle.FixedToolWindow;
            ShowInTaskbar = false;
            TopMost = true;
            Padding = new Padding(8);
            // 68 = 8 + 28 + 24 + 8: the two label heights plus the top and bottom padding.
            ClientSize = new Size(300, 68);
            statusLabel.Font = new Font(Font, FontStyle.Bold);
            // Docking lays out the last-added control first, so statusLabel ends on top with
            // subStatusLabel below it. Swapping the two Add calls swaps the rows.
            Controls.Add(subStatusLabel);
            Controls.Add(statusLabel);
            StartPosition = FormStartPosition.Manual;
            Rectangle area = Screen.PrimaryScreen.WorkingArea;
            Location = new Point(area.Right - Width, area.Bottom - Height);
        }

        public string StatusText
        {
            get => statusLabel.Text;
            set => statusLabel.Text = value;
        }

        public string SubStatusText
        {
            get => subStatusLabel.Text;
            set => subStatusLabel.Text = value;
        }
    }
}
