/*
 * Finds the file name a document was saved under and checks that a document and a selection exist
 * before the selection is measured. Every late-bound property read is wrapped in try/catch, so
 * host errors become an empty result rather than an exception. Measuring reads the host's active
 * document and selection range and passes both to the two-argument overload.
 */
using System;
using System.Globalization;
using System.IO;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Extrae solo el nombre del archivo guardado (sin hardcodear nada):
        /// Prioridad: FullFileName → Name (solo si hay FilePath).
        /// </summary>
        private static string ReadSavedDocumentFileName(dynamic document)
        {
            if (document == null) return string.Empty;

            var savedFile = string.Empty;
            try
            {
                // If this read throws or is blank, the code goes on to the FilePath and Name
                // fallback.
                savedFile = Convert.ToString(document.FullFileName, CultureInfo.InvariantCulture);
            }
            catch { }

            if (!string.IsNullOrWhiteSpace(savedFile))
            {
                try { return Path.GetFileName(savedFile.Trim()); }
                catch { }
            }

            var folder = string.Empty;
            try
            {
                folder = Convert.ToString(document.FilePath, CultureInfo.InvariantCulture);
            }
            catch { }

            // An empty FilePath means the document was never saved, so Name is ignored and an
            // empty string is returned.
            if (string.IsNullOrWhiteSpace(folder)) return string.Empty;

            try
            {
                var name = Convert.ToString(document.Name, CultureInfo.InvariantCulture);
                if (string.IsNullOrWhiteSpace(name)) return string.Empty;
                return Path.GetFileName(name.Trim());
            }
            catch { return string.Empty; }
        }

        /// <summary>
        /// Obtiene los bounds de la seleccion actual en milimetros.
        /// Requiere un documento activo y un ActiveSelectionRange no vacio.
        /// </summary>
        public SelectionBounds GetSelectionBoundsInMillimeters()
        {
            dynamic doc = _application.ActiveDocument;
            dynamic range = _application.ActiveSelectionRange;

            // The null checks come first, and the short-circuit order means range.Count is never
            // read on a null range.
            if (doc == null || range == null || Convert.ToInt32(range.Count, CultureInfo.InvariantCulture) <= 0)
                throw new InvalidOperationException("SELECTION_REQUIRED");

            return GetSelectionBoundsInMillimeters(doc, range);
        }
    }
}
