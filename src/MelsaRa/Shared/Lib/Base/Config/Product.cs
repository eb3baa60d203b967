using System.Reflection;

namespace MelsaRa.Shared.Lib.Base.Config
{
    /// <summary>
    /// Name and version of the running program, from its assembly.
    /// </summary>
    public static class Product
    {
        private static Assembly Program => Assembly.GetEntryAssembly() ?? typeof(Product).Assembly;

        public static string ProductName => Program.GetCustomAttribute<AssemblyProductAttribute>()?.Product ?? Program.GetName().Name!;

        public static string VersionString => Program.GetCustomAttribute<AssemblyInformationalVersionAttribute>()?.InformationalVersion
                                              ?? Program.GetName().Version!.ToString();
    }
}
