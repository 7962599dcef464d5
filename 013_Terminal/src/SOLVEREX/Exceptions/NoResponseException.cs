/*
 * Thrown by SendMessage when a reply is missing or under 5 bytes; the survey loop treats it as a
 * disconnect.
 */
using System;

namespace SOLVEREX.Exceptions
{
    public class NoResponseException : ApplicationException
    {
        public NoResponseException(string message)
            : base(message)
        {
        }

        public NoResponseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
