/*
 * Plain records for what CorelBridge reads from the host's selection: the snapshot of the whole
 * selection, and the bounds that the measuring helper reports. Raw values are in the document's
 * unit, the Mm values in millimetres.
 */
using System.Collections.Generic;

namespace CYVERIA.CorelPlugin
{
    public sealed class SelectionSnapshot
    {
        public SelectionSnapshot()
        {
            ShapeTypes = new List<string>();
        }

        public int Count { get; set; }
        public bool HasSelection { get { return Count > 0; } }
        public string DocumentFileName { get; set; }
        public int DocumentUnitCode { get; set; }
        public string DocumentUnit { get; set; }
        public string PageUnit { get; set; }
        public double RawX { get; set; }
        public double RawY { get; set; }
        public double RawWidth { get; set; }
        public double RawHeight { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public IList<string> ShapeTypes { get; set; }
        public bool HasEditableText { get; set; }
        public bool HasHiddenObjects { get; set; }
        public string Signature { get; set; }
    }

    public sealed class SelectionBounds
    {
        public double RawX { get; set; }
        public double RawY { get; set; }
        public double RawWidth { get; set; }
        public double RawHeight { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public int DocumentUnitCode { get; set; }
        public string DocumentUnit { get; set; }
        public string PageUnit { get; set; }
    }
}
