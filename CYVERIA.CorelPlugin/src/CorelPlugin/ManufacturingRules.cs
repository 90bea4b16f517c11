/*
 * Loads production limits for box and neon work from a JSON resource embedded in the executing
 * assembly. It exposes them as read-only millimetre values. Load is the only way to build an
 * instance. Missing sections, missing keys and unparseable values each fall back to a per-key
 * default, so only a missing resource fails. Some limits are derived from others on each read
 * rather than stored.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using System.Web.Script.Serialization;

namespace CYVERIA.CorelPlugin
{
    public sealed class ManufacturingRules
    {
        public double GeometryEpsilonMm { get; private set; }
        public double MaximumDimensionMm { get; private set; }
        public double BoxMinimumPieceDimensionMm { get; private set; }
        public double BoxMinimumPieceAreaMm2 { get; private set; }
        public double BoxMinimumWallMm { get; private set; }
        public double NeonWidthMm { get; private set; }
        public double NeonWallThicknessMm { get; private set; }
        /// <summary>
        /// With the defaults, 5.8 + 2 × 1.2 = 8.2 mm, so NeonMinimumRadiusMm below comes to 4.1 mm.
        /// </summary>
        public double NeonPhysicalPathWidthMm { get { return NeonWidthMm + 2.0 * NeonWallThicknessMm; } }
        public double NeonMinimumRadiusMm { get { return NeonPhysicalPathWidthMm / 2.0; } }
        public double NeonMinimumGeometryMm { get; private set; }
        public double NeonSamplingChordErrorMm { get; private set; }
        public double NeonSamplingCleanupErrorMm { get; private set; }
        /// <summary>
        /// With the defaults, max(0.025 × 2, 0.001) = 0.05 mm; the epsilon only wins when the chord
        /// error is below half of it.
        /// </summary>
        public double NeonNearEndpointMm { get { return Math.Max(NeonSamplingChordErrorMm * 2.0, GeometryEpsilonMm); } }
        public double NeonEndpointClearanceFactor { get; private set; }
        public double NeonCutSpacingFactor { get; private set; }
        public double NeonTunnelLengthFactor { get; private set; }

        private ManufacturingRules() { }

        public static ManufacturingRules Load()
        {
            var assembly = Assembly.GetExecutingAssembly();
            // The name must match the embedded file's manifest resource name exactly; any mismatch
            // returns null and becomes the MISSING error below.
            using (var stream = assembly.GetManifestResourceStream("CYVERIA.CorelPlugin.ManufacturingRules.json"))
            {
                if (stream == null) throw new InvalidDataException("MANUFACTURING_RULES_MISSING");
                string document;
                using (var reader = new StreamReader(stream, Encoding.UTF8)) document = reader.ReadToEnd();
                var root = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(document);
                // Absent or non-object sections come back as empty dictionaries, so every key
                // inside them takes its default.
                var box = Object(root, "box");
                var neon = Object(root, "neon");
                return new ManufacturingRules
                {
                    GeometryEpsilonMm = Number(root, "geometryEpsilonMm", 0.001),
                    MaximumDimensionMm = Number(root, "maximumDimensionMm", 1000000.0),
                    BoxMinimumPieceDimensionMm = Number(box, "minimumPieceDimensionMm", 1.0),
                    BoxMinimumPieceAreaMm2 = Number(box, "minimumPieceAreaMm2", 1.0),
                    BoxMinimumWallMm = Number(box, "minimumWallMm", 0.8),
                    NeonWidthMm = Number(neon, "neonWidthMm", 5.8),
                    NeonWallThicknessMm = Number(neon, "wallThicknessMm", 1.2),
                    NeonMinimumGeometryMm = Number(neon, "minimumGeometryMm", 0.05),
                    NeonSamplingChordErrorMm = Number(neon, "samplingChordErrorMm", 0.025),
                    NeonSamplingCleanupErrorMm = Number(neon, "samplingCleanupErrorMm", 0.002),
                    NeonEndpointClearanceFactor = Number(neon, "minimumEndpointClearanceFactor", 0.9),
                    NeonCutSpacingFactor = Number(neon, "minimumCutSpacingFactor", 0.8),
                    NeonTunnelLengthFactor = Number(neon, "minimumTunnelLengthFactor", 1.1)
                };
            }
        }

        /// <summary>
        /// Returns the nested object under key only when it is a string-keyed dictionary. A null
        /// parent, a missing key, or an array or number yields a new empty dictionary, never null.
        /// </summary>
        private static IDictionary<string, object> Object(IDictionary<string, object> values, string key)
        {
            object value;
            if (values != null && values.TryGetValue(key, out value) && value is IDictionary<string, object>)
            {
                return (IDictionary<string, object>)value;
            }
            return new Dictionary<string, object>();
        }

        private static double Number(IDictionary<string, object> values, string key, double fallback)
        {
            object value;
            double parsed;
            // Values are turned into text and reparsed, both with the invariant culture, so numbers
            // and numeric strings such as "2.5" are both read. Null parents, missing keys and text
            // that is not a number return the fallback.
            if (values == null || !values.TryGetValue(key, out value) || !double.TryParse(Convert.ToString(value, CultureInfo.InvariantCulture), NumberStyles.Float, CultureInfo.InvariantCulture, out parsed)) return fallback;
            return parsed;
        }
    }
}
