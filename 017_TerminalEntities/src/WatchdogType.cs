namespace Terminal.Entities
{
    /// <summary>
    /// Watchdog connection kind. Sound is 0 and is the default.
    /// </summary>
    public enum WatchdogType
    {
        Sound = 0,
        Serial = 1,
    }
}
