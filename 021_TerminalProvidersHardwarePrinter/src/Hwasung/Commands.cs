using System.Collections.Generic;
using System.Linq;

namespace Terminal.Providers.Hardware.Printer.Hwasung
{
    /// <summary>
    /// Raw command byte sequences for the Hwasung printer; each array is shared and static, so
    /// callers must send them as-is and never modify their contents.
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
        internal static readonly byte[] Dispense = { 0x1d, 0x65, 0x03, 0x1e };

        /// <summary>
        /// Shares the 0x1d 0x65 prefix with Dispense; the ticket handling flow sends this before
        /// any print settings.
        /// </summary>
        internal static readonly byte[] Ejection = { 0x1d, 0x65, 0x05 };
        /// <summary>
        /// ESC @
        ///  Инициализация принтера.
        /// </summary>
        internal static readonly byte[] Initialize = { 0x1B, 0x40 };

        /// <summary>
        /// Sent by GetStatus(bool), which expects a single reply byte and tests bits 0x20 and 0x40
        /// of it.
        /// </summary>
        internal static readonly byte[] OffLineStatusTransmission = { 0x10, 0x04, 0x02 };
        /// <summary>
        /// Коды передачи сенсора (NV бумага)
        /// </summary>
        internal static readonly byte[] PaperRollSensorStatus = { 0x10, 0x04, 0x04 };

        /// <summary>
        /// A single LF byte; the ticket flow sends it after each text block and after each barcode
        /// so the next item starts on a new line.
        /// </summary>
        internal static readonly byte[] PrintAndLineFeed = { 0xa };
        /// <summary>
        /// LF CR
        /// </summary>
        internal static readonly byte[] PrintAndCarriageReturn = { 0x0d };
        /// <summary>
        ///  DLE EOT n
        ///  Посылает информацию состояния принтера в главное устройство. Автонумерация устройства не является
        ///  существенной в on-line состоянии, когда ESC = выбраны и вставлен ключ "use/nouse". Печатающая головка
        ///  должна иметь нормальную рабочую температуру при DLE EOT n выполняется. Для миникассового устройства
        ///  n может устанавливаться только на 4 или 17.
        /// </summary>
        internal static readonly byte[] PrintStatus = { 0x10, 0x04, 0x11 };
        /// <summary>
        /// f s: Символ суффикс Псевдо символ использован
        /// </summary>
        internal static readonly byte[] ASCII = { 0x1c, 0x2e };

        /// <summary>
        /// Not sent by the driver code shown here.
        /// </summary>
        internal static readonly byte[] ASCIIUK = { 0x1B, 0x52, 0x03 };
        /// <summary>
        /// ESC ! n
        ///  Где n -- сумма параметров смен: width(0 - 1show, 32 - 2show), height(0 - 1show, 16 - 2show), 
        ///  rotate(0 - для поворота на 0 градусов, 128 - для поворота на 90 градусов).
        /// </summary>
        internal static readonly byte[] SelectNormalPrintMode = { 0x1B, 0x21, 0x02 };

        /// <summary>
        /// Chosen instead of SelectNormalPrintMode when Settings.FontSizeForTextMode is Small; the
        /// two differ only in the last byte.
        /// </summary>
        internal static readonly byte[] SelectSmallPrintMode = { 0x1B, 0x21, 0x01 };

        /// <summary>
        /// Sent before each receipt in Print, together with SetLineSpacing.
        /// </summary>
        internal static readonly byte[] SelectCharacterFont = { 0x1B, 0x4D, 0x1 };

        /// <summary>
        /// Select CYRIL
        /// </summary>
        internal static readonly byte[] SelectCyrilic = { 0x1B, 0x74, 0x11 }; // 17

        /// <summary>
        /// Not sent by the driver code shown here.
        /// </summary>
        internal static readonly byte[] SetSpeed = { 0x1a, 0x73, 0x09 };

