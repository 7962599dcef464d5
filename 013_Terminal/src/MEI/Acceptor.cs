/*
 * Drives a serial bill acceptor from one background thread: Init starts a loop that every 200 ms
 * connects if needed, sends a poll carrying three host bytes, and decodes the reply into State and
 * events. Each message goes through SendMessage, which frames it with Package, exchanges it via
 * Utils.SendData and checks the alternating ACK bit before returning the payload. Public calls
 * such as StartGettingMoney, EscrowStack or EnableEscrow only change the host-byte fields, so they
 * take effect with the next poll. Serial or no-reply failures raise Disconnected and clear
 * _isConnected, which makes the next loop pass reconnect and re-read device info.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Threading;
using MEI.Entities;
using MEI.Enums;
using MEI.Events;
using MEI.Exceptions;
using Terminal.Service.Loging;

namespace MEI
{
    public class Acceptor
    {
        #region Constants

        /// <summary>
        /// Pause in milliseconds between loop passes. It comes on top of the 150 ms that each
        /// exchange waits in Utils.SendData, so a plain poll pass lasts at least about 350 ms.
        /// </summary>
        private const int SURVEY_TIMEOUT = 200;

        #endregion

        #region RuntimeVariables

        /// <summary>
        /// ACK bit placed in the low nibble of every outgoing control byte. CheckAcceptorResponse
        /// requires the reply to echo it and then flips it, so successful exchanges alternate
        /// false, true, false.
        /// </summary>
        private bool _ackNumber; //номер отправленного сообщения
        /// <summary>
        /// Debug-log counter of consecutive identical request/response pairs that SendMessage did
        /// not write out.
        /// </summary>
        private int _equalRequestsCount;
        /// <summary>
        /// The host bytes are mutable struct fields, changed in place by the public methods and
        /// packed by GetPollHostBytes on each poll. _hostByte0 starts all false, so no denomination
        /// is enabled until StartGettingMoney.
        /// </summary>
        private HostByte0 _hostByte0;
        private HostByte1 _hostByte1;
        private HostByte2 _hostByte2;
        /// <summary>
        /// Set only after the first poll in Connect succeeds. The survey loop clears it on serial
        /// or no-reply errors and SoftReset clears it too, and either way Poll then reconnects.
        /// </summary>
        private bool _isConnected; //подключен ли купюроприемник
        private string _lastRecievedByteString;
        private string _lastSendedByteString;
        private readonly SerialPort _port; //COM-порт, к которому подключен прибор
        /// <summary>
        /// Reset request from Init, consumed by the survey thread before its next poll.
        /// </summary>
        private bool _softReset;
        /// <summary>
        /// Current survey thread. The loop keeps running only while it is this thread, so an Init
        /// after Interrupt retires the old loop.
        /// </summary>
        private Thread _thread; //поток с обработкой прибора
        /// <summary>
        /// Written by Init and Interrupt on the caller's thread and read by the survey loop;
        /// volatile so the loop sees the change.
        /// </summary>
        private volatile bool _working; //работает
        #endregion

        #region Events

        /// <summary>
        /// Уставновлен кассета
        /// </summary>
        public event AcceptorEvent CassetteAttached;

        /// <summary>
        /// Выбита кассета
        /// </summary>
        public event AcceptorEvent CassetteDetached;

        /// <summary>
        /// Полная кассета
        /// </summary>
        public event AcceptorEvent CassetteFull;

        /// <summary>
        /// Кассета не полная
        /// </summary>
        public event AcceptorEvent CassetteFullCleared;

        /// <summary>
        /// Обнаружена попытка жульничества
        /// </summary>
        public event AcceptorEvent Cheated;

        /// <summary>
        /// Подключение произошло успешно
        /// </summary>
        public event AcceptorEvent Connected;

        /// <summary>
        /// Подключение отвалилось
        /// </summary>
        public event AcceptorEvent Disconnected;

        /// <summary>
        /// Купюра удерживается
        /// </summary>
        public event AcceptorEvent Escrowed;

        /// <summary>
        /// С устройством возникла ошибка
        /// </summary>
        public event AcceptorEvent Failure;

        /// <summary>
        /// Ошибка устранена
        /// </summary>
        public event AcceptorEvent FailureCleared;

        /// <summary>
        /// Неверная команда
        /// </summary>
        public event AcceptorEvent InvalidCommand;

        /// <summary>
        /// Сбились валики
        /// </summary>
        public event AcceptorEvent Jammed;

        /// <summary>
        /// Валики устранены
        /// </summary>
        public event AcceptorEvent JammedCleared;

        /// <summary>
        /// Устройство включено
        /// </summary>
        public event AcceptorEvent PowerUp;

        /// <summary>
        /// Уснуло устройство
        /// </summary>
        public event AcceptorEvent PowerProblem;

        /// <summary>
        /// Купюру проталкивают
        /// </summary>
        public event AcceptorEvent Push;

        /// <summary>
        /// Купюра отклонена
        /// </summary>
        public event AcceptorEvent Rejected;

        /// <summary>
        /// Купюра возвращена
        /// </summary>
        public event AcceptorEvent Returned;

        /// <summary>
        /// Купюра принята
        /// </summary>
        public event AcceptorEvent Stacked;

        /// <summary>
        /// Состояние купюроприемника изменилось
        /// </summary>
        public event AcceptorEvent StateChanged;

        #endregion

        /// <summary>
        /// Accepts the port open or closed, since Connect opens it when needed. Nothing talks to
        /// the device until Init.
        /// </summary>
        public Acceptor(SerialPort port)
        {
            _port = port;
            _working = false;
            // Default byte 1 sets only Orientation1 and Orientation2, which are bits 2 and 3, so
            // it packs to 0x0C.
            _hostByte1 = new HostByte1
            {
                SpecialIntMode = false,
                HighSecurity = false,
                Orientation1 = true,
                Orientation2 = true,
                EscrowEnable = false,
                Stack = false,
                Return = false
            };
            // Default byte 2 sets only ExtendedNoteReporting, bit 4, so it packs to 0x10.
            _hostByte2 = new HostByte2
            {
                NoPushMode = false,
                BarcodeEnabled = false,
                PowerUpB = false,
                PowerUpC = false,
                ExtendedNoteReporting = true
            };
            // Null marks that no cassette bit has been seen yet, so the first decoded status is
            // compared against nothing and can raise CassetteAttached or CassetteDetached.
            _eventsPersistent.CassetteAttached = null;
        }

        #region PublicAttributes

        /// <summary>
        /// Enables logging of start, connection, events, exception types and frames; the
        /// PowerProblem warning is logged regardless of this flag.
        /// </summary>
        public bool DebugLog { get; set; }

        /// <summary>
        /// Информация о количестве документов и другая статистика
        /// </summary>
        public AuditData AuditData;

        /// <summary>
        /// Тип устройства
        /// </summary>
        public string DeviceType { get; private set; }

        /// <summary>
        /// Прием денег включен
        /// </summary>
        public bool AcceptingEnabled { get; private set; }

        /// <summary>
        /// Включена ли опция "Включить задержку (Трэш)"
        /// </summary>
        public bool EnableEscrow
        {
            // Bit 4 of host byte 1. It is changed in place on the field and goes to the device
            // with the next poll.
            get => _hostByte1.EscrowEnable;
            set => _hostByte1.EscrowEnable = value;
        }

        /// <summary>
        /// Номера купюр, которые принимает валидатор
        /// </summary>
        public string NoteSetString { get; set; }

        /// <summary>
        /// Серийный номер устройства
        /// </summary>
        public string SerialNumber { get; private set; }

        /// <summary>
        /// Версия ПО устройства
        /// </summary>
        public string SoftwareVersion { get; private set; }

        /// <summary>
        /// Состояние устройства
        /// </summary>
        public EAcceptorStates State;

        /// <summary>
        /// Версия варианта исполнения
        /// </summary>
        public string VariantVersion { get; private set; }

        #endregion

        #region PrivateAttributes

        /// <summary>
        /// Last seen status bits, compared with each reply so that events fire on transitions
        /// rather than on every poll.
        /// </summary>
        private AcceptorNonPersistentDataEvents _eventsNonPersistent = new AcceptorNonPersistentDataEvents();
        private AcceptorPersistentDataEvents _eventsPersistent = new AcceptorPersistentDataEvents();
        /// <summary>
        /// Lets a first connection attempt that fails raise Disconnected even though the driver was
        /// never connected.
        /// </summary>
        private bool _isFirstStart = true;
        /// <summary>
        /// Starts as the base type so that the first logged exception of any derived type counts as
        /// new; after that only a change of exception type is logged.
        /// </summary>
        private Exception _lastException = new Exception();

        #endregion

        #region Methods

        /// <summary>
        /// Only clears the flag. The loop finishes its current pass and sleep before exiting, and
        /// the port is left as it is.
        /// </summary>
        public void Interrupt()
        {
            _working = false;
        }

        /// <summary>
        /// Body of the survey thread. Exceptions never leave the loop: they are logged by type and,
        /// for serial or no-reply errors, turned into one Disconnected event per loss of
        /// connection.
        /// </summary>
        private void AcceptorSurvey()
        {
            if (DebugLog)
            {
                Logs.BillValidator.Info("Driver started");
            }

            // The thread check lets Init start a replacement thread after Interrupt while the old
            // thread exits at its next check.
            while (_working && _thread == Thread.CurrentThread)
            {
                try
                {
                    // The reset runs before Poll, and SoftReset clears _isConnected, so the same
                    // pass's Poll reconnects after the 3 s wait.
                    if (_softReset)
                        SoftReset();
                    Poll();
                }
                catch (Exception exc)
                {
                    // Disconnected fires once per loss, because _isConnected is already false
                    // after the first failure and repeated failures stay silent; _isFirstStart
                    // covers a first connect that never succeeds. Other exceptions, such as
                    // IncorrectMessageException or one thrown by an event handler, are only logged
                    // and leave the connection state unchanged.
                    if ((exc is SerialPortException || exc is NoResponseException) && (_isConnected || _isFirstStart))
                    {
                        var eventArgs = new AcceptorEventArgs
                        {
                            EventName = "Disconnected",
                            Exception = exc,
                            IsError = true
                        };
                        InvokeEvent(Disconnected, eventArgs);
                        _isConnected = false;
                        if (_isFirstStart)
                            _isFirstStart = false;
                    }
                    if (DebugLog && exc.GetType() != _lastException.GetType())
                    {
                        Logs.BillValidator.Warning(exc.ToString());
                        _lastException = exc;
                    }
                }
                Thread.Sleep(SURVEY_TIMEOUT);
            }
        }

        /// <summary>
        /// The payload starts with a control byte whose low nibble carries the ACK bit. On a
        /// mismatch this throws without flipping _ackNumber, so the next message reuses the same
        /// bit. Example: sent with false and answered with low nibble 0, _ackNumber becomes true
        /// and the bytes after the control byte are returned. An empty payload makes response[0]
        /// throw ArgumentOutOfRangeException.
        /// </summary>
        private List<byte> CheckAcceptorResponse(List<byte> response)
        {
            var msgByte = response[0];
            var msgType = Utils.GetMsgTypeByByte(msgByte);
            var ackNum = Utils.GetAckNumByte(msgByte);
            if (ackNum != _ackNumber)
            {
                throw new IncorrectMessageException("Wrong ACK Number");
            }
            _ackNumber = !ackNum;
            return response.GetRange(1, response.Count - 1);
        }

        /// <summary>
        /// Opens the port if needed, then proves the link with one poll before marking it
        /// connected, so a silent device leaves _isConnected false and the exception reaches the
        /// survey loop. Device info is read after that, and Connected fires even if reading the
        /// info failed.
        /// </summary>
        private void Connect()
        {
            try
            {
                if (!_port.IsOpen)
                    _port.Open();
            }
            catch (Exception e)
            {
                // Wrapping the error as SerialPortException makes the survey loop treat a failed
                // open as a disconnect.
                throw new SerialPortException("Error opening port", e);
            }
            // Runs while _isConnected is still false, so this first reply can raise PowerUp but
            // cannot raise PowerProblem.
            SendPollMessage();
            _isConnected = true;
            GetAcceptorInfo();
            var eventArgs = new AcceptorEventArgs
            {
                EventName = "Connected"
            };
            InvokeEvent(Connected, eventArgs);
            if (DebugLog)
                Logs.BillValidator.Info("Connected");
        }

        /// <summary>
        /// Clears the seven denomination bits of host byte 0, which the device receives with the
        /// next poll; AcceptingEnabled changes at once.
        /// </summary>
        public void StopGettingMoney()
        {
            _hostByte0.Denomination1 = false;
            _hostByte0.Denomination2 = false;
            _hostByte0.Denomination3 = false;
            _hostByte0.Denomination4 = false;
            _hostByte0.Denomination5 = false;
            _hostByte0.Denomination6 = false;
            _hostByte0.Denomination7 = false;
            AcceptingEnabled = false;
        }

        /// <summary>
        /// One-shot request: the Return flag resets when host byte 1 is next packed, so it goes out
        /// in a single message.
        /// </summary>
        public void EscrowReturn()
        {
            _hostByte1.Return = true;
        }

        /// <summary>
        /// One-shot like EscrowReturn: the Stack flag is cleared by the next packing of host byte
        /// 1.
        /// </summary>
        public void EscrowStack()
        {
            _hostByte1.Stack = true;
        }

        /// <summary>
        /// The calls run in sequence under one catch, so the first failure silently skips every
        /// later step and leaves their properties at their earlier values; Connect carries on
        /// either way.
        /// </summary>
        private void GetAcceptorInfo()
        {
            try
            {
                GetDeviceType();
                GetSerialNumber();
                GetSoftwareVersion();
                GetVariantVersion();
                GetAuditData();
                GetValueTable();
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// Both replies hold numbers as one nibble per byte, and the fixed offsets pick four-nibble
        /// fields. For example, bytes 00 01 02 03 read as 0x0123 = 291. A shorter reply throws from
        /// GetRange, which ends GetAcceptorInfo.
        /// </summary>
        private void GetAuditData()
        {
            var requestAuditData = new List<byte> {0x00, 0x00, 0x0B};
            var auditData = SendMessage(requestAuditData, EMsgTypes.System, _ackNumber);
            AuditData.DocumentsStacked = Utils.GetIntByByteNibbles(auditData.GetRange(4, 4));
            var requestAuditInformation = new List<byte> {0x00, 0x00, 0x0C};
            var operatingHours = SendMessage(requestAuditInformation, EMsgTypes.System, _ackNumber);
            AuditData.TotalOperatingHours = Utils.GetIntByByteNibbles(operatingHours.GetRange(36, 4));
            AuditData.TotalPowerUps = Utils.GetIntByByteNibbles(operatingHours.GetRange(56, 4));
            AuditData.TotalCassettesFull = Utils.GetIntByByteNibbles(operatingHours.GetRange(64, 4));
            AuditData.TotalCassettesRemoved = Utils.GetIntByByteNibbles(operatingHours.GetRange(68, 4));
        }

        private void GetDeviceType()
        {
            var requestDeviceType = new List<byte> {0x00, 0x00, 0x04};
            var deviceTypeMei = SendMessage(requestDeviceType, EMsgTypes.System, _ackNumber);
            DeviceType = Utils.GetStringByBytes(deviceTypeMei);
        }

        /// <summary>
        /// Packs the host bytes in order 0, 1, 2. Packing consumes the one-shot Stack and Return
        /// flags of host byte 1, because ToByte runs on the field itself.
        /// </summary>
        private IEnumerable<byte> GetPollHostBytes()
        {
            return new List<byte> {_hostByte0.ToByte(), _hostByte1.ToByte(), _hostByte2.ToByte()};
        }

        private void GetSerialNumber()
        {
            var requestSerialNumber = new List<byte> {0x00, 0x00, 0x05};
            var serialMei = SendMessage(requestSerialNumber, EMsgTypes.System, _ackNumber);
            SerialNumber = Utils.GetStringByBytes(serialMei);
        }

        private void GetSoftwareVersion()
        {
            var requestSoftwareVersion = new List<byte> {0x00, 0x00, 0x07};
            var softwareMei = SendMessage(requestSoftwareVersion, EMsgTypes.System, _ackNumber);
            SoftwareVersion = Utils.GetStringByBytes(softwareMei);
        }

        private void GetVariantVersion()
        {
            var requestVariantVersion = new List<byte> {0x00, 0x00, 0x09};
            var variantMei = SendMessage(requestVariantVersion, EMsgTypes.System, _ackNumber);
            VariantVersion = Utils.GetStringByBytes(variantMei);
        }

        /// <summary>
        /// Queries note entries by index 1 through 49 with the extended message [0x02, host byte 0,
        /// host byte 1, host byte 2, index]. The host bytes are packed once before the loop, so a
        /// pending Stack or Return goes out only with the first query.
        /// </summary>
        private void GetValueTable()
        {
            var message = new List<byte> {0x02};
            message.AddRange(GetPollHostBytes());
            message.Add(0x00);
            var noteSet = "";
            // The walk stops early when byte 7 of a reply is zero.
            for (byte deviceValueId = 0x01; deviceValueId < 50; deviceValueId++)
            {
                message[message.Count - 1] = deviceValueId;
                var deviceValueBytes = SendMessage(message, EMsgTypes.Extended, _ackNumber);
                // Bytes 1 to 6 of each reply are status and go through the normal decoder, so
                // events can fire during the table walk. Those events carry no note, since the
                // decoder gets only six bytes.
                ProcessAcceptorToHost(deviceValueBytes.GetRange(1, 6));
                if (deviceValueBytes[7] == 0x00)
                {
                    break;
                }
                var note = Utils.GetNoteByBytes(deviceValueBytes);
                // Example: value 100, name RUB and attributes A give "100RUB A, "; the final
                // string keeps its trailing comma and space.
                noteSet += note.Value + note.IsoName + " " + note.Attributes + ", ";
            }
            NoteSetString = noteSet;
        }

        /// <summary>
        /// The first call starts the background survey thread. A call while it is running only
        /// requests a soft reset, which the thread performs before its next poll.
        /// </summary>
        public void Init()
        {
            if (!_working)
            {
                _working = true;
                _thread = new Thread(AcceptorSurvey)
                {
                    Priority = ThreadPriority.BelowNormal,
                    Name = Thread.CurrentThread.Name + "/t_193",
                    IsBackground = true
                };
                _thread.Start();
            }
            else
            {
                if (DebugLog)
                    Logs.BillValidator.Info("ReInit");
                _softReset = true;
            }
        }

        /// <summary>
        /// Handlers run synchronously on the survey thread. An exception from a handler aborts the
        /// rest of the current reply's decoding and reaches the survey loop's catch.
        /// </summary>
        private void InvokeEvent(AcceptorEvent eAcceptorEvent, AcceptorEventArgs e)
        {
            eAcceptorEvent?.Invoke(this, e);
            if (DebugLog)
                Logs.BillValidator.Info("Event " + e.EventName);
        }

        /// <summary>
        /// Запрашивает с устройства ответ
        /// </summary>
        private void Poll()
        {
            // After a disconnect this reopens the port and re-reads device info. Connect already
            // sends one poll itself, so a reconnecting pass polls twice.
            if (!_isConnected)
                Connect();
            SendPollMessage();
        }

        /// <summary>
        /// Decodes six status bytes, reading bit j of byte i least significant first. A 25-byte
        /// reply starting with 0x02 is an extended reply: its status is bytes 1 to 6 and the note
        /// is parsed from it. Any other reply uses its first six bytes as status and leaves the
        /// note at its default. Fewer than six bytes throw ArgumentOutOfRangeException.
        /// </summary>
        private void ProcessAcceptorToHost(List<byte> response)
        {
            var data = response;
            var note = new Note();
            if ((response.Count == 25) && (response[0] == 0x02))
            {
                data = response.GetRange(1, 6);
                note = Utils.GetNoteByBytes(response);
            }
            var bitArrays = new BitArray[6];
            for (var i = 0; i < 6; i++)
            {
                bitArrays[i] = new BitArray(new[] {data[i]});
            }
            var oldState = State;
            // When several bits are set the later checks win, and with none set State keeps its
            // old value. Example: byte 0 = 0x09 sets bits 0 and 3, giving Stacking.
            State = bitArrays[0][0] ? EAcceptorStates.Idling : State;
            State = bitArrays[0][1] ? EAcceptorStates.Accepting : State;
            State = bitArrays[0][3] ? EAcceptorStates.Stacking : State;
            State = bitArrays[0][5] ? EAcceptorStates.Returning : State;
            if (oldState != State)
            {
                var eventArgs = new AcceptorEventArgs
                {
                    EventName = "StateChanged"
                };
                InvokeEvent(StateChanged, eventArgs);
            }
            // Stacked, Returned, Cheated, Rejected, PowerUp and InvalidCommand are edge-triggered
            // and fire only on a false-to-true change. The stored bit follows both directions, so
            // the next time the bit is set the event fires again.
            if (_eventsNonPersistent.Stacked != bitArrays[0][4])
            {
                if (bitArrays[0][4])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Stacked",
                        Note = note
                    };
                    InvokeEvent(Stacked, eventArgs);
                }
                _eventsNonPersistent.Stacked = bitArrays[0][4];
            }
            if (_eventsNonPersistent.Returned != bitArrays[0][6])
            {
                if (bitArrays[0][6])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Returned"
                    };
                    InvokeEvent(Returned, eventArgs);
                }
                _eventsNonPersistent.Returned = bitArrays[0][6];
            }
            if (_eventsNonPersistent.Cheated != bitArrays[1][0])
            {
                if (bitArrays[1][0])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Cheated"
                    };
                    InvokeEvent(Cheated, eventArgs);
                }
                _eventsNonPersistent.Cheated = bitArrays[1][0];
            }
            if (_eventsNonPersistent.Rejected != bitArrays[1][1])
            {
                if (bitArrays[1][1])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Rejected"
                    };
                    InvokeEvent(Rejected, eventArgs);
                }
                _eventsNonPersistent.Rejected = bitArrays[1][1];
            }
            // If the power-up bit stays set while connected, every poll raises PowerProblem and
            // writes a warning, independent of DebugLog.
            if (_eventsNonPersistent.PowerUp != bitArrays[2][0])
            {
                if (bitArrays[2][0])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "PowerUp"
                    };
                    InvokeEvent(PowerUp, eventArgs);
                }
                _eventsNonPersistent.PowerUp = bitArrays[2][0];
            }
            else if (_isConnected && bitArrays[2][0])
            {
                var eventArgs = new AcceptorEventArgs
                {
                    EventName = "PowerProblem"
                };
                Logs.BillValidator.Warning("PowerProblem");
                InvokeEvent(PowerProblem, eventArgs);
            }
            if (_eventsNonPersistent.InvalidCommand != bitArrays[2][1])
            {
                if (bitArrays[2][1])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "InvalidCommand"
                    };
                    InvokeEvent(InvalidCommand, eventArgs);
                }
                _eventsNonPersistent.InvalidCommand = bitArrays[2][1];
            }
            // Escrowed, like Stacked, carries a note only when the reply was an extended one.
            if (_eventsPersistent.Escrowed != bitArrays[0][2])
            {
                if (bitArrays[0][2])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Escrowed",
                        Note = note
                    };
                    InvokeEvent(Escrowed, eventArgs);
                }
                _eventsPersistent.Escrowed = bitArrays[0][2];
            }
            // These level events report both transitions, pairing each set with a matching Cleared
            // event.
            if (_eventsPersistent.CassetteFull != bitArrays[1][3])
            {
                if (bitArrays[1][3])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "CassetteFull"
                    };
                    InvokeEvent(CassetteFull, eventArgs);
                }
                else
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "CassetteFullCleared"
                    };
                    InvokeEvent(CassetteFullCleared, eventArgs);
                }
                _eventsPersistent.CassetteFull = bitArrays[1][3];
            }
            if (_eventsPersistent.Jammed != bitArrays[1][2])
            {
                if (bitArrays[1][2])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Jammed"
                    };
                    InvokeEvent(Jammed, eventArgs);
                }
                else
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "JammedCleared"
                    };
                    InvokeEvent(JammedCleared, eventArgs);
                }
                _eventsPersistent.Jammed = bitArrays[1][2];
            }
            if (_eventsPersistent.Failure != bitArrays[2][2])
            {
                if (bitArrays[2][2])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "Failure"
                    };
                    InvokeEvent(Failure, eventArgs);
                }
                else
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "FailureCleared"
                    };
                    InvokeEvent(FailureCleared, eventArgs);
                }
                _eventsPersistent.Failure = bitArrays[2][2];
            }
            // Push fires on any change, set or clear, and its args do not say which.
            if (_eventsPersistent.Push != bitArrays[3][0])
            {
                var eventArgs = new AcceptorEventArgs
                {
                    EventName = "Push"
                };
                InvokeEvent(Push, eventArgs);
                _eventsPersistent.Push = bitArrays[3][0];
            }
            // A null stored value forces a check on the first decoded status. A set bit without
            // the full bit raises CassetteAttached, and a clear bit while the power-up bit is
            // clear raises CassetteDetached. Any other combination raises nothing but is still
            // stored, so that change is not reported later.
            if (!_eventsPersistent.CassetteAttached.HasValue ||
                _eventsPersistent.CassetteAttached.Value != bitArrays[1][4])
            {
                if (bitArrays[1][4] && !bitArrays[1][3])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "CassetteAttached"
                    };
                    InvokeEvent(CassetteAttached, eventArgs);
                }
                else if (!bitArrays[1][4] && !bitArrays[2][0])
                {
                    var eventArgs = new AcceptorEventArgs
                    {
                        EventName = "CassetteDetached"
                    };
                    InvokeEvent(CassetteDetached, eventArgs);
                }
                _eventsPersistent.CassetteAttached = bitArrays[1][4];
            }
        }

        /// <summary>
        /// Builds the control byte, with the message type in the high nibble and the ACK bit in the
        /// low one, frames it through Package and exchanges it. A null reply or one under 5 bytes
        /// throws NoResponseException. FromRawBytes then checks the frame and strips its envelope
        /// before CheckAcceptorResponse validates the ACK.
        /// </summary>
        private List<byte> SendMessage(IEnumerable<byte> message, EMsgTypes type, bool ackNum)
        {
            var cmd = new List<byte> {Utils.GetMsgByte(type, ackNum)};
            cmd.AddRange(message);
            var package = new Package(cmd);
            var response = Utils.SendData(_port, package.GetRawBytes());
            if (response == null || response.Length < 5)
            {
                throw new NoResponseException("Response too short");
            }
            var responsePackage = new Package();
            responsePackage.FromRawBytes(response);
            if (DebugLog)
            {
                var strRequest = package.DataToString();
                var strResponse = responsePackage.DataToString();
                // Debug logging collapses repeats: identical request and response strings only
                // increase _equalRequestsCount, and the count is logged when a different pair
                // arrives. Ten identical polls log one pair, then "And 9 same requests" appears.
                if ((strResponse == _lastRecievedByteString) && (strRequest == _lastSendedByteString))
                    _equalRequestsCount++;
                else
                {
                    if (_equalRequestsCount > 0)
                        Logs.BillValidator.Info("And " + _equalRequestsCount + " same requests");
                    _equalRequestsCount = 0;
                    _lastRecievedByteString = strResponse;
                    _lastSendedByteString = strRequest;
                    Logs.BillValidator.Debug("SEND: " + package);
                    Logs.BillValidator.Debug("RESP: " + responsePackage);
                }
            }
            return CheckAcceptorResponse(responsePackage.Data);
        }

        /// <summary>
        /// A poll is the control byte plus the three host bytes, and its reply goes straight to the
        /// status decoder.
        /// </summary>
        private void SendPollMessage()
        {
            ProcessAcceptorToHost(SendMessage(GetPollHostBytes(), EMsgTypes.HostToAcceptor, _ackNumber));
        }

        /// <summary>
        /// The flags are cleared before sending, so a failed reset is not repeated and the next
        /// Poll reconnects. The port is closed and the thread waits 3 s, after which Connect
        /// reopens it.
        /// </summary>
        private void SoftReset()
        {
            var resetMessage = new List<byte> {0x7F, 0x7F, 0x7F};
            _isConnected = false;
            _softReset = false;
            SendMessage(resetMessage, EMsgTypes.System, _ackNumber);
            _port.Close();
            Thread.Sleep(3000);
        }

        /// <summary>
        /// Sets all seven denomination bits, so host byte 0 packs to 0x7F on the next poll.
        /// </summary>
        public void StartGettingMoney()
        {
            _hostByte0.Denomination1 = true;
            _hostByte0.Denomination2 = true;
            _hostByte0.Denomination3 = true;
            _hostByte0.Denomination4 = true;
            _hostByte0.Denomination5 = true;
            _hostByte0.Denomination6 = true;
            _hostByte0.Denomination7 = true;
            AcceptingEnabled = true;
        }

        #endregion
    }
}
