/*
 * Pairs an Mcc byte with cliche text for value output.
 */
using System;

namespace Terminal.Entities {
    public class PosMerchant {
        public PosMerchant(byte mcc, string cliche) {
            Mcc = mcc;
            Cliche = cliche;
        }

        public byte Mcc { get; set; }

        public string Cliche { get; set; }

        public string ToValue() {
            // A null cliche becomes empty and quotes are doubled: cliche O'K with Mcc 5 gives
            // ('O''K', 5).
            return string.Format("('{0}', {1})", (Cliche ?? string.Empty).Replace("'", "''"), Mcc);
        }
    }
}
