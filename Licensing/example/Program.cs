/*
 * Does the host's part for the add-in's internal classes: from a flat-pattern file, an output
 * folder, a thickness in mm and a material name, it runs each job through the real classes and
 * prints what it returned. It works on copies in the output folder, never on the input file.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using DXFExport.Licence;
using Licensing;
using SolidWorks.Interop.sldworks;

namespace LicensingExample
{
    internal static class Program
    {
        /// <summary>
        /// Returns 2 for a wrong argument count and 0 after the last job; an exception from any
        /// step is not caught here, so it stops every later step.
        /// </summary>
        private static int Main(string[] args)
        {
            if (args.Length != 4)
            {
                Console.WriteLine("usage: LicensingExample.exe FLAT_PATTERN.dxf OUTPUT_FOLDER THICKNESS_MM MATERIAL");
                return 2;
            }
            string output = args[1];
            // Invariant culture makes "1.5" parse the same on every locale, and text that is not a
            // number throws a FormatException before any folder or file is touched.
            double thickness = double.Parse(args[2], CultureInfo.InvariantCulture);
            Directory.CreateDirectory(output);
            // Each job gets its own copy of the input under the given name, overwriting an earlier
            // copy, so jobs that change a file in place never see each other's changes.
            Func<string, string> copy = name =>
            {
                string path = Path.Combine(output, name);
                File.Copy(args[0], path, true);
                return path;
            };

            EssaiData trial = LicenceStore.MergeTrialData(DateTime.UtcNow);
            Console.WriteLine("trial: start {0:u}, last seen {1:u}", trial.DebutUtc, trial.DerniereVueUtc);
            // The licence round trip saves an empty cache, reports whether a load finds something,
            // deletes the file, then reports again.
            LicenceStore.SaveLicence(new LicenceCache());
            Console.Write("licence: saved, loaded {0}", LicenceStore.LoadLicence() != null);
            LicenceStore.DeleteLicenceFile();
            Console.WriteLine(", deleted, loaded after delete {0}", LicenceStore.LoadLicence() != null);

            Console.WriteLine("language: {0}, a localized text: {1}", Localizer.Language, Localizer.Localize(Strings.ru()));
            Console.WriteLine("gauge of {0} mm {1}: {2} (metric {3})", thickness, args[3], WireGauge.FindGaugeNumber(thickness, args[3]), WireGauge.UseMetric);

            // A 100 x 50 mm plate with a hole of 10 mm at (30, 25), in metres as the host gives it;
            // the frame puts the origin at the plate's far corner and turns it a quarter.
            double t = thickness / 1000;
            // This gives eight vertices: the four plate corners at z = 0, and the same four at z =
            // thickness in metres.
            var vertices = new List<IVertex>();
            foreach (double z in new[] { 0, t })
                foreach (double[] c in new[] { new[] { 0, 0.0 }, new[] { 0.1, 0 }, new[] { 0.1, 0.05 }, new[] { 0, 0.05 } })
                    vertices.Add(new Vertex(c[0], c[1], z));
            // Besides the two circle edges added next, each with centre (0.03, 0.025, z), axis (0,
            // 0, 1) and radius 0.005, one edge is built from null curve data.
            var edges = new List<IEdge> { new Edge(new CurveData(null)) };
            foreach (double z in new[] { 0, t })
                edges.Add(new Edge(new CurveData(new[] { 0.03, 0.025, z, 0, 0, 1, 0.005 })));
            // GetPoints subtracts Origin, takes the dot product with each Transform column and
            // scales by 1000, so the first output is -dy and the second dx: corner (0, 0, 0)
            // becomes (50, -100, 0), the far corner becomes (0, 0, 0), and the hole centre at z =
            // 0 becomes (25, -70, 0).
            BodyPointCollector collector = new BodyPointCollector
            {
                Body = new Body(vertices.ToArray(), edges.ToArray()),
                Origin = new[] { 0.1, 0.05, 0 },
                Transform = new double[,] { { 0, 1, 0 }, { -1, 0, 0 }, { 0, 0, 1 } }
            };
            Console.WriteLine("body points (mm): {0}", string.Join(" ", collector.GetPoints().Select(p => "(" + string.Join(", ", p.Select(v => v.ToString("0.##", CultureInfo.InvariantCulture))) + ")")));

            string pattern = copy("pattern.dxf");
            Console.WriteLine("extents: {0}", Size(DxfWriter.ReadExtents(pattern)));
            string profiles = copy("profiles.dxf");
            DxfWriter.ConvertProfiles(profiles);
            // The length is read after the conversion, so it is the size of the converted file.
            Console.WriteLine("profiles converted: {0} ({1} bytes)", profiles, new FileInfo(profiles).Length);
            SheetLayout layout = DxfWriter.LoadOutline(pattern);
            Console.WriteLine("outline: {0} loops, {1} x {2}", layout.Loops.Count, layout.Width, layout.Height);
            // All loops' points are pooled into one list, and the angle returned is in radians, as
            // the conversion on the next line shows.
            double angle = DxfWriter.MinAreaRotation(layout.Loops.SelectMany(l => l).ToList());
            Console.WriteLine("min-area rotation: {0:0.###} degrees", angle * 180 / Math.PI);
            // The rotation and the mirror get separate copies, so each starts from the unchanged
            // input rather than from the other's result.
            string rotated = copy("rotated.dxf"), mirrored = copy("mirrored.dxf");
            DxfWriter.RotateFile(rotated, angle);
            DxfWriter.MirrorFile(mirrored);
            Console.WriteLine("rotated: {0}; mirrored: {1}", rotated, mirrored);

            List<Dimension> dimensions = SheetWriter.BuildDimensions(layout, new List<double[]> { new[] { 1.0, layout.Width } });
            Sheet sheet = new Sheet { Title = Path.GetFileNameWithoutExtension(args[0]), Revision = 1, Width = layout.Width, Height = layout.Height, Outlines = layout.Loops, Dimensions = dimensions };
            Console.WriteLine("report ({0} dimensions): {1}", dimensions.Count, SheetWriter.WriteSheetFile(output, sheet.Title, "report.html", new List<Sheet> { sheet }));

            // Unlike the jobs above, this one builds a new file from scratch instead of working on
            // a copy of the input.
            DxfWriter writer = new DxfWriter();
            writer.WriteLine(0, 0, 100, 0);
            writer.WriteCircle(30, 25, 5);
            writer.WriteArc(100, 25, 25, 270, 90);
            string small = Path.Combine(output, "small.dxf");
            writer.SaveFile(small);
            Console.WriteLine("written: {0}, extents {1}", small, Size(writer.GetExtents()));
            return 0;
        }

        /// <summary>
        /// Only the first two entries are shown, with up to three decimals: {100, 50.12345} gives
        /// "100 x 50.123", and an array shorter than two throws.
        /// </summary>
        private static string Size(double[] extents)
        {
            return string.Format(CultureInfo.InvariantCulture, "{0:0.###} x {1:0.###}", extents[0], extents[1]);
        }
    }
}
