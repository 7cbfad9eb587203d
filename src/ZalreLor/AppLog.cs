/*
 * Appends error entries to error.log in a logs folder under local application data. Each entry is
 * the UTC time in round-trip format, a space and the context, then the exception text on the next
 * line (or a placeholder when it is null), followed by a blank line. A process-wide lock
 * serialises appends, and any failure is swallowed.
 */
using System;
using System.Globalization;
using System.IO;

namespace ZalreLor
{
    /// <summary>Error log in the program's folder under local application data.</summary>
    public static class AppLog
    {
        private static readonly object WriteLock = new object();
        private static string directory;

        public static void Initialize()
        {
            directory = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "ZalreLor", "logs");
        }

        public static string GetDirectory()
        {
            // Resolves the folder lazily, so Error works even when Initialize was never called.
            if (directory == null) Initialize();
            return directory;
        }

        /// <summary>
        /// Appends a UTC-stamped entry. It never throws, because the fatal handlers call it.
        /// </summary>
        public static void Error(string context, Exception e)
        {
            try
            {
                string folder = GetDirectory();
                Directory.CreateDirectory(folder);
                string entry = string.Format(CultureInfo.InvariantCulture, "{0:O} {1}{2}{3}{2}{2}",
                    DateTime.UtcNow, context, Environment.NewLine, e == null ? "(no exception)" : e.ToString());
                lock (WriteLock)
                {
                    File.AppendAllText(Path.Combine(folder, "error.log"), entry);
                }
            }
            catch
            {
            }
        }
    }
}
