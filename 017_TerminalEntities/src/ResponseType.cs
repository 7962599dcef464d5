namespace Terminal.Entities
{
    /// <summary>
    /// Response result. Error is 0, so a zeroed value reads as an error.
    /// </summary>
    public enum ResponseType : byte
    {
        Error = 0,
        Ok = 1,
        Unavaliable = 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Success = Ok,
        Successfully = Ok,
        NotNecessaryUpdate = 3,
    }
}
