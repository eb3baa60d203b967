// STAND-IN for the product's main programs that the trays start from the product directory
// (BridaVia.exe, caltator.exe, BriraTecMUI.exe): one plain program, copied under each name, that
// shows it was started and with which arguments, on its console and as a line of started.log
// beside it.
using System;
using System.IO;

namespace MainProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string self = Environment.GetCommandLineArgs()[0];
            string line = $"{DateTime.Now:O} {Path.GetFileName(self)} started with arguments [{string.Join("] [", args)}]";
            Console.WriteLine(line);
            File.AppendAllText(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(self))!, "started.log"), line + Environment.NewLine);
            return 0;
        }
    }
}
