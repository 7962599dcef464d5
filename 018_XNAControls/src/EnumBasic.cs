namespace XNA.Controls
{
    /// <summary>
    /// Kinds of loadable assets.
    /// </summary>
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

    public enum Align : byte
    {
        Left,
        Right,
        Center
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
    /// Corner radius in pixels, given by each member's value.
    /// </summary>
    public enum ButtonZoomableRadius
    {
        RoundedRect5 = 5,
        RoundedRect10 = 10,
        RoundedRect15 = 15,
        RoundedRect20 = 20,
        RoundedRect25 = 25,
        RoundedRect30 = 30
    }
}
