/*
 * Runs a tray icon whose context menu drives a background defragmentation service through a client
 * connection, with one activity icon per fixed drive. The constructor builds the drive icons, the
 * menu and the client, then connects. Running-info callbacks from the client are queued and
 * drained by a background worker, which sets the status window text and switches the Start submenu
 * against Pause and Stop. Two background watchers poll named system events and marshal showing or
 * hiding of the drive icons onto the menu's thread. After a connection loss a timer retries the
 * connection every five seconds, and Exit tears everything down before ending the message loop.
 */
using Microsoft.Win32;
using MelsaRa.Defrag.Client;
using MelsaRa.Shared.Lib.Defrag.Support;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Defrag.Lib.Logic;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Threading;
using System.Windows.Forms;

namespace DriveLedTray
{
    /// <summary>
    /// Derives from ApplicationContext so the message loop runs with no main form; the tray icon
    /// and its menu are the whole interface, and Exit ends the loop through Application.Exit.
    /// </summary>
    public class TrayApplicationContext : ApplicationContext
    {
        /// <summary>
        /// Set in the constructor, so it points at the most recently built instance.
        /// </summary>
        public static TrayApplicationContext Current;
        /// <summary>
        /// Keyed by the first character of the drive's root name, so "C:\" is stored under "C";
        /// only CreateDrives adds entries.
        /// </summary>
        private Dictionary<string, DriveLED> driveIcons = new Dictionary<string, DriveLED>();
        /// <summary>
        /// Manual-reset named events that another process can signal by name; each stays signalled
        /// until its watcher calls Reset after handling it.
        /// </summary>
        public EventWaitHandle HideEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "BRAVOTIA_HIDE");
        public EventWaitHandle ShowEvent = new EventWaitHandle(false, EventResetMode.ManualReset, "BRAVOTIA_SHOW");
        public BackgroundWorker showEventWatcher = null;
        public BackgroundWorker hideEventWatcher = null;
        public NotifyIcon notifyIcon = new NotifyIcon();
        /// <summary>
        /// Non-null only while reconnect attempts are scheduled; StartReconnectTimer checks it so a
        /// second loss report does not start a second timer.
        /// </summary>
        private System.Threading.Timer? _reconnectTimer = null;
        /// <summary>
        /// Used both as the first delay and as the period, so the first retry comes 5 s after the
        /// loss and later ones every 5 s.
        /// </summary>
        private const int ReconnectIntervalMs = 5000;
        /// <summary>
        /// Timer callbacks run on thread-pool threads and can overlap if Connect blocks longer than
        /// the period; this flag makes an overlapping tick return at once.
        /// </summary>
        private volatile bool _isReconnecting = false;

        private static MelsaRa.Defrag.Client.Client? _defragClient;
        /// <summary>
        /// Filled by OnNotifyRunningInfo on the client's callback thread and drained by
        /// runningInfoWorker, so callbacks return without touching the UI.
        /// </summary>
        private ConcurrentQueue<MelsaRa.Defrag.Client.Drive> runningInfoQueue = new ConcurrentQueue<MelsaRa.Defrag.Client.Drive>();
        private BackgroundWorker runningInfoWorker = new BackgroundWorker();
        private ToolStripMenuItem? startSubmenu = null;
        private ToolStripItem? pauseItem = null;
        private ToolStripItem? stopItem = null;
        private ToolStripItem? startSilentModeItem = null;
        private ToolStripItem? stopSilentModeItem = null;
        private ToolStripItem? startDriveLedItem = null;
        private ToolStripItem? stopDriveLedItem = null;
        /// <summary>
        /// Kept in a field so Exit can dispose the bold font made for the first menu item.
        /// </summary>
        private Font? startDefragFont = null;

        /// <summary>
        /// Holds the drives reported in running info. The Start, Pause and Stop menu actions loop
        /// over it, so they do nothing until the first report arrives.
        /// </summary>
        public List<DefragDrive> DefragDriveList = new List<DefragDrive>();
        /// <summary>
        /// Null while no status window is open; TrayStatus_FormClosed clears it when the current
        /// window closes.
        /// </summary>
        private TrayStatus? trayStatus = null;

