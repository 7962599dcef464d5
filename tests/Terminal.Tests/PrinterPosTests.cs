using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.IO;
using System.Threading.Tasks;
using Terminal.Providers.Hardware.PosTerminal;
using Terminal.Providers.Hardware.PosTerminal.VirtualPos;
using Terminal.Providers.Hardware.Printer;
using Terminal.Providers.Hardware.Printer.StandardPrinter;
using Terminal.Engine;
using Terminal.Entities;
using Terminal.Service.Settings;
using Xunit;

namespace Terminal.Tests
{
    public class PrinterPosTests
    {
        /// <summary>
        /// Registers the code-page encodings, because .NET only knows Windows-1251 (requested by
        /// GetEncoding(1251) in the SSI test) once this provider is registered.
        /// </summary>
        public PrinterPosTests() => System.Text.Encoding.RegisterProvider(System.Text.CodePagesEncodingProvider.Instance);

        [Fact]
        public void CardPaymentThroughVirtualPosIsApprovedWhenTheCardIsPresented()
        {
            ScratchWorkFolder.Init();
            // The settings are replaced before InitPosTeminal, which reads them to pick the
            // protocol; without this the terminal built would depend on whatever the stored
            // settings hold.
            ApplicationConfig.Instance.PosSettings = new PosSettings { UsePosTerminal = true, Protocol = "VirtualPos" };
            Assert.True(Equipment.Instance.InitPosTeminal(out _, "cliche"));
            IPos pos = Equipment.Instance.PosTerminal;
            Assert.IsType<VirtualPos>(pos);
            string receipt = null;
            // Keeps the receipt the terminal raises so the result list can be checked for the same
            // text below.
            pos.OnTransReceiptGotten += r => receipt = r;
            // the "card" is presented a second after the payment starts
            Task.Delay(1000).ContinueWith(_ => File.WriteAllText("virtualPay", ""));
            var result = new List<string>();

            // Pay blocks until the card file appears; the delayed write above is what lets it
            // return true.
            Assert.True(pos.Pay(result, 52300, "980", "17", "profile"));
            // Pay reports its outcome as "key^value" strings added to the caller's list.
            Assert.Contains("amount^52300", result);
            Assert.Contains("receipt^" + receipt, result);
            // The file is gone once Pay returns, so a later payment has to wait for a new card.
            Assert.False(File.Exists("virtualPay"));
        }

        // Ingenico's replies may come with an ACK before STX (06 02 00 LL body LRC); the LRC covers the body only,
        // as in the requests the driver sends
        [Theory]
        [InlineData("ResponsePurchase", "RESP=PUR;RC=0000;INVOICE=5;")]
        [InlineData("ResponseConfirm", "RESP=CON;RC=0000;")]
        [InlineData("ResponseSettlement", "RESP=SET;DEBAMT=100;")]
        public void IngenicoReplyAfterAnAckIsValid(string type, string body)
        {
            // The body is ASCII, so each character is one byte and the length fits the single
            // length byte after the 00 (all three bodies are under 256 bytes).
            var bytes = System.Text.Encoding.ASCII.GetBytes(body);
            // The LRC starts at 0 and XORs only the body bytes: ACK, STX and the two length bytes
            // are not part of it.
            byte lrc = 0;
            foreach (var b in bytes) lrc ^= b;
            // Frame layout: 06 (ACK), 02 (STX), 00 and the body length, the body, then the LRC.
            var frame = new byte[] { 6, 2, 0, (byte)bytes.Length }.Concat(bytes).Append(lrc).ToArray();
            // The reply classes are not visible to the tests, so each is looked up by name and
            // built through its public constructor that takes the raw frame.
            var reply = System.Activator.CreateInstance(typeof(IPos).Assembly.GetType("Terminal.Providers.Hardware.PosTerminal.Ingenico_UC180B." + type),
                System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public, null, new object[] { frame }, null);
            Assert.True((bool)reply.GetType().GetMethod("IsValid").Invoke(reply, null));
        }

