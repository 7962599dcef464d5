/*
 * Drives a TTP 2010/2020 receipt printer through a port that is opened for each call from
 * parameters saved by InitPrinter. InitPrinter loads an optional font byte, stores the port
 * parameters, checks that the device answers the identification commands and then reads its
 * status. GetStatus and Print reopen the port with the same parameters, so InitPrinter has to run
 * first. GetStatus, InitPrinter and Print each close the port again through Dispose in a finally
 * block. When Settings.PrintWithoutAllowing is set, the detection and status steps are skipped and
 * Success is assumed.
 */
using System;

using System.IO;
using System.Text;
using System.Threading;
using Terminal.Entities;

using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.TTP2010
{
   internal class Commands
   {
      internal static readonly byte[] AnknowledgeMarker = new byte[] { 0x1B, 0x06, 0x66 };
      internal static readonly byte[] Cut = new byte[] { 0x1E };
      internal static readonly byte[] Init = new byte[] { 0x1B, 0x40 };
      internal static readonly byte[] PaperNearEndEnquiry = new byte[] { 0x1B, 0x05, 0x02 };
      internal static readonly byte[] Print = new byte[] { 0x1B, 0x70 };
      internal static readonly byte[] SerialNumberEnquiry = new byte[] { 0x1B, 0x05, 9 };
      internal static readonly byte[] StatusEnquiry = new byte[] { 0x1B, 0x05, 1 };
   }
   public class TTP2010 : Printer
   {
      private SerialPortParameters _portParameters;
      /// <summary>
      /// Read from the first line of the file printer. It stays 0 when the file is absent or empty,
      /// and a line that does not parse as 0 to 255 also leaves 0 because TryParse writes 0 on
      /// failure. It is sent as the third byte of the mode command before each text.
      /// </summary>
      byte _selectedFont;
      public override PrintMode SupportedPrintModes => PrintMode.Text;

      protected override byte[] ConvertString(string original)
      {
         return Encoding.GetEncoding(1251).GetBytes(original);
      }

      public TTP2010()
      {
         _supportedPortTypes.Add(PortType.Ethernet);
      }

      public override string GetPrinterName()
      {
         return "SWECOIN TTP 2010/2020";
      }

      public override PrinterStatus GetStatus()
      {
         PrinterStatus result;
         try
         {
            // Returns without opening the port, but the finally block still calls Dispose.
            if (Settings.PrintWithoutAllowing)
               return PrinterStatus.Success;




            //Всегда закрываем порт, чтобы избежать перегруза оборудования
            CreateOpenedPort(_portParameters);

            result = GetStatus(false);

         }
         catch (Exception e)
         {
            Logs.Printer.Warning($"Ошибка при запросе статуса. {e}");
            result = PrinterStatus.UnexpectedError;
         }
         finally
         {
            Dispose();
         }
         return result;

      }

      private PrinterStatus GetStatus(bool print)
      {
         // There is one fixed 500 ms wait followed by a single read, so a reply that arrives later
         // is not seen here.
         WritePort(Commands.StatusEnquiry);
         System.Threading.Thread.Sleep(500);
         byte[] response = ReadPort();

         if (response.Length == 1 && response[0] == 6) // Acknowledge job
         {
            Logs.Printer.Info($"Прочитали статус ОК");
            if (IsPaperNearEnd())
            {
               Logs.Printer.Info($"Прочитали статус PaperNearEnd");
               return PrinterStatus.PaperNearEnd;
            }
            else
               return PrinterStatus.Success;
         }
         else
         if (response.Length != 2 || response[0] != 0x15)    // NAK - Not acknowledge
            return PrinterStatus.NoHardware;

         if (response[1] == 3)    //команда напоминает Out of paper
         {
            Logs.Printer.Info($"Прочитали статус Out of paper");
            return PrinterStatus.NoPaper;
         }
         Logs.Printer.Info("Прочитали статус ошибки NAK 0x" + response[1].ToString("X2"));
         // Any other NAK code gives InitError for status queries and PrintError when print is
         // true.
         if (!print) return PrinterStatus.InitError;
         return PrinterStatus.PrintError;
      }

      protected override PrinterStatus InitPrinter(string portName)
      {
         if (System.IO.File.Exists("printer"))
         {
            string selFont = string.Empty;
            using (StreamReader sr = new StreamReader("printer"))
            {
               selFont = sr.ReadLine();
            }
            if (!string.IsNullOrEmpty(selFont))
            {
               byte.TryParse(selFont, out _selectedFont);
            }

         }




         Logs.Printer.Debug($"Инициализация принтера {GetPrinterName()} на порту {portName}.");

         try
         {

            // Stored before the PrintWithoutAllowing check, so later GetStatus and Print calls can
            // reopen the port in that mode too.
            _portParameters = new SerialPortParameters(portName, _portSpeed, 200);



            if (Settings.PrintWithoutAllowing)
               return PrinterStatus.Success;
            CreateOpenedPort(_portParameters);
            if (Settings.PrintWithoutAllowing)
               return PrinterStatus.Success;

            // Detection comes before the status read. Failing any of its three exchanges reports
            // NoHardware rather than a status error.
            if (!TryDetectByCommands())
            {
               return PrinterStatus.NoHardware;

            }

            return GetStatus(false);

         }
         catch (Exception e)
         {
            Logs.Printer.Warning($"Ошибка при инициализации принтера. {e.ToString()}");
            return PrinterStatus.InitError;
         }
         finally
         {
            Dispose();
         }

      }

      private bool IsPaperNearEnd()
      {
         Thread.Sleep(200);
         WritePort(Commands.PaperNearEndEnquiry);
         Thread.Sleep(200);
         // An empty reply throws here. The caller's catch turns that into UnexpectedError,
         // InitError or PrintError, depending on which public method was running.
         return ReadPort()[0] == 0x01;   // 1 - приближение к концу бумаги
                                         // 0 - операция успешно выполнена
      }

      protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
      {
         PrinterStatus result = PrinterStatus.Success;
         try
         {
            CreateOpenedPort(_portParameters);
            if (!Settings.PrintWithoutAllowing)
            {

               PrinterStatus status = GetStatus(false);
               // Only Success and PaperNearEnd go on to print. Any other status is returned at
               // once, after Dispose runs but without the 2 s wait below.
               if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
               {
                  return status;
               }
            }
            // The sequence is font mode first, then the text, then Print and Cut, all within one
            // open port session.
            WritePort(new byte[] { 0x1b, 0x21, _selectedFont});
            WritePort(ConvertString(cheque.Text));
            WritePort(Commands.Print);
            WritePort(Commands.Cut);
         }
         catch (Exception e)
         {


            Logs.Printer.Error("Ошибка при печати. {0}", e);
            result = PrinterStatus.PrintError;
         }
         finally
         {
            Dispose();
         }
         // Runs after the port is closed, on both the success and the exception paths. The early
         // status return skips it.
         Thread.Sleep(2000);
         return result;

      }

      private bool TryDetectByCommands()
      {
         WritePort(Commands.Init);
         Thread.Sleep(300);


         WritePort(Commands.SerialNumberEnquiry);
         Thread.Sleep(300);
         byte[] response = ReadPort();
         if (response.Length != 6) // Из 6-ти байт: { 0x1f, серийный номер (4 байта), 9 }
         {

            Logs.Printer.Info($"Получение серийного номера не прошло");
            return false;
         }

         WritePort(Commands.AnknowledgeMarker);
         Thread.Sleep(300);
         response = ReadPort();
         // Reply byte 1 must be 102, the same value as the marker's last byte 0x66.
         if (response.Length < 2 || response[1] != 102) // Проверяем, что тотже маркер от принтера пришел
         {
            Logs.Printer.Info($"Получение маркера подтверждения не прошло");
            return false;
         }

         WritePort(Commands.StatusEnquiry);
         Thread.Sleep(300);
         // Here any non-empty reply is enough. Its content is checked only later, by
         // GetStatus(false).
         if (ReadPort().Length == 0)
         {
            Logs.Printer.Info($"Не получен ответ на команду получения статуса");
            return false;
         }

         return true;
      }
   }
}
