/*
 * Drives a graphic-only serial printer. InitPrinter only records the port name, so it must run
 * before Print. Print opens the port with that name and has the base class render the cheque text
 * and image into a bitmap, then converts the bitmap to bytes. It streams those bytes in 9216-byte
 * blocks, each with a block header, sends any shorter tail with its own header, and ends with
 * CutsPaper. GetStatus never touches the port.
 */
using System;
using System.Collections.Generic;
using System.Drawing;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.FTP639_80
{
    /// <summary>
    /// Fixed command sequences written to the port; Print sends SetBlock before each full 9216-byte
    /// block and CutsPaper after the image.
    /// </summary>
    public static class Commands
    { 
        internal static readonly byte[] CutsPaper = { 0x1b, 0x4a, 0x60, 0x1b, 0x69 };
        internal static readonly byte[] Initialize = {0x1b, 0x40};
        internal static readonly byte[] TransmitPrinterId = { 0x1D, 0x49, 0x01 };
        internal static readonly byte[] SetBlock = { 0x1B, 0x2A, 0x61, 0x80, 0x00 };
        internal static readonly byte[] SetCodePage = {0x1B, 0x74, 0x02};
        internal static readonly byte[] PrintText = { 0x1b, 0x64 };
    }

    public class FTP639_80 : Printer
    {
        /// <summary>
        /// Port name stored by InitPrinter and read by Print when it builds the serial parameters.
        /// </summary>
        private string _port;
        private SerialPortParameters _portParameters;
        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Graphic; }
        }

        protected override int DotsPerLine
        {
            get { return 576; }
        }

        /// <summary>
        /// Any width other than Wide gets 408 dots. Only Narrow gets a horizontal offset of 7.2
        /// dots per OffsetX unit, truncated: OffsetX 5 gives 36.
        /// </summary>
        protected override void UpdatePaperWidth()
        {
            DotsPerLine = Settings.PaperWidth == PaperWidth.Wide ? 576 : 408;
            _offsetX = Settings.PaperWidth == PaperWidth.Narrow ? (int)(7.2f * Settings.OffsetX) : 0;
        }

        /// <summary>
        /// GetStatus holds this lock around the status query.
        /// </summary>
        private readonly object _printerOperations = new object();

        public FTP639_80()
        {
            _supportedPortTypes.Add(PortType.RS232);
        }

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
        /// Returns Success without reading the port, so GetStatus reports Success unless this
        /// throws.
        /// </summary>
        private static PrinterStatus GetPaperStatus()
        {
           return PrinterStatus.Success;
        }

        public override string GetPrinterName()
        {
            return "Fujitsu FTP639_80";
        }

        public override PrinterStatus GetStatus()
        {
            // With PrintWithoutAllowing set, this returns before taking the lock.
            if (Settings.PrintWithoutAllowing)   return PrinterStatus.Success;
            PrinterStatus result;
            lock (_printerOperations)
            {
                try
                {
                    result = GetPaperStatus();
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при получении статуса. "+ex.Message);
                    result = PrinterStatus.UnexpectedError;
                }
            }
            return result;
        }

        private PrinterStatus GetStatus(bool print)
        {
            return PrinterStatus.Success;
        }

        /// <summary>
        /// Opens no port and returns Success for any name, null included.
        /// </summary>
        protected override PrinterStatus InitPrinter(string portName)
        {
            _port = portName;
            return PrinterStatus.Success;
        }

        private static string PrepareString(string msg)
        {
            return msg.Replace('ё', 'е');
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            try
            {
                // The port is reopened on every print with the stored name, the configured speed
                // and a third argument of 300.
                _portParameters = new SerialPortParameters(_port, _portSpeed, 300);
                
                CreateOpenedPort(_portParameters);
                WritePort(new byte[] { 0x1b, 0x4a, 15 });
                Thread.Sleep(100);
                // The bitmap is disposed as soon as its bytes are taken, before anything from it
                // is written.
                Bitmap chequeBmp = PrintTextToBmp(cheque.Text, cheque.Image,1);
                var allBytes = GetBytesFromBitmap(chequeBmp);
                chequeBmp.Dispose();
                
                // Count / 9216 rounds down, so 20160 bytes give 2 full blocks covering 18432
                // bytes.
                for (int i = 0; i < allBytes.Count / 9216; i++)
                {
                    WritePort(Commands.SetBlock);
                    var block = new byte[9216];
                    allBytes.CopyTo(i * 9216, block, 0, 9216);
                    WritePort(block);
                }

                // The tail header's fourth byte is remainder/72, where SetBlock has 0x80
                // (9216/72). For 20160 bytes the remainder is 1728 and that byte is 24; integer
                // division truncates when the tail is not a multiple of 72.
                var remainder = allBytes.Count % 9216;
                if (remainder > 0)
                {
                    WritePort(new byte[] { 0x1b, 0x2a, 0x61, (byte)(remainder/72), 0 });
                    var book = new byte[remainder];
                    allBytes.CopyTo(allBytes.Count - remainder, book, 0, remainder);
                    WritePort(book);
                }
                Thread.Sleep(100);
                WritePort(Commands.CutsPaper);

                return PrinterStatus.Success;
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
                return PrinterStatus.PrintError;
            }
            finally
            {
                // Runs on success and on failure: a 2 s pause, then Dispose, even after an
                // exception was logged and PrintError chosen.
                System.Threading.Thread.Sleep(2000);
                Dispose();
            }
        }
    }
}
