/*
 * Maps a language tag to one of the two interface languages, Spanish or English, and reads the
 * language of the current user interface culture.
 */
using System.Globalization;

namespace CYVERIA.Shared
{
    public static class Localizer
    {
        /// <summary>
        /// Only the language part counts, in any case and with '-' or '_': "EN_gb" gives "en".
        /// Anything that is not English, null or blank included, gives "es", the plug-in's own
        /// language.
        /// </summary>
        public static string NormalizeLocale(string value)
        {
            string language = (value ?? string.Empty).Trim().Replace('_', '-').Split('-')[0];
            return string.Equals(language, "en", System.StringComparison.OrdinalIgnoreCase) ? "en" : "es";
        }

        public static string DetectSystemLocale()
        {
            return NormalizeLocale(CultureInfo.CurrentUICulture.Name);
        }
    }
}
