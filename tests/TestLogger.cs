using System;
using System.Collections.Generic;
using CORE.Interfaces;

namespace Tests
{
    //What the host's logger would write, kept for the assertions
    public class TestLogger : ILogger
    {
        public List<string> Errors { get; } = new List<string>();

        public void LogError(string message)
        {
            Errors.Add(message);
        }

        /// <summary>
        /// Only the message is kept, so assertions match on text.
        /// </summary>
        public void LogError(Exception ex)
        {
            Errors.Add(ex.Message);
        }

        /// <summary>
        /// Events are dropped; tests check errors only.
        /// </summary>
        public void LogEvent(string message)
        {
        }
    }
}
