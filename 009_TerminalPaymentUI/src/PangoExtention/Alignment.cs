/*
 * Four text alignment values stored as a byte: left, right, center, justify.
 */
namespace PangoExtention
{
    public enum Alignment : byte
    {
        Left,
        Right,
        Center,
        Justify,
    }
}
