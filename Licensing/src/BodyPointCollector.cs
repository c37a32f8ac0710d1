/*
 * Collects a body's vertex positions and the centres of its circular edges, then re-expresses each
 * one in millimetres, relative to Origin and in the frame given by Transform. Body, Origin and
 * Transform must be set before the first GetPoints call, which computes and stores the list. Every
 * later call returns that same stored list. PartRecord is a separate data holder with no
 * behaviour.
 */
using System;
using System.Collections.Generic;
using SolidWorks.Interop.sldworks;

namespace Licensing
{
    internal class BodyPointCollector
    {
        public ModelDoc2 Model;
        public Body2 Body;
        public string Units;
        public int Decimals;
        public string FilePath;
        public Face2 Face;
        public double Tolerance;
        public string Configuration;
        public string Title;
        public double[] Origin;
        /// <summary>
        /// Output component i is the dot product of the offset from Origin with column i of this
        /// matrix.
        /// </summary>
        public double[,] Transform;
        public double[] Axis;
        private List<double[]> points;
        public bool IsCentered;
        public bool IncludeCircles;

        public List<double[]> GetPoints()
        {
      // Returns the stored list, so changes made to Origin or Transform after the first call have
      // no effect.
      if (this.points != null)
        return this.points;
      this.points = new List<double[]>();
      // Vertices and circle centres are gathered here first, so they all pass through the single
      // conversion loop below.
      List<double[]> rawPoints = new List<double[]>();
      object[] vertices = this.Body.GetVertices() as object[];
      if (vertices != null)
      {
        foreach (object obj in vertices)
          rawPoints.Add((double[]) ((IVertex) obj).GetPoint());
      }
      object[] edges = this.Body.GetEdges() as object[];
      if (edges != null)
      {
        foreach (object obj in edges)
        {
          Curve curve = (Curve) ((IEdge) obj).GetCurve();
          // Only circular edges add a point, and the first three CircleParams values are used as
          // its centre.
          if (curve.IsCircle())
          {
            double[] circleParams = (double[]) curve.CircleParams;
            rawPoints.Add(new double[3]
            {
              circleParams[0],
              circleParams[1],
              circleParams[2]
            });
          }
        }
      }
      foreach (double[] rawPoint in rawPoints)
      {
        double dx = rawPoint[0] - this.Origin[0];
        double dy = rawPoint[1] - this.Origin[1];
        double dz = rawPoint[2] - this.Origin[2];
        double[] converted = new double[3];
        for (int index = 0; index < 3; ++index)
          converted[index] = (dx * this.Transform[0, index] + dy * this.Transform[1, index] + dz * this.Transform[2, index]) * 1000.0;
        this.points.Add(converted);
      }
      return this.points;
        }
    }

    internal class PartRecord
    {
        public int Index;
        public string Label;
        public int Revision;
        public string Description;
        public double Width;
        public double Height;
        public string Material;
        public string Notes;
        public string Comment;
    }
}
