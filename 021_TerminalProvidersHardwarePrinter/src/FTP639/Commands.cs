using System.Collections.Generic;
using System.Linq;

namespace Terminal.Providers.Hardware.Printer.FTP639
{
    /// <summary>
    /// Raw command byte sequences for the FTP639 printer. Most match the Hwasung set, but
    /// TransmitPrinterId and the print-mode bytes differ.
    /// </summary>
    internal static class Commands
    {
        /// <summary>
        /// ESC i
        /// Отрезание бумаги.
        /// </summary>
        internal static readonly byte[] CutsPaper = { 0x1B, 0x69 };
        /// <summary>
        /// Команда выдачи билета
        /// </summary>
        internal static readonly byte[] Dispense = new byte[] { 0x1d, 0x65, 0x03, 0x1e };

        /// <summary>
        /// Sent first in the ticket flow, ahead of the print settings.
        /// </summary>
        internal static readonly byte[] Ejection = new byte[] { 0x1d, 0x65, 0x05 };
        /// <summary>
        /// ESC @
        ///  Инициализация принтера.
        /// </summary>
        internal static readonly byte[] Initialize = { 0x1B, 0x40 };

        /// <summary>
        /// Written in decimal; this is the same 0x10 0x04 0x02 sequence used by the Hwasung driver.
        /// </summary>
        internal static readonly byte[] OffLineStatusTransmission = new byte[] { 16, 4, 2 };
        /// <summary>
        /// Коды передачи сенсора (NV бумага)
        /// </summary>
        internal static readonly byte[] PaperRollSensorStatus = new byte[] { 0x10, 0x04, 0x04 };

        /// <summary>
        /// A single LF byte; Print sends it six times before cutting.
        /// </summary>
        internal static readonly byte[] PrintAndLineFeed = { 0xa };
        /// <summary>
        ///  DLE EOT n
        ///  Посылает информацию состояния принтера в главное устройство. Автонумерация устройства не является
        ///  существенной в on-line состоянии, когда ESC = выбраны и вставлен ключ "use/nouse". Печатающая головка
        ///  должна иметь нормальную рабочую температуру при DLE EOT n выполняется. Для миникассового устройства
        ///  n может устанавливаться только на 4 или 17.
        /// </summary>
        internal static readonly byte[] PrintStatus = new byte[] { 0x10, 0x04, 0x11 };
        /// <summary>
        /// ESC ! n
        ///  Где n -- сумма параметров смен: width(0 - 1show, 32 - 2show), height(0 - 1show, 16 - 2show), 
        ///  rotate(0 - для поворота на 0 градусов, 128 - для поворота на 90 градусов).
        /// </summary>
        internal static readonly byte[] SelectNormalPrintMode = new byte[] { 0x1B, 0x21, 0x1 };

        /// <summary>
        /// Small mode uses 0x00 here and normal mode uses 0x01, unlike the Hwasung values.
        /// </summary>
        internal static readonly byte[] SelectSmallPrintMode = new byte[] { 0x1B, 0x21, 0x00 };
        /// <summary>
        /// ESC D n 1 ... n k NUL
        /// Устанавливает позиции горизонтальной табуляции. Эта команда отправляется, чтобы установить горизонтальную
        /// позицию табуляции, так, чтобы выбор горизонтальной позиции табуляции стал сделан с помощью HT
        /// (горизонтальная табуляция) команды.
        /// n k: Устанавливает величину указанной к позиции. Имеет 8 указанных позиций не более и указанной к позиции
        /// значения определены ниже: 1 n < n < n < < n k 27 8; и для 2 число области016 символа;
        /// 0 <= n k < количество области, где количество = 36 в нормальном символе и 48 в уменьшенном*.
        /// NOTE: Минимальная позиция табуляции, таким образом 1 <= n k <= 35 в нормальном типе, и 1 <= n k <=
        /// 47* в уменьшенном типе, и это эквивалентно (n k + 1) th символ с левой области.
        /// </summary>
        internal static readonly byte[] Tab = new byte[] { 0x9 };

        /// <summary>
        /// Not sent by the FTP639 driver code shown here.
        /// </summary>
        internal static readonly byte[] TransmitPrinterId = new byte[] { 0x1d, 0x49, 0x31 };
        /// <summary>
        /// Устанавливает тип шрифта HRI (печатаемая в штрих-коде) символы.
        /// Шрифт Type A (12х24) (ESC "f" on/off value). 1b 66 value
        /// </summary>
        internal static readonly byte[] HRIFontTypeA = { 0x1d, 0x66, 0x00 };
        /// <summary>
        /// Устанавливает тип шрифта HRI (печатаемая в штрих-коде) символы.
        /// Шрифт Type B (9х17) (ESC "f" on/off value). 1b 66 value
        /// </summary>
        internal static readonly byte[] HRIFontTypeB = { 0x1d, 0x66, 0x01 };

