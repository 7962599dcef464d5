/*
 * Low-level helpers for the acceptor protocol: packing bool flags into bytes, building and
 * splitting control bytes, and decoding nibble numbers, ASCII strings and note records from reply
 * payloads. The class also performs one blocking write-then-read exchange on the serial port.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO.Ports;
using System.Text;
using System.Threading;
using MEI.Entities;
using MEI.Enums;
using MEI.Exceptions;
using M = System.Math;

namespace MEI
{
    internal static class Utils
    {
        /// <summary>
        /// Bit i of the array becomes bit i of the result. A shorter array is padded in place with
        /// false bits, so the caller's BitArray grows to 8, and bits beyond 8 are ignored. Example:
        /// false, false, true, true gives 4 + 8 = 12.
        /// </summary>
        public static byte BitArrayToByte(BitArray ba)
        {
            byte res = 0;
            if ((ba.Length > 0) && (ba.Length < 8))
            {
                var oldCapacity = ba.Length;
                ba.Length = 8;
                for (var i = oldCapacity; i < 8; i++)
                {
                    ba.Set(i, false);
                }
            }
            for (byte i = 0, shift = 1; i < 8; i++, shift *= 2)
            {
                res += (byte) (ba.Get(i) ? shift : 0);
            }
            return res;
        }

        /// <summary>
        /// ACK is true when the low nibble is nonzero. GetMsgByte writes it as 0 or 1, and
        /// GetMsgTypeByByte takes the high nibble. Example: a type of value 1 with ACK true makes
        /// 0x11.
        /// </summary>
        public static bool GetAckNumByte(byte msgByte)
        {
            return Convert.ToBoolean(msgByte%16);
        }

        /// <summary>
        /// Each byte is treated as one nibble. Example: 01 02 03 04 gives 0x1234 = 4660. A byte
        /// above 0x0F spills into higher nibbles, and beyond eight nibbles the high ones shift out.
        /// </summary>
        public static int GetIntByByteNibbles(List<byte> response)
        {
            var res = 0;
            foreach (var b in response)
            {
                res = (res << 4) + b;
            }
            return res;
        }

        public static byte GetMsgByte(EMsgTypes msgType, bool ackNumber)
        {
            return (byte) ((byte) msgType*16 + Convert.ToByte(ackNumber));
        }

        public static EMsgTypes GetMsgTypeByByte(byte msgByte)
        {
            return (EMsgTypes) ((msgByte - (msgByte%16))/16);
        }

        /// <summary>
        /// Reads ASCII fields at fixed offsets: name at 8 to 10 (RUR rewritten to RUB), mantissa at
        /// 11 to 13, exponent at 15 to 16 and attributes at 18 to 21. The value is mantissa ×
        /// 10^exponent, so "500" and "01" give 5000. On any failure the fields set so far are
        /// returned.
        /// </summary>
        public static Note GetNoteByBytes(List<byte> response)
        {
            var note = new Note();
            try
            {
                var mantiss = Convert.ToInt32(GetStringByBytes(response.GetRange(11, 3)));
                var exp = Convert.ToInt32(GetStringByBytes(response.GetRange(15, 2)));
                note.Value = (int) (mantiss*M.Pow(10, exp));
                note.IsoName = GetStringByBytes(response.GetRange(8, 3)).Replace("RUR", "RUB");
                note.Attributes = GetStringByBytes(response.GetRange(18, 4));
            }
            catch (Exception)
            {
                // ignored
            }
            return note;
        }

        /// <summary>
        /// Decodes ASCII and cuts at the first NUL, so bytes 41 42 00 43 give "AB".
        /// </summary>
        public static string GetStringByBytes(List<byte> response)
        {
            return new ASCIIEncoding().GetString(response.ToArray()).Split('\0')[0];
        }

        /// <summary>
        /// Needs an open port. It writes, waits a fixed 150 ms, then reads only what is already
        /// buffered and returns null if nothing arrived. Errors during the write or read become
        /// SerialPortException.
        /// </summary>
        public static byte[] SendData(SerialPort port, byte[] data)
        {
            if (!port.IsOpen)
                throw new SerialPortException("Port is not open");
            try
            {
                port.Write(data, 0, data.Length);
                Thread.Sleep(150);
                if (port.BytesToRead != 0)
                {
                    var result = new byte[port.BytesToRead];
                    port.Read(result, 0, result.Length);
                    return result;
                }
            }
            catch (Exception e)
            {
                throw new SerialPortException("SendMessageError", e);
            }
            return null;
        }
    }
}
