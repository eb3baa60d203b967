// STAND-IN for the defrag agent service (the Windows service BriraTecAgent), which cannot run
// here. It serves the trays' line protocol (described at the top of
// src/MelsaRa/Defrag/Client/Client.cs) on a loopback port, for the drives listed in a file, and
// runs the actions it is sent without touching any disk: one action at a time, the others queued,
// the running one's percent rising over time until the drive is idle again; PAUSE toggles, STOP
// ends an action. While idle, or while the running action is paused, it reports every drive once
// a second.
//
// Usage: mono Agent.exe <drives file> [port] [seconds an action takes]
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading;

namespace Agent
{
    public class AgentDrive
    {
        public int Index;
        public string[] Description = new string[0];
        public string Status = "DEFRAGSTATUS_Idle";
        public string Action = "";
        public double Percent;
        public int Fragmentation;
        public string RunState = "Ready";
        public bool Paused;

        public string InfoLine()
        {
            return string.Join("\t", "INFO", Index, Status, (int)Percent, Fragmentation, RunState, Paused ? "1" : "0");
        }
    }

    public class AgentServer
    {
        private const int TickMs = 200;
        private static readonly Dictionary<string, string> StatusOfAction = new Dictionary<string, string>
        {
            ["ACTIONSTART_COMPLETE_DEFRAG_STEALTH"] = "DEFRAGSTATUS_Stealth",
            ["ACTIONSTART_COMPLETE_DEFRAG_SPACE"] = "DEFRAGSTATUS_Consolidation",
            ["ACTIONSTART_COMPLETE_DEFRAG_SOLID_QUICK"] = "DEFRAGSTATUS_Solid_Quick",
            ["ACTIONSTART_COMPLETE_DEFRAG_SOLID"] = "DEFRAGSTATUS_Solid_Phase1",
            ["ACTIONSTART_COMPLETE_DEFRAG"] = "DEFRAGSTATUS_DefragName",
            ["ACTIONSTART_COMPLETE_DEFRAG_MODIFIED"] = "DEFRAGSTATUS_DefragModified",
            ["ACTIONSTART_COMPLETE_DEFRAG_ACCESS"] = "DEFRAGSTATUS_DefragAccess",
        };

        private readonly object stateLock = new object();
        private readonly List<AgentDrive> drives;
        private readonly List<AgentDrive> queue = new List<AgentDrive>();
        private readonly List<StreamWriter> clients = new List<StreamWriter>();
        private readonly double secondsPerAction;
        private readonly TcpListener listener;
        private Timer? timer;
        private int idleTicks;

        public AgentServer(string drivesFile, int port, double secondsPerAction)
        {
            drives = File.ReadAllLines(drivesFile)
                .Where(line => line.Trim().Length > 0 && !line.StartsWith("#"))
                .Select((line, index) => ReadDrive(line.Split(';'), index))
                .ToList();
            this.secondsPerAction = secondsPerAction;
            listener = new TcpListener(IPAddress.Loopback, port);
        }

        private static AgentDrive ReadDrive(string[] f, int index)
        {
            if (f.Length != 11)
                throw new FormatException("a drive line has 11 fields: " + string.Join(";", f));
            // The DRIVE message's fields after the index, in its order.
            return new AgentDrive
            {
                Index = index,
                Description = new[] { f[0], f[3], f[4], f[5], f[6], f[7], f[8], f[9], f[2], f[1] },
                Fragmentation = int.Parse(f[10], CultureInfo.InvariantCulture),
            };
        }

        public int Port => ((IPEndPoint)listener.LocalEndpoint).Port;

        public void Start()
        {
            listener.Start();
            timer = new Timer(_ => Tick(), null, TickMs, TickMs);
            new Thread(AcceptLoop) { IsBackground = true }.Start();
        }

        public void Stop()
        {
            timer?.Dispose();
            listener.Stop();
            lock (stateLock)
            {
                foreach (StreamWriter client in clients)
                    client.BaseStream.Close();
                clients.Clear();
            }
        }

        private void AcceptLoop()
        {
            try
            {
                while (true)
                {
                    TcpClient tcp = listener.AcceptTcpClient();
                    StreamWriter writer = new StreamWriter(tcp.GetStream(), new UTF8Encoding(false)) { AutoFlush = true, NewLine = "\n" };
                    lock (stateLock)
                    {
                        foreach (AgentDrive drive in drives)
                            writer.WriteLine("DRIVE\t" + drive.Index + "\t" + string.Join("\t", drive.Description));
                        writer.WriteLine("DRIVELIST\t" + drives.Count);
                        foreach (AgentDrive drive in drives)
                            writer.WriteLine(drive.InfoLine());
                        clients.Add(writer);
                    }
                    new Thread(() => ReadLoop(tcp, writer)) { IsBackground = true }.Start();
                }
            }
            catch (Exception ex) when (ex is SocketException || ex is ObjectDisposedException)
            {
                // Stopped.
            }
        }

