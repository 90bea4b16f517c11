/*
 * Plain records for the geometry that SvgGeometryReader builds from an exported SVG and the
 * preflight reads: points, bounds, flattened paths and the document that holds them. Coordinates
 * are millimetres, with y pointing down as in the SVG.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.CorelPlugin
{
    public sealed class GeometryPoint
    {
        public GeometryPoint(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; private set; }
        public double Y { get; private set; }
    }

    public sealed class GeometryBounds
    {
        public double MinX { get; set; }
        public double MinY { get; set; }
        public double MaxX { get; set; }
        public double MaxY { get; set; }
        public double Width { get { return Math.Max(0.0, MaxX - MinX); } }
        public double Height { get { return Math.Max(0.0, MaxY - MinY); } }
    }

    public sealed class GeometryPath
    {
        public string Id { get; set; }
        public string ElementId { get; set; }
        public string FillRule { get; set; }
        public bool Closed { get; set; }
        public IList<GeometryPoint> Points { get; set; }
        public GeometryBounds Bounds { get; set; }
        public double SignedAreaMm2 { get; set; }
        public double LengthMm { get; set; }
        public int ContainmentDepth { get; set; }
        public bool IsHole { get; set; }
    }

    public sealed class GeometryDocument
    {
        public GeometryDocument()
        {
            Paths = new List<GeometryPath>();
        }

        public IList<GeometryPath> Paths { get; private set; }
        public GeometryBounds Bounds { get; set; }
        public bool HasEditableText { get; set; }
        public bool HasHiddenGeometry { get; set; }
    }
}
