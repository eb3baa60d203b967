using System;
using System.ComponentModel;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;

using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Support;
using MelsaRa.Shared.Lib.Defrag;
using MelsaRa.Shared.Lib.Defrag.Configuration;
using MelsaRa.Shared.Lib.Defrag.Support;
using MelsaRa.Shared.Lib.UI.MVVM;
using MelsaRa.Shared.Lib.UI.Support;
using MelsaRa.Defrag.Client;
using MelsaRa.Defrag.Lib.Logic;

using MelsaRa.Defrag.Tray.WinApp.Properties;

namespace MelsaRa.Defrag.Tray.WinApp {
    /// <summary>
    /// Hosts the tray icon with its context menu and status window, and keeps
    /// them in line with the state of the defrag agent.
    /// </summary>
    public class TrayApplicationContext : IDisposable {
        /// <summary>
        /// The single live instance, set by the constructor. Note that this is
        /// the app's TrayApplicationContext, NOT the WPF Application singleton
        /// (which is System.Windows.Application.Current).
        /// </summary>
        public static TrayApplicationContext? Current;
        private readonly NativeNotifyIcon _notifyIcon;
        /// <summary>
        /// The defrag client: created and connected in the constructor. When the
        /// agent is not reachable, a reconnect timer
        /// (<see cref="ReconnectTimerCallback"/>) retries the connection.
        /// </summary>
        static Client.Client? _defragClient;

        /// <summary>
        /// Ports of the local agent, read at startup
        /// (<see cref="AgentPortConfiguration"/>); also used by the reconnect timer.
        /// </summary>
        static int[] _agentPorts;

        // Reconnect state: while the agent is unreachable, a timer re-tries the
        // connection every ReconnectIntervalMs. Once the client is connected the
        // timer is stopped.
        private System.Threading.Timer? _reconnectTimer;
        private volatile bool _isReconnecting;
        private const int   ReconnectIntervalMs = 5000;

        // Lets a setup shut this tray down.
        private SetupShutdownListener? _shutdownListener;

        // Appearance settings, from the user's view mode.
        private TrayTheme? _theme;

        // The WPF dispatcher; updates arriving on the defrag client's
        // (background) threads are marshalled here.
        private readonly Dispatcher _dispatcher;

        // The last applied tray icon state, so that the icon is only exchanged
        // when the state actually changed.
        private TrayIconState? _trayIconState;

        // The context menu items whose state changes (built by BuildContextMenu).
        // ApplyTrayState (on the WPF dispatcher) updates their IsEnabled.
        private MenuItem? pauseItem;
        private MenuItem? stopItem;
        private MenuItem? startSilentModeItem;
        private MenuItem? stopSilentModeItem;

        // The status window, while it is open.
        private TrayStatusWindow? trayStatus;

        void PauseDefragAction() {
            // On every known drive.

            foreach (var drv in SnapshotDrives()) {
                _defragClient?.PauseDefragAction(drv.DriveIndex);
            }
        }

        void StopDefragAction() {
            // On every known drive.

            foreach (var drv in SnapshotDrives()) {
                _defragClient?.StopDefragAction(drv.DriveIndex);
            }
        }

        readonly Object _driveListLock = new Object();

        ConcurrentQueue<Drive>          runningInfoQueue        = new ConcurrentQueue<Drive>();
        System.ComponentModel.BackgroundWorker              runningInfoWorker       = new System.ComponentModel.BackgroundWorker();

        public List<DefragDrive>        DefragDriveList         = [];

