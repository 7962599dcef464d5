/*
 * Wraps failures in opening, writing or reading the serial port. The survey loop treats it, like
 * NoResponseException, as a disconnect.
 */
using System;

namespace MEI.Exceptions
{
    public class SerialPortException : ApplicationException
    {
        public SerialPortException(string message) : base(message)
        {
        }

        public SerialPortException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
