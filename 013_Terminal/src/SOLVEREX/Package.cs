/*
 * Frames command payloads and unframes replies. GetRawBytes emits 0x02, 0x00, 0x00, the total
 * length, the payload and a 2-byte checksum. FromRawBytes checks the checksum and strips the
 * 4-byte header and 2-byte trailer back into Data. The checksum is the two's complement of the
 * 16-bit byte sum, so the byte sum plus the checksum word is zero modulo 65536.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using SOLVEREX.Exceptions;

namespace SOLVEREX
{
    internal sealed class Package
    {
        public Package()
        {
        }

        public Package(List<byte> data)
        {
            Data = data;
        }

        private List<byte> _data;

        /// <summary>
        /// The setter copies the incoming list, so later changes by the caller do not alter the
        /// package.
        /// </summary>
        public List<byte> Data
        {
            get { return _data; }
            set
            {
                _data = new List<byte>();
                _data = value.ToList();
            }
        }

        /// <summary>
        /// Example: a byte sum of 0x0105 gives 0x0105 ^ 0xFFFF = 0xFEFA, plus 1 = 0xFEFB, emitted
        /// as FE then FB.
        /// </summary>
        private List<byte> CalcCheckSum(IEnumerable<byte> data)
        {
            int checkSum = (data.Aggregate(0, (current, b) => current + b) ^ 0xFFFF) + 1;
            var res = new List<byte>();
            res.Add(Convert.ToByte(checkSum >> 8));
            res.Add(Convert.ToByte(checkSum & 0xFF));
            return res;
        }

        /// <summary>
        /// Six bytes is the minimum: header plus checksum with an empty payload. The length byte is
        /// not compared with the actual frame length.
        /// </summary>
        private void CheckCheckSum(byte[] data)
        {
            int checkSum = 0;
            if (data == null || data.Length < 6)
            {
                throw new IncorrectMessageException("Too short message");
            }
            for (int i = 0; i < data.Length - 2; i++)
            {
                checkSum += data[i];
            }
            // The last two bytes are taken as a big-endian word, and the low 16 bits of the total
            // must be zero.
            if (((checkSum + (data[data.Length - 2] << 8) + data[data.Length - 1])&0xFFFF) != 0)
            {
                throw new IncorrectMessageException("Wrong CheckSum");
            }
        }

        /// <summary>
        /// Formats the payload only, as " XX" per byte; SendMessage uses it for repeat detection.
        /// </summary>
        public string DataToString()
        {
            var buff = Data.ToArray();
            var sb = new StringBuilder(buff.Length);
            for (int i = 0; i < buff.Length; i++)
            {
                sb.Append(" " + buff[i].ToString("X2"));
            }
            return sb.ToString();
        }       

        /// <summary>
        /// Data is reset first, so a valid 6-byte frame yields an empty payload. A 10-byte frame
        /// yields bytes 4 to 7.
        /// </summary>
        public void FromRawBytes(byte[] data)
        {
            Data = new List<byte>();
            CheckCheckSum(data);
            if (data.Length > 6)
            {
                Data = data.ToList().GetRange(4, data.Length - 6);
            }
        }

        /// <summary>
        /// Returns 0 when no payload is set.
        /// </summary>
        public int GetLength()
        {
            if (_data != null)
            {
                return _data.Count + 6;
            }
            return 0;
        }

        /// <summary>
        /// Throws OverflowException once the payload exceeds 249 bytes, since 250 + 6 = 256 does
        /// not fit a byte.
        /// </summary>
        public byte GetLengthToByte()
        {
            return Convert.ToByte(GetLength());
        }

        /// <summary>
        /// The checksum covers the header and payload together.
        /// </summary>
        public byte[] GetRawBytes()
        {
            var res = new List<byte>();
            res.Add(0x02); //SYNC
            res.Add(0x00);
            res.Add(0x00); //ADDRESS + LENGTH
            res.Add(GetLengthToByte());
            res.AddRange(_data);
            var checkSum = CalcCheckSum(res);
            res.AddRange(checkSum);
            return res.ToArray();
        }

        public override string ToString()
        {
            var buff = GetRawBytes();
            var sb = new StringBuilder(buff.Length);
            for (int i = 0; i < buff.Length; i++)
            {
                sb.Append(" " + buff[i].ToString("X2"));
            }
            return sb.ToString();
        }
    }
}
