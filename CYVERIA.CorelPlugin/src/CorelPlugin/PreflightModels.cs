/*
 * Plain records for a preflight pass: each issue that PreflightContext.Add numbers, and the result
 * that PreflightCoordinator packages. Ignored is the only value changed after a pass, when the user
 * ignores an issue that allows it.
 */
using System;
using System.Collections.Generic;

namespace CYVERIA.CorelPlugin
{
    public sealed class PreflightIssue
    {
        public string Id { get; set; }
        public string Code { get; set; }
        public ProjectMode Mode { get; set; }
        public IssueSeverity Severity { get; set; }
        public string MessageKey { get; set; }
        public object[] MessageValues { get; set; }
        public bool CanIgnore { get; set; }
        public bool CanAutoFix { get; set; }
        public bool Ignored { get; set; }
        public IList<string> GeometryRefs { get; set; }
        public IList<GeometryPoint> Locations { get; set; }
    }

    public sealed class PreflightResult
    {
        public ProjectMode Mode { get; set; }
        public string SelectionSignature { get; set; }
        public string GeometryHash { get; set; }
        public IList<PreflightIssue> Issues { get; set; }
        public int PathCount { get; set; }
        public int EndpointCount { get; set; }
        public double TotalLengthMm { get; set; }
        public TimeSpan Duration { get; set; }
    }
}
