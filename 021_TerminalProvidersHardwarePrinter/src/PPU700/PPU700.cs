/*
 * Drives a text and barcode printer through a port it opens on demand, tracking whether the port
 * is open in _portOpened. InitPrinter opens the port, stores its name, checks the reply to a
 * printer-id request and then the status byte, and closes the port in its finally block. Print and
 * PrintBarCodeCheques reopen it from the stored _port with a 500 ms timeout. Status comes from
 * one-byte replies: the general status byte chooses between NoPaper, an error result and a
 * follow-up paper-sensor query. PrintBarCode and PrintPart write straight to the port and neither
 * open nor check it.
 */
using System;
using System.Collections.Generic;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Hardware.Printer.PPU700;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.PPU700
{
    public class PPU700 : Printer, IBarCodePrinter
    {
        /// <summary>
        /// True while this instance holds an open port. InitPrinter's finally and Print's /dev/lp
        /// cleanup set it back to false, so the next call reopens the port.
        /// </summary>
        private bool _portOpened;
        /// <summary>
        /// Assigned only by InitPrinter when it opens the port; Print and PrintBarCodeCheques reuse
        /// it to reopen.
        /// </summary>
        private string _port;
        private SerialPortParameters _portParameters;

        /// <summary>
        /// Each write is followed by a fixed pause: 100 ms here, or the given timeout in the
        /// overload. The barcode paths use these, while Print and PrintPart call WritePort without
        /// pauses.
        /// </summary>
        private void DoCommand(byte[] data)
        {
            WritePort(data);
            Thread.Sleep(100);
        }

        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            Thread.Sleep(timeout);
        }

        /// <summary>
        /// The reply must be exactly one byte. If either bit of 0x0C is set the result is
        /// PaperNearEnd, as with 0x04 or 0x08, while 0x12 gives Success.
        /// </summary>
        private PrinterStatus GetPaperStatus()
        {
            WritePort(Commands.PaperRollSensorStatus);
            byte[] result = ReadPort();

            if (result.Length != 1)
                return PrinterStatus.NoHardware;

            if ((result[0] & 0x0C) != 0)
                return PrinterStatus.PaperNearEnd;

            return PrinterStatus.Success;
        }

        public override string GetPrinterName()
        {
            return "PPU-700";
        }

        public override PrinterStatus GetStatus()
        {
            try
            {
                return GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при запросе статуса. {0}", e);
                return PrinterStatus.UnexpectedError;
            }
        }

        /// <summary>
        /// Checks run in order. A reply that is not one byte gives NoHardware. Bit 0x20 gives
        /// NoPaper, even when 0x40 is also set, as in 0x60. Bit 0x40 clear hands over to
        /// GetPaperStatus. Bit 0x40 set gives PrintError when printing and InitError otherwise.
        /// </summary>
        private PrinterStatus GetStatus(bool print)
        {
            WritePort(Commands.StatusTransmission);

            byte[] statusResult = ReadPort();

            if (statusResult.Length != 1)
                return PrinterStatus.NoHardware;

            if ((statusResult[0] & 0x20) != 0)
                return PrinterStatus.NoPaper;

            if ((statusResult[0] & 0x40) == 0)
                return GetPaperStatus();

            return print ? PrinterStatus.PrintError : PrinterStatus.InitError;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);

            try
            {
                if (!_portOpened)
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed, 1000);
                    CreateOpenedPort(_portParameters);
                    _portOpened = true;
                    _port = portName;
                }

                // With PrintWithoutAllowing set, the method returns Success right after opening,
                // and the finally still closes the port.
                if (Settings.PrintWithoutAllowing)
                    return PrinterStatus.Success;

                WritePort(Commands.TransmitPrinterId);

                byte[] statusResult = ReadPort();

                // Any bytes in the reply to the id request are treated as no printer; only an
                // empty reply goes on to the status query.
                if (statusResult.Length != 0)
                {
                    _portOpened = false;
                    return PrinterStatus.NoHardware;
                }

                return GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", e.ToString());
                return PrinterStatus.InitError;
            }
            finally
            {
                // Runs on every exit, including success, so the port is closed after init and the
                // next Print opens it again.
                Dispose();
                _portOpened = false;
            }


        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            PrinterStatus status;
            try
            {
                if (!_portOpened)
                {
                    // Reopens with the name stored by InitPrinter and a 500 ms timeout, shorter
                    // than the 1000 ms used at init.
                    _portParameters = new SerialPortParameters(_port, _portSpeed, 500);
                    CreateOpenedPort(_portParameters);
                    _portOpened = true;
                }

                // Without PrintWithoutAllowing, any status other than Success or PaperNearEnd
                // returns at once. The finally still runs, but the two-second pause below is
                // skipped.
                if (!Settings.PrintWithoutAllowing)
                {
                    status = GetStatus(true);
                    if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                        return status;
                }
                else
                    status = PrinterStatus.Success;

                // The cheque goes out in one write with three extra newlines. It follows
                // initialise, the character table and the small print mode, whatever
                // Settings.FontSizeForTextMode says.
                WritePort(Commands.Initialize);
                WritePort(Commands.SelectRusCharacterTable);
                WritePort(Commands.SelectSmallPrintMode);
                WritePort(ConvertString(cheque.Text + "\n\n\n"));
                WritePort(Commands.PrintAndLineFeed);
                WritePort(Commands.CutsPaper);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", e);
                return PrinterStatus.PrintError;
            }
            finally
            {
                // Only device paths containing /dev/usb/lp or /dev/lp are closed after printing.
                // Other ports stay open with _portOpened true for the next call.
                if (_port.Contains("/dev/usb/lp") || _port.Contains("/dev/lp"))
                {
                    Dispose();
                    _portOpened = false;
                }
            }

            // The pause runs only after a completed print; the early return and the exception path
            // both skip it.
            Thread.Sleep(2000);

            return status;
        }

        protected override void PrintBarCode(string value)
        {
            // Initialize is followed by a 300 ms pause instead of the default 100 ms.
            DoCommand(Commands.Initialize, 300);
            DoCommand(Commands.SelectRusCharacterTable);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                ? Commands.SelectSmallPrintMode
                : Commands.SelectNormalPrintMode
            );
            DoCommand(Commands.PrintBarCodeWithSmallFont(false));
            DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
            DoCommand(Commands.SetBarCodeHeight(50));
            DoCommand(Commands.SetBarCodeWidth(3));
            DoCommand(Commands.PrintBarCodeInCode128TypeC(value));
            DoCommand(Commands.PrintAndLineFeed);
        }

        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            try
            {       
                if (!_portOpened)
                {
                    _portParameters = new SerialPortParameters(_port, _portSpeed, 500);
                    CreateOpenedPort(_portParameters);
                    _portOpened = true;
                }

                // This path queries status even when PrintWithoutAllowing is set.
                PrinterStatus status = GetStatus(true);

                if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                    return status;

                DoCommand(Commands.Initialize, 300);
                DoCommand(Commands.SelectRusCharacterTable);
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                    ? Commands.SelectSmallPrintMode
                    : Commands.SelectNormalPrintMode
                );

                DoCommand(Commands.PrintBarCodeWithSmallFont(false));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                DoCommand(Commands.SetBarCodeWidth(barCodeWidth));

                // Each order cheque prints its text, a line feed, its barcode when Barcode is
                // non-empty, and another line feed. The receipt text comes after all of them.
                foreach (OrderCheque orderCheque in orderCheques)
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

                // The result is a fresh paper-sensor reading taken after the cut, and the port is
                // left open.
                return GetPaperStatus();
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", e);
                return PrinterStatus.PrintError;
            }
        }


        /// <summary>
        /// Unlike PrintBarCode, these writes have no pauses, and the text is ended by a
        /// print-and-feed command carrying 0.
        /// </summary>
        protected override void PrintPart(string value)
        {
            WritePort(Commands.Initialize);
            WritePort(Commands.SelectRusCharacterTable);
            WritePort(Settings.FontSizeForTextMode == FontSize.Small
                ? Commands.SelectSmallPrintMode
                : Commands.SelectNormalPrintMode
            );

            WritePort(ConvertString(value));
            WritePort(Commands.PrintAndFeedNLines(0));
        }

        public override PrintMode SupportedPrintModes => PrintMode.Text;
    }
}
