using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;

namespace MelsaRa.Shared.Lib.Base.Support
{
    public static class ProcessManager
    {
        public class Parameters
        {
            public string[]? Args { get; set; }

            /// <summary>
            /// Asks for elevation (the "runas" verb).
            /// </summary>
            public bool RunAsAdmin { get; set; }
        }

        /// <summary>
        /// Starts the program; returns null when no process was started, as for a missing file
        /// or a declined elevation. Empty arguments are left out.
        /// </summary>
        public static Process? StartProcess(string path, Parameters parameters)
        {
            if (!File.Exists(path))
                return null;

            ProcessStartInfo info = new ProcessStartInfo(path, string.Join(" ", (parameters.Args ?? new string[0]).Where(arg => arg.Length > 0)));
            if (parameters.RunAsAdmin)
            {
                info.UseShellExecute = true;
                info.Verb = "runas";
            }
            else
            {
                info.UseShellExecute = false;
            }

            try
            {
                return Process.Start(info);
            }
            catch (Win32Exception)
            {
                return null;
            }
        }
    }
}
