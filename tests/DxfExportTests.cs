/*
 * Builds drawings through DXFExport and DXFData, saves each to a file in the test folder and reads
 * it back with DxfFile to check entity order, group code values, blocks and tables. Two helpers
 * carry most tests: Hatch builds a one-loop DXFData from x, y pairs, and Save writes the file
 * under a chosen AutoCAD version. The version is a static field on DXFExport, so Save puts
 * Version13 back after every save, and tests that build their own expectations rely on that
 * default. Entities are read by group code through indexers, with Number and Numbers for numeric
 * groups.
 */
using System;
using System.Collections;
using System.Drawing;
using System.IO;
using System.Linq;
using Xunit;

namespace Tests
{
    using DXF;

    public class DxfExportTests : TestBase
    {
        /// <summary>
        /// The xy values are taken in pairs as points at Z 0, and an odd trailing value is dropped
        /// by the i + 1 bound. Count starts at 1 and colour at 5; tests change them where they need
        /// other values.
        /// </summary>
        private static DXFData Hatch(int style, params float[] xy)
        {
            DXFData data = new DXFData { count = 1, style = style, color = 5 };
            ArrayList loop = new ArrayList();
            for (int i = 0; i + 1 < xy.Length; i += 2)
                loop.Add(new DXFPoint(xy[i], xy[i + 1], 0));
            data.points.Add(loop);
            return data;
        }

        private string Save(DXFExport demo, AutoCADVersion version = AutoCADVersion.Version13)
        {
            string path = Path.Combine(Folder, "out.dxf");
            // The version is static state shared by every test, so the finally block restores
            // Version13 even when saving throws.
            DXFExport.autoCADVer = version;
            try
            {
                demo.SaveToFile(path);
            }
            finally
            {
                DXFExport.autoCADVer = AutoCADVersion.Version13;
            }
            return path;
        }

        /// <summary>Make DXF directly: the calls of the demo, in its order.</summary>
        [Fact]
        public void MakeDxfDirectlyWritesTheDemoDrawing()
        {
            // One DXFData is reused across entities and cleared between them, so a field that a
            // call does not clear carries over to the next call.
            DXFExport demo = new DXFExport();
            DXFData data = new DXFData();
            demo.AddLType("_DASHDOT", new float[] { 5f, -2f, 2f, -2f });
            demo.BeginBlock("1");
            data.point.Y = -3f;
            data.point1.X = 10;
            demo.AddRectangle(data);
            data.Clear();
            data.height = 1f;
            data.text = "Block";
            demo.AddText(data);
            demo.EndBlock();
            demo.BeginBlock("4");
            // A fresh DXFData replaces the one used so far, and its single loop of four points
            // serves as the control points once count is set to 4.
            data = Hatch(0, 200, -230, 190, -310, 280, -330, 310, -310);
            data.color = 224;
            data.count = 4;
            demo.AddPolyBezier(data, 0);
            demo.EndBlock();
            demo.SetLayerByString("0");
            data.Clear();
            data.color = 135;
            data.thickness = 10f;
            data.point1.X = 20;
            demo.AddLine(data);
            // These points are added to the object the line was just drawn from; the line set no
            // points, so only these three are present.
            data.points.Add(new ArrayList { new DXFPoint(200, 149, 0), new DXFPoint(210, 129, 0), new DXFPoint(220, 149, 0) });
            data.count = 3;
            demo.AddPolyLine(data, 0);
            data.Clear();
            data.text = "_DASHDOT";
            data.radius = 45;
            demo.AddCircle(data);
            data.Clear();
            data.text = "_DASHDOT";
            data.radius = 30;
            data.startAngle = -90f;
            data.endAngle = 90f;
            demo.AddArc(data);
            data.Clear();
            // Yellow is expected to map to DXF colour 2, which is checked on the last POLYLINE
            // below.
            data.color = DXFExport.ColorToDXF(Color.Yellow);
            data.point1 = new DXFPoint(120, 30, 0);
            demo.AddRectangle(data);
            data.Clear();
            // The layer is set before Insert and is checked as group 8 of the INSERT.
            demo.CurrentLayer = new DXFLayer("Blocks");
            data.text = "1";
            data.point = new DXFPoint(70, -30, 0);
            data.scale = new DXFPoint(3, 3, 0);
            demo.Insert(data);
            string path = Save(demo);

            var entities = DxfFile.Entities(path);
            // The first nine entities are the line, the polyline with three vertices and its
            // SEQEND, the circle, the arc and the rectangle.
            Assert.Equal(new[] { "LINE", "POLYLINE", "VERTEX", "VERTEX", "VERTEX", "SEQEND", "CIRCLE", "ARC", "POLYLINE" },
                entities.Take(9).Select(e => e.Type));
            // On the line, group 39 holds the thickness of 10 and group 62 holds the colour 135.
            Assert.Equal("10", entities[0][39]);
            Assert.Equal("135", entities[0][62]);
            Assert.Equal("_DASHDOT", entities[6][6]);
            Assert.Equal("2", entities.Last(e => e.Type == "POLYLINE")[62]);
            var insert = entities.Single(e => e.Type == "INSERT");
            // A scale given as 3 by 3 with Z 0 is expected to come out with a Z scale of 1.
            Assert.Equal(new[] { "Blocks", "1", "3", "3", "1" }, new[] { insert[8], insert[2], insert[41], insert[42], insert[43] });
            // The rectangle inside block 1 is a four-vertex polyline, followed by the text.
            Assert.Equal(new[] { "POLYLINE", "VERTEX", "VERTEX", "VERTEX", "VERTEX", "SEQEND", "TEXT" }, DxfFile.Block(path, "1").Select(e => e.Type));
            var spline = DxfFile.Block(path, "4").Single();
            Assert.Equal("SPLINE", spline.Type);
            // Four control points give eight knots, four at 0 and four at 1.
            Assert.Equal(new double[] { 0, 0, 0, 0, 1, 1, 1, 1 }, spline.Numbers(40));
            var layers = DxfFile.Section(path, "TABLES").Where(r => r.Type == "LAYER").Select(r => r[2]);
            Assert.Equal(new[] { "0", "Blocks" }, layers);
            var ltype = DxfFile.Section(path, "TABLES").Single(r => r.Type == "LTYPE" && r[2] == "_DASHDOT");
            Assert.Equal(new double[] { 5, -2, 2, -2 }, ltype.Numbers(49));
            // Group 40 is the pattern length, which is the sum of the absolute dash lengths: 5 + 2
            // + 2 + 2 = 11.
            Assert.Equal(11, ltype.Number(40));
        }