        /// <summary>
        /// GS k m d1 d2 ... dk
        ///  Печатает штриф код, с указанной шириной. Значная длина штрихкода изменяется, в зависимости от штрихкода.
        ///  m = 0, штриф код в формати UPC-A.
        ///  m = 1, штриф код в формати UPC-E.
        ///  m = 2, штриф код в формати JAN13 (EAN13).
        ///  m = 3, штриф код в формати JAN8 (EAN8).
        ///  m = 4, штриф код в формати CODE39.
        ///  m = 5, штриф код в формати ITF.
        ///  m = 6, штриф код в формати CODABAR (NW-7).
        ///  d - числовой код штрих-кода. UPC-A(11-12), UPC-E(6-12), JAN13(12-13), JAN8(7-8), CODE39(1-255),
        ///  ITF(2-255), CODABAR(1-255).
        /// GS k { N Данные [00]
        /// GS k <б> <n> <а- 1> . . . <a n> <00, NUL> (n = 0-в 255, в соответствии с количеством
        /// печатанного символа)
        /// штриф код в формати Code128.
        /// И идет на смену GS k 73. Печать с возможностью установки нескольких кодов обрабатывается в режиме B или
        /// C.
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeB(byte[] textBytes)
        {
            // The length byte is the data length plus the two code-set bytes, so 10 bytes of data
            // give 12. It wraps for payloads over 253 bytes.
            var bytes = new List<byte> { 0x1d, 0x6b, 0x49, (byte)(textBytes.Length + 2), 0x7b, 0x42 };
            bytes.AddRange(textBytes);
            return bytes.ToArray();
        }
        /// <summary>
        /// GS k m d1 d2 ... dk
        ///  Печатает штриф код, с указанной шириной. Значная длина штрихкода изменяется, в зависимости от штрихкода.
        ///  m = 0, штриф код в формати UPC-A.
        ///  m = 1, штриф код в формати UPC-E.
        ///  m = 2, штриф код в формати JAN13 (EAN13).
        ///  m = 3, штриф код в формати JAN8 (EAN8).
        ///  m = 4, штриф код в формати CODE39.
        ///  m = 5, штриф код в формати ITF.
        ///  m = 6, штриф код в формати CODABAR (NW-7).
        ///  d - числовой код штрих-кода. UPC-A(11-12), UPC-E(6-12), JAN13(12-13), JAN8(7-8), CODE39(1-255),
        ///  ITF(2-255), CODABAR(1-255).
        /// GS k { N Данные [00]
        /// GS k <б> <n> <а- 1> . . . <a n> <00, NUL> (n = 0-в 255, в соответствии с количеством
        /// печатанного символа)
        /// штриф код в формати Code128.
        /// И идет на смену GS k 73. Печать с возможностью установки нескольких кодов обрабатывается в режиме B или C.
        /// Режим С. Часть команды (Hex) Конвертация в ASCII 7Bh "{" ще12. шифра для шифра 43 "C" "B"
        /// 1.316 Данные 0022 Длина - 1 Количество вводимых сигналов плюс 2 1d 6b 2.332 (2 фигуры для фигуры) 42
        /// 00-FF Шифр технологический 100-255 Бар-код, который должен быть напечатан Note Штрих код Data Length: 1
        /// d6b49113431327b4300-FF, код штрих-код: ««C»»
        /// </summary>
        internal static byte[] PrintBarCodeInCode128TypeC(string text)
        {
            // Pairs of decimal digits become single bytes, so "0099" gives 0, 99 and a length byte
            // of 4. With an odd length the last digit is sent after a switch to set B.
            var bytes = new List<byte> { 0x1d, 0x6b, 0x49, (byte)(text.Length / 2 + 2 + (text.Length % 2) * 3), 0x7b, 0x43 };
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                // Each pair is parsed as a decimal byte; non-digit characters throw.
                bytes.Add(System.Convert.ToByte(text.Substring(i, 2)));
            }
            if (text.Length % 2 == 1)
            {
                bytes.AddRange(new byte[] { 0x7b, 0x42, (byte)text[text.Length - 1] });
            }
            return bytes.ToArray();
        }
        /// <summary>
        /// GS h n
        ///  Установке размера барвд-кода. По умолчанию 70(эквивалентно 0.36 дюйма)
        ///  n: 1-из 255
        ///  Данная команда управляет размером штрих-кода значением высоты. Штрихкод отображается в символах, указанных
        ///  параметром n.
        /// </summary>
        internal static byte[] SetBarCodeHeight(byte height)
        {
            // The height byte is passed through without a range check.
            return new byte[] { 0x1d, 0x68, height };
        }
        /// <summary>
        /// GS H n
        ///  Устанавливает позицию штриф кода который напечатан относительно к штриф коду. По дефолту N is 0 (нет
        ///  печати).
        ///  n=0: Нет печати
        ///  n=0: Нет печати
        /// n=2: Снизу
        /// n=3: Сверху и снизу
        /// Коментарий: Символы, которые будут печататься с штриф кодом, указаные по размеру и типу Дата символа
        /// относители к штриф коду. Пример ниже - HRI символы с ESC ! команда
        /// </summary>
        internal static byte[] SetBarCodeTextPosition(BarCodeTextPosition position)
        {
            // Relies on the BarCodeTextPosition values being equal to the printer's n parameter.
            return new byte[] { 0x1d, 0x48, (byte)position };
        }
        /// <summary>
        /// GS w n
        ///  Устанавливает ширину штриф кода. Дефолтовое n - 3. 
        ///  n=2 --> [69 hex]
        ///  n=3 --> [93 hex]
        /// </summary>
        internal static byte[] SetBarCodeWidth(byte width)
        {
            // The width byte is sent as given.
            return new byte[] { 0x1d, 0x77, width };
        }

        /// <summary>
        /// GS L n1 n2n
        ///  Принтер устанавливает лево-колонтитул. 
        /// n1, n2 значения от 0 до 255. [0 +256 × n2]
        /// </summary>
        public static byte[] SetLeftMargin(byte nl, byte nh)
        {
            // The margin is nl + 256 * nh; nl = 0 and nh = 1 give 256.
            return new byte[] { 0x1D, 0x4C, nl, nh };
        }
    }
}
