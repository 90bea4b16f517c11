/*
 * Converts a host geometry snapshot into a ValbenorDocument measured in millimetres. Path snapshots
 * are grouped into shapes by source object, and each path becomes one subpath of straight
 * segments. Shape and document bounds grow as each segment's endpoints are visited. The document
 * bounds flag lives across every shape, so the document box covers all emitted segments.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CYVERIA.Shared
{
    public static class AdapterGeometryNormalizer
    {
        public static ValbenorDocument Normalize(HostGeometrySnapshot snapshot)
        {
            if (snapshot == null) throw new ArgumentNullException("snapshot");
            var document = new ValbenorDocument { SourceHost = snapshot.Host, SourceDocumentId = snapshot.DocumentId };
            bool documentBoundsInitialized = false;

            // Paths without a source object id fall back to their own Id as the key, so each such
            // path forms its own shape unless another path shares that Id.
            foreach (var objectGroup in snapshot.Paths.GroupBy(path => string.IsNullOrWhiteSpace(path.SourceObjectId) ? path.Id : path.SourceObjectId))
            {
                var first = objectGroup.First();
                // Visible needs every path in the group to be visible, while the locked, text,
                // clipping and live-appearance flags are set if any one path has them.
                var shape = new ValbenorShape
                {
                    SourceObjectId = objectGroup.Key,
                    ObjectType = first.ObjectType,
                    Visible = objectGroup.All(path => path.Visible), Locked = objectGroup.Any(path => path.Locked), EditableText = objectGroup.Any(path => path.EditableText), ClippingPath = objectGroup.Any(path => path.ClippingPath), HasLiveAppearance = objectGroup.Any(path => path.HasLiveAppearance)
                };
                bool shapeBoundsInitialized = false;
                foreach (var pathSnapshot in objectGroup)
                {
                    var path = new ValbenorPath { Id = pathSnapshot.Id, FillRule = pathSnapshot.FillRule };
                    var subPath = new ValbenorSubPath { Closed = pathSnapshot.Closed, IsHole = pathSnapshot.IsHole };
                    var nodes = pathSnapshot.Points.Select(point => new ValbenorNode(UnitConverter.ToMillimeters(point.X, snapshot.Unit), UnitConverter.ToMillimeters(point.Y, snapshot.Unit))).ToList();
                    // A closed path gets a closing segment back to node 0 and an open one does
                    // not: 4 nodes give 4 segments closed and 3 open, a single closed node gives
                    // one zero-length segment, and an empty list gives none.
                    int count = pathSnapshot.Closed ? nodes.Count : Math.Max(0, nodes.Count - 1);
                    for (int i = 0; i < count; i++)
                    {
                        var start = nodes[i];
                        var end = nodes[(i + 1) % nodes.Count];
                        // Control points equal the endpoints, so every segment stays a straight
                        // line.
                        subPath.Segments.Add(new ValbenorSegment { Kind = "line", Start = start, End = end, Control1 = start, Control2 = end });
                        Extend(shape.Bounds, start, ref shapeBoundsInitialized);
                        Extend(shape.Bounds, end, ref shapeBoundsInitialized);
                        Extend(document.Bounds, start, ref documentBoundsInitialized);
                        Extend(document.Bounds, end, ref documentBoundsInitialized);
                    }
                    // Shoelace sign: the square (0,0),(10,0),(10,10),(0,10) sums to 200, area 100,
                    // winding 1; the reversed order gives -100 and winding -1; zero area counts as
                    // 1.
                    subPath.Winding = SignedArea(nodes) < 0 ? -1 : 1;
                    path.SubPaths.Add(subPath);
                    shape.Paths.Add(path);
                }
                document.Shapes.Add(shape);
            }
            return document;
        }

        private static double SignedArea(IList<ValbenorNode> nodes)
        {
            double area = 0.0;
            for (int i = 0; i < nodes.Count; i++)
            {
                var a = nodes[i];
                var b = nodes[(i + 1) % nodes.Count];
                area += a.XMm * b.YMm - b.XMm * a.YMm;
            }
            return area / 2.0;
        }

        /// <summary>
        /// The first node seeds all four edges, so the box's starting values never enter the
        /// Min/Max comparisons. A shape whose paths produce no segments keeps its bounds untouched.
        /// </summary>
        private static void Extend(ValbenorBounds bounds, ValbenorNode node, ref bool initialized)
        {
            if (!initialized)
            {
                bounds.MinXMm = bounds.MaxXMm = node.XMm;
                bounds.MinYMm = bounds.MaxYMm = node.YMm;
                initialized = true;
                return;
            }
            bounds.MinXMm = Math.Min(bounds.MinXMm, node.XMm);
            bounds.MinYMm = Math.Min(bounds.MinYMm, node.YMm);
            bounds.MaxXMm = Math.Max(bounds.MaxXMm, node.XMm);
            bounds.MaxYMm = Math.Max(bounds.MaxYMm, node.YMm);
        }
    }
}
