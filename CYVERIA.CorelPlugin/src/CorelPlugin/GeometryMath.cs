/*
 * Static 2D helpers over point lists and paths: bounding boxes, shoelace area, polyline length,
 * point-in-polygon, segment intersection and distance, and a search for self-intersections. The
 * higher-level helpers build on the lower ones. SelfIntersections calls SegmentIntersection for
 * every pair of edges that are not neighbours. SegmentIntersection and PointInPolygon both use
 * PointOnSegment. SegmentDistance falls back to PointSegmentDistance when the segments do not
 * meet. Most tests share the Epsilon tolerance, and no state is kept between calls.
 */
using System;
using System.Collections.Generic;
using CYVERIA.Shared;

namespace CYVERIA.CorelPlugin
{
    internal static class GeometryMath
    {
        /// <summary>
        /// Shared tolerance, in the same units as the point coordinates. SegmentIntersection also
        /// uses it as slack on its segment parameters.
        /// </summary>
        public const double Epsilon = 0.001;

        /// <summary>
        /// Null or empty input returns a default GeometryBounds, never null. Otherwise the bounds
        /// start from the first point, so a single point gives zero-size bounds located at that
        /// point.
        /// </summary>
        public static GeometryBounds Bounds(IList<GeometryPoint> points)
        {
            var bounds = new GeometryBounds();
            if (points == null || points.Count == 0)
            {
                return bounds;
            }
            bounds.MinX = bounds.MaxX = points[0].X;
            bounds.MinY = bounds.MaxY = points[0].Y;
            for (var index = 1; index < points.Count; index++)
            {
                bounds.MinX = Math.Min(bounds.MinX, points[index].X);
                bounds.MinY = Math.Min(bounds.MinY, points[index].Y);
                bounds.MaxX = Math.Max(bounds.MaxX, points[index].X);
                bounds.MaxY = Math.Max(bounds.MaxY, points[index].Y);
            }
            return bounds;
        }

        /// <summary>
        /// Skips null or empty paths and reads each path's own Bounds, so those must already be up
        /// to date. If every path is skipped, the result is a default GeometryBounds. The paths
        /// sequence itself must not be null, because foreach would throw.
        /// </summary>
        public static GeometryBounds Bounds(IEnumerable<GeometryPath> paths)
        {
            var first = true;
            var bounds = new GeometryBounds();
            foreach (var path in paths)
            {
                if (path == null || path.Points == null || path.Points.Count == 0)
                {
                    continue;
                }
                if (first)
                {
                    bounds.MinX = path.Bounds.MinX;
                    bounds.MinY = path.Bounds.MinY;
                    bounds.MaxX = path.Bounds.MaxX;
                    bounds.MaxY = path.Bounds.MaxY;
                    first = false;
                }
                else
                {
                    bounds.MinX = Math.Min(bounds.MinX, path.Bounds.MinX);
                    bounds.MinY = Math.Min(bounds.MinY, path.Bounds.MinY);
                    bounds.MaxX = Math.Max(bounds.MaxX, path.Bounds.MaxX);
                    bounds.MaxY = Math.Max(bounds.MaxY, path.Bounds.MaxY);
                }
            }
            return bounds;
        }

        /// <summary>
        /// Shoelace formula over the ring, wrapping from the last point back to the first; a
        /// repeated closing point only adds a zero term. The sign gives the orientation: positive
        /// means counter-clockwise when Y points up. Example: (0,0),(4,0),(4,3) gives terms 0, 12
        /// and 0, so the area is 6.
        /// </summary>
        public static double SignedArea(IList<GeometryPoint> points)
        {
            if (points == null || points.Count < 3)
            {
                return 0;
            }
            var area = 0.0;
            for (var index = 0; index < points.Count; index++)
            {
                var a = points[index];
                var b = points[(index + 1) % points.Count];
                area += (a.X * b.Y) - (b.X * a.Y);
            }
            return area / 2.0;
        }

