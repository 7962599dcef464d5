/*
 * Wraps port open, write and read failures; the survey loop treats it as a disconnect and
 * reconnects on a later pass.
 */
using System;

namespace SOLVEREX.Exceptions
{
    public class SerialPortException : ApplicationException
    {
        public SerialPortException(string message)
            : base(message)
        {
        }

        public SerialPortException(string message, Exception innerException)
            : base(message, innerException)
        {
        }
    }
}
