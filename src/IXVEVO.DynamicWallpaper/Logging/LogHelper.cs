using System;
using System.IO;
using Windows.Storage;

namespace IXVEVO.DynamicWallpaper.Logging
{
    /// <summary>
    /// Appends log lines to a file in the app's local folder.
    /// </summary>
    public static class LogHelper
    {
        /// <summary>
        /// Serialises writers within this process so that lines from different threads do not
        /// collide on the file.
        /// </summary>
        private static readonly object _sync = new object();
        /// <summary>
        /// Resolved once, when the type is first used.
        /// </summary>
        private static readonly string _logPath = Path.Combine(ApplicationData.Current.LocalFolder.Path, "IXVEVO.DynamicWallpaper.log");

        /// <summary>
        /// Append one line, with time and level, to the log file.
        /// </summary>
        public static void WriteLog(string message, LogType type = LogType.Info)
        {
            lock (_sync)
            {
                File.AppendAllText(_logPath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff} [{type}] {message}{Environment.NewLine}");
            }
        }
    }
}
