using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    public static class ResourceLanguageAvailability
    {
        public static readonly string[] SupportedLanguageCodes = { "en", "de", "fr", "es", "it" };

        /// <summary>
        /// The codes for which the resource manager finds strings of their own; the neutral
        /// language lives in the main assembly and always counts.
        /// </summary>
        public static List<string> GetAvailableLanguageCodes(ResourceManager resourceManager, IEnumerable<string> codes, string neutralCode)
        {
            return codes.Where(code => code == neutralCode
                                       || resourceManager.GetResourceSet(CultureInfo.GetCultureInfo(code), true, false) != null)
                        .ToList();
        }

        /// <summary>
        /// The wanted language when it is available, else its parent language ("de" for "de-AT");
        /// an empty wanted code takes the system's language. What is not available gives
        /// fallbackCode.
        /// </summary>
        public static string ResolveLanguageCode(string? wantedCode, IEnumerable<string> availableCodes, string? defaultCode, string fallbackCode)
        {
            string wanted = string.IsNullOrEmpty(wantedCode) ? CultureInfo.InstalledUICulture.Name : wantedCode!;
            foreach (string code in new[] { wanted, wanted.Split('-')[0] })
            {
                string? found = availableCodes.FirstOrDefault(available => string.Equals(available, code, StringComparison.OrdinalIgnoreCase));
                if (found != null)
                    return found;
            }
            return fallbackCode;
        }
    }
}
