/*
 * Writes the plug-in's log: one line per entry, appended to plugin.log in the folder that holds the
 * locale file, and kept in memory so that an error report can carry the recent lines. Every entry
 * passes through Redact, so it stays on one line and carries no e-mail address or bearer token.
 * Writing never throws: a log that can't be written must not stop the job that logs.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;
using CYVERIA.Shared;

namespace CYVERIA.CorelPlugin
{
    public sealed class PluginLogger
    {
        private const int RecentLineLimit = 200;
        private static readonly Regex EmailPattern = new Regex("[A-Za-z0-9._%+-]+@[A-Za-z0-9.-]+\\.[A-Za-z]{2,}", RegexOptions.Compiled);
        private static readonly Regex BearerPattern = new Regex("Bearer\\s+[A-Za-z0-9\\-._~+/]+=*", RegexOptions.Compiled | RegexOptions.IgnoreCase);
        private readonly Queue<string> _recent = new Queue<string>();
        private readonly object _sync = new object();
        private readonly string _path = Path.Combine(Path.GetDirectoryName(LocaleStore.GetPath()), "plugin.log");

        public void Info(string message)
        {
            Write("INFO " + message);
        }

        public void Error(string stage, Exception exception)
        {
            Write("ERROR " + stage + " " + ExceptionChain(exception));
        }

        /// <summary>
        /// The last 200 entries of this session, oldest first, one per line.
        /// </summary>
        public string RecentText()
        {
            lock (_sync) return string.Join(Environment.NewLine, _recent.ToArray());
        }

        /// <summary>
        /// Null becomes empty and line breaks become spaces; "ana@example.com" becomes "[email]" and
        /// "Bearer abc.def" becomes "Bearer [token]".
        /// </summary>
        public static string Redact(string value)
        {
            if (value == null) return string.Empty;
            string line = value.Replace("\r\n", " ").Replace('\r', ' ').Replace('\n', ' ');
            return BearerPattern.Replace(EmailPattern.Replace(line, "[email]"), "Bearer [token]");
        }

        /// <summary>
        /// Each exception as "Type: message", outermost first and joined by " <- "; the inner
        /// exceptions of an AggregateException all follow it, in order.
        /// </summary>
        public static string ExceptionChain(Exception exception)
        {
            var parts = new List<string>();
            AppendChain(parts, exception);
            return string.Join(" <- ", parts.ToArray());
        }

        private static void AppendChain(List<string> parts, Exception exception)
        {
            for (var current = exception; current != null; current = current.InnerException)
            {
                parts.Add(current.GetType().Name + ": " + current.Message);
                var aggregate = current as AggregateException;
                if (aggregate != null)
                {
                    foreach (var inner in aggregate.InnerExceptions) AppendChain(parts, inner);
                    return;
                }
            }
        }

        private void Write(string entry)
        {
            string line = DateTime.UtcNow.ToString("yyyy-MM-dd'T'HH:mm:ss.fff'Z'", CultureInfo.InvariantCulture) + " " + Redact(entry);
            lock (_sync)
            {
                _recent.Enqueue(line);
                while (_recent.Count > RecentLineLimit) _recent.Dequeue();
                try
                {
                    Directory.CreateDirectory(Path.GetDirectoryName(_path));
                    File.AppendAllText(_path, line + Environment.NewLine, new UTF8Encoding(false));
                }
                catch
                {
                }
            }
        }
    }
}
