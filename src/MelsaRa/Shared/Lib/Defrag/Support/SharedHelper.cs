using System.Globalization;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Defrag.Support
{
    public static class SharedHelper
    {
        /// <summary>
        /// The product's key under HKEY_LOCAL_MACHINE, written by the setup.
        /// </summary>
        public const string ProductKey = @"SOFTWARE\MelsaRa\Defrag";

        /// <summary>
        /// The language of the system's user interface, such as "de-DE"; empty when it has none.
        /// </summary>
        public static string GetLanguage()
        {
            return CultureInfo.InstalledUICulture.Name;
        }

        /// <summary>
        /// The install location from the registry; null when it is not there.
        /// </summary>
        public static string? GetProductDirectory()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(ProductKey);
                return key?.GetValue("InstallLocation") as string;
            }
            catch (Exception)
            {
                return null;
            }
        }
    }
}
