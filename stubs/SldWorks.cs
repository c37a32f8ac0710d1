/*
 * Plain stand-in for the CAD system's interop types (the host program that loads the add-in is not
 * rebuilt). Only the members that the add-in calls exist; Body, Vertex, Edge and CurveData hold the
 * data they are given, so a body can be built by hand in the example and the tests.
 */
namespace SolidWorks.Interop.sldworks
{
    public interface ModelDoc2 { }

    public interface Face2 { }

    public interface Body2
    {
        object GetVertices();
        object GetEdges();
    }

    public interface IVertex
    {
        object GetPoint();
    }

    public interface IEdge
    {
        object GetCurve();
    }

    public interface Curve
    {
        bool IsCircle();
        object CircleParams { get; }
    }

    public class Body : Body2
    {
        private readonly object[] vertices;
        private readonly object[] edges;

        public Body(IVertex[] vertices, IEdge[] edges)
        {
            this.vertices = vertices;
            this.edges = edges;
        }

        public object GetVertices() { return vertices; }

        public object GetEdges() { return edges; }
    }

    public class Vertex : IVertex
    {
        private readonly double[] point;

        /// <summary>Position in metres, as the host gives it.</summary>
        public Vertex(double x, double y, double z) { point = new[] { x, y, z }; }

        public object GetPoint() { return point; }
    }

    public class Edge : IEdge
    {
        private readonly Curve curve;

        public Edge(Curve curve) { this.curve = curve; }

        public object GetCurve() { return curve; }
    }

    public class CurveData : Curve
    {
        private readonly double[] circleParams;

        /// <summary>A straight curve when circleParams is null; otherwise a circle whose
        /// parameters start with its centre (x, y, z), followed by the axis and the radius.</summary>
        public CurveData(double[] circleParams) { this.circleParams = circleParams; }

        public bool IsCircle() { return circleParams != null; }

        public object CircleParams { get { return circleParams; } }
    }
}
