using System.IO;
using System.Text;

namespace MelsaRa.Shared.Lib.Base.Logging
{
    /// <summary>
    /// The levels of a message, most severe first.
    /// </summary>
    public enum LogLevel
    {
        /// <summary>
        /// Order matters. A message is written only when its value is not greater than the
        /// configured level, so a configured Warning lets Fatal, Error and Warning through.
        /// </summary>
        Fatal,
        Error,
        Warning,
        Info,
    }

    /// <summary>
    /// A plain text log file, one line a message.
    /// </summary>
    public class Log
    {
        private readonly object writeLock = new object();
        private StreamWriter? writer;
        private string prefix = "";
        private LogLevel level;

        /// <summary>
        /// Opens the file for appending.
        /// </summary>
        public void Initialize(string file, string prefix, LogLevel level, bool deleteOld, bool logReject, bool autoFlush)
        {
            // Appends to an existing file. Before this runs, and after DeInitialize, every write
            // is dropped.
            writer = new StreamWriter(file, true, Encoding.UTF8) { AutoFlush = autoFlush };
            this.prefix = prefix;
            this.level = level;
        }

        /// <summary>
        /// START and FINISH lines are written whatever the level.
        /// </summary>
        public void Start(string productName, string version) => Write("START", productName + " " + version);
        public void Fatal(string message) => Write(LogLevel.Fatal, message);
        public void Error(string message) => Write(LogLevel.Error, message);
        public void Warning(string message) => Write(LogLevel.Warning, message);
        public void Info(string message) => Write(LogLevel.Info, message);
        public void Finish() => Write("FINISH", "");

        public void DeInitialize()
        {
            lock (writeLock)
            {
                writer?.Dispose();
                writer = null;
            }
        }

        private void Write(LogLevel messageLevel, string message)
        {
            if (messageLevel <= level)
                Write(messageLevel.ToString().ToUpperInvariant(), message);
        }

        private void Write(string tag, string message)
        {
            // The lock keeps lines whole across threads and stops DeInitialize from disposing the
            // writer in the middle of a line.
            lock (writeLock)
            {
                writer?.WriteLine($"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} {prefix} {tag} {message}");
            }
        }
    }
}
