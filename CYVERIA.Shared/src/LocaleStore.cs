/*
 * Persists the chosen locale as one text file in local application data, passing it through
 * Localizer.NormalizeLocale on both save and load.
 */
using System;
using System.IO;
using System.Text;

namespace CYVERIA.Shared
{
    public static class LocaleStore
    {
        public static string Read()
        {
            // If resolving the path, reading the file or normalizing its text throws, Read returns
            // the system locale instead of passing the exception on.
            try
            {
                string p = GetPath();
                return File.Exists(p) ? Localizer.NormalizeLocale(File.ReadAllText(p, System.Text.Encoding.UTF8)) : Localizer.DetectSystemLocale();
            }
            catch
            {
                return Localizer.DetectSystemLocale();
            }
        }

        public static void Save(string locale)
        {
            string p = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(p));
            // UTF8Encoding(false) writes no byte-order mark; unlike Read, Save lets I/O errors
            // propagate.
            File.WriteAllText(p, Localizer.NormalizeLocale(locale), new UTF8Encoding(false));
        }

        public static string GetPath()
        {
            return Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "CYVERIA",
                "Plugin",
                "locale.txt"
            );
        }
    }
}
