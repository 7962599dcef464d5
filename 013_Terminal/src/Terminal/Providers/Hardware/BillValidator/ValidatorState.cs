/*
 * Holds a validator's current status and its current and previous cassette status, reporting
 * changes through two callbacks from BillValidator's constructor. ChangeCassetteStatus always
 * shifts current into previous and calls back, leaving filtering to the receiver. ChangeStatus
 * calls back only when the new status differs by Equals. The properties have public setters, so
 * assigning them directly skips both callbacks.
 */
using System;

namespace Terminal.Providers.Hardware.BillValidator
{

    /// <summary>
    /// Класс описывает состояние купюроприемника
    /// </summary>
    public class ValidatorState
    {
        private readonly CasseteStatusChangedEventHandler OnCassetteStatusChanged;
        private readonly Action<ValidatorStatus> OnStatusChanged;

        internal ValidatorState(CasseteStatusChangedEventHandler casseteStatusChanged, Action<ValidatorStatus> onStatusChanged,
            CasseteStatus initialCasseteStatus)
        {
            CurrentStatus = new ValidatorStatus(ValidatorStatusErrorRank.Info, 0, "Неопределен");

            PreviousCasseteStatus = initialCasseteStatus;
            CurrentCasseteStatus = initialCasseteStatus;
            OnCassetteStatusChanged = casseteStatusChanged;
            OnStatusChanged = onStatusChanged;
        }

        public void ChangeCassetteStatus(CasseteStatus status)
        {
            PreviousCasseteStatus = CurrentCasseteStatus;
            CurrentCasseteStatus = status;
            // The callback is invoked with no null check, so the constructor must be given
            // non-null delegates.
            OnCassetteStatusChanged(CurrentCasseteStatus, PreviousCasseteStatus);
        }

        public void ChangeStatus(ValidatorStatus status)
        {
            if (!CurrentStatus.Equals(status))
            {
                CurrentStatus = status;
                OnStatusChanged(CurrentStatus);
            }
        }

        public CasseteStatus CurrentCasseteStatus { get; set; }
        public ValidatorStatus CurrentStatus { get; set; }
        public CasseteStatus PreviousCasseteStatus { get; set; }
    }
}
