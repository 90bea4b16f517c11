/*
 * Defines the operations the plugin needs from the drawing host: reading document data, marking
 * and navigating issues on a preflight layer, exporting for each project mode, and secure
 * credential storage.
 */
using System.Collections.Generic;

namespace CYVERIA.Shared
{
    public interface IHostAdapter
    {
        HostApplicationInfo GetApplicationInfo();
        HostDocumentInfo GetDocumentInfo();
        ValbenorDocument GetSelection();
        ValbenorDocument GetGeometry();
        ValbenorBounds GetBoundsMm();
        void CreatePreflightLayer();
        void ClearPreflightLayer();
        /// <summary>
        /// Positions are in millimetres, like GetBoundsMm; severity arrives as a string, not as
        /// IssueSeverity.
        /// </summary>
        void DrawIssueMarker(string issueId, double xMm, double yMm, string severity);
        void ZoomToIssue(string issueId);
        void SelectObjects(IEnumerable<string> sourceObjectIds);
        string ExportForBox();
        string ExportForNeon();
        void OpenBrowser(string url);
        string GetSecureCredential(string key);
        void SetSecureCredential(string key, string value);
        void DeleteSecureCredential(string key);
    }
}
