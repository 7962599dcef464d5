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

        Graphic = 1 << 2,

        // Names the callers use: another spelling gets the value of that member, a new meaning a new number.
        Bitmap = Graphic,
        Image = Graphic,
        BarCode = 1 << 3,
        BigLetters = 1 << 4,
        Cut = 1 << 5,
        CutPartial = 1 << 6,
        DirectIO = 1 << 7,
        Driver = 1 << 8,
        FontB = 1 << 9,
        HighQuality = 1 << 10,
        LowQuality = 1 << 11,
    }
}
