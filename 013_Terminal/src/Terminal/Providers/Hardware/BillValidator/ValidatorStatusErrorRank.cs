/*
 * Serializable severities ordered from Info (0) to Critical (3), so comparing values ranks them.
 */
using System;

namespace Terminal.Providers.Hardware.BillValidator
{
    [Serializable]
    public enum ValidatorStatusErrorRank
    {
        Info,
        Warning,
        Error,
        Critical
    }
}
