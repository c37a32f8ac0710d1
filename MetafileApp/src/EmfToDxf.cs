/*
 * Reads EMF records and turns what they draw into DXF entities: lines, polylines, rectangles,
 * circles and arcs (ellipses as polylines), béziers, text, and solid or hatched fills. Logical
 * coordinates go through the world transform and the map mode to device pixels as GDI maps them;
 * pixels become millimetres at the given resolution, with Y pointing up from the bottom of the
 * bounds; a shape is kept when its box meets the bounds.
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
            /// <summary>
            /// The map mode, the window and the viewport as {origin x, origin y, extent x, extent y}
            /// and the world transform as {m11, m12, m21, m22, dx, dy}; arrays are replaced, never
            /// changed, so saved copies keep their own.
            /// </summary>
            public int MapMode = 1;
            public double[] Window = { 0, 0, 1, 1 }, Viewport = { 0, 0, 1, 1 }, World = { 1, 0, 0, 1, 0, 0 };

            public State Copy()
            {
                return (State)MemberwiseClone();
            }
        }

        private readonly byte[] bytes;
        private readonly Rectangle bounds;
        private readonly double mm;
        /// <summary>The reference device's size in pixels and in millimetres, from the header.</summary>
        private readonly int[] device, millimetres;
        /// <summary>Whether a world transform was set, which GDI allows in GM_ADVANCED only.</summary>
        private bool advanced;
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
            device = new[] { Int(72), Int(76) };
            millimetres = new[] { Int(80), Int(84) };
        }

        private int Int(int offset)
        {
            return BitConverter.ToInt32(bytes, offset);
        }

        /// <summary>The points of a polyline-type record in device pixels; 16-bit ones hold two shorts a point.</summary>
        private List<double[]> Points(int offset, bool small)
        {
            int count = Int(offset + 24);
            List<double[]> points = new List<double[]>();
            for (int i = 0; i < count; i++)
                points.Add(small
                    ? Device(BitConverter.ToInt16(bytes, offset + 28 + 4 * i), BitConverter.ToInt16(bytes, offset + 30 + 4 * i))
                    : Device(Int(offset + 28 + 8 * i), Int(offset + 32 + 8 * i)));
            return points;
        }

        /// <summary>
        /// A logical point in device pixels: the world transform, then the window-to-viewport
        /// mapping. The isotropic mode shrinks the larger of its two scales, measured in
        /// millimetres, to the smaller.
        /// </summary>
        private double[] Device(double x, double y)
        {
            double[] w = state.World, window = state.Window, viewport = state.Viewport;
            double worldX = x * w[0] + y * w[2] + w[4], worldY = x * w[1] + y * w[3] + w[5];
            double scaleX = viewport[2] / window[2], scaleY = viewport[3] / window[3];
            if (state.MapMode == 7)
            {
                double across = Math.Abs(scaleX) * millimetres[0] / device[0], down = Math.Abs(scaleY) * millimetres[1] / device[1];
                if (across > down)
                    scaleX *= down / across;
                else
                    scaleY *= across / down;
            }
            return new[] { (worldX - window[0]) * scaleX + viewport[0], (worldY - window[1]) * scaleY + viewport[1] };
        }

        /// <summary>
        /// MM_TEXT maps one unit to a pixel; the fixed modes (0.1 mm, 0.01 mm, 0.01 inch, 0.001 inch,
        /// twips) map their unit through the reference device, Y up, and MM_ISOTROPIC starts as
        /// 0.1 mm; MM_ANISOTROPIC keeps the extents it finds. The origins stay.
        /// </summary>
        private void SetMapMode(int mode)
        {
            double[] unitsPerMm = { 1, 10, 100, 100 / 25.4, 1000 / 25.4, 1440 / 25.4, 10 };
            state.MapMode = mode;
            if (mode == 1)
            {
                SetPair(true, 2, 1, 1);
                SetPair(false, 2, 1, 1);
            }
            else if (mode >= 2 && mode <= 7)
            {
                SetPair(true, 2, millimetres[0] * unitsPerMm[mode - 1], millimetres[1] * unitsPerMm[mode - 1]);
                SetPair(false, 2, device[0], -device[1]);
            }
        }

        /// <summary>Sets the origin (index 0) or the extent (index 2) of the window or the viewport.</summary>
        private void SetPair(bool window, int index, double x, double y)
        {
            double[] values = (double[])(window ? state.Window : state.Viewport).Clone();
            values[index] = x;
            values[index + 1] = y;
            if (window)
                state.Window = values;
            else
                state.Viewport = values;
        }

        private double[] Transform(int offset)
        {
            double[] xform = new double[6];
            for (int i = 0; i < 6; i++)
                xform[i] = BitConverter.ToSingle(bytes, offset + 4 * i);
            return xform;
        }

        /// <summary>The transform a then b, each {m11, m12, m21, m22, dx, dy} acting on row vectors.</summary>
        private static double[] Multiply(double[] a, double[] b)
        {
            return new[]
            {
                a[0] * b[0] + a[1] * b[2], a[0] * b[1] + a[1] * b[3],
                a[2] * b[0] + a[3] * b[2], a[2] * b[1] + a[3] * b[3],
                a[4] * b[0] + a[5] * b[2] + b[4], a[4] * b[1] + a[5] * b[3] + b[5]
            };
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
                    state.Position = Device(Int(p), Int(p + 4));
                    if (figures != null)
                    {
                        figures.Add(new List<double[]> { state.Position });
                        curved.Add(false);
                    }
                    break;
                case 54: // LINETO
                    double[] to = Device(Int(p), Int(p + 4));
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
                // A pen of style PS_NULL (5) draws nothing: its colour is -1.
                case 38: objects[Int(p)] = new Pen { Color = (Int(p + 4) & 0xF) == 5 ? -1 : Int(p + 16) }; break;
                case 95: objects[Int(p)] = new Pen { Color = (Int(p + 20) & 0xF) == 5 ? -1 : Int(p + 32) }; break;
                case 39: objects[Int(p)] = new Brush { Color = Int(p + 8), Hatch = Int(p + 4) == 2 ? Int(p + 12) : (Int(p + 4) == 1 ? -2 : -1) }; break;
                case 82: objects[Int(p)] = new Font { Height = Math.Abs(Int(p + 4)), Escapement = Int(p + 12) }; break;
                case 40: objects.Remove(Int(p)); break;
                case 37: Select((uint)Int(p)); break;
                case 24: state.TextColor = Int(p); break;
                case 22: state.TextAlign = Int(p); break;
                case 17: SetMapMode(Int(p)); break;
                case 9: case 11: // SETWINDOWEXTEX, SETVIEWPORTEXTEX: only MM_ISOTROPIC and MM_ANISOTROPIC take extents
                    if (state.MapMode >= 7)
                        SetPair(type == 9, 2, Int(p), Int(p + 4));
                    break;
                case 10: case 12: SetPair(type == 10, 0, Int(p), Int(p + 4)); break; // SETWINDOWORGEX, SETVIEWPORTORGEX
                case 35: state.World = Transform(p); advanced = true; break;
                case 36: // MODIFYWORLDTRANSFORM: identity, the given one before the current, after it, or instead
                    int mode = Int(p + 24);
                    advanced = true;
                    if (mode >= 1 && mode <= 4)
                        state.World = mode == 1 ? new double[] { 1, 0, 0, 1, 0, 0 }
                            : mode == 2 ? Multiply(Transform(p), state.World)
                            : mode == 3 ? Multiply(state.World, Transform(p)) : Transform(p);
                    break;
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
                    state.Pen = ((Pen)o).Color < 0 ? null : (Pen)o;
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

        /// <summary>The corners of a logical box in device pixels: top left, top right, bottom right, bottom left.</summary>
        private List<double[]> Corners(int left, int top, int right, int bottom)
        {
            return new List<double[]> { Device(left, top), Device(right, top), Device(right, bottom), Device(left, bottom) };
        }

        private void Rectangle(int left, int top, int right, int bottom)
        {
            List<double[]> corners = Corners(left, top, right, bottom);
            if (!Inside(corners))
                return;
            // A world transform that turns or shears the rectangle makes it a polygon.
            if (corners[0][1] != corners[1][1] || corners[0][0] != corners[3][0])
            {
                Draw(corners, true, false);
                return;
            }
            Fill(new List<List<double[]>> { corners });
            if (state.Pen == null)
                return;
            DXFData data = new DXFData { color = ToDxf(state.Pen.Color), point = Map(corners[3]), point1 = Map(corners[1]) };
            dxf.AddRectangle(data);
        }

        /// <summary>
        /// An ellipse in its logical box, or with radials {x1, y1, x2, y2} the arc that GDI draws
        /// counter-clockwise on the device from the first radial to the second; what is a circle
        /// on the device stays a circle or an arc.
        /// </summary>
        private void Ellipse(int left, int top, int right, int bottom, double[] radials)
        {
            // Where Y points up, the box's top lies above its bottom in logical units.
            double cx = (left + right) / 2.0, cy = (top + bottom) / 2.0, rx = Math.Abs(right - left) / 2.0, ry = Math.Abs(bottom - top) / 2.0;
            List<double[]> box = Corners(left, top, right, bottom);
            if (rx <= 0 || ry <= 0 || !Inside(box))
                return;
            // The centre and the half axes to the right and up, on the device. Where the mapping
            // mirrors them, a rising angle turns clockwise there. GDI's GM_COMPATIBLE draws
            // counter-clockwise on the device, so the arc then runs from the second radial;
            // GM_ADVANCED draws counter-clockwise in logical units.
            double[] centre = Device(cx, cy), side = Device(cx + rx, cy), up = Device(cx, cy - ry);
            double[] u = { side[0] - centre[0], side[1] - centre[1] }, w = { up[0] - centre[0], up[1] - centre[1] };
            bool mirrored = u[0] * w[1] - u[1] * w[0] > 0;
            // Angles with Y up, so counter-clockwise on the screen is counter-clockwise here.
            double start = 0, end = 360;
            if (radials != null)
            {
                start = Math.Atan2((cy - radials[1]) / ry, (radials[0] - cx) / rx) * 180 / Math.PI;
                end = Math.Atan2((cy - radials[3]) / ry, (radials[2] - cx) / rx) * 180 / Math.PI;
                if (mirrored && !advanced)
                {
                    double first = start;
                    start = end;
                    end = first;
                }
                if (end <= start)
                    end += 360;
            }
            List<double[]> outline = new List<double[]>();
            int steps = (int)Math.Ceiling((end - start) / 5);
            for (int i = 0; i <= steps; i++)
            {
                double a = (start + (end - start) * i / steps) * Math.PI / 180;
                outline.Add(new[] { centre[0] + u[0] * Math.Cos(a) + w[0] * Math.Sin(a), centre[1] + u[1] * Math.Cos(a) + w[1] * Math.Sin(a) });
            }
            if (radials == null)
                Fill(new List<List<double[]>> { outline });
            if (state.Pen == null)
                return;
            // A circle on the device: the up axis is the right one turned a quarter.
            int turn = mirrored ? -1 : 1;
            if (Math.Abs(w[0] - turn * u[1]) + Math.Abs(w[1] + turn * u[0]) >= 0.5)
            {
                Draw(outline, false, false);
                return;
            }
            double tilt = Math.Atan2(-u[1], u[0]) * 180 / Math.PI;
            DXFData data = new DXFData
            {
                color = ToDxf(state.Pen.Color), point = Map(centre), radius = (float)(Math.Sqrt(u[0] * u[0] + u[1] * u[1]) * mm),
                startAngle = (float)(tilt + (mirrored ? -end : start)), endAngle = (float)(tilt + (mirrored ? -start : end))
            };
            if (radials == null)
                dxf.AddCircle(data);
            else
                dxf.AddArc(data);
        }

        private void Text(int offset)
        {
            int x = Int(offset + 36), y = Int(offset + 40), count = Int(offset + 44);
            string text = Encoding.Unicode.GetString(bytes, offset + Int(offset + 48), 2 * count);
            double[] at = Device(x, y), top = Device(x, y + state.Font.Height);
            double height = Math.Sqrt((top[0] - at[0]) * (top[0] - at[0]) + (top[1] - at[1]) * (top[1] - at[1]));
            // The reference point is the top left corner unless the alignment says baseline (24)
            // or bottom (8); the baseline lies about four fifths down the character cell.
            double baseline = (state.TextAlign & 24) == 24 ? at[1] : ((state.TextAlign & 8) != 0 ? at[1] - 0.2 * height : at[1] + 0.8 * height);
            if (!Inside(new List<double[]> { at }))
                return;
            DXFData data = new DXFData
            {
                color = ToDxf(state.TextColor), text = text, point = Map(new double[] { at[0], baseline }),
                height = (float)(0.7 * height * mm), rotation = state.Font.Escapement / 10f
            };
            dxf.AddText(data);
        }
    }
}
