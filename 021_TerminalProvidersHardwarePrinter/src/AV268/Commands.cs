/*
 * Holds the raw byte sequences the AV268 driver writes to the port. Each shared static array is
 * sent unchanged by WritePort, so changing one alters every later use of that command.
 */
namespace Terminal.Providers.Hardware.Printer.AV268;

/// <summary>
/// Определяет набор всех возможных комманд принтера AV-268
/// </summary>
static class Commands
{
    internal static byte[] CutsPaper = [0x1B, 0x69];
    internal static byte[] DonwloadUserFont = [0x1B, 0x26, 0x10];
    internal static byte[] FontWidth = [0x08];
    internal static byte[] GetStatus = [0x1B, 0x76];
    internal static byte[] Initialize = [0x1B, 0x40];
    internal static byte[] PrintAndLineFeed = [0x0A];
    internal static byte[] SelectNormalPrintMode = [0x1B, 0x21, 0x10];
    internal static byte[] SetDefaultFont = [0x1B, 0x25, 0xB0];
    internal static byte[] SetUserFont = [0x1B, 0x25, 0xB1];
    internal static byte[] SelectSmallPrintMode = [0x1B, 0x21, 0x00];
}
