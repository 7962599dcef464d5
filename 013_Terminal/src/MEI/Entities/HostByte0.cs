/*
 * Packs seven denomination enable flags into one host byte, with Denomination1 as bit 0 through
 * Denomination7 as bit 6 and bit 7 always clear. All seven set gives 0x7F, and none set gives
 * 0x00.
 */
#region

using System.Collections;
using MEI.Entities;

#endregion

namespace MEI.Entities
{
    public struct HostByte0
    {
        public bool Denomination1 { get; set; }
        public bool Denomination2 { get; set; }
        public bool Denomination3 { get; set; }
        public bool Denomination4 { get; set; }
        public bool Denomination5 { get; set; }
        public bool Denomination6 { get; set; }
        public bool Denomination7 { get; set; }

        public byte ToByte()
        {
            return Utils.BitArrayToByte(new BitArray(new[]
            {
                Denomination1,
                Denomination2,
                Denomination3,
                Denomination4,
                Denomination5,
                Denomination6,
                Denomination7
            }));
        }
    }
}
