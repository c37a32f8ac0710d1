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

        /// <summary>Job 1: the first paint records the demo, which then stays on the form.</summary>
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

        /// <summary>Job 2: Form To Emf saves a complete EMF whose header totals match.</summary>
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

        /// <summary>Job 3: Form To DXF converts the recording within the client area.</summary>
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

        /// <summary>Jobs 6 and 4: Create demo EMF into a file, then convert that file to DXF beside it.</summary>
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

        /// <summary>Job 10: paths of lines, béziers and closed figures, recorded as path records.</summary>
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

        /// <summary>Job 11: a closed line figure comes back as a closed polyline.</summary>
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

        /// <summary>The reader also takes the 16-bit polyline record that other programs write.</summary>
        [Fact]
        public void SixteenBitPolylineFromAnotherProgramConverts()
        {
            using (DemoForm form = Shown())
            {
                MemoryStream stream = new MemoryStream();
                BinaryWriter w = new BinaryWriter(stream);
                w.Write(1);
                w.Write(88);
                foreach (int v in new[] { 0, 0, 99, 99, 0, 0, 2000, 2000, 0x464D4520, 0x10000, 0, 3, 1, 0, 0, 0, 100, 100, 26, 26 })
                    w.Write(v);
                w.Write(87);
                w.Write(40);
                foreach (int v in new[] { 0, 0, 99, 99, 3 })
                    w.Write(v);
                foreach (short v in new short[] { 0, 99, 99, 99, 99, 0 })
                    w.Write(v);
                w.Write(14);
                w.Write(20);
                foreach (int v in new[] { 0, 16, 20 })
                    w.Write(v);
                string emf = Path.Combine(Folder, "other.emf");
                File.WriteAllBytes(emf, stream.ToArray());
                MetaForm.Splitting(emf, form.Handle, false);
                var entities = DxfFile.Entities(Path.ChangeExtension(emf, ".dxf"));
                double mm = 25.4 / Dpi(form);
                var vertices = entities.Where(e => e.Type == "VERTEX").ToList();
                Assert.Equal(new[] { 0, 0, 99 * mm, 0, 99 * mm, 99 * mm }, vertices.SelectMany(v => new[] { v.Number(10), v.Number(20) }), new Tolerance(0.01));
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
