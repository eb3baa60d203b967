using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace MelsaRa.Shared.Lib.Base.Settings
{
    /// <summary>
    /// A settings file of "Name=Value" lines.
    /// </summary>
    internal static class KeyValueFile
    {
        public static Dictionary<string, string> Read(string file)
        {
            // Keys compare ignoring case, and a key repeated later in the file overwrites the
            // earlier value.
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            if (!File.Exists(file))
                return values;
            foreach (string line in File.ReadAllLines(file))
            {
                int separator = line.IndexOf('=');
                // Splits at the first '=', so a value may contain '='. Lines with no '=' or
                // starting with '=' are skipped.
                if (separator > 0)
                    values[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return values;
        }

        public static void Write(string file, Dictionary<string, string> values)
        {
            // GetFullPath makes a bare file name resolve against the current directory, so the
            // folder name is never empty.
            Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
            File.WriteAllLines(file, values.Select(value => value.Key + "=" + value.Value));
        }
    }
}
