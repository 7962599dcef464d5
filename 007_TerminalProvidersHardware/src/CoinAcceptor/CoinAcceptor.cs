/*
 * Finds a ccTalk coin acceptor by probing serial ports, reads its identity and coin table, then
 * polls its credit buffer on a background thread and raises events for coins and errors. Find
 * creates an instance and keeps it only if Init succeeds. StartAccept and StopAccept switch
 * acceptance and the poll loop, and they need an open port, because Transact throws IOException
 * otherwise. Transact runs every exchange under one lock, so the poll thread and the callers share
 * the port without interleaving frames. The event counter read at the end of Init is the baseline
 * that ReadEvents compares each new counter against.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Ports;
using System.Linq;
using System.Text;
using System.Threading;
using Terminal.Service.Loging;

namespace Terminal.Providers.Hardware.CoinAcceptor
{
    /// <summary>
    /// Монетоприемник по протоколу ccTalk (9600 8N1, адрес монетоприемника 2, хост 1).
    /// Кадр: адрес получателя, длина данных, адрес отправителя, заголовок, данные, контрольная сумма
    /// (сумма всех байтов кадра кратна 256). Монеты и ошибки читаются опросом буфера событий (229).
    /// </summary>
    public class CoinAcceptor : IDisposable
    {
        private const byte DeviceAddress = 2;
        private const byte HostAddress = 1;
        /// <summary>
        /// Milliseconds between buffer reads. StopAccept derives its join timeout from this value.
        /// </summary>
        private const int PollInterval = 200;

        private const byte HeaderSimplePoll = 254;
        private const byte HeaderEquipmentCategory = 245;
        private const byte HeaderProductCode = 244;
        private const byte HeaderSerialNumber = 242;
        private const byte HeaderSoftwareRevision = 241;
        private const byte HeaderModifyInhibit = 231;
        private const byte HeaderReadBufferedCredit = 229;
        private const byte HeaderModifyMasterInhibit = 228;
        private const byte HeaderCoinId = 184;

        /// <summary>
        /// Error codes from the event buffer. ReadEvents turns a code missing from this map into
        /// generic text with the number.
        /// </summary>
        private static readonly Dictionary<byte, string> Errors = new Dictionary<byte, string>
        {
            { 1, "Монета отклонена" },
            { 2, "Монета запрещена" },
            { 3, "Несколько монет в окне" },
            { 5, "Таймаут проверки монеты" },
            { 6, "Таймаут датчика зачисления" },
            { 8, "Ошибка второй монеты" },
            { 13, "Датчик проверки не готов" },
            { 14, "Датчик зачисления заблокирован" },
            { 17, "Монета движется назад" },
            { 20, "Сработал механизм возврата" },
            { 25, "Отклонен жетон" },
            { 254, "Сработал механизм возврата монет" },
            { 255, "Неизвестная тревога" },
        };

        private readonly object _lock = new object();
        /// <summary>
        /// Maps a channel code (1–16) to its six-character coin id. It is filled once in Init and
        /// read by ReadEvents.
        /// </summary>
        private readonly Dictionary<byte, string> _coins = new Dictionary<byte, string>();
        private SerialPort _serialPort;
        private Thread _pollThread;
        private volatile bool _polling;
        /// <summary>
        /// The last counter value seen in the credit buffer. ReadEvents uses it to work out how
        /// many buffered events are new.
        /// </summary>
        private byte _eventCounter;

        public event EventHandler<CoinAcceptorCoinEventArgs> CoinAccepted;
        public event EventHandler<CoinAcceptorErrorEventArgs> ErrorMessageAccepted;

        public bool IsInitialized { get; private set; }
        public string Port { get; private set; }
        public int BaudRate { get; private set; }
        public string ProductCode { get; private set; }
        public string SoftwareVersion { get; private set; }
        public DeviceCategory DeviceCategory { get; private set; }
        public int SerialNumber { get; private set; }

        private CoinAcceptor(string port, int baudRate)
        {
            Port = port;
            BaudRate = baudRate;
        }

        /// <summary>
        /// Опрашивает все последовательные порты, кроме запрещенных, и возвращает первый ответивший
        /// монетоприемник, или null.
        /// </summary>
        public static CoinAcceptor Find(string[] forbiddenPorts)
        {
            // Ports are tried in name order after the forbidden ones are removed. A null list
            // forbids none.
            foreach (var port in SerialPort.GetPortNames().Where(p => forbiddenPorts == null || !forbiddenPorts.Contains(p)).OrderBy(p => p))
            {
                var coinAcceptor = new CoinAcceptor(port, 9600);
                try
                {
                    // A port is skipped when Init returns false or throws, for example on a read
                    // timeout or an unexpected category.
                    if (coinAcceptor.Init())
                    {
                        Logs.CoinAcceptor.Info("Монетоприемник {0} найден на порту {1}", coinAcceptor.ProductCode, port);
                        return coinAcceptor;
                    }
                }
                catch (Exception ex)
                {
                    Logs.CoinAcceptor.Debug("Порт {0}: {1}", port, ex.Message);
                }
                // Reached only on failure, so a probed port is not left open.
                coinAcceptor.Dispose();
            }
            Logs.CoinAcceptor.Info("Монетоприемник не найден");
            return null;
        }

        private bool Init()
        {
            // Each read waits at most 1 s. A port with no device then throws TimeoutException in
            // ReadBytes, and Find catches it.
            _serialPort = new SerialPort(Port, BaudRate, Parity.None, 8, StopBits.One) { ReadTimeout = 1000, WriteTimeout = 1000 };
            _serialPort.Open();

            // A null reply means a frame came back with a bad address or checksum. No reply at all
            // throws instead.
            if (Transact(HeaderSimplePoll) == null)
                return false;

            // Spaces are removed and the match ignores case, so a category reply "Coin Acceptor"
            // parses to DeviceCategory.CoinAcceptor.
            var category = Encoding.ASCII.GetString(Transact(HeaderEquipmentCategory)).Replace(" ", "");
            DeviceCategory = Enum.TryParse(category, true, out DeviceCategory parsed) ? parsed : DeviceCategory.Unknown;
            if (DeviceCategory != DeviceCategory.CoinAcceptor)
                return false;

            ProductCode = Encoding.ASCII.GetString(Transact(HeaderProductCode));
            SoftwareVersion = Encoding.ASCII.GetString(Transact(HeaderSoftwareRevision));
            var serial = Transact(HeaderSerialNumber);
            // The serial number is three bytes, least significant first. Bytes 0x01, 0x02, 0x03
            // give 0x030201 = 197121.
            SerialNumber = serial[0] | serial[1] << 8 | serial[2] << 16;

            for (byte code = 1; code <= 16; code++)
            {
                var name = Encoding.ASCII.GetString(Transact(HeaderCoinId, code)).Trim('\0', ' ');
                // Only names of exactly six characters other than "......" are kept. Other
                // channels have no name, and their coins get value 0.
                if (name.Length == 6 && name != "......")
                    _coins[code] = name;
            }

            // 0xFF 0xFF sets the inhibit bits of all 16 channels. Coins are still refused until
            // StartAccept sets the master inhibit.
            Transact(HeaderModifyInhibit, 0xFF, 0xFF);
            // События, накопленные до запуска, не зачисляются.
            _eventCounter = Transact(HeaderReadBufferedCredit)[0];
            IsInitialized = true;
            return true;
        }

        /// <summary>
        /// Разрешает прием монет и запускает опрос. IOException - если порт пропал.
        /// </summary>
        public void StartAccept()
        {
            // Master inhibit 1 turns acceptance on before polling starts.
            Transact(HeaderModifyMasterInhibit, 1);
            // A thread that is still alive is reused, so repeated calls never run two poll loops.
            if (_pollThread == null || !_pollThread.IsAlive)
            {
                _polling = true;
                _pollThread = new Thread(PollWorker) { IsBackground = true, Name = Thread.CurrentThread.Name + "/coin" };
                _pollThread.Start();
            }
        }

        /// <summary>
        /// Запрещает прием монет и останавливает опрос. IOException - если порт пропал.
        /// </summary>
        public void StopAccept()
        {
            // Clearing the flag ends the loop after its current pass. The join then waits up to
            // 2·200 + 1000 = 1400 ms.
            _polling = false;
            // The join is skipped on the poll thread itself, for example from an event handler.
            // Otherwise it would wait the full timeout for itself.
            if (_pollThread != null && _pollThread != Thread.CurrentThread)
                _pollThread.Join(2 * PollInterval + 1000);
            // Master inhibit 0 is sent after polling has been asked to stop.
            Transact(HeaderModifyMasterInhibit, 0);
        }

        private void PollWorker()
        {
            while (_polling)
            {
                try
                {
                    // A failed read is logged and the loop keeps polling. One bad frame or timeout
                    // does not end acceptance.
                    ReadEvents();
                }
                catch (Exception ex)
                {
                    Logs.CoinAcceptor.Warning("Опрос монетоприемника: {0}", ex.Message);
                }
                Thread.Sleep(PollInterval);
            }
        }

        /// <summary>
        /// Буфер событий: счетчик и 5 пар (код монеты или 0, путь сортировки или код ошибки),
        /// первая пара - самая новая. Счетчик после 255 переходит на 1; 0 - устройство перезапущено.
        /// </summary>
        private void ReadEvents()
        {
            // The reply holds the counter byte followed by five pairs, 11 bytes in all.
            var data = Transact(HeaderReadBufferedCredit);
            byte counter = data[0];
            if (counter == _eventCounter)
                return;

            // The counter runs 1..255 and then wraps to 1, so differences are taken mod 255. Going
            // from 254 to 2 gives (2 − 254 + 255) % 255 = 3 new events: 255, 1 and 2. A counter of
            // 0 means the device reset and counts nothing.
            int count = counter == 0 ? 0 : (counter - _eventCounter + 255) % 255;
            // After a reset the baseline is 0 and every event up to counter is new. This also
            // makes a jump from 0 to 255 count as 255 rather than (255 + 255) % 255 = 0.
            if (_eventCounter == 0)
                count = counter;
            _eventCounter = counter;

            // At most five events can be read, and they are raised oldest first, from index count
            // − 1 down to 0. Events beyond five since the last poll are lost.
            for (int i = Math.Min(count, 5) - 1; i >= 0; i--)
            {
                byte result = data[1 + 2 * i];
                byte detail = data[2 + 2 * i];
                // A nonzero first byte is a coin channel. A zero first byte with a nonzero second
                // byte is an error code. A pair that is zero in both bytes raises nothing.
                if (result != 0)
                {
                    // An unknown channel leaves the name null, and CoinValue then returns 0.
                    _coins.TryGetValue(result, out string name);
                    CoinAccepted?.Invoke(this, new CoinAcceptorCoinEventArgs(result, name, CoinValue(name)));
                }
                else if (detail != 0)
                {
                    ErrorMessageAccepted?.Invoke(this, new CoinAcceptorErrorEventArgs(detail,
                        Errors.TryGetValue(detail, out string message) ? message : "Код ошибки " + detail));
                }
            }
        }

        /// <summary>
        /// Номинал в копейках из coin id "CCVVVI": три знака номинала; с точкой - в гривнах ("10." = 1000).
        /// </summary>
        private static int CoinValue(string coinName)
        {
            // Reads the three middle characters. "UA050A" gives "050", which is 50, and "UA2.5A"
            // gives "2.5", which is 2.5 × 100 = 250.
            if (coinName == null || coinName.Length != 6)
                return 0;
            var value = coinName.Substring(2, 3);
            if (value.Contains("."))
                return (int)(decimal.Parse(value.TrimEnd('.'), System.Globalization.CultureInfo.InvariantCulture) * 100);
            // Text that is not numeric gives 0 rather than an exception.
            return int.TryParse(value, out int minor) ? minor : 0;
        }

        /// <summary>
        /// Кадр хоста монетоприемнику с контрольной суммой.
        /// </summary>
        public static byte[] CreateFrame(byte header, params byte[] data)
        {
            // Five bytes around the data: destination, data length, source, header and checksum.
            var frame = new byte[data.Length + 5];
            frame[0] = DeviceAddress;
            frame[1] = (byte)data.Length;
            frame[2] = HostAddress;
            frame[3] = header;
            Array.Copy(data, 0, frame, 4, data.Length);
            // The checksum makes all bytes sum to a multiple of 256. A simple poll 2, 0, 1, 254
            // sums to 257, so its checksum is 256 − 1 = 255. A sum that is already a multiple of
            // 256 gives (byte)256 = 0.
            frame[frame.Length - 1] = (byte)(256 - frame.Take(frame.Length - 1).Sum(b => b) % 256);
            return frame;
        }

        /// <summary>
        /// Отправляет команду и возвращает данные ответа (ACK). Свое эхо на однопроводной линии
        /// пропускается. Null - кадр ответа испорчен.
        /// </summary>
        private byte[] Transact(byte header, params byte[] data)
        {
            if (_serialPort == null || !_serialPort.IsOpen)
                throw new IOException("Порт монетоприемника не открыт");

            // One lock covers writing and reading, so a poll and a command never mix their
            // replies.
            lock (_lock)
            {
                var frame = CreateFrame(header, data);
                // Bytes left over from earlier traffic are dropped, so the next read starts at
                // this reply.
                _serialPort.DiscardInBuffer();
                _serialPort.Write(frame, 0, frame.Length);

                while (true)
                {
                    // The first two bytes give the data length. The rest of the frame is that
                    // length plus source, header and checksum.
                    var head = ReadBytes(2);
                    var rest = ReadBytes(head[1] + 3);
                    var reply = head.Concat(rest).ToArray();
                    // A frame identical to the one just sent is the line's echo, so it is read
                    // past and the real reply follows.
                    if (reply[0] == DeviceAddress && reply.SequenceEqual(frame))
                        continue;
                    if (reply[0] != HostAddress || reply.Sum(b => b) % 256 != 0)
                        return null;
                    // The data starts after the four leading bytes and is as long as the reply's
                    // own length byte says.
                    return reply.Skip(4).Take(reply[1]).ToArray();
                }
            }
        }

        private byte[] ReadBytes(int count)
        {
            var buffer = new byte[count];
            // Read may return fewer bytes than asked, so it loops until count bytes arrive. Each
            // call can still throw after the 1 s timeout.
            for (int read = 0; read < count;)
                read += _serialPort.Read(buffer, read, count - read);
            return buffer;
        }

        public void Dispose()
        {
            // The poll loop is not joined here. After the port is nulled, its next Transact throws
            // IOException, which the loop logs, and the cleared flag then ends the loop.
            _polling = false;
            IsInitialized = false;
            if (_serialPort != null)
            {
                try
                {
                    // A failing Close is only logged, so the port is still disposed and nulled.
                    _serialPort.Close();
                }
                catch (Exception ex)
                {
                    Logs.CoinAcceptor.Warning(ex.Message);
                }
                _serialPort.Dispose();
                _serialPort = null;
            }
        }
    }
}