        /// <summary>The static version decides $ACADVER and the polyline form.</summary>
        [Fact]
        public void VersionSwitchesBetweenR13AndR14()
        {
            DXFExport demo = new DXFExport();
            demo.AddRectangle(new DXFData { point1 = new DXFPoint(1, 1, 0) });
            // This holds only because Save restores the default after every save, including saves
            // in other tests.
            Assert.Equal(AutoCADVersion.Version13, DXFExport.autoCADVer);
            string path = Save(demo);
            Assert.Equal("AC1012", DxfFile.Section(path, "HEADER").Single(r => r.Type == "$ACADVER")[1]);
            Assert.Equal("POLYLINE", DxfFile.Entities(path)[0].Type);
            path = Save(demo, AutoCADVersion.Version14);
            Assert.Equal("AC1014", DxfFile.Section(path, "HEADER").Single(r => r.Type == "$ACADVER")[1]);
            var polyline = DxfFile.Entities(path).Single();
            // R14 writes one LWPOLYLINE with 4 vertices in group 90 and flag 1 in group 70,
            // instead of a POLYLINE with VERTEX and SEQEND entities.
            Assert.Equal(new[] { "LWPOLYLINE", "4", "1" }, new[] { polyline.Type, polyline[90], polyline[70] });
        }

        /// <summary>A dimension with its own arrows, in an anonymous block.</summary>
        [Fact]
        public void DimensionDrawsLinesArrowsAndTextInItsBlock()
        {
            DXFExport demo = new DXFExport();
            DimensionStyle style = new DimensionStyle { arrow1 = DimensionArrowType.Architecloc, arrow2 = DimensionArrowType.OpenBlanked, arrowSize = 5f, extLineExt = 0.5f, extLineOffset = 0.4f, textOffset = 0.4f, textHeight = 2f };
            demo.CurrentLayer = new DXFLayer("Dimensions");
            // point lies on the dimension line at x = 390, while point1 and point2 are the
            // measured points, 20 apart along Y.
            demo.AddDimension(new DXFData { styleObject = style, color = 135, point = new DXFPoint(390, 20, 0), point1 = new DXFPoint(400, 10, 0), point2 = new DXFPoint(400, 30, 0) });
            string path = Save(demo);

            var dimension = DxfFile.Entities(path).Single();
            // Group 1 is empty, so no text override is set, and the measured value appears only as
            // text inside the block.
            Assert.Equal(new[] { "DIMENSION", "*D1", "", "Dimensions" }, new[] { dimension.Type, dimension[2], dimension[1], dimension[8] });
            var block = DxfFile.Block(path, "*D1");
            // Two extension lines, the dimension line, the tick of the first arrow, the open
            // triangle of the second and the text.
            Assert.Equal(new[] { "LINE", "LINE", "LINE", "LINE", "POLYLINE" }, block.Take(5).Select(e => e.Type));
            var lines = block.Where(e => e.Type == "LINE").ToList();
            // The first extension line runs from 400 less the offset 0.4 to the dimension line at
            // 390 less the extension 0.5, at y 10.
            Assert.Equal(new double[] { 399.6, 10, 389.5, 10 }, new[] { lines[0].Number(10), lines[0].Number(20), lines[0].Number(11), lines[0].Number(21) });
            Assert.Equal(new double[] { 390, 10, 390, 30 }, new[] { lines[2].Number(10), lines[2].Number(20), lines[2].Number(11), lines[2].Number(21) });
            var text = block.Single(e => e.Type == "TEXT");
            // The text 20 is the distance from 10 to 30, placed 0.4 left of the dimension line at
            // the midpoint y 20 and rotated 90 degrees.
            Assert.Equal(new[] { "20", "2", "389.6", "20", "90" }, new[] { text[1], text[40], text[10], text[20], text[50] });
        }

