/*
 * Formats each message as a timestamped line with a level and a printer tag, prints it to the
 * console, then appends it to a per-day file in a Logs folder next to the executable. The static
 * constructor resolves and creates that folder once. Every write recomputes the file name from the
 * current date, so no file handle stays open between calls. A shared lock serializes the appends.
 */
using System;

namespace Melnelin.Local.Client
{
    /// <summary>
    /// Structured logger for printer pipeline.
    /// Writes to console AND to a daily rotating log file.
    /// </summary>
    public static class PrintLogger
    {
        private static readonly object _fileLock = new object();
        private static string _logDirectory;

        static PrintLogger()
        {
            _logDirectory = System.IO.Path.Combine(
                AppDomain.CurrentDomain.BaseDirectory, "Logs");
            System.IO.Directory.CreateDirectory(_logDirectory);
        }

        /// <summary>Gets the path to today's log file.</summary>
        private static string LogFilePath
        {
            get
            {
                // Uses local time, so the switch to a new file follows the machine's clock and
                // time zone.
                string filename = string.Format("print_{0:yyyy-MM-dd}.log", DateTime.Now);
                return System.IO.Path.Combine(_logDirectory, filename);
            }
        }

        public static void Info(string printerName, string message)
        {
            Write("INFO", printerName, message);
        }

        public static void Success(string printerName, string message)
        {
            // Level tags are padded to four characters so the columns line up across lines.
            Write("OK  ", printerName, message);
        }

        public static void Warn(string printerName, string message)
        {
            Write("WARN", printerName, message);
        }

        public static void Error(string printerName, string message, Exception ex = null)
        {
            Write("ERR ", printerName, message);
            if (ex != null)
            {
                // Only the exception's type name and message go in a second line; the stack trace
                // and inner exceptions are not written.
                Write("ERR ", printerName, "  → " + ex.GetType().Name + ": " + ex.Message);
            }
        }

        private static void Write(string level, string printerName, string message)
        {
            // A null or empty printer name is logged under the SYSTEM tag.
            string tag = string.IsNullOrEmpty(printerName) ? "SYSTEM" : printerName;
            string line = string.Format("[{0:yyyy-MM-dd HH:mm:ss.fff}] [{1}] [{2}] {3}",
                DateTime.Now, level, tag, message);

            // Console
            Console.WriteLine(line);

            // File (thread-safe append)
            lock (_fileLock)
            {
                try
                {
                    // DateTime.Now is read again here, separately from the timestamp in the line,
                    // so an entry stamped just before midnight can land in the next day's file.
                    System.IO.File.AppendAllText(LogFilePath, line + Environment.NewLine, System.Text.Encoding.UTF8);
                }
                catch
                {
                    // Don't let logging crash the app
                }
            }
        }
    }
}
