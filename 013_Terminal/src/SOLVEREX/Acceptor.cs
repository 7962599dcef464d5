/*
 * Drives a serial-port bill acceptor from a background polling thread. Init starts AcceptorSurvey,
 * which calls Poll every SURVEY_TIMEOUT ms. While not connected, Poll first runs Connect, which
 * opens the port and runs the setup command sequence. Each poll reply is decoded bit by bit into
 * State and into events that fire when a flag changes. Every command, including public ones such
 * as StartGettingMoney called from other threads, goes through SendMessage, whose lock keeps
 * exchanges from overlapping on the port. Port and no-response failures mark the device
 * disconnected, so the next pass reconnects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using SOLVEREX.Entities;
using SOLVEREX.Enums;
using SOLVEREX.Events;
using SOLVEREX.Exceptions;
using Terminal.Service.Loging;

namespace SOLVEREX
{
    public class Acceptor
    {
        /// <summary>
        /// Milliseconds slept after every survey pass, whether the poll succeeded or threw.
        /// </summary>
        public const int SURVEY_TIMEOUT = 350;
        /// <summary>
        /// GetAuditData writes the stacked-document count into this public instance's
        /// DocumentsStacked during Connect.
        /// </summary>
        public AuditData AuditDataInstance;
        /// <summary>
        /// Counts consecutive exchanges whose sent and received payloads both match the previous
        /// ones, so repeated identical poll traffic is logged once, followed by a count.
        /// </summary>
        private int _equalRequestsCount = 0;
        /// <summary>
        /// Set true by the first valid poll reply, false after a port or no-response failure or a
        /// soft reset; while false, Poll reruns Connect before polling.
        /// </summary>
        private bool _isConnected;
        private string _lastRecievedByteString;
        private string _lastSendedByteString;
        private System.IO.Ports.SerialPort _port;
        private Thread _thread;
        /// <summary>
        /// Volatile because Interrupt writes it from another thread while the survey loop reads it.
        /// </summary>
        private volatile bool _working;

        public Acceptor(System.IO.Ports.SerialPort port)
        {
            _port = port;
            _working = false;
            // Starting value before any reply; _isFirstStart makes the first poll report the
            // cassette state anyway.
            _eventsPersistent.CassetteAttached = true;
        }

        /// <summary>
        /// Replaced by ReadBillTable on every connect; poll reply byte 4 is looked up here to get
        /// the current note.
        /// </summary>
        private BillTable _billTable = new BillTable();
        /// <summary>
        /// Momentary flags: their events fire only when a bit goes from clear to set. The stored
        /// flag follows the bit both ways, so the next rising edge fires again.
        /// </summary>
        private AcceptorNonPersistentDataEvents _eventsNonPersistent = new AcceptorNonPersistentDataEvents();
        /// <summary>
        /// Latched conditions: most of these raise one event when set and another when cleared.
        /// </summary>
        private AcceptorPersistentDataEvents _eventsPersistent = new AcceptorPersistentDataEvents();
        /// <summary>
        /// True until the first poll reply is decoded or the first connection failure is reported;
        /// forces one Disconnected on an initial failure and one cassette report on the first
        /// reply.
        /// </summary>
        private bool _isFirstStart = true;
        /// <summary>
        /// Starts as a plain Exception so the first real failure of any other type gets logged.
        /// </summary>
        private Exception _lastException = new Exception();
        private object _locker = new object();
        private bool _surveyEnabled = true;

        /// <summary>
        /// SetMode sends this as the byte after command 0x40: 1 when true, 0 when false.
        /// </summary>
        public bool EnableEscrow { get; set; }

        /// <summary>
        /// SetSecurityLevel sends 0xFF 0xFF when true and 0x00 0x00 when false.
        /// </summary>
        public bool HighSecurity { get; set; }

        /// <summary>
        /// Rebuilt on each connect from the bill table, one "value + ISO name" line per bill.
        /// </summary>
        public string NoteSetString { get; set; }

        public string SoftwareVersion { get; set; }

        public bool StackerPlateNormallyClosed { get; set; }

        public bool StackerRequired { get; set; }

        /// <summary>
        /// Changed only by ProcessAcceptorToHostPollResponse; if no state bit is set in a reply, it
        /// keeps its previous value.
        /// </summary>
        public EAcceptorStates State { get; private set; }

        /// <summary>
        /// Runs on the background thread. Each pass catches every exception so the loop keeps
        /// running, then sleeps. The loop ends only after Interrupt clears _working.
        /// </summary>
        private void AcceptorSurvey()
        {
            Logs.BillValidator.Info("Driver started");
            while (_working)
                try
                {
                    if (_surveyEnabled) Poll();
                }
                catch (Exception e)
                {
                    // Only port or no-response failures count as a disconnect, and only when the
                    // device was connected or this is the first failure. A dead device therefore
                    // raises Disconnected once, not on every pass. Other exceptions, such as a bad
                    // checksum or an unexpected poll reply, are only logged and leave _isConnected
                    // unchanged.
                    if ((e is SerialPortException || e is NoResponseException) && (_isConnected || _isFirstStart))
                    {
                        InvokeEvent(Disconnected, new AcceptorEventArgs
                        {
                            EventName = "Disconnected",
                            Exception = e,
                            IsError = true
                        });
                        _isConnected = false;
                        if (_isFirstStart) _isFirstStart = false;
                    }
                    // Logs an exception only when its type differs from the last logged one, so a
                    // repeating failure appears once. Alternating between two types logs every
                    // time.
                    if (e.GetType() != _lastException.GetType())
                    {
                        Logs.BillValidator.Error(e.ToString());
                        _lastException = e;
                    }
                }
                finally
                {
                    // Runs after success and failure alike, so the period is about 350 ms plus the
                    // exchange time.
                    Thread.Sleep(SURVEY_TIMEOUT);
                }
        }

        /// <summary>
        /// Stops the loop only after the current pass and its sleep finish; the port stays open and
        /// the thread is not joined.
        /// </summary>
        public void Interrupt()
        {
            _working = false;
        }

        /// <summary>
        /// Wraps port-open errors as SerialPortException so the survey loop treats them as a
        /// disconnect. If any setup step throws, Connect stops and the next pass starts over. The
        /// final poll sets _isConnected and raises Connected.
        /// </summary>
        private void Connect()
        {
            try
            {
                if (!_port.IsOpen)
                {
                    _port.Open();
                }
            }
            catch (Exception e)
            {
                throw new SerialPortException("Error opening port", e);
            }
            SetupAcceptor();
            GetAcceptorInfo();
            SendPollMessage();
            Logs.BillValidator.Info("Connected");
        }

        /// <summary>
        /// Builds an 8-byte enable mask from 1-based bill ids, which must lie in 1..64. Id n sets
        /// bit (n-1)%8 of byte (n-1)/8. For example, id 9 gives index 1 and offset 9%8=1,
        /// decremented to bit 0. Id 8 gives index 0 and offset 0, mapped to bit 7.
        /// </summary>
        private void EnableAllBills()
        {
            var parts = new List<byte> { 0, 0, 0, 0, 0, 0, 0, 0 };
            foreach (var bill in _billTable)
            {
                int index = (bill.Id - 1) / 8;
                byte offset = (byte)(bill.Id % 8);
                offset = offset == 0 ? (byte)7 : (byte)(offset - 1);
                parts[index] |= (byte)(1 << offset);
            }
            // The command byte is inserted after the mask is built, so the mask occupies payload
            // bytes 1 to 8.
            parts.Insert(0, 0x41);
            SendMessage(parts);
        }

        /// <summary>
        /// Same 0xF0 command that SetupAcceptor sends first.
        /// </summary>
        public void EndGettingMoney()
        {
            List<byte> parts = new List<byte> { 0xF0 };
            SendMessage(parts);
        }

        public void EscrowReturn()
        {
            List<byte> parts = new List<byte> { 0x81 };
            SendMessage(parts);
        }

        public void EscrowStack()
        {
            List<byte> parts = new List<byte> { 0x80 };
            SendMessage(parts);
        }

        /// <summary>
        /// Failures here are swallowed so version or audit problems cannot abort Connect; the
        /// affected values just keep what they had.
        /// </summary>
        private void GetAcceptorInfo()
        {
            try
            {
                GetSoftwareVersion();
                GetAuditData();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Payload byte 0 is skipped, and bytes 1 to 3 are read little-endian. A reply shorter than
        /// 4 bytes throws in GetRange, which GetAcceptorInfo swallows.
        /// </summary>
        private void GetAuditData()
        {
            List<byte> parts = new List<byte> { 0xDA };
            var response = SendMessage(parts);
            AuditDataInstance.DocumentsStacked = Utils.GetIntBy3Bytes(response.GetRange(1, 3));
        }

        /// <summary>
        /// Reads 11 ASCII bytes after the command byte, cut at the first NUL.
        /// </summary>
        private void GetSoftwareVersion()
        {
            List<byte> parts = new List<byte> { 0xD8 };
            var response = SendMessage(parts);
            SoftwareVersion = Utils.GetStringByBytes(response.GetRange(1, 11));
        }

        /// <summary>
        /// The first call starts the survey thread. A later call while it runs does a soft reset on
        /// the caller's thread instead, and the loop then reconnects because _isConnected was
        /// cleared.
        /// </summary>
        public void Init()
        {
            if (!_working)
            {
                _working = true;
                _thread = new Thread(AcceptorSurvey)
                {
                    Name = Thread.CurrentThread.Name + "/t_191",
                    IsBackground = true
                };
                _thread.Start();
            }
            else
            {
                Logs.BillValidator.Info("ReInit");
                SoftReset();
            }
        }

        /// <summary>
        /// Handlers run synchronously on the calling thread, usually the survey thread, before the
        /// log line. An exception thrown by a handler propagates into the caller; in the survey
        /// loop it is caught and logged.
        /// </summary>
        private void InvokeEvent(AcceptorEvent eAcceptorEvent, AcceptorEventArgs e)
        {
            if (eAcceptorEvent != null) eAcceptorEvent(this, e);
            if (e.EventName == "StateChanged")
                Logs.BillValidator.Info("Event " + e.EventName + " " + State);
            else
                Logs.BillValidator.Info("Event " + e.EventName);
        }

        private void Poll()
        {
            if (!_isConnected)
            {
                Connect();
            }
            SendPollMessage();
        }

        /// <summary>
        /// Byte 0 must echo the 0xCC poll command. A BitArray built from a byte indexes its bits
        /// LSB first, so dataBits[i][k] is bit k of reply byte i. For example, byte 2 = 0x01 sets
        /// dataBits[2][0], which gives Idling.
        /// </summary>
        private void ProcessAcceptorToHostPollResponse(List<byte> response)
        {
            if (response[0] != 0xCC) throw new ArgumentException("Wrong Command in poll response");
            if (!_isConnected)
            {
                _isConnected = true;
                InvokeEvent(Connected, new AcceptorEventArgs { EventName = "Connected" });
            }
            var currentNote = _billTable.FindById(response[4]).ToNote();
            var dataBits = new BitArray[6];
            for (int i = 0; i < 6; i++)
            {
                dataBits[i] = new BitArray(new byte[] { response[i] });
            }
            // The assignments run in order and a later set bit overrides an earlier one, so the
            // precedence is Inhibit, then Idling, Accepting, Returning, Stacking, Rejecting,
            // BillInEscrow. Example: byte 2 = 0x03 sets Accepting and then Idling, so the result
            // is Idling.
            var oldState = State;
            State = dataBits[1][5] ? EAcceptorStates.BillInEscrow : State;
            State = dataBits[2][4] ? EAcceptorStates.Rejecting : State;
            State = dataBits[2][3] ? EAcceptorStates.Stacking : State;
            State = dataBits[2][2] ? EAcceptorStates.Returning : State;
            State = dataBits[2][1] ? EAcceptorStates.Accepting : State;
            State = dataBits[2][0] ? EAcceptorStates.Idling : State;
            State = dataBits[3][7] ? EAcceptorStates.Inhibit : State;
            if (oldState != State)
            {
                // Escrowed fires before StateChanged, only on entering BillInEscrow, and carries
                // the note from byte 4.
                if (State == EAcceptorStates.BillInEscrow)
                    InvokeEvent(Escrowed, new AcceptorEventArgs { EventName = "Escrowed", Note = currentNote });
                InvokeEvent(StateChanged, new AcceptorEventArgs { EventName = "StateChanged" });
            }
            if (_eventsNonPersistent.Stacked != dataBits[1][7])
            {
                if (dataBits[1][7])
                    InvokeEvent(Stacked, new AcceptorEventArgs { EventName = "Stacked", Note = currentNote });
                _eventsNonPersistent.Stacked = dataBits[1][7];
            }
            if (_eventsNonPersistent.Returned != dataBits[1][6])
            {
                if (dataBits[1][6])
                    InvokeEvent(Returned, new AcceptorEventArgs { EventName = "Returned", Note = currentNote });
                _eventsNonPersistent.Returned = dataBits[1][6];
            }
            if (_eventsNonPersistent.Cheated != dataBits[2][7])
            {
                if (dataBits[2][7])
                    InvokeEvent(Cheated, new AcceptorEventArgs { EventName = "Cheated" });
                _eventsNonPersistent.Cheated = dataBits[2][7];
            }
            if (_eventsNonPersistent.PowerUp != dataBits[2][6])
            {
                if (dataBits[2][6])
                    InvokeEvent(PowerUp, new AcceptorEventArgs { EventName = "PowerUp" });
                _eventsNonPersistent.PowerUp = dataBits[2][6];
            }
            if (_eventsNonPersistent.InvalidEscrowRequest != dataBits[2][5])
            {
                // Shares the InvalidCommand event, so subscribers tell the cases apart by
                // EventName.
                if (dataBits[2][5])
                    InvokeEvent(InvalidCommand,
                        new AcceptorEventArgs { EventName = "InvalidEscrowRequest" });
                _eventsNonPersistent.InvalidEscrowRequest = dataBits[2][5];
            }
            if (_eventsNonPersistent.PowerUpWithBillInChannel != dataBits[3][4])
            {
                // Shares the Escrowed event, with no Note; subscribers must check EventName to
                // tell this apart from a real escrow.
                if (dataBits[3][4])
                    InvokeEvent(Escrowed,
                        new AcceptorEventArgs { EventName = "PowerUpWithBillInChannel" });
                _eventsNonPersistent.PowerUpWithBillInChannel = dataBits[3][4];
            }
            if (_eventsPersistent.Disabled != dataBits[3][6])
            {
                if (dataBits[3][6])
                    InvokeEvent(Failure, new AcceptorEventArgs { EventName = "Failure" });
                else
                    InvokeEvent(FailureCleared, new AcceptorEventArgs { EventName = "FailureCleared" });
                _eventsPersistent.Disabled = dataBits[3][6];
            }
            if (_eventsPersistent.CommunicationTimeout != dataBits[3][5])
            {
                if (dataBits[3][5])
                    InvokeEvent(CommunicationTimeout,
                        new AcceptorEventArgs { EventName = "CommunicationTimeout" });
                else
                    InvokeEvent(CommunicationTimeoutCleared,
                        new AcceptorEventArgs { EventName = "CommunicationTimeoutCleared" });
                _eventsPersistent.CommunicationTimeout = dataBits[3][5];
            }
            if (_eventsPersistent.CassetteFull != dataBits[3][3])
            {
                if (dataBits[3][3])
                    InvokeEvent(CassetteFull,
                        new AcceptorEventArgs { EventName = "CassetteFull" });
                else
                    InvokeEvent(CassetteFullCleared,
                        new AcceptorEventArgs { EventName = "CassetteFullCleared" });
                _eventsPersistent.CassetteFull = dataBits[3][3];
            }
            // A set bit means detached, so the event choice is the reverse of the bit. On the
            // first reply the state is reported even when it matches the starting value.
            if (_eventsPersistent.CassetteAttached != dataBits[3][2] || _isFirstStart)
            {
                if (!dataBits[3][2])
                    InvokeEvent(CassetteAttached, new AcceptorEventArgs { EventName = "CassetteAttached" });
                else
                    InvokeEvent(CassetteDetached, new AcceptorEventArgs { EventName = "CassetteDetached" });
                _eventsPersistent.CassetteAttached = dataBits[3][2];
            }
            if (_eventsPersistent.JammedStacker != dataBits[3][1])
            {
                if (dataBits[3][1])
                    InvokeEvent(JammedStacker, new AcceptorEventArgs { EventName = "JammedStacker" });
                else
                    InvokeEvent(JammedStackerCleared,
                        new AcceptorEventArgs { EventName = "JammedStackerCleared" });
                _eventsPersistent.JammedStacker = dataBits[3][1];
            }
            if (_eventsPersistent.JammedBill != dataBits[3][0])
            {
                if (dataBits[3][0])
                    InvokeEvent(JammedBill, new AcceptorEventArgs { EventName = "JammedBill" });
                else
                    InvokeEvent(JammedBillCleared,
                        new AcceptorEventArgs { EventName = "JammedBillCleared" });
                _eventsPersistent.JammedBill = dataBits[3][0];
            }
            // Taken from byte 5 bit 0. Although stored with the persistent flags, it fires only on
            // the rising edge.
            if (_eventsPersistent.Accepted != dataBits[5][0])
            {
                if (dataBits[5][0])
                    InvokeEvent(Accepted, new AcceptorEventArgs { EventName = "Accepted" });
                _eventsPersistent.Accepted = dataBits[5][0];
            }
            // When the flag clears, BillErrorCleared fires. When it sets, BillError fires with the
            // code from the low nibble of byte 1 and EventName holding the description, or
            // "Unknown" for an unmatched code.
            if (_eventsPersistent.BillError != dataBits[1][4])
            {
                if (!dataBits[1][4])
                    InvokeEvent(BillErrorCleared,
                        new AcceptorEventArgs { EventName = "BillErrorCleared" });
                else
                {
                    var code = response[1] & 0x0F;
                    string name = "Unknown";
                    switch (code)
                    {
                        case 0x07:
                            name = "Bill fails validation test (no correlation)";
                            break;
                        case 0x08:
                            name = "Bill denomination disabled";
                            break;
                        case 0x0B:
                            name = "Duplicate correlation";
                            break;
                        case 0x0C:
                            name = "Bill fails magnetic tests";
                            break;
                        case 0x0D:
                            name = "Bill is unable to pass through channel. (Second bill follows or fails the length test)";
                            break;
                        case 0x0E:
                            name = "Bill was strung";
                            break;
                        case 0x0F:
                            name = "Bill cannot be ejected from unit";
                            break;
                        case 0x10:
                            name = "All bills inhibited";
                            break;
                        case 0x11:
                            name = "Bill cannot be stacked";
                            break;
                        case 0x12:
                            name = "Bill rejected from controller";
                            break;
                    }
                    InvokeEvent(BillError, new AcceptorEventArgs { EventName = name, ErrorCode = code });
                }
                    
                _eventsPersistent.BillError = dataBits[1][4];
            }
            // Cleared only after a full decode, so the forced cassette report happens exactly
            // once.
            if (_isFirstStart) _isFirstStart = false;
        }

        /// <summary>
        /// After the command echo and one more byte, entries are read six bytes at a time: id,
        /// 3-character ISO name, one byte not read here, value mantissa, and power-of-ten exponent.
        /// Example: mantissa 5 with exponent 2 gives 500. The table is replaced before parsing, so
        /// a parse failure leaves a partial table.
        /// </summary>
        private void ReadBillTable()
        {
            List<byte> parts = new List<byte> { 0xE5, 0x01 };
            var response = SendMessage(parts);
            _billTable = new BillTable();
            for (int i = 2; i + 5 <= response.Count; i += 6)
            {
                var tempNote = new NoteInternal();
                tempNote.Id = response[i];
                tempNote.IsoName = Utils.GetStringByBytes(response.GetRange(i + 1, 3));
                tempNote.Value = response[i + 5] == 0
                    ? response[i + 4]
                    : response[i + 4] * Convert.ToInt32(Math.Pow(10, response[i + 5]));
                _billTable.Add(tempNote);
            }
        }

        private void SaveSettings()
        {
            List<byte> parts = new List<byte> { 0xF3 };
            SendMessage(parts);
        }

        /// <summary>
        /// The lock serialises the survey thread and public command callers on the single port. A
        /// missing reply or one under 5 bytes raises NoResponseException. FromRawBytes throws
        /// IncorrectMessageException on a bad checksum and otherwise returns only the payload, so
        /// callers index from the echoed command at byte 0.
        /// </summary>
        private List<byte> SendMessage(IEnumerable<byte> message)
        {
            lock (_locker)
            {
                var package = new Package(message.ToList());
                Logs.BillValidator.Info("SEND: " + package);
                var responseBuf = Utils.SendData(_port, package.GetRawBytes());
                if (responseBuf == null || responseBuf.Length < 5)
                {
                    throw new NoResponseException("Response too short");
                }
                var response = new Package();
                response.FromRawBytes(responseBuf);
                //HEXDump
                string sendedByteString = package.DataToString();
                string recievedByteString = response.DataToString();
                // When the request and reply both repeat, RECV is not logged again; only the SEND
                // line is. When the pair changes, the count of suppressed repeats is logged before
                // the new RECV.
                if (recievedByteString == _lastRecievedByteString && sendedByteString == _lastSendedByteString)
                    _equalRequestsCount++;
                else
                {
                    if(_equalRequestsCount > 0) Logs.BillValidator.Info("And " + _equalRequestsCount + " same requests");
                    _equalRequestsCount = 0;
                    _lastRecievedByteString = recievedByteString;
                    _lastSendedByteString = sendedByteString;
                    Logs.BillValidator.Info("RECV: " + response);
                }
                return response.Data;
            }
        }

        private void SendPollMessage()
        {
            List<byte> parts = new List<byte> { 0XCC };
            var response = SendMessage(parts);
            ProcessAcceptorToHostPollResponse(response);
        }

        private void SetMode()
        {
            List<byte> parts = new List<byte> { 0x40, Convert.ToByte(EnableEscrow) };
            SendMessage(parts);
        }

        private void SetOrientation()
        {
            List<byte> parts = new List<byte> { 0x43, 0x00 };
            SendMessage(parts);
        }

        private void SetSecurityLevel()
        {
            List<byte> parts = new List<byte> { 0x42, HighSecurity ? (byte)0xFF : (byte)0x00, HighSecurity ? (byte)0xFF : (byte)0x00 };
            SendMessage(parts);
        }

        private void SetStackerOptions()
        {
            // The same StackerRequired flag picks between two command codes, and
            // StackerPlateNormallyClosed picks the second command.
            List<byte> parts = new List<byte> { (byte)(StackerRequired ? 0x46 : 0x45) };
            SendMessage(parts);
            List<byte> parts0 = new List<byte> { (byte)(StackerPlateNormallyClosed ? 0x49 : 0x48) };
            SendMessage(parts0);
        }

        /// <summary>
        /// Disables acceptance first. The bill table is read before EnableAllBills because the mask
        /// comes from it. SaveSettings runs last, after every option is sent.
        /// </summary>
        private void SetupAcceptor()
        {
            List<byte> disableData = new List<byte> { 0xF0 };
            SendMessage(disableData);
            ReadBillTable();
            NoteSetString = Utils.GenerateNoteSetString(_billTable);
            EnableAllBills();
            SetMode();
            SetSecurityLevel();
            SetOrientation();
            SetStackerOptions();
            SaveSettings();
        }

        /// <summary>
        /// Clears _isConnected before sending so the survey loop reconnects on its next pass;
        /// Connect reopens the closed port. The 3-second wait blocks the caller. All event flags
        /// reset except CassetteAttached, which carries over.
        /// </summary>
        private void SoftReset()
        {
            List<byte> parts = new List<byte> { 0x36 };
            _isConnected = false;
            SendMessage(parts);
            _port.Close();
            Thread.Sleep(3000);
            _eventsPersistent = new AcceptorPersistentDataEvents
            {
                CassetteAttached = _eventsPersistent.CassetteAttached
            };
            _eventsNonPersistent = new AcceptorNonPersistentDataEvents();
        }

        public void StartGettingMoney()
        {
            List<byte> parts = new List<byte> { 0xF1 };
            SendMessage(parts);
        }

        /// <summary>
        /// Raised from the poll decoder and survey loop; handlers run on the survey thread, or on
        /// the caller's thread during Connect.
        /// </summary>
        public event AcceptorEvent Accepted;

        public event AcceptorEvent BillError;

        public event AcceptorEvent BillErrorCleared;

        public event AcceptorEvent CassetteAttached;

        public event AcceptorEvent CassetteDetached;

        public event AcceptorEvent CassetteFull;

        public event AcceptorEvent CassetteFullCleared;

        public event AcceptorEvent Cheated;

        public event AcceptorEvent CommunicationTimeout;

        public event AcceptorEvent CommunicationTimeoutCleared;

        public event AcceptorEvent Connected;

        public event AcceptorEvent Disconnected;

        public event AcceptorEvent Escrowed;

        public event AcceptorEvent Failure;

        public event AcceptorEvent FailureCleared;

        public event AcceptorEvent InvalidCommand;

        public event AcceptorEvent JammedBill;

        public event AcceptorEvent JammedBillCleared;

        public event AcceptorEvent JammedStacker;

        public event AcceptorEvent JammedStackerCleared;

        public event AcceptorEvent PowerUp;

        public event AcceptorEvent Returned;

        public event AcceptorEvent Stacked;

        public event AcceptorEvent StateChanged;

        /// <summary>
        /// Fixed identifier for this driver.
        /// </summary>
        public string DeviceType => "SOLVEREX";
    }
}
