/*
 * Two data records: a pre-authorization outcome with status, session and time, and a serializable
 * key/value pair for printing.
 */
using System;

namespace Terminal.Entities {
    public class PreAuthResult {
        public PaymentStatus Result { get; set; }
        public ulong Session { get; set; }

        public DateTime Time { get; set; }
    }

    [Serializable]
    public class DataForPrintRemote {
        public string Key { get; set; }

        public string Value { get; set; }
    }
}
