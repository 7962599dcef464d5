namespace Terminal.Service.Logging
{
    using Loging = Terminal.Service.Loging;

    /// <summary>
    /// The Rescuer client's logger (020 writes <c>using Terminal.Service.Logging;</c>): it writes to
    /// the Rescuer log of Terminal.Service.Loging.
    /// </summary>
    public static class Logs
    {
        public static void Debug(string message, params object[] formatArgs) => Loging.Logs.Rescuer.Debug(message, formatArgs);

        public static void Info(string message, params object[] formatArgs) => Loging.Logs.Rescuer.Info(message, formatArgs);

        public static void Warning(string message, params object[] formatArgs) => Loging.Logs.Rescuer.Warning(message, formatArgs);

        public static void Error(string message, params object[] formatArgs) => Loging.Logs.Rescuer.Error(message, formatArgs);
    }
}
