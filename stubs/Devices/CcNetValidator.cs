// Stand-in for a CashCode bill validator speaking CCNet (frames 02 03 LNG CMD data CRC16/0x8408)
// on a pseudo-terminal. It walks the POLL states of a real one: power-up, initialize, disabled,
// idling; InsertNote(code) draws a note in, holds it in escrow until STACK or RETURN, then
// reports it stacked or returned. While CassetteRemoved is set every POLL answers 0x42 (drop cassette
// out of position); put back, the validator initialises again.
#if NET
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Devices
{
    public class CcNetValidator : PtyDevice
    {
        private readonly List<byte> _input = new List<byte>();
        private readonly Queue<byte[]> _pending = new Queue<byte[]>();
        private byte[] _state = { 0x10 };
        private bool _enabled;

        /// <summary>Bill table: code = index, value x 10^power, currency.</summary>
        public (int Value, int Power, string Currency)[] Bills { get; } =
            { (1, 0, "UAH"), (2, 0, "UAH"), (5, 0, "UAH"), (1, 1, "UAH"), (2, 1, "UAH"), (5, 1, "UAH"), (1, 2, "UAH"), (2, 2, "UAH"), (5, 2, "UAH") };

        /// <summary>Notes stacked into the cassette, by bill code.</summary>
        public List<byte> Cassette { get; } = new List<byte>();

        private bool _cassetteRemoved;

        public bool CassetteRemoved
        {
            get => _cassetteRemoved;
            set
            {
                lock (this)
                {
                    if (_cassetteRemoved && !value)
                        _state = new byte[] { 0x13 };
                    _cassetteRemoved = value;
                }
            }
        }

        public void InsertNote(byte code)
        {
            lock (this)
            {
                _pending.Enqueue(new byte[] { 0x15 });
                _pending.Enqueue(new byte[] { 0x80, code });
            }
        }

        public static ushort Crc(IList<byte> data, int count)
        {
            ushort crc = 0;
            for (int i = 0; i < count; i++)
            {
                crc ^= data[i];
                for (int bit = 0; bit < 8; bit++)
                    crc = (crc & 1) != 0 ? (ushort)((crc >> 1) ^ 0x8408) : (ushort)(crc >> 1);
            }
            return crc;
        }

        protected override void Received(byte[] data)
        {
            _input.AddRange(data);
            while (_input.Count >= 6 && _input.Count >= _input[2])
            {
                int length = _input[2];
                var frame = _input.Take(length).ToArray();
                _input.RemoveRange(0, length);
                if (frame[0] != 0x02 || Crc(frame, length - 2) != (frame[length - 2] | frame[length - 1] << 8))
                {
                    _input.Clear();
                    continue;
                }
                var answer = Answer(frame[3], frame.Skip(4).Take(length - 6).ToArray());
                if (answer == null)
                    continue;
                var reply = new List<byte> { 0x02, 0x03, (byte)(answer.Length + 5) };
                reply.AddRange(answer);
                ushort crc = Crc(reply, reply.Count);
                reply.Add((byte)crc);
                reply.Add((byte)(crc >> 8));
                Reply(reply.ToArray());
            }
        }

        private static readonly byte[] Ack = { 0x00 };

        private byte[] Answer(byte command, byte[] data)
        {
            switch (command)
            {
                case 0x00:
                case 0xFF:
                    return null; // ACK/NAK of the host
                case 0x30: // RESET
                    _enabled = false;
                    _pending.Clear();
                    _state = new byte[] { 0x13 };
                    return Ack;
                case 0x31: // GET STATUS
                    return new byte[6];
                case 0x32: // SET SECURITY
                    return Ack;
                case 0x34: // ENABLE BILL TYPES
                    _enabled = data.Take(3).Any(b => b != 0);
                    if (_state[0] == 0x19 || _state[0] == 0x14)
                        _state = new byte[] { _enabled ? (byte)0x14 : (byte)0x19 };
                    return Ack;
                case 0x35: // STACK
                    if (_state[0] != 0x80)
                        return new byte[] { 0x30 };
                    Cassette.Add(_state[1]);
                    _pending.Enqueue(new byte[] { 0x81, _state[1] });
                    _state = new byte[] { 0x17 };
                    return Ack;
                case 0x36: // RETURN
                    if (_state[0] != 0x80)
                        return new byte[] { 0x30 };
                    _pending.Enqueue(new byte[] { 0x82, _state[1] });
                    _state = new byte[] { 0x18 };
                    return Ack;
                case 0x37: // IDENTIFICATION: part number 15, serial 12, asset 7
                    return Encoding.ASCII.GetBytes("SM-UA1015      4123456789010000000");
                case 0x41: // GET BILL TABLE
                    var table = new byte[120];
                    for (int i = 0; i < Bills.Length; i++)
                    {
                        table[i * 5] = (byte)Bills[i].Value;
                        Encoding.ASCII.GetBytes(Bills[i].Currency, 0, 3, table, i * 5 + 1);
                        table[i * 5 + 4] = (byte)Bills[i].Power;
                    }
                    return table;
                case 0x33: // POLL
                    if (CassetteRemoved)
                        return new byte[] { 0x42 };
                    var status = _state;
                    if (status[0] == 0x13)
                        _state = new byte[] { 0x19 };
                    else if (status[0] != 0x80 && _enabled && _pending.Count > 0)
                        _state = _pending.Dequeue();
                    else if (status[0] == 0x81 || status[0] == 0x82 || status[0] == 0x17 || status[0] == 0x18 || status[0] == 0x15)
                        _state = _pending.Count > 0 ? _pending.Dequeue() : new byte[] { 0x14 };
                    return status;
                default:
                    return new byte[] { 0x30 }; // ILLEGAL COMMAND
            }
        }
    }
}
#endif
