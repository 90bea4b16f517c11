/*
 * Converts a length given in a named unit to millimetres, accepting short or long names in any
 * case and with surrounding spaces.
 */
using System;
namespace CYVERIA.Shared
{
    public static class UnitConverter
    {
        public static double ToMillimeters(double value, string unit)
        {
            string normalized = (unit ?? string.Empty).Trim().ToLowerInvariant();
            if (normalized == "mm" || normalized == "millimeter" || normalized == "millimetre") return value;
            if (normalized == "cm" || normalized == "centimeter" || normalized == "centimetre") return value * 10;
            if (normalized == "in" || normalized == "inch" || normalized == "inches") return value * 25.4;
            // Points use 25.4/72 mm and pixels use 25.4/96 mm, following the inch-based CSS
            // definitions. Any other unit, including null or empty, throws
            // ArgumentOutOfRangeException.
            if (normalized == "pt" || normalized == "point" || normalized == "points") return value * 0.35277777777777775;
            if (normalized == "px" || normalized == "pixel" || normalized == "pixels") return value * 0.26458333333333334;
            throw new ArgumentOutOfRangeException("unit", unit, "UNSUPPORTED_UNIT");
        }
    }
}
