using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.Raster
{
    /// <summary>
    /// Команды принтера
    /// </summary>
    internal static class Commands
    {
        #region Команды

        /// <summary>
        /// Cuts the paper.
        /// </summary>
        internal static readonly byte[] CutsPaper = { 0x1B, 0x69 };
        
        /// <summary>
        /// Инициализация/установка по умолчанию
        /// </summary>
        internal static readonly byte[] Initialize = { 0x1b, 0x40 };

        /// <summary>
        /// Устанавливает таблицу выбора символов для кириллицы
        /// </summary>
        internal static readonly byte[] SelectRusCharacterTable = { 0x1B, 0x74, 0x07 };

        /// <summary>
        /// Включить нормальный режим печати (по умолчанию)
        /// Шрифт А (12 × 24) 80 × 8 (640 точек)
        /// Без подчеркивания
        /// Нормальная ширина
        /// Воспроизводится жирным шрифтом
        /// </summary>
        internal static readonly byte[] SelectNormalPrintMode = { 0x1B, 0x21, 0x02 };

        /// <summary>
        /// Включить мелкие режим печати.
        /// Шрифт B (9 × 17) 106 * 8 (848 точек)
        /// Без подчеркивания
        /// Нормальная ширина
        /// </summary>
        internal static readonly byte[] SelectSmallPrintMode = { 0x1B, 0x21, 0x01 };

        /// <summary>
        /// Статус бумаги (пусто или есть)
        /// </summary>
        internal static readonly byte[] PaperRollSensorStatus = { 0x10, 0x04, 0x04 };

        /// <summary>
        /// Принимает данные статуса в режиме «в режиме онлайн»
        /// </summary>
        internal static readonly byte[] StatusTransmission = { 0x10, 0x04, 0x02 };

        /// <summary>
        /// Распознования принтера
        /// </summary>
        internal static readonly byte[] TransmitPrinterId = { 0x1D, 0x49, 0x31 };

        /// <summary>
        /// Prints the buffered line and feeds one line.
        /// </summary>
        internal static readonly byte[] PrintAndLineFeed = { 0x0A };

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

        #region Команды печати штриходов
        /// <summary>
        /// Печать штриходов Code128 typeC (только цифровая информация)
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string barcode)
        {
            // Builds the Code128 set C command. Digits are packed two per byte, and the length
            // byte counts those pairs plus the two set-selection bytes.
            var data = new List<byte>();

            data.Add(0x1D);
            data.Add(0x6B);
            data.Add(0x49);
            // For example, "123456" gives 6/2 + 2 = 5: the two bytes 0x7B 0x43 followed by 12, 34
            // and 56.
            data.Add((byte)(barcode.Length/2 + 2 + (barcode.Length%2)*3));
            data.Add(0x7B);
            data.Add(0x43);
            // The last character of an odd-length string is sent after a switch to set B.
            for (var i = 0; i < barcode.Length - 1; i += 2)
            {
                var s = barcode.Substring(i, 2);
                // Each pair is parsed as decimal. A non-digit pair makes Convert.ToByte throw a
                // FormatException.
                data.Add(Convert.ToByte(s));
            }
            if (barcode.Length%2 == 1)
            {
                data.AddRange(new byte[] { 0x7B, 0x42, (byte)barcode[barcode.Length - 1] });
            }
            return data.ToArray();
        }

        /// <summary>
        /// Печать штриходов произвольных форматов в мелком шрифте
        /// </summary>
        internal static byte[] PrintBarCodeWithSmallFont(bool printWithSmallFont)
        {
            // A value of true sends 0 and false sends 1.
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
            // The height is in dots, limited to one byte.
            var result = new byte[] { 0x1D, 0x68, height };
            return result;
        }

        /// <summary>
        /// Установка позиции вывода текста относительно штрихкода
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition barCodeTextPosition)
        {
            // The numeric value of the enum member is sent as is.
            var result = new byte[] { 0x1D, 0x48, (byte)barCodeTextPosition };
            return result;
        }

        /// <summary>
        /// Установка ширины штриходов
        /// </summary>
        internal static byte[] SetBarCodeWidth(byte width)
        {
            // The width is passed through unchanged as a single byte.
            var result = new byte[] { 0x1D, 0x77, width };
            return result;
        }
        #endregion

        #endregion
    }
}
