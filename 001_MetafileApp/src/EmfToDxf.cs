/*
 * Reads EMF records and turns what they draw into DXF entities: lines, polylines, rectangles,
 * circles and arcs (ellipses as polylines), béziers, text, and solid or hatched fills. Pixels
 * become millimetres at the given resolution, with Y pointing up from the bottom of the bounds;
 * a shape is kept when its box meets the bounds.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Linq;
using System.Text;
using DXF;

namespace Meta
{
    internal class EmfToDxf
    {
        private class Pen { public int Color; }
        private class Brush { public int Color, Hatch; }
        private class Font { public int Height, Escapement; }

        private class State
        {
            public Pen Pen = new Pen();
            public Brush Brush = new Brush { Color = 0xFFFFFF, Hatch = -1 };
            public Font Font = new Font { Height = 16 };
            public int TextColor, TextAlign;
            public double[] Position = { 0, 0 };

            public State Copy()
            {
                return (State)MemberwiseClone();
            }
        }

        private readonly byte[] bytes;
        private readonly Rectangle bounds;
        private readonly double mm;
        private readonly DXFExport dxf = new DXFExport();
        private readonly Dictionary<int, object> objects = new Dictionary<int, object>();
        private readonly Stack<State> saved = new Stack<State>();
        private State state = new State();
        /// <summary>The figures of the path being built, each a bézier chain in device pixels.</summary>
        private List<List<double[]>> figures;
        /// <summary>Whether each figure holds a bézier run; one without is stroked as a polyline.</summary>
        private readonly List<bool> curved = new List<bool>();

        public EmfToDxf(byte[] bytes, Rectangle bounds, float dpi)
        {
            this.bytes = bytes;
            this.bounds = bounds;
            mm = 25.4 / dpi;
        }

        private int Int(int offset)
        {
            return BitConverter.ToInt32(bytes, offset);
        }

        /// <summary>The points of a polyline-type record; 16-bit ones hold two shorts a point.</summary>
        private List<double[]> Points(int offset, bool small)
        {
            int count = Int(offset + 24);
            List<double[]> points = new List<double[]>();
            for (int i = 0; i < count; i++)
                points.Add(small
                    ? new double[] { BitConverter.ToInt16(bytes, offset + 28 + 4 * i), BitConverter.ToInt16(bytes, offset + 30 + 4 * i) }
                    : new double[] { Int(offset + 28 + 8 * i), Int(offset + 32 + 8 * i) });
            return points;
        }

        public void Save(string dxfFileName)
        {
            for (int offset = 0; offset + 8 <= bytes.Length;)
            {
                int type = Int(offset), size = Int(offset + 4);
                if (size < 8)
                    break;
                if (type == 14)
                    break;
                Play(type, offset);
                offset += size;
            }
            dxf.SaveToFile(dxfFileName);
        }

        private void Play(int type, int offset)
        {
            int p = offset + 8;
            switch (type)
            {
                case 2: case 85: Draw(Points(offset, type == 85), false, true); break;
                case 3: case 86: Draw(Points(offset, type == 86), true, false); break;
                case 4: case 87: Draw(Points(offset, type == 87), false, false); break;
                case 5: case 88: case 6: case 89:
                    List<double[]> run = Points(offset, type > 6);
                    bool curve = type == 5 || type == 88;
                    if (figures != null)
                        Extend(run, curve);
                    else
                    {
                        run.Insert(0, state.Position);
                        Draw(run, false, curve);
                    }
                    state.Position = run[run.Count - 1];
                    break;
                case 27: // MOVETOEX
                    state.Position = new double[] { Int(p), Int(p + 4) };
                    if (figures != null)
                    {
                        figures.Add(new List<double[]> { state.Position });
                        curved.Add(false);
                    }
                    break;
                case 54: // LINETO
                    double[] to = { Int(p), Int(p + 4) };
                    if (figures != null)
                        Extend(new List<double[]> { to }, false);
                    else
                        Draw(new List<double[]> { state.Position, to }, false, false);
                    state.Position = to;
                    break;
                case 59: figures = new List<List<double[]>>(); curved.Clear(); break;
                case 61: // CLOSEFIGURE
                    if (figures != null && figures.Count > 0)
                    {
                        List<double[]> figure = figures[figures.Count - 1];
                        Extend(new List<double[]> { figure[0] }, false);
                    }
                    break;
                case 60: break;
                case 62: case 63: case 64: // FILLPATH, STROKEANDFILLPATH, STROKEPATH
                    if (figures == null)
                        break;
                    if (type != 64)
                        Fill(figures.ConvertAll(Flatten));
                    if (type != 62)
                        for (int i = 0; i < figures.Count; i++)
                            Draw(curved[i] ? figures[i] : figures[i].Where((point, k) => k % 3 == 0).ToList(), false, curved[i]);
                    figures = null;
                    break;
                case 43: // RECTANGLE
                    Rectangle(Int(p), Int(p + 4), Int(p + 8), Int(p + 12));
                    break;
                case 42: // ELLIPSE
                    Ellipse(Int(p), Int(p + 4), Int(p + 8), Int(p + 12), null);
                    break;
                case 45: // ARC
                    Ellipse(Int(p), Int(p + 4), Int(p + 8), Int(p + 12), new double[] { Int(p + 16), Int(p + 20), Int(p + 24), Int(p + 28) });
                    break;
                case 84: Text(offset); break;
                case 38: objects[Int(p)] = new Pen { Color = Int(p + 16) }; break;
                case 95: objects[Int(p)] = new Pen { Color = Int(p + 32) }; break;
                case 39: objects[Int(p)] = new Brush { Color = Int(p + 8), Hatch = Int(p + 4) == 2 ? Int(p + 12) : (Int(p + 4) == 1 ? -2 : -1) }; break;
                case 82: objects[Int(p)] = new Font { Height = Math.Abs(Int(p + 4)), Escapement = Int(p + 12) }; break;
                case 40: objects.Remove(Int(p)); break;
                case 37: Select((uint)Int(p)); break;
                case 24: state.TextColor = Int(p); break;
                case 22: state.TextAlign = Int(p); break;
                case 33: saved.Push(state.Copy()); break;
                case 34: // RESTOREDC, relative to the top of the saved states
                    for (int n = -Int(p); n > 0 && saved.Count > 0; n--)
                        state = saved.Pop();
                    break;
            }
        }

        private void Select(uint handle)
        {
            object o;
            if (handle >= 0x80000000)
            {
                int stock = (int)(handle & 0xFF);
                int[] greys = { 0xFFFFFF, 0xC0C0C0, 0x808080, 0x404040, 0 };
                if (stock <= 4)
                    state.Brush = new Brush { Color = greys[stock], Hatch = -1 };
                else if (stock == 5)
                    state.Brush = null;
                else if (stock == 6 || stock == 7)
                    state.Pen = new Pen { Color = stock == 6 ? 0xFFFFFF : 0 };
                else if (stock == 8)
                    state.Pen = null;
                else
                    state.Font = new Font { Height = 16 };
            }
            else if (objects.TryGetValue((int)handle, out o))
            {
                if (o is Pen)
                    state.Pen = (Pen)o;
                else if (o is Brush)
                    state.Brush = ((Brush)o).Hatch == -2 ? null : (Brush)o;
                else
                    state.Font = (Font)o;
            }
        }

        // ---------- Geometry ----------

        private static int ToDxf(int colorRef)
        {
            return DXFExport.ColorToDXF(Color.FromArgb(colorRef & 0xFF, (colorRef >> 8) & 0xFF, (colorRef >> 16) & 0xFF));
        }

        private DXFPoint Map(double[] p)
        {
            return new DXFPoint((float)((p[0] - bounds.Left) * mm), (float)((bounds.Bottom - p[1]) * mm), 0);
        }

        private bool Inside(List<double[]> points)
        {
            double left = double.MaxValue, top = double.MaxValue, right = double.MinValue, bottom = double.MinValue;
            foreach (double[] p in points)
            {
                left = Math.Min(left, p[0]);
                top = Math.Min(top, p[1]);
                right = Math.Max(right, p[0]);
                bottom = Math.Max(bottom, p[1]);
            }
            return left <= bounds.Right && right >= bounds.Left && top <= bounds.Bottom && bottom >= bounds.Top;
        }

        /// <summary>Adds a run to the current figure, a line run as béziers whose controls lie on the line.</summary>
        private void Extend(List<double[]> run, bool curve)
        {
            if (figures.Count == 0)
            {
                figures.Add(new List<double[]> { state.Position });
                curved.Add(false);
            }
            List<double[]> figure = figures[figures.Count - 1];
            if (curve)
            {
                curved[curved.Count - 1] = true;
                figure.AddRange(run);
                return;
            }
            foreach (double[] to in run)
            {
                double[] from = figure[figure.Count - 1];
                figure.Add(new[] { from[0] + (to[0] - from[0]) / 3, from[1] + (to[1] - from[1]) / 3 });
                figure.Add(new[] { from[0] + 2 * (to[0] - from[0]) / 3, from[1] + 2 * (to[1] - from[1]) / 3 });
                figure.Add(to);
            }
        }

        /// <summary>A bézier chain as a polygon, 16 points a segment.</summary>
        private static List<double[]> Flatten(List<double[]> chain)
        {
            List<double[]> result = new List<double[]> { chain[0] };
            for (int i = 0; i + 3 < chain.Count; i += 3)
                for (int k = 1; k <= 16; k++)
                {
                    double t = k / 16.0, s = 1 - t;
                    double[] a = chain[i], b = chain[i + 1], c = chain[i + 2], d = chain[i + 3];
                    result.Add(new[]
                    {
                        s * s * s * a[0] + 3 * s * s * t * b[0] + 3 * s * t * t * c[0] + t * t * t * d[0],
                        s * s * s * a[1] + 3 * s * s * t * b[1] + 3 * s * t * t * c[1] + t * t * t * d[1]
                    });
                }
            return result;
        }

        private ArrayList Mapped(List<double[]> points)
        {
            ArrayList list = new ArrayList();
            foreach (double[] p in points)
                list.Add(Map(p));
            return list;
        }

        private DXFData Data(int colorRef, List<double[]> points)
        {
            DXFData data = new DXFData { color = ToDxf(colorRef), count = points.Count };
            data.points.Add(Mapped(points));
            return data;
        }

        /// <summary>Strokes (and for polygons fills) a polyline or bézier chain with the current objects.</summary>
        private void Draw(List<double[]> points, bool polygon, bool curve)
        {
            if (points.Count < 2 || !Inside(points))
                return;
            if (polygon)
                Fill(new List<List<double[]>> { points });
            if (state.Pen == null)
                return;
            List<double[]> line = new List<double[]>(points);
            if (polygon)
                line.Add(points[0]);
            DXFData data = Data(state.Pen.Color, line);
            if (curve && line.Count >= 4)
                dxf.AddPolyBezier(data, 0);
            else if (line.Count == 2)
            {
                data.point = Map(line[0]);
                data.point1 = Map(line[1]);
                dxf.AddLine(data);
            }
            else
                dxf.AddPolyLine(data, 0);
        }

        /// <summary>Fills the loops with the current brush: solid, or hatched 8 pixels apart.</summary>
        private void Fill(List<List<double[]>> loops)
        {
            List<double[]> all = new List<double[]>();
            loops.ForEach(all.AddRange);
            if (state.Brush == null || loops.Count == 0 || !Inside(all))
                return;
            DXFData data = new DXFData { color = ToDxf(state.Brush.Color), count = loops.Count, style = state.Brush.Hatch < 0 ? 6 : state.Brush.Hatch };
            foreach (List<double[]> loop in loops)
                data.points.Add(Mapped(loop));
            dxf.fOffset = (float)(8 * mm);
            dxf.AddHatch(data);
        }

        private void Rectangle(int left, int top, int right, int bottom)
        {
            List<double[]> corners = new List<double[]>
            {
                new double[] { left, top }, new double[] { right, top }, new double[] { right, bottom }, new double[] { left, bottom }
            };
            if (!Inside(corners))
                return;
            Fill(new List<List<double[]>> { corners });
            if (state.Pen == null)
                return;
            DXFData data = new DXFData { color = ToDxf(state.Pen.Color), point = Map(corners[3]), point1 = Map(corners[1]) };
            dxf.AddRectangle(data);
        }

        /// <summary>
        /// An ellipse in its box, or with radials {x1, y1, x2, y2} the arc that GDI draws
        /// counter-clockwise from the first radial to the second; circles stay circles and arcs.
        /// </summary>
        private void Ellipse(int left, int top, int right, int bottom, double[] radials)
        {
            double cx = (left + right) / 2.0, cy = (top + bottom) / 2.0, rx = (right - left) / 2.0, ry = (bottom - top) / 2.0;
            List<double[]> box = new List<double[]> { new double[] { left, top }, new double[] { right, bottom } };
            if (rx <= 0 || ry <= 0 || !Inside(box))
                return;
            // Angles with Y up, so counter-clockwise on the screen is counter-clockwise here.
            double start = 0, end = 360;
            if (radials != null)
            {
                start = Math.Atan2((cy - radials[1]) / ry, (radials[0] - cx) / rx) * 180 / Math.PI;
                end = Math.Atan2((cy - radials[3]) / ry, (radials[2] - cx) / rx) * 180 / Math.PI;
                if (end <= start)
                    end += 360;
            }
            List<double[]> outline = new List<double[]>();
            int steps = (int)Math.Ceiling((end - start) / 5);
            for (int i = 0; i <= steps; i++)
            {
                double a = (start + (end - start) * i / steps) * Math.PI / 180;
                outline.Add(new[] { cx + rx * Math.Cos(a), cy - ry * Math.Sin(a) });
            }
            if (radials == null)
                Fill(new List<List<double[]>> { outline });
            if (state.Pen == null)
                return;
            if (Math.Abs(rx - ry) >= 0.5)
            {
                Draw(outline, false, false);
                return;
            }
            DXFData data = new DXFData { color = ToDxf(state.Pen.Color), point = Map(new[] { cx, cy }), radius = (float)(rx * mm), startAngle = (float)start, endAngle = (float)end };
            if (radials == null)
                dxf.AddCircle(data);
            else
                dxf.AddArc(data);
        }

        private void Text(int offset)
        {
            int x = Int(offset + 36), y = Int(offset + 40), count = Int(offset + 44);
            string text = Encoding.Unicode.GetString(bytes, offset + Int(offset + 48), 2 * count);
            double height = state.Font.Height;
            // The reference point is the top left corner unless the alignment says baseline (24)
            // or bottom (8); the baseline lies about four fifths down the character cell.
            double baseline = (state.TextAlign & 24) == 24 ? y : ((state.TextAlign & 8) != 0 ? y - 0.2 * height : y + 0.8 * height);
            if (!Inside(new List<double[]> { new double[] { x, y } }))
                return;
            DXFData data = new DXFData
            {
                color = ToDxf(state.TextColor), text = text, point = Map(new double[] { x, baseline }),
                height = (float)(0.7 * height * mm), rotation = state.Font.Escapement / 10f
            };
            dxf.AddText(data);
        }
    }
}
