using System;
using System.Diagnostics;
using System.IO;

namespace Ixdalin.Ddm.Logger
{
    /// <summary>
    /// Writes the log of one program into one file in the log folder.
    /// </summary>
    public class LogManager
    {
        private static readonly string[] LevelNames = { "TRACE", "DEBUG", "INFO", "FUNCTIONAL", "WARNING", "ERROR", "FATAL" };

        private static readonly Lazy<LogManager> Instance = new Lazy<LogManager>(() => new LogManager());

        private readonly object writeLock = new object();

        /// <summary>
        /// The log folder; when it is not set, the Logs folder of the download manager's program data.
        /// </summary>
        public static string LogFilePath { get; set; }

        public static LogManager GetInstance()
        {
            return Instance.Value;
        }

        /// <summary>
        /// Appends one line to the program's log file; a failure to write is swallowed.
        /// </summary>
        public void WriteLog(string message, LogLevelStates level)
        {
            try
            {
                string folder = LogFilePath ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData), "Ixdalin", "DownloadManager", "Logs");
                Directory.CreateDirectory(folder);
                string file = Path.Combine(folder, Process.GetCurrentProcess().ProcessName + ".log");
                lock (this.writeLock)
                {
                    File.AppendAllText(file, string.Format("{0:yyyy-MM-dd HH:mm:ss.fff} [{1}] {2}{3}", DateTime.Now, LevelNames[(int)level], message, Environment.NewLine));
                }
            }
            catch (Exception)
            {
                // Logging must never break the caller, which is often a catch block.
            }
        }
    }
}
