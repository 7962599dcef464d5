/*
 * Drives a serial-port bill acceptor through the Acceptor library and turns its events into
 * payment callbacks, status updates and an init result. Init builds the port, subscribes the
 * handlers, starts the device and waits a fixed time for Connected. StartReceiveBills then stores
 * the caller's callbacks and starts money intake. Each note passes Escrowed, where the validating
 * callback chooses stack or return, then Accepted and Stacked. The handlers share _strBuilder as a
 * trail of event markers and credit a note only when it reads exactly "das"; they also share
 * _lastState, _connected and _casseteStatus, which Init and the getters report.
 */
namespace Terminal.Providers.Hardware.BillValidator.SOLVEREX
{
    using System;
    using System.Text;
    using System.Threading;

    using global::SOLVEREX;
    using global::SOLVEREX.Enums;
    using global::SOLVEREX.Events;

    using Terminal.Entities;
    using Terminal.Service.Loging;
    using System.IO.Ports;

    public class SOLVEREX2Ve : BillValidator
    {
        /// <summary>
        /// Built in Init over serialPort and used by every handler; it stays null when Init stops
        /// at CreatePort, which is why Dispose checks it.
        /// </summary>
        private Acceptor _acceptor;
        /// <summary>
        /// Reported by GetCassetteStatus; a successful Init sets it to InPosition, and the cassette
        /// handlers update it afterwards.
        /// </summary>
        private CasseteStatus _casseteStatus;
        /// <summary>
        /// Set by Connected and cleared by Disconnected; Init and the reconnect in Disconnected
        /// read it after fixed sleeps, and StartReceiveBills refuses while it is false.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// Stored by StartReceiveBills and cleared by StopReceiveBills; Stacked calls it to credit
        /// a stacked note.
        /// </summary>
        private BillReceivedEventHandler BillReceive;
        /// <summary>
        /// Decides in Escrowed whether a note is stacked; Returned also calls it with a zero coin
        /// and the rejection cause.
        /// </summary>
        private Func<BillAccept, string, bool> BillValidating;
        /// <summary>
        /// Trail of event markers: Escrowed resets it to "d" for an approved note, Accepted adds
        /// 'a' and Stacked adds 's', while other handlers append their own marks. Any event between
        /// escrow and stack breaks the match: escrow, power-up, accept and stack give "dpas".
        /// </summary>
        private StringBuilder _strBuilder;
        /// <summary>
        /// Disconnected tries to reconnect and restart intake only while this is true.
        /// </summary>
        private bool _switcedOnReceive;

        public SOLVEREX2Ve()
        {
            this.validatorActionType = ActionType.RefreshingStatus;
            this._casseteStatus = CasseteStatus.Undefined;
            this._connected = false;
            _strBuilder = new StringBuilder(10);
            this._switcedOnReceive = false;
        }

        public override string Port
        {
            get
            {
                // Empty before CreatePort has built a port and after Dispose sets serialPort to
                // null.
                if (serialPort == null)
                    return string.Empty;

                return serialPort.PortName;
            }
        }

        public override CasseteStatus GetCassetteStatus()
        {
            return _casseteStatus;
        }

        public override Currency GetCurr()
        {
            // Fixed to UAH, matching Escrowed, which stacks only notes whose ISO name contains
            // "UAH".
            return Currency.UAH;
        }

        public override string GetValidatorName()
        {
            return "SOLVEREX2Ve";
        }

