namespace Terminal.Entities
{
    /// <summary>
    /// Input language. UA is 0, so a default byte value means UA.
    /// </summary>
    public enum InputLang : byte
    {
        UA = 0,
        RU = 1,
        EN = 2
    }
}
