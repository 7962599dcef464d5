namespace Terminal.Providers.Hardware.BillValidator.CCNet
{
    /// <summary>
    /// Кадры CCNet: SYNC 0x02, ADR 0x03, LNG (длина всего кадра), данные, CRC-16 (0x8408, младший байт первым).
    /// </summary>
    public static class Utils
    {
        /// <summary>
        /// Ответ хоста: ACK (данные 0x00) или NAK (данные 0xFF).
        /// </summary>
        public static byte[] CreateResponse(ResponseType type)
        {
            var frame = new byte[] { 0x02, 0x03, 0x06, type == ResponseType.ACK ? (byte)0x00 : (byte)0xFF, 0, 0 };
            HexHelper.CalcCRC16(frame);
            return frame;
        }

        /// <summary>
        /// Проверяет длину из 3-го байта и CRC в конце кадра.
        /// </summary>
        public static bool CheckCRC(byte[] frame)
        {
            if (frame.Length < 6 || frame[2] != frame.Length)
                return false;
            var copy = (byte[])frame.Clone();
            HexHelper.CalcCRC16(copy);
            return copy[copy.Length - 2] == frame[frame.Length - 2] && copy[copy.Length - 1] == frame[frame.Length - 1];
        }
    }
}
