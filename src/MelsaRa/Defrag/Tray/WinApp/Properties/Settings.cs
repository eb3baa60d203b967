using System.Configuration;

namespace MelsaRa.Defrag.Tray.WinApp.Properties;

/// <summary>
/// The user's settings of the tray, kept by the .NET settings provider.
/// </summary>
internal sealed class Settings : ApplicationSettingsBase
{
    public static Settings Default { get; } = (Settings)Synchronized(new Settings());

    /// <summary>
    /// True until the settings of a former version were carried over.
    /// </summary>
    [UserScopedSetting]
    [DefaultSettingValue("True")]
    public bool SettingsUpgradeNeeded
    {
        get => (bool)this[nameof(SettingsUpgradeNeeded)];
        set => this[nameof(SettingsUpgradeNeeded)] = value;
    }
}
