/*
 * Log levels numbered by severity: Fatal is lowest, Debug highest, 4 unused.
 */
namespace Terminal.Service.Logging
{
    public enum LogDetail : int
    {
        Debug = 6,
        Error = 2,
        Fatal = 1,
        Info = 5,
        Warning = 3
    }
}
