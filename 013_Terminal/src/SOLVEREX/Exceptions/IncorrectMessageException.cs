/*
 * Thrown by Package when a received frame is under 6 bytes or fails its checksum; the survey loop
 * logs it without treating it as a disconnect.
 */
using System;

namespace SOLVEREX.Exceptions
{
    class IncorrectMessageException : ApplicationException
    {
        public IncorrectMessageException(string message)
            : base(message)
        {
        }

        public IncorrectMessageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
