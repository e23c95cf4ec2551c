/*
 * Writes one log line; callers through this interface must pass the entry type.
 */
using System.Diagnostics;

namespace MeldaRel.Services
{
    public interface IEventLogger
    {
        void LogDetails(string message, EventLogEntryType type);
    }
}
