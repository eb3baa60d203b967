using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Agent;

namespace Trays.Tests
{
    internal static class Wait
    {
        /// <summary>
        /// Polls the condition for up to the given time.
        /// </summary>
        public static bool Until(Func<bool> condition, int milliseconds = 5000)
        {
            Stopwatch watch = Stopwatch.StartNew();
            while (!condition())
            {
                if (watch.ElapsedMilliseconds > milliseconds)
                    return false;
                Thread.Sleep(20);
            }
            return true;
        }

        public static int UnusedPort()
        {
            TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// A running stand-in agent with a drive C: (recurring defrag on) and a drive without a
        /// letter; an action takes 30 s, so that none ends while a test acts on it.
        /// </summary>
        public static AgentServer StartAgent(int port = 0)
        {
            string file = Path.GetTempFileName();
            File.WriteAllLines(file, new[]
            {
                "C;System;NTFS;305419896;1000000;250000;8;512;1;1;1250",
                "-;Backup;NTFS;2271560481;2000000;1000000;8;512;0;0;3475",
            });
            AgentServer agent = new AgentServer(file, port, 30);
            agent.Start();
            return agent;
        }
    }
}