        private class Terminal9600 : Stubs.Devices.PtyDevice
        {
            protected override void Received(byte[] data) { }
            public void Send(byte[] data) => Reply(data);
        }

        // At 9600 baud a long reply of the Konkord (SSI) terminal is still arriving when the driver first looks
        [Fact]
        public void SsiReadsAReplyThatArrivesInTwoParts()
        {
            using var device = new Terminal9600();
            var ssi = new SSI();
            // Read is called without the driver's own setup, so the private fields it needs are
            // set directly by name.
            void Set(string field, object value) => typeof(SSI).GetField(field, System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).SetValue(ssi, value);
            // The port is opened on the pseudo-terminal's slave side with the terminal's line
            // settings: 9600 baud, even parity, 7 data bits, one stop bit.
            var port = new System.IO.Ports.SerialPort(device.SlavePath, 9600, System.IO.Ports.Parity.Even, 7, System.IO.Ports.StopBits.One);
            port.Open();
            Set("_port", port);
            // A 5000 ms timeout is well beyond the 700 ms gap between the two parts, so a failure
            // means Read stopped at the first part rather than timing out.
            Set("_timeout", 5000);
            Set("_logPath", Path.GetTempFileName());
            Set("_encoding1251", System.Text.Encoding.GetEncoding(1251));
            // Fields are separated by 0x1C (the file-separator control character).
            var body = System.Text.Encoding.ASCII.GetBytes("PUR11.0\u001c12500\u001c980");
            // The LRC is seeded with ETX (3), so it is the XOR of the body and ETX; STX is not
            // included.
            byte lrc = 3;
            foreach (var b in body) lrc ^= b;
            // Frame: STX, body, ETX, LRC.
            var frame = new byte[] { 2 }.Concat(body).Concat(new byte[] { 3, lrc }).ToArray();
            // The first 6 bytes are STX and "PUR11"; the rest, ETX and LRC included, follow 700 ms
            // later.
            device.Send(frame.Take(6).ToArray());
            Task.Delay(700).ContinueWith(_ => device.Send(frame.Skip(6).ToArray()));
            try
            {
                // Read returns only the body: STX, ETX and the LRC are stripped, as the comparison
                // with body shows.
                var read = (List<byte>)typeof(SSI).GetMethod("Read", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic).Invoke(ssi, null);
                Assert.Equal(body, read);
            }
            finally
            {
                // Closing the port here lets the pseudo-terminal be disposed at the end of the
                // method even when the assertion fails.
                port.Close();
            }
        }

        // Needs a running cupsd with "FileDevice Yes" (see README): the test adds a queue whose device is a file
        [Fact]
        public void ChequeIsPrintedThroughStandardPrinterToCups()
        {
            ScratchWorkFolder.Init(); // PrintReceipt counts the cheque in TotalStorage
            // A fresh temporary folder per run holds the PPD and the file that receives the job.
            var dir = Directory.CreateTempSubdirectory("kiosk-print").FullName;
            // The smallest PPD the queue needs; its cupsFilter line sends text/plain jobs through
            // gziptoany, so the text reaches the file device as sent.
            File.WriteAllText(Path.Combine(dir, "kiosk.ppd"), string.Join("\n", "*PPD-Adobe: \"4.3\"", "*FormatVersion: \"4.3\"",
                "*FileVersion: \"1.0\"", "*LanguageVersion: English", "*LanguageEncoding: ISOLatin1", "*PCFileName: \"KIOSK.PPD\"",
                "*Manufacturer: \"Kiosk\"", "*Product: \"(Kiosk)\"", "*ModelName: \"Kiosk\"", "*ShortNickName: \"Kiosk\"",
                "*NickName: \"Kiosk\"", "*cupsFilter: \"text/plain 0 gziptoany\"", ""));
            // -E enables the queue and accepts jobs, -v makes its device the receipt.txt file in
            // the temporary folder, -P attaches the PPD written above.
            Run("lpadmin", $"-p kiosk -E -v file://{dir}/receipt.txt -P {dir}/kiosk.ppd");
            // Makes the new queue the default destination.
            Run("lpadmin", "-d kiosk");
            try
            {
                var printer = new StandardPrinter();
                printer.UpdateSettings(Terminal.Providers.Storage.TotalStorage.Instance.SettingsData.Load<PrinterSettings>().PrintSettings); // as AppLoading.InitPrinter
                // The printer is opened by queue name; the speed argument is 0 because no serial
                // port is involved.
                Assert.Equal(PrinterStatus.Success, printer.Init("kiosk", FontSize.Small, 0));
                var text = "Оплата мобільного зв'язку\nРахунок: 0671234567\nСума: 50.00 грн\nКвитанція № 17";

                Assert.Equal(PrinterStatus.Success, printer.PrintReceipt(new Cheque { Text = text }));
                // The file device's output is read back to check that a Cyrillic line of the
                // cheque arrived intact.
                Assert.Contains("Сума: 50.00 грн", File.ReadAllText(Path.Combine(dir, "receipt.txt")));
            }
            finally
            {
                // The queue is deleted even after a failure, so the next run can add "kiosk"
                // again.
                Run("lpadmin", "-x kiosk");
            }
        }

