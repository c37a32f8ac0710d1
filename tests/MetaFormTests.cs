using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.Drawing.Imaging;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Windows.Forms;
using Meta;
using MetafileApp;
using Xunit;

namespace Tests
{
    public class MetaFormTests : TestBase
    {
        private static DemoForm Shown()
        {
            DemoForm form = new DemoForm();
            form.Show();
            // The first paint records the demo into mf1.
            for (int i = 0; i < 200 && form.mf1 == null; i++)
            {
                Application.DoEvents();
                System.Threading.Thread.Sleep(10);
            }
            Application.DoEvents();
            Assert.NotNull(form.mf1);
            return form;
        }

        private static float Dpi(Control control)
        {
            using (Graphics g = Graphics.FromHwnd(control.Handle))
                return g.DpiX;
        }

        /// <summary>The (type, offset) of each record of an EMF file.</summary>
        private static List<int[]> Records(byte[] bytes)
        {
            List<int[]> records = new List<int[]>();
            for (int offset = 0; offset < bytes.Length; offset += BitConverter.ToInt32(bytes, offset + 4))
                records.Add(new[] { BitConverter.ToInt32(bytes, offset), offset });
            return records;
        }

        private static List<string> Types(string dxf) => DxfFile.Entities(dxf).Select(e => e.Type).ToList();

        /// <summary>The first paint records the demo, which then stays on the form.</summary>
        [Fact]
        public void FirstPaintRecordsTheDemoAndShowsIt()
        {
            using (DemoForm form = Shown())
            using (Bitmap bitmap = new Bitmap(form.ClientSize.Width, form.ClientSize.Height))
            {
                form.DrawToBitmap(bitmap, new Rectangle(Point.Empty, bitmap.Size));
                Color inside = bitmap.GetPixel(235, 80);
                Assert.Equal(Color.Yellow.ToArgb(), inside.ToArgb());
            }
        }

        /// <summary>Form To Emf saves a complete EMF whose header totals match.</summary>
        [Fact]
        public void FormToEmfSavesTheRecording()
        {
            string path = Path.Combine(Folder, "form.emf");
            using (DemoForm form = Shown())
            {
                form.mf1.SaveFromStream(path);
                byte[] bytes = File.ReadAllBytes(path);
                List<int[]> records = Records(bytes);
                Assert.Equal(0x464D4520, BitConverter.ToInt32(bytes, 40));
                Assert.Equal(bytes.Length, BitConverter.ToInt32(bytes, 48));
                Assert.Equal(records.Count, BitConverter.ToInt32(bytes, 52));
                Assert.Equal(new[] { 1, 14 }, new[] { records[0][0], records.Last()[0] });
                Assert.Equal(5, records.Count(r => r[0] == 84));
                // Bounds hold every drawn point: the blue line starts at x 180, the bézier ends at y 300.
                Assert.Equal(new[] { 180, 300 }, new[] { BitConverter.ToInt32(bytes, 8), BitConverter.ToInt32(bytes, 20) });
            }
        }

        /// <summary>Form To DXF converts the recording within the client area.</summary>
        [Fact]
        public void FormToDxfConvertsTheRecording()
        {
            string path = Path.Combine(Folder, "form.dxf");
            using (DemoForm form = Shown())
            {
                form.mf1.Splitting(form.Handle, path, form.ClientRectangle);
                double mm = 25.4 / Dpi(form);
                var entities = DxfFile.Entities(path);
                var title = entities.Single(e => e.Type == "TEXT" && e[1] == "DXFExport C# Demo");
                Assert.Equal(200 * mm, title.Number(10), 3);
                Assert.Equal(new[] { "ARC", "CIRCLE", "SOLID", "SPLINE", "TEXT" }, entities.Select(e => e.Type).Distinct().Where(t => t != "LINE" && t != "POLYLINE" && t != "VERTEX" && t != "SEQEND").OrderBy(t => t));
                // The circle of 30 pixels at (260, 150), Y up from the bottom of the client area.
                var circle = entities.Single(e => e.Type == "CIRCLE");
                Assert.Equal(new[] { 275 * mm, (form.ClientSize.Height - 165) * mm, 15 * mm }, new[] { circle.Number(10), circle.Number(20), circle.Number(40) }, new Tolerance(0.01));
                // GDI+ sweeps 30 to 150 degrees clockwise on the screen: -150 to -30 with Y up.
                var arc = entities.Single(e => e.Type == "ARC");
                Assert.Equal(new[] { -150.0, -30.0 }, new[] { arc.Number(50), arc.Number(51) }, new Tolerance(0.5));
            }
        }

