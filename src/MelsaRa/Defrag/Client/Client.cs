// The client of the defrag agent service.
//
// The agent listens on TCP on this machine (loopback); the port is a setting
// (AgentPortConfiguration). Each message is one line of UTF-8 text ending in "\n", its fields
// separated by TAB characters; numbers are decimal (invariant culture).
//
// Agent to tray:
//   DRIVE     index letter serial totalClusters freeClusters sectorsPerCluster bytesPerSector
//             nonRotational(0|1) recurringDefrag(0|1) fileSystem volumeName
//             (letter is "-" for a drive without one)
//   DRIVELIST count          closes a drive list: the count DRIVE lines sent since the last one
//   INFO      index status percent fragmentation runState paused(0|1)
//             (status: a DefragStatus name; runState: Ready, Running or Queued;
//              fragmentation: hundredths of a percent)
//   PAUSEON   index          the drive's action was paused
//   PAUSEOFF  index          the drive's action was resumed
//   STOPPED   index          the drive's action was stopped
// On a new connection the agent sends its drive list and then one INFO line for each drive.
//
// Tray to agent:
//   START index action       action: a DefragAction name; queued while another action runs
//   PAUSE index              pauses the drive's action, or resumes a paused one
//   STOP  index
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using MelsaRa.Shared.Lib.Defrag.Configuration;

namespace MelsaRa.Defrag.Client
{
    public class Client
    {
        public delegate void DelegateInitializationCompleted(object sender);
        public delegate void DelegateConnectionLoss(object sender);
        public delegate void DelegateNewDriveList(object sender);
        public delegate void DelegatePauseOn(object sender, Drive drv);
        public delegate void DelegatePauseOff(object sender, Drive drv);
        public delegate void DelegateStop(object sender, Drive drv);
        public delegate void DelegateRunningInfo(object sender, Drive drv, bool IsFirstCall);

        /// <summary>
        /// Guards _driveList and the drives in it.
        /// </summary>
        public readonly object _lock = new object();
        public DriveList? _driveList;

        private readonly object owner;
        private readonly DelegateInitializationCompleted? onInitializationCompleted;
        private readonly DelegateConnectionLoss? onConnectionLoss;
        private readonly DelegateNewDriveList? onNewDriveList;
        private readonly DelegatePauseOn? onPauseOn;
        private readonly DelegatePauseOff? onPauseOff;
        private readonly DelegateStop? onStop;
        private readonly DelegateRunningInfo? onRunningInfo;

        private readonly object connectionLock = new object();
        private TcpClient? connection;
        private StreamWriter? writer;
        private volatile bool connected;
        private bool initSequenceCompleted;
        private readonly List<Drive> receivedDrives = new List<Drive>();
        private readonly HashSet<int> reportedDrives = new HashSet<int>();

        /// <summary>
        /// The callbacks are raised on the client's reader thread, with owner as sender. The
        /// slots typed Delegate are kept for the agent's other messages and are never raised.
        /// </summary>
        public Client(object owner,
                      DelegateInitializationCompleted? initializationCompleted,
                      DelegateConnectionLoss? connectionLoss,
                      Delegate? newDefragOptions,
                      Delegate? newJobList,
                      DelegateNewDriveList? newDriveList,
                      Delegate? bitmapComplete,
                      Delegate? bitmapUpdate,
                      DelegatePauseOn? pauseOn,
                      DelegatePauseOff? pauseOff,
                      DelegateStop? stop,
                      Delegate? startAction,
                      Delegate? subActionFinalized,
                      DelegateRunningInfo? runningInfo,
                      Delegate? fileInfo,
                      Delegate? fileStats,
                      Delegate? blockInfo)
        {
            this.owner = owner;
            onInitializationCompleted = initializationCompleted;
            onConnectionLoss = connectionLoss;
            onNewDriveList = newDriveList;
            onPauseOn = pauseOn;
            onPauseOff = pauseOff;
            onStop = stop;
            onRunningInfo = runningInfo;
        }

        public void Connect()
        {
            Connect(AgentPortConfiguration.ReadPortConfiguration());
        }

