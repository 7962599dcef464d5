using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.Eclipse
{
    /// <summary>
    /// Команды принтера
    /// </summary>
    internal static class Commands
    {
        #region Команды

        /// <summary>
        /// Отрезать чек
        /// </summary>
        internal static readonly byte[] CutsPaper = { 0x0A, 0x0D, 0x1B, 0x5B, 0x63, 0x66 };

        /// <summary>
        /// Инициализация/установка по умолчанию
        /// </summary>
        internal static readonly byte[] Initialize = { 0x1b, 0x40 };

        /// <summary>
        /// Установка единиц-измерения
        /// </summary>
        internal static readonly byte[] UnitMeasuring = { 0x1B, 0x28, 0x55, 0x01, 0x00, 0x0A };

        /// <summary>
        /// Установка формата страницы (250)
        /// </summary>
        internal static readonly byte[] SetPageFormat = { 0x1B, 0x28, 0x43, 0x02, 0x00, 0x00, 0xFA };

        /// <summary>
        /// Установка межстрочного интервала
        /// </summary>
        internal static readonly byte[] SetLineSpacing = { 0x1B, 0x2B, 0x40, 0x0D };

        /// <summary>
        /// Установка блока печати
        /// </summary>
        internal static readonly byte[] SetBlock = { 0x1b, 0x5B, 0x56, 0x00, 0x00, 0x2A, 0x50, 0x40, 0x00 };

        /// <summary>
        /// Печать данных, перевод строки
        /// </summary>
        internal static readonly byte[] PrintAndFeed = { 0x1b, 0x2B, 0x39 };

        /// <summary>
        /// Печать данных в буфере
        /// </summary>
        internal static readonly byte[] Print = { 0x1b, 0x2B, 0xF9 };

        /// <summary>
        /// Запрос статуса
        /// </summary>
        internal static readonly byte[] GetStatus = { 0x1b, 0x5B, 0x53 };

        /// <summary>
        /// Сброс статуса
        /// </summary>
        internal static readonly byte[] ClearStatus = { 0x1B, 0x43, 0x53 };

        #endregion

        #region Методы формирования команд
        
        /// <summary>
        /// Печать и перевод на n строк
        /// </summary>
        internal static byte[] PrintAndFeedNLines(byte n)
        {
            // Builds a three-byte command whose last byte is n, so n can range from 0 to 255.
            var result = new byte[] {0x1b, 0x64, n};
            return result;
        }

        /// <summary>
        /// Печать штриходов Code128 typeC (только цифровая информация)
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string barcode)
        {
            // Builds the Code128 set C command. Digits are packed two per byte, so the length byte
            // counts those pairs plus the two set-selection bytes that follow it.
            var data = new List<byte>();

            data.Add(0x1D);
            data.Add(0x6B);
            data.Add(0x49);
            // For example, "123456" gives 6/2 + 2 = 5: the two bytes 0x7B 0x43 followed by the
            // three pairs 12, 34 and 56.
            data.Add((byte)(barcode.Length/2 + 2));
            data.Add(0x7B);
            data.Add(0x43);
            // The loop stops before the last character of an odd-length string, so that trailing
            // digit is never sent. The length byte also rounds down, so the two stay in agreement.
            for (var i = 0; i < barcode.Length - 1; i += 2)
            {
                var s = barcode.Substring(i, 2);
                // Each pair is parsed as a decimal number, for example "07" becomes 7. A non-digit
                // pair makes Convert.ToByte throw a FormatException.
                data.Add(Convert.ToByte(s));
            }
            return data.ToArray();
        }

        /// <summary>
        /// Печать штриходов произвольных форматов в мелком шрифте
        /// </summary>
        internal static byte[] PrintBarCodeWithSmallFont(bool printWithSmallFont)
        {
            // A value of true sends 0 and false sends 1, so the flag is inverted on the wire.
            var small = printWithSmallFont ? (byte)0x00 : (byte)0x01;
            var result = new byte[] { 0x1D, 0x68, small };
            return result;
        }

        /// <summary>
        /// Установка высоты штриходов
        /// </summary>
        /// <param name="height">Высота в точках</param>
        internal static byte[] SetBarCodeHeight(byte height)
        {
            // The height is in dots and is limited to one byte, 0 to 255.
            var result = new byte[] { 0x1D, 0x68, height };
            return result;
        }

        /// <summary>
        /// Установка позиции вывода текста относительно штрихкода
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition barCodeTextPosition)
        {
            // The byte sent is the numeric value of the enum member, so the enum values must match
            // the codes the printer accepts.
            var result = new byte[] { 0x1D, 0x48, (byte)barCodeTextPosition };
            return result;
        }

        /// <summary>
        /// Установка ширины шт ри кодов
        /// </summary>
        internal static byte[] SetBarCodeWidth(byte width)
        {
            // The width is passed through unchanged as a single byte.
            var result = new byte[] { 0x1D, 0x77, width };
            return result;
        }

        #endregion
    }
}
