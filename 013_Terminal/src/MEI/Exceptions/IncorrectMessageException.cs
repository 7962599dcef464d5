/*
 * Thrown when a reply frame is too short, fails its checksum, or carries an ACK bit other than the
 * expected one.
 */
using System;

namespace MEI.Exceptions
{
    public class IncorrectMessageException : ApplicationException
    {
        public IncorrectMessageException(string message) : base(message)
        {
        }

        public IncorrectMessageException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
