/*
 * Packs five flags into bits 0 to 4, from NoPushMode to ExtendedNoteReporting, with bits 5 to 7
 * always clear. Example: only ExtendedNoteReporting set gives 0x10.
 */
#region

using System.Collections;
using MEI.Entities;

#endregion

namespace MEI.Entities
{
    public struct HostByte2
    {
        public bool NoPushMode { get; set; }
        public bool BarcodeEnabled { get; set; }
        public bool PowerUpB { get; set; }
        public bool PowerUpC { get; set; }
        public bool ExtendedNoteReporting { get; set; }

        public byte ToByte()
        {
            var arrBools = new bool[7];
            arrBools[0] = NoPushMode;
            arrBools[1] = BarcodeEnabled;
            arrBools[2] = PowerUpB;
            arrBools[3] = PowerUpC;
            arrBools[4] = ExtendedNoteReporting;
            return Utils.BitArrayToByte(new BitArray(arrBools));
        }
    }
}
