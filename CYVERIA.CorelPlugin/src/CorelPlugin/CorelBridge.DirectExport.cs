/*
 * Exports a document to an SVG file at `output`, first through a reflected five-parameter Export
 * method on a COM interface type, then through dynamic dispatch. The typed path rebinds a COM
 * object to that interface and converts the integers to the method's enum parameter types. It
 * returns after EnsureSvgWasWritten. Each failed attempt is logged and the output file deleted
 * before the next one, and the final three-argument call is not caught here.
 */
using System;
using System.Linq;
using System.Reflection;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Windows;
using System.Windows.Controls;

namespace CYVERIA.CorelPlugin {
    public sealed partial class CorelBridge {
        private void ExportSvgDirect(object document, string output, int exportRange) {
            Type documentType = EnsureInteropType("IVGDocument");
            object resolvedDocument = document;
            // Rebinding through IUnknown happens only for a COM object that does not already match
            // the interface, while a non-COM object goes straight to late binding.
            if (documentType != null && !documentType.IsInstanceOfType(resolvedDocument) && Marshal.IsComObject(document)) {
                IntPtr unknown = Marshal.GetIUnknownForObject(document);
                try {
                    resolvedDocument = Marshal.GetTypedObjectForIUnknown(unknown, documentType);
                } finally {
                    // The IUnknown reference must be released even when the typed cast throws, or
                    // the COM reference count stays raised.
                    Marshal.Release(unknown);
                }
            }

            if (documentType != null && documentType.IsInstanceOfType(resolvedDocument)) {
                // The first five-parameter Export found is used, and parameters 1 and 2 are taken
                // as the filter and range enums.
                MethodInfo exportMethod = documentType.GetMethods()
                    .FirstOrDefault(method => string.Equals(method.Name, "Export", StringComparison.Ordinal)
                        && method.GetParameters().Length == 5);
                if (exportMethod != null) {
                    ParameterInfo[] parameters = exportMethod.GetParameters();
                    object filter = Enum.ToObject(parameters[1].ParameterType, CdrSvg);
                    object range = Enum.ToObject(parameters[2].ParameterType, exportRange);
                    try {
                        _logger.Info("svg-export invocation=typed-interop method=Export range=" + ExportRangeName(exportRange));
                        exportMethod.Invoke(resolvedDocument, new object[] { output, filter, range, null, null });
                        EnsureSvgWasWritten(output);
                        return;
                    } catch (TargetInvocationException error) {
                        // Reflection wraps the call's exception, so the inner one is logged when
                        // present.
                        Exception inner = error.InnerException ?? error;
                        _logger.Error("svg-export-typed-export", inner);
                        TryDeleteFile(output);
                    } catch (Exception error) {
                        _logger.Error("svg-export-typed-export", error);
                        TryDeleteFile(output);
                    }
                }
            }

            // This runs when the interop type is missing, the interface does not match, no
            // five-parameter Export exists, or the typed call failed.
            _logger.Info("svg-export invocation=late-bound method=Export range=" + ExportRangeName(exportRange) + " interop_available=" + (documentType == null ? "no" : "yes") + " interface_match=" + (documentType != null && documentType.IsInstanceOfType(resolvedDocument) ? "yes" : "no"));
            try {
                ((dynamic)document).Export(output, EnumValue("cdrFilter", CdrSvg), EnumValue("cdrExportRange", exportRange), Type.Missing, Type.Missing);
            } catch (Exception error) {
                // A retry with three arguments follows, and its failure propagates to the caller.
                _logger.Error("svg-export-late-export-five-arguments", error);
                TryDeleteFile(output);
                ((dynamic)document).Export(output, EnumValue("cdrFilter", CdrSvg), EnumValue("cdrExportRange", exportRange));
            }
        }
    }
}
