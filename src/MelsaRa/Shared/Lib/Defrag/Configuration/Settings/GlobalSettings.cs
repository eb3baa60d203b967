using System.Collections.Generic;
using System.IO;
using MelsaRa.Shared.Lib.Base.Logging;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Defrag.Configuration.Settings
{
    /// <summary>
    /// The settings for all users of the machine, in GlobalSettings.ini of the common data folder.
    /// </summary>
    public class GlobalSettings
    {
        private static string FileName => Path.Combine(SharedConfig.CommonDataPath, "GlobalSettings.ini");

        /// <summary>
        /// True when the file sets LogEnabled=1.
        /// </summary>
        public static bool CheckLogEnabledFromFile => KeyValueFile.Read(FileName).TryGetValue("LogEnabled", out string? enabled) && enabled == "1";

        /// <summary>
        /// The file's LogLevel, Info when it names none.
        /// </summary>
        public LogLevel LogLevel
        {
            get
            {
                Dictionary<string, string> values = KeyValueFile.Read(FileName);
                return values.TryGetValue("LogLevel", out string? text) && Enum.TryParse(text, true, out LogLevel level) ? level : LogLevel.Info;
            }
        }
    }
}