        public TrayApplicationContext ()      {
            Current = this;
            // Falls back to the current thread's dispatcher when no WPF Application exists; all UI
            // updates are marshalled to this dispatcher.
            _dispatcher = System.Windows.Application.Current?.Dispatcher ?? Dispatcher.CurrentDispatcher;

            _shutdownListener = new SetupShutdownListener(Exit);

            _theme = new TrayTheme(Program.UserSettings.AppViewMode,
                                   SharedConfig.UserSettings.GetConfigFilename());

            _trayIconState = TrayIconState.Connecting;
            _notifyIcon = new NativeNotifyIcon(
                GetTrayIconUri(TrayIconState.Connecting),
                GetTrayIconTooltip()) {
                Visibility = Visibility.Visible,
                LeftClickCommand = new RelayCommand(ShowStatus),
                DoubleClickCommand = new RelayCommand(OpenApplicationFromTray),
                ContextMenu = BuildContextMenu(),
            };

            _agentPorts = AgentPortConfiguration.ReadPortConfiguration();
            _defragClient = new Client.Client(
                this,
                new Client.Client.DelegateInitializationCompleted(OnNotifyInitializationCompleted),
                new Client.Client.DelegateConnectionLoss(OnNotifyConnectionLoss),
                null,
                null,
                new Client.Client.DelegateNewDriveList(OnNotifyNewDriveList),
                null,
                null,
                new Client.Client.DelegatePauseOn(OnNotifyDriveStateChanged),
                new Client.Client.DelegatePauseOff(OnNotifyDriveStateChanged),
                new Client.Client.DelegateStop(OnNotifyDriveStateChanged),
                null,
                null,

                new Client.Client.DelegateRunningInfo(OnNotifyRunningInfo),
                null,
                null,
                null
                );

            ConnectDefragClient();

            // Agent unreachable at startup: keep retrying until it answers
            // (e.g. the tray started before the agent service).
            if (!_defragClient.IsConnected()) {
                Internals.Log?.Warning($"The defrag agent did not answer (ports tried: {AgentPortConfiguration.DescribePorts(_agentPorts)}); retrying every {ReconnectIntervalMs / 1000}s");
                StartReconnectTimer();
            }

            ApplyTrayState();

            // The DoWork handler is attached after the client is created; a running-info
            // notification arriving earlier would start the worker before that handler is
            // attached.
            runningInfoWorker.WorkerSupportsCancellation = true;
            runningInfoWorker.DoWork += RunningInfoWorker_DoWork;
            runningInfoWorker.RunWorkerCompleted += (_, _) => StartRunningInfoWorker();
        }

        private ContextMenu BuildContextMenu() {
            ContextMenu menu = new ContextMenu();
            menu.Items.Add(CreateMenuItem(Properties.Resources.StartDefrag, StartDefrag, true));
            menu.Items.Add(CreateMenuItem(Properties.Resources.ShowStatusWindow, ShowStatus));
            menu.Items.Add(new Separator());
            pauseItem = CreateMenuItem(Properties.Resources.Pause, PauseDefragAction);
            stopItem = CreateMenuItem(Properties.Resources.Stop, StopDefragAction);
            menu.Items.Add(pauseItem);
            menu.Items.Add(stopItem);
            menu.Items.Add(new Separator());
            startSilentModeItem = CreateMenuItem(Properties.Resources.StartHibernationMode, StartSilentMode);
            stopSilentModeItem = CreateMenuItem(Properties.Resources.StopHibernationMode, ExitSilentMode);
            menu.Items.Add(startSilentModeItem);
            menu.Items.Add(stopSilentModeItem);
            menu.Items.Add(new Separator());
            menu.Items.Add(CreateMenuItem(Properties.Resources.Exit, Exit));
            return menu;
        }

        private static MenuItem CreateMenuItem(string header, Action command, bool bold = false) {
            MenuItem item = new MenuItem { Header = header };
            if (bold) item.FontWeight = FontWeights.Bold;
            item.Click += (_, _) => command();
            return item;
        }

        private static string GetTrayIconTooltip() {
            // Shown on hover.
            var text = Properties.Resources.TrayIconText_Defrag;
            // Build 22000 and above are treated as Windows 11 and get the text unchanged; older
            // builds get each ampersand doubled.
            if (Environment.OSVersion.Version.Build >= 22000) // Windows 11
                return text;
            return text.Replace("&", "&&"); // escape the ampersands before Windows 11
        }

