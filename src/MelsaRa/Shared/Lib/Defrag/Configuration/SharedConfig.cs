using System.IO;
using MelsaRa.Shared.Lib.Defrag.Configuration.Settings;

namespace MelsaRa.Shared.Lib.Defrag.Configuration
{
    public static class SharedConfig
    {
        public static UserSettings UserSettings { get; } = new UserSettings();
        public static GlobalSettings GlobalSettings { get; } = new GlobalSettings();

        /// <summary>
        /// The folder shared by all users of the machine.
        /// </summary>
        public static string CommonDataPath => Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "MelsaRa", "Defrag");
        /// <summary>
        /// Computed on each read. On a default Windows install the tray log is
        /// C:\ProgramData\MelsaRa\Defrag\Logs\TrayApp.log.
        /// </summary>
        public static string LoggingPath => Path.Combine(CommonDataPath, "Logs");
        public static string TrayAppLoggingFilename => Path.Combine(LoggingPath, "TrayApp.log");
    }
}
