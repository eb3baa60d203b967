/*
 * Tests the defrag client against an in-process agent server that each test instance starts and
 * Dispose stops after disconnecting. The client's callbacks write short event names into a locked
 * list, so each test can wait for them or check their order. ConnectAndInit lists an unused port
 * ahead of the agent's port, so every connect must pass over a port that does not answer. The last
 * test swaps the agent for a bare TcpListener that writes hand-made tab-separated lines and counts
 * what ProtocolDiagnostics reports.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;
using Agent;
using MelsaRa.Defrag.Client;
using Xunit;

namespace Trays.Tests
{
    public class ClientTests : IDisposable
    {
        /// <summary>
        /// Field initializers run before the constructor, so the agent is listening before the
        /// client exists.
        /// </summary>
        private readonly AgentServer agent = Wait.StartAgent();
        private readonly List<string> events = new List<string>();
        private readonly Client client;

        public ClientTests()
        {
            // The arguments are positional. Only the init, loss, drive list, pause on, pause off,
            // stop and running info callbacks record anything; all the others are passed null.
            // Per-drive events carry the drive index, and the running info callback records only
            // when isFirstCall is true, so later updates add nothing to the list.
            client = new Client(this,
                _ => Add("init"),
                _ => Add("loss"),
                null, null,
                _ => Add("drivelist"),
                null, null,
                (_, drv) => Add("pauseon " + drv.DriveIndex),
                (_, drv) => Add("pauseoff " + drv.DriveIndex),
                (_, drv) => Add("stop " + drv.DriveIndex),
                null, null,
                (_, drv, isFirstCall) => { if (isFirstCall) Add("first " + drv.DriveIndex); },
                null, null, null);
        }

        public void Dispose()
        {
            client.Disconnect();
            agent.Stop();
        }

        private void Add(string e)
        {
            // Callbacks arrive on the client's own threads while the test thread reads the list,
            // so both Add and Has take the same lock.
            lock (events)
                events.Add(e);
        }

        private bool Has(string e)
        {
            lock (events)
                return events.Contains(e);
        }

        private Drive DriveAt(int i)
        {
            // Reads the drive list under the client's own _lock, so it cannot overlap an update
            // from incoming messages. The null-forgiving operators assume init has completed.
            lock (client._lock)
                return client._driveList!.GetDriveByIndex(i)!;
        }

        private void ConnectAndInit()
        {
            // The unused port comes first, so the connect has to fall through to the agent's port.
            client.Connect(new[] { Wait.UnusedPort(), agent.Port });
            Assert.True(client.IsConnected());
            Assert.True(Wait.Until(client.IsInitSequenceCompleted));
        }

        [Fact]
        public void Connect_TakesTheFirstPortThatAnswers_AndReceivesTheDrivesThenTheirFirstRunningInfo()
        {
            ConnectAndInit();

            Assert.True(Wait.Until(() => Has("init")));
            // The exact order: the drive list, then the first running info of drive 0 and then of
            // drive 1, and init only after all of them.
            lock (events)
                Assert.Equal(new[] { "drivelist", "first 0", "first 1", "init" }, events);
            Assert.Equal(2, client._driveList!.Count);
            MsgDrive c = DriveAt(0).msgDrive;
            Assert.Equal('C', c.cDosDriveLetter);
            Assert.Equal(("System", "NTFS", 305419896u, 1000000ul, 250000ul, 8u, 512u, true, true),
                         (c.VolumeName, c.FileSystemName, c.dwVolumeSerialNumber, c.ullTotalNumberOfClusters, c.ullNumberOfFreeClusters, c.dwSectorsPerCluster, c.dwBytesPerSector, c.bIsNonRotational, c.bIsRecurringDefragmentationEnabled));
            // The second drive has no letter, which shows up as '\0'.
            Assert.Equal('\0', DriveAt(1).msgDrive.cDosDriveLetter);
            Assert.Equal(1250f, DriveAt(0).msgRunningInfo.fFileFragmentationPercent);
            // An index past the last drive gives null rather than an exception.
            Assert.Null(client._driveList.GetDriveByIndex(2));
        }

        [Fact]
        public void Pause_TogglesThePausedState_AndStopEndsTheAction()
        {
            ConnectAndInit();
            Drive c = DriveAt(0);
            client.StartDefragAction(0, DefragAction.ACTIONSTART_COMPLETE_DEFRAG);
            Assert.True(Wait.Until(() => c.driveState.State == DriveState.RunState.Running));

            client.PauseDefragAction(0);
            Assert.True(Wait.Until(() => Has("pauseon 0") && c.driveState.Paused));

            // A second pause call on the same drive toggles the pause back off, raising the
            // pause-off callback.
            client.PauseDefragAction(0);
            Assert.True(Wait.Until(() => Has("pauseoff 0") && !c.driveState.Paused));

            client.StopDefragAction(0);
            // Stop brings the drive back to Ready and its status to idle.
            Assert.True(Wait.Until(() => Has("stop 0") && c.driveState.State == DriveState.RunState.Ready
                                         && c.defragStatus == DefragStatus.DEFRAGSTATUS_Idle));
        }

        [Fact]
        public void LosingTheAgent_RaisesConnectionLoss_ButDisconnectDoesNot()
        {
            ConnectAndInit();
            client.Disconnect();
            Assert.False(client.IsConnected());
            // With a 500 ms limit, Wait.Until returns false here: no loss event came within half a
            // second of a deliberate disconnect.
            Assert.False(Wait.Until(() => Has("loss"), 500));

            // The same client connects again after Disconnect, so the agent stopping next is the
            // only cause of a loss.
            ConnectAndInit();
            agent.Stop();
            Assert.True(Wait.Until(() => Has("loss")));
            Assert.False(client.IsConnected());
            // After the loss the init sequence counts as not completed, so a reconnect has to run
            // it again.
            Assert.False(client.IsInitSequenceCompleted());
        }

        [Fact]
        public void UnreadableLines_AreReportedAsProtocolErrors_AndSkipped()
        {
            List<string> errors = new List<string>();
            Action<string> onError = message => { lock (errors) errors.Add(message); };
            // Port 0 lets the system pick a free port, which is read back from LocalEndpoint.
            TcpListener fake = new TcpListener(IPAddress.Loopback, 0);
            fake.Start();
            ProtocolDiagnostics.ProtocolError += onError;
            try
            {
                // Connect can return before AcceptTcpClient because the listener's backlog takes
                // the connection.
                client.Connect(new[] { ((IPEndPoint)fake.LocalEndpoint).Port });
                using TcpClient served = fake.AcceptTcpClient();
                using StreamWriter writer = new StreamWriter(served.GetStream(), new UTF8Encoding(false)) { NewLine = "\n" };
                // Two well-formed lines are mixed with malformed ones: an unknown keyword, a DRIVE
                // line with a non-numeric field, an INFO line for drive index 7, which was never
                // announced, and an INFO line whose status is DEFRAGSTATUS_Unknown.
                writer.WriteLine("DRIVE\t0\tC\t1\t100\t50\t8\t512\t0\t0\tNTFS\tSystem");
                writer.WriteLine("NONSENSE");
                writer.WriteLine("DRIVE\t1\tD\tnot a number\t100\t50\t8\t512\t0\t0\tNTFS\tData");
                writer.WriteLine("DRIVELIST\t1");
                writer.WriteLine("INFO\t0\tDEFRAGSTATUS_Unknown\t5\t0\tRunning\t0");
                writer.WriteLine("INFO\t7\tDEFRAGSTATUS_Idle\t0\t0\tReady\t0");
                writer.WriteLine("INFO\t0\tDEFRAGSTATUS_Idle\t0\t0\tReady\t0");
                writer.Flush();

                // Init still completes, so the client skips a bad line and keeps reading the ones
                // after it.
                Assert.True(Wait.Until(client.IsInitSequenceCompleted));
                lock (errors)
                    Assert.Equal(4, errors.Count);
                Assert.Equal(1, client._driveList!.Count);
            }
            finally
            {
                // ProtocolError is a static event, so the handler is removed in finally; left
                // attached, it would keep collecting errors from later tests.
                ProtocolDiagnostics.ProtocolError -= onError;
                fake.Stop();
            }
        }
    }
}
