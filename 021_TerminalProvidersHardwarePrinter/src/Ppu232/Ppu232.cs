/*
 * Drives a receipt printer limited to RS-232 ports, opening the port for each operation and
 * closing it in a finally block. InitPrinter stores the port parameters and rejects the device on
 * certain hardware-status bits. It then maps a one-byte status reply to a PrinterStatus. Print
 * repeats that status check, writes the cheque and a cut, and re-reads status.
 */
using System;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.Ppu232
{
    public class Ppu232 : Printer
    {
        private SerialPortParameters _portParameters;

        public Ppu232()
        {
            _supportedPortTypes.Add(PortType.Rs232);
        }

        public override PrintMode SupportedPrintModes => PrintMode.Text;

        public override string GetPrinterName()
        {
            return "PPU-232";
        }

        public override PrinterStatus GetStatus()
        {
            try
            {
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
            }
        }

        /// <summary>
        /// Checks run in order: a reply that is not one byte is NoHardware, 0 is Success, bit 0x20
        /// is NoPaper and bit 0x08 is PaperNearEnd. So 0x28 gives NoPaper because that test comes
        /// first, and 0x02 falls through to the error result.
        /// </summary>
        private PrinterStatus GetStatus(bool print)
        {
            WritePort(Commands.GetStatus);

            byte[] sresult = ReadPort();

            if (sresult.Length != 1)
                return PrinterStatus.NoHardware;

            if (sresult[0] == 0)
                return PrinterStatus.Success;

            if((sresult[0] & 0x20) > 0)
                return PrinterStatus.NoPaper;

            if ((sresult[0] & 0x08) > 0)
                return PrinterStatus.PaperNearEnd;

            return print ? PrinterStatus.PrintError : PrinterStatus.InitError;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug("Инициализация принтера {0} на порту {1}.", GetPrinterName(), portName);

            try
            {
                // The parameters are kept so that Print and GetStatus can reopen the same port
                // later.
                _portParameters = new SerialPortParameters(portName, _portSpeed, 200);

                CreateOpenedPort(_portParameters);

                WritePort(Commands.GetStatusHardware);

                byte[] sresult = ReadPort();

                // An empty reply is accepted. A reply whose first byte has any bit of 0x2C set,
                // such as 0x04, means NoHardware.
                if (sresult.Length != 0 && (sresult[0] & 0x2c) != 0)
                    return PrinterStatus.NoHardware;

                return GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("Ошибка при инициализации принтера. {0}", e.ToString());

                return PrinterStatus.InitError;
            }
            finally
            {
                Dispose();
            }
        }

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            PrinterStatus result;
            try
            {
                CreateOpenedPort(_portParameters);

                PrinterStatus status = GetStatus(true);

                // A bad status returns before printing; the finally still closes the port, and the
                // two-second pause is skipped.
                if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                    return status;

                WritePort(ConvertString(cheque.Text));
                WritePort(Commands.Cut);

                System.Threading.Thread.Sleep(1000);

                // After a one-second wait, status is re-read with print=false. A fault found after
                // printing therefore comes back as InitError, not PrintError.
                result = GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Error("Ошибка при печати ppu232:\n" + e);

                result = PrinterStatus.PrintError;
            }
            finally
            {
                Dispose();
            }

            System.Threading.Thread.Sleep(2000);

            return result;
        }
    }
}