        /// <summary>
        /// Sums the edge lengths; when closed is true, the modulo adds the edge from the last point
        /// back to the first. Example: (0,0),(3,0),(3,4) gives 7 open and 12 closed.
        /// </summary>
        public static double Length(IList<GeometryPoint> points, bool closed)
        {
            if (points == null || points.Count < 2)
            {
                return 0;
            }
            var count = closed ? points.Count : points.Count - 1;
            var value = 0.0;
            for (var index = 0; index < count; index++)
            {
                value += Distance(points[index], points[(index + 1) % points.Count]);
            }
            return value;
        }

        public static double Distance(GeometryPoint a, GeometryPoint b)
        {
            var dx = a.X - b.X;
            var dy = a.Y - b.Y;
            return Math.Sqrt((dx * dx) + (dy * dy));
        }

        /// <summary>
        /// The bound is inclusive, so points exactly epsilon apart count as equal.
        /// </summary>
        public static bool NearlyEqual(GeometryPoint a, GeometryPoint b, double epsilon)
        {
            return Distance(a, b) <= epsilon;
        }

        /// <summary>
        /// Padding widens the test on every side. Touching edges count as overlapping even at
        /// padding 0. Example: for a on X 0 to 5 and b starting at 5.5, they overlap only when
        /// padding is at least 0.5.
        /// </summary>
        public static bool BoundsOverlap(GeometryBounds a, GeometryBounds b, double padding)
        {
            return a.MaxX + padding >= b.MinX &&
                b.MaxX + padding >= a.MinX &&
                a.MaxY + padding >= b.MinY &&
                b.MaxY + padding >= a.MinY;
        }

        /// <summary>
        /// Inner may stick out of outer by up to epsilon on each side and still count as contained.
        /// </summary>
        public static bool BoundsContains(GeometryBounds outer, GeometryBounds inner, double epsilon)
        {
            return inner.MinX >= outer.MinX - epsilon &&
                inner.MaxX <= outer.MaxX + epsilon &&
                inner.MinY >= outer.MinY - epsilon &&
                inner.MaxY <= outer.MaxY + epsilon;
        }

        /// <summary>
        /// Even-odd ray cast toward +X: each edge that straddles the point's Y and crosses to the
        /// right of it flips inside. A point within Epsilon of any edge returns true at once, so
        /// the boundary counts as inside. A ring with fewer than three points gives false.
        /// </summary>
        public static bool PointInPolygon(GeometryPoint point, IList<GeometryPoint> ring)
        {
            if (ring == null || ring.Count < 3)
            {
                return false;
            }
            var inside = false;
            // previous starts at the last index, so the first edge tested is the closing edge from
            // the last point to the first.
            for (int current = 0, previous = ring.Count - 1; current < ring.Count; previous = current++)
            {
                var a = ring[current];
                var b = ring[previous];
                if (PointOnSegment(point, b, a, Epsilon))
                {
                    return true;
                }
                // Using > on both ends counts a vertex that lies exactly at the point's Y on only
                // one of its two edges. Because the straddle test runs first, the division is only
                // reached for edges that are not horizontal.
                var intersects = ((a.Y > point.Y) != (b.Y > point.Y)) &&
                    (point.X < ((b.X - a.X) * (point.Y - a.Y) / ((b.Y - a.Y) + double.Epsilon)) + a.X);
                if (intersects)
                {
                    inside = !inside;
                }
            }
            return inside;
        }

        /// <summary>
        /// The cross product of (p-a) and (b-a) equals the distance from p to the line times the
        /// segment length. Scaling epsilon by that length (at least 1) makes the first check
        /// roughly a distance test. The second check requires p to lie inside the segment's box
        /// widened by epsilon. Example: a=(0,0), b=(10,0), p=(5,0.0005) gives cross 0.005 against a
        /// limit of 0.01, and p is inside the box, so the result is true.
        /// </summary>
        public static bool PointOnSegment(GeometryPoint p, GeometryPoint a, GeometryPoint b, double epsilon)
        {
            var cross = ((p.Y - a.Y) * (b.X - a.X)) - ((p.X - a.X) * (b.Y - a.Y));
            if (Math.Abs(cross) > epsilon * Math.Max(1.0, Distance(a, b)))
            {
                return false;
            }
            return p.X >= Math.Min(a.X, b.X) - epsilon &&
                p.X <= Math.Max(a.X, b.X) + epsilon &&
                p.Y >= Math.Min(a.Y, b.Y) - epsilon &&
                p.Y <= Math.Max(a.Y, b.Y) + epsilon;
        }