        [Fact]
        public void DimensionTextOverrideAndArrowShapesDiffer()
        {
            DXFExport demo = new DXFExport();
            DimensionStyle style = new DimensionStyle { arrowSize = 4f };
            var shapes = new System.Collections.Generic.List<string>();
            int n = 0;
            // The same style object is changed for each arrow type, and each dimension is added
            // straight after the change; the blocks are expected as *D1, *D2 and so on, in that
            // order.
            foreach (DimensionArrowType type in System.Enum.GetValues(typeof(DimensionArrowType)))
            {
                style.arrow1 = style.arrow2 = type;
                demo.AddDimension(new DXFData { styleObject = style, text = "T", point = new DXFPoint(0, 5, 0), point1 = new DXFPoint(0, 0, 0), point2 = new DXFPoint(50, 0, 0) });
                n++;
            }
            string path = Save(demo);
            // The text T is expected both on each DIMENSION entity and in the TEXT of its block.
            Assert.All(DxfFile.Entities(path), d => Assert.Equal("T", d[1]));
            for (int i = 1; i <= n; i++)
            {
                var block = DxfFile.Block(path, "*D" + i);
                Assert.Equal("T", block.Single(e => e.Type == "TEXT")[1]);
                // Skipping the first three entities leaves the arrow shapes, and each shape is
                // summed up as its types with their group 40 values.
                shapes.Add(string.Join(",", block.Skip(3).Where(e => e.Type != "TEXT").Select(e => e.Type + e[40])));
            }
            // Every arrow type draws its own shape.
            Assert.Equal(n, shapes.Distinct().Count());
        }
        [Fact]
        public void ClearResetsEveryFieldAndGivesANewPointList()
        {
            // Every field is set to a non-zero value first, so each assertion below shows that
            // Clear reset that field.
            DXFData data = new DXFData { text = "x", height = 1, rotation = 2, radius = 3, startAngle = 4, endAngle = 5, thickness = 6, color = 7, count = 8, style = 9, styleObject = new DimensionStyle() };
            data.point.X = data.point1.Y = data.point2.Z = data.point3.X = data.scale.Y = 1;
            ArrayList points = data.points;
            points.Add(new ArrayList());
            data.Clear();
            Assert.Null(data.text);
            Assert.Null(data.styleObject);
            Assert.All(new[] { data.height, data.rotation, data.radius, data.startAngle, data.endAngle, data.thickness }, v => Assert.Equal(0f, v));
            Assert.All(new[] { data.color, data.count, data.style }, v => Assert.Equal(0, v));
            Assert.All(new[] { data.point, data.point1, data.point2, data.point3, data.scale }, p => Assert.Equal(new[] { 0f, 0f, 0f }, new[] { p.X, p.Y, p.Z }));
            Assert.Empty(data.points);
            // Clear replaces the list instead of emptying it, so the old list keeps the loop that
            // was added to it.
            Assert.NotSame(points, data.points);
        }

