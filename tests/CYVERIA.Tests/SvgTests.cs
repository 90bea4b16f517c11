/*
 * Reading an exported SVG into millimetre geometry (SvgGeometryReader), and cleaning it before it
 * is read or sent (SvgProcessor).
 */
using System.IO;
using System.Linq;
using System.Xml;
using CYVERIA.CorelPlugin;
using Xunit;

namespace CYVERIA.Tests
{
    /// <summary>
    /// Covers how SVG is read into geometry (transforms, viewBox scaling, arcs, subpaths,
    /// visibility, holes) and how files are cleaned in place before use.
    /// </summary>
    public class SvgTests
    {
        /// <summary>
        /// The content hash returned by the reader is not checked here.
        /// </summary>
        private static GeometryDocument Read(string root, string shapes, double widthMm, double heightMm)
        {
            string hash;
            return SvgGeometryReader.Read(TestSupport.TempFile(root + shapes + "</svg>", ".svg"), widthMm, heightMm, out hash);
        }

        /// <summary>
        /// With no viewBox and a 100 by 100 mm size, one user unit is one millimetre.
        /// </summary>
        private static GeometryDocument Read(string shapes)
        {
            return Read("<svg xmlns='http://www.w3.org/2000/svg'>", shapes, 100, 100);
        }

        private static void AssertPoint(double x, double y, GeometryPoint point)
        {
            Assert.Equal(x, point.X, 6);
            Assert.Equal(y, point.Y, 6);
        }

        [Fact]
        public void TransformsApplyTheElementsOwnFirstThenEachParents()
        {
            // The rectangle is scaled by 2 to 20 by 10 and then moved 10 to the right, giving
            // (10,0) to (30,10) and area 200. The first line turns about (10,0), so (0,0) goes to
            // (10,-10). In the last line skewX applies before the matrix, so (1,1) skews to (2,1)
            // and then moves to (7,7).
            GeometryDocument document = Read(
                "<g transform='translate(10,0)'><rect width='10' height='5' transform='scale(2)'/></g>" +
                "<line x1='0' y1='0' x2='10' y2='0' transform='rotate(90 10 0)'/>" +
                "<line x1='0' y1='0' x2='1' y2='1' transform='matrix(1 0 0 1 5 6) skewX(45)'/>");

            GeometryPath rect = document.Paths[0];
            Assert.True(rect.Closed);
            AssertPoint(10, 0, rect.Points[0]);
            AssertPoint(30, 10, rect.Points[2]);
            Assert.Equal(200, rect.SignedAreaMm2, 6);
            AssertPoint(10, -10, document.Paths[1].Points[0]);
            AssertPoint(10, 0, document.Paths[1].Points[1]);
            AssertPoint(5, 6, document.Paths[2].Points[0]);
            AssertPoint(7, 7, document.Paths[2].Points[1]);
        }

        [Fact]
        public void TheViewBoxIsScaledOntoTheSelectionSize()
        {
            // The viewBox origin (10,20) is subtracted and the result is halved, because 200 by
            // 100 units maps onto 100 by 50 mm: (110,70) becomes (50,25).
            GeometryDocument document = Read("<svg xmlns='http://www.w3.org/2000/svg' viewBox='10 20 200 100'>", "<line x1='110' y1='70' x2='210' y2='120'/>", 100, 50);

            AssertPoint(50, 25, document.Paths[0].Points[0]);
            AssertPoint(100, 50, document.Paths[0].Points[1]);
            Assert.Equal(50, document.Bounds.Width, 6);
        }

        [Fact]
        public void ArcsAreSampledAroundTheirCentre()
        {
            // The first arc has radius 5 and centre (5,0); with sweep flag 1 it passes through y =
            // -5 and is sampled as 17 points. The second arc's radius of 1 cannot span its 4-unit
            // chord, so it is enlarged to 2 about the centre (22,0), and sweep flag 0 takes it
            // through y = 2.
            GeometryDocument document = Read("<path d='M0 0 A5 5 0 0 1 10 0'/><path d='M20 0 a1 1 0 0 0 4 0'/>");

            GeometryPath half = document.Paths[0];
            Assert.Equal(17, half.Points.Count);
            Assert.All(half.Points, point => Assert.Equal(5, GeometryMath.Distance(point, new GeometryPoint(5, 0)), 6));
            AssertPoint(10, 0, half.Points.Last());
            Assert.Equal(-5, half.Bounds.MinY, 6);
            GeometryPath scaled = document.Paths[1];
            Assert.All(scaled.Points, point => Assert.Equal(2, GeometryMath.Distance(point, new GeometryPoint(22, 0)), 6));
            Assert.Equal(2, scaled.Bounds.MaxY, 6);
        }

