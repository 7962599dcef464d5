/*
 * Abstract ApplicationException base that only forwards a message and an optional inner exception
 * to its parent.
 */
using System;

namespace SOLVEREX.Exceptions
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
