using System.Resources;
using MelsaRa.Shared.Lib.Base.Localization;

namespace MelsaRa.Shared.Lib.Defrag.Properties
{
    /// <summary>
    /// The shared templates of action texts (Resources.resx beside it).
    /// </summary>
    public static class Resources
    {
        public static ResourceManager ResourceManager { get; } = new AppResourceManager("MelsaRa.Shared.Lib.Defrag.Properties.Resources", typeof(Resources).Assembly);

        /// <summary>
        /// The key is the property name through nameof. A key missing from the resx gives null at
        /// run time despite the "!".
        /// </summary>
        public static string Action_Queued_Template => ResourceManager.GetString(nameof(Action_Queued_Template))!;
        public static string Action_Paused_Template => ResourceManager.GetString(nameof(Action_Paused_Template))!;
    }
}
