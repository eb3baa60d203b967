// STAND-IN for the product's main programs that the trays start from the product directory
// (BridaVia.exe, caltator.exe, BriraTecMUI.exe): one plain program, copied under each name, that
// shows it was started and with which arguments, on its console and as a line of started.log
// beside it.
using System;
using System.IO;
using System.Text;
using System.Threading;

namespace MainProgram
{
    public static class Program
    {
        public static int Main(string[] args)
        {
            string self = Environment.GetCommandLineArgs()[0];
            string line = $"{DateTime.Now:O} {Path.GetFileName(self)} started with arguments [{string.Join("] [", args)}]";
            Console.WriteLine(line);
            byte[] text = Encoding.UTF8.GetBytes(line + Environment.NewLine);
            using FileStream log = new FileStream(Path.Combine(Path.GetDirectoryName(Path.GetFullPath(self))!, "started.log"), FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite);
            // Programs started at once take turns through a lock on the file's first byte, so that
            // each line is appended whole.
            for (int attempt = 0; ; attempt++)
            {
                try
                {
                    log.Lock(0, 1);
                    break;
                }
                catch (IOException) when (attempt < 100)
                {
                    Thread.Sleep(10);
                }
            }
            log.Seek(0, SeekOrigin.End);
            log.Write(text, 0, text.Length);
            return 0;
        }
    }
}
