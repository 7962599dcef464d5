/*
 * Defines an exception that carries a payment status with its message, and a payment answer that
 * pairs an answer type with print data keyed by string.
 */
using System;
using System.Collections.Generic;
using Terminal.Entities;

namespace Terminal.Providers.Processing
{
    [Serializable]
    public class PaymentProtocolException : Exception
    {
        public PaymentStatus Status { get; private set; }

        public PaymentProtocolException(string message, PaymentStatus status) : base(message)
        {
            // The private setter means code outside the class cannot change Status after
            // construction.
            Status = status;
        }
    }
    public class PaymentAgregateAnswer
    {
        public PaymentAgregateAnswerType Answer { get; set; }
        public Dictionary<string, string> PrintData { get; set; }
    }
}
