/*
 * Drives a text and barcode printer over a port that each operation opens itself. One static lock,
 * shared by all PRN609 instances, serialises these operations. InitPrinter stores the port
 * parameters that GetStatus, Print and PrintBarCodeCheques later reopen with, and those three
 * close the port in finally blocks. The status query writes a request, waits 200 ms, parses the
 * reply into a DeviceStatus and maps its flags to a PrinterStatus, with hardware faults taking
 * priority over paper state.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.PRN609
{
    public class PRN609 : Printer, IBarCodePrinter
    {
        /// <summary>
        /// Static, so one lock covers every instance. C# lock is re-entrant, so ConvertString
        /// taking it while Print already holds it does not block.
        /// </summary>
        private static readonly object _lock = new object();
        private SerialPortParameters _portParameters;

        protected override byte[] ConvertString(string original)
        {
            lock (_lock)
            {
                // Uses the platform default encoding rather than Settings.Encoding or a fixed code
                // page.
                return Encoding.Default.GetBytes(original);
            }
        }

        public override PrintMode SupportedPrintModes => PrintMode.Text;

        public override string GetPrinterName()
        {
            return "PRN609-012R";
        }

        public override PrinterStatus GetStatus()
        {
            lock (_lock)
            {
                Logs.Printer.Debug("-----------Запрос статуса-----------");
                try
                {
                    // Opens the port with the parameters stored by InitPrinter; the finally closes
                    // it even on failure.
                    CreateOpenedPort(_portParameters);

                    return GetStatus(false);
                }
                catch (Exception e)
                {
                    Logs.Printer.Warning("Ошибка при запросе статуса. {0}", e);

                    return PrinterStatus.UnexpectedError;
                }
                finally
                {
                    Dispose();

                    Logs.Printer.Debug("--------------------------------");
                }
            }
        }

        private PrinterStatus GetStatus(bool print)
        {
            WritePort(Commands.RequestStatus);
            // Fixed 200 ms wait between writing the request and reading the reply.
            Thread.Sleep(200);

            // When parsing fails, whatever DeviceStatus was produced is logged and the result is
            // NoHardware.
            if (!DeviceStatus.TryParse(ReadPort(), out DeviceStatus deviceStatus))
            {
                if (deviceStatus != null)
                {
                    Logs.Printer.Debug(deviceStatus.ToString());
                }
                return PrinterStatus.NoHardware;
            }

            Logs.Printer.Debug(deviceStatus.ToString());

            // Error flags are checked before paper flags. A printer with its head open and no
            // paper therefore gives InitError or PrintError rather than NoPaper.
            if (StatusHasError(deviceStatus))
            {
                return print ? PrinterStatus.PrintError : PrinterStatus.InitError;
            }
            
            if (deviceStatus.PaperAbsent)
            {
                return PrinterStatus.NoPaper;
            }
            
            return deviceStatus.PaperNearEnd ? PrinterStatus.PaperNearEnd : PrinterStatus.Success;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            lock (_lock)
            {
                Logs.Printer.Debug("-----------Инициализация принтера {0} на порту {1}.-----------", GetPrinterName(), portName);
                
                // These parameters, including the 300 given here, are reused for every later open.
                _portParameters = new SerialPortParameters(portName, _portSpeed, 300);

                try
                {
                    CreateOpenedPort(_portParameters);

                    WritePort(Commands.Initialize);

                    PrinterStatus status = GetStatus(false);

                    // The version reply is only logged; the returned status comes from the earlier
                    // query. Unlike the other operations, no finally closes the port here.
                    WritePort(Commands.RequestSoftwareVersion);

                    Logs.Printer.Debug("Version: " + Encoding.ASCII.GetString(ReadPort()));
                    return status;
                }
                catch (Exception e)
                {
                    Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", e.ToString());

                    return PrinterStatus.InitError;
                }
            }
            
        }
        
        private static bool StatusHasError(DeviceStatus deviceStatus)
        {
            // Any one of these five flags counts as a hardware fault.
            return deviceStatus.BufferFull
                   || deviceStatus.CutterHasError
                   || deviceStatus.HeadOpened
                   || deviceStatus.HeadTemperatureHot
                   || deviceStatus.RxError;
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            PrinterStatus result;
            lock (_lock)
            {
                try
                {
                    CreateOpenedPort(_portParameters);

                    Logs.Printer.Debug("Статус до печати");

                    PrinterStatus status = GetStatus(true);
                    
                    // Only Success and PaperNearEnd print: the font chosen by
                    // Settings.FontSizeForTextMode, the text, a feed of 80, then the cut. Any
                    // other status skips printing.
                    switch (status)
                    {
                        case PrinterStatus.Success:
                        case PrinterStatus.PaperNearEnd:
                            WritePort(Settings.FontSizeForTextMode == FontSize.Small
                                ? Commands.SmallFontSize
                                : Commands.NormalFontSize
                            );

                            WritePort(ConvertString(cheque.Text));
                            
                            WritePort(Commands.FeedPaper(80));

                            WritePort(Commands.CutPaper);

                            break;
                    }

                    Logs.Printer.Debug("Статус после печати");

                    // The returned value is always this second read, not the pre-print status, so
                    // a pre-print problem is reported only as far as it still shows here.
                    result = GetStatus(true);
                }
                catch (Exception e)
                {
                    Logs.Printer.Warning("Ошибка при печати чека. {0}", e);

                    result = PrinterStatus.PrintError;
                }
                finally
                {
                    Dispose();
                    Logs.Printer.Debug("----------------------------------------");
                }
            }
            
            // Two-second pause outside the lock and after the port is closed, on both success and
            // failure.
            Thread.Sleep(2000);

            return result;
        }

        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            lock (_lock)
            {
                Logs.Printer.Debug("-------------Печать чека со штрих-кодом--------------");
            
                try
                {
                    CreateOpenedPort(_portParameters);

                    Logs.Printer.Debug("Статус до печати");
                    PrinterStatus status = GetStatus(true);
                    
                    // Here a bad pre-print status returns at once; the finally still closes the
                    // port.
                    if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                        return status;
                    
                    WritePort(Settings.FontSizeForTextMode == FontSize.Small
                        ? Commands.SmallFontSize
                        : Commands.NormalFontSize
                    );
                    
                    // The receipt is printed first, above the order cheques.
                    WritePort(ConvertString(receipt));
                    WritePort(Commands.LineFeed);
                    
                    // Width 2 and height 100 are fixed; the barCodeWidth and barCodeHeight
                    // arguments are not used.
                    WritePort(Commands.SetBarCodeWidth(2));
                    WritePort(Commands.SetBarCodeHeight(100));

                    foreach (OrderCheque orderCheque in orderCheques)
                    {
                        WritePort(ConvertString(orderCheque.Text));
                        WritePort(Commands.LineFeed);
                
                        if (!string.IsNullOrEmpty(orderCheque.Barcode))
                            WritePort(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));
                        WritePort(Commands.LineFeed);
                    }
                    
                    WritePort(Commands.FeedPaper(80));
                    WritePort(Commands.CutPaper);
                
                    Logs.Printer.Debug("Статус после печати");
                    return GetStatus(true);
                }
                catch (Exception e)
                {
                    // Only the exception message is logged here, not the stack trace.
                    Logs.Printer.Warning("Ошибка при печати. {0}", e.Message);

                    return PrinterStatus.PrintError;
                }
                finally
                {
                    Dispose();
                    Logs.Printer.Debug("---------------------------------------------------------");
                }
            }
        }
    }
}
