/*
 * Gives the tray typed access to its texts and its icon. One resource manager is built on the
 * class's first use, and every text property asks it for the entry whose key is the property's own
 * name. Nothing is cached beyond the manager, so each read repeats the lookup.
 */
using System.Drawing;
using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace DriveLedTray.Properties
{
    /// <summary>
    /// The tray's texts (Resources.resx beside it), with the product's placeholders replaced, and
    /// its icon.
    /// </summary>
    internal static class Resources
    {
        /// <summary>
        /// The base name must equal the manifest name of the compiled resx beside it, or the
        /// lookups below find nothing.
        /// </summary>
        internal static ResourceManager ResourceManager { get; } = new AppResourceManager("DriveLedTray.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Each read opens the embedded stream and builds a new Icon, so every caller gets its own
        /// object to dispose. The name must match the embedded .ico's manifest name, or
        /// GetManifestResourceStream yields null and no Icon can be built.
        /// </summary>
        internal static Icon pure => new Icon(typeof(Resources).Assembly.GetManifestResourceStream("DriveLedTray.Resources.pure.ico"));

        /// <summary>
        /// Through nameof, the property name is the resource key, so renaming a property means
        /// renaming its resx entry too. The ! only quiets the nullable warning and does not guard
        /// against a missing entry.
        /// </summary>
        internal static string TrayIconText_Defrag => ResourceManager.GetString(nameof(TrayIconText_Defrag))!;
        internal static string TrayIconText_DriveLED => ResourceManager.GetString(nameof(TrayIconText_DriveLED))!;
        internal static string StartDefrag => ResourceManager.GetString(nameof(StartDefrag))!;
        internal static string ShowStatusWindow => ResourceManager.GetString(nameof(ShowStatusWindow))!;
        internal static string Start => ResourceManager.GetString(nameof(Start))!;
        internal static string Pause => ResourceManager.GetString(nameof(Pause))!;
        internal static string Stop => ResourceManager.GetString(nameof(Stop))!;
        internal static string ShowDriveActivity => ResourceManager.GetString(nameof(ShowDriveActivity))!;
        internal static string HideDriveActivity => ResourceManager.GetString(nameof(HideDriveActivity))!;
        internal static string StartHibernationMode => ResourceManager.GetString(nameof(StartHibernationMode))!;
        internal static string StopHibernationMode => ResourceManager.GetString(nameof(StopHibernationMode))!;
        internal static string Exit => ResourceManager.GetString(nameof(Exit))!;
        internal static string Explore => ResourceManager.GetString(nameof(Explore))!;
        internal static string ProgressPercentageFormat => ResourceManager.GetString(nameof(ProgressPercentageFormat))!;
        internal static string Ready => ResourceManager.GetString(nameof(Ready))!;
        internal static string Analyze => ResourceManager.GetString(nameof(Analyze))!;
        internal static string Background => ResourceManager.GetString(nameof(Background))!;
        internal static string AutoOptimizeFast => ResourceManager.GetString(nameof(AutoOptimizeFast))!;
        internal static string AutoDefragThorough => ResourceManager.GetString(nameof(AutoDefragThorough))!;
        internal static string SelectiveOptimization => ResourceManager.GetString(nameof(SelectiveOptimization))!;
    }
}
