/*
 * Reads contactless cards through the first PC/SC reader, either as bank cards by walking the EMV
 * commands or as SportLife cards by fetching the UID the reader reports. Init records the reader
 * name that both read loops depend on, so it has to succeed before BeginReadCard or
 * BeginReadSportLife. Each Begin method waits for the previous worker thread to end, then starts a
 * background thread that polls for a card, talks to it through GetApplications, SelectApplication,
 * GetProcessingOptions, ReadRecord and FindPan, and reports through the events. The mode flag and
 * the stop flag are shared between callers and the worker, and they decide when a loop ends.
 */
using PCSC;
using PCSC.Exceptions;
using PCSC.Iso7816;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using System.Security.Cryptography;
using System.Threading;
using Terminal.Entities;
using Terminal.Service.Loging;
using static Terminal.Entities.InterfaceSettings;


namespace Terminal.Providers.Hardware.PosTerminal
{
    /// <summary>
    /// Reached only through Instance, because the constructor is private.
    /// </summary>
    public class Acs122u : IDisposable
    {
        /// <summary>
        /// PC/SC reader name set by Init and used by both worker threads to poll and connect; it
        /// stays null until Init finds a reader, and it is separate from the fixed display Name.
        /// </summary>
        private string _name;
        /// <summary>
        /// True when the entry assembly name contains "Terminal.Config"; then the card loop ignores
        /// the current page, and Init starts reading at once.
        /// </summary>
        private readonly bool _isConfigurator;
        /// <summary>
        /// Set by Dispose and on every exit of the SportLife thread, and cleared when that thread
        /// starts; only the SportLife loop reads it.
        /// </summary>
        private bool _stop;
        /// <summary>
        /// Mode flag: true while the bank-card loop should run, false for the SportLife loop. Each
        /// Begin method flips it before waiting, and that is what makes the other mode's loop
        /// condition fail and its thread end.
        /// </summary>
        private bool _isReadingCreditCard;
        private Thread _workingThread;
        /// <summary>
        /// Raised once per bank-card attempt, right after a card is detected and before connecting.
        /// </summary>
        public event Action OnBeginRead;
        /// <summary>
        /// Carries the PAN (bank card) or the UID hex (SportLife) and a flag; bank reads pass false
        /// when 9F15 appears in the data or in the SELECT response, and SportLife reads always pass
        /// true.
        /// </summary>
        public event Action<string, bool> OnCardReceived;
        /// <summary>
        /// Raised in the finally block after every bank-card attempt, including attempts that
        /// failed, found no applications or found no PAN.
        /// </summary>
        public event Action OnProcessFinished;
        public string Name { get; set; }

        /// <summary>
        /// Fixed values for PDOL tags, keyed by the uppercase hex form that GetPdolRelatedData
        /// builds: two characters for one-byte tags, four for two-byte tags.
        /// </summary>
        private static Dictionary<string, byte[]> PDOLValues;

        public static Acs122u Instance { get; }

        /// <summary>
        /// If construction throws, the error is logged and Instance stays null, so callers get null
        /// rather than an exception.
        /// </summary>
        static Acs122u()
        {
            try
            {
                Instance = new Acs122u();
            }
            catch (Exception ex)
            {
                Logs.CardReader.Warning(ex.ToString());
            }
        }

