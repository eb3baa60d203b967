/*
 * Shows a tray icon for one drive, with a read LED and a write LED driven by performance counters.
 * The constructor binds both counters to the drive letter and wires a background worker.
 * StartBlinking runs the worker's polling loop, which reports LED states back to the thread that
 * started it, and each report becomes a Blink call. Blink paints over a cached 16x16 bitmap that
 * DriveBitmap builds on first use, then DrawIcon turns that bitmap into the tray icon and builds
 * the context menu the first time it runs. Dispose stops the worker before it frees the counters,
 * pens, brushes and icons the drawing uses.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Threading;
using System.Windows.Forms;
using MelsaRa.Shared.Lib.Native;
using Resources = DriveLedTray.Properties.Resources;

namespace DriveLedTray
{
    public class DriveLED
    {
        /// <summary>
        /// Full-alpha colour for a lit read LED; the matching corner colour is a darker shade
        /// painted on the LED's four corner pixels.
        /// </summary>
        private static Color readColor = Color.FromArgb(255, 204, 105, 55);
        private static Color readCornerColor = Color.FromArgb(255, 154, 92, 61);
        private static Color writeColor = Color.FromArgb(255, 124, 204, 54);
        private static Color writeCornerColor = Color.FromArgb(255, 104, 154, 60);
        /// <summary>
        /// Both background colours are black, so an unlit LED matches the black icon face.
        /// </summary>
        private static Color bgColor = Color.Black;
        private static Color bgCornerColor = Color.Black;
        private readonly string name;
        /// <summary>
        /// Sampled once per polling round, and any value above zero counts as activity. On a rate
        /// counter like this the first NextValue returns zero, so the first round shows idle.
        /// </summary>
        private PerformanceCounter? readPC = new("LogicalDisk", "% Disk Read Time");
        private PerformanceCounter? writePC = new("LogicalDisk", "% Disk Write Time");
        public NotifyIcon? notifyIcon = new();
        private BackgroundWorker? blinkWorker = new();
        /// <summary>
        /// Icon currently shown in the tray; DrawIcon disposes the old one before it assigns a new
        /// one.
        /// </summary>
        private Icon currentIcon = null!;
        private ContextMenuStrip? contextMenu = null;

        // Pens and Brushes allocated once
        private readonly Pen cornerShadowPen = new(Color.FromArgb(255, 106, 106, 106), 1);
        /// <summary>
        /// The border colour is chosen once per instance: white on a dark taskbar, black otherwise.
        /// A later theme change does not recolour it.
        /// </summary>
        private readonly Pen driveTrayPen = new(IsDarkTaskbar() ? Color.White : Color.Black, 1);
        /// <summary>
        /// With a 1-pixel pen this outlines pixels 0 through 15, which is the outer edge of the
        /// 16x16 bitmap.
        /// </summary>
        private readonly Rectangle driveTrayRect = new(0, 0, 15, 15);
        /// <summary>
        /// The drive name is centred in the top ten rows, above the LED row.
        /// </summary>
        private readonly RectangleF driveNameRect = new(0, 0, 16, 10);
        private readonly StringFormat driveNameFormat = new(StringFormat.GenericTypographic) { Alignment = StringAlignment.Center };
        private readonly Font driveNameFont = new("Segoe UI", 7);
        private readonly Brush readBrush = new SolidBrush(readColor);
        private readonly Brush readCornerBrush = new SolidBrush(readCornerColor);
        private readonly Brush writeBrush = new SolidBrush(writeColor);
        private readonly Brush writeCornerBrush = new SolidBrush(writeCornerColor);
        private readonly Brush bgBrush = new SolidBrush(bgColor);
        private readonly Brush bgCornerBrush = new SolidBrush(bgCornerColor);
        /// <summary>
        /// The read LED covers x 2–6 and y 11–13. The write LED below covers x 9–13 on the same
        /// rows, which leaves a two-pixel gap between them.
        /// </summary>
        private readonly Rectangle readRectangle = new(2, 11, 5, 3);
        private readonly Rectangle writeRectangle = new(9, 11, 5, 3);
        /// <summary>
        /// Null until DriveBitmap first builds it, and null again after Dispose.
        /// </summary>
        private Bitmap? driveBitmap = null;

        /// <summary>
        /// Takes the letter without a colon. For example, "C" gives counter instance "C:" and menu
        /// target "C:\".
        /// </summary>
        public DriveLED(string _name)
        {
            name = _name;
            readPC!.InstanceName = _name + ":";
            writePC!.InstanceName = _name + ":";
            // Cancellation lets StopBlinking end the loop, and progress reports carry the LED
            // states back to the thread that started the worker.
            blinkWorker!.WorkerSupportsCancellation = true;
            blinkWorker.WorkerReportsProgress = true;
            blinkWorker.DoWork += new DoWorkEventHandler(BlinkWorker_DoWork);
            blinkWorker.ProgressChanged += new ProgressChangedEventHandler(BlinkWorker_ProgressChanged);
        }

        public void StartBlinking()
        {
            // A second call while the loop runs does nothing, because RunWorkerAsync throws on a
            // busy worker. After Dispose, the null worker also skips the call.
            if (blinkWorker?.IsBusy == false)
            {
                blinkWorker.RunWorkerAsync();
            }
        }

        public void StopBlinking()
        {
            if (blinkWorker?.IsBusy == true)
            {
                // CancelAsync only sets a flag. The loop checks it at the top of its next round,
                // which can be up to two seconds away because of its sleep.
                blinkWorker.CancelAsync();
                // wait for blinking worker stopping, but only for 2 seconds
                int waitLimitInMilliseconds = 2000;
                int intervalInMilliseconds = 0;
                // Polls in 100 ms steps and returns after 20 steps even if the worker is still
                // busy. ProgressChanged drops any report queued in the meantime, because the
                // cancellation flag is already set.
                while (blinkWorker.IsBusy && intervalInMilliseconds < waitLimitInMilliseconds)
                {
                    Thread.Sleep(100);
                    intervalInMilliseconds += 100;
                }
            }
        }

        public void DrawIcon(bool showDriveLED)
        {
            if (DriveBitmap is not null)
            {
                // GetHicon creates a new native handle that Icon.FromHandle does not own. The icon
                // is therefore copied into an owned Icon, and the raw handle is destroyed at the
                // end.
                IntPtr Hicon = DriveBitmap.GetHicon();
                Icon BmIcon = Icon.FromHandle(Hicon);
                // These resource strings are format strings whose {0} receives the drive root, for
                // example "C:\".
                string explorerMenuText = string.Format(Resources.Explore, name + @":\");
                string exitMenuText = string.Format(Resources.Exit, name + @":\");

                string text = string.Format(Resources.TrayIconText_DriveLED, name);

                if (notifyIcon is not null)
                {
                    // #529037: Do not modify tray tooltip in Windows 11 as it truncates
                    // ampersand and hides the remaining text
                    if (Environment.OSVersion.Version.Build < 22000)
                    {
                        notifyIcon.Text = text.Replace("&", "&&");
                    }
                    else
                    {
                        notifyIcon.Text = text;
                    }
                }

                // Freeing the previous icon first keeps each redraw from leaving a GDI icon
                // behind.
                if (currentIcon is not null)
                {
                    currentIcon.Dispose();
                }

                currentIcon = new Icon(BmIcon, BmIcon.Size);

                // Visibility is set on every call, so a Blink, which passes true, shows a hidden
                // icon again.
                notifyIcon!.Icon = currentIcon;
                notifyIcon.Visible = showDriveLED;
                // The menu is built once and reused on later calls, so its texts keep the values
                // from the first call.
                if (contextMenu is null)
                {
                    contextMenu = new ContextMenuStrip();
                    contextMenu.Items.Add(explorerMenuText, null, (object? e, EventArgs f) =>
                    {
                        using Process proc = new();
                        // Shell execute opens the drive root with whatever handler the shell
                        // assigns. Disposing the Process afterwards does not close the launched
                        // window.
                        proc.StartInfo.FileName = name + @":\";
                        proc.StartInfo.UseShellExecute = true;
                        proc.Start();
                    });
                    // Ends the whole tray application context, not just this drive's icon.
                    contextMenu.Items.Add(exitMenuText, null, (object? e, EventArgs f) => Exit());
                    notifyIcon.ContextMenuStrip = contextMenu;
                }
                // Both temporaries can go once the owned copy exists.
                BmIcon.Dispose();
                NativeMethods.DestroyIcon(Hicon);
            }
        }

        private void Exit()
        {
            TrayApplicationContext.Current?.Exit();
        }

        #region drawing
        /// <summary>
        /// Runs on a thread-pool thread and reports each LED state; BlinkWorker_ProgressChanged draws
        /// it on the thread that started the worker. Any exception, including a counter for a drive
        /// that has gone, silently ends the loop.
        /// </summary>
        private void BlinkWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            try
            {
                // Each round reports two states, read then write, each as {active, read, write}.
                // The last two flags pick which LED Blink repaints, and the round then sleeps two
                // seconds.
                while (blinkWorker?.CancellationPending == false)
                {
                    if (readPC?.NextValue() > 0)
                    {
                        // For example, a read time of 12 gives {true, true, false}, which lights
                        // the read LED; a read time of 0 gives {false, true, false}, which blanks
                        // it.
                        blinkWorker?.ReportProgress(0, new bool[] { true, true, false });
                    }
                    else
                    {
                        blinkWorker?.ReportProgress(0, new bool[] { false, true, false });
                    }
                    if (writePC?.NextValue() > 0)
                    {
                        blinkWorker?.ReportProgress(0, new bool[] { true, false, true });
                    }
                    else
                    {
                        blinkWorker?.ReportProgress(0, new bool[] { false, false, true });
                    }
                    // This sleep also sets how long StopBlinking may have to wait for
                    // cancellation.
                    Thread.Sleep(2000);
                }
            }
            catch
            { //do nothing 
            }
        }

        /// <summary>
        /// Draws a reported LED state, unless the blinking was stopped or the LED disposed since.
        /// </summary>
        private void BlinkWorker_ProgressChanged(object? sender, ProgressChangedEventArgs e)
        {
            if (blinkWorker?.CancellationPending == false && e.UserState is bool[] state)
            {
                Blink(state[0], state[1], state[2]);
            }
        }

        public void Dispose()
        {
            // The worker stops first. If it outlives the two-second wait, later reports are still
            // skipped, first because cancellation is pending and then because the worker field is
            // null.
            StopBlinking();

            currentIcon?.Dispose();
            currentIcon = null!;

            driveBitmap?.Dispose();
            driveBitmap = null;

            // With the counters null, the loop's reads yield null, and null > 0 is false, so any
            // late round reports idle instead of touching a disposed counter.
            readPC?.Dispose();
            readPC = null;
            writePC?.Dispose();
            writePC = null;

            cornerShadowPen.Dispose();
            driveTrayPen.Dispose();

            driveNameFormat.Dispose();
            driveNameFont.Dispose();

            readBrush.Dispose();
            readCornerBrush.Dispose();
            writeBrush.Dispose();
            writeCornerBrush.Dispose();
            bgBrush.Dispose();
            bgCornerBrush.Dispose();

            contextMenu?.Dispose();
            contextMenu = null;

            notifyIcon?.Dispose();
            notifyIcon = null;

            blinkWorker?.Dispose();
            blinkWorker = null;
        }

        /// <summary>
        /// Builds the base bitmap on first access. Blink only paints an existing bitmap, so no LED
        /// appears until this property has been read, for example by DrawIcon.
        /// </summary>
        public Bitmap? DriveBitmap
        {
            get
            {
                if (driveBitmap is null)
                {
                    RefreshBitmap();
                }
                return driveBitmap;
            }
        }

        private void DrawCornerShadow(Graphics g)
        {
            // Grey two-pixel diagonals, such as (0,0)–(1,1), cut across each corner of the border.
            g.DrawLine(cornerShadowPen, 0, 0, 1, 1);
            g.DrawLine(cornerShadowPen, 0, 15, 1, 14);
            g.DrawLine(cornerShadowPen, 15, 0, 14, 1);
            g.DrawLine(cornerShadowPen, 15, 15, 14, 14);
        }

        private void RefreshBitmap()
        {
            // Only reached while the field is null, so no earlier bitmap is replaced here.
            driveBitmap = new Bitmap(16, 16);

            using (Graphics g = Graphics.FromImage(driveBitmap))
            {
                g.SmoothingMode = SmoothingMode.None;
                g.InterpolationMode = InterpolationMode.HighQualityBicubic;
                // The fill covers pixels 0–14, and the border drawn next covers the outer row and
                // column.
                g.FillRectangle(Brushes.Black, 0, 0, 15, 15);
                g.DrawString(name, driveNameFont, Brushes.White, driveNameRect, driveNameFormat);
                g.DrawRectangle(driveTrayPen, driveTrayRect);
                DrawCornerShadow(g);
                g.Flush();
            }
        }

        private void DrawReadCorner(Graphics g, Brush brush)
        {
            // The four corner pixels of the read rectangle: x 2 and 6, y 11 and 13.
            g.FillRectangle(brush, 2, 11, 1, 1);
            g.FillRectangle(brush, 2, 13, 1, 1);
            g.FillRectangle(brush, 6, 11, 1, 1);
            g.FillRectangle(brush, 6, 13, 1, 1);
        }

        private void DrawWriteCorner(Graphics g, Brush brush)
        {
            // The four corner pixels of the write rectangle: x 9 and 13, y 11 and 13.
            g.FillRectangle(brush, 9, 11, 1, 1);
            g.FillRectangle(brush, 9, 13, 1, 1);
            g.FillRectangle(brush, 13, 11, 1, 1);
            g.FillRectangle(brush, 13, 13, 1, 1);
        }

        private void DrawRead(Graphics g, bool active)
        {
            // When inactive, both the fill and the corners take the background colour, which
            // erases the LED.
            g.FillRectangle(active ? readBrush : bgBrush, readRectangle);
            DrawReadCorner(g, active ? readCornerBrush : bgCornerBrush);
        }

        private void DrawWrite(Graphics g, bool active)
        {
            g.FillRectangle(active ? writeBrush : bgBrush, writeRectangle);
            DrawWriteCorner(g, active ? writeCornerBrush : bgCornerBrush);
        }

        /// <summary>
        /// active chooses lit or unlit, and read and write choose which LED is repainted. One
        /// report therefore changes a single LED, and the other keeps its last state until its own
        /// report arrives.
        /// </summary>
        private void Blink(bool active, bool read, bool write)
        {
            if (driveBitmap is not null)
            {
                using (Graphics g = Graphics.FromImage(driveBitmap))
                {
                    if (read)
                    {
                        DrawRead(g, active);
                    }
                    if (write)
                    {
                        DrawWrite(g, active);
                    }
                    g.Flush();
                }
                // Pushes the repainted bitmap to the tray and forces the icon visible.
                DrawIcon(true);
            }
        }

        /// <summary>
        /// Reports a dark taskbar when the system background colour equals its dark-theme variant
        /// in the user's current immersive colour set.
        /// </summary>
        private static bool IsDarkTaskbar()
        {
            string strSysBackground = "ImmersiveSystemBackground";
            string strSysBackgroundDarkTheme = "ImmersiveSystemBackgroundDarkTheme";

            // Unmanaged strings passed by pointer to the native lookups; both are freed after the
            // color queries.
            IntPtr pStrSysBackground = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(strSysBackground);
            IntPtr pStrDark = System.Runtime.InteropServices.Marshal.StringToHGlobalUni(strSysBackgroundDarkTheme);

            uint colorSet = NativeMethods.GetImmersiveUserColorSetPreference(false, false);
            uint backgroundColorType = NativeMethods.GetImmersiveColorTypeFromName(pStrSysBackground);
            uint darkColorType = NativeMethods.GetImmersiveColorTypeFromName(pStrDark);

            uint backgroundColor = NativeMethods.GetImmersiveColorFromColorSetEx(colorSet, backgroundColorType, false, 0);
            uint darkColor = NativeMethods.GetImmersiveColorFromColorSetEx(colorSet, darkColorType, false, 0);

            System.Runtime.InteropServices.Marshal.FreeHGlobal(pStrSysBackground);
            System.Runtime.InteropServices.Marshal.FreeHGlobal(pStrDark);

            // The raw colour values are compared exactly, so any difference counts as a light
            // taskbar.
            return backgroundColor == darkColor;
        }
        #endregion drawing
    }
}
