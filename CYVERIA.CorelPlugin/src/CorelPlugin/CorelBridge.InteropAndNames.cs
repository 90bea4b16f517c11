/*
 * Exposes Spanish display names for unit and shape-type codes, reads numbers without throwing, and
 * deletes day-old temporary selection SVG files. Interop types are found by name among the
 * assemblies already loaded. If a type is missing, the interop assembly is loaded from the host
 * executable's folder and the lookup runs again. The logger field holds the result of that load
 * attempt.
 */
using System;
using System.Globalization;
using System.IO;
using System.Reflection;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Passing false to GetType returns null instead of throwing, so the loop keeps going until
        /// an assembly has the type, and the method returns null if none does.
        /// </summary>
        private static Type FindInteropType(string name)
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                Type type = assembly.GetType("Corel.Interop.VGCore." + name, false);
                if (type != null) return type;
            }
            return null;
        }

        private Type EnsureInteropType(string name)
        {
            // Loading from disk happens only when the type is not already available.
            Type type = FindInteropType(name);
            if (type != null) return type;

            try
            {
                string executable = System.Diagnostics.Process.GetCurrentProcess().MainModule.FileName;
                string assemblies = Path.Combine(Path.GetDirectoryName(executable), "Assemblies");
                string candidate = Path.Combine(assemblies, "Corel.Interop.VGCore.dll");
                if (File.Exists(candidate))
                {
                    Assembly.LoadFrom(candidate);
                    _logger.Info("svg-export interop_assembly_loaded=yes");
                }
                else
                {
                    _logger.Info("svg-export interop_assembly_loaded=no");
                }
            }
            catch (Exception ex)
            {
                // A load failure is logged rather than thrown, so callers still receive the result
                // of the second lookup.
                _logger.Error("svg-export-interop-load", ex);
            }

            // This can still be null, so callers must check it.
            return FindInteropType(name);
        }

        private static int SafeInt(object value)
        {
            // A non-numeric string or an overflowing value such as "99999999999" returns 0, which
            // cannot be told apart from a real zero.
            try { return Convert.ToInt32(value, CultureInfo.InvariantCulture); }
            catch { return 0; }
        }

        public static string UnitName(int unit)
        {
            switch (unit)
            {
                case 1: return "in";
                case 2: return "ft";
                case 3: return "mm";
                case 4: return "cm";
                case 5: return "px";
                case 7: return "m";
                case 14: return "pt";
                // An unlisted code such as 9 becomes "unidad Corel 9".
                default: return "unidad Corel " + unit.ToString(CultureInfo.InvariantCulture);
            }
        }

        public static string ShapeTypeName(int type)
        {
            switch (type)
            {
                case 1: return "rectángulo";
                case 2: return "elipse";
                case 3: return "curva";
                case 4: return "polígono";
                case 5: return "mapa de bits";
                case 6: return "texto";
                case 7: return "grupo";
                case 11: return "extrusión";
                case 12: return "objeto OLE";
                case 23: return "símbolo";
                case 27: return "EPS";
                default: return "objeto " + type.ToString(CultureInfo.InvariantCulture);
            }
        }

        private static void CleanupOldTemporaryFiles(string directory)
        {
            // The cutoff is computed in UTC to match GetLastWriteTimeUtc: a file written 25 hours
            // ago is deleted, and one written 23 hours ago is kept.
            DateTime cutoff = DateTime.UtcNow.AddDays(-1);
            foreach (string path in Directory.GetFiles(directory, "selection-*.svg"))
            {
                try
                {
                    if (File.GetLastWriteTimeUtc(path) < cutoff) File.Delete(path);
                }
                catch { }
            }
        }
    }
}
