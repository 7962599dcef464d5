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

        /// <summary>
        /// Init always reports the same event whatever forSearch says; IsEmulator lets callers tell
        /// this class apart from real hardware.
        /// </summary>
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

        public override bool StartReceiveBills(BillReceivedEventHandler aBillReceiveEventHandler, Func<BillAccept, string, bool> aBillValidatingEventHandler, BillErrorsEventHandler aBillErrorsEventHandler)
        {
            return true;
        }

        public override bool StopReceiveBills()
        {
            return true;
        }

        public override bool IsEmulator()
        {
            return true;
        }
    }
}