        /// <summary>
        /// Connects to the first port that answers; does nothing while connected.
        /// </summary>
        public void Connect(int[] ports)
        {
            lock (connectionLock)
            {
                if (connected)
                    return;
                foreach (int port in ports)
                {
                    TcpClient tcp = new TcpClient();
                    try
                    {
                        tcp.Connect(IPAddress.Loopback, port);
                    }
                    catch (SocketException)
                    {
                        tcp.Close();
                        continue;
                    }

                    lock (_lock)
                    {
                        receivedDrives.Clear();
                        reportedDrives.Clear();
                        initSequenceCompleted = false;
                    }
                    connection = tcp;
                    writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    connected = true;
                    new Thread(() => ReadLoop(tcp)) { IsBackground = true, Name = "DefragClient" }.Start();
                    return;
                }
            }
        }

        /// <summary>
        /// Closes the connection; this raises no ConnectionLoss.
        /// </summary>
        public void Disconnect()
        {
            lock (connectionLock)
            {
                TcpClient? tcp = connection;
                connection = null;
                writer = null;
                connected = false;
                tcp?.Close();
            }
        }

        public bool IsConnected()
        {
            return connected;
        }

        /// <summary>
        /// True once the drive list and a first running info for each of its drives arrived.
        /// </summary>
        public bool IsInitSequenceCompleted()
        {
            lock (_lock)
            {
                return connected && initSequenceCompleted;
            }
        }

        public void StartDefragAction(int driveIndex, DefragAction action)
        {
            Send("START\t" + driveIndex + "\t" + action);
        }

        public void PauseDefragAction(int driveIndex)
        {
            Send("PAUSE\t" + driveIndex);
        }

        public void StopDefragAction(int driveIndex)
        {
            Send("STOP\t" + driveIndex);
        }

        private void Send(string line)
        {
            lock (connectionLock)
            {
                try
                {
                    writer?.WriteLine(line);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    // The reader notices the lost connection and reports it.
                }
            }
        }

        private void ReadLoop(TcpClient tcp)
        {
            try
            {
                using StreamReader reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) != null)
                    Handle(line);
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException || ex is SocketException)
            {
            }

