/*
 * The DXF exporter: collects line types, layers, blocks and entities through its Add methods and
 * writes them as an ASCII DXF file of AutoCAD R13 (AC1012) or R14 (AC1014). Hatches and dimension
 * arrowheads are computed here and written as lines, points and solids, which both versions know.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.Globalization;
using System.IO;
using System.Text;

namespace DXF
{
    /// <summary>
    /// Entities are collected in memory and written only in SaveToFile. Each Add method builds an
    /// Entity and appends it to whatever list target points at. That list is the top-level entity
    /// list, unless BeginBlock or AddDimension has switched it to a block. Extents gathered while
    /// adding give the header's $EXTMIN and $EXTMAX. Handles are numbered while the body is
    /// written, which is why the header is built last and then prepended.
    /// </summary>
    public class DXFExport
    {
        /// <summary>The version that SaveToFile writes, for every exporter.</summary>
        public static AutoCADVersion autoCADVer = AutoCADVersion.Version13;

        /// <summary>Spacing of hatch lines and dots; kept for every later AddHatch.</summary>
        public float fOffset = 5f;

        /// <summary>
        /// An entity kept before writing. Groups holds the entity-specific code/value pairs in the
        /// order they are written, after the common entity header.
        /// </summary>
        private class Entity
        {
            /// <summary>
            /// Type is the DXF entity name. LineType stays null unless NewEntity copies data.text
            /// into it.
            /// </summary>
            public string Type, Layer, LineType;
            /// <summary>
            /// Colour index; 0 leaves group 62 out of the output.
            /// </summary>
            public int Color;
            /// <summary>
            /// Values are already formatted as text by Format, so writing never has to format them
            /// again.
            /// </summary>
            public List<KeyValuePair<int, string>> Groups = new List<KeyValuePair<int, string>>();
            /// <summary>Vertices of a polyline, written as LWPOLYLINE (R14) or POLYLINE (R13).</summary>
            public List<double[]> Vertices;
            /// <summary>
            /// Read only when Vertices is set; it is written as group 70 = 1.
            /// </summary>
            public bool Closed;
            /// <summary>Points that the drawing extents must hold.</summary>
            public List<double[]> Extent = new List<double[]>();
        }

        /// <summary>
        /// A named block definition. Its entities are filled while target points at Entities.
        /// </summary>
        private class Block
        {
            public string Name;
            /// <summary>
            /// Written as group 70 of the BLOCK entity; AddDimension's anonymous blocks use 1,
            /// BeginBlock leaves it at 0.
            /// </summary>
            public int Flags;
            public List<Entity> Entities = new List<Entity>();
        }

        /// <summary>
        /// Every number is written with the invariant culture, so decimal points stay '.' whatever
        /// the machine's locale is.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;
        /// <summary>
        /// Top-level entities, written to the ENTITIES section; only these feed the drawing extents
        /// directly.
        /// </summary>
        private readonly List<Entity> entities = new List<Entity>();
        private readonly List<Block> blocks = new List<Block>();
        /// <summary>
        /// Kept in the order added; a name may appear twice, because AddLType does not check for
        /// duplicates.
        /// </summary>
        private readonly List<KeyValuePair<string, float[]>> lineTypes = new List<KeyValuePair<string, float[]>>();
        /// <summary>
        /// Layer "0" is always present, so a file saved without ever setting a layer still declares
        /// the layer that its entities use.
        /// </summary>
        private readonly List<string> layers = new List<string> { "0" };
        /// <summary>
        /// The list that NewEntity appends to; it is switched by BeginBlock, EndBlock and, for a
        /// while, by AddDimension.
        /// </summary>
        private List<Entity> target;
        private DXFLayer currentLayer = new DXFLayer("0");
        /// <summary>
        /// Counts the dimensions added, so their anonymous blocks are named *D1, *D2 and so on.
        /// </summary>
        private int dimensionCount;

        public DXFExport()
        {
            // New entities go to the top level until BeginBlock is called.
            target = entities;
        }

        /// <summary>The layer of every entity added from now on.</summary>
        public DXFLayer CurrentLayer
        {
            get { return currentLayer; }
            // Registers the layer name the first time it is seen, so the LAYER table written by
            // SaveToFile lists every layer that any entity refers to.
            set
            {
                currentLayer = value;
                if (!layers.Contains(value.Name))
                    layers.Add(value.Name);
            }
        }

        public void SetLayerByString(string name)
        {
            // Goes through the CurrentLayer setter, so the name is also registered in the layer
            // list.
            CurrentLayer = new DXFLayer(name);
        }

        /// <summary>Adds a line type; dashes are positive lengths and gaps negative.</summary>
        public void AddLType(string name, float[] pattern)
        {
            // The pattern array is stored as given, not copied; SaveToFile reads it at save time.
            lineTypes.Add(new KeyValuePair<string, float[]>(name, pattern));
        }

        public void BeginBlock(string name)
        {
            // Flags stay 0 here; only dimension blocks are marked anonymous.
            Block block = new Block { Name = name };
            blocks.Add(block);
            // Blocks do not nest: a second BeginBlock simply redirects to the new block, and
            // EndBlock always goes back to the top level.
            target = block.Entities;
        }

        public void EndBlock()
        {
            target = entities;
        }

        // ---------- Entities ----------

        private Entity NewEntity(string type, DXFData data)
        {
            // The entity takes the layer that is current when it is added, not when it is saved.
            Entity e = new Entity { Type = type, Layer = currentLayer.Name, Color = data.color };
            // data.text doubles as the line type name, except for types where it holds the text,
            // the block name or the dimension label.
            if (!string.IsNullOrEmpty(data.text) && type != "TEXT" && type != "INSERT" && type != "DIMENSION")
                e.LineType = data.text;
            target.Add(e);
            return e;
        }

        /// <summary>A group value as DXF text: numbers with up to six decimals.</summary>
        private static string Format(object value)
        {
            // For example, 1.23456789 becomes "1.234568" and 2.0 becomes "2". Integers and strings
            // pass through Convert.ToString unchanged.
            return value is float || value is double
                ? Convert.ToDouble(value).ToString("0.######", Invariant)
                : Convert.ToString(value, Invariant);
        }

        private static void Add(Entity e, int code, object value)
        {
            e.Groups.Add(new KeyValuePair<int, string>(code, Format(value)));
        }

        private static void AddPoint(Entity e, int code, double x, double y, double z)
        {
            // A point takes three group codes ten apart, for example 10, 20, 30 for the first
            // point and 11, 21, 31 for the second.
            Add(e, code, x);
            Add(e, code + 10, y);
            Add(e, code + 20, z);
            // Only X and Y count for the extents; Z is dropped.
            e.Extent.Add(new[] { x, y });
        }

        private static void AddThickness(Entity e, float thickness)
        {
            // Group 39 is left out when the thickness is zero.
            if (thickness != 0)
                Add(e, 39, thickness);
        }

        public void AddLine(DXFData data)
        {
            // The shared entity header (layer, line type, colour) is written later by WriteEntity;
            // here only the LINE-specific groups are collected.
            Entity e = NewEntity("LINE", data);
            Add(e, 100, "AcDbLine");
            AddThickness(e, data.thickness);
            AddPoint(e, 10, data.point.X, data.point.Y, data.point.Z);
            AddPoint(e, 11, data.point1.X, data.point1.Y, data.point1.Z);
        }

        private Entity AddCircleEntity(string type, DXFData data)
        {
            Entity e = NewEntity(type, data);
            Add(e, 100, "AcDbCircle");
            AddThickness(e, data.thickness);
            AddPoint(e, 10, data.point.X, data.point.Y, data.point.Z);
            Add(e, 40, data.radius);
            // The centre alone would under-state the extents, so the two corners of the circle's
            // bounding square are added. For example, centre (5, 5) and radius 2 add (3, 3) and
            // (7, 7).
            e.Extent.Add(new double[] { data.point.X - data.radius, data.point.Y - data.radius });
            e.Extent.Add(new double[] { data.point.X + data.radius, data.point.Y + data.radius });
            return e;
        }

        public void AddCircle(DXFData data)
        {
            AddCircleEntity("CIRCLE", data);
        }

        public void AddArc(DXFData data)
        {
            // ARC writes the whole circle group set first, then its own subclass marker and the
            // start and end angles.
            Entity e = AddCircleEntity("ARC", data);
            Add(e, 100, "AcDbArc");
            Add(e, 50, data.startAngle);
            Add(e, 51, data.endAngle);
        }

        private void AddVertices(DXFData data, List<double[]> vertices, bool closed)
        {
            Entity e = NewEntity("POLYLINE", data);
            // Setting Vertices makes WriteEntity ignore Type and write a polyline in the form that
            // the chosen version needs.
            e.Vertices = vertices;
            e.Closed = closed;
            // The same array objects serve as both vertices and extent points.
            e.Extent.AddRange(vertices);
        }

        /// <summary>point and point1 are opposite corners of a closed polyline.</summary>
        public void AddRectangle(DXFData data)
        {
            // The corners go round in order: (x, y), (x1, y), (x1, y1), (x, y1).
            AddVertices(data, new List<double[]>
            {
                new double[] { data.point.X, data.point.Y }, new double[] { data.point1.X, data.point.Y },
                new double[] { data.point1.X, data.point1.Y }, new double[] { data.point.X, data.point1.Y }
            }, true);
        }

        private static List<double[]> PointList(DXFData data, int index, int count)
        {
            List<double[]> result = new List<double[]>();
            // data.points[index] must be an ArrayList of DXFPoint, or the cast throws.
            ArrayList list = (ArrayList)data.points[index];
            // Stops at count or at the end of the list, whichever comes first, so a count that is
            // too large yields fewer points instead of an error.
            for (int i = 0; i < count && i < list.Count; i++)
            {
                DXFPoint p = (DXFPoint)list[i];
                result.Add(new double[] { p.X, p.Y, p.Z });
            }
            return result;
        }

        /// <summary>An open polyline through the first data.count points of data.points[index].</summary>
        public void AddPolyLine(DXFData data, int index)
        {
            AddVertices(data, PointList(data, index, data.count), false);
        }

        /// <summary>
        /// A chain of cubic béziers, 3n+1 points, as a cubic spline whose inner knots repeat three
        /// times, so each segment is exactly one bézier.
        /// </summary>
        public void AddPolyBezier(DXFData data, int index)
        {
            List<double[]> points = PointList(data, index, data.count);
            // Only whole segments are kept. For example, 8 points give (8 - 1) / 3 = 2 segments,
            // and the 8th point is dropped; fewer than 4 points give no entity at all.
            int segments = (points.Count - 1) / 3;
            if (segments < 1)
                return;
            // Removes the points beyond 3 * segments + 1, so the control point count matches the
            // knots.
            points.RemoveRange(3 * segments + 1, points.Count - 3 * segments - 1);
            Entity e = NewEntity("SPLINE", data);
            Add(e, 100, "AcDbSpline");
            Add(e, 70, 8);
            Add(e, 71, 3);
            // A cubic spline needs control points + 4 knots; 7 points need 11.
            Add(e, 72, points.Count + 4);
            Add(e, 73, points.Count);
            Add(e, 74, 0);
            Add(e, 42, 0.0000001);
            Add(e, 43, 0.0000001);
            // With 2 segments the knots come out as 0 0 0 0 1 1 1 2 2 2 2. The end knots repeat 4
            // times and the inner ones 3 times, which gives 4 + 3 + 4 = 11 values.
            for (int k = 0; k <= segments; k++)
                for (int r = (k == 0 || k == segments) ? 4 : 3; r > 0; r--)
                    Add(e, 40, k);
            foreach (double[] p in points)
                AddPoint(e, 10, p[0], p[1], p[2]);
        }

        public void AddText(DXFData data)
        {
            Entity e = NewEntity("TEXT", data);
            // Not centred, so only the insertion point is written, with no alignment point.
            AddTextGroups(e, data.point.X, data.point.Y, data.point.Z, data.height, data.rotation, data.text, false);
        }

        private static void AddTextGroups(Entity e, double x, double y, double z, double height, double rotation, string text, bool centered)
        {
            Add(e, 100, "AcDbText");
            AddPoint(e, 10, x, y, z);
            Add(e, 40, height);
            // A null text is written as an empty string, so group 1 is always present.
            Add(e, 1, text ?? "");
            Add(e, 50, rotation);
            Add(e, 7, "STANDARD");
            // Centred text needs the alignment point (group 11) as well; it is the same as the
            // insertion point here.
            if (centered)
            {
                Add(e, 72, 1);
                AddPoint(e, 11, x, y, z);
            }
            Add(e, 100, "AcDbText");
            // The extent ignores rotation and text width; it adds only the point one text height
            // above the insertion point.
            e.Extent.Add(new[] { x, y + height });
        }

        /// <summary>Inserts the block named by data.text at data.point, scaled and rotated.</summary>
        public void Insert(DXFData data)
        {
            Entity e = NewEntity("INSERT", data);
            Add(e, 100, "AcDbBlockReference");
            // The block name is written even when no block of that name exists.
            Add(e, 2, data.text);
            AddPoint(e, 10, data.point.X, data.point.Y, data.point.Z);
            Add(e, 41, data.scale.X);
            Add(e, 42, data.scale.Y);
            Add(e, 43, 1f);
            Add(e, 50, data.rotation);
            // Only the first block with this name counts, and only if it was defined before this
            // call; otherwise the insert adds no extents beyond its insertion point.
            Block block = blocks.Find(b => b.Name == data.text);
            if (block == null)
                return;
            double angle = data.rotation * Math.PI / 180, cos = Math.Cos(angle), sin = Math.Sin(angle);
            foreach (Entity inner in block.Entities)
                foreach (double[] p in inner.Extent)
                {
                    // Each extent point of the block is scaled, turned by rotation degrees about
                    // the block origin, and shifted to data.point. For example, with rotation 90,
                    // scale 1 and insertion point (0, 0), the point (2, 0) goes to (0, 2).
                    double x = p[0] * data.scale.X, y = p[1] * data.scale.Y;
                    e.Extent.Add(new[] { data.point.X + x * cos - y * sin, data.point.Y + x * sin + y * cos });
                }
        }

        // ---------- Hatches ----------

        /// <summary>
        /// Fills the loops data.points[0 .. count-1] by the even-odd rule. style: 0 horizontal,
        /// 1 vertical, 2 forward diagonal (as the screen shows it: upper left to lower right),
        /// 3 backward diagonal, 4 cross, 5 diagonal cross, 6 solid, 7 dots; lines and dots lie
        /// fOffset apart. point2.Z is the elevation and point3, when not zero, the extrusion.
        /// </summary>
        public void AddHatch(DXFData data)
        {
            List<List<double[]>> loops = new List<List<double[]>>();
            for (int i = 0; i < data.count; i++)
                loops.Add(PointList(data, i, ((ArrayList)data.points[i]).Count));
            double[] normal = { data.point3.X, data.point3.Y, data.point3.Z };
            // A zero point3 means an unextruded hatch, and then the +Z normal is used.
            bool extruded = normal[0] != 0 || normal[1] != 0 || normal[2] != 0;
            // Scan lines are computed in the loops' own plane, and these axes carry the results
            // into world coordinates.
            double[][] axes = ArbitraryAxes(extruded ? normal : new double[] { 0, 0, 1 });
            double elevation = data.point2.Z;
            if (data.style == 6)
            {
                // Solid fill becomes one SOLID per trapezoid. Each corner is given in plane
                // coordinates with the elevation as Z, and the extrusion groups are added only
                // when a normal was given.
                foreach (double[] t in FillTrapezoids(loops))
                {
                    Entity e = NewEntity("SOLID", data);
                    Add(e, 100, "AcDbTrace");
                    // SOLID takes its corners in the order 1, 2, 4, 3 of the outline.
                    int[] order = { 0, 1, 3, 2 };
                    for (int c = 0; c < 4; c++)
                        AddPoint(e, 10 + c, t[2 * order[c]], t[2 * order[c] + 1], elevation);
                    if (extruded)
                    {
                        Add(e, 210, axes[2][0]);
                        Add(e, 220, axes[2][1]);
                        Add(e, 230, axes[2][2]);
                    }
                }
                return;
            }
            // The table is indexed by style: the angles of the line sets for each style, and for
            // style 6 nothing, because solids were handled above. Dots (7) reuse the horizontal
            // scan.
            double[][] angles = { new double[] { 0 }, new double[] { 90 }, new double[] { 135 }, new double[] { 45 },
                new double[] { 0, 90 }, new double[] { 45, 135 }, null, new double[] { 0 } };
            // An unknown style or a spacing that is not positive adds nothing. The spacing check
            // also keeps the scan loops below from never ending.
            if (data.style < 0 || data.style >= angles.Length || fOffset <= 0)
                return;
            foreach (double angle in angles[data.style])
                foreach (double[] s in ScanSegments(loops, angle, fOffset))
                {
                    if (data.style != 7)
                    {
                        Entity line = NewEntity("LINE", data);
                        Add(line, 100, "AcDbLine");
                        // Line ends are mapped through the plane's axes, unlike the solids above,
                        // which keep plane coordinates and rely on their extrusion groups.
                        double[] a = ToWorld(axes, s[0], s[1], elevation), b = ToWorld(axes, s[2], s[3], elevation);
                        AddPoint(line, 10, a[0], a[1], a[2]);
                        AddPoint(line, 11, b[0], b[1], b[2]);
                        continue;
                    }
                    // Dots sit where the horizontal scan lines cross multiples of fOffset in X, so
                    // they form a regular grid. For example, a segment from x = 3 to x = 17 with
                    // spacing 5 gets dots at 5, 10 and 15.
                    for (double x = Math.Ceiling(s[0] / fOffset) * fOffset; x <= s[2]; x += fOffset)
                    {
                        Entity dot = NewEntity("POINT", data);
                        Add(dot, 100, "AcDbPoint");
                        double[] p = ToWorld(axes, x, s[1], elevation);
                        AddPoint(dot, 10, p[0], p[1], p[2]);
                    }
                }
        }

        /// <summary>The object coordinate axes of a plane by AutoCAD's arbitrary axis rule.</summary>
        private static double[][] ArbitraryAxes(double[] normal)
        {
            double[] n = Normalize(normal);
            // Below 1/64 in both X and Y, the normal is treated as near the Z axis, and world Y is
            // crossed with it. For the normal (0, 0, 1) this gives X axis (1, 0, 0), and then Y
            // axis (0, 1, 0).
            double[] ax = (Math.Abs(n[0]) < 1.0 / 64 && Math.Abs(n[1]) < 1.0 / 64)
                ? Normalize(CrossProduct(new double[] { 0, 1, 0 }, n))
                : Normalize(CrossProduct(new double[] { 0, 0, 1 }, n));
            // Returns the plane's X axis, Y axis and normal, in that order; ToWorld expects this
            // order.
            return new[] { ax, Normalize(CrossProduct(n, ax)), n };
        }

        private static double[] CrossProduct(double[] a, double[] b)
        {
            return new[] { a[1] * b[2] - a[2] * b[1], a[2] * b[0] - a[0] * b[2], a[0] * b[1] - a[1] * b[0] };
        }

        private static double[] Normalize(double[] v)
        {
            double length = Math.Sqrt(v[0] * v[0] + v[1] * v[1] + v[2] * v[2]);
            return new[] { v[0] / length, v[1] / length, v[2] / length };
        }

        private static double[] ToWorld(double[][] axes, double x, double y, double z)
        {
            double[] w = new double[3];
            for (int i = 0; i < 3; i++)
                w[i] = x * axes[0][i] + y * axes[1][i] + z * axes[2][i];
            return w;
        }

        /// <summary>
        /// The parts of parallel lines spacing apart, at angle degrees, that lie inside the loops
        /// (even-odd rule); each {x1, y, x2, y'} given in the loops' plane. For angle 0 both ends
        /// share y and x1 &lt;= x2.
        /// </summary>
        private static List<double[]> ScanSegments(List<List<double[]>> loops, double angle, double spacing)
        {
            double rad = angle * Math.PI / 180, cos = Math.Cos(rad), sin = Math.Sin(rad);
            // The loops turn by -angle so the lines become horizontal, and the results turn back.
            List<List<double[]>> turned = new List<List<double[]>>();
            foreach (List<double[]> loop in loops)
                turned.Add(loop.ConvertAll(p => new[] { p[0] * cos + p[1] * sin, -p[0] * sin + p[1] * cos }));
            List<double[]> result = new List<double[]>();
            double minY = double.MaxValue, maxY = double.MinValue;
            foreach (List<double[]> loop in turned)
                foreach (double[] p in loop)
                {
                    minY = Math.Min(minY, p[1]);
                    maxY = Math.Max(maxY, p[1]);
                }
            // The lines lie at whole multiples of spacing, which keeps separate hatches aligned to
            // one grid. For example, minY = -7 and spacing 5 give lines at -5, 0, 5 and so on, up
            // to maxY.
            for (double y = Math.Ceiling(minY / spacing) * spacing; y <= maxY; y += spacing)
            {
                List<double> xs = Crossings(turned, y);
                // Sorted crossings pair up as inside stretches (first to second, third to fourth),
                // which is the even-odd rule. An odd crossing left over at the end is ignored.
                for (int i = 0; i + 1 < xs.Count; i += 2)
                    result.Add(new[] { xs[i] * cos - y * sin, xs[i] * sin + y * cos, xs[i + 1] * cos - y * sin, xs[i + 1] * sin + y * cos });
            }
            return result;
        }

        /// <summary>The sorted X values where the loops' edges cross the line at y.</summary>
        private static List<double> Crossings(List<List<double[]>> loops, double y)
        {
            List<double> xs = new List<double>();
            foreach (List<double[]> loop in loops)
                for (int i = 0; i < loop.Count; i++)
                {
                    // The modulo joins the last point back to the first, so each loop is treated
                    // as closed.
                    double[] a = loop[i], b = loop[(i + 1) % loop.Count];
                    // The half-open test counts a vertex lying exactly on the line only once, for
                    // the edge that starts or ends above it. Horizontal edges can never pass it,
                    // which also keeps the division below from being by zero.
                    if ((a[1] <= y && y < b[1]) || (b[1] <= y && y < a[1]))
                        xs.Add(a[0] + (y - a[1]) * (b[0] - a[0]) / (b[1] - a[1]));
                }
            xs.Sort();
            return xs;
        }

        /// <summary>
        /// Splits the inside of the loops (even-odd rule) into trapezoids between the heights of
        /// their vertices; each is {x, y} of its four corners in outline order.
        /// </summary>
        private static List<double[]> FillTrapezoids(List<List<double[]>> loops)
        {
            SortedSet<double> heights = new SortedSet<double>();
            foreach (List<double[]> loop in loops)
                foreach (double[] p in loop)
                    heights.Add(p[1]);
            List<double> ys = new List<double>(heights);
            List<double[]> result = new List<double[]>();
            for (int i = 0; i + 1 < ys.Count; i++)
            {
                double y0 = ys[i], y1 = ys[i + 1], middle = (y0 + y1) / 2;
                // The edges that cross the band, ordered by where they cross its middle.
                List<double[]> edges = new List<double[]>();
                foreach (List<double[]> loop in loops)
                    for (int j = 0; j < loop.Count; j++)
                    {
                        double[] a = loop[j], b = loop[(j + 1) % loop.Count];
                        // An edge is taken only if it covers the whole band. Since bands split at
                        // every vertex height, no edge can start or end inside a band.
                        if (Math.Min(a[1], b[1]) <= y0 && Math.Max(a[1], b[1]) >= y1 && a[1] != b[1])
                        {
                            Func<double, double> x = y => a[0] + (y - a[1]) * (b[0] - a[0]) / (b[1] - a[1]);
                            // Each edge stores its X at the band's middle (used for sorting) and
                            // at its bottom and top.
                            edges.Add(new[] { x(middle), x(y0), x(y1) });
                        }
                    }
                // Edges never cross inside a band, so their order at the middle is their order
                // across the whole band.
                edges.Sort((p, q) => p[0].CompareTo(q[0]));
                // Pairs are taken as the even-odd rule gives them: edges 1 and 2 bound a filled
                // part, edges 3 and 4 the next, and so on.
                for (int j = 0; j + 1 < edges.Count; j += 2)
                    result.Add(new[] { edges[j][1], y0, edges[j + 1][1], y0, edges[j + 1][2], y1, edges[j][2], y1 });
            }
            return result;
        }

        // ---------- Dimensions ----------

        /// <summary>
        /// An aligned dimension of point1 to point2 whose line passes through point, drawn by the
        /// DimensionStyle in styleObject into an anonymous block; text, when given, replaces the
        /// measured length.
        /// </summary>
        public void AddDimension(DXFData data)
        {
            // Any styleObject that is not a DimensionStyle falls back to a default style.
            DimensionStyle style = data.styleObject as DimensionStyle ?? new DimensionStyle();
            double[] p1 = { data.point1.X, data.point1.Y }, p2 = { data.point2.X, data.point2.Y };
            double length = Math.Sqrt((p2[0] - p1[0]) * (p2[0] - p1[0]) + (p2[1] - p1[1]) * (p2[1] - p1[1]));
            // Coincident end points give no direction, so nothing is added.
            if (length == 0)
                return;
            // u is the unit direction from point1 to point2, and n is u turned 90 degrees
            // anticlockwise.
            double[] u = { (p2[0] - p1[0]) / length, (p2[1] - p1[1]) / length }, n = { -u[1], u[0] };
            // d is the signed distance of data.point from the measured line. For example, p1 (0,
            // 0), p2 (10, 0) and point (5, 3) give u (1, 0), n (0, 1), d = 3, e1 (0, 3), e2 (10,
            // 3), and the text "10".
            double d = (data.point.X - p1[0]) * n[0] + (data.point.Y - p1[1]) * n[1];
            // The offsets and gaps from the style are applied on the side where the dimension line
            // lies.
            double side = d < 0 ? -1 : 1;
            Func<double[], double, double[]> along = (p, k) => new[] { p[0] + n[0] * k, p[1] + n[1] * k };
            double[] e1 = along(p1, d), e2 = along(p2, d);
            string measured = length.ToString("0.##", Invariant);
            // An empty or null text shows the measured length, rounded to two decimals.
            string text = string.IsNullOrEmpty(data.text) ? measured : data.text;

            // target is saved so that the block's lines, arrows and label go into the anonymous
            // block, then restored, even when this call happens inside BeginBlock.
            List<Entity> outer = target;
            Block block = new Block { Name = "*D" + (++dimensionCount), Flags = 1 };
            blocks.Add(block);
            target = block.Entities;
            // The parts carry only the colour; with no text, NewEntity gives them no line type.
            DXFData part = new DXFData { color = data.color };
            // Each extension line starts a small offset away from the measured point and runs a
            // little past the dimension line.
            Line(part, along(p1, side * style.extLineOffset), along(e1, side * style.extLineExt));
            Line(part, along(p2, side * style.extLineOffset), along(e2, side * style.extLineExt));
            Line(part, e1, e2);
            // Arrow 1 sits at e1 with its body pointing toward e2; arrow 2 sits at e2 and points
            // back.
            Arrow(part, style.arrow1, e1, u, style.arrowSize);
            Arrow(part, style.arrow2, e2, new[] { -u[0], -u[1] }, style.arrowSize);
            double rotation = Math.Atan2(u[1], u[0]) * 180 / Math.PI;
            // Keeps the text upright. A direction of 180 degrees becomes 360, which reads the same
            // as 0; 90 stays as it is.
            if (rotation > 90 || rotation <= -90)
                rotation += 180;
            // The label is centred on the dimension line, moved textOffset further out on the same
            // side.
            double[] middle = along(new[] { (e1[0] + e2[0]) / 2, (e1[1] + e2[1]) / 2 }, side * style.textOffset);
            Entity label = NewEntity("TEXT", part);
            AddTextGroups(label, middle[0], middle[1], 0, style.textHeight, rotation, text, true);
            target = outer;

            Entity e = NewEntity("DIMENSION", data);
            Add(e, 100, "AcDbDimension");
            Add(e, 2, block.Name);
            AddPoint(e, 10, e2[0], e2[1], 0);
            AddPoint(e, 11, middle[0], middle[1], 0);
            // Flags are the aligned dimension type plus a bit marking the block as belonging only
            // to this dimension.
            Add(e, 70, 1 + 32);
            // An empty group 1 means the measured value is shown, so a text equal to the rounded
            // length is also written as empty.
            Add(e, 1, text == measured ? "" : text);
            Add(e, 3, "STANDARD");
            Add(e, 100, "AcDbAlignedDimension");
            AddPoint(e, 13, p1[0], p1[1], 0);
            AddPoint(e, 14, p2[0], p2[1], 0);
            // The dimension's extents cover everything drawn in its block, as well as its own
            // points.
            foreach (Entity inner in block.Entities)
                e.Extent.AddRange(inner.Extent);
        }

        private void Line(DXFData data, double[] a, double[] b)
        {
            Entity e = NewEntity("LINE", data);
            Add(e, 100, "AcDbLine");
            // The dimension geometry lies flat at Z = 0.
            AddPoint(e, 10, a[0], a[1], 0);
            AddPoint(e, 11, b[0], b[1], 0);
        }

        /// <summary>An arrowhead with its tip at tip and its body along the unit vector into.</summary>
        private void Arrow(DXFData data, DimensionArrowType type, double[] tip, double[] into, double size)
        {
            // across is into turned 90 degrees anticlockwise, so at(a, c) is the point a along the
            // body and c across it, measured from the tip.
            double[] across = { -into[1], into[0] };
            Func<double, double, double[]> at = (a, c) => new[] { tip[0] + into[0] * a + across[0] * c, tip[1] + into[1] * a + across[1] * c };
            // The triangle is size long and size / 3 wide. For example, size 3 gives corners (3,
            // 0.5) and (3, -0.5) in arrow coordinates.
            List<double[]> triangle = new List<double[]> { tip, at(size, size / 6), at(size, -size / 6) };
            switch (type)
            {
                case DimensionArrowType.Closed:
                    // Filled through AddHatch, so the arrow becomes SOLIDs in the current block.
                    FillLoop(data, triangle);
                    break;
                case DimensionArrowType.OpenBlanked:
                    AddVertices(data, triangle, true);
                    break;
                case DimensionArrowType.Dot:
                    Disc(data, tip, size / 2, true);
                    break;
                case DimensionArrowType.Small2:
                    Disc(data, tip, size / 4, true);
                    break;
                case DimensionArrowType.SmallBlanked:
                    Disc(data, tip, size / 4, false);
                    break;
                // An oblique tick through the tip, at 45 degrees to the dimension line. Any arrow
                // type not listed draws nothing.
                case DimensionArrowType.Architecloc:
                    Line(data, at(-size / 2, -size / 2), at(size / 2, size / 2));
                    break;
            }
        }

        private void Disc(DXFData data, double[] centre, double radius, bool filled)
        {
            // Only colour and radius are carried over; the circle is drawn at Z = 0.
            DXFData circle = new DXFData { color = data.color, radius = (float)radius };
            circle.point = new DXFPoint((float)centre[0], (float)centre[1], 0);
            AddCircle(circle);
            if (!filled)
                return;
            List<double[]> polygon = new List<double[]>();
            // Sixteen points, 22.5 degrees apart, are close enough to the circle for the solid
            // fill inside its outline.
            for (int i = 0; i < 16; i++)
                polygon.Add(new[] { centre[0] + radius * Math.Cos(i * Math.PI / 8), centre[1] + radius * Math.Sin(i * Math.PI / 8) });
            FillLoop(data, polygon);
        }

        private void FillLoop(DXFData data, List<double[]> loop)
        {
            // Style 6 goes straight to the solid branch of AddHatch, so fOffset has no effect
            // here.
            DXFData fill = new DXFData { color = data.color, count = 1, style = 6 };
            ArrayList points = new ArrayList();
            foreach (double[] p in loop)
                points.Add(new DXFPoint((float)p[0], (float)p[1], 0));
            fill.points.Add(points);
            AddHatch(fill);
        }

        // ---------- Colours ----------

        private static Color[] palette;

        /// <summary>The nearest standard AutoCAD colour index (1 to 255) of a colour.</summary>
        public static int ColorToDXF(Color color)
        {
            // The palette is built once on first use and shared afterwards.
            if (palette == null)
                palette = BuildPalette();
            int best = 7;
            double bestDistance = double.MaxValue;
            // Index 0 is skipped, so the result is always between 1 and 255. Because only a
            // strictly smaller distance wins, a tie goes to the lower index: pure red matches both
            // 1 and 10 exactly and returns 1.
            for (int i = 1; i < 256; i++)
            {
                // Plain squared RGB distance; alpha is ignored.
                double distance = Math.Pow(color.R - palette[i].R, 2) + Math.Pow(color.G - palette[i].G, 2) + Math.Pow(color.B - palette[i].B, 2);
                if (distance < bestDistance)
                {
                    bestDistance = distance;
                    best = i;
                }
            }
            return best;
        }

        /// <summary>
        /// The standard palette: 1-9 the named colours (7 drawn black on paper); 10-249 hues 15 degrees apart, each in five
        /// brightnesses, full and half saturated; 250-255 greys.
        /// </summary>
        private static Color[] BuildPalette()
        {
            Color[] colors = new Color[256];
            Color[] named = { Color.Black, Color.FromArgb(255, 0, 0), Color.FromArgb(255, 255, 0), Color.FromArgb(0, 255, 0),
                Color.FromArgb(0, 255, 255), Color.FromArgb(0, 0, 255), Color.FromArgb(255, 0, 255), Color.FromArgb(0, 0, 0),
                Color.FromArgb(128, 128, 128), Color.FromArgb(192, 192, 192) };
            // Fills indices 0 to 9 of the palette with the named colours.
            Array.Copy(named, colors, named.Length);
            int[] values = { 255, 204, 153, 127, 76 };
            for (int i = 10; i < 250; i++)
            {
                // The hue steps every ten indices and the brightness every two; odd indices raise
                // the lowest channel to half the brightness. For example, i = 30 gives hue 30 and
                // v = 255, and i = 31 gives the same with low = 127.5.
                double hue = (i / 10 - 1) * 15, v = values[(i % 10) / 2], low = (i % 2 == 1) ? v / 2 : 0;
                double[] rgb = new double[3];
                for (int c = 0; c < 3; c++)
                {
                    // Distance of this channel's hue (0, 120, 240) from the colour's hue.
                    double h = Math.Abs(((hue - c * 120) % 360 + 540) % 360 - 180);
                    // A channel is full within 60 degrees, off beyond 120, and scaled linearly in
                    // between. Hue 30 gives red 255, green 127.5 and blue 0, which the cast makes
                    // (255, 127, 0).
                    double k = h <= 60 ? 1 : (h >= 120 ? 0 : (120 - h) / 60);
                    rgb[c] = low + (v - low) * k;
                }
                colors[i] = Color.FromArgb((int)rgb[0], (int)rgb[1], (int)rgb[2]);
            }
            int[] greys = { 51, 80, 105, 130, 190, 255 };
            for (int i = 0; i < 6; i++)
                colors[250 + i] = Color.FromArgb(greys[i], greys[i], greys[i]);
            return colors;
        }

        // ---------- Writing ----------

        private StringBuilder output;
        private int handle;

        private string NextHandle()
        {
            // Handles count up from 1 in hexadecimal (1, 2, ..., A, B), and SaveToFile resets the
            // counter on each save.
            return (++handle).ToString("X");
        }

        private void Write(int code, object value)
        {
            // Each group is two CRLF-ended lines: the code right-aligned in three columns, then
            // the value.
            output.Append(code.ToString().PadLeft(3)).Append("\r\n").Append(Format(value)).Append("\r\n");
        }

        private void WriteVariable(string name, int code, object value)
        {
            Write(9, name);
            Write(code, value);
        }

        private void WritePointVariable(string name, double x, double y)
        {
            Write(9, name);
            Write(10, x);
            Write(20, y);
            Write(30, 0.0);
        }

        private string BeginTable(string name, int count)
        {
            Write(0, "TABLE");
            Write(2, name);
            string h = NextHandle();
            Write(5, h);
            // Tables have no owner, which is written as handle 0.
            Write(330, 0);
            Write(100, "AcDbSymbolTable");
            Write(70, count);
            return h;
        }

        private void BeginRecord(string type, string owner, string subclass, string name)
        {
            Write(0, type);
            // A DIMSTYLE record takes its handle under group 105, every other record under group
            // 5. Either way exactly one handle is used, and SaveToFile relies on that to read back
            // the record's handle.
            Write(type == "DIMSTYLE" ? 105 : 5, NextHandle());
            Write(330, owner);
            Write(100, "AcDbSymbolTableRecord");
            Write(100, subclass);
            Write(2, name);
            Write(70, 0);
        }

        private void WriteEntity(Entity e, string owner)
        {
            bool r14 = autoCADVer == AutoCADVersion.Version14;
            // Polylines change their entity name with the version; every other entity keeps its
            // own Type.
            string type = e.Vertices != null ? (r14 ? "LWPOLYLINE" : "POLYLINE") : e.Type;
            Write(0, type);
            // The polyline's own handle is kept, because its VERTEX and SEQEND entities name it as
            // their owner.
            string own = NextHandle();
            Write(5, own);
            Write(330, owner);
            Write(100, "AcDbEntity");
            Write(8, e.Layer);
            if (e.LineType != null)
                Write(6, e.LineType);
            if (e.Color != 0)
                Write(62, e.Color);
            foreach (KeyValuePair<int, string> g in e.Groups)
                Write(g.Key, g.Value);
            if (e.Vertices == null)
                return;
            // R14 writes a lightweight polyline: a vertex count, then only X and Y for each
            // vertex.
            if (r14)
            {
                Write(100, "AcDbPolyline");
                Write(90, e.Vertices.Count);
                Write(70, e.Closed ? 1 : 0);
                foreach (double[] p in e.Vertices)
                {
                    Write(10, p[0]);
                    Write(20, p[1]);
                }
                return;
            }
            // R13 needs a POLYLINE header, then one VERTEX entity per point and a closing SEQEND,
            // each taking its own handle. Only X and Y of each vertex are kept; Z is written as 0.
            Write(100, "AcDb2dPolyline");
            Write(66, 1);
            Write(10, 0.0);
            Write(20, 0.0);
            Write(30, 0.0);
            Write(70, e.Closed ? 1 : 0);
            foreach (double[] p in e.Vertices)
            {
                Write(0, "VERTEX");
                Write(5, NextHandle());
                Write(330, own);
                Write(100, "AcDbEntity");
                Write(8, e.Layer);
                Write(100, "AcDbVertex");
                Write(100, "AcDb2dVertex");
                Write(10, p[0]);
                Write(20, p[1]);
                Write(30, 0.0);
            }
            Write(0, "SEQEND");
            Write(5, NextHandle());
            Write(330, own);
            Write(100, "AcDbEntity");
            Write(8, e.Layer);
        }

        private void WriteBlock(string name, int flags, string record, List<Entity> list)
        {
            Write(0, "BLOCK");
            Write(5, NextHandle());
            Write(330, record);
            Write(100, "AcDbEntity");
            Write(8, "0");
            Write(100, "AcDbBlockBegin");
            Write(2, name);
            Write(70, flags);
            Write(10, 0.0);
            Write(20, 0.0);
            Write(30, 0.0);
            Write(3, name);
            Write(1, "");
            // The entities in a block name the block's record as their owner, just as the model
            // space record owns the top-level entities.
            foreach (Entity e in list)
                WriteEntity(e, record);
            Write(0, "ENDBLK");
            Write(5, NextHandle());
            Write(330, record);
            Write(100, "AcDbEntity");
            Write(8, "0");
            Write(100, "AcDbBlockEnd");
        }

        private void Section(string name)
        {
            Write(0, "SECTION");
            Write(2, name);
        }

        public void SaveToFile(string fileName)
        {
            output = new StringBuilder();
            handle = 0;
            // When no top-level entity has extents, both extents stay at (0, 0).
            double minX = 0, minY = 0, maxX = 0, maxY = 0;
            bool any = false;
            foreach (Entity e in entities)
                foreach (double[] p in e.Extent)
                {
                    // The first point starts the box; the later points widen it.
                    minX = any ? Math.Min(minX, p[0]) : p[0];
                    minY = any ? Math.Min(minY, p[1]) : p[1];
                    maxX = any ? Math.Max(maxX, p[0]) : p[0];
                    maxY = any ? Math.Max(maxY, p[1]) : p[1];
                    any = true;
                }

            // The body is written first, so the handle count is final before $HANDSEED has to be
            // written.
            StringBuilder body = output;
            Section("CLASSES");
            Write(0, "ENDSEC");
            Section("TABLES");
            BeginTable("VPORT", 0);
            Write(0, "ENDTAB");
            // The count includes the three built-in line types written next.
            string table = BeginTable("LTYPE", lineTypes.Count + 3);
            foreach (string name in new[] { "BYBLOCK", "BYLAYER", "CONTINUOUS" })
            {
                BeginRecord("LTYPE", table, "AcDbLinetypeTableRecord", name);
                Write(3, name == "CONTINUOUS" ? "Solid line" : "");
                Write(72, 65);
                Write(73, 0);
                Write(40, 0.0);
            }
            foreach (KeyValuePair<string, float[]> lt in lineTypes)
            {
                BeginRecord("LTYPE", table, "AcDbLinetypeTableRecord", lt.Key);
                Write(3, lt.Key);
                Write(72, 65);
                Write(73, lt.Value.Length);
                // The pattern length is the sum of the absolute dash and gap lengths. For example,
                // {5, -2} gives 7.
                double total = 0;
                foreach (float v in lt.Value)
                    total += Math.Abs(v);
                Write(40, total);
                foreach (float v in lt.Value)
                {
                    Write(49, v);
                    Write(74, 0);
                }
            }
            Write(0, "ENDTAB");
            table = BeginTable("LAYER", layers.Count);
            foreach (string name in layers)
            {
                BeginRecord("LAYER", table, "AcDbLayerTableRecord", name);
                // Every layer gets colour 7 and CONTINUOUS; the layer object's other settings are
                // not written.
                Write(62, 7);
                Write(6, "CONTINUOUS");
            }
            Write(0, "ENDTAB");
            table = BeginTable("STYLE", 1);
            BeginRecord("STYLE", table, "AcDbTextStyleTableRecord", "STANDARD");
            Write(40, 0.0);
            Write(41, 1.0);
            Write(50, 0.0);
            Write(71, 0);
            Write(42, 2.5);
            Write(3, "txt");
            Write(4, "");
            Write(0, "ENDTAB");
            BeginTable("VIEW", 0);
            Write(0, "ENDTAB");
            BeginTable("UCS", 0);
            Write(0, "ENDTAB");
            table = BeginTable("APPID", 1);
            BeginRecord("APPID", table, "AcDbRegAppTableRecord", "ACAD");
            Write(0, "ENDTAB");
            table = BeginTable("DIMSTYLE", 1);
            BeginRecord("DIMSTYLE", table, "AcDbDimStyleTableRecord", "STANDARD");
            Write(0, "ENDTAB");
            table = BeginTable("BLOCK_RECORD", blocks.Count + 2);
            List<string> records = new List<string>();
            foreach (string name in new[] { "*Model_Space", "*Paper_Space" })
            {
                BeginRecord("BLOCK_RECORD", table, "AcDbBlockTableRecord", name);
                // BeginRecord has just taken a handle, so the current counter value is this
                // record's handle, and the blocks and entities name it as their owner.
                records.Add(handle.ToString("X"));
            }
            foreach (Block b in blocks)
            {
                BeginRecord("BLOCK_RECORD", table, "AcDbBlockTableRecord", b.Name);
                records.Add(handle.ToString("X"));
            }
            Write(0, "ENDTAB");
            Write(0, "ENDSEC");
            Section("BLOCKS");
            // Model and paper space are written as empty blocks; the drawing itself goes in the
            // ENTITIES section, owned by the model space record.
            WriteBlock("*Model_Space", 0, records[0], new List<Entity>());
            WriteBlock("*Paper_Space", 0, records[1], new List<Entity>());
            for (int i = 0; i < blocks.Count; i++)
                WriteBlock(blocks[i].Name, blocks[i].Flags, records[i + 2], blocks[i].Entities);
            Write(0, "ENDSEC");
            Section("ENTITIES");
            foreach (Entity e in entities)
                WriteEntity(e, records[0]);
            Write(0, "ENDSEC");
            Section("OBJECTS");
            // The root dictionary and its ACAD_GROUP dictionary take the last two handles.
            string root = NextHandle(), groups = NextHandle();
            Write(0, "DICTIONARY");
            Write(5, root);
            Write(330, 0);
            Write(100, "AcDbDictionary");
            Write(3, "ACAD_GROUP");
            Write(350, groups);
            Write(0, "DICTIONARY");
            Write(5, groups);
            Write(330, root);
            Write(100, "AcDbDictionary");
            Write(0, "ENDSEC");
            Write(0, "EOF");

            // A new builder holds the header; the finished body is appended after it.
            output = new StringBuilder();
            Section("HEADER");
            WriteVariable("$ACADVER", 1, autoCADVer == AutoCADVersion.Version14 ? "AC1014" : "AC1012");
            // $HANDSEED is one past the last handle used, so a program that reads the file can add
            // objects without reusing handles.
            WriteVariable("$HANDSEED", 5, (handle + 1).ToString("X"));
            WritePointVariable("$EXTMIN", minX, minY);
            WritePointVariable("$EXTMAX", maxX, maxY);
            Write(0, "ENDSEC");
            output.Append(body);
            // Written as ASCII, so characters outside ASCII in text, layer or block names become
            // '?'.
            File.WriteAllText(fileName, output.ToString(), Encoding.ASCII);
        }
    }
}
