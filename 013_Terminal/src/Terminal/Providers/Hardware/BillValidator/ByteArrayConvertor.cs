namespace Terminal.Providers.Hardware.BillValidator
{
    /// <summary>
    /// Класс-конвектор массива байт в строку.
    /// </summary>
    public class ByteArrayConvertor
    {
        /// <summary>
        /// Конвертор из массива байт в строку.
        /// </summary>
        /// <param name="bytes">Массив байт.</param>
        /// <returns>Строка.</returns>
        public static string ToHexString(byte[] bytes)
        {
            if (bytes == null)
            {
                return "[NULL]";
            }

            string result = string.Empty;
            for (int i = 0; i < bytes.Length; i++)
            {
                result = result + (i != 0 ? " " : "") + bytes[i].ToString("X2");
            }

            return '[' + result + ']';
        }
    }
}
