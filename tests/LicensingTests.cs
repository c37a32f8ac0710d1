/*
 * Covers licence and trial storage, saved language and unit settings, gauge lookup and body point
 * collection, using the real per-user data folders and the current user's registry hive.
 * MigrationFixture seeds old-location data and triggers LicenceStore's migration once, before any
 * LicenceStoreTests method runs, and records what was moved so later tests can change the same
 * files. The trial tests save, corrupt or delete the file copy and the registry copy and check
 * what MergeTrialData rebuilds. LocalizerTests rewrite the saved settings file and clear static
 * caches by reflection, so each read picks up the new file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Web.Script.Serialization;
using Licensing;
using Microsoft.Win32;
using SolidWorks.Interop.sldworks;
using Xunit;

namespace Tests
{
    using DXFExport.Licence;

    /// <summary>Puts old-location data in place before LicenceStore's first use, which migrates it.</summary>
    public class MigrationFixture
    {
        /// <summary>
        /// NewDir is the folder LicenceStore reads from. The two strings hold the file texts found
        /// there right after migration.
        /// </summary>
        public readonly string NewDir, OldTrial, NewLicence;
        public readonly object MigratedValue;

        public MigrationFixture()
        {
            // Old data goes under the BuildChannel folder and the target folder is under Locale.
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            string oldDir = Path.Combine(local, AppConfig.BuildChannel);
            NewDir = Path.Combine(local, AppConfig.Locale);
            Directory.CreateDirectory(oldDir);
            Directory.CreateDirectory(NewDir);
            File.WriteAllText(Path.Combine(oldDir, Strings.LicenceCacheFileName()), "old licence");
            File.WriteAllText(Path.Combine(oldDir, Strings.TrialFileName()), "old trial");
            // A licence already present in the new folder must survive migration.
            File.WriteAllText(Path.Combine(NewDir, Strings.LicenceCacheFileName()), "new licence");
            // The old trial value is written under the ReleaseTrack key, and the migrated copy is
            // read back from the BaseUrl key.
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.ReleaseTrack))
                key.SetValue(Strings.TrialRegistryValueName(), "old blob");
            // The results are read right after this call, before any test saves or deletes the
            // trial or licence files.
            LicenceStore.LoadLicence();
            OldTrial = File.ReadAllText(Path.Combine(NewDir, Strings.TrialFileName()));
            NewLicence = File.ReadAllText(Path.Combine(NewDir, Strings.LicenceCacheFileName()));
            using (RegistryKey key = Registry.CurrentUser.OpenSubKey(AppConfig.BaseUrl))
                MigratedValue = key.GetValue(Strings.TrialRegistryValueName());
        }
    }

    /// <summary>
    /// xUnit creates one MigrationFixture for the whole class and passes it to each test instance,
    /// so migration happens once.
    /// </summary>
    public class LicenceStoreTests : TestBase, IClassFixture<MigrationFixture>
    {
        private readonly MigrationFixture migration;

        public LicenceStoreTests(MigrationFixture migration)
        {
            this.migration = migration;
        }

        private string TrialFile => Path.Combine(migration.NewDir, Strings.TrialFileName());

        /// <summary>
        /// CreateSubKey opens the key or creates it, and passing false makes DeleteValue do nothing
        /// when the value is already gone.
        /// </summary>
        private static void DeleteRegistryCopy()
        {
            using (RegistryKey key = Registry.CurrentUser.CreateSubKey(AppConfig.BaseUrl))
                key.DeleteValue(Strings.TrialRegistryValueName(), false);
        }

        /// <summary>
        /// Midnight UTC on the given day of a fixed month, so Day(3) comes before Day(9).
        /// </summary>
        private static DateTime Day(int day) => new DateTime(2026, 1, day, 0, 0, 0, DateTimeKind.Utc);

        /// <summary>Old files and the old registry value are copied, nothing is overwritten.</summary>
        [Fact]
        public void FirstUseMigratesOldDataWithoutOverwriting()
        {
            Assert.Equal("old trial", migration.OldTrial);
            Assert.Equal("new licence", migration.NewLicence);
            Assert.Equal("old blob", migration.MigratedValue);
        }

        /// <summary>The licence cache is saved encrypted, loaded and deleted.</summary>
        [Fact]
        public void LicenceIsSavedLoadedAndDeleted()
        {
            LicenceStore.SaveLicence(new LicenceCache());
            string path = Path.Combine(migration.NewDir, Strings.LicenceCacheFileName());
            // An empty cache is not stored as plain "{}" text.
            Assert.NotEqual("{}", File.ReadAllText(path));
            Assert.NotNull(LicenceStore.LoadLicence());
            LicenceStore.DeleteLicenceFile();
            Assert.False(File.Exists(path));
            // Once the file is gone, loading returns null.
            Assert.Null(LicenceStore.LoadLicence());
        }

        /// <summary>With no copy a trial starts now, and both copies are written.</summary>
        [Fact]
        public void NewTrialStartsNowInBothCopies()
        {
            File.Delete(TrialFile);
            DeleteRegistryCopy();
            // With both copies gone, the start and the last-seen time are both the merge time.
            EssaiData trial = LicenceStore.MergeTrialData(Day(7));
            Assert.Equal(new[] { Day(7), Day(7) }, new[] { trial.DebutUtc, trial.DerniereVueUtc });
            // Only the file copy is removed, so the day-7 start comes back from the registry copy.
            File.Delete(TrialFile);
            trial = LicenceStore.MergeTrialData(Day(8));
            Assert.Equal(Day(7), trial.DebutUtc);
        }

        [Fact]
        public void MergeKeepsEarliestStartAndLatestLastSeen()
        {
            LicenceStore.SaveTrialData(new EssaiData { DebutUtc = Day(3), DerniereVueUtc = Day(9) });
            // Keeps the file bytes of the (3, 9) save. The next save writes (5, 12) to both
            // copies, and then the old bytes are put back, so the file and the registry disagree.
            byte[] file = File.ReadAllBytes(TrialFile);
            LicenceStore.SaveTrialData(new EssaiData { DebutUtc = Day(5), DerniereVueUtc = Day(12) });
            File.WriteAllBytes(TrialFile, file);
            EssaiData trial = LicenceStore.MergeTrialData(Day(20));
            // The earliest start (3) and the latest last-seen (12) win, and the merge time of day
            // 20 is not used as last-seen.
            Assert.Equal(new[] { Day(3), Day(12) }, new[] { trial.DebutUtc, trial.DerniereVueUtc });
        }

        [Fact]
        public void DeletedCopyIsRestoredFromTheOther()
        {
            LicenceStore.SaveTrialData(new EssaiData { DebutUtc = Day(2), DerniereVueUtc = Day(4) });
            DeleteRegistryCopy();
            // The file copy alone supplies the start.
            Assert.Equal(Day(2), LicenceStore.MergeTrialData(Day(20)).DebutUtc);
            File.WriteAllText(TrialFile, "corrupt");
            // The unreadable file is ignored, and the registry copy written back by the previous
            // merge supplies the start.
            Assert.Equal(Day(2), LicenceStore.MergeTrialData(Day(20)).DebutUtc);
            File.Delete(TrialFile);
            DeleteRegistryCopy();
            // With neither copy present, a new trial starts at the merge time.
            Assert.Equal(Day(20), LicenceStore.MergeTrialData(Day(20)).DebutUtc);
        }
    }

    public class LocalizerTests : TestBase
    {
        private static void Saved(string primary, string secondary)
        {
            // Writes the settings JSON that is read on first use.
            File.WriteAllText(AppSettings.FilePath(), new JavaScriptSerializer().Serialize(new AppSettings { PrimaryOption = primary, SecondaryFlag = secondary }));
            // Clears the cached language and metric flag, so the next Language or UseMetric read
            // reloads the file just written.
            typeof(Localizer).GetField("language", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
            typeof(WireGauge).GetField("cachedUseMetric", BindingFlags.NonPublic | BindingFlags.Static).SetValue(null, null);
        }

        /// <summary>The saved language picks the translation; formatting follows it.</summary>
        [Fact]
        public void SavedLanguageTranslates()
        {
            Saved(Strings.aek(), "");
            Assert.Equal(Strings.aek(), Localizer.Language);
            Assert.Equal(Strings.aet(), Localizer.Localize(Strings.ru()));
            // The template aaa with 7 gives the translated text aoa.
            Assert.Equal(Strings.aoa(), Localizer.FormatLocalized(Strings.aaa(), 7));
            // A template with no translation is formatted as it stands.
            Assert.Equal("7 x", Localizer.FormatLocalized("{0} x", 7));
        }

        [Fact]
        public void UnsupportedOrMissingLanguageFallsBack()
        {
            string culture = CultureInfo.CurrentUICulture.TwoLetterISOLanguageName;
            // The machine's UI language must not be supported, so a passing fallback cannot have
            // come from the culture.
            Assert.DoesNotContain(culture, Localizer.SupportedLanguages);
            // The upper-case form of a supported code is not accepted and falls back to aeh.
            Saved(Strings.aek().ToUpperInvariant(), "");
            Assert.Equal(Strings.aeh(), Localizer.Language);
            File.Delete(AppSettings.FilePath());
            Saved("", "");
            // Saved clears the cache, and the file is deleted before the next read, so the
            // fallback comes from missing settings.
            File.Delete(AppSettings.FilePath());
            Assert.Equal(Strings.aeh(), Localizer.Language);
            // Setting null clears the choice, and reads fall back again.
            Localizer.Language = null;
            Assert.Equal(Strings.aeh(), Localizer.Language);
        }

        [Fact]
        public void EachLanguagePicksItsSlotAndTheFirstKeepsTheSource()
        {
            string[] translations = { Strings.aev(), Strings.aew(), Strings.aex(), Strings.aey() };
            // The languages at positions 1 to 4 each pick their own translation of rv.
            for (int i = 1; i < 5; i++)
            {
                Localizer.Language = Localizer.SupportedLanguages[i];
                Assert.Equal(translations[i - 1], Localizer.Localize(Strings.rv()));
            }
            // Text with no entry is returned unchanged, and null stays null.
            Assert.Equal("unknown text", Localizer.Localize("unknown text"));
            Assert.Null(Localizer.Localize(null));
            // Under aei the source text is returned unchanged.
            Localizer.Language = Strings.aei();
            Assert.Equal(Strings.rv(), Localizer.Localize(Strings.rv()));
        }

        /// <summary>The metric setting is read once from the saved options.</summary>
        [Fact]
        public void MetricSettingIsReadFromTheSavedOptions()
        {
            Saved("", Strings.ade());
            // ade selects metric and vm selects imperial.
            Assert.True(WireGauge.UseMetric);
            Saved("", Strings.vm());
            Assert.False(WireGauge.UseMetric);
            // Any other value follows the current region's metric setting.
            Assert.Equal(RegionInfo.CurrentRegion.IsMetric, WireGauge.DetectMetric("other"));
            // Setting UseMetric directly overrides the saved option.
            WireGauge.UseMetric = true;
            Assert.True(WireGauge.UseMetric);
        }
    }

    public class WireGaugeTests : TestBase
    {
        /// <summary>1.5 mm of plain steel is gauge 16.</summary>
        [Fact]
        public void FindsGaugeOfPlainSteel()
        {
            // A zero thickness matches no gauge and gives 0.
            Assert.Equal(16, WireGauge.FindGaugeNumber(1.5, "steel"));
            Assert.Equal(0, WireGauge.FindGaugeNumber(0, "steel"));
        }

        /// <summary>
        /// The material text picks which gauge table is searched.
        /// </summary>
        [Theory]
        [InlineData(0.0635, "x" + "adg", 16)]
        [InlineData(0.0625, "adk", 16)]
        [InlineData(0.05082, "ads", 16)]
        [InlineData(0.0635, "adk adg", 16)]
        [InlineData(0.1681, "adk adg", 8)]
        public void MaterialWordsChooseTheTable(double inches, string material, int gauge)
        {
            // Thicknesses are given in inches and converted to millimetres for the lookup.
            Assert.Equal(gauge, WireGauge.FindGaugeNumber(inches * 25.4, material));
        }

        /// <summary>
        /// Each case sits just inside or just outside the matching window around a table entry, and
        /// 0 means no gauge was found.
        /// </summary>
        [Theory]
        [InlineData(0.0049, 38)]
        [InlineData(0.0044, 0)]
        [InlineData(0.2438, 3)]
        [InlineData(0.2441, 0)]
        public void ToleranceIsTwoPercentWithAFloor(double inches, int gauge)
        {
            // No material text is given, so only thickness decides.
            Assert.Equal(gauge, WireGauge.FindGaugeNumber(inches * 25.4, null));
        }
    }

    public class BodyPointCollectorTests
    {
        private static BodyPointCollector Collector(double[,] transform)
        {
            // Two vertices in metres, plus one edge with no curve data and one whose data place a
            // circle centre at (0.05, 0.04, 0).
            Body body = new Body(
                new IVertex[] { new Vertex(0.01, 0.02, 0), new Vertex(0.11, 0.02, 0.003) },
                new IEdge[] { new Edge(new CurveData(null)), new Edge(new CurveData(new[] { 0.05, 0.04, 0.0, 0, 0, 1, 0.005 })) });
            // The origin is the first vertex, so that vertex maps to (0, 0, 0).
            return new BodyPointCollector { Body = body, Origin = new[] { 0.01, 0.02, 0 }, Transform = transform };
        }

        /// <summary>Vertices and circle centres, in mm from the origin.</summary>
        [Fact]
        public void CollectsVerticesAndCircleCentresInMillimetres()
        {
            BodyPointCollector collector = Collector(new double[,] { { 1, 0, 0 }, { 0, 1, 0 }, { 0, 0, 1 } });
            List<double[]> points = collector.GetPoints();
            // Points are offsets from the origin times 1000: (0.1, 0, 0.003) gives (100, 0, 3) and
            // the centre gives (40, 20, 0). The edge with no curve data adds no point.
            Assert.Equal(new double[] { 0, 0, 0, 100, 0, 3, 40, 20, 0 }, points.SelectMany(p => p), new Tolerance(1e-9));
            // Points are computed once, so after Origin changes GetPoints returns the same list
            // object.
            collector.Origin = new double[3];
            Assert.Same(points, collector.GetPoints());
        }

        [Fact]
        public void PointsAreExpressedInTheGivenFrame()
        {
            // Output X is the model's Y, output Y the model's -X.
            List<double[]> points = Collector(new double[,] { { 0, -1, 0 }, { 1, 0, 0 }, { 0, 0, 1 } }).GetPoints();
            // The second vertex's offset of (100, 0, 3) becomes (0, -100, 3).
            Assert.Equal(new double[] { 0, -100, 3 }, points[1], new Tolerance(1e-9));
        }
    }
}
