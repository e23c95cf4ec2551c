/*
 * Appends timestamped, severity-tagged lines to a text log file whose path is fixed once in the
 * constructor. Every instance writes under one static lock, and failures to create the folder or
 * write a line are swallowed so callers are not interrupted.
 */
using Microsoft.Extensions.Configuration;
using System;
using System.Diagnostics;
using System.IO;

namespace MeldaRel.Services
{
    public class EventLogger : IEventLogger
    {
        private readonly string _logFilePath;

        public EventLogger(IConfiguration configuration)
        {
            string rawPath = configuration["AppSettings:EventLog:FilePath"];

            // A configured path is used only when it starts with the local application data
            // folder, compared case-insensitively; otherwise a default file under that folder is
            // used.
            if (!string.IsNullOrWhiteSpace(rawPath) &&
                rawPath.StartsWith(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), StringComparison.OrdinalIgnoreCase))
            {
                _logFilePath = rawPath;
            }
            else
            {
                _logFilePath = Path.Combine(
                    Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                    "MeldaRel", "MeldaRel.log");
            }

            // Path.GetDirectoryName can return null, and CreateDirectory then throws, which the
            // empty catch absorbs.
            try { Directory.CreateDirectory(Path.GetDirectoryName(_logFilePath)); }
            catch { }
        }

        public void LogDetails(string message, EventLogEntryType type = EventLogEntryType.Information)
        {
            // Error and Warning get their own tags. Every other entry type, including the audit
            // types, is written as INFO; the padded tags keep the columns aligned.
            string prefix = type switch
            {
                EventLogEntryType.Error => "ERROR",
                EventLogEntryType.Warning => "WARN ",
                _ => "INFO "
            };
            string logLine = $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} [{prefix}] {message}";

            try
            {
                lock (_lock)
                {
                    File.AppendAllText(_logFilePath, logLine + Environment.NewLine);
                }
            }
            catch { }
        }

        private static readonly object _lock = new object();
    }
}
