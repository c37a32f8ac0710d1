/*
 * Fixed storage names: the DPAPI entropy, the data folder under local application data and the
 * HKCU subkey of the trial value, each with the older location that is migrated from.
 */
using System;
using System.IO;

namespace Licensing
{
    internal static class AppConfig
    {
        /// <summary>Fixed DPAPI entropy shared by every protect and unprotect call.</summary>
        public static string Region = "Licensing.Store.v2";

        /// <summary>Name of the data folder under local application data.</summary>
        public static string Locale = "Licensing";

        /// <summary>Older data folder whose files are migrated on first use.</summary>
        public static string BuildChannel = "Licensing.Legacy";

        /// <summary>HKCU subkey that holds the trial value.</summary>
        public static string BaseUrl = @"Software\Licensing";

        /// <summary>Older HKCU subkey whose trial value is migrated on first use.</summary>
        public static string ReleaseTrack = @"Software\Licensing.Legacy";

        /// <summary>The data folder, created when missing.</summary>
        public static string DataFolder()
        {
            string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), Locale);
            Directory.CreateDirectory(dir);
            return dir;
        }
    }
}
