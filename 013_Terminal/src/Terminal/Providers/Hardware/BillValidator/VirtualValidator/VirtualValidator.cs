/*
 * Emulates a bill validator without hardware. It reports a fixed cassette state, currency, name
 * and port, and Init returns HW_BRK_VALIDATOR at once. InsertBill drives the callbacks stored by
 * StartReceiveBills: validation first, then stacking.
 */
namespace Terminal.Providers.Hardware.BillValidator.VirtualValidator
{
    using System;
    using Terminal.Entities;

    public class VirtualValidator : BillValidator
    {
        public override CasseteStatus GetCassetteStatus()
        {
            return CasseteStatus.InPosition;
        }

        public override Currency GetCurr()
        {
            return Currency.UAH;
        }

        public override string GetValidatorName()
        {
            return "EBV-23";
        }

        protected override EventType Init(bool forSearch)
        {
            return EventType.HW_BRK_VALIDATOR;
        }

        public override string Port
        {
            get
            {
                return "/dev/ttyS0";
            }
        }

        private BillReceivedEventHandler _billStacking;
        private Func<BillAccept, string, bool> _billValidating;

        /// <summary>
        /// Always succeeds. Only the receive and validating callbacks are kept; the errors handler
        /// is not used.
        /// </summary>
        public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler, Func<BillAccept, string, bool> aBillValidatingEventHandler, BillErrorsEventHandler aBillErrorsEventHandler)
        {
            _billStacking = aBillReceiveEventHandler;
            _billValidating = aBillValidatingEventHandler;
            return true;
        }

        public override bool StopReceiveBills()
        {
            _billStacking = null;
            _billValidating = null;
            return true;
        }

        /// <summary>
        /// Вставленная в эмулятор купюра проходит тот же путь, что у настоящего: программа решает
        /// в депонировании, принятая укладывается. Пока прием не запущен, купюра не принимается.
        /// </summary>
        public bool InsertBill(int faceValue)
        {
            // Read once into a local, so the null check and the call below use the same delegate.
            var stacking = _billStacking;
            // Example: InsertBill(100) returns false when intake is not started or the validating
            // callback rejects the note; otherwise the stacking callback gets a 100 bank note and
            // the method returns true.
            if (stacking == null || _billValidating == null || !_billValidating(BillAccept.BankNote(faceValue), string.Empty))
                return false;
            stacking(BillAccept.BankNote(faceValue));
            return true;
        }

        public override bool IsEmulator()
        {
            return true;
        }
    }
}
