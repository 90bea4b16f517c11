/*
 * Measures the selected artwork and reports its width and height in millimetres, and supports
 * export by naming the export range, checking that the output file exists and is not empty, and
 * deleting temporary files without raising errors. The bounding box is read through the host's COM
 * object and each dimension is converted by the host's own unit conversion. When that conversion
 * call fails, a fixed factor table is used instead, and the switch to the fallback is logged. The
 * host version read when logging is stored in HostVersion and HostMajorVersion, so those
 * properties hold a value only after LogCorelHost has run.
 */
using System;
using System.Globalization;
using System.IO;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Codes 1 and 2 map to range names. Any other code is returned as its invariant decimal
        /// string, so 7 becomes "7".
        /// </summary>
        private static string ExportRangeName(int exportRange)
        {
            switch (exportRange)
            {
                case CdrCurrentPage:
                    return "cdrCurrentPage";
                case CdrSelection:
                    return "cdrSelection";
                default:
                    return exportRange.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static void EnsureSvgWasWritten(string output)
        {
            // A file that is missing and a file of zero bytes are both treated as a failed export.
            if (!File.Exists(output) || new FileInfo(output).Length <= 0L)
            {
                throw new IOException("COREL_SVG_NOT_WRITTEN");
            }
        }


        /// <summary>
        /// Every exception is swallowed, so a locked or protected file is simply left in place.
        /// </summary>
        private static void TryDeleteFile(string path)
        {
            try
            {
                if (File.Exists(path))
                {
                    File.Delete(path);
                }
            }
            catch
            {
            }
        }

        private void LogCorelHost()
        {
            string version = "unknown";
            string major = "unknown";
            string build = "unknown";
            // Each property is read in its own try, so one failing read leaves only that value as
            // "unknown". The ?? also maps a null result to "unknown".
            try { version = Convert.ToString(_application.Version, CultureInfo.InvariantCulture) ?? "unknown"; } catch { }
            try { major = Convert.ToString(_application.VersionMajor, CultureInfo.InvariantCulture) ?? "unknown"; } catch { }
            // The build number is logged but, unlike the version and major version, it is not
            // stored in a property.
            try { build = Convert.ToString(_application.VersionBuild, CultureInfo.InvariantCulture) ?? "unknown"; } catch { }
            HostVersion = version;
            HostMajorVersion = major;
            _logger.Info("corel-host version=" + PluginLogger.Redact(version) + " major=" + PluginLogger.Redact(major) + " build=" + PluginLogger.Redact(build));
        }

        private SelectionBounds GetSelectionBoundsInMillimeters(dynamic document, dynamic range)
        {
            double x = 0.0;
            double y = 0.0;
            double width = 0.0;
            double height = 0.0;
            try
            {
                // The host fills the four ref arguments. Only width and height are converted
                // later, while x and y stay in the document's raw units.
                range.GetBoundingBox(ref x, ref y, ref width, ref height, false);
            }
            catch (Exception exception)
            {
                // Any host failure is rewrapped under a fixed message code, and the original
                // exception is kept as the inner exception.
                throw new InvalidOperationException("COREL_BOUNDING_BOX_UNAVAILABLE", exception);
            }
            int documentUnit = SafeInt(document.Unit);
            string pageUnit = ReadPageUnit(document);
            double widthMm = ConvertToMillimeters(width, documentUnit);
            double heightMm = ConvertToMillimeters(height, documentUnit);
            // Validation runs on the converted millimetre values, not on the raw host values.
            ValidateDimension(widthMm);
            ValidateDimension(heightMm);
            return new SelectionBounds
            {
                RawX = x,
                RawY = y,
                RawWidth = width,
                RawHeight = height,
                WidthMm = widthMm,
                HeightMm = heightMm,
                DocumentUnitCode = documentUnit,
                DocumentUnit = UnitName(documentUnit),
                PageUnit = pageUnit
            };
        }

        private double ConvertToMillimeters(double value, int sourceUnit)
        {
            try
            {
                // CdrMillimeter, code 3, is the conversion target. The fallback table gives code 3
                // a factor of 1.0, so both paths agree on millimetres.
                return Convert.ToDouble(_application.ConvertUnits(value, EnumValue("cdrUnit", sourceUnit), EnumValue("cdrUnit", CdrMillimeter)), CultureInfo.InvariantCulture);
            }
            catch (Exception exception)
            {
                double converted;
                if (!TryConvertToMillimeters(value, sourceUnit, out converted))
                {
                    throw new InvalidOperationException("COREL_UNIT_CONVERSION_FAILED", exception);
                }
                _logger.Info("selection-bounds official ConvertUnits unavailable; manual conversion used for " + UnitName(sourceUnit) + ".");
                return converted;
            }
        }

        /// <summary>
        /// Returns the value multiplied by a fixed per-code factor. For example, value 2 with code
        /// 1 gives 2 × 25.4 = 50.8. Codes 15 and 16 share the factor 0.25.
        /// </summary>
        public static bool TryConvertToMillimeters(double value, int sourceUnit, out double millimeters)
        {
            double factor;
            switch (sourceUnit)
            {
                case 0:
                    factor = 0.0001;
                    break;
                case 1:
                    factor = 25.4;
                    break;
                case 2:
                    factor = 304.8;
                    break;
                case 3:
                    factor = 1.0;
                    break;
                case 4:
                    factor = 10.0;
                    break;
                case 5:
                    factor = 25.4 / 96.0;
                    break;
                case 6:
                    factor = 1609344.0;
                    break;
                case 7:
                    factor = 1000.0;
                    break;
                case 8:
                    factor = 1000000.0;
                    break;
                case 9:
                    factor = 0.3759715104;
                    break;
                case 10:
                    factor = 1.9402777777777775;
                    break;
                case 11:
                    factor = 914.4;
                    break;
                case 12:
                    factor = 4.233333333333333;
                    break;
                case 13:
                    factor = 4.5116581248;
                    break;
                case 14:
                    factor = 0.35277777777777775;
                    break;
                case 15:
                case 16:
                    factor = 0.25;
                    break;
                default:
                    // For an unknown code, the output is set to 0 and false is returned, so the
                    // caller has to check the result before using the value.
                    millimeters = 0.0;
                    return false;
            }
            millimeters = value * factor;
            return true;
        }
    }
}
