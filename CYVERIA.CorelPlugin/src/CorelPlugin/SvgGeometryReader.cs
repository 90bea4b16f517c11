/*
 * Reads an SVG file's bytes once, hashes them with SHA-256, and parses those same bytes as XML
 * with DTDs and external resolution turned off. It then maps the root viewBox onto the requested
 * millimetre size. ReadChildren walks the element tree depth-first, multiplying each element's
 * transform onto its parent's and passing hidden state down. ReadElementGeometry and ParsePathData
 * flatten each shape into point lists using the cubic, quadratic and arc samplers. Each outline
 * becomes a GeometryPath with bounds, signed area and length. Only after every path is collected
 * does ClassifyCompoundPaths compare outlines of the same element to set nesting depth and hole
 * flags.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Xml;
using CYVERIA.Shared;

namespace CYVERIA.CorelPlugin
{
    internal static class SvgGeometryReader
    {
        /// <summary>
        /// Matches signed decimals such as "-.5", "3." and "1e-3" without needing separators, so
        /// "1-2" yields 1 and -2, and "0.5.5" yields 0.5 and .5.
        /// </summary>
        private static readonly Regex NumberRegex = new Regex("[-+]?(?:\\d*\\.\\d+|\\d+\\.?)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);
        /// <summary>
        /// Uses the same number pattern plus single command letters, so path data splits into
        /// commands and operands in one pass: "M10-5L3,4" gives M, 10, -5, L, 3, 4.
        /// </summary>
        private static readonly Regex PathTokenRegex = new Regex("[AaCcHhLlMmQqSsTtVvZz]|[-+]?(?:\\d*\\.\\d+|\\d+\\.?)(?:[eE][-+]?\\d+)?", RegexOptions.Compiled);

        /// <summary>
        /// The hash is lowercase hex over the exact file bytes, so even a whitespace-only edit
        /// changes it; the returned coordinates are millimetres.
        /// </summary>
        public static GeometryDocument Read(string filePath, double widthMm, double heightMm, out string hash)
        {
            byte[] bytes = File.ReadAllBytes(filePath);
            using (SHA256 sha = SHA256.Create())
                hash = ToHex(sha.ComputeHash(bytes));

            // Loading from the bytes already hashed keeps the parsed content identical to the
            // fingerprinted content; a DOCTYPE makes the reader throw instead of expanding
            // entities.
            XmlDocument xml = new XmlDocument { XmlResolver = null };
            XmlReaderSettings settings = new XmlReaderSettings { DtdProcessing = DtdProcessing.Prohibit, XmlResolver = null };
            using (MemoryStream ms = new MemoryStream(bytes, false))
            using (XmlReader reader = XmlReader.Create(ms, settings))
                xml.Load(reader);
            XmlElement root = xml.DocumentElement;
            // The root is matched by local name in any case and any namespace; anything else is
            // rejected with InvalidDataException.
            if (root == null || !string.Equals(root.LocalName, "svg", StringComparison.OrdinalIgnoreCase))
                throw new InvalidDataException("INVALID_SVG");

            // Without a usable viewBox (at least four numbers, positive width and height), user
            // units are taken as millimetres, because the view size equals the requested size and
            // the scale becomes 1.
            double viewX = 0, viewY = 0, viewW = widthMm, viewH = heightMm;
            double[] viewBox = ParseNumbers(root.GetAttribute("viewBox"));
            if (viewBox.Length >= 4 && viewBox[2] > 0 && viewBox[3] > 0)
            {
                viewX = viewBox[0];
                viewY = viewBox[1];
                viewW = viewBox[2];
                viewH = viewBox[3];
            }

            // Moves the viewBox origin to zero, then scales each axis independently: viewBox "10
            // 20 200 100" at 100×50 mm scales by 0.5, so (110,70) maps to (50,25). The Epsilon
            // guard avoids dividing by a zero size.
            MatrixD viewTransform = MatrixD.Multiply(MatrixD.Scale(widthMm / Math.Max(viewW, double.Epsilon), heightMm / Math.Max(viewH, double.Epsilon)), MatrixD.Translate(-viewX, -viewY));
            GeometryDocument document = new GeometryDocument();
            // Counts geometry elements across the whole tree and is passed by ref, so numbering
            // continues through the recursion.
            int pathIndex = 0;
            ReadChildren(root, viewTransform, document, ref pathIndex, false);
            // Runs only after all paths exist, because it compares every outline of an element
            // with its siblings.
            ClassifyCompoundPaths(document.Paths);
            document.Bounds = GeometryMath.Bounds(document.Paths);
            return document;
        }

        /// <summary>
        /// The combined transform maps an element's own coordinates straight to millimetres;
        /// hiddenParent carries an ancestor's hidden state down.
        /// </summary>
        private static void ReadChildren(XmlElement parent, MatrixD inherited, GeometryDocument document, ref int pathIndex, bool hiddenParent)
        {
            foreach (XmlNode node in parent.ChildNodes)
            {
                XmlElement element = node as XmlElement;
                if (element == null) continue;
                string tag = element.LocalName.ToLowerInvariant();
                // Skips the whole subtree of definition-like containers, so shapes inside them are
                // neither emitted nor counted as hidden.
                if (IsNonRenderedContainer(tag)) continue;
                // Hidden state only accumulates, so a visible child of a hidden group is still
                // hidden.
                bool hidden = hiddenParent || IsHidden(element);
                // The parent matrix is applied after the element's own transform, which matches
                // SVG nesting.
                MatrixD combined = MatrixD.Multiply(inherited, ParseTransform(element.GetAttribute("transform")));
                // Text is flagged even when hidden and is never turned into geometry.
                if (tag == "text" || tag == "tspan") document.HasEditableText = true;
                if (hidden && IsGeometryTag(tag)) document.HasHiddenGeometry = true;
                if (!hidden && IsGeometryTag(tag))
                {
                    // The number is taken before geometry is read, so an element that yields no
                    // points still uses up an id.
                    string elementId = "element-" + (++pathIndex).ToString(CultureInfo.InvariantCulture);
                    IList<RawPath> rawPaths = ReadElementGeometry(element, tag);
                    int local = 0;
                    foreach (RawPath raw in rawPaths)
                    {
                        List<GeometryPoint> points = new List<GeometryPoint>();
                        foreach (GeometryPoint p in raw.Points) points.Add(combined.Apply(p));
                        // Duplicates are removed after transforming, so the 0.0001 tolerance is in
                        // millimetres.
                        RemoveConsecutiveDuplicates(points);
                        // An outline whose ends meet within 0.001 mm is closed even without Z, and
                        // the repeated end is dropped: polyline (0,0)(10,0)(10,10)(0,0) becomes a
                        // closed three-point outline.
                        if (points.Count > 1 && GeometryMath.NearlyEqual(points[0], points[points.Count - 1], GeometryMath.Epsilon))
                        {
                            raw.Closed = true;
                            points.RemoveAt(points.Count - 1);
                        }
                        // Empty outlines are skipped, but open single-point paths are kept.
                        if (points.Count == 0) continue;
                        // Ids look like "element-3-path-2": the element number, then the subpath's
                        // order within that element.
                        GeometryPath path = new GeometryPath { Id = elementId + "-path-" + (++local).ToString(CultureInfo.InvariantCulture), ElementId = elementId, FillRule = ReadFillRule(element), Closed = raw.Closed, Points = points };
                        path.Bounds = GeometryMath.Bounds(path.Points);
                        // Open paths get zero area; for closed ones the sign reflects winding
                        // direction in millimetre space, which ClassifyCompoundPaths compares.
                        path.SignedAreaMm2 = path.Closed ? GeometryMath.SignedArea(path.Points) : 0;
                        path.LengthMm = GeometryMath.Length(path.Points, path.Closed);
                        document.Paths.Add(path);
                    }
                }
                if (element.HasChildNodes) ReadChildren(element, combined, document, ref pathIndex, hidden);
            }
        }

        /// <summary>
        /// Works in the element's own units; missing or non-numeric attributes read as 0 through
        /// Parse. Tags not handled here return an empty list.
        /// </summary>
        private static IList<RawPath> ReadElementGeometry(XmlElement element, string tag)
        {
            List<RawPath> list = new List<RawPath>();
            // Path data may produce several subpaths, one per moveto.
            if (tag == "path") return ParsePathData(element.GetAttribute("d"));
            if (tag == "line")
            {
                list.Add(new RawPath(new[] { P(Attr(element, "x1"), Attr(element, "y1")), P(Attr(element, "x2"), Attr(element, "y2")) }, false));
            }
            else if (tag == "polyline" || tag == "polygon")
            {
                list.Add(new RawPath(ParsePointList(element.GetAttribute("points")), tag == "polygon"));
            }
            else if (tag == "rect")
            {
                double x = Attr(element, "x"), y = Attr(element, "y"), w = Attr(element, "width"), h = Attr(element, "height");
                // Corners run (x,y), (x+w,y), (x+w,y+h), (x,y+h) and form a closed outline.
                list.Add(new RawPath(new[] { P(x, y), P(x + w, y), P(x + w, y + h), P(x, y + h) }, true));
            }
            else if (tag == "circle" || tag == "ellipse")
            {
                double cx = Attr(element, "cx"), cy = Attr(element, "cy");
                double rx = tag == "circle" ? Attr(element, "r") : Attr(element, "rx");
                double ry = tag == "circle" ? rx : Attr(element, "ry");
                // Sixty-four points spaced 5.625 degrees apart, starting at (cx+rx, cy), with the
                // ellipse axes aligned to x and y.
                const int segments = 64;
                List<GeometryPoint> points = new List<GeometryPoint>();
                for (int i = 0; i < segments; i++)
                {
                    double a = 2 * Math.PI * i / segments;
                    points.Add(P(cx + Math.Cos(a) * rx, cy + Math.Sin(a) * ry));
                }
                list.Add(new RawPath(points, true));
            }
            return list;
        }

        /// <summary>
        /// Copies the given points into its own list so ParsePathData can append to it. Closed is
        /// settable because ReadChildren also closes outlines whose ends meet.
        /// </summary>
        private sealed class RawPath
        {
            public RawPath(IEnumerable<GeometryPoint> points, bool closed) { Points = new List<GeometryPoint>(points); Closed = closed; }
            public IList<GeometryPoint> Points { get; private set; }
            public bool Closed { get; set; }
        }

        private static IList<RawPath> ParsePathData(string data)
        {
            List<RawPath> paths = new List<RawPath>();
            MatchCollection tokens = PathTokenRegex.Matches(data ?? string.Empty);
            List<string> parts = new List<string>();
            foreach (Match token in tokens) parts.Add(token.Value);
            // current is the pen position, start is where the subpath began (Z returns there), and
            // lastControl is the previous curve's control point that S and T reflect, and lastCubic
            // tells whether that curve was a cubic (S reflects only those) or a quadratic (T).
            int i = 0; char command = '\0'; GeometryPoint current = P(0, 0), start = P(0, 0); GeometryPoint lastControl = null; bool lastCubic = false;
            RawPath active = null;
            while (i < parts.Count)
            {
                // Number tokens that come before any command are skipped. After a command, extra
                // operand groups repeat that command, so "L1 2 3 4" draws two lines.
                if (IsCommand(parts[i])) command = parts[i++][0];
                else if (command == '\0') { i++; continue; }
                bool relative = char.IsLower(command); char c = char.ToUpperInvariant(command);
                // Z closes the subpath and returns the pen to its start, so a drawing command after
                // it starts a new subpath there; resetting command makes any numbers right after Z
                // be skipped until the next letter.
                if (c == 'Z') { if (active != null) { active.Closed = true; current = P(start.X, start.Y); active = null; } command = '\0'; lastControl = null; continue; }
                int count = ParameterCount(c);
                // When too few tokens remain, the command is dropped and the leftover numbers are
                // skipped one by one. A letter in operand position is picked up as the next
                // command.
                if (count == 0 || i + count > parts.Count || IsCommand(parts[i])) { command = '\0'; continue; }
                double[] n = new double[count];
                bool ok = true;
                for (int k = 0; k < count; k++)
                {
                    if (i >= parts.Count || IsCommand(parts[i])) { ok = false; break; }
                    n[k] = Parse(parts[i++]);
                }
                // A command letter found partway through the operands stops all parsing, but the
                // subpaths already built are still returned.
                if (!ok) break;
                if (c == 'M')
                {
                    // A relative m is measured from the current pen, which after Z is the previous
                    // subpath's start.
                    current = Absolute(n[0], n[1], current, relative); start = P(current.X, current.Y);
                    active = new RawPath(new GeometryPoint[0], false); active.Points.Add(P(current.X, current.Y)); paths.Add(active);
                    // Further coordinate pairs after M are treated as line-tos in the same
                    // relative or absolute mode.
                    command = relative ? 'l' : 'L'; lastControl = null;
                    continue;
                }
                // A drawing command with no earlier M, or right after Z, starts a subpath at the
                // current pen, which is (0,0) at first.
                if (active == null) { active = new RawPath(new[] { P(current.X, current.Y) }, false); paths.Add(active); start = P(current.X, current.Y); }
                switch (c)
                {
                    case 'L':
                        current = Absolute(n[0], n[1], current, relative);
                        active.Points.Add(P(current.X, current.Y)); lastControl = null; break;
                    case 'H':
                        current = P(relative ? current.X + n[0] : n[0], current.Y);
                        active.Points.Add(P(current.X, current.Y)); lastControl = null; break;
                    case 'V':
                        current = P(current.X, relative ? current.Y + n[0] : n[0]);
                        active.Points.Add(P(current.X, current.Y)); lastControl = null; break;
                    case 'C':
                        {
                            // All three points of a relative C are offsets from the segment's
                            // start, not from each other.
                            GeometryPoint c1 = Absolute(n[0], n[1], current, relative), c2 = Absolute(n[2], n[3], current, relative), p = Absolute(n[4], n[5], current, relative);
                            SampleCubic(active.Points, current, c1, c2, p); current = p; lastControl = c2; lastCubic = true; break;
                        }
                    case 'S':
                        {
                            // The first control point mirrors the previous control point through
                            // the pen: pen (10,0) with previous control (8,2) gives (12,-2). With
                            // no previous cubic control it coincides with the pen.
                            GeometryPoint c1 = lastControl == null || !lastCubic ? P(current.X, current.Y) : P(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y);
                            GeometryPoint c2 = Absolute(n[0], n[1], current, relative), p = Absolute(n[2], n[3], current, relative);
                            SampleCubic(active.Points, current, c1, c2, p); current = p; lastControl = c2; lastCubic = true; break;
                        }
                    case 'Q':
                        {
                            GeometryPoint q = Absolute(n[0], n[1], current, relative), p = Absolute(n[2], n[3], current, relative);
                            SampleQuadratic(active.Points, current, q, p); current = p; lastControl = q; lastCubic = false; break;
                        }
                    case 'T':
                        {
                            // Mirrors the previous quadratic control point through the pen to
                            // build the implied quadratic control; without one it is the pen.
                            GeometryPoint q = lastControl == null || lastCubic ? P(current.X, current.Y) : P(2 * current.X - lastControl.X, 2 * current.Y - lastControl.Y), p = Absolute(n[0], n[1], current, relative);
                            SampleQuadratic(active.Points, current, q, p); current = p; lastControl = q; lastCubic = false; break;
                        }
                    case 'A':
                        {
                            GeometryPoint end = Absolute(n[5], n[6], current, relative);
                            // Radii are made positive, and any non-zero flag value counts as true;
                            // n[2] is the ellipse's rotation in degrees.
                            SampleArc(active.Points, current, Math.Abs(n[0]), Math.Abs(n[1]), n[2], n[3] != 0, n[4] != 0, end);
                            current = end; lastControl = null; break;
                        }
                }
            }
            return paths;
        }

        /// <summary>
        /// Appends 16 points at t = 1/16 … 1 and leaves out t = 0, because the start point is
        /// already in the output; the last point is exactly p3.
        /// </summary>
        private static void SampleCubic(IList<GeometryPoint> output, GeometryPoint p0, GeometryPoint p1, GeometryPoint p2, GeometryPoint p3)
        {
            const int segments = 16;
            for (int i = 1; i <= segments; i++)
            {
                double t = i / (double)segments, u = 1 - t;
                double x = u * u * u * p0.X + 3 * u * u * t * p1.X + 3 * u * t * t * p2.X + t * t * t * p3.X;
                double y = u * u * u * p0.Y + 3 * u * u * t * p1.Y + 3 * u * t * t * p2.Y + t * t * t * p3.Y;
                output.Add(P(x, y));
            }
        }

        /// <summary>
        /// Appends 12 points, likewise leaving out the start point that is already present.
        /// </summary>
        private static void SampleQuadratic(IList<GeometryPoint> output, GeometryPoint p0, GeometryPoint p1, GeometryPoint p2)
        {
            const int segments = 12;
            for (int i = 1; i <= segments; i++)
            {
                double t = i / (double)segments, u = 1 - t;
                double x = u * u * p0.X + 2 * u * t * p1.X + t * t * p2.X;
                double y = u * u * p0.Y + 2 * u * t * p1.Y + t * t * p2.Y;
                output.Add(P(x, y));
            }
        }

        /// <summary>
        /// Converts the SVG arc from endpoint form to centre form and then samples the angle range.
        /// A zero radius or coinciding endpoints collapse it to a straight step to the end.
        /// </summary>
        private static void SampleArc(IList<GeometryPoint> output, GeometryPoint start, double rx, double ry, double rotationDegrees, bool largeArc, bool sweep, GeometryPoint end)
        {
            if (rx <= double.Epsilon || ry <= double.Epsilon || GeometryMath.NearlyEqual(start, end, double.Epsilon)) { output.Add(end); return; }
            double phi = rotationDegrees * Math.PI / 180.0;
            double cos = Math.Cos(phi), sin = Math.Sin(phi);
            double dx = (start.X - end.X) / 2.0, dy = (start.Y - end.Y) / 2.0;
            // Rotates the half-chord into the ellipse's own axes, so the centre can be solved as
            // if the ellipse were unrotated.
            double x1p = cos * dx + sin * dy, y1p = -sin * dx + cos * dy;
            double lambda = x1p * x1p / (rx * rx) + y1p * y1p / (ry * ry);
            // Radii too small to reach the end are scaled up evenly until they just fit: rx=ry=1
            // from (0,0) to (4,0) gives lambda 4, radii become 2, and the centre lands on the
            // midpoint.
            if (lambda > 1) { double s = Math.Sqrt(lambda); rx *= s; ry *= s; }
            // Of the two possible centres, the sign picks the one that matches the large-arc and
            // sweep flags.
            double sign = largeArc == sweep ? -1 : 1;
            // Clamped at zero because rounding after rescaling can push the value slightly
            // negative.
            double numerator = Math.Max(0, rx * rx * ry * ry - rx * rx * y1p * y1p - ry * ry * x1p * x1p);
            double denominator = Math.Max(double.Epsilon, rx * rx * y1p * y1p + ry * ry * x1p * x1p);
            double coef = sign * Math.Sqrt(numerator / denominator);
            double cxp = coef * (rx * y1p / ry), cyp = coef * (-(ry * x1p) / rx);
            double cx = cos * cxp - sin * cyp + (start.X + end.X) / 2.0;
            double cy = sin * cxp + cos * cyp + (start.Y + end.Y) / 2.0;
            // theta1 is the start angle on the unit circle; deltaTheta is the signed sweep to the
            // end point.
            double theta1 = VectorAngle(1, 0, (x1p - cxp) / rx, (y1p - cyp) / ry);
            double deltaTheta = VectorAngle((x1p - cxp) / rx, (y1p - cyp) / ry, (-x1p - cxp) / rx, (-y1p - cyp) / ry);
            // Forces the sweep's sign to match the sweep flag, adding or removing a full turn.
            if (!sweep && deltaTheta > 0) deltaTheta -= 2 * Math.PI;
            if (sweep && deltaTheta < 0) deltaTheta += 2 * Math.PI;
            // Uses one segment per 11.25 degrees of sweep, with at least 8: a half turn gives 16
            // segments.
            int segments = Math.Max(8, (int)Math.Ceiling(Math.Abs(deltaTheta) / (Math.PI / 16)));
            for (int i = 1; i <= segments; i++)
            {
                double th = theta1 + deltaTheta * i / segments;
                double x = cx + cos * rx * Math.Cos(th) - sin * ry * Math.Sin(th);
                double y = cy + sin * rx * Math.Cos(th) + cos * ry * Math.Sin(th);
                output.Add(P(x, y));
            }
        }

        /// <summary>
        /// Returns the signed angle from u to v in the range [-π, π], taking the sign from the
        /// cross product; clamping keeps Acos within its domain despite rounding.
        /// </summary>
        private static double VectorAngle(double ux, double uy, double vx, double vy)
        {
            double dot = ux * vx + uy * vy, len = Math.Sqrt((ux * ux + uy * uy) * (vx * vx + vy * vy));
            double angle = Math.Acos(Math.Max(-1, Math.Min(1, dot / Math.Max(double.Epsilon, len))));
            return ux * vy - uy * vx < 0 ? -angle : angle;
        }

        /// <summary>
        /// Only closed outlines with three or more points take part, and only within one element,
        /// so outlines from different elements never nest.
        /// </summary>
        private static void ClassifyCompoundPaths(IList<GeometryPath> paths)
        {
            foreach (IGrouping<string, GeometryPath> group in paths.Where(p => p.Closed && p.Points.Count >= 3).GroupBy(p => p.ElementId))
            {
                List<GeometryPath> elementPaths = group.ToList();
                foreach (GeometryPath path in elementPaths)
                {
                    GeometryPath parent = null; int depth = 0;
                    foreach (GeometryPath other in elementPaths)
                    {
                        // Containment is tested cheaply by bounds first, then by whether this
                        // outline's first point lies inside the other.
                        if (other == path || !GeometryMath.BoundsContains(other.Bounds, path.Bounds, GeometryMath.Epsilon) || !GeometryMath.PointInPolygon(path.Points[0], other.Points)) continue;
                        depth++;
                        // The immediate parent is the smallest containing outline by absolute
                        // area; depth counts all containers.
                        if (parent == null || Math.Abs(other.SignedAreaMm2) < Math.Abs(parent.SignedAreaMm2)) parent = other;
                    }
                    path.ContainmentDepth = depth;
                    // With evenodd, odd depth means hole: a ring inside a square has depth 1
                    // (hole), and an island inside it has depth 2 (filled). With nonzero, an
                    // outline is a hole when it winds opposite to its parent; outermost outlines
                    // never are.
                    path.IsHole = string.Equals(path.FillRule, "evenodd", StringComparison.OrdinalIgnoreCase) ? depth % 2 == 1 : (parent != null && Math.Sign(path.SignedAreaMm2) != Math.Sign(parent.SignedAreaMm2));
                }
            }
        }

        /// <summary>
        /// The fill-rule attribute takes precedence over inline style, and only the element's own
        /// value is read. Anything but "evenodd", ignoring case and spaces, becomes "nonzero".
        /// </summary>
        private static string ReadFillRule(XmlElement element)
        {
            string value = element.GetAttribute("fill-rule");
            if (string.IsNullOrWhiteSpace(value))
            {
                Match match = Regex.Match(element.GetAttribute("style") ?? string.Empty, "fill-rule\\s*:\\s*([^;]+)", RegexOptions.IgnoreCase);
                if (match.Success) value = match.Groups[1].Value;
            }
            return string.Equals(value.Trim(), "evenodd", StringComparison.OrdinalIgnoreCase) ? "evenodd" : "nonzero";
        }

        /// <summary>
        /// Checks attributes and inline style; visibility hidden is treated the same as display
        /// none.
        /// </summary>
        private static bool IsHidden(XmlElement element)
        {
            string display = element.GetAttribute("display");
            string visibility = element.GetAttribute("visibility");
            string style = element.GetAttribute("style") ?? string.Empty;
            return string.Equals(display, "none", StringComparison.OrdinalIgnoreCase) ||
                string.Equals(visibility, "hidden", StringComparison.OrdinalIgnoreCase) ||
                Regex.IsMatch(style, "(?:display\\s*:\\s*none|visibility\\s*:\\s*hidden)", RegexOptions.IgnoreCase);
        }

        private static bool IsGeometryTag(string tag)
        {
            return tag == "path" || tag == "line" || tag == "polyline" || tag == "polygon" || tag == "rect" || tag == "circle" || tag == "ellipse";
        }

        /// <summary>
        /// Compares against the lowercased tag, which is why clipPath appears as "clippath".
        /// </summary>
        private static bool IsNonRenderedContainer(string tag)
        {
            return tag == "defs" || tag == "clippath" || tag == "mask" || tag == "pattern" || tag == "marker" || tag == "symbol";
        }

        /// <summary>
        /// An affine matrix in which Apply maps (x,y) to (A·x + C·y + E, B·x + D·y + F).
        /// </summary>
        private struct MatrixD
        {
            public double A, B, C, D, E, F;
            public MatrixD(double a, double b, double c, double d, double e, double f) { A = a; B = b; C = c; D = d; E = e; F = f; }
            public static MatrixD Identity { get { return new MatrixD(1, 0, 0, 1, 0, 0); } }
            public static MatrixD Translate(double x, double y) { return new MatrixD(1, 0, 0, 1, x, y); }
            public static MatrixD Scale(double x, double y) { return new MatrixD(x, 0, 0, y, 0, 0); }
            /// <summary>
            /// Positive angles turn +x toward +y, which appears clockwise in SVG's y-down space.
            /// </summary>
            public static MatrixD Rotate(double degrees)
            {
                double r = degrees * Math.PI / 180.0, cos = Math.Cos(r), sin = Math.Sin(r);
                return new MatrixD(cos, sin, -sin, cos, 0, 0);
            }
            public GeometryPoint Apply(GeometryPoint p) { return new GeometryPoint(A * p.X + C * p.Y + E, B * p.X + D * p.Y + F); }
            /// <summary>
            /// The result applies right first, then left.
            /// </summary>
            public static MatrixD Multiply(MatrixD left, MatrixD right)
            {
                return new MatrixD(left.A * right.A + left.C * right.B, left.B * right.A + left.D * right.B,
                    left.A * right.C + left.C * right.D, left.B * right.C + left.D * right.D,
                    left.A * right.E + left.C * right.F + left.E, left.B * right.E + left.D * right.F + left.F);
            }
        }

        /// <summary>
        /// Functions are multiplied left to right, so the rightmost acts on points first:
        /// "translate(10,0) scale(2)" maps (1,0) to (12,0). Unknown functions or too few numbers
        /// add the identity.
        /// </summary>
        private static MatrixD ParseTransform(string value)
        {
            MatrixD result = MatrixD.Identity;
            foreach (Match match in Regex.Matches(value ?? string.Empty, "([A-Za-z]+)\\s*\\(([^)]*)\\)"))
            {
                string fn = match.Groups[1].Value.ToLowerInvariant();
                double[] p = ParseNumbers(match.Groups[2].Value);
                MatrixD m = MatrixD.Identity;
                if (fn == "matrix" && p.Length >= 6) m = new MatrixD(p[0], p[1], p[2], p[3], p[4], p[5]);
                else if (fn == "translate" && p.Length >= 1) m = MatrixD.Translate(p[0], p.Length > 1 ? p[1] : 0);
                else if (fn == "scale" && p.Length >= 1) m = MatrixD.Scale(p[0], p.Length > 1 ? p[1] : p[0]);
                else if (fn == "rotate" && p.Length >= 1) { m = MatrixD.Rotate(p[0]); if (p.Length >= 3) m = MatrixD.Multiply(MatrixD.Translate(p[1], p[2]), MatrixD.Multiply(m, MatrixD.Translate(-p[1], -p[2]))); }
                else if (fn == "skewx" && p.Length >= 1) m = new MatrixD(1, 0, Math.Tan(p[0] * Math.PI / 180.0), 1, 0, 0);
                else if (fn == "skewy" && p.Length >= 1) m = new MatrixD(1, Math.Tan(p[0] * Math.PI / 180.0), 0, 1, 0, 0);
                result = MatrixD.Multiply(result, m);
            }
            return result;
        }

        /// <summary>
        /// An odd trailing number has no partner and is dropped.
        /// </summary>
        private static IList<GeometryPoint> ParsePointList(string value)
        {
            double[] n = ParseNumbers(value); List<GeometryPoint> points = new List<GeometryPoint>();
            for (int i = 0; i + 1 < n.Length; i += 2) points.Add(P(n[i], n[i + 1]));
            return points;
        }

        private static double[] ParseNumbers(string value)
        {
            List<double> values = new List<double>();
            foreach (Match match in NumberRegex.Matches(value ?? string.Empty)) values.Add(Parse(match.Value));
            return values.ToArray();
        }

        /// <summary>
        /// Gives the operand count per uppercase command; 0 marks a letter that is not a drawing
        /// command.
        /// </summary>
        private static int ParameterCount(char command)
        {
            switch (command)
            {
                case 'L': case 'M': case 'T': return 2;
                case 'H': case 'V': return 1;
                case 'Q': case 'S': return 4;
                case 'C': return 6;
                case 'A': return 7;
                default: return 0;
            }
        }

        /// <summary>
        /// PathTokenRegex produces only command letters or numbers, and a number is never a single
        /// letter.
        /// </summary>
        private static bool IsCommand(string token) { return token.Length == 1 && char.IsLetter(token[0]); }
        private static double Attr(XmlElement element, string name) { return Parse(element.GetAttribute(name)); }
        /// <summary>
        /// Parsing uses the invariant culture; empty or non-numeric text, including values with
        /// units such as "10mm", becomes 0.
        /// </summary>
        private static double Parse(string value) { double result; return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out result) ? result : 0; }
        private static GeometryPoint Absolute(double x, double y, GeometryPoint current, bool relative) { return relative ? P(current.X + x, current.Y + y) : P(x, y); }
        private static GeometryPoint P(double x, double y) { return new GeometryPoint(x, y); }

        /// <summary>
        /// Walks backward so that removals never shift indices still to be visited; the first point
        /// of each run is kept.
        /// </summary>
        private static void RemoveConsecutiveDuplicates(IList<GeometryPoint> points)
        {
            for (int i = points.Count - 1; i > 0; i--)
                if (GeometryMath.NearlyEqual(points[i], points[i - 1], 0.0001)) points.RemoveAt(i);
        }

        /// <summary>
        /// Writes two lowercase hex digits per byte.
        /// </summary>
        private static string ToHex(byte[] bytes)
        {
            StringBuilder sb = new StringBuilder(bytes.Length * 2);
            foreach (byte b in bytes) sb.Append(b.ToString("x2", CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
