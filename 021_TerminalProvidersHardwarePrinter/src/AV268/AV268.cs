/*
 * Drives an AV268 receipt printer over a serial port. InitPrinter opens the port once and checks
 * the device, Print and PrintPart send text, and GetStatus reads a one-byte status reply. Every
 * port exchange runs under the _printerOperations lock, so a status poll cannot interleave with
 * printing. The private GetStatus(print) serves all of these paths and reports a fault as an init
 * error or a print error, depending on the caller.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using Terminal.Entities;
using Terminal.Service.Loging;
using System.Collections;

namespace Terminal.Providers.Hardware.Printer.AV268;

public class AV268 : Printer
{
    /// <summary>
    /// Guards only port creation and stays true after later failures, so a repeated InitPrinter
    /// reuses the port already opened.
    /// </summary>
    bool _initialized;
    SerialPortParameters _portParameters;

    public override PrintMode SupportedPrintModes => PrintMode.FontB;

    /// <summary>
    /// The private helpers GetStatus(bool) and PrintWithOutOpenedPort take no lock; their callers
    /// hold this one.
    /// </summary>
    readonly object _printerOperations = new();

    public AV268()
    {
        _supportedPortTypes.Add(PortType.Hardware);
    }

    /// <summary>
    /// Pads the image up to a multiple of 16 rows and 8 columns, then emits one byte per 8
    /// horizontal pixels of one row. The order is bands of 16 rows from top to bottom, then 8-pixel
    /// columns from right to left within a band, then rows 0 to 15 within a column. Any pixel that
    /// is not pure white becomes a dot, and padding stays blank. Example: a 20x10 image gives
    /// height 16, width 24, lineCount 1, wordInLine 3 and 48 bytes.
    /// </summary>
    static byte[] GetBitmapBytes(Bitmap bitmap, out int lineCount, out int wordInLine)
    {
        var height = bitmap.Height;
        var width = bitmap.Width;
        while (height % 16 != 0)
        {
            height++;
        }
        while (width % 8 != 0)
        {
            width++;
        }
        // Количество строк 16 точек.
        lineCount = height / 16;
        // Количество байт в строке 8 точек.
        wordInLine = width / 8;
        if (wordInLine > 48)
        {
            Logs.Printer.Warning("Ширина изображения {0}, максимальный размер: {1}. Обрезаем изображение.", width, wordInLine * 8);
            // Caps a row at 48 bytes (384 dots), so the image is cut at 384 dots and the result
            // array is sized from the capped width.
            wordInLine = 48;
            width = wordInLine * 8;
        }
        var tempResult = new BitArray(8);
        var result = new byte[height * width / 8];
        var i = 0;
        var wordIndex = 0;
        for (var y = 0; y < height; y += 16)
        {
            for (var x = width - 8; x >= 0; x -= 8)
            {
                for (var dy = 0; dy < 16; dy++)
                {
                    for (var dx = 7; dx >= 0; dx--)
                    {
                        var currentX = dx + x;
                        var currentY = dy + y;
                        // Пустая точка
                        if ((currentX >= bitmap.Width) || (currentY >= bitmap.Height))
                        {
                            tempResult[i++] = false;
                        }
                        else
                        {
                            var pointBefore = bitmap.GetPixel(currentX, currentY);
                            var isWhite = (pointBefore.R == 255) && (pointBefore.G == 255) && (pointBefore.B == 255);
                            tempResult[i++] = !isWhite;
                        }
                        // BitArray.CopyTo puts index 0 in the low bit, so the rightmost pixel (dx
                        // = 7) ends in bit 0 and dx = 0 ends in bit 7.
                        if (i == 8)
                        {
                            i = 0;
                            tempResult.CopyTo(result, wordIndex++);
                        }
                    }
                }
            }
        }

        return result;
    }

    public override string GetPrinterName()
    {
        return "SysFuture AV-268";
    }

    public override PrinterStatus GetStatus()
    {
        lock (_printerOperations)
        {
            try
            {
                return GetStatus(print: false);
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при запросе статуса. {0}", ex);
                return PrinterStatus.UnexpectedError;
            }
        }
    }

    /// <summary>
    /// Discards stale input, waits 3 s, sends the query and reads the reply 200 ms later. No reply
    /// gives NoHardware and 0x00 gives Success. If bit 0x04 is set the result is NoPaper. Any other
    /// value, or more than one byte, gives PrintError when printing and InitError otherwise.
    /// Example: 0x06 has bit 2 set, so it gives NoPaper.
    /// </summary>
    PrinterStatus GetStatus(bool print)
    {
        DiscardPortBuffer();
        Thread.Sleep(3000);
        WritePort(Commands.GetStatus);
        Thread.Sleep(200);
        var data = ReadPort();
        if (data.Length == 0)
            return PrinterStatus.NoHardware;
        if (data.Length != 1)
            return print ? PrinterStatus.PrintError : PrinterStatus.InitError;
        if (data[0] == 0)
            return PrinterStatus.Success;
        if ((data[0] & 4) != 0)
            return PrinterStatus.NoPaper;
        return print ? PrinterStatus.PrintError : PrinterStatus.InitError;
    }

    protected override PrinterStatus InitPrinter(string portName)
    {
        lock (_printerOperations)
        {
            Logs.Printer.Debug("Инициализация принтера '{0}' на порту {1}.", GetPrinterName(), portName);
            try
            {
                if (!_initialized)
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed, 300);
                    CreateOpenedPort(_portParameters);
                    _initialized = true;
                }

                var status = GetStatus(print: false);
                if (status != PrinterStatus.Success)
                    return status;

                WritePort(Commands.Initialize);
                Thread.Sleep(1100);
                var data = ReadPort();
                // After a good status the device must answer Initialize with exactly 0x01 0x11
                // within 1.1 s, and status is then read again. Any other reply is reported as
                // NoHardware.
                return (data != null) && (data.Length == 2) && (data[0] == 0x01) && (data[1] == 0x11)
                    ? GetStatus(print: false)
                    : PrinterStatus.NoHardware;
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при инициализации '{0}'. Ex: {1}.", GetPrinterName(), ex.Message);
                return PrinterStatus.InitError;
            }
        }
    }

    protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
    {
        PrinterStatus result;
        lock (_printerOperations)
        {
            try
            {
                var status = GetStatus(print: true);
                // PaperNearEnd is accepted, so printing goes ahead on a nearly empty roll.
                if ((status != PrinterStatus.Success) && (status != PrinterStatus.PaperNearEnd))
                {
                    return status;
                }
                result = PrintWithOutOpenedPort(cheque.Text, needCutsPaper: true);
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при попытке печати: " + ex);
                result = PrinterStatus.PrintError;
            }
        }
        // This pause runs after the lock is released, so other calls can reach the printer while
        // this caller waits.
        Thread.Sleep(2000);
        return result;
    }

    protected override void PrintPart(string value)
    {
        lock (_printerOperations)
        {
           PrintWithOutOpenedPort(value, needCutsPaper: false);
        }
    }

    /// <summary>
    /// Relies on the port opened by InitPrinter and on the caller holding the lock. It resets the
    /// font before each block and picks small or normal mode from settings. After 2 s, a first
    /// reply byte equal to 4 means NoPaper, and no reply counts as Success.
    /// </summary>
    PrinterStatus PrintWithOutOpenedPort(string msg, bool needCutsPaper)
    {
        // Шрифт 'по умолчанию' для начала строки
        WritePort(Commands.SetDefaultFont);
        WritePort(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
        WritePort(ConvertString(msg));
        WritePort(Commands.PrintAndLineFeed);
        if (needCutsPaper)
        {
            WritePort(Commands.CutsPaper);
        }
        Thread.Sleep(2000);
        var data = ReadPort();
        // 4 приходит если закончилась бумага
        if ((data != null) && (data.Length != 0) && (data[0] == 4))
        {
            return PrinterStatus.NoPaper;
        }
        return PrinterStatus.Success;
    }

    protected override PrintSettings DefaultSettings
    {
        get
        {
            var s = new PrintSettings
            {
                MaxLetterInLine = 40
            };
            return s;
        }
    }
}
