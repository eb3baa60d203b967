/*
 * Exposes the shared names of defrag methods, tools and agent states as public typed properties
 * over one resource manager, which is created on the class's first use. Each property looks up the
 * resx entry named like itself on every read.
 */
using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Defrag.Shared.Properties
{
    /// <summary>
    /// The shared names of the defrag methods, tools and agent states (Resources.resx beside it).
    /// </summary>
    public static class Resources
    {
        /// <summary>
        /// It is public so other assemblies can reuse this manager. Its base name must equal the
        /// manifest name of the compiled resx beside it.
        /// </summary>
        public static ResourceManager ResourceManager { get; } = new AppResourceManager("MelsaRa.Defrag.Shared.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// Each key is the property name through nameof, so a property and its resx entry must be
        /// renamed together. The ! silences the nullable warning but does not check that the entry
        /// exists.
        /// </summary>
        public static string DefragMethod_STEALTH => ResourceManager.GetString(nameof(DefragMethod_STEALTH))!;
        public static string DefragMethod_SPACE => ResourceManager.GetString(nameof(DefragMethod_SPACE))!;
        public static string DefragMethod_SOLID_Quick => ResourceManager.GetString(nameof(DefragMethod_SOLID_Quick))!;
        public static string DefragMethod_SOLID_Complete => ResourceManager.GetString(nameof(DefragMethod_SOLID_Complete))!;
        public static string DefragMethod_SOLID_Phase1 => ResourceManager.GetString(nameof(DefragMethod_SOLID_Phase1))!;
        public static string DefragMethod_SOLID_Phase2 => ResourceManager.GetString(nameof(DefragMethod_SOLID_Phase2))!;
        public static string DefragMethod_COMPLETE_Name => ResourceManager.GetString(nameof(DefragMethod_COMPLETE_Name))!;
        public static string DefragMethod_COMPLETE_Modified => ResourceManager.GetString(nameof(DefragMethod_COMPLETE_Modified))!;
        public static string DefragMethod_COMPLETE_Access => ResourceManager.GetString(nameof(DefragMethod_COMPLETE_Access))!;
        public static string DefragMethod_OPTIMIZE => ResourceManager.GetString(nameof(DefragMethod_OPTIMIZE))!;
        public static string DefragMethod_OPTIMIZE_Quick => ResourceManager.GetString(nameof(DefragMethod_OPTIMIZE_Quick))!;
        public static string DefragMethod_OPTIMIZE_Complete => ResourceManager.GetString(nameof(DefragMethod_OPTIMIZE_Complete))!;
        /// <summary>
        /// Tool names, looked up the same way as the method names above.
        /// </summary>
        public static string Tools_CheckDisk => ResourceManager.GetString(nameof(Tools_CheckDisk))!;
        public static string Tools_SSDTRIM => ResourceManager.GetString(nameof(Tools_SSDTRIM))!;
        public static string Tools_DiskCleaner => ResourceManager.GetString(nameof(Tools_DiskCleaner))!;
        /// <summary>
        /// Agent state names. Like the others they are read anew each time, so this class caches no
        /// text.
        /// </summary>
        public static string Status_Idle => ResourceManager.GetString(nameof(Status_Idle))!;
        public static string Status_Analysis => ResourceManager.GetString(nameof(Status_Analysis))!;
        public static string Status_BackgroundOptimizing => ResourceManager.GetString(nameof(Status_BackgroundOptimizing))!;
        public static string Status_AOFastOptimizing => ResourceManager.GetString(nameof(Status_AOFastOptimizing))!;
        public static string Status_AODeepOptimizing => ResourceManager.GetString(nameof(Status_AODeepOptimizing))!;
        public static string Status_AppAction => ResourceManager.GetString(nameof(Status_AppAction))!;
        public static string Status_Scheduled => ResourceManager.GetString(nameof(Status_Scheduled))!;
    }
}
