/*
 * Writes the Core's log messages to the console, putting "Error: " before errors, and prints an
 * exception through its ToString text.
 */
using System;
using CORE.Interfaces;

namespace SyncHost
{
    public class ConsoleLogger : ILogger
    {
        public void LogError(string message)
        {
            Console.WriteLine("Error: " + message);
        }

        public void LogError(Exception ex)
        {
            Console.WriteLine("Error: " + ex);
        }

        public void LogEvent(string message)
        {
            Console.WriteLine(message);
        }
    }
}