        private void ReadLoop(TcpClient tcp, StreamWriter writer)
        {
            try
            {
                StreamReader reader = new StreamReader(tcp.GetStream(), Encoding.UTF8);
                string? line;
                while ((line = reader.ReadLine()) != null)
                {
                    Console.WriteLine("agent: received " + line.Replace('\t', ' '));
                    string[] f = line.Split('\t');
                    lock (stateLock)
                    {
                        AgentDrive? drive = f.Length > 1 && int.TryParse(f[1], out int index) ? drives.FirstOrDefault(d => d.Index == index) : null;
                        if (drive is null)
                            continue;
                        if (f[0] == "START" && f.Length == 3)
                            StartAction(drive, f[2]);
                        else if (f[0] == "PAUSE")
                            PauseAction(drive);
                        else if (f[0] == "STOP")
                            StopAction(drive);
                    }
                }
            }
            catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
            {
            }
            lock (stateLock)
                clients.Remove(writer);
            tcp.Close();
        }

        private void StartAction(AgentDrive drive, string action)
        {
            if (queue.Contains(drive) || !StatusOfAction.TryGetValue(action, out string? status))
                return;
            drive.Action = action;
            drive.Status = status;
            drive.Percent = 0;
            drive.RunState = queue.Count == 0 ? "Running" : "Queued";
            queue.Add(drive);
            Send(drive.InfoLine());
        }

        private void PauseAction(AgentDrive drive)
        {
            if (!queue.Contains(drive))
                return;
            drive.Paused = !drive.Paused;
            Send((drive.Paused ? "PAUSEON\t" : "PAUSEOFF\t") + drive.Index);
            Send(drive.InfoLine());
        }

        private void StopAction(AgentDrive drive)
        {
            if (!queue.Contains(drive))
                return;
            Finish(drive);
            Send("STOPPED\t" + drive.Index);
            Send(drive.InfoLine());
        }

        private void Finish(AgentDrive drive)
        {
            queue.Remove(drive);
            drive.Status = "DEFRAGSTATUS_Idle";
            drive.RunState = "Ready";
            drive.Paused = false;
            drive.Percent = 0;
            if (queue.Count > 0 && queue[0].RunState == "Queued")
            {
                queue[0].RunState = "Running";
                Send(queue[0].InfoLine());
            }
        }

        private void Tick()
        {
            lock (stateLock)
            {
                AgentDrive? running = queue.FirstOrDefault();
                // While idle or paused, the agent reports every drive once a second.
                if ((running is null || running.Paused) && ++idleTicks % (1000 / TickMs) == 0)
                    drives.ForEach(drive => Send(drive.InfoLine()));
                if (running is null || running.Paused)
                    return;
                running.Percent += 100.0 * TickMs / 1000 / secondsPerAction;
                if (running.Action == "ACTIONSTART_COMPLETE_DEFRAG_SOLID" && running.Percent >= 50)
                    running.Status = "DEFRAGSTATUS_Solid_Phase2";
                if (running.Percent >= 100)
                {
                    running.Fragmentation = 0;
                    Finish(running);
                }
                Send(running.InfoLine());
            }
        }

        private void Send(string line)
        {
            foreach (StreamWriter client in clients.ToList())
            {
                try
                {
                    client.WriteLine(line);
                }
                catch (Exception ex) when (ex is IOException || ex is ObjectDisposedException)
                {
                    clients.Remove(client);
                }
            }
        }

        public static int Main(string[] args)
        {
            if (args.Length < 1)
            {
                Console.Error.WriteLine("usage: Agent.exe <drives file> [port] [seconds an action takes]");
                return 2;
            }
            AgentServer server = new AgentServer(args[0],
                                                 args.Length > 1 ? int.Parse(args[1], CultureInfo.InvariantCulture) : 50123,
                                                 args.Length > 2 ? double.Parse(args[2], CultureInfo.InvariantCulture) : 30);
            server.Start();
            Console.WriteLine("agent: listening on 127.0.0.1:" + server.Port);
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }
    }
}