        /// <summary>
        /// GS ( K pL pH fn 03 m n
        ///  Устанавливает уровень плотности при печати.
        /// </summary>
        internal static readonly byte[] SetDensity = { 0x1D, 0x28, 0x4B, 0x2, 0x00, 0x61, 0x00 };
        /// <summary>
        /// Установить расстояние строки печати(n/203 дюйма) (ESC "3" n); n : 0-255, По умолчанию 30(1/6дюйма).
        /// </summary>
        internal static readonly byte[] SetLineSpacing = { 0x1B, 0x33, 0x12 };
        /// <summary>
        /// Установить расстояние строки печати в 0 (ESC "3" n)
        /// </summary>
        internal static readonly byte[] SetZeroLineSpacing = { 0x1B, 0x33, 0x0 };
        /// <summary>
        /// GS v 0 m xL xH yL yH d1 ... dk
        ///  GS v 0 m xL xH yL yH d1 ... dk
        /// m: Режим применен для каждого из 4 размеров значения данных m.
        /// m 0, 48; 1, 49; 2, 50; и 3, 51.
        /// xL, xH: Целое число без знака (значение 3 байта xL + xH 256 / байта В горизонтальном направлении (8
        /// бита на байт).
        /// yL, yH: Целое число без знака (значение 3 байта yL + yH 256). Диапазон изменения: 0<= ((yL + yH * 256)
        /// <=1 923, ширина См. секцию 6.1.
        /// </summary>
        internal static readonly byte[] SetBlock = { 0x1d, 0x76, 0x30, 0x30, 0x37, 0x0, 0x18, 0x0 };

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
        internal static readonly byte[] Tab = { 0x9 };

        /// <summary>
        /// InitPrinter sends this and treats a single reply byte of 0x20 as a responding device.
        /// </summary>
        internal static readonly byte[] TransmitPrinterId = { 0x1d, 0x49, 0x01 };
        /// <summary>
        /// GS A 1 возвращает настоящее состояние принтера в байте.
        /// полный => 0x74
        /// пустой => 0x54 или 0x34
        /// </summary>
        internal static readonly byte[] GetStatus = { 0x1d, 0x61, 0x01 };
        /// <summary>
        /// line feed N, Протяжка N дюймов (N=2).
        /// </summary>
        internal static readonly byte[] Feed = { 0x1B, 0x4A, 0x0A };/* \x1B\x4A\x0A */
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
            // The length byte counts the two code-set bytes 0x7b 0x42 plus the data, so a 10-byte
            // payload gives 12. The byte cast wraps for payloads longer than 253 bytes.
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
            // Digits are packed in pairs, so "123456" gives the bytes 12, 34, 56 and a length byte
            // of 3 + 2 = 5. An odd-length string sends its final digit after a switch to set B,
            // which adds 3.
            var bytes = new List<byte> { 0x1d, 0x6b, 0x49, (byte)(text.Length / 2 + 2 + (text.Length % 2) * 3), 0x7b, 0x43 };
            // Stops at Length - 1 so that Substring(i, 2) never runs past the end of the string.
            for (int i = 0; i < text.Length - 1; i += 2)
            {
                // Convert.ToByte parses each pair as decimal, so every pair must be a digit pair
                // from 00 to 99. Anything else throws FormatException or OverflowException.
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
            // The height must be at least 1; zero is passed through unchanged.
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
            // The enum value is cast straight to the parameter byte, so the BarCodeTextPosition
            // members must match the printer's n values.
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
            // The width byte is sent unchecked; the callers pass 2 or a width supplied by their
            // own caller.
            return new byte[] { 0x1d, 0x77, width };
        }

        /// <summary>
        /// GS L n1 n2n
        ///  Принтер устанавливает лево-колонтитул. 
        /// n1, n2 значения от 0 до 255. [0 +256 × n2]
        /// </summary>
        public static byte[] SetLeftMargin(byte nl, byte nh)
        {
            // The margin is nl + 256 * nh; for example nl = 44 and nh = 1 give 300.
            return new byte[] { 0x1D, 0x4C, nl, nh };
        }
    }
}