        /// <summary>
        /// Starts a command and waits for it to end; the exit code is not checked, so a failed
        /// lpadmin shows up only in later assertions.
        /// </summary>
        static void Run(string file, string args) => System.Diagnostics.Process.Start(file, args).WaitForExit();

        // The configurator asks Equipment for the stored settings as TypeLoading.Printer and reads the answer under that name
        [Fact]
        public void StoredPrinterSettingsComeBackUnderTheNameTheConfiguratorAsksWith()
        {
            ScratchWorkFolder.Init();
            // The settings arrive through the HandlerMessage event, so the first message is caught
            // in a TaskCompletionSource that the test waits on.
            var got = new TaskCompletionSource<(TypeLoading, object)>();
            // TrySetResult keeps only the first message; values?[0] tolerates a message that
            // carries no values.
            ThreadCallBack handler = (type, values) => got.TrySetResult((type, values?[0]));
            Equipment.Instance.HandlerMessage += handler;
            try
            {
                Equipment.Instance.GetSettings(TypeLoading.Printer);
                // GetSettings answers asynchronously; 10 s bounds the wait.
                Assert.True(got.Task.Wait(10000));
                Assert.Equal(TypeLoading.Printer, got.Task.Result.Item1);
                // The seeded settings name the StandardPrinter driver.
                Assert.Equal("StandardPrinter", Assert.IsType<PrinterSettings>(got.Task.Result.Item2).Name);
            }
            finally
            {
                // Equipment is a singleton, so the handler is removed to keep it from catching
                // other tests' messages.
                Equipment.Instance.HandlerMessage -= handler;
            }
        }

        // The drivers' command tables are internal: reach them by name
        static byte[] Command(string driver, string name, params object[] args) =>
            (byte[])typeof(BarCodeTextPosition).Assembly.GetType("Terminal.Providers.Hardware.Printer." + driver + ".Commands")
                .GetMethod(name, System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Public)
                .Invoke(null, args);

        [Fact]
        public void Code128SetCPacksDigitPairsAndSendsAnOddLastDigitInSetB()
        {
            // CBM1000: 1D 6B 49 and the length 5, then 7B 43 ("{C", switch to set C) and one value
            // per digit pair: "123456" becomes 12, 34, 56.
            byte[] expected = { 0x1D, 0x6B, 0x49, 0x05, 0x7B, 0x43, 12, 34, 56 };
            Assert.Equal(expected, Command("CBM1000", "PrintBarCodeInCode128TypeC", "123456"));
            // With seven digits the last one cannot be paired, so after the three pairs 7B 42
            // ("{B") switches to set B and sends '7' as a character; the length is 2 + 3 + 2 + 1 =
            // 8.
            Assert.Equal(new byte[] { 0x1D, 0x6B, 0x49, 0x08, 0x7B, 0x43, 12, 34, 56, 0x7B, 0x42, (byte)'7' }, Command("CBM1000", "PrintBarCodeInCode128TypeC", "1234567"));
            // PRN609 uses its own prefix 1B 6B 48; the length 4 counts one byte, 0x69, before the
            // same three pair values.
            Assert.Equal(new byte[] { 0x1B, 0x6B, 0x48, 0x04, 0x69, 12, 34, 56 }, Command("PRN609", "PrintBarCodeInCode128TypeC", "123456"));
        }

