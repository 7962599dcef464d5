namespace MEI.Enums
{
    /// <summary>
    /// There are fewer states than in the SOLVEREX enum, and the default value is Unknown.
    /// </summary>
    public enum EAcceptorStates : byte
    {
        Unknown,
        Idling,
        Accepting,
        Stacking,
        Returning
    }
}
