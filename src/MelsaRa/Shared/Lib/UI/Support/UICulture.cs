using System.Globalization;
using System.Threading;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class UICulture
    {
        /// <summary>
        /// Sets the language of the texts for this thread and the ones started later. Numbers and
        /// dates follow the language when languageAlsoForFormats is set. An empty or unknown
        /// language keeps the system's.
        /// </summary>
        public static void SetCurrentCulture(string? languageCode, string? formatCode = null, bool languageAlsoForFormats = true)
        {
            if (string.IsNullOrEmpty(languageCode))
                return;
            try
            {
                CultureInfo language = CultureInfo.GetCultureInfo(languageCode);
                Thread.CurrentThread.CurrentUICulture = language;
                CultureInfo.DefaultThreadCurrentUICulture = language;

                if (languageAlsoForFormats)
                {
                    CultureInfo format = CultureInfo.CreateSpecificCulture(languageCode);
                    Thread.CurrentThread.CurrentCulture = format;
                    CultureInfo.DefaultThreadCurrentCulture = format;
                }
            }
            catch (CultureNotFoundException)
            {
            }
        }
    }
}