        void OpenApplicationFromTray() {
            CloseStatus();
            StartDefrag();
        }

        #region Defrag client events & agent connection state
        void OnNotifyInitializationCompleted(object sender) {
            RequestTrayStateUpdate();
        }

        void OnNotifyConnectionLoss(object sender) {
            // Watch for the agent coming back.
            RequestTrayStateUpdate();
            StartReconnectTimer();
        }

        /// <summary>
        /// Retries the connection until the agent answers. Idempotent; stopped
        /// on success or by Dispose.
        /// </summary>
        void StartReconnectTimer() {
            // Idempotent: while a timer exists, a second call from a connection loss or a
            // silent-mode switch adds no second timer.
            if (_reconnectTimer != null) return;
            // First tick after one interval (5000 ms), then every 5000 ms until stopped.
            _reconnectTimer = new System.Threading.Timer(ReconnectTimerCallback, null,
                                        ReconnectIntervalMs, ReconnectIntervalMs);
        }

        /// <summary>
        /// Connects the defrag client on the configured agent ports.
        /// </summary>
        private void ConnectDefragClient() {
            _defragClient?.Connect(_agentPorts);
        }

        void StopReconnectTimer() {
            _reconnectTimer?.Dispose();
            _reconnectTimer = null;
        }

        private void ReconnectTimerCallback(object? state) {
            // The timer fires on thread-pool threads every ReconnectIntervalMs even while an
            // earlier callback still runs, for example during a slow Connect; this flag makes such
            // an overlapping tick return at once instead of connecting twice.
            if (_isReconnecting) return;          // a callback is still in progress
            _isReconnecting = true;
            try {
                if (_defragClient != null && !_defragClient.IsConnected()) {
                    ConnectDefragClient();
                    if (_defragClient.IsConnected()) {
                        // Connection restored - stop watching.
                        StopReconnectTimer();
                    }
                }
                else {
                    // A null client or an already connected one needs no more retries, so the
                    // timer is stopped here as well.
                    StopReconnectTimer();
                }
            }
            catch (Exception) { /* keep watching; next tick retries */ }
            finally {
                _isReconnecting = false;
                // Runs on every tick, including failed attempts and skipped overlapping ones, so
                // the icon and menu keep following the real connection state.
                RequestTrayStateUpdate();         // reflect the (new) connection state
            }
        }

        void ExitSilentMode() {
            // The command is run elevated; the UAC prompt doubles as confirmation.
            if (!RunElevatedSilentModeCommand("StopSilentMode"))
                return;

            // Reconnect, and keep watching if the agent does not answer yet.
            ConnectDefragClient();
            // A null client counts as not connected, so the timer is started in that case too.
            if (!_defragClient?.IsConnected() ?? true)
                StartReconnectTimer();
            RequestTrayStateUpdate();
        }

        void StartSilentMode() {
            // The command is run elevated as well.
            if (!RunElevatedSilentModeCommand("StartSilentMode"))
                return;

            // Disconnect and watch for the agent coming back.
            _defragClient?.Disconnect();
            StartReconnectTimer();

            RequestTrayStateUpdate();
        }

        /// <summary>
        /// Re-starts this executable elevated with a silent-mode command. A
        /// declined UAC prompt cancels.
        /// </summary>
        private static bool RunElevatedSilentModeCommand(string command) {
            string? selfPath = Environment.ProcessPath;
            // Without the path of this executable, nothing can be relaunched elevated.
            if (string.IsNullOrEmpty(selfPath)) {
                Internals.Log?.Error($"Cannot run '{command}': the path of the running executable is unknown");
                return false;
            }

            var started = ProcessManager.StartProcess(selfPath, new ProcessManager.Parameters {
                RunAsAdmin = true,
                Args = [command]
            });
            // A null result means no process was started: the UAC prompt was declined or the
            // launch failed, and the caller then leaves the connection state as it is.
            if (started == null) {
                Internals.Log?.Info($"'{command}' was not started, the elevation request was declined or failed");
                return false;
            }
            return true;
        }

