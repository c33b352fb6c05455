/*
 * Exception that only hands its message and inner exception to the base.
 */
using System;

namespace CORE.Exceptions
{
    public class CoreOfflineException : Exception
    {
        public CoreOfflineException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
