/*
 * The data that the DXF exporter's Add methods read: points, one record of entity values, layers,
 * the dimension style and the AutoCAD versions the exporter writes.
 */
using System.Collections;

namespace DXF
{
    public enum AutoCADVersion
    {
        Version13,
        Version14
    }

    public class DXFPoint
    {
        public float X;
        public float Y;
        public float Z;

        public DXFPoint()
        {
        }

        public DXFPoint(float x, float y, float z)
        {
            X = x;
            Y = y;
            Z = z;
        }
    }

    /// <summary>
    /// One record handed to the exporter's Add methods; each method reads the fields it needs.
    /// </summary>
    public class DXFData
    {
        public DXFPoint point, point1, point2, point3, scale;
        public string text;
        public float height, rotation, radius, startAngle, endAngle, thickness;
        public int color, count, style;
        /// <summary>A list of point lists (ArrayList of DXFPoint).</summary>
        public ArrayList points;
        public object styleObject;

        public DXFData()
        {
            Clear();
        }

        /// <summary>Resets every field to its default; points becomes a new empty list.</summary>
        public void Clear()
        {
            point = new DXFPoint();
            point1 = new DXFPoint();
            point2 = new DXFPoint();
            point3 = new DXFPoint();
            scale = new DXFPoint();
            text = null;
            height = rotation = radius = startAngle = endAngle = thickness = 0f;
            color = count = style = 0;
            points = new ArrayList();
            styleObject = null;
        }
    }

    public class DXFLayer
    {
        public string Name;

        public DXFLayer(string name)
        {
            Name = name;
        }
    }

    public enum DimensionArrowType
    {
        None,
        Dot,
        Small2,
        Closed,
        OpenBlanked,
        SmallBlanked,
        Architecloc
    }

    public class DimensionStyle
    {
        public DimensionArrowType arrow1 = DimensionArrowType.Closed;
        public DimensionArrowType arrow2 = DimensionArrowType.Closed;
        public float arrowSize = 2.5f;
        /// <summary>How far the extension lines reach past the dimension line.</summary>
        public float extLineExt = 1.25f;
        /// <summary>The gap between a measured point and its extension line.</summary>
        public float extLineOffset = 0.625f;
        /// <summary>The gap between the dimension line and its text.</summary>
        public float textOffset = 0.625f;
        public float textHeight = 2.5f;
    }
}