        void SetTrayStatus(string status, string? substatus = null) {
            // Shown in the status window only; the tray tooltip stays static.
            UpdateTrayStatus(statusWindow => {
                statusWindow.StatusText = status;
                statusWindow.SubStatusText = string.IsNullOrWhiteSpace(substatus) ? string.Empty : substatus;
            });
        }

        static string FormatProgressPercentage(byte percentDone)
            => string.Format(CultureInfo.CurrentCulture, Properties.Resources.ProgressPercentageFormat, percentDone);

        /// <summary>
        /// Applies an update to the status window on its own dispatcher, but only
        /// while the captured window is still the live one - a status notification
        /// arriving on the defrag client's background thread must not touch a
        /// stale or already-closed window.
        /// </summary>
        void UpdateTrayStatus(Action<TrayStatusWindow> update) {
            // Captured once so that the null check and the update use the same window even if
            // trayStatus changes on another thread.
            var statusWindow = trayStatus;
            if (statusWindow is null) return;

            try {
                if (statusWindow.Dispatcher.CheckAccess()) {
                    update(statusWindow);
                }
                else {
                    statusWindow.Dispatcher.BeginInvoke(new Action(() => {
                        // The window may have been closed, or replaced by a new one, between
                        // BeginInvoke and execution; only the window still held in trayStatus is
                        // updated.
                        if (ReferenceEquals(trayStatus, statusWindow))
                            update(statusWindow);
                    }));
                }
            }
            catch {
                // The status window may have been disposed meanwhile.
            }
        }

        void RunningInfoWorker_DoWork(object? sender, DoWorkEventArgs e) {
            // Only the wake-up matters: the dequeued entries are discarded and the status is
            // rebuilt from the whole drive list, so a burst of running-info updates costs one
            // status rebuild instead of one per update.
            while (runningInfoQueue.TryDequeue(out _))
            { }

            ApplyAggregatedTrayStatus();
            RequestTrayStateUpdate();
        }

        void ApplyAggregatedTrayStatus() {
            var (status, substatus) = DescribeMachineStatus(SnapshotDrives());
            SetTrayStatus(status, substatus);
        }

        static (string Status, string Substatus) DescribeMachineStatus(IReadOnlyList<DefragDrive> drives) {
            var activeDrives = drives
                .Where(drive => drive.IsActionRunning)
                .OrderBy(drive => drive.DriveIndex)
                .ToList();

            // With no running action, background monitoring on any drive shows Background;
            // otherwise Ready, with an empty substatus in both cases.
            if (activeDrives.Count == 0) {
                if (drives.Any(drive => drive.IsBackgroundMonitoring))
                    return (Properties.Resources.Background, string.Empty);

                return (Properties.Resources.Ready, string.Empty);
            }

            // The first active drive that is not merely queued sets the headline; when all active
            // drives are queued, the lowest drive index is used.
            var leadDrive = activeDrives.FirstOrDefault(drive => !drive.IsActionQueued)
                            ?? activeDrives[0];

            var actionStatus = DefragDrive.ActionName(leadDrive.ActionStatus);
            if (leadDrive.IsActionQueued)
                actionStatus = string.Format(MelsaRa.Shared.Lib.Defrag.Properties.Resources.Action_Queued_Template, actionStatus);
            else if (leadDrive.IsPaused)
                actionStatus = string.Format(MelsaRa.Shared.Lib.Defrag.Properties.Resources.Action_Paused_Template, actionStatus);

            var driveList = activeDrives.Select(drive => {
                var name = drive.HasDriveLetter
                    ? drive.DriveLetterWithColon
                    : drive.DisplayName;

                if (drive.IsActionQueued)
                    return string.Format(MelsaRa.Shared.Lib.Defrag.Properties.Resources.Action_Queued_Template, name);

                // For example, drive C: at 42 percent gives "C: " followed by the
                // ProgressPercentageFormat text for 42; queued drives show the queued template
                // instead of a percentage.
                return $"{name} {FormatProgressPercentage((byte)drive.PercentDone)}";
            });

            return (actionStatus, string.Join(", ", driveList));
        }