        /// <summary>Create demo EMF into a file, then convert that file to DXF beside it.</summary>
        [Fact]
        public void DemoEmfFileConvertsBesideItself()
        {
            string path = Path.Combine(Folder, "demo.emf");
            using (DemoForm form = Shown())
            {
                form.mf1 = new MetaForm(path, form, 500, 500, EmfType.EmfPlusDual, false);
                typeof(DemoForm).GetMethod("Draw_Demo", BindingFlags.NonPublic | BindingFlags.Instance).Invoke(form, null);
                form.mf1.mfGraph.Dispose();
                form.mf1.Free();
                byte[] bytes = File.ReadAllBytes(path);
                Assert.Equal((int)Math.Round(500 * 2540 / Dpi(form)) - 1, BitConverter.ToInt32(bytes, 32));
                // Freed, the file-backed metafile is saved from its file.
                form.mf1.SaveFromStream(Path.Combine(Folder, "copy.emf"));
                Assert.Equal(bytes, File.ReadAllBytes(Path.Combine(Folder, "copy.emf")));

                MetaForm.Splitting(path, form.Handle, false);
                List<string> types = Types(Path.Combine(Folder, "demo.dxf"));
                Assert.Equal(5, types.Count(t => t == "TEXT"));
                Assert.Contains("SPLINE", types);
            }
        }

        private static MetaForm Record(Form form, Action<MetaGraphics> draw)
        {
            MetaForm mf = new MetaForm(form, EmfType.EmfPlusDual, false);
            draw(mf.mfGraph);
            mf.mfGraph.Dispose();
            mf.mfGraph.Dispose();
            return mf;
        }

        /// <summary>Paths of lines, béziers and closed figures, recorded as path records.</summary>
        [Fact]
        public void GraphicsPathsRecordAsPathsAndConvert()
        {
            using (DemoForm form = Shown())
            {
                MetaForm mf = Record(form, g =>
                {
                    GraphicsPath gp = new GraphicsPath();
                    gp.AddLine(10, 20, 40, 20);
                    g.DrawPath(new Pen(Color.Blue, 1), gp);
                    gp = new GraphicsPath();
                    gp.AddEllipse(135, 20, 20, 30);
                    g.DrawPath(new Pen(Color.Maroon, 1), gp);
                });
                string emf = Path.Combine(Folder, "demo1.emf");
                mf.SaveFromStream(emf);
                List<int> types = Records(File.ReadAllBytes(emf)).Select(r => r[0]).ToList();
                Assert.Equal(2, types.Count(t => t == 59));
                Assert.Equal(2, types.Count(t => t == 64));
                Assert.Contains(5, types);
                Assert.Contains(61, types);
                string dxf = Path.Combine(Folder, "demo1.dxf");
                mf.Splitting(form.Handle, dxf, form.ClientRectangle);
                var entities = DxfFile.Entities(dxf);
                Assert.Equal(new[] { "LINE", "SPLINE" }, entities.Select(e => e.Type));
                Assert.Equal(ColorIndex(Color.Maroon), entities[1][62]);
            }
        }

        private static string ColorIndex(Color c) => DXF.DXFExport.ColorToDXF(c).ToString();

        /// <summary>A closed line figure comes back as a closed polyline.</summary>
        [Fact]
        public void ClosedFigureBecomesClosedPolyline()
        {
            using (DemoForm form = Shown())
            {
                MetaForm mf = Record(form, g =>
                {
                    GraphicsPath gp = new GraphicsPath();
                    gp.AddRectangle(new Rectangle(200, 70, 50, 50));
                    gp.StartFigure();
                    gp.AddLines(new[] { new PointF(200, 250), new PointF(210, 270), new PointF(220, 250) });
                    gp.CloseFigure();
                    g.DrawPath(new Pen(Color.Red, 2), gp);
                });
                string dxf = Path.Combine(Folder, "demo2.dxf");
                mf.Splitting(form.Handle, dxf, form.ClientRectangle);
                var vertices = DxfFile.Entities(dxf).Where(e => e.Type == "VERTEX").ToList();
                // 4 + 1 and 3 + 1 vertices: each figure ends on its first point.
                Assert.Equal(9, vertices.Count);
                Assert.Equal(vertices[0].Number(10), vertices[4].Number(10));
                Assert.Equal(vertices[5].Number(20), vertices[8].Number(20));
            }
        }

