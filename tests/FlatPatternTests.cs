/*
 * Exercises the flat-pattern code by writing small pattern files into the test folder, running
 * DxfWriter and SheetWriter on them and reading back what they saved. Pattern builds each input
 * from group-code/value pairs made by Line and Square, and Written lists the entity types and
 * layers of a saved file in order, so layer choices can be compared. The rewriting tests compare a
 * file line by line before and after, taking the line above each changed value as its group code.
 * The SheetWriter tests feed a hand-made SheetLayout to BuildDimensions to check how side-line
 * dimensions are matched, sorted and numbered.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Licensing;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Flat-pattern files are read by the placeholder names of their sections and entities
    /// (Strings), so the files made here use them: wj starts a section, wg names the entity
    /// section, wi ends it; vl is a line, vn a circle, vo an arc, wp a polyline, wf the unit variable.
    /// </summary>
    public class FlatPatternTests : TestBase
    {
        /// <summary>
        /// Every call writes the same pattern.dxf in Folder, so a second call in one test replaces
        /// the first file. Each pair element goes on its own line, code then value, between the
        /// section header and the end-of-section and EOF lines.
        /// </summary>
        private string Pattern(params object[] pairs)
        {
            string path = Path.Combine(Folder, "pattern.dxf");
            var lines = new List<string> { "0", Strings.wj(), "2", Strings.wg() };
            // Invariant culture keeps a decimal point in values such as 0.5, whatever the
            // machine's culture is.
            lines.AddRange(pairs.Select(p => Convert.ToString(p, System.Globalization.CultureInfo.InvariantCulture)));
            lines.AddRange(new[] { "0", Strings.wi(), "0", "EOF" });
            File.WriteAllLines(path, lines);
            return path;
        }

        /// <summary>
        /// One line entity on layer "0": groups 10/20 carry the start point and 11/21 the end
        /// point.
        /// </summary>
        private static object[] Line(double x1, double y1, double x2, double y2) => new object[] { 0, Strings.vl(), 8, "0", 10, x1, 20, y1, 11, x2, 21, y2 };

        /// <summary>
        /// Four lines running counterclockwise from the lower-left corner; Square(40, 40, 20)
        /// visits (40,40), (60,40), (60,60), (40,60) and returns to (40,40).
        /// </summary>
        private static object[] Square(double x, double y, double size) =>
            Line(x, y, x + size, y).Concat(Line(x + size, y, x + size, y + size)).Concat(Line(x + size, y + size, x, y + size)).Concat(Line(x, y + size, x, y)).ToArray();

        /// <summary>Entity type and layer of each entity SaveFile wrote (groups end with vk).</summary>
        private static List<string> Written(string path)
        {
            // Tokens alternate group code and value, so stepping by two keeps i on codes, and the
            // bound keeps the layer value at i + 3 inside the array. An entry is taken only when a
            // code ending in 0 is followed by a line, circle or arc name and then by code 8, so
            // every other entity type is skipped.
            string[] tokens = File.ReadAllText(path).Split(new[] { Strings.vk() }, StringSplitOptions.None);
            var result = new List<string>();
            for (int i = 0; i + 3 < tokens.Length; i += 2)
                if (tokens[i].EndsWith("0") && tokens[i + 2] == "8" && new[] { Strings.vl(), Strings.vn(), Strings.vo() }.Contains(tokens[i + 1]))
                    result.Add(tokens[i + 1] + ":" + tokens[i + 3]);
            return result;
        }

        /// <summary>Lines, circles and arcs widen the extents and are saved.</summary>
        [Fact]
        public void WriterKeepsExtentsAndSaves()
        {
            // A fresh writer reports zero extents.
            DxfWriter writer = new DxfWriter();
            Assert.Equal(new double[] { 0, 0 }, writer.GetExtents());
            writer.WriteLine(0, 0, 10, 0);
            writer.WriteLine(5, 5, 5, 5);
            writer.WriteCircle(20, 0, 5);
            writer.WriteArc(0, 20, 10, 350, 10);
            // The expected extents are the box size. x runs from 0 (first line) to 25 (circle at x
            // 20, radius 5), and y from -5 (circle bottom) to the arc top. The arc from 350° to
            // 10° crosses 0°, so its highest point is its end at 20 + 10·sin 10° (π/18), about
            // 21.74, which makes the height about 26.74.
            Assert.Equal(new[] { 25, 20 + 10 * Math.Sin(Math.PI / 18) + 5 }, writer.GetExtents(), new Tolerance(1e-9));
            string path = Path.Combine(Folder, "out.dxf");
            writer.SaveFile(path);
            string text = File.ReadAllText(path);
            // The header embeds the writer's Precision between the vp and vq texts.
            Assert.StartsWith(Strings.vp() + writer.Precision + Strings.vq(), text);
            Assert.EndsWith(Strings.vs(), text);
            // There is one entity of each type, all on layer wx. Only one line is saved, so the
            // zero-length line from (5,5) to (5,5) is not among them.
            Assert.Equal(new[] { Strings.vl(), Strings.vn(), Strings.vo() }.Select(t => t + ":" + Strings.wx()), Written(path));
        }

        /// <summary>Extents of a file, in the unit its header gives.</summary>
        [Fact]
        public void ReadsExtentsInTheFileUnit()
        {
            // A line from (0,0) to (4,1) and a circle at (2,2) of radius 1 give x from 0 to 4 and
            // y from 0 to 3.
            string path = Pattern(Line(0, 0, 4, 1).Concat(new object[] { 0, Strings.vn(), 10, 2, 20, 2, 40, 1 }).ToArray());
            Assert.Equal(new double[] { 4, 3 }, DxfWriter.ReadExtents(path));
            string inches = Path.Combine(Folder, "inches.dxf");
            // Putting the unit variable, with group 70 set to 1, in front of the same lines makes
            // ReadExtents return each size multiplied by 25.4.
            File.WriteAllLines(inches, new[] { Strings.wf(), "70", "1" }.Concat(File.ReadAllLines(path)));
            Assert.Equal(new[] { 4 * 25.4, 3 * 25.4 }, DxfWriter.ReadExtents(inches), new Tolerance(1e-9));
        }

        [Fact]
        public void ConvertProfilesPutsTheLargestContourOnTheOuterLayer()
        {
            // The input is a 20 square inside a 100 square, a circle at (20,20) of radius 5, and a
            // closed polyline (70 = 1) from (70,10) to (80,10) whose first vertex has bulge 1.
            string path = Pattern(Square(40, 40, 20).Concat(Square(0, 0, 100)).Concat(new object[] { 0, Strings.vn(), 10, 20, 20, 20, 40, 5 })
                .Concat(new object[] { 0, Strings.wp(), 70, 1, 10, 70, 20, 10, 42, 1, 10, 80, 20, 10 }).ToArray());
            DxfWriter.ConvertProfiles(path);
            string inner = ":" + Strings.ww(), outer = ":" + Strings.wx(), line = Strings.vl();
            // Only the four lines of the 100 square go to layer wx. Everything else goes to ww in
            // input order, and the polyline comes out as an arc followed by a line.
            Assert.Equal(new[] { line + inner, line + inner, line + inner, line + inner, line + outer, line + outer, line + outer, line + outer,
                Strings.vn() + inner, Strings.vo() + inner, line + inner }, Written(path));
        }

        [Fact]
        public void LoadOutlineMovesTheLoopsToTheOrigin()
        {
            // The square spans x 10 to 40 and y 20 to 50, and the circle at (50,35) with radius 5
            // reaches x 55. The box is therefore 45 by 30, and every point moves by (-10,-20).
            SheetLayout layout = DxfWriter.LoadOutline(Pattern(Square(10, 20, 30).Concat(new object[] { 0, Strings.vn(), 10, 50, 20, 35, 40, 5 }).ToArray()));
            // Five loops means the square's four lines stay separate loops, with the circle as the
            // fifth.
            Assert.Equal(5, layout.Loops.Count);
            Assert.Equal(new double[] { 45, 30 }, new[] { layout.Width, layout.Height }, new Tolerance(1e-9));
            // The first point of the first line, (10,20), lands on the origin.
            Assert.Equal(new double[] { 0, 0 }, layout.Loops[0][0]);
            // The circle loop is sampled into 73 points.
            Assert.Equal(73, layout.Loops[4].Count);
            // A plain outline gives no side segments.
            Assert.Empty(layout.Segments);
        }

        /// <summary>Side lines of a file become numbered dimensions, written with their sheet into one page.</summary>
        [Fact]
        public void SideLinesOfAFileBecomeNumberedDimensionsInTheReport()
        {
            // The input is a 100 square from (10,10), a vertical line (40,20)-(40,50) and a
            // horizontal line (20,90)-(80,90). Each group 6 pair follows its line's pairs, so wm
            // belongs to the vertical line and wk to the horizontal one.
            string path = Pattern(Square(10, 10, 100).Concat(Line(40, 20, 40, 50)).Concat(new object[] { 6, Strings.wm() })
                .Concat(Line(20, 90, 80, 90)).Concat(new object[] { 6, Strings.wk() }).ToArray());
            SheetLayout layout = DxfWriter.LoadOutline(path);
            // The side lines move with the outline to the origin; the +1 side is flagged.
            Assert.Equal(new double[] { 30, 10, 30, 40, 10, 80, 70, 80 }, layout.Segments.SelectMany(s => s));
            // Only the wk line is flagged.
            Assert.Equal(new[] { false, true }, layout.Flags);
            // Each given pair is a value and a length. Here 2 goes with the 30-long vertical line
            // and 1 with the 60-long horizontal one.
            List<Dimension> dimensions = SheetWriter.BuildDimensions(layout, new List<double[]> { new double[] { 2, 30 }, new double[] { 1, 60 } });
            // Numbered after sorting: the horizontal +1 line first.
            Assert.Equal(new[] { 1, 2 }, dimensions.Select(d => d.Number));
            // IsSolid follows the flag.
            Assert.Equal(new[] { true, false }, dimensions.Select(d => d.IsSolid));
            Assert.Equal(new[] { 1.0, 2 }, dimensions.Select(d => d.Value));

            // The empty sheet still gets its own section in the page, which is why the section
            // template is counted twice below.
            Sheet sheet = new Sheet { Title = "Part", Width = layout.Width, Height = layout.Height, Outlines = layout.Loops, Dimensions = dimensions };
            Sheet empty = new Sheet { Title = "Empty", Outlines = new List<List<double[]>>(), Dimensions = new List<Dimension>() };
            // Returns the full path of the written page.
            string page = SheetWriter.WriteSheetFile(Folder, "Report", "report.html", new List<Sheet> { sheet, empty });
            Assert.Equal(Path.Combine(Folder, "report.html"), page);
            string html = File.ReadAllText(page);
            Assert.StartsWith(Strings.acl() + Localizer.Language + Strings.acm(), html);
            // With the placeholder table, each sheet's section template (abw) shows no arguments.
            Assert.Equal(2, html.Split(new[] { Strings.abw() }, StringSplitOptions.None).Length - 1);
            // The report title appears exactly twice in the page.
            Assert.Equal(2, html.Split(new[] { "Report" }, StringSplitOptions.None).Length - 1);
        }

        /// <summary>Rotation rewrites x/y pairs and arc angles; other types keep their end angle.</summary>
        [Fact]
        public void RotateRewritesPointPairsAndAngles()
        {
            // The input is an arc at (1,2) with radius 3 running from 10° to 20°, then a wz entity
            // that has a 10 with no 20, an 11/21 pair and angles 30 and 40.
            string path = Pattern(new object[] { 0, Strings.vo(), 10, 1, 20, 2, 40, 3, 50, 10, 51, 20, 0, Strings.wz(), 10, 5, 11, 6, 21, 7, 50, 30, 51, 40 });
            string[] before = File.ReadAllLines(path);
            DxfWriter.RotateFile(path, Math.PI / 2);
            string[] after = File.ReadAllLines(path);
            // A value's group code sits on the line before it, so before[i - 1] names the code of
            // each changed value.
            var changed = Enumerable.Range(0, before.Length).Where(i => before[i] != after[i]).Select(i => before[i - 1]);
            // Arc: centre and both angles; the other type: the 11/21 pair and its start angle, not
            // the 10 without its 20.
            Assert.Equal(new[] { "10", "20", "50", "51", "11", "21", "50" }, changed);
            // Every rewritten value ends with the wy text.
            Assert.All(Enumerable.Range(0, before.Length).Where(i => before[i] != after[i]), i => Assert.EndsWith(Strings.wy(), after[i]));
        }

        [Fact]
        public void MirrorRewritesXBulgesAndAngles()
        {
            // The input is an arc at (1,2) with radius 3 running from 0° to 90°, a polyline vertex
            // with bulge 0.5, and a wr entity with points (1,1) and (2,0) and values 0.5, 0 and
            // 1.5 under codes 40, 41 and 42.
            string path = Pattern(new object[] { 0, Strings.vo(), 10, 1, 20, 2, 40, 3, 50, 0, 51, 90, 0, Strings.wp(), 10, 1, 20, 1, 42, 0.5,
                0, Strings.wr(), 10, 1, 20, 1, 11, 2, 21, 0, 40, 0.5, 41, 0, 42, 1.5 });
            string[] before = File.ReadAllLines(path);
            DxfWriter.MirrorFile(path);
            string[] after = File.ReadAllLines(path);
            var changed = Enumerable.Range(0, before.Length).Where(i => before[i] != after[i]).Select(i => before[i - 1]);
            // The y values (20, 21), the arc radius and wr's code 40 keep their text. Both arc
            // angles change, and so do every x value, the polyline bulge and wr's codes 41 and 42.
            Assert.Equal(new[] { "10", "50", "51", "10", "42", "10", "11", "41", "42" }, changed);
        }

        /// <summary>The rotation that gives the smallest box, kept wider than tall.</summary>
        [Fact]
        public void MinAreaRotationTurnsTheLongSideHorizontal()
        {
            var diamond = new List<double[]> { new double[] { 1, 0 }, new double[] { 0, 1 }, new double[] { -1, 0 }, new double[] { 0, -1 } };
            // Unrotated, the diamond's box is 2 by 2, an area of 4.
            double b = DxfWriter.MinAreaRotation(diamond);
            // Any edge of the diamond turned level halves its box: 4 becomes 2.
            Assert.Equal(2, diamond.Select(p => p[0] * Math.Cos(b) - p[1] * Math.Sin(b)).Max() * 2 * diamond.Select(p => p[0] * Math.Sin(b) + p[1] * Math.Cos(b)).Max() * 2, 9);
            double a = Math.PI / 6;
            // A 4 by 1 rectangle turned by 30°.
            var turned = new[] { new[] { 0.0, 0 }, new[] { 4.0, 0 }, new[] { 4.0, 1 }, new[] { 0.0, 1 } }
                .Select(p => new[] { p[0] * Math.Cos(a) - p[1] * Math.Sin(a), p[0] * Math.Sin(a) + p[1] * Math.Cos(a) }).ToList();
            // The long side comes back level, whichever way round.
            Assert.Equal(0, Math.Sin(DxfWriter.MinAreaRotation(turned) + a), 9);
        }

        [Fact]
        public void MinAreaRotationKeepsSquareBoxesAndTurnsTallOnes()
        {
            var wide = new List<double[]> { new double[] { 0, 0 }, new double[] { 4, 0 }, new double[] { 4, 1 }, new double[] { 0, 1 } };
            // A box that is already wider than tall needs no turn.
            Assert.Equal(0, DxfWriter.MinAreaRotation(wide));
            var tall = wide.Select(p => new[] { p[1], p[0] }).ToList();
            // Swapping x and y gives an upright 1 by 4 box, which needs a quarter turn.
            Assert.Equal(Math.PI / 2, DxfWriter.MinAreaRotation(tall), 9);
            // Collinear points have a flat box and get no rotation.
            Assert.Equal(0, DxfWriter.MinAreaRotation(new List<double[]> { new double[] { 0, 0 }, new double[] { 1, 1 }, new double[] { 2, 2 } }));
            // An outline with no loops gives no points, and no rotation.
            Assert.Equal(0, DxfWriter.MinAreaRotation(new List<double[]>()));
        }
    }

    public class SheetWriterTests : TestBase
    {
        private static SheetLayout Layout()
        {
            SheetLayout layout = new SheetLayout { Width = 100, Height = 50 };
            // The segments are a diagonal from (0,0) to (10,10), a 50-long horizontal at y 10, a
            // 30-long vertical at x 20, and a nearly level line from (0,40) to (30,40.02).
            layout.Segments.AddRange(new[] { new double[] { 0, 0, 10, 10 }, new double[] { 0, 10, 50, 10 }, new double[] { 20, 0, 20, 30 }, new double[] { 0, 40, 30, 40.02 } });
            // The horizontal and the nearly level segments are flagged.
            layout.Flags.AddRange(new[] { false, true, false, true });
            return layout;
        }

        [Fact]
        public void DimensionsAreMatchedSortedAndNumbered()
        {
            // The given pairs are value then length: 3 for 50, 7 for 30.5 and 9 for 29.8. No given
            // length is near the diagonal's 14.14.
            List<Dimension> dimensions = SheetWriter.BuildDimensions(Layout(), new List<double[]> { new double[] { 3, 50 }, new double[] { 7, 30.5 }, new double[] { 9, 29.8 } });
            Assert.Equal(new[] { 1, 2, 3, 4 }, dimensions.Select(d => d.Number));
            // The nearly level segment counts as horizontal (aav), the vertical one gets aaw and
            // the diagonal aax.
            Assert.Equal(new[] { Strings.aav(), Strings.aav(), Strings.aaw(), Strings.aax() }, dimensions.Select(d => d.Orientation));
            // The diagonal matches no given length, so its value is NaN.
            Assert.Equal(new[] { 3, 7, 9, double.NaN }, dimensions.Select(d => d.Value));
            // Position is the line's y or x, and the nearly level line sits at 40.01, the mean of
            // 40 and 40.02.
            Assert.Equal(new[] { 10, 40.01, 20 }, dimensions.Take(3).Select(d => d.Position), new Tolerance(1e-9));
            // Offset is the distance to the far edge: 50 - 10 = 40 and 50 - 40.01 = 9.99 against
            // the height of 50, and 100 - 20 = 80 against the width of 100.
            Assert.Equal(new[] { 40, 9.99, 80 }, dimensions.Take(3).Select(d => d.Offset), new Tolerance(1e-9));
            // The two flagged segments come first and are drawn solid.
            Assert.Equal(new[] { true, true, false, false }, dimensions.Select(d => d.IsSolid));
        }

        [Fact]
        public void UnmatchedSegmentsTakeAValueAllGivenValuesShare()
        {
            // Only the 50-long segment has a close given length, yet the other three also get 3
            // rather than NaN.
            List<Dimension> dimensions = SheetWriter.BuildDimensions(Layout(), new List<double[]> { new double[] { 3, 50 }, new double[] { 3.4, 500 } });
            Assert.Equal(new[] { 3, 3, 3, 3.0 }, dimensions.Select(d => d.Value));
        }
    }
}
