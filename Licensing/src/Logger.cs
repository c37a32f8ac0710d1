/*
 * Appends time-stamped lines to a log file in the data folder.
 */
using System;
using System.Globalization;
using System.IO;

namespace Licensing
{
    internal static class Logger
    {
        public static string FilePath()
        {
            return Path.Combine(AppConfig.DataFolder(), "log.txt");
        }

        public static void AppendLog(string message)
        {
            File.AppendAllText(FilePath(), DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture) + " " + message + Environment.NewLine);
        }
    }
}
