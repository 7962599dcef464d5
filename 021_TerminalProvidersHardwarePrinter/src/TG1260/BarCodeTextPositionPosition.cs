namespace Terminal.Providers.Hardware.Printer.TG1260;

/// <summary>
/// Same values as the shared BarCodeTextPosition, kept local to this driver's namespace.
/// </summary>
enum BarCodeTextPositionPosition
{
    /// <summary>
    /// Не печатать
    /// </summary>
    NoPrint = 0,
    /// <summary>
    /// Над кодом
    /// </summary>
    Above = 1,
    /// <summary>
    /// Под кодом
    /// </summary>
    Bellow = 2,
    /// <summary>
    /// Над и под кодом
    /// </summary>
    Both = 3
}
