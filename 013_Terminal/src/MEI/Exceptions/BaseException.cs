/*
 * Abstract exception base that passes a message and an optional inner exception on to
 * ApplicationException.
 */
using System;

namespace MEI.Exceptions
{
    public abstract class BaseException : ApplicationException
    {
        protected BaseException(string message)
            : base(message)
        {
        }

        protected BaseException(string message, Exception exception)
            : base(message, exception)
        {
        }
    }
}
