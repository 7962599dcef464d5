/*
 * Thrown by SendMessage when there is no reply or it is shorter than five bytes; the survey loop
 * treats it as a disconnect.
 */
using System;

namespace MEI.Exceptions
{
    public class NoResponseException : ApplicationException
    {
        public NoResponseException(string message) : base(message)
        {
        }

        public NoResponseException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