            bool lost = false;
            lock (connectionLock)
            {
                // After Disconnect the connection is no longer this one, and nothing is lost.
                if (ReferenceEquals(connection, tcp))
                {
                    connection = null;
                    writer = null;
                    connected = false;
                    lost = true;
                }
            }
            tcp.Close();
            // A process that ends closes the connection itself; that is no loss.
            if (lost && !Environment.HasShutdownStarted)
                onConnectionLoss?.Invoke(owner);
        }

        private void Handle(string line)
        {
            string[] f = line.Split('\t');
            try
            {
                switch (f[0])
                {
                    case "DRIVE":
                        OnDrive(f);
                        return;
                    case "DRIVELIST":
                        OnDriveList(Number(f[1]));
                        return;
                    case "INFO":
                        OnInfo(f);
                        return;
                    case "PAUSEON":
                        Drive paused = ChangeState(Number(f[1]), s => s.Paused = true);
                        onPauseOn?.Invoke(owner, paused);
                        return;
                    case "PAUSEOFF":
                        Drive resumed = ChangeState(Number(f[1]), s => s.Paused = false);
                        onPauseOff?.Invoke(owner, resumed);
                        return;
                    case "STOPPED":
                        Drive stopped = ChangeState(Number(f[1]), s => { s.Paused = false; s.State = DriveState.RunState.Ready; });
                        onStop?.Invoke(owner, stopped);
                        return;
                }
                ProtocolDiagnostics.Report("unknown message: " + line);
            }
            catch (Exception ex) when (ex is FormatException || ex is OverflowException || ex is IndexOutOfRangeException || ex is ArgumentException || ex is InvalidDataException)
            {
                ProtocolDiagnostics.Report("unreadable line '" + line + "': " + ex.Message);
            }
        }

        private static int Number(string text)
        {
            return int.Parse(text, NumberStyles.Integer, CultureInfo.InvariantCulture);
        }

        private static bool Flag(string text)
        {
            return text == "1" ? true : text == "0" ? false : throw new FormatException("0 or 1 expected: " + text);
        }

        private void OnDrive(string[] f)
        {
            if (f.Length != 12)
                throw new InvalidDataException("DRIVE has 12 fields");
            Drive drv = new Drive { DriveIndex = Number(f[1]) };
            drv.msgDrive.cDosDriveLetter = f[2] == "-" ? '\0' : char.Parse(f[2]);
            drv.msgDrive.dwVolumeSerialNumber = uint.Parse(f[3], CultureInfo.InvariantCulture);
            drv.msgDrive.ullTotalNumberOfClusters = ulong.Parse(f[4], CultureInfo.InvariantCulture);
            drv.msgDrive.ullNumberOfFreeClusters = ulong.Parse(f[5], CultureInfo.InvariantCulture);
            drv.msgDrive.dwSectorsPerCluster = uint.Parse(f[6], CultureInfo.InvariantCulture);
            drv.msgDrive.dwBytesPerSector = uint.Parse(f[7], CultureInfo.InvariantCulture);
            drv.msgDrive.bIsNonRotational = Flag(f[8]);
            drv.msgDrive.bIsRecurringDefragmentationEnabled = Flag(f[9]);
            drv.msgDrive.FileSystemName = f[10];
            drv.msgDrive.VolumeName = f[11];
            lock (_lock)
                receivedDrives.Add(drv);
        }

        private void OnDriveList(int count)
        {
            lock (_lock)
            {
                List<Drive> received = new List<Drive>(receivedDrives);
                receivedDrives.Clear();
                if (received.Count != count)
                    throw new InvalidDataException($"{count} drives announced, {received.Count} received");

                // A drive the client knows, also from an earlier connection, keeps its object;
                // only its description is replaced.
                List<Drive> drives = received.Select(drv =>
                {
                    Drive? known = _driveList?.Find(drv.DriveIndex);
                    if (known is null || known.msgDrive.dwVolumeSerialNumber != drv.msgDrive.dwVolumeSerialNumber)
                        return drv;
                    known.msgDrive = drv.msgDrive;
                    return known;
                }).ToList();
                _driveList = new DriveList(drives);
                reportedDrives.IntersectWith(drives.Select(d => d.DriveIndex));
            }
            onNewDriveList?.Invoke(owner);
        }

        private void OnInfo(string[] f)
        {
            if (f.Length != 7)
                throw new InvalidDataException("INFO has 7 fields");
            int index = Number(f[1]);
            DefragStatus status = (DefragStatus)Enum.Parse(typeof(DefragStatus), f[2]);
            byte percent = byte.Parse(f[3], CultureInfo.InvariantCulture);
            float fragmentation = float.Parse(f[4], CultureInfo.InvariantCulture);
            DriveState.RunState runState = (DriveState.RunState)Enum.Parse(typeof(DriveState.RunState), f[5]);
            bool paused = Flag(f[6]);
            if (!Enum.IsDefined(typeof(DefragStatus), status) || !Enum.IsDefined(typeof(DriveState.RunState), runState))
                throw new FormatException("unknown status");

            Drive drv;
            bool isFirstCall;
            bool initNow = false;
            lock (_lock)
            {
                drv = _driveList?.Find(index) ?? throw new InvalidDataException("no drive " + index);
                drv.defragStatus = status;
                drv.msgRunningInfo.bPercentDone = percent;
                drv.msgRunningInfo.fFileFragmentationPercent = fragmentation;
                drv.driveState.State = runState;
                drv.driveState.Paused = paused;
                isFirstCall = reportedDrives.Add(index);
                if (!initSequenceCompleted && _driveList.All.All(d => reportedDrives.Contains(d.DriveIndex)))
                    initSequenceCompleted = initNow = true;
            }
            onRunningInfo?.Invoke(owner, drv, isFirstCall);
            if (initNow)
                onInitializationCompleted?.Invoke(owner);
        }

        private Drive ChangeState(int index, Action<DriveState> change)
        {
            lock (_lock)
            {
                Drive drv = _driveList?.Find(index) ?? throw new InvalidDataException("no drive " + index);
                change(drv.driveState);
                return drv;
            }
        }
    }
}
