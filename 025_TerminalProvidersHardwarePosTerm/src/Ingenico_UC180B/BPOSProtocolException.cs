/*
 * Defines the exception that the terminal protocol classes throw for rejected arguments, bad
 * frames and failed request building, and builds a log line from it.
 */
using System;

namespace Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B
{
    public sealed class BPOSProtocolException : ApplicationException
    {
        private string _mess;

        private Exception _inner;

        /// <summary>
        /// Joins the stored message with base ToString(), which already holds the exception type,
        /// any inner exception and the stack trace.
        /// </summary>
        public string GetLog => "[Error] message: " + _mess + ", stackTrace: " + base.ToString();

        public BPOSProtocolException(string message)
            : base(message)
        {
            _mess = message;
        }

        public BPOSProtocolException(string message, Exception inner)
            : base(message, inner)
        {
            _mess = message;
            _inner = inner;
        }
    }
}
