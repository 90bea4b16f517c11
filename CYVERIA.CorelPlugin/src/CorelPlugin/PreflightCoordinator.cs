/*
 * Runs one preflight pass: reads the exported SVG into geometry sized to the selection, then runs
 * the common checks followed by either the box or the neon checks on one shared context. It
 * packages the resulting issues with path and endpoint counts, total length, the geometry hash and
 * the elapsed time.
 */
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    public sealed class PreflightCoordinator
    {
        private readonly ManufacturingRules _rules;

        public PreflightCoordinator(ManufacturingRules rules)
        {
            // A null rules argument falls back to loaded rules.
            _rules = rules ?? ManufacturingRules.Load();
        }

        public PreflightResult Analyze(string svgPath, SelectionSnapshot selection, ProjectMode mode)
        {
            var watch = System.Diagnostics.Stopwatch.StartNew();
            var geometryHash = string.Empty;
            var document = SvgGeometryReader.Read(svgPath, selection.WidthMm, selection.HeightMm, out geometryHash);
            var context = new PreflightContext(document, selection, mode, _rules);
            PreflightCommon.Analyze(context);
            // Any mode other than Box runs the neon checks.
            if (mode == ProjectMode.Box)
                PreflightBox.Analyze(context);
            else
                PreflightNeon.Analyze(context);
            watch.Stop();
            return new PreflightResult
            {
                Mode = mode,
                SelectionSignature = selection.Signature,
                GeometryHash = geometryHash,
                Issues = context.Issues,
                PathCount = document.Paths.Count,
                EndpointCount = document.Paths.Where(path => !path.Closed).Count() * 2,
                TotalLengthMm = document.Paths.Sum(path => path.LengthMm),
                Duration = watch.Elapsed
            };
        }
    }
}