        [Fact]
        public void ALineAfterACloseStartsANewSubpath()
        {
            // Z closes the triangle (0,0), (10,0), (10,10), whose area is 50, and returns the pen
            // to (0,0), so the L draws a separate path from (0,0) to (0,10).
            GeometryDocument document = Read("<path d='M0 0 H10 V10 Z L0 10'/>");

            Assert.Equal(2, document.Paths.Count);
            Assert.Equal(50, System.Math.Abs(document.Paths[0].SignedAreaMm2), 6);
            AssertPoint(0, 0, document.Paths[1].Points[0]);
            AssertPoint(0, 10, document.Paths[1].Points[1]);
        }

        [Fact]
        public void HiddenShapesAreLeftOutButFlagged()
        {
            // A hidden group hides its child even when the child says inline; spaces inside a
            // style declaration are allowed; defs content is not drawn; text only sets a flag.
            // Only the rectangle at x = 10 remains.
            GeometryDocument document = Read(
                "<g display='none'><rect width='5' height='5' display='inline'/></g>" +
                "<rect width='5' height='5' style='fill:red; visibility : hidden'/>" +
                "<defs><rect width='5' height='5'/></defs>" +
                "<text x='0' y='0'>CYVERIA</text>" +
                "<rect x='10' width='5' height='5'/>");

            Assert.True(document.HasHiddenGeometry);
            Assert.True(document.HasEditableText);
            Assert.Equal(10, Assert.Single(document.Paths).Bounds.MinX, 6);
        }

        [Fact]
        public void HolesFollowTheFillRule()
        {
            // The first path nests three squares under even-odd, so the middle one is a hole. The
            // second path has two squares drawn the same way round under the default rule, so
            // neither is a hole. The third path's inner square is drawn the other way round under
            // nonzero, so it becomes a hole.
            GeometryDocument document = Read(
                "<path fill-rule='evenodd' d='M0 0 H30 V30 H0 Z M5 5 H25 V25 H5 Z M10 10 H20 V20 H10 Z'/>" +
                "<path d='M40 0 H70 V30 H40 Z M45 5 H65 V25 H45 Z'/>" +
                "<path style='fill-rule: nonzero' d='M80 0 H110 V30 H80 Z M85 5 V25 H105 V5 Z'/>");

            Assert.Equal(new[] { 0, 1, 2 }, document.Paths.Take(3).Select(path => path.ContainmentDepth));
            Assert.Equal(new[] { false, true, false }, document.Paths.Take(3).Select(path => path.IsHole));
            Assert.Equal(new[] { false, false }, document.Paths.Skip(3).Take(2).Select(path => path.IsHole));
            Assert.Equal(new[] { false, true }, document.Paths.Skip(5).Select(path => path.IsHole));
        }

        [Fact]
        public void CleaningRemovesScriptsHandlersAndOutsideLinksAndStampsTheSize()
        {
            string path = TestSupport.TempFile(
                "<svg xmlns='http://www.w3.org/2000/svg' xmlns:xlink='http://www.w3.org/1999/xlink'>" +
                "<script>alert(1)</script><rect id='a' onclick='steal()' width='5' height='5'/>" +
                "<a href='https://example.com/x'><use xlink:href='#a'/></a>" +
                "<image href='data:image/png;base64,AAAA'/><image xlink:href='file:///etc/passwd'/></svg>", ".svg");

            // The width is rounded to three decimals and written without trailing zeros, so
            // 12.34567 becomes 12.346 and 7 stays 7.
            SvgProcessor.NormalizeAndSanitize(path, 12.34567, 7);

            var document = new XmlDocument();
            document.Load(path);
            XmlElement root = document.DocumentElement;
            Assert.Equal("12.346mm", root.GetAttribute("width"));
            Assert.Equal("7mm", root.GetAttribute("height"));
            Assert.Equal("0 0 12.346 7", root.GetAttribute("viewBox"));
            Assert.Equal("host-selection", root.GetAttribute("data-cyveria-source"));
            Assert.Empty(document.GetElementsByTagName("script").Cast<XmlElement>());
            Assert.False(((XmlElement)document.GetElementsByTagName("rect")[0]).HasAttribute("onclick"));
            Assert.False(((XmlElement)document.GetElementsByTagName("a")[0]).HasAttribute("href"));
            // The in-document reference #a is kept on the use element.
            Assert.Equal("#a", ((XmlElement)document.GetElementsByTagName("use")[0]).GetAttribute("href", "http://www.w3.org/1999/xlink"));
            XmlNodeList images = document.GetElementsByTagName("image");
            // A data: image reference is kept.
            Assert.Equal("data:image/png;base64,AAAA", ((XmlElement)images[0]).GetAttribute("href"));
            // The file: reference was the image's only attribute, so removing it leaves none.
            Assert.Equal(0, images[1].Attributes.Count);
        }

        [Fact]
        public void CleaningRefusesWhatIsNotAnSvg()
        {
            string path = TestSupport.TempFile("<html><body/></html>", ".svg");

            // A root other than svg is refused with an InvalidDataException whose message is the
            // code SVG_ROOT_REQUIRED.
            Assert.Equal("SVG_ROOT_REQUIRED", Assert.Throws<InvalidDataException>(() => SvgProcessor.NormalizeAndSanitize(path, 10, 10)).Message);
        }
    }
}
