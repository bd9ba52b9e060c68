/*
 * Writes each log line to the console and to a daily UTF-8 file in a Logs folder under the
 * application's base directory. Every line carries a timestamp, a four-character level tag and a
 * printer label, which falls back to SYSTEM when empty. A shared lock serializes file appends
 * across threads, and a failed append is swallowed, so logging never throws into its callers.
 */
using System;
using System.IO;
using System.Text;

namespace Melnelin.Local.Client
{
    public static class PrintLogger
    {
        private static readonly object _fileLock = new object();
        private static string _logDirectory;

        /// <summary>
        /// Runs once before first use. CreateDirectory does nothing when the folder already exists.
        /// </summary>
        static PrintLogger()
        {
            _logDirectory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Logs");
            Directory.CreateDirectory(_logDirectory);
        }

        private static string LogFilePath
        {
            get
            {
                // Worked out again on every write, so a process that runs past midnight starts
                // writing to a new file for the new day.
                return Path.Combine(_logDirectory, $"print_{DateTime.Now:yyyy-MM-dd}.log");
            }
        }

        public static void Info(string printerName, string message)
        {
            Write("INFO", printerName, message);
        }

        public static void Success(string printerName, string message)
        {
            // Level tags are padded to four characters so the columns line up.
            Write("OK  ", printerName, message);
        }

        public static void Warn(string printerName, string message)
        {
            Write("WARN", printerName, message);
        }

        /// <summary>
        /// Writes a second line with the exception's type and message when one is given. The stack
        /// trace is not logged.
        /// </summary>
        public static void Error(string printerName, string message, Exception ex = null)
        {
            Write("ERR ", printerName, message);
            if (ex != null)
            {
                Write("ERR ", printerName, $"  → {ex.GetType().Name}: {ex.Message}");
            }
        }

        private static void Write(string level, string printerName, string message)
        {
            string prefix = string.IsNullOrEmpty(printerName) ? "SYSTEM" : printerName;
            string line = $"[{DateTime.Now:yyyy-MM-dd HH:mm:ss.fff}] [{level}] [{prefix}] {message}";

            Console.WriteLine(line);

            lock (_fileLock)
            {
                try
                {
                    // If this append fails, the line is lost from the file but has already gone to
                    // the console.
                    File.AppendAllText(LogFilePath, line + Environment.NewLine, Encoding.UTF8);
                }
                catch { }
            }
        }
    }
}