        [Fact]
        public void Prn609SpeedOutsideTheThreeAllowedBecomesTheMaximum()
        {
            // 0x4B is one of the allowed speeds and is kept: the second byte is 0x6E + 0x4B =
            // 0xB9.
            Assert.Equal(new byte[] { 0x27, 0x6E + 0x4B }, Command("PRN609", "SetMaxSpeed", (byte)0x4B));
            // 0x10 is not allowed, so the speed is replaced by 0x64: 0x6E + 0x64 = 0xD2.
            Assert.Equal(new byte[] { 0x27, 0x6E + 0x64 }, Command("PRN609", "SetMaxSpeed", (byte)0x10));
        }

        // The port search reads the serial names from dmesg's lines, one line a call
        [Fact]
        public void DmesgLineEndingWithThePortNameGivesThatPort()
        {
            // GetPorts and the ports list are private statics of Printer.
            const System.Reflection.BindingFlags hidden = System.Reflection.BindingFlags.Static | System.Reflection.BindingFlags.NonPublic;
            var ports = new List<string>();
            // A fresh list is put in place so only what this call adds is compared.
            typeof(Printer).GetField("ports", hidden).SetValue(null, ports);
            // DataReceivedEventArgs has no public constructor; the non-public one that takes the
            // line is invoked to fake one dmesg output line.
            var line = typeof(System.Diagnostics.DataReceivedEventArgs).GetConstructors(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.NonPublic)[0]
                .Invoke(new object[] { "[    1.204512] 00:05: registered ttyS1" });
            // GetPorts is called as the process's DataReceived handler, with a null sender and the
            // faked line.
            typeof(Printer).GetMethod("GetPorts", hidden).Invoke(null, new[] { null, line });
            // The trailing "ttyS1" becomes the device path "/dev/ttyS1".
            Assert.Equal(new[] { "/dev/ttyS1" }, ports);
        }

        // A printer on a pseudo-terminal: a chunk holding a command it knows gets that command's reply
        private class PtyPrinter : Stubs.Devices.PtyDevice
        {
            /// <summary>
            /// Pairs of a command the fake printer recognises and the bytes it answers with.
            /// </summary>
            private readonly (byte[] Command, byte[] Reply)[] _replies;
            public PtyPrinter(params (byte[], byte[])[] replies) => _replies = replies;
            protected override void Received(byte[] data)
            {
                // Bytes are compared as BitConverter hex strings ("1D-49-01"), so a command is
                // found anywhere in the chunk on byte boundaries; a chunk holding several known
                // commands gets each reply, in table order.
                foreach (var (command, reply) in _replies)
                    if (System.BitConverter.ToString(data).Contains(System.BitConverter.ToString(command))) Reply(reply);
            }
        }

        // The VKP80 closes its port after each init, so a second init (a search or re-init) must open it again
        [Fact]
        public void Vkp80FoundAtInitIsFoundAgainAtTheNextInit()
        {
            // Two answers: 5D to 1D 49 01 and 10 0F 00 00 00 00 to 10 04 14.
            using var device = new PtyPrinter((new byte[] { 0x1D, 0x49, 0x01 }, new byte[] { 0x5D }), (new byte[] { 0x10, 0x04, 0x14 }, new byte[] { 0x10, 0x0F, 0, 0, 0, 0 }));
            var printer = new Terminal.Providers.Hardware.Printer.VKP80.VKP80();
            // The first Init finds the printer on the pseudo-terminal and leaves the port closed.
            Assert.Equal(PrinterStatus.Success, printer.Init(device.SlavePath, FontSize.Small, 115200));
            // The second Init on the same path must reopen the port to get the same answers.
            Assert.Equal(PrinterStatus.Success, printer.Init(device.SlavePath, FontSize.Small, 115200));
        }

