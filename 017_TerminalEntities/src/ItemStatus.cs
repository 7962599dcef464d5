namespace Terminal.Entities
{
    /// <summary>
    /// Enabled is 1 and Disabled is 0, so an uninitialised value reads as Disabled.
    /// </summary>
    public enum ItemStatus : byte
    {
        Enabled = 1,
        Disabled = 0,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Active = Enabled,
        Block = Disabled,
        Blocked = Disabled,
    }
}
