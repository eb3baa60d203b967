using System.Collections.Generic;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    public enum ViewMode
    {
        System,
        Light,
        Dark,
    }

    /// <summary>
    /// The values of the user settings file that every program needs before it shows anything.
    /// </summary>
    public class BasicUserSettings
    {
        public const string LanguageKey = "Language";
        public const string AppViewModeKey = "AppViewMode";

        public string LanguageCulture { get; private set; } = "";
        public bool IsLanguageNotSet => string.IsNullOrEmpty(LanguageCulture);
        public ViewMode AppViewMode { get; private set; }

        public void Init(string file)
        {
            Dictionary<string, string> values = KeyValueFile.Read(file);
            // A missing key leaves the culture empty, which IsLanguageNotSet reports.
            LanguageCulture = values.TryGetValue(LanguageKey, out string? language) ? language : "";
            // The name is matched ignoring case, so "dark" gives Dark. A missing or unreadable
            // value falls back to System.
            AppViewMode = values.TryGetValue(AppViewModeKey, out string? mode) && Enum.TryParse(mode, true, out ViewMode viewMode)
                ? viewMode
                : ViewMode.System;
        }
    }
}
