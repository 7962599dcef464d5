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
        All
    }
}
