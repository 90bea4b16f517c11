/*
 * Holds compile-time version strings and product names for the plugin; UserAgent is built from
 * Display by constant concatenation, so changing Display also changes the agent string.
 */
namespace CYVERIA.Shared
{
    public static class PluginVersion
    {
        public const string MarketingVersion = "1.01";

        public const string Display = "1.020";

        /// <summary>
        /// Unlike the other version strings, Assembly uses the four-part numeric form.
        /// </summary>
        public const string Assembly = "1.20.0.0";

        public const string Informational = "1.01+build.1.020";

        public const string ProductName = "CYVERIA for CorelDRAW";
        public const string CorelWindowsProductName = "CYVERIA for CorelDRAW — Windows";
        public const string CorelMacProductName = "CYVERIA for CorelDRAW — macOS";
        public const string IllustratorWindowsProductName = "CYVERIA for Adobe Illustrator — Windows";
        public const string IllustratorMacProductName = "CYVERIA for Adobe Illustrator — macOS";
        public const string UserAgent = "CYVERIA-CorelDRAW-Bridge/" + Display;
    }
}
