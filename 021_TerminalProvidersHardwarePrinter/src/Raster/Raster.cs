/*
 * Drives a printer over a port. Print renders the cheque to bitmap bytes and sends them in blocks
 * of 1752 bytes, each behind an 8-byte header, then feeds and cuts. Print reports Success whenever
 * no exception occurs. PrintBarCode, PrintBarCodeCheques and PrintPart write device text and
 * barcode commands through a port they neither open nor close. The first two pace each command
 * with a DoCommand pause. GetPaperStatus queries the paper sensor and turns its one-byte reply
 * into NoPaper, Success or NoHardware.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.Raster
{
    public class Raster : Printer, IBarCodePrinter
    {
        #region Поля

        /// <summary>
        /// Set by InitPrinter and read by Print to rebuild the port parameters for each job.
        /// </summary>
        private string _port;
        private SerialPortParameters _portParameters;

        #endregion

        #region IProvider members
        protected override int DotsPerLine => 584;

        public override PrintMode SupportedPrintModes => PrintMode.Graphic;
        #endregion

        protected override void UpdatePaperWidth()
        {
            // Assigns 584 to DotsPerLine for 80 mm paper and 416 for other widths. An offset is
            // computed only for 57 mm paper: OffsetX 10 gives (int)(7.3f * 10) = 73.
            DotsPerLine = Settings.PaperWidth == PaperWidth.Width_80 ? 584 : 416;
            _offsetX = Settings.PaperWidth == PaperWidth.Width_57 ? (int)(7.3f * Settings.OffsetX) : 0;
        }

        /// <summary>
        /// Действие команды
        /// </summary>
        private void DoCommand(byte[] data)
        {
            // Each command is followed by a fixed 100 ms pause. The overload below takes the pause
            // in milliseconds, for example 300 after Initialize.
            WritePort(data);
            Thread.Sleep(100);
        }

        /// <summary>
        /// Действие команды с задержкой
        /// </summary>
        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            Thread.Sleep(timeout);
        }

        /// <summary>
        /// Sends the paper sensor query and reads the reply on the port that is currently open.
        /// </summary>
        private PrinterStatus GetPaperStatus()
        {
            WritePort(Commands.PaperRollSensorStatus);
            var buffer = ReadPort();
            
            // Any reply that is not exactly one byte, including an empty one, is reported as
            // NoHardware.
            if (buffer.Length != 1) return PrinterStatus.NoHardware;

            // Example: reply 0x0C gives NoPaper, while 0x12 & 0x0C = 0 gives Success.
            var result = (buffer[0] & 0xC) != 0 ? PrinterStatus.NoPaper : PrinterStatus.Success;
            return result;
        }

        #region Printer members

        public override string GetPrinterName()
        {
            return "Raster";
        }

        public override PrinterStatus GetStatus()
        {
            return PrinterStatus.Success;
        }

        /// <summary>
        /// Инициализация
        /// </summary>
        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);

            _port = portName;

            try
            {
                // This returns Success before any port is opened, and the finally block still
                // calls Dispose.
                if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                _portParameters = new SerialPortParameters(portName, _portSpeed, 300);
                // Opening the port is the only check made here. No command is sent, so a port that
                // opens is reported as Success.
                CreateOpenedPort(_portParameters);

                return PrinterStatus.Success;
            }

            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", ex.ToString());
                return PrinterStatus.InitError;
            }

            finally
            {
                Dispose();
            }
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            try
            {
                // Parameters are rebuilt from the stored port name each job, so InitPrinter must
                // have set _port.
                _portParameters = new SerialPortParameters(_port, _portSpeed, 300);
                CreateOpenedPort(_portParameters);

                // Unlike DoCommand, Print's writes have no pauses between them.
                WritePort(Commands.Initialize);
                var bmp = PrintTextToBmp(cheque.Text, cheque.Image, 1);
                // The rendered receipt is written to Cheque.png in the current directory on every
                // job.
                bmp.Save("Cheque.png");
                var bytes = GetBytesFromBitmap(bmp);
                bmp.Dispose();
                // 1752 = 0x49 × 0x18 (73 × 24), the two values carried in each full block's
                // header. Example: 4000 bytes gives 2 full blocks and a remainder of 496.
                var count = bytes.Count / 1752;

                for (var i = 0; i < count; i++)
                {
                    WritePort(new byte[] { 0x1d, 0x76, 0x30, 0x00, 0x49, 0x00, 0x18, 0x00 });
                    var data = new byte[1752];
                    bytes.CopyTo(i * 1752, data, 0, 1752);
                    WritePort(data);
                }

                var remainder = bytes.Count % 1752;

                if (remainder > 0)
                {
                    // Only the seventh byte changes, becoming remainder / 0x49; 496 / 73 = 6.
                    // Because remainder is below 1752, the value is at most 23.
                    WritePort(new byte[] { 0x1d, 0x76, 0x30, 0x00, 0x49, 0x00, (byte)(remainder / 0x49), 0x00 });
                    var data = new byte[remainder];
                    bytes.CopyTo(bytes.Count - remainder, data, 0, remainder);
                    WritePort(data);
                }

                // These bytes are the same as Commands.PrintAndFeedNLines(5), so five lines are
                // fed before the cut.
                WritePort(new byte[] { 0x1B, 0x64, 0x05 });
                WritePort(Commands.CutsPaper);
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
                // The early return skips the 2 s pause below, which only a successful job reaches.
                return PrinterStatus.PrintError;
            }

            finally
            {
                Dispose();
            }

            Thread.Sleep(2000);
            return PrinterStatus.Success;
        }

        protected override void PrintBarCode(string value)
        {
            // Initialize gets a 300 ms pause; every later command gets the default 100 ms.
            DoCommand(Commands.Initialize, 300);
            DoCommand(Commands.SelectRusCharacterTable);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
            DoCommand(Commands.PrintBarCodeWithSmallFont(false));
            DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
            // A barcode printed by this method always has height 50 and width 3, with its text
            // below. PrintBarCodeCheques takes both sizes from its arguments.
            DoCommand(Commands.SetBarCodeHeight(50));
            DoCommand(Commands.SetBarCodeWidth(3));
            // Digit pairs of value are encoded in set C and an odd trailing digit in set B.
            DoCommand(Commands.PrintBarCodeInCode128TypeC(value));
            DoCommand(Commands.PrintAndLineFeed);
        }

        #endregion

        #region IBarCodePrinter members
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            try
            {
                // The same setup sequence as PrintBarCode, except that the barcode height and
                // width come from the caller.
                DoCommand(Commands.Initialize, 300);
                DoCommand(Commands.SelectRusCharacterTable);
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                DoCommand(Commands.PrintBarCodeWithSmallFont(false));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeHeight(barCodeHeight));
                DoCommand(Commands.SetBarCodeWidth(barCodeWidth));

                // Each slip is its text, a line feed, its Code128 C barcode (if it has one) and
                // another line feed.
                // An empty list prints only the receipt.
                foreach (var orderCheque in orderCheques)
                {
                    DoCommand(ConvertString(orderCheque.Text));
                    DoCommand(Commands.PrintAndLineFeed);
                    if (!string.IsNullOrEmpty(orderCheque.Barcode))
                        DoCommand(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));
                    DoCommand(Commands.PrintAndLineFeed);
                }

                // The receipt is sent after all slips, followed by three converted newlines and
                // one more line feed before the cut.
                DoCommand(ConvertString(receipt));
                DoCommand(ConvertString("\n\n\n"));
                DoCommand(Commands.PrintAndLineFeed);

                DoCommand(Commands.CutsPaper);
                // The job's result is the paper sensor reading taken after the cut, so a job that
                // prints can still report NoPaper or NoHardware.
                return GetPaperStatus();
            }
            catch (Exception ex)
            {
                // Only an exception produces PrintError. Nothing here closes the port.
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
                return PrinterStatus.PrintError;
            }
        }
        #endregion

        #region Not supported members

        protected override void PrintPart(string value)
        {
            // Writes go out back to back with no pauses. The zero-line feed command closes the
            // part.
            WritePort(Commands.Initialize);
            WritePort(Commands.SelectRusCharacterTable);
            WritePort(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
            WritePort(ConvertString(value));
            WritePort(Commands.PrintAndFeedNLines(0));
        }
        
        #endregion
    }
}
