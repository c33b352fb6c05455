/*
 * Contract for logging errors, given as text or exception, and events.
 */
using System;

namespace CORE.Interfaces
{
    public interface ILogger
    {
        void LogError(string message);
        void LogError(Exception ex);
        void LogEvent(string message);
    }
}
