/*
 * Declares the shared enumerations of the control library: asset kinds, font weights, movement and
 * resize directions, alignment, colour designs and rounded-button radii. Align and
 * ButtonZoomableRadius carry many alias names that map onto a few underlying values, so an alias
 * compares equal to the member it names.
 */
namespace XNA.Controls
{
    public enum AssetsType
    {
        Logo,
        Banner,
        BigHotlink,
        Font,
        Texture
    }

    public enum FontStyle : byte
    {
        /// <summary>
        /// Обычный шрифт
        /// </summary>
        Plane,
        /// <summary>
        /// Жирный шрифт
        /// </summary>
        Bold,
        /// <summary>
        /// Полужирный шрифт
        /// </summary>
        Semibold
    }

    public enum AllowDirectionMoving
    {
        None,
        Up,
        Middle,
        Down
    }

    /// <summary>
    /// Backed by a byte with only three distinct values: Left 0, Right 1 and Center 2. Every other
    /// name is an alias, so Align.Middle == Align.Center, and a switch may list only one name per
    /// value. ToString on an aliased value may return any of the names sharing it.
    /// </summary>
    public enum Align : byte
    {
        Left,
        Right,
        Center,
        // Другие написания тех же значений, которыми пользуются вызывающие
        Inwards = Center,
        Middle = Center,
        Near = Left,
        OutWards = Right,
        ToLeft = Left,
        UseSetCoordinate = Left,
        center = Center,
        left = Left
    }

    public enum Design
    {
        Green,
        Blue
    }

    public enum Direction
    {
        None,
        Grow,
        Reduce
    }

    /// <summary>
    /// Only six distinct values, each equal to the number in its RoundedRect name, from 5 to 30 in
    /// steps of 5; all other names are aliases. For example Default, Normal and medium all resolve
    /// to 15 and Circle to 30, so casting any of them to int gives that number.
    /// </summary>
    public enum ButtonZoomableRadius
    {
        RoundedRect5 = 5,
        RoundedRect10 = 10,
        RoundedRect15 = 15,
        RoundedRect20 = 20,
        RoundedRect25 = 25,
        RoundedRect30 = 30,
        // Другие написания тех же значений, которыми пользуются вызывающие
        All = RoundedRect15,
        All15 = RoundedRect15,
        All20 = RoundedRect20,
        All30 = RoundedRect30,
        All40 = RoundedRect30,
        Big15 = RoundedRect15,
        Big20 = RoundedRect20,
        Black20 = RoundedRect20,
        Black5 = RoundedRect5,
        Bounds = RoundedRect15,
        D15 = RoundedRect15,
        D20 = RoundedRect20,
        Default = RoundedRect15,
        Double = RoundedRect30,
        Fifteen = RoundedRect15,
        FifteenPixel = RoundedRect15,
        Five = RoundedRect5,
        FullRadius = RoundedRect30,
        Large = RoundedRect25,
        MidleRadius = RoundedRect15,
        Normal = RoundedRect15,
        R15 = RoundedRect15,
        R20 = RoundedRect20,
        R5 = RoundedRect5,
        Radius10 = RoundedRect10,
        Radius15 = RoundedRect15,
        Radius20 = RoundedRect20,
        Radius25 = RoundedRect25,
        Radius5 = RoundedRect5,
        Radius_20 = RoundedRect20,
        Round = RoundedRect30,
        Shot = RoundedRect5,
        Twenty = RoundedRect20,
        TwentyFive = RoundedRect25,
        TwentyPixel = RoundedRect20,
        UpperLeftCorner20 = RoundedRect20,
        _20 = RoundedRect20,
        full = RoundedRect30,
        large = RoundedRect25,
        medium = RoundedRect15,
        small = RoundedRect5,
        xLarge = RoundedRect30,
        Circle = RoundedRect30
    }
}
