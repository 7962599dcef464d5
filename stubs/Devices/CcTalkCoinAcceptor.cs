// Stand-in for a ccTalk coin acceptor (address 2) on a pseudo-terminal: answers the host's frames,
// keeps the inhibit state and the 5-event credit buffer; InsertCoin drops a coin into it.
#if NET
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace Stubs.Devices
{
    public class CcTalkCoinAcceptor : PtyDevice
    {
        private readonly List<byte> _input = new List<byte>();
        private readonly byte[] _events = new byte[10];
        private byte _counter;
        private bool _masterEnabled;
        private int _inhibitMask;

        /// <summary>Coin id per channel: country, value in kopiykas (a dot: in hryvnias), issue.</summary>
        public Dictionary<byte, string> Coins { get; } = new Dictionary<byte, string>
        {
            { 1, "UA010A" }, { 2, "UA025A" }, { 3, "UA050A" }, { 4, "UA100A" }, { 5, "UA200A" }, { 6, "UA500A" }, { 7, "UA10.A" }
        };

        /// <summary>A coin enters: credited if its channel and the master inhibit allow it, else rejected (error 2).</summary>
        public void InsertCoin(byte channel)
        {
            lock (this)
            {
                bool accepted = _masterEnabled && (_inhibitMask >> (channel - 1) & 1) == 1;
                System.Array.Copy(_events, 0, _events, 2, 8);
                _events[0] = accepted ? channel : (byte)0;
                _events[1] = accepted ? (byte)1 : (byte)2;
                _counter = _counter == 255 ? (byte)1 : (byte)(_counter + 1);
            }
        }

        protected override void Received(byte[] data)
        {
            _input.AddRange(data);
            while (_input.Count >= 5 && _input.Count >= _input[1] + 5)
            {
                var frame = _input.Take(_input[1] + 5).ToArray();
                _input.RemoveRange(0, frame.Length);
                if (frame[0] != 2 || frame.Sum(b => b) % 256 != 0)
                    continue;
                var answer = Answer(frame[3], frame.Skip(4).Take(frame[1]).ToArray());
                if (answer != null)
                {
                    var reply = new byte[] { frame[2], (byte)answer.Length, 2, 0 }.Concat(answer).ToList();
                    reply.Add((byte)(256 - reply.Sum(b => b) % 256));
                    Reply(reply.ToArray());
                }
            }
        }

        private byte[] Answer(byte header, byte[] data)
        {
            switch (header)
            {
                case 254: return new byte[0];
                case 245: return Encoding.ASCII.GetBytes("Coin Acceptor");
                case 244: return Encoding.ASCII.GetBytes("SR5");
                case 241: return Encoding.ASCII.GetBytes("1.0.7");
                case 242: return new byte[] { 0x39, 0x30, 0x00 };
                case 184: return Encoding.ASCII.GetBytes(Coins.TryGetValue(data[0], out var id) ? id : "......");
                case 231: _inhibitMask = data[0] | data[1] << 8; return new byte[0];
                case 228: _masterEnabled = data[0] == 1; return new byte[0];
                case 229: return new[] { _counter }.Concat(_events).ToArray();
                default: return null;
            }
        }
    }
}
#endif
