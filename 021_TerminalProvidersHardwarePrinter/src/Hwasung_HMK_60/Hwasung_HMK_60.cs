/*
 * Drives a graphic-only serial printer with 440 dots per line. InitPrinter opens the port only to
 * check that it opens, keeps the serial parameters and disposes again. Print reopens the port with
 * those parameters and sends setup commands. It then writes the rendered cheque in 1320-byte
 * blocks, each followed by a line feed, and ends with seven feeds and a cut, disposing in a
 * finally block. Print and PrintBarCode share one lock; PrintPart does not use it.
 */
using System; 
using Terminal.Entities; 
using Terminal.Service.Loging; 
using System.Collections.Generic;
using System.Drawing;
using Terminal.Providers.Hardware.Printer.Hwasung;

namespace Terminal.Providers.Hardware.Printer.Hwasung_HMK_60
{
    public class Hwasung_HMK_60 : Printer
    {
        /// <summary>
        /// Built in InitPrinter and reused by Print to reopen the port.
        /// </summary>
        private SerialPortParameters _portParameters; 

        public override PrintMode SupportedPrintModes
        {
            get { return PrintMode.Graphic; }
        }

        protected override int DotsPerLine
        {
            get { return 440; }
        }

        private readonly object _printerOperations = new object();

        public Hwasung_HMK_60()
        {
            _supportedPortTypes.Add(PortType.RS232);
        }

        private void DoCommand(byte[] data)
        {
            WritePort(data);
            System.Threading.Thread.Sleep(100);
        }

        private void DoCommand(byte[] data, int timeout)
        {
            WritePort(data);
            System.Threading.Thread.Sleep(timeout);
        }

        public override string GetPrinterName()
        {
            return "Hwasung HMK-60";
        }

        public override PrinterStatus GetStatus()
        {
            return PrinterStatus.Success;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            // Only Success or InitError can come out: the try returns Success directly and the
            // catch sets InitError.
            var result = PrinterStatus.UnexpectedError;

            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);
            lock (_printerOperations)
            {
                try
                {
                    _portParameters = new SerialPortParameters(portName, _portSpeed);
                    CreateOpenedPort(_portParameters);
                    // Returning here still runs the finally block, so Dispose follows a successful
                    // open at once.
                    return PrinterStatus.Success;
                }
                catch (Exception ex)
                {
                    result = PrinterStatus.InitError;
                    Logs.Printer.Debug("Ошибка инициализации " + ex.Message);
                }
                finally
                {
                    Dispose();
                }
            }
            return result;
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            var status = PrinterStatus.Success;

            lock (_printerOperations)
            {
                {
                    // Rendering and conversion happen outside the try, so an exception here leaves
                    // Print without being logged or turned into PrintError.
                    Bitmap chequeBmp = PrintTextToBmp(cheque.Text, cheque.Image, 1);
                    List<byte> allBytes = GetBytesFromBitmap(chequeBmp);
                    chequeBmp.Dispose();
                    try 
                    {
                        CreateOpenedPort(_portParameters);
                        WritePort(Commands.Initialize);
                        WritePort(Commands.SetSpeed);
                        WritePort(Commands.SetLineSpacing);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.SetDensity);
                        
                        // Zero line spacing covers only the image blocks; SetLineSpacing is sent
                        // again before the trailing feeds.
                        WritePort(Commands.SetZeroLineSpacing);
                        // Each step copies a full 1320 bytes from i, so the byte list length must
                        // be a multiple of 1320. For example, 3960 bytes give three blocks at
                        // offsets 0, 1320 and 2640.
                        for (int i = 0; i < allBytes.Count; i += 1320)
                        {
                            WritePort(Commands.SetBlock);
                            var block = new byte[1320];
                            allBytes.CopyTo(i, block, 0, 1320);
                            WritePort(block);
                            WritePort(Commands.PrintAndLineFeed);
                        }
                        
                        WritePort(Commands.SetLineSpacing);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.PrintAndLineFeed);
                        WritePort(Commands.CutsPaper);
                    }
                    catch (Exception ex)
                    {
                        Logs.Printer.Warning("Ошибка при печати. {0} \nтрассировка стека {1}", ex.Message, ex.StackTrace);
                        status = PrinterStatus.PrintError;
                    }
                    finally
                    {
                        // Dispose runs after success or failure; status stays Success unless the
                        // catch set PrintError.
                        Dispose();
                    }
                }
            }

            // Logging and the 2 s pause come after the lock is released, so another locked
            // operation can start during the pause.
            Logs.Printer.Info("Статус принтера {0}", status);
            System.Threading.Thread.Sleep(2000);
            return status;
        }

        protected override void PrintBarCode(string value)
        {
            // Each DoCommand waits 100 ms unless given a timeout: 300 ms after Initialize, 100 ms
            // for each of the five setup writes and 1000 ms after the bar code, 1.8 s in all.
            lock (_printerOperations)
            {
                DoCommand(Commands.Initialize, 300);
                DoCommand(Settings.FontSizeForTextMode == FontSize.Small ? Commands.SelectSmallPrintMode : Commands.SelectNormalPrintMode);
                DoCommand(Commands.HRIFontTypeA);
                DoCommand(Commands.SetBarCodeHeight(25));
                DoCommand(Commands.SetBarCodeTextPosition(BarCodeTextPosition.Bellow));
                DoCommand(Commands.SetBarCodeWidth(2));
                DoCommand(Commands.PrintBarCodeInCode128TypeC(value), 1000);
            }
        }

        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            // Returns UnexpectedError for any input without touching the port.
            return PrinterStatus.UnexpectedError;
        }

        /// <summary>
        /// Runs without the lock. It pauses 300 ms after Initialize and 100 ms after the font mode,
        /// text and line feed writes.
        /// </summary>
        protected override void PrintPart(string value)
        {
            DoCommand(Commands.Initialize, 300);
            DoCommand(Settings.FontSizeForTextMode == FontSize.Small
                          ? Commands.SelectSmallPrintMode
                          : Commands.SelectNormalPrintMode);
            DoCommand(ConvertString(value));
            DoCommand(Commands.PrintAndLineFeed);
        }
    }
}
