/*
 * Exception that only passes a message and inner exception to Exception.
 */
using System;

namespace CORE.Exceptions
{
    public class ClientOfflineException : Exception
    {
        public ClientOfflineException(string message, Exception inner) : base(message, inner)
        {
        }
    }
}
