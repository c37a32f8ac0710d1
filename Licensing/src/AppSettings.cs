/*
 * The saved options, read from a JSON file in the data folder. A missing file gives empty values.
 */
using System.IO;
using System.Text;
using System.Web.Script.Serialization;

namespace Licensing
{
    internal class AppSettings
    {
        /// <summary>The saved interface language code.</summary>
        public string PrimaryOption { get; set; } = string.Empty;

        /// <summary>The saved unit setting.</summary>
        public string SecondaryFlag { get; set; } = string.Empty;

        public static string FilePath()
        {
            return Path.Combine(AppConfig.DataFolder(), "settings.json");
        }

        public static AppSettings Load()
        {
            string path = FilePath();
            if (!File.Exists(path)) return new AppSettings();
            return new JavaScriptSerializer().Deserialize<AppSettings>(File.ReadAllText(path, Encoding.UTF8));
        }
    }
}
