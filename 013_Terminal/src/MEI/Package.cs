#region

using System;
using System.Collections.Generic;
using System.Linq;
using Terminal.Entities;

#endregion

namespace MEI
{
    /// <summary>
    /// Посылка к купюроприемнику и от него
    /// </summary>
    public sealed class Package
    {
        /// <summary>
        /// Payload only, without STX, length, ETX and checksum.
        /// </summary>
        private List<byte> _data;

        public Package()
        {
            //пустой конструктор для десериализации
        }

        public Package(List<byte> data)
        {
            Data = data;
        }

        /// <summary>
        /// XOR of all bytes. For example, 0x06 ^ 0x10 ^ 0x7F = 0x69.
        /// </summary>
        private byte CalcCheckSum(IEnumerable<byte> data)
        {
            return Convert.ToByte(data.Aggregate(0, (current, b) => (current ^ b)));
        }

        /// <summary>
        ///     Проверяет контрольную сумму
        /// </summary>
        /// <param name="data">полное сообщение, в конце которого идет контрольная сумма</param>
        private void CheckCheckSum(byte[] data)
        {
            byte checkSum = 0;
            if (data == null || data.Length < 2)
            {
                throw new MEI.Exceptions.IncorrectMessageException("Too short message");
            }
            for (var i = 1; i < (data.Length - 2); i++)
            {
                checkSum ^= data[i];
            }
            if (checkSum != data[data.Length - 1])
            {
                throw new MEI.Exceptions.IncorrectMessageException("Wrong CheckSum");
            }
        }

        public string DataToString()
        {
            var data = Data.ToArray();
            return data.ToHexString(1);
        }

        /// <summary>
        /// Распаковка
        /// </summary>
        public void FromRawBytes(byte[] data)
        {
            // Reset first so a frame of 5 bytes or fewer leaves Data empty instead of stale.
            Data = new List<byte>();
            CheckCheckSum(data);
            // Strips STX and length at the front and ETX and checksum at the end. Eight raw bytes
            // give 4 data bytes.
            if (data.Length > 5)
                Data = data.ToList().GetRange(2, data.Length - 4);
        }

        /// <summary>
        ///     Получить длину сообщения
        /// </summary>
        /// <returns>длина посылки во всех байтах в Int</returns>
        public int GetLength()
        {
            if (_data != null)
            {
                // Adds STX, length, ETX and checksum to the payload count.
                return _data.Count + 4;
            }
            return 0;
        }

        /// <summary>
        ///     Получить длину сообщения
        /// </summary>
        /// <returns>длина посылки во всех байтах в byte</returns>
        public byte GetLengthToByte()
        {
            // Throws OverflowException when the payload exceeds 251 bytes.
            return Convert.ToByte(GetLength());
        }

        /// <summary>
        /// Упаковка
        /// </summary>
        /// <returns>посылка, готовая к отправке через COM-порт</returns>
        public byte[] GetRawBytes()
        {
            // The checksum covers the length and payload but not STX, which is inserted
            // afterwards.
            var rawBytes = new List<byte> {GetLengthToByte()};
            rawBytes.AddRange(_data);
            var checkSum = CalcCheckSum(rawBytes);
            rawBytes.Insert(0, 0x02);
            rawBytes.Add(0x03);
            rawBytes.Add(checkSum);
            return rawBytes.ToArray();
        }

        public override string ToString()
        {
            var raw = GetRawBytes();
            var sb = new System.Text.StringBuilder(raw.Length);
            for (var i = 0; i < raw.Length; i++)
                sb.Append(" " + raw[i].ToString("X2"));
            return sb.ToString();
        }


        public List<byte> Data
        {
            get => _data;
            set
            {
                _data = new List<byte>();
                // Copies the list, so later changes to the caller's list do not affect the
                // package.
                _data = value.ToList();
            }
        }
    }
}