        void OnNotifyRunningInfo(object? sender, Drive drv, Boolean IsFirstCall) {
            if (IsDriveHiddenInThisEnvironment(drv))
                return;

            // The drive list is kept current under its own lock ...
            lock (_driveListLock) {
                // Drives are matched by CompareTo, not by reference; a known drive is refreshed
                // only when the agent delivered a different Drive object.
                var dfrgDrv = DefragDriveList.FirstOrDefault(q => q.CompareTo(drv) == 0);
                if (dfrgDrv is null) DefragDriveList.Add(new DefragDrive(drv));
                else if (!ReferenceEquals(dfrgDrv._srcDrive, drv)) dfrgDrv.Update(drv);
            }

            // ... and then queued for the running-info worker, which drains the queue and
            // updates the status window from that list.
            runningInfoQueue.Enqueue(drv);
            // IsBusy is true until the worker returns, so a notification arriving while the worker
            // runs starts no second run; its entry is dequeued by that loop, or by the run that
            // the worker's completion starts.
            StartRunningInfoWorker();
        }

        void StartRunningInfoWorker() {
            lock (runningInfoQueue) {
                if (!runningInfoQueue.IsEmpty && !runningInfoWorker.IsBusy)
                    runningInfoWorker.RunWorkerAsync();
            }
        }

        void OnNotifyNewDriveList(object? sender) {
            Client.Client? clt = _defragClient;
            if (clt is null) return;

            List<Drive> agentDrives = [];
            // The client's drive list is copied under the client's own lock first, and the tray's
            // list is updated under _driveListLock afterwards, so the two locks are never held at
            // the same time.
            lock (clt._lock) {
                DriveList? dl = clt._driveList;
                // Without a drive list from the agent, the tray's list is left unchanged and no
                // state update is requested.
                if (dl is null) return;
                for (int i = 0; i < dl.Count; i++) {
                    Drive drv = dl.GetDriveByIndex(i);
                    if (drv is not null && !IsDriveHiddenInThisEnvironment(drv))
                        agentDrives.Add(drv);
                }
            }

            lock (_driveListLock) {
                // Remove drives no longer present.
                foreach (DefragDrive dfrgDrv in DefragDriveList
                                                    .Where(drive => !agentDrives.Any(drv => drive.CompareTo(drv) == 0))
                                                    .ToList()) {
                    // Detach is called before the drive leaves the list.
                    dfrgDrv.Detach();
                    DefragDriveList.Remove(dfrgDrv);
                }

                // Add drives the tray does not know yet; refresh changed ones.
                foreach (Drive drv in agentDrives) {
                    DefragDrive? existing = DefragDriveList.FirstOrDefault(drive => drive.CompareTo(drv) == 0);
                    if (existing is null)
                        DefragDriveList.Add(new DefragDrive(drv));
                    else if (!ReferenceEquals(existing._srcDrive, drv))
                        existing.Update(drv);
                }
            }

            RequestTrayStateUpdate();
        }

        private static bool IsDriveHiddenInThisEnvironment(Drive drv) {
            // Applies only when Helper.AmIPE() is true; there, drive X: and hidden system
            // partitions are never listed or reported.
            return Helper.AmIPE()
                && (drv.msgDrive.cDosDriveLetter.Equals('X')
                    || Helper.IsHiddenSystemPartition(drv.msgDrive));
        }

        void OnNotifyDriveStateChanged(object? sender, Drive drv) {
            RequestTrayStateUpdate();
        }