        protected override EventType Init(bool forSearch)
        {
            // Starts from the normal state; handlers firing during the wait below can overwrite
            // it, e.g. CassetteFull sets HW_FULL_VALIDATOR, and Init returns whatever is left.
            _lastState = EventType.HW_BRK_VALIDATOR;
            Logs.BillValidator.Info("Инициализация: Модель купюроприемника {0}.", this.GetValidatorName());

            // When the port cannot be built, Init returns HW_CONNECT_TYPE and no acceptor is
            // created.
            if (!CreatePort())
            {
                return EventType.HW_CONNECT_TYPE;

            }

            this._acceptor = new Acceptor(serialPort);

            this._acceptor.Accepted += OnAcceptor_Accepted;
            this._acceptor.BillError += OnAcceptor_BillError;
            this._acceptor.BillErrorCleared += OnAcceptor_BillErrorCleared;

            this._acceptor.CassetteAttached += OnAcceptor_CassetteAttached;
            this._acceptor.CassetteDetached += OnAcceptor_CassetteDetached;
            this._acceptor.CassetteFull += OnAcceptor_CassetteFull;
            this._acceptor.CassetteFullCleared += OnAcceptor_CassetteFullCleared;

            this._acceptor.Cheated += OnAcceptor_Cheated;
            this._acceptor.CommunicationTimeout += OnAcceptor_CommunicationTimeout;
            this._acceptor.CommunicationTimeoutCleared += OnAcceptor_CommunicationTimeoutCleared;
            this._acceptor.Connected += OnAcceptor_Connected;
            this._acceptor.Disconnected += OnAcceptor_Disconnected;

            this._acceptor.Escrowed += OnAcceptor_Escrowed;
            this._acceptor.Failure += OnAcceptor_Failure;
            this._acceptor.FailureCleared += OnAcceptor_FailureCleared;

            this._acceptor.InvalidCommand += OnAcceptor_InvalidCommand;

            this._acceptor.JammedBill += OnAcceptor_JammedBill;
            this._acceptor.JammedBillCleared += OnAcceptor_JammedBillCleared;

            this._acceptor.JammedStacker += Acceptor_JammedStacker;
            this._acceptor.JammedStackerCleared += Acceptor_JammedStackerCleared;

            this._acceptor.PowerUp += OnAcceptor_PowerUp;
            this._acceptor.Returned += OnAcceptor_Returned;
            this._acceptor.Stacked += OnAcceptor_Stacked;
            this._acceptor.StateChanged += OnAcceptor_StateChanged;

            // With escrow on, each note stops in Escrowed for a decision before it is stacked or
            // returned.
            this._acceptor.EnableEscrow = true;

            this._acceptor.Init();

            // Fixed 8-second window for Connected to set _connected; Init does no other waiting,
            // so a later connection is not seen here.
            Thread.Sleep(8000);

            // Without a connection the acceptor is stopped and the port closed. A still-normal
            // state becomes HW_ERROR_TYPE so a silent device is not reported as working, while a
            // more specific state set by a handler is kept.
            if (!this._connected)
            {
                this._acceptor.EnableEscrow = false;
                this._acceptor.Interrupt();
                CloseSerialPort();

                if (_lastState == EventType.HW_BRK_VALIDATOR)
                {
                    _lastState = EventType.HW_ERROR_TYPE;
                }
            }
            else
            {
                // On success the model comes from the device and the cassette is taken as in
                // position.
                this._model = this._acceptor.DeviceType;
                this._casseteStatus = CasseteStatus.InPosition;
            }

            // Intake stays off until StartReceiveBills.
            this._switcedOnReceive = false;

            return _lastState;
        }

        public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler,
            Func<BillAccept, string, bool> aBillValidatingEventHandler,
            BillErrorsEventHandler aBillErrorsEventHandler)
        {
            if (this._connected == false)
            {
                return false;
            }

            // Intake mode lasts until StopReceiveBills or a failed reconnect.
            this.validatorActionType = ActionType.ReceivingBills;

            this.BillReceive = aBillReceiveEventHandler;
            this.BillValidating = aBillValidatingEventHandler;

            this._acceptor.StartGettingMoney();
            Logs.BillValidator.Info("Прием купюр запущен");

            this._switcedOnReceive = true;
            return true;
        }

