/*
 * Drives a CBM1000 receipt printer over a serial port. InitPrinter probes the device by requesting
 * its ID and then its status, Print sends a receipt and cuts, and the barcode methods lay out Code
 * 128 codes. The port is opened lazily and tracked by _portOpened. Print always closes the port in
 * its finally block and reopens it from the saved _port on its next call. Status is read in two
 * steps: first the main status byte, then the paper-roll sensor when that byte shows no fault.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using System.Drawing;
using Terminal.Entities;
using Terminal.Service.Loging;
namespace Terminal.Providers.Hardware.Printer.CBM1000;

public class CBM1000 : Printer, IBarCodePrinter
{
    public override PrintMode SupportedPrintModes => PrintMode.FontB;

    /// <summary>
    /// Writes a command and gives the printer time to process it: 100 ms by default, or the pause
    /// passed in, such as 300 ms after Initialize.
    /// </summary>
    void DoCommand(byte[] data)
    {
        WritePort(data);
        Thread.Sleep(100);
    }

    void DoCommand(byte[] data, int timeout)
    {
        WritePort(data);
        Thread.Sleep(timeout);
    }

    /// <summary>
    /// If a single reply byte has bit 0x04 or 0x08 set (mask 0x0C), the result is PaperNearEnd. If
    /// neither bit is set the result is Success, and a reply that is not exactly one byte gives
    /// NoHardware.
    /// </summary>
    PrinterStatus GetPaperStatus()
    {
        WritePort(Commands.PaperRollSensorStatus);
        var data = ReadPort();
        return (data.Length != 1)
            ? PrinterStatus.NoHardware
            : (data[0] & 0x0C) != 0
                ? PrinterStatus.PaperNearEnd
                : PrinterStatus.Success;
    }

    public override string GetPrinterName()
    {
        return "Citizen CBM 1000 / CT-S2000";
    }

    public override PrinterStatus GetStatus()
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

    /// <summary>
    /// Checks bit 0x20 first, which gives NoPaper. If bit 0x40 is clear it asks the paper sensor;
    /// if it is set the result is PrintError or InitError depending on the caller. Example: 0x40
    /// gives InitError from GetStatus(), and 0x00 goes on to GetPaperStatus. A reply that is not
    /// exactly one byte gives NoHardware.
    /// </summary>
    PrinterStatus GetStatus(bool print)
    {
        // Запрос состояния принтера
        WritePort(Commands.StatusTransmission);
        Thread.Sleep(100);
        var data = ReadPort();
        return (data.Length != 1)
            ? PrinterStatus.NoHardware
            : ((data[0] & 0x20) != 0)
                ? PrinterStatus.NoPaper
                : ((data[0] & 0x40) == 0)
                    ? GetPaperStatus()
                        : print ? PrinterStatus.PrintError : PrinterStatus.InitError;
    }

    bool _portOpened;
    string _port;
    SerialPortParameters _portParameters;

    protected override PrinterStatus InitPrinter(string portName)
    {
        Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);

        // Сохраним для использования с печатью
        _port = portName;

        try
        {
            // With PrintWithoutAllowing the printer is reported ready without opening or probing
            // the port.
            if (Settings.PrintWithoutAllowing)
                return PrinterStatus.Success;

            if (!_portOpened)
            {
                _portParameters = new SerialPortParameters(portName, _portSpeed, 300);
                CreateOpenedPort(_portParameters);
                _portOpened = true;
            }

            // Иниализация принтера (Передача кода принтера для определения включен/выключен принтер)
            WritePort(Commands.TransmitPrinterId);
            Thread.Sleep(100);
            // A missing ID reply clears _portOpened, so the next InitPrinter or Print creates the
            // port again.
            if (ReadPort().Length == 0)
            {
                _portOpened = false;
                return PrinterStatus.NoHardware;
            }
            // Запрос состояния принтера
            return GetStatus(print: false);
        }
        catch (Exception ex)
        {
            Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", ex.ToString());
            return PrinterStatus.InitError;
        }
    }

    /// <summary>
    /// Checks status unless PrintWithoutAllowing is set, then always prints in small mode whatever
    /// FontSizeForTextMode says. The returned status can be PaperNearEnd after a successful print.
    /// </summary>
    protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
    {
        try
        {
            if (!_portOpened)
            {
                _portParameters = new SerialPortParameters(_port, _portSpeed, 300);
                CreateOpenedPort(_portParameters);
                _portOpened = true;
            }

            PrinterStatus result;
            if (Settings.PrintWithoutAllowing == false)
            {
                result = GetStatus(print: true);
                if ((result != PrinterStatus.Success) && (result != PrinterStatus.PaperNearEnd))
                    return result;
            }
            // Печать допускается при любом статусе
            else
                result = PrinterStatus.Success;
            // Инициализация
            WritePort(Commands.Initialize);

            WritePort(Commands.SelectRusCharacterTable);
            WritePort(Commands.SelectSmallPrintMode);
            WritePort(ConvertString(cheque.Text));
            Thread.Sleep(200);
            // Пропуск бумаги до отреза
            WritePort(ConvertString("\n\n\n"));
            Thread.Sleep(200);
            WritePort(Commands.PrintAndLineFeed);
            Thread.Sleep(200);
            WritePort(Commands.CutsPaper);
            // Успешная печать, но бумага заканчивается
            return result;
        }
        catch (Exception ex)
        {
            Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
            return PrinterStatus.PrintError;
        }
        finally
        {
            // The port is disposed after every print, whether it succeeded or failed, and the 2 s
            // pause holds the caller before the next job.
            Dispose();
            _portOpened = false;
            Thread.Sleep(2000);
        }
    }

    /// <summary>
    /// Writes without opening the port, so it depends on the port still being open; height 50 and
    /// module width 3 are fixed here.
    /// </summary>
    protected override void PrintBarCode(string value)
    {
        DoCommand(Commands.Initialize, 300);
        DoCommand(Commands.SelectRusCharacterTable);
        DoCommand(Settings.FontSizeForTextMode == FontSize.Small
            ? Commands.SelectSmallPrintMode
            : Commands.SelectNormalPrintMode);
        DoCommand(Commands.PrintBarCodeWithSmallFont(false));
        DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
        DoCommand(Commands.SetBarCodeHeight(50));
        DoCommand(Commands.SetBarCodeWidth(3));
        DoCommand(Commands.PrintBarCodeInCode128TypeC(value));
        DoCommand(Commands.PrintAndLineFeed);
    }

    /// <summary>
    /// Prints each order cheque's text, followed by its barcode when it has one, then the receipt,
    /// a feed and the cut, with a 100 ms pause after each command. The result comes from the paper
    /// sensor, so a nearly empty roll is still reported after printing.
    /// </summary>
    public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
    {
        try
        {
            var result = GetStatus(print: true);
            if ((result != PrinterStatus.Success) && (result != PrinterStatus.PaperNearEnd))
                return result;

            DoCommand(Commands.Initialize, 300);
            DoCommand(Commands.SelectRusCharacterTable);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                ? Commands.SelectSmallPrintMode
                : Commands.SelectNormalPrintMode);
            DoCommand(Commands.PrintBarCodeWithSmallFont(false));
            DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
            DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
            DoCommand(Commands.SetBarCodeWidth(barCodeWidth));
            foreach (var orderCheque in orderCheques)
            {
                DoCommand(ConvertString(orderCheque.Text));
                DoCommand(Commands.PrintAndLineFeed);
                if (!string.IsNullOrEmpty(orderCheque.Barcode))
                    DoCommand(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));
                DoCommand(Commands.PrintAndLineFeed);
            }

            DoCommand(ConvertString(receipt));
            DoCommand(ConvertString("\n\n\n"));
            DoCommand(Commands.PrintAndLineFeed);
            DoCommand(Commands.CutsPaper);
            return GetPaperStatus();
        }
        catch (Exception ex)
        {
            Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
            return PrinterStatus.PrintError;
        }
    }

    /// <summary>
    /// Uses the same setup as PrintBarCode but with no pauses; PrintAndFeedNLines(0) prints the
    /// buffer with no extra feed.
    /// </summary>
    protected override void PrintPart(string value)
    {
        WritePort(Commands.Initialize);
        WritePort(Commands.SelectRusCharacterTable);
        WritePort(Settings.FontSizeForTextMode == FontSize.Small
            ? Commands.SelectSmallPrintMode
            : Commands.SelectNormalPrintMode);
        WritePort(ConvertString(value));
        WritePort(Commands.PrintAndFeedNLines(0));
    }
}
