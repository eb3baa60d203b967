/*
 * Gives the WPF tray its texts as typed properties over a single resource manager created on first
 * use. On every read, each property fetches the entry whose key is its own name.
 */
using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Defrag.Tray.WinApp.Properties;

/// <summary>
/// The tray's texts (Resources.resx beside it), with the product's placeholders replaced.
/// </summary>
internal static class Resources
{
    /// <summary>
    /// This base name differs from the other tray's, so each assembly reads only its own resx.
    /// </summary>
    internal static ResourceManager ResourceManager { get; } = new AppResourceManager("MelsaRa.Defrag.Tray.WinApp.Properties.Resources", typeof(Resources).Assembly);

    internal static string TrayIconText_Defrag => ResourceManager.GetString(nameof(TrayIconText_Defrag))!;
    internal static string StartDefrag => ResourceManager.GetString(nameof(StartDefrag))!;
    internal static string ShowStatusWindow => ResourceManager.GetString(nameof(ShowStatusWindow))!;
    internal static string Pause => ResourceManager.GetString(nameof(Pause))!;
    internal static string Stop => ResourceManager.GetString(nameof(Stop))!;
    internal static string StartHibernationMode => ResourceManager.GetString(nameof(StartHibernationMode))!;
    internal static string StopHibernationMode => ResourceManager.GetString(nameof(StopHibernationMode))!;
    internal static string Exit => ResourceManager.GetString(nameof(Exit))!;
    internal static string ProgressPercentageFormat => ResourceManager.GetString(nameof(ProgressPercentageFormat))!;
    internal static string Ready => ResourceManager.GetString(nameof(Ready))!;
    internal static string Background => ResourceManager.GetString(nameof(Background))!;
    /// <summary>
    /// As with every entry here, renaming the property changes the key it looks up, so the resx
    /// entry must follow.
    /// </summary>
    internal static string AppNotFound => ResourceManager.GetString(nameof(AppNotFound))!;
}
