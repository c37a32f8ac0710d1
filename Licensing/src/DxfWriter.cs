/*
 * Produces drawing-exchange text for sheet-metal flat patterns, and reads, reclassifies, rotates
 * or mirrors existing files. An instance collects entity text in body and a bounding box through
 * Extend as WriteLine, WriteCircle and WriteArc are called. SaveFile then wraps that text with a
 * precision value, a sheet header and section markers. The static readers share ParseEntities and
 * ToEntities, which turn group-code pairs into line, arc, circle and point-chain entities scaled
 * by the header's unit factor; ConvertProfiles and LoadOutline build on those entities. RotateFile
 * and MirrorFile edit value lines in place and write the file back, and MinAreaRotation derives an
 * angle from a point set through its convex hull.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace Licensing
{
    /// <summary>DXF 出力 / 読み込みを担当するユーティリティ。</summary>
    internal class DxfWriter
    {
        public const string OuterProfilesLayer = "OUTER_PROFILES";
        public const string InteriorProfilesLayer = "INTERIOR_PROFILES";
        public const string BendLayer = "BEND";

        // ----- 書き出し用の状態 -----
        private readonly StringBuilder body = new StringBuilder();
        /// <summary>
        /// The box starts inverted, with minimums at double.MaxValue and maximums at
        /// double.MinValue, so the first Extend call sets all four bounds. While no point has been
        /// added maxX &lt; minX, which GetExtents and ReadExtents use to detect an empty drawing.
        /// The box holds unscaled input coordinates, not values multiplied by Scale.
        /// </summary>
        private double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;
        /// <summary>
        /// Layer written into group 8 of every entity; it defaults to Strings.wx(), the same name
        /// ConvertProfiles assigns to the outer profile.
        /// </summary>
        public string LayerName = Strings.wx();

        public string LineType = null;   // 線種名。null の場合は出力しない。
        /// <summary>
        /// In the DXF standard 256 means BYLAYER; BeginEntity writes group 62 only for other
        /// values.
        /// </summary>
        public int ColorIndex = 256;

        /// <summary>
        /// Multiplies coordinates and radii as they are written; angles and the bounding box are
        /// not scaled.
        /// </summary>
        public double Scale = UnitHelper.ScaleFactor();
        /// <summary>
        /// Written into the file header by SaveFile, between Strings.vp() and Strings.vq().
        /// </summary>
        public int Precision = UnitHelper.FractionDigits();

        // 静的で変更されることがないので、キャッシュして使いまわし
        private static readonly CultureInfo Invariant = CultureInfo.InvariantCulture;

        // ------------ 書き出し関連 ------------
        // 境界枠に新しい座標を加えて更新
        private void Extend(double x, double y)
        {
            // Each axis bound is checked separately, so while the box is still empty one point
            // sets both the minimum and the maximum.
            if (x < minX)
            {
                minX = x;
            }
            if (x > maxX)
            {
                maxX = x;
            }
            if (y < minY)
            {
                minY = y;
            }
            if (y > maxY)
            {
                maxY = y;
            }
        }

        // double から文字列に変換
        private static string FormatNumber(double value)
        {
            // Invariant culture keeps the decimal separator a period whatever the regional
            // settings are, matching the invariant parsing used by the readers; Strings.vj()
            // supplies the format pattern.
            return value.ToString(Strings.vj(), Invariant);
        }

        // グループコード付きの行を出力ビルダーに追加
        private void WriteGroup(int code, string value)
        {
            // Strings.vk() follows both the code and the value, giving the alternating code/value
            // layout that ParseEntities, MirrorFile and RotateFile read back two lines at a time.
            body.Append(code).Append(Strings.vk()).Append(value).Append(Strings.vk());
        }

        // エンティティ開始部を追加
        private void BeginEntity(string type)
        {
            // Group 0 names the entity type and group 8 its layer. Line type (6) and color (62)
            // are written only when they differ from their defaults, so the values of LayerName,
            // LineType and ColorIndex at the moment of a write decide what each entity carries.
            WriteGroup(0, type);
            WriteGroup(8, LayerName);
            if (LineType != null)
            {
                WriteGroup(6, LineType);
            }
            if (ColorIndex != 256)
            {
                WriteGroup(62, ColorIndex.ToString(Invariant));
            }
        }

        // 倍率を掛けて文字列に変換
        private string FormatCoordinate(double value)
        {
            return FormatNumber(value * Scale);
        }

        // 線を書く
        public void WriteLine(double x1, double y1, double x2, double y2)
        {
            // 始点と終点が一致していたら書かない
            if (Math.Abs(x1 - x2) < 1e-9 && Math.Abs(y1 - y2) < 1e-9) return;
            // Zero-length segments were already dropped by the tolerance check, so they neither
            // reach the file nor widen the box. Endpoints go to groups 10/20 and 11/21 after
            // scaling, and both Z groups (30, 31) get the fixed Strings.vm() text.
            BeginEntity(Strings.vl());
            WriteGroup(10, FormatCoordinate(x1));
            WriteGroup(20, FormatCoordinate(y1));
            WriteGroup(30, Strings.vm());
            WriteGroup(11, FormatCoordinate(x2));
            WriteGroup(21, FormatCoordinate(y2));
            WriteGroup(31, Strings.vm());

            // The box grows with the raw endpoints, so GetExtents reports sizes in the caller's
            // units rather than in the scaled units written to the file.
            Extend(x1, y1);
            Extend(x2, y2);
        }

        // 円を描く
        public void WriteCircle(double centerX, double centerY, double radius)
        {
            // Only the center and radius are written; the bounding box grows by the square from
            // center − radius to center + radius on both axes.
            BeginEntity(Strings.vn());
            WriteGroup(10, FormatCoordinate(centerX));
            WriteGroup(20, FormatCoordinate(centerY));
            WriteGroup(30, Strings.vm());
            WriteGroup(40, FormatCoordinate(radius));

            Extend(centerX - radius, centerY - radius);
            Extend(centerX + radius, centerY + radius);
        }

        // 円弧
        public void WriteArc(double centerX, double centerY, double radius, double startAngle, double endAngle)
        {
            // The radius is scaled, but the angles in groups 50 and 51 are written as given, in
            // degrees; the DXF convention runs an arc counter-clockwise from start to end.
            BeginEntity(Strings.vo());
            WriteGroup(10, FormatCoordinate(centerX));
            WriteGroup(20, FormatCoordinate(centerY));
            WriteGroup(30, Strings.vm());
            WriteGroup(40, FormatCoordinate(radius));
            WriteGroup(50, FormatNumber(startAngle));
            WriteGroup(51, FormatNumber(endAngle));

            ExtendArc(centerX, centerY, radius, startAngle, endAngle);
        }

        // 円弧の端点と、範囲内にある 90 度ごとの点を境界枠に登録
        private void ExtendArc(double centerX, double centerY, double radius, double startAngle, double endAngle)
        {
            // Both endpoints are always registered. The loop then adds the axis extreme points at
            // 0°, 90°, 180° and 270° that lie on the counter-clockwise sweep, because an arc's
            // extremes are either its endpoints or those points.
            Extend(centerX + radius * Math.Cos(startAngle * Math.PI / 180), centerY + radius * Math.Sin(startAngle * Math.PI / 180));
            Extend(centerX + radius * Math.Cos(endAngle * Math.PI / 180), centerY + radius * Math.Sin(endAngle * Math.PI / 180));

            // The sweep is the counter-clockwise span for angles in [0, 360). For example, start
            // 350 and end 10 give (10 − 350 + 360) % 360 = 20.
            var sweep = (endAngle - startAngle + 360) % 360;

            for (var quadrant = 0; quadrant < 360; quadrant += 90)
            {
                // offset is how far the quadrant point lies past the start, going
                // counter-clockwise. With start 350 and sweep 20, the 0° point has offset 10 and
                // is added, while 90° has offset 100 and is skipped. When start equals end, the
                // sweep is 0 and only a quadrant point exactly at the start is added.
                var offset = (quadrant - startAngle + 360) % 360;
                if (offset > sweep) continue;
                Extend(centerX + radius * Math.Cos(quadrant * Math.PI / 180), centerY + radius * Math.Sin(quadrant * Math.PI / 180));
            }
        }

        // 図全体の寸法(幅, 高さ)
        public double[] GetExtents()
        {
            // 図形がないときはゼロに
            if (maxX < minX) return new double[2];

            // Width and height come straight from the box: in the unscaled coordinates passed to
            // the write methods or, for ReadExtents, in file values times the unit factor.
            return new[] { maxX - minX, maxY - minY };
        }

        // ヘッダとエンティティをまとめてファイルに出力
        public void SaveFile(string path)
        {
            // Output order is Strings.vp(), the Precision value, Strings.vq(), the sheet header,
            // Strings.vr(), the accumulated entity text and Strings.vs(). body is not cleared, so
            // a second save writes the same entities again.
            var text = new StringBuilder();
            text.Append(Strings.vp() + Precision + Strings.vq());
            text.Append(BuildSheetHeader());
            text.Append(Strings.vr());
            text.Append(body);
            text.Append(Strings.vs());
            // Encoding.ASCII turns any non-ASCII character, for example one in a layer or line
            // type name, into '?'.
            File.WriteAllText(path, text.ToString(), Encoding.ASCII);
        }

        // 部品図付加情報をまとめて返す
        private static string BuildSheetHeader()
        {
            // The header is fixed text that ignores instance state, so every file saved by
            // SaveFile carries the same sheet information.
            var header = new StringBuilder();
            header.Append(Strings.vt());
            header.Append(Strings.vu());
            header.Append(Strings.vv());
            header.Append(Strings.vw());
            header.Append(Strings.vx());
            header.Append(Strings.vy());
            header.Append(Strings.vz());
            header.Append(Strings.wa());
            header.Append(Strings.wb());
            header.Append(Strings.wc());
            header.Append(Strings.wd());
            header.Append(Strings.we());
            return header.ToString();
        }

        // ---------- DXF 読込 ----------
        // ファイルを読み込み、図形全体の寸法(幅, 高さ)を返す。
        public static double[] ReadExtents(string path)
        {
            // The file is read with the system's default ANSI code page. The two DxfWriter
            // instances serve only as bounding-box accumulators: entities under the block name
            // Strings.wg() go to first, those under Strings.wh() to second, and no text is
            // written.
            var lines = File.ReadAllLines(path, Encoding.Default);

            var first = new DxfWriter();
            var second = new DxfWriter();
            var current = first;

            double unit = 1; var inEntities = false; int index = 0;

            // INSUNITS から単位因子を決める
            for (var headerIndex = 0; headerIndex + 3 < lines.Length; headerIndex++)
            {
                // The header variable's value sits two lines after its name, past its own
                // group-code line, hence headerIndex + 2. The search stops at the first match
                // whatever it holds. Codes 1, 5 and 6 give 25.4, 10 and 1000 (inches, centimetres
                // and metres to millimetres); any other code, or no match, leaves 1.
                if (lines[headerIndex].Trim() != Strings.wf()) continue;
                if (!int.TryParse(lines[headerIndex + 2].Trim(), out int insUnits)) break;
                if (insUnits == 1) { unit = 25.4; break; }
                if (insUnits == 5) { unit = 10; break; }
                if (insUnits != 6) { break; }
                unit = 1000; break;
            }

            string entityType = null;
            // values collects every numeric value of the current entity by group code in file
            // order, so repeated codes such as a polyline's vertex coordinates keep all their
            // entries.
            Dictionary<int, List<double>> values = new Dictionary<int, List<double>>();

            while (index + 1 < lines.Length)
            {
                int code;
                // Each step pairs the group code in lines[index] with the value on the following
                // line.
                var value = lines[index + 1].Trim();

                // コード行でない行は読み飛ばす。
                if (!int.TryParse(lines[index].Trim(), out code)) { index++; continue; }
                // A valid pair advances two lines. The skip above advances only one, so the scan
                // realigns when a line does not parse as an integer code.
                index += 2;

                // 対象となるブロック名で登録先を切り替える
                if (code == 2 && (value == Strings.wg() || value == Strings.wh())) { inEntities = true; current = (value == Strings.wg()) ? first : second; continue; }
                // Pairs before the first matching block name, and after a section end, are
                // ignored.
                if (!inEntities) { continue; }

                // 新しい図形(またはセクション終了)で、直前の図形に属していた値を登録する
                if (code == 0)
                {
                    // A code-0 line closes the previous entity and registers it into whichever
                    // accumulator is current. The value Strings.wi() stops collection until
                    // another matching block name appears.
                    if (entityType != null) { current.ExtendEntity(entityType, values, unit); }
                    entityType = value;
                    values = new Dictionary<int, List<double>>();
                    if (value == Strings.wi()) { inEntities = false; entityType = null; }
                    continue;
                }

                // 文化に依存しないよう InvariantCulture で読む
                if (double.TryParse(value, NumberStyles.Float, Invariant, out double number)) { if (!values.ContainsKey(code)) values[code] = new List<double>(); values[code].Add(number); }
            }

            // ファイルの末端まで切り替わりが来なかったものを登録する
            if (entityType != null) { current.ExtendEntity(entityType, values, unit); }

            // 第 1 の登録先に図形がなければ第 2 の登録先の寸法を返す
            if (!(first.maxX >= first.minX)) return second.GetExtents();

            // When first holds anything, its size is returned even if second also has entities.
            return first.GetExtents();
        }

        // DXF形状取り込み共通
        /// <summary>
        /// DXF の行を読み、エンティティの一覧をファイル上の記録順のまま返す。単位因子も返す。
        /// </summary>
        private static List<KeyValuePair<string, List<KeyValuePair<int, string>>>> ParseEntities(string[] lines, out double unit)
        {
            // This is the same unit search as in ReadExtents; no match or an unparseable value
            // leaves the factor at 1.
            unit = 1;
            int headerIndex, insUnits;
            for (headerIndex = 0; headerIndex + 3 < lines.Length; headerIndex++)
            {
                if (lines[headerIndex].Trim() != Strings.wf()) continue;
                if (!int.TryParse(lines[headerIndex + 2].Trim(), out insUnits)) break;
                if (insUnits == 1) { unit = 25.4; break; }
                if (insUnits == 5) { unit = 10; break; }
                if (insUnits != 6) { break; }
                unit = 1000; break;
            }

            var entities = new List<KeyValuePair<string, List<KeyValuePair<int, string>>>>();
            // A code-0 value of Strings.wj() raises sectionStarted. The next code-2 line consumes
            // it, and its value decides whether the following entities are collected, which
            // happens only for Strings.wg().
            var inEntities = false; var sectionStarted = false;
            List<KeyValuePair<int, string>> groups = null;
            for (int index = 0; index + 1 < lines.Length; index += 2)
            {
                int code;
                // On a line that is not an integer code, index-- followed by the loop's += 2 moves
                // on by one line and resynchronises on the next one.
                if (!int.TryParse(lines[index].Trim(), out code)) { index--; continue; }
                var value = lines[index + 1].Trim();
                if (code == 0)
                {
                    // Every code-0 line ends the current entity by nulling groups, so groups after
                    // a section marker or section end are dropped. A new list is created and added
                    // only inside the collected section, and later non-zero groups are appended to
                    // it.
                    groups = null;
                    if (value == Strings.wj()) sectionStarted = true;
                    else if (value == Strings.wi()) inEntities = false;
                    else if (inEntities) { groups = new List<KeyValuePair<int, string>>(); entities.Add(new KeyValuePair<string, List<KeyValuePair<int, string>>>(value, groups)); }
                }
                else if (sectionStarted && code == 2) { inEntities = (value == Strings.wg()); sectionStarted = false; }
                else if (groups != null) { groups.Add(new KeyValuePair<int, string>(code, value)); }
            }
            // The returned pairs keep file order; each list holds the entity's raw (code, value)
            // strings, without the code-0 type line.
            return entities;
        }

        // DXF 文字列を数値にする(読めなければ 0)
        private static double ParseDouble(string text)
        {
            // TryParse leaves value at 0 on failure, so missing or malformed numbers, coordinates
            // included, read as 0.
            double.TryParse(text, NumberStyles.Float, Invariant, out double value); return value;
        }

        // 列から指定コードの倍精度実数の列を記録順に返す。なければ空の列を返す
        private static List<double> GetValues(List<KeyValuePair<int, string>> groups, int code)
        {
            // Each matching group is parsed on its own, so the list keeps duplicates and file
            // order; SplineToPoints relies on this to pair knots, control points and weights by
            // index.
            var values = new List<double>();
            foreach (var group in groups) if (group.Key == code) values.Add(ParseDouble(group.Value));
            return values;
        }

        // 指定コードの最初の値を文字列で返す。なければ空文字列を返す
        private static string GetValue(List<KeyValuePair<int, string>> groups, int code)
        {
            // Only the first occurrence counts, which suits single-valued groups; ToEntities walks
            // the group list itself to read polyline vertices.
            foreach (var group in groups) if (group.Key == code) return group.Value;

            return Strings.se();
        }

        // 線種名から図形の所属側(+1/-1/0=どちらでもない)を返す
        private static int GetSide(string lineType)
        {
            // The name is upper-cased and searched for fragments. A match with Strings.wk() or
            // Strings.wl() returns +1 before the −1 fragments Strings.wm(), Strings.wn() and
            // Strings.wo() are tried, and anything else gives 0.
            var upper = lineType.ToUpperInvariant();
            if (upper.Contains(Strings.wk()) || upper.Contains(Strings.wl())) { return 1; }
            if (upper.Contains(Strings.wm()) || upper.Contains(Strings.wn()) || upper.Contains(Strings.wo())) { return -1; }
            return 0;
        }

        // 円弧を線分列(5度刻み以下)に変換
        private static List<double[]> ArcToPoints(double centerX, double centerY, double radius, double startAngle, double endAngle)
        {
            // The double modulo brings any difference, negative or over 360, into [0, 360): start
            // 300 and end −30 give ((−330 % 360) + 360) % 360 = 30. A zero sweep is then treated
            // as a full turn, which is how a circle passed as 0 to 360 becomes a closed loop.
            var sweep = ((endAngle - startAngle) % 360 + 360) % 360;
            if (sweep < 1e-9) sweep = 360;

            // 分割数は最低4
            var divisions = Math.Max(4, (int)Math.Ceiling(sweep / 5));
            var points = new List<double[]>();
            // ceil(sweep / 5) keeps each step at 5° or less: 90° gives 18 steps, a full turn 72,
            // and anything under 20° still gets 4. The loop emits divisions + 1 points, so both
            // endpoints are included.
            for (var step = 0; step <= divisions; step++)
            {
                // Points advance counter-clockwise from the start angle, converted to radians.
                var angle = (startAngle + sweep * step / divisions) * Math.PI / 180;
                points.Add(new double[] { centerX + radius * Math.Cos(angle), centerY + radius * Math.Sin(angle) });
            }
            return points;
        }

        // 1 図形の列から図形(LINE=L/ARC=A/CIRCLE=C/点列=P)の一覧を返す。長さには単位因子を乗算する
        private static List<DxfEntity> ToEntities(string type, List<KeyValuePair<int, string>> groups, double unit)
        {
            // Returns zero or more entities per record: a polyline expands to one entity per
            // segment, while a spline with fewer than two points and any unsupported type yield
            // none.
            var result = new List<DxfEntity>();
            if (type == Strings.vl())
            {
                var line = new DxfEntity { Kind = 'L' };
                line.Values = new[] { ParseDouble(GetValue(groups, 10)) * unit, ParseDouble(GetValue(groups, 20)) * unit, ParseDouble(GetValue(groups, 11)) * unit, ParseDouble(GetValue(groups, 21)) * unit };
                // Only lines get a side. The line type decides it first; if that gives 0, a layer
                // whose upper-cased name equals Strings.ws(), the layer ConvertProfiles writes
                // side lines to, gives +1.
                line.Side = GetSide(GetValue(groups, 6));
                if (line.Side == 0) { if (GetValue(groups, 8).ToUpperInvariant() == Strings.ws()) { line.Side = 1; } }
                result.Add(line);
            }
            else if (type == Strings.vo())
            {
                var arc = new DxfEntity { Kind = 'A' };
                // Center and radius are scaled by unit, while the degree angles from groups 50 and
                // 51 stay as read.
                arc.Values = new[] { ParseDouble(GetValue(groups, 10)) * unit, ParseDouble(GetValue(groups, 20)) * unit, ParseDouble(GetValue(groups, 40)) * unit, ParseDouble(GetValue(groups, 50)), ParseDouble(GetValue(groups, 51)) };
                result.Add(arc);
            }
            else if (type == Strings.vn())
            {
                var circle = new DxfEntity { Kind = 'C' };
                circle.Values = new[] { ParseDouble(GetValue(groups, 10)) * unit, ParseDouble(GetValue(groups, 20)) * unit, ParseDouble(GetValue(groups, 40)) * unit };
                result.Add(circle);
            }
            else if (type == Strings.wp())
            {
                // Each group 10 starts a new vertex {x, y, bulge}; a following 20 sets its y and a
                // 42 its bulge, so a bulge belongs to the segment that starts at that vertex.
                // Groups 20 or 42 that come before any 10 are ignored.
                var vertices = new List<double[]>(); double[] vertex = null;
                foreach (var group in groups)
                {
                    if (group.Key == 10) { vertex = new[] { ParseDouble(group.Value) * unit, 0.0, 0.0 }; vertices.Add(vertex); }
                    else if (group.Key == 20 && vertex != null) { vertex[1] = ParseDouble(group.Value) * unit; }
                    else if (group.Key == 42 && vertex != null) { vertex[2] = ParseDouble(group.Value); }
                }
                // 閉じたフラグ(1)があれば終点から始点へも線分を作る
                int.TryParse(GetValue(groups, 70), out int flags);
                var count = vertices.Count;
                // For a closed polyline, segmentCount equals the vertex count and the last segment
                // wraps to vertex 0 through the modulo. An open one has count − 1 segments, and
                // with no vertices the loop does not run.
                for (int index = 0, segmentCount = ((flags & 1) == 1) ? count : count - 1; index < segmentCount; index++)
                {
                    var start = vertices[index];
                    var end = vertices[(index + 1) % count];
                    var segment = new DxfEntity();
                    var straight = (Math.Abs(start[2]) < 1e-9);   // ふくらみ 0 は直線セグメント
                    if (straight) { segment.Kind = 'L'; segment.Values = new[] { start[0], start[1], end[0], end[1] }; }
                    else
                    {
                        // 曲線セグメント(start[2] はふくらみ = tan(円弧角度/4))
                        var dx = end[0] - start[0]; var dy = end[1] - start[1]; var chord = Math.Sqrt(dx * dx + dy * dy);
                        var bulge = start[2];
                        // Coincident endpoints define no circle, so such a curved segment is
                        // skipped instead of dividing by a zero chord.
                        if (chord < 1e-9) { continue; }
                        // With bulge b = tan(θ/4) and chord c, the radius is c(1 + b²)/(4|b|) and
                        // the center sits c(1 − b²)/(4b) from the chord midpoint along the left
                        // normal (−dy, dx)/c. For example, (0,0) to (2,0) with b = 1 (a half
                        // circle) gives offset 0, radius 1 and center (1, 0).
                        var offset = chord * (1 - bulge * bulge) / (4 * bulge);    // 弦中点から弧中心までの距離(符号付き)
                        var radius = chord * (1 + bulge * bulge) / (4 * Math.Abs(bulge));  // 半径
                        var centerX = (start[0] + end[0]) / 2 - offset * dy / chord;
                        var centerY = (start[1] + end[1]) / 2 + offset * dx / chord;
                        // Angles run from the center to each endpoint. In the half-circle example
                        // they are 180° and 0°, and the counter-clockwise run from 180° to 0°
                        // passes through (1, −1), below the chord.
                        var startAngle = Math.Atan2(start[1] - centerY, start[0] - centerX) * 180 / Math.PI;
                        var endAngle = Math.Atan2(end[1] - centerY, end[0] - centerX) * 180 / Math.PI;
                        segment.Kind = 'A';
                        // 時計回り(ふくらみが負)ならば、始点角と終点角を入れ替えて反時計回りに
                        segment.Values = (bulge > 0) ? new[] { centerX, centerY, radius, NormalizeAngle(startAngle), NormalizeAngle(endAngle) } : new[] { centerX, centerY, radius, NormalizeAngle(endAngle), NormalizeAngle(startAngle) };
                    }
                    // Segments built here keep Side 0, so polyline pieces always count as profile
                    // geometry.
                    result.Add(segment);
                }
            }
            else if (type == Strings.wq())
            {
                // A spline becomes a point chain through SplineToPoints, and with Side 0 it always
                // counts as profile geometry.
                var spline = new DxfEntity { Kind = 'P' };
                spline.Vertices = SplineToPoints(groups, unit);
                if (spline.Vertices.Count > 1)  // 頂点が1以下は扱えない
                {
                    result.Add(spline);
                }
            }
            else if (type == Strings.wr())
            {
                // Groups 10/20 are the center and 11/21 the major-axis endpoint relative to it,
                // both scaled. Group 40 is the minor-to-major ratio, and 41/42 are the start and
                // end parameters in radians.
                var centerX = ParseDouble(GetValue(groups, 10)) * unit; var centerY = ParseDouble(GetValue(groups, 20)) * unit; var axisX = ParseDouble(GetValue(groups, 11)) * unit; var axisY = ParseDouble(GetValue(groups, 21)) * unit;
                var ratio = ParseDouble(GetValue(groups, 40)); var startParam = ParseDouble(GetValue(groups, 41)); var endParam = ParseDouble(GetValue(groups, 42));
                // When the end parameter does not exceed the start, a full turn is added so the
                // sweep stays positive; equal values therefore produce a whole ellipse.
                if (endParam <= startParam) { endParam += 2 * Math.PI; }
                var ellipse = new DxfEntity { Kind = 'P', Vertices = new List<double[]>() };
                // This gives about one division per degree of parameter sweep, with at least 16: a
                // full ellipse gets 360 segments and a quarter gets 90.
                var divisions = Math.Max(16, (int)Math.Ceiling((endParam - startParam) / (2 * Math.PI) * 360));
                for (var step = 0; step <= divisions; step++)
                {
                    var param = startParam + (endParam - startParam) * step / divisions;
                    // Each point is center + cos(t)·major + sin(t)·minor, where minor is the major
                    // axis turned 90° counter-clockwise and multiplied by the ratio.
                    ellipse.Vertices.Add(new[] { centerX + Math.Cos(param) * axisX - Math.Sin(param) * axisY * ratio, centerY + Math.Cos(param) * axisY + Math.Sin(param) * axisX * ratio });
                }
                result.Add(ellipse);
            }
            else if (type != Strings.wt())
            {
                // 扱えない図形形式は記録する
                Logger.AppendLog(Strings.wu() + type + Strings.wv());
            }
            // Records of type Strings.wt() pass through every branch without a log entry and, like
            // unsupported types, add nothing to the result.
            return result;
        }

        // スプラインの点列を返す(次数: 71、節点: 40、制御点: 10/20、重み: 41)
        private static List<double[]> SplineToPoints(List<KeyValuePair<int, string>> groups, double unit)
        {
            int.TryParse(GetValue(groups, 71), out int degree);
            var knots = GetValues(groups, 40); var xs = GetValues(groups, 10); var ys = GetValues(groups, 20); var weights = GetValues(groups, 41);
            var points = new List<double[]>();
            var count = Math.Min(xs.Count, ys.Count);
            // A B-spline with n control points and degree p needs n + p + 1 knots; for example, 4
            // control points of degree 3 need 8. When that fails, the curve is not evaluated.
            if (count < 2 || degree < 1 || knots.Count != count + degree + 1)
            {
                // 次数または節点数が合わなければ通過点(なければ制御点)をそのまま頂点として扱う
                var fitXs = GetValues(groups, 11); var fitYs = GetValues(groups, 21);
                // Fit points are used when there are at least two; otherwise the control points
                // themselves form the chain, and pairs beyond the shorter coordinate list are
                // dropped.
                if (fitXs.Count < 2) { fitXs = xs; fitYs = ys; }
                for (var index = 0; index < Math.Min(fitXs.Count, fitYs.Count); index++) points.Add(new[] { fitXs[index] * unit, fitYs[index] * unit });
                return points;
            }
            // When the weight count differs from the control-point count, all weights become 1, so
            // a partial weight list is ignored completely.
            if (weights.Count != count) { weights = new List<double>(); for (var index = 0; index < count; index++) weights.Add(1); }  // 重み欠落は非有理
            // 制御点列の長さ 0.5 ごとに分割し、分割数は 32〜4000 に制限
            var length = 0.0;
            // length is the control-polygon length in scaled units; a length of 100 gives 200
            // divisions.
            for (var index = 1; index < count; index++) length += Math.Sqrt(Math.Pow(xs[index] - xs[index - 1], 2) + Math.Pow(ys[index] - ys[index - 1], 2)) * unit;
            var divisions = Math.Max(32, Math.Min(4000, (int)(length / 0.5)));
            // Evaluation covers only the valid knot range from knots[degree] to knots[count],
            // where every parameter has degree + 1 supporting control points.
            var startKnot = knots[degree];
            var endKnot = knots[count];
            for (var step = 0; step <= divisions; step++)
            {
                var param = startKnot + (endKnot - startKnot) * step / divisions;
                // span moves to the last index with knots[span] ≤ param, capped at count − 1. This
                // cap lets the final parameter, which equals knots[count], still use the last span
                // instead of running past the control points.
                var span = degree;
                while (span < count - 1 && param >= knots[span + 1]) span++;
                // work holds the degree + 1 affecting control points in homogeneous form (x·w,
                // y·w, w), which lets the same blending evaluate rational curves.
                var work = new double[degree + 1, 3];
                for (var local = 0; local <= degree; local++)
                {
                    var control = local + span - degree;
                    work[local, 0] = xs[control] * weights[control];
                    work[local, 1] = ys[control] * weights[control];
                    work[local, 2] = weights[control];
                }
                // de Boor のアルゴリズム
                for (var level = 1; level <= degree; level++)
                    for (var local = degree; local >= level; local--)
                    {
                        // The offset span − degree maps local positions back to global knot
                        // indices. A zero denominator from repeated knots sets alpha to 0 instead
                        // of dividing by zero.
                        var denominator = knots[local + 1 + span - level] - knots[local + span - degree];
                        var alpha = (denominator == 0) ? 0 : (param - knots[local + span - degree]) / denominator;
                        // Running local downwards lets each row overwrite work[local] while
                        // work[local − 1] still holds the previous level's value.
                        for (var axis = 0; axis < 3; axis++) work[local, axis] = (1 - alpha) * work[local - 1, axis] + alpha * work[local, axis];
                    }
                // Dividing by the blended weight converts back from homogeneous to Cartesian
                // coordinates, and unit scaling is applied last.
                points.Add(new[] { work[degree, 0] / work[degree, 2] * unit, work[degree, 1] / work[degree, 2] * unit });
            }
            return points;
        }

        // 図形を線分列に変換
        private static List<double[]> ToPoints(DxfEntity entity)
        {
            // Lines give their two endpoints, and arcs and circles are sampled by ArcToPoints (a
            // circle as 0 to 360, which becomes a full turn). Point chains return their own
            // Vertices list rather than a copy.
            switch (entity.Kind)
            {
                case 'L':
                    {
                        var points = new List<double[]>();
                        points.Add(new[] { entity.Values[0], entity.Values[1] });
                        points.Add(new[] { entity.Values[2], entity.Values[3] });
                        return points;
                    }
                case 'A': return ArcToPoints(entity.Values[0], entity.Values[1], entity.Values[2], entity.Values[3], entity.Values[4]);
                case 'C': return ArcToPoints(entity.Values[0], entity.Values[1], entity.Values[2], 0, 360);
                default: return entity.Vertices;
            }
        }

        // 輪郭を外形と内形のレイヤに振り分け、所属側のある線は別レイヤにしてファイルを書き直す
        public static void ConvertProfiles(string path)
        {
            // The file is parsed, converted and rewritten at the same path. Records that
            // ToEntities turns into nothing are not written back, and splines, ellipses and other
            // point chains come back as runs of lines.
            double unit;
            var sections = ParseEntities(File.ReadAllLines(path, Encoding.Default), out unit);
            var entities = new List<DxfEntity>();
            foreach (var section in sections)
            {
                entities.AddRange(ToEntities(section.Key, section.Value, unit));
            }

            // 所属側のない図形を輪郭として扱う
            var profiles = new List<DxfEntity>();
            foreach (var entity in entities)
            {
                if (entity.Side == 0)
                {
                    profiles.Add(entity);
                }
            }

            // parents is a union-find forest over profile indices. find follows parents up to the
            // root and compresses the path by pointing every visited node at that root.
            var count = profiles.Count;
            var parents = new int[count];
            for (var index = 0; index < count; index++)
            {
                parents[index] = index;
            }
            // find is declared as null first so the lambda can call itself recursively.
            Func<int, int> find = null;
            find = node => parents[node] != node ? (parents[node] = find(parents[node])) : node;

            // 円以外は端点を求める
            var endpoints = new List<double[]>[count];
            for (var index = 0; index < count; index++)
            {
                var points = ToPoints(profiles[index]);
                // Circles get no endpoints, so they never join another group and each one forms a
                // contour of its own; other kinds use their first and last sampled points.
                endpoints[index] = profiles[index].Kind != 'C'
                    ? new List<double[]> { points[0], points[points.Count - 1] }
                    : new List<double[]>();
            }

            // 端点が近い図形同士を同じ輪郭にまとめる
            for (var first = 0; first < count; first++)
            {
                for (var second = first + 1; second < count; second++)
                {
                    var connected = false;
                    foreach (var a in endpoints[first])
                    {
                        foreach (var b in endpoints[second])
                        {
                            // Two entities join when any endpoint of one lies within 0.02 of an
                            // endpoint of the other on both axes, measured in file values times
                            // the unit factor; every pair of profiles is checked.
                            if (Math.Abs(a[0] - b[0]) <= 0.02 && Math.Abs(a[1] - b[1]) <= 0.02)
                            {
                                connected = true;
                                break;
                            }
                        }
                        if (connected)
                        {
                            break;
                        }
                    }
                    if (connected)
                    {
                        // Merging the roots rather than the indices keeps groups transitive: if A
                        // touches B and B touches C, all three share one root.
                        parents[find(first)] = find(second);
                    }
                }
            }

            // 輪郭ごとの境界枠
            var bounds = new Dictionary<int, double[]>();
            for (var index = 0; index < count; index++)
            {
                // Boxes are keyed by root only after all merging, so every member of a contour
                // widens the same box with its sampled points, arc bulges included.
                var root = find(index);
                double[] box;
                if (!bounds.TryGetValue(root, out box))
                {
                    box = new double[] { double.MaxValue, double.MaxValue, double.MinValue, double.MinValue };
                    bounds[root] = box;
                }
                foreach (var point in ToPoints(profiles[index]))
                {
                    box[0] = Math.Min(box[0], point[0]);
                    box[1] = Math.Min(box[1], point[1]);
                    box[2] = Math.Max(box[2], point[0]);
                    box[3] = Math.Max(box[3], point[1]);
                }
            }

            // 境界枠の面積が最大の輪郭を外形とする
            var outerRoot = -1;
            var largestArea = -1.0;
            foreach (var pair in bounds)
            {
                // The group with the largest box area becomes the outer profile, and a tie keeps
                // the group enumerated first. With no profiles, outerRoot stays −1 and no contour
                // is marked outer.
                var area = (pair.Value[2] - pair.Value[0]) * (pair.Value[3] - pair.Value[1]);
                if (area > largestArea)
                {
                    largestArea = area;
                    outerRoot = pair.Key;
                }
            }

            // The new writer starts with no line type and color 256, so profiles are written
            // plain. Its Scale and Precision come from UnitHelper, applied on top of coordinates
            // already multiplied by the file's unit factor.
            var writer = new DxfWriter();
            for (var index = 0; index < count; index++)
            {
                // Members of the outer group go to Strings.wx(), and every other contour goes to
                // Strings.ww().
                writer.LayerName = find(index) == outerRoot ? Strings.wx() : Strings.ww();
                WriteEntity(writer, profiles[index]);
            }
            // Side entities are written after all profiles on layer Strings.ws(): +1 with line
            // type Strings.wk() and color 1, −1 with Strings.wm() and color 5. Only lines carry a
            // side, so these are all lines.
            writer.LayerName = Strings.ws();
            foreach (var entity in entities)
            {
                if (entity.Side != 0)
                {
                    writer.LineType = entity.Side > 0 ? Strings.wk() : Strings.wm();
                    writer.ColorIndex = entity.Side > 0 ? 1 : 5;
                    WriteEntity(writer, entity);
                }
            }
            // SaveFile replaces the original content with the header and the regenerated entities.
            writer.SaveFile(path);
        }

        // 図形を書き出す(点列は線分として)
        private static void WriteEntity(DxfWriter writer, DxfEntity entity)
        {
            // 'L', 'A' and 'C' map directly to writer methods. Any other kind falls through to the
            // loop, which joins consecutive vertices with lines, so n points give up to n − 1
            // lines because WriteLine drops zero-length ones.
            switch (entity.Kind)
            {
                case 'L':
                    writer.WriteLine(entity.Values[0], entity.Values[1], entity.Values[2], entity.Values[3]);
                    return;
                case 'A':
                    writer.WriteArc(entity.Values[0], entity.Values[1], entity.Values[2], entity.Values[3], entity.Values[4]);
                    return;
                case 'C':
                    writer.WriteCircle(entity.Values[0], entity.Values[1], entity.Values[2]);
                    return;
            }
            for (var index = 1; index < entity.Vertices.Count; index++)
            {
                writer.WriteLine(entity.Vertices[index - 1][0], entity.Vertices[index - 1][1], entity.Vertices[index][0], entity.Vertices[index][1]);
            }
        }

        // 図形データを読み込み、原点を左下にした形状を返す
        public static SheetLayout LoadOutline(string path)
        {
            // Lines with a side become segments whose flag is true for +1. All other entities,
            // side-less lines included, are flattened into point loops, and loops of fewer than
            // two points are dropped.
            double unit;
            var sections = ParseEntities(File.ReadAllLines(path, Encoding.Default), out unit);
            var layout = new SheetLayout();

            foreach (var section in sections)
                foreach (var entity in ToEntities(section.Key, section.Value, unit))
                {
                    // 所属側のある線はそのまま登録
                    if (entity.Side != 0 && entity.Kind == 'L')
                    {
                        // The values are cloned so the shift below changes only the layout's copy.
                        layout.Segments.Add((double[])entity.Values.Clone());
                        layout.Flags.Add(entity.Side > 0);
                        continue;
                    }

                    // 線分列に変換して登録
                    var loop = new List<double[]>();
                    // Each point is copied into a new two-element array, so the shift below never
                    // touches the entity's Vertices.
                    foreach (var point in ToPoints(entity)) loop.Add(new[] { point[0], point[1] });

                    if (loop.Count > 1) layout.Loops.Add(loop);
                }

            // 正規化用の最小値・最大値の初期値を入れる
            double minX = double.MaxValue, minY = double.MaxValue, maxX = double.MinValue, maxY = double.MinValue;

            // Only the loops define the bounds; side segments are shifted by the same amount but
            // can extend beyond 0 to Width or 0 to Height.
            foreach (var loop in layout.Loops)
                foreach (var point in loop)
                {
                    minX = Math.Min(minX, point[0]); minY = Math.Min(minY, point[1]); maxX = Math.Max(maxX, point[0]); maxY = Math.Max(maxY, point[1]);
                }

            // 線分列がなかったらゼロ
            if (maxX < minX) { minX = minY = 0; maxX = maxY = 0; }

            // 線分列と線を同じだけ平行移動して原点を左下にする
            foreach (var loop in layout.Loops) foreach (var point in loop) { point[0] -= minX; point[1] -= minY; }
            // Both endpoints of each segment move by the loops' minimum, which keeps them aligned
            // with the outline.
            foreach (var segment in layout.Segments) { segment[0] -= minX; segment[1] -= minY; segment[2] -= minX; segment[3] -= minY; }
            // Width and Height are the loop extents, 0 when there were no loops.
            layout.Width = maxX - minX;
            layout.Height = maxY - minY;

            return layout;
        }

        // ---------- DXF 反転(X 方向) ----------
        public static void MirrorFile(string path)
        {
            // The file is edited line by line and written back with the same default encoding, so
            // every line except the altered values keeps its text, headers and other sections
            // included.
            var encoding = Encoding.Default;
            var lines = File.ReadAllLines(path, encoding);
            var inEntities = false; var sectionStarted = false;
            string entityType = null;
            // indices collects the positions of each group-code line that belongs to the current
            // entity; a code-0 line or the end of the file passes them to MirrorEntity.
            var indices = new List<int>();
            for (var index = 0; index + 1 < lines.Length; index += 2)
            {
                int code;
                // A non-integer code line moves the scan on by one line, because index-- is
                // followed by the loop's += 2.
                if (!int.TryParse(lines[index].Trim(), out code)) { index--; continue; }
                var value = lines[index + 1].Trim();
                if (code == 0)
                {
                    if (entityType != null) { MirrorEntity(lines, indices, entityType); }
                    entityType = null;
                    indices.Clear();
                    if (value == Strings.wj()) { sectionStarted = true; }
                    else if (value == Strings.wi()) { inEntities = false; }
                    else if (inEntities) { entityType = value; }
                }
                else if (sectionStarted && code == 2) { inEntities = (value == Strings.wg()); sectionStarted = false; }
                else if (entityType != null) { indices.Add(index); }
            }
            // The last entity is passed on here when the file ends without another code-0 line.
            if (entityType != null) { MirrorEntity(lines, indices, entityType); }

            File.WriteAllLines(path, lines, encoding);
        }

        // 最小外接矩形の傾き(ラジアン)
        public static double MinAreaRotation(List<double[]> points)
        {
            // The hull keeps only the outer points, which fix every bounding rectangle. Fewer than
            // three hull points means a degenerate shape and no rotation.
            var hull = ConvexHull(points);
            if (hull.Count < 3) return 0;

            // initialArea is the unrotated box area. It also scales the improvement threshold, so
            // a candidate must beat the best area by more than a millionth of the initial area.
            double bestAngle = 0, initialArea = RotatedArea(hull, 0);
            var bestArea = initialArea;

            for (var index = 0; index < hull.Count; index++)
            {
                var current = hull[index];
                var next = hull[(index + 1) % hull.Count];
                // A minimum-area rectangle has one side along a hull edge, so each edge is tried
                // at the angle that turns it horizontal. For example, a diamond with vertices
                // (1,0), (0,1), (−1,0) and (0,−1) has initial area 4; its first edge points at
                // 135°, so −135° gives area 2.
                var angle = -Math.Atan2(next[1] - current[1], next[0] - current[0]);
                var area = RotatedArea(hull, angle);
                if (area < bestArea - 1e-6 * initialArea) { bestArea = area; bestAngle = angle; }
            }

            // 面積の差が 0.1% 以内なら回転しない。
            if (initialArea <= bestArea * 1.001) { bestAngle = 0; }

            // 回転後に縦長なら 90 度足して横長にする。
            var size = RotatedSize(hull, bestAngle);
            // In the diamond example, 4 > 2 × 1.001 keeps −135°, and equal width and height add no
            // 90°.
            if (size[1] > size[0] + 1e-6) { bestAngle += Math.PI / 2; }

            // 値域を -pi から +pi にする
            bestAngle = Math.Atan2(Math.Sin(bestAngle), Math.Cos(bestAngle));

            // Atan2 of sine and cosine maps the angle into (−π, π]: −135° stays −3π/4, while 3π/2
            // becomes −π/2. A value within 1e-9 of zero returns exactly 0.
            return (Math.Abs(bestAngle) < 1e-9) ? 0 : bestAngle;
        }

        // 頂点列を angle だけ回した形状の幅(x)と高さ(y)
        private static double[] RotatedSize(List<double[]> points, double angle)
        {
            // Points are rotated counter-clockwise by angle about the origin, with the same matrix
            // RotateEntity applies, and the axis-aligned width and height of the result are
            // returned.
            var cos = Math.Cos(angle); var sin = Math.Sin(angle);
            var minX = double.MaxValue; var maxX = double.MinValue; var minY = double.MaxValue; var maxY = double.MinValue;
            foreach (var point in points)
            {
                var x = point[0] * cos - point[1] * sin; var y = point[0] * sin + point[1] * cos;
                if (x < minX) minX = x; if (x > maxX) maxX = x;
                if (y < minY) minY = y; if (y > maxY) maxY = y;
            }

            return new[] { maxX - minX, maxY - minY };
        }

        // 頂点列を angle だけ回した形状の外接矩形の面積
        private static double RotatedArea(List<double[]> points, double angle)
        {
            var size = RotatedSize(points, angle);
            return size[0] * size[1];
        }

        // a->b に対する c の位置(正なら左側・負なら右側・同一直線上なら 0)
        private static double Cross(double[] a, double[] b, double[] c)
        {
            // This is the z component of (b − a) × (c − a): for a = (0,0), b = (1,0) and c = (0,1)
            // it is 1, a left turn.
            return (b[0] - a[0]) * (c[1] - a[1]) - (b[1] - a[1]) * (c[0] - a[0]);
        }

        // 凸包(Andrew 単調チェーン法、反時計回り)
        private static List<double[]> ConvexHull(List<double[]> points)
        {
            // Sorting a copy leaves the caller's list order untouched, although the hull shares
            // the same point arrays.
            var sorted = new List<double[]>(points);
            sorted.Sort(ComparePoints);

            var hull = new List<double[]>();
            // The first pass over ascending points builds the lower hull and the second, over the
            // reversed list, builds the upper hull. start keeps the second pass from popping
            // points of the lower hull.
            for (var pass = 0; pass < 2; pass++)
            {
                var start = hull.Count;
                // Points that do not make a strict left turn, collinear ones included, are popped
                // before the new point is added, so the hull has no collinear middle points.
                foreach (var point in sorted)
                {
                    while (hull.Count >= start + 2 && Cross(hull[hull.Count - 2], hull[hull.Count - 1], point) <= 0) hull.RemoveAt(hull.Count - 1);
                    hull.Add(point);
                }
                // Each pass ends on the point where the next pass begins, so that point is removed
                // to avoid listing it twice; the finished hull runs counter-clockwise. With no
                // points there is nothing to remove, and the hull stays empty.
                if (hull.Count > 0) hull.RemoveAt(hull.Count - 1);
                sorted.Reverse();
            }

            return hull;
        }

        // ---------- DXF 回転 ----------
        public static void RotateFile(string path, double angle)
        {
            // Uses the same two-line scan as MirrorFile and passes each entity's code-line
            // positions to RotateEntity; angle is in radians and turns counter-clockwise about the
            // origin.
            var encoding = Encoding.Default;
            var lines = File.ReadAllLines(path, encoding);
            var inEntities = false; var sectionStarted = false;
            string entityType = null;
            var indices = new List<int>();
            for (var index = 0; index + 1 < lines.Length; index += 2)
            {
                int code;
                if (!int.TryParse(lines[index].Trim(), out code)) { index--; continue; }
                var value = lines[index + 1].Trim();
                if (code == 0)
                {
                    if (entityType != null) { RotateEntity(lines, indices, entityType, angle); }
                    entityType = null;
                    indices.Clear();
                    if (value == Strings.wj()) { sectionStarted = true; }
                    else if (value == Strings.wi()) { inEntities = false; }
                    else if (inEntities) { entityType = value; }
                }
                else if (sectionStarted && code == 2) { inEntities = (value == Strings.wg()); sectionStarted = false; }
                else if (entityType != null) { indices.Add(index); }
            }
            if (entityType != null) { RotateEntity(lines, indices, entityType, angle); }

            File.WriteAllLines(path, lines, encoding);
        }

        // 回転: 1 図形分
        private static void RotateEntity(string[] lines, List<int> indices, string type, double angle)
        {
            // degrees converts the radian angle once for the angle groups, which DXF stores in
            // degrees.
            var cos = Math.Cos(angle); var sin = Math.Sin(angle);
            var degrees = angle * 180 / Math.PI;
            for (var position = 0; position < indices.Count; position++)
            {
                var index = indices[position];
                // indices holds only lines that already parsed as integers during the scan, so
                // int.Parse sees the same text again.
                var code = int.Parse(lines[index].Trim());
                // (10,20)/(11,21)/(12,22)/(13,23) の座標組
                if (code >= 10 && code <= 13 && position + 1 < indices.Count && int.Parse(lines[indices[position + 1]].Trim()) == code + 10)
                {
                    // An x code from 10 to 13 turns only together with the next group of this
                    // entity, and only when that group is its y partner (code + 10); position then
                    // skips the partner. An x without such a partner stays unchanged.
                    var yIndex = indices[position + 1];
                    var x = ParseDouble(lines[index + 1].Trim()); var y = ParseDouble(lines[yIndex + 1].Trim());
                    // New values use the Strings.wy() format in invariant culture. A relative
                    // vector stored in these groups, such as an ellipse axis, turns with the same
                    // matrix and so stays relative to its rotated center.
                    lines[index + 1] = (x * cos - y * sin).ToString(Strings.wy(), Invariant);
                    lines[yIndex + 1] = (x * sin + y * cos).ToString(Strings.wy(), Invariant);
                    position++;
                }
                // (50,51) の角度
                else if (code == 50 || code == 51)
                {
                    // Start angles (50) of the listed types turn with the rotation. An end angle
                    // (51) turns only for type Strings.vo(), so other types keep their 51 values.
                    // Results are brought into [0, 360).
                    if (type == Strings.vo() || type == Strings.wz() || type == Strings.xa() || type == Strings.xb())
                    {
                        // 51 を回すのは ARC のみ
                        if (type == Strings.vo() || code != 51)
                        {
                            lines[index + 1] = NormalizeAngle(ParseDouble(lines[index + 1].Trim()) + degrees).ToString(Strings.wy(), Invariant);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Maps any degree value into [0, 360): −90 gives 270 and 450 gives 90. The inner % keeps
        /// the sign of the dividend, hence the second + 360 and %.
        /// </summary>
        private static double NormalizeAngle(double degrees)
        {
            return ((degrees % 360) + 360) % 360;
        }

        // 反転: 1 図形分
        private static void MirrorEntity(string[] lines, List<int> indices, string type)
        {
            // Angle and parameter lines are only located during the scan and rewritten afterwards,
            // because each new value depends on both the start and the end.
            int startAngleIndex = -1, endAngleIndex = -1, startParamIndex = -1, endParamIndex = -1;
            foreach (var index in indices)
            {
                var code = int.Parse(lines[index].Trim());
                var value = lines[index + 1].Trim();
                // Negating X in every point group mirrors across the Y axis, and a relative vector
                // stored there flips the same way.
                if (code == 10 || code == 11 || code == 12 || code == 13)
                {
                    // X 座標の符号を反転
                    lines[index + 1] = (-ParseDouble(value)).ToString(Strings.wy(), Invariant);
                }
                else if (code == 42 && (type == Strings.wp() || type == Strings.xc()))
                {
                    // 42 の符号を反転させる
                    lines[index + 1] = (-ParseDouble(value)).ToString(Strings.wy(), Invariant);
                }
                else if (code == 6)
                {
                    // 線種の所属側を入れ替える
                    var side = GetSide(value);
                    // Line types with side +1 become Strings.wm() and those with −1 become
                    // Strings.xd(); names GetSide does not recognize stay as they are.
                    if (side > 0) { lines[index + 1] = Strings.wm(); }
                    else if (side < 0) { lines[index + 1] = Strings.xd(); }
                }
                else if (code == 50) { startAngleIndex = index; }  // 始点角
                else if (code == 51) { endAngleIndex = index; }  // 終点角
                else if (code == 41) { startParamIndex = index; }  // ELLIPSE の開始パラメータ
                else if (code == 42) { endParamIndex = index; }  // ELLIPSE の終了パラメータ
            }
            // Mirroring reverses direction, so the new start is 180 − old end and the new end is
            // 180 − old start, which keeps the arc counter-clockwise; for example, 0→90 becomes
            // 90→180.
            if (type == Strings.vo() && startAngleIndex >= 0 && endAngleIndex >= 0)
            {
                var startAngle = ParseDouble(lines[startAngleIndex + 1].Trim());
                var endAngle = ParseDouble(lines[endAngleIndex + 1].Trim());
                lines[startAngleIndex + 1] = NormalizeAngle(180 - endAngle).ToString(Strings.wy(), Invariant);
                lines[endAngleIndex + 1] = NormalizeAngle(180 - startAngle).ToString(Strings.wy(), Invariant);
            }
            // For Strings.wr() records, group 42 skips the bulge branch and is kept as the end
            // parameter. The parameters are negated and swapped like arc angles, then brought into
            // [0, 2π): start 0 and end π/2 become 3π/2 and 0.
            if (type == Strings.wr() && startParamIndex >= 0 && endParamIndex >= 0)
            {
                var startParam = ParseDouble(lines[startParamIndex + 1].Trim());
                var endParam = ParseDouble(lines[endParamIndex + 1].Trim());
                const double fullTurn = 2 * Math.PI;
                lines[startParamIndex + 1] = ((-endParam % fullTurn + fullTurn) % fullTurn).ToString(Strings.wy(), Invariant);
                lines[endParamIndex + 1] = ((-startParam % fullTurn + fullTurn) % fullTurn).ToString(Strings.wy(), Invariant);
            }
        }

        // ---------- 読込時の境界枠登録 ----------
        private static double FirstValue(Dictionary<int, List<double>> values, int code)
        {
            // Only the first value of a code is used, and an absent code reads as 0; a circle
            // without a radius therefore registers only its center.
            return values.ContainsKey(code) ? values[code][0] : 0;
        }

        // 図形の種類ごとに境界枠へ登録
        private void ExtendEntity(string type, Dictionary<int, List<double>> values, double unit)
        {
            // Lines register both endpoints, circles their enclosing square and arcs go through
            // ExtendArc, with lengths multiplied by unit and angles left in degrees; record types
            // not listed add nothing.
            if (type == Strings.vl())
            {
                Extend(FirstValue(values, 10) * unit, FirstValue(values, 20) * unit);
                Extend(FirstValue(values, 11) * unit, FirstValue(values, 21) * unit);
            }
            else if (type == Strings.vn())
            {
                var radius = FirstValue(values, 40) * unit;
                Extend(FirstValue(values, 10) * unit - radius, FirstValue(values, 20) * unit - radius);
                Extend(FirstValue(values, 10) * unit + radius, FirstValue(values, 20) * unit + radius);
            }
            else if (type == Strings.vo())
            {
                ExtendArc(FirstValue(values, 10) * unit, FirstValue(values, 20) * unit, FirstValue(values, 40) * unit, FirstValue(values, 50), FirstValue(values, 51));
            }
            else if (type == Strings.wp() || type == Strings.wq() || type == Strings.xc() || type == Strings.wt())
            {
                // For the remaining point-based types, 10/20 values are paired by position up to
                // the shorter list. Bulges and curve shape are not read, so only the stored points
                // widen the box.
                if (values.ContainsKey(10) && values.ContainsKey(20))
                {
                    for (int index = 0; index < Math.Min(values[10].Count, values[20].Count); index++)
                        Extend(values[10][index] * unit, values[20][index] * unit);
                }
            }
        }

        // x 昇順、同じなら y 昇順
        private static int ComparePoints(double[] a, double[] b)
        {
            // Ordering by x, then y, is what the monotone chain in ConvexHull needs; equal points
            // compare as 0.
            var result = a[0].CompareTo(b[0]);
            if (result == 0)
            {
                return a[1].CompareTo(b[1]);
            }
            return result;
        }

        /// <summary>
        /// Values layout by Kind: 'L' {x1, y1, x2, y2}, 'A' {cx, cy, r, start°, end°}, 'C' {cx, cy,
        /// r}; 'P' uses Vertices of {x, y} instead. ToEntities sets Side only for lines, and it
        /// stays 0 for every other kind.
        /// </summary>
        private class DxfEntity
        {
            public char Kind;              // L/A/C/P
            public double[] Values;        // L, A, C の数値
            public List<double[]> Vertices; // P の点列
            public int Side;               // 線種から求めた所属側
        }
    }
}
