/*
 * Builds one outgoing ID003 frame and writes it to a serial port. The constructor lays out the
 * sync byte 0xFC, the total length, the command byte, optional data and a two-byte CRC. CalcCRC16
 * runs last because the CRC covers every byte before it. SendCommand then writes the finished
 * array unchanged.
 */
using System.Collections.Generic;
using System.IO.Ports;
using Terminal.ManagerApplication;

namespace Terminal.Providers.Hardware.BillValidator.ID003
{
    internal class CashMessage
    {
        private readonly byte[] msg;
        /// <summary>
        /// Header plus CRC take 5 bytes, and the data adds to that. A command without data is 5
        /// bytes long, e.g. FC 05 50 followed by the CRC for the confirmation below.
        /// </summary>
        internal CashMessage(byte aCommand, ICollection<byte> aData)
        {
            if (aData == null)
            {
                msg = new byte[5];
            }
            else
            {
                msg = new byte[5 + aData.Count];
                // Data starts after the sync, length and command bytes, at index 3.
                int wrPos = 3;
                foreach (byte d in aData)
                {
                    msg[wrPos++] = d;
                }
            }
            msg[0] = (byte)0xFC;
            // The length counts the whole frame, CRC included; the byte cast keeps only its low
            // eight bits.
            msg[1] = (byte)msg.Length;
            msg[2] = (byte)aCommand;
            CalcCRC16();
        }
        /// <summary>
        /// Bitwise CRC-16 with the reflected polynomial 0x8408 and a zero start value, taking each
        /// byte from its lowest bit. The result is stored low byte first in the last two positions.
        /// </summary>
        private void CalcCRC16()
        {
            byte msb;
            uint bit;
            uint crc = 0;
            uint len = (uint)(msg.Length - 2);
            uint pos = 0;
            byte high = 0;
            while (len-- != 0)
            {
                byte Data = msg[pos++];
                for (byte cnt = 0; cnt < 8; cnt++)
                {
                    bit = crc ^ Data;
                    crc >>= 1;
                    if ((bit & 0x01) != 0)
                    {
                        crc ^= 0x8408;
                    }
                    Data >>= 1;
                }
            }
            high = 0;
            // crc never exceeds 16 bits; this splits it into the low byte (kept in msb) and the
            // high byte.
            if (crc < 256) 
                msb = (byte)crc;
            else
            {
                high = (byte)(crc / 256);
                msb = (byte)(crc - high * 256);
            }
            msg[msg.Length - 2] = msb;
            msg[msg.Length - 1] = high;
        }
        internal bool SendCommand(SerialPort aSerialPort)
        {
            // Returns false without throwing when there is no port or the write fails; a failed
            // write is only logged.
            if (aSerialPort == null) return false;
            try
            {
                ValidatorLog.WriteMultiRepeatingDebug($"-> {aSerialPort.PortName}: {ByteArrayConvertor.ToHexString(msg)}", ValidatorRepeatingMessage.PortWrite);
                aSerialPort.Write(msg, 0, msg.Length);
                return true;
            }
            catch (System.Exception exp)
            {
                ValidatorLog.WriteMultiRepeatingDebug($"Ошибка записи в порт {aSerialPort.PortName}: {exp}", ValidatorRepeatingMessage.PortWrite);
                return false;
            }
        }
        internal static void SendOKConfirm(SerialPort aSerialPort)
        {
            // Sends command 0x50 with no data; the send result is not checked.
            new CashMessage(0x50, null).SendCommand(aSerialPort);
        }
    }
}