        /// <summary>
        /// Solves a + t·r = c + u·s using 2D cross products. It returns true, with the meeting
        /// point, when both t and u lie within [0,1] plus Epsilon slack on either side.
        /// </summary>
        public static bool SegmentIntersection(GeometryPoint a, GeometryPoint b, GeometryPoint c, GeometryPoint d, out GeometryPoint point, out bool touching)
        {
            point = null;
            touching = false;
            var r = new GeometryPoint(b.X - a.X, b.Y - a.Y);
            var s = new GeometryPoint(d.X - c.X, d.Y - c.Y);
            var denominator = Cross(r.X, r.Y, s.X, s.Y);
            var qp = new GeometryPoint(c.X - a.X, c.Y - a.Y);
            // Parallel case. If c is off the line through a and b, the result is false. If the
            // segments are collinear, it returns the first of a, b, c, d that lies on both
            // segments, marked as touching, so an overlap is reported as one shared endpoint.
            if (Math.Abs(denominator) <= 0.000001)
            {
                if (Math.Abs(Cross(qp.X, qp.Y, r.X, r.Y)) > Epsilon)
                {
                    return false;
                }
                var candidates = new[] { a, b, c, d };
                for (var index = 0; index < candidates.Length; index++)
                {
                    if (PointOnSegment(candidates[index], a, b, Epsilon) &&
                        PointOnSegment(candidates[index], c, d, Epsilon))
                    {
                        point = new GeometryPoint(candidates[index].X, candidates[index].Y);
                        touching = true;
                        return true;
                    }
                }
                return false;
            }
            // t places the point along ab, and u places it along cd. Example: a=(0,0), b=(2,0),
            // c=(1,-1), d=(1,1) give r=(2,0), s=(0,2), denominator 4 and qp=(1,-1). Then t = 2/4
            // and u = 2/4, and the point is (1,0).
            var t = Cross(qp.X, qp.Y, s.X, s.Y) / denominator;
            var u = Cross(qp.X, qp.Y, r.X, r.Y) / denominator;
            if (t < -Epsilon || t > 1 + Epsilon || u < -Epsilon || u > 1 + Epsilon)
            {
                return false;
            }
            point = new GeometryPoint(a.X + (t * r.X), a.Y + (t * r.Y));
            // Touching means the meeting point lies within about 0.001 of an end of either
            // segment, not strictly inside both.
            touching = t <= Epsilon || t >= 1 - Epsilon || u <= Epsilon || u >= 1 - Epsilon;
            return true;
        }

        /// <summary>
        /// When the segments meet, this returns 0 with both outputs at the meeting point. Otherwise
        /// it returns the smallest of the four distances from each endpoint to the other segment,
        /// which is the true minimum for 2D segments that do not intersect.
        /// </summary>
        public static double SegmentDistance(GeometryPoint a, GeometryPoint b, GeometryPoint c, GeometryPoint d, out GeometryPoint onFirst, out GeometryPoint onSecond)
        {
            GeometryPoint intersection;
            bool touching;
            if (SegmentIntersection(a, b, c, d, out intersection, out touching))
            {
                onFirst = intersection;
                // A new copy, so the two outputs are separate objects.
                onSecond = new GeometryPoint(intersection.X, intersection.Y);
                return 0;
            }

            GeometryPoint p1, p2, p3, p4;
            var d1 = PointSegmentDistance(a, c, d, out p1);
            var d2 = PointSegmentDistance(b, c, d, out p2);
            var d3 = PointSegmentDistance(c, a, b, out p3);
            var d4 = PointSegmentDistance(d, a, b, out p4);
            var best = d1;
            onFirst = a;
            onSecond = p1;
            // Because the comparison is a strict <, ties keep the earlier candidate, in the order
            // a, b, c, d.
            if (d2 < best) { best = d2; onFirst = b; onSecond = p2; }
            if (d3 < best) { best = d3; onFirst = p3; onSecond = c; }
            if (d4 < best) { best = d4; onFirst = p4; onSecond = d; }
            return best;
        }

