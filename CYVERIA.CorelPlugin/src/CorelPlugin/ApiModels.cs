/*
 * Plain records that ApiClient fills from or sends to the backend: the update check's answer, the
 * start of an import in the web app, and the design prepared for that import.
 */
namespace CYVERIA.CorelPlugin
{
    public sealed class PluginUpdateInfo
    {
        public string CurrentVersion { get; set; }
        public string LatestVersion { get; set; }
        public string MinimumSupportedVersion { get; set; }
        public bool UpdateAvailable { get; set; }
        public bool Mandatory { get; set; }
        public string DownloadUrl { get; set; }
        public string Sha256 { get; set; }
        public long SizeBytes { get; set; }
        public string ReleasedAt { get; set; }
        public string ReleaseNotes { get; set; }
        public int CheckIntervalSeconds { get; set; }
    }

    public sealed class PluginImportStart
    {
        public string ImportUrl { get; set; }
        public string Sha256 { get; set; }
        public int ExpiresInSeconds { get; set; }
    }

    public sealed class PreparedDesign
    {
        public string FilePath { get; set; }
        public string SourceFileName { get; set; }
        public double WidthMm { get; set; }
        public double HeightMm { get; set; }
        public ProjectMode Mode { get; set; }
        public string Locale { get; set; }
        public string PluginVersion { get; set; }
        public string Host { get; set; }
        public string Platform { get; set; }
        public string Architecture { get; set; }
        public string HostVersion { get; set; }
    }
}
