using System.Collections.Generic;
using System.IO;
using MelsaRa.Shared.Lib.Base.Settings;

namespace MelsaRa.Shared.Lib.Defrag.Configuration.Settings
{
    /// <summary>
    /// The user's settings file, under the user's application data folder.
    /// </summary>
    public class UserSettings
    {
        public string? Language { get; set; }

        public string GetConfigFilename()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "MelsaRa", "Defrag", "UserSettings.ini");
        }

        /// <summary>
        /// Writes the language into the file; the file's other values stay.
        /// </summary>
        public void Save(bool backup)
        {
            string file = GetConfigFilename();
            Dictionary<string, string> values = KeyValueFile.Read(file);
            if (Language != null)
                values[BasicUserSettings.LanguageKey] = Language;
            KeyValueFile.Write(file, values);
        }
    }
}