        void RequestTrayStateUpdate() {
            // Marshal to the WPF dispatcher; (re-)evaluate the tray state there
            // so drive count, paused state and connection progress stay current.
            _dispatcher.BeginInvoke(new Action(ApplyTrayState));
        }

        /// <summary>
        /// Recomputes the tray state from the defrag client and the drive list
        /// and pushes it into the tray icon, the status window, and the menu
        /// items built by <see cref="BuildContextMenu"/>.
        /// Must run on the WPF dispatcher thread (all UI writes).
        /// </summary>
        void ApplyTrayState() {
            TrayState state = ResolveTrayState();

            // The icon is exchanged only when the state changed, so repeated updates with the same
            // state leave the tray icon and status window icon untouched.
            if (state.Icon != _trayIconState) {
                _trayIconState = state.Icon;
                var iconUri = GetTrayIconUri(state.Icon);
                _notifyIcon.UpdateIcon(iconUri);
                UpdateTrayStatus(statusWindow => statusWindow.SetStateIcon(new Uri(iconUri, UriKind.Absolute)));
            }

            // Only IsEnabled changes after BuildContextMenu.
            SetEnabled(pauseItem, state.CanCommandDrives && state.IsWorking);
            SetEnabled(stopItem, state.CanCommandDrives && state.IsWorking);
            // Start and stop of hibernation mode are mutually exclusive: start needs a connection,
            // stop is enabled only while disconnected, which includes the period after a start.
            SetEnabled(startSilentModeItem, state.IsConnected);
            SetEnabled(stopSilentModeItem, !state.IsConnected);
        }

        static void SetEnabled(MenuItem? item, bool enabled) {
            if (item is not null) item.IsEnabled = enabled;
        }

        TrayState ResolveTrayState() {
            // A missing or disconnected client always yields Disconnected with zero drives, so
            // pause and stop are disabled.
            if (_defragClient == null || !_defragClient.IsConnected())
                return new TrayState(TrayIconState.Disconnected, 0);

            List<DefragDrive> drives = SnapshotDrives();
            if (!_defragClient.IsInitSequenceCompleted())
                return new TrayState(TrayIconState.Connecting, drives.Count);

            bool anyPaused = false;
            bool anyWorking = false;
            bool anyMonitoring = false;

            foreach (var drive in drives) {
                Drive? src = drive._srcDrive;
                // Drives without a source drive or drive state are ignored; if all are ignored,
                // the state is Idle.
                if (src is null || src.driveState is null) continue;

                // Per drive, paused takes precedence over working, and working over scheduled;
                // across drives, any paused drive makes the icon Paused, then any working drive
                // makes it Working, then any scheduled drive makes it Monitoring.
                if (src.driveState.Paused)
                    anyPaused = true;
                else if (src.driveState.State != DriveState.RunState.Ready)
                    anyWorking = true;
                else if (DefragStatus.Scheduled == src.defragStatus)
                    anyMonitoring = true;
            }

            return anyPaused ? new TrayState(TrayIconState.Paused, drives.Count)
                 : anyWorking ? new TrayState(TrayIconState.Working, drives.Count)
                 : anyMonitoring ? new TrayState(TrayIconState.Monitoring, drives.Count)
                 : new TrayState(TrayIconState.Idle, drives.Count);
        }

        static string GetTrayIconUri(TrayIconState state) {
            return state switch {
                TrayIconState.Disconnected => IconUri("TaskIconsDeactivated"),
                TrayIconState.Connecting => IconUri("TaskIconsConnecting"),
                TrayIconState.Monitoring => IconUri("monitoring"),
                TrayIconState.Working => IconUri("defSt01"),
                TrayIconState.Paused => IconUri("TaskIconsPaused"),
                _ => IconUri("TaskIconsNorm")
            };
        }

        private static string IconUri(string name)
            => $"pack://application:,,,/Resources/{name}.ico";

