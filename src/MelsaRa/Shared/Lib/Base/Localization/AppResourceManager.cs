using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Resources;

namespace MelsaRa.Shared.Lib.Base.Localization
{
    /// <summary>
    /// A ResourceManager whose strings have their #NAME# placeholders replaced by the texts set
    /// with SetReplacements; the replacements hold for every instance.
    /// </summary>
    public class AppResourceManager : ResourceManager
    {
        private static IReadOnlyDictionary<string, string> replacements = new Dictionary<string, string>();

        public AppResourceManager()
        {
        }

        public AppResourceManager(string baseName, Assembly assembly) : base(baseName, assembly)
        {
        }

        public static void SetReplacements(ReplacementTexts texts)
        {
            replacements = new Dictionary<string, string>(texts.Texts);
        }

        public override string? GetString(string name, CultureInfo? culture)
        {
            string? text = base.GetString(name, culture);
            if (text is null)
                return null;
            foreach (KeyValuePair<string, string> replacement in replacements)
                text = text.Replace(replacement.Key, replacement.Value);
            return text;
        }

        public class ReplacementTexts
        {
            internal readonly Dictionary<string, string> Texts = new Dictionary<string, string>();

            public void AddReplacement(string key, string text)
            {
                Texts[key] = text;
            }

            /// <summary>
            /// Replaces the placeholders that stand inside the replacement texts themselves, as
            /// often as they nest; a text never takes its own placeholder.
            /// </summary>
            public void Finish()
            {
                for (int pass = 0; pass < Texts.Count; pass++)
                {
                    bool changed = false;
                    foreach (string key in new List<string>(Texts.Keys))
                    {
                        string text = Texts[key];
                        foreach (KeyValuePair<string, string> other in Texts)
                        {
                            if (other.Key != key)
                                text = text.Replace(other.Key, other.Value);
                        }
                        changed |= text != Texts[key];
                        Texts[key] = text;
                    }
                    if (!changed)
                        return;
                }
            }
        }
    }
}
