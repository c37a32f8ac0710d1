namespace Licensing
{
    /// <summary>
    /// 轮廓上的单条直线段及其到图幅边缘的距离。
    /// </summary>
    internal class Dimension
    {
        /// <summary>线段起点 X。</summary>
        public double X1;

        /// <summary>线段起点 Y。</summary>
        public double Y1;

        /// <summary>线段终点 X。</summary>
        public double X2;

        /// <summary>线段终点 Y。</summary>
        public double Y2;

        /// <summary>线段长度。</summary>
        public double Length;

        /// <summary>线段方向分类：水平、竖直或其他。</summary>
        public string Orientation;

        /// <summary>按长度匹配到的数值，未匹配时为 NaN。</summary>
        public double Value = double.NaN;

        /// <summary>到起始边的距离（水平线为 Y，竖直线为 X）。</summary>
        public double Position;

        /// <summary>到对侧边的距离。</summary>
        public double Offset;

        /// <summary>布局中该线段的标志。</summary>
        public bool IsSolid;

        /// <summary>排序后的序号，从 1 开始连续编号。</summary>
        public int Number;
    }
}
