/*
 * Reads the active document and selection through the dynamic COM application object and fills a
 * SelectionSnapshot with the count, units, millimetre bounds, shape type names, and the text and
 * hidden flags. Each shape adds a fingerprint to a signature, which also holds the count and the
 * rounded size. The measurement log line is written only when that signature differs from the one
 * kept in _lastMeasurementSignature, so repeated calls on an unchanged selection log nothing.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Returns an empty snapshot when the document or selection can't be read or is null. When
        /// nothing is selected, it returns a snapshot that has only the count and unit fields set.
        /// </summary>
        public SelectionSnapshot ReadSelection()
        {
            var snapshot = new SelectionSnapshot();
            dynamic document;
            dynamic selection;
            try
            {
                document = _application.ActiveDocument;
                selection = _application.ActiveSelectionRange;
            }
            catch
            {
                return snapshot;
            }

            if (document == null || selection == null)
            {
                return snapshot;
            }

            int count = Convert.ToInt32(selection.Count, CultureInfo.InvariantCulture);
            // A negative count is stored as zero, while the early return below uses the unclamped
            // count.
            snapshot.Count = Math.Max(0, count);
            snapshot.DocumentFileName = ReadSavedDocumentFileName(document);
            snapshot.DocumentUnitCode = SafeInt(document.Unit);
            snapshot.DocumentUnit = UnitName(snapshot.DocumentUnitCode);

            if (count <= 0)
            {
                return snapshot;
            }

            SelectionBounds geometry = GetSelectionBoundsInMillimeters(document, selection);
            snapshot.RawWidth = geometry.RawWidth;
            snapshot.RawHeight = geometry.RawHeight;
            snapshot.RawX = geometry.RawX;
            snapshot.RawY = geometry.RawY;
            snapshot.WidthMm = geometry.WidthMm;
            snapshot.HeightMm = geometry.HeightMm;
            // The unit fields set above are overwritten with the values the bounds helper reports
            // for the selection.
            snapshot.DocumentUnitCode = geometry.DocumentUnitCode;
            snapshot.DocumentUnit = geometry.DocumentUnit;
            snapshot.PageUnit = geometry.PageUnit;

            var shapeTypes = new List<string>();
            var signatureParts = new List<string>();
            // Selection items are 1-based, so the index runs from 1 to count inclusive.
            for (var index = 1; index <= count; index++)
            {
                dynamic shape;
                try
                {
                    // If the Item call throws, the indexer is tried, and a failure there
                    // propagates out of ReadSelection.
                    shape = selection.Item(index);
                }
                catch
                {
                    shape = selection[index];
                }
                int shapeType = SafeInt(shape.Type);
                shapeTypes.Add(ShapeTypeName(shapeType));

                if (shapeType == 6)
                {
                    snapshot.HasEditableText = true;
                }

                try
                {
                    // A shape whose Visible can't be read is not counted as hidden.
                    if (Convert.ToBoolean(shape.Visible, CultureInfo.InvariantCulture) == false)
                    {
                        snapshot.HasHiddenObjects = true;
                    }
                }
                catch
                {
                }

                signatureParts.Add(ReadShapeFingerprint(shape, index, shapeType));
            }

            snapshot.ShapeTypes = shapeTypes.Distinct().ToList();
            // For example, two shapes 10.5 by 20 mm give "2|10.5|20|" followed by both
            // fingerprints joined by a comma. The 0.### format rounds to three decimals.
            snapshot.Signature = string.Join("|", new[]
            {
                count.ToString(CultureInfo.InvariantCulture),
                snapshot.WidthMm.ToString("0.###", CultureInfo.InvariantCulture),
                snapshot.HeightMm.ToString("0.###", CultureInfo.InvariantCulture),
                string.Join(",", signatureParts.ToArray())
            });
            // The stored signature is replaced before logging, so the first call logs and
            // identical later selections don't.
            if (!string.Equals(_lastMeasurementSignature, snapshot.Signature, StringComparison.Ordinal))
            {
                _lastMeasurementSignature = snapshot.Signature;
                _logger.Info(string.Format(CultureInfo.InvariantCulture,
                    "selection-bounds rawWidth={0:0.######} rawHeight={1:0.######} documentUnit={2}({3}) pageUnit={4} convertedWidthMm={5:0.######} convertedHeightMm={6:0.######}",
                    snapshot.RawWidth,
                    snapshot.RawHeight,
                    snapshot.DocumentUnitCode,
                    snapshot.DocumentUnit,
                    snapshot.PageUnit,
                    snapshot.WidthMm,
                    snapshot.HeightMm));
            }
            return snapshot;
        }
    }
}