        public override bool StopReceiveBills()
        {
            // Cleared first, so a Disconnected arriving during the stop does not restart intake.
            this._switcedOnReceive = false;
            this.validatorActionType = ActionType.RefreshingStatus;
            // Exceptions from ending intake are swallowed, so the callbacks are still cleared and
            // the call returns true.
            try
            {
                this._acceptor.EndGettingMoney();
            }
            catch (Exception)
            {

            }

            this.BillValidating = null;
            this.BillReceive = null;
            Logs.BillValidator.Info("Прием купюр остановлен");
            return true;
        }

        private void OnAcceptor_StateChanged(Object sender, AcceptorEventArgs e)
        {
            ValidatorStatus status = null;
            // Only Accepting, Idling and Returning or Rejecting produce an Info status, with codes
            // 27, 20 and 13; other states are only logged. Returned also sends code 13.
            switch (this._acceptor.State)
            {
                case EAcceptorStates.Accepting:
                    status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 27, "Статус валидатора изменился, <" + this._acceptor.State.ToString() + ">");
                    break;
                case EAcceptorStates.BillInEscrow:
                    break;
                case EAcceptorStates.Idling:
                    status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 20, "Статус валидатора изменился, <" + this._acceptor.State.ToString() + ">");
                    break;
                case EAcceptorStates.Inhibit:
                    break;
                case EAcceptorStates.Returning:
                case EAcceptorStates.Rejecting:
                    status = new ValidatorStatus(ValidatorStatusErrorRank.Info, 13, "Статус валидатора изменился, <" + this._acceptor.State.ToString() + ">");
                    break;
                case EAcceptorStates.Stacking:
                    break;
                case EAcceptorStates.Unknown:
                    break;
            }
            
            Logs.BillValidator.Info("Статус валидатора изменился <{0}>", this._acceptor.State.ToString());

            if (status != null)
                this.Status.ChangeStatus(status);
        }

        private void OnAcceptor_Stacked(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('s');
            String str = this._strBuilder.ToString();

            // Example: a 100 note approved in Escrowed leaves "d", Accepted adds "a" and this
            // handler adds "s", so "das" with a positive value credits 100. Any other trail is
            // logged and reported through SendSuspiciousOperation(2) with no credit.
            if (e.Note.Value > 0 && str == ("das"))
            {
                this.BillReceive(BillAccept.BankNote(e.Note.Value));
                Logs.BillValidator.Payment("Купюра {0} уложена", e.Note.Value.ToString());
            }
            else
            {
                Logs.BillValidator.Payment("Ход операции {0}", str);
                this.SendSuspiciousOperation(2);
            }
        }

        private void OnAcceptor_Returned(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('r');

            // Null-conditional because intake may already be stopped. It sends a zero coin with
            // the cause set by Escrowed, then clears the cause so a later return without one
            // passes null.
            this.BillValidating?.Invoke(BillAccept.Coin(0), RejectingCause);
            RejectingCause = null;

            this.Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Info, 13, "Возврат купюры"));
            Logs.BillValidator.Payment("Купюра {0} возвращена", e.Note.Value.ToString());
        }

        private void OnAcceptor_PowerUp(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('p');
            Logs.BillValidator.Info("Питание подключено");
        }

        private void OnAcceptor_InvalidCommand(Object sender, AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Не верная команда {0}", e.Exception.Message + "\n" + e.Exception.StackTrace);
            // Connected later resets _lastState to normal, so the Init result depends on which of
            // the two fires last.
            _lastState = EventType.HW_ERROR_TYPE;
        }

        private void OnAcceptor_FailureCleared(Object sender, AcceptorEventArgs e)
        {
            Logs.BillValidator.Info("Отказ устранен");
            this.SendValidatorBecameNormal();
        }

        private void OnAcceptor_Failure(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('e');

            Logs.BillValidator.Warning("Валидатор отказал");

            // Reported by Init when no later Connected resets it.
            _lastState = EventType.HW_ERROR_TYPE;

            this.Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0, "Отказ транспортного мотора <" + this._acceptor.State.ToString() + ">"));
        }
        private void OnAcceptor_Escrowed(Object sender, AcceptorEventArgs e)
        {
            try
            {
                Logs.BillValidator.Payment("Купюра {0} находится в стадии депонирование", e.Note.Value.ToString());

                // A note is stacked only when its ISO name contains "UAH" in any letter case, its
                // value is positive and the validating callback approves it.
                if (e.Note.IsoName.ToUpper().Contains("UAH") && e.Note.Value > 0 && this.BillValidating(BillAccept.BankNote(e.Note.Value), String.Empty))
                {
                    // Resetting here starts a fresh trail for the "das" check in Stacked.
                    this._strBuilder.Clear();
                    this._strBuilder.Append('d');
                    this._acceptor.EscrowStack();
                }
                else
                {
                    // Read and cleared by OnAcceptor_Returned when the device reports the return.
                    RejectingCause = "#користувальницьке налаштування чи показ важливого сповіщення";
                    this._acceptor.EscrowReturn();
                }
            }
            catch (Exception)
            {
                // Any exception in the check, for instance a missing note or no validating
                // callback, ends in returning the note.
                Logs.BillValidator.Payment("Неизвестная купюра находится в стадии депонирование");
                this._acceptor.EscrowReturn();
            }
            
        }

        private void OnAcceptor_Disconnected(Object sender, AcceptorEventArgs e)
        {
            // Append(int) appends the digit text "1"; digit markers 1 to 5 and letters share one
            // trail.
            this._strBuilder.Append(1);

            this._connected = false;

            // While intake is on, the acceptor is re-initialised and checked after 4 seconds and
            // again after 8. On reconnection intake restarts with the stored callbacks; otherwise
            // escrow is turned off and intake is marked off.
            if (this._switcedOnReceive)
            {
                this._acceptor.Init();
                Thread.Sleep(4000);

                if (!this._connected)
                {
                    Thread.Sleep(4000);

                    if (!this._connected)
                    {
                        this._acceptor.EnableEscrow = false;
                        this._switcedOnReceive = false;
                    }
                    else
                    {
                        this.validatorActionType = ActionType.ReceivingBills;

                        this._acceptor.StartGettingMoney();
                        Logs.BillValidator.Info("Прием купюр запущен");

                        this._switcedOnReceive = true;

                    }
                }
                else
                {
                    this.validatorActionType = ActionType.ReceivingBills;

                    this._acceptor.StartGettingMoney();
                    Logs.BillValidator.Info("Прием купюр запущен");

                    this._switcedOnReceive = true;
                }
            }
        }

        private void OnAcceptor_Connected(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append(2);

            this._connected = true;

            // Connected sets the result that Init returns to HW_BRK_VALIDATOR, the normal state.
            _lastState = EventType.HW_BRK_VALIDATOR;
        }

        private void OnAcceptor_CommunicationTimeout(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('t');
            Logs.BillValidator.Payment("Ошибка операци по таймауту");
        }

        private void OnAcceptor_Cheated(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append(3);
            Logs.BillValidator.Payment("Была попытка мошеничества");
        }

        private void OnAcceptor_CassetteFullCleared(Object sender, AcceptorEventArgs e)
        {
            // A cleared full cassette becomes Undefined rather than InPosition. The change is
            // logged only when the state differs, but the status is pushed every time.
            if (this._casseteStatus != CasseteStatus.Undefined)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}",
                    this._casseteStatus.ToString(), CasseteStatus.Undefined.ToString());


            this._casseteStatus = CasseteStatus.Undefined;
            this.Status.ChangeCassetteStatus(this._casseteStatus);
        }

        private void OnAcceptor_CassetteFull(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('f');
            if (this._casseteStatus != CasseteStatus.Full)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}",
                    this._casseteStatus.ToString(), CasseteStatus.Full.ToString());


            // Also sets the Init result, unless Connected fires later and resets it.
            _lastState = EventType.HW_FULL_VALIDATOR;

            this._casseteStatus = CasseteStatus.Full;
            this.Status.ChangeCassetteStatus(this._casseteStatus);

        }

        private void OnAcceptor_CassetteDetached(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append(4);

            if (this._casseteStatus != CasseteStatus.OutOfPosition)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}",
                    this._casseteStatus.ToString(), CasseteStatus.OutOfPosition.ToString());


            this._casseteStatus = CasseteStatus.OutOfPosition;
            this.Status.ChangeCassetteStatus(this._casseteStatus);
        }

        private void OnAcceptor_CassetteAttached(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append(5);

            if (this._casseteStatus != CasseteStatus.InPosition)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}",
                    this._casseteStatus.ToString(), CasseteStatus.InPosition.ToString());


            this._casseteStatus = CasseteStatus.InPosition;
            this.Status.ChangeCassetteStatus(this._casseteStatus);
        }

        private void Acceptor_JammedStackerCleared(object sender, AcceptorEventArgs e)
        {
            Logs.BillValidator.Error("Устранено замятие в кассете", e.Exception.Message);

            SendValidatorBecameNormal();

        }

        private void Acceptor_JammedStacker(object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('j');
            Logs.BillValidator.Error("Замятие в кассете {0}", e.Exception.Message);

            // Both jam handlers set the same state and Error status with code 0.
            _lastState = EventType.HW_JAMMED_VALIDATOR;

            this.Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0, "Купюра замята в приемном устройстве <" + this._acceptor.State.ToString() + ">"));
        }

        private void OnAcceptor_JammedBillCleared(object sender, AcceptorEventArgs e)
        {
            Logs.BillValidator.Info("Замятие купюры {0} устранено", e.Note.Value.ToString());

            this.SendValidatorBecameNormal();
        }

        private void OnAcceptor_JammedBill(object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('j');
            Logs.BillValidator.Warning("Купюра {0} замята", e.Note.Value.ToString());

            _lastState = EventType.HW_JAMMED_VALIDATOR;

            this.Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0, "Купюра замята в приемном устройстве <" + this._acceptor.State.ToString() + ">"));
        }

        private void OnAcceptor_CommunicationTimeoutCleared(object sender, AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Устранена ошибка по таймауту");

            this.SendValidatorBecameNormal();
        }

        private void OnAcceptor_BillErrorCleared(object sender, AcceptorEventArgs e)
        {
            // Unlike the other cleared handlers, this one only logs and does not call
            // SendValidatorBecameNormal.
            Logs.BillValidator.Error("Устранена ошибка в работе купюроприемника");
        }

        private void OnAcceptor_BillError(object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('6');
            Logs.BillValidator.Error("Ошибка {0} в работе купюроприемника", e.Exception.Message);
        }

        private void OnAcceptor_Accepted(Object sender, AcceptorEventArgs e)
        {
            this._strBuilder.Append('a');

            Logs.BillValidator.Payment("Купюра принята");
        }

        private bool CreatePort()
        {
            try
            {
                // 9600 baud, even parity, 8 data bits, one stop bit, 2-second timeouts; the port
                // is only constructed here, not opened.
                serialPort = new SerialPort(billPort, 9600, Parity.Even, 8, StopBits.One);
                serialPort.ReadTimeout = 2000;
                serialPort.WriteTimeout = 2000;

                return true;

            }
            catch (Exception e)
            {
                Logs.BillValidator.Warning("Ошибка открытия порта {0}", e);
            }

            return false;
        }

        protected override void Dispose(bool disposing)
        {
            // Ends intake on both dispose paths unless the acceptor is in its default state or
            // idling.
            if (this._acceptor != null && this._acceptor.State != default(EAcceptorStates) &&
                this._acceptor.State != EAcceptorStates.Idling)
                this._acceptor.EndGettingMoney();

            if (disposing)
            {
                // The port is closed if open, disposed and nulled, so Port then returns empty,
                // followed by a half-second pause before returning.
                if (serialPort != null)
                {
                    if (serialPort.IsOpen)
                    {
                        serialPort.Close();
                    }

                    serialPort.Dispose();
                    serialPort = null;
                    Thread.Sleep(500);
                }
            }
        }
    }
}