        public TrayApplicationContext()
        {
            Current = this;
            // SystemEvents events are static, so Exit removes this handler again to drop the
            // reference.
            SystemEvents.SessionEnding += OnSessionEnding;

            showEventWatcher = new BackgroundWorker();
            showEventWatcher.WorkerSupportsCancellation = true;
            showEventWatcher.DoWork += new DoWorkEventHandler(ShowEventWatcher_DoWork);
            showEventWatcher.RunWorkerAsync();

            hideEventWatcher = new BackgroundWorker();
            hideEventWatcher.WorkerSupportsCancellation = true;
            hideEventWatcher.DoWork += new DoWorkEventHandler(HideEventWatcher_DoWork);
            hideEventWatcher.RunWorkerAsync();

            // Drive icons are created before the main tray icon is shown.
            CreateDrives();

            // Build 22000 is where Windows 11 starts. Below it every '&' in the tooltip is
            // doubled, the usual escape for a literal ampersand; from 22000 on the text is used as
            // is.
            if (Environment.OSVersion.Version.Build < 22000)
                notifyIcon.Text = Properties.Resources.TrayIconText_Defrag.Replace("&", "&&");
            else
                notifyIcon.Text = Properties.Resources.TrayIconText_Defrag;

            notifyIcon.Icon = Properties.Resources.pure;
            notifyIcon.Visible = true;

            notifyIcon.ContextMenuStrip = new ContextMenuStrip();
            // With its handle made here, the menu runs the event watchers' calls on this thread.
            _ = notifyIcon.ContextMenuStrip.Handle;
            // SystemFonts.MenuFont can be null, so the bold copy falls back to a generic
            // sans-serif font at 8.25 points.
            Font? baseFont = SystemFonts.MenuFont;
            startDefragFont = new Font(
                baseFont?.FontFamily ?? FontFamily.GenericSansSerif,
                baseFont?.Size ?? 8.25f,
                FontStyle.Bold,
                GraphicsUnit.Point);
            // The bold first entry starts the main program elevated through StartDefrag.
            ToolStripItem startItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.StartDefrag, null, (e, f) => StartDefrag());
            startItem.Font = startDefragFont;
            notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.ShowStatusWindow, null, (e, f) => ShowStatus());
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());

            // Each submenu entry sends one defrag action to every drive in DefragDriveList.
            startSubmenu = new ToolStripMenuItem(Properties.Resources.Start);
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_STEALTH, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_STEALTH));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SPACE, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_SPACE));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SOLID_Quick, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_SOLID_QUICK));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SOLID_Complete, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_SOLID));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Name, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Modified, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_MODIFIED));
            startSubmenu.DropDownItems.Add(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Access, null, (e, f) => StartDefragAction(DefragAction.ACTIONSTART_COMPLETE_DEFRAG_ACCESS));
            notifyIcon.ContextMenuStrip.Items.Add(startSubmenu);

            // Pause and Stop start out enabled; RunningInfoWorker_DoWork sets their state from the
            // first running info onward.
            pauseItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Pause, null, (e, f) => PauseDefragAction());
            stopItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Stop, null, (e, f) => StopDefragAction());
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            startDriveLedItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.ShowDriveActivity, null, (e, f) => ShowDriveLED());
            stopDriveLedItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.HideDriveActivity, null, (e, f) => HideDriveLED());
            // The stored setting decides which entry of the pair is offered, so only the opposite
            // of the current state is clickable. ShowDriveLED and HideDriveLED keep the pair in
            // step afterwards.
            if (Properties.Settings.Default.ShowDriveLED)
            {
                startDriveLedItem.Enabled = false;
                stopDriveLedItem.Enabled = true;
            }
            else
            {
                startDriveLedItem.Enabled = true;
                stopDriveLedItem.Enabled = false;
            }
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            // Both silent-mode entries stay enabled until OnNotifyInitializationCompleted or a
            // silent-mode switch changes them.
            startSilentModeItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.StartHibernationMode, null, (e, f) => StartSilentMode());
            stopSilentModeItem = notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.StopHibernationMode, null, (e, f) => ExitSilentMode());
            notifyIcon.ContextMenuStrip.Items.Add(new ToolStripSeparator());
            notifyIcon.ContextMenuStrip.Items.Add(Properties.Resources.Exit, null, (e, f) => Exit());
            TrayVisualStyle.Apply(notifyIcon.ContextMenuStrip);

            // The client gets this context plus only three handlers: initialization completed,
            // connection loss and running info. Every other notification slot is passed as null.
            _defragClient = new MelsaRa.Defrag.Client.Client(
                this,
                OnNotifyInitializationCompleted,
                OnNotifyConnectionLoss,
                null,   // OnNewDefragOptions
                null,   // OnNewJobList
                null,   // OnNewDriveList
                null,   // OnBitmapComplete
                null,   // OnBitmapUpdate
                null,   // OnPauseOn
                null,   // OnPauseOff
                null,   // OnStop
                null,   // OnStartAction
                null,   // OnSubActionFinalized
                OnNotifyRunningInfo,
                null,   // OnFileInfo
                null,   // OnFileStats
                null    // OnBlockInfo
            );
            // If the connection later drops, OnNotifyConnectionLoss starts the retry timer.
            _defragClient.Connect();

            runningInfoWorker.WorkerSupportsCancellation = true;
            runningInfoWorker.DoWork += new DoWorkEventHandler(RunningInfoWorker_DoWork);
            // An entry queued while the worker was finishing is taken by a new run.
            runningInfoWorker.RunWorkerCompleted += (e, f) => StartRunningInfoWorker();

            // Only a left click does anything in the handler; the context menu itself opens on a
            // right click because it is attached to the icon.
            notifyIcon.Click += new EventHandler(NotifyIcon_Click);
        }

        /// <summary>
        /// Sends the same action to each known drive index in turn. Nothing is sent while the list
        /// is empty or the client is null.
        /// </summary>
        private void StartDefragAction(DefragAction action)
        {
            foreach (DefragDrive d in DefragDriveList)
                _defragClient?.StartDefragAction(d.DriveIndex, action);
        }

        private void PauseDefragAction()
        {
            foreach (DefragDrive d in DefragDriveList)
                _defragClient?.PauseDefragAction(d.DriveIndex);
        }

        private void StopDefragAction()
        {
            foreach (DefragDrive d in DefragDriveList)
                _defragClient?.StopDefragAction(d.DriveIndex);
        }

        /// <summary>
        /// Click hands over a MouseEventArgs for mouse clicks; any other EventArgs is ignored.
        /// </summary>
        private void NotifyIcon_Click(object? sender, EventArgs e)
        {
            MouseEventArgs? me = e as MouseEventArgs;
            if (me == null) return;

            switch (me.Button)
            {
                case MouseButtons.Left:
                    {
                        // The scan stops at the first drive with recurring defragmentation
                        // enabled. With drives C (off) and D (on), autoMonitoring becomes true
                        // when D is reached.
                        bool autoMonitoring = false;
                        foreach (DefragDrive d in DefragDriveList)
                        {
                            if (d._srcDrive.msgDrive.bIsRecurringDefragmentationEnabled)
                            {
                                autoMonitoring = true;
                                break;
                            }
                        }

                        // With no product directory nothing is started.
                        string? productDir = SharedHelper.GetProductDirectory();
                        if (productDir != null)
                        {
                            string defragUIPath = Path.Combine(productDir, "caltator.exe");
                            // The program is started with a single argument, "Monitoring" or an
                            // empty string, as chosen above.
                            ProcessManager.StartProcess(defragUIPath, new ProcessManager.Parameters()
                            {
                                Args = new string[] { autoMonitoring ? "Monitoring" : "" }
                            });
                        }
                        break;
                    }

                case MouseButtons.Right:
                    break;
            }
        }

        /// <summary>
        /// Once the client has initialized, only the entry that starts silent mode is offered.
        /// </summary>
        private void OnNotifyInitializationCompleted(object? sender)
        {
            if (startSilentModeItem != null)
                startSilentModeItem.Enabled = true;

            if (stopSilentModeItem != null)
                stopSilentModeItem.Enabled = false;
        }

        private void OnNotifyConnectionLoss(object? sender)
        {
            StartReconnectTimer();
        }

        /// <summary>
        /// Does nothing while a timer already exists, so repeated loss reports share one retry
        /// schedule.
        /// </summary>
        private void StartReconnectTimer()
        {
            if (_reconnectTimer != null) return;
            _reconnectTimer = new System.Threading.Timer(ReconnectTimerCallback, null, ReconnectIntervalMs, ReconnectIntervalMs);
        }

        /// <summary>
        /// Dispose stops further ticks from being scheduled; a callback already running still
        /// finishes.
        /// </summary>
        private void StopReconnectTimer()
        {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        /// <summary>
        /// On each tick a disconnected client gets a Connect attempt, and the timer is stopped once
        /// IsConnected reports true; otherwise the next tick tries again 5 s later. With a null
        /// client or one that is already connected, the timer is simply stopped. Exceptions are
        /// swallowed, so a failed attempt leaves the timer running for the next try.
        /// </summary>
        private void ReconnectTimerCallback(object? state)
        {
            if (_isReconnecting) return;
            _isReconnecting = true;

            try
            {
                if (_defragClient != null && !_defragClient.IsConnected())
                {
                    _defragClient.Connect();

                    if (_defragClient.IsConnected())
                    {
                        StopReconnectTimer();
                    }
                }
                else
                {
                    StopReconnectTimer();
                }
            }
            catch (Exception)
            {
            }
            finally
            {
                // Cleared in finally, so a throwing Connect does not block every later tick.
                _isReconnecting = false;
            }
        }

        /// <summary>
        /// Starts this application's executable elevated with "StopSilentMode". Any ".dll" in the
        /// first command-line argument becomes ".exe" so the executable is what gets launched. On
        /// success the client reconnects and the menu offers starting silent mode again.
        /// </summary>
        private void ExitSilentMode()
        {
            if (ProcessManager.StartProcess(Environment.GetCommandLineArgs()[0].Replace(".dll", ".exe"),
                    new ProcessManager.Parameters() { Args = new string[] { "StopSilentMode" }, RunAsAdmin = true }) == null)
            {
                // The elevation prompt was declined: silent mode goes on and the menu stays.
                return;
            }

            _defragClient?.Connect();

            if (startSilentModeItem != null)
                startSilentModeItem.Enabled = true;
            if (stopSilentModeItem != null)
                stopSilentModeItem.Enabled = false;
        }

        /// <summary>
        /// The client disconnects before the elevated helper runs, so no connection stays open
        /// while silent mode starts. The menu entries flip only when the helper process was
        /// started.
        /// </summary>
        private void StartSilentMode()
        {
            _defragClient?.Disconnect();

            if (ProcessManager.StartProcess(Environment.GetCommandLineArgs()[0].Replace(".dll", ".exe"),
                    new ProcessManager.Parameters() { Args = new string[] { "StartSilentMode" }, RunAsAdmin = true }) == null)
            {
                // The elevation prompt was declined: no silent mode, so the client connects again.
                _defragClient?.Connect();
                return;
            }

            if (startSilentModeItem != null)
                startSilentModeItem.Enabled = false;
            if (stopSilentModeItem != null)
                stopSilentModeItem.Enabled = true;
        }

        /// <summary>
        /// A null, empty or whitespace substatus becomes an empty string, so a status set without
        /// one, such as Ready, clears the second line.
        /// </summary>
        private void SetTrayStatus(string status, string? substatus = null)
        {
            UpdateTrayStatus(statusWindow =>
            {
                statusWindow.StatusText = status;
                statusWindow.SubStatusText = string.IsNullOrWhiteSpace(substatus) ? string.Empty : substatus;
            });
        }

        /// <summary>
        /// The byte fills the resource format string using the current culture; a value of 42 is
        /// what appears there for a drive that is 42 percent done.
        /// </summary>
        private static string FormatProgressPercentage(byte percentDone)
        {
            return string.Format(System.Globalization.CultureInfo.CurrentCulture, Properties.Resources.ProgressPercentageFormat, percentDone);
        }

        /// <summary>
        /// The field is copied to a local first because the UI thread can set it to null when the
        /// window closes. Updates are dropped when there is no window, it is disposed, or it has no
        /// handle yet. Calls from other threads are posted with BeginInvoke, and IsDisposed is
        /// checked again when the post runs because the window can close in between. Any exception
        /// is swallowed and the update is lost.
        /// </summary>
        private void UpdateTrayStatus(Action<TrayStatus> update)
        {
            TrayStatus? statusWindow = trayStatus;
            if (statusWindow == null)
                return;

            try
            {
                if (statusWindow.IsDisposed || !statusWindow.IsHandleCreated)
                    return;

                if (statusWindow.InvokeRequired)
                {
                    statusWindow.BeginInvoke(new Action(() =>
                    {
                        if (!statusWindow.IsDisposed)
                            update(statusWindow);
                    }));
                    return;
                }

                update(statusWindow);
            }
            catch
            {
            }
        }

        /// <summary>
        /// Drains the queue until it is empty, and every entry overwrites the status text and the
        /// menu state. The last entry therefore wins: if C at 30 percent optimizing is followed by
        /// D idle, the window shows Ready and Start is enabled.
        /// </summary>
        private void RunningInfoWorker_DoWork(object? sender, DoWorkEventArgs e)
        {
            while (runningInfoQueue.Count > 0)
            {
                // This worker is the only consumer, so a failed TryDequeue just moves on to the
                // next check of the count.
                if (runningInfoQueue.TryDequeue(out MelsaRa.Defrag.Client.Drive drv))
                {
                    // Statuses that carry progress pass bPercentDone as the substatus. Idle,
                    // BackgroundOptimizing and both AO statuses pass none, which clears the second
                    // line. A status missing from this switch leaves the text unchanged but still
                    // goes through the menu logic below.
                    switch (drv.defragStatus)
                    {
                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Idle:
                            SetTrayStatus(Properties.Resources.Ready);
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Optimizing:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_OPTIMIZE, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Analysis:
                            SetTrayStatus(Properties.Resources.Analyze, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_BackgroundOptimizing:
                            {
                                SetTrayStatus(Properties.Resources.Background);
                            }
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_AOFastOptimizing:
                            SetTrayStatus(Properties.Resources.AutoOptimizeFast);
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_AODeepOptimizing:
                            SetTrayStatus(Properties.Resources.AutoDefragThorough);
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_OptimizeQuick:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_OPTIMIZE_Quick, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_OptimizeComplete:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_OPTIMIZE_Complete, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Consolidation:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SPACE, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_DefragName:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Name, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_DefragModified:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Modified, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_DefragAccess:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_COMPLETE_Access, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Stealth:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_STEALTH, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Solid_Phase1:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SOLID_Phase1, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Solid_Phase2:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SOLID_Phase2, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Solid_Quick:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.DefragMethod_SOLID_Quick, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_APP_ACTION:
                            SetTrayStatus(Properties.Resources.SelectiveOptimization, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_APP_ACTION_CHKDSK:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.Tools_CheckDisk, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_APP_ACTION_TRIM:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.Tools_SSDTRIM, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;

                        case MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_APP_ACTION_DC:
                            SetTrayStatus(MelsaRa.Defrag.Shared.Properties.Resources.Tools_DiskCleaner, FormatProgressPercentage(drv.msgRunningInfo.bPercentDone));
                            break;
                    }

                    // Only Idle and BackgroundOptimizing count as not running, which enables Start
                    // and disables Pause and Stop. Every other status, including the AO ones, does
                    // the reverse.
                    if (drv.defragStatus != MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_Idle && drv.defragStatus != MelsaRa.Defrag.Client.DefragStatus.DEFRAGSTATUS_BackgroundOptimizing)
                    {
                        if (startSubmenu != null)
                            startSubmenu.Enabled = false;
                        if (pauseItem != null)
                            pauseItem.Enabled = true;
                        if (stopItem != null)
                            stopItem.Enabled = true;
                    }
                    else
                    {
                        if (startSubmenu != null)
                            startSubmenu.Enabled = true;
                        if (pauseItem != null)
                            pauseItem.Enabled = false;
                        if (stopItem != null)
                            stopItem.Enabled = false;
                    }
                }
            }
        }

        /// <summary>
        /// When Helper.AmIPE() is true, drive letter X and hidden system partitions are dropped
        /// before queueing. Each accepted report is queued and the worker is kicked. The drive is
        /// added to DefragDriveList only when no entry's source drive equals it, so repeated
        /// reports for the same drive add it just once.
        /// </summary>
        private void OnNotifyRunningInfo(object sender, MelsaRa.Defrag.Client.Drive drv, bool IsFirstCall)
        {
            if (MelsaRa.Shared.Lib.Defrag.Helper.AmIPE())
                if (drv.msgDrive.cDosDriveLetter.Equals('X') || MelsaRa.Shared.Lib.Defrag.Helper.IsHiddenSystemPartition(drv.msgDrive))
                    return;

            runningInfoQueue.Enqueue(drv);
            StartRunningInfoWorker();

            if (!DefragDriveList.Any(q => q._srcDrive.Equals(drv)))
            {
                DefragDrive dd = new DefragDrive(drv);
                DefragDriveList.Add(dd);
            }
        }

        /// <summary>
        /// Callback threads and RunWorkerCompleted both call this, so the lock keeps the busy check
        /// and the start together. RunWorkerAsync throws on a worker that is already running. An
        /// empty queue starts nothing.
        /// </summary>
        private void StartRunningInfoWorker()
        {
            lock (runningInfoQueue)
                if (!runningInfoQueue.IsEmpty && !runningInfoWorker.IsBusy)
                    runningInfoWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Blinking stops first and then every drive icon is hidden. The setting is saved so the
        /// next run's CreateDrives draws the icons off. Reached from the menu or from HideEvent
        /// through its watcher.
        /// </summary>
        private void HideDriveLED()
        {
            foreach (KeyValuePair<string, DriveLED> kv in driveIcons)
                kv.Value.StopBlinking();

            foreach (KeyValuePair<string, DriveLED> di in driveIcons)
                if (di.Value.notifyIcon != null)
                    di.Value.notifyIcon.Visible = false;

            if (startDriveLedItem != null)
                startDriveLedItem.Enabled = true;
            if (stopDriveLedItem != null)
                stopDriveLedItem.Enabled = false;

            Properties.Settings.Default.ShowDriveLED = false;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Restarts blinking on each drive icon, flips the menu pair and saves the setting as true.
        /// Reached from the menu or from ShowEvent through its watcher.
        /// </summary>
        private void ShowDriveLED()
        {
            foreach (KeyValuePair<string, DriveLED> kv in driveIcons)
                kv.Value.StartBlinking();

            if (startDriveLedItem != null)
                startDriveLedItem.Enabled = false;
            if (stopDriveLedItem != null)
                stopDriveLedItem.Enabled = true;

            Properties.Settings.Default.ShowDriveLED = true;
            Properties.Settings.Default.Save();
        }

        /// <summary>
        /// Works as a toggle. A new window is made when none exists or the current one is disposed
        /// or hidden; otherwise the open window is closed, and its FormClosed handler clears the
        /// field.
        /// </summary>
        private void ShowStatus()
        {
            if (trayStatus == null || trayStatus.IsDisposed || !trayStatus.Visible)
            {
                trayStatus = new TrayStatus();
                trayStatus.FormClosed += TrayStatus_FormClosed;
                trayStatus.Show();
            }
            else
            {
                trayStatus.Close();
            }
        }

        private void TrayStatus_FormClosed(object? sender, FormClosedEventArgs e)
        {
            // The field is cleared only when it still refers to the closing window, so a late
            // close of an older window cannot null out a newer one.
            if (ReferenceEquals(trayStatus, sender))
            {
                trayStatus = null;
            }
        }

        /// <summary>
        /// Starts the main program from the product directory elevated and with no arguments;
        /// without a product directory nothing happens.
        /// </summary>
        private void StartDefrag()
        {
            string? productDir = SharedHelper.GetProductDirectory();
            if (productDir != null)
            {
                string defragUIPath = Path.Combine(productDir, "BridaVia.exe");
                ProcessManager.StartProcess(defragUIPath, new ProcessManager.Parameters() { RunAsAdmin = true });
            }
        }

        /// <summary>
        /// Each wait lasts at most 500 ms, so CancelAsync is noticed within about half a second. On
        /// a signal ShowDriveLED is posted to the menu's thread, which needs the handle made in the
        /// constructor. Reset follows because the manual-reset event would otherwise stay signalled
        /// and fire again on every loop.
        /// </summary>
        private void ShowEventWatcher_DoWork(object? sender, DoWorkEventArgs e)
        {
            while (showEventWatcher?.CancellationPending == false)
            {
                if (ShowEvent.WaitOne(500))
                {
                    notifyIcon.ContextMenuStrip.BeginInvoke(new Action(ShowDriveLED));
                    ShowEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Works the same way as the show watcher, but for HideEvent and HideDriveLED.
        /// </summary>
        private void HideEventWatcher_DoWork(object? sender, DoWorkEventArgs e)
        {
            while (hideEventWatcher?.CancellationPending == false)
            {
                if (HideEvent.WaitOne(500))
                {
                    notifyIcon.ContextMenuStrip.BeginInvoke(new Action(HideDriveLED));
                    HideEvent.Reset();
                }
            }
        }

        /// <summary>
        /// Saves the settings when the Windows session ends; any error is ignored.
        /// </summary>
        private void OnSessionEnding(object sender, SessionEndingEventArgs e)
        {
            try
            {
                Properties.Settings.Default.Save();
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Tears down in order: the session handler, the reconnect timer, both watchers and their
        /// events, then the drive icons, the status window, the tray icon and the bold font, and
        /// finally the message loop. Setting Visible to false before Dispose removes each icon from
        /// the notification area right away.
        /// </summary>
        public void Exit()
        {
            SystemEvents.SessionEnding -= OnSessionEnding;
            StopReconnectTimer();

            showEventWatcher?.CancelAsync();
            hideEventWatcher?.CancelAsync();

            HideEvent.Close();
            ShowEvent.Close();

            foreach (KeyValuePair<string, DriveLED> kv in driveIcons)
            {
                if (kv.Value.notifyIcon != null)
                    kv.Value.notifyIcon.Visible = false;
                kv.Value.Dispose();
            }

            trayStatus?.Close();
            trayStatus?.Dispose();
            trayStatus = null;

            notifyIcon.Visible = false;
            notifyIcon.Dispose();

            startDefragFont?.Dispose();
            startDefragFont = null;

            Application.Exit();
        }

        /// <summary>
        /// Only fixed drives that report ready get an icon. Each one is drawn according to the
        /// stored setting and blinks only when the setting shows them. An exception for one drive,
        /// such as Add throwing on a letter already present, skips that drive and the loop goes on.
        /// </summary>
        private void CreateDrives()
        {
            foreach (DriveInfo drive in DriveInfo.GetDrives())
            {
                try
                {
                    if (drive.DriveType != DriveType.Fixed) continue;
                    if (!drive.IsReady) continue;

                    string driveLetter = drive.Name[0].ToString();
                    DriveLED icon = new DriveLED(driveLetter);
                    driveIcons.Add(driveLetter, icon);
                    icon.DrawIcon(Properties.Settings.Default.ShowDriveLED);
                    if (Properties.Settings.Default.ShowDriveLED)
                        icon.StartBlinking();
                }
                catch { }
            }
        }
    }
}
