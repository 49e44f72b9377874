using System;
using System.IO;
using System.Windows.Forms;

namespace WhatsAppClientApp.Classes.Helpers
{
    /// <summary>
    /// Appends timestamped lines to WhatsAppClientApp.log in the program's folder.
    /// </summary>
    public static class AppLogger
    {
        private static readonly object _lock = new object();

        public static string LogFilePath => Path.Combine(Application.StartupPath, "WhatsAppClientApp.log");

        public static void Info(string message) => Write("INFO", message);

        public static void Warn(string message) => Write("WARN", message);

        public static void LogException(Exception ex, string message) => Write("ERROR", message + Environment.NewLine + ex);

        private static void Write(string level, string message)
        {
            try
            {
                lock (_lock)
                {
                    File.AppendAllText(LogFilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{level}] {message}{Environment.NewLine}");
                }
            }
            catch
            {
                // Logging must never stop the program.
            }
        }
    }
}
