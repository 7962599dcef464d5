namespace Terminal.Entities
{
    using System;

    /// <summary>
    /// None is 1 &lt;&lt; 0, which is 1, not 0. A check for "no printing" must test that bit,
    /// because a zero value has no name.
    /// </summary>
    [Flags]
    public enum PrintMode
    {
        None = 1 << 0,

        Text = 1 << 1,

        Graphic = 1 << 2
    }
}
