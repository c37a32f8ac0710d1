/*
 * The metafile helper's recording graphics: each drawing call writes EMF records (header, pen,
 * brush and font objects, shapes, text and paths, then EOF) in device pixels. When the metafile
 * shows on screen, the calls are also kept so the form can draw them again on every repaint.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Drawing.Drawing2D;
using System.IO;
using System.Text;

namespace Meta
{
    /// <summary>
    /// Writes EMF records straight into a MemoryStream, leaving the first HeaderSize bytes zero
    /// until Dispose fills them with totals gathered along the way: the record count, the stream
    /// length and the bounds of all coordinates passed to Extend. Pen, brush and font use three
    /// fixed object slots, and each drawing call creates, selects, uses and deletes its own, so no
    /// object lasts from one call to the next.
    /// </summary>
    public class MetaGraphics : IDisposable
    {
        /// <summary>
        /// 108 bytes is exactly what Dispose writes back: 14 ints and 2 shorts make 60 bytes, then
        /// 12 more ints make 48.
        /// </summary>
        internal const int HeaderSize = 108;
        /// <summary>
        /// Each call deletes its slot before returning, so the next call can create the same slot
        /// number again.
        /// </summary>
        private const int PenSlot = 1, BrushSlot = 2, FontSlot = 3;
        /// <summary>
        /// Handles with the top bit set, selected when a call has no pen or brush, and selected in
        /// place of a slot just before that slot is deleted.
        /// </summary>
        private const uint NullBrush = 0x80000005, WhiteBrush = 0x80000000, NullPen = 0x80000008, BlackPen = 0x80000007, SystemFont = 0x8000000D;

        private readonly MemoryStream stream = new MemoryStream();
        private readonly BinaryWriter writer;
        private readonly int width, height;
        private readonly float dpi;
        private readonly List<Action<Graphics>> replay;
        private readonly Action<byte[]> finished;
        /// <summary>
        /// Starts at 1 to count the header reserved in the constructor, and every record written
        /// adds one, including the font and text records that DrawString writes by hand.
        /// </summary>
        private int records;
        /// <summary>
        /// These start inverted so the first point sets all four, and Dispose tests maxX &lt; minX
        /// to detect a picture with nothing drawn.
        /// </summary>
        private int minX = int.MaxValue, minY = int.MaxValue, maxX = int.MinValue, maxY = int.MinValue;
        private bool disposed;

        /// <summary>
        /// Each replayed call reads this field when the form repaints, not when the call was made,
        /// so every replayed shape uses the value held at repaint time; the EMF records never use
        /// it.
        /// </summary>
        public SmoothingMode SmoothingMode;

        /// <summary>
        /// Records into memory a picture of width x height pixels at dpi; replay, when not null,
        /// keeps every call for the screen; finished gets the EMF bytes when recording ends.
        /// </summary>
        internal MetaGraphics(int width, int height, float dpi, List<Action<Graphics>> replay, Action<byte[]> finished)
        {
            this.width = width;
            this.height = height;
            this.dpi = dpi;
            this.replay = replay;
            this.finished = finished;
            writer = new BinaryWriter(stream);
            // Placeholder for the header; Dispose seeks back to offset 0 and overwrites these
            // bytes once the totals are known.
            writer.Write(new byte[HeaderSize]);
            records = 1;
        }

        // ---------- Records ----------

        private void Record(int type, params int[] values)
        {
            writer.Write(type);
            // The size includes the 8 bytes of type and size, so Record(27, x, y) takes 16 bytes
            // and a record with no values takes 8.
            writer.Write(8 + 4 * values.Length);
            foreach (int v in values)
                writer.Write(v);
            records++;
        }

        private static int Round(float v)
        {
            // Math.Round rounds halves to the even neighbour, so 2.5 gives 2 and 3.5 gives 4.
            return (int)Math.Round(v);
        }

        private void Extend(int x, int y)
        {
            minX = Math.Min(minX, x);
            minY = Math.Min(minY, y);
            maxX = Math.Max(maxX, x);
            maxY = Math.Max(maxY, y);
        }

        private int[] Box(float x, float y, float w, float h)
        {
            // Corners are rounded separately and not put in order: DrawLine(pen, 10.4, 5, 3, 20.6)
            // gives {10, 5, 3, 21}, with right smaller than left. Extend still takes the minimum
            // and maximum on each axis, so the picture bounds become 3 to 10 by 5 to 21.
            int[] box = { Round(x), Round(y), Round(x + w), Round(y + h) };
            Extend(box[0], box[1]);
            Extend(box[2], box[3]);
            return box;
        }

        /// <summary>A record of bounds, count and points (polyline, polygon, bézier and their -to forms).</summary>
        private void PointsRecord(int type, PointF[] points)
        {
            // The values are four bounds, the point count, then x and y for each point, so 3
            // points give 11 values and a 52-byte record. With no points, the bounds stay at
            // int.MaxValue and int.MinValue and the count is 0.
            int[] values = new int[5 + 2 * points.Length];
            int left = int.MaxValue, top = int.MaxValue, right = int.MinValue, bottom = int.MinValue;
            for (int i = 0; i < points.Length; i++)
            {
                int x = Round(points[i].X), y = Round(points[i].Y);
                values[5 + 2 * i] = x;
                values[6 + 2 * i] = y;
                left = Math.Min(left, x);
                top = Math.Min(top, y);
                right = Math.Max(right, x);
                bottom = Math.Max(bottom, y);
                Extend(x, y);
            }
            values[0] = left;
            values[1] = top;
            values[2] = right;
            values[3] = bottom;
            values[4] = points.Length;
            Record(type, values);
        }

        private static int ColorRef(Color c)
        {
            // Red goes in the low byte and blue in the third, and alpha is dropped: (255, 128, 0)
            // gives 0x0080FF.
            return c.R | (c.G << 8) | (c.B << 16);
        }

        private void Select(uint handle)
        {
            Record(37, (int)handle);
        }

        /// <summary>Selects the pen and brush (or the null ones), records the shape, then frees them.</summary>
        private void Shape(Pen pen, Brush brush, Action shape)
        {
            if (pen != null)
            {
                // Indexed by DashStyle, where Solid to DashDotDot keep their order 0 to 4 and
                // Custom (5) records as 0, a solid line. The width is rounded, so a 0.4 pixel pen
                // records a width of 0.
                int[] styles = { 0, 1, 2, 3, 4, 0 };
                Record(38, PenSlot, styles[(int)pen.DashStyle], Round(pen.Width), 0, ColorRef(pen.Color));
                Select(PenSlot);
            }
            else
                Select(NullPen);
            if (brush != null)
            {
                HatchBrush hatch = brush as HatchBrush;
                SolidBrush solid = brush as SolidBrush;
                // Brushes that are neither hatch nor solid, such as gradients, record in black,
                // and a hatch keeps only its foreground colour.
                Color color = hatch != null ? hatch.ForegroundColor : (solid != null ? solid.Color : Color.Black);
                // GDI+ hatch styles 0 to 5 are GDI's HS_ values; other hatches record as solid.
                bool hatched = hatch != null && (int)hatch.HatchStyle <= 5;
                Record(39, BrushSlot, hatched ? 2 : 0, ColorRef(color), hatched ? (int)hatch.HatchStyle : 0);
                Select(BrushSlot);
            }
            else
                Select(NullBrush);
            // This runs while both slots are selected, so the shape records written here draw with
            // this call's pen and brush.
            shape();
            if (pen != null)
            {
                // A stock object is selected first so that the slot is not selected when it is
                // deleted, which frees it for the next call.
                Select(BlackPen);
                Record(40, PenSlot);
            }
            if (brush != null)
            {
                Select(WhiteBrush);
                Record(40, BrushSlot);
            }
        }

        private void Show(Action<Graphics> draw)
        {
            // Without screen replay nothing is kept. Pens, brushes, fonts and point arrays are
            // kept by reference and used again on each repaint, so they must stay usable while the
            // form can still repaint.
            if (replay != null)
                replay.Add(g =>
                {
                    g.SmoothingMode = SmoothingMode;
                    draw(g);
                });
        }

        // ---------- Drawing ----------

        public void DrawLine(Pen pen, float x1, float y1, float x2, float y2)
        {
            // The screen copy is queued before the record is written, so the form repaints the
            // calls in the order they were made.
            Show(g => g.DrawLine(pen, x1, y1, x2, y2));
            Shape(pen, null, () =>
            {
                // Passing the differences makes Box rebuild x2 and y2 as its far corner, so the
                // two records hold the start point and then the end point.
                int[] box = Box(x1, y1, x2 - x1, y2 - y1);
                Record(27, box[0], box[1]);
                Record(54, box[2], box[3]);
            });
        }

        public void DrawRectangle(Pen pen, float x, float y, float width, float height)
        {
            Show(g => g.DrawRectangle(pen, x, y, width, height));
            Shape(pen, null, () => Record(43, Box(x, y, width, height)));
        }

        public void FillRectangle(Brush brush, float x, float y, float width, float height)
        {
            Show(g => g.FillRectangle(brush, x, y, width, height));
            Shape(null, brush, () => Record(43, Box(x, y, width, height)));
        }

        public void DrawEllipse(Pen pen, float x, float y, float width, float height)
        {
            Show(g => g.DrawEllipse(pen, x, y, width, height));
            Shape(pen, null, () => Record(42, Box(x, y, width, height)));
        }

        public void FillEllipse(Brush brush, float x, float y, float width, float height)
        {
            Show(g => g.FillEllipse(brush, x, y, width, height));
            Shape(null, brush, () => Record(42, Box(x, y, width, height)));
        }

        /// <summary>
        /// GDI+ sweeps clockwise on the screen from startAngle; GDI's arc runs counter-clockwise,
        /// so the record goes from the end of the sweep back to its start.
        /// </summary>
        public void DrawArc(Pen pen, float x, float y, float width, float height, float startAngle, float sweepAngle)
        {
            Show(g => g.DrawArc(pen, x, y, width, height, startAngle, sweepAngle));
            // The radial points lie on the rays at the true angles, beyond the ellipse.
            float cx = x + width / 2, cy = y + height / 2, reach = width + height;
            // Example: x 0, y 0, 100 by 50, start 0, sweep 90 gives cx 50, cy 25 and reach 150;
            // from is 90 degrees and to is 0, so the record holds (50, 175) and then (200, 25). A
            // sweep of -90 swaps the roles, giving from 0 and to -90.
            double from = (sweepAngle >= 0 ? startAngle + sweepAngle : startAngle) * Math.PI / 180;
            double to = (sweepAngle >= 0 ? startAngle : startAngle + sweepAngle) * Math.PI / 180;
            Shape(pen, null, () =>
            {
                // The box spans the whole ellipse, so only the two radial points limit the arc,
                // and only the box widens the picture bounds.
                int[] box = Box(x, y, width, height);
                Record(45, box[0], box[1], box[2], box[3],
                    Round(cx + (float)(reach * Math.Cos(from))), Round(cy + (float)(reach * Math.Sin(from))),
                    Round(cx + (float)(reach * Math.Cos(to))), Round(cy + (float)(reach * Math.Sin(to))));
            });
        }

        public void DrawLines(Pen pen, PointF[] points)
        {
            Show(g => g.DrawLines(pen, points));
            Shape(pen, null, () => PointsRecord(4, points));
        }

        public void FillPolygon(Brush brush, PointF[] points)
        {
            Show(g => g.FillPolygon(brush, points));
            Shape(null, brush, () => PointsRecord(3, points));
        }

        public void DrawBeziers(Pen pen, Point[] points)
        {
            Show(g => g.DrawBeziers(pen, points));
            // The integer points are widened to PointF so that the shared points record can be
            // used.
            Shape(pen, null, () => PointsRecord(2, Array.ConvertAll(points, p => (PointF)p)));
        }

        /// <summary>A path as figures of lines and béziers, closed where the path closes them.</summary>
        public void DrawPath(Pen pen, GraphicsPath path)
        {
            // The clone means later changes to the caller's path affect neither the replay nor the
            // points read below.
            GraphicsPath copy = (GraphicsPath)path.Clone();
            Show(g => g.DrawPath(pen, copy));
            PointF[] points = copy.PathPoints;
            byte[] types = copy.PathTypes;
            Shape(pen, null, () =>
            {
                // Writes an opening record, then a record for each figure start and each run, a
                // close record where a figure closes, an ending record, and last a record with the
                // path's rounded bounds. All of it is written inside Shape, so the pen is
                // selected.
                Record(59);
                for (int i = 0; i < points.Length; i++)
                {
                    // The low three bits give the GDI+ point type, where 0 starts a figure, 1 is a
                    // line point and 3 a bézier point; 0x80 marks the point that closes a figure.
                    int kind = types[i] & 7;
                    if (kind == 0)
                        Record(27, Round(points[i].X), Round(points[i].Y));
                    else
                    {
                        // A run of points of one kind becomes one polyline-to or bézier-to record.
                        int end = i;
                        // A run stops before a point of another kind or at a point that closes a
                        // figure. With types {0, 1, 1, 0x81}, this writes the start record, then
                        // one run of three line points (i = 1 to 3), then the close record.
                        while (end + 1 < points.Length && (types[end + 1] & 7) == kind && (types[end] & 0x80) == 0)
                            end++;
                        PointF[] run = new PointF[end - i + 1];
                        Array.Copy(points, i, run, 0, run.Length);
                        // Bézier runs use record type 5 and line runs use type 6.
                        PointsRecord(kind == 3 ? 5 : 6, run);
                        // Jumping to end makes the close test below read the last point of the
                        // run, which is where the close flag sits.
                        i = end;
                    }
                    if ((types[i] & 0x80) != 0)
                        Record(61);
                }
                Record(60);
                RectangleF bounds = copy.GetBounds();
                // This last record is framed by the bounds of the whole path, not by the bounds of
                // the runs.
                Record(64, Round(bounds.Left), Round(bounds.Top), Round(bounds.Right), Round(bounds.Bottom));
            });
        }

        /// <summary>Text from its top left corner, in the brush's colour.</summary>
        public void DrawString(string s, Font font, Brush brush, float x, float y)
        {
            Show(g => g.DrawString(s, font, brush, x, y));
            SolidBrush solid = brush as SolidBrush;
            // The font height is in device pixels, so 12 points at 96 dpi gives 16; it is written
            // as a negative number at offset 0 of the 92-byte block.
            int size = Round(font.SizeInPoints * dpi / 72);
            // Within the block, the weight sits at offset 16 (700 for bold, 400 otherwise), the
            // italic, underline and strike-out bytes at 20 to 22, and the face name from 28 to the
            // end.
            byte[] logFont = new byte[92];
            BitConverter.GetBytes(-size).CopyTo(logFont, 0);
            BitConverter.GetBytes(font.Bold ? 700 : 400).CopyTo(logFont, 16);
            logFont[20] = (byte)(font.Italic ? 1 : 0);
            logFont[21] = (byte)(font.Underline ? 1 : 0);
            logFont[22] = (byte)(font.Strikeout ? 1 : 0);
            byte[] face = Encoding.Unicode.GetBytes(font.Name);
            // At most 62 bytes, or 31 UTF-16 characters, are copied into the 64 bytes from offset
            // 28, so the last two bytes stay zero and end the name.
            Array.Copy(face, 0, logFont, 28, Math.Min(face.Length, 62));
            // Written by hand because the block is raw bytes: the type, a size of 12 + 92 = 104,
            // the slot and then the block.
            writer.Write(82);
            writer.Write(12 + logFont.Length);
            writer.Write(FontSlot);
            writer.Write(logFont);
            records++;
            Select(FontSlot);
            // The text colour comes only from a SolidBrush, and every other brush writes black.
            Record(24, ColorRef(solid != null ? solid.Color : Color.Black));
            Record(18, 1);

            // Advances of each character, measured with the same font.
            int[] dx = new int[s.Length];
            // Each character is measured on its own on a 1x1 bitmap and scaled from the bitmap's
            // DpiX to dpi, so 7.2 pixels at 96 becomes 9 at a dpi of 120. The minimum of 1 makes
            // every character advance.
            using (Bitmap bitmap = new Bitmap(1, 1))
            using (Graphics g = Graphics.FromImage(bitmap))
            {
                g.PageUnit = GraphicsUnit.Pixel;
                for (int i = 0; i < s.Length; i++)
                    dx[i] = Math.Max(1, Round(g.MeasureString(s[i].ToString(), font, PointF.Empty, StringFormat.GenericTypographic).Width * dpi / g.DpiX));
            }
            int textWidth = 0;
            foreach (int d in dx)
                textWidth += d;
            // The text bounds are the sum of the advances wide and the pixel font size high,
            // measured from the top left corner.
            int[] box = Box(x, y, textWidth, size);
            byte[] chars = Encoding.Unicode.GetBytes(s);
            // offString is 76 because the string follows type and size (8 bytes) plus the 68 bytes
            // of fields written below up to offDx. offDx rounds the string up to a multiple of 4:
            // "abc" takes 6 bytes, so offDx is 84 and the record size is 84 + 12 = 96.
            int offString = 76, offDx = offString + (chars.Length + 3) / 4 * 4;
            writer.Write(84);
            writer.Write(offDx + 4 * dx.Length);
            foreach (int v in box)
                writer.Write(v);
            writer.Write(1);
            writer.Write(1f);
            writer.Write(1f);
            writer.Write(box[0]);
            writer.Write(box[1]);
            writer.Write(s.Length);
            writer.Write(offString);
            writer.Write(0);
            foreach (int v in box)
                writer.Write(v);
            writer.Write(offDx);
            writer.Write(chars);
            // Zero padding up to offDx, which is 84 - 76 - 6 = 2 bytes for "abc".
            writer.Write(new byte[offDx - offString - chars.Length]);
            foreach (int d in dx)
                writer.Write(d);
            records++;
            // The stock font is selected before the slot is deleted, the same order that Shape
            // uses for the pen and brush.
            Select(SystemFont);
            Record(40, FontSlot);
        }

        /// <summary>Ends the recording: EOF, the header's totals, then the bytes are handed on.</summary>
        public void Dispose()
        {
            // A second Dispose returns at once, so the end record and the finished callback happen
            // only once.
            if (disposed)
                return;
            disposed = true;
            // The last value, 20, equals this record's own size, 8 + 3 * 4.
            Record(14, 0, 16, 20);
            // When nothing was drawn, the bounds are written as 0, 0, -1, -1.
            if (maxX < minX)
            {
                minX = minY = 0;
                maxX = maxY = -1;
            }
            // This is millimetres per pixel, about 0.2646 at 96 dpi, so a width of 800 gives a
            // frame right of Round(21166.7) - 1 = 21166 in hundredths, 212 millimetres and 211667
            // micrometres.
            float mm = 25.4f / dpi;
            // This overwrites the 108 reserved bytes; by now the stream length includes the end
            // record, and the record count includes the header.
            writer.Seek(0, SeekOrigin.Begin);
            foreach (int v in new[] { 1, HeaderSize, minX, minY, maxX, maxY, 0, 0, Round(width * mm * 100) - 1, Round(height * mm * 100) - 1,
                0x464D4520, 0x10000, (int)stream.Length, records })
                writer.Write(v);
            writer.Write((short)4);
            writer.Write((short)0);
            foreach (int v in new[] { 0, 0, 0, width, height, Round(width * mm), Round(height * mm), 0, 0, 0,
                Round(width * mm * 1000), Round(height * mm * 1000) })
                writer.Write(v);
            writer.Flush();
            // The callback gets a copy of the whole stream, while the writer and stream stay open.
            // MetaForm's callback keeps the bytes, writes the file when a file name was given, and
            // repaints the form when screen replay is on.
            finished(stream.ToArray());
        }
    }
}
