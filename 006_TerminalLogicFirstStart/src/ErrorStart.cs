namespace Terminal.Logic.FirstStart
{
    /// <summary>
    /// EllanoKey is never returned by FirstStart; NoFirst means setup is complete.
    /// </summary>
    public enum ErrorStart
    {
        Point,
        Keys,
        EllanoKey,
        NoFirst,
        All,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Nothing = NoFirst,
        NeedKeys = Keys,
        NeedReq = Point,
        NextBegin = All,
    }
}
