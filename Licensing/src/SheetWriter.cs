/*
 * Turns layout segments into numbered dimensions and writes every sheet into one HTML page, each
 * with its own SVG drawing. BuildDimensions sorts each segment by orientation, measures it against
 * the frame edges, pairs it with the nearest given length and numbers the sorted result.
 * WriteSheetFile then builds a table row per dimension, calls BuildSvg for the drawing and wraps
 * all sections in a localized page that it saves as UTF-8. Dimensions must be built before a Sheet
 * is written, since both the SVG labels and the table rows show their Number.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Licensing
{
    /// <summary>
    /// 将每张图纸的轮廓渲染为带尺寸标注的 SVG，
    /// 并把所有图纸及其尺寸明细写入一个 HTML 页面。
    /// </summary>
    internal static class SheetWriter
    {
        /// <summary>
        /// Numbers formatted here through this culture keep the same decimal separator whatever the
        /// user's locale is.
        /// </summary>
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        /// <summary>
        /// Lengths shown to the reader go through UnitHelper, while SVG coordinates are written
        /// directly with the invariant culture.
        /// </summary>
        private static string FormatLength(double value)
        {
            return UnitHelper.FormatValue(value);
        }

        private static string FormatNumber(double value)
        {
            return value.ToString(Strings.vb(), Invariant);
        }

        private static string EscapeHtml(string text)
        {
            // A null text is replaced by Strings.se() before the chain of replacements runs;
            // titles, reviewer names and localized captions pass through here before entering the
            // page.
            return (text ?? Strings.se())
                .Replace(Strings.aao(), Strings.aap())
                .Replace(Strings.aaq(), Strings.aar())
                .Replace(Strings.aas(), Strings.aat())
                .Replace(Strings.ua(), Strings.aau());
        }

        // ---------------- 尺寸计算 ----------------
        public static List<Dimension> BuildDimensions(SheetLayout layout, List<double[]> values)
        {
            // Produces one Dimension per layout segment in the order of layout.Segments and then
            // re-sorts them. Each entry of values is a pair: index 0 is the value to assign and
            // index 1 is the length to match against.
            List<Dimension> result = new List<Dimension>();
            // Working copy, so matched pairs can be removed without touching the caller's list and
            // no given length is assigned twice.
            List<double[]> remaining = new List<double[]>(values);
            // sameValue stays true only when every value lies within 0.5 of the first one, for
            // example 3.0, 3.2 and 2.7, so unmatched segments can still take that shared value. An
            // empty list leaves it false, so values[0] is then never read.
            bool sameValue = values.Count > 0;
            foreach (double[] value in values)
            {
                if (Math.Abs(value[0] - values[0][0]) > 0.5)
                {
                    sameValue = false;
                }
            }

            for (int i = 0; i < layout.Segments.Count; i++)
            {
                double[] segment = layout.Segments[i];
                Dimension dimension = new Dimension();
                dimension.X1 = segment[0];
                dimension.Y1 = segment[1];
                dimension.X2 = segment[2];
                dimension.Y2 = segment[3];
                // Flags is indexed in step with Segments, so it needs at least as many entries.
                dimension.IsSolid = layout.Flags[i];
                double dx = dimension.X2 - dimension.X1;
                double dy = dimension.Y2 - dimension.Y1;
                dimension.Length = Math.Sqrt(dx * dx + dy * dy);
                // Near-horizontal means the ends differ by less than 0.05 in Y. Position is the
                // mean Y, measured from the edge at 0, and Offset is the rest of the frame height.
                // Example: Y1 = 40 and Y2 = 40.02 in a frame 100 high give Position 40.01 and
                // Offset 59.99.
                if (Math.Abs(dy) < 0.05)
                {
                    dimension.Orientation = Strings.aav();
                    dimension.Position = (dimension.Y1 + dimension.Y2) / 2.0;
                    dimension.Offset = layout.Height - dimension.Position;
                }
                else if (Math.Abs(dx) < 0.05)
                {
                    // Same rule on the other axis: Position is the mean X and Offset is the
                    // distance left to the frame width.
                    dimension.Orientation = Strings.aaw();
                    dimension.Position = (dimension.X1 + dimension.X2) / 2.0;
                    dimension.Offset = layout.Width - dimension.Position;
                }
                else
                {
                    // Slanted segments get NaN for both distances, so the report prints a
                    // placeholder and sorting treats their position as 0.
                    dimension.Orientation = Strings.aax();
                    dimension.Position = double.NaN;
                    dimension.Offset = double.NaN;
                }

                // Looks for the remaining pair whose length is nearest to this segment. Only a
                // strictly smaller difference replaces the best, so on a tie the earlier pair
                // wins.
                int bestIndex = -1;
                double bestDiff = double.MaxValue;
                for (int j = 0; j < remaining.Count; j++)
                {
                    double diff = Math.Abs(remaining[j][1] - dimension.Length);
                    if (diff < bestDiff)
                    {
                        bestDiff = diff;
                        bestIndex = j;
                    }
                }

                // A match is accepted within 2 units or 2 % of the segment length, whichever is
                // larger: a segment 50 long allows 2 and one 300 long allows 6. Pairing is greedy
                // in layout order, so an earlier segment can claim a length a later one fits
                // better. Without a match Value stays NaN unless all values agree.
                if (bestIndex >= 0 && bestDiff <= Math.Max(2.0, 0.02 * dimension.Length))
                {
                    dimension.Value = remaining[bestIndex][0];
                    remaining.RemoveAt(bestIndex);
                }
                else if (sameValue)
                {
                    dimension.Value = values[0][0];
                }

                result.Add(dimension);
            }

            // Sorting happens after matching, so numbering follows the sorted order: horizontals
            // first, then verticals, then slanted, each by ascending Position. List.Sort is not
            // stable, so entries that compare equal may come out in any order.
            result.Sort(CompareDimensions);
            for (int k = 0; k < result.Count; k++)
            {
                result[k].Number = k + 1;
            }

            return result;
        }

        /// <summary>
        /// Sort key for CompareDimensions: 0 for the horizontal tag, 1 for the vertical tag and 2
        /// for anything else.
        /// </summary>
        private static int OrientationRank(string orientation)
        {
            return orientation == Strings.aav() ? 0 : (orientation == Strings.aaw() ? 1 : 2);
        }

        private static string FormatDimensionValue(Dimension dimension)
        {
            // Unmatched dimensions show the Strings.xm() placeholder. Matched values are rounded
            // to whole numbers with banker's rounding, so 2.6 shows as 3 and 2.5 as 2, followed by
            // Strings.xp().
            return double.IsNaN(dimension.Value)
                ? Strings.xm()
                : Math.Round(dimension.Value).ToString(Invariant) + Strings.xp();
        }

        // ---------------- SVG 生成 ----------------
        private static string BuildSvg(Sheet sheet)
        {
            double width = sheet.Width;
            double height = sheet.Height;
            // Every size scales with the drawing. scale is 1.8 % of the larger of the width and
            // 2.2 times the height. For a 500 × 200 frame that is max(500, 440) × 0.018 = 9, which
            // gives gap 5.4, margin 63 and spacing 23.4.
            double scale = Math.Max(width, height * 2.2) * 0.018;
            double gap = scale * 0.6;
            double margin = scale * 7.0;
            double spacing = scale * 2.6;
            // Flips Y so points with larger model Y are drawn higher, because SVG's Y axis grows
            // downward.
            Func<double, double> toDrawingY = y => height - y;

            StringBuilder output = new StringBuilder();
            // The opening format gets -margin and the frame size plus one margin on each side, so
            // the extension and dimension lines drawn outside the frame fall inside that area.
            output.AppendFormat(Invariant,
                                Strings.aay(), -margin, width + 2 * margin, height + 2 * margin);
            // Only the first two components of each outline point are used.
            foreach (List<double[]> outline in sheet.Outlines)
            {
                output.Append(Strings.aaz());
                foreach (double[] point in outline)
                {
                    output.AppendFormat(Invariant,
                        Strings.aba(), point[0], toDrawingY(point[1]));
                }
                output.Append(Strings.abb());
            }

            Action<double, double, double, double> writeSegment = (fromX, fromY, toX, toY) =>
            {
                output.AppendFormat(
                    Invariant,
                    Strings.bkf(),
                    fromX, fromY, toX, toY);
            };
            // Draws an arrowhead with its point at the tip and its base one gap back along (dirX,
            // dirY), reaching 0.35 gap to each side; the direction must be a unit vector. With gap
            // 5.4, tip (100, 50) and direction (1, 0), the base corners are (94.6, 51.89) and
            // (94.6, 48.11).
            Action<double, double, double, double> drawArrow = (tipX, tipY, dirX, dirY) =>
            {
                double baseX = tipX - dirX * gap;
                double baseY = tipY - dirY * gap;
                double halfX = -dirY * gap * 0.35;
                double halfY = dirX * gap * 0.35;
                output.AppendFormat(
                    Invariant,
                    Strings.bkg(),
                    tipX, tipY, baseX + halfX, baseY + halfY, baseX - halfX, baseY - halfY);
            };
            // Draws a dimension line with arrowheads and text at its midpoint. When vertical is
            // set the text sits 0.5 scale left of the midpoint; otherwise it sits 0.5 scale above
            // it.
            Action<double, double, double, double, string, bool> writeDimensionLine = delegate (double x1, double y1, double x2, double y2, string text, bool vertical)
            {
                double length = Math.Sqrt((x2 - x1) * (x2 - x1) + (y2 - y1) * (y2 - y1));
                // Clamping avoids a division by zero when both ends coincide; the unit vector is
                // then zero and both arrows shrink to their points.
                if (length < 1e-6)
                {
                    length = 1e-6;
                }
                double ux = (x2 - x1) / length;
                double uy = (y2 - y1) / length;
                const double arrLen = 2.5;
                // With room for 2.5 gaps (13.5 when gap is 5.4), the arrows sit inside and point
                // outward to the ends. Shorter spans get arrows from outside pointing inward, and
                // the line runs two gaps past each end.
                if (length >= arrLen * gap)
                {
                    drawArrow(x1, y1, -ux, -uy);
                    drawArrow(x2, y2, ux, uy);
                    output.AppendFormat(
                        Invariant,
                        Strings.bkh(),
                        x1, y1, x2, y2);
                }
                else
                {
                    drawArrow(x1, y1, ux, uy);
                    drawArrow(x2, y2, -ux, -uy);
                    output.AppendFormat(
                        Invariant,
                        Strings.bkh(),
                        x1 - ux * gap * 2, y1 - uy * gap * 2,
                        x2 + ux * gap * 2, y2 + uy * gap * 2);
                }
                double midX = (x1 + x2) / 2.0;
                double midY = (y1 + y2) / 2.0;
                if (vertical)
                {
                    output.AppendFormat(
                        Invariant,
                        Strings.bki(),
                        midX - scale * 0.5, midY, scale,
                        text);
                }
                else
                {
                    output.AppendFormat(
                        Invariant,
                        Strings.bkj(),
                        midX, midY - scale * 0.5, scale,
                        text);
                }
            };

            // The overall width is dimensioned at drawing Y of -0.6 margin, beyond the frame edge
            // that toDrawingY(height) maps to 0. Both extension lines start 0.3 scale off the
            // frame and end 0.4 scale past the dimension line.
            double bottomY = -margin * 0.6;
            writeSegment(0, toDrawingY(height) - scale * 0.3, 0, bottomY - scale * 0.4);
            writeSegment(width, toDrawingY(height) - scale * 0.3, width, bottomY - scale * 0.4);
            writeDimensionLine(0, bottomY, width, bottomY, FormatLength(width), false);

            // The overall height is dimensioned to the right, 0.6 margin past the width, with its
            // text placed as a vertical label.
            double rightX = width + margin * 0.6;
            writeSegment(width + scale * 0.3, toDrawingY(0), rightX + scale * 0.4, toDrawingY(0));
            writeSegment(width + scale * 0.3, toDrawingY(height), rightX + scale * 0.4, toDrawingY(height));
            writeDimensionLine(rightX, toDrawingY(0), rightX, toDrawingY(height), FormatLength(height), true);

            // Each further position dimension is moved out by one spacing so they do not overlap:
            // horizontals stack to the left of the frame, verticals below it.
            int horizontalCount = 0;
            int verticalCount = 0;
            // The sheet center in drawing coordinates decides on which side of each segment its
            // label goes.
            double centerX = width / 2.0;
            double centerY = toDrawingY(height / 2.0);
            foreach (Dimension dimension in sheet.Dimensions)
            {
                double startX = dimension.X1;
                double startY = toDrawingY(dimension.Y1);
                double endX = dimension.X2;
                double endY = toDrawingY(dimension.Y2);
                // style is Strings.abd() for solid segments and Strings.abc() otherwise; the same
                // choice is reused for the label and for the table row.
                string style = dimension.IsSolid ? Strings.abd() : Strings.abc();
                output.AppendFormat(
                    Invariant,
                    Strings.abe(),
                    startX, startY, endX, endY, style, scale * 0.9, scale * 0.45);

                double middleX = (startX + endX) / 2.0;
                double middleY = (startY + endY) / 2.0;
                double segmentLength = Math.Max(dimension.Length, 1e-6);
                // The normal is the segment direction turned by 90 degrees and is flipped when it
                // points away from the center, so labels go toward the inside of the sheet. For a
                // segment from (0, 10) to (20, 10) with center Y 50, the normal (0, 1) already
                // points inward.
                double normalX = -(endY - startY) / segmentLength;
                double normalY = (endX - startX) / segmentLength;
                if (normalX * (centerX - middleX) + normalY * (centerY - middleY) < 0)
                {
                    normalX = -normalX;
                    normalY = -normalY;
                }
                double labelX = middleX + normalX * scale * 1.8;
                double labelY = middleY + normalY * scale * 1.8;
                // When the normal points mostly left, the whole label moves a further 3.4 scale
                // left; the value text starts 1.3 scale to the right of the number.
                if (Math.Abs(normalX) > 0.7 && normalX < 0)
                {
                    labelX -= scale * 3.4;
                }
                string kind = dimension.IsSolid ? Strings.abg() : Strings.abf();
                // Each label is drawn at one anchor in three parts: a mark sized 0.95 scale, the
                // sequence number, and then the kind and value text beside it.
                output.AppendFormat(
                    Invariant,
                    Strings.abh(),
                    labelX, labelY, scale * 0.95, style);
                output.AppendFormat(
                    Invariant,
                    Strings.abi(),
                    labelX, labelY + scale * 0.35,
                    scale, dimension.Number);
                output.AppendFormat(
                    Invariant,
                    Strings.abj(),
                    labelX + scale * 1.3, labelY + scale * 0.35,
                    scale, style, kind, FormatDimensionValue(dimension));

                // Slanted segments get a label but no position dimension, because neither branch
                // here matches them. A horizontal segment is measured to the nearer of the edges
                // at Y 0 and Y height, and equal distances go to 0. Example: Position 30 in a
                // frame 100 high gives edge 0 and distance 30, while Position 80 gives edge height
                // and distance 20.
                if (dimension.Orientation == Strings.aav())
                {
                    double position = dimension.Position;
                    double edge;
                    double distance;
                    if (dimension.Position <= dimension.Offset)
                    {
                        edge = 0;
                        distance = dimension.Position;
                    }
                    else
                    {
                        edge = height;
                        distance = dimension.Offset;
                    }
                    // The dimension line goes left of the frame. One extension line runs from the
                    // frame edge and the other from the segment's left end.
                    double lineX = -margin * 0.35 - horizontalCount * spacing;
                    horizontalCount++;
                    writeSegment(-scale * 0.3, toDrawingY(edge), lineX - scale * 0.4, toDrawingY(edge));
                    writeSegment(Math.Min(dimension.X1, dimension.X2) - scale * 0.3, toDrawingY(position), lineX - scale * 0.4, toDrawingY(position));
                    writeDimensionLine(lineX, toDrawingY(edge), lineX, toDrawingY(position), FormatLength(distance), true);
                }
                else if (dimension.Orientation == Strings.aaw())
                {
                    double position = dimension.Position;
                    double edge;
                    double distance;
                    if (dimension.Position <= dimension.Offset)
                    {
                        edge = 0;
                        distance = dimension.Position;
                    }
                    else
                    {
                        edge = width;
                        distance = dimension.Offset;
                    }
                    // Vertical segments are dimensioned along a horizontal line below the frame,
                    // to the nearer of the edges at X 0 and X width, using the same rule for equal
                    // distances.
                    double lineY = toDrawingY(0) + margin * 0.35 + verticalCount * spacing;
                    verticalCount++;
                    writeSegment(edge, toDrawingY(0) + scale * 0.3, edge, lineY + scale * 0.4);
                    writeSegment(position, toDrawingY(Math.Min(dimension.Y1, dimension.Y2)) + scale * 0.3, position, lineY + scale * 0.4);
                    writeDimensionLine(edge, lineY, position, lineY, FormatLength(distance), false);
                }
            }

            output.Append(Strings.abk());
            return output.ToString();
        }

        // ---------------- 综合报告 ----------------
        public static string WriteSheetFile(string folder, string title, string fileName, List<Sheet> sheets)
        {
            // Builds one section per sheet in list order. The finished page overwrites any file
            // already at folder/fileName, and that path is returned.
            StringBuilder sections = new StringBuilder();
            foreach (Sheet sheet in sheets)
            {
                StringBuilder rows = new StringBuilder();
                foreach (Dimension dimension in sheet.Dimensions)
                {
                    // Edge names apply only to horizontal and vertical dimensions. Slanted ones
                    // get Strings.se(), and their NaN position and offset show the Strings.abp()
                    // placeholder instead.
                    string startEdge =
                        dimension.Orientation == Strings.aav() ? Localizer.Localize(Strings.abm()) :
                        dimension.Orientation == Strings.aaw() ? Localizer.Localize(Strings.abl()) :
                        Strings.se();
                    string endEdge =
                        dimension.Orientation == Strings.aav() ? Localizer.Localize(Strings.abo()) :
                        dimension.Orientation == Strings.aaw() ? Localizer.Localize(Strings.abn()) :
                        Strings.se();
                    string positionText = double.IsNaN(dimension.Position)
                        ? Strings.abp()
                        : FormatLength(dimension.Position) + Strings.ue() + startEdge + Strings.sp();
                    string offsetText = double.IsNaN(dimension.Offset)
                        ? Strings.abp()
                        : FormatLength(dimension.Offset) + Strings.ue() + endEdge + Strings.sp();
                    string style = dimension.IsSolid ? Strings.abd() : Strings.abc();
                    // Placeholders in order: number, style, kind mark, caption chosen by IsSolid,
                    // matched value, localized orientation tag, position, offset and length.
                    rows.AppendFormat(
                        Strings.abq(),
                        dimension.Number, style,
                        dimension.IsSolid ? Strings.abg() : Strings.abf(),
                        dimension.IsSolid ? Localizer.Localize(Strings.abs()) : Localizer.Localize(Strings.abr()),
                        FormatDimensionValue(dimension), Localizer.Localize(dimension.Orientation), positionText, offsetText, FormatLength(dimension.Length));
                }
                // An empty sheet gets a single row with a localized message instead of dimension
                // rows.
                if (sheet.Dimensions.Count == 0)
                {
                    rows.Append(Strings.abt() + Localizer.Localize(Strings.abu()) + Strings.abv());
                }
                // Strings.abw() takes its arguments by index: sheet fields, the SVG, the rows, a
                // note block only when HasNotes is set, eleven escaped captions and the unit
                // label. Changing the argument order shifts every placeholder.
                sections.AppendFormat(Strings.abw(), EscapeHtml(sheet.Title), sheet.Revision, EscapeHtml(sheet.Reviewer),
                    FormatLength(sheet.Width), FormatLength(sheet.Height), sheet.Dimensions.Count, BuildSvg(sheet), rows,
                    sheet.HasNotes ? Strings.abx() + EscapeHtml(Localizer.Localize(Strings.aby())) + Strings.abz() : Strings.se(),
                    EscapeHtml(Localizer.Localize(Strings.aca())),
                    EscapeHtml(Localizer.Localize(Strings.acb())),
                    EscapeHtml(Localizer.Localize(Strings.acc())),
                    EscapeHtml(Localizer.Localize(Strings.acd())),
                    EscapeHtml(Localizer.Localize(Strings.ace())),
                    EscapeHtml(Localizer.Localize(Strings.acf())),
                    EscapeHtml(Localizer.Localize(Strings.acg())),
                    EscapeHtml(Localizer.Localize(Strings.ach())),
                    EscapeHtml(Localizer.Localize(Strings.aci())),
                    EscapeHtml(Localizer.Localize(Strings.acj())),
                    EscapeHtml(Localizer.Localize(Strings.ack())),
                    UnitHelper.UnitLabel());
            }

            // The page joins the language code, a localized heading with the escaped title twice,
            // a time stamp from DateTime.Now, the unit note, legend captions and all sections. SVG
            // and row markup are inserted as built, without EscapeHtml.
            string html = Strings.acl() + Localizer.Language + Strings.acm() + EscapeHtml(Localizer.Localize(Strings.acn())) + Strings.zz() + EscapeHtml(title) + Strings.aco() + EscapeHtml(Localizer.Localize(Strings.acn())) + Strings.zz() + EscapeHtml(title) + Strings.acp() + EscapeHtml(Localizer.FormatLocalized(Strings.aaa(), DateTime.Now.ToString(Strings.aab()))) + Strings.acq() + EscapeHtml(Localizer.FormatLocalized(Strings.acr(), UnitHelper.UnitLabel())) + Strings.acs() + EscapeHtml(Localizer.Localize(Strings.act())) + Strings.acu() + EscapeHtml(Localizer.Localize(Strings.abs())) + Strings.acv() + EscapeHtml(Localizer.Localize(Strings.acw())) + Strings.acx() + EscapeHtml(Localizer.Localize(Strings.abr())) + Strings.acv() + EscapeHtml(Localizer.Localize(Strings.acy())) + Strings.acz() + EscapeHtml(Localizer.Localize(Strings.ada())) + Strings.adb() + sections + Strings.adc();

            string path = Path.Combine(folder, fileName);
            // UTF8Encoding(false) writes UTF-8 without a byte-order mark.
            File.WriteAllText(path, html, new UTF8Encoding(false));
            return path;
        }

        private static int CompareDimensions(Dimension first, Dimension second)
        {
            // Compares by orientation rank first and then by Position. NaN positions are mapped to
            // 0 before comparing, so slanted segments order among themselves as equal.
            int firstRank = OrientationRank(first.Orientation);
            int secondRank = OrientationRank(second.Orientation);
            if (firstRank != secondRank)
            {
                return firstRank.CompareTo(secondRank);
            }
            double firstPosition = double.IsNaN(first.Position) ? 0.0 : first.Position;
            double secondPosition = double.IsNaN(second.Position) ? 0.0 : second.Position;
            return firstPosition.CompareTo(secondPosition);
        }

    }
}