        private List<DefragDrive> SnapshotDrives() {
            lock (_driveListLock) {
                return new List<DefragDrive>(DefragDriveList);
            }
        }
        #endregion //Defrag client events

        #region Interface and helpers
        void ShowStatus() {
            // The same left-click toggles: opens the window when none is open, otherwise closes
            // it.
            if (trayStatus == null) {
                trayStatus = new TrayStatusWindow();
                trayStatus.Closed += TrayStatus_Closed;
                trayStatus.OpenApplicationRequested += TrayStatus_OpenApplicationRequested;

                if (_trayIconState.HasValue)
                    trayStatus.SetStateIcon(new Uri(GetTrayIconUri(_trayIconState.Value), UriKind.Absolute));

                trayStatus.Show();
                // Filled right after Show, so the window does not wait for the next running-info
                // update.
                ApplyAggregatedTrayStatus();
            }
            else {
                trayStatus.Close();
            }
        }

        void CloseStatus() {
            trayStatus?.Close();
        }

        private void TrayStatus_OpenApplicationRequested(object? sender, EventArgs e) {
            // Same action as a double-click on the tray icon.
            OpenApplicationFromTray();
        }

        private void TrayStatus_Closed(object? sender, EventArgs e) {
            // Only the current window clears the field, so a late Closed event from an older
            // window cannot drop a newer one.
            if (ReferenceEquals(trayStatus, sender))
                trayStatus = null;
        }

        void StartDefrag() {
            // The main application is resolved from the install location in the registry.
            string? productDir = SharedHelper.GetProductDirectory();
            string? appExe = productDir == null ? null : Path.Combine(productDir, "BriraTecMUI.exe");
            // A missing install location and a missing executable are reported the same way, with
            // a log entry and a warning box.
            if (appExe is null || !File.Exists(appExe)) {
                Internals.Log?.Error($"Cannot start the main application: 'BriraTecMUI.exe' not found (install location from the registry: '{productDir ?? "<missing>"}')");
                System.Windows.MessageBox.Show(
                    string.Format(CultureInfo.CurrentCulture, Properties.Resources.AppNotFound, "BriraTecMUI.exe"),
                    Properties.Resources.TrayIconText_Defrag,
                    MessageBoxButton.OK,
                    MessageBoxImage.Warning);
                return;
            }

            // Started elevated (UAC); a declined prompt or a failed launch is logged.
            if (ProcessManager.StartProcess(appExe,
                                            new ProcessManager.Parameters { RunAsAdmin = true }) == null) {
                Internals.Log?.Info($"The main application was not started ('{appExe}'), the elevation request was declined or failed");
            }
        }

        public void Exit() {
            // With a WPF Application this shuts the message loop down.
            // Without one, dispose directly.
            var app = System.Windows.Application.Current;
            // Shutting down the WPF Application ends the message loop; without one, resources are
            // released directly.
            if (app is not null)
                app.Shutdown();
            else
                Dispose();
        }

        public void Dispose() {
            // The timer is stopped first so that no reconnect callback runs while the rest is
            // disposed.
            StopReconnectTimer();
            _shutdownListener?.Dispose();
            _shutdownListener = null;
            // Close the status window and dispose the tray icon.
            trayStatus?.Close();
            trayStatus = null;
            _notifyIcon.Dispose();
            _theme?.Dispose();
            _theme = null;
        }
        #endregion Interface and helpers

        private enum TrayIconState {
            Disconnected,
            Connecting,
            Idle,
            Monitoring,
            Working,
            Paused
        }

        private readonly record struct TrayState(TrayIconState Icon, int KnownDrives) 
        {
            public bool CanCommandDrives
                => KnownDrives > 0 && Icon != TrayIconState.Disconnected && Icon != TrayIconState.Connecting;

            public bool IsWorking
                => Icon == TrayIconState.Working || Icon == TrayIconState.Paused;

            public bool IsConnected
                => Icon != TrayIconState.Disconnected;
        }
    }
}
