/*
 * The preflight rules, run as the plug-in runs them: PreflightCoordinator with the embedded rules
 * on an SVG file whose user units are millimetres. Each shape lies apart from the others, so each
 * rule's issue can be told by its paths and locations.
 */
using System.Linq;
using CYVERIA.CorelPlugin;
using Xunit;

namespace CYVERIA.Tests
{
    /// <summary>
    /// Each test runs the coordinator, with the rules from ManufacturingRules.Load, on shapes drawn
    /// in a 300 by 100 viewBox mapped onto a 300 by 100 mm selection, so one user unit is one
    /// millimetre and expected coordinates can be read straight from the SVG.
    /// </summary>
    public class PreflightRulesTests
    {
        /// <summary>
        /// The count argument becomes the snapshot's selection count and is kept apart from the
        /// shapes, so a test can pass zero to exercise the empty-selection path; every call writes
        /// a fresh temporary file.
        /// </summary>
        private static PreflightResult Analyze(string shapes, ProjectMode mode, int count)
        {
            string svg = "<svg xmlns=\"http://www.w3.org/2000/svg\" viewBox=\"0 0 300 100\">" + shapes + "</svg>";
            var selection = new SelectionSnapshot { Count = count, WidthMm = 300, HeightMm = 100 };
            return new PreflightCoordinator(ManufacturingRules.Load()).Analyze(TestSupport.TempFile(svg, ".svg"), selection, mode);
        }

        /// <summary>
        /// Elements are the shapes' 1-based positions in the markup and become ids such as
        /// element-3-path-1; locations are flattened x,y pairs, so (90, 5, 85, 10) means two
        /// points, each compared to 3 decimals.
        /// </summary>
        internal static void AssertIssue(PreflightIssue issue, IssueSeverity severity, string[] elements, params double[] locations)
        {
            Assert.Equal(severity, issue.Severity);
            Assert.Equal(elements.Select(element => "element-" + element + "-path-1"), issue.GeometryRefs);
            Assert.Equal(locations.Length / 2, issue.Locations.Count);
            for (int index = 0; index < issue.Locations.Count; index++)
            {
                Assert.Equal(locations[2 * index], issue.Locations[index].X, 3);
                Assert.Equal(locations[2 * index + 1], issue.Locations[index].Y, 3);
            }
        }

        /// <summary>
        /// Assert.Single fails on zero or on several matches, so the code must appear exactly once
        /// with exactly these path ids in this order.
        /// </summary>
        private static PreflightIssue Issue(PreflightResult result, string code, params string[] elements)
        {
            return Assert.Single(result.Issues, issue => issue.Code == code && issue.GeometryRefs.SequenceEqual(elements.Select(element => "element-" + element + "-path-1")));
        }

        [Fact]
        public void BoxModeReportsEachRuleOnItsPathsAndPlaces()
        {
            // Shapes are numbered by order: 1 is open, 2 is 0.5 mm wide, 3 and 4 are identical, 5
            // and 6 overlap, 7 and 8 share the edge x = 110, 9 contains 10, 11 has zero length,
            // and 12 is a square with an even-odd hole.
            PreflightResult result = Analyze(
                "<path d='M10 10 L30 10'/>" +
                "<rect x='40' y='0' width='0.5' height='20'/>" +
                "<rect x='60' y='0' width='10' height='10'/><rect x='60' y='0' width='10' height='10'/>" +
                "<rect x='80' y='0' width='10' height='10'/><rect x='85' y='5' width='10' height='10'/>" +
                "<rect x='100' y='0' width='10' height='10'/><rect x='110' y='0' width='10' height='10'/>" +
                "<rect x='130' y='0' width='40' height='40'/><rect x='140' y='10' width='10' height='10'/>" +
                "<path d='M5 50 L5 50'/>" +
                "<path fill-rule='evenodd' d='M200 0 H230 V30 H200 Z M210 10 H220 V20 H210 Z'/>", ProjectMode.Box, 12);

            // The sorted list holds each code once and nothing more, so shape 12's hole raises no
            // issue at all.
            Assert.Equal(new[] { "DEGENERATE", "DUPLICATE", "OPEN_PATH_BOX", "OVERLAP", "SMALL_GEOMETRY", "SOLID_INTERIOR", "TOUCHING" }, result.Issues.Select(issue => issue.Code).OrderBy(code => code));
            AssertIssue(Issue(result, "OPEN_PATH_BOX", "1"), IssueSeverity.Error, new[] { "1" }, 10, 10, 30, 10);
            // The single location is the centre of the 0.5 by 20 rectangle: 40 + 0.5 / 2 = 40.25
            // and 20 / 2 = 10.
            AssertIssue(Issue(result, "SMALL_GEOMETRY", "2"), IssueSeverity.Warning, new[] { "2" }, 40.25, 10);
            AssertIssue(Issue(result, "DUPLICATE", "3", "4"), IssueSeverity.Error, new[] { "3", "4" }, 65, 5);
            // The two locations are where the edges cross: the right edge x = 90 of shape 5 meets
            // the top edge y = 5 of shape 6, and the left edge x = 85 of shape 6 meets the bottom
            // edge y = 10 of shape 5.
            AssertIssue(Issue(result, "OVERLAP", "5", "6"), IssueSeverity.Warning, new[] { "5", "6" }, 90, 5, 85, 10);
            Assert.Equal(IssueSeverity.Warning, Issue(result, "TOUCHING", "7", "8").Severity);
            // The location is the centre of the inner square, which spans 140 to 150 and 10 to 20.
            AssertIssue(Issue(result, "SOLID_INTERIOR", "9", "10"), IssueSeverity.Warning, new[] { "9", "10" }, 145, 15);
            AssertIssue(Issue(result, "DEGENERATE", "11"), IssueSeverity.Error, new[] { "11" }, 5, 50);
        }

