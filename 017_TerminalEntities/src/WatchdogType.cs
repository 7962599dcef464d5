namespace Terminal.Entities
{
    /// <summary>
    /// Watchdog connection kind. Sound is 0 and is the default.
    /// </summary>
    public enum WatchdogType
    {
        Sound = 0,
        Serial = 1,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        sound = Sound,
    }
}
