/*
 * Serializable record of one POS encashment with status, route strings, two unsigned amounts and a
 * report id; it holds data only.
 */
using System;

namespace Terminal.Entities {
    [Serializable]
    public class PosEncashment {
        public ulong Id { get; set; }

        public IncassationStatus Status { get; set; }

        public string From { get; set; }

        public string To { get; set; }

        public UInt32 Amount { get; set; }

        public UInt32 PosAmount { get; set; }

        public byte Mcc { get; set; }

        public String ReportId { get; set; }
    }
}
