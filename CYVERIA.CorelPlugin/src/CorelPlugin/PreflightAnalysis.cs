/*
 * Runs preflight checks over a selection's geometry and records each finding as a PreflightIssue
 * in a shared PreflightContext. PreflightCommon.Analyze covers selection-level checks and per-path
 * validity. PreflightBox.Analyze adds box-mode checks on single paths, then on pairs of closed
 * paths found through CandidatePairs' spatial grid. Pair tests reuse the common helpers for
 * duplicates and segment crossings. Every issue passes through PreflightContext.Add, which numbers
 * it and copies its references.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    internal sealed class PreflightContext
    {
        private int _issueSequence;
        public GeometryDocument Geometry { get; private set; }
        public SelectionSnapshot Selection { get; private set; }
        public ProjectMode Mode { get; private set; }
        public ManufacturingRules Rules { get; private set; }
        public IList<PreflightIssue> Issues { get; private set; }

        public PreflightContext(GeometryDocument geometry, SelectionSnapshot selection, ProjectMode mode, ManufacturingRules rules)
        {
            Geometry = geometry; Selection = selection; Mode = mode; Rules = rules; Issues = new List<PreflightIssue>();
        }

        /// <summary>
        /// Ids join the lower-cased code with one counter shared by all codes: an EMPTY_SELECTION
        /// added first becomes empty_selection-1, and a DEGENERATE added next becomes degenerate-2.
        /// Refs are deduplicated, null lists become empty, and CanAutoFix is always false.
        /// </summary>
        public PreflightIssue Add(string code, IssueSeverity severity, string messageKey, bool canIgnore, IEnumerable<string> refs, IEnumerable<GeometryPoint> locations, params object[] values)
        {
            var issue = new PreflightIssue
            {
                Id = code.ToLowerInvariant() + "-" + (++_issueSequence).ToString(CultureInfo.InvariantCulture),
                Code = code,
                Mode = Mode,
                Severity = severity,
                MessageKey = messageKey,
                CanIgnore = canIgnore,
                CanAutoFix = false,
                GeometryRefs = refs == null ? new List<string>() : refs.Distinct().ToList(),
                Locations = locations == null ? new List<GeometryPoint>() : locations.ToList(),
                MessageValues = values ?? new object[0]
            };
            Issues.Add(issue);
            return issue;
        }

        /// <summary>
        /// True when an issue with this code already names both paths' ids, in either order.
        /// </summary>
        public bool HasPairIssue(string code, GeometryPath a, GeometryPath b)
        {
            return Issues.Any(issue => issue.Code == code && issue.GeometryRefs.Contains(a.Id) && issue.GeometryRefs.Contains(b.Id));
        }
    }

    internal static class PreflightCommon
    {
        public static void Analyze(PreflightContext context)
        {
            var selection = context.Selection;
            var geometry = context.Geometry;
            // An empty selection reports only this issue. Otherwise all remaining checks run and
            // their issues can stack.
            if (selection == null || !selection.HasSelection)
            {
                context.Add("EMPTY_SELECTION", IssueSeverity.Error, "issue.EMPTY_SELECTION", false, null, null);
                return;
            }
            // NaN needs its own test because every comparison with NaN is false, so NaN would pass
            // the size checks.
            if (selection.WidthMm <= 0 || selection.HeightMm <= 0 || double.IsNaN(selection.WidthMm) || double.IsNaN(selection.HeightMm))
            {
                context.Add("INVALID_DIMENSIONS", IssueSeverity.Error, "issue.INVALID_DIMENSIONS", false, null, null);
            }
            if (selection.WidthMm > context.Rules.MaximumDimensionMm || selection.HeightMm > context.Rules.MaximumDimensionMm)
            {
                context.Add("ABSURD_SCALE", IssueSeverity.Error, "issue.ABSURD_SCALE", false, null, null);
            }
            if (geometry.Paths.Count == 0)
            {
                context.Add("NO_GEOMETRY", IssueSeverity.Error, "issue.NO_GEOMETRY", false, null, null);
            }
            if (selection.HasEditableText || geometry.HasEditableText)
            {
                context.Add("TEXT_EDITABLE", IssueSeverity.Warning, "issue.TEXT_EDITABLE", true, null, null);
            }
            if (selection.HasHiddenObjects || geometry.HasHiddenGeometry)
            {
                context.Add("HIDDEN_GEOMETRY", IssueSeverity.Warning, "issue.HIDDEN_GEOMETRY", true, null, null);
            }
            foreach (var path in geometry.Paths)
            {
                bool allPointsFinite = path.Points.All(point => !double.IsNaN(point.X) && !double.IsInfinity(point.X) && !double.IsNaN(point.Y) && !double.IsInfinity(point.Y));
                // A closed outline needs three points to enclose area and an open one needs two to
                // make a segment. A length at or below epsilon also counts as degenerate. The
                // location is the first point, or none for an empty path.
                int minimumPoints = path.Closed ? 3 : 2;
                if (!allPointsFinite || path.Points.Count < minimumPoints || path.LengthMm <= context.Rules.GeometryEpsilonMm)
                {
                    context.Add("DEGENERATE", IssueSeverity.Error, "issue.DEGENERATE", false, new[] { path.Id }, path.Points.Take(1));
                }
            }
        }

        public static bool AreDuplicates(GeometryPath a, GeometryPath b, double epsilon)
        {
            if (a.Closed != b.Closed || a.Points.Count != b.Points.Count || !GeometryMath.BoundsOverlap(a.Bounds, b.Bounds, epsilon)) return false;
            if (!a.Closed) return SameSequence(a.Points, b.Points, epsilon, false) || SameSequence(a.Points, b.Points, epsilon, true);
            // Closed paths may start anywhere, so each b point matching a[0] is tried as an
            // offset, walking b forwards and backwards. For a = P0..P3 and b = P2,P3,P0,P1, offset
            // 2 matches forwards.
            for (int offset = 0; offset < b.Points.Count; offset++)
            {
                if (!GeometryMath.NearlyEqual(a.Points[0], b.Points[offset], epsilon)) continue;
                bool same = true, reversed = true;
                for (int i = 0; i < a.Points.Count; i++)
                {
                    if (!GeometryMath.NearlyEqual(a.Points[i], b.Points[(offset + i) % b.Points.Count], epsilon)) same = false;
                    // C# % keeps the sign of the dividend, so offset 0 at i = 1 gives -1, which is
                    // shifted to Count - 1.
                    int reverseIndex = (offset - i) % b.Points.Count; if (reverseIndex < 0) reverseIndex += b.Points.Count;
                    if (!GeometryMath.NearlyEqual(a.Points[i], b.Points[reverseIndex], epsilon)) reversed = false;
                    if (!same && !reversed) break;
                }
                if (same || reversed) return true;
            }
            return false;
        }

        /// <summary>
        /// Tests every segment of a against every segment of b and merges hits within
        /// GeometryMath.Epsilon. onlyTouching stays true when there are no hits or when every hit is
        /// a touch contact, so callers check the point count first.
        /// </summary>
        public static IList<GeometryPoint> Intersections(GeometryPath a, GeometryPath b, out bool onlyTouching)
        {
            var result = new List<GeometryPoint>();
            onlyTouching = true;
            // Closed paths include the wrap-around segment. An open path with one point gives 0
            // segments and an empty one gives -1, so the loops never run.
            int aCount = a.Closed ? a.Points.Count : a.Points.Count - 1;
            int bCount = b.Closed ? b.Points.Count : b.Points.Count - 1;
            for (int i = 0; i < aCount; i++)
                for (int j = 0; j < bCount; j++)
                {
                    GeometryPoint point; bool touching;
                    if (GeometryMath.SegmentIntersection(a.Points[i], a.Points[(i + 1) % a.Points.Count], b.Points[j], b.Points[(j + 1) % b.Points.Count], out point, out touching))
                    {
                        GeometryMath.AddUnique(result, point, GeometryMath.Epsilon);
                        if (!touching) onlyTouching = false;
                    }
                }
            return result;
        }

        /// <summary>
        /// Brute-force minimum over all segment pairs. Any distance at or below GeometryMath.Epsilon
        /// ends the search and returns exactly 0. With no segments on either side it returns
        /// double.MaxValue and both points stay null.
        /// </summary>
        public static double MinimumDistance(GeometryPath a, GeometryPath b, out GeometryPoint onA, out GeometryPoint onB)
        {
            double best = double.MaxValue; onA = null; onB = null;
            int aCount = a.Closed ? a.Points.Count : a.Points.Count - 1;
            int bCount = b.Closed ? b.Points.Count : b.Points.Count - 1;
            for (int i = 0; i < aCount; i++)
                for (int j = 0; j < bCount; j++)
                {
                    GeometryPoint pa, pb;
                    double d = GeometryMath.SegmentDistance(a.Points[i], a.Points[(i + 1) % a.Points.Count], b.Points[j], b.Points[(j + 1) % b.Points.Count], out pa, out pb);
                    if (d < best) { best = d; onA = pa; onB = pb; if (d <= GeometryMath.Epsilon) return 0; }
                }
            return best;
        }

        private static bool SameSequence(IList<GeometryPoint> a, IList<GeometryPoint> b, double epsilon, bool reverse)
        {
            for (int i = 0; i < a.Count; i++) if (!GeometryMath.NearlyEqual(a[i], b[reverse ? b.Count - 1 - i : i], epsilon)) return false;
            return true;
        }

        /// <summary>
        /// Lazily yields each pair of paths whose bounds overlap once grown by padding, without
        /// testing every pair. Paths are hashed into square cells keyed "x:y". Each path is
        /// registered in every cell its padded bounds cover, and only paths sharing a cell become
        /// candidates.
        /// </summary>
        public static IEnumerable<PathPair> CandidatePairs(IList<GeometryPath> paths, double padding)
        {
            if (paths == null || paths.Count < 2) yield break;
            var document = GeometryMath.Bounds(paths);
            // Cell size is the larger of padding (at least 0.1) and the document's longer side
            // divided by √n. For example, 100 paths across a 500 mm document give 500 / 10 = 50 mm
            // cells.
            double cell = Math.Max(Math.Max(padding, 0.1), Math.Max(document.Width, document.Height) / Math.Max(1.0, Math.Sqrt(paths.Count)));
            var grid = new Dictionary<string, List<int>>(StringComparer.Ordinal);
            for (int i = 0; i < paths.Count; i++)
            {
                var bounds = paths[i].Bounds;
                int minX = (int)Math.Floor((bounds.MinX - padding) / cell), maxX = (int)Math.Floor((bounds.MaxX + padding) / cell), minY = (int)Math.Floor((bounds.MinY - padding) / cell), maxY = (int)Math.Floor((bounds.MaxY + padding) / cell);
                for (int x = minX; x <= maxX; x++) for (int y = minY; y <= maxY; y++)
                    {
                        string key = x.ToString(CultureInfo.InvariantCulture) + ":" + y.ToString(CultureInfo.InvariantCulture);
                        List<int> cellPaths;
                        if (!grid.TryGetValue(key, out cellPaths)) { cellPaths = new List<int>(); grid[key] = cellPaths; }
                        cellPaths.Add(i);
                    }
            }
            // Two paths sharing several cells would meet in each one; the ordered "lower:upper"
            // key emits each pair once, in no promised order.
            var emitted = new HashSet<string>(StringComparer.Ordinal);
            foreach (var gridPaths in grid.Values)
            {
                for (int a = 0; a < gridPaths.Count; a++) for (int b = a + 1; b < gridPaths.Count; b++)
                    {
                        int lower = Math.Min(gridPaths[a], gridPaths[b]), upper = Math.Max(gridPaths[a], gridPaths[b]); string key = lower.ToString(CultureInfo.InvariantCulture) + ":" + upper.ToString(CultureInfo.InvariantCulture);
                        if (!emitted.Add(key)) continue;
                        var first = paths[lower]; var second = paths[upper];
                        if (!GeometryMath.BoundsOverlap(first.Bounds, second.Bounds, padding)) continue;
                        yield return new PathPair(first, second);
                    }
            }
        }
    }

    internal sealed class PathPair
    {
        public GeometryPath A { get; private set; }
        public GeometryPath B { get; private set; }
        public PathPair(GeometryPath a, GeometryPath b) { A = a; B = b; }
    }

    internal static class PreflightBox
    {
        public static void Analyze(PreflightContext context)
        {
            var paths = context.Geometry.Paths;
            foreach (var path in paths)
            {
                // Open paths with at least two points are reported with both endpoints and get no
                // further box checks; shorter open paths are left to the DEGENERATE check.
                if (!path.Closed && path.Points.Count >= 2)
                {
                    context.Add("OPEN_PATH_BOX", IssueSeverity.Error, "issue.OPEN_PATH_BOX", false, new[] { path.Id }, new[] { path.Points[0], path.Points[path.Points.Count - 1] });
                    continue;
                }
                if (!path.Closed) continue;
                var intersections = GeometryMath.SelfIntersections(path);
                if (intersections.Count > 0) context.Add("SELF_INTERSECTION", IssueSeverity.Error, "issue.SELF_INTERSECTION", false, new[] { path.Id }, intersections);
                double area = Math.Abs(path.SignedAreaMm2);
                // A piece counts as small when either side of its box, or its absolute area, is
                // under the limit. With the defaults, a 0.5 × 20 mm piece is small by width.
                if (path.Bounds.Width < context.Rules.BoxMinimumPieceDimensionMm || path.Bounds.Height < context.Rules.BoxMinimumPieceDimensionMm || area < context.Rules.BoxMinimumPieceAreaMm2)
                {
                    context.Add("SMALL_GEOMETRY", IssueSeverity.Warning, "issue.SMALL_GEOMETRY", true, new[] { path.Id }, new[] { Center(path.Bounds) });
                }
                else if (Math.Min(path.Bounds.Width, path.Bounds.Height) < context.Rules.BoxMinimumWallMm)
                {
                    // Only pieces that passed the size test reach this check, which compares the
                    // narrower side of the box with the wall limit.
                    context.Add("THIN_FEATURE", IssueSeverity.Warning, "issue.THIN_FEATURE", true, new[] { path.Id }, new[] { Center(path.Bounds) });
                }
            }
            var filled = new HashSet<string>(StringComparer.Ordinal);
            // Only closed paths are paired, with epsilon as padding, so paths whose boxes lie more
            // than epsilon apart are never examined.
            foreach (var pair in PreflightCommon.CandidatePairs(paths.Where(p => p.Closed).ToList(), context.Rules.GeometryEpsilonMm))
            {
                GeometryPath a = pair.A; GeometryPath b = pair.B;
                if (PreflightCommon.AreDuplicates(a, b, context.Rules.GeometryEpsilonMm)) { context.Add("DUPLICATE", IssueSeverity.Error, "issue.DUPLICATE", false, new[] { a.Id, b.Id }, new[] { Center(a.Bounds) }); continue; }
                // A hole paired with another path of the same element belongs to its own object's
                // hierarchy, so it is skipped before any crossing tests.
                bool ownHierarchyObject = a.ElementId == b.ElementId && (a.IsHole || b.IsHole);
                if (ownHierarchyObject) continue;
                bool onlyTouching;
                var points = PreflightCommon.Intersections(a, b, out onlyTouching);
                // Any proper crossing makes the pair an OVERLAP; TOUCHING needs every hit to be a
                // touch contact.
                if (points.Count > 0) { context.Add(onlyTouching ? "TOUCHING" : "OVERLAP", IssueSeverity.Warning, onlyTouching ? "issue.TOUCHING" : "issue.OVERLAP", true, new[] { a.Id, b.Id }, points); continue; }
                if (a.ElementId == b.ElementId) continue;
                GeometryPath outer = null, inner = null;
                // Containment needs both the bounds check and the outer polygon containing the
                // inner path's first point, because a box inside another box can still lie outside
                // a concave outline.
                if (GeometryMath.BoundsContains(a.Bounds, b.Bounds, context.Rules.GeometryEpsilonMm) && GeometryMath.PointInPolygon(b.Points[0], a.Points)) { outer = a; inner = b; }
                else if (GeometryMath.BoundsContains(b.Bounds, a.Bounds, context.Rules.GeometryEpsilonMm) && GeometryMath.PointInPolygon(a.Points[0], b.Points)) { outer = b; inner = a; }
                // The filled set reports each inner path only once, even when several outer paths
                // contain it.
                if (inner != null) { if (filled.Add(inner.Id)) context.Add("SOLID_INTERIOR", IssueSeverity.Warning, "issue.SOLID_INTERIOR", true, new[] { outer.Id, inner.Id }, new[] { Center(inner.Bounds) }); continue; }
            }
        }

        private static GeometryPoint Center(GeometryBounds bounds) { return new GeometryPoint((bounds.MinX + bounds.MaxX) / 2.0, (bounds.MinY + bounds.MaxY) / 2.0); }
    }
}
