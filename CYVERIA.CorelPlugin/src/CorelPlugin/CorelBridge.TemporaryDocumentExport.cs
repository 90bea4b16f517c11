/*
 * Copies the given range into a new document, fits that document's page to the snapshot's width
 * and height, and centres the copied shapes on it. The export then tries two routes in order:
 * first BeginSvgExport and its Finish call, then ExportSvgDirect. Each route is checked with
 * EnsureSvgWasWritten. The previously active document is read before the new document is created
 * and activated, so that it can be activated again afterwards.
 */
using System;
using System.Globalization;
using System.IO;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        private void ExportThroughTemporaryDocument(
            dynamic sourceRange,
            SelectionSnapshot snapshot,
            string output)
        {
            dynamic document = null;
            dynamic temporaryDocument = null;
            try
            {
                // If reading the active document fails, document stays null and the finally block
                // skips reactivating it.
                try
                {
                    document = _application.ActiveDocument;
                }
                catch { }

                _logger.Info("svg-export temporary-document=create-from-selection");
                temporaryDocument = sourceRange.CreateDocumentFrom(true);
                if (temporaryDocument == null)
                {
                    throw new InvalidOperationException(
                        "COREL_TEMPORARY_DOCUMENT_UNAVAILABLE");
                }
                try
                {
                    temporaryDocument.Activate();
                }
                catch { }

                // The unit is set before SetSize, so the snapshot's width and height are read in
                // this unit.
                temporaryDocument.Unit = EnumValue("cdrUnit", CdrMillimeter);
                dynamic page = temporaryDocument.ActivePage;
                if (page == null)
                {
                    throw new InvalidOperationException("COREL_TEMPORARY_PAGE_UNAVAILABLE");
                }
                page.SetSize(snapshot.WidthMm, snapshot.HeightMm);
                dynamic shapes = page.Shapes.All;
                // A copy with zero shapes has nothing to centre or export, so it stops here.
                if (shapes == null || Convert.ToInt32(
                        shapes.Count,
                        CultureInfo.InvariantCulture) <= 0)
                {
                    throw new InvalidOperationException(
                        "COREL_TEMPORARY_SELECTION_EMPTY");
                }
                // The whole range moves as one block, which keeps the shapes' positions relative
                // to each other.
                shapes.CenterX = page.CenterX;
                shapes.CenterY = page.CenterY;

                Exception primaryFailure = null;
                dynamic exportFilter = null;
                try
                {
                    exportFilter = BeginSvgExport(
                        temporaryDocument, output, CdrCurrentPage);
                    if (exportFilter == null)
                    {
                        throw new IOException(
                            "COREL_EXPORT_FILTER_UNAVAILABLE");
                    }
                    exportFilter.Finish();
                    EnsureSvgWasWritten(output);
                }
                catch (Exception ex)
                {
                    primaryFailure = ex;
                    _logger.Error("svg-export-temporary-exportex", ex);
                    // A partial file from the first route is removed, so the fallback's
                    // EnsureSvgWasWritten check cannot pass on leftover output.
                    TryDeleteFile(output);
                    try
                    {
                        ExportSvgDirect(
                            temporaryDocument, output, CdrCurrentPage);
                        EnsureSvgWasWritten(output);
                    }
                    catch (Exception fallbackFailure)
                    {
                        // If both routes fail, both exceptions are kept, with the first route's
                        // failure first.
                        throw new AggregateException(
                            primaryFailure,
                            fallbackFailure);
                    }
                }
            }
            finally
            {
                if (temporaryDocument != null)
                {
                    // Clearing Dirty lets Close discard the copied shapes without any save step.
                    try { temporaryDocument.Dirty = false; } catch { }
                    try { temporaryDocument.Close(); }
                    catch (Exception ex)
                    {
                        _logger.Error("svg-export-temporary-close", ex);
                    }
                }
                if (document != null)
                {
                    try { document.Activate(); } catch { }
                }
            }
        }
    }
}
