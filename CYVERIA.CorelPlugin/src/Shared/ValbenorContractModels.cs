/*
 * Describes exported artwork in millimetres without tying it to one host. A document holds shapes,
 * a shape holds paths, a path holds subpaths, and each subpath is a list of segments between
 * nodes. A second, flatter form stores each path as a plain point list with the same per-object
 * flags, and two small records describe the host application and its document. Constructors create
 * every collection and bounds object up front, and set fill rule "nonzero" and Visible true, so a
 * new object can be filled without null checks. Nothing keeps any Bounds in step with the geometry
 * under it.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.Shared
{
    public sealed class ValbenorDocument
    {
        public ValbenorDocument()
        {
            Bounds = new ValbenorBounds();
            Shapes = new List<ValbenorShape>();
            // With ordinal comparison, metadata keys are case-sensitive and do not depend on the
            // current culture, so "Id" and "id" are different keys.
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string SourceHost { get; set; }
        public string SourceDocumentId { get; set; }
        public ValbenorBounds Bounds { get; set; }
        public IList<ValbenorShape> Shapes { get; set; }
        public IDictionary<string, string> Metadata { get; set; }
    }

    public sealed class ValbenorShape
    {
        public ValbenorShape()
        {
            // Shapes start visible and unlocked, and all other flags start false.
            Visible = true;
            Bounds = new ValbenorBounds();
            Paths = new List<ValbenorPath>();
            Metadata = new Dictionary<string, string>(StringComparer.Ordinal);
        }

        public string SourceObjectId { get; set; }
        public string ObjectType { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public bool EditableText { get; set; }
        public bool ClippingPath { get; set; }
        public bool HasLiveAppearance { get; set; }
        public ValbenorBounds Bounds { get; set; }
        public IList<ValbenorPath> Paths { get; set; }
        public IDictionary<string, string> Metadata { get; set; }
    }

    public sealed class ValbenorPath
    {
        public ValbenorPath()
        {
            // The fill rule is a free string. It defaults to "nonzero" and is never checked
            // against a set of allowed values.
            FillRule = "nonzero";
            SubPaths = new List<ValbenorSubPath>();
        }

        public string Id { get; set; }
        public string FillRule { get; set; }
        public IList<ValbenorSubPath> SubPaths { get; set; }
    }

    public sealed class ValbenorSubPath
    {
        public ValbenorSubPath()
        {
            Segments = new List<ValbenorSegment>();
        }

        public bool Closed { get; set; }
        /// <summary>
        /// Winding and IsHole are stored separately. Nothing here works out either one from the
        /// other or from the order of the segments.
        /// </summary>
        public int Winding { get; set; }
        public bool IsHole { get; set; }
        public IList<ValbenorSegment> Segments { get; set; }
    }

    public sealed class ValbenorSegment
    {
        /// <summary>
        /// Kind is an unchecked string, and all four nodes start null. Readers must handle segments
        /// whose control points were never set.
        /// </summary>
        public string Kind { get; set; }
        public ValbenorNode Start { get; set; }
        public ValbenorNode Control1 { get; set; }
        public ValbenorNode Control2 { get; set; }
        public ValbenorNode End { get; set; }
    }

    public sealed class ValbenorNode
    {
        public ValbenorNode()
        {
        }

        /// <summary>
        /// Both values are in millimetres. The parameterless constructor leaves both at 0.
        /// </summary>
        public ValbenorNode(double xMm, double yMm)
        {
            XMm = xMm;
            YMm = yMm;
        }

        public double XMm { get; set; }
        public double YMm { get; set; }
    }

    public sealed class ValbenorBounds
    {
        public double MinXMm { get; set; }
        public double MinYMm { get; set; }
        public double MaxXMm { get; set; }
        public double MaxYMm { get; set; }

        /// <summary>
        /// Clamped at zero, so inverted bounds report width 0 instead of a negative number. For
        /// example, MinX 10 and MaxX 4 give 0, while MinX 4 and MaxX 10 give 6.
        /// </summary>
        public double WidthMm
        {
            get { return Math.Max(0.0, MaxXMm - MinXMm); }
        }

        /// <summary>
        /// Same clamp as WidthMm, applied to the Y range.
        /// </summary>
        public double HeightMm
        {
            get { return Math.Max(0.0, MaxYMm - MinYMm); }
        }
    }

    public sealed class HostGeometrySnapshot
    {
        public HostGeometrySnapshot()
        {
            // Points carry no unit of their own, so this string is the only record of the unit
            // their X and Y use.
            Unit = "mm";
            Paths = new List<HostPathSnapshot>();
        }

        public string Host { get; set; }
        public string DocumentId { get; set; }
        public string Unit { get; set; }
        public IList<HostPathSnapshot> Paths { get; set; }
    }

    /// <summary>
    /// A flat version of a shape's path: one point list plus the shape-level flags, with no
    /// segments or control points.
    /// </summary>
    public sealed class HostPathSnapshot
    {
        public HostPathSnapshot()
        {
            Visible = true;
            FillRule = "nonzero";
            Points = new List<HostPointSnapshot>();
        }

        public string Id { get; set; }
        public string SourceObjectId { get; set; }
        public string ObjectType { get; set; }
        public string FillRule { get; set; }
        public bool Closed { get; set; }
        public bool IsHole { get; set; }
        public bool Visible { get; set; }
        public bool Locked { get; set; }
        public bool EditableText { get; set; }
        public bool ClippingPath { get; set; }
        public bool HasLiveAppearance { get; set; }
        public IList<HostPointSnapshot> Points { get; set; }
    }

    public sealed class HostPointSnapshot
    {
        public HostPointSnapshot()
        {
        }

        public HostPointSnapshot(double x, double y)
        {
            X = x;
            Y = y;
        }

        public double X { get; set; }
        public double Y { get; set; }
    }

    public sealed class HostApplicationInfo
    {
        public string Host { get; set; }
        public string HostVersion { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
    }

    public sealed class HostDocumentInfo
    {
        public string Id { get; set; }
        public string Name { get; set; }
        public string NativeUnit { get; set; }
    }
}
