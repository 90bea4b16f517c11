/*
 * Wraps the host application's automation object with a logger, and on construction rejects a null
 * host and then runs LogCorelHost, so every bridge logs its host once as it is created.
 */
using System;

namespace CYVERIA.CorelPlugin
{
    public sealed partial class CorelBridge
    {
        /// <summary>
        /// Passed as the filter argument to ExportEx. The typed path converts it to the parameter's
        /// enum type, and the late-bound path converts it through EnumValue.
        /// </summary>
        private const int CdrSvg = 1345;
        private const int CdrCurrentPage = 1;
        private const int CdrSelection = 2;
        private const int CdrMillimeter = 3;
        private const string PreflightLayerName = "CYVERIA - Preflight";

        /// <summary>
        /// Host automation object; ActiveDocument and ActiveSelectionRange are read from it
        /// late-bound.
        /// </summary>
        private readonly dynamic _application;
        private readonly PluginLogger _logger;
        private string _lastMeasurementSignature = string.Empty;
        public string HostVersion { get; private set; }
        public string HostMajorVersion { get; private set; }

        public CorelBridge(object application, PluginLogger logger)
        {
            // Checked before any assignment, so a bridge never exists without a host object.
            if (application == null) throw new ArgumentNullException("application");
            _application = application;
            _logger = logger;
            // Called last, after both fields are set, so it can use them.
            LogCorelHost();
        }
    }
}
