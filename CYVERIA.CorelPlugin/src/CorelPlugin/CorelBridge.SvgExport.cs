/*
 * Exports the active selection to a uniquely named SVG file in a CYVERIA folder under the system
 * temp path and returns that path. Three exporters run in turn: the object from BeginSvgExport is
 * finished, then ExportSvgDirect is tried, then ExportThroughTemporaryDocument. After each attempt
 * EnsureSvgWasWritten checks the file, and TryDeleteFile clears the path before the next one.
 * BeginSvgExport prefers an early-bound ExportEx call on the interop IVGDocument type, found by
 * reflection. It falls back to a late-bound dynamic call when that type is missing, does not
 * match, or throws.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        public string ExportSelectionSvg(SelectionSnapshot snapshot)
        {
            // This check runs before any file system work, so a missing selection never creates
            // the temp folder.
            if (snapshot == null || !snapshot.HasSelection)
            {
                throw new InvalidOperationException("SELECTION_REQUIRED");
            }
            string directory = Path.Combine(Path.GetTempPath(), "CYVERIA");
            Directory.CreateDirectory(directory);
            CleanupOldTemporaryFiles(directory);
            // The GUID in "N" format is 32 hex digits without hyphens, so every call gets its own
            // file name.
            string output = Path.Combine(directory, "selection-" + Guid.NewGuid().ToString("N") + ".svg");
            dynamic document = _application.ActiveDocument;
            dynamic selection = _application.ActiveSelectionRange;
            // The live selection is checked as well as the snapshot. A count of zero or less fails
            // with the same message code as a missing snapshot.
            if (document == null || selection == null ||
                Convert.ToInt32(selection.Count, CultureInfo.InvariantCulture) <= 0)
            {
                throw new InvalidOperationException("SELECTION_REQUIRED");
            }
            // Kept so the final AggregateException can hold all three failures in the order they
            // were attempted.
            Exception exportExFailure = null;
            try
            {
                dynamic exportFilter = BeginSvgExport(document, output, CdrSelection);
                // A null result is turned into an exception, so it enters the same fallback chain
                // as a thrown error.
                if (exportFilter == null)
                {
                    throw new IOException("COREL_EXPORT_FILTER_UNAVAILABLE");
                }
                exportFilter.Finish();
                EnsureSvgWasWritten(output);
            }
            catch (Exception ex)
            {
                exportExFailure = ex;
                _logger.Error("svg-export-exportex-failed", ex);
                // Each fallback first clears the output path, so EnsureSvgWasWritten only judges
                // what the next exporter writes.
                TryDeleteFile(output);
                try
                {
                    ExportSvgDirect(document, output, CdrSelection);
                    EnsureSvgWasWritten(output);
                    _logger.Info("svg-export fallback=document.Export result=success");
                }
                catch (Exception directException)
                {
                    _logger.Error("svg-export-direct-failed", directException);
                    TryDeleteFile(output);
                    try
                    {
                        ExportThroughTemporaryDocument(selection, snapshot, output);
                        EnsureSvgWasWritten(output);
                        _logger.Info("svg-export fallback=temporary-document result=success");
                    }
                    catch (Exception tempDocumentException)
                    {
                        _logger.Error("svg-export-temporary-document-failed", tempDocumentException);
                        TryDeleteFile(output);
                        // The outer message is a fixed code. The three causes are carried in
                        // InnerException as an AggregateException.
                        throw new InvalidOperationException("COREL_SVG_EXPORT_FAILED",
                            new AggregateException(new Exception[]
                            {
                                exportExFailure, directException, tempDocumentException
                            }));
                    }
                }
            }
            _logger.Info("SVG de selección exportado en carpeta temporal.");
            return output;
        }

        private object BeginSvgExport(
            dynamic document, string output, int exportRange)
        {
            object com = document;
            Type documentType = EnsureInteropType("IVGDocument");
            object typedObject = com;
            // When the wrapper does not already implement the interop type, a typed wrapper is
            // built from its IUnknown. The reference taken by GetIUnknownForObject is released in
            // finally, even if wrapping fails.
            if (documentType != null && !documentType.IsInstanceOfType(typedObject) &&
                Marshal.IsComObject(com))
            {
                IntPtr unknown = Marshal.GetIUnknownForObject(com);
                try
                {
                    typedObject = Marshal.GetTypedObjectForIUnknown(unknown, documentType);
                }
                finally
                {
                    Marshal.Release(unknown);
                }
            }
            if (documentType != null && documentType.IsInstanceOfType(typedObject))
            {
                // The method is chosen only by name and a count of five parameters, so the first
                // overload matching both is used.
                var exportExMethod = documentType.GetMethods()
                    .FirstOrDefault(method => string.Equals(method.Name, "ExportEx", StringComparison.Ordinal) &&
                        method.GetParameters().Length == 5);
                if (exportExMethod != null)
                {
                    var parameters = exportExMethod.GetParameters();
                    // Enum.ToObject converts the plain integers to whatever enum types the interop
                    // parameters declare.
                    var filterValue = Enum.ToObject(parameters[1].ParameterType, CdrSvg);
                    var rangeValue = Enum.ToObject(parameters[2].ParameterType, exportRange);
                    try
                    {
                        _logger.Info("svg-export invocation=typed-interop range=" + ExportRangeName(exportRange));
                        // A typed call that throws is logged and swallowed, and control falls
                        // through to the late-bound call. One BeginSvgExport call can therefore
                        // attempt the export twice.
                        return exportExMethod.Invoke(typedObject, new object[]
                        {
                            output,
                            filterValue,
                            rangeValue,
                            null,
                            null
                        });
                    }
                    catch (System.Reflection.TargetInvocationException ex)
                    {
                        // Reflection wraps the COM error in TargetInvocationException, so the
                        // inner exception is logged when there is one.
                        var failure = ex.InnerException ?? ex;
                        _logger.Error("svg-export-typed-exportex", failure);
                        TryDeleteFile(output);
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("svg-export-typed-exportex", ex);
                        TryDeleteFile(output);
                    }
                }
            }
            _logger.Info("svg-export invocation=late-bound range=" + ExportRangeName(exportRange) +
                " interop_available=" + (documentType == null ? "no" : "yes") +
                " interface_match=" + (documentType != null && documentType.IsInstanceOfType(typedObject) ? "yes" : "no"));
            // Errors here are not caught, so they reach the first-level catch in
            // ExportSelectionSvg.
            return document.ExportEx(output, EnumValue("cdrFilter", CdrSvg),
                EnumValue("cdrExportRange", exportRange), Type.Missing, Type.Missing);
        }
    }
}