        [Fact]
        public void AnEmptySelectionStopsTheCommonChecks()
        {
            // With no shapes and a count of zero, only EMPTY_SELECTION is reported; no other check
            // adds an issue.
            PreflightResult result = Analyze(string.Empty, ProjectMode.Box, 0);

            Assert.Equal("EMPTY_SELECTION", Assert.Single(result.Issues).Code);
        }

        [Fact]
        public void NeonModeReportsEndsSpacingCurvesAndCornersThenASummary()
        {
            // Shape 1 turns a right angle at (30,10), shape 2 is a half circle of radius 2, shapes
            // 3 and 4 run parallel 3 mm apart, and shape 6 starts 0.03 mm after shape 5 ends.
            PreflightResult result = Analyze(
                "<polyline points='10,10 30,10 30,30'/>" +
                "<path d='M60 20 A2 2 0 0 1 64 20'/>" +
                "<path d='M100 10 L140 10'/><path d='M100 13 L140 13'/>" +
                "<path d='M180 10 L200 10'/><path d='M200.03 10 L220 10'/>", ProjectMode.NeonFlex, 6);

            // One endpoint issue per open path, six in all.
            Assert.Equal(6, result.Issues.Count(issue => issue.Code == "NEON_ENDPOINTS"));
            AssertIssue(Issue(result, "NEON_ENDPOINTS", "1"), IssueSeverity.Info, new[] { "1" }, 10, 10, 30, 30);
            AssertIssue(Issue(result, "NEON_SHARP_CORNER", "1"), IssueSeverity.Warning, new[] { "1" }, 30, 10);
            PreflightIssue radius = Issue(result, "NEON_RADIUS", "2");
            Assert.Equal(new object[] { 4.1 }, radius.MessageValues);
            Assert.Equal(15, radius.Locations.Count);
            PreflightIssue spacing = Issue(result, "NEON_SPACING", "3", "4");
            // Both locations are the start points of the parallel lines, (100,10) and (100,13),
            // and the first message value 3.0 is the distance between them.
            AssertIssue(spacing, IssueSeverity.Warning, new[] { "3", "4" }, 100, 10, 100, 13);
            Assert.Equal(new object[] { 3.0, 8.2 }, spacing.MessageValues);
            AssertIssue(Issue(result, "NEON_NEAR_ENDPOINTS", "5", "6"), IssueSeverity.Warning, new[] { "5", "6" }, 200, 10, 200.03, 10);
            // The 0.03 mm gap raises a spacing issue as well as the near-endpoint issue, with the
            // measured gap as its first value.
            Assert.Equal(new object[] { 0.03, 8.2 }, Issue(result, "NEON_SPACING", "5", "6").MessageValues);
            PreflightIssue summary = result.Issues.Last();
            Assert.Equal("NEON_SUMMARY", summary.Code);
            // Six paths give 12 ends, two per open path.
            Assert.Equal(new object[] { 6, 12, "166.24" }, summary.MessageValues);
            // Twelve is 6 endpoint issues plus one each for the sharp corner, the radius, the two
            // spacing pairs and the near endpoints, plus the summary.
            Assert.Equal(12, result.Issues.Count);
        }
    }
}
