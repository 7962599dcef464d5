/*
 * Packs host byte 1 in declaration order, from SpecialIntMode as bit 0 to Return as bit 6. Stack
 * and Return are one-shot: their getters return the stored value and clear it, so each request
 * appears only in the next packed byte.
 */
#region

using System.Collections;
using MEI.Entities;

#endregion

namespace MEI.Entities
{
    public struct HostByte1
    {
        private bool _stack;
        private bool _return;

        public bool SpecialIntMode { get; set; }
        public bool HighSecurity { get; set; }
        public bool Orientation1 { get; set; }
        public bool Orientation2 { get; set; }
        public bool EscrowEnable { get; set; }

        /// <summary>
        /// The clear happens on whatever instance ToByte runs on; Acceptor calls ToByte on its
        /// field, so the flag is consumed there.
        /// </summary>
        public bool Stack
        {
            get
            {
                var b = _stack;
                _stack = false;
                return b;
            }
            set => _stack = value;
        }

        public bool Return
        {
            get
            {
                var b = _return;
                _return = false;
                return b;
            }
            set => _return = value;
        }

        public byte ToByte()
        {
            return Utils.BitArrayToByte(new BitArray(new[]
            {
                SpecialIntMode,
                HighSecurity,
                Orientation1,
                Orientation2,
                EscrowEnable,
                Stack,
                Return
            }));
        }
    }
}
