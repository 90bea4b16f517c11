/*
 * Colors a marker shape by severity, setting its fill and a white outline through late-bound calls
 * whose failures are swallowed.
 */
using System.Net.Security;
using System.Windows.Threading;
using System.Web.Script.Serialization;
using System.Security.Cryptography.X509Certificates;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        private static void ApplyMarkerStyle(dynamic shape, IssueSeverity severity)
        {
            // Any severity besides Error or Warning gets 54, 214, 208 across the three channels.
            int r = severity == IssueSeverity.Error ? 255 : severity == IssueSeverity.Warning ? 255 : 54;
            int g = severity == IssueSeverity.Error ? 70 : severity == IssueSeverity.Warning ? 183 : 214;
            int b = severity == IssueSeverity.Error ? 80 : severity == IssueSeverity.Warning ? 77 : 208;

            try
            {
                shape.Fill.ApplyUniformFill(r, g, b);
            }
            catch
            {
                // Reached only when the first fill call throws; a second failure leaves the fill
                // as it was.
                try
                {
                    shape.Fill.UniformColor.RGBAssign(r, g, b);
                }
                catch
                {
                }
            }

            try
            {
                // Its own try lets the outline still be set after both fill attempts fail.
                shape.Outline.Color.RGBAssign(255, 255, 255);
            }
            catch
            {
            }
        }
    }
}
