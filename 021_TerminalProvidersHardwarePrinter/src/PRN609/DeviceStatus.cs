/*
 * Turns a one-byte status reply from the printer into seven boolean flags. The private constructor
 * means instances come only from TryParse. TryParse expands the first reply byte into bits with
 * ConvertToBits, rejects the reply unless bit 7 is set, and maps bits 0 to 6 onto the properties.
 * ToString renders the flags as multi-line text for logging.
 */
using System;
using System.Collections.Generic;

namespace Terminal.Providers.Hardware.Printer.PRN609
{
    internal class DeviceStatus
    {
        #region Constructors

        private DeviceStatus()
        {
        }

        #endregion

        #region Methods

        /// <summary>
        /// Convert byte to array with 0 and 1.
        /// </summary>
        private static List<int> ConvertToBits(byte number)
        {
            // Starts as eight zeros, so bits above the highest set bit stay 0, because
            // Convert.ToString leaves out leading zeros. Example: 0x85 gives "10000101", which
            // yields bits[0]=1, bits[2]=1 and bits[7]=1.
            var devStatus = new int[8];
            var bits = new List<int>(devStatus);
            var bitStr = Convert.ToString(number, 2);
            // i walks the binary string from its last, least significant character while j counts
            // up, so list index j equals bit position j; a byte gives at most 8 characters, so j
            // stays within 0..7.
            for (int i = bitStr.Length - 1, j = 0; i >= 0; j++)
            {
                bits[j] = Convert.ToInt32(bitStr[i].ToString());
                i--;
            }
            return bits;
        }

        public override string ToString()
        {
            return string.Format(
                "{0}Status of device:{0}PaperNearEnd - {1}{0}PaperAbsent - {2}{0}HeadTemperatureHot - {3}{0}HeadOpened - {4}{0}CutterHasError - {5}{0}RxError - {6}{0}BufferFull - {7}{0}",
                Environment.NewLine,
                PaperNearEnd,
                PaperAbsent,
                HeadTemperatureHot,
                HeadOpened,
                CutterHasError,
                RxError,
                BufferFull);
        }

        /// <summary>
        /// The device status.
        /// Bit 7 must be set; bits 0-6 hold the status flags.
        /// </summary>
        /// <param name="devAnswerStatus">Answer from device.</param>
        internal static bool TryParse(byte[] devAnswerStatus, out DeviceStatus parsedDeviceStatus)
        {
            parsedDeviceStatus = null;
            // On a null or empty reply the method returns false and the out value stays null.
            if (devAnswerStatus == null || devAnswerStatus.Length == 0)
            {
                return false;
            }
            // Only the first byte is read; any further bytes are ignored.
            var bits = ConvertToBits(devAnswerStatus[0]);

            // A byte below 0x80 is rejected. For example 0x05 fails, while 0x85 passes with
            // PaperNearEnd and HeadTemperatureHot set.
            if (bits[7] != 0x01)
            {
                return false;
            }
            var deviceStatus = new DeviceStatus();
            deviceStatus.PaperNearEnd = bits[0] == 1;
            deviceStatus.PaperAbsent = bits[1] == 1;
            deviceStatus.HeadTemperatureHot = bits[2] == 1;
            deviceStatus.HeadOpened = bits[3] == 1;
            deviceStatus.CutterHasError = bits[4] == 1;
            deviceStatus.RxError = bits[5] == 1;
            deviceStatus.BufferFull = bits[6] == 1;
            parsedDeviceStatus = deviceStatus;
            return true;
        }

        #endregion

        #region Propertyes

        internal bool BufferFull { get; set; }

        internal bool CutterHasError { get; set; }

        internal bool HeadOpened { get; set; }

        internal bool HeadTemperatureHot { get; set; }

        internal bool PaperAbsent { get; set; }

        internal bool PaperNearEnd { get; set; }

        internal bool RxError { get; set; }

        #endregion
    }
}
