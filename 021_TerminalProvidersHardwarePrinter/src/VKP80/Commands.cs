using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.VKP80
{
    /// <summary>
    /// Команды принтера
    /// </summary>
    internal static class Commands
    {
        #region Команды


        /// <summary>
        /// Отрезка бумаги
        /// </summary>
        internal static readonly byte[] CutsPaper = { 0x1B, 0x69 };

        /// <summary>
        /// Отрезка бумаги
        /// </summary>
        internal static readonly byte[] TotalCut = {0x1C, 0xC0, 0xAA, 0x0F, 0xEE, 0x0B, 0x34};
        
        /// <summary>
        /// Вьюска бумаги (Отрезка бумаги)
        /// </summary>
        internal static readonly byte[] Dispense = { 0x1D, 0x65, 0x03, 0x1E };

        /// <summary>
        /// Выдать бумагу
        /// </summary>
        internal static readonly byte[] Ejection = { 0x1D, 0x65, 0x05 };

        /// <summary>
        /// Инициализация/установка по умолчанию
        /// </summary>
        internal static readonly byte[] Initialize = { 0x1b, 0x40 };

        /// <summary>
        /// Печать штриходов типа A
        /// </summary>
        internal static readonly byte[] HRIFontTypeA = { 0x1D, 0x66, 0x00 };

        /// <summary>
        /// Печать штриходов типа B
        /// </summary>
        internal static readonly byte[] HRIFontTypeB = { 0x1D, 0x66, 0x01 };

        /// <summary>
        /// Печать данных, перевод строки
        /// </summary>
        internal static readonly byte[] PrintAndLineFeed = { 0x0A };

        /// <summary>
        /// Запрос статуса
        /// </summary>
        internal static readonly byte[] FullStatus = {0x10, 0x04, 0x14};

        /// <summary>
        /// Перевод в режим On-Line и передача статуса устройства
        /// </summary>
        internal static readonly byte[] OffLineStatusTransmission = { 0x10, 0x04, 0x02 };

        /// <summary>
        /// Печать статуса принтера
        /// </summary>
        internal static readonly byte[] PrintStatus = { 0x10, 0x04, 0x11 };

        /// <summary>
        /// Статус бумаги (пусто или есть)
        /// </summary>
        internal static readonly byte[] PaperRollSensorStatus = { 0x10, 0x04, 0x04 };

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
        /// Распознования принтера
        /// </summary>
        internal static readonly byte[] TransmitPrinterId = { 0x1D, 0x49, 0x01 };

        /// <summary>
        /// Очистить буфер
        /// </summary>
        internal static readonly byte[] ClearBuffer = { 0x18 };

        /// <summary>
        /// Выбор CPI (18)
        /// </summary>
        internal static readonly byte[] CPI = { 0x1B, 0xC1, 0x01 };

        #endregion

        #region Методы формирования команд

        #region Команды печати штриходов

        /// <summary>
        /// Печать штриходов Code128 typeB
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeB(byte[] textBytes)
        {
            // Code128 set B takes raw bytes. The length byte is the data length plus the two
            // set-selection bytes, so data longer than 253 bytes overflows it.
            var result = new List<byte>();
            result.Add(0x1d);
            result.Add(0x6B);
            result.Add(0x49);
            // For example, 10 text bytes give a length byte of 12.
            result.Add((byte) (textBytes.Length + 2));
            result.Add(0x7b);
            result.Add(0x42);
            result.AddRange(textBytes);
            return result.ToArray();
        }

        /// <summary>
        /// Печать штриходов Code128 typeC (только цифровая информация)
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string text)
        {
            // Digits are packed two per byte, so "123456" gives a length byte of 6/2 + 2 = 5.
            var result = new List<byte>();

            result.Add(0x1D);
            result.Add(0x6B);
            result.Add(0x49);
            result.Add((byte)(text.Length / 2 + 2 + (text.Length % 2) * 3));
            result.Add(0x7B);
            result.Add(0x43);
            // The last character of an odd-length string is sent in set B.
            for (var i = 0; i < text.Length - 1; i += 2)
            {
                var s = text.Substring(i, 2);
                // Each pair is parsed as decimal. A non-digit pair makes Convert.ToByte throw a
                // FormatException.
                result.Add(Convert.ToByte(s));
            }

            if (text.Length % 2 != 0)
            {
                result.Add(0x7B);
                result.Add(0x42);
                result.Add((byte)text[text.Length - 1]);
            }

            return result.ToArray();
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
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition position)
        {
            // The numeric value of the enum member is sent as is.
            var result = new byte[] { 0x1D, 0x48, (byte)position };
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

        /// <summary>
        /// Установка левой границы печати
        /// </summary>
        /// <remarks>
        /// Длина в точках = nL + (nH × 256). nL и nH - два байта данных, которые представляют 16-битное двоичное число в качестве длины в точках.
        /// </remarks>
        public static byte[] SetLeftMargin(byte nl, byte nh)
        {
            // For example, a margin of 300 dots is nl = 44, nh = 1, since 44 + 1 × 256 = 300.
            var result = new byte[] { 0x1D, 0x4C, nl, nh };
            return result;
        }
        #endregion
    }
}