        // An order cheque read from XML without the Barcode attribute has a null barcode: its slip prints without one
        [Fact]
        public void Ppu700PrintsAnOrderChequeWithoutBarcode()
        {
            // The PPU700 status requests 10 04 02 and 10 04 04 are both answered with 00.
            using var device = new PtyPrinter((new byte[] { 0x10, 0x04, 0x02 }, new byte[] { 0 }), (new byte[] { 0x10, 0x04, 0x04 }, new byte[] { 0 }));
            var printer = new Terminal.Providers.Hardware.Printer.PPU700.PPU700();
            Assert.Equal(PrinterStatus.Success, printer.Init(device.SlavePath, FontSize.Small, 115200));
            // The XML has only the text attribute, so the deserialised cheque's barcode stays
            // null.
            var order = (OrderCheque)new System.Xml.Serialization.XmlSerializer(typeof(OrderCheque)).Deserialize(new StringReader("<OrderCheque text=\"Замовлення 17\" />"));
            try
            {
                Assert.Equal(PrinterStatus.Success, printer.PrintBarCodeReceipt(new List<OrderCheque> { order }, "Дякуємо", 2, 50, 0));
            }
            finally
            {
                // The printer releases its port before the pseudo-terminal is disposed at the end
                // of the method.
                printer.Dispose();
            }
        }

        // A USB printer node whose writes fail (here /dev/full, under a name the driver takes for USB): the receipt is
        // not printed
        [Fact]
        public void ReceiptWhoseUsbWriteFailsIsAPrintError()
        {
            ScratchWorkFolder.Init(); // PrintReceipt counts a printed cheque in TotalStorage
            // The link is named usblp0 so the driver treats the path as a USB printer node.
            var port = Path.Combine(Directory.CreateTempSubdirectory("kiosk-usb").FullName, "usblp0");
            // Writes to /dev/full fail with "no space left on device", so every print write fails.
            File.CreateSymbolicLink(port, "/dev/full");
            var printer = new Terminal.Providers.Hardware.Printer.PPU700.PPU700();
            printer.Settings.PrintWithoutAllowing = true;
            // Init succeeds, so the failure only shows when the receipt is written.
            Assert.Equal(PrinterStatus.Success, printer.Init(port, FontSize.Small, 0));
            try
            {
                Assert.Equal(PrinterStatus.PrintError, printer.PrintReceipt(new Cheque { Text = "Оплата мобільного зв'язку\nСума: 50.00 грн" }));
            }
            finally
            {
                printer.Dispose();
            }
        }

        [Fact]
        public void ClubCardUidIsReadThroughAcs122u()
        {
            ScratchWorkFolder.Init();
            // No card at first, so the read can only finish after the UID is set below.
            PCSC.VirtualReader.CardUid = null;
            Assert.True(Equipment.Instance.InitNfcReader());
            var reader = Equipment.Instance.NfcReader;
            Assert.Equal(PCSC.VirtualReader.Name, reader.Name);
            var got = new TaskCompletionSource<string>();
            reader.OnCardReceived += (uid, isCredit) => got.TrySetResult(uid);
            // The page is set before the read starts, matching the screen from which
            // BeginReadSportLife is used.
            InterfaceSettings.CurentPage = InterfacePage.SportLife;
            reader.BeginReadSportLife();
            // The UID appears only after reading has begun, as when a card is put on the reader.
            PCSC.VirtualReader.CardUid = new byte[] { 0x04, 0xA2, 0x3B, 0x91 };
            try
            {
                Assert.True(got.Task.Wait(5000));
                // The UID bytes 04 A2 3B 91 come back as one uppercase hex string without
                // separators.
                Assert.Equal("04A23B91", got.Task.Result);
            }
            finally
            {
                // Restores the shared page and removes the reader and card so later tests start
                // from nothing.
                InterfaceSettings.CurentPage = InterfacePage.AppLoading;
                reader.Dispose();
                PCSC.VirtualReader.CardUid = null;
            }
        }

