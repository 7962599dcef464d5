/*
 * Drives a printer over a port that each job opens again. InitPrinter stores the port name and
 * test-opens the port. Print rebuilds the port parameters, sends a fixed setup sequence, streams
 * the rendered receipt as bitmap bytes in 5120-byte blocks, then prints and cuts. Each write is
 * followed by a 100 ms pause, and Dispose runs in finally on every path. The device's status is
 * never read: GetStatus always returns Success, so only an exception turns a job into an error.
 */
using System;
using System.Collections.Generic;
using System.IO.Ports;
using System.Linq;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Hardware.Printer.Eclipse;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.Eclipse
{
    public class Eclipse : Printer, IBarCodePrinter
    {
        #region Поля

        /// <summary>
        /// Set by InitPrinter and read by Print to rebuild the port parameters, so Print depends on
        /// InitPrinter having run first.
        /// </summary>
        private string _port;
        private SerialPortParameters _portParameters;

        #endregion

        #region IProvider members

        public override PrintMode SupportedPrintModes => PrintMode.Graphic;

        #endregion

        #region Printer members

        protected override int DotsPerLine => 640;

        protected override void UpdatePaperWidth()
        {
            // Example: 57 mm paper with OffsetX 5 gives 456 dots and _offsetX (int)(8f * 5) = 40;
            // 80 mm paper gives 640 and no offset.
            DotsPerLine = Settings.PaperWidth == PaperWidth.Width_80 ? 640 : 456;
            _offsetX = Settings.PaperWidth == PaperWidth.Width_57 ? (int)(8f * Settings.OffsetX) : 0;
        }

        public override string GetPrinterName()
        {
            return "Eclipse";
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
                // This returns before any port is opened, and the finally block still calls
                // Dispose.
                if (Settings.PrintWithoutAllowing) return PrinterStatus.Success;

                _portParameters = new SerialPortParameters(portName, _portSpeed, 300);

                if (!_portParameters.PortName.Contains("lp")) 
                    _portParameters.Shake = Handshake.XOnXOff;

                CreateOpenedPort(_portParameters);

                return _portParameters.PortName.Contains("lp") ? PrinterStatus.Success : GetStatus();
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
                // Parameters are rebuilt for every job from the stored port name, so they reflect
                // only _port and _portSpeed.
                _portParameters = new SerialPortParameters(_port, _portSpeed, 300);
                CreateOpenedPort(_portParameters);

                // These four setup commands go out in this order before any image data, each
                // followed by a 100 ms pause.
                WritePort(Commands.Initialize);
                Thread.Sleep(100);
                WritePort(Commands.UnitMeasuring);
                Thread.Sleep(100);
                WritePort(Commands.SetPageFormat);
                Thread.Sleep(100);
                WritePort(Commands.SetLineSpacing);
                Thread.Sleep(100);

                // The bitmap is disposed as soon as its bytes have been copied into the list.
                var bmp = PrintTextToBmp(cheque.Text, cheque.Image, 1);
                var bytes = GetBytesFromBitmap(bmp);
                bmp.Dispose();

                // Example: 12000 bytes gives count 2 full blocks of 5120, and the remainder is
                // 1760.
                var count = bytes.Count / 5120;

                for (var i = 0; i < count; i++)
                {
                    WritePort(Commands.SetBlock);
                    Thread.Sleep(100);
                    var data = new byte[5120];
                    bytes.CopyTo(i*5120, data, 0, 5120);
                    WritePort(data);
                    Thread.Sleep(100);
                }

                var remainder = bytes.Count%5120;

                if (remainder > 0)
                {
                    // This is the same header as Commands.SetBlock except for the eighth byte,
                    // which becomes remainder/80; for 1760 that is 22. Full blocks carry 0x40 = 64
                    // = 5120/80 in that position. Because remainder is below 5120, the value never
                    // exceeds 63.
                    WritePort(new byte[]{0x1b, 0x5b, 0x56, 0x00, 0x00, 0x2a, 0x50, (byte) (remainder/80), 0x00});
                    Thread.Sleep(100);
                    var data = new byte[remainder];
                    bytes.CopyTo(bytes.Count - remainder, data, 0, remainder);
                    WritePort(data);
                    Thread.Sleep(100);
                }

                // The buffer is printed before the cut, so the cut falls after the whole image.
                WritePort(Commands.Print);
                Thread.Sleep(100);
                WritePort(Commands.CutsPaper);
                Thread.Sleep(100);
                
                // For "lp" ports the job reports Success without a status call; other ports get
                // GetStatus, which is also Success.
                if(_portParameters.PortName.Contains("lp")) 
                    return PrinterStatus.Success;
                var result = GetStatus();
                return result;
            }
            catch (Exception ex)
            {
                Logs.Printer.Warning("Ошибка при попытке печати. {0}", ex);
                return PrinterStatus.PrintError;
            }
            finally
            {
                // Dispose and the 2 s pause run on every path, including after a logged error.
                Dispose();
                Thread.Sleep(2000);
            }
        }

        protected override void PrintBarCode(string value)
        {
        }

        #endregion

        #region IBarCodePrinter members 

        /// <summary>
        /// Nothing is sent to the port, and every call reports PrintError.
        /// </summary>
        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            return PrinterStatus.PrintError;
        }

        #endregion
    }
}
