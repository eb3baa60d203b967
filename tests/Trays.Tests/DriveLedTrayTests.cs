/*
 * Drives the tray through its context menu, as a user would, against an in-process agent.
 * TrayFixture writes the product key to HKLM, then runs the tray's start-up steps and
 * Application.Run on an STA thread. Ui then posts each action to that thread through a hidden
 * control and waits for it. The tests read private fields such as driveIcons and _defragClient by
 * reflection and wait on drive states reported by the agent. Parallel runs are turned off because
 * the fixtures share the registry key, the agent port, started.log and the tray's static client.
 * The exit and LED tests each set up their own.
 */
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Agent;
using DriveLedTray;
using MelsaRa.Defrag.Client;
using MelsaRa.Shared.Lib.Defrag.Support;
using Microsoft.Win32;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Trays.Tests
{
    /// <summary>
    /// The tray as Program.Main starts it (language, settings upgrade, the context run by a
    /// message loop on its own thread), pointed by the registry at a stand-in agent and at the
    /// stand-in main programs.
    /// </summary>
    public sealed class TrayFixture : IDisposable
    {
        /// <summary>
        /// The port is chosen once and kept, so the reconnect test can start a new agent on the
        /// same port.
        /// </summary>
        public readonly int Port = Wait.UnusedPort();
        public AgentServer Agent;
        /// <summary>
        /// The directory holding started.log is found by swapping the test project's path segment
        /// for the MainProgram project's in the output path. This keeps the same
        /// build-configuration subfolders below it.
        /// </summary>
        public readonly string ProductDir = AppDomain.CurrentDomain.BaseDirectory.Replace(Path.Combine("tests", "Trays.Tests"), Path.Combine("stubs", "MainProgram"));
        /// <summary>
        /// Assigned on the UI thread before started is set, so the constructor reads it only after
        /// it exists.
        /// </summary>
        public TrayApplicationContext Tray = null!;
        public readonly Thread UiThread;
        private Control invoker = null!;

        public TrayFixture()
        {
            // The agent is listening before the tray reads its ports from the registry.
            Agent = Wait.StartAgent(Port);
            using (RegistryKey key = Registry.LocalMachine.CreateSubKey(SharedHelper.ProductKey))
            {
                key.SetValue("InstallLocation", ProductDir);
                // Port 1 is listed ahead of the agent's port, so the tray has to try a port before
                // reaching the agent.
                key.SetValue("AgentPorts", "1," + Port);
            }
            // started is set on success and on failure alike, so an exception on the UI thread
            // cannot leave the constructor waiting forever.
            ManualResetEvent started = new ManualResetEvent(false);
            Exception? failure = null;
            UiThread = new Thread(() =>
            {
                try
                {
                    // Same order as Program.Main: the language comes first, then the settings
                    // upgrade, then the context.
                    CallProgram("InitLanguage");
                    CallProgram("UpgradeSettingsIfNeeded");
                    invoker = new Control();
                    // CreateControl gives the control its handle on this thread; without a handle,
                    // BeginInvoke throws, and with it every posted action runs on the tray's
                    // thread.
                    invoker.CreateControl();
                    Tray = new TrayApplicationContext();
                    // Set before Application.Run; actions posted meanwhile wait in the thread's
                    // message queue until the loop starts pumping.
                    started.Set();
                    Application.Run(Tray);
                }
                catch (Exception e)
                {
                    failure = e;
                    started.Set();
                }
            });
            UiThread.SetApartmentState(ApartmentState.STA);
            // A background thread cannot keep the test process alive if its message loop never
            // ends.
            UiThread.IsBackground = true;
            UiThread.Start();
            started.WaitOne();
            Assert.Null(failure);
            // Construction counts as done only once the tray has both of the agent's drives.
            Assert.True(Wait.Until(() => Tray.DefragDriveList.Count == 2));
        }

        /// <summary>
        /// Runs the action on the tray's thread, as a click there would.
        /// </summary>
        public void Ui(Action action)
        {
            IAsyncResult done = invoker.BeginInvoke(action);
            Assert.True(done.AsyncWaitHandle.WaitOne(30000), "the tray's thread answers");
            // EndInvoke rethrows an exception from the action on the test thread, so a failing
            // click fails the test.
            invoker.EndInvoke(done);
        }

        public static object CallProgram(string method, params object[] args)
        {
            // Program is non-public, so its static methods are found by reflection. Passing null
            // instead of an empty array lets parameterless methods be invoked.
            return typeof(TrayApplicationContext).Assembly.GetType("DriveLedTray.Program")
                .GetMethod(method, BindingFlags.NonPublic | BindingFlags.Static)!.Invoke(null, args.Length == 0 ? null : args);
        }

        public void Dispose()
        {
            // After the Exit test the loop may have ended already.
            try
            {
                // BeginInvoke throws InvalidOperationException once the control's handle is gone,
                // which is what the catch covers.
                invoker.BeginInvoke(new Action(Tray.Exit));
            }
            catch (InvalidOperationException)
            {
            }
            // The join is limited to 3 seconds because a second tray thread under Mono may keep
            // its loop (see the note in the exit test).
            UiThread.Join(3000);
            Agent.Stop();
            // false makes the delete quiet if the key is already gone.
            Registry.LocalMachine.DeleteSubKeyTree(SharedHelper.ProductKey, false);
        }
    }

    public class DriveLedTrayTests : IClassFixture<TrayFixture>
    {
        private readonly TrayFixture fixture;
        private readonly TrayApplicationContext tray;

        /// <summary>
        /// The fixture is shared by every test in the class, and a new instance is built for each
        /// test. So each test first stops whatever a previous test started, then waits until every
        /// drive is Ready and Start is enabled again.
        /// </summary>
        public DriveLedTrayTests(TrayFixture fixture)
        {
            this.fixture = fixture;
            tray = fixture.Tray;
            Click("Stop");
            Assert.True(Wait.Until(() => Drives.All(d => d.driveState.State == DriveState.RunState.Ready) && Item("Start").Enabled));
        }

        private IEnumerable<Drive> Drives => tray.DefragDriveList.Select(d => d._srcDrive);

        private ToolStripItem Item(string text)
        {
            // Single throws if no menu item has the text, or if more than one has it.
            return tray.notifyIcon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == text);
        }

        private void Click(string text) => fixture.Ui(() => Item(text).PerformClick());

        /// <summary>
        /// driveIcons is a private dictionary of DriveLED objects; Values is read again on each
        /// access.
        /// </summary>
        private IEnumerable<DriveLED> Leds => ((Dictionary<string, DriveLED>)typeof(TrayApplicationContext)
            .GetField("driveIcons", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(tray)).Values;

        /// <summary>
        /// The saved ShowDriveLED setting, as the IsRunning switch reports it.
        /// </summary>
        private static int SavedShowDriveLed => (int)TrayFixture.CallProgram("IsRunning");

        /// <summary>
        /// Each main program appends its start line to started.log in its own directory.
        /// </summary>
        private string StartedLog => Path.Combine(fixture.ProductDir, "started.log");

        [Fact]
        public void Texts_CarryTheProductNameForTheirPlaceholders()
        {
            // The placeholders in the icon's tooltip and in the first menu item have been replaced
            // by the product name.
            Assert.Equal("ALRITRA Defrag", tray.notifyIcon.Text);
            Assert.Equal("Start ALRITRA Defrag", tray.notifyIcon.ContextMenuStrip.Items[0].Text);
            Assert.All(Leds, led => Assert.StartsWith("DriveLED - drive ", led.notifyIcon!.Text));
        }

        [Fact]
        public void StartMenu_StartsTheMethodOnEveryKnownDrive_OneRunningTheOtherQueued_AndTheStatusWindowShowsIt()
        {
            ToolStripMenuItem start = (ToolStripMenuItem)Item("Start");
            // The Start submenu has seven entries.
            Assert.Equal(7, start.DropDownItems.Count);
            Click("Show status window");
            TrayStatus status = Application.OpenForms.OfType<TrayStatus>().Single();

            // One click starts the method on both drives; the agent runs one and queues the other.
            fixture.Ui(() => start.DropDownItems.Cast<ToolStripItem>().Single(i => i.Text == "Stealth defrag").PerformClick());

            Assert.True(Wait.Until(() => Drives.Count(d => d.driveState.State == DriveState.RunState.Running) == 1
                                         && Drives.Count(d => d.driveState.State == DriveState.RunState.Queued) == 1));
            Assert.All(Drives, d => Assert.Equal(DefragStatus.DEFRAGSTATUS_Stealth, d.defragStatus));
            Assert.True(Wait.Until(() => status.StatusText == "Stealth defrag" && status.SubStatusText.EndsWith(" % done")
                                         && !start.Enabled && Item("Pause / resume").Enabled));

            // The same menu item toggles the window, so a second click closes it.
            Click("Show status window");
            Assert.True(Wait.Until(() => !Application.OpenForms.OfType<TrayStatus>().Any()));
        }

        [Fact]
        public void PauseAndStop_ActOnTheRunningAction()
        {
            fixture.Ui(() => ((ToolStripMenuItem)Item("Start")).DropDownItems[0].PerformClick());
            Assert.True(Wait.Until(() => Drives.Any(d => d.driveState.State == DriveState.RunState.Running) && Item("Pause / resume").Enabled));

            Click("Pause / resume");
            Assert.True(Wait.Until(() => Drives.All(d => d.driveState.Paused)));
            // A status window opened during the pause shows the paused action.
            Click("Show status window");
            TrayStatus status = Application.OpenForms.OfType<TrayStatus>().Single();
            Assert.True(Wait.Until(() => status.StatusText == "Stealth defrag"));
            Click("Show status window");
            Click("Pause / resume");
            Assert.True(Wait.Until(() => Drives.All(d => !d.driveState.Paused)));

            Click("Stop");
            Assert.True(Wait.Until(() => Drives.All(d => d.driveState.State == DriveState.RunState.Ready)));
        }

        [Fact]
        public void StartDefrag_AndLeftClick_StartTheMainPrograms()
        {
            // The log is deleted first, so the two expected lines can only come from this test.
            File.Delete(StartedLog);

            Click("Start ALRITRA Defrag");
            // Nobody clicks in a test, so the left click is raised through NotifyIcon's protected
            // OnClick, found by reflection and run on the tray's thread.
            fixture.Ui(() => typeof(NotifyIcon).GetMethod("OnClick", BindingFlags.NonPublic | BindingFlags.Instance)!
                .Invoke(tray.notifyIcon, new object[] { new MouseEventArgs(MouseButtons.Left, 1, 0, 0, 0) }));

            // Each started program appends one line, so two lines means both have run; 10 seconds
            // allows for process start-up.
            Assert.True(Wait.Until(() => File.Exists(StartedLog) && File.ReadAllLines(StartedLog).Length == 2, 10000));
            string log = File.ReadAllText(StartedLog);
            // One program is started with no arguments and the other with the single argument
            // Monitoring.
            Assert.Contains("BridaVia.exe started with arguments []", log);
            Assert.Contains("caltator.exe started with arguments [Monitoring]", log);
        }

        [Fact]
        public void DriveActivity_HidesAndShowsTheLeds_AndSavesTheSetting_AlsoWhenAskedByTheSwitches()
        {
            Assert.NotEmpty(Leds);
            Click("Hide drive activity");
            // Hiding is checked on every LED icon, and the setting is saved at once as 0.
            Assert.True(Wait.Until(() => Leds.All(led => !led.notifyIcon!.Visible)), "LEDs hidden");
            Assert.Equal(0, SavedShowDriveLed);
            Assert.True(Item("Show drive activity").Enabled);
            // The blink loops see a stop only between their 2 s sleeps; a start before they ended
            // is ignored.
            Thread.Sleep(2500);

            // Main is called in-process with the switch, as a second start of the program would
            // be. It returns 0, and the running tray shows the LEDs again and saves 1.
            Assert.Equal(0, TrayFixture.CallProgram("Main", (object)new[] { "ShowDriveLED" }));
            Assert.True(Wait.Until(() => SavedShowDriveLed == 1 && !Item("Show drive activity").Enabled), "shown by the switch");

            Assert.Equal(0, TrayFixture.CallProgram("Main", (object)new[] { "HideDriveLED" }));
            Assert.True(Wait.Until(() => SavedShowDriveLed == 0 && Item("Show drive activity").Enabled), "hidden by the switch");
            Thread.Sleep(2500);
            Click("Show drive activity");
            // Clicking the menu item saves 1 before PerformClick returns, so no wait is needed.
            Assert.Equal(1, SavedShowDriveLed);
        }

        [Fact]
        public void HibernationMode_DisconnectsFromTheAgent_AndReconnectsWhenStopped()
        {
            // _defragClient is a private static field, so every tray in the process shares the
            // same client.
            MelsaRa.Defrag.Client.Client client = (MelsaRa.Defrag.Client.Client)typeof(TrayApplicationContext)
                .GetField("_defragClient", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null);

            Click("Start hibernation mode");
            // The disconnect has happened by the time the click returns, so the test checks it
            // without waiting.
            Assert.False(client.IsConnected());
            Assert.False(Item("Start hibernation mode").Enabled);

            Click("Stop hibernation mode");
            // Stopping hibernation reconnects before the click returns, and the menu enables only
            // the start item.
            Assert.True(client.IsConnected());
            Assert.True(Item("Start hibernation mode").Enabled);
            Assert.False(Item("Stop hibernation mode").Enabled);
        }

        [Fact]
        public void LosingTheAgent_IsFollowedByAReconnect_OnceItIsBack()
        {
            fixture.Agent.Stop();
            // The pause gives the tray time to see the loss before a new agent listens on the same
            // port.
            Thread.Sleep(200);
            // fixture.Agent is replaced so that the fixture's Dispose stops the new agent.
            fixture.Agent = Wait.StartAgent(fixture.Port);

            // Up to 12 seconds for the tray to reconnect and for a drive to report Ready again.
            Assert.True(Wait.Until(() => Drives.Any(d => d.driveState.State == DriveState.RunState.Ready) && ClientConnected(), 12000));
            // Starting an action after the reconnect shows the client is working again, not just
            // connected.
            fixture.Ui(() => ((ToolStripMenuItem)Item("Start")).DropDownItems[0].PerformClick());
            Assert.True(Wait.Until(() => Drives.Any(d => d.driveState.State == DriveState.RunState.Running)));
        }

        private static bool ClientConnected()
        {
            return ((MelsaRa.Defrag.Client.Client)typeof(TrayApplicationContext)
                .GetField("_defragClient", BindingFlags.NonPublic | BindingFlags.Static)!.GetValue(null)).IsConnected();
        }
    }

    public class DriveLedTrayExitTests
    {
        [Fact]
        public void Exit_TakesEveryIconAway()
        {
            using TrayFixture fixture = new TrayFixture();
            // The icon is kept before Exit, because it is checked afterwards.
            NotifyIcon icon = fixture.Tray.notifyIcon;

            IEnumerable<DriveLED> leds = ((Dictionary<string, DriveLED>)typeof(TrayApplicationContext)
                .GetField("driveIcons", BindingFlags.NonPublic | BindingFlags.Instance)!.GetValue(fixture.Tray)).Values;
            Assert.NotEmpty(leds);

            fixture.Ui(() => icon.ContextMenuStrip.Items.Cast<ToolStripItem>().Single(item => item.Text == "Exit").PerformClick());

            // After Exit the main icon is hidden and each LED has dropped its notify icon.
            Assert.False(icon.Visible);
            Assert.All(leds, led => Assert.Null(led.notifyIcon));
            // Under Mono a second tray thread of one process keeps its message loop after
            // Application.Exit; on the program's only thread the loop ends (see the README).
        }
    }

    public class DriveLedTests
    {
        /// <summary>
        /// Holds what is posted to it until the test runs it, as a busy message loop would.
        /// </summary>
        private sealed class HeldContext : SynchronizationContext
        {
            /// <summary>
            /// LED threads post from other threads while the test reads the list, so every access
            /// takes the list's lock.
            /// </summary>
            public readonly List<Action> Posted = new List<Action>();

            /// <summary>
            /// Post only stores the callback, so nothing posted runs until the test calls it.
            /// </summary>
            public override void Post(SendOrPostCallback d, object? state)
            {
                lock (Posted)
                    Posted.Add(() => d(state));
            }
        }

        [Fact]
        public void Blinking_DrawsOnlyThroughTheContextOfTheThreadThatStartedIt()
        {
            // The thread's previous context is saved and restored in finally, so later tests on
            // this thread are unaffected.
            SynchronizationContext? previous = SynchronizationContext.Current;
            DriveLED led = new DriveLED("C");
            HeldContext context = new HeldContext();
            try
            {
                // The first icon is drawn before the held context is installed, so this drawing is
                // not captured.
                led.DrawIcon(true);
                // Installed before StartBlinking, so blinking takes this context as the one to
                // draw through.
                SynchronizationContext.SetSynchronizationContext(context);
                System.Drawing.Icon drawn = led.notifyIcon!.Icon;
                led.StartBlinking();

                Assert.True(Wait.Until(() => { lock (context.Posted) return context.Posted.Count >= 2; }), "both LEDs reported");
                // Even after two posts the icon is still the same object, so the blink thread drew
                // nothing directly.
                Assert.Same(drawn, led.notifyIcon.Icon);
                lock (context.Posted)
                    context.Posted.ForEach(draw => draw());
                Assert.NotSame(drawn, led.notifyIcon.Icon);
            }
            finally
            {
                SynchronizationContext.SetSynchronizationContext(previous);
                led.Dispose();
            }
        }
    }
}