        // A bank card put on the reader while the main menu shows: the menu's call starts the bank-card read
        // and the handler subscribed to OnCardReceived gets the card's number (the token it converts)
        [Fact]
        public void CardOnTheReaderIsReadFromTheMainMenusCallToItsHandler()
        {
            ScratchWorkFolder.Init();
            Assert.True(Equipment.Instance.InitNfcReader());
            var got = new TaskCompletionSource<string>();
            System.Action<string, bool> handler = (pan, isCard) => got.TrySetResult(pan);
            Equipment.Instance.NfcReader.OnCardReceived += handler;
            InterfaceSettings.CurentPage = InterfacePage.MainMenu;
            // The virtual reader takes the card's number from this file.
            File.WriteAllText(PCSC.VirtualReader.CardFile, "5375414100000008");
            try
            {
                // The main menu's call, with DetailType.Payment, starts the read whose result
                // reaches the handler above.
                Terminal.Payment.UI.Commons.StartNfcReader(DetailType.Payment);
                Assert.True(got.Task.Wait(5000));
                Assert.Equal("5375414100000008", got.Task.Result);
            }
            finally
            {
                Equipment.Instance.NfcReader.OnCardReceived -= handler;
                InterfaceSettings.CurentPage = InterfacePage.AppLoading;
                // The card file is deleted so no later read finds this card.
                File.Delete(PCSC.VirtualReader.CardFile);
            }
        }
    }
}

namespace Terminal.Tests
{
    using System;
    using System.Linq;
    using Terminal.Entities;
    using Terminal.Provider.Hardware.Monitoring;
    using Terminal.Providers.Processing.Galmevo;
    using Terminal.Providers.Storage;
    using Terminal.Service.Settings;

    /// <summary>
    /// Shares the "Processing" collection with the other processing-server tests, so xunit never
    /// runs them in parallel with each other.
    /// </summary>
    [Collection("Processing")]
    public class HardwareListTests
    {
        [Fact]
        public void HardwareListIsCollectedStoredAndSentToProcessing()
        {
            ScratchWorkFolder.Init();
            using var server = ScratchWorkFolder.StartServer();
            ApplicationConfig.Instance.IP = new Dictionary<string, IP_address> { { BillingProtocol.BillingKey, new IP_address { Domain = $"http://127.0.0.1:{server.Port}/" } }, { "MQ", new IP_address { Domain = "127.0.0.1", Port = 61613 } } };
            ApplicationConfig.Instance.Point = new Point { Login = "point1", Password = "point1pass" };
            // The login is set both in ApplicationConfig and in Providers.AppConfig, which the
            // survey's requests use.
            Terminal.Providers.AppConfig.Login = "point1";
            Terminal.Providers.AppConfig.Password = "point1pass";

            Assert.NotNull(GettingHardwareInfo.Instance); // the survey starts 10 s after the first use
            // Polls every 500 ms for up to 60 rounds (30 s) until two PointHardware records have
            // reached the server.
            for (int i = 0; i < 60 && server.Records.Count(r => (string)r["Kind"] == "PointHardware") < 2; i++)
                Thread.Sleep(500);

            // Exactly two records, and the disk and motherboard lists are also stored locally.
            Assert.Equal(2, server.Records.Count(r => (string)r["Kind"] == "PointHardware"));
            Assert.NotEmpty(TotalStorage.Instance.HardwareInfo.Load(HardwareType.Disk));
            Assert.NotEmpty(TotalStorage.Instance.HardwareInfo.Load(HardwareType.Motherboard));
        }
    }
}