        /// <summary>
        /// Projects p onto the line through a and b, clamps t to [0,1] so the closest point stays
        /// on the segment, and returns the distance to that point. A zero-length segment uses t 0,
        /// which is a itself. Example: p=(5,3), a=(0,0), b=(4,0) gives t 1.25, clamped to 1, so the
        /// closest point is (4,0) and the distance is √10, about 3.162.
        /// </summary>
        public static double PointSegmentDistance(GeometryPoint p, GeometryPoint a, GeometryPoint b, out GeometryPoint closest)
        {
            var abx = b.X - a.X;
            var aby = b.Y - a.Y;
            var denominator = (abx * abx) + (aby * aby);
            var t = denominator <= double.Epsilon ? 0 : (((p.X - a.X) * abx) + ((p.Y - a.Y) * aby)) / denominator;
            t = Math.Max(0, Math.Min(1, t));
            closest = new GeometryPoint(a.X + (t * abx), a.Y + (t * aby));
            return Distance(p, closest);
        }

        /// <summary>
        /// Tests every pair of edges except neighbours and collects crossing and touching points;
        /// points within Epsilon of one already found are merged. Edge i runs from point i to point
        /// i+1, wrapping back to point 0 on a closed path. The cost grows with the square of the
        /// point count.
        /// </summary>
        public static IList<GeometryPoint> SelfIntersections(GeometryPath path)
        {
            var result = new List<GeometryPoint>();
            if (path == null || path.Points == null)
            {
                return result;
            }
            // A closed path adds the edge from the last point to the first. An empty open path
            // gives count -1, so the loop does not run.
            var count = path.Closed ? path.Points.Count : path.Points.Count - 1;
            for (var first = 0; first < count; first++)
            {
                var a = path.Points[first];
                var b = path.Points[(first + 1) % path.Points.Count];
                for (var second = first + 1; second < count; second++)
                {
                    // Since second is always greater than first, this skips only second ==
                    // first+1: consecutive edges share a vertex and would always touch there.
                    if (Math.Abs(first - second) <= 1)
                    {
                        continue;
                    }
                    // On a closed path the first and last edges also share point 0. With 4 points,
                    // count is 4, and only the pairs (0,2) and (1,3) are tested.
                    if (path.Closed && first == 0 && second == count - 1)
                    {
                        continue;
                    }
                    var c = path.Points[second];
                    var d = path.Points[(second + 1) % path.Points.Count];
                    GeometryPoint intersection;
                    bool touching;
                    if (SegmentIntersection(a, b, c, d, out intersection, out touching))
                    {
                        AddUnique(result, intersection, Epsilon);
                    }
                }
            }
            return result;
        }

        /// <summary>
        /// Linear scan. A point within epsilon of any point already in the list is dropped, so the
        /// first point found in a cluster is the one kept.
        /// </summary>
        public static void AddUnique(IList<GeometryPoint> points, GeometryPoint point, double epsilon)
        {
            foreach (var existing in points)
            {
                if (NearlyEqual(existing, point, epsilon))
                {
                    return;
                }
            }
            points.Add(point);
        }

        public static GeometryPoint Midpoint(GeometryPoint a, GeometryPoint b)
        {
            return new GeometryPoint((a.X + b.X) / 2.0, (a.Y + b.Y) / 2.0);
        }

        /// <summary>
        /// The z-component of the 2D cross product. Its sign tells which side of the first vector
        /// the second lies on, and it is zero for parallel vectors.
        /// </summary>
        private static double Cross(double ax, double ay, double bx, double by)
        {
            return (ax * by) - (ay * bx);
        }
    }
}
