/*
 * Drives a Star TUP900 receipt printer in text, raster graphic and barcode modes. GetStatus, Print
 * and PrintBarCodeCheques return InitError until InitPrinter has saved the port parameters. After
 * that they open the port, check status where required, write command bytes from Commands and
 * close the port in finally. The reply to the ACK SOH query is decoded bit by bit into a
 * PrinterStatus. Graphic jobs render the cheque to a bitmap and stream it row by row in raster
 * mode, using the DotsPerLine value that UpdatePaperWidth derives from the paper width.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Drawing;
using System.IO.Ports;
using System.Text;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.Printer.TUP900
{
    static class Commands
    {
        /// <summary>
        /// Unlike the TPL825 variant, each character is sent as its own byte with no digit packing,
        /// and byte 30 closes the data. Convert.ToByte throws OverflowException for a character
        /// above 255.
        /// </summary>
        public static byte[] PrintBarCodeInCode128TypeC(string barcode)
        {
            var result = new List<byte>
            { 27, 98, 6, 1, 1 , 70 };
            for (int i = 0; i < barcode.Length; i++)
            {
                result.Add(Convert.ToByte(barcode[i]));
            }
            result.Add(30);
            return result.ToArray();
        }

        internal static readonly byte[] GetENQStatus = new byte[] { 0x05 };
        internal static readonly byte[] GetEOTStatus = new byte[] { 0x04 };
        internal static readonly byte[] GetAckSohStatus = new byte[] { 0x1b, 0x06, 0x01 };
        internal static readonly byte[] LineFeed = new byte[] { 0x1B, 0x49, 0x0A };
        internal static readonly byte[] Initialize = new byte[] { 0x1B, 0x40 };
        internal static readonly byte[] SetPrintDensity = new byte[] { 0x1b, 0x1e, 0x64, 0x03 };
        internal static readonly byte[] SetPrintSpeed = new byte[] { 0x1b, 0x1e, 0x72, 0x00 };
        internal static readonly byte[] SetRightPitch0 = new byte[] { 0x1B, 0x20, 0x00 };
        internal static readonly byte[] SetwindowsCyrillicCodePage = new byte[] { 0x1b, 0x1d, 0x74, 0x22 };
        internal static readonly byte[] SetCharacterMode = new byte[] { 0x1b, 0x52, 0x43 };
        internal static readonly byte[] Print = new byte[] { 0x1b, 0x49, 0x0a, 0x00 };
        internal static readonly byte[] End = new byte[] { 0x0a, 0x00 };
        internal static readonly byte[] Cut = new byte[] { 0x1b, 0x64, 0x30 };

        // ГРАФИЧЕСКАЯ ПЕЧАТЬ

        internal static readonly byte[] RasterMode = new byte[] { 0x1b, 0x2a, 0x72, 0x52, 0x1b, 0x2a, 0x72, 0x41 };
        internal static readonly byte[] Quality = new byte[] { 0x1b, 0x2a, 0x72, 0x51, 0x32, 0x00 };
        /// <summary>
        /// PrintImageToPaper follows this with the page height in ASCII digits and a zero byte.
        /// </summary>
        internal static readonly byte[] PageHeight = new byte[] { 0x1b, 0x2a, 0x72, 0x50 };
        internal static readonly byte[] LeftMargin = new byte[] { 0x1b, 0x2a, 0x72, 0x6d, 0x6c, 0x1e, 0x00 };
        internal static readonly byte[] RightMargin = new byte[] { 0x1b, 0x2a, 0x72, 0x6d, 0x72, 0x1e, 0x00 };
        internal static readonly byte[] ClearImage = new byte[] { 0x1b, 0x2a, 0x72, 0x43 };

        internal static readonly byte[] FormFeed = new byte[] { 0x1B, 0x0C, 0x00 };
        internal static readonly byte[] ExitRaster = new byte[] { 0x1b, 0x2a, 0x72, 0x42 };
    }

    public class TUP900 : Printer, IBarCodePrinter
    {
        private SerialPortParameters _portParameters;
        string _port;

        /// <summary>
        /// Ширина бумаги
        /// </summary>
        protected override void UpdatePaperWidth()
        {

            // 80 mm gives 576 dots per line, and every other width gives 408.
            DotsPerLine = Settings.PaperWidth == PaperWidth._80mm ? 576 : 408;
            if (Settings.PaperWidth == PaperWidth._60mm)
                _offsetX = (int)(7.2f * Settings.OffsetX);
            else
                _offsetX = 0;
        }
        public override PrintMode SupportedPrintModes => PrintMode.Text | PrintMode.Graphic;

        /// <summary>
        /// Wraps text as ESC, the encoded text, 10 and NUL. With the default 1251 encoding, "I"
        /// gives 0x1B 0x49 0x0A 0x00, the same bytes as Commands.Print, and "d0" starts with the
        /// Commands.Cut bytes.
        /// </summary>
        private byte[] BuildCommand(string parms)
        {
            byte[] bytes = ConvertString(parms);
            byte[] buf = new byte[bytes.Length + 3];
            Array.Copy(bytes, 0, buf, 1, bytes.Length);
            buf[0] = 0x1b;       // Character 'ESC'

            buf[buf.Length - 2] = 10;
            buf[buf.Length - 1] = 0; //NUL
            return buf;
        }

        protected override byte[] ConvertString(string original)
        {
            // A setting of 0 selects code page 1251. Any other value is used as the code page
            // number.
            return Encoding.GetEncoding(Settings.Encoding == 0 ? 1251 : Settings.Encoding).GetBytes(original);
        }
        public override string GetPrinterName()
        {
            return "Star Micronics TUP900";
        }


        public override PrinterStatus GetStatus()
        {
            // Parameters are null when InitPrinter has not run or failed before storing them, so
            // the port is not opened.
            if (_portParameters == null)
                return PrinterStatus.InitError;
            try
            {
                //Всегда закрываем порт, чтобы избежать перегрузки оборудования
                CreateOpenedPort(_portParameters);

                return GetStatus(false);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning($"Ошибка при запросе статуса. {e}");
                return PrinterStatus.UnexpectedError;
            }
            finally
            {
                Dispose();
            }

        }

        private PrinterStatus GetStatus(bool print)
        {
            Logs.Printer.Debug($"base.Settings.PrintWithoutAllowing {Settings.PrintWithoutAllowing}");

            // Checked here as well as in the callers, so in this mode GetStatus() opens and closes
            // the port but sends nothing.
            if (Settings.PrintWithoutAllowing)
                return PrinterStatus.Success;

            WritePort(Commands.GetAckSohStatus);
            System.Threading.Thread.Sleep(300);
            byte[] response = ReadPort();
            // Only an empty reply is rejected here. A reply shorter than 6 bytes throws
            // IndexOutOfRangeException on the reads below, and the callers catch that as
            // UnexpectedError, InitError or PrintError.
            if (response.Length == 0)
                return PrinterStatus.InitError;

            //Сначала отдаём приоритет сообщению "Открыта крышка",
            //при её снятии принтер самостоятельно перезагрузится:
            BitArray ba = new BitArray(new byte[] { response[2] });
            // An open cover is logged and stops the checks below.
            if (ba[5])
            {
                Logs.Printer.Warning("Открыта крышка");
                return PrinterStatus.PrinterOpenedCover;
            }

            // BitArray counts from the lowest bit, so index 5 is the bit worth 32. A value of 0x20
            // in byte 3 gives UnexpectedError.
            ba = new BitArray(new byte[] { response[3] });
            if (ba[5])
                return PrinterStatus.UnexpectedError;

            ba = new BitArray(new byte[] { response[4] });
            // Index 2 is the bit worth 4.
            if (ba[2])
                return PrinterStatus.PaperJamed;

            //Условие готовности к печати:
            ba = new BitArray(new byte[] { response[5] });
            // Index 3 is the bit worth 8, and when it is clear the result is Success. This method
            // never returns PaperNearEnd.
            if (ba[3])
                return PrinterStatus.NoPaper;
            else
                return PrinterStatus.Success;
        }

        protected override PrinterStatus InitPrinter(string portName)
        {
            Logs.Printer.Debug($"Инициализация принтера {GetPrinterName()} на порту {portName}.");

            try
            {
                _portParameters = new SerialPortParameters(portName, _portSpeed);
                // The port name is kept so that TextMode can tell line-printer device paths from
                // other ports.
                _portParameters.WriteTimeout = 1000;
                CreateOpenedPort(_portParameters);
                _port = portName;

                if (Settings.PrintWithoutAllowing)
                {
                    Dispose();
                    return PrinterStatus.Success;
                }

                WritePort(Commands.Initialize);
                System.Threading.Thread.Sleep(100);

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

        protected override PrinterStatus Print(Terminal.Entities.Cheque cheque)
        {
            if (_portParameters == null)
                return PrinterStatus.InitError;

            PrinterStatus result;
            try
            {
                CreateOpenedPort(_portParameters);
                // Graphic output is used when the setting equals Graphic exactly or the cheque
                // carries an image. A combined Text | Graphic setting without an image prints as
                // text.
                if ((Settings.PrintMode == PrintMode.Graphic) || cheque.Image != null)
                    result = GraphicMode(cheque);
                else
                    result = TextMode(cheque.Text);

            }
            catch (Exception e)
            {
                Logs.Printer.Warning("При попытке печати: " + e);
                result = PrinterStatus.PrintError;
            }
            finally
            {
                Dispose();
            }
            // Waits 2 s after the port is closed, on both the success and the exception paths.
            System.Threading.Thread.Sleep(2000);
            return result;

        }

        private PrinterStatus TextMode(string cheque)
        {
            PrinterStatus status = PrinterStatus.UnexpectedError;

            // The status is read before anything is printed, and it is what the method returns.
            // Nothing is written unless it is Success or PaperNearEnd.
            status = Settings.PrintWithoutAllowing ? PrinterStatus.Success : GetStatus(true);

            if (status == PrinterStatus.Success || status == PrinterStatus.PaperNearEnd)
            {
                WritePort(Commands.SetPrintDensity);
                WritePort(Commands.SetPrintSpeed);
                WritePort(Commands.SetwindowsCyrillicCodePage);
                WritePort(Commands.SetCharacterMode);
                WritePort(ConvertString(cheque+ "\n\n\n\n\n\n"));
                WritePort(Commands.End);
                // The 300 ms pauses are skipped only when the port name contains /dev/usb/lp or
                // /dev/lp. Other ports wait before Print and again before Cut.
                if (!_port.Contains("/dev/usb/lp") && !_port.Contains("/dev/lp"))
                    System.Threading.Thread.Sleep(300);
                WritePort(Commands.Print);
                if (!_port.Contains("/dev/usb/lp") && !_port.Contains("/dev/lp"))
                    System.Threading.Thread.Sleep(300);
                WritePort(Commands.Cut);
            }
            return status;
        }
        private PrinterStatus GraphicMode(Terminal.Entities.Cheque cheque)
        {
            Logs.Printer.Info("Графічний друк");

            var bmp = PrintTextToBmp(cheque.Text, cheque.Image, 1);
            Logs.Printer.Debug("створили картинку");
            // Written to Cheque.png in the current working directory on every graphic print.
            bmp.Save("Cheque.png");
            PrintImageToPaper(bmp);
            bmp.Dispose();
            PrinterStatus status = PrinterStatus.UnexpectedError;
            // Unlike TextMode, status is read only after the image has been sent, so the job is
            // written whatever the printer state and any error is reported afterwards.
            status = Settings.PrintWithoutAllowing ? PrinterStatus.Success : GetStatus(true);
            return status;
        }


        void PrintImageToPaper(Bitmap bmp)
        {

            int image_height = bmp.Height;
            int image_width = bmp.Width;

            List<byte> list_bytes = GetBytesFromBitmap(bmp);// конвертируем изображения в байты            
            Logs.Printer.Debug("створили бітову карту");
            try
            {
                WritePort(Commands.Initialize);
                WritePort(Commands.RasterMode);
                WritePort(Commands.Quality);
                WritePort(Commands.PageHeight);
                // The height goes out as decimal ASCII text followed by one zero byte, so 1200
                // rows send "1200" and then 0.
                WritePort(Encoding.ASCII.GetBytes(image_height.ToString()));

                WritePort(new byte[1]);
                WritePort(Commands.ClearImage);
                WritePort(Commands.LeftMargin);
                WritePort(Commands.RightMargin);
                WritePort(Commands.ClearImage);
                // Set for the row loop and reset again in finally, so an exception from a row
                // write cannot leave it set.
                DontWriteLog = true;
                // Walks the byte list in steps of image_width / 8 and treats each step as one row,
                // so a 576-pixel-wide image sends 72 bytes per row. GetRange throws if the list is
                // not a whole number of such steps.
                for (int i = 0; i < list_bytes.Count; i += image_width / 8)
                {
                    // The row header carries DotsPerLine / 8, which is 72 for 576 dots and 51 for
                    // 408.
                    WritePort(new byte[] { 0x62, (byte)(DotsPerLine / 8), 0 });
                    WritePort(list_bytes.GetRange(i, image_width / 8).ToArray());
                }
                DontWriteLog = false;
                WritePort(Commands.FormFeed);
                WritePort(Commands.ExitRaster);
            }
            catch (Exception e)
            {
                Logs.Printer.Warning("При попытке печати: " + e);
                // Rethrown so that the catch in Print reports PrintError.
                throw;
            }
            finally
            {
                DontWriteLog = false;
            }
        }


        protected override void PrintBarCode(string value)
        {
            // Unlike Print, this opens no port and checks no status before writing.
            WritePort(Commands.LineFeed);
            WritePort(Commands.LineFeed);
            WritePort(Commands.LineFeed);
            WritePort(Commands.PrintBarCodeInCode128TypeC(value));
        }

        public PrinterStatus PrintBarCodeCheques(List<OrderCheque> orderCheques, string receipt, byte barCodeWidth, byte barCodeHeight)
        {
            if (_portParameters == null)
                return PrinterStatus.InitError;
            try
            {
                CreateOpenedPort(_portParameters);
                // Initialize is sent even when the status check that follows refuses the job.
                WritePort(Commands.Initialize);
                PrinterStatus status = Settings.PrintWithoutAllowing ? PrinterStatus.Success : GetStatus(true);
                if (status != PrinterStatus.Success && status != PrinterStatus.PaperNearEnd)
                    return status;
                WritePort(Commands.SetPrintDensity);
                WritePort(BuildCommand("i00"));
                WritePort(Commands.SetRightPitch0);
                // An empty list prints only the receipt. Each cheque is its text, three line
                // feeds, the barcode when present, and then BuildCommand("I").
                foreach (var orderCheque in orderCheques)
                {
                    WritePort(ConvertString(orderCheque.Text));
                    WritePort(Commands.LineFeed);
                    WritePort(Commands.LineFeed);
                    WritePort(Commands.LineFeed);
                    if (!string.IsNullOrEmpty(orderCheque.Barcode))
                        WritePort(Commands.PrintBarCodeInCode128TypeC(orderCheque.Barcode));


                    WritePort(BuildCommand("I"));

                }
                // The receipt goes out as ESC "RC" followed by its text and five line breaks.
                // After a 300 ms pause it is printed and then finished with BuildCommand("d0").
                WritePort(BuildCommand("RC" + receipt + "\n\n\n\n\n"));
                System.Threading.Thread.Sleep(300);
                WritePort(BuildCommand("I"));
                WritePort(BuildCommand("d0"));

                // The status is read after everything has been written, so the return value
                // describes the printer after the job.
                return GetStatus(true);

            }
            catch (Exception e)
            {
                Logs.Printer.Error("Ошибка при печати чеков со штрих-кодами: {0}", e);
                return PrinterStatus.PrintError;
            }
            finally
            {
                Dispose();
            }


        }

    }
}