        [Theory]
        [InlineData(0, "0")]
        [InlineData(1, "90")]
        [InlineData(2, "135")]
        [InlineData(3, "45")]
        [InlineData(4, "0,90")]
        [InlineData(5, "45,135")]
        public void HatchStyleDrawsLinesFOffsetApartAtItsAngles(int style, string angles)
        {
            // fOffset is the spacing between hatch lines, and the square hatched here is 20 by 20.
            DXFExport demo = new DXFExport { fOffset = 5 };
            demo.AddHatch(Hatch(style, 0, 0, 20, 0, 20, 20, 0, 20));
            var lines = DxfFile.Entities(Save(demo));
            Assert.All(lines, l => Assert.Equal("LINE", l.Type));
            // Each angle is folded into 0 to 180 degrees so that line direction does not matter: a
            // line pointing at -135 degrees counts as 45.
            var found = lines.Select(l => (Math.Round(Math.Atan2(l.Number(21) - l.Number(20), l.Number(11) - l.Number(10)) * 180 / Math.PI) + 180) % 180).Distinct().OrderBy(a => a);
            Assert.Equal(angles, string.Join(",", found));
            // Horizontal lines at 0, 5, 10 and 15: the top edge is not crossed.
            if (style == 0)
                Assert.Equal(new double[] { 0, 5, 10, 15 }, lines.Select(l => l.Number(20)));
        }

        [Fact]
        public void SolidAndDotHatchesAndHolesFollowTheEvenOddRule()
        {
            // A 30 by 30 square with a hole from 10 to 20 is hatched three times, as solid, as
            // dots and as horizontal lines.
            DXFExport demo = new DXFExport { fOffset = 10 };
            DXFData data = Hatch(6, 0, 0, 30, 0, 30, 30, 0, 30);
            data.points.Add(new ArrayList { new DXFPoint(10, 10, 0), new DXFPoint(20, 10, 0), new DXFPoint(20, 20, 0), new DXFPoint(10, 20, 0) });
            data.count = 2;
            demo.AddHatch(data);
            data.style = 7;
            demo.AddHatch(data);
            data.style = 0;
            demo.AddHatch(data);
            var entities = DxfFile.Entities(Save(demo));
            // Solid: two bands of one trapezoid around the hole and one band of two beside it.
            Assert.Equal(4, entities.Count(e => e.Type == "SOLID"));
            var dots = entities.Where(e => e.Type == "POINT").Select(e => e.Number(10) + "," + e.Number(20)).ToList();
            // The dots lie on a 10-unit grid from y 0 to 20, including points on the edge of the
            // hole; there are none at y 30, the top edge.
            Assert.Equal(new[] { "0,0", "10,0", "20,0", "30,0", "0,10", "10,10", "20,10", "30,10", "0,20", "10,20", "20,20", "30,20" }, dots);
            var atTen = entities.Where(e => e.Type == "LINE" && e.Number(20) == 10).Select(e => e.Number(10) + "-" + e.Number(11));
            // The horizontal line at y 10 is split where it crosses the hole.
            Assert.Equal(new[] { "0-10", "20-30" }, atTen);
        }

        /// <summary>The Z of point2 lifts a hatch, point3 turns its plane (arbitrary axis rule).</summary>
        [Fact]
        public void HatchElevationAndExtrusionPlaceItIn3D()
        {
            DXFExport demo = new DXFExport { fOffset = 10 };
            // A right triangle with legs of 100; the Z of 100 in point2 sets the elevation for all
            // three hatches.
            DXFData data = Hatch(2, 0, 0, 100, 0, 0, 100);
            data.point2 = new DXFPoint(0, 0, 100);
            demo.AddHatch(data);
            // The second hatch keeps the elevation and turns into the plane whose normal is X.
            data.point3 = new DXFPoint(1, 0, 0);
            demo.AddHatch(data);
            data.style = 6;
            data.point3 = new DXFPoint(0, 1, 0);
            demo.AddHatch(data);
            var entities = DxfFile.Entities(Save(demo));
            var lines = entities.Where(e => e.Type == "LINE").ToList();
            // Lines of the unturned hatch sit at Z 100, and lines of the turned hatch sit at X
            // 100, the elevation along the X normal.
            var lifted = lines.Where(l => l.Number(30) == 100 && l.Number(31) == 100).ToList();
            var turned = lines.Where(l => l.Number(10) == 100 && l.Number(11) == 100).ToList();
            Assert.Equal(lines.Count, lifted.Count + turned.Count);
            Assert.NotEmpty(turned);
            // In the plane whose normal is X, the boundary's X runs along world Y and its Y along Z.
            Assert.All(turned, l => Assert.InRange(l.Number(20) + l.Number(30), 0, 100.0001));
            var solid = entities.Single(e => e.Type == "SOLID");
            // The solid hatch keeps its extrusion direction in groups 210 to 230 and its elevation
            // in group 30.
            Assert.Equal(new[] { "0", "1", "0", "100" }, new[] { solid[210], solid[220], solid[230], solid[30] });
        }
    }
}
