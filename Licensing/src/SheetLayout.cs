/*
 * A flat pattern read for the report: side segments {x1, y1, x2, y2} with their flags, outline
 * loops of {x, y} points, and the size of the loops' box.
 */
using System.Collections.Generic;

namespace Licensing
{
    internal class SheetLayout
    {
        public List<double[]> Segments = new List<double[]>();
        public List<bool> Flags = new List<bool>();
        public List<List<double[]>> Loops = new List<List<double[]>>();
        public double Width;
        public double Height;
    }
}
