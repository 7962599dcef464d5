/*
 * Message objects that validators pass to callers. BillReceivingMessage carries only a type, and
 * BillAccept adds a face value and whether it was a banknote or a coin. The constructors are
 * protected, so instances come from the static properties and factory methods. Each property get
 * builds a new object, so compare MessageType rather than references.
 */
using SOLVEREX.Entities;

namespace Terminal.Providers.Hardware.BillValidator
{
    public class BillReceivingMessage
    {
        protected BillReceivingMessage(BillReceivingMessageType messageType)
        {
            this.MessageType = messageType;
        }

        /// <summary>
        /// Shows only the type; for example, Incassation prints ActionType:INCASS_CODE.
        /// </summary>
        public override string ToString()
        {
            return string.Format("ActionType:{0}", MessageType.ToString());
        }

        public BillReceivingMessageType MessageType { get; private set; }
        public static BillReceivingMessage UnknowNominal
        {
            get { return new BillReceivingMessage(BillReceivingMessageType.UnknowFaceValue); }
        }

        public static BillReceivingMessage UnExceptedError
        {
            get { return new BillReceivingMessage(BillReceivingMessageType.UNEXCEPTED_ERROR); }
        }

        public static BillReceivingMessage Incassation
        {
            get { return new BillReceivingMessage(BillReceivingMessageType.INCASS_CODE); }
        }
        public static BillReceivingMessage ReCalculationRest
        {
            get { return new BillReceivingMessage(BillReceivingMessageType.ReCalculationRest); }
        }
    }

    public class BillAccept : BillReceivingMessage
    {
        protected BillAccept(int nominal, bool isBankNote)
            : base(BillReceivingMessageType.BillAccept)
        {
            this.FaceValue = nominal;
            this.IsBankNote = isBankNote;
        }

        public static BillAccept BankNote(int nominal)
        {
            return new BillAccept(nominal, isBankNote: true);
        }

        public static BillAccept Coin(int nominal)
        {
            return new BillAccept(nominal, isBankNote: false);
        }

        public override string ToString()
        {
            // For example, BillAccept.BankNote(50) prints Type:BankNote, FaceValue:50.
            return string.Format("Type:{0}, FaceValue:{1}", IsBankNote ? "BankNote" : "Coin", this.FaceValue);
        }
        public int FaceValue { get; private set; }

        public bool IsBankNote { get; private set; }
    }
}
