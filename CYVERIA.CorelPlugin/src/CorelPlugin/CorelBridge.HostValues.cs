/*
 * Builds diagnostic strings and checked values from the drawing application's objects, read
 * late-bound through dynamic calls and reflection. Each read is wrapped so that a failing member
 * drops or marks one field instead of aborting.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Web.Script.Serialization;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Joins fields with ":", e.g. "3:1:id:x:y:w:h:angle:nodes:length". A failed axis read
        /// gives "?" and keeps its slot, but a failed StaticID or curve read is simply skipped, so
        /// the field count can vary.
        /// </summary>
        private static string ReadShapeFingerprint(dynamic shape, int index, int type)
        {
            var values = new List<string> { index.ToString(CultureInfo.InvariantCulture), type.ToString(CultureInfo.InvariantCulture) };
            try { values.Add(Convert.ToString(shape.StaticID, CultureInfo.InvariantCulture)); } catch { }
            var axisNames = new[] { "PositionX", "PositionY", "SizeWidth", "SizeHeight", "RotationAngle" };
            foreach (var name in axisNames)
            {
                try
                {
                    object value = shape.GetType().InvokeMember(name, BindingFlags.GetProperty, null, shape, null);
                    // "0.####" rounds to at most four decimals, e.g. 12.345678 becomes "12.3457"
                    // and 5.0 becomes "5".
                    values.Add(Convert.ToDouble(value, CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.InvariantCulture));
                }
                catch { values.Add("?"); }
            }
            try { values.Add(Convert.ToInt32(shape.Curve.Nodes.Count, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)); } catch { }
            try { values.Add(Convert.ToDouble(shape.Curve.Length, CultureInfo.InvariantCulture).ToString("0.####", CultureInfo.InvariantCulture)); } catch { }
            return string.Join(":", values.ToArray());
        }

        private static string ReadPageUnit(dynamic document)
        {
            // Any failure in the chain, including a missing active page, returns "n/a".
            try { return UnitName(SafeInt(document.ActivePage.Unit)); }
            catch { return "n/a"; }
        }

        private static void ValidateDimension(double value)
        {
            // Zero is accepted; negatives, NaN and infinities are rejected.
            if (double.IsNaN(value) || double.IsInfinity(value) || value < 0) throw new InvalidDataException("INVALID_SELECTION_BOUNDS");
        }
        private object EnumValue(string name, int value)
        {
            // The first loaded assembly that defines the named enum wins. If none does, the plain
            // int is returned.
            foreach (var assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                var type = assembly.GetType("Corel.Interop.VGCore." + name, false);
                if (type != null && type.IsEnum) return Enum.ToObject(type, value);
            }
            return value;
        }
    }
}
