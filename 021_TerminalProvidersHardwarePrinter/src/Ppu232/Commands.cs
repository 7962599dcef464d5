namespace Terminal.Providers.Hardware.Printer.Ppu232
{
    /// <summary>
    /// Command bytes for the PPU-232.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        ///     Команда отреза с подачей чека до ножа.
        /// </summary>
        public static readonly byte[] Cut = {0x1D, 0x56, 0x42, 0x00};

        /// <summary>
        ///     Команда получения состояния.
        /// </summary>
        public static readonly byte[] GetStatus = {0x10, 0x04, 0x04};

        /// <summary>
        ///     Команда получения состояния.
        /// </summary>
        public static readonly byte[] GetStatusHardware = {0x10, 0x04, 0x03};
    }
}
