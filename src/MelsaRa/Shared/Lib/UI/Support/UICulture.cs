using System.Globalization;
using System.Threading;

namespace MelsaRa.Shared.Lib.UI.Support
{
    public static class UICulture
    {
        /// <summary>
        /// Sets the language of the texts for this thread and the ones started later. Numbers and
        /// dates follow formatCode, or the language when formatCode is null and
        /// languageAlsoForFormats is set. An empty or unknown language keeps the system's.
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

                CultureInfo? format = formatCode != null ? CultureInfo.GetCultureInfo(formatCode)
                                    : languageAlsoForFormats ? CultureInfo.CreateSpecificCulture(languageCode) : null;
                if (format != null)
                {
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
