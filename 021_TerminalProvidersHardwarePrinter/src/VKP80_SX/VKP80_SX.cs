/*
 * Variant of the VKP80 driver that opens the port for each print and disposes it afterwards. Print
 * returns NoHardware when no port parameters exist, then initializes the printer. Unless
 * PrintWithoutAllowing is set, it checks readiness first. It chooses graphic output when graphic
 * mode is configured or the cheque has an image, and TextMode otherwise. The TextMode override
 * sends eject, small print, CPI and buffer-clear commands, then writes the text, cuts and
 * dispenses.
 */
using System;
using System.Threading;
using Terminal.Entities;
using Terminal.Providers.Hardware.Printer.VKP80;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.VKP80_SX
{
    public class VKP80_SX : VKP80.VKP80
    {
        public VKP80_SX()
        {
            _supportedPortTypes.Add(PortType.RS232);
        }

        public override string GetPrinterName()
        {
            return "Custom VKP80-SX";
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            if (_portParameters == null)
                return PrinterStatus.NoHardware;
            var status = PrinterStatus.Success;

            lock (_printerOperations)
            {
                try
                {
                    CreateOpenedPort(_portParameters);
                    // _isOpenedPort is true only between this open and the finally block.
                    _isOpenedPort = true;

                    WritePort(Commands.Initialize);
                    Thread.Sleep(50);
                    if (!Settings.PrintWithoutAllowing)
                    {
                        //Проверяем готовность принтера
                        status = GetStatus();
                        // PrintError from the readiness check still goes on to print. Only other
                        // statuses besides Success and PaperNearEnd return early, and the finally
                        // block still disposes and pauses 2 s.
                        if(status != PrinterStatus.Success && 
                            status != PrinterStatus.PaperNearEnd &&
                            status != PrinterStatus.PrintError) 
                            return status;
                        Thread.Sleep(50);
                    }

                    // Any cheque with an image is printed graphically, whatever Settings.PrintMode
                    // says.
                    if (Settings.PrintMode == PrintMode.Graphic || cheque.Image != null)
                        GraphicMode(cheque);
                    else
                        TextMode(cheque.Text);
                }
                catch (Exception ex)
                {
                    Logs.Printer.Warning("Ошибка при печати. {0}", ex.ToString());
                    status = PrinterStatus.PrintError;
                }
                finally
                {
                    Dispose();
                    _isOpenedPort = false;
                    System.Threading.Thread.Sleep(2000);
                }
            }
            return status;
        }

        protected override void TextMode(string msg)
        {
            // Every write is followed by a 50 ms pause except the final Dispense.
            msg = PrepareString(msg);
            WritePort(Commands.Ejection);
            Thread.Sleep(50);
            WritePort(Commands.SelectSmallPrintMode);
            Thread.Sleep(50);
            WritePort(Commands.CPI);
            Thread.Sleep(50);
            WritePort(Commands.ClearBuffer);
            Thread.Sleep(50);
            WritePort(ConvertString(msg));
            Thread.Sleep(50);
            WritePort(Commands.PrintAndLineFeed);
            Thread.Sleep(50);
            WritePort(Commands.CutsPaper);
            Thread.Sleep(50);
            WritePort(Commands.Dispense);
        }
    }
}
