/*
 * Runs the neon-mode checks over the parsed paths in the preflight context and records every
 * finding through context.Add. Analyze first walks each path on its own: it counts open ends, sums
 * length and hands off self-crossing, segment and corner checks. It then walks candidate path
 * pairs to report duplicates, crossings, spacing under the physical width and nearly touching
 * ends. A near-endpoint contact counter, shared across the pair loop, feeds the final
 * fragmentation check, and a summary issue is always added last.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    internal static class PreflightNeon
    {
        public static void Analyze(PreflightContext context)
        {
            var paths = context.Geometry.Paths;
            var endpointCount = 0;
            var physicalOverlaps = 0;
            double totalVisibleMm = 0;
            foreach (var path in paths)
            {
                totalVisibleMm += path.LengthMm;
                // Only open paths with at least two points have distinct ends, and each adds its
                // first and last point, so 5 such paths add 10 to the endpoint count.
                if (!path.Closed && path.Points.Count >= 2)
                {
                    endpointCount += 2;
                    context.Add("NEON_ENDPOINTS", IssueSeverity.Info, "issue.NEON_ENDPOINTS", false, new[] { path.Id }, new[] { path.Points[0], path.Points[path.Points.Count - 1] });
                }

                // Self-crossings are reported as informational, auto-fixable issues rather than as
                // errors.
                var selfCrossings = GeometryMath.SelfIntersections(path);
                if (selfCrossings.Count > 0)
                    AddAutoFixedCrossing(context, new[] { path.Id }, selfCrossings);
                AnalyzeSegmentsAndCurvature(context, path);
            }
            // Each pair is tested in the order duplicate, crossing, spacing, end gap, and the
            // continue statements stop a duplicate or crossing pair from reaching the later
            // checks.
            foreach (var pair in PreflightCommon.CandidatePairs(paths, context.Rules.NeonPhysicalPathWidthMm))
            {
                var a = pair.A;
                var b = pair.B;
                // Duplicates are the only error raised here, and the marker sits at the centre of
                // the first path's bounds.
                if (PreflightCommon.AreDuplicates(a, b, context.Rules.GeometryEpsilonMm)) { context.Add("DUPLICATE", IssueSeverity.Error, "issue.DUPLICATE", false, new[] { a.Id, b.Id }, new[] { Center(a.Bounds) }); continue; }
                bool onlyTouching;
                var crossings = PreflightCommon.Intersections(a, b, out onlyTouching);
                if (crossings.Count > 0)
                {
                    // A pair only meets end to end when every crossing lies within the
                    // near-endpoint distance of an end of both paths, and that counts as a
                    // contact. Any other crossing is auto-fixable. A closed path never qualifies
                    // because IsEndpoint is false for it.
                    if (crossings.All(point => IsEndpoint(a, point, context.Rules.NeonNearEndpointMm) && IsEndpoint(b, point, context.Rules.NeonNearEndpointMm)))
                    {
                        physicalOverlaps++;
                        context.Add("NEON_NEAR_ENDPOINTS", IssueSeverity.Warning, "issue.NEON_NEAR_ENDPOINTS", true, new[] { a.Id, b.Id }, crossings);
                    }
                    else
                    {
                        AddAutoFixedCrossing(context, new[] { a.Id, b.Id }, crossings);
                    }
                    continue;
                }
                GeometryPoint first, second;
                var distance = PreflightCommon.MinimumDistance(a, b, out first, out second);
                // The measured distance and the required width are both rounded to two decimals,
                // e.g. 1.234 against 2 reports 1.23 and 2.
                if (distance < context.Rules.NeonPhysicalPathWidthMm)
                    context.Add("NEON_SPACING", IssueSeverity.Warning, "issue.NEON_SPACING", true, new[] { a.Id, b.Id }, new[] { first, second }, Math.Round(distance, 2), Math.Round(context.Rules.NeonPhysicalPathWidthMm, 2));
                if (!a.Closed && !b.Closed)
                {
                    // All four end-to-end combinations are tested. A gap counts only if it is
                    // above the epsilon and within the near-endpoint distance, so exactly
                    // coinciding ends are not reported, and one pair can add up to four contacts.
                    var candidatesA = new[] { a.Points[0], a.Points[a.Points.Count - 1] };
                    var candidatesB = new[] { b.Points[0], b.Points[b.Points.Count - 1] };
                    foreach (var pointA in candidatesA)
                        foreach (var pointB in candidatesB)
                        {
                            var pointDistance = GeometryMath.Distance(pointA, pointB);
                            if (pointDistance > context.Rules.GeometryEpsilonMm && pointDistance <= context.Rules.NeonNearEndpointMm)
                            {
                                physicalOverlaps++;
                                context.Add("NEON_NEAR_ENDPOINTS", IssueSeverity.Warning, "issue.NEON_NEAR_ENDPOINTS", true, new[] { a.Id, b.Id }, new[] { pointA, pointB });
                            }
                        }
                }
            }
            // Twenty or more paths with at least paths.Count - 1 contacts point to a drawing split
            // into many pieces; for 20 paths that takes 19 contacts.
            if (paths.Count >= 20 && physicalOverlaps >= paths.Count - 1)
                context.Add("NEON_FRAGMENTED", IssueSeverity.Warning, "issue.NEON_FRAGMENTED", true, paths.Select(p => p.Id), null);
            // The total length is rounded to two decimals and formatted with the invariant
            // culture, so it always uses a dot and drops trailing zeros, e.g. 12.50 becomes 12.5.
            context.Add(
                "NEON_SUMMARY",
                IssueSeverity.Info,
                "issue.NEON_SUMMARY",
                false,
                paths.Select(path => path.Id),
                null,
                paths.Count,
                endpointCount,
                Math.Round(totalVisibleMm, 2).ToString("0.##", System.Globalization.CultureInfo.InvariantCulture));
        }

        /// <summary>
        /// Adds an informational crossing issue for the given paths and locations, then sets
        /// CanAutoFix on the issue object that context.Add returns.
        /// </summary>
        private static void AddAutoFixedCrossing(PreflightContext context, IEnumerable<string> geometryRefs, IEnumerable<GeometryPoint> locations)
        {
            var issue = context.Add(
                "NEON_CROSSING_AUTOFIXED",
                IssueSeverity.Info,
                "issue.NEON_CROSSING_AUTOFIXED",
                false,
                geometryRefs,
                locations);
            issue.CanAutoFix = true;
        }

        private static void AnalyzeSegmentsAndCurvature(PreflightContext context, GeometryPath path)
        {
            // A closed path also has a segment from its last point back to the first, so 4 points
            // give 4 segments when closed and 3 when open; the modulo below wraps that closing
            // index.
            var segmentCount = path.Closed ? path.Points.Count : path.Points.Count - 1;
            var shortSegments = new List<GeometryPoint>();
            for (var index = 0; index < segmentCount; index++)
            {
                var a = path.Points[index];
                var b = path.Points[(index + 1) % path.Points.Count];
                if (GeometryMath.Distance(a, b) < context.Rules.NeonMinimumGeometryMm)
                    shortSegments.Add(GeometryMath.Midpoint(a, b));
            }
            if (shortSegments.Count > 0)
                context.Add("NEON_SHORT_SEGMENT", IssueSeverity.Warning, "issue.NEON_SHORT_SEGMENT", true, new[] { path.Id }, shortSegments);

            // Closed paths test every vertex with wrapped neighbours, while open paths skip the
            // first and last point. The upper bound is inclusive in the loop, so an open two-point
            // path gets start 1 and end 0 and tests nothing.
            var start = path.Closed ? 0 : 1;
            var end = path.Closed ? path.Points.Count - 1 : path.Points.Count - 2;
            var tightCurves = new List<GeometryPoint>();
            var cornerPoints = new List<GeometryPoint>();
            for (var index = start; index <= end; index++)
            {
                var a = path.Points[(index - 1 + path.Points.Count) % path.Points.Count];
                var b = path.Points[index];
                var c = path.Points[(index + 1) % path.Points.Count];
                var ab = GeometryMath.Distance(a, b);
                var bc = GeometryMath.Distance(b, c);
                var ac = GeometryMath.Distance(a, c);
                // Vertices beside a segment no longer than the epsilon are skipped, which also
                // keeps the division below from hitting zero.
                if (ab <= context.Rules.GeometryEpsilonMm || bc <= context.Rules.GeometryEpsilonMm)
                    continue;
                // The normalised dot product of the incoming and outgoing directions gives the
                // turning angle, 0 for a straight run and π for a full reversal. Clamping to [-1,
                // 1] stops rounding from making Acos return NaN.
                var dot = ((b.X - a.X) * (c.X - b.X) + (b.Y - a.Y) * (c.Y - b.Y)) / (ab * bc);
                var angle = Math.Acos(Math.Max(-1, Math.Min(1, dot)));
                var cross = Math.Abs((b.X - a.X) * (c.Y - b.Y) - (b.Y - a.Y) * (c.X - b.X));
                // This is the circumradius of triangle a, b, c, the product of its sides over
                // twice the cross product. Collinear points get the maximum value and are never
                // tight. For a right-angle turn with legs 1, ac is about 1.414, cross is 1 and the
                // radius is about 0.707.
                var radius = cross <= double.Epsilon ? double.MaxValue : (ab * bc * ac) / (2 * cross);
                // A turn of 60 degrees or more is a sharp corner. A turn from 3 up to 60 degrees
                // is a tight curve only if its radius is below the minimum. Smaller turns are
                // ignored.
                if (angle >= Math.PI / 3)
                    cornerPoints.Add(b);
                else if (angle >= Math.PI / 60 && radius < context.Rules.NeonMinimumRadiusMm)
                    tightCurves.Add(b);
            }
            if (tightCurves.Count > 0)
                context.Add("NEON_RADIUS", IssueSeverity.Warning, "issue.NEON_RADIUS", true, new[] { path.Id }, tightCurves, Math.Round(context.Rules.NeonMinimumRadiusMm, 2));
            if (cornerPoints.Count > 0)
                context.Add("NEON_SHARP_CORNER", IssueSeverity.Warning, "issue.NEON_SHARP_CORNER", true, new[] { path.Id }, cornerPoints);
        }

        /// <summary>
        /// True only for an open path whose first or last point is within epsilon of the given
        /// point.
        /// </summary>
        private static bool IsEndpoint(GeometryPath path, GeometryPoint point, double epsilon)
        {
            return !path.Closed && (GeometryMath.NearlyEqual(path.Points[0], point, epsilon) || GeometryMath.NearlyEqual(path.Points[path.Points.Count - 1], point, epsilon));
        }

        private static GeometryPoint Center(GeometryBounds bounds)
        {
            return new GeometryPoint((bounds.MinX + bounds.MaxX) / 2, (bounds.MinY + bounds.MaxY) / 2);
        }
    }
}
