/*
 * The shared library's jobs: the stored interface language, and the library call that normalizes
 * a host's geometry snapshot into millimetres.
 */
using System.IO;
using System.Linq;
using CYVERIA.Shared;
using Xunit;

namespace CYVERIA.Tests
{
    /// <summary>
    /// Covers the locale store, which is backed by a file, and the normalizer that groups host
    /// paths into shapes and converts their units to millimetres.
    /// </summary>
    public class SharedLibraryTests
    {
        [Fact]
        public void TheStoredLanguageIsNormalizedOnTheWayInAndOut()
        {
            // Saving EN_us writes just en to the file, so case and region are both dropped before
            // the value is stored.
            LocaleStore.Save("EN_us");
            Assert.Equal("en", File.ReadAllText(LocaleStore.GetPath()));
            Assert.Equal("en", LocaleStore.Read());

            // A value written straight to the file, here fr with a region and spaces around it, is
            // not one the reader returns as stored; it reads back as es.
            File.WriteAllText(LocaleStore.GetPath(), " fr-FR ");
            Assert.Equal("es", LocaleStore.Read());
        }

        [Fact]
        public void PathsOfOneObjectBecomeOneShapeInMillimetres()
        {
            // With the unit set to inches, every coordinate is multiplied by 25.4.
            var snapshot = new HostGeometrySnapshot { Host = "corel", DocumentId = "doc-1", Unit = "in" };
            var outer = new HostPathSnapshot { Id = "p1", SourceObjectId = "obj-1", ObjectType = "curve", Closed = true };
            foreach (var point in new[] { new HostPointSnapshot(0, 0), new HostPointSnapshot(1, 0), new HostPointSnapshot(1, 1), new HostPointSnapshot(0, 1) }) outer.Points.Add(point);
            // The hole's points run the opposite way round from the outer square's, which gives it
            // winding -1 below.
            var hole = new HostPathSnapshot { Id = "p2", SourceObjectId = "obj-1", Closed = true, IsHole = true, Visible = false, FillRule = "evenodd" };
            foreach (var point in new[] { new HostPointSnapshot(0.25, 0.25), new HostPointSnapshot(0.25, 0.75), new HostPointSnapshot(0.75, 0.75), new HostPointSnapshot(0.75, 0.25) }) hole.Points.Add(point);
            snapshot.Paths.Add(outer);
            snapshot.Paths.Add(hole);

            // Both paths share SourceObjectId obj-1, so they become a single shape.
            ValbenorDocument document = AdapterGeometryNormalizer.Normalize(snapshot);

            ValbenorShape shape = Assert.Single(document.Shapes);
            Assert.Equal("obj-1", shape.SourceObjectId);
            // The shape reads as hidden because of the hidden hole path, even though the outer
            // path sets no Visible value.
            Assert.False(shape.Visible);
            Assert.Equal(new[] { "p1", "p2" }, shape.Paths.Select(path => path.Id));
            Assert.Equal(new[] { 1, -1 }, shape.Paths.Select(path => path.SubPaths[0].Winding));
            // Four points on a closed path give four segments, so the closing edge counts as one
            // of them.
            Assert.Equal(new[] { 4, 4 }, shape.Paths.Select(path => path.SubPaths[0].Segments.Count));
            Assert.True(shape.Paths[1].SubPaths[0].IsHole);
            Assert.Equal(25.4, shape.Paths[0].SubPaths[0].Segments[1].Start.XMm, 9);
            // The hole starts at 0.25 in, and 0.25 times 25.4 is 6.35 mm.
            Assert.Equal(6.35, shape.Paths[1].SubPaths[0].Segments[0].Start.YMm, 9);
            Assert.Equal(25.4, document.Bounds.WidthMm, 9);
            Assert.Equal(25.4, shape.Bounds.HeightMm, 9);
        }
    }
}
