using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace Tests
{
    /// <summary>
    /// Each test gets a scratch folder. The data folder, Mono's registry and its DPAPI keys live
    /// under HOME, which the test command sets to a temporary folder (README, .ci/run).
    /// </summary>
    public abstract class TestBase : IDisposable
    {
        protected readonly string Folder = Path.Combine(Path.GetTempPath(), "tests-" + Guid.NewGuid().ToString("N"));

        protected TestBase()
        {
            Directory.CreateDirectory(Folder);
        }

        public void Dispose()
        {
            Directory.Delete(Folder, true);
        }
    }

    /// <summary>One entity of a DXF file read back: its type and its group pairs.</summary>
    public class DxfRecord
    {
        public string Type;
        public List<KeyValuePair<int, string>> Groups = new List<KeyValuePair<int, string>>();

        public string this[int code] => Groups.Where(g => g.Key == code).Select(g => g.Value).FirstOrDefault();

        public double Number(int code) => double.Parse(this[code], CultureInfo.InvariantCulture);

        public List<double> Numbers(int code) => Groups.Where(g => g.Key == code).Select(g => double.Parse(g.Value, CultureInfo.InvariantCulture)).ToList();
    }

    public static class DxfFile
    {
        /// <summary>The records of one section (HEADER variables come as records of type "9").</summary>
        public static List<DxfRecord> Section(string path, string name)
        {
            string[] lines = File.ReadAllLines(path);
            List<DxfRecord> records = new List<DxfRecord>();
            bool inside = false;
            for (int i = 0; i + 1 < lines.Length; i += 2)
            {
                int code = int.Parse(lines[i].Trim());
                string value = lines[i + 1];
                if (code == 2 && i >= 2 && lines[i - 1] == "SECTION")
                    inside = value == name;
                else if (inside && code == 0 && value == "ENDSEC")
                    inside = false;
                else if (inside && (code == 0 || (name == "HEADER" && code == 9)))
                    records.Add(new DxfRecord { Type = value });
                else if (inside && records.Count > 0)
                    records[records.Count - 1].Groups.Add(new KeyValuePair<int, string>(code, value));
            }
            return records;
        }

        public static List<DxfRecord> Entities(string path) => Section(path, "ENTITIES");

        /// <summary>The entities of the named block.</summary>
        public static List<DxfRecord> Block(string path, string name)
        {
            List<DxfRecord> records = Section(path, "BLOCKS");
            int start = records.FindIndex(r => r.Type == "BLOCK" && r[2] == name);
            Assert.True(start >= 0, "no block " + name);
            return records.Skip(start + 1).TakeWhile(r => r.Type != "ENDBLK").ToList();
        }
    }
}
