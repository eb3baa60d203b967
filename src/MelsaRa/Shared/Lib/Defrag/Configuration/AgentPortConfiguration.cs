using System.Linq;
using MelsaRa.Shared.Lib.Defrag.Support;
using Microsoft.Win32;

namespace MelsaRa.Shared.Lib.Defrag.Configuration
{
    /// <summary>
    /// The ports on which the defrag agent listens on this machine.
    /// </summary>
    public static class AgentPortConfiguration
    {
        public const int DefaultPort = 50123;

        /// <summary>
        /// The ports of the registry value AgentPorts in the product's key (comma separated), in
        /// the order to try them; the default port when the value is missing or holds none.
        /// </summary>
        public static int[] ReadPortConfiguration()
        {
            try
            {
                using RegistryKey? key = Registry.LocalMachine.OpenSubKey(SharedHelper.ProductKey);
                int[] ports = (key?.GetValue("AgentPorts") as string ?? "")
                    .Split(',')
                    .Select(text => int.TryParse(text.Trim(), out int port) ? port : 0)
                    .Where(port => port > 0 && port <= 65535)
                    .ToArray();
                if (ports.Length > 0)
                    return ports;
            }
            catch (Exception)
            {
            }
            return new[] { DefaultPort };
        }

        public static string DescribePorts(int[] ports)
        {
            return string.Join(", ", ports);
        }
    }
}
