/*
 * Adapts the MEI acceptor library to the terminal's BillValidator base class. Init builds a serial
 * port, hands it to a global::MEI.Acceptor and subscribes handlers to its events. It then polls
 * until the Connected handler sets _connected. From then on the handlers keep the shared fields
 * current (cassette status, _lastState, the _accepting flag and the last escrowed note) and push
 * changes to Status. StartReceiveBills stores the receive and validate callbacks that Escrowed and
 * Stacked use. StopReceiveBills clears them after giving a note in progress time to finish.
 */
using System;
using System.Diagnostics;
using System.IO.Ports;
using System.Threading;
using Terminal.Entities;
using Terminal.ManagerApplication;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.BillValidator.MEI
{
    public class MEI : BillValidator
    {
        /// <summary>
        /// Created anew on each Init; the handlers are attached to this instance, and Dispose
        /// interrupts it.
        /// </summary>
        private global::MEI.Acceptor _acceptor;
        private CasseteStatus _casseteStatus;
        /// <summary>
        /// Set only by Connected and cleared by Disconnected. Init waits for it, and
        /// StartReceiveBills refuses to start without it.
        /// </summary>
        private bool _connected;
        /// <summary>
        /// True while a note is in the Accepting state, and StopReceiveBills waits on it. Stacked,
        /// Returned, Rejected, PowerUp, Connected and the Idling state clear it.
        /// </summary>
        private bool _accepting;
        private BillReceivedEventHandler BillReceive;
        private Func<BillAccept, string, bool> BillValidating;
        /// <summary>
        /// Saved when a note is approved in escrow; Stacked uses it when the stacked event reports
        /// value 0.
        /// </summary>
        private global::MEI.Entities.Note _lastNote;
        /// <summary>
        /// Set on each cassette attach; PowerHasProblem stays silent for 30 seconds after it.
        /// </summary>
        private DateTime _caseteAttachedTime;

        public MEI()
        {
            validatorActionType = ActionType.RefreshingStatus;
            _casseteStatus = CasseteStatus.Undefined;
            _connected = false;
        }

        public override CasseteStatus GetCassetteStatus()
        {
            return _casseteStatus;
        }

        public override Currency GetCurr()
        {
            // The currency is fixed, and Escrowed accepts only notes whose ISO name contains UAH.
            return Currency.UAH;
        }

        public override string GetValidatorName()
        {
            return "MEI";
        }

        /// <summary>
        /// Blocks the caller for an 8 s fixed wait plus up to 110 polls of 200 ms, 30 s in total,
        /// before deciding the device is not connected.
        /// </summary>
        protected override EventType Init(bool forSearch)
        {
            _lastState = EventType.Initializing;
            Logs.BillValidator.Info("Инициализация: Модель купюроприемника {0}.", GetValidatorName());
            if (!CreatePort())
                return EventType.Failure;
            _casseteStatus = CasseteStatus.Undefined;
            _connected = false;
            // State is reset before the new acceptor is created, so handlers firing during
            // start-up see Undefined and not a stale value.
            _acceptor = new global::MEI.Acceptor(serialPort);
            
            _acceptor.CassetteAttached += CassetteAttached;
            _acceptor.CassetteDetached += CassetteDetached;
            _acceptor.CassetteFull += CassetteFull;
            _acceptor.CassetteFullCleared += CassetteFullCleared;
            _acceptor.Cheated += Cheated;
            _acceptor.Connected += Connected;
            _acceptor.Disconnected += Disconnected;
            _acceptor.Escrowed += Escrowed;
            _acceptor.Failure += Failure;
            _acceptor.FailureCleared += FailureCleared;
            _acceptor.InvalidCommand += InvalidCommand;
            _acceptor.Jammed += Jammed;
            _acceptor.JammedCleared += JammedCleared;
            _acceptor.PowerUp += PowerUp;
            _acceptor.Push += Push;
            _acceptor.Rejected += Rejected;
            _acceptor.Returned += Returned;
            _acceptor.Stacked += Stacked;
            _acceptor.StateChanged += StateChanged;
            // With escrow enabled, each note stops in escrow and Escrowed decides whether to stack
            // or return it.
            _acceptor.EnableEscrow = true;
            _acceptor.DebugLog = true;
            _acceptor.Init();
            Thread.Sleep(8000);
            var connected = false;
            // The byte counter runs 0..109, and 110 × 200 ms = 22 s, which adds to the 8 s sleep
            // above.
            for (byte i = 0; i < 110; i++) //waiting for connect 30 sec
            {
                if (_connected)
                {
                    connected = true;
                    break;
                }
                Thread.Sleep(200);
            }
            // On timeout the acceptor and port are shut down. An error state a handler already
            // recorded during the wait, such as Jammed, is kept instead of NotConnected.
            if (!connected)
            {
                _acceptor.Interrupt();
                CloseSerialPort();
                _acceptor.EnableEscrow = false;
                
                if (_lastState == EventType.Initializing)
                    _lastState = EventType.NotConnected;
            }
            else
            {
                // The model string is built from the device details the library reports once
                // connected, and the cassette is taken to be in place.
                _model = _acceptor.DeviceType + " " + _acceptor.SoftwareVersion + " " + _acceptor.VariantVersion + " " +
                         _acceptor.SerialNumber;
                _casseteStatus = CasseteStatus.InPosition;
            }
            
            // After a successful connect this is normally Initializing, set by Connected, unless a
            // later event overwrote it.
            return _lastState;
        }

        /// <summary>
        /// Only Accepting, Idling and Returning produce a status, with Info codes 27, 20 and 13;
        /// other states are only logged.
        /// </summary>
        private void StateChanged(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            ValidatorStatus result = null;
            switch (_acceptor.State)
            {
                case global::MEI.Enums.EAcceptorStates.Accepting:
                    result = new ValidatorStatus(ValidatorStatusErrorRank.Info, 27,
                        "Статус валидатора изменился, <" + _acceptor.State + ">");
                    _accepting = true;
                    break;
                case global::MEI.Enums.EAcceptorStates.Idling:
                    result = new ValidatorStatus(ValidatorStatusErrorRank.Info, 20,
                        "Статус валидатора изменился, <" + _acceptor.State + ">");
                    _accepting = false;
                    break;
                case global::MEI.Enums.EAcceptorStates.Returning:
                    result = new ValidatorStatus(ValidatorStatusErrorRank.Info, 13,
                        "Статус валидатора изменился, <" + _acceptor.State + ">");
                    break;
            }
            Logs.BillValidator.Info("Статус валидатора изменился <{0}>", _acceptor.State);
            if (result != null)
                Status.ChangeStatus(result);
        }

        private void Stacked(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            // A stacked event carrying value 0 is replaced by the note remembered at escrow, so
            // the credited amount comes from the escrow decision.
            if (e.Note.Value == 0)
                e.Note = _lastNote;
            BillReceive?.Invoke(BillAccept.BankNote(e.Note.Value));
            Logs.BillValidator.Payment("Купюра {0} уложена", e.Note.Value);
            _lastNote.Value = 0;
            _accepting = false;
        }

        private void Returned(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            // Reports the return to the validating callback as a zero coin with the reason set by
            // Escrowed. The reason is then cleared so the next return does not reuse it.
            BillValidating?.Invoke(BillAccept.Coin(0), RejectingCause);
            RejectingCause = null;
            Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Info, 13, "Возврат купюры"));
            Logs.BillValidator.Payment("Купюра {0} возвращена", e.Note.Value);
            _lastNote.Value = 0;
            _accepting = false;
        }
        
        private void Rejected(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Payment("Купюра {0} отклонена", e.Note.Value);
            _lastNote.Value = 0;
            _accepting = false;
        }

        private void Push(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Info("Pushed");
        }

        private void PowerUp(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Info("Питание подключено");
            _lastNote.Value = 0;
            _accepting = false;
        }

        private void JammedCleared(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            SendValidatorBecameNormal();
            Logs.BillValidator.Info("Замятие купюры {0} устранено", e.Note.Value);
        }

        private void Jammed(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Купюра {0} замята", e.Note.Value);
            Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0,
                "Купюра замята в приемном устройстве <" + _acceptor.State + ">"));
            _lastState = EventType.Jammed;
            _lastNote.Value = 0;
        }

        private void InvalidCommand(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Не верная команда {0}", e.Exception.Message + "\n" + e.Exception.StackTrace);
            _lastState = EventType.NotConnected;
        }

        private void FailureCleared(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Info("Отказ устранен");
           SendValidatorBecameNormal();
        }

        private void Failure(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Валидатор отказал");
            _lastState = EventType.MalFunction;
            Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0,
                "Отказ транспортного мотора <" + _acceptor.State + ">"));
            _lastNote.Value = 0;
        }
        
        /// <summary>
        /// Attached in Connected. It unsubscribes after raising the Error status, so it reports at
        /// most once per subscription. When the report is suppressed within 30 s of a cassette
        /// attach, it stays attached.
        /// </summary>
        private void PowerHasProblem(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Warning("Валидатор имеет проблемы с питанием");
            if ((DateTime.Now - _caseteAttachedTime).TotalSeconds < 30)
                return;
            
            Status.ChangeStatus(new ValidatorStatus(ValidatorStatusErrorRank.Error, 0,
                "Проблемы с питанием <" + _acceptor.State + ">"));
            _acceptor.PowerProblem -= PowerHasProblem;
        }

        private void Escrowed(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            try
            {
                Logs.BillValidator.Payment("Купюра {0} находится в стадии депонирование", e.Note.Value);
                // A note is stacked only if its ISO name contains UAH and the validating callback
                // approves it. Any other note, and any exception here, makes the acceptor return
                // it.
                if (e.Note.IsoName.Contains("UAH") && BillValidating(BillAccept.BankNote(e.Note.Value), string.Empty))
                {
                    // Saved before stacking so that Stacked can fall back to it.
                    _lastNote = e.Note;
                    _acceptor.EscrowStack();
                }
                else
                {
                    // Returned reads this reason and clears it when the acceptor confirms the
                    // return.
                    RejectingCause = "#користувальницьке налаштування чи показ важливого сповіщення";
                    _acceptor.EscrowReturn();
                }
            }
            catch (Exception)
            {
                Logs.BillValidator.Payment("Неизвестная купюра находится в стадии депонирование");
                _acceptor.EscrowReturn();
            }
        }

        private void Disconnected(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            _lastState = EventType.NotConnected;
            _connected = false;
        }

        private void Connected(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            // While the cassette is reported full, a connect is ignored, so _connected stays false
            // and both Init and StartReceiveBills treat the device as unavailable.
            if (_casseteStatus == CasseteStatus.Full)
                return;
            _connected = true;
            _accepting = false;
            // A subscription is added on every connect.
            _acceptor.PowerProblem += PowerHasProblem;
            _lastState = EventType.Initializing;
        }

        private void Cheated(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            Logs.BillValidator.Payment("Была попытка мошеничества");
        }

        private void CassetteFullCleared(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            // Moves a Full cassette back to InPosition, which CassetteAttached does not do.
            if (_casseteStatus != CasseteStatus.Undefined)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}", _casseteStatus,
                    CasseteStatus.InPosition);
            _casseteStatus = CasseteStatus.InPosition;
        }

        private void CassetteFull(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            if (_casseteStatus != CasseteStatus.Full)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}", _casseteStatus,
                    CasseteStatus.Full);
            _casseteStatus = CasseteStatus.Full;
            // Besides the cassette status, a full cassette sets the CoinNearlyFull state.
            _lastState = EventType.CoinNearlyFull;
            Status.ChangeCassetteStatus(_casseteStatus);
        }

        private void CassetteDetached(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            if (_casseteStatus != CasseteStatus.OutOfPosition)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}", _casseteStatus,
                    CasseteStatus.OutOfPosition);
            _casseteStatus = CasseteStatus.OutOfPosition;
            Status.ChangeCassetteStatus(_casseteStatus);
        }

        private void CassetteAttached(object sender, global::MEI.Events.AcceptorEventArgs e)
        {
            // The log line comes before the Full check, so a change can be logged even when the
            // status stays Full.
            if (_casseteStatus != CasseteStatus.InPosition)
                Logs.BillValidator.Payment("Изменился статус кассеты купюроприемника с {0} на {1}", _casseteStatus,
                    CasseteStatus.InPosition);
            // A full cassette keeps its Full status on attach, and the attach time is not updated
            // in that case.
            if (_casseteStatus == CasseteStatus.Full)
                return;
            _casseteStatus = CasseteStatus.InPosition;
            Status.ChangeCassetteStatus(_casseteStatus);
            _caseteAttachedTime = DateTime.Now;
        }

        public override string Port
        {
            // Returns an empty string when no port exists, for example after Dispose.
            get { return serialPort == null ? string.Empty : serialPort.PortName; }
        }

        public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler,
            Func<BillAccept, string, bool> aBillValidatingEventHandler,
            BillErrorsEventHandler aBillErrorsEventHandler)
        {
            // Fails fast when the device has not connected; no callbacks are stored in that case.
            if (!_connected)
                return false;
            validatorActionType = ActionType.ReceivingBills;
            BillReceive = aBillReceiveEventHandler;
            BillValidating = aBillValidatingEventHandler;
            _acceptor.StartGettingMoney();
            Logs.BillValidator.Info("Прием купюр запущен");
            return true;
        }
        
        public override bool StopReceiveBills()
        {
            // Gives a note already being accepted up to 3500 ms, polled every 100 ms, to be
            // stacked or returned. After that the flag is cleared regardless.
            if (_accepting)
            {
                Stopwatch acceptStopWatch = new Stopwatch();
                acceptStopWatch.Start();
                while (_accepting && acceptStopWatch.ElapsedMilliseconds < 3500)
                    Thread.Sleep(100);
                _accepting = false;
                acceptStopWatch.Stop();
            }

            validatorActionType = ActionType.RefreshingStatus;
            _acceptor.StopGettingMoney();
            BillValidating = null;
            BillReceive = null;
            Logs.BillValidator.Info("Прием купюр остановлен");
            // Always returns true, even when the wait above ran out.
            return true;
        }

        /// <summary>
        ///     Создает порт.
        /// </summary>
        /// <returns> успешность выполнения</returns>
        private bool CreatePort()
        {
            try
            {
                // Only constructs the port object with 9600 baud, even parity, 7 data bits and one
                // stop bit. The port is not opened here, so the try covers constructor failures
                // only.
                serialPort = new SerialPort(billPort, 9600, Parity.Even, 7, StopBits.One);
                return true;
            }
            catch (Exception e)
            {
                Logs.BillValidator.Warning("Ошибка открытия порта {0}", e);
            }
            return false;
        }

        /// <summary>
        ///     Закрывает порт.
        /// </summary>
        protected override void Dispose(bool disposing)
        {
            // The acceptor is interrupted on every Dispose call, while the port is closed and
            // released only when disposing is true.
            if (_acceptor != null)
                _acceptor.Interrupt();
            if (disposing && serialPort != null)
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
