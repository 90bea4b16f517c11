/*
 * The document jobs through the plug-in's start on the CorelDRAW stand-in: measuring, preflight in
 * both modes, the marks on the drawing, focusing an issue, and the export's fallbacks.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using CorelDrawStandIn;
using CYVERIA.CorelPlugin;
using Xunit;

namespace CYVERIA.Tests
{
    /// <summary>
    /// Each test builds its own document, so marks and selections never carry over between tests.
    /// </summary>
    public class DocumentJobsTests
    {
        private static Layer MarkLayer(Document document)
        {
            // SingleOrDefault gives null once the layer is gone, which the clear check relies on.
            // It also fails if two layers share the name.
            return Enumerable.Range(1, document.ActivePage.Layers.Count).Select(document.ActivePage.Layers.Item).SingleOrDefault(layer => layer.Name == "CYVERIA - Preflight");
        }

        /// <summary>
        /// Works out the marker's centre from its top-left corner, with y pointing up, to six
        /// decimal places. For example, a circle of width 2.4 centred at (100.25, 10) has PositionX
        /// 99.05 and PositionY 11.2.
        /// </summary>
        private static void AssertCentre(double x, double y, Shape marker)
        {
            Assert.Equal(x, marker.PositionX + marker.SizeWidth / 2, 6);
            Assert.Equal(y, marker.PositionY - marker.SizeHeight / 2, 6);
        }

        [Fact]
        public void MeasureGivesTheSelectionInMillimetresWhateverTheUnit()
        {
            // The inch drawing is the millimetre one divided by 25.4 (25.4 → 1, 12.7 → 0.5, 2.54 →
            // 0.1), so both must measure the same in millimetres. The hidden ellipse still counts
            // among the four shapes. Type names come in Spanish under the plug-in's default
            // locale.
            SelectionSnapshot inMillimetres = TestSupport.Start("unit mm\nrect 0 0 25.4 12.7\ncurve 25.4 0 50.8 25.4\ntext 0 25.4 Hola\nellipse 12.7 12.7 2.54 2.54 hidden\n").Measure();
            SelectionSnapshot inInches = TestSupport.Start("unit in\nrect 0 0 1 0.5\ncurve 1 0 2 1\ntext 0 1 Hola\nellipse 0.5 0.5 0.1 0.1 hidden\n").Measure();

            Assert.Equal(4, inMillimetres.Count);
            Assert.Equal(50.8, inMillimetres.WidthMm, 6);
            Assert.Equal(29.4, inMillimetres.HeightMm, 6);
            Assert.Equal(new[] { "rectángulo", "curva", "texto", "elipse" }, inMillimetres.ShapeTypes);
            Assert.True(inMillimetres.HasEditableText);
            Assert.True(inMillimetres.HasHiddenObjects);
            Assert.Equal("in", inInches.DocumentUnit);
            Assert.Equal(inMillimetres.WidthMm, inInches.WidthMm, 6);
            Assert.Equal(inMillimetres.HeightMm, inInches.HeightMm, 6);
        }

        [Fact]
        public void BoxPreflightChecksTheExportedSelection()
        {
            PreflightResult result = TestSupport.Start(TestSupport.PieceAndCurve).RunPreflight(ProjectMode.Box);

            // Issue locations are in export coordinates. Path 1 gets a small-geometry warning at
            // (80.25, 30), and open path 2 gets an error at its two ends, (0, 20) and (40, 0).
            Assert.Equal(new[] { "SMALL_GEOMETRY", "OPEN_PATH_BOX" }, result.Issues.Select(issue => issue.Code));
            PreflightRulesTests.AssertIssue(result.Issues[0], IssueSeverity.Warning, new[] { "1" }, 80.25, 30);
            PreflightRulesTests.AssertIssue(result.Issues[1], IssueSeverity.Error, new[] { "2" }, 0, 20, 40, 0);
            Assert.Equal(2, result.PathCount);
        }

        [Fact]
        public void NeonPreflightChecksTheExportedSelection()
        {
            PreflightResult result = TestSupport.Start(TestSupport.PieceAndCurve).RunPreflight(ProjectMode.NeonFlex);

            Assert.Equal(new[] { "NEON_SHARP_CORNER", "NEON_ENDPOINTS", "NEON_SUMMARY" }, result.Issues.Select(issue => issue.Code));
            PreflightRulesTests.AssertIssue(result.Issues[1], IssueSeverity.Info, new[] { "2" }, 0, 20, 40, 0);
            // Values are the path count, the endpoint count and the total length written with two
            // decimals.
            Assert.Equal(new object[] { 2, 2, "85.72" }, result.Issues[2].MessageValues);
        }

        [Fact]
        public void MarksSitAtEachIssueAndGoWhenIgnoredOrCleared()
        {
            var document = new Document(new Application());
            PluginController plugin = TestSupport.Start(document, TestSupport.PieceAndCurve, TestSupport.FreeOrigin());
            PreflightResult result = plugin.RunPreflight(ProjectMode.Box);

            Layer layer = MarkLayer(document);
            Assert.False(layer.Editable || layer.Printable || layer.Exportable);
            List<Shape> circles = layer.Shapes.Where(shape => shape.Kind == ShapeKind.Ellipse).ToList();
            // There are three circles: one for the warning and one for each open-path end.
            Assert.Equal(new[] { "CYVERIA-small_geometry-1-1", "CYVERIA-open_path_box-2-2", "CYVERIA-open_path_box-2-3" }, circles.Select(circle => circle.Name));
            // Marks sit in document coordinates, y up. Here x + 20 and 40 − y map the export
            // points: (80.25, 30) → (100.25, 10), (0, 20) → (20, 20), (40, 0) → (60, 40).
            AssertCentre(100.25, 10, circles[0]);
            AssertCentre(20, 20, circles[1]);
            AssertCentre(60, 40, circles[2]);
            Assert.Equal(1.2, circles[0].SizeWidth / 2, 6);
            Assert.Equal(new[] { 255, 183, 77 }, new[] { circles[0].Fill.UniformColor.Red, circles[0].Fill.UniformColor.Green, circles[0].Fill.UniformColor.Blue });
            List<Shape> labels = layer.Shapes.Where(shape => shape.Kind == ShapeKind.Text).ToList();
            Assert.Equal(new[] { "START", "END" }, labels.Select(label => label.Text));
            // START and END sit 1.2 to the right of the endpoint centres at 20 and 60. That
            // matches the 1.2 radius checked for the warning circle.
            Assert.Equal(21.2, labels[0].PositionX, 6);
            Assert.Equal(61.2, labels[1].PositionX, 6);

            plugin.IgnoreIssue(result.Issues[1]);
            // The open-path issue is an error and stays unignored. Ignoring the warning then
            // removes its circle, taking the layer from 5 shapes to 4, and the user's two selected
            // shapes stay selected.
            Assert.False(result.Issues[1].Ignored);
            plugin.IgnoreIssue(result.Issues[0]);
            Assert.Equal(4, MarkLayer(document).Shapes.Count);
            Assert.DoesNotContain(MarkLayer(document).Shapes, shape => shape.Name == "CYVERIA-small_geometry-1-1");
            Assert.Equal(2, document.Selection.Count);

            plugin.ClearMarks();
            Assert.Null(MarkLayer(document));
        }

        [Fact]
        public void FocusCentresTheViewOnTheIssuesFirstLocation()
        {
            var document = new Document(new Application());
            PluginController plugin = TestSupport.Start(document, TestSupport.PieceAndCurve, TestSupport.FreeOrigin());

            plugin.FocusIssue(plugin.RunPreflight(ProjectMode.Box).Issues[1]);

            View view = document.Application.ActiveWindow.ActiveView;
            // Focus moves the view to the issue's first location in document coordinates, (0, 20)
            // → (20, 20).
            Assert.Equal(new[] { 20.0, 20.0, 150.0 }, new[] { view.OriginX, view.OriginY, view.Zoom });
        }

        /// <summary>
        /// A document whose first routes of export fail: ExportEx, then Export, then the copy into a
        /// temporary document.
        /// </summary>
        private sealed class FailingDocument : Document
        {
            /// <summary>
            /// Routes fail in order: 1 fails ExportEx, 2 also fails Export, 3 also fails the copy
            /// into a temporary document.
            /// </summary>
            private readonly int _failures;

            public FailingDocument(Application application, int failures) : base(application)
            {
                _failures = failures;
                Calls = new List<string>();
            }

            /// <summary>
            /// Only calls on this document are logged, not calls on the temporary document that
            /// CopyShapes returns.
            /// </summary>
            public List<string> Calls { get; private set; }

            public override ExportFilter ExportEx(string fileName, object filter, object range, object options, object palette)
            {
                Calls.Add("ExportEx");
                if (_failures >= 1) throw new IOException("EXPORTEX_DOWN");
                return base.ExportEx(fileName, filter, range, options, palette);
            }

            public override void Export(string fileName, object filter, object range, object options, object palette)
            {
                Calls.Add("Export");
                if (_failures >= 2) throw new IOException("EXPORT_DOWN");
                base.Export(fileName, filter, range, options, palette);
            }

            protected internal override Document CopyShapes(IEnumerable<Shape> shapes)
            {
                Calls.Add("CopyShapes");
                if (_failures >= 3) throw new IOException("COPY_DOWN");
                return base.CopyShapes(shapes);
            }
        }

        [Fact]
        public void ExportFallsBackToExportThenToATemporaryDocument()
        {
            var exportOnly = new FailingDocument(new Application(), 1);
            var temporary = new FailingDocument(new Application(), 2);

            PreflightResult first = TestSupport.Start(exportOnly, TestSupport.PieceAndCurve, TestSupport.FreeOrigin()).RunPreflight(ProjectMode.Box);
            PreflightResult second = TestSupport.Start(temporary, TestSupport.PieceAndCurve, TestSupport.FreeOrigin()).RunPreflight(ProjectMode.Box);

            Assert.Equal(new[] { "ExportEx", "Export" }, exportOnly.Calls);
            // Export is tried twice before the copy. After the temporary-document route, this
            // document is the active one again.
            Assert.Equal(new[] { "ExportEx", "Export", "Export", "CopyShapes" }, temporary.Calls);
            Assert.Same(temporary, temporary.Application.ActiveDocument);
            foreach (PreflightResult result in new[] { first, second })
            {
                Assert.Equal(new[] { "SMALL_GEOMETRY", "OPEN_PATH_BOX" }, result.Issues.Select(issue => issue.Code));
                PreflightRulesTests.AssertIssue(result.Issues[1], IssueSeverity.Error, new[] { "2" }, 0, 20, 40, 0);
            }
        }

        [Fact]
        public void ExportFailsWithTheThreeCausesWhenEveryRouteFails()
        {
            PluginController plugin = TestSupport.Start(new FailingDocument(new Application(), 3), TestSupport.PieceAndCurve, TestSupport.FreeOrigin());

            var error = Assert.Throws<InvalidOperationException>(() => plugin.RunPreflight(ProjectMode.Box));

            Assert.Equal("COREL_SVG_EXPORT_FAILED", error.Message);
            // The three causes arrive in an AggregateException, in the order the routes were
            // tried.
            Assert.Equal(new[] { "EXPORTEX_DOWN", "EXPORT_DOWN", "COPY_DOWN" }, ((AggregateException)error.InnerException).InnerExceptions.Select(cause => cause.Message));
        }

        [Fact]
        public void PreflightNeedsASelection()
        {
            var document = new Document(new Application());
            PluginController plugin = TestSupport.Start(document, TestSupport.PieceAndCurve, TestSupport.FreeOrigin());
            // Cleared after Start, so RunPreflight finds no selected shapes.
            document.Selection.Clear();

            Assert.Equal("SELECTION_REQUIRED", Assert.Throws<InvalidOperationException>(() => plugin.RunPreflight(ProjectMode.Box)).Message);
        }
    }
}
