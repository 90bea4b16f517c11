/*
 * Keeps the user's interface language in one text file under the local application data folder,
 * and declares the project modes and issue severities. Read never throws: a missing file or any
 * read error falls back to the detected system locale.
 */
using System;
using System.IO;

namespace CYVERIA.CorelPlugin
{
    public enum ProjectMode { Box, NeonFlex }
    public enum IssueSeverity { Info, Warning, Error }
}

namespace CYVERIA.Shared
{
    public static class LocaleStore
    {
        public static string Read()
        {
            try
            {
                string path = GetPath();
                return File.Exists(path) ? Localizer.NormalizeLocale(File.ReadAllText(path, System.Text.Encoding.UTF8)) : Localizer.DetectSystemLocale();
            }
            catch
            {
                return Localizer.DetectSystemLocale();
            }
        }

        public static void Save(string locale)
        {
            string path = GetPath();
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            // Written as UTF-8 without a byte-order mark; the value is normalized here and again
            // when read back.
            File.WriteAllText(path, Localizer.NormalizeLocale(locale), new System.Text.UTF8Encoding(false));
        }

        public static string GetPath()
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CYVERIA", "Plugin", "locale.txt");
        }
    }
}
