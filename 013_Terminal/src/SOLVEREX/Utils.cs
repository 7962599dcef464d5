/*
 * Static helpers for the driver. SendData performs one write-then-read exchange on the port, and
 * the rest convert byte ranges to numbers and strings or format the bill table.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Threading;
using SOLVEREX.Entities;
using SOLVEREX.Exceptions;

namespace SOLVEREX
{
    internal static class Utils
    {
        /// <summary>
        /// Pads a shorter array to 8 false bits, changing the caller's BitArray, then adds 2^i for
        /// each set bit i. Only the first 8 bits are read, and an empty array is not padded.
        /// </summary>
        public static byte BitArrayToByte(BitArray ba)
        {
            byte result = 0;
            if (ba.Length > 0 && ba.Length < 8)
            {
                var k = ba.Length;
                ba.Length = 8;
                for (var i = k; i < 8; i++)
                {
                    ba.Set(i, false);
                }
            }
            for (byte i = 0, j = 1; i < 8; i++, j *= 2)
            {
                result += (byte)(ba.Get(i) ? j : 0);
            }
            return result;
        }

        /// <summary>
        /// Example: a note with Value 500 and IsoName "ABC" adds the line "500ABC\n".
        /// </summary>
        public static string GenerateNoteSetString(IEnumerable<NoteInternal> billTable)
        {
            return billTable.Aggregate("",
                (current, note) => current + (note.Value + note.IsoName + "\n"));
        }

        /// <summary>
        /// True when the low nibble is nonzero: 0x10 gives false and 0x11 gives true.
        /// </summary>
        public static bool GetAckNumByte(byte msgByte)
        {
            return Convert.ToBoolean(msgByte%16);
        }

        /// <summary>
        /// Little-endian: bytes 0x10, 0x00, 0x01 give 65536 + 16 = 65552. Any count other than 3
        /// returns 0 instead of throwing.
        /// </summary>
        public static int GetIntBy3Bytes(List<byte> response)
        {
            if (response.Count != 3)
            {
                return 0;
            }
            return response[2] * 65536 + response[1] * 256 + response[0];
        }

        /// <summary>
        /// Shifts in 4 bits per byte, most significant first: [1, 2, 3] gives 0x123 = 291. Bytes
        /// above 0x0F overlap the next nibble.
        /// </summary>
        public static int GetIntByByteNibbles(List<byte> response)
        {
            int result = 0;
            foreach (var i in response)
            {
                result = (result << 4) + i;
            }
            return result;
        }

        /// <summary>
        /// Reads ASCII fields at fixed offsets: name at 8-10, value digits at 11-13, exponent at
        /// 15-16, attributes at 18-21. For example, "050" with "02" gives 5000. Any failure is
        /// swallowed, and the note keeps whatever fields were set before it.
        /// </summary>
        public static Note GetNoteByBytes(List<byte> response)
        {
            var note = new Note();
            try
            {
                int value = Convert.ToInt32(GetStringByBytes(response.GetRange(11, 3)));
                int valueMask = Convert.ToInt32(GetStringByBytes(response.GetRange(15, 2)));
                note.Value = (int)(value * Math.Pow(10, valueMask));
                note.IsoName = GetStringByBytes(response.GetRange(8, 3));
                note.Attributes = GetStringByBytes(response.GetRange(18, 4));
            }
            catch (Exception)
            {
            }
            return note;
        }

        /// <summary>
        /// Decodes ASCII and cuts at the first NUL, since new char[1] holds one '\0' separator.
        /// </summary>
        public static string GetStringByBytes(List<byte> response)
        {
            var str = new ASCIIEncoding().GetString(response.ToArray());
            return str.Split(new char[1])[0];
        }

        /// <summary>
        /// Waits a fixed 100 ms after writing and reads only what has arrived by then. A later
        /// reply yields null and a partly arrived one is returned short. Write and read errors are
        /// wrapped as SerialPortException.
        /// </summary>
        public static byte[] SendData(System.IO.Ports.SerialPort port, byte[] data)
        {
            if (!port.IsOpen)
            {
                throw new SerialPortException("Port is not open");
            }
            try
            {
                port.Write(data, 0, data.Length);
                Thread.Sleep(100);
                if (port.BytesToRead != 0)
                {
                    byte[] buf = new byte[port.BytesToRead];
                    port.Read(buf, 0, buf.Length);
                    return buf;
                }
            }
            catch (Exception e)
            {
                throw new SerialPortException("SendMessageError", e);
            }
            return null;
        }

       /// <summary>
       /// Same " XX" hex format as Package.DataToString, for a raw array.
       /// </summary>
       public static string DataToString(byte[] buff)
        {
            var sb = new StringBuilder(buff.Length);
            for (int i = 0; i < buff.Length; i++)
            {
                sb.Append(" " + buff[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
