/*
 * Each switch runs as a separate mono process, and the test reads the exit code. HOME is set to a
 * fresh temporary folder for each test instance, because Mono keeps its file-based registry under
 * HOME, so every test starts with an empty registry.
 */
using System.Diagnostics;
using System.IO;
using Xunit;

namespace Trays.Tests
{
    /// <summary>
    /// The built program's switches, each run as its own process with a home folder of its own
    /// (Mono keeps the user's registry and settings there).
    /// </summary>
    public class DriveLedTraySwitchTests
    {
        /// <summary>
        /// xUnit creates one instance per test, so every test gets its own random folder.
        /// </summary>
        private readonly string home = Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Path.GetRandomFileName())).FullName;

        private int Run(string argument)
        {
            // The path is quoted so a base directory containing spaces still reaches the program
            // as one argument.
            ProcessStartInfo info = new ProcessStartInfo("mono", $"\"{Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "DriveLedTray.exe")}\" {argument}")
            {
                UseShellExecute = false,
            };
            info.EnvironmentVariables["HOME"] = home;
            using Process process = Process.Start(info)!;
            // A switch that hangs fails the test after 60 seconds instead of blocking the run.
            Assert.True(process.WaitForExit(60000));
            return process.ExitCode;
        }

        [Fact]
        public void RunOnStart_SetsReadsAndDeletesTheRunValue_AndFailsWithoutTheRunKey()
        {
            // With no Run key yet, IsRunOnStart gives 0, and setting or deleting the value fails
            // with 1.
            Assert.Equal(0, Run("IsRunOnStart"));
            Assert.Equal(1, Run("SetRunOnStart"));
            Assert.Equal(1, Run("DeleteRunOnStart"));

            // Mono stores each registry key as a lower-case folder under HOME; creating this
            // folder creates the current user's Run key.
            string runKey = Path.Combine(home, ".mono", "registry", "CurrentUser", "software", "microsoft", "windows", "currentversion", "run");
            Directory.CreateDirectory(runKey);
            Assert.Equal(0, Run("SetRunOnStart"));
            Assert.Equal(1, Run("IsRunOnStart"));
            // The value is written into the key's values.xml and names the program's executable.
            Assert.Contains("DriveLedTray.exe", File.ReadAllText(Path.Combine(runKey, "values.xml")));
            Assert.Equal(0, Run("DeleteRunOnStart"));
            Assert.Equal(0, Run("IsRunOnStart"));
        }

        [Fact]
        public void IsRunning_ReportsTheShowDriveLedSetting_AndShowHideSignalTheTray()
        {
            // A fresh home gives 1, so the ShowDriveLED setting defaults to shown.
            Assert.Equal(1, Run("IsRunning"));
            Assert.Equal(0, Run("ShowDriveLED"));
            Assert.Equal(0, Run("HideDriveLED"));
        }

        [Fact]
        public void SilentMode_FailsWithOneWhereNoServicesCanBeControlled()
        {
            // Both silent-mode switches exit with 1 here.
            Assert.Equal(1, Run("StartSilentMode"));
            Assert.Equal(1, Run("StopSilentMode"));
        }
    }
}
