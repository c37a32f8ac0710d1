/*
 * Holds one sheet for the report: title, revision and reviewer for its header, the frame size, the
 * outlines drawn into the SVG and the numbered dimensions built from its segments.
 */
using System.Collections.Generic;

namespace Licensing
{
    /// <summary>
    /// 单张图纸的数据及其尺寸标注。
    /// </summary>
    internal class Sheet
    {
        public string Title;

        public int Revision;

        public string Reviewer;

        /// <summary>图幅宽度。</summary>
        public double Width;

        /// <summary>图幅高度。</summary>
        public double Height;

        /// <summary>要绘制的轮廓，每个轮廓是一串点，点的前两个分量为 x、y。</summary>
        public List<List<double[]>> Outlines;

        /// <summary>图中的直线段及其尺寸。</summary>
        public List<Dimension> Dimensions;

        /// <summary>报告中是否附加提示。</summary>
        public bool HasNotes;
    }
}
