/*
 * Holds one validator status report, made of a rank, a numeric code and a message, built directly
 * or through one static factory per rank. Equality compares rank and message, while the hash uses
 * only the message, so equal statuses share a hash.
 */
namespace Terminal.Providers.Hardware.BillValidator
{
    using System;

    public class ValidatorStatus 
    {
        public ValidatorStatusErrorRank ErrorRank { get; private set; }
        public string Message { get; private set; }
        /// <summary>
        /// The only property with a public setter, and it is left out of equality.
        /// </summary>
        public uint Code { get; set; }

        public ValidatorStatus(ValidatorStatusErrorRank errorRank, uint code, string message)
        {
            this.ErrorRank = errorRank;
            this.Code = code;
            this.Message = message;
        }

        public static ValidatorStatus Critical(uint code, String status)
        {
            return new ValidatorStatus(ValidatorStatusErrorRank.Critical, code, status);
        }


        public override bool Equals(object obj)
        {
            if (obj == null)
                return false;

            var status = obj as ValidatorStatus;

            if(status == null)
                return false;

            // Example: an Error with code 0 and message "jam" equals an Error with code 5 and the
            // same message, but not an Info with that message.
            return this.ErrorRank == status.ErrorRank && this.Message == status.Message;
        }

        public static ValidatorStatus Error(uint code, String status)
        {
            return new ValidatorStatus(ValidatorStatusErrorRank.Error, code, status);
        }

        public override int GetHashCode()
        {
            return this.Message.GetHashCode();
        }

        public static ValidatorStatus Info(uint code, String status)
        {
            return new ValidatorStatus(ValidatorStatusErrorRank.Info, code, status);
        }

        public static ValidatorStatus Warning(uint code, String status)
        {
            return new ValidatorStatus(ValidatorStatusErrorRank.Warning, code, status);
        }
    }
}