        private Acs122u()
        {
            Name = "ACR122U";
            // A null entry assembly counts as not the configurator.
            Assembly assembly = Assembly.GetEntryAssembly();
            _isConfigurator = assembly != null && assembly.GetName().Name.Contains("Terminal.Config");

            // The table is rebuilt on each construction, which with the private constructor and
            // the static Instance happens once. Value lengths are fixed here and are sent as they
            // are, whatever length the card's PDOL asks for.
            PDOLValues = new Dictionary<string, byte[]>(13);
            PDOLValues.Add("9F59", new byte[] { 0xC8, 0x80, 0x00 });   //Терминал поддерживает прямые и инвертированные(обратные) зашифрованные сообщения.
            PDOLValues.Add("9F5A", new byte[] { 0x00 });    //Версия расчетов по карточному счету.
            PDOLValues.Add("9F58", new byte[] { 0x01 });    //Тип терминала (оффлайн с возможностью онлайн, горизонтальный формат).
            PDOLValues.Add("9F66", new byte[] { 0x79, 0x00, 0x40, 0x80 });
            PDOLValues.Add("9F02", new byte[] { 0x00, 0x00, 0x00, 0x10, 0x00, 0x00 });
            PDOLValues.Add("9F03", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 });
            PDOLValues.Add("9F1A", new byte[] { 0x01, 0x24 });  //Код страны терминала.
            PDOLValues.Add("5F2A", new byte[] { 0x01, 0x24 });  //Код валюты транзакции.
            PDOLValues.Add("95", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00 });  //Результаты проверки терминала.
            PDOLValues.Add("9A", new byte[] { 0x19, 0x01, 0x01 });  //Дата транзакции.
            PDOLValues.Add("9C", new byte[] { 0x00 });
            PDOLValues.Add("98", new byte[] { 0x00, 0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00, 0x00,
                                              0x00, 0x00, 0x00, 0x00, 0x00 });
            PDOLValues.Add("9F37", new byte[] { 0x82, 0x3D, 0xDE, 0x7A });  //Неопределяемый номер.

        }

        /// <summary>
        /// Uses only the first reader that PC/SC lists. Returns true only when its state has
        /// Changed together with Empty or Present; no reader, any other state or an exception gives
        /// false. name stays "no" unless a reader is found, and it is set even when the state check
        /// then fails.
        /// </summary>
        public bool Init(out string name)
        {
            name = "no";

            try
            {
                // This context is disposed when Init ends; each worker thread establishes its own.
                using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                {
                    var readerNames = context.GetReaders();
                    if (readerNames == null || readerNames.Length == 0 || readerNames[0] == null)
                    {
                        Logs.CardReader.Warning("Не обнаружено считывателя карт");
                        return false;
                    }
                    SCardReaderState readerState = context.GetReaderStatus(readerNames[0]);

                    Logs.CardReader.Warning("Обнаружено считыватель карт " + readerNames[0] + ", статус: " + readerState.EventState);
                    name = readerNames[0];
                    _name = name;

                    if ((readerState.EventState.HasFlag(SCRState.Empty)
                        || readerState.EventState.HasFlag(SCRState.Present))
                        && readerState.EventState.HasFlag(SCRState.Changed))
                    {
                        // In the configurator, card reading starts here without waiting for the
                        // caller.
                        if (_isConfigurator) BeginReadCard();
                        return true;
                    }
                }
            }
            catch (Exception e)
            {
                Logs.CardReader.Warning(e.ToString());
            }
            return false;
        }

        /// <summary>
        /// Does nothing if the bank-card loop is already running. Otherwise it flips the mode flag
        /// first, so a running SportLife loop sees its condition fail, then blocks the caller until
        /// that thread exits before starting a new one.
        /// </summary>
        public void BeginReadCard()
        {
            Logs.CardReader.Debug("Вызов функции считывания из " + Environment.StackTrace);
            if (_isReadingCreditCard && _workingThread != null && _workingThread.IsAlive) return;
            _isReadingCreditCard = true;
            // This wait runs on the calling thread in 500 ms steps and has no timeout.
            while (_workingThread != null && _workingThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            _workingThread = new Thread(() =>
            {
                try
                {
                    using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                    {
                        // Each pass is one attempt. The loop ends when the mode flag is cleared
                        // or, outside the configurator, when the current page is none of the three
                        // listed.
                        while (_isReadingCreditCard && (_isConfigurator || CurentPage == InterfacePage.SportLife || CurentPage == InterfacePage.AuntificationMenu || CurentPage == InterfacePage.CardRead))
                        {
                            // Polls the reader state every 100 ms until a card is present.
                            while (_isReadingCreditCard && (_isConfigurator || CurentPage == InterfacePage.SportLife || CurentPage == InterfacePage.AuntificationMenu || CurentPage == InterfacePage.CardRead)) // Ожидание появления карты
                            {
                                var readerStatus = context.GetReaderStatus(_name);

                                if (readerStatus.EventState.HasFlag(SCRState.Present))
                                {
                                    break;
                                }

                                Thread.Sleep(100);
                            }

                            try
                            {
                                OnBeginRead?.Invoke();

                                using (var rfidReader = context.ConnectReader(_name, SCardShareMode.Shared, SCardProtocol.Any))
                                {
                                    var applications = GetApplications(rfidReader);
                                    if (applications == null || applications.Count == 0)
                                    {
                                        // continue still runs the finally block, so a card without
                                        // a readable application list costs a 500 ms pause and one
                                        // OnProcessFinished.
                                        continue;
                                    }

                                    // Set only when a record named by the AFL yields a PAN; it
                                    // makes the next application iteration break at once.
                                    bool isFound = false;
                                    foreach (var app in applications)
                                    {
                                        if (isFound)
                                        {
                                            break;
                                        }

                                        (var appdata, var token) = SelectApplication(app, rfidReader);
                                        // A failed SELECT also ends the search over the remaining
                                        // applications.
                                        if (appdata == null)
                                        {
                                            break;
                                        }
                                        byte[] data = Array.Empty<byte>();
                                        // Scans the SELECT response byte by byte for 9F 38 and
                                        // moves j onto the 38 byte, so ParseTLV reads the next
                                        // byte as the length. If several matches occur, the last
                                        // one's value is used as the PDOL.
                                        for (int j = 0; j + 1 < appdata.Length; j++)
                                        {
                                            if (appdata[j] == 0x9F && appdata[j + 1] == 0x38)
                                            {
                                                j += 1;
                                                ParseTLV(ref data, appdata, ref j);
                                            }
                                        }
                                        // When no 9F38 was found, data stays empty and
                                        // GetProcessingOptions sends an empty 83 template.
                                        appdata = GetProcessingOptions(data, rfidReader);

                                        if (appdata == null)
                                        {
                                            // If GET PROCESSING OPTIONS returns no data, records
                                            // are read blindly with FindPan.
                                            if (FindPan(rfidReader))
                                            {
                                                break;
                                            }
                                        }
                                        else
                                        {
                                            var hex = BitConverter.ToString(appdata).Replace("-", "");

                                            string pan = GetPan(hex);
                                            if (!string.IsNullOrEmpty(pan))
                                            {
                                                // Credit here means that neither the GPO response
                                                // nor the SELECT response contains 9F15.
                                                bool isCredit = !hex.Contains("9F15") && !token;
                                                OnCardReceived?.Invoke(pan, isCredit);
                                                // After a PAN the thread sleeps 4 s before the
                                                // finally block and the next poll; a card still
                                                // present then is read again.
                                                Thread.Sleep(4000);
                                                break;
                                            }
                                        }

                                        //**Починаємо пошук карти**
                                        int idx = 0;
                                        // Finds the first 0x94 byte, taken as the AFL tag;
                                        // ParseTLV then reads the byte after it as the length. If
                                        // there is no 0x94, the search over applications ends.
                                        while (idx < appdata.Length && appdata[idx] != 0x94)
                                        {
                                            idx += 1;
                                        }
                                        if (idx >= appdata.Length)
                                        {
                                            Logs.CardReader.Debug("Can't get AFL");
                                            break;
                                        }
                                        data = Array.Empty<byte>();
                                        Logs.CardReader.Debug("DATA for selective reading: " + BitConverter.ToString(data).Replace('-', ' '));
                                        ParseTLV(ref data, appdata, ref idx);

                                        //Get PAN
                                        var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
                                        var receivePci = new SCardPCI();
                                        var receiveBuffer = new byte[256];
                                        // Each AFL entry is 4 bytes: the SFI in the top five bits
                                        // of the first byte, then the first and the last record.
                                        // Example: 10 02 04 00 gives SFI 0x10 >> 3 = 2 and records
                                        // 2 to 4. The fourth byte is not read, and a trailing
                                        // partial entry is skipped.
                                        for (int j = 0; j + 2 < data.Length; j += 4)
                                        {
                                            if (isFound)
                                            {
                                                break;
                                            }

                                            byte SFI = (byte)(data[j] >> 3);
                                            byte startRecord = data[j + 1];
                                            byte endRecord = data[j + 2];
                                            for (int record = startRecord; record <= endRecord; record++)
                                            {
                                                /// <summary>
                                                /// The same receive buffer is reused for every
                                                /// record; ReadRecord raises OnCardReceived itself
                                                /// when it finds a PAN.
                                                /// </summary>
                                                if (ReadRecord(rfidReader, sendPci, receivePci, SFI, (byte)record, receiveBuffer, token))
                                                {
                                                    isFound = true;
                                                    break;
                                                }
                                            }
                                        }
                                        // Falls back to the fixed SFI and record sweep in FindPan
                                        // when the AFL records gave no PAN.
                                        if (!isFound)
                                            if (FindPan(rfidReader))
                                            {
                                                break;
                                            }
                                        Thread.Sleep(500);
                                    }
                                }
                            }
                            catch (RemovedCardException)
                            {
                                // A card removed or missing during the exchange only causes a
                                // pause and a retry; other errors are logged first.
                                Thread.Sleep(500);
                            }
                            catch (NoSmartcardException)
                            {
                                Thread.Sleep(500);
                            }
                            catch (Exception e)
                            {
                                Logs.CardReader.Warning(e.ToString());
                                Thread.Sleep(500);
                            }
                            finally
                            {
                                // Every attempt ends with this pause and OnProcessFinished,
                                // whatever happened above.
                                Thread.Sleep(500);
                                OnProcessFinished?.Invoke();
                            }
                        }
                    }
                }
                catch (Exception e)
                {
                    // An error outside the attempt loop, such as failing to establish the context,
                    // ends the thread after it is logged.
                    Logs.CardReader.Warning(e.ToString());
                }

                Logs.CardReader.Debug("Reading is finished");
            })
            {
                // Background, so the loop does not keep the process alive.
                IsBackground = true,
                Name = Thread.CurrentThread.Name + "/t_166"
            };
            _workingThread.Start();
        }

        /// <summary>
        /// Returns early only when a SportLife loop is already running and not stopped. Otherwise
        /// it clears the mode flag so a running bank-card loop ends, waits for that thread with no
        /// timeout, and starts the UID loop.
        /// </summary>
        public void BeginReadSportLife()
        {
            Logs.CardReader.Debug("Вызов функции считывания из " + Environment.StackTrace);
            if (!_isReadingCreditCard && !_stop && _workingThread != null && _workingThread.IsAlive) return;
            _isReadingCreditCard = false;
            while (_workingThread != null && _workingThread.IsAlive)
            {
                Thread.Sleep(500);
            }
            _workingThread = new Thread(() =>
            {
                // Cleared when the thread starts, so only a Dispose after this point ends the
                // loop.
                _stop = false;

                try
                {
                    using (var context = ContextFactory.Instance.Establish(SCardScope.System))
                    {
                        try
                        {
                            // Runs while in SportLife mode and on the SportLife page; _stop is
                            // checked once per pass, after the previous read.
                            while (!_isReadingCreditCard && CurentPage == InterfacePage.SportLife)
                            {
                                if (_stop)
                                {
                                    break;
                                }
                                try
                                {
                                    // Polls every 500 ms for a card.
                                    while (!_isReadingCreditCard && CurentPage == InterfacePage.SportLife)
                                    {
                                        var readerStatus = context.GetReaderStatus(_name);

                                        if (readerStatus.EventState.HasFlag(SCRState.Present))
                                        {
                                            break;
                                        }

                                        Thread.Sleep(500);
                                    }

                                    using (var rfidReader = context.ConnectReader(_name, SCardShareMode.Shared, SCardProtocol.Any))
                                    {
                                        // Class FF addresses the reader itself rather than the
                                        // card; the response data is taken as the card's UID.
                                        CommandApdu apdu = new CommandApdu(IsoCase.Case2Short, rfidReader.Protocol)
                                        {
                                            CLA = 0xFF,
                                            Instruction = InstructionCode.GetData,
                                            P1 = 0x00,
                                            P2 = 0x00,
                                            Le = 0
                                        };
                                        using (rfidReader.Transaction(SCardReaderDisposition.Leave))
                                        {
                                            var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
                                            var receivePci = new SCardPCI();

                                            var receiveBuffer = new byte[256];
                                            byte[] command = apdu.ToArray();

                                            var bytesReceived = rfidReader.Transmit(sendPci, command, command.Length, receivePci, receiveBuffer, receiveBuffer.Length);
                                            var response = new ResponseApdu(receiveBuffer, bytesReceived, IsoCase.Case2Short, rfidReader.Protocol);
                                            // The UID is reported as an uppercase hex string
                                            // without separators, and the flag is always true.
                                            if (response.HasData)
                                                OnCardReceived?.Invoke(BitConverter.ToString(response.GetData()).Replace("-", ""), true);
                                            else
                                                Logs.CardReader.Warning("Uid не считан");
                                            // A card left on the reader is read and reported again
                                            // about once a second.
                                            Thread.Sleep(1000);
                                        }
                                    }
                                }
                                catch (RemovedCardException ex)
                                {
                                    Logs.CardReader.Warning(ex.ToString());
                                    Thread.Sleep(1000);
                                }

                                catch (NoSmartcardException ex)
                                {
                                    Logs.CardReader.Warning(ex.ToString());
                                    Thread.Sleep(500);
                                }
                                catch (Exception e)
                                {
                                    Logs.CardReader.Warning(e.ToString());
                                    Thread.Sleep(500);
                                }
                            }
                        }
                        catch (Exception e)
                        {
                            Logs.CardReader.Error(e.ToString());
                        }
                    }
                }
                catch (Exception e)
                {
                    Logs.AppError.Warning(e.ToString());
                }
                finally
                {
                    // _stop ends true on every exit path; the early-return check in
                    // BeginReadSportLife also requires _stop to be false.
                    _stop = true;
                }
            });
            _workingThread.IsBackground = true;
            _workingThread.Name = Thread.CurrentThread.Name + "/t_167";
            _workingThread.Start();
        }

        /// <summary>
        /// Only sets the stop flag. The SportLife loop notices it on its next pass; the bank-card
        /// loop does not read it.
        /// </summary>
        public void Dispose()
        {
            _stop = true;
        }

        /// <summary>
        /// Sends SELECT PPSE and collects, in response order, every 0x4F value found inside the
        /// 0x61 entries of the response. Returns null when the reply has no data, and an empty list
        /// when no 0x61 entry holds a 0x4F.
        /// </summary>
        private List<byte[]> GetApplications(ICardReader rfidReader)
        {
            using (rfidReader.Transaction(SCardReaderDisposition.Leave))
            {
                var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
                var receivePci = new SCardPCI();

                var receiveBuffer = new byte[256];

                //Get app list
                var command = new byte[]{
                    0x00,0xA4,0x04,0x00,0x0E,0x32,0x50,0x41,0x59,0x2E,0x53,0x59,0x53,0x2E,0x44,0x44,0x46,
                    0x30,0x31,0x00
                };

                Logs.CardReader.Debug("CMD: " + BitConverter.ToString(command).Replace("-", " "));
                var bytesReceived = rfidReader.Transmit(sendPci, command, command.Length, receivePci, receiveBuffer, receiveBuffer.Length);
                var response = new ResponseApdu(receiveBuffer, bytesReceived, IsoCase.Case2Short, rfidReader.Protocol);
                if (response.HasData)
                {
                    List<byte[]> applications = new List<byte[]>();
                    var data = response.GetData();

                    Logs.CardReader.Debug("[Info] Response from SELECT PPSE: " + BitConverter.ToString(data).Replace("-", " "));

                    for (int i = 0; i < data.Length - 2; i++)
                    {
                        if (data[i] == 0x61)    //Record
                        {
                            // i moves onto the length byte. The inner scan starts there and covers
                            // len bytes; each 0x4F it finds is read with ParseTLV, which moves j
                            // past the value.
                            Byte len = data[++i];
                            for (int j = i; j < i + len && j < data.Length; j++)
                            {
                                byte[] app = Array.Empty<byte>();
                                if (data[j] == 0x4F)    //DataElement
                                {
                                    ParseTLV(ref app, data, ref j);
                                    applications.Add(app);
                                }
                            }
                            // With the loop increment, i ends on the entry's last value byte: a
                            // length at index 10 with len 8 gives 17, then 18, the last of bytes
                            // 11 to 18.
                            i += len - 1;
                        }
                    }
                    return applications;
                }
                else
                {
                    // Logs the first two bytes of the buffer, which after a reply without data are
                    // the status word.
                    Logs.CardReader.Debug("ERROR: " + BitConverter.ToString(receiveBuffer).Replace("-", " ").Substring(0, 5));
                }
            }
            return null;
        }

        /// <summary>
        /// Builds 00 A4 04 00, the identifier length, the identifier and a trailing 00. Returns the
        /// response data plus whether its hex form contains 9F15; the caller passes that flag to
        /// ReadRecord as token. On a reply without data it returns (null, false).
        /// </summary>
        private (byte[], bool) SelectApplication(byte[] application, ICardReader rfidReader)
        {
            byte[] appSelectCmdHeader = new byte[] { 0x00, 0xA4, 0x04, 0x00 };
            var appSelect = new List<byte>(appSelectCmdHeader)
            {
                (byte)application.Length
            };
            appSelect.AddRange(application);
            appSelect.Add(0x00);
            Logs.CardReader.Debug("CMD: " + BitConverter.ToString(appSelect.ToArray()).Replace("-", " "));

            using (rfidReader.Transaction(SCardReaderDisposition.Leave))
            {
                //Select application
                var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
                var receivePci = new SCardPCI();

                var receiveBuffer = new byte[256];
                var bytesReceived = rfidReader.Transmit(sendPci, appSelect.ToArray(), appSelect.Count, receivePci, receiveBuffer, receiveBuffer.Length);
                var response = new ResponseApdu(receiveBuffer, bytesReceived, IsoCase.Case2Short, rfidReader.Protocol);
                if (response.HasData)
                {
                    byte[] appData = response.GetData();
                    Logs.CardReader.Debug("[Info] Response from SELECT APP: " + BitConverter.ToString(appData).Replace("-", " "));
                    return (appData, BitConverter.ToString(appData).Replace("-", "").Contains("9F15"));
                }
                else
                {
                    Logs.CardReader.Debug("ERROR: " + BitConverter.ToString(receiveBuffer).Replace("-", " ").Substring(0, 5));
                }
            }
            return (null, false);
        }

        /// <summary>
        /// Tries SFI 1 to 5 with records 1 to 15, up to 75 READ RECORD commands in one transaction,
        /// and stops at the first record that yields a valid PAN. token is passed as false, so the
        /// credit flag then depends only on 9F15 appearing in that record.
        /// </summary>
        private bool FindPan(ICardReader rfidReader)
        {
            using (rfidReader.Transaction(SCardReaderDisposition.Leave))
            {
                var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
                var receivePci = new SCardPCI();

                var receiveBuffer = new byte[256];

                for (byte SFI = 1; SFI < 6; SFI++)
                {
                    for (byte record = 1; record < 16; record++)
                    {
                        if (ReadRecord(rfidReader, sendPci, receivePci, SFI, record, receiveBuffer, false))
                            return true;
                    }
                }
            }
            return false;
        }

        /// <summary>
        /// P2 is the SFI shifted left three bits with 4 in the low bits; for SFI 2 that is (2
        /// &lt;&lt; 3) | 4 = 0x14. When the record holds a PAN that IsValidNumber accepts, it
        /// raises OnCardReceived, sleeps 4 s on the worker thread and returns true; otherwise it
        /// returns false.
        /// </summary>
        private bool ReadRecord(ICardReader rfidReader, IntPtr sendPci, SCardPCI receivePci, byte sfi, byte record, byte[] receiveBuffer, bool token)
        {
            int testSfi = (sfi << 3) | 4;
            byte[] cmd = new byte[] { 0x00, 0xB2, record, (byte)testSfi, 0x00 };

            Logs.CardReader.Debug("CMD: " + BitConverter.ToString(cmd).Replace("-", " "));
            var bytesReceived = rfidReader.Transmit(sendPci, cmd, cmd.Length, receivePci, receiveBuffer, receiveBuffer.Length);
            var response = new ResponseApdu(receiveBuffer, bytesReceived, IsoCase.Case2Short, rfidReader.Protocol);
            if (response.HasData)
            {
                byte[] data = response.GetData();
                Logs.CardReader.Debug("[Info] Response from READ RECORD from SFI" + sfi + " record" + record + ": " + BitConverter.ToString(data).Replace("-", " "));
                string hex = BitConverter.ToString(data).Replace("-", "");

                string pan = GetPan(hex);
                if (!string.IsNullOrEmpty(pan))
                {
                    bool isCredit = !hex.Contains("9F15") && !token;
                    OnCardReceived?.Invoke(pan, isCredit);
                    Thread.Sleep(4000);
                    return true;
                }
            }
            else
            {
                Logs.CardReader.Debug("ERROR: " + BitConverter.ToString(receiveBuffer).Replace("-", " ").Substring(0, 5));
            }
            return false;
        }

        /// <summary>
        /// Expects idx on the tag's last byte and treats the next byte as a one-byte length. Copies
        /// that many bytes, fewer if the buffer ends first, into dest and leaves idx on the last
        /// copied byte. Example: buff 94 04 08 01 01 00 with idx 0 gives len 4, dest 08 01 01 00
        /// and idx 5. With no length byte, dest is empty and idx is set to the buffer length, which
        /// ends the caller's loop.
        /// </summary>
        private void ParseTLV(ref byte[] dest, byte[] buff, ref int idx)
        {
            if (idx + 1 >= buff.Length)
            {
                dest = Array.Empty<byte>();
                idx = buff.Length;
                return;
            }
            int len = Math.Min((int)buff[++idx], buff.Length - (idx + 1));
            dest = new Byte[len];
            Array.Copy(buff, ++idx, dest, 0, len);
            idx += len - 1;
        }

        /// <summary>
        /// Wraps the output of GetPdolRelatedData in an 83 template: 80 A8 00 00, Lc = 2 + data
        /// length, 83, data length, the data, then 00. With 10 data bytes Lc is 0x0C. Returns the
        /// response data, or null on a reply without data.
        /// </summary>
        private byte[] GetProcessingOptions(byte[] buff, ICardReader rfidReader)
        {
            byte[] header = new byte[] { 0x80, 0xA8, 0x00, 0x00 };
            byte[] pdolRelatedData = GetPdolRelatedData(buff);
            var par = new List<byte>(header);
            par.Add((byte)(2 + pdolRelatedData.Length));
            par.Add(0x83);
            par.Add((byte)pdolRelatedData.Length);
            if (pdolRelatedData.Any())
                par.AddRange(pdolRelatedData);
            par.Add(0x00);

            var sendPci = SCardPCI.GetPci(rfidReader.Protocol);
            var receivePci = new SCardPCI();
            var receiveBuffer = new byte[256];

            Logs.CardReader.Debug("CMD: " + BitConverter.ToString(par.ToArray()).Replace("-", " "));
            var bytesReceived = rfidReader.Transmit(sendPci, par.ToArray(), par.Count, receivePci, receiveBuffer, receiveBuffer.Length);
            var response = new ResponseApdu(receiveBuffer, bytesReceived, IsoCase.Case2Short, rfidReader.Protocol);
            if (response.HasData)
            {
                byte[] data = response.GetData();
                Logs.CardReader.Debug("[Info] Response from GET PROCESSING OPTIONS: " + BitConverter.ToString(data).Replace("-", " "));
                return response.GetData();
            }
            else
            {
                Logs.CardReader.Debug("ERROR: " + BitConverter.ToString(receiveBuffer).Replace("-", " ").Substring(0, 5));
                return null;
            }
        }

        /// <summary>
        /// Walks the PDOL as tag and length pairs. A tag found in PDOLValues contributes the table
        /// value, and its length byte is skipped; an unknown two-byte tag contributes as many zero
        /// bytes as its length byte says. Example: 9F 66 04 9F 7A 01 gives the four table bytes for
        /// 9F66, then one 00. A tag at the very end with no length ends the walk.
        /// </summary>
        private byte[] GetPdolRelatedData(byte[] pdol)
        {
            List<byte> pdolRelatedData = new List<byte>(50);
            Logs.CardReader.Debug("SOURCE FOR PDO: " + BitConverter.ToString(pdol).Replace("-", " "));

            for (int i = 0; i < pdol.Length; i++)
            {
                // BitConverter.ToString of a single byte gives two uppercase hex digits with no
                // dash, which matches one-byte keys such as "95".
                string code = BitConverter.ToString(new byte[] { pdol[i] });
                if (PDOLValues.TryGetValue(code, out byte[] bytes))
                {
                    pdolRelatedData.AddRange(bytes);
                    ++i;
                    continue;
                }

                if (i < pdol.Length - 1)
                {
                    code = BitConverter.ToString(new byte[] { pdol[i], pdol[++i] }).Replace("-", "");
                    if (PDOLValues.TryGetValue(code, out bytes))
                    {
                        pdolRelatedData.AddRange(bytes);
                        ++i;
                        continue;
                    }
                }

                ++i;
                if (i >= pdol.Length)
                {
                    break;
                }
                for (byte j = 0; j < pdol[i]; j++)
                {
                    pdolRelatedData.Add(0x00);
                }
            }

            Logs.CardReader.Debug("RESULT FROM PDO: " + BitConverter.ToString(pdolRelatedData.ToArray()).Replace("-", " "));
            return pdolRelatedData.ToArray();
        }

        /// <summary>
        /// Takes the 16 hex digits after the first "5A08" in the text, or after "5713" only when
        /// there is no "5A08". Returns them when IsValidNumber accepts them, otherwise null.
        /// Example: "5A08" followed by "1000000000000008" yields that number; a match with fewer
        /// than 16 characters after it returns null.
        /// </summary>
        private string GetPan(string hex)
        {
            if (hex.Contains("5A08") || hex.Contains("5713"))
            {
                int idx;
                if (hex.Contains("5A08"))
                {
                    idx = hex.IndexOf("5A08") + 4;
                    if (idx + 16 > hex.Length) return null;
                }
                else if (hex.Contains("5713"))
                {
                    idx = hex.IndexOf("5713") + 4;
                    if (idx + 16 > hex.Length) return null;
                }
                else return null;
                string num = hex.Substring(idx, 16);
                if (IsValidNumber(num))
                    return num;
            }
            return null;
        }

        /// <summary>
        /// Doubles the digits at even positions counted from the left, subtracts 9 from any doubled
        /// value above 9, and accepts a total divisible by 10; for 16 digits this is the Luhn
        /// check. Example: 1000000000000008 gives 2 + 8 = 10, which is accepted.
        /// </summary>
        private bool IsValidNumber(string pan)
        {
            int total = 0;
            for (int i = 0; i < pan.Length; i++)
            {
                int value = pan[i] - 48;
                if (i % 2 == 0)
                {
                    value *= 2;
                    if (value > 9) value -= 9;
                }
                total += value;
            }
            return total % 10 == 0;
        }
    }
}