        [Fact]
        public void BrushesBecomeHatchesAndShapesOutsideBoundsAreDropped()
        {
            using (DemoForm form = Shown())
            {
                MetaForm mf = Record(form, g =>
                {
                    g.FillRectangle(new HatchBrush(HatchStyle.Vertical, Color.Green, Color.White), 0, 0, 40, 40);
                    g.FillRectangle(Brushes.Red, 100, 0, 40, 40);
                    g.DrawLine(Pens.Blue, 300, 300, 320, 320);
                });
                string dxf = Path.Combine(Folder, "fill.dxf");
                mf.Splitting(form.Handle, dxf, new Rectangle(0, 0, 200, 100));
                var entities = DxfFile.Entities(dxf);
                double mm = 25.4 / Dpi(form);
                // Vertical hatch lines 8 pixels apart in green, edges included; the red rectangle solid; the blue line outside.
                var lines = entities.Where(e => e.Type == "LINE").ToList();
                Assert.Equal(6, lines.Count);
                Assert.All(lines, l => Assert.Equal(l.Number(10), l.Number(11), 6));
                Assert.Equal(8 * mm, Math.Abs(lines[1].Number(10) - lines[0].Number(10)), 3);
                Assert.All(lines, l => Assert.Equal(ColorIndex(Color.Green), l[62]));
                var solid = entities.Single(e => e.Type == "SOLID");
                Assert.Equal(ColorIndex(Color.Red), solid[62]);
                Assert.Equal(new[] { 100 * mm, 60 * mm, 140 * mm, 100 * mm }, new[] { solid.Number(10), solid.Number(20), solid.Number(11), solid.Number(23) }, new Tolerance(0.01));
            }
        }

        /// <summary>
        /// An EMF file of the given records, between a header that frames 0 to 99 pixels of a
        /// 100 x 100 pixel, 26 x 26 mm device and the EOF record.
        /// </summary>
        private string Emf(string name, Action<BinaryWriter> records)
        {
            MemoryStream stream = new MemoryStream();
            BinaryWriter w = new BinaryWriter(stream);
            w.Write(1);
            w.Write(88);
            foreach (int v in new[] { 0, 0, 99, 99, 0, 0, 2000, 2000, 0x464D4520, 0x10000, 0, 3, 1, 0, 0, 0, 100, 100, 26, 26 })
                w.Write(v);
            records(w);
            foreach (int v in new[] { 14, 20, 0, 16, 20 })
                w.Write(v);
            string emf = Path.Combine(Folder, name);
            File.WriteAllBytes(emf, stream.ToArray());
            return emf;
        }

        /// <summary>The vertices of the polylines that converting the file wrote, as x, y pairs in pixels.</summary>
        private static List<double> Converted(DemoForm form, string emf)
        {
            MetaForm.Splitting(emf, form.Handle, false);
            double mm = 25.4 / Dpi(form);
            return DxfFile.Entities(Path.ChangeExtension(emf, ".dxf")).Where(e => e.Type == "VERTEX")
                .SelectMany(v => new[] { v.Number(10) / mm, v.Number(20) / mm }).ToList();
        }

        /// <summary>The reader also takes the 16-bit polyline record that other programs write.</summary>
        [Fact]
        public void SixteenBitPolylineFromAnotherProgramConverts()
        {
            using (DemoForm form = Shown())
            {
                string emf = Emf("other.emf", w =>
                {
                    w.Write(87);
                    w.Write(40);
                    foreach (int v in new[] { 0, 0, 99, 99, 3 })
                        w.Write(v);
                    foreach (short v in new short[] { 0, 99, 99, 99, 99, 0 })
                        w.Write(v);
                });
                Assert.Equal(new double[] { 0, 0, 99, 0, 99, 99 }, Converted(form, emf), new Tolerance(0.01));
            }
        }

