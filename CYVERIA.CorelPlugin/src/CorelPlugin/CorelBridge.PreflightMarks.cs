/*
 * Removes earlier markers, then builds a fresh marker layer on the active page and draws one
 * ellipse per issue location, converted to document coordinates and sized in document units.
 * Endpoint issues also get START/END text beside each circle. After drawing, the layer is locked
 * and the selection captured at the start is reselected.
 */
using System;
using System.Globalization;
using System.Linq;
using System.Web.Script.Serialization;

namespace CYVERIA.CorelPlugin
{
  public sealed partial class CorelBridge
  {
    public void RenderPreflightMarks(PreflightResult result, SelectionSnapshot selection)
    {
      // Clearing comes before the null checks, so stale markers disappear even when there is
      // nothing new to draw.
      ClearPreflightMarks();
      if (result == null || selection == null || result.Issues == null)
      {
        return;
      }

      dynamic document = _application.ActiveDocument;
      if (document == null)
      {
        return;
      }

      // Captured before any shape is created so it can be reselected at the end.
      dynamic selectionRange = _application.ActiveSelectionRange;
      dynamic layer = document.ActivePage.CreateLayer(PreflightLayerName);
      try
      {
        layer.Printable = false;
      }
      catch
      {
      }

      try
      {
        layer.Exportable = false;
      }
      catch
      {
      }

      // Marker size is 0.8% of the selection's larger side, clamped to 1.2–4.0 mm. For example,
      // 300 mm gives 2.4 mm and 100 mm gives 0.8, raised to 1.2.
      double markerRadius = Math.Max(1.2, Math.Min(4.0, Math.Max(selection.WidthMm, selection.HeightMm) * 0.008));
      int markerCounter = 0;
      foreach (PreflightIssue issue in result.Issues)
      {
        if (issue.Ignored || issue.Locations == null)
        {
          continue;
        }

        // Each issue draws at most 24 markers.
        foreach (GeometryPoint point in issue.Locations.Take(24))
        {
          double x;
          double y;
          ToDocumentPoint(point, selection, out x, out y);
          double radius = ConvertFromMillimeters(markerRadius, selection.DocumentUnitCode);
          dynamic shape = layer.CreateEllipse2(x, y, radius);
          ApplyMarkerStyle(shape, issue.Severity);
          try
          {
            shape.Name = "CYVERIA-" + issue.Id + "-" + (++markerCounter).ToString(CultureInfo.InvariantCulture);
          }
          catch
          {
          }

          if (issue.Code == "OPEN_PATH_BOX" || issue.Code == "NEON_ENDPOINTS")
          {
            // An endpoint issue's first location is its path's first point, and its second the
            // last point.
            string endpointLabel = ReferenceEquals(point, issue.Locations[0]) ? "START" : "END";
            try
            {
              dynamic label = layer.CreateArtisticText(x + radius, y + radius, endpointLabel);
              ApplyMarkerStyle(label, issue.Severity);
            }
            catch
            {
            }
          }
        }
      }

      try
      {
        // Locking happens only after all shapes are drawn on the layer.
        layer.Editable = false;
      }
      catch
      {
      }

      try
      {
        if (selectionRange != null && Convert.ToInt32(selectionRange.Count, CultureInfo.InvariantCulture) > 0)
        {
          selectionRange.CreateSelection();
        }
      }
      catch
      {
      }
    }
  }
}
