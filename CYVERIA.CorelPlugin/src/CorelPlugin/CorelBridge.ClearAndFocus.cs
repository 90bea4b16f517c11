using System;
using System.Diagnostics.CodeAnalysis;
using System.Globalization;
using System.Linq;
using System.Windows;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        public void ClearPreflightMarks()
        {
            try
            {
                dynamic document = _application.ActiveDocument;
                if (document == null)
                {
                    return;
                }

                dynamic layers = document.ActivePage.Layers;
                // The loop runs from Count down to 1 because the collection is 1-based and
                // deleting a layer shifts the indices of the layers after it.
                for (int index = Convert.ToInt32(layers.Count, CultureInfo.InvariantCulture); index >= 1; index--)
                {
                    dynamic layer;
                    try
                    {
                        layer = layers.Item(index);
                    }
                    catch
                    {
                        layer = layers[index];
                    }

                    // If reading the name fails, it stays empty, so that layer is skipped.
                    string layerName = string.Empty;
                    try
                    {
                        layerName = Convert.ToString(layer.Name, CultureInfo.InvariantCulture);
                    }
                    catch
                    {
                    }

                    if (!string.Equals(layerName, PreflightLayerName, StringComparison.OrdinalIgnoreCase))
                    {
                        continue;
                    }

                    try
                    {
                        // The layer is made editable before Delete, and a failure here is ignored.
                        // If Delete then throws, the outer catch logs it and the remaining layers
                        // are not checked.
                        layer.Editable = true;
                    }
                    catch
                    {
                    }

                    layer.Delete();
                }
            }
            catch (Exception exception)
            {
                _logger.Error("preflight-clear-marks", exception);
            }
        }

        public void FocusIssue(PreflightIssue issue, SelectionSnapshot selection)
        {
            if (issue == null || selection == null || issue.Locations == null || issue.Locations.Count == 0)
            {
                return;
            }

            try
            {
                double x;
                double y;
                ToDocumentPoint(issue.Locations[0], selection, out x, out y);

                dynamic view = _application.ActiveWindow.ActiveView;
                // The zoom is 12000 divided by the selection's larger side in mm, clamped to
                // 150..1600. For example, 40 mm gives 300 and 200 mm gives 60, which is raised to
                // 150. The inner Max(1.0, …) prevents division by zero.
                double zoom = Math.Max(150.0, Math.Min(1600.0, 12000.0 / Math.Max(1.0, Math.Max(selection.WidthMm, selection.HeightMm))));
                view.SetViewPoint(x, y, zoom);
            }
            catch (Exception exception)
            {
                _logger.Error("preflight-focus", exception);
            }
        }

        private void ToDocumentPoint(GeometryPoint point, SelectionSnapshot selection, out double x, out double y)
        {
            x = selection.RawX + ConvertFromMillimeters(point.X, selection.DocumentUnitCode);
            // Y is measured down from the selection's top edge, so it is subtracted from RawY +
            // RawHeight.
            y = selection.RawY + selection.RawHeight - ConvertFromMillimeters(point.Y, selection.DocumentUnitCode);
        }

        private double ConvertFromMillimeters(double value, int targetUnit)
        {
            try
            {
                return Convert.ToDouble(
                    _application.ConvertUnits(value, EnumValue("cdrUnit", CdrMillimeter), EnumValue("cdrUnit", targetUnit)),
                    CultureInfo.InvariantCulture);
            }
            catch
            {
                // The fallback divides by the size of one target unit in millimetres. If one unit
                // is 25.4 mm, 50.8 becomes 2. If the lookup fails or gives a value of zero or
                // less, the value is returned unconverted.
                double fromMillimeters;
                if (!TryConvertToMillimeters(1.0, targetUnit, out fromMillimeters) || fromMillimeters <= 0.0)
                {
                    return value;
                }

                return value / fromMillimeters;
            }
        }
    }
}