        /// <summary>
        /// Logical units of MM_ANISOTROPIC go through the window and the viewport to pixels; the
        /// state that SAVEDC keeps comes back with RESTOREDC. A PS_NULL pen draws no line.
        /// </summary>
        [Fact]
        public void AnisotropicMappingPlacesShapesInPixels()
        {
            using (DemoForm form = Shown())
            {
                string emf = Emf("mapped.emf", w =>
                {
                    // SAVEDC; SETMAPMODE 8; window origin (500, 500), extent (1000, 2000); viewport origin (10, 10), extent (100, 100).
                    foreach (int v in new[] { 33, 8, 17, 12, 8, 10, 16, 500, 500, 9, 16, 1000, 2000, 12, 16, 10, 10, 11, 16, 100, 100 })
                        w.Write(v);
                    // RECTANGLE (500, 500) to (1000, 1500): pixels (10, 10) to (60, 60).
                    foreach (int v in new[] { 43, 24, 500, 500, 1000, 1500 })
                        w.Write(v);
                    // RESTOREDC -1, then a rectangle in pixels again; one more with a PS_NULL pen has no outline.
                    foreach (int v in new[] { 34, 12, -1, 43, 24, 20, 30, 40, 50, 38, 28, 1, 5, 0, 0, 255, 37, 12, 1, 43, 24, 70, 70, 90, 90 })
                        w.Write(v);
                });
                // Y up from the bottom of the bounds (99).
                Assert.Equal(new double[] { 10, 39, 60, 39, 60, 89, 10, 89, 20, 49, 40, 49, 40, 69, 20, 69 }, Converted(form, emf), new Tolerance(0.01));
            }
        }

        /// <summary>
        /// A fixed mode maps its unit through the header's device size, Y up, and GDI's default
        /// mode still sweeps an arc counter-clockwise on the screen; a world transform multiplied
        /// on the left acts before the current one.
        /// </summary>
        [Fact]
        public void FixedModesAndWorldTransformsMapLikeGdi()
        {
            using (DemoForm form = Shown())
            {
                string emf = Emf("fixed.emf", w =>
                {
                    // MM_LOMETRIC (0.1 mm; 100 pixels are 26 mm): RECTANGLE (0, 0) to (260, -130), then
                    // ARC in the box (0, 0) to (260, -260) from its right (260, -130) to its top (130, 0).
                    foreach (int v in new[] { 17, 12, 2, 43, 24, 0, 0, 260, -130, 45, 40, 0, 0, 260, -260, 260, -130, 130, 0 })
                        w.Write(v);
                    // MM_TEXT; the world scaled by 2, then a shift of 10 on the left; a line from (0, 0) to (5, 0).
                    foreach (int v in new[] { 17, 12, 1, 35, 32 })
                        w.Write(v);
                    foreach (float f in new float[] { 2, 0, 0, 2, 0, 0 })
                        w.Write(f);
                    w.Write(36);
                    w.Write(36);
                    foreach (float f in new float[] { 1, 0, 0, 1, 10, 0 })
                        w.Write(f);
                    foreach (int v in new[] { 2, 27, 16, 0, 0, 54, 16, 5, 0 })
                        w.Write(v);
                });
                Assert.Equal(new double[] { 0, 49, 100, 49, 100, 99, 0, 99 }, Converted(form, emf), new Tolerance(0.01));
                var entities = DxfFile.Entities(Path.ChangeExtension(emf, ".dxf"));
                double mm = 25.4 / Dpi(form);
                var arc = entities.Single(e => e.Type == "ARC");
                Assert.Equal(new[] { 50, 49, 50, 0, 90.0 }, new[] { arc.Number(10) / mm, arc.Number(20) / mm, arc.Number(40) / mm, arc.Number(50), arc.Number(51) }, new Tolerance(0.01));
                var line = entities.Single(e => e.Type == "LINE");
                Assert.Equal(new[] { 20, 30.0 }, new[] { line.Number(10) / mm, line.Number(11) / mm }, new Tolerance(0.01));
            }
        }
    }

    public class Tolerance : IEqualityComparer<double>
    {
        private readonly double tolerance;

        public Tolerance(double tolerance)
        {
            this.tolerance = tolerance;
        }

        public bool Equals(double x, double y) => Math.Abs(x - y) <= tolerance;

        public int GetHashCode(double obj) => 0;
    }
}
